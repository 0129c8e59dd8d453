/*
 * Reads plan geometry from the host model: wall and room baselines in the global coordinate
 * system, turned into plain segment data, polygons and bounds. Room perimeters from
 * ExtractRoomPerimetersByIds feed GetRoomPolygon, which samples arcs and caches the outline by
 * room id, and GetRoomInsetPolygon builds on that cached outline. The cache is the only shared
 * state, so after a room changes in the model its entry must be dropped through one of the
 * invalidate methods or the old outline keeps being returned. Wall and bounding-box queries scan
 * all model objects on every call and cache nothing.
 */
using Renga;
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Infrastructure;
using RenteVo.Generator.Models;

namespace RenteVo.Generator.Extraction
{
    /// <summary>Room outlines (mm) from their perimeter curves, cached per room.</summary>
    public class RoomGeometryExtractor
    {
        private readonly IApplication _app;
        /// <summary>
        /// Keyed by room ObjectId; only positive ids are stored. The stored list itself is handed
        /// to callers, so changing a returned polygon changes the cache.
        /// </summary>
        private readonly Dictionary<int, List<(double X, double Y)>> _polygons = new Dictionary<int, List<(double X, double Y)>>();

        public RoomGeometryExtractor(IApplication app) => _app = app;

        public void InvalidateCaches() => _polygons.Clear();

        /// <summary>Forgets the outlines of the rooms (of all rooms when none are named).</summary>
        public void InvalidateRoomCaches(IEnumerable<int> roomIds = null)
        {
            // A null argument clears everything, while an empty collection removes nothing; ids
            // that were never cached are ignored by Remove.
            if (roomIds == null) _polygons.Clear();
            else foreach (var id in roomIds) _polygons.Remove(id);
        }

        public void InvalidateRoomCache(int roomId) => _polygons.Remove(roomId);

        /// <summary>Plan bounds of a perimeter (segment ends and arc extremes), or null.</summary>
        public PerimeterBounds CalcBounds(PerimeterCurveData curve)
        {
            // Bounds come from the sampled polygon rather than from segment end points alone, so
            // an arc that bulges outward widens them.
            var polygon = curve == null ? null : PolygonOperations.PerimeterCurveToPolygon(curve, 12);
            return BoundsOf(polygon);
        }

        private static PerimeterBounds BoundsOf(IEnumerable<(double X, double Y)> points)
        {
            var list = points?.ToList();
            // A null or empty point set gives null rather than zero-size bounds.
            if (list == null || list.Count == 0) return null;
            // Example: points (0,0), (4000,0), (4000,3000) give MinX 0, MaxX 4000, MinY 0, MaxY
            // 3000, Width 4000, Height 3000.
            double minX = list.Min(p => p.X), maxX = list.Max(p => p.X), minY = list.Min(p => p.Y), maxY = list.Max(p => p.Y);
            return new PerimeterBounds { MinX = minX, MaxX = maxX, MinY = minY, MaxY = maxY, Width = maxX - minX, Height = maxY - minY };
        }

        /// <summary>Plan bounds of all objects with a baseline (walls, rooms, floors...), or null.</summary>
        public PerimeterBounds GetModelBoundingBox()
        {
            // Every object that exposes a baseline counts, whatever its type; a missing
            // application, project or model leaves the list empty, so the result is null.
            var objects = _app?.Project?.Model?.GetObjects();
            var points = new List<(double X, double Y)>();
            for (int i = 0; objects != null && i < objects.Count; i++)
            {
                var curve = Baseline(objects.GetByIndex(i));
                if (curve != null) points.AddRange(CurveOffsetProcessor.CurveToPolygon(curve, 4));
            }
            return BoundsOf(points);
        }

        /// <summary>Baselines (global CS) of the walls on the level.</summary>
        public List<ICurve2D> ExtractWallCurvesForLevel(int levelId) =>
            Walls(o => (o.GetInterfaceByName("ILevelObject") as ILevelObject)?.LevelId == levelId);

        /// <summary>Baselines (global CS) of the walls among the ids.</summary>
        public List<ICurve2D> ExtractWallCurvesByIds(IReadOnlyCollection<int> ids)
        {
            // Null ids become an empty set, so no wall matches.
            var set = new HashSet<int>(ids ?? new int[0]);
            return Walls(o => set.Contains(o.Id));
        }

        /// <summary>Wall baselines as straight lines from their begin to their end point.</summary>
        public List<((double, double), (double, double))> ExtractWallBaselinesForLevel(int levelId) =>
            ExtractWallCurvesForLevel(levelId).SelectMany(ToLines).ToList();

        public List<((double, double), (double, double))> ExtractWallBaselinesByIds(IReadOnlyCollection<int> ids) =>
            ExtractWallCurvesByIds(ids).SelectMany(ToLines).ToList();

        private static IEnumerable<((double, double), (double, double))> ToLines(ICurve2D curve)
        {
            // A curved baseline is cut into several polyline pieces, so one wall can yield several
            // lines; a polyline with fewer than two points yields none.
            var pts = CurveOffsetProcessor.CurveToPolyline(curve, 4);
            for (int i = 0; i + 1 < pts.Count; i++)
                yield return ((pts[i].X, pts[i].Y), (pts[i + 1].X, pts[i + 1].Y));
        }

        private List<ICurve2D> Walls(Func<IModelObject, bool> filter)
        {
            var result = new List<ICurve2D>();
            var objects = _app?.Project?.Model?.GetObjects();
            for (int i = 0; objects != null && i < objects.Count; i++)
            {
                var o = objects.GetByIndex(i);
                // The type check runs first, so the filter is only evaluated for walls.
                if (o.ObjectType != EntityTypes.Wall || !filter(o)) continue;
                var curve = Baseline(o);
                if (curve != null) result.Add(curve);
            }
            return result;
        }

        private static ICurve2D Baseline(IModelObject o) =>
            o?.GetInterfaceByName("IBaseline2DObject") is IBaseline2DObject b ? RengaPlacementHelper.GetBaseline2DInGlobalCS(b) : null;

        /// <summary>Perimeters of the rooms among the ids (their baselines in the global CS); other ids are skipped.</summary>
        public List<RoomPerimeterData> ExtractRoomPerimetersByIds(int[] ids)
        {
            var result = new List<RoomPerimeterData>();
            var objects = _app?.Project?.Model?.GetObjects();
            // The result follows the order of ids; unknown ids and non-room objects are skipped,
            // and a repeated id produces a repeated entry.
            foreach (var id in ids ?? new int[0])
            {
                var obj = objects?.GetById(id);
                if (obj == null || obj.ObjectType != EntityTypes.Room) continue;
                var curve = obj.GetInterfaceByName("IBaseline2DObject") is IBaseline2DObject b ? RengaPlacementHelper.GetBaseline2DInGlobalCS(b) : null;
                var perimeter = ToPerimeterCurve(curve);
                if (perimeter == null) continue;
                // LevelId falls back to 0 when the room exposes no level interface.
                result.Add(new RoomPerimeterData
                {
                    ObjectId = id,
                    LevelId = (obj.GetInterfaceByName("ILevelObject") as ILevelObject)?.LevelId ?? 0,
                    ObjectName = obj.Name,
                    PerimeterCurve = perimeter,
                });
            }
            return result;
        }

        private static PerimeterCurveData ToPerimeterCurve(ICurve2D curve)
        {
            if (curve == null) return null;
            // A polycurve is split into its segments; any other curve becomes a single segment.
            var parts = curve is IPolyCurve2D poly
                ? Enumerable.Range(0, poly.GetSegmentCount()).Select(poly.GetSegment).ToList()
                : new List<ICurve2D> { curve };
            var segments = new List<PerimeterSegmentData>();
            foreach (var c in parts)
            {
                var a = c.GetBeginPoint();
                var e = c.GetEndPoint();
                var seg = new PerimeterSegmentData
                {
                    Index = segments.Count,
                    Type = "line",
                    Length = c.GetLength(),
                    Geometry = new PerimeterLineGeometry2D { Start = new BaselinePoint2D { X = a.X, Y = a.Y }, End = new BaselinePoint2D { X = e.X, Y = e.Y } },
                };
                // Only arc-typed segments get centre, radius and direction; every other segment is
                // stored as a line with just its end points. The angle is length over radius, e.g.
                // length 1570.8 with radius 1000 gives about 1.5708 rad, a quarter circle; a zero
                // radius gives 0.
                if (c.Curve2DType == Curve2DType.Curve2DType_Arc && c is IArc2D arc)
                {
                    seg.Type = "arc";
                    seg.Center = new BaselinePoint2D { X = arc.GetCenter().X, Y = arc.GetCenter().Y };
                    seg.Radius = arc.GetRadius();
                    seg.ArcAngleRadians = seg.Radius > 0 ? seg.Length / seg.Radius : 0;
                    seg.Direction = arc.IsClockwise() ? "clockwise" : "counterclockwise";
                }
                segments.Add(seg);
            }
            // IsClosed is set without checking that the last end meets the first start.
            return new PerimeterCurveData { CurveType = "2D", IsPolycurve = segments.Count > 1, IsClosed = true, Length = segments.Sum(s => s.Length), Segments = segments };
        }

        /// <summary>Closed outline of the room (arcs sampled), or null.</summary>
        public List<(double X, double Y)> GetRoomPolygon(RoomPerimeterData room)
        {
            if (room?.PerimeterCurve == null) return null;
            // Rooms with an ObjectId of 0 or less skip the cache and are resampled on every call.
            if (room.ObjectId > 0 && _polygons.TryGetValue(room.ObjectId, out var cached)) return cached;
            var polygon = PolygonOperations.PerimeterCurveToPolygon(room.PerimeterCurve, 12);
            // A null polygon is not stored, so a failed conversion is tried again next time.
            if (room.ObjectId > 0 && polygon != null) _polygons[room.ObjectId] = polygon;
            return polygon;
        }

        /// <summary>
        /// Outline moved inward by inset mm; with reflRepair narrow notches left at reflex corners
        /// are removed. Null when nothing is left.
        /// </summary>
        public List<(double X, double Y)> GetRoomInsetPolygon(RoomPerimeterData room, double inset, IMath math, bool reflRepair = false)
        {
            var polygon = GetRoomPolygon(room);
            if (polygon == null) return null;
            // With inset 0 or less the cached outline itself is returned.
            var result = inset > 0 ? PolygonOperations.OffsetPolygonInward(polygon, inset) : polygon;
            if (result != null && reflRepair && inset > 0)
                result = PolygonOperations.RemoveSmallProtrusionsRecessions(result, inset, inset, 0.75);
            return result;
        }
    }
}
