/*
 * Drapes a source floor over supporting objects by cutting its contour into flat pieces, one per
 * support surface, and creating a separate floor for each piece. Where neighbouring pieces sit at
 * different heights, it can also add riser walls along the step between them. Supports come from
 * two places: floors are read directly from their contour and parameters, and any other selected
 * object is read from the top faces of its exported 3D mesh. The normal order is CaptureBed, then
 * optionally ClipContourToBed, then CreatePieces. CreatePieces reads the source with
 * TryReadSourceFloor, may shift pieces with CopyWithRiserOffset, and plans all floors and walls
 * before one undoable operation creates them; materials are applied afterwards in a second
 * operation. The tessellation fields set by SetTessDetail control every floor contour read, and
 * CollectRiserCuts finds the steps for both wall planning and contour shifting.
 */
using RenteVo.Generator.BIM;
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Infrastructure;
using RenteVo.Generator.Materials;
using RenteVo.Generator.Models;
using NLog;
using Renga;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace RenteVo.Generator.Features
{
    /// <summary>Укладка перекрытия по опорам: куски по плоским верхним граням, перепады между кусками — стены-риссеры.</summary>
    public sealed class FloorDrapeService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Parameter ids read and written through IParameterContainer. GuidVerticalOffset is read
        /// from support floors and written on riser walls; GuidRoundingRadius is read only by
        /// ReadRoundingRadiusMm.
        /// </summary>
        private static readonly Guid GuidVerticalOffset = new Guid("337fd89b-763e-46dc-b1a9-7aecb253adbf");
        private static readonly Guid GuidRoundingRadius = new Guid("3b97850d-d3ea-4a2d-91ff-0bc572d8795d");

        /// <summary>Шаг группировки горизонтальных граней по Z, мм.</summary>
        public const double ZClusterMm = 1.0;
        /// <summary>Min |nz| грани для горизонтальной опоры (иначе грань считается наклонной).</summary>
        public const double HorizontalNormalMinZ = 0.9;
        /// <summary>Минимальная площадь куска, мм².</summary>
        public const double MinPatchAreaMm2 = 100.0;
        /// <summary>Имя «грубой» детализации (1.8/32).</summary>
        public const string DefaultTessDetail = "coarse";

        // Детализация тесселяции контуров; по умолчанию — «medium».
        private double _tessChordErrMm = 0.6;
        /// <summary>
        /// Together with _tessChordErrMm, this holds the preset that TryReadFloorContour passes for
        /// the coarse Outline. Its initial values match the default branch of ResolveTessDetail.
        /// SetTessDetail overwrites both fields.
        /// </summary>
        private int _tessMaxArcSamples = 64;

        /// <summary>
        /// These are the values of the "fine" preset. TryReadContour always uses them for
        /// OutlineFine, whatever detail is chosen. WallTessChordMm also serves as the on-boundary
        /// tolerance in PortionInside and IsSharedCut.
        /// </summary>
        private const double WallTessChordMm = 0.2;
        private const int WallTessMaxSamples = 192;

        private readonly IApplication _app;
        /// <summary>
        /// Builds baseline curves and floor objects, and owns BatchCreatedFloorIds, which
        /// CreatePieces clears and then fills on every call.
        /// </summary>
        private readonly FloorObjectFactory _floorFactory;
        private readonly PolygonContourProcessor _contourProcessor;
        private readonly MaterialResolver _materials;

        /// <summary>Высота стены-риссера = Z(верх) − Z(низ); меньше порога — стена не строится.</summary>
        public const double MinRiserMm = 20.0;
        /// <summary>Допуск совпадения сегмента риссера с границей верхнего куска, мм.</summary>
        public const double LongRiserTolMm = 15.0;
        /// <summary>Короткое общее ребро на углу — не риссер.</summary>
        public const double LongRiserMinLenMm = 5.0;

        /// <summary>
        /// Every dependency is required; a null argument throws ArgumentNullException, so no
        /// instance is ever built with a missing collaborator.
        /// </summary>
        public FloorDrapeService(IApplication app, FloorObjectFactory floorFactory,
            PolygonContourProcessor contourProcessor, MaterialResolver materials)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            _floorFactory = floorFactory ?? throw new ArgumentNullException(nameof(floorFactory));
            _contourProcessor = contourProcessor ?? throw new ArgumentNullException(nameof(contourProcessor));
            _materials = materials ?? throw new ArgumentNullException(nameof(materials));
        }

        /// <summary>
        /// The new values apply to every later contour read by this instance, for supports in
        /// CaptureBed and for the source in CreatePieces. Call it before those methods for the
        /// chosen detail to take effect.
        /// </summary>
        public void SetTessDetail(string detail)
        {
            ResolveTessDetail(detail, out _tessChordErrMm, out _tessMaxArcSamples);
        }

        /// <summary>
        /// Maps a free-form detail name to one of three canonical names. The input is trimmed and
        /// lower-cased first, so " Грубая " gives "coarse". Null, empty and unknown names all give
        /// "medium".
        /// </summary>
        public static string NormalizeTessDetail(string detail)
        {
            string normalized = (detail ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized == "fine" || normalized == "точная") return "fine";
            if (normalized == DefaultTessDetail || normalized == "грубая") return DefaultTessDetail;
            return "medium";
        }

        /// <summary>
        /// Uses the same name matching as NormalizeTessDetail, so a raw name and its normalized
        /// form always resolve to the same chord error and arc sample limit.
        /// </summary>
        public static void ResolveTessDetail(string detail, out double chordErrMm, out int maxArcSamples)
        {
            switch ((detail ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "fine":
                case "точная":
                    // The fine preset reuses the wall constants: 0.2 mm chord error and at most
                    // 192 samples per arc.
                    chordErrMm = WallTessChordMm;
                    maxArcSamples = WallTessMaxSamples;
                    return;
                case DefaultTessDetail:
                case "грубая":
                    // The coarse preset: 1.8 mm chord error and 32 samples.
                    chordErrMm = 1.8;
                    maxArcSamples = 32;
                    return;
                default:
                    // This default branch also catches "medium", null and any unrecognized name,
                    // giving 0.6 mm and 64 samples.
                    chordErrMm = 0.6;
                    maxArcSamples = 64;
                    return;
            }
        }

        /// <summary>
        /// Turns a selection into flat support patches. Floors are parsed directly with
        /// TryPatchFromFloor. Every other id, including a floor whose contour could not be read, is
        /// queued for the 3D-export path when allowExport is true. Returns an empty bed for a null
        /// or empty selection, or when no model is reachable.
        /// </summary>
        public Bed CaptureBed(IReadOnlyList<int> selectedIds, bool allowExport = true)
        {
            var bed = new Bed();
            if (selectedIds == null || selectedIds.Count == 0)
                return bed;
            var objects = _app?.Project?.Model?.GetObjects();
            if (objects == null)
                return bed;

            // Counts every id passed in, including ones that are later skipped as non-positive or
            // missing.
            bed.SourceObjectCount = selectedIds.Count;
            var rawPatches = new List<Patch>();
            var exportIdsPending = new HashSet<int>();

            foreach (var id in selectedIds)
            {
                // Non-positive ids are skipped, and a lookup that throws is treated the same as a
                // missing object.
                if (id <= 0) continue;
                IModelObject obj;
                try { obj = objects.GetById(id); }
                catch { continue; }
                if (obj == null) continue;

                if (obj.ObjectType == EntityTypes.Floor)
                {
                    // A floor whose contour fails to read does not stop here. It falls through to
                    // the export branch below, so it can still contribute mesh faces.
                    if (TryPatchFromFloor(obj, objects, out var pf))
                    {
                        bed.SupportObjectIds.Add(id);
                        rawPatches.Add(pf);
                        continue;
                    }
                }

                // An id is recorded as a support as soon as it is queued, even if its mesh later
                // yields no horizontal patches. With allowExport false, non-floor objects are
                // dropped without being recorded.
                if (allowExport)
                {
                    bed.SupportObjectIds.Add(id);
                    exportIdsPending.Add(id);
                }
            }

            // The export collection is scanned once for all queued ids together. SkippedSloped
            // stays 0 when nothing went through this path.
            if (allowExport && exportIdsPending.Count > 0)
            {
                CollectTopFacePatchesFromExport(exportIdsPending, objects, rawPatches, out int skippedSloped);
                bed.SkippedSloped = skippedSloped;
            }

            bed.Patches = rawPatches;
            return bed;
        }

        /// <summary>
        /// Intersects the source contour with each support patch and tags every resulting piece
        /// with that patch's heights, level and support id. Results smaller than MinPatchAreaMm2
        /// are discarded; for example, a 10×10 mm square has area exactly 100 and is kept, while
        /// 9×9 mm is dropped. Returns an empty list for a contour with fewer than 3 points or an
        /// empty bed.
        /// </summary>
        public static List<Patch> ClipContourToBed(
            List<(double x, double y)> contour,
            List<BaselineSegment> contourSegments,
            Bed bed)
        {
            var clipped = new List<Patch>();
            if (contour == null || contour.Count < 3 || bed?.Patches == null || bed.Patches.Count == 0)
                return clipped;
            // After closing, at least four points are required, meaning a triangle with its first
            // point repeated.
            var floor = PolygonOperations.EnsureClosedCopy(contour);
            if (floor == null || floor.Count < 4) return clipped;

            foreach (var pf in bed.Patches)
            {
                if (pf?.Outline == null || pf.Outline.Count < 3) continue;

                // Дуги/круги: пересечение по сегментам контура, а не по многоугольникам.
                if (pf.Segments != null && pf.Segments.Count > 0 && contourSegments != null && contourSegments.Count > 0)
                {
                    // This path runs only when both the patch and the contour carry segments, so
                    // arcs survive the intersection instead of being flattened. A null result
                    // skips the patch entirely.
                    var ix = ArcPolygonClip.IntersectClosed(pf.Segments, contourSegments, pf.Outline, floor);
                    if (ix == null) continue;
                    foreach (var seg in ix)
                    {
                        if (seg == null || seg.Count == 0) continue;
                        var outline = PolygonOperations.EnsureClosedCopy(ArcPolygonClip.OutlineFromSegments(seg, 24));
                        if (outline == null || outline.Count < 4) continue;
                        if (Math.Abs(SignedArea(outline)) < MinPatchAreaMm2) continue;
                        // BoundaryA and BoundaryB keep both source segment lists so
                        // PrepareClosedForRenga can later rebuild the closed ring. PreferTrueArcs
                        // is set only when the piece really contains an arc.
                        clipped.Add(new Patch
                        {
                            Outline = outline,
                            OutlineFine = outline,
                            Segments = seg,
                            BoundaryA = contourSegments,
                            BoundaryB = pf.Segments,
                            PreferTrueArcs = HasArc(seg),
                            TopZ = pf.TopZ,
                            LevelId = pf.LevelId,
                            SupportObjectId = pf.SupportObjectId,
                            PlacementZ = pf.PlacementZ,
                            FloorBaseZ = pf.FloorBaseZ,
                            SlabMm = pf.SlabMm,
                        });
                    }
                    // The continue stops the polygon path from also running on this patch, even
                    // when the segment path produced no pieces.
                    continue;
                }

                // Pieces from the polygon path have no Segments. Riser detection later rebuilds
                // straight segments for them from their outline in WallSegmentsForPiece.
                var pieces = PolygonOperations.IntersectPolygonWithPolygon(floor, pf.Outline);
                if (pieces != null)
                    foreach (var part in pieces)
                    {
                        var outline = PolygonOperations.EnsureClosedCopy(part);
                        if (outline == null || outline.Count < 4) continue;
                        if (Math.Abs(SignedArea(outline)) < MinPatchAreaMm2) continue;
                        clipped.Add(new Patch
                        {
                            Outline = outline,
                            OutlineFine = outline,
                            Segments = null,
                            PreferTrueArcs = false,
                            TopZ = pf.TopZ,
                            LevelId = pf.LevelId,
                            SupportObjectId = pf.SupportObjectId,
                            PlacementZ = pf.PlacementZ,
                            FloorBaseZ = pf.FloorBaseZ,
                            SlabMm = pf.SlabMm,
                        });
                    }
            }
            return clipped;
        }

        /// <summary>
        /// Matches the type "arc" without regard to case; null entries are ignored. Returns false
        /// for a null or empty list.
        /// </summary>
        private static bool HasArc(IReadOnlyList<BaselineSegment> segs)
        {
            if (segs == null) return false;
            for (int i = 0; i < segs.Count; i++)
                if (string.Equals(segs[i]?.Type, "arc", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Reads the floor to be draped. The contour uses the current tessellation detail. Any
        /// parameter that is missing or fails to read comes back as 0, so a thickness or material
        /// of 0 means "not set".
        /// </summary>
        public bool TryReadSourceFloor(IModelObject obj, IModelObjectCollection objects, out SourceStyle style)
        {
            style = null;
            if (obj == null || obj.ObjectType != EntityTypes.Floor) return false;
            if (!TryReadFloorContour(obj, out var outline, out var outlineFine, out var segs)) return false;
            var contour = PolygonOperations.EnsureClosedCopy(outline);
            if (contour == null || contour.Count < 4) return false;

            int levelId = 0;
            if (obj is ILevelObject lo)
                levelId = lo.LevelId;

            var pc = obj.GetParameters();
            double thick = ReadParamNumber(pc, MaterialParameterIds.Thickness);
            int matId = ReadParamInt(pc, MaterialParameterIds.StyleLayeredMaterial);
            double rounding = ReadRoundingRadiusMm(pc);

            style = new SourceStyle
            {
                Outline = contour,
                OutlineFine = PolygonOperations.EnsureClosedCopy(outlineFine) ?? contour,
                Segments = segs,
                ThicknessMm = thick,
                MaterialId = matId,
                RoundingRadiusMm = rounding,
                LevelId = levelId,
            };
            return true;
        }

        /// <summary>
        /// Builds the draped floors and riser walls. All planning happens before the undoable
        /// operation opens, so a planning failure creates nothing. Every path that sets Error
        /// either returns before the operation starts or after rolling it back. Material assignment
        /// runs afterwards in a separate step and never sets Error.
        /// </summary>
        public CreateResult CreatePieces(
            Bed bed,
            IModelObject sourceFloor,
            bool deleteSource,
            bool createRiserWalls = true,
            double wallOffsetMm = 0.0,
            int floorMaterialId = 0,
            int wallMaterialId = 0,
            double floorOffsetMm = 0.0,
            IReadOnlyList<Patch> clippedPieces = null)
        {
            var result = new CreateResult();
            var project = _app?.Project;
            if (project?.Model == null)
            {
                result.Error = "Проект не открыт";
                return result;
            }

            var objects = project.Model.GetObjects();
            if (!TryReadSourceFloor(sourceFloor, objects, out var style))
            {
                result.Error = "Не удалось прочитать контур перекрытия";
                return result;
            }

            // Pieces supplied by the caller take priority over clipping against the bed. ToList
            // copies the list, so the reassignment below never changes the caller's list.
            var pieces = (clippedPieces != null && clippedPieces.Count > 0)
                ? clippedPieces.ToList()
                : ClipContourToBed(style.Outline, style.Segments, bed);
            if (pieces.Count == 0)
            {
                result.Error = "Контур не пересекается с опорой";
                return result;
            }

            // Отступ от риссеров: контуры кусков сдвигаются до построения слоёв.
            bool offsetRiser = false;
            // Offsets under 0.5 mm count as zero. When shifting succeeds, walls are later planned
            // with a 0 offset (see PlanRiserWalls call) so the offset is not applied twice. If
            // shifting throws, the unshifted pieces are kept and the offset goes to the walls
            // instead.
            if (createRiserWalls && Math.Abs(wallOffsetMm) >= 0.5)
            {
                try
                {
                    pieces = CopyWithRiserOffset(objects, pieces, wallOffsetMm);
                    offsetRiser = true;
                }
                catch (Exception ex) { Logger.Warn(ex, "FloorDrape riser floor offset failed"); }
            }
            // Clears state left on the factory by any earlier batch before new floors are
            // recorded.
            _floorFactory.BatchCreatedFloorIds.Clear();
            _floorFactory.ResetPendingNoMaterialFallback();

            // ── Подготовка контуров до операции ──
            var floorsPlan = new List<(FloorImportData data, int hostLevel, int floorMatId)>();
            // The lift is the source thickness plus the floor offset, and only positive parts
            // count. For example, thickness 200 and offset 30 give 230, while thickness 200 and
            // offset −30 give 200.
            double liftMm = (style.ThicknessMm > 0 ? style.ThicknessMm : 0.0) + (floorOffsetMm > 0 ? floorOffsetMm : 0.0);
            for (int idx = 0; idx < pieces.Count; idx++)
            {
                var piece = pieces[idx];
                var outline = PolygonOperations.EnsureClosedCopy(piece.Outline);
                if (outline == null || outline.Count < 4) continue;

                // Уровень: из куска, затем из опоры, затем из исходного перекрытия.
                IModelObject support = null;
                // A failed lookup leaves support null, so level, thickness and material fall back
                // to the defaults below.
                if (piece.SupportObjectId > 0) { try { support = objects.GetById(piece.SupportObjectId); } catch { } }
                int hostLevel = piece.LevelId;
                if (hostLevel <= 0 && support is ILevelObject slo) hostLevel = slo.LevelId;
                // The level comes from the piece first, then from its support object, then from
                // the source floor.
                if (hostLevel <= 0) hostLevel = style.LevelId;
                if (hostLevel <= 0)
                {
                    // One piece with no resolvable level aborts the whole call before any object
                    // exists.
                    result.Error = "Не удалось определить уровень";
                    return result;
                }

                // Pieces from exported meshes, whose support is not a floor, get a fixed 150 mm
                // thickness. Floor supports use their own thickness, replaced by 10 when it is not
                // positive.
                double baseOverlap = 150.0;
                double baseVo = 0.0;
                int matId = 0;
                if (support is { ObjectType: var st } && st == EntityTypes.Floor)
                {
                    var pc = support.GetParameters();
                    baseOverlap = ReadParamNumber(pc, MaterialParameterIds.Thickness);
                    baseVo = ReadParamNumber(pc, GuidVerticalOffset);
                    matId = ReadParamInt(pc, MaterialParameterIds.StyleLayeredMaterial);
                }
                if (baseOverlap <= 0) baseOverlap = 10.0;
                // A material passed explicitly overrides the one read from the support floor for
                // every piece.
                if (floorMaterialId > 0) matId = floorMaterialId;

                // Отметка слоя: Z размещения опоры (или её смещение по вертикали, а для граней экспорта — верх) плюс подъём.
                double poundZ = (piece.SlabMm > 0 ? (Math.Abs(piece.PlacementZ) > 1.0 ? piece.PlacementZ : baseVo) : PatchZ(piece)) + liftMm;

                // Параметры слоя: толщина опорного перекрытия.
                var fPlan = new FloorGridParameters
                {
                    VerticalOffset = poundZ,
                    MaterialId = 0,
                    Thickness = baseOverlap,
                    RoundingRadius = 0,
                    ControlType = "misc_drape",
                    ContourSimplifyTolerance = 0,
                };
                // Куски с дугами строим по сегментам, остальные — по многоугольнику.
                List<BaselineSegment> preferSegs = (piece.PreferTrueArcs && piece.Segments != null && piece.Segments.Count > 0) ? piece.Segments : null;
                // The arc path needs PreferTrueArcs, non-empty segments and at least one real arc.
                // Every other piece goes through the polygon path.
                if (preferSegs != null && preferSegs.Count > 0 && HasArc(preferSegs))
                {
                    // A piece whose segments cannot form a closed ring is skipped with a warning.
                    // It does not fall back to its polygon outline.
                    var secsArc = PolygonContourProcessor.PrepareClosedForRenga(preferSegs, piece.BoundaryA, piece.BoundaryB, false);
                    var dataArc = secsArc == null ? null : PolygonContourProcessor.ClosedSegmentsToFloor(secsArc, fPlan);
                    if (dataArc != null) floorsPlan.Add((dataArc, hostLevel, matId));
                    else Logger.Warn("FloorDrape: support {0} piece {1} open source ring skipped", piece.SupportObjectId, idx);
                    continue;
                }
                // The polygon path quietly drops a piece when PolygonToFloor returns null.
                var dataFromContour = _contourProcessor.PolygonToFloor(outline, fPlan, 0.0);
                if (dataFromContour != null)
                    floorsPlan.Add((dataFromContour, hostLevel, matId));
            }

            if (floorsPlan.Count == 0)
            {
                result.Error = "Не удалось создать перекрытия";
                return result;
            }

            // План стен-риссеров готовится до создания слоёв.
            List<WallPlan> riserPlans = null;
            if (createRiserWalls)
            {
                // Walls are planned before the operation opens. A planning exception is only
                // logged, so floors are still created, just without walls.
                try { riserPlans = PlanRiserWalls(objects, pieces, bed, offsetRiser ? 0.0 : wallOffsetMm, liftMm); }
                catch (Exception ex) { Logger.Warn(ex, "FloorDrape riser walls plan failed"); }
            }

            // ── Создание объектов в одной операции с отменой ──
            var createdFloorsById = new List<int>();
            var createdFloorMatById = new Dictionary<int, int>();
            var wallIdsAll = new List<int>();
            // One undoable operation covers the floors, the walls and the deletion of the source,
            // so any failure inside rolls all of them back together.
            IOperation operation = project.CreateOperationWithUndo(project.Model.Id);
            operation.Start();
            try
            {
                foreach (var (data, hostLevel, matId) in floorsPlan)
                {
                    // A floor with no curve or no valid id is skipped without aborting the others.
                    var curveFloor = _floorFactory.BuildCurve(_app.Math, data.BaselineCurve, true, true);
                    if (curveFloor == null) continue;
                    int newId = _floorFactory.CreateFloorObjectInternal(project.Model, data, hostLevel, out var floorObj, avoidIntersections: false, placement: null, curveOverride: curveFloor);
                    if (newId <= 0) continue;
                    createdFloorsById.Add(newId);
                    // Only positive per-floor materials are remembered for the later material
                    // pass.
                    if (matId > 0)
                        createdFloorMatById[newId] = matId;
                    _floorFactory.BatchCreatedFloorIds.Add(newId);
                }

                // If not a single floor was created, the operation is rolled back before any wall
                // is built.
                if (createdFloorsById.Count == 0)
                {
                    operation.Rollback();
                    result.Error = "Не удалось создать перекрытия";
                    return result;
                }

                if (riserPlans != null)
                {
                    foreach (var wp in riserPlans)
                    {
                        // A failed wall returns 0 and is skipped, so WallCount counts only walls
                        // that were actually created.
                        int wid = CreateOneWall(project.Model, wp);
                        if (wid > 0) wallIdsAll.Add(wid);
                    }
                    result.WallCount = wallIdsAll.Count;
                }

                // If deleting the source fails, the floors and walls just created are rolled back
                // as well.
                if (deleteSource && sourceFloor.Id > 0)
                {
                    try { project.Model.DeleteObjectById(sourceFloor.Id); }
                    catch (Exception ex)
                    {
                        Logger.Warn(ex, "FloorDrape: delete source {0} failed", sourceFloor.Id);
                        operation.Rollback();
                        result.Error = "Не удалось удалить исходное перекрытие";
                        return result;
                    }
                }

                operation.Apply();
            }
            catch (Exception ex)
            {
                // An exception during rollback is logged and swallowed, so the original error is
                // still the one reported.
                try { operation.Rollback(); } catch (Exception rbEx) { Logger.Warn(rbEx, "FloorDrape Rollback failed"); }
                Logger.Error(ex, "FloorDrape CreatePieces failed");
                result.Error = ex.Message ?? "Ошибка укладки";
                return result;
            }

            // Runs only after Apply has succeeded. A failure here is logged inside the method, and
            // the result still reports the created objects.
            ApplyStyleCreateOperation(project.Model, createdFloorsById, floorMaterialId, createdFloorMatById, wallIdsAll, wallMaterialId);

            result.CreatedCount = createdFloorsById.Count;
            if (createdFloorsById.Count > 0)
                result.CreatedIds.AddRange(createdFloorsById);
            if (wallIdsAll.Count > 0)
                result.WallIds.AddRange(wallIdsAll);
            return result;
        }

        /// <summary>
        /// Applies floor and wall materials in a second operation after creation. It returns early
        /// when no explicit material was given and no floor has a remembered support material. The
        /// explicit id and the per-floor map are both handed to the resolver.
        /// </summary>
        private void ApplyStyleCreateOperation(IModel model, List<int> createdIds, int floorMaterialId, Dictionary<int, int> floorMatById, List<int> wallIds, int wallMaterialId)
        {
            bool floorsNeedMat = createdIds != null && createdIds.Count > 0 && (floorMaterialId > 0 || (floorMatById != null && floorMatById.Count > 0));
            bool wallsNeedMat = wallMaterialId > 0 && wallIds != null && wallIds.Count > 0;
            if (!floorsNeedMat && !wallsNeedMat) return;

            var project = _app?.Project;
            if (project == null) return;

            var coll = model.GetObjects();
            IOperation op = project.CreateOperation();
            op.Start();
            try
            {
                if (floorsNeedMat)
                    _materials.ApplyMaterialToObjects(model, createdIds, floorMaterialId, floorMatById, coll);
                if (wallsNeedMat)
                    _materials.ApplyMaterialToObjects(model, wallIds, wallMaterialId, null, coll);
                op.Apply();
            }
            catch (Exception ex)
            {
                // An exception during rollback is swallowed so that only the original failure is
                // logged.
                try { op.Rollback(); } catch { }
                Logger.Warn(ex, "FloorDrape ApplyStyleCreateOperation failed");
            }
        }

        /// <summary>
        /// Builds a support patch from a floor. TopZ is the level elevation plus the vertical
        /// offset plus the thickness; for example, level 3000, offset 0 and thickness 200 give
        /// 3200. A non-positive thickness becomes 10 before use, so SlabMm is always positive for
        /// floor patches. CreatePieces and CollectRiserCuts use that to tell floor supports from
        /// export patches.
        /// </summary>
        private bool TryPatchFromFloor(IModelObject obj, IModelObjectCollection objects, out Patch patch)
        {
            patch = null;
            if (!TryReadFloorContour(obj, out var outline, out var outlineFine, out var segs)) return false;
            var poly = PolygonOperations.EnsureClosedCopy(outline);
            if (poly == null || poly.Count < 4) return false;

            int levelId = 0;
            if (obj is ILevelObject lo)
                levelId = lo.LevelId;

            double levelZ = ReadLevelElevation(objects, levelId);
            var pc = obj.GetParameters();
            double vo = ReadParamNumber(pc, GuidVerticalOffset);
            double thick = ReadParamNumber(pc, MaterialParameterIds.Thickness);
            // The return value is ignored. On failure z stays 0, so FloorBaseZ falls back to the
            // vertical offset.
            TryReadPlacementZ(obj, out double placementZ);
            if (thick <= 0) thick = 10.0;
            patch = new Patch
            {
                Outline = poly,
                OutlineFine = PolygonOperations.EnsureClosedCopy(outlineFine) ?? poly,
                Segments = segs,
                TopZ = levelZ + vo + Math.Max(0, thick),
                LevelId = levelId,
                SupportObjectId = obj.Id,
                PlacementZ = placementZ,
                FloorBaseZ = Math.Abs(placementZ) > 1.0 ? placementZ : vo,
                SlabMm = thick,
            };
            return true;
        }

        /// <summary>
        /// Only level objects with a placement yield a value. Any other object, or any exception,
        /// returns false with z = 0.
        /// </summary>
        private static bool TryReadPlacementZ(IModelObject obj, out double z)
        {
            z = 0;
            try
            {
                if (obj is ILevelObject lo)
                {
                    var pl = lo.GetPlacement();
                    if (pl != null)
                    {
                        z = pl.Origin.Z;
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private bool TryReadFloorContour(IModelObject obj, out List<(double x, double y)> outline,
            out List<(double x, double y)> outlineFine, out List<BaselineSegment> segments)
            => TryReadContour(obj, _tessChordErrMm, _tessMaxArcSamples, out outline, out outlineFine, out segments);

        /// <summary>Контур объекта в глобальных координатах: многоугольник по заданной детализации, точный многоугольник и сегменты.</summary>
        public static bool TryReadContour(IModelObject obj, double chordErrMm, int maxArcSamples,
            out List<(double x, double y)> outline, out List<(double x, double y)> outlineFine,
            out List<BaselineSegment> segments)
        {
            // The baseline in global coordinates is tried first, and the floor contour is used
            // only when there is none. The same curve produces the segments, the outline at the
            // requested detail and a fine outline at the wall constants.
            outline = null;
            outlineFine = null;
            segments = null;
            try
            {
                ICurve2D curve = null;
                if (obj is IBaseline2DObject b2)
                    curve = RengaPlacementHelper.GetBaseline2DInGlobalCS(b2);
                if (curve == null && obj is IFloorParams floorParams)
                    curve = floorParams.GetContour();
                if (curve == null)
                    return false;

                segments = CurveOffsetProcessor.CurveToBaselineSegments(curve);
                outline = CurveOffsetProcessor.CurveToPolygonAdaptive(curve, chordErrMm, maxArcSamples);
                outlineFine = CurveOffsetProcessor.CurveToPolygonAdaptive(curve, WallTessChordMm, WallTessMaxSamples);
                // Only the coarse outline is checked. Success needs at least three points, and the
                // segments may still be empty.
                if (outline == null || outline.Count < 3) return false;
                return true;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "TryReadFloorContour failed id={0}", obj?.Id ?? 0);
            }
            return false;
        }

        /// <summary>
        /// Each queued model id is taken from the first exported object that carries it. The id is
        /// then removed from pending, so later exported entries with the same id are ignored. The
        /// scan stops early once every id has been found.
        /// </summary>
        private void CollectTopFacePatchesFromExport(HashSet<int> ids, IModelObjectCollection objects,
            List<Patch> raw, out int slopedSkipped)
        {
            slopedSkipped = 0;
            IExportedObject3DCollection col = null;
            // When the export is unavailable or throws, no patches are added and the sloped count
            // stays 0.
            try { col = _app?.Project?.DataExporter?.GetObjects3D(); }
            catch (Exception ex)
            {
                Logger.Debug(ex, "FloorDrape GetObjects3D failed");
                return;
            }
            if (col == null)
                return;

            var pending = new HashSet<int>(ids);
            int total = col.Count;
            for (int i = 0; i < total && pending.Count > 0; i++)
            {
                IExportedObject3D exp;
                try { exp = col.Get(i); }
                catch { continue; }
                if (exp == null) continue;
                int modelId = exp.ModelObjectId;
                if (!pending.Contains(modelId)) continue;
                pending.Remove(modelId);

                int levelId = 0;
                try
                {
                    if (objects.GetById(modelId) is ILevelObject lo)
                        levelId = lo.LevelId;
                }
                catch { }
                // Patches are tagged with the support id here because PatchesFromExportedObject
                // does not receive it.
                var patches = PatchesFromExportedObject(exp, levelId, out int skipOne);
                slopedSkipped += skipOne;
                foreach (var p in patches)
                {
                    p.SupportObjectId = modelId;
                    raw.Add(p);
                }
            }
        }

        // Horizontal facets: bucket by top Z, union in XY per bucket.
        private static List<Patch> PatchesFromExportedObject(IExportedObject3D exp, int levelId, out int slopedSkipped)
        {
            // Each triangle's normal comes from the cross product of its two edges. A triangle is
            // horizontal when |nz|/length ≥ 0.9, roughly within 25.8° of vertical. Because the
            // absolute value is used, downward-facing undersides pass too and form their own Z
            // buckets. The sloped count is per triangle, not per face.
            slopedSkipped = 0;
            var byZ = new Dictionary<long, List<List<(double x, double y)>>>();
            int meshCount;
            try { meshCount = exp.MeshCount; } catch { return new List<Patch>(); }
            for (int m = 0; m < meshCount; m++)
            {
                IMesh mesh;
                try { mesh = exp.GetMesh(m); } catch { continue; }
                if (mesh == null) continue;
                int gridCount;
                try { gridCount = mesh.GridCount; } catch { continue; }
                for (int gi = 0; gi < gridCount; gi++)
                {
                    IGrid grid;
                    try { grid = mesh.GetGrid(gi); } catch { continue; }
                    if (grid == null) continue;
                    int triCount;
                    try { triCount = grid.TriangleCount; } catch { continue; }
                    for (int ti = 0; ti < triCount; ti++)
                    {
                        Triangle tri;
                        try { tri = grid.GetTriangle(ti); } catch { continue; }
                        FloatPoint3D v0, v1, v2;
                        try
                        {
                            v0 = grid.GetVertex((int)tri.V0);
                            v1 = grid.GetVertex((int)tri.V1);
                            v2 = grid.GetVertex((int)tri.V2);
                        }
                        catch { continue; }

                        double ux = v1.X - v0.X, uy = v1.Y - v0.Y, uz = v1.Z - v0.Z;
                        double wx = v2.X - v0.X, wy = v2.Y - v0.Y, wz = v2.Z - v0.Z;
                        double nx = uy * wz - uz * wy;
                        double ny = uz * wx - ux * wz;
                        double nzRaw = ux * wy - uy * wx;
                        double len = Math.Sqrt(nx * nx + ny * ny + nzRaw * nzRaw);
                        // Degenerate triangles with almost no area are skipped and are not counted
                        // as sloped.
                        if (len < 1e-9) continue;
                        double absZ = Math.Abs(nzRaw) / len;
                        if (absZ < HorizontalNormalMinZ)
                        {
                            slopedSkipped++;
                            continue;
                        }

                        double z = Math.Max(v0.Z, Math.Max(v1.Z, v2.Z));
                        // The bucket key is the highest vertex Z rounded to ZClusterMm. For
                        // example, vertices at 1199.6, 1200.2 and 1200.4 give a maximum of 1200.4,
                        // key 1200 and TopZ 1200.
                        long key = (long)Math.Round(z / ZClusterMm);
                        if (!byZ.TryGetValue(key, out var bucket))
                        {
                            bucket = new List<List<(double x, double y)>>();
                            byZ[key] = bucket;
                        }
                        // Each triangle is stored as a closed four-point ring so the union routine
                        // receives closed polygons.
                        bucket.Add(new List<(double x, double y)>
                        {
                            (v0.X, v0.Y), (v1.X, v1.Y), (v2.X, v2.Y), (v0.X, v0.Y),
                        });
                    }
                }
            }

            var result = new List<Patch>();
            foreach (var kv in byZ)
            {
                // Triangles in the same bucket are merged into whole outlines. Regions below the
                // minimum area are dropped afterwards.
                var merged = PolygonOperations.UnionPolygonsAll(kv.Value);
                if (merged == null) continue;
                double topZ = kv.Key * ZClusterMm;
                foreach (var poly in merged)
                {
                    var closed = PolygonOperations.EnsureClosedCopy(poly);
                    if (closed == null || closed.Count < 4) continue;
                    if (Math.Abs(SignedArea(closed)) < MinPatchAreaMm2) continue;
                    // Export patches carry only an outline, TopZ and a level. Their SlabMm and
                    // PlacementZ stay 0, so PatchZ resolves to TopZ.
                    result.Add(new Patch { Outline = closed, TopZ = topZ, LevelId = levelId });
                }
            }
            return result;
        }

        /// <summary>
        /// Scans every model object and maps each level id to its elevation. Objects that throw on
        /// access or on reading the elevation are skipped.
        /// </summary>
        private static Dictionary<int, double> BuildLevelElevationMap(IModelObjectCollection objects)
        {
            var map = new Dictionary<int, double>();
            if (objects == null) return map;
            int n = objects.Count;
            for (int i = 0; i < n; i++)
            {
                IModelObject o;
                try { o = objects.GetByIndex(i); }
                catch { continue; }
                if (o?.ObjectType != EntityTypes.Level) continue;
                if (o is ILevel lv)
                {
                    try { map[o.Id] = lv.Elevation; }
                    catch { }
                }
            }
            return map;
        }

        /// <summary>
        /// Returns 0 for a missing, invalid or unreadable level, so the level then adds nothing to
        /// TopZ.
        /// </summary>
        private static double ReadLevelElevation(IModelObjectCollection objects, int levelId)
        {
            if (objects == null || levelId <= 0) return 0.0;
            try
            {
                if (objects.GetById(levelId) is ILevel lv)
                    return lv.Elevation;
            }
            catch { }
            return 0.0;
        }

        /// <summary>
        /// Integer parameters are widened to double. A missing parameter, a null container and a
        /// read error all return 0, so callers cannot tell "absent" from "zero".
        /// </summary>
        private static double ReadParamNumber(IParameterContainer pc, Guid id)
        {
            if (pc == null) return 0;
            try
            {
                if (!pc.Contains(id)) return 0;
                var p = pc.Get(id);
                return p.ValueType == ParameterValueType.ParameterValueType_Int ? p.GetIntValue() : p.GetDoubleValue();
            }
            catch { return 0; }
        }

        /// <summary>
        /// Calls GetIntValue whatever the parameter's declared type; any failure returns 0.
        /// </summary>
        private static int ReadParamInt(IParameterContainer pc, Guid id)
        {
            if (pc == null) return 0;
            try
            {
                if (!pc.Contains(id)) return 0;
                return pc.Get(id).GetIntValue();
            }
            catch { return 0; }
        }

        /// <summary>
        /// Positive values below 50 are scaled by 1000; for example, 0.3 becomes 300 mm, while 120
        /// and 50 are kept as given. Zero or negative values give 0.
        /// </summary>
        private static double ReadRoundingRadiusMm(IParameterContainer pc)
        {
            double v = ReadParamNumber(pc, GuidRoundingRadius);
            if (v <= 0) return 0;
            return v < 50 ? v * 1000.0 : v; // малые значения считаются метрами
        }

        /// <summary>План стен-риссеров по перепадам между соседними кусками.</summary>
        private List<WallPlan> PlanRiserWalls(
            IModelObjectCollection objects,
            List<Patch> pieces,
            Bed bed,
            double offsetMm,
            double liftMm)
        {
            // At least two pieces and the application's math service are needed. For each cut, the
            // wall follows a segment of the host piece: the upper piece for cuts found from above,
            // the lower piece for reverse cuts. That segment is shifted, oriented, and turned into
            // a wall rising Height from LowerZ.
            var plans = new List<WallPlan>();
            if (pieces == null || pieces.Count < 2 || _app?.Math == null)
                return plans;

            foreach (var cut in CollectRiserCuts(objects, pieces, liftMm))
            {
                var host = cut.WallOnUpper ? cut.Upper : cut.Lower;
                var riserNormalSeg = cut.WallOnUpper ? cut.UpperSeg : cut.LowerSeg;
                // Segment indices in each cut refer to this same list. WallSegmentsForPiece must
                // therefore produce it identically for the same piece, which holds because it
                // depends only on the piece's data.
                var segs = WallSegmentsForPiece(pieces[host]);
                // A cut whose facing segment could not be found carries −1 and is skipped.
                if (segs == null || riserNormalSeg < 0 || riserNormalSeg >= segs.Count) continue;
                var seg = segs[riserNormalSeg];
                var wseg = ApplyRiserSide(seg, offsetMm, cut.Nx, cut.Ny);
                TryAddWallPlan(plans, wseg, cut.Host, cut.Height, cut.LowerZ);
            }
            return plans;
        }

        /// <summary>Копии кусков; каждый кусок с риссерами сдвигается на wallOffsetMm против средней нормали своих риссеров.</summary>
        public List<Patch> CopyWithRiserOffset(IModelObjectCollection objects, IReadOnlyList<Patch> pieces, double wallOffsetMm)
        {
            // Clones the pieces, then shifts each piece that touches a riser by wallOffsetMm
            // against the average of its risers' normals. Both pieces of a cut receive the same
            // normal, so neighbours move together. For example, normals (1,0) and (0,1) average to
            // about (0.707, 0.707), and an offset of 50 moves the piece by about (−35.4, −35.4).
            // Normals that cancel out leave the piece in place.
            var copies = ClonePatches(pieces);
            if (objects == null || copies == null || copies.Count < 2 || Math.Abs(wallOffsetMm) < 0.5)
                return copies;

            var acc = new (double x, double y)[copies.Count];
            int[] cnt = new int[copies.Count];
            // Lift is 0 here because only the normals are used, not the heights.
            foreach (var cut in CollectRiserCuts(objects, copies, 0.0))
            {
                void Add(int i)
                {
                    if (i < 0 || i >= acc.Length) return;
                    acc[i].x += cut.Nx;
                    acc[i].y += cut.Ny;
                    cnt[i]++;
                }
                Add(cut.Upper);
                Add(cut.Lower);
            }

            for (int i = 0; i < copies.Count; i++)
            {
                if (cnt[i] == 0) continue;
                var n = UnitOrZero(acc[i]);
                if (n.x * n.x + n.y * n.y < 1e-12) continue;
                TranslatePatch(copies[i], -wallOffsetMm * n.x, -wallOffsetMm * n.y);
            }
            return copies;
        }

        /// <summary>
        /// Upper and Lower are indices into the pieces list. UpperSeg and LowerSeg index
        /// WallSegmentsForPiece for those pieces and are −1 when nothing was found. Nx and Ny form
        /// a unit normal pointing from the higher piece toward the lower one. LowerZ already
        /// includes the positive lift.
        /// </summary>
        private sealed class RiserCut
        {
            public int Upper, Lower, UpperSeg, LowerSeg, Host;
            public double Nx, Ny, Height, LowerZ;
            public bool WallOnUpper;
        }

        /// <summary>Перепады между соседними кусками: для каждого сегмента верхнего куска ищется
        /// сосед снаружи по нормали; при перепаде не меньше MinRiserMm получается риссер.
        /// Общая основа для стен и для смещения контуров.</summary>
        private List<RiserCut> CollectRiserCuts(
            IModelObjectCollection objects,
            IReadOnlyList<Patch> pieces,
            double liftMm)
        {
            // Fewer than two pieces cannot have a step between them, so the result is an empty
            // list.
            var cuts = new List<RiserCut>();
            if (pieces == null || pieces.Count < 2)
                return cuts;

            var segsOf = new List<BaselineSegment>[pieces.Count];
            var outline = new List<(double x, double y)>[pieces.Count];
            var zOf = new double[pieces.Count];
            var levelOf = new int[pieces.Count];
            for (int i = 0; i < pieces.Count; i++)
            {
                segsOf[i] = WallSegmentsForPiece(pieces[i]);
                double slabMm = pieces[i]?.SlabMm ?? 0;
                // Floor supports are compared by their base Z, other pieces by PatchZ. All
                // "higher" and "lower" decisions below use this value.
                zOf[i] = slabMm > 0 ? pieces[i].FloorBaseZ : PatchZ(pieces[i]);
                var ring = pieces[i]?.OutlineFine ?? pieces[i]?.Outline;
                outline[i] = ring == null ? null : PolygonOperations.EnsureClosedCopy(ring);
                // The level is resolved once per piece; a level of 0 later prevents walls hosted
                // on that piece.
                levelOf[i] = pieces[i] == null ? 0 : ResolveHostLevel(objects, pieces[i]);
            }

            var box = new (double minX, double minY, double maxX, double maxY)[pieces.Count];
            for (int i = 0; i < pieces.Count; i++)
            {
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                // Bounding boxes let the outward trace reject most pieces before the
                // point-in-polygon test.
                if (outline[i] != null) foreach (var pt in outline[i]) { if (pt.x < minX) minX = pt.x; if (pt.y < minY) minY = pt.y; if (pt.x > maxX) maxX = pt.x; if (pt.y > maxY) maxY = pt.y; }
                box[i] = (minX, minY, maxX, maxY);
            }

            var covered = new List<(int upper, int lower, List<(double x, double y)> pts)>();
            var stackRisers = new List<(int upper, int lower, int ai, BaselineSegment seg, List<(double x, double y)> pts)>();
            for (int i = 0; i < pieces.Count; i++)
            {
                var seg = segsOf[i];
                if (pieces[i]?.Outline == null || seg == null || seg.Count == 0 || outline[i] == null) continue;
                for (int ai = 0; ai < seg.Count; ai++)
                {
                    var s = seg[ai];
                    if (s == null) continue;
                    // Each segment becomes 33 points. The count check rejects only a segment whose
                    // geometry failed to parse, since SampleSegment returns either 33 points or
                    // none.
                    var pts = SampleSegment(s, 32);
                    if (pts.Count < 5) continue;
                    var lowerVotes = new Dictionary<int, int>();
                    var lowerNormalSum = new Dictionary<int, (double x, double y)>();
                    // Three probes at the quarter, half and three-quarter indices (8, 16 and 24
                    // for 33 points) each vote for the neighbour found outward from that point.
                    foreach (double f in new[] { pts.Count / 4, pts.Count / 2, pts.Count * 3 / 4 })
                    {
                        var prev = pts[Math.Max(0, (int)f - 1)];
                        var next = pts[Math.Min(pts.Count - 1, (int)f + 1)];
                        double dx = next.x - prev.x, dy = next.y - prev.y;
                        double len = Math.Sqrt(dx * dx + dy * dy);
                        if (len < 1e-9) continue;
                        var n0 = (x: -dy / len, y: dx / len);
                        var c0 = pts[(int)f];
                        // The tangent's left normal is flipped when stepping 2 mm along it lands
                        // inside the piece itself, so every probe looks outward.
                        if (PolygonOperations.PointInPolygon(outline[i], c0.x + n0.x * 2.0, c0.y + n0.y * 2.0))
                            n0 = (x: -n0.x, y: -n0.y);
                        int who = TraceLowerPieceAndDistance(c0, n0, i, out _);
                        if (who < 0) continue;
                        lowerVotes[who] = lowerVotes.TryGetValue(who, out int v) ? v + 1 : 1;
                        if (lowerNormalSum.TryGetValue(who, out var ns)) lowerNormalSum[who] = (ns.x + n0.x, ns.y + n0.y);
                        else lowerNormalSum[who] = (n0.x, n0.y);
                    }
                    int lowerIdx = -1; int lv = 0;
                    foreach (var kv in lowerVotes) if (kv.Value > lv) { lv = kv.Value; lowerIdx = kv.Key; }
                    // At least two of the three probes must agree on the same neighbour, which
                    // filters out corners where the probes hit different pieces.
                    if (lowerIdx < 0 || lv < 2) continue;
                    // With zOf 3500 for this piece and 3200 for the neighbour, the step is 300 and
                    // a cut is made. With 3490 against 3500 nothing is recorded. A neighbour
                    // higher by at least 20 is stored as a reverse candidate instead.
                    if (zOf[i] - zOf[lowerIdx] < MinRiserMm)
                    {
                        if (zOf[lowerIdx] - zOf[i] >= MinRiserMm) stackRisers.Add((i, lowerIdx, ai, s, pts));
                        continue;
                    }
                    int hostLevel = levelOf[lowerIdx];
                    // The wall is hosted on the lower piece's level; without a level the cut is
                    // skipped.
                    if (hostLevel <= 0) continue;
                    var avgN = UnitOrZero(lowerNormalSum[lowerIdx]);
                    // LowerZ is the lower piece's Z plus any positive lift, matching the raised
                    // floor height set in CreatePieces.
                    cuts.Add(new RiserCut { Upper = i, Lower = lowerIdx, UpperSeg = ai, LowerSeg = FindFacingSeg(segsOf[lowerIdx], pts), Host = hostLevel, Nx = avgN.x, Ny = avgN.y, Height = zOf[i] - zOf[lowerIdx], LowerZ = zOf[lowerIdx] + (liftMm > 0 ? liftMm : 0.0), WallOnUpper = true });
                    covered.Add((i, lowerIdx, pts));
                }
            }

            // Обратные перепады: сосед выше — риссер по сегменту нижнего куска,
            // если тот же перепад ещё не учтён со стороны верхнего.
            foreach (var (ui, lo, ai, sg, rpts) in stackRisers)
            {
                // A reverse candidate is dropped when the same pair was already cut from the upper
                // side and its midpoint lies within 10 mm of that cut's sampled points.
                var centroid = rpts[rpts.Count / 2];
                bool dup = false;
                foreach (var (bu, bl, bpts) in covered)
                    if (bu == lo && bl == ui && PolygonOperations.DistanceToPolygonEdges(centroid, bpts) <= 10.0)
                    { dup = true; break; }
                if (dup || levelOf[ui] <= 0) continue;
                // Here ui is the piece that was sampled and is the lower one. The normal points
                // into its outline, so it again runs from the higher piece toward the lower.
                var avgN = NormalIntoOutline(rpts, outline[ui]);
                // WallOnUpper is false, so the wall follows segment ai of the lower piece itself.
                cuts.Add(new RiserCut { Upper = lo, Lower = ui, UpperSeg = FindFacingSeg(segsOf[lo], rpts), LowerSeg = ai, Host = levelOf[ui], Nx = avgN.x, Ny = avgN.y, Height = zOf[lo] - zOf[ui], LowerZ = zOf[ui] + (liftMm > 0 ? liftMm : 0.0), WallOnUpper = false });
            }

            return cuts;

            // Шаг по нормали от точки: первый чужой кусок в пределах 200 мм; возврат в свой — нет соседа.
            int TraceLowerPieceAndDistance((double x, double y) p, (double x, double y) n, int self, out double dist)
            {
                // Steps outward in 5 mm increments up to 200 mm, 40 probes in all. Re-entering the
                // piece's own outline, as at a concave bend, means no neighbour and returns −1.
                // Otherwise the first other piece containing the probe wins, and dist reports the
                // step at which it was found.
                dist = 0;
                for (double step = 5.0; step <= 200.0; step += 5.0)
                {
                    double qx = p.x + n.x * step;
                    double qy = p.y + n.y * step;
                    if (outline[self] != null && PolygonOperations.PointInPolygon(outline[self], qx, qy))
                        return -1;
                    for (int k = 0; k < pieces.Count; k++)
                    {
                        if (k == self || outline[k] == null) continue;
                        var bb = box[k];
                        if (qx < bb.minX || qx > bb.maxX || qy < bb.minY || qy > bb.maxY) continue;
                        if (PolygonOperations.PointInPolygon(outline[k], qx, qy))
                        {
                            dist = step;
                            return k;
                        }
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Picks the segment of a piece that lies along a sampled polyline from its neighbour. It
        /// counts source points within 25 mm of each segment's 25 samples and needs at least 2
        /// matches. The highest count wins, and a tie goes to the segment nearest the middle source
        /// point. Returns −1 when no segment qualifies.
        /// </summary>
        static int FindFacingSeg(List<BaselineSegment> segs, List<(double x, double y)> src)
        {
            if (segs == null || src == null || src.Count < 2) return -1;
            int best = -1, bestC = 0; double bestS = double.MaxValue;
            var probe = src[src.Count / 2];
            for (int si = 0; si < segs.Count; si++)
            {
                var pts2 = SampleSegment(segs[si], 24);
                if (pts2.Count < 2) continue;
                int c = 0;
                foreach (var p in src) if (PolyDist(p, pts2) <= 25.0) c++;
                if (c < 2) continue;
                double d = PolyDist(probe, pts2);
                if (c > bestC || (c == bestC && d < bestS)) { bestC = c; bestS = d; best = si; }
            }
            return bestC >= 2 ? best : -1;
        }

        /// <summary>
        /// The distance is taken to an open polyline, with no closing edge. It is double.MaxValue
        /// when the list has fewer than two points.
        /// </summary>
        static double PolyDist((double x, double y) p, List<(double x, double y)> poly)
        {
            double best = double.MaxValue;
            for (int i = 0; i < poly.Count - 1; i++)
                best = Math.Min(best, DistPointSeg(p.x, p.y, poly[i].x, poly[i].y, poly[i + 1].x, poly[i + 1].y));
            return best;
        }

        /// <summary>
        /// Moves a patch in place. The outlines are replaced with new lists. The segment entries
        /// are shifted in place, which changes only the clone's own copies made by ClonePatches.
        /// BoundaryA and BoundaryB are shared with the original piece, so they are cloned before
        /// being shifted.
        /// </summary>
        static void TranslatePatch(Patch piece, double dx, double dy)
        {
            if (piece == null) return;
            piece.Outline = TranslatePoly(piece.Outline, dx, dy);
            piece.OutlineFine = TranslatePoly(piece.OutlineFine, dx, dy);
            if (piece.Segments != null)
                for (int i = 0; i < piece.Segments.Count; i++)
                    piece.Segments[i] = TranslateSegment(piece.Segments[i], dx, dy);
            piece.BoundaryA = TranslateSegList(piece.BoundaryA, dx, dy);
            piece.BoundaryB = TranslateSegList(piece.BoundaryB, dx, dy);
        }

        static List<(double x, double y)> TranslatePoly(List<(double x, double y)> poly, double dx, double dy)
        {
            if (poly == null) return null;
            var r = new List<(double x, double y)>(poly.Count);
            foreach (var pt in poly) r.Add((pt.x + dx, pt.y + dy));
            return r;
        }

        static List<BaselineSegment> TranslateSegList(IReadOnlyList<BaselineSegment> segs, double dx, double dy)
        {
            if (segs == null) return null;
            var r = new List<BaselineSegment>(segs.Count);
            foreach (var s in segs) r.Add(TranslateSegment(CloneSegment(s), dx, dy));
            return r;
        }

        /// <summary>
        /// Shifts the geometry stored in the segment itself and returns the same instance. An arc
        /// moves its centre, start and end while keeping its radius. On a parse failure the segment
        /// is returned unchanged.
        /// </summary>
        static BaselineSegment TranslateSegment(BaselineSegment seg, double dx, double dy)
        {
            if (seg == null) return null;
            try
            {
                if (string.Equals(seg.Type, "arc", StringComparison.OrdinalIgnoreCase))
                {
                    var arc = JsonSerializer.Deserialize<ArcSegment>(seg.Geometry);
                    if (arc == null) return seg;
                    arc.Center = ShiftPt(arc.Center, dx, dy);
                    arc.Start = ShiftPt(arc.Start, dx, dy);
                    arc.End = ShiftPt(arc.End, dx, dy);
                    seg.Geometry = JsonSerializer.SerializeToElement(arc);
                }
                else
                {
                    var line = JsonSerializer.Deserialize<LineSegment>(seg.Geometry);
                    if (line == null) return seg;
                    line.Start = ShiftPt(line.Start, dx, dy);
                    line.End = ShiftPt(line.End, dx, dy);
                    seg.Geometry = JsonSerializer.SerializeToElement(line);
                }
                return seg;
            }
            catch { return seg; }
        }

        static BaselinePoint2D ShiftPt(BaselinePoint2D p, double dx, double dy)
            => new BaselinePoint2D { X = p.X + dx, Y = p.Y + dy };

        /// <summary>
        /// Null entries are left out, so the copy can be shorter than the input. Outlines are
        /// copied and segments deep-cloned, but the boundary lists are shared references.
        /// </summary>
        private static List<Patch> ClonePatches(IReadOnlyList<Patch> pieces)
        {
            var copies = new List<Patch>(pieces?.Count ?? 0);
            if (pieces == null) return copies;
            foreach (var p in pieces)
            {
                if (p == null) continue;
                copies.Add(new Patch
                {
                    Outline = p.Outline == null ? null : new List<(double x, double y)>(p.Outline),
                    OutlineFine = p.OutlineFine == null ? null : new List<(double x, double y)>(p.OutlineFine),
                    Segments = p.Segments?.Select(CloneSegment).ToList(),
                    BoundaryA = p.BoundaryA,
                    BoundaryB = p.BoundaryB,
                    PreferTrueArcs = p.PreferTrueArcs,
                    TopZ = p.TopZ,
                    LevelId = p.LevelId,
                    SupportObjectId = p.SupportObjectId,
                    PlacementZ = p.PlacementZ,
                    FloorBaseZ = p.FloorBaseZ,
                    SlabMm = p.SlabMm,
                });
            }
            return copies;
        }

        /// <summary>
        /// JsonElement.Clone detaches the geometry from its source document, so the copy can be
        /// changed and kept independently.
        /// </summary>
        private static BaselineSegment CloneSegment(BaselineSegment s)
        {
            if (s == null) return null;
            return new BaselineSegment
            {
                Type = s.Type,
                Geometry = s.Geometry.Clone(),
                Length = s.Length,
                Index = s.Index,
            };
        }

        /// <summary>
        /// Wraps one segment into an open single-segment curve. heightMm becomes the wall height
        /// and voMm its vertical offset. Returns false without adding a plan when the level is
        /// invalid or no curve can be built.
        /// </summary>
        private bool TryAddWallPlan(List<WallPlan> plans, BaselineSegment seg,
            int hostLevel, double heightMm, double voMm)
        {
            if (seg == null || hostLevel <= 0) return false;
            var segs = new List<BaselineSegment> { seg };
            var curveData = new BaselineCurve
            {
                Segments = segs,
                SegmentCount = 1,
                IsClosed = false,
                IsPolycurve = false,
                CurveType = "2D",
                ReconstructionNotes = "DrapeRiser",
            };
            var curve = _floorFactory.BuildCurve(_app.Math, curveData, true, true);
            if (curve == null) return false;
            plans.Add(new WallPlan { Curve = curve, HostLevel = hostLevel, HeightMm = heightMm, VoMm = voMm });
            return true;
        }

        /// <summary>
        /// The normal points from the higher piece toward the lower one. A positive offset moves
        /// the segment toward the higher piece; then the segment is reversed if needed so that its
        /// left side faces the lower piece. A zero normal returns the segment unchanged, without
        /// any offset.
        /// </summary>
        private static BaselineSegment ApplyRiserSide(BaselineSegment seg, double offsetMm, double nLowerX, double nLowerY)
        {
            if (seg == null) return seg;
            // Смещение против n, тело стены ориентируется вдоль n.
            if (nLowerX * nLowerX + nLowerY * nLowerY < 1e-12) return seg;
            var shifted = OffsetAlongDir(seg, offsetMm, towardUpperX: -nLowerX, towardUpperY: -nLowerY);
            return OrientBodyAlong(shifted, nLowerX, nLowerY);
        }

        /// <summary>
        /// The target point sits 1 mm from the middle sample (index 4 of 9) in the given direction.
        /// For an arc, OffsetSegmentToward compares that point's distance from the centre with the
        /// radius to choose whether to shrink or grow it.
        /// </summary>
        private static BaselineSegment OffsetAlongDir(BaselineSegment seg, double offsetMm, double towardUpperX, double towardUpperY)
        {
            if (Math.Abs(offsetMm) < 0.5) return seg;
            var pts = SampleSegment(seg, 8);
            if (pts.Count < 3) return seg;
            int m = pts.Count / 2;
            return OffsetSegmentToward(seg, offsetMm, pts[m].x + towardUpperX, pts[m].y + towardUpperY);
        }

        /// <summary>
        /// The chord runs between samples 3 and 5 of the 9. The segment is kept when the chord's
        /// left normal has a non-negative dot product with the body direction, and reversed
        /// otherwise.
        /// </summary>
        private static BaselineSegment OrientBodyAlong(BaselineSegment seg, double bodyX, double bodyY)
        {
            if (seg == null) return seg;
            var pts = SampleSegment(seg, 8);
            if (pts.Count < 3) return seg;
            int m = pts.Count / 2;
            var a = pts[m - 1]; var b = pts[m + 1];
            double dx = b.x - a.x, dy = b.y - a.y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) return seg;
            double rx = -dy / len, ry = dx / len; // normal of chord
            if (rx * bodyX + ry * bodyY >= 0) return seg;
            return ReverseSegment(seg);
        }

        /// <summary>
        /// Vectors shorter than 1e-12 become (0,0), which callers treat as "no direction".
        /// </summary>
        private static (double x, double y) UnitOrZero((double x, double y) v)
        {
            double m = Math.Sqrt(v.x * v.x + v.y * v.y);
            return m < 1e-12 ? (0, 0) : (v.x / m, v.y / m);
        }

        /// <summary>Нормаль в середине pts, направленная внутрь target.</summary>
        private static (double x, double y) NormalIntoOutline(List<(double x, double y)> pts, List<(double x, double y)> target)
        {
            // Probes 5 mm along the left normal at the middle point. When that probe is outside
            // target, the flipped normal is returned without a second test.
            if (pts == null || pts.Count < 3 || target == null) return (0, 0);
            int m = pts.Count / 2;
            var a = pts[Math.Max(0, m - 1)]; var b = pts[Math.Min(pts.Count - 1, m + 1)];
            double dx = b.x - a.x, dy = b.y - a.y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) return (0, 0);
            double nx = -dy / len, ny = dx / len;
            var mid = pts[m];
            if (!PolygonOperations.PointInPolygon(target, mid.x + nx * 5.0, mid.y + ny * 5.0))
            { nx = -nx; ny = -ny; }
            return (nx, ny);
        }

        private static BaselineSegment ReverseSegment(BaselineSegment s)
        {
            // Swaps the endpoints. For arcs, "clockwise" becomes "counterclockwise" and any other
            // value, including null, becomes "clockwise". Returns a new segment with a lower-case
            // type, or the original when parsing fails.
            try
            {
                if (string.Equals(s.Type, "arc", StringComparison.OrdinalIgnoreCase))
                {
                    var arc = JsonSerializer.Deserialize<ArcSegment>(s.Geometry);
                    if (arc == null) return s;
                    (arc.Start, arc.End) = (arc.End, arc.Start);
                    bool cw = string.Equals(arc.Direction, "clockwise", StringComparison.OrdinalIgnoreCase);
                    arc.Direction = cw ? "counterclockwise" : "clockwise";
                    return new BaselineSegment { Type = "arc", Geometry = JsonSerializer.SerializeToElement(arc), Length = s.Length, Index = s.Index };
                }
                var line = JsonSerializer.Deserialize<LineSegment>(s.Geometry);
                if (line == null) return s;
                (line.Start, line.End) = (line.End, line.Start);
                return new BaselineSegment { Type = "line", Geometry = JsonSerializer.SerializeToElement(line), Length = s.Length, Index = s.Index };
            }
            catch { return s; }
        }

        private static int ResolveHostLevel(IModelObjectCollection objects, Patch lower)
        {
            // Uses the patch's own level first and falls back to its support object's level.
            // Returns 0 when neither gives one.
            int hostLevel = lower?.LevelId ?? 0;
            if ((hostLevel <= 0) && lower != null && lower.SupportObjectId > 0 && objects != null)
            {
                try
                {
                    if (objects.GetById(lower.SupportObjectId) is ILevelObject slo)
                        hostLevel = slo.LevelId;
                }
                catch { }
            }
            return hostLevel;
        }

        /// <summary>Наименьший подъём от za до других кусков, не меньший MinRiserMm.</summary>
        private static double MinRiseFrom(double za, IReadOnlyList<Patch> patches)
        {
            // Returns double.MaxValue when no patch rises by at least MinRiserMm. For example,
            // from 3000 with patches at 3010, 3300 and 3600, the rise of 10 is ignored and the
            // result is 300.
            double best = double.MaxValue;
            if (patches == null) return best;
            for (int c = 0; c < patches.Count; c++)
            {
                var patch = patches[c];
                if (patch == null) continue;
                double d = PatchZ(patch) - za;
                if (d >= MinRiserMm && d < best) best = d;
            }
            return best;
        }

        /// <summary>Z куска: отметка размещения, если задана, иначе верх.</summary>
        private static double PatchZ(Patch p)
            => Math.Abs(p.PlacementZ) > 1.0 ? p.PlacementZ : p.TopZ;

        private List<BaselineSegment> WallSegmentsForPiece(Patch piece)
        {
            // Real boundary segments are preferred. Without them, straight segments are rebuilt
            // from the fine ring, and edges shorter than 50 mm are dropped. A densely tessellated
            // curve can therefore give no wall segments along that stretch.
            if (piece?.Segments != null && piece.Segments.Count > 0)
                return piece.Segments;

            var ring = PolygonOperations.EnsureClosedCopy(piece.OutlineFine ?? piece.Outline);
            var segs = new List<BaselineSegment>();
            if (ring != null)
                for (int i = 0; i < ring.Count - 1; i++)
                {
                    var line = RebuildLine(ring[i], ring[i + 1], segs.Count);
                    if (line != null) segs.Add(line);
                }
            return segs;
        }

        private static BaselineSegment RebuildLine((double x, double y) a, (double x, double y) b, int index)
        {
            // Edges under 50 mm return null. The index stored is the position in the rebuilt list,
            // not in the ring.
            double len = SegLen(a, b);
            if (len < 50) return null;
            var line = new LineSegment
            {
                Start = new BaselinePoint2D { X = a.x, Y = a.y },
                End = new BaselinePoint2D { X = b.x, Y = b.y },
                Length = len,
                Type = "line",
            };
            return new BaselineSegment
            {
                Type = "line",
                Geometry = JsonSerializer.SerializeToElement(line),
                Length = len,
                Index = index,
            };
        }

        private int CreateOneWall(IModel model, WallPlan plan)
        {
            // Creates a wall on its host level with an identity placement. The baseline is set in
            // an identity 2D system, so the curve's global coordinates are used as they are.
            // Height and vertical offset are written as integer or double to match each
            // parameter's type. Any exception returns 0.
            if (model == null || plan?.Curve == null || plan.HostLevel <= 0) return 0;
            try
            {
                var args = model.CreateNewEntityArgs();
                args.TypeId = EntityTypes.Wall;
                args.HostObjectId = plan.HostLevel;
                args.Placement3D = new Placement3D
                {
                    Origin = new Point3D { X = 0, Y = 0, Z = 0 },
                    xAxis = new Vector3D { X = 1, Y = 0, Z = 0 },
                    zAxis = new Vector3D { X = 0, Y = 0, Z = 1 },
                };
                var obj = model.CreateObject(args);
                if (obj == null) return 0;

                if (obj is IBaseline2DObject b2)
                {
                    var placement = new Placement2D
                    {
                        Origin = new Point2D { X = 0, Y = 0 },
                        xAxis = new Vector2D { X = 1, Y = 0 },
                    };
                    b2.SetBaselineInCS(placement, plan.Curve);
                }

                var pc = obj.GetParameters();
                TrySetParam(pc, Parameters.WallHeight, plan.HeightMm);
                if (pc.Contains(GuidVerticalOffset))
                {
                    var voP = pc.Get(GuidVerticalOffset);
                    if (voP.ValueType == ParameterValueType.ParameterValueType_Int) voP.SetIntValue((int)Math.Round(plan.VoMm));
                    else voP.SetDoubleValue(plan.VoMm);
                }

                return obj.Id > 0 ? obj.Id : 0;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "FloorDrape CreateOneWall failed");
                return 0;
            }
        }

        /// <summary>
        /// Rounds to int for integer parameters. Missing parameters and errors leave the value
        /// unchanged without any report.
        /// </summary>
        private static void TrySetParam(IParameterContainer pc, Guid id, double value)
        {
            if (pc == null) return;
            try
            {
                if (!pc.Contains(id)) return;
                var p = pc.Get(id);
                if (p.ValueType == ParameterValueType.ParameterValueType_Int) p.SetIntValue((int)Math.Round(value));
                else p.SetDoubleValue(value);
            }
            catch { }
        }

        /// <summary>Части сегмента, лежащие внутри нижнего контура или на его границе.</summary>
        private static List<BaselineSegment> PortionInside(BaselineSegment seg,
            List<(double x, double y)> lower)
        {
            // Samples 97 points, collects runs of consecutive points inside or within 0.2 mm of
            // the lower outline, and rebuilds each run as a sub-segment. Runs under 1 mm long are
            // dropped.
            var clipped = new List<BaselineSegment>();
            var pts = SampleSegment(seg, 96);
            if (pts.Count < 2 || lower == null) return clipped;

            int i = 0;
            while (i < pts.Count)
            {
                while (i < pts.Count && !PolygonOperations.PointInPolygonOrOnBoundary(lower, pts[i].x, pts[i].y, WallTessChordMm))
                    i++;
                if (i >= pts.Count) break;
                int j = i;
                while (j + 1 < pts.Count && PolygonOperations.PointInPolygonOrOnBoundary(lower, pts[j + 1].x, pts[j + 1].y, WallTessChordMm))
                    j++;
                if (SegLen(pts[i], pts[j]) >= 1.0)
                {
                    var sub = RebuildSegment(seg, pts[i], pts[j]);
                    if (sub != null) clipped.Add(sub);
                }
                i = j + 1;
            }
            return clipped;
        }

        private static bool PointAt(BaselineSegment seg, double t, out (double x, double y) p)
        {
            // t runs from 0 to 1 along the line, or along the arc's sweep in its stated direction.
            // An arc with zero sweep or a near-zero radius returns false; SampleSegment instead
            // treats such an arc as a full circle.
            p = default;
            try
            {
                if (string.Equals(seg.Type, "arc", StringComparison.OrdinalIgnoreCase))
                {
                    var a = JsonSerializer.Deserialize<ArcSegment>(seg.Geometry);
                    if (a == null || a.Radius < 1e-6) return false;
                    double sa = Math.Atan2(a.Start.Y - a.Center.Y, a.Start.X - a.Center.X);
                    double ea = Math.Atan2(a.End.Y - a.Center.Y, a.End.X - a.Center.X);
                    bool cw = string.Equals(a.Direction, "clockwise", StringComparison.OrdinalIgnoreCase);
                    double sw = cw ? NormAng(sa - ea) : NormAng(ea - sa);
                    if (sw < 1e-9) return false;
                    double au = cw ? sa - sw * t : sa + sw * t;
                    p = (a.Center.X + a.Radius * Math.Cos(au), a.Center.Y + a.Radius * Math.Sin(au));
                    return true;
                }
                var l = JsonSerializer.Deserialize<LineSegment>(seg.Geometry);
                if (l == null) return false;
                p = (l.Start.X + (l.End.X - l.Start.X) * t, l.Start.Y + (l.End.Y - l.Start.Y) * t);
                return true;
            }
            catch { return false; }
        }

        /// <summary>Сегмент нижнего (начало, середина, конец) лежит на одном из сегментов верхнего.</summary>
        private static bool IsSharedCut(BaselineSegment lower, List<BaselineSegment> higher)
        {
            // True only when the start, middle and end of the lower segment all lie within 0.2 mm
            // of one and the same higher segment.
            if (lower == null || higher == null || higher.Count == 0) return false;
            if (!PointAt(lower, 0, out var s) || !PointAt(lower, 0.5, out var m) || !PointAt(lower, 1, out var e))
                return false;
            for (int hi = 0; hi < higher.Count; hi++)
            {
                var hs = higher[hi];
                if (hs == null) continue;
                if (PolygonContourProcessor.PointOnSegment(s, hs, WallTessChordMm)
                    && PolygonContourProcessor.PointOnSegment(m, hs, WallTessChordMm)
                    && PolygonContourProcessor.PointOnSegment(e, hs, WallTessChordMm))
                    return true;
            }
            return false;
        }

        /// <summary>Участки сегмента внутри нижнего контура и не дальше LongRiserTolMm от границы верхнего.</summary>
        private static List<BaselineSegment> TrimSegmentToSharedRiser(BaselineSegment seg,
            List<(double x, double y)> lowerClip,
            List<(double x, double y)> higherClip)
        {
            // This overload discards the diagnostic outputs.
            return TrimSegmentToSharedRiser(seg, lowerClip, higherClip, out _, out _);
        }

        private static List<BaselineSegment> TrimSegmentToSharedRiser(BaselineSegment seg,
            List<(double x, double y)> lowerClip,
            List<(double x, double y)> higherClip,
            out int why, out double nearMm)
        {
            // why is 0 when a sub-segment was kept. It is 1 when no sample qualified or sampling
            // failed, 2 when only runs shorter than 5 mm qualified, and 3 when a run was rejected
            // for distance. nearMm is the smallest distance to the higher outline among samples
            // within 2 mm of the lower outline, or −1 when there are none.
            why = 0; nearMm = -1;
            var clipped = new List<BaselineSegment>();
            var pts = SampleSegment(seg, 96);
            if (pts.Count < 2) { why = 1; return clipped; }

            var dist = new double[pts.Count];
            var near = new bool[pts.Count];
            var ok = new bool[pts.Count];
            for (int k = 0; k < pts.Count; k++)
            {
                dist[k] = DistToOutline(higherClip, pts[k].x, pts[k].y);
                near[k] = PolygonOperations.PointInPolygonOrOnBoundary(lowerClip, pts[k].x, pts[k].y, 2.0);
                if (near[k] && (nearMm < 0 || dist[k] < nearMm)) nearMm = dist[k];
                ok[k] = near[k] && dist[k] <= LongRiserTolMm;
            }

            int i = 0;
            bool any = false;
            while (i < pts.Count)
            {
                while (i < pts.Count && !ok[i]) i++;
                if (i >= pts.Count) break;
                any = true;
                int j = i;
                while (j + 1 < pts.Count && ok[j + 1]) j++;
                // For a 1000 mm segment the 97 samples are about 10.4 mm apart, so a run of a
                // single sample has length 0 and is rejected as too short.
                double spanLen = SegLen(pts[i], pts[j]);
                double spanDist = dist[(i + j) / 2];
                bool keep = spanLen >= LongRiserMinLenMm && spanDist <= LongRiserTolMm;
                if (!keep)
                {
                    if (spanLen < LongRiserMinLenMm) why = why == 0 ? 2 : why;
                    else why = 3;
                }
                if (keep)
                {
                    var sub = RebuildSegment(seg, pts[i], pts[j]);
                    if (sub != null) clipped.Add(sub);
                }
                i = j + 1;
            }
            if (!any) why = 1;
            if (clipped.Count > 0) why = 0;
            return clipped;
        }

        private static List<(double x, double y)> SampleSegment(BaselineSegment seg, int n)
        {
            // Returns n + 1 evenly spaced points including both ends, or an empty list when the
            // geometry does not parse. A null type takes the line branch.
            var pts = new List<(double, double)>();
            if (string.Equals(seg.Type, "arc", StringComparison.OrdinalIgnoreCase))
            {
                ArcSegment a;
                try { a = JsonSerializer.Deserialize<ArcSegment>(seg.Geometry); }
                catch { return pts; }
                if (a == null) return pts;
                double sa = Math.Atan2(a.Start.Y - a.Center.Y, a.Start.X - a.Center.X);
                double ea = Math.Atan2(a.End.Y - a.Center.Y, a.End.X - a.Center.X);
                bool cw = string.Equals(a.Direction, "clockwise", StringComparison.OrdinalIgnoreCase);
                double sw = cw ? NormAng(sa - ea) : NormAng(ea - sa);
                // Coincident start and end angles give zero sweep, which is treated as a full
                // circle. For example, a counterclockwise arc from 0 to π/2 with n = 4 gives
                // points at 0°, 22.5°, 45°, 67.5° and 90°.
                if (sw < 1e-6) sw = 2 * Math.PI - 1e-6;
                for (int i = 0; i <= n; i++)
                {
                    double t = i / (double)n;
                    double a2 = cw ? sa - sw * t : sa + sw * t;
                    pts.Add((a.Center.X + a.Radius * Math.Cos(a2), a.Center.Y + a.Radius * Math.Sin(a2)));
                }
            }
            else
            {
                LineSegment l;
                try { l = JsonSerializer.Deserialize<LineSegment>(seg.Geometry); }
                catch { return pts; }
                if (l == null) return pts;
                for (int i = 0; i <= n; i++)
                {
                    double t = i / (double)n;
                    pts.Add((l.Start.X + (l.End.X - l.Start.X) * t, l.Start.Y + (l.End.Y - l.Start.Y) * t));
                }
            }
            return pts;
        }

        private static BaselineSegment RebuildSegment(BaselineSegment src, (double x, double y) a, (double x, double y) b)
        {
            // For an arc, the endpoints are projected onto its circle while centre, radius and
            // direction stay the same, and the source Length is kept. Endpoints closer than 1 mm
            // give null. A line gets the new endpoints and a recomputed length.
            if (string.Equals(src.Type, "arc", StringComparison.OrdinalIgnoreCase))
            {
                ArcSegment arc;
                try { arc = JsonSerializer.Deserialize<ArcSegment>(src.Geometry); }
                catch { return null; }
                if (arc == null || arc.Radius < 0.001) return null;
                var s = ProjectOnCircle(arc.Center, arc.Radius, a);
                var e = ProjectOnCircle(arc.Center, arc.Radius, b);
                double dx = e.X - s.X, dy = e.Y - s.Y;
                if (dx * dx + dy * dy < 1.0) return null;
                arc.Start = s;
                arc.End = e;
                return new BaselineSegment
                {
                    Type = "arc",
                    Geometry = JsonSerializer.SerializeToElement(arc),
                    Length = src.Length,
                    Index = src.Index,
                };
            }
            LineSegment line;
            try { line = JsonSerializer.Deserialize<LineSegment>(src.Geometry); }
            catch { return null; }
            if (line == null) return null;
            line.Start = new BaselinePoint2D { X = a.x, Y = a.y };
            line.End = new BaselinePoint2D { X = b.x, Y = b.y };
            line.Length = SegLen(a, b);
            return new BaselineSegment
            {
                Type = "line",
                Geometry = JsonSerializer.SerializeToElement(line),
                Length = line.Length,
                Index = src.Index,
            };
        }

        /// <summary>Сдвиг сегмента на offsetMm в сторону точки (towardX, towardY); для дуги — смена радиуса.</summary>
        private static BaselineSegment OffsetSegmentToward(
            BaselineSegment seg,
            double offsetMm,
            double towardX,
            double towardY)
        {
            if (Math.Abs(offsetMm) < 0.5) return seg;
            // For an arc, a target inside the circle shrinks the radius and one outside grows it;
            // for example, radius 1000 and offset 50 give 950 toward the inside. A result under 1
            // mm leaves the segment unchanged.
            if (string.Equals(seg.Type, "arc", StringComparison.OrdinalIgnoreCase))
            {
                ArcSegment arc;
                try { arc = JsonSerializer.Deserialize<ArcSegment>(seg.Geometry); }
                catch { return seg; }
                if (arc == null) return seg;
                double r0 = arc.Radius;
                double toVertex = Dist(arc.Center.X, arc.Center.Y, towardX, towardY);
                double rNew = toVertex < r0 ? r0 - offsetMm : r0 + offsetMm;
                if (rNew < 1.0) return seg;
                arc.Radius = rNew;
                arc.Start = ProjectOnCircle(arc.Center, rNew, arc.Start);
                arc.End = ProjectOnCircle(arc.Center, rNew, arc.End);
                return new BaselineSegment
                {
                    Type = "arc",
                    Geometry = JsonSerializer.SerializeToElement(arc),
                    Length = seg.Length,
                    Index = seg.Index,
                };
            }

            LineSegment line;
            try { line = JsonSerializer.Deserialize<LineSegment>(seg.Geometry); }
            catch { return seg; }
            if (line == null) return seg;

            double dx = line.End.X - line.Start.X;
            double dy = line.End.Y - line.Start.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-6) return seg;
            double nx = -dy / len;
            double ny = dx / len;
            double mx = (line.Start.X + line.End.X) * 0.5;
            double my = (line.Start.Y + line.End.Y) * 0.5;
            // The side is chosen by projecting the target onto the left normal. For example, a
            // line from (0,0) to (1000,0) with target (500,−1) and offset 50 flips to (0,−1) and
            // moves to y = −50.
            double towardNormal = (towardX - mx) * nx + (towardY - my) * ny;
            if (towardNormal < 0.0) { nx = -nx; ny = -ny; }

            line.Start = new BaselinePoint2D { X = line.Start.X + nx * offsetMm, Y = line.Start.Y + ny * offsetMm };
            line.End = new BaselinePoint2D { X = line.End.X + nx * offsetMm, Y = line.End.Y + ny * offsetMm };
            return new BaselineSegment
            {
                Type = "line",
                Geometry = JsonSerializer.SerializeToElement(line),
                Length = line.Length,
                Index = seg.Index,
            };
        }

        private static BaselinePoint2D ProjectOnCircle(BaselinePoint2D c, double r, BaselinePoint2D p)
            => ProjectOnCircle(c, r, (p.X, p.Y));

        /// <summary>
        /// A point at the centre has no direction, so it maps to the point at angle 0 on the
        /// circle.
        /// </summary>
        private static BaselinePoint2D ProjectOnCircle(BaselinePoint2D c, double r, (double x, double y) p)
        {
            double dx = p.x - c.X, dy = p.y - c.Y;
            double d = Math.Sqrt(dx * dx + dy * dy);
            if (d < 1e-9) return new BaselinePoint2D { X = c.X + r, Y = c.Y };
            return new BaselinePoint2D { X = c.X + r * dx / d, Y = c.Y + r * dy / d };
        }

        /// <summary>
        /// This is the average of the vertices. A closed ring counts its repeated first point
        /// twice. An empty list gives (0,0).
        /// </summary>
        private static (double x, double y) Centroid(List<(double x, double y)> poly)
        {
            double sx = 0, sy = 0;
            int n = 0;
            foreach (var p in poly) { sx += p.x; sy += p.y; n++; }
            return n > 0 ? (sx / n, sy / n) : (0, 0);
        }

        /// <summary>Расстояние от точки до рёбер контура.</summary>
        private static double DistToOutline(List<(double x, double y)> poly, double x, double y)
        {
            // A repeated closing point is ignored, and the wrap-around edge is still measured. An
            // empty list gives double.MaxValue.
            double best = double.MaxValue;
            int n = poly.Count;
            int edges = n;
            if (n > 1 && Math.Abs(poly[0].x - poly[n - 1].x) < 1e-6 && Math.Abs(poly[0].y - poly[n - 1].y) < 1e-6)
                edges = n - 1;
            for (int i = 0; i < edges; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % edges];
                best = Math.Min(best, DistPointSeg(x, y, a.x, a.y, b.x, b.y));
            }
            return best;
        }

        /// <summary>
        /// The projection parameter is clamped to [0,1], so points beyond either end are measured
        /// to that endpoint. A zero-length segment is treated as a point.
        /// </summary>
        private static double DistPointSeg(double px, double py, double ax, double ay, double bx, double by)
        {
            double vx = bx - ax, vy = by - ay;
            double len2 = vx * vx + vy * vy;
            if (len2 < 1e-12) return Dist(px, py, ax, ay);
            double t = ((px - ax) * vx + (py - ay) * vy) / len2;
            t = Math.Max(0, Math.Min(1, t));
            return Dist(px, py, ax + t * vx, ay + t * vy);
        }

        private static double Dist(double x0, double y0, double x1, double y1)
        {
            double dx = x1 - x0, dy = y1 - y0;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static double SegLen((double x, double y) a, (double x, double y) b)
            => Dist(a.x, a.y, b.x, b.y);

        /// <summary>
        /// Wraps an angle into [0, 2π) by whole turns.
        /// </summary>
        private static double NormAng(double a)
        {
            while (a < 0) a += 2 * Math.PI;
            while (a >= 2 * Math.PI) a -= 2 * Math.PI;
            return a;
        }

        private static double SignedArea(List<(double x, double y)> poly)
        {
            // Shoelace sum, positive for counterclockwise rings. A repeated closing point is
            // skipped. For example, the square (0,0), (10,0), (10,10), (0,10), (0,0) gives 100.
            if (poly == null || poly.Count < 3) return 0;
            double area = 0;
            int n = poly.Count;
            int edges = n;
            if (n > 1 && Math.Abs(poly[0].x - poly[n - 1].x) < 1e-9 && Math.Abs(poly[0].y - poly[n - 1].y) < 1e-9)
                edges = n - 1;
            for (int i = 0; i < edges; i++)
            {
                var p0 = poly[i];
                var p1 = poly[(i + 1) % edges];
                area += p0.x * p1.y - p1.x * p0.y;
            }
            return 0.5 * area;
        }

        /// <summary>
        /// One flat piece of support or of the clipped floor. Z comes from TopZ and PlacementZ, or
        /// from FloorBaseZ for floor supports. SlabMm &gt; 0 marks pieces whose support is a floor.
        /// </summary>
        public sealed class Patch
        {
            public List<(double X, double Y)> Outline { get; set; }
            /// <summary>Точный контур — для риссеров.</summary>
            public List<(double x, double y)> OutlineFine { get; set; }
            public List<BaselineSegment> Segments { get; set; }
            /// <summary>Сегменты контуров, из пересечения которых получен кусок.</summary>
            public List<BaselineSegment> BoundaryA { get; set; }
            public List<BaselineSegment> BoundaryB { get; set; }
            /// <summary>Строить слой по дуговым сегментам, а не по многоугольнику.</summary>
            public bool PreferTrueArcs { get; set; }
            /// <summary>Верх опоры, мм.</summary>
            public double TopZ { get; set; }
            public int LevelId { get; set; }
            /// <summary>
            /// The model id of the supporting object. Export patches get it after creation in
            /// CollectTopFacePatchesFromExport.
            /// </summary>
            public int SupportObjectId { get; set; }
            /// <summary>Z размещения опорного объекта.</summary>
            public double PlacementZ { get; set; }
            
            /// <summary>
            /// Base Z of a support floor: its placement Z when that is further than 1 mm from 0,
            /// otherwise its vertical offset. Riser heights between floor supports are measured
            /// from it.
            /// </summary>
            public double FloorBaseZ { get; set; }
            /// <summary>Толщина опорного перекрытия, мм.</summary>
            public double SlabMm { get; set; }
        }

        /// <summary>
        /// Result of CaptureBed: patches, the ids accepted as supports, the count of skipped sloped
        /// triangles and the size of the selection.
        /// </summary>
        public sealed class Bed
        {
            /// <summary>Плоские куски опоры.</summary>
            public List<Patch> Patches { get; set; } = new List<Patch>();
            public HashSet<int> SupportObjectIds { get; set; } = new HashSet<int>();
            public int SkippedSloped { get; set; }
            public int SourceObjectCount { get; set; }
        }

        /// <summary>
        /// Contour and parameters of the floor being draped, as read by TryReadSourceFloor.
        /// Parameters that could not be read are 0.
        /// </summary>
        public sealed class SourceStyle
        {
            public List<(double x, double y)> Outline { get; set; }
            public List<(double x, double y)> OutlineFine { get; set; }
            public List<BaselineSegment> Segments { get; set; }
            public double ThicknessMm { get; set; }
            public int MaterialId { get; set; }
            public double RoundingRadiusMm { get; set; }
            public int LevelId { get; set; }
        }

        /// <summary>
        /// Error stays null on success. CreatedCount and WallCount mirror the id lists, and
        /// WallCount stays 0 when no walls were planned.
        /// </summary>
        public sealed class CreateResult
        {
            /// <summary>Каждый созданный слой — отдельное перекрытие.</summary>
            public List<int> CreatedIds { get; } = new List<int>();
            /// <summary>Созданные стены-риссеры.</summary>
            public List<int> WallIds { get; } = new List<int>();
            public int CreatedCount { get; set; }
            public int WallCount { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// Everything needed to create one riser wall, prepared before the undoable operation
        /// opens.
        /// </summary>
        private sealed class WallPlan
        {
            public ICurve2D Curve;
            public int HostLevel;
            public double HeightMm;
            public double VoMm;
        }

    }
}
