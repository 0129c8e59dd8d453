/*
 * Turns 2D polygons into floor objects in the Renga model and holds the helpers that lay out cut
 * lines and partition a room by light positions. Each of the four creation methods uses the same
 * sequence. It clears the batch floor and opening id lists on _floorFactory and
 * _batchMaterialOverrides, then creates floors between Start and Apply of one undoable operation.
 * On any exception it rolls back and rethrows; on success it sets PendingMaterialId and
 * PendingMaterialOverrides for later use. CreateFloorsFromExplicitCells also collects hole
 * outlines per created floor and, once its operation is applied, hands them with the batch ids to
 * ApplyOpeningsMaterialAndOffsetsInOneOperation. The static helpers snap, merge and equalize
 * coordinate lists, and split a room into breadth-first BSP regions around light points.
 */
using RenteVo.Generator.BIM;
using RenteVo.Generator.Features;
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Materials;
using RenteVo.Generator.Models;

namespace RenteVo.Generator.Tessellation;

/// <summary>
/// Движок тесселяции полов: фильтрация отверстий, раскладка зон и создание полов (включая навигацию).
/// </summary>
public partial class TessellationEngine
{
#region Явные ячейки

    /// <summary>Полы из явных ячеек детализации (клетка + отверстия уже вычтены в геометрии).</summary>
    public int CreateFloorsFromExplicitCells(
        RoomPerimeterData roomPerimeter,
        List<(List<(double X, double Y)> Cell, List<List<(double X, double Y)>> Holes)> cells,
        FloorGridParameters grid)
    {
        // A missing app, project or model throws here. levelId is null when roomPerimeter is null
        // or its LevelId is not positive, because the lifted comparison with null is false.
        var model = _app?.Project?.Model ?? throw new InvalidOperationException("Проект не открыт");
        int? levelId = roomPerimeter?.LevelId > 0 ? roomPerimeter.LevelId : null;
        int createdCount = 0;

        // The batch id lists are handed to the second pass below, so they must start empty, or
        // floors left from an earlier call would be processed as part of this batch.
        _floorFactory.BatchCreatedFloorIds.Clear();
        _floorFactory.BatchCreatedOpeningIds.Clear();
        _floorFactory.PostProcessingAlreadyApplied = false;
        _batchMaterialOverrides.Clear();

        // When the material gives no positive thickness, the fallback is grid thickness plus 4,
        // never below 4. For example, Thickness 10 gives 14, and Thickness -3 is clamped to 0 and
        // gives 4.
        double thickness = _materialResolver.TryGetMaterialThickness(grid.MaterialId);
        if (thickness <= 0)
            thickness = Math.Max(4.0, Math.Max(0, grid.Thickness) + 4.0);
        double verticalOffset = grid.VerticalOffset;
        double roundingRadius = grid.RoundingRadius;

        // Hole outlines are gathered here and turned into openings only after the first operation
        // is applied, keyed by the floor they belong to.
        var specsByFloorId = new List<(int FloorId, List<OpeningSpec> Specs)>();

        var operation = _app.Project.CreateOperationWithUndo(model.Id);
        operation.Start();
        try
        {
            // idx is incremented before any skip, so it always equals the cell's position in
            // cells, which is what the log lines report.
            int idx = -1;
            foreach (var (cellPoly, holePolys) in cells)
            {
                idx++;
                if (cellPoly == null || cellPoly.Count < 3) continue;

                // A cell that lies approximately inside any hole of four or more points is dropped
                // whole, since no floor area would remain after the hole is cut.
                if (holePolys != null && holePolys.Count > 0)
                {
                    bool skipCell = false;
                    foreach (var h in holePolys)
                    {
                        if (h != null && h.Count >= 4 && PolygonOperations.PolygonContainsPolygonApprox(h, cellPoly))
                        {
                            skipCell = true;
                            break;
                        }
                    }
                    if (skipCell)
                        continue;
                }

                var floorData = _polygonToFloor(cellPoly, grid, 0);
                if (floorData == null) continue;

                // The curve is checked before any Renga call. A rejected cell is logged with its
                // reason, point count and rounding radius, then skipped without failing the batch.
                if (!PolygonContourProcessor.TryValidateFloorCurveForRenga(floorData, out var preReason))
                {
                    _logger.Warn("CreateFloorsFromExplicitCells: cell {0} skipped before Renga ({1}); pts={2} round={3:F0}",
                        idx, preReason, cellPoly.Count, grid?.RoundingRadius ?? 0.0);
                    continue;
                }

                _logger.Debug("[CREATE-BISECT] cell={0} pts={1} holes={2} -> {3}",
                    idx, cellPoly.Count, holePolys?.Count ?? 0, preReason);
                // A non-positive id means creation failed. The cell is skipped and not counted, so
                // createdCount may be smaller than the number of cells.
                int floorId = _floorFactory.CreateFloorObjectInternal(model, floorData, levelId, out var floorObject, true, null, null, true);
                _logger.Debug("[CREATE-BISECT] cell={0} floorId={1}", idx, floorId);
                if (floorId <= 0) continue;

                createdCount++;
                _floorFactory.BatchCreatedFloorIds.Add(floorId);

                if (holePolys != null && holePolys.Count > 0)
                {
                    var specs = new List<OpeningSpec>();
                    foreach (var holePts in holePolys)
                    {
                        // Holes with fewer than three points are dropped. Each opening uses the
                        // hole outline both as outline and preview, with the batch thickness,
                        // vertical offset and rounding radius.
                        if (holePts == null || holePts.Count < 3) continue;
                        specs.Add(new OpeningSpec
                        {
                            Outline = holePts,
                            PreviewOutline = holePts,
                            VerticalOffset = verticalOffset,
                            Thickness = thickness,
                            RoundingRadius = roundingRadius
                        });
                    }
                    // Only floors with at least one usable hole are listed, so the count logged
                    // next is the number of floors with openings, not the number of openings.
                    if (specs.Count > 0)
                        specsByFloorId.Add((floorId, specs));
                }
            }
            _logger.Debug("[OP1] apply begin floors={0} openings={1} (undo op)", createdCount, specsByFloorId.Count);
            // Flushing before Apply makes the log entries written so far reach their targets
            // before the model operation commits.
            NLog.LogManager.Flush();
            operation.Apply();
            _logger.Debug("[OP1] apply done");
        }
        catch
        {
            // Any exception in the loop or in Apply rolls back every floor of this batch. A
            // failing rollback is only logged, the original exception is rethrown, and the second
            // pass never runs.
            try { operation.Rollback(); }
            catch (Exception ex) { _logger.Warn(ex, "Rollback failed"); }
            throw;
        }

        _logger.Debug("[OP2] entering openings/material/offset pass");
        // A copy of the override map is passed, so later clearing of _batchMaterialOverrides does
        // not change what the second pass sees.
        var matCopy = new Dictionary<int, int>(_batchMaterialOverrides);
        // The second pass gets the per-floor opening specs, the polygon converter, the batch id
        // lists, the vertical offset and the material, and runs after the first operation is
        // already applied.
        _floorFactory.ApplyOpeningsMaterialAndOffsetsInOneOperation(
            model,
            specsByFloorId,
            (poly, p, buf) => _polygonToFloor(poly, p, buf),
            _floorFactory.BatchCreatedFloorIds,
            _floorFactory.BatchCreatedOpeningIds,
            grid.VerticalOffset,
            grid.MaterialId,
            matCopy,
            null,
            null,
            null);
        // Here the pending overrides are reset to an empty map, whereas the navigation methods
        // copy _batchMaterialOverrides instead.
        _floorFactory.PendingMaterialId = grid.MaterialId;
        _floorFactory.PendingMaterialOverrides = new Dictionary<int, int>();
        _logger.Debug("[OP2] pass done created={0}", createdCount);
        // The count covers floors created in the first pass, whatever the second pass did with
        // openings.
        return createdCount;
    }
    #endregion

    #region Навигация

    /// <summary>Один пол из переданного полигона (полигон уже содержит упрощение и окружности от плагина детализации).</summary>
    public int CreateNavigationRoomFloor(
        RoomPerimeterData roomPerimeter,
        FloorGridParameters grid)
    {
        if (_app?.Project?.Model == null) throw new InvalidOperationException("Проект не открыт");
        if (roomPerimeter == null) throw new ArgumentNullException(nameof(roomPerimeter));
        if (grid == null) throw new ArgumentNullException(nameof(grid));

        Renga.IModel? model = _app.Project.Model;
        int? levelId = roomPerimeter.LevelId > 0 ? roomPerimeter.LevelId : null;

        _floorFactory.BatchCreatedFloorIds.Clear();
        _floorFactory.BatchCreatedOpeningIds.Clear();
        _batchMaterialOverrides.Clear();

        // A null room polygon becomes an empty list, so it fails the count check below with the
        // "perimeter not found" message.
        var roomPoly = _getRoomPolygon(roomPerimeter) ?? new List<(double X, double Y)>();
        if (roomPoly.Count < 3)
            throw new InvalidOperationException("Периметр помещения не найден");

        var operation = _app.Project.CreateOperationWithUndo(model.Id);
        operation.Start();
        // Unlike the explicit-cell path, any failure here throws and rolls back rather than
        // skipping.
        try
        {
            var floorData = _polygonToFloor(roomPoly, grid, 0);
            if (floorData == null)
                throw new InvalidOperationException("Не удалось создать пол для навигации");
            int floorId = _floorFactory.CreateFloorObjectInternal(model, floorData, levelId);
            if (floorId <= 0)
                throw new InvalidOperationException("Не удалось создать объект пола");
            _floorFactory.BatchCreatedFloorIds.Add(floorId);
            operation.Apply();
        }
        catch
        {
            try { operation.Rollback(); }
            catch (Exception ex) { _logger.Warn(ex, "Rollback failed"); }
            throw;
        }

        _floorFactory.PendingMaterialId = grid.MaterialId;
        _floorFactory.PendingMaterialOverrides = new Dictionary<int, int>(_batchMaterialOverrides);
        // Every failure path throws, so a normal return always means exactly one floor.
        return 1;
    }

    /// <summary>Несколько полов для одного помещения (список полигонов заранее разбит вне Renga API).</summary>
    public int CreateNavigationRoomFloorsFromPolygons(
        RoomPerimeterData roomPerimeter,
        List<List<(double X, double Y)>> polygons,
        FloorGridParameters grid)
    {
        if (_app?.Project?.Model == null) throw new InvalidOperationException("Проект не открыт");
        if (roomPerimeter == null) throw new ArgumentNullException(nameof(roomPerimeter));
        if (polygons == null) throw new ArgumentNullException(nameof(polygons));
        if (grid == null) throw new ArgumentNullException(nameof(grid));

        // Null and degenerate polygons are dropped silently. Only an empty result throws, and part
        // numbers in later messages refer to positions in this cleaned list.
        var cleanedPolys = polygons
            .Where(p => p != null && p.Count >= 3)
            .ToList();
        if (cleanedPolys.Count == 0)
            throw new InvalidOperationException("Не передано валидных полигонов для навигации");

        Renga.IModel? model = _app.Project.Model;
        int? levelId = roomPerimeter.LevelId > 0 ? roomPerimeter.LevelId : null;

        _floorFactory.BatchCreatedFloorIds.Clear();
        _floorFactory.BatchCreatedOpeningIds.Clear();
        _batchMaterialOverrides.Clear();

        var operation = _app.Project.CreateOperationWithUndo(model.Id);
        operation.Start();
        int created = 0;
        try
        {
            for (int i = 0; i < cleanedPolys.Count; i++)
            {
                var poly = cleanedPolys[i];
                // The loop index is passed as the converter's third argument, so each part gets
                // its own index, where the other creation methods pass 0.
                var floorData = _polygonToFloor(poly, grid, i);
                if (floorData == null)
                    throw new InvalidOperationException($"Не удалось создать пол для навигации (часть {i + 1}/{cleanedPolys.Count})");
                int floorId = _floorFactory.CreateFloorObjectInternal(model, floorData, levelId);
                if (floorId <= 0)
                    throw new InvalidOperationException($"Не удалось создать объект пола (часть {i + 1}/{cleanedPolys.Count})");
                _floorFactory.BatchCreatedFloorIds.Add(floorId);
                created++;
            }
            // The operation is all-or-nothing: one failing part rolls back all parts created
            // before it.
            operation.Apply();
        }
        catch
        {
            try { operation.Rollback(); }
            catch (Exception ex) { _logger.Warn(ex, "Rollback failed"); }
            throw;
        }

        _floorFactory.PendingMaterialId = grid.MaterialId;
        _floorFactory.PendingMaterialOverrides = new Dictionary<int, int>(_batchMaterialOverrides);
        // On success created always equals cleanedPolys.Count.
        return created;
    }

    /// <summary> Создает навигационный пол этажа по переданному полигону. </summary>
    public int CreateNavigationFloorFloor(
        List<(double X, double Y)> floorPolygon,
        FloorGridParameters grid,
        int levelId)
    {
        if (_app?.Project?.Model == null) throw new InvalidOperationException("Проект не открыт");
        // A polygon with fewer than three points also raises ArgumentNullException, not only a
        // null one.
        if (floorPolygon == null || floorPolygon.Count < 3) throw new ArgumentNullException(nameof(floorPolygon));
        if (grid == null) throw new ArgumentNullException(nameof(grid));

        Renga.IModel? model = _app.Project.Model;

        _floorFactory.BatchCreatedFloorIds.Clear();
        _floorFactory.BatchCreatedOpeningIds.Clear();
        _batchMaterialOverrides.Clear();

        var operation = _app.Project.CreateOperationWithUndo(model.Id);
        operation.Start();
        try
        {
            var floorData = _polygonToFloor(floorPolygon, grid, 0);
            if (floorData == null)
                throw new InvalidOperationException("Не удалось создать пол для навигации этажа");
            // levelId is passed as given, without the positive check the room-based methods apply.
            int floorId = _floorFactory.CreateFloorObjectInternal(model, floorData, levelId);
            if (floorId <= 0)
                throw new InvalidOperationException("Не удалось создать объект пола");
            _floorFactory.BatchCreatedFloorIds.Add(floorId);
            operation.Apply();
        }
        catch
        {
            try { operation.Rollback(); }
            catch (Exception ex) { _logger.Warn(ex, "Rollback failed"); }
            throw;
        }

        _floorFactory.PendingMaterialId = grid.MaterialId;
        _floorFactory.PendingMaterialOverrides = new Dictionary<int, int>(_batchMaterialOverrides);
        return 1;
    }
    #endregion

#region Вспомогательные методы разметки

    /// <summary>
    /// Convenience overload with no protected coordinates, so only the tolerance search applies.
    /// </summary>
    private static double SnapToCorners(
        double cut,
        IEnumerable<double> cornerCoords,
        double alignTolerance)
        => SnapToCorners(cut, cornerCoords, alignTolerance, null);

    /// <summary>
    /// Snap поперечной кромки к ближайшему углу по продольной оси. Не привязываем к координатам, совпадающим с отверстием (X или Y).
    /// </summary>
    private static double SnapToCorners(
        double cut,
        IEnumerable<double> cornerCoords,
        double alignTolerance,
        IReadOnlyCollection<double>? protectedCoords)
    {
        // A non-positive tolerance turns snapping off and returns the cut unchanged.
        if (alignTolerance <= 0) return cut;
        // Protected coordinates are copied into a sorted array for IsNearInSortedDouble. A cut
        // within 1e-3 of one of them is kept exactly where it is.
        double[]? prot = null;
        if (protectedCoords != null && protectedCoords.Count > 0)
        {
            prot = new double[protectedCoords.Count];
            int i = 0;
            foreach (var v in protectedCoords) prot[i++] = v;
            Array.Sort(prot);
        }

        if (prot != null && IsNearInSortedDouble(prot, cut, 1e-3))
            return cut;

        // bestDist starts at the tolerance and the comparison is strict, so only corners closer
        // than the tolerance can win, and on equal distance the first corner met is kept. For
        // example, cut 100 with tolerance 5 and corners 97 and 103.5 snaps to 97.
        double best = cut;
        double bestDist = alignTolerance;
        foreach (double corner in cornerCoords)
        {
            double dist = Math.Abs(corner - cut);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = corner;
            }
        }
        return best;
    }

    /// <summary>
    /// Without hole centers the same list instance is returned; otherwise a new sorted list is
    /// built. Centers within 1e-6 of a value already present are not added. For example, coords 0,
    /// 50, 100 with centers 50.0000001 and 75 give 0, 50, 75, 100.
    /// </summary>
    private static List<double> MergeHoleCentersInto(List<double> coords, IReadOnlyList<double>? holeCenters)
    {
        if (holeCenters == null || holeCenters.Count == 0) return coords;
        var merged = new List<double>(coords);
        merged.Sort();
        foreach (double center in holeCenters)
        {
            int insertAt = LowerBoundSortedDouble(merged, center - 1e-6);
            bool found = false;
            for (int i = insertAt; i < merged.Count && merged[i] <= center + 1e-6; i++)
            {
                if (Math.Abs(merged[i] - center) <= 1e-6) { found = true; break; }
            }
            if (!found) merged.Add(center);
        }
        // The final sort and pass drop neighbours closer than 1e-6, which also collapses
        // duplicates already present in coords.
        merged.Sort();
        var deduped = new List<double>();
        foreach (double c in merged)
        {
            if (deduped.Count == 0 || Math.Abs(c - deduped[deduped.Count - 1]) > 1e-6)
                deduped.Add(c);
        }
        return deduped;
    }

    /// <summary>
    /// From n sorted centers it derives n − 1 cut positions, one between each neighbouring pair,
    /// aiming at equal strips of [rangeMin, rangeMax]. It returns an empty list for fewer than two
    /// centers or an empty range.
    /// </summary>
    private static List<double> ComputeEqualizedMidpoints(
        IReadOnlyList<double> sortedCenters, double rangeMin, double rangeMax, double halfGap)
    {
        int n = sortedCenters?.Count ?? 0;
        var result = new List<double>(Math.Max(0, n - 1));
        if (n < 2 || rangeMax <= rangeMin) return result;
        // Each cut keeps halfGap plus 1 away from both neighbouring centers.
        double pad = Math.Max(0.0, halfGap) + 1.0;
        double span = rangeMax - rangeMin;
        // Midpoint k stays between centers k and k + 1, pad away from each (their middle if too close).
        (double, double) FeasibleMidpointRange(int k) => sortedCenters[k + 1] - sortedCenters[k] >= 2 * pad
            ? (sortedCenters[k] + pad, sortedCenters[k + 1] - pad) : (0.5 * (sortedCenters[k] + sortedCenters[k + 1]), 0.5 * (sortedCenters[k] + sortedCenters[k + 1]));
        double[] m = new double[n - 1];
        for (int k = 0; k < n - 1; k++)
        {
            // Start from equal division clamped to the feasible interval. With range 0 to 300,
            // centers 40, 160, 250 and halfGap 9, the pad is 10, the ideals are 100 and 200, and
            // the feasible intervals are 50 to 150 and 170 to 240, so both ideals are kept.
            double ideal = rangeMin + (k + 1) * span / n;
            var (feasLo, feasHi) = FeasibleMidpointRange(k);
            m[k] = Math.Min(feasHi, Math.Max(feasLo, ideal));
        }
        // Two relaxation passes move each cut to the average of its neighbours, using range ends
        // at the edges and the already updated previous cut, and clamp again. In the example the
        // targets are 100 and 200, so nothing moves.
        for (int pass = 0; pass < 2; pass++)
        {
            for (int k = 0; k < m.Length; k++)
            {
                double prev = (k == 0) ? rangeMin : m[k - 1];
                double next = (k == m.Length - 1) ? rangeMax : m[k + 1];
                double target = 0.5 * (prev + next);
                var (feasLo, feasHi) = FeasibleMidpointRange(k);
                m[k] = Math.Min(feasHi, Math.Max(feasLo, target));
            }
        }
        result.AddRange(m);
        return result;
    }

    /// <summary>
    /// lightMidpoints[i] lies between lightClusterCenters[i] and [i + 1], so the centers list must
    /// hold one more entry than the midpoints. A midpoint is dropped when its nearest base cut,
    /// closer than snapTol, lies strictly inside that pair with a 1e-3 margin, since that gap
    /// already has a cut.
    /// </summary>
    private static List<double> MergeLightMidpointsWithConstraint(
        List<double> coords,
        IReadOnlyList<double>? lightMidpoints,
        IReadOnlyList<double>? lightClusterCenters,
        IReadOnlyList<double>? baseCoords,
        double snapTol)
    {
        if (lightMidpoints == null || lightMidpoints.Count == 0) return coords;
        var accepted = new List<double>();
        for (int i = 0; i < lightMidpoints.Count; i++)
        {
            double mid = lightMidpoints[i];
            double otherCenter = lightClusterCenters[i];
            double thisCenter = lightClusterCenters[i + 1];
            double? nearestBase = null;
            double nearestBaseDist = snapTol;
            if (baseCoords != null)
            {
                foreach (double b in baseCoords)
                {
                    double d = Math.Abs(b - mid);
                    if (d < nearestBaseDist) { nearestBaseDist = d; nearestBase = b; }
                }
            }
            bool baseCutInRegion = nearestBase.HasValue
                && (otherCenter + 1e-3) < nearestBase.Value
                && nearestBase.Value < (thisCenter - 1e-3);
            if (!baseCutInRegion)
                accepted.Add(mid);
        }
        // The accepted midpoints are merged with the same 1e-6 de-duplication used for hole
        // centers. For example, centers 40 and 160, midpoint 100 and base 95 with tolerance 10
        // drops the midpoint.
        return MergeHoleCentersInto(coords, accepted);
    }
#endregion

#region BSP

    /// <summary>
    /// Splits the polygon's bounding box breadth-first at the widest gap between light points until
    /// a box holds at most one light or reaches MaxBspDepth. Each leaf box is clipped to the
    /// polygon, holes are subtracted, and it is tagged with its first light's type.
    /// </summary>
    private static List<(List<(double X, double Y)> Poly, int Type)> ComputeBspPartitionRegions(
        List<(double X, double Y)> polyLocal,
        List<(double X, double Y)> lightsLocal,
        List<List<(double X, double Y)>> holePolysLocal)
    {
        var result = new List<(List<(double X, double Y)> Poly, int Type)>();
        // The function needs at least four polygon points and one light; otherwise it returns no
        // regions.
        if (polyLocal == null || polyLocal.Count < 4 || lightsLocal == null || lightsLocal.Count == 0)
            return result;

        GetMinMaxXY(polyLocal, out double minX, out double maxX, out double minY, out double maxY);
        var xs = lightsLocal.Select(p => p.X).ToList();
        var ys = lightsLocal.Select(p => p.Y).ToList();
        // Both axes are clustered with tolerance 0.01, since Math.Max(0.01, 0) is always 0.01.
        var xCenters = PolygonOperations.ClusterCoordinates(xs, Math.Max(0.01, 0));
        var yCenters = PolygonOperations.ClusterCoordinates(ys, Math.Max(0.01, 0));

        // Type 1 is given when the light's distance to the nearest Y cluster center is no greater
        // than its distance to the nearest X cluster center, with ties going to 1; otherwise the
        // type is 0.
        var lightsWithType = lightsLocal.Select(p =>
        {
            double tolX = xCenters.Count > 0 ? xCenters.Min(cx => Math.Abs(p.X - cx)) : double.MaxValue;
            double tolY = yCenters.Count > 0 ? yCenters.Min(cy => Math.Abs(p.Y - cy)) : double.MaxValue;
            int type = tolY <= tolX ? 1 : 0;
            return (p.X, p.Y, Type: type);
        }).ToList();

        static int TypeOf((double X, double Y, int Type) r) => r.Type;

        var queue = new Queue<(double X1, double Y1, double X2, double Y2, List<(double X, double Y, int Type)> P, int D)>();
        queue.Enqueue((minX, minY, maxX, maxY, lightsWithType, 0));

        while (queue.Count > 0)
        {
            var (x1, y1, x2, y2, pts, depth) = queue.Dequeue();
            // A box becomes a leaf with one or no light. The closed rectangle is intersected with
            // the polygon, holes are removed, and pieces with at least three points are kept; an
            // empty box gets type 0.
            if (pts.Count <= 1 || depth >= MaxBspDepth)
            {
                int leafType = pts.Count > 0 ? TypeOf(pts[0]) : 0;
                var rect = new List<(double X, double Y)> { (x1, y1), (x2, y1), (x2, y2), (x1, y2), (x1, y1) };
                var inters = PolygonOperations.IntersectPolygonWithPolygon(rect, polyLocal);
                if (holePolysLocal != null && holePolysLocal.Count > 0)
                    inters = PolygonOperations.SubtractHolesFromPolygons(inters, holePolysLocal);
                foreach (var q in inters)
                {
                    if (q != null && q.Count >= 3)
                        result.Add((q, leafType));
                }
                continue;
            }

            // By default the split is taken on Y when the box is at least as tall as it is wide.
            // With two lights their separation decides instead: for (0,0) and (10,30), dy 30 is at
            // least dx 10, so the split is at y = 15.
            double w = x2 - x1;
            double h = y2 - y1;
            bool splitVert = h >= w;
            if (pts.Count == 2)
            {
                var p0 = pts[0];
                var p1 = pts[1];
                double dx = Math.Abs(p0.X - p1.X);
                double dy = Math.Abs(p0.Y - p1.Y);
                splitVert = dy >= dx;
            }

            // If every light shares the chosen coordinate within 1e-6, that split could not
            // separate them, so the other axis is used.
            if (splitVert)
            {
                GetMinMaxXY(pts, out double xMin, out double xMax, out double yMin, out double yMax);
                if (Math.Abs(yMax - yMin) < 1e-6) splitVert = false;
            }
            else
            {
                GetMinMaxXY(pts, out double xMin, out double xMax, out double yMin, out double yMax);
                if (Math.Abs(xMax - xMin) < 1e-6) splitVert = true;
            }

            if (splitVert)
            {
                // The split falls at the middle of the largest gap between sorted Y values. For Ys
                // 0, 10 and 50 the gaps are 10 and 40, so splitY is 30, and lights exactly on it
                // go down.
                var sorted = new List<(double X, double Y, int Type)>(pts);
                sorted.Sort((a, b) => a.Y.CompareTo(b.Y));
                double maxGap = -1;
                int splitIndex = -1;
                for (int i = 1; i < sorted.Count; i++)
                {
                    double gap = sorted[i].Y - sorted[i - 1].Y;
                    if (gap > maxGap) { maxGap = gap; splitIndex = i; }
                }
                double splitY = splitIndex > 0
                    ? 0.5 * (sorted[splitIndex - 1].Y + sorted[splitIndex].Y)
                    : 0.5 * (sorted[0].Y + sorted[sorted.Count - 1].Y);
                var down = new List<(double X, double Y, int Type)>();
                var up = new List<(double X, double Y, int Type)>();
                for (int i = 0; i < pts.Count; i++)
                {
                    var p = pts[i];
                    if (p.Y <= splitY) down.Add(p); else up.Add(p);
                }
                // When all lights land on one side, as with coincident points, the box is emitted
                // as a leaf instead of being queued again unchanged.
                if (down.Count == 0 || up.Count == 0)
                {
                    var rect = new List<(double X, double Y)> { (x1, y1), (x2, y1), (x2, y2), (x1, y2), (x1, y1) };
                    var inters = PolygonOperations.IntersectPolygonWithPolygon(rect, polyLocal);
                    if (holePolysLocal != null && holePolysLocal.Count > 0)
                        inters = PolygonOperations.SubtractHolesFromPolygons(inters, holePolysLocal);
                    int leafType = pts.Count > 0 ? TypeOf(pts[0]) : 0;
                    foreach (var q in inters)
                    {
                        if (q != null && q.Count >= 3)
                            result.Add((q, leafType));
                    }
                    continue;
                }
                // Both children share the split line as an edge and go one level deeper.
                queue.Enqueue((x1, y1, x2, splitY, down, depth + 1));
                queue.Enqueue((x1, splitY, x2, y2, up, depth + 1));
            }
            else
            {
                var sorted = new List<(double X, double Y, int Type)>(pts);
                sorted.Sort((a, b) => a.X.CompareTo(b.X));
                double maxGap = -1;
                int splitIndex = -1;
                for (int i = 1; i < sorted.Count; i++)
                {
                    double gap = sorted[i].X - sorted[i - 1].X;
                    if (gap > maxGap) { maxGap = gap; splitIndex = i; }
                }
                double splitX = splitIndex > 0
                    ? 0.5 * (sorted[splitIndex - 1].X + sorted[splitIndex].X)
                    : 0.5 * (sorted[0].X + sorted[sorted.Count - 1].X);
                // The list named right holds lights with X at or below splitX and becomes the box
                // from x1 to splitX; left holds the rest.
                var right = new List<(double X, double Y, int Type)>();
                var left = new List<(double X, double Y, int Type)>();
                for (int i = 0; i < pts.Count; i++)
                {
                    var p = pts[i];
                    if (p.X <= splitX) right.Add(p); else left.Add(p);
                }
                if (right.Count == 0 || left.Count == 0)
                {
                    var rect = new List<(double X, double Y)> { (x1, y1), (x2, y1), (x2, y2), (x1, y2), (x1, y1) };
                    var inters = PolygonOperations.IntersectPolygonWithPolygon(rect, polyLocal);
                    if (holePolysLocal != null && holePolysLocal.Count > 0)
                        inters = PolygonOperations.SubtractHolesFromPolygons(inters, holePolysLocal);
                    int leafType = pts.Count > 0 ? TypeOf(pts[0]) : 0;
                    foreach (var q in inters)
                    {
                        if (q != null && q.Count >= 3)
                            result.Add((q, leafType));
                    }
                    continue;
                }
                queue.Enqueue((x1, y1, splitX, y2, right, depth + 1));
                queue.Enqueue((splitX, y1, x2, y2, left, depth + 1));
            }
        }

        return result;
    }

    #endregion

    /// <summary>
    /// Lazily yields the ideal first, then each corner within the tolerance inclusive, unlike the
    /// strict test in SnapToCorners. A corner equal to the ideal is yielded twice.
    /// </summary>
    private static IEnumerable<double> GetCandidatesNear(
        double ideal, IEnumerable<double> cornerCoords, double alignTolerance)
    {
        yield return ideal;
        foreach (double corner in cornerCoords)
        {
            if (Math.Abs(corner - ideal) <= alignTolerance)
                yield return corner;
        }
    }

}
