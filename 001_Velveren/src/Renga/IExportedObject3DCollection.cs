/*
 * Gives indexed access to the objects that IDataExporter.GetObjects3D returns; Count bounds the
 * index passed to Get, and each item leads on to its meshes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga
{
    [ComImport, TypeIdentifier, Guid("4AC64470-F1E9-407D-8504-0D464DC6D9EB")]
    public interface IExportedObject3DCollection
    {
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IExportedObject3D Get([In] int index);
        [DispId(2)]
        int Count { [DispId(2), MethodImpl(MethodImplOptions.InternalCall)] get; }
    }
}
