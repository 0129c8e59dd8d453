/*
 * Looks up a layered material by integer id; GetLayeredMaterial is its only member and returns the
 * material as a COM interface pointer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga
{
    [ComImport, TypeIdentifier, Guid("5CA53BEA-81DD-460C-9B37-BB352DD6A786")]
    public interface ILayeredMaterialManager
    {
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ILayeredMaterial GetLayeredMaterial([In] int Id);
    }
}
