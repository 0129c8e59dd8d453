using System.Text.Json;
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Models;

namespace RenteVo.Generator.Features
{
    /// <summary>
    /// Turns polygons, circles and segment chains (mm) into floor import data (a closed
    /// BaselineCurve plus FloorParameters) and checks and repairs closed contours for the host.
    /// </summary>
    public class PolygonContourProcessor
    {
        private const double JoinTolMm = 0.05;
        private readonly Dictionary<string, FloorImportData> _cache = new Dictionary<string, FloorImportData>();

        public void ResetCache() => _cache.Clear();

        private static FloorParameters ParamsOf(FloorGridParameters grid) => new FloorParameters
        {
            Thickness = grid?.Thickness ?? 0,
            VerticalOffset = grid?.VerticalOffset ?? 0,
            RoundingRadius = grid?.RoundingRadius ?? 0,
            MaterialId = grid?.MaterialId ?? 0,
        };

        public static BaselineSegment Line((double X, double Y) a, (double X, double Y) b, int index)
        {
            double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            return new BaselineSegment
            {
                Type = "line",
                Index = index,
                Length = len,
                Geometry = JsonSerializer.SerializeToElement(new LineSegment
                {
                    Start = new BaselinePoint2D { X = a.X, Y = a.Y },
                    End = new BaselinePoint2D { X = b.X, Y = b.Y },
                    Length = len,
                }),
            };
        }

        private static BaselineSegment Arc((double X, double Y) c, double r, double a0, double sweep, int index)
        {
            var arc = new ArcSegment
            {
                Center = new BaselinePoint2D { X = c.X, Y = c.Y },
                Start = new BaselinePoint2D { X = c.X + r * Math.Cos(a0), Y = c.Y + r * Math.Sin(a0) },
                End = new BaselinePoint2D { X = c.X + r * Math.Cos(a0 + sweep), Y = c.Y + r * Math.Sin(a0 + sweep) },
                Radius = r,
                ArcAngleRadians = Math.Abs(sweep),
                Direction = sweep < 0 ? "clockwise" : "counterclockwise",
            };
            return new BaselineSegment { Type = "arc", Index = index, Length = r * Math.Abs(sweep), Geometry = JsonSerializer.SerializeToElement(arc) };
        }

        private static FloorImportData ToData(List<BaselineSegment> segments, FloorParameters p) => segments == null || segments.Count == 0 ? null : new FloorImportData
        {
            BaselineCurve = new BaselineCurve
            {
                CurveType = "2D",
                IsClosed = true,
                IsPolycurve = segments.Count > 1,
                SegmentCount = segments.Count,
                Segments = segments,
            },
            FloorParameters = p,
        };

        /// <summary>
        /// Floor data of a polygon (closed or open ring; at least 3 distinct points); with radius
        /// its convex corners are rounded (shrunk and regrown by radius, corners sampled).
        /// </summary>
        public FloorImportData PolygonToFloor(List<(double X, double Y)> polygon, FloorGridParameters grid, double radius)
        {
            var ring = PolygonOperations.EnsureClosedCopy(polygon, 1e-6, 3);
            if (ring != null && radius > 0)
                ring = PolygonOperations.OffsetPolygonOutward(PolygonOperations.OffsetPolygonInward(ring, radius), radius, Clipper2Lib.JoinType.Round) ?? ring;
            if (ring == null || ring.Count < 4 || PolygonOperations.PolygonAreaAbsolute(ring) < 1e-6) return null;
            string key = string.Join(";", ring.Select(p => $"{p.X:0.###},{p.Y:0.###}")) + "|" + grid?.Thickness + "|" + grid?.VerticalOffset + "|" + grid?.MaterialId;
            if (_cache.TryGetValue(key, out var cached)) return cached;
            var segs = new List<BaselineSegment>();
            for (int i = 0; i + 1 < ring.Count; i++)
                if (PolygonOperations.DistanceBetweenPoints(ring[i], ring[i + 1]) > 1e-9) segs.Add(Line(ring[i], ring[i + 1], segs.Count));
            return _cache[key] = ToData(segs, ParamsOf(grid));
        }

        /// <summary>Floor data of a circle (two half arcs).</summary>
        public FloorImportData CircleToFloor((double X, double Y) center, double radius, FloorGridParameters grid)
        {
            if (radius <= 0) return null;
            return ToData(new List<BaselineSegment> { Arc(center, radius, 0, Math.PI, 0), Arc(center, radius, Math.PI, Math.PI, 1) }, ParamsOf(grid));
        }

        /// <summary>Floor data of a polygon with the part inside a circle cut away (the circle sampled every 10°).</summary>
        public FloorImportData PolygonWithCircleCutoutToFloor(List<(double X, double Y)> polygon, (double X, double Y) center, double radius, FloorGridParameters grid)
        {
            var circle = Enumerable.Range(0, 36).Select(k => (X: center.X + radius * Math.Cos(k * Math.PI / 18), Y: center.Y + radius * Math.Sin(k * Math.PI / 18))).ToList();
            var parts = PolygonOperations.DifferencePolygonWithPolygon(PolygonOperations.EnsureClosedCopy(polygon), PolygonOperations.EnsureClosedCopy(circle));
            var largest = parts == null || parts.Count == 0 ? null : PolygonOperations.SelectLargestPolygon(parts);
            return largest == null ? null : PolygonToFloor(largest, grid, 0);
        }

        /// <summary>Floor data of a square of side 2·halfSize around the centre.</summary>
        public static FloorImportData CreateRectFloorImportData(double centerX, double centerY, double halfSize, FloorParameters parameters)
        {
            (double X, double Y) P(double dx, double dy) => (centerX + dx * halfSize, centerY + dy * halfSize);
            var pts = new[] { P(-1, -1), P(1, -1), P(1, 1), P(-1, 1), P(-1, -1) };
            return ToData(Enumerable.Range(0, 4).Select(i => Line(pts[i], pts[i + 1], i)).ToList(), parameters);
        }

        public static FloorImportData ClosedSegmentsToFloor(List<BaselineSegment> segments, FloorGridParameters grid)
        {
            var prepared = PrepareClosedForRenga(segments);
            return prepared == null ? null : ToData(prepared, ParamsOf(grid));
        }

        /// <summary>Sweep of the arc in radians (from its angle, else from its end points and direction).</summary>
        public static double ArcSweepRadians(ArcSegment arc)
        {
            if (arc == null) return 0;
            if (arc.ArcAngleRadians > 1e-12) return Math.Abs(arc.ArcAngleRadians);
            double a0 = Math.Atan2(arc.Start.Y - arc.Center.Y, arc.Start.X - arc.Center.X);
            double a1 = Math.Atan2(arc.End.Y - arc.Center.Y, arc.End.X - arc.Center.X);
            double s = arc.Direction == "clockwise" ? a0 - a1 : a1 - a0;
            while (s <= 0) s += 2 * Math.PI;
            return s;
        }

        internal static (double X, double Y) StartOf(BaselineSegment s) => s.Type == "arc"
            ? Pt(JsonSerializer.Deserialize<ArcSegment>(s.Geometry).Start) : Pt(JsonSerializer.Deserialize<LineSegment>(s.Geometry).Start);

        internal static (double X, double Y) EndOf(BaselineSegment s) => s.Type == "arc"
            ? Pt(JsonSerializer.Deserialize<ArcSegment>(s.Geometry).End) : Pt(JsonSerializer.Deserialize<LineSegment>(s.Geometry).End);

        private static (double X, double Y) Pt(BaselinePoint2D p) => (p.X, p.Y);

        /// <summary>
        /// Part of the segment from 'from' to 'to' (points on it). For an arc the part runs in the
        /// arc's direction, or the other way when mid lies on that side. Null if degenerate.
        /// </summary>
        public static BaselineSegment TrimSegment(BaselineSegment src, (double X, double Y) from, (double X, double Y) to, int index, (double X, double Y)? mid)
        {
            if (src == null || PolygonOperations.DistanceBetweenPoints(from, to) < 1e-9) return null;
            if (src.Type != "arc") return Line(from, to, index);
            var arc = JsonSerializer.Deserialize<ArcSegment>(src.Geometry);
            var c = Pt(arc.Center);
            double a0 = Math.Atan2(from.Y - c.Y, from.X - c.X), a1 = Math.Atan2(to.Y - c.Y, to.X - c.X);
            bool cw = arc.Direction == "clockwise";
            double Sweep(bool clockwise) { double s = clockwise ? a0 - a1 : a1 - a0; while (s <= 0) s += 2 * Math.PI; return clockwise ? -s : s; }
            double sweep = Sweep(cw);
            if (mid.HasValue)
            {
                double am = Math.Atan2(mid.Value.Y - c.Y, mid.Value.X - c.X), sm = cw ? a0 - am : am - a0;
                while (sm <= 0) sm += 2 * Math.PI;
                if (sm > Math.Abs(sweep)) sweep = Sweep(!cw);
            }
            return Arc(c, arc.Radius, a0, sweep, index);
        }

        /// <summary>Point within tol of the segment (line: distance to it; arc: to its circle, within its sweep).</summary>
        public static bool PointOnSegment((double X, double Y) p, BaselineSegment seg, double tol)
        {
            if (seg == null) return false;
            if (seg.Type == "arc")
            {
                var arc = JsonSerializer.Deserialize<ArcSegment>(seg.Geometry);
                double d = Math.Abs(PolygonOperations.DistanceBetweenPoints(p, Pt(arc.Center)) - arc.Radius);
                if (d > tol) return false;
                var trimmed = TrimSegment(seg, Pt(arc.Start), p, 0, null);
                return trimmed == null || trimmed.Length <= seg.Length + tol;
            }
            var a = StartOf(seg); var b = EndOf(seg);
            double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
            double t = len2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
            return PolygonOperations.DistanceBetweenPoints(p, (a.X + t * dx, a.Y + t * dy)) <= tol;
        }

        /// <summary>Largest gap between the end of a segment and the start of the next (cyclic).</summary>
        public static double MaxJointGap(List<BaselineSegment> segments)
        {
            if (segments == null || segments.Count == 0) return double.MaxValue;
            double max = 0;
            for (int i = 0; i < segments.Count; i++)
                max = Math.Max(max, PolygonOperations.DistanceBetweenPoints(EndOf(segments[i]), StartOf(segments[(i + 1) % segments.Count])));
            return max;
        }

        /// <summary>
        /// Closed chain for the host: degenerate segments dropped, small gaps (up to 1 mm) closed by
        /// moving the next line's start, larger gaps bridged by a line, the last end joined to the
        /// first start, indices renumbered. Arcs of the reference chains (boundaryA, boundaryB)
        /// replace a segment whose ends and middle lie on them when restoreArcs is set. Null below
        /// 2 segments.
        /// </summary>
        public static List<BaselineSegment> PrepareClosedForRenga(List<BaselineSegment> segments, List<BaselineSegment> boundaryA = null,
            List<BaselineSegment> surroundingBaselines = null, bool restoreArcs = false)
        {
            var src = segments?.Where(s => s != null && s.Geometry.ValueKind == JsonValueKind.Object
                && (s.Type == "arc" || PolygonOperations.DistanceBetweenPoints(StartOf(s), EndOf(s)) > 1e-6)).ToList();
            if (src == null || src.Count < 2) return null;
            var refs = restoreArcs ? (boundaryA ?? new List<BaselineSegment>()).Concat(surroundingBaselines ?? new List<BaselineSegment>()).Where(s => s?.Type == "arc").ToList() : new List<BaselineSegment>();
            var result = new List<BaselineSegment>();
            foreach (var s0 in src)
            {
                var s = s0;
                if (s.Type != "arc" && refs.Count > 0)
                {
                    var a = StartOf(s); var b = EndOf(s); var m = ((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                    var onArc = refs.FirstOrDefault(r => PointOnSegment(a, r, JoinTolMm) && PointOnSegment(b, r, JoinTolMm) && !PointOnSegment(m, r, JoinTolMm));
                    if (onArc != null) s = TrimSegment(onArc, a, b, 0, null) ?? s;
                }
                if (result.Count > 0)
                {
                    var end = EndOf(result[result.Count - 1]); var start = StartOf(s);
                    double gap = PolygonOperations.DistanceBetweenPoints(end, start);
                    if (gap > JoinTolMm && gap <= 1.0 && s.Type != "arc") s = Line(end, EndOf(s), 0);
                    else if (gap > JoinTolMm) result.Add(Line(end, start, 0));
                }
                result.Add(s);
            }
            var last = EndOf(result[result.Count - 1]); var first = StartOf(result[0]);
            if (PolygonOperations.DistanceBetweenPoints(last, first) > JoinTolMm) result.Add(Line(last, first, 0));
            for (int i = 0; i < result.Count; i++)
                result[i] = new BaselineSegment { Type = result[i].Type, Geometry = result[i].Geometry, Length = result[i].Length, Index = i };
            return result.Count >= 2 ? result : null;
        }

        /// <summary>A floor curve the host takes: closed within 0.05 mm, at least 2 segments, non-zero area.</summary>
        public static bool TryValidateFloorCurveForRenga(FloorImportData data, out string reason)
        {
            reason = null;
            var segs = data?.BaselineCurve?.Segments;
            if (segs == null || segs.Count < 2) { reason = "мало сегментов"; return false; }
            if (MaxJointGap(segs) > JoinTolMm) { reason = "контур не замкнут"; return false; }
            var pts = segs.Select(StartOf).ToList();
            if (segs.All(s => s.Type != "arc") && PolygonOperations.PolygonAreaAbsolute(pts) < 1.0) { reason = "нулевая площадь"; return false; }
            return true;
        }
    }
}
