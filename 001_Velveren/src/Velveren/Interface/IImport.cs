/*
 * Import contract: Open takes an OpenParam, LoadModel returns one Model and Close ends the import;
 * NeedPreload goes with Preload's string list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Velveren.Geometry;

namespace Velveren.Interface
{
    public interface IImport
    {
        string Name { get; }
        string Description { get; set; }

        bool NeedPreload { get; }
        List<string> Preload();

        bool Open(Import.OpenParam param);

        /// <summary>
        /// Both arguments may be null, because token is a nullable struct and upd defaults to null,
        /// so implementations must check each before using it.
        /// </summary>
        Model LoadModel(CancellationToken? token, Action upd = null);

        void Close();
    }
}
