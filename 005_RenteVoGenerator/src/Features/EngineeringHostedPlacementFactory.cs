/*
 * Creates Renga model objects: small rectangular slabs at plan points, and engineering objects
 * (lighting fixtures, wiring accessories) hosted on floors. A typical two-step use calls
 * CreateSlabsBatch to make one slab per point, then passes its result to CreateHostedBatchOnSlabs
 * to put one hosted object on each slab. CreateHostedBatchOnExistingFloor instead places every
 * point on one existing floor. Each batch runs inside one undo operation when the project supplies
 * one; an exception rolls it back and is rethrown. Single items that fail only return 0 and are
 * left out of the result. CreateSlabsBatch clears the floor factory's batch lists first, and
 * CreateSlabOnly adds each new slab id to them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Renga;
using RenteVo.Generator.BIM;
using RenteVo.Generator.Models;
using NLog;

namespace RenteVo.Generator.Features
{
    /// <summary>
    /// Describes what to create: the Renga entity type, the style id, and an optional parameter id
    /// that CreateHostedOnFloor also sets to the style id after the object exists.
    /// </summary>
    public readonly record struct EngineeringHostedPlacementSpec(Guid EntityTypeId, int StyleId, Guid? StyleParameterId = null);

    public static class EngineeringHostedPlacementSpecs
    {
        /// <summary>
        /// Parameter id that CreateHostedOnFloor sets to the style id on each created lighting
        /// fixture, when the object has that parameter.
        /// </summary>
        private static readonly Guid GuidLightingFixtureStyleId = new Guid("3772a612-ccda-4ea0-aeb7-318c9265bf5d");

        public static EngineeringHostedPlacementSpec LightingFixture(int styleId)
        {
            return new EngineeringHostedPlacementSpec(
                EntityTypes.LightingFixture,
                styleId,
                GuidLightingFixtureStyleId);
        }

        /// <summary>
        /// No style parameter id is given, so the style is applied only through the creation
        /// arguments' StyleId.
        /// </summary>
        public static EngineeringHostedPlacementSpec WiringAccessory(int styleId)
        {
            return new EngineeringHostedPlacementSpec(
                EntityTypes.WiringAccessory,
                styleId);
        }
    }

    public class EngineeringHostedPlacementFactory
    {
        /// <summary>
        /// SourceIndex is the position in the caller's input list, so entries that failed and were
        /// skipped do not shift the indices of the rest. FixtureId is another name for HostedId.
        /// </summary>
        public record CreatedHostedPlacement(int SourceIndex, int FloorId, int HostedId, double CenterX, double CenterY)
        {
            public int FixtureId => HostedId;
        }

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly IApplication _app;
        private readonly FloorObjectFactory _floorFactory;
        private readonly PolygonContourProcessor _contourProcessor;
        /// <summary>
        /// Id of the thickness parameter. ResolveHostLowerThicknessMm reads it when the layered
        /// material gives no positive total.
        /// </summary>
        private static readonly Guid GuidFloorThickness = new Guid("f2712442-b9df-44fe-ac7b-c3524342c804");

        public EngineeringHostedPlacementFactory(
            IApplication app,
            FloorObjectFactory floorFactory,
            PolygonContourProcessor contourProcessor)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            _floorFactory = floorFactory ?? throw new ArgumentNullException(nameof(floorFactory));
            _contourProcessor = contourProcessor ?? throw new ArgumentNullException(nameof(contourProcessor));
        }

        /// <summary>
        /// Sums the layers from baseLayerIndex to the end, skipping any value that is non-finite or
        /// not positive. Example: [10, 200, NaN, 20] with base 1 gives 200 + 20 = 220. A null list,
        /// a negative index or an index past the end gives 0.
        /// </summary>
        internal static double SumLayerThicknessFromBase(IReadOnlyList<double>? layerThicknesses, int baseLayerIndex)
        {
            if (layerThicknesses == null
                || baseLayerIndex < 0
                || baseLayerIndex >= layerThicknesses.Count)
            {
                return 0;
            }

            double total = 0;
            for (int i = baseLayerIndex; i < layerThicknesses.Count; i++)
            {
                double thicknessMm = layerThicknesses[i];
                if (double.IsFinite(thicknessMm) && thicknessMm > 0)
                {
                    total += thicknessMm;
                }
            }

            return total;
        }

        /// <summary>
        /// Returns the host's thickness in mm from its base layer down, or 0 when unknown. It tries
        /// the layered material first, then the thickness parameter, and logs any read failure at
        /// debug level.
        /// </summary>
        private double ResolveHostLowerThicknessMm(IModelObject? host)
        {
            if (host == null)
            {
                return 0;
            }

            try
            {
                if (host is IObjectWithLayeredMaterial layered && layered.HasLayeredMaterial())
                {
                    var lm = _app.Project.LayeredMaterialManager.GetLayeredMaterial(layered.LayeredMaterialId);
                    if (lm?.Layers != null)
                    {
                        var layerCollection = lm.Layers;
                        var layerThicknesses = new List<double>(layerCollection.Count);
                        for (int i = 0; i < layerCollection.Count; i++)
                        {
                            // A missing layer is stored as 0 rather than skipped, so list
                            // positions stay aligned with BaseLayerIndex.
                            layerThicknesses.Add(layerCollection.Get(i)?.Thickness ?? 0);
                        }

                        double total = SumLayerThicknessFromBase(layerThicknesses, lm.BaseLayerIndex);
                        // A total of 0 is not returned. It falls through to the thickness
                        // parameter, which is the second source.
                        if (total > 0)
                        {
                            return total;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "ResolveHostLowerThicknessMm layered material read failed host={0}", host.Id);
            }

            try
            {
                // Reached when the host has no layered material, when reading it threw, or when
                // its layers summed to 0.
                var param = host.GetParameters()?.Get(GuidFloorThickness);
                if (param == null)
                {
                    return 0;
                }

                // An integer-typed parameter is read with GetIntValue and widened to double. Other
                // types are read as double.
                double value = param.ValueType == ParameterValueType.ParameterValueType_Int
                    ? param.GetIntValue()
                    : param.GetDoubleValue();
                // Negative, zero or non-finite values become 0, which callers treat as thickness
                // unavailable.
                return double.IsFinite(value) && value > 0 ? value : 0;
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "ResolveHostLowerThicknessMm thickness parameter read failed host={0}", host.Id);
                return 0;
            }
        }

        /// <summary>
        /// Creates one rectangular floor centered on the point, 5.0 thick, with size argument 50.0
        /// and no material, at the given level. It returns the new id, or 0 on a missing model, a
        /// non-positive level, null import data, failed creation or any exception. It opens no
        /// operation of its own, so the caller controls undo grouping.
        /// </summary>
        public int CreateSlabOnly(double centerX, double centerY, int levelId, double verticalOffsetMm)
        {
            IModel? model = _app?.Project?.Model;
            if (model == null)
            {
                return 0;
            }

            if (levelId <= 0)
            {
                return 0;
            }

            try
            {
                var parameters = new FloorParameters
                {
                    Thickness = 5.0,
                    VerticalOffset = verticalOffsetMm,
                    MaterialId = 0,
                    RoundingRadius = 0.0
                };

                var importData = PolygonContourProcessor.CreateRectFloorImportData(
                    centerX, centerY, 50.0, parameters);

                if (importData == null)
                {
                    return 0;
                }

                int floorId = _floorFactory.CreateFloorObjectInternal(
                    model,
                    importData,
                    levelId,
                    out IModelObject _,
                    false);

                if (floorId <= 0)
                {
                    return 0;
                }

                // Added only after a successful creation, so the batch list holds only ids of
                // slabs that exist.
                _floorFactory.BatchCreatedFloorIds.Add(floorId);
                return floorId;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "CreateSlabOnly failed");
                return 0;
            }
        }

        /// <summary>
        /// Creates one object of spec's entity type hosted on floorId and returns its id, or 0 on
        /// invalid input or failure. The origin Z is the negated host thickness, and the z axis
        /// points down (0, 0, -1). Example: a host thickness of 220 gives origin (centerX, centerY,
        /// -220).
        /// </summary>
        public int CreateHostedOnFloor(
            int floorId,
            double centerX,
            double centerY,
            int levelId,
            double verticalOffsetMm,
            EngineeringHostedPlacementSpec spec,
            double hostLowerThicknessMm)
        {
            IModel? model = _app?.Project?.Model;
            if (model == null)
            {
                return 0;
            }

            if (floorId <= 0)
            {
                return 0;
            }

            if (spec.StyleId <= 0)
            {
                return 0;
            }

            try
            {
                // Math.Max turns a negative thickness into 0, so the origin never rises above Z =
                // 0.
                double originZ = -Math.Max(0.0, hostLowerThicknessMm);
                var args = model.CreateNewEntityArgs();
                args.TypeId = spec.EntityTypeId;
                args.HostObjectId = floorId;
                args.StyleId = spec.StyleId;

                args.Placement3D = new Placement3D
                {
                    Origin = new Point3D { X = centerX, Y = centerY, Z = originZ },
                    xAxis = new Vector3D { X = 1, Y = 0, Z = 0 },
                    zAxis = new Vector3D { X = 0, Y = 0, Z = -1 }
                };

                IModelObject obj = model.CreateObject(args);
                if (obj == null)
                {
                    return 0;
                }

                // The object already exists at this point. A failure setting the style parameter
                // is ignored, so the id is still returned.
                try
                {
                    var parameters = obj.GetParameters();
                    if (spec.StyleParameterId is Guid styleParamId)
                    {
                        if (parameters != null && parameters.Contains(styleParamId))
                        {
                            parameters.Get(styleParamId).SetIntValue(spec.StyleId);
                        }
                    }
                }
                catch
                {
                }

                return obj.Id;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex,
                    "CreateHostedOnFloor failed entityType={0} styleId={1}",
                    spec.EntityTypeId,
                    spec.StyleId);
                return 0;
            }
        }

        /// <summary>
        /// Creates one slab per center and returns the index, floor id and center of each success,
        /// in input order. Empty input, no model or a non-positive level returns an empty list.
        /// Unlike the other batch methods, this one resets shared factory state before it starts.
        /// </summary>
        public List<(int Index, int FloorId, double CenterX, double CenterY)> CreateSlabsBatch(
            IReadOnlyList<(double CenterX, double CenterY)> centers,
            int levelId,
            double verticalOffsetMm)
        {
            var slabs = new List<(int Index, int FloorId, double CenterX, double CenterY)>();
            if (centers == null || centers.Count == 0)
            {
                return slabs;
            }

            IModel? model = _app?.Project?.Model;
            if (model == null)
            {
                return slabs;
            }

            if (levelId <= 0)
            {
                return slabs;
            }

            // The lists are cleared before any slab is created, so afterwards BatchCreatedFloorIds
            // holds only this batch's slabs.
            _floorFactory.BatchCreatedFloorIds.Clear();
            _floorFactory.BatchCreatedOpeningIds.Clear();
            _floorFactory.ResetPendingNoMaterialFallback();

            // With an operation, every slab lands in one undo step. Without one, the same loop
            // runs directly against the model.
            IOperation? operation = _app.Project?.CreateOperationWithUndo(model.Id);
            if (operation != null)
            {
                operation.Start();
                try
                {
                    for (int i = 0; i < centers.Count; i++)
                    {
                        var (centerX, centerY) = centers[i];
                        int floorId = CreateSlabOnly(centerX, centerY, levelId, verticalOffsetMm);
                        if (floorId > 0)
                        {
                            slabs.Add((i, floorId, centerX, centerY));
                        }
                    }

                    // Apply runs only once the loop has finished. Slabs that returned 0 do not
                    // abort the batch; only an exception reaches the rollback.
                    operation.Apply();
                }
                catch
                {
                    // A failed rollback is only logged, so the original exception is still the one
                    // rethrown by throw.
                    try { operation.Rollback(); } catch (Exception ex) { _logger.Warn(ex, "Rollback failed"); }
                    throw;
                }
            }
            else
            {
                for (int i = 0; i < centers.Count; i++)
                {
                    var (centerX, centerY) = centers[i];
                    int floorId = CreateSlabOnly(centerX, centerY, levelId, verticalOffsetMm);
                    if (floorId > 0)
                    {
                        slabs.Add((i, floorId, centerX, centerY));
                    }
                }
            }

            return slabs;
        }

        /// <summary>
        /// Places one hosted object per pending slab, keeping each entry's SourceIndex. The input
        /// is shaped like CreateSlabsBatch's result. Entries whose creation returns 0 are left out.
        /// </summary>
        public List<CreatedHostedPlacement> CreateHostedBatchOnSlabs(
            IReadOnlyList<(int SourceIndex, int FloorId, double CenterX, double CenterY)> pending,
            int levelId,
            double verticalOffsetMm,
            EngineeringHostedPlacementSpec spec)
        {
            var placed = new List<CreatedHostedPlacement>();
            if (pending == null || pending.Count == 0)
            {
                return placed;
            }

            IModel? model = _app?.Project?.Model;
            if (model == null)
            {
                return placed;
            }

            if (spec.StyleId <= 0)
            {
                return placed;
            }

            // Thicknesses are read for all floors before the operation starts. The dictionary is
            // keyed by floor id, so a repeated floor is simply read again and overwritten.
            var objects = model.GetObjects();
            var thicknessByFloorId = new Dictionary<int, double>();
            foreach (var (_, floorId, _, _) in pending)
            {
                var floorObj = objects?.GetById(floorId);
                double lowerThickness = ResolveHostLowerThicknessMm(floorObj);
                thicknessByFloorId[floorId] = lowerThickness;
                // A thickness of 0 (floor not found or unreadable) is only logged. The object is
                // still placed, with origin Z = 0.
                if (lowerThickness <= 0)
                {
                    _logger.Warn(
                        "CreateHostedBatchOnSlabs: host thickness unavailable floor={0}; using originZ=0",
                        floorId);
                }
            }

            IOperation? operation = _app.Project?.CreateOperationWithUndo(model.Id);
            if (operation != null)
            {
                operation.Start();
                try
                {
                    foreach (var (sourceIndex, floorId, centerX, centerY) in pending)
                    {
                        // The dictionary lookup cannot miss, because the loop above added every
                        // pending floor id.
                        int hostedId = CreateHostedOnFloor(
                            floorId,
                            centerX,
                            centerY,
                            levelId,
                            verticalOffsetMm,
                            spec,
                            thicknessByFloorId[floorId]);
                        if (hostedId > 0)
                        {
                            placed.Add(new CreatedHostedPlacement(sourceIndex, floorId, hostedId, centerX, centerY));
                        }
                    }

                    operation.Apply();
                }
                catch
                {
                    try { operation.Rollback(); } catch (Exception ex) { _logger.Warn(ex, "Rollback failed"); }
                    throw;
                }
            }
            else
            {
                // Fallback when the project gives no operation: the same placement, applied
                // directly with no undo grouping or rollback.
                foreach (var (sourceIndex, floorId, centerX, centerY) in pending)
                {
                    int hostedId = CreateHostedOnFloor(
                        floorId,
                        centerX,
                        centerY,
                        levelId,
                        verticalOffsetMm,
                        spec,
                        thicknessByFloorId[floorId]);
                    if (hostedId > 0)
                    {
                        placed.Add(new CreatedHostedPlacement(sourceIndex, floorId, hostedId, centerX, centerY));
                    }
                }
            }

            return placed;
        }

        /// <summary>
        /// Places one hosted object at each center on a single existing floor. SourceIndex is the
        /// center's position in the list. The host is checked to exist and to be a Floor before
        /// anything is created.
        /// </summary>
        public List<CreatedHostedPlacement> CreateHostedBatchOnExistingFloor(
            IReadOnlyList<(double CenterX, double CenterY)> centers,
            int floorId,
            int levelId,
            double verticalOffsetMm,
            EngineeringHostedPlacementSpec spec)
        {
            var placed = new List<CreatedHostedPlacement>();
            if (centers == null || centers.Count == 0)
            {
                return placed;
            }

            if (floorId <= 0 || spec.StyleId <= 0)
            {
                return placed;
            }

            IModel? model = _app?.Project?.Model;
            if (model == null)
            {
                return placed;
            }

            IModelObject? hostFloor = model.GetObjects()?.GetById(floorId);
            // Any other object type, or an id not in the model, returns an empty list without
            // opening an operation.
            if (hostFloor == null || hostFloor.ObjectType != EntityTypes.Floor)
            {
                return placed;
            }

            // Resolved once for the whole batch, since every object shares the same host.
            double hostLowerThicknessMm = ResolveHostLowerThicknessMm(hostFloor);
            if (hostLowerThicknessMm <= 0)
            {
                _logger.Warn(
                    "CreateHostedBatchOnExistingFloor: host thickness unavailable floor={0}; using originZ=0",
                    floorId);
            }

            // The stopwatch covers the whole operation, including Apply, and its time goes into
            // the summary log.
            var totalStopwatch = Stopwatch.StartNew();
            IOperation? operation = _app.Project?.CreateOperationWithUndo(model.Id);
            if (operation != null)
            {
                operation.Start();
                try
                {
                    for (int i = 0; i < centers.Count; i++)
                    {
                        var (centerX, centerY) = centers[i];
                        int hostedId = CreateHostedOnFloor(
                            floorId,
                            centerX,
                            centerY,
                            levelId,
                            verticalOffsetMm,
                            spec,
                            hostLowerThicknessMm);
                        if (hostedId > 0)
                        {
                            placed.Add(new CreatedHostedPlacement(i, floorId, hostedId, centerX, centerY));
                        }
                    }

                    operation.Apply();
                }
                catch
                {
                    try { operation.Rollback(); } catch (Exception ex) { _logger.Warn(ex, "Rollback failed"); }
                    throw;
                }
            }
            else
            {
                // Fallback when no operation is available: objects are created directly, so a
                // thrown exception leaves earlier ones in place.
                for (int i = 0; i < centers.Count; i++)
                {
                    var (centerX, centerY) = centers[i];
                    int hostedId = CreateHostedOnFloor(
                        floorId,
                        centerX,
                        centerY,
                        levelId,
                        verticalOffsetMm,
                        spec,
                        hostLowerThicknessMm);
                    if (hostedId > 0)
                    {
                        placed.Add(new CreatedHostedPlacement(i, floorId, hostedId, centerX, centerY));
                    }
                }
            }

            totalStopwatch.Stop();
            // Computed with the same formula as in CreateHostedOnFloor, so the logged originZ
            // matches what was used for each object.
            double originZMm = -Math.Max(0.0, hostLowerThicknessMm);
            // count is the number of centers requested and created is the number that succeeded,
            // so a gap between them shows items that returned 0.
            _logger.Info(
                "EngineeringHostedPlacementFactory.CreateHostedBatchOnExistingFloor floor={0} count={1} created={2} hostThicknessMm={3:F1} originZ={4:F1} elapsedMs={5}",
                floorId,
                centers.Count,
                placed.Count,
                hostLowerThicknessMm,
                originZMm,
                totalStopwatch.ElapsedMilliseconds);

            return placed;
        }
    }
}
