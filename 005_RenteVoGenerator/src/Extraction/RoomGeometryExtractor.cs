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
        private readonly Dictionary<int, List<(double X, double Y)>> _polygons = new Dictionary<int, List<(double X, double Y)>>();

        public RoomGeometryExtractor(IApplication app) => _app = app;

        public void InvalidateCaches() => _polygons.Clear();

        /// <summary>Perimeters of the rooms among the ids (their baselines in the global CS); other ids are skipped.</summary>
        public List<RoomPerimeterData> ExtractRoomPerimetersByIds(int[] ids)
        {
            var result = new List<RoomPerimeterData>();
            var objects = _app?.Project?.Model?.GetObjects();
            foreach (var id in ids ?? new int[0])
            {
                var obj = objects?.GetById(id);
                if (obj == null || obj.ObjectType != EntityTypes.Room) continue;
                var curve = obj.GetInterfaceByName("IBaseline2DObject") is IBaseline2DObject b ? RengaPlacementHelper.GetBaseline2DInGlobalCS(b) : null;
                var perimeter = ToPerimeterCurve(curve);
                if (perimeter == null) continue;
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
            return new PerimeterCurveData { CurveType = "2D", IsPolycurve = segments.Count > 1, IsClosed = true, Length = segments.Sum(s => s.Length), Segments = segments };
        }

        /// <summary>Closed outline of the room (arcs sampled), or null.</summary>
        public List<(double X, double Y)> GetRoomPolygon(RoomPerimeterData room)
        {
            if (room?.PerimeterCurve == null) return null;
            if (room.ObjectId > 0 && _polygons.TryGetValue(room.ObjectId, out var cached)) return cached;
            var polygon = PolygonOperations.PerimeterCurveToPolygon(room.PerimeterCurve, 12);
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
            var result = inset > 0 ? PolygonOperations.OffsetPolygonInward(polygon, inset) : polygon;
            if (result != null && reflRepair && inset > 0)
                result = PolygonOperations.RemoveSmallProtrusionsRecessions(result, inset, inset, 0.75);
            return result;
        }
    }
}
