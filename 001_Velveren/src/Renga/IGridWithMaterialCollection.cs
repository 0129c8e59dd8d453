/*
 * Holds the grid-and-material pairs that IDataExporter.GetGrids returns; the index passed to Get
 * runs against Count, with one call per pair.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga
{
    [ComImport, TypeIdentifier, Guid("3C921661-5FD2-4C1C-9A10-818E926D53A0")]
    public interface IGridWithMaterialCollection
    {
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IGridWithMaterial Get([In] int index);

        [DispId(2)]
        int Count { [DispId(2), MethodImpl(MethodImplOptions.InternalCall)] get; }
    }
}
