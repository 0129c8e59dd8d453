/*
 * Exposes the 3D view camera. Position, FocusPoint, UpVector and both fields of view are get-only,
 * so LookAt is the only member here that changes the camera.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga
{
    [ComImport, TypeIdentifier, Guid("142B12F1-A634-4438-AF46-2F4BAC125641")]
    public interface ICamera3D
    {
        [DispId(1)]
        FloatPoint3D Position { [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] get; }

        [DispId(2)]
        FloatPoint3D FocusPoint { [DispId(2), MethodImpl(MethodImplOptions.InternalCall)] get; }

        [DispId(3)]
        double FovHorizontal { [DispId(3), MethodImpl(MethodImplOptions.InternalCall)] get; }

        [DispId(4)]
        double FovVertical { [DispId(4), MethodImpl(MethodImplOptions.InternalCall)] get; }

        /// <summary>
        /// The focus point comes first and the position second, the reverse of the order in which
        /// the properties are declared. Swapping the two arguments places the eye at the old
        /// target, looking back at the old eye point.
        /// </summary>
        [DispId(5), MethodImpl(MethodImplOptions.InternalCall)]
        void LookAt([In] FloatPoint3D focusPoint_, [In] FloatPoint3D position_, [In] FloatVector3D upVector_);

        [DispId(6)]
        FloatVector3D UpVector { [DispId(6), MethodImpl(MethodImplOptions.InternalCall)] get; }
    }
}
