/*
 * Looks up entities by integer id; the interface is partial.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga
{
    [ComImport, TypeIdentifier, Guid("6D193059-9942-488E-8667-E39E4FDB448E")]
    public partial interface IEntityCollection
    {
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IEntity GetById([In] int Id);

        /// <summary>
        /// The ids arrive as an untyped System.Array, so each element has to be cast to int before
        /// it is passed to GetById.
        /// </summary>
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        Array GetIds();
    }
}
