using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NLog;
using RenteVo.Generator.Models;
using Renga;

namespace RenteVo.Generator.Geometry
{
    /// <summary>
    /// Класс для обработки кривых (offset и создание элементов)
    /// </summary>
    public class CurveOffsetProcessor
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private readonly IMath _math;

        public CurveOffsetProcessor(IMath math)
        {
            _math = math ?? throw new ArgumentNullException(nameof(math));
        }

        /// <summary>
        /// Преобразует PerimeterCurveData из JSON в список ICurve2D для offset/polygon вычислений.
        /// Segments в PerimeterCurveData уже в упорядоченном порядке.
        /// </summary>
        public List<ICurve2D> PerimeterCurveToCurves(PerimeterCurveData contour)
        {
            if (contour?.Segments == null || contour.Segments.Count == 0)
            {
                return null;
            }

            var result = new List<ICurve2D>();

            foreach (var seg in contour.Segments)
            {
                if (seg?.Geometry == null)
                {
                    continue;
                }

                try
                {
                    // Prefer SampledPoints for arcs/beziers/polycurves — the sampled chords
                    // follow the original shape.
                    if (seg.SampledPoints != null && seg.SampledPoints.Count >= 2)
                    {
                        for (int i = 0; i < seg.SampledPoints.Count - 1; i++)
                        {
                            var a = seg.SampledPoints[i];
                            var b = seg.SampledPoints[i + 1];
                            // Consecutive samples within 1e-9 would form a zero-length chord, so
                            // they are skipped.
                            if (Math.Abs(a.Item1 - b.Item1) < 1e-9 && Math.Abs(a.Item2 - b.Item2) < 1e-9)
                                continue;
                            var chord = _math.CreateLineSegment2D(
                                new Point2D { X = a.Item1, Y = a.Item2 },
                                new Point2D { X = b.Item1, Y = b.Item2 });
                            if (chord != null)
                                result.Add(chord);
                        }
                        // Skip the single-curve path below — we've used the samples.
                        continue;
                    }
                    else if (string.Equals(seg.Type, "arc", StringComparison.OrdinalIgnoreCase) && seg.Radius > 1e-9)
                    {
                        // Build a TRUE Renga arc curve from (center, start, end, sweep).
                        // Renga::Arc2D is an actual arc — its radius is the real radius
                        // and GetOffseted produces a radially-offset arc rather than a
                        // chord. Required for plinths over curved cladding to cover the
                        // actual outer face of the plate.
                        var c = new Point2D { X = seg.Center.X, Y = seg.Center.Y };
                        var s0 = new Point2D { X = seg.Geometry.Start.X, Y = seg.Geometry.Start.Y };
                        var e0 = new Point2D { X = seg.Geometry.End.X, Y = seg.Geometry.End.Y };
                        bool clockwise = string.Equals(seg.Direction, "clockwise", StringComparison.OrdinalIgnoreCase);
                        ICurve2D arc = null;
                        try
                        {
                            // Three attempts are made in order: the given direction, the opposite
                            // direction, then swapped endpoints. A failure of the third attempt
                            // goes to the outer catch and the segment is skipped.
                            arc = _math.CreateArc2DByCenterStartEndPoints(c, s0, e0, clockwise);
                        }
                        catch
                        {
                            // Some Renga versions interpret direction flag differently; try opposite.
                            try
                            {
                                arc = _math.CreateArc2DByCenterStartEndPoints(c, s0, e0, !clockwise);
                            }
                            catch
                            {
                                // Last-resort swap start/end in case endpoints are in wrong order.
                                arc = _math.CreateArc2DByCenterStartEndPoints(c, e0, s0, clockwise);
                            }
                        }
                        if (arc != null) result.Add(arc);
                        continue;
                    }

                    var s = seg.Geometry.Start;
                    var e = seg.Geometry.End;
                    double sx = s.X;
                    double sy = s.Y;
                    double ex = e.X;
                    double ey = e.Y;

                    // A segment whose start and end coincide within 1e-9 is skipped.
                    if (Math.Abs(sx - ex) < 1e-9 && Math.Abs(sy - ey) < 1e-9)
                    {
                        continue;
                    }

                    var curve = _math.CreateLineSegment2D(
                        new Point2D { X = sx, Y = sy },
                        new Point2D { X = ex, Y = ey });

                    if (curve != null)
                    {
                        result.Add(curve);
                    }
                }
                catch (Exception ex)
                {
                    // A failing segment is logged and skipped. The contour continues with the
                    // remaining segments, which can leave a gap.
                    _logger.Debug(ex, $"PerimeterCurveToCurves: segment {result.Count} failed");
                }
            }

            // Fewer than two curves cannot form an outline for offsetting, so null is returned.
            return result.Count >= 2 ? result : null;
        }

        /// <summary>
        /// Двухшаговый offset: сначала offset всех кривых, затем intersect для создания углов.
        /// Кривые уже в правильном порядке (от PerimeterCurveData.Segments).
        /// offset > 0: наружу (normal объекта), offset &lt; 0: внутрь (противоположная normal)
        /// </summary>
        public ICurve2D OffsetAndChainCurves(List<ICurve2D> orderedCurves, double offset)
        {
            var pieces = OffsetPieces(orderedCurves, offset);
            // A single offset piece is returned directly. Several pieces are merged into one
            // composite curve.
            if (pieces == null || pieces.Count == 0)
            {
                return null;
            }
            if (pieces.Count == 1)
            {
                return pieces[0];
            }
            return ChainCurves(pieces);
        }

        /// <summary>
        /// Compute the offset curve, trim+chain, and return the pieces as a list so progressive
        /// callers can count them and apply shell-add at an adaptive bulge limit.
        /// </summary>
        public List<ICurve2D> OffsetPieces(List<ICurve2D> orderedCurves, double offset)
        {
            if (orderedCurves == null || orderedCurves.Count == 0)
            {
                return null;
            }

            // An offset under 1e-6 returns the caller's own list, not a copy and not trimmed.
            if (Math.Abs(offset) < 1e-6)
            {
                return orderedCurves;
            }

            // Determine curve direction (clockwise or counterclockwise) using shoelace formula
            int count = orderedCurves.Count;
            double sum = 0;
            for (int i = 0; i < count; i++)
            {
                var p1 = orderedCurves[i].GetBeginPoint();
                var p2 = orderedCurves[i].GetEndPoint();
                // Shoelace variant over the chord of each curve: the sum of (x2 − x1)·(y2 + y1)
                // equals minus twice the signed area, so a positive sum means clockwise with Y
                // pointing up. Example: (0,0)→(0,1)→(1,1)→(1,0) gives 0 + 2 + 0 + 0 = 2, so it is
                // clockwise. Only begin and end points are used, so an arc counts as its chord
                // here.
                sum += (p2.X - p1.X) * (p2.Y + p1.Y);
            }
            bool isClockwise = sum > 0;

            // Шаг 1: создание offset-кривых
            var offsetCurves = new List<ICurve2D>(count);
            int index = 0;
            foreach (var curve in orderedCurves)
            {
                try
                {
                    ICurve2D offsetCurve = null;

                    // For arcs/circles, scale the radius to preserve the offset distance from contour
                    // GetOffseted() does radial offset which destroys the offset distance
                    if (curve.Curve2DType == Curve2DType.Curve2DType_Arc)
                    {
                        // Arcs are not passed to GetOffseted. Their radius is changed about the
                        // same center so that the offset stays concentric.
                        offsetCurve = ScaleArcByRadius(curve, offset, isClockwise);
                    }
                    else
                    {
                        // Use Renga's GetOffseted with known positive-offset convention:
                        // positive offset = perpendicular RIGHT of direction = corrugation-outer
                        // side for clockwise CW shelter perimeters.
                        //
                        // Right normal = rotate 90° clockwise = (dy, -dx) for direction (dx, dy).
                        var p1 = curve.GetBeginPoint();
                        var p2 = curve.GetEndPoint();
                        double dx = p2.X - p1.X;
                        double dy = p2.Y - p1.Y;
                        double dlen = Math.Sqrt(dx * dx + dy * dy);
                        if (dlen > 1e-9) { dx /= dlen; dy /= dlen; }
                        double rnx, rny;
                        // The outward normal depends on winding. For a clockwise ring it is the
                        // left-hand perpendicular (−dy, dx) of the unit direction; for a
                        // counter-clockwise ring it is (dy, −dx). This keeps a positive offset on
                        // the outer side for either winding.
                        if (isClockwise) { rnx = -dy; rny = dx; }
                        else             { rnx =  dy; rny = -dx; }

                        offsetCurve = curve.GetOffseted(offset);

                        // Sanity via normals: If the offset moved the curve TOWARD the right
                        // normal, that's the outer side just like we want. If it moved toward
                        // the left, invert.
                        if (offsetCurve != null)
                        {
                            // Compare the midpoints of the source and the offset curve, then
                            // project their difference onto the outward normal. This detects which
                            // side GetOffseted actually moved to without relying on its sign
                            // convention.
                            var origMid = curve.GetPointOn((curve.MinParameter + curve.MaxParameter) / 2.0);
                            var offMid = offsetCurve.GetPointOn((offsetCurve.MinParameter + offsetCurve.MaxParameter) / 2.0);
                            double moveX = offMid.X - origMid.X;
                            double moveY = offMid.Y - origMid.Y;
                            double alongRight = moveX * rnx + moveY * rny;
                            // The movement must have the same sign as the requested offset. If it
                            // does not, the curve is offset again with −offset. The first result
                            // is kept when that second call returns null.
                            if ((offset > 0 && alongRight < 0) || (offset < 0 && alongRight > 0))
                            {
                                var opposite = curve.GetOffseted(-offset);
                                if (opposite != null) { offsetCurve = opposite; }
                            }
                        }
                    }

                    if (offsetCurve != null)
                    {
                        offsetCurves.Add(offsetCurve);
                    }
                    else
                    {
                        _logger.Warn($"Offset/scale returned null for curve {index}, skipping");
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, $"Offset/scale failed for curve {index}, skipping");
                }
                index++;
            }

            if (offsetCurves.Count == 0)
            {
                return null;
            }

            // A single piece is returned as-is; several pieces are trimmed and extended at the corners.
            return offsetCurves.Count == 1 ? offsetCurves : TrimAndExtend(offsetCurves);
        }

        /// <summary>
        /// Offset + reconnect, then PICK ONLY the outer boundary of the resulting shape:
        ///   1. offset all curves
        ///   2. intersect non-adjacent offset curves and split them at every hit
        ///   3. walk the outer face of the resulting piece graph
        /// Falls back to a plain trim+chain when nothing needs to be split.
        /// </summary>
        public ICurve2D OffsetAndExtractOuterBoundary(List<ICurve2D> orderedCurves, double offset)
        {
            if (orderedCurves == null || orderedCurves.Count == 0)
                return null;
            // With no offset, the input curves are chained as given, without trimming.
            if (Math.Abs(offset) < 1e-6)
                return ChainCurves(orderedCurves);

            int n = orderedCurves.Count;
            // 1. Offset each piece
            double shoelace = 0;
            for (int i = 0; i < n; i++)
            {
                var p1 = orderedCurves[i].GetBeginPoint();
                var p2 = orderedCurves[i].GetEndPoint();
                shoelace += (p2.X - p1.X) * (p2.Y + p1.Y);
            }
            bool isClockwise = shoelace > 0;

            var offsets = new List<ICurve2D>(n);
            for (int i = 0; i < n; i++)
            {
                var c = orderedCurves[i];
                try
                {
                    ICurve2D oc = null;
                    if (c.Curve2DType == Curve2DType.Curve2DType_Arc)
                    {
                        oc = ScaleArcByRadius(c, offset, isClockwise);
                    }
                    else
                    {
                        var p1 = c.GetBeginPoint();
                        var p2 = c.GetEndPoint();
                        double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
                        double dlen = Math.Sqrt(dx * dx + dy * dy);
                        if (dlen > 1e-9) { dx /= dlen; dy /= dlen; }
                        double rnx = isClockwise ? -dy : dy;
                        double rny = isClockwise ? dx : -dx;
                        oc = c.GetOffseted(offset);
                        if (oc != null)
                        {
                            var origMid = c.GetPointOn((c.MinParameter + c.MaxParameter) / 2.0);
                            var offMid = oc.GetPointOn((oc.MinParameter + oc.MaxParameter) / 2.0);
                            double ax = (offMid.X - origMid.X) * rnx + (offMid.Y - origMid.Y) * rny;
                            if ((offset > 0 && ax < 0) || (offset < 0 && ax > 0))
                            {
                                var opp = c.GetOffseted(-offset);
                                if (opp != null) oc = opp;
                            }
                        }
                    }
                    if (oc != null) offsets.Add(oc);
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex, $"Offset failed for curve {i}");
                }
            }
            // With zero or one offset curve there are no pairs to intersect.
            if (offsets.Count < 2)
                return TrimAndChainAll(offsets);

            n = offsets.Count;
            // 2. For each non-adjacent pair (i, j) of offsets, find intersections and record
            //    them as "break" points in both curves. Each break splits its curve into pieces.
            var breaks = new List<List<(double t, (double x, double y) pt)>>();
            for (int i = 0; i < n; i++) breaks.Add(new List<(double, (double, double))>());
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    // Both tests exclude only j = i + 1. The wrap-around pair (0, n−1) passes
                    // these tests and is intersected like any other pair.
                    if (j == (i + 1) % n) continue;      // skip the next neighbour
                    if (i == (j - 1 + n) % n) continue;  // skip chain connection too
                    var hits = CurveIntersector.FindAllIntersectionsOnSegments(offsets[i], offsets[j]);
                    foreach (var h in hits)
                    {
                        try
                        {
                            var pt = new Point2D { X = h.Item1, Y = h.Item2 };
                            // Each hit is stored as a parameter on both curves. A hit whose
                            // projection falls more than 1e-6 outside a curve's parameter range is
                            // dropped for that curve only.
                            double ti = offsets[i].PointProjection(pt);
                            double tj = offsets[j].PointProjection(pt);
                            var hi = offsets[i].MinParameter; var hI = offsets[i].MaxParameter;
                            var hj = offsets[j].MinParameter; var hJ = offsets[j].MaxParameter;
                            if (ti >= hi - 1e-6 && ti <= hI + 1e-6)
                                breaks[i].Add((ti, h));
                            if (tj >= hj - 1e-6 && tj <= hJ + 1e-6)
                                breaks[j].Add((tj, h));
                        }
                        catch { }
                    }
                }
            }
            // Without any crossing between non-adjacent offsets there is nothing to split, so the
            // plain trim-and-chain result is used.
            if (breaks.Sum(l => l.Count) == 0)
                return TrimAndChainAll(offsets);

            // 3. Trim each offset at its break params, collecting all pieces.
            var pieces = new List<(
                (double x, double y) start, (double x, double y) end, ICurve2D curve)>();
            for (int i = 0; i < n; i++)
            {
                var oc = offsets[i];
                var brs = breaks[i];
                // Breaks must be sorted so that cuts grow monotonically. A break within 1e-6 of
                // the previous cut or of the curve's end is ignored, which prevents zero-length
                // pieces.
                brs.Sort((a, b) => a.t.CompareTo(b.t));
                double mind = oc.MinParameter;
                double maxd = oc.MaxParameter;
                var cuts = new List<double> { mind };
                foreach (var b in brs)
                {
                    double bd = b.t;
                    if (bd > cuts[cuts.Count - 1] + 1e-6 && bd < maxd - 1e-6)
                        cuts.Add(bd);
                }
                cuts.Add(maxd);
                for (int k = 0; k < cuts.Count - 1; k++)
                {
                    double a = cuts[k];
                    double b = cuts[k + 1];
                    if (Math.Abs(b - a) < 1e-9) continue;
                    try
                    {
                        // Use Renga's GetTrimmed with direction hint so F/B arcs preserve
                        // their full radius instead of flattening into a single bad chord.
                        int dir = b > a ? 1 : -1;
                        // The direction flag follows the order of the two parameters. Because cuts
                        // are increasing, it is always +1 here.
                        var trimmed = oc.GetTrimmed(a, b, dir);
                        if (trimmed == null) continue;
                        var pStart = trimmed.GetBeginPoint();
                        var pEnd = trimmed.GetEndPoint();
                        pieces.Add(((pStart.X, pStart.Y), (pEnd.X, pEnd.Y), trimmed));
                    }
                    catch { }
                }
            }
            if (pieces.Count == 0) return TrimAndChainAll(offsets);

            // 4. Build chain graph and walk the OUTER boundary starting from the leftmost
            //    (then lowest) point. Always take the tightest right turn
            //    (max CCW angle from -incoming) so we hug the outside.
            double eps = 1e-6;
            var pointToIdx = new Dictionary<(long, long), int>();
            var points = new List<(double x, double y)>();
            int AddPt(double x, double y)
            {
                // Endpoints are snapped to a 1e-6 grid, so piece ends that differ only by rounding
                // become one graph node. Example: 10.0000004 and 10.0000001 both map to key
                // 10000000.
                var key = ((long)Math.Round(x * 1e6), (long)Math.Round(y * 1e6));
                if (pointToIdx.TryGetValue(key, out var idx)) return idx;
                idx = points.Count;
                pointToIdx[key] = idx;
                points.Add((x, y));
                return idx;
            }
            // Every endpoint is registered before the adjacency list is sized, so adj has one
            // entry per node.
            foreach (var p in pieces)
            {
                AddPt(p.start.x, p.start.y);
                AddPt(p.end.x, p.end.y);
            }

            var adj = new List<List<(int target, ICurve2D curve)>>();
            for (int i = 0; i < points.Count; i++) adj.Add(new List<(int, ICurve2D)>());
            foreach (var p in pieces)
            {
                int a = AddPt(p.start.x, p.start.y);
                int b = AddPt(p.end.x, p.end.y);
                // A piece whose ends snap to the same node, such as a closed loop or a degenerate
                // piece, adds no edge.
                if (a == b) continue;
                adj[a].Add((b, p.curve));
                // reverse edge: opposite param direction
                ICurve2D revCurve = null;
                // The reverse edge carries the curve traversed from max to min parameter. If
                // reversing throws, the forward curve is stored and its orientation is corrected
                // when the edge is picked.
                try { revCurve = p.curve.GetTrimmed(p.curve.MaxParameter, p.curve.MinParameter, -1); } catch { }
                adj[b].Add((a, revCurve ?? p.curve));
            }

            // Start at the leftmost point (min x, then min y).
            int start = 0;
            // The leftmost node, with ties broken by lowest y, is always on the outer face. That
            // makes it a valid start for the outer walk.
            for (int i = 1; i < points.Count; i++)
            {
                if (points[i].x < points[start].x - eps ||
                    (Math.Abs(points[i].x - points[start].x) < eps && points[i].y < points[start].y))
                    start = i;
            }
            if (adj[start].Count == 0) return TrimAndChainAll(offsets);

            // Walk outer boundary — at each step take the outgoing edge that makes the
            // TIGHTEST right turn relative to -incoming direction. In a graph embedded in
            // the plane, planar tracing with this rule walks the outer face.
            var orderedPieces = new List<ICurve2D>();
            int current = start;
            // The walk starts as if arriving moving up (0, 1). From the leftmost node, nothing
            // lies further left, so the first pick is the outermost edge.
            double inDirX = 0, inDirY = 1;   // arbitrary starting direction (pointing up)
            var used = new HashSet<(int, int)>();
            // Each undirected edge can be used only once, so the walk ends within about
            // pieces.Count steps. The extra n + 20 is only a bound against looping.
            int safety = pieces.Count + n + 20;
            for (int iter = 0; iter < safety; iter++)
            {
                var options = adj[current].Where(e => !used.Contains((current, e.target))).ToList();
                if (options.Count == 0) break;
                // Choose edge with smallest clockwise rotation (= leftmost turn going CCW around outside)
                int bestTarget = options[0].target;
                ICurve2D bestCurve = options[0].curve;
                double bestAngle = double.MaxValue;
                foreach (var (target, curve) in options)
                {
                    double dx = points[target].x - points[current].x;
                    double dy = points[target].y - points[current].y;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    if (len < 1e-12) continue;
                    dx /= len; dy /= len;
                    // Reverse incoming direction → that's where we came from
                    double ax = -inDirX, ay = -inDirY;
                    // Angle from reverse-incoming to candidate, going CW (screen coords):
                    // angle_cw = atan2(cross, dot) in math CCW; we want angle in [0, 2π) = CW.
                    double cross = ax * dy - ay * dx;   // z-component of ax × d
                    double dot = ax * dx + ay * dy;
                    // angCw is the counter-clockwise angle from the reversed incoming direction to
                    // the candidate, in [0, 2π). The score 2π − angCw is therefore the clockwise
                    // angle, and the smallest score is the tightest right turn.
                    double angCw = Math.Atan2(cross, dot);
                    if (angCw < 0) angCw += 2 * Math.PI;
                    // For outer-boundary tracing we prefer the SMALLEST CW turn angle
                    // — the tightest right turn, which stays close to the face.
                    // (angle 0 = straight through, which can't be a corner.)
                    double scoredAngle = 2 * Math.PI - angCw;
                    // A score of zero means the candidate goes straight back along the incoming
                    // edge. It is pushed to 2π so it is chosen only when nothing else remains.
                    if (scoredAngle <= 1e-9) scoredAngle = 2 * Math.PI;
                    if (scoredAngle < bestAngle)
                    {
                        bestAngle = scoredAngle;
                        bestTarget = target;
                        bestCurve = curve;
                    }
                }
                // Both directions are marked used, so an edge is never walked back along.
                used.Add((current, bestTarget));
                used.Add((bestTarget, current));

                ICurve2D picked = bestCurve;
                var begin = picked.GetBeginPoint();
                double bx = begin.X, by = begin.Y;
                // The chosen curve must start at the current node. If it does not (the
                // reverse-edge fallback case), it is reversed here.
                if (Math.Abs(bx - points[current].x) > 1e-6 || Math.Abs(by - points[current].y) > 1e-6)
                {
                    try { picked = picked.GetTrimmed(picked.MaxParameter, picked.MinParameter, -1); } catch { }
                }
                orderedPieces.Add(picked);
                // Update incoming direction to match the picked edge's direction at its END.
                inDirX = points[bestTarget].x - points[current].x;
                inDirY = points[bestTarget].y - points[current].y;
                double ilen = Math.Sqrt(inDirX * inDirX + inDirY * inDirY);
                if (ilen >= 1e-12) { inDirX /= ilen; inDirY /= ilen; }
                current = bestTarget;
                // Reaching the start again closes the outer loop. At least two pieces are
                // required, so a single edge bouncing back does not count as a loop.
                if (current == start && orderedPieces.Count > 1) break;
            }

            // A walk that yields fewer than two pieces falls back to trim-and-chain of the unsplit
            // offsets.
            if (orderedPieces.Count < 2)
                return TrimAndChainAll(offsets);

            return ChainCurves(orderedPieces);
        }

        /// <summary>Fallback path — simple copy of old trim+chain result.</summary>
        private ICurve2D TrimAndChainAll(List<ICurve2D> offsetCurves)
        {
            var trimmed = TrimAndExtend(offsetCurves);
            if (trimmed == null || trimmed.Count == 0) return null;
            if (trimmed.Count == 1) return trimmed[0];
            return ChainCurves(trimmed);
        }

        /// <summary>
        /// Обрезает offset-кривые по взаимным пересечениям для образования сложных углов.
        /// Углы получаются через пересечения кривых (не через вычисление геометрии углов).
        /// </summary>
        private List<ICurve2D> TrimAndExtend(List<ICurve2D> offsetCurves)
        {
            int n = offsetCurves.Count;
            if (n == 0) return null;
            if (n == 1) return offsetCurves;

            // Шаг 1: найти пересечения между соседними offset-кривыми
            var intersections = new (double X, double Y)?[n];
            for (int i = 0; i < n; i++)
            {
                int next = (i + 1) % n;
                intersections[i] = CurveIntersector.FindIntersection(offsetCurves[i], offsetCurves[next]);
            }

            // Шаг 2: обрезать каждую кривую согласно пересечениям
            var tempResult = new List<ICurve2D>();

            for (int i = 0; i < n; i++)
            {
                int prevIdx = (i - 1 + n) % n;
                var prevInt = intersections[prevIdx];
                var nextInt = intersections[i];
                var curve = offsetCurves[i];

                try
                {
                    double tStart = curve.MinParameter;
                    double tEnd = curve.MaxParameter;

                    // Обрезать по левому концу (пересечение с предыдущей кривой)
                    if (prevInt.HasValue)
                    {
                        var pt = new Point2D { X = prevInt.Value.X, Y = prevInt.Value.Y };
                        try
                        {
                            tStart = curve.PointProjection(pt);
                        }
                        catch { }
                    }

                    // Обрезать по правому концу (пересечение со следующей кривой)
                    if (nextInt.HasValue)
                    {
                        var pt = new Point2D { X = nextInt.Value.X, Y = nextInt.Value.Y };
                        try
                        {
                            tEnd = curve.PointProjection(pt);
                        }
                        catch { }
                    }

                    // Если позиции перепутаны, попробовать обратное направление (-1)
                    if (tStart > tEnd)
                    {
                        var trimmed = curve.GetTrimmed(tStart, tEnd, -1);
                        if (trimmed != null)
                        {
                            tempResult.Add(trimmed);
                            continue;
                        }
                    }

                    // Стандартное направление (+1)
                    if (Math.Abs(tStart - tEnd) > 1e-9)
                    {
                        var trimmed = curve.GetTrimmed(tStart, tEnd, 1);
                        if (trimmed != null)
                        {
                            tempResult.Add(trimmed);
                            continue;
                        }
                    }

                    // Curves whose trim parameters coincide, or whose trim returned null, are kept
                    // untrimmed.
                    tempResult.Add(curve);
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex, $"Trim failed for curve {i}, using original");
                    tempResult.Add(curve);
                }
            }

            if (tempResult.Count == 0)
            {
                return null;
            }

            // Trimming only shortens curves. ExtendLinesToCorners then lengthens them to meet
            // corners that lie beyond their ends.
            return ExtendLinesToCorners(tempResult);
        }

        /// <summary>
        /// Расширяет consecutive сегменты до их пересечения для создания углов.
        /// При отсутствии пересечения добавляет связующий отрезок.
        /// </summary>
        private List<ICurve2D> ExtendLinesToCorners(List<ICurve2D> curves)
        {
            if (curves.Count <= 1)
                return curves;

            var result = new List<ICurve2D>();

            for (int i = 0; i < curves.Count; i++)
            {
                int prevIdx = (i - 1 + curves.Count) % curves.Count;
                int nextIdx = (i + 1) % curves.Count;

                var curr = curves[i];
                var prev = curves[prevIdx];
                var next = curves[nextIdx];

                // Найти пересечения соседних кривой
                var prevInt = CurveIntersector.FindIntersection(prev, curr);
                var nextInt = CurveIntersector.FindIntersection(curr, next);

                // ДЛЯ LINE И ARC: обрезать/расширить до точек пересечений БЕЗ ПРОВЕРОК
                // ВСЕГДА используем данные пересечения, если они есть.
                // Если пересечения нет - используем оригинальные endpoints.
                var startPt = prevInt ?? (curr.GetBeginPoint().X, curr.GetBeginPoint().Y);
                var endPt = nextInt ?? (curr.GetEndPoint().X, curr.GetEndPoint().Y);

                var extended = CreateSegmentFromTo(curr, startPt, endPt);
                if (extended != null)
                {
                    result.Add(extended);
                }
                else
                {
                    // Fallback: подставить оригинал
                    result.Add(curr);
                }

                // ПРОВЕРКА: соединили ли текущая кривая с следующей?
                // Если НЕТ (нет пересечения или ошибка создания):
                //   ДОБАВИТЬ СВЯЗУЮЩИЙ ОТРЕЗОК между concrete точками.
                if (extended == null || !nextInt.HasValue)
                {
                    var currentEnd = result[result.Count - 1].GetEndPoint();
                    var nextBegin = next.GetBeginPoint();

                    // Если есть гэп между текущей и следующей кривой - связать их отрезком
                    double dx = nextBegin.X - currentEnd.X;
                    double dy = nextBegin.Y - currentEnd.Y;
                    double gap = Math.Sqrt(dx * dx + dy * dy);

                    // Gaps of 1.0 or less (millimetres per the code's own note) are left open.
                    // Only larger gaps get a straight connector.
                    if (gap > 1.0) // Порог в мм - если есть настоящий гэп
                    {
                        try
                        {
                            var connector = _math.CreateLineSegment2D(
                                new Point2D { X = currentEnd.X, Y = currentEnd.Y },
                                new Point2D { X = nextBegin.X, Y = nextBegin.Y });

                            if (connector != null)
                            {
                                result.Add(connector);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Debug(ex, $"Failed to create fallback connector at index {i}");
                            // Связующий отрезок необязателен - пропустить
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Создает сегмент от точки А до точки Б.
        /// Сохраняет тип исходной кривой:
        /// - Line → CreateLineSegment2D
        /// - Arc → GetTrimmed (сохраняем дугу!)
        /// </summary>
        private ICurve2D CreateSegmentFromTo(ICurve2D curve, (double X, double Y) startPt, (double X, double Y) endPt)
        {
            try
            {
                // Проверить что точки отличаются (не нулевой сегмент)
                double dx = endPt.X - startPt.X;
                double dy = endPt.Y - startPt.Y;
                // Points closer than 1e-6 produce null, and the caller then keeps the original
                // curve.
                if (Math.Sqrt(dx * dx + dy * dy) < 1e-6)
                    return null;

                if (curve.Curve2DType == Curve2DType.Curve2DType_LineSegment)
                {
                    // Исходный Line → создаем line между точками
                    return _math.CreateLineSegment2D(
                        new Point2D { X = startPt.X, Y = startPt.Y },
                        new Point2D { X = endPt.X, Y = endPt.Y });
                }
                else if (curve.Curve2DType == Curve2DType.Curve2DType_Arc)
                {
                    // Исходный Arc → используем GetTrimmed для обрезки дуги
                    var startPt2D = new Point2D { X = startPt.X, Y = startPt.Y };
                    var endPt2D = new Point2D { X = endPt.X, Y = endPt.Y };

                    // Найти параметры дуги для точек пересечения
                    double tStart, tEnd;
                    try
                    {
                        tStart = curve.PointProjection(startPt2D);
                        tEnd = curve.PointProjection(endPt2D);
                    }
                    catch
                    {
                        return null;
                    }

                    if (Math.Abs(tStart - tEnd) < 1e-9)
                        return null;

                    // Создать trimmed дугу
                    var trimmed = curve.GetTrimmed(tStart, tEnd, tStart < tEnd ? 1 : -1);
                    if (trimmed != null)
                    {
                        return trimmed;
                    }

                    // Если GetTrimmed не сработал, fallback на line
                    return _math.CreateLineSegment2D(startPt2D, endPt2D);
                }
                else
                {
                    // Fallback на line
                    return _math.CreateLineSegment2D(
                        new Point2D { X = startPt.X, Y = startPt.Y },
                        new Point2D { X = endPt.X, Y = endPt.Y });
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "CreateSegmentFromTo failed");
                return null;
            }
        }

        /// <summary>
        /// Создает одну ICurve2D кривую из polygon (последовательности точек).
        /// Используется для создания правильных углов в offset-результатах.
        /// </summary>
        public ICurve2D CreateCurveFromPolygon(List<(double X, double Y)> poly)
        {
            // At least four points are required, for example a triangle with its first point
            // repeated at the end.
            if (poly == null || poly.Count < 4)
            {
                return null;
            }

            // Пропустить последнюю точку если она дублирует первую
            bool isClosed = poly.Count > 1 && 
                           Math.Abs(poly[0].X - poly[poly.Count - 1].X) < 0.1 &&
                           Math.Abs(poly[0].Y - poly[poly.Count - 1].Y) < 0.1;
            int count = isClosed ? poly.Count - 1 : poly.Count;

            // Создать line сегменты и объединить их в полилинию
            var segments = new List<ICurve2D>();
            
            for (int i = 0; i < count; i++)
            {
                var pt1 = poly[i];
                // The modulo closes the ring: the last point connects back to the first.
                var pt2 = poly[(i + 1) % count];

                try
                {
                    var seg = _math.CreateLineSegment2D(
                        new Point2D { X = pt1.X, Y = pt1.Y },
                        new Point2D { X = pt2.X, Y = pt2.Y });
                    
                    if (seg != null)
                    {
                        segments.Add(seg);
                    }
                }
                catch
                {
                    // A single failed segment makes the whole polygon return null rather than
                    // produce a ring with a gap.
                    return null;
                }
            }

            if (segments.Count < 2)
            {
                return null;
            }

            // Объединить segments в одну ICurve2D
            return ChainCurves(segments);
        }

        /// <summary>
        /// Объединяет кривые в непрерывный контур через CreateCompositeCurve2D.
        /// Если CreateCompositeCurve2D не работает, возвращает первую кривую.
        /// </summary>
        private ICurve2D ChainCurves(List<ICurve2D> curves)
        {
            if (curves == null || curves.Count == 0)
            {
                return null;
            }

            if (curves.Count == 1)
            {
                return curves[0];
            }

            try
            {
                // CreateCompositeCurve2D receives the curves in list order. Callers must pass them
                // end-to-end.
                return _math.CreateCompositeCurve2D(curves.ToArray());
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "CreateCompositeCurve2D failed");
                // On failure only the first curve is returned, not the whole contour.
                return curves.FirstOrDefault();
            }
        }

        /// <summary>
        /// Trims a curve to end at a specific point.
        /// </summary>
        private static ICurve2D TrimCurveToEnd(ICurve2D curve, (double X, double Y) endPoint)
        {
            try
            {
                var pt = new Point2D { X = endPoint.X, Y = endPoint.Y };
                double tEnd = curve.PointProjection(pt);
                double tStart = curve.MinParameter;

                // The curve is trimmed from its minimum parameter to the projection of the end
                // point. It is returned unchanged when the two parameters coincide.
                if (Math.Abs(tStart - tEnd) < 1e-9)
                    return curve; // No trimming needed

                if (tStart < tEnd)
                {
                    return curve.GetTrimmed(tStart, tEnd, 1);
                }
                else
                {
                    return curve.GetTrimmed(tStart, tEnd, -1);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Rounds the corners of a polygon with tangent arcs of the given radius.
        /// The radius is limited to a third of the longest side, corners with short
        /// adjacent sides stay sharp, and neighbouring arcs are shrunk so that they fit
        /// on their shared side. Returns the chained curve, preview segments and the
        /// sampled contour points.
        /// </summary>
        public (ICurve2D curve, List<PreviewSegment> previewSegments, List<(double X, double Y)> ContourPoints)
            ApplyCornerRoundingToCurve(
                List<(double X, double Y)> polygon,
                double roundingRadius)
        {
            // The polygon needs at least four points, the same as CreateCurveFromPolygon. For
            // shorter input the caller gets its own list back with a null curve.
            if (polygon == null || polygon.Count < 4)
            {
                return (null, null, polygon);
            }

            // A radius under 0.1 is treated as no rounding. The result is built straight from the
            // polygon.
            if (roundingRadius < 0.1)
            {
                // No rounding requested — return source polygon unchanged.
                var plainCurve = CreateCurveFromPolygon(polygon);
                var plainPreview = CreatePreviewSegmentsFromPolygon(polygon);
                return (plainCurve, plainPreview, polygon);
            }

            var working = new List<(double X, double Y)>(polygon);
            if (working.Count > 1 &&
                Math.Abs(working[0].X - working[working.Count - 1].X) < 0.1 &&
                Math.Abs(working[0].Y - working[working.Count - 1].Y) < 0.1)
            {
                // A closing duplicate is removed, so every index in working is a distinct corner.
                working.RemoveAt(working.Count - 1);
            }
            int n = working.Count;
            if (n < 3)
            {
                return (null, null, polygon);
            }

            double maxSegLen = 0;
            for (int i = 0; i < n; i++)
            {
                var a = working[i];
                var b = working[(i + 1) % n];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len > maxSegLen) maxSegLen = len;
            }
            // The radius is capped at a third of the longest side. Example: sides of 300 and 600
            // give a cap of 200, so a requested 250 becomes 200.
            double tangentLen = maxSegLen / 3.0;

            double radius = Math.Min(roundingRadius, tangentLen);
            if (radius < 0.1)
            {
                // No meaningful rounding — return source polygon unchanged.
                var curve = CreateCurveFromPolygon(polygon);
                var previewSegmentsNoRound = CreatePreviewSegmentsFromPolygon(polygon);
                return (curve, previewSegmentsNoRound, polygon);
            }

            // Polygon winding for correct "outward" normal direction.
            double signedArea = 0;
            for (int i = 0; i < n; i++)
            {
                var a = working[i];
                var b = working[(i + 1) % n];
                // The signed area is twice the real area. A positive value means counter-clockwise
                // with Y up.
                signedArea += a.X * b.Y - b.X * a.Y;
            }
            bool ccw = signedArea > 0;

            // Per-corner local data: prev/next side lengths and unit vectors, interior
            // angle, and the tangent distance available at the corner.
            var metaList = new List<(
                int idx, double lenIn, double lenOut, double interiorAngle,
                double tDist, bool turnLeft,
                double uInX, double uInY, double uOutX, double uOutY)>();

            for (int i = 0; i < n; i++)
            {
                var prev = working[(i - 1 + n) % n];
                var curr = working[i];
                var next = working[(i + 1) % n];

                double ing_x = curr.X - prev.X;
                double ing_y = curr.Y - prev.Y;
                double outg_x = next.X - curr.X;
                double outg_y = next.Y - curr.Y;

                double lenIn = Math.Sqrt(ing_x * ing_x + ing_y * ing_y);
                double lenOut = Math.Sqrt(outg_x * outg_x + outg_y * outg_y);

                // A corner next to a zero-length side gets all-zero data. Its tDist of 0 keeps it
                // sharp.
                if (lenIn < 1e-6 || lenOut < 1e-6)
                {
                    metaList.Add((i, 0, 0, 0, 0, false, 0, 0, 0, 0));
                    continue;
                }

                double unitInX = ing_x / lenIn;
                double unitInY = ing_y / lenIn;
                double unitOutX = outg_x / lenOut;
                double unitOutY = outg_y / lenOut;

                // Reverse incoming direction → from vertex back to prev.
                double revInX = -unitInX;
                double revInY = -unitInY;

                // The angle is measured between the two sides as seen from the vertex. A straight
                // run gives π, a right angle gives π/2, and a hairpin gives near 0.
                double cosAngle = Math.Clamp(revInX * unitOutX + revInY * unitOutY, -1.0, 1.0);
                double interiorAngle = Math.Acos(cosAngle);

                // If the corner is already sharper than ~10° the tangent geometry
                // explodes — skip rounding this corner.
                const double MinInteriorAngle = 0.174; // ≈ 10°
                // Corners under 0.174 rad (about 10°) are stored with tDist 0 and stay sharp.
                if (interiorAngle < MinInteriorAngle)
                {
                    metaList.Add((i, lenIn, lenOut, interiorAngle, 0, false, unitInX, unitInY, unitOutX, unitOutY));
                    continue;
                }

                // Orientation: is corner turning left (CCW) or right (CW) relative to ring winding?
                double cross = ing_x * outg_y - ing_y * outg_x;
                bool turnLeftCCW = ccw ? (cross > 0) : (cross < 0);

                double halfAngle = interiorAngle / 2.0;
                if (halfAngle <= 1e-9)
                {
                    metaList.Add((i, lenIn, lenOut, interiorAngle, 0, turnLeftCCW, unitInX, unitInY, unitOutX, unitOutY));
                    continue;
                }
                double wouldTanHalf = Math.Tan(halfAngle);
                // The tangent length is r / tan(half). Capping r at min(side)·tan(half) keeps that
                // length within the shorter adjacent side. Example: a right angle has tan(45°) =
                // 1, so sides of 80 and 120 allow r ≤ 80.
                double tDist = Math.Min(lenIn * wouldTanHalf, lenOut * wouldTanHalf);

                metaList.Add((i, lenIn, lenOut, interiorAngle, tDist, turnLeftCCW, unitInX, unitInY, unitOutX, unitOutY));
            }

            // Build per-corner radii: rounding radius capped by the corner's tangent distance.
            double[] radii = new double[n];
            for (int i = 0; i < n; i++)
            {
                // Each corner's radius is the smaller of the global radius and its own tDist. A
                // tDist of 0 means a sharp corner.
                radii[i] = metaList[i].tDist <= 0 ? 0 : Math.Min(radius, metaList[i].tDist);
            }

            // Corners with an adjacent side shorter than 0.55·r stay sharp.
            double sideShortGate = 0.55 * radius;
            for (int i = 0; i < n; i++)
            {
                var m = metaList[i];
                if (radii[i] > 0 && Math.Min(m.lenIn, m.lenOut) < sideShortGate)
                {
                    radii[i] = 0;
                }
            }

            // Up to three equalization passes: two neighbouring arcs must fit on their
            // shared side, otherwise both radii are shrunk proportionally.
            for (int pass = 0; pass < 3; pass++)
            {
                bool changed = false;
                for (int i = 0; i < n; i++)
                {
                    int nxt = (i + 1) % n;
                    var a = metaList[i];
                    var b = metaList[nxt];
                    // metaList[nxt].lenIn is the length of the side from corner i to corner nxt.
                    double adjSide = b.lenIn;       // shared side between corner i and corner nxt
                    if (adjSide < 1e-6) continue;
                    if (radii[i] <= 0 && radii[nxt] <= 0) continue;
                    double halfA = a.interiorAngle / 2.0;
                    double halfB = b.interiorAngle / 2.0;
                    // usedA and usedB are how far each arc's tangent point lies from its vertex
                    // along the shared side, r / tan(half).
                    double usedA = radii[i] > 0 ? radii[i] / Math.Tan(Math.Max(halfA, 1e-9)) : 0;
                    double usedB = radii[nxt] > 0 ? radii[nxt] / Math.Tan(Math.Max(halfB, 1e-9)) : 0;
                    double sumUsed = usedA + usedB;
                    // Example: a side of 150 between two right-angle corners of r = 100 uses 200.
                    // Both radii are scaled by 149.85 / 200, to about 74.9. The 0.999 factor
                    // leaves a small straight piece between the arcs.
                    if (sumUsed > adjSide * 0.999)
                    {
                        double shrink = (adjSide * 0.999) / sumUsed;
                        radii[i] *= shrink;
                        radii[nxt] *= shrink;
                        changed = true;
                    }
                }
                // Shrinking one pair can affect the next side, hence repeated passes. The loop
                // stops early when a pass changes nothing and runs at most three passes.
                if (!changed) break;
            }

            // Homogeneity snap — every corner that ended up below the rounding radius is
            // equalised to the smallest reduced radius, so the shape shows one visible radius.
            var reducedCorners = new List<int>();
            for (int i = 0; i < n; i++)
            {
                // Only corners reduced below the global radius are included. Sharp corners (0) and
                // full-radius corners keep their values.
                if (radii[i] > 1e-6 && radii[i] < radius - 1e-6)
                    reducedCorners.Add(i);
            }
            if (reducedCorners.Count > 0)
            {
                // Every reduced corner takes the smallest reduced radius. Because this only
                // shrinks radii, the side-fit rule from the passes above still holds.
                double flatRadius = reducedCorners.Min(idx => radii[idx]);
                foreach (var i in reducedCorners)
                {
                    radii[i] = flatRadius;
                }
            }

            // Compute per-corner arc endpoints (tangent points) and arc data.
            var arcStart = new (double X, double Y)[n];
            var arcEnd   = new (double X, double Y)[n];
            var arcBound = new bool[n];

            for (int i = 0; i < n; i++)
            {
                var mu = metaList[i];
                var vertex = working[i];
                double r = radii[i];
                if (r > 0)
                {
                    double tanHalf = Math.Tan(mu.interiorAngle / 2.0);
                    // The tangent points lie tanLen back along the incoming side and forward along
                    // the outgoing side. For a right angle with r = 10, tanLen is 10.
                    double tanLen = r / (Math.Abs(tanHalf) < 1e-12 ? 1e6 : tanHalf);
                    var tIn_x = vertex.X - mu.uInX * tanLen;
                    var tIn_y = vertex.Y - mu.uInY * tanLen;
                    var tOut_x = vertex.X + mu.uOutX * tanLen;
                    var tOut_y = vertex.Y + mu.uOutY * tanLen;
                    arcStart[i] = (tIn_x, tIn_y);
                    arcEnd[i] = (tOut_x, tOut_y);
                    arcBound[i] = true;
                }
                else
                {
                    // A sharp corner has both tangent points on the vertex, so the straight parts
                    // simply meet there.
                    arcStart[i] = (vertex.X, vertex.Y);
                    arcEnd[i] = (vertex.X, vertex.Y);
                    arcBound[i] = false;
                }
            }

            // Build piecewise curve: for each side i → (i+1) we emit
            //   line(arcEnd[i], arcStart[i+1])  for the straight part of the side,
            // followed by the arc of corner i+1 when that corner is rounded. Arcs are built
            // via CreateArc2DByCenterStartEndPoints so the curve is a true Renga arc; the
            // same geometry is returned as previewSegments and sampled ContourPoints.
            var newCurves = new List<ICurve2D>();
            var newPreview = new List<PreviewSegment>();
            var newContour = new List<(double X, double Y)>();

            for (int i = 0; i < n; i++)
            {
                int nxt = (i + 1) % n;
                var aStart = arcEnd[i];     // straight part begins at the tangent point after corner i
                var aEnd = arcStart[nxt];   // and ends at the tangent point before corner nxt

                // A straight part is emitted only when the two tangent points are more than 1e-6
                // apart. Arcs that meet exactly produce no zero-length line.
                if (Math.Sqrt(Math.Pow(aEnd.X - aStart.X, 2) + Math.Pow(aEnd.Y - aStart.Y, 2)) > 1e-6)
                {
                    try
                    {
                        var seg = _math.CreateLineSegment2D(
                            new Point2D { X = aStart.X, Y = aStart.Y },
                            new Point2D { X = aEnd.X, Y = aEnd.Y });
                        if (seg != null) newCurves.Add(seg);
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug(ex, $"Failed to create line segment at corner {i}");
                    }
                    newPreview.Add(new PreviewSegment
                    {
                        Type = "line",
                        Start = aStart,
                        End = aEnd,
                    });
                    // Only the start of each straight part is added to the contour. Its end is the
                    // next arc's first sample or the next side's start.
                    newContour.Add(aStart);
                }

                // Arc of corner nxt from its incoming to its outgoing tangent point.
                if (arcBound[nxt])
                {
                    var corner = metaList[nxt];
                    var xIn = working[nxt].X;
                    var yIn = working[nxt].Y;
                    double rCorner = radii[nxt];
                    double cStart = arcStart[nxt].X;
                    double cStart2 = arcStart[nxt].Y;
                    double cRcv = arcEnd[nxt].X;
                    double cRcv2 = arcEnd[nxt].Y;
                    if (Math.Sqrt(Math.Pow(cRcv - cStart, 2) + Math.Pow(cRcv2 - cStart2, 2)) > 1e-6 && rCorner > 0)
                    {
                        double halfAngle = corner.interiorAngle / 2.0;
                        // The sum of the reversed incoming and the outgoing unit vectors bisects
                        // the corner and points to its inner side, where the arc center lies.
                        double bisX = -corner.uInX + corner.uOutX;
                        double bisY = -corner.uInY + corner.uOutY;
                        double bisLen = Math.Sqrt(bisX * bisX + bisY * bisY);
                        if (bisLen > 1e-9) { bisX /= bisLen; bisY /= bisLen; }

                        // The center lies r / sin(half) from the vertex along the bisector.
                        // Example: a right angle with r = 10 puts it 14.14 away.
                        double distCenterToVertex = rCorner / Math.Sin(Math.Max(halfAngle, 1e-9));
                        double cx = xIn + bisX * distCenterToVertex;
                        double cy = yIn + bisY * distCenterToVertex;
                        double V1x = cStart - cx, V1y = cStart2 - cy;
                        double V2x = cRcv - cx, V2y = cRcv2 - cy;
                        // The sign of the cross product of center→start and center→end gives the
                        // short-way turn from start to end. A negative sign means clockwise.
                        bool newClockwise = V1x * V2y - V1y * V2x < 0;

                        try
                        {
                            var arc = _math.CreateArc2DByCenterStartEndPoints(
                                new Point2D { X = cx, Y = cy },
                                new Point2D { X = cStart, Y = cStart2 },
                                new Point2D { X = cRcv, Y = cRcv2 },
                                newClockwise);
                            if (arc != null) newCurves.Add(arc);
                        }
                        catch (Exception ex)
                        {
                            _logger.Debug(ex, $"Failed to create arc at corner {nxt}, using line fallback");
                            try
                            {
                                var seg = _math.CreateLineSegment2D(
                                    new Point2D { X = cStart, Y = cStart2 },
                                    new Point2D { X = cRcv, Y = cRcv2 });
                                if (seg != null) newCurves.Add(seg);
                            }
                            catch { }
                        }

                        // The sweep of a fillet is π minus the angle between the sides. A
                        // right-angle corner gives π/2.
                        var arcAngle = Math.PI - corner.interiorAngle;
                        newPreview.Add(new PreviewSegment
                        {
                            Type = "arc",
                            Start = (cStart, cStart2),
                            End = (cRcv, cRcv2),
                            Center = (cx, cy),
                            Radius = rCorner,
                            Angle = arcAngle,
                            Clockwise = newClockwise,
                        });

                        // Eight samples are taken per radian, with at least four. Example: π/2
                        // gives 12 steps, or 13 points.
                        int seg_count = Math.Max(4, (int)(arcAngle * 8));
                        for (int s = 0; s <= seg_count; s++)
                        {
                            double startAngle = Math.Atan2(cStart2 - cy, cStart - cx);
                            double endAngle = Math.Atan2(cRcv2 - cy, cRcv - cx);
                            // The end angle is unwrapped by 2π in the arc's direction, so the
                            // interpolation runs the short way around the fillet.
                            if (newClockwise)
                            {
                                if (endAngle > startAngle) endAngle -= 2 * Math.PI;
                            }
                            else
                            {
                                if (endAngle < startAngle) endAngle += 2 * Math.PI;
                            }
                            double t = (double)s / seg_count;
                            double angle = startAngle + t * (endAngle - startAngle);
                            double px = cx + rCorner * Math.Cos(angle);
                            double py = cy + rCorner * Math.Sin(angle);
                            // Samples within 0.1 in both coordinates of the previous point are
                            // skipped. This also drops the sample that coincides with the
                            // preceding straight part's start.
                            if (newContour.Count == 0 ||
                                Math.Abs(newContour[newContour.Count - 1].X - px) > 0.1 ||
                                Math.Abs(newContour[newContour.Count - 1].Y - py) > 0.1)
                            {
                                newContour.Add((px, py));
                            }
                        }
                    }
                }
            }

            // Close the loop: final contour ends with the last corner's arc/end.
            if (newContour.Count >= 3 &&
                Math.Sqrt(Math.Pow(newContour[newContour.Count - 1].X - newContour[0].X, 2) +
                          Math.Pow(newContour[newContour.Count - 1].Y - newContour[0].Y, 2)) > 0.1)
            {
                newContour.Add(newContour[0]);
            }

            ICurve2D result = null;
            if (newCurves.Count > 0)
            {
                result = ChainCurves(newCurves);
            }

            return (result, newPreview, newContour);
        }

        private List<PreviewSegment> CreatePreviewSegmentsFromPolygon(
            List<(double X, double Y)> polygon)
        {
            var segments = new List<PreviewSegment>();
            // Fewer than three points give an empty list. A closing duplicate within 0.1 is not
            // emitted as its own vertex.
            if (polygon == null || polygon.Count < 3)
                return segments;

            int n = polygon.Count;
            if (n > 1 &&
                Math.Abs(polygon[0].X - polygon[n - 1].X) < 0.1 &&
                Math.Abs(polygon[0].Y - polygon[n - 1].Y) < 0.1)
            {
                n--;
            }

            for (int i = 0; i < n; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % n];
                segments.Add(new PreviewSegment { Type = "line", Start = a, End = b });
            }

            return segments;
        }

        /// <summary>
        /// Converts a Renga.ICurve2D into a list of baseline segments suitable for
        /// placing beams, decking boards, or cladding along the curve. Lines become
        /// single segments; arcs become single arc segments carrying radius/angle/
        /// direction; polycurves are decomposed recursively.
        /// </summary>
        public static List<BaselineSegment> CurveToBaselineSegments(ICurve2D curve)
        {
            var result = new List<BaselineSegment>();
            AppendBaselineSegments(curve, result);
            return result;
        }

        private static void AppendBaselineSegments(ICurve2D curve, List<BaselineSegment> list)
        {
            if (curve == null || list == null)
                return;

            try
            {
                // Decompose polycurve into its child segments first.
                if (curve.Curve2DType == Curve2DType.Curve2DType_PolyCurve)
                {
                    var poly = curve as IPolyCurve2D;
                    if (poly != null)
                    {
                        int n = poly.GetSegmentCount();
                        for (int i = 0; i < n; i++)
                        {
                            AppendBaselineSegments(poly.GetSegment(i), list);
                        }
                        return;
                    }
                }

                if (curve.Curve2DType == Curve2DType.Curve2DType_Arc ||
                    curve is IArc2D)
                {
                    var arc = curve as IArc2D;
                    if (arc != null)
                    {
                        var center = arc.GetCenter();
                        var begin = curve.GetBeginPoint();
                        var end = curve.GetEndPoint();
                        double radius = arc.GetRadius();
                        double length = 0;
                        try { length = curve.GetLength(); } catch { }
                        // The sweep is derived as length / radius. A zero or failed length gives
                        // 0, and the stored Length then falls back to radius × sweep, which is
                        // also 0.
                        double arcAngle = radius > 1e-9 ? length / radius : 0.0;
                        if (arcAngle < 1e-9) arcAngle = 0.0;

                        bool cw = false;
                        // A failed IsClockwise query leaves the direction counter-clockwise.
                        try { cw = arc.IsClockwise(); } catch { }

                        list.Add(new BaselineSegment
                        {
                            Type = "arc",
                            Geometry = JsonSerializer.SerializeToElement(new ArcSegment
                            {
                                Center = new BaselinePoint2D { X = center.X, Y = center.Y },
                                Start = new BaselinePoint2D { X = begin.X, Y = begin.Y },
                                End = new BaselinePoint2D { X = end.X, Y = end.Y },
                                Radius = radius,
                                ArcAngleRadians = arcAngle,
                                Direction = cw ? "clockwise" : "counterclockwise",
                                Type = "arc",
                            }),
                            Length = length > 0 ? length : radius * arcAngle,
                            Index = list.Count,
                        });
                        return;
                    }
                }

                // Everything else treated as a line sample.
                var p1 = curve.GetBeginPoint();
                var p2 = curve.GetEndPoint();
                double dx = p2.X - p1.X;
                double dy = p2.Y - p1.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // Line pieces shorter than 1e-9 are dropped and get no index.
                if (len < 1e-9)
                    return;

                list.Add(new BaselineSegment
                {
                    Type = "line",
                    Geometry = JsonSerializer.SerializeToElement(new LineSegment
                    {
                        Start = new BaselinePoint2D { X = p1.X, Y = p1.Y },
                        End = new BaselinePoint2D { X = p2.X, Y = p2.Y },
                        Length = len,
                        Type = "line",
                    }),
                    Length = len,
                    Index = list.Count,
                });
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "AppendBaselineSegments failed");
            }
        }

        /// <summary>
        /// Convenience wrapper — default tolerance = 50 µm (0.05 mm), cap 96 samples.
        /// </summary>
        public static List<(double X, double Y)> CurveToPolygonAdaptive(ICurve2D curve)
        {
            // Default to finer sampling so layers that reconstruct the outline
            // (roof boards over a shelter, cladding) visually hug the original instead
            // of chord-cutting across arcs.
            return CurveToPolygonAdaptive(curve, chordErrMm: 0.05, maxSamples: 96);
        }

        /// <summary>
        /// Adaptive arc sampling for downstream geometry consumers (roof boards,
        /// sheathing, etc). Uses sagitta error — chord distance from an arc's
        /// midpoint on a sampled segment to the actual arc — as the quality
        /// criterion, NOT arc angle.
        ///
        /// Each curved segment computes n = ceil(θ / (2·acos(1-err/r))) adaptively
        /// where θ is its sweep, clamped to [8, maxSamples]. Straight segments always
        /// contribute exactly 2 points.
        ///
        /// Default tolerance: 0.05 mm (50 µm, ~0.002").
        /// </summary>
        public static List<(double X, double Y)> CurveToPolygonAdaptive(
            ICurve2D curve, double chordErrMm, int maxSamples)
        {
            var pts = new List<(double X, double Y)>();
            if (curve == null) return pts;

            // A non-positive tolerance falls back to 0.05, and fewer than 8 samples are raised to
            // 8.
            double err = chordErrMm > 1e-6 ? chordErrMm : 0.05;
            int cap = maxSamples < 8 ? 8 : maxSamples;

            AppendAdaptiveSamples(curve, pts, err, cap);

            // Close the loop if endpoint missing (shared ring).
            if (pts.Count >= 2)
            {
                var first = pts[0];
                var last = pts[pts.Count - 1];
                double dx = first.X - last.X;
                double dy = first.Y - last.Y;
                // The first point is appended only when the ring is open by more than 1.0. Smaller
                // gaps are treated as already closed.
                if (Math.Sqrt(dx * dx + dy * dy) > 1.0)
                    pts.Add(first);
            }
            return pts;
        }

        /// <summary>Recursive helper: adaptively sample an arc/line/polycurve.</summary>
        private static void AppendAdaptiveSamples(ICurve2D curve, List<(double X, double Y)> pts, double err, int maxSamples)
        {
            if (curve == null) return;

            // Polycurve — recurse into each child.
            if (curve.Curve2DType == Curve2DType.Curve2DType_PolyCurve)
            {
                var poly = curve as IPolyCurve2D;
                if (poly != null)
                {
                    int cnt = poly.GetSegmentCount();
                    for (int i = 0; i < cnt; i++)
                        AppendAdaptiveSamples(poly.GetSegment(i), pts, err, maxSamples);
                    return;
                }
            }

            // Decide sample count per segment.
            int nSamples = 2;
            if (curve.Curve2DType == Curve2DType.Curve2DType_Arc || curve is IArc2D)
            {
                double radius = 0;
                double length = 0;
                try
                {
                    var arc = curve as IArc2D;
                    if (arc != null) radius = arc.GetRadius();
                    length = curve.GetLength();
                }
                catch { }

                // For radius ≤ 2·err, the sagitta formula is either meaningless or gives a sweep
                // of a whole circle per chord, so a fixed count is used.
                if (radius > err * 2)
                {
                    // This is the largest chord angle whose sagitta stays within err. Example: r =
                    // 1000 and err = 0.05 give about 0.02 rad, so a quarter circle needs
                    // ceil(1.5708 / 0.02) ≈ 79, inside the cap of 96.
                    double maxTheta = 2.0 * Math.Acos(Math.Clamp(1.0 - err / radius, -1.0, 1.0));
                    // When length or radius is unavailable, the sweep is assumed to be a quarter
                    // turn.
                    double totalSweepRad = (length > 0 && radius > 1e-9) ? (length / radius) : (Math.PI / 2);
                    int n = (int)Math.Ceiling(totalSweepRad / Math.Max(maxTheta, 1e-4));
                    // Arcs always get between 8 and maxSamples steps, however small their sweep.
                    nSamples = Math.Clamp(n, 8, maxSamples);
                }
                else
                {
                    // Very tight or un-queryable radius — still need at least a few points.
                    nSamples = Math.Min(32, maxSamples);
                }
            }

            SampleSingleCurve(curve, nSamples, pts);
        }

        /// <summary>
        /// Converts a single ICurve2D (may be composite) to a list of 2D points.
        /// Arcs are sampled with samplesPerSegment steps each.
        /// Straight segments return just start+end (2 points).
        /// </summary>
        public static List<(double X, double Y)> CurveToPolygon(ICurve2D curve, int samplesPerSegment = 16)
        {
            var pts = new List<(double X, double Y)>();
            if (curve == null) return pts;

            var polyCurve = curve as Renga.IPolyCurve2D;
            if (polyCurve != null)
            {
                int count = polyCurve.GetSegmentCount();
                for (int i = 0; i < count; i++)
                {
                    var seg = polyCurve.GetSegment(i);
                    if (seg != null)
                        SampleSingleCurve(seg, samplesPerSegment, pts);
                }
            }
            else
            {
                SampleSingleCurve(curve, samplesPerSegment, pts);
            }

            // Close the loop if endpoint missing (shared ring).
            if (pts.Count >= 2)
            {
                var first = pts[0];
                var last = pts[pts.Count - 1];
                double dx = first.X - last.X;
                double dy = first.Y - last.Y;
                if (Math.Sqrt(dx * dx + dy * dy) > 1.0)
                    pts.Add(first);
            }

            return pts;
        }

        /// <summary>
        /// Samples a single (non-composite) curve. Arcs use more samples for smooth output.
        /// </summary>
        private static void SampleSingleCurve(ICurve2D curve, int samples, List<(double X, double Y)> pts)
        {
            double tStart = curve.MinParameter;
            double tEnd = curve.MaxParameter;
            bool isArc = (curve.Curve2DType == Curve2DType.Curve2DType_Arc);
            // Non-arc curves use n = 2, so they are sampled at their start, parameter midpoint and
            // end.
            int n = isArc ? samples : 2;

            for (int i = 0; i <= n; i++)
            {
                double t = tStart + (double)i / n * (tEnd - tStart);
                try
                {
                    var pt = curve.GetPointOn(t);
                    // Don't add duplicate of previous point
                    if (pts.Count == 0 || Math.Abs(pts[pts.Count - 1].X - pt.X) > 1e-6 || Math.Abs(pts[pts.Count - 1].Y - pt.Y) > 1e-6)
                        pts.Add((pt.X, pt.Y));
                }
                catch
                {
                    // On the first failed evaluation, the remaining samples of this curve are
                    // abandoned and the points already collected are kept.
                    break;
                }
            }
        }

        /// <summary>
        /// Converts a single ICurve2D to a polyline for preview.
        /// Does NOT close the loop. Used for building contour point arrays.
        /// Arcs are sampled with samplesPerSegment steps.
        /// </summary>
        public static List<(double X, double Y)> CurveToPolyline(ICurve2D curve, int samplesPerSegment = 12)
        {
            var pts = new List<(double X, double Y)>();
            if (curve == null) return pts;
            SampleSingleCurve(curve, samplesPerSegment, pts);
            return pts;
        }

        /// <summary>
        /// Scales an arc curve by adjusting its radius.
        /// Preserves the offset distance from the source contour while extending the element.
        /// Offset value is applied once: for outer offset, offset added to radius; for inner, subtracted.
        /// </summary>
        private ICurve2D ScaleArcByRadius(ICurve2D curve, double offset, bool isClockwise)
        {
            var arc = curve as IArc2D;
            if (arc == null)
            {
                return null;
            }

            try
            {
                // Get arc geometry
                var center = arc.GetCenter();
                double currentRadius = arc.GetRadius();
                var beginPt = curve.GetBeginPoint();
                var endPt = curve.GetEndPoint();

                // Direction: use isClockwise hint AND verify with cross product
                double arcVecX = endPt.X - beginPt.X;
                double arcVecY = endPt.Y - beginPt.Y;
                double radiusVecX = center.X - beginPt.X;
                double radiusVecY = center.Y - beginPt.Y;
                // The cross product of the chord with the vector begin→center tells which side of
                // the chord the center lies on.
                double crossProduct = arcVecX * radiusVecY - arcVecY * radiusVecX;

                // Verify consistency with isClockwise
                bool isClockwiseVerified = (isClockwise && crossProduct > 0) || (!isClockwise && crossProduct < 0);

                // For a major arc the center lies on the other side of the chord — flip.
                double arcSpan = curve.MaxParameter - curve.MinParameter;
                // Treating the parameter span as the sweep angle in radians, a sweep over π puts
                // the center on the far side of the chord, so the side test is inverted.
                if (arcSpan > Math.PI) // Major arc (> 180°)
                {
                    isClockwiseVerified = !isClockwiseVerified;
                }

                // Offset is in mm. Add it to current radius (+ = outer/larger, - = inner/smaller)
                double radiusDelta = isClockwiseVerified ? -offset : offset;
                double newRadius = currentRadius + radiusDelta;

                // An inward offset at least as large as the radius cannot form an arc. The piece
                // is dropped, and its neighbours get linked by trimming or connectors.
                if (newRadius <= 0)
                {
                    _logger.Warn($"ScaleArcByRadius: new radius would be <= 0 ({newRadius}), skipping");
                    return null;
                }

                // Scale endpoints proportionally around center to match the new radius.
                double scaleRatio = newRadius / currentRadius;
                var newBeginPt = new Point2D
                {
                    X = center.X + (beginPt.X - center.X) * scaleRatio,
                    Y = center.Y + (beginPt.Y - center.Y) * scaleRatio
                };
                var newEndPt = new Point2D
                {
                    X = center.X + (endPt.X - center.X) * scaleRatio,
                    Y = center.Y + (endPt.Y - center.Y) * scaleRatio
                };

                // Determine arc direction using cross product (existing helper)
                bool actualClockwise = DetermineArcDirection(arc, center);

                // Create new arc with same start but scaled endpoints (clockwise = !actualClockwise
                // because the API's convention puts the outward direction on the opposite flag).
                var newCenter = new Point2D { X = center.X, Y = center.Y };
                var newCurve = _math.CreateArc2DByCenterStartEndPoints(
                    newCenter,
                    newBeginPt,
                    newEndPt,
                    !actualClockwise);

                if (newCurve != null)
                {
                    // Sanity check: If Renga auto-changed the arc direction, an arc spanning
                    // the same absolute angle would have been created on the wrong side
                    // (sagitta of the split arc points the wrong way). Try the opposite
                    // direction once and keep whichever preserves the original angular span.
                    var result = newCurve as ICurve2D;
                    if (result != null)
                    {
                        var origSpan = curve.MaxParameter - curve.MinParameter;
                        var newSpan = result.MaxParameter - result.MinParameter;
                        // A span difference over 0.1 means the arc came out on the other side of
                        // its chord. The flipped flag is tried, and whichever span is closer to
                        // the original is kept.
                        if (Math.Abs(newSpan - origSpan) > 0.1)
                        {
                            // Renga clamped direction — try the flipped flag, keep the better one.
                            var alt = _math.CreateArc2DByCenterStartEndPoints(
                                newCenter, newBeginPt, newEndPt, actualClockwise);
                            if (alt != null)
                            {
                                var altResult = alt as ICurve2D;
                                if (altResult != null &&
                                    Math.Abs(altResult.MaxParameter - altResult.MinParameter - origSpan) <
                                    Math.Abs(newSpan - origSpan))
                                {
                                    newCurve = alt;
                                }
                            }
                        }
                    }
                }

                return newCurve;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "ScaleArcByRadius failed");
                return null;
            }
        }

        /// <summary>
        /// Determines if an arc is clockwise or counter-clockwise.
        /// Uses cross product of the chord and the vector to the arc's midpoint.
        /// </summary>
        private static bool DetermineArcDirection(IArc2D arc, Point2D center)
        {
            try
            {
                var curve = arc as ICurve2D;
                if (curve == null)
                    return true; // Default clockwise

                var beginPt = curve.GetBeginPoint();
                var endPt = curve.GetEndPoint();

                // Sample a point in the middle of the arc
                double midParam = (curve.MinParameter + curve.MaxParameter) / 2.0;
                var midPt = curve.GetPointOn(midParam);

                // Vectors from the begin point to the end point and to the midpoint
                double v1x = endPt.X - beginPt.X;
                double v1y = endPt.Y - beginPt.Y;
                double v2x = midPt.X - beginPt.X;
                double v2y = midPt.Y - beginPt.Y;

                // Cross product: negative = clockwise, positive = counter-clockwise
                double cross = v1x * v2y - v1y * v2x;

                // The midpoint is used instead of the center, so the test works for both minor and
                // major arcs.
                return cross < 0; // true = clockwise, false = counter-clockwise
            }
            catch
            {
                return true; // Default to clockwise on error
            }
        }

        /// <summary>
        /// One segment of a preview path.
        /// For line segments, Center + Radius + Angle are null.
        /// For arc segments, Center and Radius define the circle; Start/End are
        /// the actual arc endpoints (which lie ON the circle), Angle is the sweep
        /// magnitude, and Clockwise is the direction.
        /// </summary>
        public class PreviewSegment
        {
            public string Type { get; set; }   // "line" or "arc"
            public (double X, double Y) Start { get; set; }
            public (double X, double Y) End { get; set; }
            public (double X, double Y)? Center { get; set; }
            public double? Radius { get; set; }
            public double? Angle { get; set; }       // sweep in radians
            public bool? Clockwise { get; set; }
        }
    }
}
