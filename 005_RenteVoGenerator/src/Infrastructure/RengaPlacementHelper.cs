/*
 * Converts Renga port, baseline and level-object placements into global plan coordinates. A port
 * position is read first from the port's global placement and, when that fails or sits at a
 * near-zero origin, from its local placement. The local result is then mapped through the owner's
 * level placement, or through a hosted object and a spatial host in turn. A static state field,
 * shared by every call, records whether the global read worked or hit a COM failure; once marked
 * as failed, later position and axis reads skip the global placement. Each result carries a method
 * or path string naming the route that produced it.
 */
using System;

namespace RenteVo.Generator.Infrastructure;

public static class RengaPlacementHelper
{
    /// <summary>
    /// Origins whose three coordinates all fall below this absolute value are treated as unset. For
    /// example, (0.0005, 0, 0) counts as near zero and sends the caller down the local-placement
    /// route.
    /// </summary>
    private const double NearZeroOriginThresholdMm = 0.001;
    /// <summary>
    /// 0 means not yet known, 1 means a global placement returned a real origin, and -1 means the
    /// global read threw a COMException while the local read worked. A value of 1 can still drop to
    /// -1 later. Once it is -1, the global branches are skipped, so nothing in this class moves it
    /// back.
    /// </summary>
    private static int _globalPortPlacementState;

    internal static bool IsLegacyPortPlacementRuntime => _globalPortPlacementState < 0;

    /// <summary>
    /// Identity 2D placement with the origin at zero and the x-axis along +X. Passing it to
    /// GetBaselineInCS yields the baseline in the global system.
    /// </summary>
    public static Renga.Placement2D CreateGlobalPlacement2D()
    {
        return new Renga.Placement2D
        {
            Origin = new Renga.Point2D
            {
                X = 0,
                Y = 0
            },
            xAxis = new Renga.Vector2D
            {
                X = 1,
                Y = 0
            }
        };
    }

    /// <summary>
    /// Identity 3D placement with the x-axis along +X and the z-axis along +Z. The y-axis is left
    /// to follow from these two.
    /// </summary>
    public static Renga.Placement3D CreateGlobalPlacement3D()
    {
        return new Renga.Placement3D
        {
            Origin = new Renga.Point3D
            {
                X = 0,
                Y = 0,
                Z = 0
            },
            xAxis = new Renga.Vector3D
            {
                X = 1,
                Y = 0,
                Z = 0
            },
            zAxis = new Renga.Vector3D
            {
                X = 0,
                Y = 0,
                Z = 1
            }
        };
    }

    public static Renga.ICurve2D GetBaseline2DInGlobalCS(Renga.IBaseline2DObject obj)
    {
        // A null object yields a null curve instead of an exception.
        if (obj == null)
        {
            return null;
        }

        return obj.GetBaselineInCS(CreateGlobalPlacement2D());
    }

    public static Renga.ICurve3D GetBaseline3DInGlobalCS(Renga.IBaseline3DObject obj)
    {
        if (obj == null)
        {
            return null;
        }

        return obj.GetBaselineInCS(CreateGlobalPlacement3D());
    }

    /// <summary>
    /// Координаты порта для триангуляции и пробивки: GlobalPlacement → LocalPlacement (эталон API 32.0.3, без перебора GetY/GetX).
    /// </summary>
    public static bool TryGetPortOrigin(Renga.IPort port, out Renga.Point3D origin, out bool isGlobal)
    {
        return TryGetPortOrigin(port, out origin, out isGlobal, out _);
    }

    public static bool TryGetPortOrigin(
        Renga.IPort port,
        out Renga.Point3D origin,
        out bool isGlobal,
        out string coordinatePath)
    {
        // Every out value is set up front so each return path leaves them defined. The path stays
        // "none" only for a null port or when both reads fail.
        origin = default;
        isGlobal = false;
        coordinatePath = "none";
        if (port == null)
        {
            return false;
        }

        // Only a COM failure, not any other exception, can later mark the runtime as legacy.
        var globalComFailed = false;
        if (_globalPortPlacementState >= 0)
        {
            try
            {
                origin = port.GlobalPlacement.Origin;
                // A near-zero global origin is taken as meaningless. Control then falls through to
                // the local read without changing the state, and the origin gets overwritten.
                if (!IsNearZeroOrigin(origin))
                {
                    _globalPortPlacementState = 1;
                    isGlobal = true;
                    coordinatePath = "global";
                    return true;
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                globalComFailed = true;
            }
            catch
            {
                // global unavailable — fallback to local
            }
        }

        try
        {
            origin = port.LocalPlacement.Origin;
            // The legacy mark needs both a COM failure on the global read and a working local
            // read. If the local read also throws, the state is left as it was.
            if (globalComFailed)
            {
                _globalPortPlacementState = -1;
            }

            // This origin is in the owner's local system, so callers must still transform it into
            // the world.
            isGlobal = false;
            coordinatePath = "local-or-legacy";
            return true;
        }
        catch
        {
            // legacy Generator-plugin objects in USER-CS may not support local placement
        }

        // Reached when the local placement throws, whatever happened to the global read.
        return false;
    }

    /// <summary>
    /// Ниша в глобальных координатах: сначала локальную точку порта приводим в affine host-объекта
    /// (модель / узел MEP), затем в мировое положение host.
    /// </summary>
    public static bool TryResolvePortPointXy(
        object rawModelObject,
        Renga.IPort port,
        out double x,
        out double y)
    {
        return TryResolvePortPointXy(rawModelObject, port, out x, out y, out _, null);
    }

    public static bool TryResolvePortPointXy(
        object rawModelObject,
        Renga.IPort port,
        out double x,
        out double y,
        out string coordinatePath)
    {
        return TryResolvePortPointXy(rawModelObject, port, out x, out y, out coordinatePath, null);
    }

    public static bool TryResolvePortPointXy(
        object rawModelObject,
        Renga.IPort port,
        out double x,
        out double y,
        out string coordinatePath,
        object spatialHostRaw)
    {
        x = 0;
        y = 0;
        coordinatePath = "none";
        // With a spatial host, the hosted route is tried first. If it fails, the owner-only route
        // below runs and replaces the path string.
        if (spatialHostRaw != null
            && TryResolveHostedPortPointXy(
                rawModelObject,
                spatialHostRaw,
                port,
                out x,
                out y,
                out coordinatePath))
        {
            return true;
        }

        if (!TryGetPortOrigin(port, out var local, out var isGlobal, out coordinatePath))
        {
            return false;
        }

        // A global origin is already in world coordinates, so no owner transform is applied.
        if (isGlobal)
        {
            x = local.X;
            y = local.Y;
            return true;
        }

        // The local origin is mapped through the owner's level placement. The path becomes, for
        // example, "local-or-legacy+typed-owner-placement".
        if (TryTransformOwnerLocalPoint(rawModelObject, local, out x, out y, out var method))
        {
            coordinatePath = $"{coordinatePath}+{method}";
            return true;
        }

        // Here x and y hold NaN, as set by TryTransformOwnerLocalPoint, and the path ends in
        // ":noworld".
        coordinatePath = $"{coordinatePath}:noworld";
        return false;
    }

    public static bool TryComposeHostedLocalToWorldXy(
        object hostedRaw,
        object spatialHostRaw,
        Renga.Point3D localInHostedCs,
        out double x,
        out double y,
        out string method)
    {
        // NaN makes any early failure produce non-finite output.
        x = y = double.NaN;
        method = "none";
        if (spatialHostRaw == null)
        {
            return false;
        }

        Renga.Point3D afterHosted;
        // If the hosted object has no usable level placement, the point is treated as already
        // expressed in the spatial host's system, and the method stays "none".
        if (!TryTransformLocalPoint3D(hostedRaw, localInHostedCs, out afterHosted, out var hostedMethod))
        {
            afterHosted = localInHostedCs;
        }
        else
        {
            method = hostedMethod;
        }

        // The spatial host transform is required. Without it there is no world position.
        if (!TryTransformLocalPoint3D(spatialHostRaw, afterHosted, out var world, out var hostMethod))
        {
            return false;
        }

        x = world.X;
        y = world.Y;
        // With both transforms the result reads
        // "typed-owner-placement+host:typed-owner-placement". When the hosted step is skipped it
        // reads "host:typed-owner-placement".
        method = string.IsNullOrEmpty(method) || method == "none" ? "host:" + hostMethod : method + "+host:" + hostMethod;
        return double.IsFinite(x) && double.IsFinite(y);
    }

    private static bool TryResolveHostedPortPointXy(
        object hostedRaw,
        object spatialHostRaw,
        Renga.IPort port,
        out double x,
        out double y,
        out string coordinatePath)
    {
        x = y = 0;
        coordinatePath = "hosted";
        // If no local origin can be read, zero is used, so the result lands on the hosted object's
        // own origin carried into the world.
        var local = new Renga.Point3D { X = 0, Y = 0, Z = 0 };
        var ok = false;
        try
        {
            local = port.LocalPlacement.Origin;
            ok = true;
            coordinatePath = "local+host";
        }
        catch
        {
            // Probe-derived REN_WALL aperture origins only live in the legacy/global Plan CS.
        }

        // A global result is rejected because the composition below would transform it again. This
        // call can also update the shared placement state.
        if (!ok && TryGetPortOrigin(port, out var fallback, out var isGlobal, out var fallbackPath) && !isGlobal)
        {
            local = fallback;
            ok = true;
            coordinatePath = $"{fallbackPath}+host";
        }

        if (!ok)
        {
            // This path marks that the zero default is in use.
            coordinatePath = "origin+host";
        }

        if (!TryComposeHostedLocalToWorldXy(
                hostedRaw,
                spatialHostRaw,
                local,
                out x,
                out y,
                out var method))
        {
            return false;
        }

        // The full path then reads, for example,
        // "local+host:typed-owner-placement+host:typed-owner-placement".
        coordinatePath = $"{coordinatePath}:{method}";
        return true;
    }

    private static bool TryTransformOwnerLocalPoint(
        object rawObj,
        Renga.Point3D local,
        out double x,
        out double y,
        out string method)
    {
        // Wraps the 3D transform and keeps only X and Y.
        x = y = double.NaN;
        method = "none";
        Renga.Point3D world;
        if (!TryTransformLocalPoint3D(rawObj, local, out world, out method))
        {
            return false;
        }

        x = world.X;
        y = world.Y;
        return true;
    }

    private static bool TryTransformLocalPoint3D(
        object rawObj,
        Renga.Point3D local,
        out Renga.Point3D world,
        out string method)
    {
        world = default;
        method = "none";
        if (rawObj == null)
        {
            return false;
        }

        // A direct cast is tried first, then GetInterfaceByName, whose exceptions are swallowed.
        // Without a level object nothing is transformed.
        var levelTyped = rawObj as Renga.ILevelObject;
        if (levelTyped == null && rawObj is Renga.IModelObject mo)
        {
            try { levelTyped = mo.GetInterfaceByName("ILevelObject") as Renga.ILevelObject; }
            catch { }
        }

        if (levelTyped == null)
        {
            return false;
        }

        try
        {
            var typedPlacement = levelTyped.GetPlacement();
            if (typedPlacement == null)
            {
                return false;
            }

            // Affine mapping: world = Origin + local.X*AxisX + local.Y*AxisY + local.Z*AxisZ. For
            // example, Origin (1000,2000,0), AxisX (0,1,0), AxisY (-1,0,0) and local (100,0,0)
            // give world (1000,2100,0).
            var o = typedPlacement.Origin;
            var ex = typedPlacement.AxisX;
            var ey = typedPlacement.AxisY;
            var ez = typedPlacement.AxisZ;
            world = new Renga.Point3D
            {
                X = o.X + ex.X * local.X + ey.X * local.Y + ez.X * local.Z,
                Y = o.Y + ex.Y * local.X + ey.Y * local.Y + ez.Y * local.Z,
                Z = o.Z + ex.Z * local.X + ey.Z * local.Y + ez.Z * local.Z
            };
            method = "typed-owner-placement";
            // Only X and Y must be finite. Z is returned but not checked.
            return double.IsFinite(world.X) && double.IsFinite(world.Y);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns a tuple instead of a bool, with NaN coordinates on failure. Strategies run in order
    /// and the first that yields a placement wins: typed cast, interface lookup via dynamic,
    /// dynamic GetPlacement, dynamic Placement3D, then reflection. The method string names the one
    /// that succeeded.
    /// </summary>
    public static (double x, double y, double z, string method) TryResolveWorldPlacementOrigin(object rawObj)
    {
        if (rawObj == null)
        {
            return (double.NaN, double.NaN, double.NaN, "null");
        }

        if (rawObj is Renga.ILevelObject levelTyped)
        {
            try
            {
                var placement = levelTyped.GetPlacement();
                if (placement != null)
                {
                    var origin = placement.Origin;
                    return (origin.X, origin.Y, origin.Z, "cast:ILevelObject");
                }
            }
            catch
            {
                // fallback below
            }
        }

        if (rawObj is Renga.IModelObject model)
        {
            try
            {
                var iface = model.GetInterfaceByName("ILevelObject");
                if (iface != null)
                {
                    // Dynamic binding reads the interface returned by GetInterfaceByName without
                    // casting it to the typed interface.
                    dynamic levelObj = iface;
                    var placement = levelObj.GetPlacement();
                    if (placement != null)
                    {
                        var origin = placement.Origin;
                        double originX = origin.X;
                        double originY = origin.Y;
                        double originZ = origin.Z;
                        return (originX, originY, originZ, "GetInterfaceByName:ILevelObject(dynamic)");
                    }
                }
            }
            catch
            {
                // object does not expose ILevelObject
            }
        }

        try
        {
            dynamic anyObj = rawObj;
            var placement = anyObj.GetPlacement();
            if (placement != null)
            {
                var origin = placement.Origin;
                double originX = origin.X;
                double originY = origin.Y;
                double originZ = origin.Z;
                return (originX, originY, originZ, "dynamic.GetPlacement");
            }
        }
        catch
        {
            // fallback below
        }

        try
        {
            dynamic anyObj = rawObj;
            var placement = anyObj.Placement3D;
            if (placement != null)
            {
                var origin = placement.Origin;
                double originX = origin.X;
                double originY = origin.Y;
                double originZ = origin.Z;
                return (originX, originY, originZ, "dynamic.Placement3D");
            }
        }
        catch
        {
            // fallback below
        }

        // Three member names under two binding modes give six attempts. Any exception moves on to
        // the next pair, and a null placement or origin also skips ahead.
        foreach (var propertyName in new[] { "Placement3D", "Placement", "GetPlacement" })
        {
            foreach (var flags in new[]
                     {
                         System.Reflection.BindingFlags.GetProperty,
                         System.Reflection.BindingFlags.InvokeMethod
                     })
            {
                try
                {
                    var placementObj = rawObj.GetType().InvokeMember(
                        propertyName,
                        flags,
                        null,
                        rawObj,
                        null,
                        System.Globalization.CultureInfo.InvariantCulture);
                    if (placementObj == null)
                    {
                        continue;
                    }

                    // Origin, X, Y and Z are each looked up as either a field or a property.
                    var originObj = placementObj.GetType().InvokeMember(
                        "Origin",
                        System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.GetProperty,
                        null,
                        placementObj,
                        null,
                        System.Globalization.CultureInfo.InvariantCulture);
                    if (originObj == null)
                    {
                        continue;
                    }

                    var ox = Convert.ToDouble(originObj.GetType().InvokeMember(
                        "X",
                        System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.GetProperty,
                        null,
                        originObj,
                        null,
                        System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);
                    var oy = Convert.ToDouble(originObj.GetType().InvokeMember(
                        "Y",
                        System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.GetProperty,
                        null,
                        originObj,
                        null,
                        System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);
                    // Z is optional and stays 0 if it cannot be read. X and Y must succeed, or
                    // this candidate is abandoned.
                    var oz = 0.0;
                    try
                    {
                        oz = Convert.ToDouble(originObj.GetType().InvokeMember(
                            "Z",
                            System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.GetProperty,
                            null,
                            originObj,
                            null,
                            System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                    }

                    // For example, "reflection:Placement:prop" or
                    // "reflection:GetPlacement:method".
                    return (ox, oy, oz, $"reflection:{propertyName}:{(flags == System.Reflection.BindingFlags.GetProperty ? "prop" : "method")}");
                }
                catch
                {
                    // next candidate
                }
            }
        }

        // All strategies failed.
        return (double.NaN, double.NaN, double.NaN, "none");
    }

    private static bool IsNearZeroOrigin(Renga.Point3D origin)
    {
        // All three coordinates must be near zero, so an origin like (0, 0, 3000) is not near
        // zero.
        return Math.Abs(origin.X) < NearZeroOriginThresholdMm
               && Math.Abs(origin.Y) < NearZeroOriginThresholdMm
               && Math.Abs(origin.Z) < NearZeroOriginThresholdMm;
    }

    /// <summary>
    /// Ориентация ниши для ABI-менеджера: REN_WALL_OPENING_ROUND выводит ось проема из owner wall baseline,
    /// поэтому в отчете нужно сюда упаковать аффинную ось owner wall в глобальных координатах Plan CS.
    /// </summary>
    public static bool TryGetPortPlanAxisXy(Renga.IPort port, object ownerRaw, out double axisX, out double axisY)
    {
        // Overload without a spatial host, which allows the global-axis route.
        return TryGetPortPlanAxisXy(port, ownerRaw, null, out axisX, out axisY);
    }

    public static bool TryGetPortPlanAxisXy(Renga.IPort port, object ownerRaw, object spatialHostRaw, out double axisX, out double axisY)
    {
        axisX = axisY = 0;
        if (port == null)
        {
            return false;
        }

        // The global axis is tried only without a spatial host. With a host, the axis is always
        // built from the local placement and rotated.
        if (spatialHostRaw == null
            && TryReadPortAxisInProjectCs(port, ownerRaw, spatialHostRaw, true, out axisX, out axisY))
        {
            return true;
        }

        return TryReadPortAxisInProjectCs(port, ownerRaw, spatialHostRaw, false, out axisX, out axisY);
    }

    /// <summary>
    /// Reads the X and Y of the placement's x-axis. The axis is rejected when it has almost no plan
    /// component, so xAxis (0,0,1) gives a sum of 0 and returns false.
    /// </summary>
    private static bool TryReadPortAxisXy(Renga.Placement3D placement, out double axisX, out double axisY)
    {
        axisX = axisY = 0;
        try
        {
            var xAxis = placement.xAxis;
            axisX = xAxis.X;
            axisY = xAxis.Y;
            return Math.Abs(axisX) + Math.Abs(axisY) > 1e-6;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryReadPortAxisInProjectCs(
        Renga.IPort port,
        object ownerRaw,
        object spatialHostRaw,
        bool preferGlobal,
        out double axisX,
        out double axisY)
    {
        axisX = axisY = 0;
        // The global placement is skipped once the runtime has been marked legacy.
        if (preferGlobal && _globalPortPlacementState >= 0)
        {
            try
            {
                var global = port.GlobalPlacement;
                // As with positions, a near-zero global origin makes the global axis unusable, and
                // control falls to the local route.
                if (!IsNearZeroOrigin(global.Origin) && TryReadPortAxisXy(global, out axisX, out axisY))
                {
                    return true;
                }
            }
            catch
            {
                // Legacy path below.
            }
        }

        try
        {
            // The local axis is rotated by the owner and then, if a host is given, by the host. If
            // the host rotation fails, the owner-rotated axis is kept.
            if (!TryReadPortAxisXy(port.LocalPlacement, out var localX, out var localY))
            {
                return false;
            }

            if (!TryRotatePlanAxis(ownerRaw, localX, localY, out axisX, out axisY))
            {
                return false;
            }

            if (spatialHostRaw != null
                && TryRotatePlanAxis(spatialHostRaw, axisX, axisY, out var hostedX, out var hostedY))
            {
                axisX = hostedX;
                axisY = hostedY;
            }

            return Math.Abs(axisX) + Math.Abs(axisY) > 1e-6;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Applies only the rotational part of the level placement. The origin is ignored and only the
    /// plan components of AxisX and AxisY are used. For example, AxisX (0,1), AxisY (-1,0) and
    /// local (1,0) give world (0,1).
    /// </summary>
    private static bool TryRotatePlanAxis(object ownerRaw, double localX, double localY, out double worldX, out double worldY)
    {
        worldX = worldY = 0;
        var levelTyped = ownerRaw as Renga.ILevelObject;
        if (levelTyped == null && ownerRaw is Renga.IModelObject mo)
        {
            try { levelTyped = mo.GetInterfaceByName("ILevelObject") as Renga.ILevelObject; }
            catch { /* model may not expose the interface */ }
        }

        if (levelTyped == null)
        {
            return false;
        }

        try
        {
            var placement = levelTyped.GetPlacement();
            if (placement == null)
            {
                return false;
            }

            var ax = placement.AxisX;
            var ay = placement.AxisY;
            worldX = ax.X * localX + ay.X * localY;
            worldY = ax.Y * localX + ay.Y * localY;
            // A rotated axis with almost no plan length counts as failure.
            return Math.Abs(worldX) + Math.Abs(worldY) > 1e-6;
        }
        catch
        {
            return false;
        }
    }
}
