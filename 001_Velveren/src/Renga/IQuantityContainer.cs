/*
 * Looks up quantities by GUID; Contains lets a caller test an id before asking Get for it.
 */
using System.Runtime.InteropServices;

namespace Renga;

[Guid("C25F8E02-57B2-41AF-8E2A-93C555C7BEAD"), InterfaceType(ComInterfaceType.InterfaceIsDual), ComImport]
[TypeIdentifier]
public interface IQuantityContainer
{
    [DispId(1)]
    bool Contains([In] System.Guid Id);

    [return: MarshalAs(UnmanagedType.Interface)]
    [DispId(2)]
    IQuantity Get([In] System.Guid Id);
}
