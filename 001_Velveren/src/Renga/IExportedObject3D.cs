/*
 * Represents one exported model object: its integer id and its Guid type identify the source
 * object. Its meshes are read by calling GetMesh with indices bounded by MeshCount.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga
{
    [ComImport, TypeIdentifier, Guid("081F31CB-F579-4586-9C4F-5B110FE129D2")]
    public interface IExportedObject3D
    {
        [DispId(1)]
        int ModelObjectId { [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] get; }

        [DispId(2)]
        int MeshCount { [DispId(2), MethodImpl(MethodImplOptions.InternalCall)] get; }

        [DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IMesh GetMesh([In] int index);

        /// <summary>
        /// The type is a Guid rather than an enum, so checking it means comparing against known
        /// Guid values.
        /// </summary>
        [DispId(4)]
        Guid ModelObjectType { [DispId(4), MethodImpl(MethodImplOptions.InternalCall)] get; }
    }
}
