/*
 * Turns room objects from the model into 2D outline polygons and caches one result per object id.
 * GetOutline picks a path by the room's Automatic flag: automatic rooms compute a region and take
 * its first contour, while the others read their baseline curve in a global placement. Both paths
 * flatten curves through PolyCurveToPolygon or CurveToPolygon into AppendCurve. AppendCurve
 * expands nested polycurves, samples arcs and appends points deduplicated against the last one.
 * Complete accepts three or more points and otherwise logs and yields null. Extraction failures
 * are logged and return null rather than throwing. Clear empties the cache so outlines are read
 * again.
 */
using System;
using System.Collections.Generic;
using NLog;
using Renga;

namespace RenteVo.TepManager
{
    /// <summary>
    /// Контуры помещений для плана из модели Renga.
    /// Режимы:
    /// - расчётное Automatic=true — контур по CalculateRegion;
    /// - нерасчётное Automatic=false — контур по GetBaselineInCS с глобальной СК.
    /// </summary>
    internal sealed class RoomPlanOutlineExtractor
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Keyed by object Id; failed or too-short outlines are stored as null, so they are not
        /// retried until Clear.
        /// </summary>
        private readonly Dictionary<int, List<(double, double)>> _cache = new Dictionary<int, List<(double, double)>>();
        /// <summary>
        /// Each arc is split into 12 equal parameter steps, plus its end point.
        /// </summary>
        private const int ArcSamples = 12;

        public void Clear() => _cache.Clear();

        /// <summary>Контур в условных координатах (X/Y модели), null если недоступен.</summary>
        public List<(double x, double y)> GetOutline(IModelObject obj)
        {
            if (obj == null) return null;
            // A cached null also hits here, so a failed room returns null at once without logging
            // again.
            if (_cache.TryGetValue(obj.Id, out var cached)) return cached;
            var pts = TryExtract(obj);
            // Anything under three points is cached as null, so callers only ever receive usable
            // polygons or null.
            _cache[obj.Id] = (pts != null && pts.Count >= 3) ? pts : null;
            return _cache[obj.Id];
        }

        private static List<(double x, double y)> TryExtract(IModelObject obj)
        {
            IRoom room = obj as IRoom;
            if (room == null)
            {
                _logger.Warn("TEP plan roomId={RoomId} outline-failed: object is not IRoom", obj?.Id ?? 0);
                return null;
            }

            bool isAutomatic;
            // Reading Automatic can throw, so it is guarded; the room then gets no outline.
            try { isAutomatic = room.Automatic; }
            catch (Exception ex)
            {
                _logger.Warn(ex, "TEP plan roomId={RoomId} outline-failed: cannot read Automatic", obj.Id);
                return null;
            }

            if (isAutomatic)
                return TryExtractAutomatic(room, obj.Id);

            return TryExtractBaseline(room, obj, obj.Id);
        }

        /// <summary>Расчётное: Room.CalculateRegion → Region2D → внешний контур и полигонизация.</summary>
        private static List<(double x, double y)> TryExtractAutomatic(IRoom room, int roomId)
        {
            try
            {
                // Computes the region from the room's own control point; a null result or null
                // region is handled just below.
                var result = room.CalculateRegion(room.ControlPoint);
                IRegion2D region = result?.Region;
                if (region == null)
                {
                    LogFailed(roomId, true, "baseline=n/a region=null");
                    return null;
                }

                int contourCount = region.GetContourCount();
                if (contourCount < 1)
                {
                    LogFailed(roomId, true, $"baseline=n/a contours={contourCount}");
                    return null;
                }

                // Only contour 0 is used, as the outer boundary; any further contours are ignored.
                object outerContour = region.GetContour(0);
                IPolyCurve2D poly = outerContour as IPolyCurve2D;
                if (poly == null)
                {
                    LogFailed(roomId, true, "baseline=n/a outer-contour=not-polycurve");
                    return null;
                }

                var points = PolyCurveToPolygon(poly, roomId, "automatic", out int count, out var issues);
                return Complete(roomId, true, "baseline=n/a", points, count, issues);
            }
            catch (Exception ex)
            {
                LogFailed(roomId, true, $"baseline=n/a exception={ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>Нерасчётное: IBaseline2DObject.GetBaselineInCS(global placement) → ICurve2D.</summary>
        private static List<(double x, double y)> TryExtractBaseline(IRoom room, IModelObject obj, int roomId)
        {
            // The cast can fail for a room that does not expose a baseline, which is logged as
            // missing-object-interface.
            IBaseline2DObject baselineObj = obj as IBaseline2DObject;
            if (baselineObj == null)
            {
                LogFailed(roomId, false, "baseline=missing-object-interface");
                return null;
            }

            try
            {
                // Origin (0,0) with x axis (1,0) asks for the baseline in global model
                // coordinates.
                Placement2D global = CreateGlobalPlacement2D();
                ICurve2D baseline = baselineObj.GetBaselineInCS(global);

                if (baseline == null)
                {
                    LogFailed(roomId, false, "baseline=null");
                    return null;
                }

                var points = CurveToPolygon(baseline, roomId, "baseline", out int segmentCount, out var issues);
                return Complete(roomId, false, "baseline=present", points, segmentCount, issues);
            }
            catch (Exception ex)
            {
                LogFailed(roomId, false, $"baseline=exception:{ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        private static Placement2D CreateGlobalPlacement2D()
        {
            return new Placement2D
            {
                Origin = new Point2D { X = 0, Y = 0 },
                xAxis  = new Vector2D { X = 1, Y = 0 },
            };
        }

        /// <summary>
        /// Each segment has its own try, so one bad segment is recorded as an issue and skipped
        /// while the rest still contribute points. The outer catch covers a failing
        /// GetSegmentCount; segmentCount then stays 0 and an empty list is returned. Issues have
        /// the form "index:type:exception" and are logged once together.
        /// </summary>
        private static List<(double x, double y)> PolyCurveToPolygon(IPolyCurve2D poly,
            int roomId, string source, out int segmentCount, out List<string> issues)
        {
            segmentCount = 0;
            issues = new List<string>();
            if (poly == null) return null;

            var pts = new List<(double x, double y)>();
            ICurve2D currentSegment = null;
            try
            {
                segmentCount = poly.GetSegmentCount();
                for (int i = 0; i < segmentCount; i++)
                {
                    // Reset on every pass so that, if GetSegment itself throws, CurveType reports
                    // "null" rather than the previous segment's type.
                    currentSegment = null;
                    try
                    {
                        currentSegment = poly.GetSegment(i);
                        if (currentSegment == null)
                        {
                            issues.Add($"{i}:null");
                            continue;
                        }
                        AppendCurve(currentSegment, pts);
                    }
                    catch (Exception ex)
                    {
                        issues.Add($"{i}:{CurveType(currentSegment)}:{ex.GetType().Name}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                issues.Add("count:" + ex.GetType().Name + ": " + ex.Message);
            }

            if (issues.Count > 0)
                _logger.Warn("TEP plan roomId={RoomId} source={Source} problematic-segments={Issues}",
                    roomId, source, string.Join(" | ", issues));

            return pts;
        }

        private static List<(double x, double y)> CurveToPolygon(ICurve2D curve,
            int roomId, string source, out int segmentCount, out List<string> issues)
        {
            // A single curve counts as one segment; for a polycurve the value is overwritten by
            // the delegated call.
            segmentCount = curve is IPolyCurve2D poly ? -1 : 1;
            issues = new List<string>();

            if (curve is IPolyCurve2D poly2)
                return PolyCurveToPolygon(poly2, roomId, source, out segmentCount, out issues);

            var pts = new List<(double x, double y)>();
            try
            {
                // A failing single curve yields an issue tagged with index 0 and an empty or
                // partial point list, which Complete then rejects.
                AppendCurve(curve, pts);
            }
            catch (Exception ex)
            {
                issues.Add($"0:{CurveType(curve)}:{ex.GetType().Name}: {ex.Message}");
            }

            if (issues.Count > 0)
                _logger.Warn("TEP plan roomId={RoomId} source={Source} problematic-segments={Issues}",
                    roomId, source, string.Join(" | ", issues));

            return pts;
        }

        /// <summary>
        /// Final gate shared by both paths: at least three points gives a Debug success log and the
        /// list; otherwise the baseline status, counts and issue total are logged as a failure and
        /// null is returned.
        /// </summary>
        private static List<(double x, double y)> Complete(int roomId, bool automatic,
            string baselineStatus, List<(double x, double y)> points, int segmentCount, List<string> issues)
        {
            if (points != null && points.Count >= 3)
            {
                _logger.Debug("TEP plan roomId={RoomId} Automatic={Automatic} {Baseline} segments={Segments} points={Points} outline-ok issues={Issues}",
                    roomId, automatic, baselineStatus, segmentCount, points.Count, issues?.Count ?? 0);
                return points;
            }
            LogFailed(roomId, automatic, $"{baselineStatus} segments={segmentCount} points={points?.Count ?? 0} outline-points-insufficient issues={issues?.Count ?? 0}");
            return null;
        }

        private static void LogFailed(int roomId, bool automatic, string details)
        {
            _logger.Warn("TEP plan roomId={RoomId} Automatic={Automatic} {Details} outline-failed",
                roomId, automatic, details);
        }

        private static string CurveType(ICurve2D curve)
        {
            // Never throws: a null curve gives "null" and a failing type read gives "unknown", so
            // it is safe inside catch blocks.
            try { return curve?.Curve2DType.ToString() ?? "null"; }
            catch { return "unknown"; }
        }

        /// <summary>Полигонизация одного ICurve2D (линия / дуга / полилиния).</summary>
        private static void AppendCurve(ICurve2D curve, List<(double x, double y)> pts)
        {
            if (curve == null) return;

            // Nested polycurves recurse; an exception from a nested segment propagates to the
            // caller's per-segment catch.
            if (curve.Curve2DType == Curve2DType.Curve2DType_PolyCurve && curve is IPolyCurve2D nestedPoly)
            {
                int nested = nestedPoly.GetSegmentCount();
                for (int i = 0; i < nested; i++)
                    AppendCurve(nestedPoly.GetSegment(i), pts);
                return;
            }

            if (curve.Curve2DType == Curve2DType.Curve2DType_Arc)
            {
                var min = curve.MinParameter;
                var max = curve.MaxParameter;
                // Samples t = min + (max-min)*i/12 for i = 0..11. For min 0 and max π, that gives
                // 0, π/12, …, 11π/12; the end point at π is added below.
                for (int i = 0; i < ArcSamples; i++)
                {
                    try
                    {
                        var t = min + (max - min) * i / ArcSamples;
                        var q = curve.GetPointOn(t); // t — double
                        AddUnique(pts, q.X, q.Y);
                    }
                    catch { break; }
                }
                try
                {
                    // The loop never reaches t = max, so the end point is fetched separately; a
                    // failure here is ignored.
                    var e = curve.GetEndPoint();
                    AddUnique(pts, e.X, e.Y);
                }
                catch { /* ignore */ }
                return;
            }

            // Lines and other non-arc types contribute only their begin point; in a chained
            // contour the next segment's begin supplies the end.
            var begin = curve.GetBeginPoint();
            AddUnique(pts, begin.X, begin.Y);
        }

        private static void AddUnique(List<(double x, double y)> pts, double x, double y)
        {
            // Compares only with the last point, using a tolerance of 1e-6 on each axis; a point
            // equal to an earlier, non-adjacent point is still added.
            if (pts.Count == 0) { pts.Add((x, y)); return; }
            var last = pts[pts.Count - 1];
            if (Math.Abs(last.Item1 - x) > 1e-6 || Math.Abs(last.Item2 - y) > 1e-6)
                pts.Add((x, y));
        }
    }
}
