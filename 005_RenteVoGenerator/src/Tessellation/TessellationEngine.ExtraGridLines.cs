/*
 * Extends a floor's cut-line set with extra grid lines and rebuilds the tessellation from it. Each
 * extra line is laid out in the grid's rotated local frame across the full bounding box of the
 * inset polygon, then rotated back to world coordinates and added to a shared cut-line list.
 * TryRebuildLightsFromCutLines and ApplyExtraGridLinesToCells both append to that list first and
 * only then rebuild. TryRebuildLightsFromCutLines can also snap extraGrid segments onto the inset
 * polygon's local axes before rebuilding. BuildOrthogonalTessellation packs loose arguments into
 * SmartBsp grid parameters.
 */
using RenteVo.Generator.Models;
using RenteVo.Generator.Geometry;
using Clipper2Lib;
using Newtonsoft.Json;
using Velveren.Common;

namespace RenteVo.Generator.Tessellation;

/// <summary>
/// Tessellation engine for creating floors based on floor light locations
/// </summary>
public partial class TessellationEngine
{
    /// <summary>
    /// Пост-тесселяция: после event merge выполняет rebuild из обновлённых позиций cutLines.
    /// Возвращает новые cells, patches и число добавленных extraGrid cutLines (пустые списки, если вход не подходит).
    /// </summary>
    public (List<List<(double x, double y)>>? cells, List<List<(double x, double y)>>? patches, int appendedExtraCutLines) TryRebuildLightsFromCutLines(
        List<(double x, double y)> insetPoly,
        List<ReflexCutLine> cutLines,
        IReadOnlyList<ExtraGridLine>? extras,
        FloorGridParameters grid,
        List<(double x, double y)> primaryControlPoints,
        List<(double x, double y)>? fallbackControlPoints,
        double alignToContourTolerance)
    {
        // Fresh empty lists are returned on every early exit, so callers get empty lists rather
        // than null.
        var emptyCells = new List<List<(double x, double y)>>();
        var emptyPatches = new List<List<(double x, double y)>>();

        // Входной список cutLines опционален.
        var cutLinesList = cutLines ?? new List<ReflexCutLine>();

        var angleRad = GridAngleRad(grid);
        // New segments go straight into the caller's cutLines list unless it was null, so the
        // caller sees them after the call.
        var appendedExtra = AppendExtraGridCutLines(extras, insetPoly, cutLinesList, grid?.RotationDegrees ?? 0);
        // Forced-align: после расширения cutLines extraGrid-сегментами (до rebuild) выравниваем cutLines
        // по осям insetPoly в локальной системе сетки (с tolerance).
        if (alignToContourTolerance > 0 && insetPoly != null && insetPoly.Count >= 4 && cutLinesList.Count > 0)
        {
            // The inset vertices are rotated into the grid frame, where axis-parallel contour
            // edges share exact X or Y values that serve as snap targets.
            var insetLocal = insetPoly
                .Select(pt => CoordinateTransform.RotatePoint(pt, angleRad))
                .ToList();

            // Distinct compares doubles exactly, so values that differ only by rounding stay as
            // separate targets.
            var axisXs = insetLocal.Select(pt => pt.X).Distinct().ToList();
            var axisYs = insetLocal.Select(pt => pt.Y).Distinct().ToList();

            // The predicate limits snapping to segments whose Type is "extraGrid", ignoring case.
            SnapAxisAlignedCutLinesToTargets(
                cutLinesList,
                axisXs,
                axisYs,
                alignToContourTolerance,
                cl => string.Equals(cl.Type, "extraGrid", StringComparison.OrdinalIgnoreCase),
                angleRad);
        }

        // A rebuild is skipped when snapping is off and nothing was appended, because the cut
        // lines could not have changed.
        if (cutLinesList.Count == 0 || (alignToContourTolerance <= 0 && appendedExtra <= 0))
            return (emptyCells, emptyPatches, appendedExtra);

        // An empty control-point set aborts with empty lists, since the rebuild needs at least one
        // point.
        var cp = ResolveRebuildControlPoints(insetPoly, primaryControlPoints, fallbackControlPoints);
        if (cp.Count == 0)
            return (emptyCells, emptyPatches, appendedExtra);

        // Null results from the rebuild are swapped for the empty lists, keeping the return
        // non-null.
        var (newCells, built) = BuildTessellationFromCutLines(insetPoly, cutLinesList, grid, cp);
        return (newCells ?? emptyCells, built ?? emptyPatches, appendedExtra);
    }

    /// <summary>
    /// Добавляет поперечные отрезки для ExtraGridLine, чтобы event merge мог объединять соседние сетки через границу.
    /// Координаты <paramref name="lines"/> задаются в локальной (повёрнутой) системе сетки; концы отрезков
    /// переводятся обратно поворотом и добавляются в <paramref name="dest"/>.
    /// </summary>
    /// <returns>Число добавленных сегментов cutLines.</returns>
    public static int AppendExtraGridCutLines(
        IReadOnlyList<ExtraGridLine>? lines,
        List<(double x, double y)>? insetPoly,
        List<ReflexCutLine>? dest,
        double rotationDegrees = 0)
    {
        // Fewer than three points cannot bound an area, so nothing is added.
        if (lines == null || lines.Count == 0 || dest == null || insetPoly == null || insetPoly.Count < 3)
            return 0;

        // The angle is reduced modulo 360 before the radian conversion; for example 450 becomes 90
        // and then π/2, while -30 stays -30.
        double angleRad = rotationDegrees % 360 * Math.PI / 180.0;
        // The loop tracks the axis-aligned bounding box of the polygon in the rotated frame,
        // seeded from the first vertex.
        var (x0, y0) = CoordinateTransform.RotatePoint(insetPoly[0], angleRad);
        double minX = x0, maxX = x0, minY = y0, maxY = y0;
        for (int i = 1; i < insetPoly.Count; i++)
        {
            var (rx, ry) = CoordinateTransform.RotatePoint(insetPoly[i], angleRad);
            if (rx < minX) minX = rx;
            if (rx > maxX) maxX = rx;
            if (ry < minY) minY = ry;
            if (ry > maxY) maxY = ry;
        }

        int added = 0;
        foreach (var el in lines)
        {
            // Entries that are null or whose Coord is NaN or infinite are skipped and not counted.
            if (el == null || !double.IsFinite(el.Coord))
                continue;
            // Axis is trimmed and lower-cased, so " H " and "Vertical" are accepted, and a null
            // axis becomes empty and is skipped.
            var axis = (el.Axis ?? string.Empty).Trim().ToLowerInvariant();
            (double x, double y) p0, p1;
            if (axis == "h" || axis == "horizontal")
            {
                // A horizontal line spans the whole box width at its Y; with x in [0, 10] and
                // Coord 5 it runs from (0, 5) to (10, 5) in local coordinates.
                p0 = (minX, el.Coord);
                p1 = (maxX, el.Coord);
            }
            else if (axis == "v" || axis == "vertical")
            {
                p0 = (el.Coord, minY);
                p1 = (el.Coord, maxY);
            }
            else
                continue;

            // Only the endpoints are rotated back, since rotation keeps the segment straight.
            var w0 = CoordinateTransform.RotatePointBack(p0, angleRad);
            var w1 = CoordinateTransform.RotatePointBack(p1, angleRad);
            dest.Add(new ReflexCutLine
            {
                Type = "extraGrid",
                StartX = w0.X,
                StartY = w0.Y,
                EndX = w1.X,
                EndY = w1.Y
            });
            added++;
        }

        return added;
    }

    /// <summary>
    /// Применяет только нормы extraGridLines к уже построенным ячейкам без перестроения полной тесселяции.
    /// </summary>
    public List<List<(double x, double y)>> ApplyExtraGridLinesToCells(
        List<(double x, double y)> insetPoly,
        List<(double x, double y)> controlPoints,
        FloorGridParameters grid,
        List<List<(double x, double y)>> cells,
        List<ReflexCutLine>? existingCutLines = null)
    {
        if (grid?.ExtraGridLines == null || grid.ExtraGridLines.Count == 0)
        {
            return cells;
        }

        if (insetPoly == null || insetPoly.Count < 4 || controlPoints == null || controlPoints.Count == 0)
        {
            return cells;
        }

        // Copying the list means the caller's existingCutLines list is not appended to.
        var baseCutLines = existingCutLines != null
            ? new List<ReflexCutLine>(existingCutLines)
            : new List<ReflexCutLine>();

        if (baseCutLines.Count == 0)
        {
            // Without supplied cut lines, a full tessellation is run with baseCutLines passed in,
            // so extra lines are added to the cut lines of a fresh build.
            BuildTessellation(insetPoly, controlPoints, grid, null, baseCutLines);
        }

        // If no extra line survives validation, the cells passed in are returned untouched.
        var added = AppendExtraGridCutLines(grid.ExtraGridLines, insetPoly, baseCutLines, grid.RotationDegrees);
        if (added <= 0)
        {
            return cells;
        }

        if (baseCutLines.Count == 0)
        {
            return cells;
        }

        var (newCells, _) = BuildTessellationFromCutLines(insetPoly, baseCutLines, grid, controlPoints);
        // An empty or null rebuild falls back to the original cells rather than wiping the floor.
        if (newCells == null || newCells.Count == 0)
        {
            return cells;
        }

        return newCells;
    }

    /// <summary>
    /// Выравнивает осе-параллельные (в локальной системе сетки) cutLines по ближайшим значениям из
    /// <paramref name="xs"/> (вертикальные) и <paramref name="ys"/> (горизонтальные).
    /// </summary>
    private static void SnapAxisAlignedCutLinesToLocalAxes(
        List<ReflexCutLine> cutLines,
        List<double> xs,
        List<double> ys,
        double angleRad)
    {
        if (cutLines == null || cutLines.Count == 0 || xs == null || ys == null)
            return;

        foreach (var cl in cutLines)
        {
            if (cl == null)
                continue;

            var (sx, sy) = CoordinateTransform.RotatePoint((cl.StartX, cl.StartY), angleRad);
            var (ex, ey) = CoordinateTransform.RotatePoint((cl.EndX, cl.EndY), angleRad);
            // In the local frame a segment whose X ends agree within 1e-6 counts as vertical and
            // snaps to the nearest X target; a zero-length segment is handled this way too.
            if (Math.Abs(sx - ex) < 1e-6)
            {
                // This variant has no tolerance, so a segment moves to the closest target however
                // far away it is.
                double x = Nearest(sx, xs);
                sx = x;
                ex = x;
            }
            else if (Math.Abs(sy - ey) < 1e-6)
            {
                double y = Nearest(sy, ys);
                sy = y;
                ey = y;
            }
            else
                continue;

            // Snapped ends are rotated back and written onto the existing ReflexCutLine objects,
            // mutating the list's items in place.
            var (wsx, wsy) = CoordinateTransform.RotatePointBack((sx, sy), angleRad);
            var (wex, wey) = CoordinateTransform.RotatePointBack((ex, ey), angleRad);
            cl.StartX = wsx;
            cl.StartY = wsy;
            cl.EndX = wex;
            cl.EndY = wey;
        }

        static double Nearest(double v, List<double> axis)
        {
            // An empty target list leaves the value unchanged; on ties the earlier target wins
            // because only a strictly smaller distance replaces it.
            if (axis == null || axis.Count == 0)
                return v;
            double best = axis[0];
            double bestDist = Math.Abs(v - best);
            for (int i = 1; i < axis.Count; i++)
            {
                double dist = Math.Abs(v - axis[i]);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = axis[i];
                }
            }
            return best;
        }
    }

    private List<List<(double x, double y)>> BuildReflexGridTessellation(
        List<(double x, double y)> polygon,
        List<(double x, double y)> lights,
        FloorGridParameters grid,
        List<List<(double x, double y)>>? preUnionPolygons = null)
    {
        throw new InvalidOperationException("ReflexGrid: создание полов пока не реализовано. Используйте режим только для превью.");
    }

    /// <summary>
    /// Ортогональная тесселяция: строится через smartBsp с заданными параметрами сетки.
    /// </summary>
    public List<List<(double x, double y)>> BuildOrthogonalTessellation(
        List<(double x, double y)> polygon,
        List<(double x, double y)> lights,
        double gap,
        double roundingRadius,
        double rotationDegrees,
        double alignTolerance)
    {
        // Fields not set here keep the defaults of FloorGridParameters.
        var grid = new FloorGridParameters
        {
            Gap = gap,
            RoundingRadius = roundingRadius,
            RotationDegrees = rotationDegrees,
            AlignTolerance = alignTolerance,
            TessellationMode = TessellationMode.SmartBsp
        };
        return BuildSmartBspTessellation(polygon, lights, grid);
    }
}
