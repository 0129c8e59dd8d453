/*
 * Describes a layered material through its integer Id, its Name, its id-group pair, its layers and
 * the index of its base layer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga
{
    [ComImport, TypeIdentifier, Guid("0FA22F3E-2AB4-43A7-B122-3B59DB4FED92")]
    public interface ILayeredMaterial
    {
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
        LayeredMaterialIdGroupPair GetIdGroupPair();

        [DispId(2)]
        string Name { [DispId(2), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        
        /// <summary>
        /// Layers returns an IMaterialLayerCollection, not the ILayerCollection declared alongside
        /// it, so code written against one of these collections does not accept the other.
        /// </summary>
        [DispId(3)]
        IMaterialLayerCollection Layers { [DispId(3), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(5)]
        int BaseLayerIndex { [DispId(5), MethodImpl(MethodImplOptions.InternalCall)] get; }

        [DispId(6)]
        int Id { [DispId(6), MethodImpl(MethodImplOptions.InternalCall)] get; }
    }
}
