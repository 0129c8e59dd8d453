/*
 * Declares interop types for the Renga library: a vector struct of three doubles and two
 * integer-valued enumerations, each marked with TypeIdentifier so the runtime can treat them as
 * equivalent to the same-named types in the shared type library.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using VARIANT = System.Runtime.InteropServices.ComTypes.VARIANT;
#pragma warning disable 1591

namespace Renga
{
    [Guid("51E6B05A-F970-42F6-98CF-A1EF577CF166")]
    [TypeIdentifierAttribute("0EC5D324-8B9F-4D30-84ED-AB711618D1C1", "Renga.Vector3D")]
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct Vector3D
    {
        public double X;
        public double Y;
        public double Z;
    }

#region Enumerations

[TypeIdentifierAttribute("0EC5D324-8B9F-4D30-84ED-AB711618D1C1", "Renga.PropertyType")]
public enum PropertyType
{
   /// <summary>
   /// Values are explicit so they match the numbers the library uses.
   /// </summary>
   PropertyType_Undefined = 0,
   PropertyType_Double = 1,
   PropertyType_String = 2,
   PropertyType_Angle = 3,
   PropertyType_Area = 4,
   PropertyType_Boolean = 5,
   PropertyType_Enumeration = 6,
   PropertyType_Integer = 7,
   PropertyType_Length = 8,
   PropertyType_Logical = 9,
   PropertyType_Mass = 10,
   PropertyType_Volume = 11,
}

[TypeIdentifierAttribute("0EC5D324-8B9F-4D30-84ED-AB711618D1C1", "Renga.VolumeUnit")]
public enum VolumeUnit
{
   VolumeUnit_Unknown = 0,
   VolumeUnit_Millimeters3 = 1,
   VolumeUnit_Centimeters3 = 2,
   VolumeUnit_Meters3 = 3,
}

#endregion Enumerations

} // namespace Renga
#pragma warning restore 1591
