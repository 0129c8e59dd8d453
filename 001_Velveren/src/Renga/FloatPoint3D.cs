/*
 * Holds a 3D position as three single-precision floats, laid out in order with 4-byte packing, so
 * it marshals as 12 bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace Renga
{
    [StructLayout(LayoutKind.Sequential, Pack=4), Guid("4AAC2BB0-ED4A-4018-A267-13FFC06914D7"), TypeIdentifier("0ec5d324-8b9f-4d30-84ed-ab711618d1c1", "Renga.FloatPoint3D")]
    public struct FloatPoint3D
    {
        public float X;
        public float Y;
        public float Z;
    }
}
