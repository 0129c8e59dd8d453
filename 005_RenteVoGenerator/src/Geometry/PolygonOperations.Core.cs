/*
 * Basic polygon geometry in millimetres on (X, Y) point lists: closing and opening rings, signed
 * area, centroid, point-in-polygon and distance tests, side-line fitting, coordinate clustering,
 * and clean-up passes that drop collinear vertices, merge short steps, snap edges to the axes and
 * cut self-intersections. Closure is detected by comparing the first and last point within 1e-6
 * mm, so most methods accept open or closed rings. Boolean operations and offsets convert the
 * lists to Clipper2 PathsD without the repeated point, run the library at three decimal places and
 * convert the results back to closed lists. The morphological clean-ups chain two Offset calls
 * (grow then shrink, or the reverse) and then keep the largest ring, or the single outer ring.
 */
using Clipper2Lib;

namespace RenteVo.Generator.Geometry;

/// <summary>
/// Core part of PolygonOperations: the result types of RecoverSharpContour and the basic polygon
/// operations the other parts and the services call (mm; polygons as (X, Y) lists, closed = the
/// first point repeated at the end). Boolean operations and offsets go through Clipper2.
/// </summary>
public static partial class PolygonOperations
{
    /// <summary>
    /// Closure test used by OpenRing, MergeCollinearEdges, MergeParallelEdges and
    /// SnapPolygonToAxes: first and last point closer than this count as one repeated point.
    /// </summary>
    private const double EnsureClosedToleranceStrict = 1e-6;
    /// <summary>
    /// Looser closing gap used only by PerimeterCurveToPolygon, where sampled curve ends may miss
    /// the start by up to half a millimetre.
    /// </summary>
    private const double EnsureClosedToleranceLoose = 0.5;
    private const double AxisAlignedEpsilonRad = 1e-3;
    // Clipper scale of BufferAndUnionLines (mm -> 1/1000 mm)
    private const double ClipperIntegerScale = 1000.0;
    /// <summary>
    /// Number of decimal places Clipper2 rounds to, so every Boolean or offset result lies on a
    /// 0.001 mm grid.
    /// </summary>
    private const int ClipperPrecision = 3;

    /// <summary>
    /// Corner classification stored in SharpCornerInfo.Kind.
    /// </summary>
    public enum SharpCornerKind { Sharp, ChamferCorner, RadiusCorner, KeptArc }

    /// <summary>Result of RecoverSharpContour; Polygon is set (closed) only on success.</summary>
    public class SharpContourResult
    {
        public List<(double X, double Y)> Polygon { get; set; }
        public string FailureReason { get; set; }
        public bool UsedSegmentKinds { get; set; }
        /// <summary>
        /// A polygon alone is not enough: setting FailureReason also makes the result a failure,
        /// even when Polygon is filled.
        /// </summary>
        public bool Success => Polygon != null && FailureReason == null;
        public List<SharpCornerInfo> Corners { get; } = new();
        public List<((double X, double Y) From, (double X, double Y) To)> Sides { get; } = new();
        public List<(int From, int To)> SideVertexRanges { get; } = new();
    }

    public class SharpCornerInfo
    {
        public int Index { get; set; }
        public SharpCornerKind Kind { get; set; }
        public (double X, double Y) Point { get; set; }
        public double TurnDeg { get; set; }
        public double RadiusMm { get; set; }
        public List<(double X, double Y)> Transition { get; set; }
        public string KeepReason { get; set; }
    }

    /// <summary>A side's guide line: a point on it and its unit direction.</summary>
    public readonly struct CollinearSide
    {
        /// <summary>
        /// Direction is taken as a unit vector; TryIntersectSideLines uses its cross product
        /// directly as the sine of the angle between two sides.
        /// </summary>
        public CollinearSide((double X, double Y) point, (double X, double Y) direction)
        {
            Point = point;
            Direction = direction;
        }

        public (double X, double Y) Point { get; }
        public (double X, double Y) Direction { get; }
    }

    // ---------------------------------------------------------------- basics

    /// <summary>Copy closed by repeating the first point (unless already within tolerance); null below minPoints distinct points.</summary>
    public static List<(double X, double Y)> EnsureClosedCopy(List<(double X, double Y)> poly, double tolerance = EnsureClosedToleranceStrict, int minPoints = 3)
    {
        // The copy is made before anything else, so the caller's list is never changed.
        if (poly == null) return null;
        var copy = new List<(double X, double Y)>(poly);
        // A single point never counts as closed, so it is measured against minPoints with its full
        // count of one.
        bool closed = copy.Count > 1 && DistanceBetweenPoints(copy[0], copy[copy.Count - 1]) <= tolerance;
        // Distinct points are counted without the repeated end. Example: a closed triangle of four
        // entries has 3 distinct points and passes minPoints = 3; an open list of two points does
        // not and gives null.
        if ((closed ? copy.Count - 1 : copy.Count) < minPoints) return null;
        if (!closed) copy.Add(copy[0]);
        else copy[copy.Count - 1] = copy[0];
        return copy;
    }

    private static List<(double X, double Y)> OpenRing(List<(double X, double Y)> poly)
    {
        var ring = new List<(double X, double Y)>(poly);
        // Only one trailing duplicate is removed; the returned list is a new copy.
        if (ring.Count > 1 && DistanceBetweenPoints(ring[0], ring[ring.Count - 1]) <= EnsureClosedToleranceStrict) ring.RemoveAt(ring.Count - 1);
        return ring;
    }

    /// <summary>Signed area (shoelace), positive counterclockwise; works on open or closed rings.</summary>
    public static double PolygonArea(List<(double X, double Y)> poly)
    {
        // Fewer than three points enclose no area and give 0.
        if (poly == null || poly.Count < 3) return 0;
        double s = 0;
        for (int i = 0; i < poly.Count; i++)
        {
            var a = poly[i];
            // The modulo adds the edge from the last point back to the first. On a closed ring
            // that edge joins two equal points and adds 0, so both forms give the same sum.
            // Example: the square (0,0),(1,0),(1,1),(0,1) sums 0+1+1+0 = 2, area 1.
            var b = poly[(i + 1) % poly.Count];
            s += a.X * b.Y - b.X * a.Y;
        }
        return s / 2;
    }

    public static double PolygonAreaAbsolute(List<(double X, double Y)> poly) => Math.Abs(PolygonArea(poly));

    /// <summary>Area centroid; the vertex mean for a degenerate ring.</summary>
    public static (double X, double Y) PolygonCentroid(List<(double X, double Y)> poly)
    {
        // The repeated end point is removed first so it does not pull the vertex mean in the
        // degenerate case.
        var ring = OpenRing(poly);
        double a = PolygonArea(ring);
        // Near-zero area would make the 6·A division blow up, so collinear or collapsed rings fall
        // back to the plain mean of the vertices, and an empty ring gives the origin.
        if (Math.Abs(a) < 1e-9) return ring.Count == 0 ? (0, 0) : (ring.Average(p => p.X), ring.Average(p => p.Y));
        double cx = 0, cy = 0;
        for (int i = 0; i < ring.Count; i++)
        {
            var p = ring[i];
            var q = ring[(i + 1) % ring.Count];
            double f = p.X * q.Y - q.X * p.Y;
            cx += (p.X + q.X) * f;
            cy += (p.Y + q.Y) * f;
        }
        // Standard area-weighted centroid; the sign of a cancels the sign of the sums, so
        // clockwise rings give the same centroid as counterclockwise ones.
        return (cx / (6 * a), cy / (6 * a));
    }

    /// <summary>Even-odd ray test.</summary>
    public static bool PointInPolygon(double x, double y, List<(double X, double Y)> poly)
    {
        // Fewer than three points never enclose a point.
        if (poly == null || poly.Count < 3) return false;
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var a = poly[i];
            var b = poly[j];
            // An edge counts only when it straddles the ray's height, which also rules out
            // horizontal edges, so the division by b.Y − a.Y never divides by zero. The crossing X
            // of the edge at height y is compared with x, and each crossing to the right flips the
            // parity.
            if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }

    public static bool PointInPolygon(List<(double X, double Y)> poly, double x, double y) => PointInPolygon(x, y, poly);

    public static bool PointInPolygonOrOnBoundary(List<(double X, double Y)> poly, double x, double y, double tolerance)
        => PointInPolygon(x, y, poly) || DistanceToPolygonEdges((x, y), poly) <= tolerance;

    private static double PointSegmentDistance((double X, double Y) p, (double X, double Y) a, (double X, double Y) b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
        // The projection parameter is clamped to [0, 1], so the nearest point stays on the
        // segment; a segment of (near) zero length is treated as its first point.
        double t = len2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
        return DistanceBetweenPoints(p, (a.X + t * dx, a.Y + t * dy));
    }

    /// <summary>Smallest distance from the point to an edge of the ring.</summary>
    public static double DistanceToPolygonEdges((double X, double Y) p, List<(double X, double Y)> poly)
    {
        // Fewer than two points have no edges; the MaxValue result makes every tolerance test with
        // it fail.
        if (poly == null || poly.Count < 2) return double.MaxValue;
        double best = double.MaxValue;
        // The wrap-around edge from the last point to the first is included; on a closed ring it
        // has zero length and only adds the distance to that point.
        for (int i = 0; i < poly.Count; i++) best = Math.Min(best, PointSegmentDistance(p, poly[i], poly[(i + 1) % poly.Count]));
        return best;
    }

    public static bool AllVerticesInside(List<(double X, double Y)> inner, List<(double X, double Y)> outer)
        => inner != null && outer != null && OpenRing(inner).All(p => PointInPolygonOrOnBoundary(outer, p.X, p.Y, 1e-6));

    /// <summary>Inner lies in outer: its vertices within (1 mm) and at least 99 % of its area inside.</summary>
    public static bool PolygonContainsPolygonApprox(List<(double X, double Y)> outer, List<(double X, double Y)> inner)
    {
        if (outer == null || inner == null || outer.Count < 3 || inner.Count < 3) return false;
        // Vertices are checked with a 1 mm boundary tolerance first, a cheap test that rejects
        // most cases before the Clipper intersection is run.
        if (!OpenRing(inner).All(p => PointInPolygonOrOnBoundary(outer, p.X, p.Y, 1.0))) return false;
        double innerArea = PolygonAreaAbsolute(inner);
        var common = IntersectPolygonWithPolygon(outer, inner);
        // Inner rings with no area pass outright. Otherwise the pieces of the intersection must
        // cover 99 % of the inner area: inner area 100 passes with 99.5 in common and fails with
        // 98.
        return innerArea <= 1e-9 || (common?.Sum(PolygonAreaAbsolute) ?? 0) >= 0.99 * innerArea;
    }

    public static bool BoundsIntersect((double minX, double minY, double maxX, double maxY) a, (double minX, double minY, double maxX, double maxY) b)
        => a.minX <= b.maxX && b.minX <= a.maxX && a.minY <= b.maxY && b.minY <= a.maxY;

    /// <summary>Two segments touch: an end point of one lies within tolerance of the other, or they cross.</summary>
    public static bool AreSegmentsConnected((double X, double Y) a0, (double X, double Y) a1, (double X, double Y) b0, (double X, double Y) b1, double tolerance)
        => PointSegmentDistance(a0, b0, b1) <= tolerance || PointSegmentDistance(a1, b0, b1) <= tolerance
        || PointSegmentDistance(b0, a0, a1) <= tolerance || PointSegmentDistance(b1, a0, a1) <= tolerance
        || SegmentsIntersect(a0, a1, b0, b1);

    private static bool SegmentsIntersect((double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3, (double X, double Y) p4)
        => SegmentSegmentCrossPoint(p1, p2, p3, p4) != null;

    private static double Gap1D(double a0, double a1, double b0, double b1)
        => Math.Max(0, Math.Max(Math.Min(b0, b1) - Math.Max(a0, a1), Math.Min(a0, a1) - Math.Max(b0, b1)));

    /// <summary>Distance of q from the infinite line through a and b.</summary>
    private static double CrossLineDistanceMm((double X, double Y) q, (double X, double Y) a, (double X, double Y) b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
        // Cross product of q − a with the direction, divided by the length; when a and b coincide
        // the line is undefined and the distance to a is used.
        return len < 1e-12 ? DistanceBetweenPoints(q, a) : Math.Abs((q.X - a.X) * dy - (q.Y - a.Y) * dx) / len;
    }

    private static double RingPathLength(List<(double X, double Y)> ring, int from, int to)
    {
        double len = 0;
        // Walks forward from 'from' and wraps at the end until it reaches 'to'; from == to gives
        // 0. Example on a four-point ring: from 3 to 1 adds the edges 3→0 and 0→1.
        for (int k = from; k != to; k = (k + 1) % ring.Count) len += DistanceBetweenPoints(ring[k], ring[(k + 1) % ring.Count]);
        return len;
    }

    /// <summary>Index of the vertex with the largest turn angle.</summary>
    private static int SharpestTurnIndex(List<(double X, double Y)> ring)
    {
        int best = 0;
        double bestTurn = -1;
        for (int i = 0; i < ring.Count; i++)
        {
            var p = ring[(i - 1 + ring.Count) % ring.Count];
            var c = ring[i];
            var n = ring[(i + 1) % ring.Count];
            double a1 = Math.Atan2(c.Y - p.Y, c.X - p.X), a2 = Math.Atan2(n.Y - c.Y, n.X - c.X);
            // IEEERemainder brings the heading change into [−π, π], so the absolute value is the
            // turn whatever the direction of turning; a straight run gives 0 and a full reversal
            // gives π.
            double turn = Math.Abs(Math.IEEERemainder(a2 - a1, 2 * Math.PI));
            // The strict comparison keeps the first index on ties.
            if (turn > bestTurn) { bestTurn = turn; best = i; }
        }
        return best;
    }

    /// <summary>Last index reachable from 'from' while every vertex stays within tolMm of the chord.</summary>
    private static int ExtendCollinearRun(List<(double X, double Y)> ring, int from, double tolMm)
    {
        // The run starts as the single edge from → from + 1 and grows one vertex at a time.
        int n = ring.Count, to = (from + 1) % n;
        while (true)
        {
            int candidate = (to + 1) % n;
            // The run may not wrap around onto its own start vertex.
            if (candidate == from) break;
            bool ok = true;
            for (int k = (from + 1) % n; k != candidate && ok; k = (k + 1) % n)
                ok = CrossLineDistanceMm(ring[k], ring[from], ring[candidate]) <= tolMm;
            // The first failing candidate ends the search; 'to' keeps the last vertex that passed.
            if (!ok) break;
            to = candidate;
        }
        return to;
    }

    /// <summary>Least-squares line through the run's vertices (principal axis).</summary>
    private static CollinearSide? FitSideLine(List<(double X, double Y)> ring, int from, int to)
    {
        var pts = new List<(double X, double Y)>();
        // Collects the vertices from 'from' through 'to' inclusive, wrapping around the ring.
        for (int k = from; ; k = (k + 1) % ring.Count) { pts.Add(ring[k]); if (k == to) break; }
        // from == to leaves a single point, through which no line can be fitted.
        if (pts.Count < 2) return null;
        double mx = pts.Average(p => p.X), my = pts.Average(p => p.Y);
        double sxx = pts.Sum(p => (p.X - mx) * (p.X - mx)), syy = pts.Sum(p => (p.Y - my) * (p.Y - my)), sxy = pts.Sum(p => (p.X - mx) * (p.Y - my));
        // All points coincide, so no direction can be found.
        if (sxx + syy < 1e-12) return null;
        // Direction of the principal axis of the scatter: half the angle of (sxx − syy, 2·sxy).
        // Example: points on the line y = x give sxx = syy and sxy > 0, so the angle is ½·atan2(+,
        // 0) = π/4.
        double angle = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
        var dir = (Math.Cos(angle), Math.Sin(angle));
        var chord = (pts[pts.Count - 1].X - pts[0].X, pts[pts.Count - 1].Y - pts[0].Y);
        // The axis found has no sign of its own; it is flipped to point from the run's first point
        // towards its last, so consecutive sides keep the ring's direction.
        if (dir.Item1 * chord.Item1 + dir.Item2 * chord.Item2 < 0) dir = (-dir.Item1, -dir.Item2);
        return new CollinearSide((mx, my), dir);
    }

    /// <summary>Crossing of two side lines; false when they are parallel (|sin| below minSin).</summary>
    private static bool TryIntersectSideLines(CollinearSide a, CollinearSide b, double minSin, out (double X, double Y) point)
    {
        point = default;
        // With unit directions this cross product is the sine of the angle between the two lines.
        double cross = a.Direction.X * b.Direction.Y - a.Direction.Y * b.Direction.X;
        if (Math.Abs(cross) < minSin) return false;
        // Solves a.Point + t·a.Direction = b.Point + u·b.Direction for t by taking the cross
        // product of both sides with b.Direction.
        double t = ((b.Point.X - a.Point.X) * b.Direction.Y - (b.Point.Y - a.Point.Y) * b.Direction.X) / cross;
        point = (a.Point.X + t * a.Direction.X, a.Point.Y + t * a.Direction.Y);
        return true;
    }

    /// <summary>
    /// Requires 'sorted' in ascending order. On a miss, BinarySearch returns the complement of the
    /// insertion index, so sorted[i] is the next larger value and sorted[i − 1] the next smaller;
    /// only these two can be the nearest.
    /// </summary>
    private static bool IsNearProtectedSorted(double[] sorted, double v, double tolerance)
    {
        int i = Array.BinarySearch(sorted, v);
        if (i >= 0) return true;
        i = ~i;
        return (i < sorted.Length && sorted[i] - v <= tolerance) || (i > 0 && v - sorted[i - 1] <= tolerance);
    }

    /// <summary>Clusters coordinates like ClusterCoordinates, but a cluster holding a protected value takes that value.</summary>
    public static List<double> ClusterCoordinatesWithProtected(List<double> coords, double tolerance, IEnumerable<double> protectedCoords)
    {
        var prot = protectedCoords?.OrderBy(v => v).ToArray() ?? new double[0];
        var result = new List<double>();
        // Clusters are chains of sorted values whose neighbouring gaps are each within tolerance,
        // so one cluster may span more than the tolerance.
        foreach (var group in GroupSorted(coords ?? new List<double>(), tolerance))
        {
            // A protected value counts for the cluster when it lies within tolerance of the
            // cluster's range. Example: coords 10, 10.3, 10.6 with tolerance 0.5 form one cluster;
            // protected 10.5 gives 10.5, without it the mean 10.3 is used.
            var p = prot.Where(v => v >= group.First() - tolerance && v <= group.Last() + tolerance).ToList();
            // With several protected values in range, the smallest one is taken (prot is sorted).
            result.Add(p.Count > 0 ? p[0] : group.Average());
        }
        // Protected values with no cluster near them are still added, so each protected value ends
        // up within tolerance of some result.
        foreach (var v in prot) if (!result.Any(r => Math.Abs(r - v) <= tolerance)) result.Add(v);
        return result.OrderBy(v => v).ToList();
    }

    /// <summary>
    /// Lazy iterator; each yielded list is sorted ascending.
    /// </summary>
    private static IEnumerable<List<double>> GroupSorted(List<double> coords, double tolerance)
    {
        List<double> cur = null;
        foreach (var v in coords.OrderBy(v => v))
        {
            // A value joins the current group when it is within tolerance of the group's last
            // value, not of its first.
            if (cur != null && v - cur[cur.Count - 1] <= tolerance) { cur.Add(v); continue; }
            if (cur != null) yield return cur;
            cur = new List<double> { v };
        }
        if (cur != null) yield return cur;
    }

    // ---------------------------------------------------------------- clean-up

    /// <summary>Drops vertices closer than tolerance to the line through their neighbours. Keeps closure.</summary>
    public static List<(double X, double Y)> MergeCollinearEdges(List<(double X, double Y)> poly, double tolerance)
    {
        // Fewer than four points is at most a closed triangle, which has nothing left to drop.
        if (poly == null || poly.Count < 4) return poly;
        bool closed = DistanceBetweenPoints(poly[0], poly[poly.Count - 1]) <= EnsureClosedToleranceStrict;
        // A closed ring is worked on without its repeated point so that every vertex, the seam
        // included, has both neighbours through the modulo.
        var ring = closed ? OpenRing(poly) : new List<(double X, double Y)>(poly);
        bool changed = true;
        // Passes repeat until one changes nothing, because dropping a vertex can make its
        // neighbour collinear with the new pair of neighbours.
        while (changed && ring.Count > 3)
        {
            changed = false;
            // For an open line the first and last vertex are kept as the fixed ends; for a ring
            // every vertex is a candidate. The ring is never reduced below three vertices.
            for (int i = closed ? 0 : 1; i < (closed ? ring.Count : ring.Count - 1) && ring.Count > 3; i++)
            {
                var p = ring[(i - 1 + ring.Count) % ring.Count];
                var n = ring[(i + 1) % ring.Count];
                // Besides lying within tolerance of the line through its neighbours, the vertex
                // must not reverse the direction (non-negative dot product of incoming and
                // outgoing edge); a spike where the path doubles back is kept.
                if (CrossLineDistanceMm(ring[i], p, n) <= tolerance && (ring[i].X - p.X) * (n.X - ring[i].X) + (ring[i].Y - p.Y) * (n.Y - ring[i].Y) >= 0)
                {
                    ring.RemoveAt(i);
                    changed = true;
                    // The list shifted left after the removal, so the same index is checked again
                    // with its new neighbours.
                    i--;
                }
            }
        }
        // The ring is closed again, with the input returned if closing fails.
        return closed ? EnsureClosedCopy(ring) ?? poly : ring;
    }

    /// <summary>
    /// Merges short steps between nearly parallel edges: a vertex pair whose connecting edge is
    /// shorter than maxStep and whose neighbouring edges differ by less than angleTolerance (rad)
    /// is replaced by one point on the continued line.
    /// </summary>
    public static List<(double X, double Y)> MergeParallelEdges(List<(double X, double Y)> poly, double maxStep, double angleTolerance, bool useRAG)
    {
        // Four edges at least are needed for an a-b-c-d pattern.
        if (poly == null || poly.Count < 5) return poly;
        bool closed = DistanceBetweenPoints(poly[0], poly[poly.Count - 1]) <= EnsureClosedToleranceStrict;
        var ring = closed ? OpenRing(poly) : new List<(double X, double Y)>(poly);
        // Runs once, front to back, without wrapping, so the seam of a closed ring is not looked
        // at. After a merge the loop moves on, and the merged point then serves as 'a' for the
        // next step.
        for (int i = 1; i + 2 < ring.Count && ring.Count > 4; i++)
        {
            var a = ring[i - 1]; var b = ring[i]; var c = ring[i + 1]; var d = ring[i + 2];
            if (DistanceBetweenPoints(b, c) > maxStep) continue;
            double a1 = Math.Atan2(b.Y - a.Y, b.X - a.X), a2 = Math.Atan2(d.Y - c.Y, d.X - c.X);
            // The edges before and after the short step must point almost the same way. Example: a
            // = (0,0), b = (10,0), c = (10,0.4), d = (20,0.4) with maxStep 1 and angleTolerance
            // 0.01: the step is 0.4 long and the headings are equal, so b becomes (10, 0.2) and c
            // is dropped.
            if (Math.Abs(Math.IEEERemainder(a2 - a1, 2 * Math.PI)) > angleTolerance) continue;
            ring[i] = ((b.X + c.X) / 2, (b.Y + c.Y) / 2);
            ring.RemoveAt(i + 1);
        }
        return closed ? EnsureClosedCopy(ring) ?? poly : ring;
    }

    /// <summary>Edges within tolerance (rad) of horizontal/vertical are made exactly axis-parallel.</summary>
    public static List<(double X, double Y)> SnapPolygonToAxes(List<(double X, double Y)> poly, double tolerance)
    {
        if (poly == null || poly.Count < 3) return poly;
        var r = new List<(double X, double Y)>(poly);
        // Edges are processed in order, and each snap moves the edge's end point, which is also
        // the start of the next edge; snapping therefore carries along the ring.
        for (int i = 0; i + 1 < r.Count; i++)
        {
            var a = r[i]; var b = r[i + 1];
            double ang = Math.Atan2(b.Y - a.Y, b.X - a.X);
            // IEEERemainder by π gives the deviation from the nearest horizontal in either
            // direction; shifting by π/2 first does the same for vertical. Example: a heading of
            // 0.0005 rad with tolerance 0.001 is snapped to horizontal.
            double toH = Math.Abs(Math.IEEERemainder(ang, Math.PI)), toV = Math.Abs(Math.IEEERemainder(ang - Math.PI / 2, Math.PI));
            if (toH <= tolerance) r[i + 1] = (b.X, a.Y);
            else if (toV <= tolerance) r[i + 1] = (a.X, b.Y);
        }
        // A closed input is closed again on the snapped first point, since that point never moves
        // and the last point may have been moved.
        if (DistanceBetweenPoints(poly[0], poly[poly.Count - 1]) <= EnsureClosedToleranceStrict) r[r.Count - 1] = r[0];
        return r;
    }

    /// <summary>Morphological clean-up: opening then closing by half the width removes narrow protrusions and recessions.</summary>
    public static List<(double X, double Y)> RemoveSmallProtrusionsRecessions(List<(double X, double Y)> poly, double widthTolerance, double depthTolerance, double minKeepAreaRatio)
    {
        if (poly == null || poly.Count < 4) return poly;
        // Half the smaller tolerance is used, since offsetting by h removes features up to about
        // 2h wide. Example: width 4 and depth 6 give h = 2.
        double h = Math.Max(0, Math.Min(widthTolerance, depthTolerance)) / 2;
        if (h <= 0) return poly;
        // Opening: shrinking by h removes protrusions narrower than 2h, growing by h restores the
        // rest. Miter joins keep straight corners sharp.
        var opened = Offset(Offset(new List<List<(double X, double Y)>> { poly }, -h, JoinType.Miter), h, JoinType.Miter);
        // Closing: growing by h fills recessions narrower than 2h, shrinking by h restores the
        // outline.
        var closedP = Offset(Offset(opened, h, JoinType.Miter), -h, JoinType.Miter);
        var best = SelectLargestPolygon(closedP);
        // When the clean-up loses too much area (below minKeepAreaRatio of the original) the
        // unchanged input is returned.
        if (best == null || PolygonAreaAbsolute(best) < minKeepAreaRatio * PolygonAreaAbsolute(poly)) return poly;
        return EnsureClosedCopy(best);
    }

    /// <summary>Self-intersections removed by walking the ring and cutting off loops at each crossing.</summary>
    private static List<(double X, double Y)> RemoveSelfIntersectionsNoClipper(List<(double X, double Y)> poly)
    {
        var ring = OpenRing(poly);
        // Each cut removes at least one loop, and the bound on passes stops the search even if the
        // crossings never run out.
        for (int guard = 0; guard < ring.Count; guard++)
        {
            bool cut = false;
            for (int i = 0; i < ring.Count && !cut; i++)
                for (int j = i + 2; j < ring.Count && !cut; j++)
                {
                    // j starts at i + 2 to skip neighbouring edges; the first and last edge also
                    // share a vertex on the ring and are skipped as well.
                    if (i == 0 && j == ring.Count - 1) continue;
                    var x = SegmentSegmentCrossPoint(ring[i], ring[(i + 1) % ring.Count], ring[j], ring[(j + 1) % ring.Count]);
                    if (x == null) continue;
                    // keep the larger of the two loops
                    var loopA = ring.Skip(i + 1).Take(j - i).ToList();
                    var loopB = ring.Take(i + 1).Concat(ring.Skip(j + 1)).ToList();
                    loopA.Insert(0, x.Value);
                    loopB.Insert(i + 1, x.Value);
                    // The loop with the larger absolute area is kept, then the scan starts again
                    // on it.
                    ring = Math.Abs(PolygonArea(loopA)) > Math.Abs(PolygonArea(loopB)) ? loopA : loopB;
                    cut = true;
                }
            if (!cut) break;
        }
        return EnsureClosedCopy(ring) ?? poly;
    }

    // ---------------------------------------------------------------- Clipper2

    private static PathsD ToPaths(IEnumerable<List<(double X, double Y)>> polys)
    {
        var paths = new PathsD();
        foreach (var p in polys)
        {
            // Null lists and lists with fewer than three points are dropped before they reach
            // Clipper.
            if (p == null || p.Count < 3) continue;
            var path = new PathD();
            // Clipper treats paths as closed by itself, so the repeated point is removed.
            foreach (var q in OpenRing(p)) path.Add(new PointD(q.X, q.Y));
            paths.Add(path);
        }
        return paths;
    }

    private static List<List<(double X, double Y)>> FromPaths(PathsD paths) =>
        paths.Where(p => p.Count >= 3).Select(p => EnsureClosedCopy(p.Select(q => (q.x, q.y)).ToList())).Where(p => p != null).ToList();

    private static List<List<(double X, double Y)>> Offset(List<List<(double X, double Y)>> polys, double delta, JoinType join) =>
        FromPaths(Clipper.InflatePaths(ToPaths(polys), delta, join, EndType.Polygon, 2.0, ClipperPrecision));

    /// <summary>Union of all polygons (non-zero); outer rings and holes, closed.</summary>
    public static List<List<(double X, double Y)>> UnionPolygonsAll(List<List<(double X, double Y)>> polys)
    {
        if (polys == null || polys.Count == 0) return null;
        // Non-zero filling: overlapping input polygons merge into one area, whatever their
        // orientation.
        return FromPaths(Clipper.Union(ToPaths(polys), new PathsD(), FillRule.NonZero, ClipperPrecision));
    }

    /// <summary>Largest ring of the union.</summary>
    public static List<(double X, double Y)> UnionPolygons(List<List<(double X, double Y)>> polys)
    {
        var all = UnionPolygonsAll(polys);
        // Holes are part of the union's rings, so the choice goes to SelectLargestPolygon.
        return all == null || all.Count == 0 ? null : SelectLargestPolygon(all);
    }

    public static List<List<(double X, double Y)>> IntersectPolygonWithPolygon(List<(double X, double Y)> a, List<(double X, double Y)> b)
    {
        // Null input gives an empty list, not null, so callers can sum the areas directly.
        if (a == null || b == null) return new List<List<(double X, double Y)>>();
        return FromPaths(Clipper.Intersect(ToPaths(new[] { a }), ToPaths(new[] { b }), FillRule.NonZero, ClipperPrecision));
    }

    /// <summary>Grows the polygon by distance (negative shrinks); largest resulting ring, closed, or null.</summary>
    public static List<(double X, double Y)> OffsetPolygonOutward(List<(double X, double Y)> poly, double distance) => OffsetPolygonOutward(poly, distance, JoinType.Miter);

    internal static List<(double X, double Y)> OffsetPolygonOutward(List<(double X, double Y)> poly, double distance, JoinType join)
    {
        if (poly == null || poly.Count < 3) return null;
        var r = Offset(new List<List<(double X, double Y)>> { poly }, distance, join);
        // An offset that removes the polygon completely (a shrink larger than its half width)
        // leaves no ring and gives null.
        return r.Count == 0 ? null : SelectLargestPolygon(r);
    }

    public static List<(double X, double Y)> OffsetPolygonInward(List<(double X, double Y)> poly, double distance) => OffsetPolygonOutward(poly, -distance);

    /// <summary>
    /// One outer contour for several polygons: their union; while it has several parts, the gaps
    /// are closed by growing and shrinking by a growing step (up to microCloseMaxMm), the bridges
    /// padded by bridgePaddingMm. Null when the parts stay apart.
    /// </summary>
    public static List<(double X, double Y)> MergePolygonsToSingleOuterContour(List<List<(double X, double Y)>> polys,
        double microCloseMaxMm, double bridgePaddingMm, int maxIterations, double axisRad, Action<string> log)
    {
        var parts = UnionPolygonsAll(polys?.Where(p => p != null && p.Count >= 3).ToList());
        if (parts == null || parts.Count == 0) return null;
        // Outer rings are those with positive signed area; holes of the union are ignored when
        // counting the parts.
        var outers = parts.Where(p => PolygonArea(p) > 0).ToList();
        // Starts from the union's parts and stops as soon as one outer ring is left; a
        // maxIterations of zero or less still allows one attempt.
        for (int i = 1; outers.Count > 1 && i <= Math.Max(1, maxIterations); i++)
        {
            // The radius grows linearly up to half of microCloseMaxMm plus the padding. Example:
            // microCloseMaxMm 20, maxIterations 4, padding 1 give 3.5, 6, 8.5 and 11 mm.
            double r = microCloseMaxMm * i / Math.Max(1, maxIterations) / 2 + bridgePaddingMm;
            // Each pass closes the original parts again, not the previous pass; growing then
            // shrinking by r bridges gaps up to about 2r wide.
            var closedParts = Offset(Offset(parts, r, JoinType.Miter), -r, JoinType.Miter);
            outers = closedParts.Where(p => PolygonArea(p) > 0).ToList();
            log?.Invoke($"iteration {i}: radius {r:0.#} mm, {outers.Count} part(s)");
        }
        // Several parts still left after the last iteration give null.
        return outers.Count == 1 ? outers[0] : null;
    }

    /// <summary>Angle (rad, in [0, π/2)) of the longest-edge direction common to the outlines; spread = weighted mean deviation.</summary>
    public static double ResolveMergeFrameAngle(List<List<(double X, double Y)>> polys, out double spread)
    {
        spread = 0;
        var edges = new List<(double angle, double length)>();
        foreach (var p in polys ?? new List<List<(double X, double Y)>>())
            for (int i = 0; p != null && i + 1 < p.Count; i++)
            {
                double len = DistanceBetweenPoints(p[i], p[i + 1]);
                // Folding the heading modulo π/2 gives parallel and perpendicular edges the same
                // angle, so a rectangle's four sides agree.
                if (len > 1e-6) edges.Add((Mod(Math.Atan2(p[i + 1].Y - p[i].Y, p[i + 1].X - p[i].X), Math.PI / 2), len));
            }
        if (edges.Count == 0) return 0;
        // The axis is the folded angle of the single longest edge.
        double axis = edges.OrderByDescending(e => e.length).First().angle;
        double total = edges.Sum(e => e.length);
        // Deviation is measured around the π/2 period: an edge at 1.5 rad is only about 0.17 rad
        // from an axis at 0.1. Example: edges at 0.1 rad (length 10) and 1.5 rad (length 5) give a
        // spread of 5 · 0.1708 / 15 ≈ 0.057.
        spread = edges.Sum(e => e.length * Math.Min(Math.Abs(e.angle - axis), Math.PI / 2 - Math.Abs(e.angle - axis))) / total;
        return axis;
    }

    /// <summary>
    /// Result in [0, m) also for negative a, where % alone would stay negative. Example: Mod(−0.3,
    /// π/2) ≈ 1.2708.
    /// </summary>
    private static double Mod(double a, double m) => ((a % m) + m) % m;

    /// <summary>Direction (rad, in [0, π/2)) carrying the most edge length; edges shorter than minEdgeMm are ignored; 0 if none.</summary>
    public static double DominantAxisAngle(List<(double X, double Y)> poly, double minEdgeMm)
    {
        var byAngle = new Dictionary<long, double>();
        for (int i = 0; poly != null && i + 1 < poly.Count; i++)
        {
            double len = DistanceBetweenPoints(poly[i], poly[i + 1]);
            if (len < minEdgeMm) continue;
            // Angles are grouped in milliradian buckets. The folded angle is below π/2, but
            // rounding can reach 1571, and % 1571 puts that bucket together with 0. Example:
            // 1.5707 rad rounds to 1571 and joins the horizontal edges in bucket 0.
            long key = (long)Math.Round(Mod(Math.Atan2(poly[i + 1].Y - poly[i].Y, poly[i + 1].X - poly[i].X), Math.PI / 2) * 1000) % 1571;
            byAngle[key] = (byAngle.TryGetValue(key, out var l) ? l : 0) + len;
        }
        // The bucket with the most total edge length wins; its key divided by 1000 gives the angle
        // back in radians.
        return byAngle.Count == 0 ? 0 : byAngle.OrderByDescending(kv => kv.Value).First().Key / 1000.0;
    }

    /// <summary>Bounding box of the polygon in a frame turned by angleRad, turned back: a closed rectangle.</summary>
    public static bool TryOrientedBoxFromPolygon(List<(double X, double Y)> poly, double angleRad, out List<(double X, double Y)> outline)
    {
        outline = null;
        if (poly == null || poly.Count < 3) return false;
        double c = Math.Cos(angleRad), s = Math.Sin(angleRad);
        // Turns every point by −angleRad, so the wanted axis becomes the local X axis.
        var local = poly.Select(p => (X: p.X * c + p.Y * s, Y: -p.X * s + p.Y * c)).ToList();
        double minX = local.Min(p => p.X), maxX = local.Max(p => p.X), minY = local.Min(p => p.Y), maxY = local.Max(p => p.Y);
        // A box with no width or no height (collinear input along the axis) is rejected.
        if (maxX - minX < 1e-6 || maxY - minY < 1e-6) return false;
        (double X, double Y) W(double x, double y) => (x * c - y * s, x * s + y * c);
        // Counterclockwise in the turned frame, with the first corner repeated to close the
        // rectangle.
        outline = new List<(double X, double Y)> { W(minX, minY), W(maxX, minY), W(maxX, maxY), W(minX, maxY), W(minX, minY) };
        return true;
    }

    /// <summary>Polygon of a perimeter curve: line ends, arcs sampled with arcSegments pieces; closed.</summary>
    public static List<(double X, double Y)> PerimeterCurveToPolygon(Models.PerimeterCurveData contour, int arcSegments)
    {
        if (contour?.Segments == null || contour.Segments.Count == 0) return null;
        var pts = new List<(double X, double Y)>();
        // Segments are taken by their Index, not by list order.
        foreach (var seg in contour.Segments.OrderBy(s => s.Index))
        {
            if (seg?.Geometry == null) continue;
            var a = seg.Geometry.Start;
            var b = seg.Geometry.End;
            // Only the first segment's start point is added; each later segment is taken to start
            // where the one before it ended.
            if (pts.Count == 0) pts.Add((a.X, a.Y));
            if (seg.Type == "arc" && seg.Radius > 0)
            {
                double a0 = Math.Atan2(a.Y - seg.Center.Y, a.X - seg.Center.X);
                // The sweep's size comes from the angle's magnitude and its sign from the
                // Direction text: "clockwise" turns negative, anything else positive.
                double sweep = Math.Abs(seg.ArcAngleRadians) * (seg.Direction == "clockwise" ? -1 : 1);
                // Adds arcSegments − 1 inner points at equal angle steps; the end point then comes
                // from the geometry, so the arc ends exactly on it. Example: arcSegments 4 on a
                // 90° arc adds points at 22.5°, 45° and 67.5°. An arcSegments of 1 or less leaves
                // the arc as its chord.
                for (int k = 1; k < arcSegments; k++)
                {
                    double t = a0 + sweep * k / arcSegments;
                    pts.Add((seg.Center.X + seg.Radius * Math.Cos(t), seg.Center.Y + seg.Radius * Math.Sin(t)));
                }
            }
            pts.Add((b.X, b.Y));
        }
        // The loose tolerance closes outlines whose last end misses the start by up to 0.5 mm; the
        // last point is then set exactly onto the first.
        return EnsureClosedCopy(pts, EnsureClosedToleranceLoose, 3);
    }

    /// <summary>
    /// Douglas-Peucker with tolerance epsilon on the ring, then vertices closer than
    /// minVertexDistance to the previous kept one are dropped; null when fewer than 3 corners or
    /// less than minArea remain. The result is closed.
    /// </summary>
    public static List<(double X, double Y)> SimplifyPolygon(List<(double X, double Y)> poly, double epsilon, double minArea, double minVertexDistance)
    {
        // Lists of fewer than four points come back as they are, not as null.
        if (poly == null || poly.Count < 4) return poly;
        var open = EnsureClosedCopy(poly);
        // The repeated point is removed so Clipper simplifies the ring as a closed path (the final
        // true argument).
        open.RemoveAt(open.Count - 1);
        if (open.Count < 3) return poly;
        var pts = Clipper.SimplifyPath(new PathD(open.Select(p => new PointD(p.X, p.Y))), Math.Max(0, epsilon), true)
            .Select(p => (p.x, p.y)).ToList();
        // The distance filter is used only while more than three points remain.
        if (minVertexDistance > 0 && pts.Count > 3)
        {
            var kept = new List<(double X, double Y)> { pts[0] };
            foreach (var p in pts.Skip(1))
                if (DistanceBetweenPoints(kept[kept.Count - 1], p) >= minVertexDistance) kept.Add(p);
            // The last kept point is also checked against the first, across the seam of the ring.
            if (kept.Count >= 3 && DistanceBetweenPoints(kept[kept.Count - 1], kept[0]) < minVertexDistance) kept.RemoveAt(kept.Count - 1);
            // The filtered list is used only if it still has three corners; otherwise the Clipper
            // result stays.
            if (kept.Count >= 3) pts = kept;
        }
        if (pts.Count < 3) return null;
        var result = EnsureClosedCopy(pts);
        // Rings whose area falls below minArea are dropped as null.
        return PolygonAreaAbsolute(result) < minArea ? null : result;
    }

    /// <summary>
    /// Removes notches (and bumps) narrower than maxNotchWidth: a morphological closing then opening
    /// by half the width; corners sharper than minAngleThreshold (rad) that the clean-up leaves are
    /// merged by MergeCollinearEdges.
    /// </summary>
    public static List<(double X, double Y)> RemoveSmallNotches(List<(double X, double Y)> poly, double maxNotchWidth, double minAngleThreshold)
    {
        if (poly == null || poly.Count < 4 || maxNotchWidth <= 0) return poly;
        // Width and depth both use the notch width; if the clean-up loses more than half the area,
        // RemoveSmallProtrusionsRecessions returns the input.
        var cleaned = RemoveSmallProtrusionsRecessions(poly, maxNotchWidth, maxNotchWidth, 0.5);
        if (cleaned == null || cleaned.Count < 4) return poly;
        // The clean-up result is closed again before collinear vertices are merged.
        return MergeCollinearEdges(EnsureClosedCopy(cleaned), Math.Max(0, minAngleThreshold));
    }

    /// <summary>The outline with rounded corners replaced by the sharp corners of its sides (the outline itself when none are found).</summary>
    public static List<(double X, double Y)> RecoverOriginalCorners(List<(double x, double y)> outline)
    {
        // The input uses lower-case tuple names and is copied into the X/Y form; null input
        // becomes an empty list.
        var poly = outline?.Select(p => (p.x, p.y)).ToList() ?? new List<(double, double)>();
        var sharp = RecoverSharpContour(poly);
        // On failure a copy of the input points is returned, not null.
        return sharp.Success ? sharp.Polygon : poly.Select(p => (X: p.Item1, Y: p.Item2)).ToList();
    }
}
