/*
 * Values count up from 0 in declaration order, so Undefined is 3 and a default-initialized value
 * reads as Inlet, not Undefined.
 */
using System.Runtime.InteropServices;

namespace Renga
{
    [TypeIdentifier("0ec5d324-8b9f-4d30-84ed-ab711618d1c1", "Renga.FlowDirectionType")]
    public enum FlowDirectionType
    {
        FlowDirectionType_Inlet,
        FlowDirectionType_Outlet,
        FlowDirectionType_InletAndOutlet,
        FlowDirectionType_Undefined
    }
}
