/*
 * Gives indexed access to ILayer items: read Count, then call Get once per index. Here Count is
 * DispId 1 and Get is DispId 2.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga
{
    [ComImport, TypeIdentifier, Guid("C1C6924E-6B1B-4626-A392-2151E1DCE223")]
    public interface ILayerCollection
    {
        [DispId(1)]
        int Count { [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] get; }

        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ILayer Get([In] int index);
    }
}
