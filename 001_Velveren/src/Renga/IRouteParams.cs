/*
 * Describes a route between two model objects: its contour curve, the source and target objects
 * and ports, a system style id, and two indexed lists, each read by pairing a count method with an
 * index-taking getter.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga;

[Guid("944227AE-299E-4B60-8557-F14B7492E6E4"), InterfaceType(ComInterfaceType.InterfaceIsDual), ComImport]
[TypeIdentifier]
public partial interface IRouteParams
{
    [return: MarshalAs(UnmanagedType.Interface)]
    [DispId(1)]
    ICurve3D GetContour();

    [DispId(2)]
    int SourceModelObjectId { [DispId(2)] get; }

    [DispId(3)]
    int TargetModelObjectId { [DispId(3)] get; }

    [DispId(4)]
    int SystemStyleId { [DispId(4)] get; }

    [DispId(5)]
    int GetJointCount();

    [DispId(6)]
    RouteJointParams GetJointParams(int index);

    [DispId(7)]
    int GetObjectOnRouteCount();

    [return: MarshalAs(UnmanagedType.Interface)]
    [DispId(8)]
    IObjectOnRoutePlacement GetObjectOnRoutePlacement(int index);

    /// <summary>
    /// Reserves two vtable slots so the port index getters keep their native positions.
    /// </summary>
    [SpecialName]
    void _VtblGap1_2();

    [DispId(11)]
    int SourcePortIndex { [DispId(11)] get; }

    [DispId(12)]
    int TargetPortIndex { [DispId(12)] get; }
}
