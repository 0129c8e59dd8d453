/*
 * Lists the area units used by interop values: Unknown is 0, then square millimeters, centimeters
 * and meters take 1 to 3.
 */
using System.Runtime.InteropServices;

namespace Renga
{
    [TypeIdentifier("0ec5d324-8b9f-4d30-84ed-ab711618d1c1", "Renga.AreaUnit")]
    public enum AreaUnit
    {
        AreaUnit_Unknown,
        AreaUnit_Millimeters2,
        AreaUnit_Centimeters2,
        AreaUnit_Meters2
    }
}
