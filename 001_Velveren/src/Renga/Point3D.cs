/*
 * A point as three doubles in X, Y, Z order, laid out sequentially in 24 bytes for COM.
 */
using System.Runtime.InteropServices;

namespace Renga
{
    [StructLayout(LayoutKind.Sequential, Pack = 8), Guid("07BF0C1C-827E-4D93-BA92-76CCDDC0EB76")]
    [TypeIdentifier("0ec5d324-8b9f-4d30-84ed-ab711618d1c1", "Renga.Point3D")]
    public struct Point3D
    {
        public double X;
        public double Y;
        public double Z;
    }
}
