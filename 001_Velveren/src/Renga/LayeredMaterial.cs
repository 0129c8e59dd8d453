/*
 * Pairs a layered material id with its material group; the struct is marshalled as two consecutive
 * 4-byte ints, 8 bytes in all.
 */
using System.Runtime.InteropServices;

namespace Renga
{
    [TypeIdentifier("0ec5d324-8b9f-4d30-84ed-ab711618d1c1", "Renga.LayeredMaterialGroup")]
    public enum LayeredMaterialGroup
    {
        /// <summary>
        /// Implicit numbering starts here at 0, so Insulation is 4.
        /// </summary>
        LayeredMaterialGroup_Undefined,
        LayeredMaterialGroup_Wall,
        LayeredMaterialGroup_Floor,
        LayeredMaterialGroup_Roof,
        LayeredMaterialGroup_Insulation
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    [TypeIdentifier("0ec5d324-8b9f-4d30-84ed-ab711618d1c1", "Renga.LayeredMaterialIdGroupPair")]
    public struct LayeredMaterialIdGroupPair
    {
        public int Id;
        public LayeredMaterialGroup Group;
    };
}
