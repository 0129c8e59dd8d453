/*
 * Kinds a parameter value can hold, numbered from 0 for Undefined through 4 for String; reordering
 * would change every value exchanged over COM.
 */
using System.Runtime.InteropServices;

namespace Renga
{
    [TypeIdentifier("0ec5d324-8b9f-4d30-84ed-ab711618d1c1", "Renga.ParameterValueType")]
    public enum ParameterValueType
    {
        ParameterValueType_Undefined,
        ParameterValueType_Bool,
        ParameterValueType_Int,
        ParameterValueType_Double,
        ParameterValueType_String
    }
}
