/*
 * Turns a room perimeter into floor tiles in a Renga model. It insets the room outline by the wall
 * gap, marks columns as holes on the grid, lets BuildTessellation split the inset area into cells,
 * trims each cell around columns through ColumnAvoidanceEngine, and creates one floor object per
 * resulting tile inside one undoable operation. Geometry, material lookup and floor-data
 * conversion come from injected collaborators and callbacks, so this code mainly decides the order
 * of steps and the fallbacks. Batch state shared with FloorObjectFactory is reset at the start of
 * each call, filled while tiles are created, and then used by a second pass that applies openings,
 * material and offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renga;
using RenteVo.Generator.Models;
using RenteVo.Generator.BIM;
using RenteVo.Generator.Extraction;
using RenteVo.Generator.Materials;
using RenteVo.Generator.Features;
using RenteVo.Generator.Infrastructure;
using RenteVo.Generator.Geometry;
using RenteVo.Generator.ReflexGrid;
// using RenteVo.Generator.BspGrid;
// using RenteVo.Generator.VoronoiGrid;

namespace RenteVo.Generator.Tessellation
{
    public partial class TessellationEngine
    {
        private readonly Renga.Application _app;
        private readonly RoomGeometryExtractor _geometryExtractor;
        private readonly MaterialResolver _materialResolver;
        private readonly FloorObjectFactory _floorFactory;
        private readonly ColumnAvoidanceEngine _columnEngine;
        /// <summary>
        /// Converts a tile outline into floor import data; the third argument is always passed as 0
        /// here, and a null result makes the caller skip that tile.
        /// </summary>
        private readonly Func<List<(double X, double Y)>, FloorGridParameters, double, FloorImportData> _polygonToFloor;
        /// <summary>
        /// Same conversion but with a circular cutout given by centre and radius; a null result or
        /// a failed creation falls back to _polygonToFloor on the plain outline.
        /// </summary>
        private readonly Func<List<(double X, double Y)>, (double X, double Y), double, FloorGridParameters, FloorImportData> _polygonWithCircleCutoutToFloor;
        /// <summary>
        /// Only called through the lazy GetControlPoints cache, so detection runs at most once per
        /// CreateFloorsFromPerimeter call.
        /// </summary>
        private readonly Func<RoomPerimeterData, List<(double X, double Y)>> _detectControlPoints;
        /// <summary>
        /// May be null; lighting addressing transfer is then switched off instead of failing.
        /// </summary>
        private readonly Func<RoomPerimeterData, List<(double X, double Y, string CabA, string LinB, string DevC)>> _detectLightingFixturesWithAddressing;
        private readonly Func<RoomPerimeterData, List<(double X, double Y)>> _getRoomPolygon;
        private readonly string[] _cabSynonyms;
        private readonly string[] _linSynonyms;
        private readonly string[] _devSynonyms;
        /// <summary>
        /// Cleared at the start of each CreateFloorsFromPerimeter call and copied into a separate
        /// dictionary before the openings and material pass, so that pass never shares this
        /// instance.
        /// </summary>
        private readonly Dictionary<int, int> _batchMaterialOverrides = new Dictionary<int, int>();

        private const int MaxBspDepth = 48;

        /// <param name="detectLightingFixturesWithAddressing">Callback to detect lighting fixtures with addressing metadata (CAB, LIN, DEV) for a room perimeter.</param>
        public TessellationEngine(
            Renga.Application app,
            RoomGeometryExtractor geometryExtractor,
            MaterialResolver materialResolver,
            FloorObjectFactory floorFactory,
            ColumnAvoidanceEngine columnEngine,
            Func<List<(double X, double Y)>, FloorGridParameters, double, FloorImportData> polygonToFloor,
            Func<List<(double X, double Y)>, (double X, double Y), double, FloorGridParameters, FloorImportData> polygonWithCircleCutoutToFloor,
            Func<RoomPerimeterData, List<(double X, double Y)>> detectControlPoints,
            Func<RoomPerimeterData, List<(double X, double Y, string CabA, string LinB, string DevC)>> detectLightingFixturesWithAddressing,
            Func<RoomPerimeterData, List<(double X, double Y)>> getRoomPolygon,
            string[]? cabSynonyms = null,
            string[]? linSynonyms = null,
            string[]? devSynonyms = null)
        {
            // Every dependency except the lighting-fixture callback is required and fails fast
            // with ArgumentNullException.
            _app = app ?? throw new ArgumentNullException(nameof(app));
            _geometryExtractor = geometryExtractor ?? throw new ArgumentNullException(nameof(geometryExtractor));
            _materialResolver = materialResolver ?? throw new ArgumentNullException(nameof(materialResolver));
            _floorFactory = floorFactory ?? throw new ArgumentNullException(nameof(floorFactory));
            _columnEngine = columnEngine ?? throw new ArgumentNullException(nameof(columnEngine));
            _polygonToFloor = polygonToFloor ?? throw new ArgumentNullException(nameof(polygonToFloor));
            _polygonWithCircleCutoutToFloor = polygonWithCircleCutoutToFloor ?? throw new ArgumentNullException(nameof(polygonWithCircleCutoutToFloor));
            _detectControlPoints = detectControlPoints ?? throw new ArgumentNullException(nameof(detectControlPoints));
            _detectLightingFixturesWithAddressing = detectLightingFixturesWithAddressing;
            _getRoomPolygon = getRoomPolygon ?? throw new ArgumentNullException(nameof(getRoomPolygon));
            // Missing synonym lists become empty arrays, so addressing code can iterate them
            // without null checks.
            _cabSynonyms = cabSynonyms ?? Array.Empty<string>();
            _linSynonyms = linSynonyms ?? Array.Empty<string>();
            _devSynonyms = devSynonyms ?? Array.Empty<string>();
        }

        /// <summary>
        /// Linear scan for the element closest to value; on a tie the earlier element wins because
        /// the comparison is strict. Example: centers [0, 10, 20] and value 14 give distances 14, 4
        /// and 6, so 10 is returned. A null or empty list returns value unchanged.
        /// </summary>
        private static double FindNearestValue(IReadOnlyList<double> centers, double value)
        {
            if (centers == null || centers.Count == 0)
                return value;

            double nearest = centers[0];
            double minDist = Math.Abs(value - nearest);
            for (int i = 1; i < centers.Count; i++)
            {
                double dist = Math.Abs(value - centers[i]);
                if (dist < minDist)
                {
                    minDist = dist;
                    nearest = centers[i];
                }
            }
            return nearest;
        }

        /// <summary>
        /// Returns a copy, so the caller's list is never modified. The closing point is added only
        /// when first and last differ exactly, with no tolerance; null gives an empty list and an
        /// empty list stays empty.
        /// </summary>
        private static List<(double X, double Y)> EnsurePolygonClosed(List<(double X, double Y)> polygon)
        {
            if (polygon == null)
                return new List<(double X, double Y)>();
            var result = new List<(double X, double Y)>(polygon);
            if (result.Count > 0)
            {
                var first = result[0];
                var last = result[result.Count - 1];
                if (first.X != last.X || first.Y != last.Y)
                    result.Add(first);
            }
            return result;
        }

        /// <summary>
        /// Throws on null or empty input, so callers must first make sure the polygon has points.
        /// The CreateFloorsFromPerimeter path guarantees at least four points before calling it.
        /// </summary>
        private static void GetMinMaxXY(IReadOnlyList<(double X, double Y)> pts, out double minX, out double maxX, out double minY, out double maxY)
        {
            if (pts == null) throw new ArgumentNullException(nameof(pts));
            if (pts.Count == 0) throw new ArgumentException("pts must contain at least one point", nameof(pts));
            var p0 = pts[0];
            minX = maxX = p0.X;
            minY = maxY = p0.Y;
            for (int k = 1; k < pts.Count; k++)
            {
                var p = pts[k];
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
            }
        }

        /// <summary>
        /// Binary search for the first index whose value is &gt;= value; it returns Count when
        /// every element is smaller. The list must be sorted ascending. Example: [1, 3, 5] with
        /// value 4 returns 2.
        /// </summary>
        private static int LowerBoundSortedDouble(IReadOnlyList<double> sorted, double value)
        {
            int lo = 0, hi = sorted.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (sorted[mid] < value) lo = mid + 1;
                else hi = mid;
            }
            return lo;
        }

        /// <summary>
        /// Jumps to the first element &gt;= v - eps and scans forward only while elements stay
        /// &lt;= v + eps, so the cost depends on how many values fall inside the window. Example:
        /// [1, 3, 5], v 4.1, eps 0.2 starts at index 2, and 5 &gt; 4.3 stops the scan, so the
        /// result is false.
        /// </summary>
        private static bool IsNearInSortedDouble(IReadOnlyList<double> sorted, double v, double eps)
        {
            if (sorted == null || sorted.Count == 0) return false;
            int i = LowerBoundSortedDouble(sorted, v - eps);
            while (i < sorted.Count && sorted[i] <= v + eps)
            {
                if (Math.Abs(sorted[i] - v) <= eps)
                    return true;
                i++;
            }
            return false;
        }

        /// <summary>
        /// Snaps a horizontal cut to a nearby corner Y from GetCandidatesNear, but only to a
        /// candidate that still splits the points: at least one point with Y &lt;= c and one with Y
        /// &gt; c. The nearest valid candidate wins and ties keep the first found. Example: points
        /// at Y 0 and 10, cutY 5, candidates 4.8 and 10 give 4.8, because nothing lies above 10.
        /// </summary>
        private static double PickBestHorizontalBspCut(
            double cutY,
            List<double> bspCornerYs,
            double alignTol,
            List<(double X, double Y)> pts)
        {
            // Both checks scan every point for each candidate, so the cost is candidates times
            // points.
            bool AnyBelowY(double h) { for (int i = 0; i < pts.Count; i++) if (pts[i].Y <= h) return true; return false; }
            bool AnyAboveY(double k) { for (int i = 0; i < pts.Count; i++) if (pts[i].Y > k) return true; return false; }
            // A non-positive tolerance turns snapping off and returns the raw cut.
            if (alignTol <= 0) return cutY;
            double best = cutY;
            double bestDist = double.MaxValue;
            bool found = false;
            foreach (double c in GetCandidatesNear(cutY, bspCornerYs, alignTol))
            {
                if (AnyBelowY(c) && AnyAboveY(c))
                {
                    double dist = Math.Abs(c - cutY);
                    if (!found || dist < bestDist) { found = true; bestDist = dist; best = c; }
                }
            }
            // If no candidate splits the points, the unsnapped cut is kept.
            return found ? best : cutY;
        }

        /// <summary>
        /// Mirror of PickBestHorizontalBspCut on X: a candidate counts only if some point has X
        /// &lt;= c and some point has X &gt; c, and the one closest to cutX is chosen.
        /// </summary>
        private static double PickBestVerticalBspCut(
            double cutX,
            List<double> bspCornerXs,
            double alignTol,
            List<(double X, double Y)> pts)
        {
            bool AnyLeftX(double h) { for (int i = 0; i < pts.Count; i++) if (pts[i].X <= h) return true; return false; }
            bool AnyRightX(double k) { for (int i = 0; i < pts.Count; i++) if (pts[i].X > k) return true; return false; }
            // A non-positive tolerance turns snapping off and returns the raw cut.
            if (alignTol <= 0) return cutX;
            double best = cutX;
            double bestDist = double.MaxValue;
            bool found = false;
            foreach (double c in GetCandidatesNear(cutX, bspCornerXs, alignTol))
            {
                if (AnyLeftX(c) && AnyRightX(c))
                {
                    double dist = Math.Abs(c - cutX);
                    if (!found || dist < bestDist) { found = true; bestDist = dist; best = c; }
                }
            }
            return found ? best : cutX;
        }

        /// <summary>
        /// Tile the room and create floor objects; apply column avoidance when the room has column objectIds.
        /// </summary>
        public int CreateFloorsFromPerimeter(RoomPerimeterData roomPerimeter, FloorGridParameters grid)
        {
            // Requires an open project with a model; everything below reads _app.Project.Model.
            if (_app?.Project?.Model == null)
                throw new InvalidOperationException("Проект не открыт");

            var model = _app.Project.Model;
            // A missing perimeter or a non-positive LevelId leaves levelId null, which is passed
            // to floor creation as no level.
            int? levelId = roomPerimeter?.LevelId > 0 ? (int?)roomPerimeter.LevelId : null;
            int createdCount = 0;
            // Resets the factory batch state so the ids and overrides collected below belong only
            // to this room.
            _floorFactory.BatchCreatedFloorIds.Clear();
            _floorFactory.BatchCreatedOpeningIds.Clear();
            _floorFactory.PostProcessingAlreadyApplied = false;
            _batchMaterialOverrides.Clear();

            // InternalGap takes priority, then WallGap, then 0; this gap spaces tiles from columns
            // and sizes column holes.
            double effectiveInternalGap = grid?.InternalGap ?? grid?.WallGap ?? 0;

            // ReflexGrid mode only prepares room contours and inner hole curves on the grid and
            // calls BuildTessellation with empty point lists; this method creates no floors itself
            // there and returns 0.
            if (grid.TessellationMode == TessellationMode.ReflexGrid)
            {
                var roomContour = ReflexGridGeometry.GetRoomContour(roomPerimeter);
                var innerCurve = ReflexGridGeometry.CreateRoomInset(
                    roomPerimeter, grid.WallGap, _app.Math,
                    grid.ReflexWidthTolerance, grid.ReflexDepthTolerance,
                    grid.ReflexAxisTolerance, grid.ReflexMergeTolerance);
                if (innerCurve == null)
                    ReflexGridGeometry.ContourToCurve(roomContour, _app.Math);
                grid.HolesCurves = ReflexGridGeometry.GetInnerContours(roomPerimeter);

                BuildTessellation(new List<(double, double)>(), new List<(double, double)>(), grid);
                return 0;
            }

            var columns = _columnEngine.DetectColumnsInsideRoom(roomPerimeter, effectiveInternalGap);
            _logger.Info($"DetectColumnsInsideRoom returned {columns?.Count ?? 0} columns for room {roomPerimeter?.ObjectId ?? 0}");
            // Standard thickness comes from the material; if that lookup gives a non-positive
            // value, it is the grid thickness plus 4 with a minimum of 4. Example: Thickness 20
            // gives 24, and Thickness -5 gives 4.
            double standardThickness = _materialResolver.TryGetMaterialThickness(grid.MaterialId);
            if (standardThickness <= 0)
                standardThickness = Math.Max(4.0, Math.Max(0, grid.Thickness) + 4.0);
            double verticalOffset = grid.VerticalOffset;
            double roundingRadius = grid.RoundingRadius;
            List<(double X, double Y)>? cachedControlPoints = null;

            // Lazy cache: the detection callback runs on first use only, and a null result becomes
            // an empty list that is cached as well.
            List<(double X, double Y)> GetControlPoints()
                => cachedControlPoints ??= (_detectControlPoints(roomPerimeter) ?? new List<(double X, double Y)>());

            // Light-flood mode: tessellation is driven by the control points and uses its own
            // inset, hole and addressing rules, then returns early.
            if (grid.LightFloodMode)
            {
                var roomPolygon = _getRoomPolygon(roomPerimeter) ?? new List<(double X, double Y)>();
                // At least four points are needed for a closed outline.
                if (roomPolygon.Count < 4) throw new InvalidOperationException("Периметр помещения не найден");
                // In ReflexProjection and ChebyshevVoronoi the wall inset is reduced by half the
                // tile gap and clamped at 0. Example: WallGap 50 and Gap 20 give an inset of 40.
                // Reflex repair is also requested only in these modes.
                var bump = grid.TessellationMode == TessellationMode.ReflexProjection || grid.TessellationMode == TessellationMode.ChebyshevVoronoi;
                double floodInset = bump ? Math.Max(0, grid.WallGap - grid.Gap / 2) : grid.WallGap;
                // If the extractor cannot build the inset, a plain inward offset of the raw room
                // polygon is used instead.
                var floodInsetPolygon = _geometryExtractor.GetRoomInsetPolygon(roomPerimeter, floodInset, _app.Math, reflRepair: bump) ?? PolygonOperations.OffsetPolygonInward(roomPolygon, floodInset);
                // A null or degenerate inset means the wall gap consumed the room.
                if (floodInsetPolygon == null || floodInsetPolygon.Count < 4)
                    throw new InvalidOperationException("Слишком большой отступ от стен");
                var controlPoints = GetControlPoints();
                // Light-flood cells need at least one control point inside the room.
                if (controlPoints.Count == 0)
                    throw new InvalidOperationException("Нет контрольных точек внутри помещения");

                // The column hole gap gets the same half-gap reduction in bump modes when Gap > 0.
                // Example: internal gap 30 and Gap 20 give 20.
                double effectiveInternalGapLf = (bump && grid.Gap > 0) ? Math.Max(0d, effectiveInternalGap - grid.Gap / 2) : effectiveInternalGap;
                // Columns with fewer than four polygon points are dropped; the rest become holes
                // on the grid, grown by the gap when it is positive. The grid object is modified,
                // so BuildTessellation sees these holes.
                grid.Holes = columns != null
                    ? columns.Where(c => c?.OriginalPolygon != null && c.OriginalPolygon.Count >= 4)
                        .Select(c => effectiveInternalGapLf <= 0 ? c.OriginalPolygon : PolygonOperations.OffsetPolygonOutward(c.OriginalPolygon, effectiveInternalGapLf))
                        .ToList()
                    : null;

                // A cut-line list exists only for ReflexProjection; it goes to BuildTessellation
                // and then to ApplyExtraGridLinesToCells, and in other modes null is passed.
                var lightFloodCutLinesTile = grid.TessellationMode == TessellationMode.ReflexProjection
                    ? new List<ReflexCutLine>()
                    : null;

                var floodPolygons = BuildTessellation(floodInsetPolygon, controlPoints, grid, reflexCutLines: lightFloodCutLinesTile);
                floodPolygons = ApplyExtraGridLinesToCells(floodInsetPolygon, controlPoints, grid, floodPolygons, lightFloodCutLinesTile);
                System.Collections.Generic.List<(double X, double Y, string CabA, string LinB, string DevC)> addrLights;
                // Addressing moves from lighting fixtures to cells only when auto transfer is on,
                // the control type is "lights" in any letter case, the mode is Standard,
                // ReflexProjection or ChebyshevVoronoi, and the fixture callback exists.
                bool mapLights = grid.AutoTransferAddressing && string.Equals(grid.ControlType, "lights", StringComparison.OrdinalIgnoreCase)
                    && (grid.TessellationMode == TessellationMode.Standard || grid.TessellationMode == TessellationMode.ReflexProjection || grid.TessellationMode == TessellationMode.ChebyshevVoronoi)
                    && _detectLightingFixturesWithAddressing != null;
                if (mapLights)
                {
                    addrLights = _detectLightingFixturesWithAddressing(roomPerimeter) ?? new System.Collections.Generic.List<(double X, double Y, string CabA, string LinB, string DevC)>();
                }
                else
                {
                    addrLights = new System.Collections.Generic.List<(double X, double Y, string CabA, string LinB, string DevC)>();
                }

                var floodOpeningSpecs = new System.Collections.Generic.List<(int FloorId, System.Collections.Generic.List<OpeningSpec> Specs)>();
                // All floors of the room are created inside one undoable operation, so a failure
                // rolls back the whole batch.
                var op = _app.Project.CreateOperationWithUndo(model.Id);
                op.Start();
                try
                {
                    foreach (var poly in floodPolygons)
                    {
                        if (poly.Count < 3) continue;
                        // Each cell can split into several tiles around columns, or vanish
                        // completely.
                        var tiles = _columnEngine.ApplyColumnAvoidanceToPolygon(poly, columns, effectiveInternalGap, standardThickness, verticalOffset, roundingRadius);
                        if (tiles.Count == 0) continue;

                    foreach (var tile in tiles)
                    {
                        // Tiles that coincide with or lie inside one of their own openings are
                        // skipped.
                        if (_columnEngine.IsOutlineSameAsOrInsideOpening(tile.Outline, tile.OpeningSpecs)) continue;
                        bool hasCircleCutout = tile.CircleCutoutCenter.HasValue && tile.CircleCutoutRadius.HasValue;
                        FloorImportData floorData;
                        // When a circle cutout exists, the outline before the cutout is used if
                        // available, so the cutout is built by the callback and not doubled.
                        if (hasCircleCutout && tile.OutlineBeforeCircleCutout != null)
                            floorData = _polygonWithCircleCutoutToFloor(tile.OutlineBeforeCircleCutout, tile.CircleCutoutCenter!.Value, tile.CircleCutoutRadius!.Value, grid);
                        else if (hasCircleCutout)
                        {
                            floorData = _polygonWithCircleCutoutToFloor(tile.Outline, tile.CircleCutoutCenter!.Value, tile.CircleCutoutRadius!.Value, grid);
                            if (floorData == null)
                                floorData = _polygonToFloor(tile.Outline, grid, 0);
                        }
                        else
                            floorData = _polygonToFloor(tile.Outline, grid, 0);
                        if (floorData == null) continue;
                        // skipInternalCommit is set here, unlike the standard branch, so the
                        // factory leaves committing to the surrounding operation; cellModel
                        // receives the created object for addressing.
                        int createdId = _floorFactory.CreateFloorObjectInternal(model, floorData, levelId, out var cellModel, skipInternalCommit: true);
                        // If creation with a circle cutout fails, one retry is made with the plain
                        // outline, without the cutout.
                        if (createdId <= 0 && hasCircleCutout)
                        {
                            floorData = _polygonToFloor(tile.Outline, grid, 0);
                            if (floorData != null)
                                createdId = _floorFactory.CreateFloorObjectInternal(model, floorData, levelId, out cellModel, skipInternalCommit: true);
                        }
                        if (createdId <= 0) continue;

                        if (mapLights && cellModel is not null)
                        {
                            // The CAB, LIN and DEV values are chosen from fixtures by the tile
                            // outline and written onto the new floor using the synonym lists.
                            var (cab, lin, dev) = AddressingTransferHelper.ResolveSourceForPolygon(tile.Outline, addrLights);
                            AddressingTransferHelper.ApplyAddressingToControl(cellModel, cab, lin, dev, _cabSynonyms, _linSynonyms, _devSynonyms);
                        }

                            createdCount++;
                            _floorFactory.BatchCreatedFloorIds.Add(createdId);
                            // Opening specs are copied so that later changes to the tile list
                            // cannot affect the queued openings.
                            if (tile.OpeningSpecs != null && tile.OpeningSpecs.Count > 0)
                                floodOpeningSpecs.Add((createdId, new System.Collections.Generic.List<OpeningSpec>(tile.OpeningSpecs)));
                        }
                    }
                    op.Apply();
                    _logger.Debug("[CREATE-BISECT] all cells done, op.Apply() ok, created={0}", createdCount);
                }
                catch
                {
                    // A failing rollback is only logged, so the original exception is still
                    // rethrown.
                    try { op.Rollback(); } catch (Exception rbEx) { _logger.Warn(rbEx, "Rollback failed"); }
                    throw;
                }

                // Openings, material and vertical offsets run after the creation operation has
                // committed, on a snapshot of the overrides; openings are rebuilt through
                // _polygonToFloor.
                var overridesForRecong = new System.Collections.Generic.Dictionary<int, int>(_batchMaterialOverrides);
                _floorFactory.ApplyOpeningsMaterialAndOffsetsInOneOperation(
                    model, floodOpeningSpecs,
                    (verts, _, _) => _polygonToFloor(verts, grid, 0),
                    _floorFactory.BatchCreatedFloorIds,
                    _floorFactory.BatchCreatedOpeningIds,
                    grid.VerticalOffset,
                    grid.MaterialId,
                    overridesForRecong);
                // Leaves the grid material pending on the factory with an empty override map for
                // later processing.
                _floorFactory.PendingMaterialId = grid.MaterialId;
                _floorFactory.PendingMaterialOverrides = new System.Collections.Generic.Dictionary<int, int>();
                return createdCount;
            }

            // Standard path: one inset polygon is tessellated directly, with no extra grid lines
            // and no addressing transfer.
            var fullPoly = _getRoomPolygon(roomPerimeter) ?? new List<(double X, double Y)>();
            if (fullPoly.Count < 4) throw new InvalidOperationException("Периметр помещения не найден");

            var isBump = grid.TessellationMode == TessellationMode.ReflexProjection || grid.TessellationMode == TessellationMode.ChebyshevVoronoi;
            // Unlike the non-bump light-flood path, a negative WallGap is clamped to 0 here.
            double wallGap = Math.Max(0, grid.WallGap);
            // Reflex repair is requested only in ReflexProjection and ChebyshevVoronoi; if the
            // extractor fails, a plain inward offset is used.
            var insetPolygon = _geometryExtractor.GetRoomInsetPolygon(roomPerimeter, wallGap, _app.Math, reflRepair: isBump) ?? PolygonOperations.OffsetPolygonInward(fullPoly, wallGap);
            if (insetPolygon == null || insetPolygon.Count < 4)
                throw new InvalidOperationException("Слишком большой отступ от стен");

            // Bounds are the axis-aligned extents of the inset polygon, with Width and Height
            // derived from them.
            GetMinMaxXY(insetPolygon, out double minX, out double maxX, out double minY, out double maxY);
            var bounds = new PerimeterBounds { MinX = minX, MaxX = maxX, MinY = minY, MaxY = maxY };
            bounds.Width = bounds.MaxX - bounds.MinX;
            bounds.Height = bounds.MaxY - bounds.MinY;

            // Control points are needed when empty cells are masked, or for "lights" in
            // ReflexProjection, ChebyshevVoronoi or SmartBsp; otherwise an empty list avoids
            // running detection.
            bool useControlPointsForTile = string.Equals(grid.ControlType, "lights", StringComparison.OrdinalIgnoreCase)
                && (grid.TessellationMode == TessellationMode.ReflexProjection || grid.TessellationMode == TessellationMode.ChebyshevVoronoi || grid.TessellationMode == TessellationMode.SmartBsp);
            var controlPointsForTile = grid.MaskEmptyCells || useControlPointsForTile
                ? GetControlPoints()
                : new List<(double X, double Y)>();

            // Negative gaps are clamped, so holes are never shrunk below the column footprint.
            double columnHoleGap = Math.Max(0, effectiveInternalGap);

            List<(double X, double Y)> GetColumnHoleWithGap(ColumnFootprint c)
                => columnHoleGap <= 0 ? c.OriginalPolygon : PolygonOperations.OffsetPolygonOutward(c.OriginalPolygon, columnHoleGap);

            // Grid holes are replaced for this room: null when no columns were detected, otherwise
            // every column with at least four points.
            grid.Holes = columns != null
                ? columns.Where(c => c?.OriginalPolygon != null && c.OriginalPolygon.Count >= 4)
                    .Select(c => GetColumnHoleWithGap(c)).ToList()
                : null;

            // Each returned polygon becomes one cell; cells with fewer than three points are
            // skipped below.
            var polygons = BuildTessellation(insetPolygon, controlPointsForTile, grid);

            var openingSpecsByFloorId = new List<(int FloorId, List<OpeningSpec> Specs)>();
            var op0 = _app.Project.CreateOperationWithUndo(model.Id);
            op0.Start();
            try
            {
                foreach (var poly in polygons)
                {
                    if (poly.Count < 3) continue;
                    var tiles = _columnEngine.ApplyColumnAvoidanceToPolygon(poly, columns, effectiveInternalGap, standardThickness, verticalOffset, roundingRadius);
                    if (tiles.Count == 0) continue;

                    foreach (var tile in tiles)
                    {
                        if (_columnEngine.IsOutlineSameAsOrInsideOpening(tile.Outline, tile.OpeningSpecs)) continue;
                        bool hasCircleCutout = tile.CircleCutoutCenter.HasValue && tile.CircleCutoutRadius.HasValue;
                        FloorImportData floorData;
                        if (hasCircleCutout && tile.OutlineBeforeCircleCutout != null)
                            floorData = _polygonWithCircleCutoutToFloor(tile.OutlineBeforeCircleCutout, tile.CircleCutoutCenter!.Value, tile.CircleCutoutRadius!.Value, grid);
                        else if (hasCircleCutout)
                        {
                            floorData = _polygonWithCircleCutoutToFloor(tile.Outline, tile.CircleCutoutCenter!.Value, tile.CircleCutoutRadius!.Value, grid);
                            if (floorData == null)
                                floorData = _polygonToFloor(tile.Outline, grid, 0);
                        }
                        else
                            floorData = _polygonToFloor(tile.Outline, grid, 0);
                        if (floorData == null) continue;
                        // Called without skipInternalCommit, in contrast to the light-flood
                        // branch, while still inside op0.
                        int createdId = _floorFactory.CreateFloorObjectInternal(model, floorData, levelId);
                        // If creation with a circle cutout fails, one retry is made with the plain
                        // outline, without the cutout.
                        if (createdId <= 0 && hasCircleCutout)
                        {
                            floorData = _polygonToFloor(tile.Outline, grid, 0);
                            if (floorData != null)
                                createdId = _floorFactory.CreateFloorObjectInternal(model, floorData, levelId);
                        }
                        if (createdId <= 0) continue;

                        createdCount++;
                        _floorFactory.BatchCreatedFloorIds.Add(createdId);
                        // Only tiles that actually have openings are queued for the openings pass,
                        // each with its own copy of the specs.
                        if (tile.OpeningSpecs != null && tile.OpeningSpecs.Count > 0)
                            openingSpecsByFloorId.Add((createdId, new List<OpeningSpec>(tile.OpeningSpecs)));
                    }
                }
                op0.Apply();
            }
            catch
            {
                // A failing rollback is only logged, so the original exception is still rethrown.
                try { op0.Rollback(); } catch (Exception ex) { _logger.Warn(ex, "Rollback failed"); }
                throw;
            }

            var overrides0 = new Dictionary<int, int>(_batchMaterialOverrides);
            // Second pass after commit: builds the queued openings and applies material and
            // vertical offset to the batch ids, using a copy of the overrides.
            _floorFactory.ApplyOpeningsMaterialAndOffsetsInOneOperation(model, openingSpecsByFloorId, (verts, _, _) => _polygonToFloor(verts, grid, 0), _floorFactory.BatchCreatedFloorIds, _floorFactory.BatchCreatedOpeningIds, grid.VerticalOffset, grid.MaterialId, overrides0);
            _floorFactory.PendingMaterialId = grid.MaterialId;
            _floorFactory.PendingMaterialOverrides = new Dictionary<int, int>();
            // Counts only floors that were created successfully; skipped or failed tiles are not
            // counted.
            return createdCount;
        }

    }
}
