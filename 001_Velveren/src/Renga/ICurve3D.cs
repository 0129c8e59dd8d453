/*
 * Exposes a 3D curve's two end points as Point3D values, a different type from the FloatPoint3D
 * that grid vertices use.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga
{
    [ComImport, TypeIdentifier, Guid("7302EBAE-6E39-4831-8B56-7B79BA6C5C8E")]
    public partial interface ICurve3D
    {
        [DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
        Point3D GetBeginPoint();

        [DispId(4), MethodImpl(MethodImplOptions.InternalCall)]
        Point3D GetEndPoint();
    }
}
