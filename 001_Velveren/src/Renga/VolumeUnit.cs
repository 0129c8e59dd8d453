/*
 * Units for volume values, from cubic millimetres (1) to cubic metres (3), with Unknown as 0.
 */
using System.Runtime.InteropServices;

namespace Renga
{
    [TypeIdentifier("0ec5d324-8b9f-4d30-84ed-ab711618d1c1", "Renga.VolumeUnit")]
    public enum VolumeUnit
    {
        VolumeUnit_Unknown,
        VolumeUnit_Millimeters3,
        VolumeUnit_Centimeters3,
        VolumeUnit_Meters3
    }
}
