/*
 * Lists the angle units that the interop layer reports: Unknown is 0 and Degrees is 1.
 */
using System.Runtime.InteropServices;

namespace Renga
{
    [TypeIdentifier("0ec5d324-8b9f-4d30-84ed-ab711618d1c1", "Renga.AngleUnit")]
    public enum AngleUnit
    {
        AngleUnit_Unknown,
        AngleUnit_Degrees
    }
}
