/*
 * A triangle as three unsigned ints V0, V1 and V2, stored sequentially in 12 bytes.
 */
using System.Runtime.InteropServices;

namespace Renga
{
    [StructLayout(LayoutKind.Sequential, Pack = 4), Guid("0186330B-2650-4BB3-8590-7B62E1676C60")]
    [TypeIdentifier("0ec5d324-8b9f-4d30-84ed-ab711618d1c1", "Renga.Triangle")]
    public struct Triangle
    {
        public uint V0;
        public uint V1;
        public uint V2;
    }
}
