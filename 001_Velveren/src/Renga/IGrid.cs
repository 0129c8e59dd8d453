/*
 * Describes a triangulated grid as three separately indexed tables of triangles, vertices and
 * normals, each read with its own count property and getter.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga
{
    [ComImport, TypeIdentifier, Guid("00373307-761C-41DF-853B-DE18750905F8")]
    public interface IGrid
    {
        [DispId(1)]
        int TriangleCount { [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] get; }

        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        Triangle GetTriangle([In] int index);

        [DispId(3)]
        int VertexCount { [DispId(3), MethodImpl(MethodImplOptions.InternalCall)] get; }

        [DispId(4), MethodImpl(MethodImplOptions.InternalCall)]
        FloatPoint3D GetVertex([In] int index);

        /// <summary>
        /// NormalCount is a property of its own, so normal indices must be checked against it and
        /// not against VertexCount.
        /// </summary>
        [DispId(5)]
        int NormalCount { [DispId(5), MethodImpl(MethodImplOptions.InternalCall)] get; }

        [DispId(6), MethodImpl(MethodImplOptions.InternalCall)]
        FloatVector3D GetNormal([In] int index);

        /// <summary>
        /// GridType is a plain int with no enum attached, so its values are not named in this code.
        /// </summary>
        [DispId(9)]
        int GridType { [DispId(9), MethodImpl(MethodImplOptions.InternalCall)] get; }
    }
}
