/*
 * Holds Guids read by index. As in ILayerCollection, Count is DispId 1 and Get is DispId 2, the
 * reverse of the object and grid collections, so DispIds cannot be copied between these
 * interfaces.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga
{
    [ComImport, TypeIdentifier, Guid("EE27E9F3-F775-4AD4-841A-55AA500006FA")]
    public interface IGuidCollection
    {
        [DispId(1)]
        int Count { [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] get; }

        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        Guid Get([In] int index);
    }
}
