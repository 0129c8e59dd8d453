/*
 * A four-part version number held as four sequential ints, 16 bytes, in Major, Minor, Patch,
 * BuildNumber order.
 */
using System.Runtime.InteropServices;

namespace Renga
{
    [StructLayout(LayoutKind.Sequential, Pack = 4), Guid("993E83D1-EE95-4EED-9DA9-0C962D7502DD")]
    [TypeIdentifier("0ec5d324-8b9f-4d30-84ed-ab711618d1c1", "Renga.ProductVersion")]
    public struct ProductVersion
    {
        public int Major;
        public int Minor;
        public int Patch;
        public int BuildNumber;
    }
}
