/*
 * Picks out the outer-perimeter curves of a wall outline and checks whether a set of curves forms
 * closed loops. FilterExternalCurves flattens every curve into straight segments and passes them
 * to PolygonOperations, which buffers and unions them into one merged polygon. It then classifies
 * each original curve by probing points on both sides of its midpoint against that polygon.
 * AreCurvesClosed works on its own by snapping endpoints into shared nodes. Errors are caught and
 * turned into null or false.
 */
using NLog;
using Renga;

namespace RenteVo.Generator.Geometry;

/// <summary>
/// Filters curves to keep only external (outer perimeter) walls.
/// </summary>
public static class ExternalWallFilter
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Returns the external subset of allCurves in input order. It returns null rather than an
    /// empty list for empty input, no segments, a merged polygon under four points, no external
    /// curve, or any exception.
    /// </summary>
    public static List<ICurve2D> FilterExternalCurves(
        List<ICurve2D> allCurves,
        double bufferDistance = 500.0,
        double testOffset = 600.0)
    {
        if (allCurves == null || allCurves.Count == 0)
            return null;

        try
        {
            var lineSegments = CurvesToLineSegments(allCurves);
            if (lineSegments == null || lineSegments.Count == 0)
            {
                _logger.Debug("FilterExternalCurves: No line segments extracted from curves");
                return null;
            }

            var mergedPolygon = PolygonOperations.BufferAndUnionLines(lineSegments, bufferDistance);
            if (mergedPolygon == null || mergedPolygon.Count < 4)
            {
                _logger.Debug("FilterExternalCurves: Buffer+Union failed to produce valid polygon");
                return null;
            }

            _logger.Debug($"FilterExternalCurves: Merged polygon has {mergedPolygon.Count} points");

            var externalCurves = new List<ICurve2D>();
            int internalCount = 0;
            var internalCurveDetails = new List<(double x1, double y1, double x2, double y2)>();

            foreach (var curve in allCurves)
            {
                if (IsExternalCurve(curve, mergedPolygon, testOffset))
                {
                    externalCurves.Add(curve);
                }
                else
                {
                    internalCount++;
                    var begin = curve.GetBeginPoint();
                    var end = curve.GetEndPoint();
                    internalCurveDetails.Add((begin.X, begin.Y, end.X, end.Y));
                }
            }

            _logger.Debug($"FilterExternalCurves: {externalCurves.Count} external curves out of {allCurves.Count} total");

            return externalCurves.Count > 0 ? externalCurves : null;
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "FilterExternalCurves failed");
            return null;
        }
    }

    /// <summary>
    /// Runs a degree test on an endpoint graph. In a closed square of four segments, each of the
    /// four corners becomes a node of degree 2, so the result is true. An open chain leaves two end
    /// nodes of degree 1 and fails. Fewer than three curves always gives false.
    /// </summary>
    public static bool AreCurvesClosed(List<ICurve2D> curves, double tolerance = 1.0)
    {
        if (curves == null || curves.Count < 3)
            return false;

        try
        {
            double tolSq = tolerance * tolerance;

            var nodes = new List<(double X, double Y)>();

            // The search is linear and first-match, comparing squared distances so no square root
            // is needed. A point joins the earliest stored node within tolerance, so with closely
            // spaced points the node assignment depends on curve order.
            int FindOrCreateNode(double x, double y)
            {
                for (int n = 0; n < nodes.Count; n++)
                {
                    double dx = nodes[n].X - x;
                    double dy = nodes[n].Y - y;
                    if (dx * dx + dy * dy <= tolSq)
                        return n;
                }
                nodes.Add((x, y));
                return nodes.Count - 1;
            }

            var degree = new Dictionary<int, int>();

            foreach (var curve in curves)
            {
                var begin = curve.GetBeginPoint();
                var end = curve.GetEndPoint();

                int nodeA = FindOrCreateNode(begin.X, begin.Y);
                int nodeB = FindOrCreateNode(end.X, end.Y);

                // A curve whose two ends snap to the same node adds no degree. Tiny or self-closed
                // curves are therefore ignored rather than counted as self-loops.
                if (nodeA == nodeB) continue;

                if (!degree.ContainsKey(nodeA)) degree[nodeA] = 0;
                if (!degree.ContainsKey(nodeB)) degree[nodeB] = 0;
                degree[nodeA]++;
                degree[nodeB]++;
            }

            var errors = new List<(int nodeId, int degree)>();
            foreach (var kvp in degree)
            {
                if (kvp.Value != 2)
                {
                    _logger.Debug($"AreCurvesClosed: Node {kvp.Key} has degree {kvp.Value}, expected 2");
                    errors.Add((kvp.Key, kvp.Value));
                }
            }

            if (errors.Count > 0)
                return false;

            // Catches curves that pass the degree check with only two nodes, such as two arcs
            // joining the same pair of points.
            if (degree.Count < 3)
            {
                _logger.Debug($"AreCurvesClosed: Only {degree.Count} nodes, need at least 3");
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "AreCurvesClosed failed");
            return false;
        }
    }

    /// <summary>
    /// Each arc becomes arcSamples chords, stepping the parameter evenly from the begin point. For
    /// example, a range of 0 to π with 8 samples gives chords ending at π/8, 2π/8 … π. Line
    /// segments and any other curve type become a single begin-to-end chord, and null curves are
    /// skipped.
    /// </summary>
    private static List<((double X, double Y) P1, (double X, double Y) P2)> CurvesToLineSegments(List<ICurve2D> curves, int arcSamples = 8)
    {
        var segments = new List<((double, double), (double, double))>();

        foreach (var curve in curves)
        {
            if (curve == null) continue;
            var begin = curve.GetBeginPoint();
            var end = curve.GetEndPoint();

            if (curve.Curve2DType == Curve2DType.Curve2DType_LineSegment)
            {
                segments.Add(((begin.X, begin.Y), (end.X, end.Y)));
            }
            else if (curve.Curve2DType == Curve2DType.Curve2DType_Arc)
            {
                double startParam = curve.MinParameter;
                double paramRange = curve.MaxParameter - startParam;
                double step = paramRange / arcSamples;

                var prev = begin;
                for (int i = 1; i <= arcSamples; i++)
                {
                    double param = startParam + step * i;
                    var pt = curve.GetPointOn(param);
                    segments.Add(((prev.X, prev.Y), (pt.X, pt.Y)));
                    prev = pt;
                }
            }
            else
            {
                segments.Add(((begin.X, begin.Y), (end.X, end.Y)));
            }
        }

        return segments;
    }

    /// <summary>
    /// A curve counts as external when exactly one of two probes, set testOffset away on either
    /// side of its midpoint along the normal, lies inside the polygon. If both probes are inside or
    /// both are outside, the curve is internal.
    /// </summary>
    private static bool IsExternalCurve(ICurve2D curve, List<(double X, double Y)> polygon, double testOffset)
    {
        if (curve == null || polygon == null || polygon.Count < 4)
            return false;

        try
        {
            double midParam = (curve.MinParameter + curve.MaxParameter) / 2.0;
            var midPoint = curve.GetPointOn(midParam);

            double dirX, dirY;
            // For an arc, the normal is the radial direction from the centre to the midpoint. For
            // everything else, it is the begin-to-end vector turned a quarter turn, (dy, -dx).
            if (curve.Curve2DType == Curve2DType.Curve2DType_Arc)
            {
                var arc = (IArc2D)curve;
                var center = arc.GetCenter();
                dirX = midPoint.X - center.X;
                dirY = midPoint.Y - center.Y;
            }
            else
            {
                var begin = curve.GetBeginPoint();
                var end = curve.GetEndPoint();
                double lineDirX = end.X - begin.X;
                double lineDirY = end.Y - begin.Y;
                dirX = lineDirY;
                dirY = -lineDirX;
            }

            double len = Math.Sqrt(dirX * dirX + dirY * dirY);
            // A zero-length line, or an arc midpoint on its centre, has no usable normal, so the
            // curve is reported as not external.
            if (len < 1e-9)
                return false;

            dirX /= len;
            dirY /= len;

            double testX1 = midPoint.X + dirX * testOffset;
            double testY1 = midPoint.Y + dirY * testOffset;
            double testX2 = midPoint.X - dirX * testOffset;
            double testY2 = midPoint.Y - dirY * testOffset;

            bool test1InPoly = PolygonOperations.PointInPolygon(testX1, testY1, polygon);
            bool test2InPoly = PolygonOperations.PointInPolygon(testX2, testY2, polygon);

            return test1InPoly != test2InPoly;
        }
        catch
        {
            // Any error while reading the curve, including a failed IArc2D cast, also counts as
            // not external.
            return false;
        }
    }
}
