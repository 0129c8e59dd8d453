/*
 * Reads or replaces the current selection as an array of object ids passed across COM.
 */
using System.Runtime.InteropServices;

namespace Renga;

[Guid("7EF3B7D7-8854-49DD-BC2C-81CCA3FB4B47"), InterfaceType(ComInterfaceType.InterfaceIsDual), ComImport]
[TypeIdentifier]
public interface ISelection
{
    [DispId(1)]
    System.Array GetSelectedObjects();

    [DispId(2)]
    void SetSelectedObjects([In] System.Array objectIds);
}
