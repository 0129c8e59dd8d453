/*
 * Three-valued logic result: false is 0, true is 1 and indeterminate is 2.
 */
using System.Runtime.InteropServices;

namespace Renga
{
    [TypeIdentifier("0ec5d324-8b9f-4d30-84ed-ab711618d1c1", "Renga.Logical")]
    public enum Logical
    {
        Logical_False,
        Logical_True,
        Logical_Indeterminate
    }
}
