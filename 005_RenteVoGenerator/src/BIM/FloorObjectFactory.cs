using System.Text.Json;
using NLog;
using Renga;
using RenteVo.Generator.Materials;
using RenteVo.Generator.Models;

namespace RenteVo.Generator.BIM
{
    /// <summary>
    /// Floor writer: builds the host curve of a baseline, creates floor slabs (in an operation of
    /// its own unless the caller holds one), cuts openings into them and applies material and
    /// vertical offset to a batch in one operation. Created ids are kept by the callers in
    /// BatchCreatedFloorIds / BatchCreatedOpeningIds.
    /// </summary>
    public class FloorObjectFactory
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly Guid GuidVerticalOffset = new Guid("337fd89b-763e-46dc-b1a9-7aecb253adbf");
        private static readonly Guid GuidRoundingRadius = new Guid("3b97850d-d3ea-4a2d-91ff-0bc572d8795d");

        private readonly IApplication _app;
        private readonly MaterialResolver _materials;

        public FloorObjectFactory(IApplication app, MaterialResolver materials)
        {
            _app = app;
            _materials = materials;
        }

        public List<int> BatchCreatedFloorIds { get; } = new List<int>();
        private readonly List<int> _lastCreationIds = new List<int>();
        public List<int> BatchCreatedOpeningIds { get; } = new List<int>();
        /// <summary>Material applied to the next batch (0 = keep the style's)</summary>
        public int PendingMaterialId { get; set; }
        /// <summary>Per-floor material ids for the next batch</summary>
        public Dictionary<int, int> PendingMaterialOverrides { get; set; } = new Dictionary<int, int>();
        /// <summary>Set when a batch's material and offsets were already applied</summary>
        public bool PostProcessingAlreadyApplied { get; set; }

        /// <summary>
        /// Takes back the last creation, its floors and openings and the material pass applied to
        /// them: they are deleted in one operation and the batch lists are emptied. False when the
        /// batch is empty or nothing could be deleted.
        /// </summary>
        public bool UndoTwoSteps()
        {
            var model = _app?.Project?.Model;
            var ids = BatchCreatedOpeningIds.Concat(BatchCreatedFloorIds).Concat(_lastCreationIds).Distinct().ToList();
            if (model == null || ids.Count == 0) return false;
            var objects = model.GetObjects();
            var op = _app.Project.CreateOperation();
            op.Start();
            int deleted = 0;
            try
            {
                foreach (var id in ids)
                {
                    if (objects.GetById(id) == null) continue;
                    model.DeleteObjectById(id);
                    deleted++;
                }
                op.Apply();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "UndoTwoSteps failed");
                op.Rollback();
                return false;
            }
            BatchCreatedFloorIds.Clear();
            BatchCreatedOpeningIds.Clear();
            _lastCreationIds.Clear();
            return deleted > 0;
        }

        public void ResetPendingNoMaterialFallback()
        {
            PendingMaterialId = 0;
            PendingMaterialOverrides = new Dictionary<int, int>();
            PostProcessingAlreadyApplied = false;
        }

        /// <summary>
        /// Host curve of the baseline: one segment as it is, several as a composite curve. With
        /// closeCurve a gap between the last end and the first start is closed by a line; with
        /// joinGaps every gap between consecutive segments is.
        /// </summary>
        public ICurve2D BuildCurve(IMath math, BaselineCurve curve, bool closeCurve, bool joinGaps)
        {
            if (math == null || curve?.Segments == null || curve.Segments.Count == 0) return null;
            var parts = new List<ICurve2D>();
            Point2D? last = null;
            foreach (var seg in curve.Segments)
            {
                var c = BuildSegment(math, seg);
                if (c == null) continue;
                if (joinGaps && last.HasValue && Dist(last.Value, c.GetBeginPoint()) > 1e-6)
                    parts.Add(math.CreateLineSegment2D(last.Value, c.GetBeginPoint()));
                parts.Add(c);
                last = c.GetEndPoint();
            }
            if (parts.Count == 0) return null;
            var first = parts[0].GetBeginPoint();
            if (closeCurve && Dist(last.Value, first) > 1e-6)
                parts.Add(math.CreateLineSegment2D(last.Value, first));
            return parts.Count == 1 ? parts[0] : math.CreateCompositeCurve2D(parts.ToArray());
        }

        private static double Dist(Point2D a, Point2D b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        private static Point2D P(BaselinePoint2D p) => new Point2D { X = p.X, Y = p.Y };

        private static ICurve2D BuildSegment(IMath math, BaselineSegment seg)
        {
            if (seg == null || seg.Geometry.ValueKind != JsonValueKind.Object) return null;
            if (string.Equals(seg.Type, "arc", StringComparison.OrdinalIgnoreCase))
            {
                var arc = JsonSerializer.Deserialize<ArcSegment>(seg.Geometry);
                if (arc == null || arc.Radius <= 1e-9) return null;
                return math.CreateArc2DByCenterStartEndPoints(P(arc.Center), P(arc.Start), P(arc.End),
                    string.Equals(arc.Direction, "clockwise", StringComparison.OrdinalIgnoreCase));
            }
            var line = JsonSerializer.Deserialize<LineSegment>(seg.Geometry);
            if (line == null || Math.Abs(line.Start.X - line.End.X) + Math.Abs(line.Start.Y - line.End.Y) < 1e-9) return null;
            return math.CreateLineSegment2D(P(line.Start), P(line.End));
        }

        public int CreateFloorObjectInternal(IModel model, FloorImportData data, int? levelId)
            => CreateFloorObjectInternal(model, data, levelId, out _);

        /// <summary>
        /// Creates one floor on the level from data (or curveOverride) with its thickness and
        /// offsets; returns its id, 0 on failure. Without skipInternalCommit and outside an
        /// operation it runs in an operation of its own; otherwise in the caller's.
        /// </summary>
        public int CreateFloorObjectInternal(IModel model, FloorImportData data, int? levelId, out IModelObject floorObject,
            bool avoidIntersections = false, Placement3D? placement = null, ICurve2D curveOverride = null, bool skipInternalCommit = false)
        {
            floorObject = null;
            var curve = curveOverride ?? BuildCurve(_app.Math, data?.BaselineCurve, true, true);
            if (model == null || curve == null) return 0;
            // Inside the caller's operation (or when told to) no operation of its own is started
            var op = skipInternalCommit || _app.Project.HasActiveOperation() ? null : _app.Project.CreateOperationWithUndo(model.Id);
            try
            {
                op?.Start();
                var args = model.CreateNewEntityArgs();
                args.TypeId = EntityTypes.Floor;
                var level = levelId > 0 ? model.GetObjects().GetById(levelId.Value) : null;
                var origin = (level as ILevelObject)?.GetPlacement()?.Origin ?? default;
                args.Placement3D = placement ?? new Placement3D
                {
                    Origin = origin,
                    xAxis = new Vector3D { X = 1 },
                    zAxis = new Vector3D { Z = 1 },
                };
                args.HostObjectId = level?.Id ?? 0;
                floorObject = model.CreateObject(args);
                if (floorObject == null) { op?.Rollback(); return 0; }
                if (!(floorObject.GetInterfaceByName("IBaseline2DObject") is IBaseline2DObject baseline))
                {
                    op?.Rollback();
                    return 0;
                }
                baseline.SetBaselineInCS(new Placement2D { xAxis = new Vector2D { X = 1 } }, curve);
                var fp = data?.FloorParameters;
                if (fp != null)
                {
                    var pc = floorObject.GetParameters();
                    SetParam(pc, MaterialParameterIds.Thickness, fp.Thickness);
                    SetParam(pc, GuidVerticalOffset, fp.VerticalOffset);
                    SetParam(pc, GuidRoundingRadius, fp.RoundingRadius);
                    if (fp.MaterialId > 0) SetParam(pc, MaterialParameterIds.StyleLayeredMaterial, fp.MaterialId);
                }
                op?.Apply();
                // The first floor of a creation (its callers empty the batch lists before) starts
                // the list UndoTwoSteps takes back; the batch lists themselves are emptied by cache
                // revalidation too.
                if (BatchCreatedFloorIds.Count == 0 && BatchCreatedOpeningIds.Count == 0) _lastCreationIds.Clear();
                _lastCreationIds.Add(floorObject.Id);
                return floorObject.Id;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "CreateFloorObjectInternal failed");
                op?.Rollback();
                floorObject = null;
                return 0;
            }
        }

        /// <summary>Floor from a ready host curve with the grid's thickness and rounding.</summary>
        public int CreateFloorFromCurve(IModel model, ICurve2D curve, int? levelId, FloorGridParameters grid, Placement3D? placement, bool skipInternalCommit)
        {
            var data = new FloorImportData
            {
                FloorParameters = new FloorParameters
                {
                    Thickness = grid?.Thickness ?? 0,
                    VerticalOffset = grid?.VerticalOffset ?? 0,
                    RoundingRadius = grid?.RoundingRadius ?? 0,
                    MaterialId = grid?.MaterialId ?? 0,
                },
            };
            return CreateFloorObjectInternal(model, data, levelId, out _, false, placement, curve, skipInternalCommit);
        }

        private static void SetParam(IParameterContainer pc, Guid id, double value)
        {
            var p = pc?.Get(id);
            if (p == null || p.IsReadOnly) return;
            if (p.ValueType == ParameterValueType.ParameterValueType_Int) p.SetIntValue((int)Math.Round(value));
            else p.SetDoubleValue(value);
        }

        /// <summary>
        /// In one operation: the vertical offset on every floor and opening of the batch, and the
        /// material (per-floor override first) on every floor.
        /// </summary>
        public void ApplyMaterialAndOffsetsInOneOperation(IModel model, List<int> floorIds, List<int> openingIds,
            double verticalOffset, int materialId, Dictionary<int, int> materialOverrides)
        {
            if (model == null) return;
            var op = _app.Project.CreateOperationWithUndo(model.Id);
            try
            {
                op.Start();
                ApplyMaterialAndOffsets(model, floorIds, openingIds, verticalOffset, materialId, materialOverrides);
                op.Apply();
                PostProcessingAlreadyApplied = true;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "ApplyMaterialAndOffsetsInOneOperation failed");
                op.Rollback();
            }
        }

        private void ApplyMaterialAndOffsets(IModel model, List<int> floorIds, List<int> openingIds,
            double verticalOffset, int materialId, Dictionary<int, int> materialOverrides, Func<int, double> offsetForFloor = null)
        {
            var objects = model.GetObjects();
            foreach (var id in floorIds ?? new List<int>())
            {
                var pc = objects.GetById(id)?.GetParameters();
                SetParam(pc, GuidVerticalOffset, offsetForFloor?.Invoke(id) ?? verticalOffset);
                int mat = materialOverrides != null && materialOverrides.TryGetValue(id, out var m) ? m : materialId;
                if (mat > 0) SetParam(pc, MaterialParameterIds.StyleLayeredMaterial, mat);
            }
            foreach (var id in openingIds ?? new List<int>())
                SetParam(objects.GetById(id)?.GetParameters(), GuidVerticalOffset, verticalOffset);
        }

        /// <summary>
        /// In one operation: an opening hosted on each floor for each of its specs (the spec's
        /// segments, else its outline through polygonToFloor), then material and offsets as
        /// ApplyMaterialAndOffsetsInOneOperation; offsetForFloor / materialForFloor override the
        /// batch values per floor. The opening ids are added to openingIds.
        /// </summary>
        public void ApplyOpeningsMaterialAndOffsetsInOneOperation(IModel model, IEnumerable<(int FloorId, List<OpeningSpec> Specs)> specsByFloorId,
            Func<List<(double X, double Y)>, FloorGridParameters, double, FloorImportData> polygonToFloor,
            List<int> floorIds, List<int> openingIds, double verticalOffset, int materialId, Dictionary<int, int> materialOverrides,
            Func<int, double> offsetForFloor = null, Func<int, int> materialForFloor = null, Action<string> log = null)
        {
            if (model == null) return;
            var op = _app.Project.CreateOperationWithUndo(model.Id);
            try
            {
                op.Start();
                foreach (var kv in specsByFloorId ?? new List<(int FloorId, List<OpeningSpec> Specs)>())
                    foreach (var spec in kv.Specs ?? new List<OpeningSpec>())
                    {
                        ICurve2D curve = spec.Segments != null && spec.Segments.Count > 0
                            ? BuildCurve(_app.Math, new BaselineCurve { Segments = spec.Segments }, true, true)
                            : spec.Outline != null && polygonToFloor != null
                                ? BuildCurve(_app.Math, polygonToFloor(spec.Outline.Select(p => (p.x, p.y)).ToList(), new FloorGridParameters(), 0)?.BaselineCurve, true, true)
                                : null;
                        if (curve == null) continue;
                        var args = model.CreateNewEntityArgs();
                        args.TypeId = EntityTypes.Opening;
                        args.HostObjectId = kv.FloorId;
                        args.Placement3D = new Placement3D { xAxis = new Vector3D { X = 1 }, zAxis = new Vector3D { Z = 1 } };
                        var opening = model.CreateObject(args);
                        if (opening?.GetInterfaceByName("IBaseline2DObject") is IBaseline2DObject b)
                        {
                            b.SetBaselineInCS(new Placement2D { xAxis = new Vector2D { X = 1 } }, curve);
                            openingIds?.Add(opening.Id);
                            log?.Invoke($"opening {opening.Id} in floor {kv.FloorId}");
                        }
                    }
                var overrides = materialOverrides ?? new Dictionary<int, int>();
                if (materialForFloor != null)
                    foreach (var id in floorIds ?? new List<int>()) overrides[id] = materialForFloor(id);
                ApplyMaterialAndOffsets(model, floorIds, openingIds, verticalOffset, materialId, overrides, offsetForFloor);
                op.Apply();
                PostProcessingAlreadyApplied = true;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "ApplyOpeningsMaterialAndOffsetsInOneOperation failed");
                op.Rollback();
            }
        }
    }
}
