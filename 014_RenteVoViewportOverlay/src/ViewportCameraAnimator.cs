/*
 * Moves the viewport camera from its current pose to a requested eye, target and up over a fixed
 * 200 ms window, driven by a WinForms timer that ticks every 5 ms. AnimateLookAt records the start
 * pose and precomputes start and end directions, distances and planar up yaws, then starts the
 * timer. Each OnTick computes an eased pose, writes it through Camera.LookAt and reports it to the
 * optional frame callback. Views straight along the Z axis pin the eye to the pole and turn only
 * the up yaw. AnimateLookAt, Stop and Dispose all tear down a running timer.
 */
using System;
using System.Diagnostics;
using Velveren.Geometry;
using Velveren.Import.Renga;
using System.Windows.Forms;

namespace RenteVo.ViewportOverlay;

/// <summary>Плавная интерполяция камеры через LookAt для программных сценариев (фиксированные виды и т.п.).</summary>
internal sealed class ViewportCameraAnimator : IDisposable
{
    /// <summary>
    /// Returns the angle of the vector's XY projection in degrees, from +X toward +Y, between -180
    /// and 180; e.g. (0, 1, z) gives 90. Z is ignored.
    /// </summary>
    private static float PlanarYawDeg(Velveren.Geometry.Point3D v)
        => MathF.Atan2(v.Y, v.X) * 180f / MathF.PI;

    /// <summary>
    /// Shortest signed turn between two angles, folded into [-180, 180]; e.g. from 170 to -170 the
    /// raw -340 becomes 20, so the yaw sweep crosses 180 instead of going back through 0.
    /// </summary>
    private static float DeltaDeg(float fromDeg, float toDeg)
    {
        var d = toDeg - fromDeg;
        while (d > 180f) d -= 360f;
        while (d < -180f) d += 360f;
        return d;
    }
    /// <summary>
    /// Length of every transition; OnTick divides elapsed stopwatch time by this to get progress.
    /// </summary>
    public const int TransitionMs = 200;
    /// <summary>
    /// Requested timer interval only; progress comes from the stopwatch, not from counting ticks,
    /// so late ticks lower the frame rate but not the duration.
    /// </summary>
    private const int TickMs = 5;

    /// <summary>
    /// Read again on every tick; a null camera cancels the animation.
    /// </summary>
    private readonly Func<Camera> _getCamera;
    /// <summary>
    /// Checked before starting and on every tick; false stops the animation without writing a final
    /// frame.
    /// </summary>
    private readonly Func<bool> _canAnimate;
    /// <summary>Синхронизация кэша после каждого кадра.</summary>
    private readonly Action<Point3D, Point3D, Point3D> _onFrame;
    /// <summary>
    /// Non-null only while a transition runs; IsAnimating reads its Enabled flag and StopTimerOnly
    /// disposes and clears it.
    /// </summary>
    private System.Windows.Forms.Timer? _timer;
    /// <summary>
    /// Measures time since AnimateLookAt started; cleared together with the timer.
    /// </summary>
    private Stopwatch? _animStopwatch;

    /// <summary>
    /// Start pose taken from the camera and requested end pose, fixed for the whole transition and
    /// read by every tick.
    /// </summary>
    private Point3D _startPos;
    private Point3D _endPos;
    private Point3D _startTarget;
    private Point3D _endTarget;
    private Point3D _startUp;
    private Point3D _endUp;
    /// <summary>Стартовое направление target→камера.</summary>
    private Point3D _startDir;
    /// <summary>
    /// End direction from target to eye; a Z component beyond ±0.95 marks the end as a pure top or
    /// bottom view.
    /// </summary>
    private Point3D _endDir;
    /// <summary>Расстояние target→eye для старта и конца.</summary>
    private float _startDist;
    private float _endDist;
    /// <summary>Планарный yaw up-вектора на старте и в конце; для pure top/bottom интерполируется горизонтальный поворот up.</summary>
    private float _startYawDeg;
    private float _endYawDeg;

    public ViewportCameraAnimator(
        Func<Camera> getCamera,
        Func<bool> canAnimate,
        Action<Point3D, Point3D, Point3D>? onFrame = null)
    {
        // Both delegates are required; onFrame may be null and is then simply not invoked.
        _getCamera = getCamera ?? throw new ArgumentNullException(nameof(getCamera));
        _canAnimate = canAnimate ?? throw new ArgumentNullException(nameof(canAnimate));
        _onFrame = onFrame;
    }

    /// <summary>
    /// False after the final frame or Stop, because both clear the timer field.
    /// </summary>
    public bool IsAnimating => _timer?.Enabled == true;

    /// <summary>Плавный переход от текущей камеры к заданной позиции, цели и up.</summary>
    public void AnimateLookAt(Point3D endPos, Point3D endTarget, Point3D endUp)
    {
        // With animation disallowed or no camera, the call does nothing: the camera is not moved
        // and a running transition keeps going.
        if (!_canAnimate()) return;
        var cam = _getCamera();
        if (cam == null) return;

        // Cancels a running transition so its ticks stop writing; the new one starts from the
        // camera's current pose, which may be mid-transition.
        StopTimerOnly();

        _startPos = cam.CameraPosition;
        _startTarget = cam.TargetPosition;
        _startUp = cam.UpVector;
        _endPos = endPos;
        _endTarget = endTarget;
        _endUp = endUp;

        var startTv = Sub(_startPos, _startTarget);
        var endTv = Sub(_endPos, _endTarget);
        // A zero or invalid start distance becomes 5, and an invalid end distance takes the start
        // distance, so the radial blend never starts from zero or NaN.
        _startDist = startTv.Magnitude();
        _endDist = endTv.Magnitude();
        if (_startDist < 1e-4f || float.IsNaN(_startDist) || float.IsInfinity(_startDist))
            _startDist = 5f;
        if (_endDist < 1e-4f || float.IsNaN(_endDist) || float.IsInfinity(_endDist))
            _endDist = _startDist;

        // Unit directions from target to eye; when normalization gives a near-zero vector the
        // start falls back to an eye at -Y and the end to an eye above the target.
        _startDir = SafeNormalize(startTv, new Point3D(0, -1, 0));
        _endDir = SafeNormalize(endTv, new Point3D(0, 0, 1));

        // Старт и конец на одном полюсе: если up старта ближе к концу с противоположным знаком yaw,
        // разворачиваем его по горизонтали.
        bool bothPureTop = _startDir.Z > 0.95f && _endDir.Z > 0.95f;
        bool bothPureBottom = _startDir.Z < -0.95f && _endDir.Z < -0.95f;
        // Both ends look along the same pole: if mirroring the start up through the Z axis
        // (negating X and Y) brings it closer to the end up, the mirrored up becomes the start.
        // Example: start up (1,0,0), end up (-1,0,0) gives dot -1 and flipped dot 1, so the start
        // becomes (-1,0,0).
        if (bothPureTop || bothPureBottom)
        {
            var su = SafeNormalize(_startUp, new Point3D(0, 1, 0));
            var eu = SafeNormalize(_endUp, new Point3D(0, bothPureBottom ? 1 : -1, 0));
            var dot = Dot(su, eu);
            var dotFlip = Dot(new Point3D(-su.X, -su.Y, su.Z), eu);
            if (dotFlip > dot)
                _startUp = new Point3D(-_startUp.X, -_startUp.Y, _startUp.Z);
        }

        // Планарный yaw up-вектора в плоскости XY.
        _startYawDeg = PlanarYawDeg(_startUp);
        _endYawDeg = PlanarYawDeg(_endUp);
        // Progress is measured from this point.
        _animStopwatch = System.Diagnostics.Stopwatch.StartNew();

        // A fresh timer per transition; a WinForms timer raises Tick on the message loop of the
        // thread that created it.
        _timer = new System.Windows.Forms.Timer { Interval = TickMs };
        _timer.Tick += OnTick;
        _timer.Start();
    }

    public void Stop() => StopTimerOnly();

    /// <summary>
    /// The handler is detached before disposal, teardown exceptions are swallowed, and the finally
    /// block clears timer and stopwatch, so IsAnimating turns false even if teardown throws.
    /// </summary>
    private void StopTimerOnly()
    {
        if (_timer == null) return;
        try
        {
            _timer.Stop();
            _timer.Tick -= OnTick;
            _timer.Dispose();
        }
        catch { /* ignore */ }
        finally
        {
            _timer = null;
            _animStopwatch = null;
        }
    }

    /// <summary>
    /// The eased progress selects one of four paths: the exact final frame at t = 1, a yaw-only
    /// spin at a pole, linear blending when directions nearly match, or rotating the view direction
    /// along the arc from start to end.
    /// </summary>
    private void OnTick(object? sender, EventArgs e)
    {
        // Conditions can change mid-transition; both checks stop without writing a final pose.
        if (!_canAnimate())
        {
            Stop();
            return;
        }

        var cam = _getCamera();
        if (cam == null)
        {
            Stop();
            return;
        }

        // A missing stopwatch counts as full duration and forces the final frame. Example: 100 ms
        // elapsed gives 0.5, eased to 1 - 0.5³ = 0.875.
        var elapsed = _animStopwatch?.ElapsedMilliseconds ?? TransitionMs;
        var t = Math.Min(1f, elapsed / (float)TransitionMs);
        t = EaseOutCubic(t);

        bool endIsPoleTop = _endDir.Z > 0.95f;
        bool endIsPoleBottom = _endDir.Z < -0.95f;
        // True when the end is a pole view whose up is mostly horizontal and not zero; the final
        // frame then writes the up negated, and the arc path builds its up from the yaw sweep
        // rather than SlerpUp.
        bool endPoleYawFlip =
            (endIsPoleTop || endIsPoleBottom) &&
            MathF.Abs(_endUp.Z) < 0.5f &&
            (MathF.Abs(_endUp.X) + MathF.Abs(_endUp.Y)) > 1e-3f;

        Point3D pos;
        Point3D target;
        Point3D up;
        bool applyFlippedUpOnWrite;
        // At full progress the end pose is written exactly instead of interpolated, then the
        // animation stops.
        if (t >= 1f)
        {
            // Финальный кадр: сразу фиксируем конец.
            pos = _endPos;
            // For pole ends the eye is rebuilt on the Z axis through the target, dropping any
            // horizontal offset in the requested position; a zero end distance falls back to the
            // measured end offset, then to 5.
            if (endIsPoleTop || endIsPoleBottom)
            {
                var endC = _endDist > 1e-4f ? _endDist : (_endPos - _endTarget).Magnitude();
                if (endC < 1e-4f) endC = 5f;
                pos = ViewportCameraDirections.ExactPoleEye(_endTarget, endC, _endDir.Z > 0.95f);
            }
            var skyEnd = _endUp;
            if (endPoleYawFlip)
                skyEnd = new Velveren.Geometry.Point3D(-_endUp.X, -_endUp.Y, -_endUp.Z);
            cam.LookAt(pos, _endTarget, skyEnd);
            // The callback gets the camera's values read back after LookAt, not the requested
            // ones.
            var applied = cam.UpVector;
            _onFrame?.Invoke(cam.CameraPosition, cam.TargetPosition, applied);
            Stop();
            return;
        }

        // Cosine of the angle between start and end directions; above 0.9995, under about 1.8°,
        // they are treated as the same direction.
        float d = Math.Clamp(Dot(_startDir, _endDir), -1f, 1f);
        applyFlippedUpOnWrite = false;
        if (d > 0.9995f)
        {
            // Pure top/bottom с поворотом по yaw: eye — точно на оси Z над/под target.
            bool bothPole = MathF.Abs(_startUp.Z) < 0.5f && MathF.Abs(_endUp.Z) < 0.5f;
            bool yawAnim = bothPole
                && ((_endDir.Z > 0.95f) || (_endDir.Z < -0.95f));
            if (yawAnim)
            {
                // Интерполируем только yaw: eye и target оставляем в конечной точке.
                float c = _endDist > 1e-4f ? _endDist : (_endPos - _endTarget).Magnitude();
                if (c < 1e-4f) c = 5f;
                target = _endTarget;
                bool top = _endDir.Z > 0.95f;
                pos = ViewportCameraDirections.ExactPoleEye(target, c, top);
                float deltaYaw = DeltaDeg(_startYawDeg, _endYawDeg);
                float yaw = (_startYawDeg + deltaYaw * t) * MathF.PI / 180f;
                up = new Point3D(MathF.Cos(yaw), MathF.Sin(yaw), 0f);
                // Up is made perpendicular to the view axis, which points down for a top view and
                // up for a bottom view; the flag negates it for LookAt while the callback keeps
                // this value.
                var ex = top ? new Point3D(0, 0, -1) : new Point3D(0, 0, 1);
                up = OrthonormalizeUp(up, ex);
                applyFlippedUpOnWrite = true;
            }
            else
            {
                // Directions nearly match, so eye and target are blended linearly; up comes from
                // the yaw sweep when both ups are horizontal, otherwise from SlerpUp, and is then
                // made perpendicular to the blended forward.
                pos = Lerp(_startPos, _endPos, t);
                target = Lerp(_startTarget, _endTarget, t);
                if (bothPole)
                {
                    float deltaYaw = DeltaDeg(_startYawDeg, _endYawDeg);
                    float yaw = (_startYawDeg + deltaYaw * t) * MathF.PI / 180f;
                    up = new Point3D(MathF.Cos(yaw), MathF.Sin(yaw), 0f);
                }
                else
                {
                    up = SlerpUp(_startUp, _endUp, t);
                }
                var fwdSame = SafeNormalize(new Point3D(target.X - pos.X, target.Y - pos.Y, target.Z - pos.Z), new Point3D(0, -1, 0));
                up = OrthonormalizeUp(up, fwdSame);
            }
        }
        else
        {
            // General case: the start direction is rotated part of the way toward the end
            // direction and the eye is placed along it from the blended target, so the eye swings
            // around the target rather than moving in a straight line.
            target = Lerp(_startTarget, _endTarget, t);
            var dir = ApplyPartialRotation(_startDir, _startDir, _endDir, t);
            dir = SafeNormalize(dir, _endDir);
            // Example: distances 10 and 20 at t = 0.5 give 15.
            float dist = _startDist + (_endDist - _startDist) * t;
            pos = new Point3D(
                target.X + dir.X * dist,
                target.Y + dir.Y * dist,
                target.Z + dir.Z * dist);
            var forward = new Point3D(-dir.X, -dir.Y, -dir.Z);
            if (endPoleYawFlip)
            {
                // Yaw sweep whose vertical part fades linearly from the start up's Z to zero, so
                // up is horizontal when the pole end is reached.
                var deltaYaw = DeltaDeg(_startYawDeg, _endYawDeg);
                var yaw = (_startYawDeg + deltaYaw * t) * MathF.PI / 180f;
                var vertT = _startUp.Z * (1f - t);
                up = OrthonormalizeUp(new Point3D(MathF.Cos(yaw), MathF.Sin(yaw), vertT), forward);
            }
            else
            {
                up = OrthonormalizeUp(SlerpUp(_startUp, _endUp, t), forward);
            }
        }

        // При анимации yaw на полюсе в LookAt передаётся инвертированный up, в кэш — исходный.
        var writeUp = applyFlippedUpOnWrite
            ? new Point3D(-up.X, -up.Y, -up.Z)
            : up;
        // LookAt gets writeUp while the callback gets up; they differ only in the pole yaw spin.
        cam.LookAt(pos, target, writeUp);
        _onFrame?.Invoke(pos, target, up);
    }

    // ---------- vector math ----------

    private static Point3D Lerp(Point3D a, Point3D b, float t) =>
        new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);

    private static Point3D Sub(Point3D a, Point3D b) =>
        new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    private static float Dot(Point3D a, Point3D b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    private static Point3D Cross(Point3D a, Point3D b) => new Point3D(
        a.Y * b.Z - a.Z * b.Y,
        a.Z * b.X - a.X * b.Z,
        a.X * b.Y - a.Y * b.X);

    /// <summary>
    /// Returns the fallback whenever the result of Normalize is shorter than 1e-4.
    /// </summary>
    private static Point3D SafeNormalize(Point3D v, Point3D fallback)
    {
        var n = v.Normalize();
        return n.Magnitude() < 1e-4f ? fallback : n;
    }

    /// <summary>
    /// Fast start, slow finish: t = 0.5 maps to 0.875, and 0 and 1 map to themselves.
    /// </summary>
    private static float EaseOutCubic(float t) => 1f - MathF.Pow(1f - t, 3f);

    /// <summary>
    /// Rotates v by fraction t of the angle from fromDir to toDir about their common normal. Nearly
    /// equal directions leave v unchanged; opposite ones have no unique normal, so an axis is built
    /// by crossing from with X, or with Y when from is close to X, and the angle is 180°.
    /// </summary>
    private static Point3D ApplyPartialRotation(Point3D v, Point3D fromDir, Point3D toDir, float t)
    {
        var from = SafeNormalize(fromDir, new Point3D(0, 0, 1));
        var to = SafeNormalize(toDir, new Point3D(0, 0, 1));
        float d = Math.Clamp(Dot(from, to), -1f, 1f);
        if (d > 0.9995f) return v;

        Point3D axis;
        float angle;
        if (d < -0.9995f)
        {
            axis = MathF.Abs(from.X) < 0.9f ? Cross(from, new Point3D(1, 0, 0)) : Cross(from, new Point3D(0, 1, 0));
            axis = SafeNormalize(axis, new Point3D(0, 1, 0));
            angle = MathF.PI;
        }
        else
        {
            axis = SafeNormalize(Cross(from, to), new Point3D(0, 1, 0));
            angle = MathF.Acos(d);
        }
        return RotateAroundAxis(v, axis, angle * t);
    }

    /// <summary>
    /// Rodrigues rotation; the axis must be unit length, which callers ensure through
    /// SafeNormalize. Example: v = (1,0,0), axis Z, 90° gives (0,1,0).
    /// </summary>
    private static Point3D RotateAroundAxis(Point3D v, Point3D axis, float angle)
    {
        float cos = MathF.Cos(angle);
        float sin = MathF.Sin(angle);
        var cross = Cross(axis, v);
        float dot = Dot(axis, v);
        float oneMinus = 1f - cos;
        return new Point3D(
            v.X * cos + cross.X * sin + axis.X * dot * oneMinus,
            v.Y * cos + cross.Y * sin + axis.Y * dot * oneMinus,
            v.Z * cos + cross.Z * sin + axis.Z * dot * oneMinus);
    }

    /// <summary>
    /// Spherical blend of normalized ups: near-equal vectors are lerped and renormalized, opposite
    /// ones turn 180°·t about a perpendicular axis, others turn t times their angle about their
    /// cross product.
    /// </summary>
    private static Point3D SlerpUp(Point3D a, Point3D b, float t)
    {
        a = SafeNormalize(a, new Point3D(0, 0, 1));
        b = SafeNormalize(b, new Point3D(0, 0, 1));
        float d = Math.Clamp(Dot(a, b), -1f, 1f);
        if (d > 0.9995f)
            return SafeNormalize(Lerp(a, b, t), b);
        if (d < -0.9995f)
        {
            var axis = MathF.Abs(a.X) < 0.9f
                ? SafeNormalize(Cross(a, new Point3D(1, 0, 0)), new Point3D(0, 1, 0))
                : SafeNormalize(Cross(a, new Point3D(0, 1, 0)), new Point3D(0, 0, 1));
            return RotateAroundAxis(a, axis, MathF.PI * t);
        }
        float angle = MathF.Acos(d);
        var arcAxis = SafeNormalize(Cross(a, b), new Point3D(0, 1, 0));
        return RotateAroundAxis(a, arcAxis, angle * t);
    }

    /// <summary>
    /// Removes up's component along forward and renormalizes. If up is parallel to forward, X (or Y
    /// when forward is near X) crossed with forward is used. Example: up (0,0,1), forward (0,0,-1)
    /// gives (0,1,0).
    /// </summary>
    private static Point3D OrthonormalizeUp(Point3D up, Point3D forward)
    {
        forward = SafeNormalize(forward, new Point3D(0, -1, 0));
        up = SafeNormalize(up, new Point3D(0, 0, 1));
        float dot = Dot(up, forward);
        var projected = new Point3D(
            up.X - forward.X * dot,
            up.Y - forward.Y * dot,
            up.Z - forward.Z * dot);
        var n = projected.Magnitude();
        if (n < 1e-4f)
            return SafeNormalize(Cross(MathF.Abs(forward.X) < 0.9f ? new Point3D(1, 0, 0) : new Point3D(0, 1, 0), forward), new Point3D(0, 0, 1));
        return new Point3D(projected.X / n, projected.Y / n, projected.Z / n);
    }

    /// <summary>
    /// Stops and releases a running timer; nothing else is torn down, so the instance can still
    /// start new transitions.
    /// </summary>
    public void Dispose() => Stop();
}
