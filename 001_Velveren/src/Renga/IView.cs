/*
 * Identifies a view by integer id and reports its kind as a ViewType value.
 */
using System.Runtime.InteropServices;

namespace Renga;

[Guid("86AE7780-872D-421B-AEB4-A984A5A9AFC8"), InterfaceType(ComInterfaceType.InterfaceIsDual), ComImport]
[TypeIdentifier]
public interface IView
{
    [DispId(1)]
    int Id { [DispId(1)] get; }

    [DispId(2)]
    ViewType Type { [DispId(2)] get; }
}
