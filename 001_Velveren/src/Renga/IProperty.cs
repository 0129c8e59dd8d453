/*
 * Declares the COM dual interface for reading and writing one property value: plain double, string
 * and integer setters and getters, and getters for measured kinds that take a unit enum and return
 * a double. Calls are bound by vtable slot order, so the members and gap methods must stay in
 * their declared order.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga;

[Guid("8BCCA074-D8D4-4EBB-85FF-E558DB1660ED"), InterfaceType(ComInterfaceType.InterfaceIsDual), ComImport]
[TypeIdentifier]
public partial interface IProperty
{
    [DispId(1)]
    void SetDoubleValue([In] double value_);

    [DispId(2)]
    void SetStringValue([In, MarshalAs(UnmanagedType.BStr)] System.String value_);

    [DispId(3)]
    double GetDoubleValue();

    [return: MarshalAs(UnmanagedType.BStr)]
    [DispId(4)]
    System.String GetStringValue();

    [DispId(5)]
    PropertyType Type { [DispId(5)] get; }

    /// <summary>
    /// Reserves four vtable slots so Name lands on the slot the native object exposes; removing it
    /// would shift every later call.
    /// </summary>
    [SpecialName]
    void _VtblGap1_4();

    [DispId(10)]
    System.String Name { [DispId(10)] [return: MarshalAs(UnmanagedType.BStr)] get; }

    [SpecialName]
    void _VtblGap2_4();

    [DispId(15)]
    void SetIntegerValue([In] int value_);

    [SpecialName]
    void _VtblGap3_4();

    [DispId(20)]
    double GetAngleValue([In] AngleUnit unit);

    [DispId(21)]
    double GetAreaValue([In] AreaUnit unit);

    [DispId(22)]
    bool GetBooleanValue();

    [return: MarshalAs(UnmanagedType.BStr)]
    [DispId(23)]
    System.String GetEnumerationValue();

    [DispId(24)]
    int GetIntegerValue();

    [DispId(25)]
    double GetLengthValue([In] LengthUnit unit);

    [DispId(26)]
    Logical GetLogicalValue();

    [DispId(27)]
    double GetMassValue([In] MassUnit unit);

    [DispId(28)]
    double GetVolumeValue([In] VolumeUnit unit);
}
