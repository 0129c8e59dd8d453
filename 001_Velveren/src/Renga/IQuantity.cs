/*
 * Wraps a quantity: HasValue tells whether one exists, Type names its kind, and each As method
 * returns it as a count or as a double in the requested unit.
 */
using System.Runtime.InteropServices;

namespace Renga;

[Guid("060AF337-D388-43DD-A1AD-5FB5C56A3564"), InterfaceType(ComInterfaceType.InterfaceIsDual), ComImport]
[TypeIdentifier]
public interface IQuantity
{
    [DispId(1)]
    bool HasValue();

    [DispId(2)]
    QuantityType Type { [DispId(2)] get; }

    [DispId(3)]
    int AsCount();

    [DispId(4)]
    double AsLength([In] LengthUnit unit);

    [DispId(5)]
    double AsArea([In] AreaUnit unit);

    [DispId(6)]
    double AsVolume([In] VolumeUnit unit);

    [DispId(7)]
    double AsMass([In] MassUnit unit);
}
