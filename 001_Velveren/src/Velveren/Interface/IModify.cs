/*
 * Modifier contract: input models are set through Model, Transform takes a string parameter and
 * returns a bool, and results are read from ModifiedModel, which is get-only.
 */
using Velveren.Geometry;
using System.Collections.Generic;

namespace Velveren.Interface
{
    public interface IModify
    {
        string Name { get; }
        List<Model> Model { get; set; }
        List<Model> ModifiedModel { get; }
        bool Modified { get; set; }
        bool Transform(string param);
    }
}
