/*
 * Uses the same 12-byte float layout as FloatPoint3D but is a separate type, used here for
 * directions such as the camera up vector and grid normals.
 */
using System;
using System.Runtime.InteropServices;

namespace Renga
{
    [StructLayout(LayoutKind.Sequential, Pack=4), Guid("D1AE4940-AEE2-44A2-B266-D57D895DF4AD"), TypeIdentifier("0ec5d324-8b9f-4d30-84ed-ab711618d1c1", "Renga.FloatVector3D")]
    public struct FloatVector3D
    {
        public float X;
        public float Y;
        public float Z;
    }
}
