/*
 * Gives a 3D view's camera as a COM interface, bound to dispatch id 201.
 */
using System.Runtime.InteropServices;

namespace Renga;

[Guid("30312349-6CAA-4263-A6C9-720BF1E88F0C"), InterfaceType(ComInterfaceType.InterfaceIsDual), ComImport]
[TypeIdentifier]
public interface IView3DParams
{
    [DispId(201)]
    ICamera3D Camera { [DispId(201)] [return: MarshalAs(UnmanagedType.Interface)] get; }
}
