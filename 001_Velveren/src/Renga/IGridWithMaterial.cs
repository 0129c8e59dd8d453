/*
 * Pairs a grid's geometry with its material, so an exporter can take triangles and their color
 * together; both come back as COM interface pointers.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga
{
    [ComImport, TypeIdentifier, Guid("A91BD6BC-8202-4F1C-9ECC-49BB37A65F09")]
    public interface IGridWithMaterial
    {
        [DispId(1)]
        IGrid Grid { [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(2)]
        IGridMaterial Material { [DispId(2), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }
}
