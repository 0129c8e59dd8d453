/*
 * Units for mass values, numbered from 0 for Unknown to 3 for Tons.
 */
using System.Runtime.InteropServices;

namespace Renga
{
    [TypeIdentifier("0ec5d324-8b9f-4d30-84ed-ab711618d1c1", "Renga.MassUnit")]
    public enum MassUnit
    {
        MassUnit_Unknown,
        MassUnit_Grams,
        MassUnit_Kilograms,
        MassUnit_Tons
    }
}
