/*
 * Kinds a quantity can have, as reported by IQuantity.Type; Unknown is 0, Count is 1 and Mass is
 * 5.
 */
using System.Runtime.InteropServices;

namespace Renga
{
    [TypeIdentifier("0ec5d324-8b9f-4d30-84ed-ab711618d1c1", "Renga.QuantityType")]
    public enum QuantityType
    {
        QuantityType_Unknown,
        QuantityType_Count,
        QuantityType_Length,
        QuantityType_Area,
        QuantityType_Volume,
        QuantityType_Mass
    }
}
