/*
 * Entry point for geometry export. GetObjects3D returns a collection of per-object meshes, and
 * GetGrids returns grids paired with their materials; both collections are walked with Count and
 * Get.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga
{
    [ComImport, TypeIdentifier, Guid("02B96194-9D80-4AFC-9B63-755F93C0AA52")]
    public interface IDataExporter
    {
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IExportedObject3DCollection GetObjects3D();

        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IGridWithMaterialCollection GetGrids();
    }
}
