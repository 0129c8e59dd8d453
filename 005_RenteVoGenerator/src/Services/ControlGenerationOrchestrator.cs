using System;
using System.Collections.Generic;
using System.Linq;
using Renga;
using RenteVo.Generator.BIM;
using RenteVo.Generator.Extraction;
using RenteVo.Generator.Features;
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Infrastructure;
using RenteVo.Generator.Materials;
using RenteVo.Generator.Models;
using RenteVo.Generator.Tessellation;
using Newtonsoft.Json.Linq;
using Clipper2Lib;

namespace RenteVo.Generator.Services
{
    /// <summary>
    /// Owns the stage pipeline that turns a resolved perimeter (+ material + optional column
    /// data) into actual generated output (slabs / light cells / sensors).
    ///
    /// Contract: every method takes the flat DTOs as they arrive from the UI and returns a
    /// simple int count (created entities).
    /// </summary>
    public class ControlGenerationOrchestrator
    {
        private readonly Application _app;
        private readonly MaterialResolver _materials;
        private readonly FloorObjectFactory _floorFactory;
        private readonly TessellationEngine _tessellator;
        private readonly SensorControlBuilder _sensorBuilder;
        private readonly RoomGeometryExtractor _geometryExtractor;
        private readonly ColumnAvoidanceEngine _columnEngine;
        private readonly Line3DGeometryExtractor _line3DExtractor;
        private readonly EngineeringHostedPlacementFactory _hostedPlacementFactory;
        private readonly EngineeringSensorFactory _engineeringSensorFactory;
        private readonly SpatialIndexService _spatialIndex;

        public ControlGenerationOrchestrator(
            Application app,
            MaterialResolver materials,
            FloorObjectFactory floorFactory,
            TessellationEngine tessellator,
            SensorControlBuilder sensorBuilder,
            RoomGeometryExtractor geometryExtractor,
            ColumnAvoidanceEngine columnEngine,
            Line3DGeometryExtractor line3DExtractor,
            EngineeringHostedPlacementFactory hostedPlacementFactory,
            EngineeringSensorFactory engineeringSensorFactory,
            SpatialIndexService spatialIndex)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            _materials = materials ?? throw new ArgumentNullException(nameof(materials));
            _floorFactory = floorFactory ?? throw new ArgumentNullException(nameof(floorFactory));
            _tessellator = tessellator ?? throw new ArgumentNullException(nameof(tessellator));
            _sensorBuilder = sensorBuilder ?? throw new ArgumentNullException(nameof(sensorBuilder));
            _geometryExtractor = geometryExtractor ?? throw new ArgumentNullException(nameof(geometryExtractor));
            _columnEngine = columnEngine ?? throw new ArgumentNullException(nameof(columnEngine));
            _line3DExtractor = line3DExtractor ?? throw new ArgumentNullException(nameof(line3DExtractor));
            _hostedPlacementFactory = hostedPlacementFactory ?? throw new ArgumentNullException(nameof(hostedPlacementFactory));
            _engineeringSensorFactory = engineeringSensorFactory ?? throw new ArgumentNullException(nameof(engineeringSensorFactory));
            _spatialIndex = spatialIndex ?? throw new ArgumentNullException(nameof(spatialIndex));
        }

        /// <summary>
        /// Resolve the per-material thickness into the slab Z placement before any floor is created.
        /// Returns false with an <paramref name="error"/> message when the material cannot be used.
        /// </summary>
        public bool TryResolveMaterial(ref FloorGridParameters grid, out string error)
        {
            return _materials.ResolveMaterialParameters(ref grid, out error);
        }

        /// <summary>
        /// Create one chunk's worth of control output for a perimeter + grid params. Returns the
        /// number of successful create calls. Caller is responsible for tracking progress and
        /// aggregating across chunks.
        /// </summary>
        public int CreateFromPerimeter(RoomPerimeterData perimeter, FloorGridParameters grid)
        {
            // Sensors in light-flood mode return before the shared tail call. The light-flood
            // method applies the material itself on each of its returning paths.
            if (string.Equals(grid?.ControlType, "sensors", StringComparison.OrdinalIgnoreCase)
                && grid?.LightFloodMode == true)
            {
                // Light-flood sensors take their own path instead of the regular sensor grid.
                return CreateFromPerimeterSensorsLightFlood(perimeter, grid);
            }

            int created = string.Equals(grid?.ControlType, "sensors", StringComparison.OrdinalIgnoreCase)
                ? _sensorBuilder.CreateSensorControls(perimeter, grid)
                : _tessellator.CreateFloorsFromPerimeter(perimeter, grid);

            // A null grid gives a zero vertical offset here.
            return ApplyMaterialAndReturn(created, grid?.VerticalOffset ?? 0.0);
        }

        /// <summary>
        /// Light-flood sensors path.
        /// 1. Inset the room polygon by the wall gap (reduced by half the cell gap in reflex modes).
        /// 2. Register the detected columns as holes together with their centroids.
        /// 3. Detect the switch points (MS / CS); without any, fall back to the extra grid lines or
        ///    to the ordinary sensor path when LS accessories exist.
        /// 4. In reflex mode rebuild the cells from the switch and lamp cut lines; otherwise
        ///    tessellate around the switch points and emit through CreateSensorControlsFromCells.
        /// </summary>
        private int CreateFromPerimeterSensorsLightFlood(RoomPerimeterData perimeter, FloorGridParameters grid)
        {
            var room = _geometryExtractor.GetRoomPolygon(perimeter);
            // The polygon must have at least four points, which matches the four-point minimum
            // that column footprints are filtered by below.
            if (room == null || room.Count < 4)
                return 0;

            var mathInterface = _app?.Math;

            // Carve-recess offset: in reflex modes the wall gap is reduced by half the cell gap.
            bool isReflexMode = grid.TessellationMode == TessellationMode.ReflexProjection
                             || grid.TessellationMode == TessellationMode.ChebyshevVoronoi;
            // Example: WallGap 300 with Gap 200 in a reflex mode gives 300 - 100 = 200 mm. A Gap
            // larger than twice the WallGap clamps the offset to 0, which leaves the room uninset.
            double carveOffsetMm = isReflexMode
                ? Math.Max(0.0, grid.WallGap - grid.Gap / 2.0)
                : grid.WallGap;
            // Prefer the exact room inset; fall back to a plain inward offset of the room polygon.
            var roomInsetPolygon = mathInterface != null && carveOffsetMm > 0
                ? _geometryExtractor.GetRoomInsetPolygon(perimeter, carveOffsetMm, mathInterface, isReflexMode)
                : null;
            // Fallback order is exact inset, then inward offset, then the raw room. A zero offset
            // always keeps the raw room.
            var baseRoom = roomInsetPolygon
                ?? (carveOffsetMm > 0
                    ? PolygonOperations.OffsetPolygonInward(room, carveOffsetMm)
                    : room);
            // If the inset collapses the polygon below four points, generation falls back to the
            // original room rather than failing.
            if (baseRoom == null || baseRoom.Count < 4)
                baseRoom = room;

            // Columns are detected with the internal gap (falling back to the wall gap).
            double internalGap = grid.InternalGap ?? grid.WallGap;
            // Detection uses the full internal gap. Only the hole padding below is reduced in
            // reflex mode.
            var columFootprints = _columnEngine.DetectColumnsInsideRoom(perimeter, internalGap);
            // Reflex mode reduces the hole padding by half the cell gap.
            double effectiveInternalGap = isReflexMode && grid.Gap > 0.0
                ? Math.Max(0.0, internalGap - grid.Gap / 2.0)
                : internalGap;
            if (columFootprints != null && columFootprints.Count > 0)
            {
                // Holes are replaced only when at least one column is detected. Otherwise any
                // Holes already on the grid stay in place.
                grid.Holes = columFootprints
                    .Where(c => c?.OriginalPolygon != null && c.OriginalPolygon.Count >= 4)
                    .Select(c => effectiveInternalGap <= 0.0
                        ? c.OriginalPolygon
                        : PolygonOperations.OffsetPolygonOutward(c.OriginalPolygon, effectiveInternalGap))
                    .ToList();
                // Exact physical column centres.
                grid.HoleCentroids = columFootprints
                    .Where(c => c?.OriginalPolygon != null && c.OriginalPolygon.Count >= 4)
                    .Select(c => PolygonOperations.PolygonCentroid(c.OriginalPolygon))
                    .ToList();
            }

            // Detect the switch points (MS / CS labels).
            var detected = _sensorBuilder.DetectWiringAccessoriesWithMetadata(perimeter);
            // A null detection result becomes an empty list, which sends the method into the
            // no-switch branch.
            var switches = detected
                ?.Where(p => p != null && (string.Equals(p.Label, "MS", StringComparison.OrdinalIgnoreCase)
                                        || string.Equals(p.Label, "CS", StringComparison.OrdinalIgnoreCase)))
                .Select(p => (p.X, p.Y))
                .ToList()
                ?? new List<(double X, double Y)>();

            // No switch: in reflex mode build the cells from the extra grid lines alone; otherwise
            // use the ordinary sensor path when LS accessories are present.
            if (switches.Count == 0)
            {
                // This branch covers ReflexProjection only. ChebyshevVoronoi skips it even though
                // it counts as a reflex mode above.
                if (grid.ExtraGridLines != null && grid.ExtraGridLines.Count > 0
                    && grid.TessellationMode == TessellationMode.ReflexProjection)
                {
                    var extraCutLines = new List<ReflexCutLine>();
                    if (TessellationEngine.AppendExtraGridCutLines(
                        grid.ExtraGridLines, baseRoom, extraCutLines, grid.RotationDegrees) > 0)
                    {
                        // No switches or lamps exist on this path, so the control points come from
                        // the room alone.
                        var fvControlPoints = TessellationEngine.ResolveRebuildControlPoints(
                            baseRoom, null, null);
                        var fvCells = _tessellator.BuildTessellationFromCutLines(
                            baseRoom, extraCutLines, grid, fvControlPoints).Item1;
                        if (fvCells != null && fvCells.Count > 0)
                        {
                            int fvCreated = _sensorBuilder.CreateSensorControlsFromCells(
                                perimeter, fvCells, grid, columFootprints);
                            return ApplyMaterialAndReturn(fvCreated, grid.VerticalOffset);
                        }
                    }
                }
                // If no LS accessory exists either, the method returns 0 and creates nothing.
                var accWithMeta = _sensorBuilder.DetectWiringAccessoriesWithMetadata(perimeter);
                if (accWithMeta?.Any(p => p != null && string.Equals(p.Label, "LS", StringComparison.OrdinalIgnoreCase)) == true)
                    return ApplyMaterialAndReturn(_sensorBuilder.CreateSensorControls(perimeter, grid), grid?.VerticalOffset ?? 0.0);

                return 0;
            }

            if (grid.TessellationMode == TessellationMode.ReflexProjection)
            {
                // Reflex mode: collect the cut lines of the switch tessellation and of the lamp
                // tessellation, then rebuild the cells from both within the snap tolerance.
                if ((grid.SnapToLightTolerance > 0.0 || (grid.ExtraGridLines?.Count ?? 0) > 0))
                {
                    var switchCutLines = new List<ReflexCutLine>();
                    // The cells returned here are discarded; the call runs only to fill
                    // switchCutLines.
                    _tessellator.BuildTessellation(baseRoom, switches, grid, null, switchCutLines);
                    var lampCutLines = new List<ReflexCutLine>();
                    var lights = _spatialIndex.DetectLightingFixturesInsideRoom(perimeter);
                    if (lights != null && lights.Count > 0)
                    {
                        // Without detected lamps, lampCutLines stays empty and the rebuild relies
                        // on the switch and extra lines alone.
                        _tessellator.BuildTessellation(baseRoom, lights, grid, null, lampCutLines);
                    }
                    var (cells, _, lampSeamCount, _) = _tessellator.TryRebuildFromSensorLightCutLines(
                        baseRoom, switchCutLines, lampCutLines,
                        grid.ExtraGridLines,
                        grid, switches, lights,
                        Math.Max(0.0, grid.SnapToLightTolerance));
                    // Rebuilt cells are accepted only if some seam came from the switches or the
                    // lamps. Otherwise execution falls through to the plain switch tessellation.
                    if (cells != null && cells.Count > 0
                        && (switchCutLines.Count > 0 || lampSeamCount > 0))
                    {
                        int countX = _sensorBuilder.CreateSensorControlsFromCells(
                            perimeter, cells, grid, columFootprints);
                        return ApplyMaterialAndReturn(countX, grid.VerticalOffset);
                    }
                }
            }

            // This is the fallback for ChebyshevVoronoi, for the non-reflex modes and for a
            // rebuild that produced nothing.
            var cellVertices = _tessellator.BuildTessellation(baseRoom, switches, grid, null, null);
            cellVertices = _tessellator.ApplyExtraGridLinesToCells(
                baseRoom, switches, grid, cellVertices, null);
            if (cellVertices == null || cellVertices.Count == 0)
                return 0;

            int created = _sensorBuilder.CreateSensorControlsFromCells(
                perimeter, cellVertices, grid, columFootprints);
            return ApplyMaterialAndReturn(created, grid.VerticalOffset);
        }

        /// <summary>
        /// Create output from explicit user cells. Keeps the same materialization / vertical-offset
        /// pipeline as a normal single-room generation so the result is indistinguishable from the
        /// auto path.
        /// </summary>
        public int CreateFromExplicitCells(
            RoomPerimeterData perimeter,
            List<(List<(double X, double Y)> Points, List<List<(double X, double Y)>> Holes)> cells,
            FloorGridParameters grid)
        {
            if (string.Equals(grid?.ControlType, "sensors", StringComparison.OrdinalIgnoreCase))
            {
                if (cells == null || cells.Count == 0)
                    return 0;
                var cellVertices = cells
                    .Select(c => c.Points)
                    .Where(o => o != null && o.Count >= 3)
                    .ToList();
                if (cellVertices.Count == 0)
                    return 0;
                // The explicit cell path also passes the structural columns so they are treated as holes.
                double internalGap = grid?.InternalGap ?? grid?.WallGap ?? 0.0;
                var columFootprints = _columnEngine.DetectColumnsInsideRoom(perimeter, internalGap);
                int countg = _sensorBuilder.CreateSensorControlsFromCells(perimeter, cellVertices, grid, columFootprints, isExplicitUserCells: true);
                return ApplyMaterialAndReturn(countg, grid?.VerticalOffset ?? 0.0);
            }

            int count = _tessellator.CreateFloorsFromExplicitCells(perimeter, cells, grid);
            return ApplyMaterialAndReturn(count, grid?.VerticalOffset ?? 0.0);
        }

        public record EngineeringLightsResult(
            int Count,
            List<EngineeringHostedPlacementFactory.CreatedHostedPlacement> Created,
            List<(double X, double Y)> Centers,
            List<List<Line3DGeometryExtractor.LineSegment3D>> Clusters);

        /// <summary>
        /// Extract clustered 3D line sources from the selected Renga model objects and place
        /// hosted lighting fixtures at their centroids.
        /// </summary>
        public EngineeringLightsResult CreateEngineeringLights(
            IApplication app,
            JToken data,
            int[] selectionIds,
            int selectedFloorId)
        {
            var (centers, clusters) = _line3DExtractor.ExtractClustersAndCentroidsFromIds(
                app, selectionIds ?? Array.Empty<int>(), 50.0);

            if (centers == null || centers.Count == 0)
            {
                return new EngineeringLightsResult(
                    0,
                    null,
                    new List<(double X, double Y)>(),
                    new List<List<Line3DGeometryExtractor.LineSegment3D>>());
            }

            // Missing JSON keys fall back to 0, and a fixture style of 0 then yields no
            // placements.
            int levelId = data?["levelId"]?.Value<int>() ?? 0;
            double verticalOffsetMm = data?["verticalOffsetMm"]?.Value<double>() ?? 0.0;
            // A missing flag counts as true, so the 5 mm is added by default. Example: an offset
            // of 100 becomes 105.
            double effectiveOffsetMm = (data?["addSlabThicknessToOffset"]?.Value<bool>() ?? true)
                ? verticalOffsetMm + 5.0
                : verticalOffsetMm;
            int fixtureStyleId = data?["lightingFixtureStyleId"]?.Value<int>() ?? 0;
            bool useSelectedSurfaceX = data?["useSelectedSurface"]?.Value<bool>() ?? false;
            var lightSpec = EngineeringHostedPlacementSpecs.LightingFixture(fixtureStyleId);

            var created = CreateEngineeringHostedFromCentroids(
                centers,
                levelId,
                effectiveOffsetMm,
                useSelectedSurfaceX,
                selectedFloorId,
                lightSpec);

            return new EngineeringLightsResult(created.Count, created, centers, clusters);
        }

        /// <summary>
        /// Extract cluster centroids from the selected Renga model objects and place
        /// engineering sensors at each. Mirrors the lights branch but uses
        /// <c>electricalInstallationStyleId</c> and a wiring-accessory spec.
        /// </summary>
        public int CreateEngineeringSensors(
            IApplication app,
            JToken data,
            int[] selectionIds)
        {
            var centers = _line3DExtractor.ExtractClusterCentroidsFromIds(
                app, selectionIds ?? Array.Empty<int>(), 50.0);

            if (centers == null || centers.Count == 0)
                return 0;

            int levelId = data?["levelId"]?.Value<int>() ?? 0;
            double verticalOffsetMm = data?["verticalOffsetMm"]?.Value<double>() ?? 0.0;
            double effectiveOffsetMm = (data?["addSlabThicknessToOffset"]?.Value<bool>() ?? true)
                ? verticalOffsetMm + 5.0
                : verticalOffsetMm;
            // The first style key present wins, in the order given.
            int styleId = data?["electricalInstallationStyleId"]?.Value<int>()
                       ?? data?["lightingFixtureStyleId"]?.Value<int>()
                       ?? data?["engineeringSensorsFixtureStyleId"]?.Value<int>()
                       ?? 0; // explicit checked style id; no default sensor fixture
            bool useSelectedSurfaceSensors = data?["useSelectedSurface"]?.Value<bool>() ?? false;
            // Unlike the lights path, the selected floor is read from the JSON and not taken as a
            // parameter.
            int selectedFloorIdSensors = data?["selectedFloorId"]?.Value<int>() ?? 0;

            // Returning here skips extraction work in the placement helper, which would reject a
            // style id of 0 anyway.
            if (styleId <= 0)
                return 0;

            var sensorSpec = EngineeringHostedPlacementSpecs.WiringAccessory(styleId);

            var created = CreateEngineeringHostedFromCentroids(
                centers,
                levelId,
                effectiveOffsetMm,
                useSelectedSurfaceSensors,
                selectedFloorIdSensors,
                sensorSpec);

            return created.Count;
        }

        private List<EngineeringHostedPlacementFactory.CreatedHostedPlacement> CreateEngineeringHostedFromCentroids(
            IReadOnlyList<(double X, double Y)> centers,
            int levelId,
            double effectiveOffsetMm,
            bool useSelectedSurface,
            int selectedFloorId,
            EngineeringHostedPlacementSpec spec)
        {
            if (centers == null || centers.Count == 0 || spec.StyleId <= 0)
                return new List<EngineeringHostedPlacementFactory.CreatedHostedPlacement>();

            // Hosting on an existing floor ignores the effective offset and passes 0.0.
            if (useSelectedSurface && selectedFloorId > 0)
            {
                return _hostedPlacementFactory.CreateHostedBatchOnExistingFloor(
                    centers,
                    selectedFloorId,
                    levelId,
                    0.0,
                    spec);
            }

            // Without a selected surface, one slab is created per centre to host the fixture.
            var floors = _hostedPlacementFactory.CreateSlabsBatch(
                centers,
                levelId,
                effectiveOffsetMm);

            if (floors.Count == 0)
                return new List<EngineeringHostedPlacementFactory.CreatedHostedPlacement>();

            // Apply material and offsets to the new slabs, then create hosted placements on them
            _floorFactory.ApplyMaterialAndOffsetsInOneOperation(
                _app.Project.Model,
                _floorFactory.BatchCreatedFloorIds,
                _floorFactory.BatchCreatedOpeningIds,
                effectiveOffsetMm,
                0, // material id not applied for engineering fixtures (use plugin defaults)
                new Dictionary<int, int>());

            return _hostedPlacementFactory.CreateHostedBatchOnSlabs(
                floors,
                levelId,
                effectiveOffsetMm,
                spec);
        }

        /// <summary>
        /// Flush the deferred material + offset post-processing for the current batch (if any)
        /// and return the supplied count. Centralised so every stage caller (perimeter, explicit
        /// cells) ends with the slabs wearing the chosen material.
        /// </summary>
        public int ApplyMaterialAndReturn(int count, double verticalOffsetMm)
        {
            // If the flag is true, material/offset have already been applied across the whole
            // material group and the per-chunk flush must be skipped to avoid double-applying.
            bool alreadyApplied = _floorFactory.PostProcessingAlreadyApplied;

            // Post-processing runs only when this chunk created something, the factory still holds
            // batch floor ids and no group-wide pass has already run. Dropping any of these guards
            // would either flush an empty batch or apply the material and offset to the same slabs
            // twice.
            if (count > 0 && _floorFactory.BatchCreatedFloorIds.Count > 0 && !alreadyApplied)
            {
                // The per-floor override map travels with the floor / opening id sets, so the
                // deferred flush applies per-slab material in the same pass.
                var perFloorMaterialOverrides = new Dictionary<int, int>(
                    _floorFactory.PendingMaterialOverrides ?? new Dictionary<int, int>());
                _floorFactory.ApplyMaterialAndOffsetsInOneOperation(
                    _app.Project.Model,
                    _floorFactory.BatchCreatedFloorIds,
                    _floorFactory.BatchCreatedOpeningIds,
                    verticalOffsetMm,
                    _floorFactory.PendingMaterialId,
                    perFloorMaterialOverrides);
            }
            // Always reset the flag at the end of a chunk so the next slab batch starts clean.
            _floorFactory.PostProcessingAlreadyApplied = false;

            return count;
        }
    }
}
