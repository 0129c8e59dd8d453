/*
 * Turns view names such as "front", "top-left" or "bottom-back-right" into camera poses. Names are
 * trimmed, lower-cased and split on '-': one part selects a face, two or three parts are summed as
 * unit axis directions into an edge or corner direction, and the eye is placed at the camera's
 * current distance from its unchanged target. Pure top and bottom views put the eye exactly on the
 * Z axis with a horizontal up snapped to 45° steps from the camera's approach. SnapFace applies a
 * pose at once, and ExactPoleEye is shared with the animator.
 */
using System;
using Velveren.Geometry;
using Velveren.Import.Renga;

namespace RenteVo.ViewportOverlay;

/// <summary>Направления видов и up: фиксированные ракурсы, грани, рёбра и углы, pole.</summary>
internal static class ViewportCameraDirections
{
    /// <summary>
    /// Z-component threshold of the view direction for pure top/bottom.
    /// </summary>
    internal const float PurePoleDirZ = 0.95f;
    /// <summary>
    /// Jumps without animation; an unknown name or a null camera leaves the camera as it is.
    /// </summary>
    public static void SnapFace(Camera cam, string face)
    {
        if (cam == null) return;
        if (!TryComputeLookAt(cam, face, out var pos, out var target, out var up)) return;
        cam.LookAt(pos, target, up);
    }

    /// <summary>
    /// Classifies by the number of dash-separated parts alone, without checking the words, so
    /// "foo-bar" counts as an edge. Blank input and four or more parts give "unknown".
    /// </summary>
    public static string ClassifyNavKind(string face)
    {
        face = face?.Trim().ToLowerInvariant() ?? "";
        if (string.IsNullOrEmpty(face)) return "unknown";
        return face.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries).Length switch
        {
            1 => "face",
            2 => "edge",
            3 => "corner",
            _ => "unknown"
        };
    }

    /// <summary>Целевая eye/target/up для фиксированных ракурсов и виджет-направлений (без drift пользователя).</summary>
    public static bool TryComputeLookAt(Camera cam, string face, out Point3D pos, out Point3D target, out Point3D up)
    {
        // Outputs start at default; after the camera check, target holds the camera's target even
        // on a false return.
        pos = default;
        target = default;
        up = default;
        if (cam == null) return false;

        face = face?.Trim().ToLowerInvariant() ?? "";
        target = cam.TargetPosition;
        var eye = cam.CameraPosition;
        var diff = eye - target;
        // The current eye distance is kept so switching views does not zoom; a zero or invalid
        // distance becomes 5.
        float dist = diff.Magnitude();
        if (dist < 1e-4f || float.IsNaN(dist) || float.IsInfinity(dist))
            dist = 5f;

        var parts = face.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
        // Edge and corner names: every part must be a known face. Example: "top-front" sums
        // (0,0,1) and (0,-1,0), normalized to about (0, -0.707, 0.707). Opposite parts such as
        // "left-right" cancel to zero and are rejected by the magnitude check.
        if (parts.Length >= 2 && parts.Length <= 3)
        {
            var sum = new Point3D(0f, 0f, 0f);
            int n = 0;
            bool needsWorldUpProjection = false;
            foreach (var part in parts)
            {
                // Any top or bottom part tilts the view, so up is later projected from world Z
                // instead of used as is.
                bool isVerticalOctant = part == "top" || part == "bottom";
                if (isVerticalOctant) needsWorldUpProjection = true;
                if (!TryGetFaceDirection(part, out var direction)) continue;
                sum += direction;
                n++;
            }

            if (n != parts.Length)
                return false;

            var magnitude = sum.Magnitude();
            if (magnitude <= 1e-4f)
                return false;

            var normalized = new Point3D(sum.X / magnitude, sum.Y / magnitude, sum.Z / magnitude);
            pos = target + new Point3D(normalized.X * dist, normalized.Y * dist, normalized.Z * dist);
            // Horizontal edges have a direction with zero Z, so world Z is already perpendicular
            // to them.
            up = needsWorldUpProjection
                ? ProjectWorldUpForDirection(normalized)
                : new Point3D(0, 0, 1);
            return true;
        }

        // Single faces: the eye sits on an axis at the current distance; side views use world Z as
        // up.
        switch (face)
        {
            case "front":
                pos = target + new Point3D(0, -dist, 0);
                up = new Point3D(0, 0, 1);
                return true;
            case "back":
                pos = target + new Point3D(0, dist, 0);
                up = new Point3D(0, 0, 1);
                return true;
            case "left":
                pos = target + new Point3D(-dist, 0, 0);
                up = new Point3D(0, 0, 1);
                return true;
            case "right":
                pos = target + new Point3D(dist, 0, 0);
                up = new Point3D(0, 0, 1);
                return true;
            case "top":
            case "bottom":
                {
                    bool top = face == "top";
                    // Pure top/bottom: eye exactly on the Z axis, up derived from the approach direction.
                    var cleanUp = ComputeApproachPreservingTopBottomScreenUp(cam, top);

                    // zRel is the Z component of the eye-to-target direction. Example: eye at
                    // target + (0,0,10) gives zRel = -1 and horizXY = 0, which counts as already
                    // on the top pole.
                    float zRel = (target.Z - eye.Z) / dist;
                    float horizXY = MathF.Sqrt(
                        (eye.X - target.X) * (eye.X - target.X) +
                        (eye.Y - target.Y) * (eye.Y - target.Y));
                    // On the pole means within the 0.95 threshold and a horizontal offset under 5%
                    // of the distance; then the computed up is negated in XY.
                    bool eyeAlreadyPurePole = top
                        ? (zRel < -PurePoleDirZ && horizXY < dist * 0.05f)
                        : (zRel > PurePoleDirZ && horizXY < dist * 0.05f);
                    if (eyeAlreadyPurePole)
                        cleanUp = new Point3D(-cleanUp.X, -cleanUp.Y, 0f);

                    // The eye is placed exactly on the Z axis, dropping any horizontal offset the
                    // camera had.
                    pos = ExactPoleEye(target, dist, top);
                    up = cleanUp;
                    return true;
                }
            default:
                return false;
        }
    }

    /// <summary>
    /// Maps 26 names (6 faces, 12 edges, 8 corners) to enum values; part order matters, so
    /// "front-top" is not recognized. On false the out value is Top.
    /// </summary>
    public static bool TryMapFaceToOrientation(string face, out CameraOrientationKind orientation)
    {
        orientation = CameraOrientationKind.Top;
        face = face?.Trim().ToLowerInvariant() ?? "";
        switch (face)
        {
            case "top":
                orientation = CameraOrientationKind.Top;
                return true;
            case "bottom":
                orientation = CameraOrientationKind.Bottom;
                return true;
            case "front":
                orientation = CameraOrientationKind.Front;
                return true;
            case "back":
                orientation = CameraOrientationKind.Back;
                return true;
            case "left":
                orientation = CameraOrientationKind.Left;
                return true;
            case "right":
                orientation = CameraOrientationKind.Right;
                return true;
            case "top-front":
                orientation = CameraOrientationKind.TopFront;
                return true;
            case "top-back":
                orientation = CameraOrientationKind.TopBack;
                return true;
            case "top-left":
                orientation = CameraOrientationKind.TopLeft;
                return true;
            case "top-right":
                orientation = CameraOrientationKind.TopRight;
                return true;
            case "bottom-front":
                orientation = CameraOrientationKind.BottomFront;
                return true;
            case "bottom-back":
                orientation = CameraOrientationKind.BottomBack;
                return true;
            case "bottom-left":
                orientation = CameraOrientationKind.BottomLeft;
                return true;
            case "bottom-right":
                orientation = CameraOrientationKind.BottomRight;
                return true;
            case "front-left":
                orientation = CameraOrientationKind.FrontLeft;
                return true;
            case "front-right":
                orientation = CameraOrientationKind.FrontRight;
                return true;
            case "back-left":
                orientation = CameraOrientationKind.BackLeft;
                return true;
            case "back-right":
                orientation = CameraOrientationKind.BackRight;
                return true;
            case "top-front-left":
                orientation = CameraOrientationKind.TopFrontLeft;
                return true;
            case "top-front-right":
                orientation = CameraOrientationKind.TopFrontRight;
                return true;
            case "top-back-left":
                orientation = CameraOrientationKind.TopBackLeft;
                return true;
            case "top-back-right":
                orientation = CameraOrientationKind.TopBackRight;
                return true;
            case "bottom-front-left":
                orientation = CameraOrientationKind.BottomFrontLeft;
                return true;
            case "bottom-front-right":
                orientation = CameraOrientationKind.BottomFrontRight;
                return true;
            case "bottom-back-left":
                orientation = CameraOrientationKind.BottomBackLeft;
                return true;
            case "bottom-back-right":
                orientation = CameraOrientationKind.BottomBackRight;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Up для pure top/bottom: горизонтальное направление подхода камеры к target, привязанное к шагу 45°.
    /// </summary>
    private static Point3D ComputeApproachPreservingTopBottomScreenUp(Camera cam, bool top)
    {
        var eye = cam.CameraPosition;
        var target = cam.TargetPosition;
        // vx, vy are the horizontal part of eye-to-target. Example: eye at -Y looking along +Y
        // gives (0, d), which snaps to up (0,1,0).
        float vx = target.X - eye.X, vy = target.Y - eye.Y;
        float orbitLen = (float)System.Math.Sqrt(vx * vx + vy * vy);
        float dist = (eye - target).Magnitude();
        if (dist < 1e-4f) dist = 5f;

        var currentUp = cam.UpVector;
        // Length of the current up's horizontal part, used when the eye has no horizontal offset
        // from the target.
        float upH = (float)System.Math.Sqrt(currentUp.X * currentUp.X + currentUp.Y * currentUp.Y);

        float zRel = (target.Z - eye.Z) / dist;
        bool alreadyPole = top ? zRel < -PurePoleDirZ : zRel > PurePoleDirZ;
        // Camera already on the pole: seed from the orbital approach, else from the horizontal part of the current up.
        if (alreadyPole)
        {
            // On the pole the approach counts only above 2% of the distance, so a near-zero offset
            // does not decide the direction; below that the current up's horizontal part is used,
            // then +Y.
            if (orbitLen > dist * 0.02f)
                return SnapPlanarYawToCardinalOrEdge45(vx / orbitLen, vy / orbitLen);
            if (upH > 1e-4f)
                return SnapPlanarYawToCardinalOrEdge45(currentUp.X / upH, currentUp.Y / upH);
            return new Point3D(0f, 1f, 0f);
        }

        float sx, sy;
        // Off the pole any non-negligible approach is used, falling back the same way.
        if (orbitLen > 1e-4f)
        {
            sx = vx / orbitLen;
            sy = vy / orbitLen;
        }
        else if (upH > 1e-4f)
        {
            sx = currentUp.X / upH;
            sy = currentUp.Y / upH;
        }
        else
        {
            sx = 0f;
            sy = 1f;
        }
        return SnapPlanarYawToCardinalOrEdge45(sx, sy);
    }

    /// <summary>Привязка планарного направления к ближайшему из восьми шагов по 45°.</summary>
    private static Point3D SnapPlanarYawToCardinalOrEdge45(float sx, float sy)
    {
        // Rounds the atan2 angle to the nearest multiple of 45°, exact halves going to the even
        // step. Example: (0.8, 0.6) is 36.87°, 0.819 steps, rounding to 45° and returning about
        // (0.707, 0.707, 0).
        float angDeg = (float)System.Math.Round(System.Math.Atan2(sy, sx) * (180.0 / System.Math.PI) / 45.0) * 45.0f;
        angDeg *= (float)(System.Math.PI / 180.0);
        return new Point3D(MathF.Cos(angDeg), MathF.Sin(angDeg), 0f);
    }

    /// <summary>
    /// Pure top/bottom: eye на оси Z над/под target (без эпсилона).
    /// </summary>
    internal static Point3D ExactPoleEye(Point3D target, float dist, bool top)
    {
        // The eye lies exactly above or below the target, so the view direction is parallel to Z
        // and the up must be horizontal.
        float z = top ? dist : -dist;
        return target + new Point3D(0f, 0f, z);
    }

    /// <summary>
    /// Unit direction from target to eye per face: front at -Y, back at +Y, left at -X, right at
    /// +X, top at +Z.
    /// </summary>
    private static bool TryGetFaceDirection(string face, out Point3D direction)
    {
        switch (face)
        {
            case "front":
                direction = new Point3D(0f, -1f, 0f);
                return true;
            case "back":
                direction = new Point3D(0f, 1f, 0f);
                return true;
            case "left":
                direction = new Point3D(-1f, 0f, 0f);
                return true;
            case "right":
                direction = new Point3D(1f, 0f, 0f);
                return true;
            case "top":
                direction = new Point3D(0f, 0f, 1f);
                return true;
            case "bottom":
                direction = new Point3D(0f, 0f, -1f);
                return true;
            default:
                direction = new Point3D(0f, 0f, 0f);
                return false;
        }
    }

    /// <summary>
    /// Negates the target-to-eye direction into forward and removes forward's component from world
    /// Z. Example: (0,-0.707,0.707) gives forward (0,0.707,-0.707) and up (0,0.707,0.707). A
    /// vertical forward leaves nothing to project, so +Y is returned.
    /// </summary>
    private static Point3D ProjectWorldUpForDirection(Point3D targetToEye)
    {
        float vx = -targetToEye.X;
        float vy = -targetToEye.Y;
        float vz = -targetToEye.Z;

        float forwardZ = vz;
        float upProjX = -vx * forwardZ;
        float upProjY = -vy * forwardZ;
        float upProjZ = 1f - vz * forwardZ;

        float len = (float)System.Math.Sqrt(upProjX * upProjX + upProjY * upProjY + upProjZ * upProjZ);
        if (len < 1e-4f)
            return new Point3D(0f, 1f, 0f);

        return new Point3D(upProjX / len, upProjY / len, upProjZ / len);
    }
}
