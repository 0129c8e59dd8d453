/*
 * Rebuilds floor tiles from axis-aligned cut lines, and routes plain tessellation requests to a
 * builder chosen by mode. TryRebuildFromSensorLightCutLines adds extra grid lines to the light cut
 * lines and snaps sensor lines onto the light-line axes. It then picks control points and passes
 * both line sets to BuildTessellationFromCutLines. That method rotates the polygon into the grid
 * frame and slices its bounding box at the clustered cut-line coordinates. It clips each cell to
 * the polygon minus its holes, groups the pieces by BSP region, then unions each group, insets it
 * by half the gap and rotates the result back. The snapping helpers overwrite cut-line coordinates
 * in place, so callers see moved lines.
 */
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Models;
// using RenteVo.Generator.Utils;
using Clipper2Lib;

namespace RenteVo.Generator.Tessellation
{
    public partial class TessellationEngine
    {
        public List<List<(double X, double Y)>> BuildTessellation(
            List<(double X, double Y)> polygon,
            List<(double X, double Y)> lights,
            FloorGridParameters grid,
            List<List<(double X, double Y)>>? preUnionPolygons = null,
            List<ReflexCutLine>? reflexCutLines = null)
        {
            // Only ReflexProjection receives the reflex cut lines; any mode not listed falls
            // through to the smart BSP builder.
            return grid.TessellationMode switch
            {
                TessellationMode.ReflexProjection => BuildReflexProjectionTessellation(
                    polygon, lights, grid, preUnionPolygons, reflexCutLines),
                TessellationMode.ChebyshevVoronoi => BuildChebyshevVoronoiTessellation(polygon, lights, grid, preUnionPolygons),
                TessellationMode.ReflexGrid => BuildReflexGridTessellation(polygon, lights, grid, preUnionPolygons),
                _ => BuildSmartBspTessellation(polygon, lights, grid),
            };
        }

        /// <summary>
        /// Rebuilds tiles from axis-aligned cutlines.
        /// Returns lineArray (inset) and polyArray (pre-union tiles).
        /// </summary>
        public (List<List<(double X, double Y)>> lineArray, List<List<(double X, double Y)>> polyArray) BuildTessellationFromCutLines(
            List<(double X, double Y)> polygon,
            List<ReflexCutLine> cutLines,
            FloorGridParameters grid,
            List<(double X, double Y)> controlPoints)
        {
            var lineArray = new List<List<(double X, double Y)>>();
            var polyArray = new List<List<(double X, double Y)>>();
            // Missing or too-small input yields two empty lists rather than an exception.
            if (polygon == null || polygon.Count < 4 || cutLines == null || cutLines.Count == 0
                || controlPoints == null || controlPoints.Count == 0)
            {
                return (lineArray, polyArray);
            }

            // The modulo keeps the sign, so 450 degrees becomes 90 (π/2) and -30 stays -30.
            double angleRad = (grid.RotationDegrees % 360.0) * Math.PI / 180.0;
            var rotPoly = polygon.Select(p => CoordinateTransform.RotatePoint((p.X, p.Y), angleRad)).ToList();
            var ring = rotPoly[0];
            var last = rotPoly[^1];
            // When the ring repeats its first vertex at the end, that copy is left out before the
            // bounds are taken.
            GetMinMaxXY(
                ring.X == last.X && ring.Y == last.Y ? rotPoly.Take(rotPoly.Count - 1).ToList() : rotPoly,
                out var minX, out var maxX, out var minY, out var maxY);

            // The bounding edges are seeded first so the outer cell borders exist even when no cut
            // line lies on them.
            var xsSet = new SortedSet<double> { minX, maxX };
            var ysSet = new SortedSet<double> { minY, maxY };
            foreach (var cl in cutLines)
            {
                var rs = CoordinateTransform.RotatePoint((cl.StartX, cl.StartY), angleRad);
                var re = CoordinateTransform.RotatePoint((cl.EndX, cl.EndY), angleRad);
                // A cut line counts as vertical when its rotated endpoints share X within 1e-6. A
                // zero-length line adds both its X and its Y, and diagonal lines add nothing.
                if (Math.Abs(rs.X - re.X) < 1e-6)
                {
                    xsSet.Add(rs.X);
                }

                if (Math.Abs(rs.Y - re.Y) < 1e-6)
                {
                    ysSet.Add(rs.Y);
                }
            }

            // Coordinates outside the rotated bounds, with 1e-6 slack, are dropped so no cell
            // extends past the polygon box.
            var rawVert = xsSet.Where(v => v >= minX - 1e-6 && v <= maxX + 1e-6).ToList();
            var rawHorz = ysSet.Where(v => v >= minY - 1e-6 && v <= maxY + 1e-6).ToList();
            // The value 10 is passed to ClusterCoordinates as its tolerance, in the same units as
            // the rotated coordinates.
            const double eps = 10.0;
            // The exact min and max frame the list whatever the clustering returns for values near
            // the edges.
            var xs = new List<double> { minX };
            xs.AddRange(PolygonOperations.ClusterCoordinates(rawVert, eps).OrderBy(x => x));
            xs.Add(maxX);
            var ys = new List<double> { minY };
            ys.AddRange(PolygonOperations.ClusterCoordinates(rawHorz, eps).OrderBy(y => y));
            ys.Add(maxY);

            if (xs.Count < 2 || ys.Count < 2)
            {
                return (lineArray, polyArray);
            }

            SnapAxisAlignedCutLinesToLocalAxes(cutLines, xs, ys, angleRad);

            // Control points are rotated into the same frame as rotPoly so region lookups compare
            // like with like.
            var ltsLocal = controlPoints.Select(p => CoordinateTransform.RotatePoint((p.X, p.Y), angleRad)).ToList();
            // Holes with fewer than four points are skipped, and the rest are rotated like the
            // polygon.
            List<List<(double X, double Y)>>? holes = grid.Holes is { } hs
                ? hs.Where(h => h is { Count: >= 4 })
                    .Select(h => h.Select(pt => CoordinateTransform.RotatePoint((pt.X, pt.Y), angleRad)).ToList())
                    .ToList()
                : null;
            int yCells = ys.Count - 1;
            int xCells = xs.Count - 1;
            List<List<(double X, double Y)>>? holesClosed =
                holes is { Count: > 0 } ? holes.Select(EnsurePolygonClosed).ToList() : null;
            // Regions are computed once from the rotated polygon, control points and holes, and
            // every cell piece is assigned to one of them below.
            var bspRegions = ComputeBspPartitionRegions(rotPoly, ltsLocal, holesClosed);
            var rectToRegion = new Dictionary<int, List<List<(double X, double Y)>>>();
            // Cells are row-major between consecutive coordinates. For example, xs {0, 100, 250}
            // and ys {0, 80} give two cells: 0–100 and 100–250, both spanning 0–80.
            for (int yi = 0; yi < yCells; yi++)
            {
                for (int xi = 0; xi < xCells; xi++)
                {
                    double x0 = xs[xi];
                    double x1 = xs[xi + 1];
                    double y0 = ys[yi];
                    double y1 = ys[yi + 1];
                    var cell = new List<(double X, double Y)>
                    {
                        (x0, y0), (x1, y0), (x1, y1), (x0, y1), (x0, y0),
                    };
                    // A concave polygon can cut one cell into several disjoint parts, and each
                    // part is handled separately.
                    var parts = PolygonOperations.IntersectPolygonWithPolygon(cell, rotPoly);
                    if (holesClosed is { Count: > 0 })
                    {
                        parts = PolygonOperations.SubtractHolesFromPolygons(parts, holesClosed);
                    }

                    foreach (var part in parts ?? new List<List<(double X, double Y)>>())
                    {
                        if (part == null || part.Count < 3)
                        {
                            continue;
                        }

                        // The part's centroid decides which region, and hence which merged tile,
                        // the part joins.
                        var c = PolygonOperations.PolygonCentroid(part);
                        int reg = bspRegions.PointToRegionIndex(c.X, c.Y);
                        if (!rectToRegion.ContainsKey(reg))
                        {
                            rectToRegion[reg] = new List<List<(double X, double Y)>>();
                        }

                        rectToRegion[reg].Add(part);
                    }
                }
            }

            // A negative gap is treated as zero. With a gap of 6, each tile shrinks by 3, so
            // neighbouring tiles end up 6 apart.
            double half = Math.Max(0, grid.Gap) / 2.0;
            foreach (var kvp in rectToRegion)
            {
                var partList = kvp.Value;
                foreach (var p in partList)
                {
                    // polyArray keeps every unmerged part, rotated back to world coordinates and
                    // closed.
                    polyArray.Add(EnsurePolygonClosed(p.Select(pt => CoordinateTransform.RotatePointBack(pt, angleRad)).ToList()));
                }

                // The union can return several tiles when the region's parts are not connected.
                foreach (var tile in PolygonOperations.UnionPolygonsAll(partList))
                {
                    if (tile == null || tile.Count < 3)
                    {
                        continue;
                    }

                    var inflated = tile;
                    if (half > 0)
                    {
                        // A negative distance shrinks the tile. If shrinking leaves fewer than
                        // three points, the unshrunk tile is kept.
                        var off = PolygonOperations.OffsetPolygonOutward(tile, -half);
                        if (off is { Count: >= 3 })
                        {
                            inflated = off;
                        }
                    }

                    lineArray.Add(EnsurePolygonClosed(
                        inflated.Select(pt => CoordinateTransform.RotatePointBack(pt, angleRad)).ToList()));
                }
            }

            return (lineArray, polyArray);
        }

        /// <summary>
        /// Prefers the primary points, then the fallback points, then the inset polygon centroid.
        /// </summary>
        public static List<(double X, double Y)> ResolveRebuildControlPoints(
            List<(double X, double Y)> insetPoly,
            List<(double X, double Y)> primaryPoints,
            List<(double X, double Y)>? fallbackPoints = null)
        {
            // The caller's list is returned as is, not a copy.
            if (primaryPoints is { Count: > 0 })
            {
                return primaryPoints;
            }

            if (fallbackPoints is { Count: > 0 })
            {
                return fallbackPoints;
            }

            if (insetPoly is { Count: >= 3 })
            {
                // With no points supplied, the single control point is the inset polygon's
                // centroid.
                return new List<(double X, double Y)> { PolygonOperations.PolygonCentroid(insetPoly) };
            }

            // This is reached when insetPoly is null or has fewer than three points.
            return new List<(double X, double Y)>();
        }

        /// <summary>
        /// Snaps axis-aligned cutlines onto nearby reference coordinates.
        /// Horizontal lines snap their Y to the nearest value in <paramref name="targetHorizY"/>.
        /// Vertical lines snap their X to the nearest value in <paramref name="targetVertX"/>.
        /// </summary>
        /// <param name="shouldSkip">If set and returns true for a line, that line is never moved.</param>
        /// <param name="angleRad">Grid rotation. For non-zero <paramref name="angleRad"/>, lines are compared with the targets in the rotated grid frame.</param>
        public static bool SnapAxisAlignedCutLinesToTargets(
            List<ReflexCutLine> cutLines,
            IReadOnlyList<double> targetVertX,
            IReadOnlyList<double> targetHorizY,
            double tolerance,
            Func<ReflexCutLine, bool>? shouldSkip = null,
            double angleRad = 0)
        {
            // A zero or negative tolerance moves nothing and reports false.
            if (cutLines == null || cutLines.Count == 0 || tolerance <= 0)
            {
                return false;
            }

            bool anyMoved = false;
            foreach (var cl in cutLines)
            {
                if (cl == null)
                {
                    continue;
                }

                if (shouldSkip != null && shouldSkip(cl))
                {
                    continue;
                }

                // Any rotation of 1e-6 radians or more is handled in the grid frame, and the
                // world-axis checks below are skipped.
                if (Math.Abs(angleRad) >= 1e-6)
                {
                    if (SnapCutLineInLocalFrame(cl, targetVertX, targetHorizY, tolerance, angleRad))
                    {
                        anyMoved = true;
                    }

                    continue;
                }

                // The vertical test runs first, so a zero-length line can only snap in X. Among
                // targets within tolerance the closest wins, and the stable sort keeps the earlier
                // of equal distances. For example, v = 103 with targets {100, 105} and tolerance 4
                // gives distances 3 and 2, so it snaps to 105.
                if (Math.Abs(cl.StartX - cl.EndX) < 1e-6 && targetVertX is { Count: > 0 })
                {
                    double v = cl.StartX;
                    var nearest = targetVertX
                        .Select(lx => (lx, d: Math.Abs(v - lx)))
                        .Where(t => t.d <= tolerance)
                        .OrderBy(t => t.d)
                        .Select(t => (double?)t.lx)
                        .FirstOrDefault();
                    if (nearest != null)
                    {
                        // Both endpoints get the same X so the line stays exactly vertical.
                        cl.StartX = cl.EndX = nearest.Value;
                        anyMoved = true;
                    }
                }
                else if (Math.Abs(cl.StartY - cl.EndY) < 1e-6 && targetHorizY is { Count: > 0 })
                {
                    double y = cl.StartY;
                    var nearest = targetHorizY
                        .Select(ly => (ly, d: Math.Abs(y - ly)))
                        .Where(t => t.d <= tolerance)
                        .OrderBy(t => t.d)
                        .Select(t => (double?)t.ly)
                        .FirstOrDefault();
                    if (nearest != null)
                    {
                        cl.StartY = cl.EndY = nearest.Value;
                        anyMoved = true;
                    }
                }
            }

            return anyMoved;
        }

        /// <summary>
        /// Returns the closest target within tolerance, or null if there is none. The strict
        /// comparison keeps the first of equally close targets.
        /// </summary>
        private static double? NearestWithin(IReadOnlyList<double>? targets, double v, double tolerance)
        {
            if (targets is not { Count: > 0 })
            {
                return null;
            }

            double? best = null;
            double bestD = double.MaxValue;
            foreach (var c in targets)
            {
                double d = Math.Abs(v - c);
                if (d <= tolerance && d < bestD)
                {
                    bestD = d;
                    best = c;
                }
            }

            return best;
        }

        private static bool SnapCutLineInLocalFrame(
            ReflexCutLine cl,
            IReadOnlyList<double>? targetVertX,
            IReadOnlyList<double>? targetHorizY,
            double tolerance,
            double angleRad)
        {
            // Endpoints are rotated into the grid frame, snapped on the matching axis there, then
            // rotated back.
            var rs = CoordinateTransform.RotatePoint((cl.StartX, cl.StartY), angleRad);
            var re = CoordinateTransform.RotatePoint((cl.EndX, cl.EndY), angleRad);
            if (Math.Abs(rs.X - re.X) < 1e-6)
            {
                double? v = NearestWithin(targetVertX, rs.X, tolerance);
                if (v == null)
                {
                    return false;
                }

                rs = (v.Value, rs.Y);
                re = (v.Value, re.Y);
            }
            else if (Math.Abs(rs.Y - re.Y) < 1e-6)
            {
                double? h = NearestWithin(targetHorizY, rs.Y, tolerance);
                if (h == null)
                {
                    return false;
                }

                rs = (rs.X, h.Value);
                re = (re.X, h.Value);
            }
            else
            {
                // Lines that are diagonal in the grid frame are left untouched and report no move.
                return false;
            }

            var back0 = CoordinateTransform.RotatePointBack(rs, angleRad);
            var back1 = CoordinateTransform.RotatePointBack(re, angleRad);
            // All four world coordinates are rewritten, so even the unsnapped component may pick
            // up rounding from the round trip.
            cl.StartX = back0.X;
            cl.StartY = back0.Y;
            cl.EndX = back1.X;
            cl.EndY = back1.Y;
            return true;
        }

        /// <summary>
        /// Collects the distinct grid-frame X values of vertical lines, or Y values of horizontal
        /// lines. Distinct compares exact values, so near-equal values remain separate.
        /// </summary>
        private static List<double> LocalAxisCoords(
            IEnumerable<ReflexCutLine> lines,
            double angleRad,
            bool vertical)
        {
            var vals = new List<double>();
            foreach (var cl in lines)
            {
                if (cl == null)
                {
                    continue;
                }

                var rs = CoordinateTransform.RotatePoint((cl.StartX, cl.StartY), angleRad);
                var re = CoordinateTransform.RotatePoint((cl.EndX, cl.EndY), angleRad);
                if (vertical && Math.Abs(rs.X - re.X) < 1e-6)
                {
                    vals.Add(rs.X);
                }
                else if (!vertical && Math.Abs(rs.Y - re.Y) < 1e-6)
                {
                    vals.Add(rs.Y);
                }
            }

            return vals.Distinct().ToList();
        }

        private static double GridAngleRad(FloorGridParameters? grid)
        {
            // A null grid or missing rotation is treated as zero.
            return ((grid?.RotationDegrees ?? 0.0) % 360.0) * Math.PI / 180.0;
        }

        /// <summary>
        /// Appends extra grid lines to the light cutlines, snaps sensor cutlines onto the light axes, then rebuilds the tessellation from both sets.
        /// </summary>
        public (List<List<(double X, double Y)>> lineArray, List<List<(double X, double Y)>> polyArray, int addedExtraCutLines, bool sensorSnapApplied) TryRebuildFromSensorLightCutLines(
            List<(double X, double Y)> insetPoly,
            List<ReflexCutLine>? sensorCutLines,
            List<ReflexCutLine>? lightCutLines,
            IReadOnlyList<ExtraGridLine>? extras,
            FloorGridParameters grid,
            List<(double X, double Y)>? primaryControlPoints,
            List<(double X, double Y)>? fallbackControlPoints,
            double snapSensorToLightTolerance)
        {
            var lineArray = new List<List<(double X, double Y)>>();
            var polyArray = new List<List<(double X, double Y)>>();
            var sensorLines = sensorCutLines ?? new List<ReflexCutLine>();
            var lightLines = lightCutLines ?? new List<ReflexCutLine>();

            double angleRad = GridAngleRad(grid);
            // The count returned here decides below whether a rebuild can go ahead without both
            // line sets.
            int addedExtra = AppendExtraGridCutLines(extras, insetPoly, lightLines, grid?.RotationDegrees ?? 0);

            bool sensorSynced = false;
            // Snapping happens before the sets are combined, so a sensor line near a light axis
            // contributes that axis value instead of a second, nearby one.
            if (snapSensorToLightTolerance > 0 && sensorLines.Count > 0 && lightLines.Count > 0)
            {
                var vx = LocalAxisCoords(lightLines, angleRad, vertical: true);
                var hy = LocalAxisCoords(lightLines, angleRad, vertical: false);
                sensorSynced = SnapAxisAlignedCutLinesToTargets(
                    sensorLines,
                    vx,
                    hy,
                    snapSensorToLightTolerance,
                    shouldSkip: null,
                    angleRad: angleRad);
            }

            // A rebuild needs both sensor and light lines, unless extra grid lines were added.
            if ((sensorLines.Count == 0 || lightLines.Count == 0) && addedExtra <= 0)
            {
                return (lineArray, polyArray, addedExtra, sensorSynced);
            }

            // Sensor lines come first, then light lines; the tessellation step collects their
            // coordinates into sorted sets.
            var combined = sensorLines.Concat(lightLines).ToList();
            if (combined.Count == 0)
            {
                return (lineArray, polyArray, addedExtra, sensorSynced);
            }

            // A null primary list becomes an empty one so the fallback points or the centroid can
            // apply.
            var pts = ResolveRebuildControlPoints(insetPoly, primaryControlPoints ?? new List<(double X, double Y)>(), fallbackControlPoints);
            if (pts.Count == 0)
            {
                return (lineArray, polyArray, addedExtra, sensorSynced);
            }

            var (lines, polys) = BuildTessellationFromCutLines(
                insetPoly,
                combined,
                grid,
                pts);

            // The coalescing only guards against null results; the counts and snap flag are
            // returned whatever happens.
            return (lines ?? lineArray, polys ?? polyArray, addedExtra, sensorSynced);
        }
    }
}
