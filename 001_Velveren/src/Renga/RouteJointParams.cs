/*
 * A route joint as an int id and a double parameter; with 8-byte packing the double starts at
 * offset 8, making 16 bytes.
 */
using System.Runtime.InteropServices;

namespace Renga
{
    [StructLayout(LayoutKind.Sequential, Pack = 8), Guid("F11C7EF5-CAD9-4AC6-9B9A-70BB3B7DA59C")]
    [TypeIdentifier("0ec5d324-8b9f-4d30-84ed-ab711618d1c1", "Renga.RouteJointParams")]
    public struct RouteJointParams
    {
        public int routeId;
        public double parameter;
    }
}
