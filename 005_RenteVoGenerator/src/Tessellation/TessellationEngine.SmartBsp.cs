/*
 * Splits a floor outline into cells so that each cell holds one light or is too small to split
 * again, using a breadth-first binary space partition. The outline, the lights and any holes from
 * the grid settings are rotated into a working frame. In that frame the light coordinates are
 * snapped to clustered values, and the outline's bounding box is split over and over along the
 * widest gap between lights, leaving a strip of the structural gap between the two halves. Each
 * final box is clipped to the outline, has the holes cut out of it, and is rotated back to the
 * original frame. Two static helpers find where horizontal or vertical lines cross a polygon
 * boundary.
 */
using RenteVo.Generator;
using RenteVo.Generator.Models;
using static RenteVo.Generator.Geometry.CoordinateTransform;
using NLog;
using Renga;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenteVo.Generator.Tessellation
{
    public partial class TessellationEngine
    {
        /// <summary>
        /// Returns closed polygons in the original, unrotated frame. The list is empty for missing
        /// input, and any exception is logged and rethrown.
        /// </summary>
        private List<List<(double X, double Y)>> BuildSmartBspTessellation(
            List<(double, double)> polygon, List<(double, double)> lights
            , FloorGridParameters grid)
        {
            var expandedPolygons = new List<List<(double X, double Y)>>();
            try
            {
                // Outlines with fewer than four points are rejected, so the smallest accepted
                // input is a triangle whose first point is repeated at the end.
                if (polygon == null || polygon.Count < 4 || lights == null || lights.Count == 0)
                    return expandedPolygons;

                double gap = grid.Gap;
                double tolerance = grid.AlignTolerance;
                double baseRot = grid.RotationDegrees;

                // C# % keeps the sign, so 450 becomes 90 (π/2 radians) while -30 stays -30. Either
                // way the rotation is the same.
                double angleRad = (baseRot % 360) * Math.PI / 180.0;
                var rotatedPolygon = polygon.Select(p => RotatePoint(p, angleRad)).ToList();
                var rotatedLights = lights.Select(p => RotatePoint(p, angleRad)).ToList();
                // A negative tolerance counts as zero. The same value later switches the cut
                // heuristics on (only when it is above zero).
                double clusterTol = Math.Max(0.0, tolerance);

                // Подготовленные отверстия (из настроек), если они заданы.
                var preppedHoles = grid.Holes?
                    .Where(h => h != null && h.Count >= 4)
                    .Select(h =>
                    {
                        // Holes use the same angle as the outline, so they stay lined up with it
                        // in the working frame.
                        var v = h.Select(p => RenteVo.Generator.Geometry.CoordinateTransform.RotatePoint(p, angleRad)).ToList();
                        // Убираем дубликат последней точки, если он есть.
                        if (v.Count >= 2 &&
                            v[0].Item1 == v[^1].Item1 &&
                            v[0].Item2 == v[^1].Item2)
                        {
                            // An exact repeat of the first point is dropped here.
                            // EnsurePolygonClosed then closes every hole the same way, whether or
                            // not it came in closed.
                            v = v.Take(v.Count - 1).ToList();
                        }
                        return v;
                    })
                    .ToList();

                // Нормализуем все подготовленные отверстия в замкнутые контуры.
                var preppedHolesClosed = (preppedHoles != null && preppedHoles.Count > 0)
                    ? preppedHoles.Select(EnsurePolygonClosed).ToList()
                    : null;

                // Polygon coordinates, used by the cut heuristics.
                var polyXs = rotatedPolygon.Select(p => p.Item1).ToList();
                // These outline coordinates are passed to the Pick*BspCut heuristics so they can
                // weigh cuts against the outline's edges.
                var polyYs = rotatedPolygon.Select(p => p.Item2).ToList();

                var xs = rotatedLights.Select(p => p.Item1).ToList();
                var ys = rotatedLights.Select(p => p.Item2).ToList();

                // Cluster light coordinates by tolerance.
                var xCenters = RenteVo.Generator.Geometry.PolygonOperations.ClusterCoordinates(xs, clusterTol);
                var yCenters = RenteVo.Generator.Geometry.PolygonOperations.ClusterCoordinates(ys, clusterTol);

                // Each light is moved to the nearest cluster center on each axis. Lights that
                // share a cluster get the same coordinate, so the gap between them is exactly zero
                // and it never wins as a cut position.
                var normalizedLights = rotatedLights.Select(p =>
                    (X: FindNearestValue(xCenters, p.Item1), Y: FindNearestValue(yCenters, p.Item2))).ToList();
                double minX, maxX, minY, maxY;
                // The root cell is the bounding box of the rotated outline.
                GetMinMaxXY(rotatedPolygon, out minX, out maxX, out minY, out maxY);

                // A cell becomes final once both sides are shorter than 1.2 × 50 = 60.
                double minCellSize = 50.0;
                double structuralGap = Math.Max(0.0, gap);

                // Each entry holds a box, the snapped lights inside it and its split depth. FIFO
                // order processes the cells level by level.
                var queue = new Queue<(double xMin, double yMin, double xMax, double yMax, List<(double X, double Y)> lights, int depth)>();
                queue.Enqueue((minX, minY, maxX, maxY, normalizedLights, 0));

                while (queue.Count > 0)
                {
                    var ctx = queue.Dequeue();
                    double xMin = ctx.xMin, yMin = ctx.yMin, xMax = ctx.xMax, yMax = ctx.yMax;
                    var curr = ctx.lights;
                    int depth = ctx.depth;
                    // A cell is final when it holds at most one light or when both spans are under
                    // 60. A 55×200 box with two lights is still split, because only one span is
                    // small.
                    if (curr.Count <= 1 ||
                        (xMax - xMin < minCellSize * 1.2 && yMax - yMin < minCellSize * 1.2))
                    {
                        // The box is closed by repeating its first corner. Intersecting it with
                        // the outline can give several pieces, or none when the box lies outside a
                        // concave outline.
                        var pieces = RenteVo.Generator.Geometry.PolygonOperations.IntersectPolygonWithPolygon(
                            new List<(double X, double Y)>
                            {
                                (xMin, yMin), (xMax, yMin), (xMax, yMax), (xMin, yMax), (xMin, yMin),
                            }, rotatedPolygon);

                        // Обрезаем последнюю по глубине сетку не только до контура здания, но и по подходящим внутренним контурам (отверстиям).
                        if (preppedHolesClosed != null)
                        {
                            // Holes are cut only from final pieces, so a hole never steers where
                            // the cuts fall.
                            pieces = RenteVo.Generator.Geometry.PolygonOperations
                                .SubtractHolesFromPolygons(pieces, preppedHolesClosed);
                        }

                        foreach (var p in pieces)
                        {
                            // Pieces are rotated back with the same angle so the output lines up
                            // with the input outline.
                            var poly = EnsurePolygonClosed(p.Select(pt => RenteVo.Generator.Geometry.CoordinateTransform
                                .RotatePointBack(pt, angleRad)).ToList());
                            expandedPolygons.Add(poly);
                        }

                        continue;
                    }

                    double spanX = xMax - xMin;
                    double spanY = yMax - yMin;
                    // The cut runs across the longer side: a box taller than it is wide gets a cut
                    // at a constant Y. A square box also gets a horizontal cut.
                    bool preferHorizontal = spanY >= spanX;

                    if (preferHorizontal)
                    {
                        GetMinMaxXY(curr, out _, out _, out var curYMin, out var curYMax);
                        // If every light in the cell has the same Y, a horizontal cut cannot
                        // separate them, so the orientation flips. The new orientation is not
                        // checked again.
                        if (Math.Abs(curYMax - curYMin) < 1e-6) preferHorizontal = false;
                    }
                    else
                    {
                        GetMinMaxXY(curr, out var curXMin, out var curXMax, out _, out _);
                        if (Math.Abs(curXMax - curXMin) < 1e-6) preferHorizontal = true;
                    }

                    if (preferHorizontal)
                    {
                        var sorted = new List<(double X, double Y)>(curr);
                        sorted.Sort((a, b) => a.Y.CompareTo(b.Y));

                        double maxMiddleGap = -1;   // max gap between lights (internal “uncovered” spacing)
                        double bestMiddleY = 0;
                        int bestMiddleIndex = -1;
                        // Finds the widest gap between lights next to each other in Y order, and
                        // the first such gap wins a tie. For Y = 0, 100, 400 the gaps are 100 and
                        // 300, so the index is 2 and the cut goes at 250.
                        for (int i = 1; i < sorted.Count; i++)
                        {
                            double currY = sorted[i].Y;
                            double prevY = sorted[i - 1].Y;
                            double gapBetween = currY - prevY;
                            if (gapBetween > maxMiddleGap) { maxMiddleGap = gapBetween; bestMiddleIndex = i; }
                        }

                        if (bestMiddleIndex > 0)
                        {
                            bestMiddleY = (sorted[bestMiddleIndex - 1].Y + sorted[bestMiddleIndex].Y) * 0.5;
                        }
                        else
                        {
                            bestMiddleY = (sorted[0].Y + sorted[sorted.Count - 1].Y) * 0.5;
                        }
                        bool didEqualize = false;
                        // Equalizing moves the cut toward the share of the box height given by the
                        // light count below the gap. It is clamped to stay half the gap plus 1
                        // away from both lights around that gap.
                        if (grid.EqualizeCells && bestMiddleIndex > 0)
                        {
                            double minClear = (structuralGap / 2.0) + 1.0;
                            double lo = sorted[bestMiddleIndex - 1].Y + minClear;
                            double hi = sorted[bestMiddleIndex].Y - minClear;
                            if (hi > lo)
                            {
                                // With a box from 0 to 600, lights at 0, 100 and 400, index 2 and
                                // a gap of 10: the target is 600·2/3 = 400. lo is 106 and hi is
                                // 394, so the cut is clamped to 394.
                                double targetCut = yMin + (yMax - yMin) * bestMiddleIndex / sorted.Count;
                                bestMiddleY = Math.Min(hi, Math.Max(lo, targetCut));
                                didEqualize = true;
                            }
                        }
                        // The outline heuristic runs only when the tolerance is positive and no
                        // equalized cut was placed. Its result replaces the cut.
                        if (clusterTol > 0 && !(grid.EqualizeCells && didEqualize))
                        {
                            bestMiddleY = PickBestHorizontalBspCut(bestMiddleY, polyYs, clusterTol, curr);
                        }

                        double halfLine = structuralGap / 2.0;
                        // The two child boxes are kept a structural gap apart. With a gap of 10
                        // and a cut at 250, the lower box ends at 245 and the upper box starts at
                        // 255.
                        double splitYLeft = bestMiddleY - halfLine;
                        double splitYRight = bestMiddleY + halfLine;

                        // When the strip would reach past the box edge, that side falls back to
                        // the cut line itself, so the child box never turns inside out.
                        if (splitYLeft <= yMin) splitYLeft = bestMiddleY;
                        if (splitYRight >= yMax) splitYRight = bestMiddleY;

                        var leftLights = new List<(double X, double Y)>();
                        var rightLights = new List<(double X, double Y)>();
                        for (int i = 0; i < curr.Count; i++)
                        {
                            var l = curr[i];
                            // Lights are split at the cut line, not at the strip edges, and a
                            // light lying exactly on the cut goes to the lower half.
                            if (l.Y <= bestMiddleY) leftLights.Add(l);
                            else rightLights.Add(l);
                        }
                        // When every light ends up on one side, for example after the heuristic
                        // moves the cut past all of them or when the lights coincide, the cell
                        // becomes final without being split. This also ends the loop for lights at
                        // the same spot.
                        if (leftLights.Count == 0 || rightLights.Count == 0)
                        {
                            // Одна подчаcть полностью без света (на всю высоту нет структурной линии). Просто обрезаем контуром здания и отверстиями.
                            var pieces = RenteVo.Generator.Geometry.PolygonOperations.IntersectPolygonWithPolygon(
                                new List<(double X, double Y)>
                                {
                                    (xMin, yMin), (xMax, yMin), (xMax, yMax), (xMin, yMax), (xMin, yMin),
                                }, rotatedPolygon);
                            if (preppedHolesClosed != null)
                            {
                                pieces = RenteVo.Generator.Geometry.PolygonOperations.SubtractHolesFromPolygons(pieces, preppedHolesClosed);
                            }
                            foreach (var p in pieces)
                            {
                                var poly = EnsurePolygonClosed(p.Select(pt => RenteVo.Generator.Geometry.CoordinateTransform
                                    .RotatePointBack(pt, angleRad)).ToList());
                                expandedPolygons.Add(poly);
                            }
                            continue;
                        }
                        // Both halves go back on the queue one level deeper and are split again in
                        // a later pass.
                        queue.Enqueue((xMin, yMin, xMax, splitYLeft, leftLights, depth + 1));
                        queue.Enqueue((xMin, splitYRight, xMax, yMax, rightLights, depth + 1));
                    }
                    else
                    {
                        // Mirrors the horizontal branch along X. For X = 0, 300, 350 the gaps are
                        // 300 and 50, so the index is 1 and the cut goes at 150.
                        var sorted = new List<(double X, double Y)>(curr);
                        sorted.Sort((a, b) => a.X.CompareTo(b.X));

                        double maxMiddleGap = -1;   // max gap between lights (internal “uncovered” spacing)
                        double bestCenter = 0;
                        int bestCenterIndex = -1;
                        for (int i = 1; i < sorted.Count; i++)
                        {
                            double currX = sorted[i].X;
                            double prevX = sorted[i - 1].X;
                            double gapBetween = currX - prevX;
                            if (gapBetween > maxMiddleGap) { maxMiddleGap = gapBetween; bestCenterIndex = i; }
                        }

                        if (bestCenterIndex > 0)
                        {
                            bestCenter = (sorted[bestCenterIndex - 1].X + sorted[bestCenterIndex].X) * 0.5;
                        }
                        else
                        {
                            bestCenter = (sorted[0].X + sorted[sorted.Count - 1].X) * 0.5;
                        }

                        bool didEqualize = false;
                        // Equalizing aims at the share of the box width given by the light count
                        // left of the gap, clamped away from the two lights around that gap.
                        if (grid.EqualizeCells && bestCenterIndex > 0)
                        {
                            double minClear = (structuralGap / 2.0) + 1.0;
                            double lo = sorted[bestCenterIndex - 1].X + minClear;
                            double hi = sorted[bestCenterIndex].X - minClear;
                            if (hi > lo)
                            {
                                double targetCut = xMin + (xMax - xMin) * bestCenterIndex / sorted.Count;
                                bestCenter = Math.Min(hi, Math.Max(lo, targetCut));
                                didEqualize = true;
                            }
                        }
                        if (clusterTol > 0 && !(grid.EqualizeCells && didEqualize))
                        {
                            // Under the same condition as the horizontal branch, the vertical
                            // heuristic weighs the cut against the outline's X coordinates.
                            bestCenter = PickBestVerticalBspCut(bestCenter, polyXs, clusterTol, curr);
                        }

                        double halfLine = structuralGap / 2.0;
                        double splitXLeft = bestCenter - halfLine;
                        double splitXRight = bestCenter + halfLine;

                        // As in the horizontal branch, a strip that would cross a box edge falls
                        // back to the cut line on that side.
                        if (splitXLeft <= xMin) splitXLeft = bestCenter;
                        if (splitXRight >= xMax) splitXRight = bestCenter;

                        var leftLights = new List<(double X, double Y)>();
                        var rightLights = new List<(double X, double Y)>();
                        for (int i = 0; i < curr.Count; i++)
                        {
                            var l = curr[i];
                            if (l.X <= bestCenter) leftLights.Add(l);
                            else rightLights.Add(l);
                        }
                        // When one side has no lights, the whole current box is clipped and output
                        // as a final piece.
                        if (leftLights.Count == 0 || rightLights.Count == 0)
                        {
                            // Часть полностью без света (на всю ширину нет структурной линии). Просто обрезаем контуром здания и отверстиями.
                            var pieces = RenteVo.Generator.Geometry.PolygonOperations.IntersectPolygonWithPolygon(
                                new List<(double X, double Y)>
                                {
                                    (xMin, yMin), (xMax, yMin), (xMax, yMax), (xMin, yMax), (xMin, yMin),
                                }, rotatedPolygon);
                            if (preppedHolesClosed != null)
                            {
                                pieces = RenteVo.Generator.Geometry.PolygonOperations.SubtractHolesFromPolygons(pieces, preppedHolesClosed);
                            }
                            foreach (var p in pieces)
                            {
                                var poly = EnsurePolygonClosed(p.Select(pt => RenteVo.Generator.Geometry.CoordinateTransform
                                    .RotatePointBack(pt, angleRad)).ToList());
                                expandedPolygons.Add(poly);
                            }
                            continue;
                        }
                        // The left and right boxes are queued with the strip between them left
                        // empty.
                        queue.Enqueue((xMin, yMin, splitXLeft, yMax, leftLights, depth + 1));
                        queue.Enqueue((splitXRight, yMin, xMax, yMax, rightLights, depth + 1));
                    }
                }
            }
            catch (Exception ex)
            {
                // The partial result is dropped because the exception is rethrown after it is
                // logged.
                _logger.Warn(ex, "BuildSmartBspTessellation failed");
                throw;
            }

            // The list holds every final piece that the loop added, in the order the cells came
            // off the queue.
            return expandedPolygons;
        }

         /// <summary>
         /// Gives the X coordinates where the line y = lineY crosses the polygon. The edge list
         /// wraps from the last point back to the first.
         /// </summary>
         private static IEnumerable<double> GetHorizontalLinePolygonIntersections(List<(double X, double Y)> verts, double lineY)
        {
            int n = verts?.Count ?? 0;
            // Fewer than three vertices, or a null list, gives no results.
            if (n < 3) yield break;
            for (int i = 0; i < n; i++)
            {
                var a = verts[i];
                var b = verts[(i + 1) % n];
                // Edges that are nearly horizontal are skipped. This also skips a zero-length
                // closing edge when the last point repeats the first.
                if (Math.Abs(a.Y - b.Y) < 1e-9) continue;
                double t = (lineY - a.Y) / (b.Y - a.Y);
                // t is the edge parameter, and crossings are kept only inside the edge with a 1e-9
                // margin. A vertex on the line can be reported twice, once for each edge that
                // meets there.
                if (t < -1e-9 || t > 1.0 + 1e-9) continue;
                // For the square (0,0), (10,0), (10,10), (0,10) and lineY = 5, the right edge
                // gives 10 and the closing left edge gives 0.
                yield return a.X + t * (b.X - a.X);
            }
        }

        /// <summary>Y coordinates where the polygon boundary crosses the vertical line x = lineX.</summary>
        private static IEnumerable<double> GetVerticalLinePolygonIntersections(List<(double X, double Y)> verts, double lineX)
        {
            // Works the same as the horizontal helper with the axes swapped, and returns nothing
            // for null lists or lists of fewer than three points.
            int n = verts?.Count ?? 0;
            if (n < 3) yield break;
            for (int i = 0; i < n; i++)
            {
                var a = verts[i];
                var b = verts[(i + 1) % n];
                // Nearly vertical edges are skipped because they have no single crossing with a
                // vertical line.
                if (Math.Abs(a.X - b.X) < 1e-9) continue;
                double t = (lineX - a.X) / (b.X - a.X);
                // The 1e-9 margin keeps crossings at the edge ends, so a vertex lying on the line
                // can appear for both of its edges.
                if (t < -1e-9 || t > 1.0 + 1e-9) continue;
                yield return a.Y + t * (b.Y - a.Y);
            }
        }
    }
}
