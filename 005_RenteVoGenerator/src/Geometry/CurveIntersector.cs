/*
 * Finds the 2D points where two Renga curves meet. Pairs of lines and arcs use closed-form
 * formulas on the full lines and circles, and any other pairing falls back to a sampling search.
 * FindIntersection and ExtendedIntersections share the candidate set built by CollectCandidates;
 * FindAllIntersectionsOnSegments uses the same dispatch but keeps only points lying within both
 * curves' parameter ranges. The class holds no state beyond the Epsilon tolerance.
 */
using System;
using System.Collections.Generic;
using Renga;

namespace RenteVo.Generator.Geometry
{
    /// <summary>Пересечения Curve2D.</summary>
    public static class CurveIntersector
    {
        /// <summary>
        /// Shared tolerance for parallel lines, tangency, concentric arcs and parameter-range
        /// checks.
        /// </summary>
        private const double Epsilon = 1e-6;

        public static (double x, double y)? FindIntersection(ICurve2D curve1, ICurve2D curve2)
        {
            var candidates = CollectCandidates(curve1, curve2);
            // A null result means either curve was null or no candidate was found.
            if (candidates == null || candidates.Count == 0) return null;

            var ep1 = curve1.GetEndPoint();
            var bp2 = curve2.GetBeginPoint();
            // The reference point is the midpoint between curve1's end and curve2's begin. The
            // chosen candidate is the one nearest where the two curves are expected to join, so a
            // far second circle crossing is skipped.
            double refX = (ep1.X + bp2.X) / 2;
            double refY = (ep1.Y + bp2.Y) / 2;

            var best = candidates[0];
            double bestDist = DistSq(best.x, best.y, refX, refY);
            for (int i = 1; i < candidates.Count; i++)
            {
                double d = DistSq(candidates[i].x, candidates[i].y, refX, refY);
                // Strict comparison keeps the earliest candidate when two are equally close.
                if (d < bestDist) { bestDist = d; best = candidates[i]; }
            }
            return best;
        }

        public static List<(double X, double Y)> ExtendedIntersections(ICurve2D curve1, ICurve2D curve2)
        {
            var candidates = CollectCandidates(curve1, curve2);
            // Turns the null returned for a missing curve into an empty list, so callers never get
            // null.
            return candidates ?? new List<(double, double)>();
        }

        /// <summary>Диспатч по типам + sampled + Extended.</summary>
        private static List<(double x, double y)>? CollectCandidates(ICurve2D curve1, ICurve2D curve2)
        {
            if (curve1 == null || curve2 == null) return null;
            List<(double, double)> inter;
            bool isArc1 = curve1.Curve2DType == Curve2DType.C2DT_Arc;
            bool isArc2 = curve2.Curve2DType == Curve2DType.C2DT_Arc;
            bool isLine1 = curve1.Curve2DType == Curve2DType.C2DT_Line;
            bool isLine2 = curve2.Curve2DType == Curve2DType.C2DT_Line;

            // Line–arc pairs are passed to LineArcIntersection with the line first, whatever their
            // order here.
            if (isLine1 && isLine2)        inter = LineLineIntersection(curve1, curve2);
            else if (isLine1 && isArc2)    inter = LineArcIntersection(curve1, curve2);
            else if (isArc1 && isLine2)    inter = LineArcIntersection(curve2, curve1);
            else if (isArc1 && isArc2)     inter = ArcArcIntersection(curve1, curve2);
            else                           inter = SampledIntersection(curve1, curve2);

            if (inter == null || inter.Count == 0) inter = ExtendedIntersection(curve1, curve2);
            return inter;
        }

        /// <summary>Возвращает пересечения ТОЛЬКО на сегментах обоих кривых (без Extended).</summary>
        public static List<(double x, double y)> FindAllIntersectionsOnSegments(ICurve2D curve1, ICurve2D curve2)
        {
            // The checks below call methods on both curves, so a missing curve gives an empty list
            // instead.
            if (curve1 == null || curve2 == null) return new List<(double, double)>();
            var inter = new List<(double x, double y)>();
            bool isArc1 = curve1.Curve2DType == Curve2DType.C2DT_Arc;
            bool isArc2 = curve2.Curve2DType == Curve2DType.C2DT_Arc;
            bool isLine1 = curve1.Curve2DType == Curve2DType.C2DT_Line;
            bool isLine2 = curve2.Curve2DType == Curve2DType.C2DT_Line;

            if (isLine1 && isLine2)        inter = LineLineIntersection(curve1, curve2);
            else if (isLine1 && isArc2)    inter = LineArcIntersection(curve1, curve2);
            else if (isArc1 && isLine2)    inter = LineArcIntersection(curve2, curve1);
            else if (isArc1 && isArc2)     inter = ArcArcIntersection(curve1, curve2);
            else                           inter = SampledIntersection(curve1, curve2);

            if (inter == null || inter.Count == 0) return new List<(double, double)>();

            var onSeg = new List<(double x, double y)>();
            // A point is kept only if it projects inside both curves' parameter ranges. This drops
            // the crossings of the extended lines and full circles that the helpers return.
            foreach (var p in inter)
                if (PointOnSegment(curve1, p.x, p.y) && PointOnSegment(curve2, p.x, p.y))
                {
                    bool dup = false;
                    foreach (var e in onSeg)
                        if (DistSq(p.x, p.y, e.x, e.y) < 1e-12) { dup = true; break; }
                    if (!dup) onSeg.Add(p);
                }
            return onSeg;
        }

        private static bool PointOnSegment(ICurve2D curve, double x, double y)
        {
            try
            {
                var pt = new Renga.Point2D { X = x, Y = y };
                double t = curve.PointProjection(pt);
                double tMin = curve.MinParameter;
                double tMax = curve.MaxParameter;
                // Epsilon widens the range so points exactly at a curve's end are still accepted
                // despite rounding.
                return t >= tMin - Epsilon && t <= tMax + Epsilon;
            }
            catch { return false; }
        }

        public static List<(double x, double y)> LineLineIntersection(ICurve2D line1, ICurve2D line2)
        {
            var res = new List<(double, double)>();
            var p1 = line1.GetBeginPoint(); var p2 = line1.GetEndPoint();
            var p3 = line2.GetBeginPoint(); var p4 = line2.GetEndPoint();
            double dx1 = p2.X - p1.X, dy1 = p2.Y - p1.Y;
            double dx2 = p4.X - p3.X, dy2 = p4.Y - p3.Y;
            // The cross product of the two direction vectors is near zero for parallel or
            // degenerate lines, so no point is returned.
            double det = dx1 * dy2 - dy1 * dx2;
            if (Math.Abs(det) < Epsilon) return res;
            // t1 is the parameter on the infinite line through line1, and 0..1 covers the segment.
            // For (0,0)-(2,0) and (1,-1)-(1,1): det = 4, t1 = (1·2 − (−1)·0)/4 = 0.5, giving
            // (1,0).
            double t1 = ((p3.X - p1.X) * dy2 - (p3.Y - p1.Y) * dx2) / det;
            double x = p1.X + t1 * dx1, y = p1.Y + t1 * dy1;
            res.Add((x, y));
            return res;
        }

        private static List<(double x, double y)> LineArcIntersection(ICurve2D lineC, ICurve2D arcC)
        {
            var res = new List<(double, double)>();
            var arc = arcC as Renga.IArc2D;
            if (arc == null) return res;
            double cx = arc.GetCenter().X, cy = arc.GetCenter().Y, r = arc.GetRadius();
            var p1 = lineC.GetBeginPoint(); var p2 = lineC.GetEndPoint();
            double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
            double fx = p1.X - cx, fy = p1.Y - cy;
            // Substituting p1 + t·(dx,dy) into the circle equation gives a·t² + b_·t + c_ = 0 over
            // the whole line and full circle.
            double a = dx * dx + dy * dy;
            double b_ = 2 * (fx * dx + fy * dy);
            double c_ = fx * fx + fy * fy - r * r;
            double disc = b_ * b_ - 4 * a * c_;
            if (disc < -Epsilon) return res;
            // A slightly negative discriminant within tolerance is treated as a tangent, giving a
            // single point.
            if (disc < 0) disc = 0;
            double sd = Math.Sqrt(disc);
            // For line (0,0)-(2,0) and center (1,0), r = 1: a = 4, b_ = −4, c_ = 0, disc = 16, so
            // t1 = 0 and t2 = 1, giving (0,0) and (2,0).
            double t1 = (-b_ - sd) / (2 * a), t2 = (-b_ + sd) / (2 * a);
            res.Add((p1.X + t1 * dx, p1.Y + t1 * dy));
            if (Math.Abs(t1 - t2) > Epsilon)
                res.Add((p1.X + t2 * dx, p1.Y + t2 * dy));
            return res;
        }

        private static List<(double x, double y)> ArcArcIntersection(ICurve2D arc1C, ICurve2D arc2C)
        {
            var res = new List<(double, double)>();
            var a1 = arc1C as Renga.IArc2D;
            var a2 = arc2C as Renga.IArc2D;
            if (a1 == null || a2 == null) return res;
            double x1 = a1.GetCenter().X, y1 = a1.GetCenter().Y, r1 = a1.GetRadius();
            double x2 = a2.GetCenter().X, y2 = a2.GetCenter().Y, r2 = a2.GetRadius();
            double dx = x2 - x1, dy = y2 - y1;
            double d = Math.Sqrt(dx * dx + dy * dy);
            // Concentric circles have no isolated crossing points, and dividing by d would fail.
            if (d < Epsilon) return res;
            // Rejects circles that are too far apart, or where one lies inside the other without
            // touching.
            if (d > r1 + r2 + Epsilon || d < Math.Abs(r1 - r2) - Epsilon) return res;
            // a is the distance from center 1 to the chord midpoint along the center line, and h
            // is the half-chord length. For centers (0,0) and (2,0) with both radii 2: a = 1, h =
            // √3, giving (1,−√3) and (1,√3).
            double a = (r1 * r1 - r2 * r2 + d * d) / (2 * d);
            double h2 = r1 * r1 - a * a;
            if (h2 < -Epsilon) return res;
            if (h2 < 0) h2 = 0;
            double h = Math.Sqrt(h2);
            double mx = x1 + a * dx / d, my = y1 + a * dy / d;
            if (h < Epsilon) res.Add((mx, my));
            else
            {
                // The offsets are h along the unit perpendicular (dy, −dx)/d, placed on both sides
                // of the midpoint (mx, my).
                double off1 = h * dy / d, off2 = h * dx / d;
                res.Add((mx + off1, my - off2));
                res.Add((mx - off1, my + off2));
            }
            return res;
        }

        private static List<(double x, double y)> ExtendedIntersection(ICurve2D curve1, ICurve2D curve2) => new List<(double, double)>();

        /// <summary>Универсальный fallback для нелинейных/сложных стыков: грубая сетка 100×100, возвращает середину ближайшей пары точек.</summary>
        private static List<(double x, double y)> SampledIntersection(ICurve2D curve1, ICurve2D curve2)
        {
            // Returns at most one point: the midpoint of the closest pair among 101×101 samples.
            var res = new List<(double, double)>();
            double t1Min = curve1.MinParameter, t1Max = curve1.MaxParameter;
            double t2Min = curve2.MinParameter, t2Max = curve2.MaxParameter;
            double bestD = double.MaxValue;
            (double x, double y) best = (0, 0);
            const int n = 100;
            for (int i = 0; i <= n; i++)
            {
                // i runs 0..n inclusive, so both parameter endpoints are sampled.
                double t1 = t1Min + (i / (double)n) * (t1Max - t1Min);
                var p1 = curve1.GetPointOn(t1);
                for (int j = 0; j <= n; j++)
                {
                    double t2 = t2Min + (j / (double)n) * (t2Max - t2Min);
                    var p2 = curve2.GetPointOn(t2);
                    double d = DistSq(p1.X, p1.Y, p2.X, p2.Y);
                    if (d < bestD) { bestD = d; best = ((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2); }
                }
            }
            // bestD is a squared distance, so the closest pair must be under 10 units apart, or
            // the result is empty.
            if (bestD < 100) res.Add(best);
            return res;
        }

        /// <summary>
        /// Squared distance avoids a square root. Every caller compares it against squared values.
        /// </summary>
        private static double DistSq(double x1, double y1, double x2, double y2) { double dx = x2 - x1, dy = y2 - y1; return dx * dx + dy * dy; }
    }
}
