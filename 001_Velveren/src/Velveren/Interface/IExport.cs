/*
 * Export contract: implementers receive a list of models, and Save takes a default path and
 * returns a bool result.
 */
using System.Collections.Generic;
using Velveren.Geometry;

namespace Velveren.Interface
{
    public interface IExport
    {
        string Name { get; }
        string Description { get; set; }
        List<Model> Model { get; set; }
        bool Save(string defaultPath);
    }
}
