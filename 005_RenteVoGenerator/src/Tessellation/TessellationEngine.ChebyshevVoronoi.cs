/*
 * Splits a floor outline into one zone per light, assigning each point to the nearest light by
 * Chebyshev (max-coordinate) distance. The outline, lights and holes are first rotated into a
 * local frame by the grid rotation. Ownership is then sampled on a coarse grid, and each row is
 * turned into run-length rectangles that are clipped to the outline minus the holes. Each light's
 * rectangles are unioned and its largest piece is kept; smaller detached pieces are handed to a
 * neighbouring zone chosen by the remnant merge direction. Every zone is unioned again, shrunk by
 * half the gap and rotated back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Models;

namespace RenteVo.Generator.Tessellation
{
    public partial class TessellationEngine
    {
        /// <summary>
        /// Used only to log a warning for an exception before it is rethrown.
        /// </summary>
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns a list of closed rings in the caller's coordinate frame, one for each connected
        /// part of each zone. Rings can be more than one per light, and lights owning no area
        /// inside the outline produce none. When preUnionPolygons is given, it is appended to and
        /// never cleared.
        /// </summary>
        private List<List<(double X, double Y)>> BuildChebyshevVoronoiTessellation(
            List<(double X, double Y)> polygon,
            List<(double X, double Y)> lights,
            FloorGridParameters grid,
            List<List<(double X, double Y)>>? preUnionPolygons = null)
        {
            var result = new List<List<(double X, double Y)>>();
            try
            {
                // An outline of fewer than four points, or no lights at all, gives an empty result
                // rather than an exception.
                if (polygon == null || polygon.Count < 4 || lights == null || lights.Count == 0)
                    return result;

                // The modulo keeps the sign, so 450 becomes 90 (π/2) and -90 stays -90; both
                // rotate consistently with the later RotatePointBack.
                double angleRad = (grid.RotationDegrees % 360.0) * Math.PI / 180.0;
                var polyLocal = polygon.Select(p => CoordinateTransform.RotatePoint(p, angleRad)).ToList();
                var ltsLocal = lights.Select(p => CoordinateTransform.RotatePoint(p, angleRad)).ToList();
                // Null or short hole rings are dropped, and a repeated closing point is removed. A
                // missing hole list becomes an empty list.
                var holesLocal = grid.Holes?
                    .Where(h => h != null && h.Count >= 4)
                    .Select(h => {
                        var closed = h.Select(p => CoordinateTransform.RotatePoint(p, angleRad)).ToList();
                        var a = closed[0];
                        var b = closed[^1];
                        if (a.X == b.X && a.Y == b.Y) return closed.Take(closed.Count - 1).ToList();
                        return closed;
                    })
                    .ToList() ?? new List<List<(double X, double Y)>>();

                (double MinX, double MaxX, double MinY, double MaxY) polyBounds;
                GetMinMaxXY(polyLocal, out polyBounds.MinX, out polyBounds.MaxX, out polyBounds.MinY, out polyBounds.MaxY);
                // Aims at about 80 cells across each axis but never below 50 units. A width of
                // 8000 gives 100-unit cells and ceil(80)+1 = 81 columns. A width of 2000 would
                // give 25, so 50 is used, giving 41 columns.
                double cellSizeX = Math.Max(50.0, (polyBounds.MaxX - polyBounds.MinX) / 80.0);
                double cellSizeY = Math.Max(50.0, (polyBounds.MaxY - polyBounds.MinY) / 80.0);
                int gridCols = (int)Math.Ceiling((polyBounds.MaxX - polyBounds.MinX) / cellSizeX) + 1;
                int gridRows = (int)Math.Ceiling((polyBounds.MaxY - polyBounds.MinY) / cellSizeY) + 1;

                // Each entry holds the light index plus one, sampled at the lower-left corner of
                // its cell.
                var ownershipGrid = new int[gridRows, gridCols];
                for (int row = 0; row < gridRows; row++)
                {
                    for (int col = 0; col < gridCols; col++)
                    {
                        double cx = polyBounds.MinX + col * cellSizeX;
                        double cy = polyBounds.MinY + row * cellSizeY;
                        int bestLightIdx = 0;
                        double bestDist = double.MaxValue;
                        for (int li = 0; li < ltsLocal.Count; li++)
                        {
                            // Example: a light at (0,0) and a sample at (30,40) give max(30,40) =
                            // 40. Because the comparison is strict, ties go to the lower light
                            // index.
                            double d_ch = Math.Max(Math.Abs(ltsLocal[li].X - cx), Math.Abs(ltsLocal[li].Y - cy));
                            if (d_ch < bestDist) { bestDist = d_ch; bestLightIdx = li; }
                        }
                        // Зоны освещения 1..n
                        ownershipGrid[row, col] = bestLightIdx + 1;
                    }
                }

                // Maps a 1-based owner to its rectangles after clipping to the outline and
                // subtracting the holes.
                var regionCells = new Dictionary<int, List<List<(double X, double Y)>>>();
                for (int row = 0; row < gridRows; row++)
                {
                    // Adjacent columns with the same owner are merged into one rectangle. The
                    // inner loop leaves col just past the run, so cellX1 is the exclusive right
                    // edge and the outer loop resumes at the next owner.
                    int col = 0;
                    while (col < gridCols)
                    {
                        int currentOwner = ownershipGrid[row, col];
                        if (currentOwner == 0) { col++; continue; }
                        int runStart = col;
                        while (col < gridCols && ownershipGrid[row, col] == currentOwner) col++;
                        double cellX0 = polyBounds.MinX + runStart * cellSizeX;
                        // The last row and column extend past the outline bounds; the later
                        // intersection trims them.
                        double cellX1 = polyBounds.MinX + col * cellSizeX;
                        double cellY0 = polyBounds.MinY + row * cellSizeY;
                        double cellY1 = polyBounds.MinY + (row + 1) * cellSizeY;
                        // Skips a strip with no width or height, which the polygon operations
                        // could not handle.
                        if (cellX1 <= cellX0 || cellY1 <= cellY0) continue;

                        var cellPoly = new List<(double X, double Y)>
                        {
                            (cellX0, cellY0), (cellX1, cellY0), (cellX1, cellY1), (cellX0, cellY1), (cellX0, cellY0)
                        };
                        // Clipping can split one strip into several pieces, or give none if the
                        // strip lies outside the outline.
                        var bounded = PolygonOperations.IntersectPolygonWithPolygon(cellPoly, polyLocal);
                        if (holesLocal != null && holesLocal.Count > 0)
                        {
                            // The holes were stored open and are closed again here before the
                            // subtraction.
                            var closedHoles = holesLocal
                                .Select(h => EnsurePolygonClosed(h))
                                .ToList();
                            bounded = PolygonOperations.SubtractHolesFromPolygons(bounded, closedHoles);
                        }
                        // An owner is added to regionCells only once some clipped area survives,
                        // so a light whose samples all fall outside gets no entry.
                        if (bounded.Count == 0) continue;
                        if (!regionCells.ContainsKey(currentOwner))
                            regionCells[currentOwner] = new List<List<(double X, double Y)>>();
                        regionCells[currentOwner].AddRange(bounded);
                    }
                }

                // Each zone is shrunk by half the gap so that neighbours end up one full gap
                // apart; for example, a gap of 20 shrinks each side by 10. A negative gap is
                // treated as zero.
                double halfInternal = Math.Max(0, grid.Gap) / 2.0;

                // A null direction becomes empty, which selects the vertical search looking to
                // lower rows.
                string dirRawR = grid.RemnantMergeDirection ?? "";
                bool remnantHorizontal = dirRawR.StartsWith("Horizontal", StringComparison.OrdinalIgnoreCase);
                // True when the text lacks "Right". The horizontal search then looks at lower
                // columns; otherwise it looks at higher ones.
                bool remnantRightOrUp = !dirRawR.Contains("Right", StringComparison.OrdinalIgnoreCase);
                bool remnantUp = dirRawR.Contains("Up", StringComparison.OrdinalIgnoreCase);
                var remnantByOwner = new Dictionary<int, List<List<(double X, double Y)>>>();
                var ownRegionsByOwner = new Dictionary<int, List<List<(double X, double Y)>>>();
                foreach (var kvp in regionCells)
                {
                    int owner = kvp.Key;
                    // Unioning the strips shows how many separate pieces the zone has. Every piece
                    // within 1e-6 of the largest area is kept as the zone's own.
                    var mergedRaw = PolygonOperations.UnionPolygonsAll(kvp.Value);
                    double maxArea = mergedRaw.Count > 0 ? mergedRaw.Max(p => Math.Abs(PolygonOperations.PolygonArea(p))) : 0;
                    var ownRegions = new List<List<(double X, double Y)>>();
                    foreach (var piece in mergedRaw)
                    {
                        if (Math.Abs(PolygonOperations.PolygonArea(piece)) >= maxArea - 1e-6)
                        {
                            ownRegions.Add(piece);
                            continue;
                        }

                        // The remnant's centroid is mapped to a grid cell and clamped, so
                        // centroids on or beyond the bounds still index the grid.
                        var centroid = PolygonOperations.PolygonCentroid(piece);
                        int remnCol = Math.Max(0, Math.Min(gridCols - 1, (int)Math.Floor((centroid.X - polyBounds.MinX) / cellSizeX)));
                        int remnRow = Math.Max(0, Math.Min(gridRows - 1, (int)Math.Floor((centroid.Y - polyBounds.MinY) / cellSizeY)));

                        int desiredOwner = 0;
                        // The first search checks up to four cells along the chosen direction.
                        // Example: horizontal without "Right" at column 10 checks columns 9, 8, 7
                        // and 6, stopping at the first owner found.
                        for (int step = 1; step <= 4 && desiredOwner == 0; step++)
                        {
                            if (remnantHorizontal)
                            {
                                if (remnantRightOrUp && remnCol - step >= 0)
                                {
                                    int candidate = ownershipGrid[remnRow, remnCol - step];
                                    if (candidate > 0) desiredOwner = candidate;
                                }
                                else if (!remnantRightOrUp && remnCol + step < gridCols)
                                {
                                    int candidate = ownershipGrid[remnRow, remnCol + step];
                                    if (candidate > 0) desiredOwner = candidate;
                                }
                            }
                            else
                            {
                                if (remnantUp && remnRow + step < gridRows)
                                {
                                    int candidate = ownershipGrid[remnRow + step, remnCol];
                                    if (candidate > 0) desiredOwner = candidate;
                                }
                                else if (!remnantUp && remnRow - step >= 0)
                                {
                                    int candidate = ownershipGrid[remnRow - step, remnCol];
                                    if (candidate > 0) desiredOwner = candidate;
                                }
                            }
                        }

                        // If the first search finds nothing, the fallback checks perpendicular to
                        // the merge direction, up to four steps out. At each step it tries the
                        // lower side first, then the higher side.
                        if (desiredOwner == 0)
                        {
                            for (int step = 1; step <= 4 && desiredOwner == 0; step++)
                            {
                                if (remnantHorizontal)
                                {
                                    if (remnRow - step >= 0)
                                    {
                                        int candidate = ownershipGrid[remnRow - step, remnCol];
                                        if (candidate > 0) desiredOwner = candidate;
                                    }
                                    if (desiredOwner == 0 && remnRow + step < gridRows)
                                    {
                                        int candidate = ownershipGrid[remnRow + step, remnCol];
                                        if (candidate > 0) desiredOwner = candidate;
                                    }
                                }
                                else
                                {
                                    if (remnCol - step >= 0)
                                    {
                                        int candidate = ownershipGrid[remnRow, remnCol - step];
                                        if (candidate > 0) desiredOwner = candidate;
                                    }
                                    if (desiredOwner == 0 && remnCol + step < gridCols)
                                    {
                                        int candidate = ownershipGrid[remnRow, remnCol + step];
                                        if (candidate > 0) desiredOwner = candidate;
                                    }
                                }
                            }
                        }
                        // A neighbour owned by the same zone would send the remnant back to
                        // itself. The perpendicular search is therefore repeated, now skipping
                        // this owner, and the result of the first search is dropped.
                        if (desiredOwner == owner)
                        {
                            desiredOwner = 0;
                            for (int step = 1; step <= 4 && desiredOwner == 0; step++)
                            {
                                if (remnantHorizontal)
                                {
                                    if (remnRow - step >= 0)
                                    {
                                        int candidate = ownershipGrid[remnRow - step, remnCol];
                                        if (candidate > 0 && candidate != owner) desiredOwner = candidate;
                                    }
                                    if (desiredOwner == 0 && remnRow + step < gridRows)
                                    {
                                        int candidate = ownershipGrid[remnRow + step, remnCol];
                                        if (candidate > 0 && candidate != owner) desiredOwner = candidate;
                                    }
                                }
                                else
                                {
                                    if (remnCol - step >= 0)
                                    {
                                        int candidate = ownershipGrid[remnRow, remnCol - step];
                                        if (candidate > 0 && candidate != owner) desiredOwner = candidate;
                                    }
                                    if (desiredOwner == 0 && remnCol + step < gridCols)
                                    {
                                        int candidate = ownershipGrid[remnRow, remnCol + step];
                                        if (candidate > 0 && candidate != owner) desiredOwner = candidate;
                                    }
                                }
                            }
                        }

                        // Remnants with no other owner in reach stay with their own zone instead
                        // of being lost.
                        if (desiredOwner > 0)
                        {
                            if (!remnantByOwner.ContainsKey(desiredOwner))
                                remnantByOwner[desiredOwner] = new List<List<(double X, double Y)>>();
                            remnantByOwner[desiredOwner].Add(piece);
                        }
                        else
                        {
                            ownRegions.Add(piece);
                        }
                    }

                    ownRegionsByOwner[owner] = ownRegions;
                }

                // Second pass: each zone's kept pieces are combined with the remnants handed to
                // it, so all reassignments are known before any union.
                foreach (var kvp in regionCells)
                {
                    int owner = kvp.Key;
                    var combined = new List<List<(double X, double Y)>>(ownRegionsByOwner[owner]);
                    if (remnantByOwner.TryGetValue(owner, out var incomingRemnants))
                        combined.AddRange(incomingRemnants);

                    // This receives the raw clipped strips rotated back to the caller's frame.
                    // They are taken before remnant reassignment, union or shrinking.
                    if (preUnionPolygons != null)
                    {
                        foreach (var poly in kvp.Value)
                        {
                            var unshifted = EnsurePolygonClosed(
                                poly.Select(pt => CoordinateTransform.RotatePointBack(pt, angleRad)).ToList()
                            );
                            preUnionPolygons.Add(unshifted);
                        }
                    }

                    // Unioning joins each incoming remnant with the adjacent zone area it touches.
                    var mergedParts = PolygonOperations.UnionPolygonsAll(combined);

                    foreach (var part in mergedParts)
                    {
                        // Pieces with fewer than three points are skipped because they have no
                        // area.
                        if (part == null || part.Count < 3) continue;
                        var shrunk = part;
                        if (halfInternal > 0)
                        {
                            // A negative outward offset shrinks the ring. If shrinking leaves no
                            // usable ring (null or under three points), the unshrunk part is kept
                            // rather than dropping the zone.
                            var inner = PolygonOperations.OffsetPolygonOutward(part, -halfInternal);
                            if (inner != null && inner.Count >= 3)
                                shrunk = inner;
                        }
                        // Points are rotated back by the same angle and the ring is closed, so
                        // output rings match the input frame.
                        var unshifted = EnsurePolygonClosed(
                            shrunk.Select(pt => CoordinateTransform.RotatePointBack(pt, angleRad)).ToList()
                        );
                        result.Add(unshifted);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown, so the caller never receives a partially
                // filled result.
                _logger.Warn(ex, "BuildChebyshevVoronoiTessellation failed");
                throw;
            }
            return result;
        }
    }
}
