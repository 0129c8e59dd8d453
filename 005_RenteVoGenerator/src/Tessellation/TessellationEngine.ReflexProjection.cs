/*
 * Splits a polygon into one region per light zone by cutting it with an axis-aligned grid. The
 * polygon, holes and lights are first rotated by minus grid.RotationDegrees so every cut is
 * parallel to X or Y. Candidate cut coordinates come from the bounding box, projections through
 * reflex vertices, polygon vertices, hole edges and centres, and midpoints between light clusters;
 * they are clustered, snapped, thinned and typed. Each cell is intersected with the polygon, holes
 * are subtracted, and each part is assigned to a zone. The largest united piece of a zone stays,
 * and other pieces go to a neighbouring zone along RemnantMergeDirection. Zones are then united,
 * shrunk by half the gap and rotated back, while the optional lists receive raw parts and cut
 * lines in the original axes.
 */
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenteVo.Generator.Tessellation;

public partial class TessellationEngine
{
    /// <summary>
    /// Тесселяция по проекциям рефлексных углов: сетка из границ полигона, отверстий и середин между светильниками,
    /// ячейки распределяются по зонам светильников, мелкие остатки присоединяются к соседу по направлению склейки.
    /// </summary>
    private List<List<(double X, double Y)>> BuildReflexProjectionTessellation(
        List<(double X, double Y)> polygon,
        List<(double X, double Y)> lights,
        FloorGridParameters grid,
        List<List<(double X, double Y)>>? preUnionPolygons = null,
        List<ReflexCutLine>? reflexCutLines = null)
    {
        // Stays empty and is returned as is when the input checks below fail.
        var resultPolygons = new List<List<(double X, double Y)>>();
        // The three labels are given to cut lines by ClassifyCut, stored in ReflexCutLine.Type,
        // and used by CollapseByTypeGroup to cluster each type separately.
        const string CutTypeHole = "Hole";
        const string CutTypeLight = "Light";
        const string CutTypePolygon = "Polygon";
        try
        {
            // A closed triangle already needs four points, because the first point is repeated at
            // the end, so fewer points cannot enclose an area. Without lights there is no zone to
            // assign cells to.
            if (polygon == null || polygon.Count < 4 || lights == null || lights.Count == 0)
                return resultPolygons;

            // This is the upper bound for snapTol.
            const double visualSnapDistanceMm = 150;
            // A cut within this distance of a hole centre or a light midpoint takes that type in
            // IsNearSorted.
            const double typeMatchTolerance = 10.0;

            // Повернуть полигон на -grid.RotationDegrees, чтобы дальше работать в осях X/Y.
            double angleRad = grid.RotationDegrees % 360 * Math.PI / 180;
            // All later geometry works in these rotated axes, and results are turned back with
            // RotatePointBack at the end. Because of the modulo, 450 degrees acts as 90.
            List<(double X, double Y)> rotPoly = polygon.Select(p => CoordinateTransform.RotatePoint(p, -angleRad)).ToList();

            // Убираем дубликат последней точки (у замкнутого полигона первая == последняя)
            List<(double X, double Y)> uniquePoly = rotPoly[0] == rotPoly[rotPoly.Count - 1]
                ? rotPoly.Take(rotPoly.Count - 1).ToList()
                : rotPoly.ToList();
            // This count excludes the repeated closing point, so the modulo indexing below wraps
            // from the last real vertex to the first.
            var vertexCount = uniquePoly.Count;
            GetMinMaxXY(uniquePoly, out double minX, out double maxX, out double minY, out double maxY);

            // The bounding-box lines are always candidates. SortedSet drops exact duplicates and
            // keeps the values ordered.
            var xLineSet = new SortedSet<double> { minX, maxX };
            var yLineSet = new SortedSet<double> { minY, maxY };

            // The shoelace sum is twice the signed area. For the square (0,0),(1,0),(1,1),(0,1) it
            // is 0+1+1+0=2, which is positive, so the polygon is counter-clockwise.
            double signedArea = 0;
            for (int k = 0; k < vertexCount; k++)
            {
                var p = uniquePoly[k];
                var next = uniquePoly[(k + 1) % vertexCount];
                signedArea += p.X * next.Y - next.X * p.Y;
            }
            bool isCounterClockwise = signedArea > 0;

            // Через рефлексные вершины проводим линии-проекции до границы полигона.
            for (int i = 0; i < vertexCount; i++)
            {
                var prev = uniquePoly[(i + vertexCount - 1) % vertexCount];
                var curr = uniquePoly[i];
                var next = uniquePoly[(i + 1) % vertexCount];
                // This is the z component of the incoming edge crossed with the outgoing edge. In
                // a counter-clockwise polygon a right turn (negative value) marks a reflex vertex.
                // For example, prev (0,0), curr (2,0), next (2,-1) gives 2*(-1)-0=-2, so curr is
                // reflex.
                var cross = (curr.X - prev.X) * (next.Y - curr.Y) - (curr.Y - prev.Y) * (next.X - curr.X);
                bool isReflex = isCounterClockwise ? cross < 0 : cross > 0;
                if (!isReflex)
                    continue;

                // The horizontal line through the reflex vertex crosses the boundary at these X
                // positions, and each one becomes a vertical cut candidate. The vertical
                // projection below works the same way.
                foreach (double xCoord in GetHorizontalLinePolygonIntersections(uniquePoly, curr.Y))
                    xLineSet.Add(xCoord);
                foreach (double yCoord in GetVerticalLinePolygonIntersections(uniquePoly, curr.X))
                    yLineSet.Add(yCoord);
                // The vertex's own coordinates are added as well, so the grid passes through the
                // notch corner.
                xLineSet.Add(curr.X);
                yLineSet.Add(curr.Y);
            }

            // Every vertex, not only reflex ones, contributes its X and Y as a candidate.
            foreach (var p in uniquePoly)
            {
                if (p.X >= minX - 1e-6 && p.X <= maxX + 1e-6)
                    xLineSet.Add(p.X);
                if (p.Y >= minY - 1e-6 && p.Y <= maxY + 1e-6)
                    yLineSet.Add(p.Y);
            }

            // Отверстия переводим в повёрнутые оси и выравниваем их центры по кластерам.
            List<List<(double X, double Y)>>? processedGridHoles = grid.Holes?
                .Where(h => h != null && h.Count >= 4)
                .Select(h => h.Select(p => CoordinateTransform.RotatePoint(p, -angleRad)).ToList())
                .ToList();
            // Hole centroids are clustered with tolerance 10, and each hole is shifted by the
            // difference between its nearest cluster value and its own centroid. If two centroids
            // at X 1000 and 1006 fall into one cluster at 1003, the holes move by +3 and -3 and
            // share one axis.
            if (processedGridHoles != null && processedGridHoles.Count > 0)
            {
                List<(double X, double Y)> centroids = processedGridHoles.Select(h => PolygonOperations.PolygonCentroid(h)).ToList();
                var clusterCentersX = PolygonOperations.ClusterCoordinates(centroids.Select(c => c.X).ToList(), 10.0);
                var clusterCentersY = PolygonOperations.ClusterCoordinates(centroids.Select(c => c.Y).ToList(), 10.0);
                processedGridHoles = processedGridHoles.Select((hole, index) =>
                {
                    var (cx, cy) = centroids[index];
                    var nearestCx = FindNearestValue(clusterCentersX, cx);
                    var nearestCy = FindNearestValue(clusterCentersY, cy);
                    double dx = nearestCx - cx;
                    double dy = nearestCy - cy;
                    return hole.Select(p => (p.X + dx, p.Y + dy)).ToList();
                }).ToList();
            }

            // Lights are rotated the same way as the polygon, so their coordinates match the grid.
            List<(double X, double Y)> ltsLocal = lights.Select(l => CoordinateTransform.RotatePoint(l, -angleRad)).ToList();
            // A negative tolerance is treated as zero.
            var lightAlignTolerance = Math.Max(0, grid.LightAlignTolerance);
            var lightXs = ltsLocal.Select(l => l.X).ToList();
            var lightYs = ltsLocal.Select(l => l.Y).ToList();
            var lightClusterXs = PolygonOperations.ClusterCoordinates(lightXs, lightAlignTolerance);
            var lightClusterYs = PolygonOperations.ClusterCoordinates(lightYs, lightAlignTolerance);
            // Sorting makes consecutive list entries neighbours on the axis, which the midpoint
            // loops below rely on.
            lightClusterXs.Sort();
            lightClusterYs.Sort();

            // Середины между соседними светильниками на каждой оси.
            List<double> fixedVerticalCuts;
            List<double> fixedHorizontalCuts;
            // Without equalization, n light clusters give n-1 plain midpoints, and a single
            // cluster gives none. For example, light columns at 1000, 3000 and 4000 give vertical
            // cuts at 2000 and 3500. With equalization, ComputeEqualizedMidpoints also receives
            // the bounds and half the gap.
            if (grid.EqualizeCells)
            {
                var gapHalfEq = Math.Max(0, grid.Gap) / 2.0;
                fixedVerticalCuts = ComputeEqualizedMidpoints(lightClusterXs, minX, maxX, gapHalfEq);
                fixedHorizontalCuts = ComputeEqualizedMidpoints(lightClusterYs, minY, maxY, gapHalfEq);
            }
            else
            {
                fixedVerticalCuts = new List<double>(Math.Max(0, lightClusterXs.Count - 1));
                fixedHorizontalCuts = new List<double>(Math.Max(0, lightClusterYs.Count - 1));
                for (int outer = 0; outer < lightClusterXs.Count - 1; outer++)
                    fixedVerticalCuts.Add((lightClusterXs[outer] + lightClusterXs[outer + 1]) / 2.0);
                for (int outer = 0; outer < lightClusterYs.Count - 1; outer++)
                    fixedHorizontalCuts.Add((lightClusterYs[outer] + lightClusterYs[outer + 1]) / 2.0);
            }

            // AlignTolerance is clamped to the range 50 to 150. For example, 20 becomes 50, 100
            // stays 100, and 300 becomes 150.
            double snapTol = Math.Min(visualSnapDistanceMm, Math.Max(50, grid.AlignTolerance));

            // Края прямоугольных отверстий (колонн).
            var holeEdgeXs = processedGridHoles != null && processedGridHoles.Count > 0
                ? processedGridHoles.Where(h => h.Count <= 4).SelectMany(h => new[] { h.Min(p => p.X), h.Max(p => p.X) }).Where(x => x >= minX - 1e-6 && x <= maxX + 1e-6).Distinct().ToList()
                : new List<double>();
            var holeEdgeYs = processedGridHoles != null && processedGridHoles.Count > 0
                ? processedGridHoles.Where(h => h.Count <= 4).SelectMany(h => new[] { h.Min(p => p.Y), h.Max(p => p.Y) }).Where(y => y >= minY - 1e-6 && y <= maxY + 1e-6).Distinct().ToList()
                : new List<double>();

            // Центры отверстий: из grid.HoleCentroids, иначе из самих отверстий.
            List<double> holeCenterXs, holeCenterYs;
            // Centroids given in grid.HoleCentroids take precedence and are only rotated, not
            // shifted by the cluster alignment above. Otherwise the centroids of the shifted holes
            // are used.
            if (grid.HoleCentroids != null && grid.HoleCentroids.Count > 0)
            {
                List<(double X, double Y)> centerList = grid.HoleCentroids.Select(c => CoordinateTransform.RotatePoint(c, -angleRad)).ToList();
                holeCenterXs = centerList.Select(c => c.X).Distinct().ToList();
                holeCenterYs = centerList.Select(c => c.Y).Distinct().ToList();
            }
            else
            {
                holeCenterXs = processedGridHoles != null && processedGridHoles.Count > 0
                    ? processedGridHoles.Where(h => h.Count >= 3).Select(h => PolygonOperations.PolygonCentroid(h).Item1).Distinct().ToList()
                    : new List<double>();
                holeCenterYs = processedGridHoles != null && processedGridHoles.Count > 0
                    ? processedGridHoles.Where(h => h.Count >= 3).Select(h => PolygonOperations.PolygonCentroid(h).Item2).Distinct().ToList()
                    : new List<double>();
            }
            // Близкие центры колонн считаем одной осью.
            var centerClustersX = PolygonOperations.ClusterCoordinates(holeCenterXs, 10.0);
            var centerClustersY = PolygonOperations.ClusterCoordinates(holeCenterYs, 10.0);
            holeCenterXs = holeCenterXs.Select(x => FindNearestValue(centerClustersX, x)).Distinct().ToList();
            holeCenterYs = holeCenterYs.Select(y => FindNearestValue(centerClustersY, y)).Distinct().ToList();

            // Hole centre and edge lines are added to the candidate sets only if they lie inside
            // the bounding range.
            var holeLineXs = holeCenterXs.Concat(holeEdgeXs).Distinct().ToList();
            var holeLineYs = holeCenterYs.Concat(holeEdgeYs).Distinct().ToList();
            foreach (var x in holeLineXs)
                if (x >= minX - 1e-06 && x <= maxX + 1e-06)
                    xLineSet.Add(x);
            foreach (var y in holeLineYs)
                if (y >= minY - 1e-06 && y <= maxY + 1e-06)
                    yLineSet.Add(y);

            var polyVertexXs = uniquePoly.Select(p => p.X).Where(x => x >= minX - 1e-6 && x <= maxX + 1e-6).Distinct().ToList();
            var polyVertexYs = uniquePoly.Select(p => p.Y).Where(y => y >= minY - 1e-6 && y <= maxY + 1e-6).Distinct().ToList();
            // Hole lines and vertex coordinates are passed as the protected list to every
            // ClusterCoordinatesWithProtected and ThinCutCoordinates call below.
            var protectedXs = holeLineXs.Concat(polyVertexXs).Distinct().ToList();
            var protectedYs = holeLineYs.Concat(polyVertexYs).Distinct().ToList();

            var rawLineXs = xLineSet.ToList();
            var rawLineYs = yLineSet.ToList();
            // This is the first clustering pass over all candidates, using snapTol.
            var clusteredXs = PolygonOperations.ClusterCoordinatesWithProtected(rawLineXs, snapTol, protectedXs);
            var clusteredYs = PolygonOperations.ClusterCoordinatesWithProtected(rawLineYs, snapTol, protectedYs);

            // Углы полигона и края/центры отверстий — точки, к которым притягиваются линии.
            var polyCornerXs = new List<double>(uniquePoly.Select(p => p.X));
            var polyCornerYs = new List<double>(uniquePoly.Select(p => p.Y));
            if (processedGridHoles != null && processedGridHoles.Count > 0)
            {
                foreach (var hole in processedGridHoles)
                {
                    if (hole.Count <= 4)
                    {
                        GetMinMaxXY(hole, out double holeMinX, out double holeMaxX, out double holeMinY, out double holeMaxY);
                        if (holeMinX >= minX - 1e-06 && holeMaxX <= maxX + 1e-06)
                        {
                            polyCornerXs.Add(holeMinX);
                            polyCornerXs.Add(holeMaxX);
                        }
                        if (holeMinY >= minY - 1e-06 && holeMaxY <= maxY + 1e-06)
                        {
                            polyCornerYs.Add(holeMinY);
                            polyCornerYs.Add(holeMaxY);
                        }
                    }
                }
            }
            foreach (var cx in holeCenterXs)
                if (cx >= minX - 1e-06 && cx <= maxX + 1e-06)
                    polyCornerXs.Add(cx);
            foreach (var cy in holeCenterYs)
                if (cy >= minY - 1e-06 && cy <= maxY + 1e-06)
                    polyCornerYs.Add(cy);

            // A line moves to its nearest target only within snapTol. With snapTol 100 and targets
            // 0 and 2500, a line at 2430 becomes 2500 and a line at 2300 stays.
            var snappedXs = clusteredXs.Select(x => SnapToNearest(polyCornerXs, x)).ToList();
            var snappedYs = clusteredYs.Select(y => SnapToNearest(polyCornerYs, y)).ToList();
            // Lines that snapped onto the same target are merged with tolerance 0.01, then sorted
            // ascending.
            var cutXs = PolygonOperations.ClusterCoordinatesWithProtected(snappedXs, 0.01, protectedXs).OrderBy(x => x).ToList();
            var cutYs = PolygonOperations.ClusterCoordinatesWithProtected(snappedYs, 0.01, protectedYs).OrderBy(y => y).ToList();
            // Only the first and last values are replaced by the bounds, so the grid always spans
            // the whole bounding box. For example, a first cut at 12 with minX 0 becomes 0.
            // Distinct removes a duplicate if the replaced value equals a neighbour.
            if (cutXs.Count >= 2)
            {
                var adjusted = new List<double>(cutXs);
                if (Math.Abs(adjusted[0] - minX) > 1e-6) adjusted[0] = minX;
                if (Math.Abs(adjusted[adjusted.Count - 1] - maxX) > 1e-6) adjusted[adjusted.Count - 1] = maxX;
                cutXs = adjusted.Distinct().OrderBy(x => x).ToList();
            }
            if (cutYs.Count >= 2)
            {
                var adjusted = new List<double>(cutYs);
                if (Math.Abs(adjusted[0] - minY) > 1e-6) adjusted[0] = minY;
                if (Math.Abs(adjusted[adjusted.Count - 1] - maxY) > 1e-6) adjusted[adjusted.Count - 1] = maxY;
                cutYs = adjusted.Distinct().OrderBy(y => y).ToList();
            }

            // The cuts are thinned with the parameter 400, then the light midpoints are merged in
            // under the light clusters, the hole lines and snapTol, then a final clustering with
            // tolerance 100 runs. The order matters because each step works on the previous step's
            // sorted list.
            cutXs = PolygonOperations.ThinCutCoordinates(cutXs, 400, protectedXs);
            cutYs = PolygonOperations.ThinCutCoordinates(cutYs, 400, protectedYs);
            cutXs = MergeLightMidpointsWithConstraint(cutXs, fixedVerticalCuts, lightClusterXs, holeLineXs, snapTol);
            cutYs = MergeLightMidpointsWithConstraint(cutYs, fixedHorizontalCuts, lightClusterYs, holeLineYs, snapTol);
            cutXs = PolygonOperations.ClusterCoordinatesWithProtected(cutXs, 100, protectedXs).OrderBy(x => x).ToList();
            cutYs = PolygonOperations.ClusterCoordinatesWithProtected(cutYs, 100, protectedYs).OrderBy(y => y).ToList();

            // Отсортированные массивы для определения типа линии (отверстие / светильник / полигон).
            double[] holeXsSortedForType = holeCenterXs != null && holeCenterXs.Count > 0 ? holeCenterXs.ToArray() : Array.Empty<double>();
            if (holeXsSortedForType.Length > 0) Array.Sort(holeXsSortedForType);
            double[] lightMxSortedForType = fixedVerticalCuts != null && fixedVerticalCuts.Count > 0 ? fixedVerticalCuts.ToArray() : Array.Empty<double>();
            if (lightMxSortedForType.Length > 0) Array.Sort(lightMxSortedForType);
            double[] holeYsSortedForType = holeCenterYs != null && holeCenterYs.Count > 0 ? holeCenterYs.ToArray() : Array.Empty<double>();
            if (holeYsSortedForType.Length > 0) Array.Sort(holeYsSortedForType);
            double[] lightMySortedForType = fixedHorizontalCuts != null && fixedHorizontalCuts.Count > 0 ? fixedHorizontalCuts.ToArray() : Array.Empty<double>();
            if (lightMySortedForType.Length > 0) Array.Sort(lightMySortedForType);

            // Both boundaries are kept, and interior lines closer than 10 merge only with lines of
            // the same type.
            cutXs = CollapseByTypeGroup(cutXs, minX, maxX, GetCutTypeX, 10);
            cutYs = CollapseByTypeGroup(cutYs, minY, maxY, GetCutTypeY, 10);

            // Interior lines within 10 of a column centre move exactly onto it.
            cutXs = AnchorToColumnCenters(cutXs, holeCenterXs, minX, maxX, 10);
            cutYs = AnchorToColumnCenters(cutYs, holeCenterYs, minY, maxY, 10);

            // Each interior cut, without the two boundaries, is recorded as a full-width or
            // full-height line across the bounding box. These lines are in rotated axes until the
            // loop near the end turns them back.
            if (reflexCutLines != null)
            {
                for (int xi = 1; xi < cutXs.Count - 1; xi++)
                {
                    double x = cutXs[xi];
                    reflexCutLines.Add(new ReflexCutLine
                    {
                        Type = GetCutTypeX(x),
                        StartX = x, StartY = minY, EndX = x, EndY = maxY
                    });
                }
                for (int yi = 1; yi < cutYs.Count - 1; yi++)
                {
                    double y = cutYs[yi];
                    reflexCutLines.Add(new ReflexCutLine
                    {
                        Type = GetCutTypeY(y),
                        StartX = minX, StartY = y, EndX = maxX, EndY = y
                    });
                }
            }

            // Cells are indexed by row in Y and column in X, between consecutive cut values.
            var rowCount = cutYs.Count - 1;
            var colCount = cutXs.Count - 1;
            // The closed holes feed the BSP regions, whose list index is the zone number returned
            // by FindZoneForPoint.
            var holesClosed = processedGridHoles != null && processedGridHoles.Count > 0 ? processedGridHoles.Select(EnsurePolygonClosed).ToList() : null;
            var bspRegions = ComputeBspPartitionRegions(rotPoly, ltsLocal, holesClosed);
            var cellsByZone = new Dictionary<int, List<List<(double X, double Y)>>>();
            // A value of -1 marks a cell with no assigned part, because it lies outside the
            // polygon, inside holes, or only has degenerate parts. Such cells are skipped by the
            // neighbour searches below.
            var regionForCell = new int[rowCount, colCount];
            for (int row = 0; row < rowCount; row++)
                for (int col = 0; col < colCount; col++)
                    regionForCell[row, col] = -1;

            for (int row = 0; row < rowCount; row++)
            {
                for (int col = 0; col < colCount; col++)
                {
                    var cellMinX = cutXs[col];
                    var cellMaxX = cutXs[col + 1];
                    var cellMinY = cutYs[row];
                    var cellMaxY = cutYs[row + 1];
                    // The closed five-point cell rectangle is intersected with the polygon. A
                    // concave boundary inside one cell can yield several separate parts.
                    var cellParts = PolygonOperations.IntersectPolygonWithPolygon(
                        new List<(double X, double Y)>
                        {
                            (cellMinX, cellMinY), (cellMaxX, cellMinY), (cellMaxX, cellMaxY), (cellMinX, cellMaxY), (cellMinX, cellMinY)
                        },
                        rotPoly);
                    if (processedGridHoles != null && processedGridHoles.Count > 0)
                    {
                        // The holes are subtracted per cell, so parts never cover a hole.
                        var closedHoles = processedGridHoles.Select(EnsurePolygonClosed).ToList();
                        cellParts = PolygonOperations.SubtractHolesFromPolygons(cellParts, closedHoles);
                    }
                    if (cellParts.Count <= 0)
                        continue;

                    // Часть ячейки относится к светильнику внутри неё, иначе — к зоне по её центру.
                    int dominantZone = -1;
                    double dominantArea = 0;
                    foreach (var part in cellParts)
                    {
                        // Parts with fewer than three points go to no zone.
                        if (part == null || part.Count < 3)
                            continue;
                        (double X, double Y) partCenter = PolygonOperations.PolygonCentroid(part);
                        var lightsInside = new List<int>();
                        for (int li = 0; li < ltsLocal.Count; li++)
                        {
                            if (PolygonOperations.PointInPolygon(part, ltsLocal[li].X, ltsLocal[li].Y))
                                lightsInside.Add(li);
                        }
                        // A part with exactly one light inside belongs to that light's index. With
                        // zero or several lights, the zone is chosen from the part's centroid by
                        // FindZoneForPoint.
                        int zone = lightsInside.Count == 1 ? lightsInside[0] : FindZoneForPoint(partCenter.X, partCenter.Y);

                        if (!cellsByZone.ContainsKey(zone))
                            cellsByZone[zone] = new List<List<(double X, double Y)>>();
                        cellsByZone[zone].Add(part);

                        // The part with the largest area decides the cell's entry in
                        // regionForCell. A tie keeps the earlier part.
                        var area = Math.Abs(PolygonOperations.PolygonArea(part));
                        if (area > dominantArea)
                        {
                            dominantArea = area;
                            dominantZone = zone;
                        }
                    }
                    regionForCell[row, col] = dominantZone;
                }
            }

            double gapHalf = Math.Max(0, grid.Gap) / 2.0;
            // A null direction becomes an empty string, which means vertical merging downward.
            // "HorizontalRight" merges toward higher columns. Any other string starting with
            // "Horizontal" merges left. A non-horizontal string containing "Up" merges toward
            // higher rows, which means increasing Y in rotated axes.
            var mergeDirection = grid.RemnantMergeDirection ?? "";
            var mergeHorizontal = mergeDirection.StartsWith("Horizontal", StringComparison.OrdinalIgnoreCase);
            var mergeLeft = !mergeDirection.Contains("Right", StringComparison.OrdinalIgnoreCase);
            var mergeUp = mergeDirection.Contains("Up", StringComparison.OrdinalIgnoreCase);
            // Remnants are keyed by the zone that receives them. Kept parts and zone centres are
            // keyed by their own zone.
            var remnantsByTarget = new Dictionary<int, List<List<(double X, double Y)>>>();
            var keptPartsByZone = new Dictionary<int, List<List<(double X, double Y)>>>();
            var zoneCenters = new Dictionary<int, (double X, double Y)>();

            // Центр наибольшей части каждой зоны.
            foreach (var kv in cellsByZone)
            {
                var zone = kv.Key;
                var merged = PolygonOperations.UnionPolygonsAll(kv.Value);
                var maxArea = merged.Count > 0 ? merged.Max(q => Math.Abs(PolygonOperations.PolygonArea(q))) : 0;
                var largestParts = merged.Where(r => Math.Abs(PolygonOperations.PolygonArea(r)) >= maxArea - 1e-6).ToList();
                if (largestParts.Count > 0)
                {
                    var unitedLargest = PolygonOperations.UnionPolygonsAll(largestParts);
                    var chosenRegion = unitedLargest?.OrderByDescending(q => Math.Abs(PolygonOperations.PolygonArea(q))).FirstOrDefault();
                    if (chosenRegion != null) zoneCenters[zone] = PolygonOperations.PolygonCentroid(chosenRegion);
                }
            }

            // Наибольшая часть зоны остаётся, прочие части присоединяются к соседней зоне по направлению склейки.
            foreach (var kv in cellsByZone)
            {
                var zone = kv.Key;
                var merged = PolygonOperations.UnionPolygonsAll(kv.Value);
                var maxArea = merged.Count > 0 ? merged.Max(q => Math.Abs(PolygonOperations.PolygonArea(q))) : 0;
                var keptParts = new List<List<(double X, double Y)>>();
                foreach (var partRaw in merged)
                {
                    if (Math.Abs(PolygonOperations.PolygonArea(partRaw)) >= maxArea - 1e-6)
                    {
                        keptParts.Add(partRaw);
                        continue;
                    }

                    (double X, double Y) partCenter = PolygonOperations.PolygonCentroid(partRaw);
                    // The remnant's centroid picks its cell using intervals with 1e-6 slack, and
                    // the first match wins. A centroid that fits no cell leaves the piece in its
                    // own zone.
                    int col = -1;
                    int row = -1;
                    for (int cj = 0; cj < colCount; cj++)
                    {
                        if (partCenter.X >= cutXs[cj] - 1e-6 && partCenter.X < cutXs[cj + 1] + 1e-6)
                        { col = cj; break; }
                    }
                    for (int ri = 0; ri < rowCount; ri++)
                    {
                        if (partCenter.Y >= cutYs[ri] - 1e-6 && partCenter.Y < cutYs[ri + 1] + 1e-6)
                        { row = ri; break; }
                    }
                    if (row < 0 || col < 0)
                    {
                        keptParts.Add(partRaw);
                        continue;
                    }

                    int? targetZone = null;
                    // Up to four cells are checked along the merge direction, and the first
                    // assigned cell wins even if it is the same zone. For example, merging left
                    // from column 5 checks columns 4, 3, 2 and 1.
                    for (int step = 1; step <= 4 && !targetZone.HasValue; step++)
                    {
                        if (mergeHorizontal)
                        {
                            if (mergeLeft && col - step >= 0) { var m1 = regionForCell[row, col - step]; if (m1 >= 0) targetZone = m1; }
                            else if (!mergeLeft && col + step < colCount) { var m2 = regionForCell[row, col + step]; if (m2 >= 0) targetZone = m2; }
                        }
                        else
                        {
                            if (mergeUp && row + step < rowCount) { var m1 = regionForCell[row + step, col]; if (m1 >= 0) targetZone = m1; }
                            else if (!mergeUp && row - step >= 0) { var m1 = regionForCell[row - step, col]; if (m1 >= 0) targetZone = m1; }
                        }
                    }
                    // Если по направлению соседа нет — ищем ортогонально.
                    if (!targetZone.HasValue)
                    {
                        for (int step = 1; step <= 4 && !targetZone.HasValue; step++)
                        {
                            if (mergeHorizontal)
                            {
                                if (row - step >= 0) { var m1 = regionForCell[row - step, col]; if (m1 >= 0) targetZone = m1; }
                                if (!targetZone.HasValue && row + step < rowCount) { var m1 = regionForCell[row + step, col]; if (m1 >= 0) targetZone = m1; }
                            }
                            else
                            {
                                if (col - step >= 0) { var m1 = regionForCell[row, col - step]; if (m1 >= 0) targetZone = m1; }
                                if (!targetZone.HasValue && col + step < colCount) { var m1 = regionForCell[row, col + step]; if (m1 >= 0) targetZone = m1; }
                            }
                        }
                    }
                    // Найдена та же зона: берём ближайший центр другой зоны по направлению склейки или ортогонального соседа.
                    if (targetZone.HasValue && targetZone.Value == zone)
                    {
                        targetZone = null;
                        var partX = partCenter.X;
                        var partY = partCenter.Y;
                        int? nearestZone = null;
                        var nearestDistance = double.MaxValue;
                        foreach (var pair in zoneCenters)
                        {
                            if (pair.Key == zone) continue;
                            var cand = pair.Value;
                            var xw = cand.X;
                            var yw = cand.Y;
                            double d = double.MaxValue;
                            if (mergeHorizontal)
                            {
                                if (mergeLeft && xw < partX) d = partX - xw;
                                else if (!mergeLeft && xw > partX) d = xw - partX;
                            }
                            else
                            {
                                if (mergeUp && yw > partY) d = yw - partY;
                                else if (!mergeUp && yw < partY) d = partY - yw;
                            }
                            if (d < nearestDistance) { nearestDistance = d; nearestZone = pair.Key; }
                        }
                        for (int step = 1; step <= 4 && !targetZone.HasValue; step++)
                        {
                            if (mergeHorizontal)
                            {
                                if (row - step >= 0) { var m1 = regionForCell[row - step, col]; if (m1 >= 0 && m1 != zone) targetZone = m1; }
                                if (!targetZone.HasValue && row + step < rowCount) { var m1 = regionForCell[row + step, col]; if (m1 >= 0 && m1 != zone) targetZone = m1; }
                            }
                            else
                            {
                                if (col - step >= 0) { var m1 = regionForCell[row, col - step]; if (m1 >= 0 && m1 != zone) targetZone = m1; }
                                if (!targetZone.HasValue && col + step < colCount) { var m1 = regionForCell[row, col + step]; if (m1 >= 0 && m1 != zone) targetZone = m1; }
                            }
                        }
                        if (!targetZone.HasValue && nearestZone.HasValue) targetZone = nearestZone;
                    }
                    // Every target comes from regionForCell or zoneCenters, whose zones all occur
                    // in cellsByZone, so each remnant is united in the final loop.
                    if (targetZone.HasValue)
                    {
                        if (!remnantsByTarget.ContainsKey(targetZone.Value))
                            remnantsByTarget[targetZone.Value] = new List<List<(double X, double Y)>>();
                        remnantsByTarget[targetZone.Value].Add(partRaw);
                    }
                    else
                    {
                        keptParts.Add(partRaw);
                    }
                }
                // Every zone in cellsByZone gets an entry, so the lookup in the final loop always
                // finds one.
                keptPartsByZone[zone] = keptParts;
            }

            // Объединяем оставленные части зоны с присоединёнными остатками, уменьшаем на половину зазора и поворачиваем обратно.
            foreach (var kv in cellsByZone)
            {
                var zone = kv.Key;
                var zoneParts = new List<List<(double X, double Y)>>(keptPartsByZone[zone]);
                if (remnantsByTarget.TryGetValue(zone, out var remnants))
                    zoneParts.AddRange(remnants);
                // These are the zone's raw per-cell parts, before union and remnant transfer,
                // returned in the original axes.
                if (preUnionPolygons != null)
                {
                    foreach (var partRaw in kv.Value)
                        preUnionPolygons.Add(EnsurePolygonClosed(partRaw.Select(p => CoordinateTransform.RotatePointBack(p, angleRad)).ToList()));
                }
                // Each united piece is moved inward by half the gap, so neighbouring zones end up
                // a full gap apart. For example, Gap 100 gives 50 per side. If the offset yields
                // null or fewer than three points, the unshrunk piece is used.
                foreach (var unitedPart in PolygonOperations.UnionPolygonsAll(zoneParts))
                {
                    if (unitedPart != null && unitedPart.Count >= 3)
                    {
                        var shrunk = unitedPart;
                        if (gapHalf > 0)
                        {
                            var offset = PolygonOperations.OffsetPolygonOutward(unitedPart, -gapHalf);
                            if (offset != null && offset.Count >= 3)
                                shrunk = offset;
                        }
                        var rotatedBack = EnsurePolygonClosed(shrunk.Select(p => CoordinateTransform.RotatePointBack(p, angleRad)).ToList());
                        resultPolygons.Add(rotatedBack);
                    }
                }
            }

            // Линии разрезов возвращаем в исходные оси.
            if (reflexCutLines != null && reflexCutLines.Count > 0)
            {
                foreach (var item in reflexCutLines)
                {
                    var startBack = CoordinateTransform.RotatePointBack((item.StartX, item.StartY), angleRad);
                    var endBack = CoordinateTransform.RotatePointBack((item.EndX, item.EndY), angleRad);
                    item.StartX = startBack.Item1;
                    item.StartY = startBack.Item2;
                    item.EndX = endBack.Item1;
                    item.EndY = endBack.Item2;
                }
            }

            // This snaps a value to the nearest target within snapTol; otherwise the value is
            // returned unchanged.
            double SnapToNearest(List<double> targets, double value)
            {
                var nearest = FindNearestValue(targets, value);
                return Math.Abs(nearest - value) <= snapTol ? nearest : value;
            }

            // When the value is not found, BinarySearch returns the complement of the insertion
            // index, so both neighbours are tested. For sorted [1000, 2000] and value 1008 the
            // index is 1; 2000-1008 fails and 1008-1000=8 passes with tolerance 10.
            bool IsNearSorted(double[] sorted, double value)
            {
                if (sorted.Length == 0) return false;
                int idx = Array.BinarySearch(sorted, value);
                if (idx >= 0) return true;
                idx = ~idx;
                return (idx < sorted.Length && sorted[idx] - value <= typeMatchTolerance)
                    || (idx > 0 && value - sorted[idx - 1] <= typeMatchTolerance);
            }

            // A hole match takes precedence over a light match. Anything else is typed as Polygon.
            string ClassifyCut(double value, double[] holeValues, double[] lightValues)
            {
                if (IsNearSorted(holeValues, value)) return CutTypeHole;
                if (IsNearSorted(lightValues, value)) return CutTypeLight;
                return CutTypePolygon;
            }

            string GetCutTypeX(double x) => ClassifyCut(x, holeXsSortedForType, lightMxSortedForType);

            string GetCutTypeY(double y) => ClassifyCut(y, holeYsSortedForType, lightMySortedForType);

            // The index of the first BSP region containing the point is returned. Otherwise the
            // nearest light index is returned, compared by squared distance, which orders the same
            // as true distance. The early input check guarantees at least one light.
            int FindZoneForPoint(double x, double y)
            {
                for (int i = 0; i < bspRegions.Count; i++)
                {
                    var region = bspRegions[i].Poly;
                    if (region != null && region.Count >= 3 && PolygonOperations.PointInPolygon(region, x, y))
                        return i;
                }
                int nearest = 0;
                double bestDistance = double.MaxValue;
                for (int i = 0; i < ltsLocal.Count; i++)
                {
                    var dx = ltsLocal[i].X - x;
                    var dy = ltsLocal[i].Y - y;
                    var distance = dx * dx + dy * dy;
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        nearest = i;
                    }
                }
                return nearest;
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and rethrown, and the caller's lists may already hold items.
            _logger.Warn(ex, "BuildReflexProjectionTessellation failed");
            throw;
        }

        return resultPolygons;

        // Внутренние линии группируются по типу и кластеризуются внутри группы; границы сохраняются.
        List<double> CollapseByTypeGroup(List<double> axisCoords, double boundaryMin, double boundaryMax, Func<double, string> getType, double tolerance)
        {
            // Two or fewer coordinates are just the boundaries. The first and last entries are
            // taken as the boundaries and rebuilt from the given bounds.
            if (axisCoords == null || axisCoords.Count <= 2 || tolerance <= 0) return axisCoords ?? new List<double>();
            var inner = axisCoords.Skip(1).Take(axisCoords.Count - 2).ToList();
            // Each type is clustered on its own. Hole 2000 and Light 2005 both survive, while Hole
            // 2000 and Hole 2004 can merge into one line.
            var holeGroup = PolygonOperations.ClusterCoordinates(inner.Where(q => getType(q) == CutTypeHole).ToList(), tolerance);
            var lightGroup = PolygonOperations.ClusterCoordinates(inner.Where(q => getType(q) == CutTypeLight).ToList(), tolerance);
            var polygonGroup = PolygonOperations.ClusterCoordinates(inner.Where(q => getType(q) == CutTypePolygon).ToList(), tolerance);
            // Clustered values are kept only if strictly inside the bounds, so a value landing on
            // a boundary does not duplicate it.
            var mergedInner = holeGroup.Concat(lightGroup).Concat(polygonGroup)
                .Where(q => q > boundaryMin + 1e-6 && q < boundaryMax - 1e-6)
                .Distinct().OrderBy(q => q).ToList();
            var collapsed = new List<double> { boundaryMin };
            collapsed.AddRange(mergedInner);
            collapsed.Add(boundaryMax);
            return collapsed.Distinct().OrderBy(q => q).ToList();
        }

        // Привязка внутренних линий к центрам колонн в радиусе tolerance.
        List<double> AnchorToColumnCenters(List<double> axisCoords, List<double> holeCenters, double boundaryMin, double boundaryMax, double tolerance)
        {
            // Only centres strictly inside the bounds are used, clustered with the same tolerance.
            if (axisCoords == null || axisCoords.Count == 0) return axisCoords ?? new List<double>();
            if (holeCenters == null || holeCenters.Count == 0 || tolerance <= 0) return axisCoords;
            var centerClusters = PolygonOperations.ClusterCoordinates(
                holeCenters.Where(c => c > boundaryMin + 1e-6 && c < boundaryMax - 1e-6).ToList(), tolerance)
                .OrderBy(q => q).ToList();
            if (centerClusters.Count == 0) return axisCoords;
            var anchored = new List<double>(axisCoords.Count);
            for (int outer = 0; outer < axisCoords.Count; outer++)
            {
                var current = axisCoords[outer];
                if (outer == 0 || outer == axisCoords.Count - 1)
                {
                    anchored.Add(current);
                    continue;
                }
                var best = current;
                // Starting at the tolerance admits only centres within that distance. Because the
                // comparison is less-or-equal, an equally distant later centre replaces an earlier
                // one. With tolerance 10, a line at 2995 moves to a centre at 3000.
                var bestDist = tolerance;
                for (int inner = 0; inner < centerClusters.Count; inner++)
                {
                    var dist = Math.Abs(current - centerClusters[inner]);
                    if (dist <= bestDist)
                    {
                        bestDist = dist;
                        best = centerClusters[inner];
                    }
                }
                anchored.Add(best);
            }
            // Lines that landed on the same centre merge at tolerance 0.01, and the two bounds are
            // appended again.
            return PolygonOperations.ClusterCoordinates(
                    anchored.Where(q => q > boundaryMin + 1e-6 && q < boundaryMax - 1e-6).ToList(),
                    0.01)
                .Concat(new[] { boundaryMin, boundaryMax })
                .Distinct().OrderBy(q => q).ToList();
        }
    }
}
