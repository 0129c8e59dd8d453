/*
 * Looks up one property by string id through GetS, or lists the ids through GetIds; gap methods
 * keep both on their native vtable slots.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga;

[Guid("F8C7F785-4DA3-4F3F-BB0D-A6E41A5B86A2"), InterfaceType(ComInterfaceType.InterfaceIsDual), ComImport]
[TypeIdentifier]
public partial interface IPropertyContainer
{
    [SpecialName]
    void _VtblGap1_2();

    [return: MarshalAs(UnmanagedType.Interface)]
    [DispId(3)]
    IProperty GetS([In, MarshalAs(UnmanagedType.BStr)] System.String propertyId);

    [SpecialName]
    void _VtblGap2_1();

    [return: MarshalAs(UnmanagedType.Interface)]
    [DispId(5)]
    IGuidCollection GetIds();
}
