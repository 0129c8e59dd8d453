/*
 * Units a length can be requested in; values cross COM as integers, so Millimeters is 1 and Meters
 * is 4.
 */
using System.Runtime.InteropServices;

namespace Renga
{
    [TypeIdentifier("0ec5d324-8b9f-4d30-84ed-ab711618d1c1", "Renga.LengthUnit")]
    public enum LengthUnit
    {
        LengthUnit_Unknown,
        LengthUnit_Millimeters,
        LengthUnit_Centimeters,
        LengthUnit_Inches,
        LengthUnit_Meters
    }
}
