/*
 * Describes a property by name and PropertyType for passing across COM; Name travels as a BSTR
 * pointer, so the struct's size depends on pointer width.
 */
using System.Runtime.InteropServices;

namespace Renga
{
    [StructLayout(LayoutKind.Sequential, Pack = 8), Guid("B1A42371-3B0E-4510-90B7-BE50495BFF33")]
    [TypeIdentifier("0ec5d324-8b9f-4d30-84ed-ab711618d1c1", "Renga.PropertyDescription")]
    public struct PropertyDescription
    {
        [MarshalAs(UnmanagedType.BStr)] public string Name;
        public PropertyType Type;
    }

    [TypeIdentifier("0ec5d324-8b9f-4d30-84ed-ab711618d1c1", "Renga.PropertyType")]
    public enum PropertyType
    {
        /// <summary>
        /// Values are numbered from 0 in order, so Length is 8 and Volume is 11; IProperty.Type
        /// returns one of these.
        /// </summary>
        PropertyType_Undefined,
        PropertyType_Double,
        PropertyType_String,
        PropertyType_Angle,
        PropertyType_Area,
        PropertyType_Boolean,
        PropertyType_Enumeration,
        PropertyType_Integer,
        PropertyType_Length,
        PropertyType_Logical,
        PropertyType_Mass,
        PropertyType_Volume
    }
}
