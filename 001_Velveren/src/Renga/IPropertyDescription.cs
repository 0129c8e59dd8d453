/*
 * Exposes only the call that sets the items of an enumeration property, held on its vtable slot by
 * a two-slot gap.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga;

[Guid("1D239235-D8BE-4E3C-8291-81AEF7CF1F4C"), InterfaceType(ComInterfaceType.InterfaceIsDual), ComImport]
[TypeIdentifier]
public partial interface IPropertyDescription
{
    [SpecialName]
    void _VtblGap1_2();

    [DispId(3)]
    void SetEnumerationItems([In] System.Array enumItems);
}
