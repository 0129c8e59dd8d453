/*
 * Splits one floor or hatch in the Renga model into several new objects along picked cut lines.
 * CaptureSource reads the source contour, level, parameters and properties into a SourceFloor.
 * ReadCutLines turns picked objects into line and arc cut segments. SplitPieces applies the cuts
 * to the contour ring. CreatePieces then builds one object per piece inside an undoable operation,
 * can delete the source, and copies style values onto the new objects in a second operation. The
 * only state shared between the calls is the SourceFloor and the piece list the caller passes
 * along, so the caller must run them in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using RenteVo.Generator.BIM;
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Infrastructure;
using RenteVo.Generator.Materials;
using RenteVo.Generator.Models;
using NLog;
using Renga;

namespace RenteVo.Generator.Features
{
    /// <summary>
    /// Stateless between calls apart from the injected collaborators. Each public method takes its
    /// inputs as arguments, so one instance can serve repeated split commands.
    /// </summary>
    public sealed class FloorSplitService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly Guid GuidVerticalOffset = new Guid("337fd89b-763e-46dc-b1a9-7aecb253adbf");
        private static readonly Guid GuidRoundingRadius = new Guid("3b97850d-d3ea-4a2d-91ff-0bc572d8795d");
        private static readonly Guid GuidParentObjectUniqueId = new Guid("0d915b9f-2c28-4c3a-9d9f-4055fb7de95a");
        /// <summary>
        /// Written into every piece's FloorGridParameters as its control type.
        /// </summary>
        private const string ControlType = "misc_split";
        /// <summary>
        /// This value and the next are passed to FloorDrapeService.TryReadContour when the source
        /// contour is read.
        /// </summary>
        private const double PieceChordErrMm = 0.6;
        private const int PieceMaxArcSamples = 64;
        /// <summary>Fallback hatch type id when EntityTypes.Hatch is unavailable.</summary>
        private static readonly Guid HatchTypeIdFallback = new Guid("84b43087-d4a4-4cce-b34d-40e283d9e691");
        /// <summary>
        /// The application handle. It gives access to the project, the model and the geometry
        /// factory (_app.Math) used when building curves.
        /// </summary>
        private readonly IApplication _app;
        private readonly FloorObjectFactory _floorFactory;
        private readonly PolygonContourProcessor _contourProcessor;
        private readonly MaterialResolver _materials;

        public FloorSplitService(IApplication app, FloorObjectFactory floorFactory, PolygonContourProcessor contourProcessor, MaterialResolver materials)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            _floorFactory = floorFactory ?? throw new ArgumentNullException(nameof(floorFactory));
            _contourProcessor = contourProcessor ?? throw new ArgumentNullException(nameof(contourProcessor));
            _materials = materials ?? throw new ArgumentNullException(nameof(materials));
        }

        /// <summary>
        /// Holds what CaptureSource read from the source object. Floors fill the numeric fields,
        /// while hatches fill ParameterSnapshot instead. RoundingRadiusMm feeds piece geometry, and
        /// RoundingRadiusRaw keeps the parameter's own value so it can be written back unchanged.
        /// </summary>
        public sealed class SourceFloor
        {
            public int Id { get; set; }
            public int LevelId { get; set; }
            public bool IsHatch { get; set; }
            public List<BaselineSegment> Segments { get; set; }
            public List<(double X, double Y)> Outline { get; set; }
            public double ThicknessMm { get; set; }
            public int MaterialId { get; set; }
            public double VerticalOffsetMm { get; set; }
            public double RoundingRadiusMm { get; set; }
            public double RoundingRadiusRaw { get; set; }
            public List<(Guid Id, string Value)> PropertySnapshot { get; set; }
            public List<(Guid Id, ParameterValueType VType, object Value)> ParameterSnapshot { get; set; }
            /// <summary>
            /// Filled by CountOpeningsOn for floors and always 0 for hatches. It only feeds the
            /// OpeningsWarning text, because openings are not copied to the pieces.
            /// </summary>
            public int OpeningCount { get; set; }
        }

        /// <summary>
        /// One split result: the segment ring that geometry is built from and its closed point
        /// outline, which is the fallback contour.
        /// </summary>
        public sealed class Piece
        {
            public List<BaselineSegment> Segments { get; set; }
            public List<(double X, double Y)> Outline { get; set; }
        }

        /// <summary>
        /// Error stays null on success. On failure it carries a user-facing message and
        /// CreatedCount stays 0.
        /// </summary>
        public sealed class CreateResult
        {
            public List<int> CreatedIds { get; } = new List<int>();
            public int CreatedCount { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// Reads the selected floor or hatch: its outer contour as baseline segments and a closed
        /// outline (project units = mm), its level, and the parameters and properties to carry over.
        /// </summary>
        public SourceFloor CaptureSource(IModelObject obj)
        {
            // Returns null rather than throwing for any unusable input: a null object, another
            // object type, an unreadable contour, or too few points or segments.
            if (obj == null)
                return null;
            bool isFloor = obj.ObjectType == EntityTypes.Floor;
            bool isHatch = obj.ObjectType == EntityTypes.Hatch;
            if (!isFloor && !isHatch)
                return null;

            if (!FloorDrapeService.TryReadContour(obj, PieceChordErrMm, PieceMaxArcSamples,
                out List<(double, double)> outer, out _, out List<BaselineSegment> segments))
                return null;

            // A closed outline repeats its first point, so fewer than four points cannot enclose
            // an area. Fewer than three segments cannot form a ring either.
            List<(double X, double Y)> outline = PolygonOperations.EnsureClosedCopy(outer, 1e-6, 3);
            if (outline == null || outline.Count < 4 || segments == null || segments.Count < 3)
                return null;

            int levelId = 0;
            if (obj is ILevelObject levelObj)
                levelId = levelObj.LevelId;
            // A floor must sit on a level because the pieces are created on source.LevelId. A
            // hatch may report level 0, in which case its pieces get no host.
            if (isFloor && levelId <= 0)
                return null;

            IParameterContainer pc = obj.GetParameters();
            var source = new SourceFloor
            {
                Id = obj.Id,
                LevelId = levelId,
                IsHatch = isHatch,
                Segments = segments,
                Outline = outline,
                PropertySnapshot = RengaPropertyHelper.SnapshotWritablePropertyValues(obj.GetProperties()),
            };

            // Hatches copy every writable parameter generically. Floors only carry the fixed set
            // read below and reapplied in ApplyStyleOperation.
            if (isHatch)
            {
                source.ParameterSnapshot = SnapshotWritableParameters(pc);
                source.OpeningCount = 0;
                return source;
            }

            source.ThicknessMm = ReadParamNumber(pc, MaterialParameterIds.Thickness);
            source.MaterialId = ReadParamInt(pc, MaterialParameterIds.StyleLayeredMaterial);
            source.VerticalOffsetMm = ReadParamNumber(pc, GuidVerticalOffset);
            source.RoundingRadiusMm = ReadRoundingRadiusMm(pc);
            // Kept unscaled and clamped at 0, unlike RoundingRadiusMm, so ApplyStyleOperation
            // writes back exactly the value the source had.
            source.RoundingRadiusRaw = Math.Max(0, ReadParamNumber(pc, GuidRoundingRadius));
            source.OpeningCount = CountOpeningsOn(_app?.Project?.Model, obj);
            // A missing or zero thickness falls back to 10 mm so the piece geometry still gets a
            // positive thickness.
            if (source.ThicknessMm <= 0)
                source.ThicknessMm = 10;
            return source;
        }

        /// <summary>
        /// Counts the project's Opening objects whose ParentObjectUniqueId names this floor.
        /// </summary>
        private static int CountOpeningsOn(IModel model, IModelObject floor)
        {
            // Any failure here, including the scan throwing, yields 0. The count only drives a
            // warning and never blocks the split.
            if (model == null || floor == null)
                return 0;
            try
            {
                // Both sides are normalized the same way before comparing. For example, "{AB12}"
                // and "ab12" become "AB12" and "ab12", and the case-insensitive compare then
                // treats them as equal.
                string floorUid = NormalizeUid(model.GetUniqueIdFromIdS(floor.Id));
                if (string.IsNullOrEmpty(floorUid))
                    return 0;
                IModelObjectCollection all = model.GetObjects();
                if (all == null)
                    return 0;
                int total = all.Count;
                int count = 0;
                // Scans every object in the model, so the cost grows with model size. Only Opening
                // objects whose parent-id parameter matches are counted.
                for (int i = 0; i < total; i++)
                {
                    IModelObject o = all.GetByIndex(i);
                    if (o == null || o.ObjectType != EntityTypes.Opening)
                        continue;
                    string parentUid = NormalizeUid(RengaPropertyHelper.TryGetParameterAsString(o.GetParameters()?.Get(GuidParentObjectUniqueId)));
                    if (string.Equals(parentUid, floorUid, StringComparison.OrdinalIgnoreCase))
                        count++;
                }
                Logger.Debug("FloorSplit openings floor={0} uid={1} openings={2} scanned={3}", floor.Id, floorUid, count, total);
                return count;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "FloorSplit CountOpeningsOn failed id={0}", floor.Id);
                return 0;
            }
        }

        /// <summary>
        /// Blank input gives an empty string. Otherwise surrounding whitespace and braces are
        /// stripped, with whitespace trimmed again inside the braces.
        /// </summary>
        private static string NormalizeUid(string uid)
        {
            return string.IsNullOrWhiteSpace(uid) ? string.Empty : uid.Trim().Trim('{', '}').Trim();
        }

        /// <summary>
        /// Returns an empty string for zero or negative counts, so callers can test for emptiness
        /// to decide whether to show a warning.
        /// </summary>
        public static string OpeningsWarning(int openingCount)
        {
            if (openingCount <= 0)
                return string.Empty;
            // Picks the Russian noun form from the last two digits. For example, 12 gives mod100 =
            // 12 and the "-ов" form, 21 gives mod10 = 1 and the singular, 3 gives the "-а" form,
            // and 25 falls through to "-ов".
            int mod100 = openingCount % 100;
            int mod10 = openingCount % 10;
            string noun = mod100 >= 11 && mod100 <= 14 ? "проёмов"
                : mod10 == 1 ? "проём"
                : mod10 >= 2 && mod10 <= 4 ? "проёма" : "проёмов";
            return $"У перекрытия {openingCount} {noun} — в куски они не переносятся";
        }

        /// <summary>
        /// Reads the picked cut-line objects: each object's baseline is taken in the global
        /// coordinate system and turned into line or arc cut segments (project units = mm);
        /// polycurves are read segment by segment.
        /// </summary>
        public List<BaselineSegment> ReadCutLines(IReadOnlyList<int> ids, out int lineCount, out int arcCount)
        {
            // The counters are reset first so they stay valid even on the early returns.
            lineCount = 0;
            arcCount = 0;
            var cuts = new List<BaselineSegment>();
            if (ids == null || ids.Count == 0)
                return cuts;
            IModelObjectCollection all = _app?.Project?.Model?.GetObjects();
            if (all == null)
                return cuts;

            for (int i = 0; i < ids.Count; i++)
            {
                // Non-positive ids are skipped, and ids that GetById rejects are skipped without
                // logging. A failure while reading an object's curve is logged per id and does not
                // stop the loop.
                if (ids[i] <= 0)
                    continue;
                IModelObject obj;
                try { obj = all.GetById(ids[i]); }
                catch { continue; }
                if (obj == null)
                    continue;
                try
                {
                    ReadCurve3D(TryGetGlobalCurve3D(obj), cuts, ref lineCount, ref arcCount);
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, "FloorSplit ReadCutLines failed id={0}", ids[i]);
                }
            }

            Logger.Debug("FloorSplit ReadCutLines: requested={0} lines={1} arcs={2}", ids.Count, lineCount, arcCount);
            return cuts;
        }

        /// <summary>The object's baseline as a global-coordinate 3D curve, when the type has one.</summary>
        private static ICurve3D TryGetGlobalCurve3D(IModelObject obj)
        {
            // Prefers the baseline converted to global coordinates so cuts and the source contour
            // share one system. Otherwise it falls back to the object itself being a curve, and
            // returns null when neither applies.
            if (obj is IBaseline3DObject b3)
            {
                ICurve3D c = RengaPlacementHelper.GetBaseline3DInGlobalCS(b3);
                if (c != null)
                    return c;
            }
            return obj as ICurve3D;
        }

        /// <summary>One 3D curve → cut segments. Polycurves recurse; arcs become arc cuts;
        /// everything else becomes a line cut between its end points.</summary>
        private static void ReadCurve3D(ICurve3D curve, List<BaselineSegment> cuts,
            ref int lineCount, ref int arcCount)
        {
            if (curve == null)
                return;
            // A polycurve recurses into its segments. An unreadable segment count drops the whole
            // polycurve, while a single unreadable segment becomes null and is skipped by the null
            // check on the recursive call.
            if (curve is IPolyCurve3D poly)
            {
                int n;
                try { n = poly.GetSegmentCount(); } catch { return; }
                for (int i = 0; i < n; i++)
                {
                    ICurve3D seg = null;
                    try { seg = poly.GetSegment(i); } catch { }
                    ReadCurve3D(seg, cuts, ref lineCount, ref arcCount);
                }
                return;
            }

            Point3D p1, p2;
            try
            {
                p1 = curve.GetBeginPoint();
                p2 = curve.GetEndPoint();
            }
            catch { return; }

            // Only X and Y are kept, so cuts are projected onto the plan regardless of their
            // elevation.
            var a = new BaselinePoint2D { X = p1.X, Y = p1.Y };
            var b = new BaselinePoint2D { X = p2.X, Y = p2.Y };
            bool isArc = false;
            // If the curve type cannot be read, the curve is treated as a straight line between
            // its end points.
            try { isArc = curve.Curve3DType == Curve3DType.Curve3DType_Arc3D; } catch { }

            if (!isArc)
            {
                // Zero-length lines (both coordinates within 1e-6) are dropped because they cannot
                // cut anything.
                if (Math.Abs(a.X - b.X) < 1e-6 && Math.Abs(a.Y - b.Y) < 1e-6)
                    return;
                cuts.Add(RingLineSplit.LineCut(a, b));
                lineCount++;
                return;
            }

            BaselineSegment arc = ToArcCut(curve, a, b);
            if (arc == null)
                return;
            cuts.Add(arc);
            arcCount++;
        }

        private static BaselineSegment ToArcCut(ICurve3D curve, BaselinePoint2D a, BaselinePoint2D b)
        {
            try
            {
                // The arc data comes from the IArc3D interface. If it is missing, or the radius or
                // begin-to-center distance is below 1e-6, the arc is dropped rather than turned
                // into a line.
                if (!(curve.GetInterfaceByName("IArc3D") is IArc3D arc3))
                    return null;
                Point3D c = arc3.GetCenter();
                double r = arc3.GetRadius();
                if (r < 1e-6)
                    return null;
                double cx = c.X, cy = c.Y;
                if (Math.Sqrt((a.X - cx) * (a.X - cx) + (a.Y - cy) * (a.Y - cy)) < 1e-6)
                    return null;

                // A point in the middle of the curve decides the sweep direction from the begin angle.
                double tMid = MidParameter(curve);
                Point3D mid = curve.GetPointOn(tMid);
                double a0 = Math.Atan2(a.Y - cy, a.X - cx);
                // Norm maps the angle from begin to mid into [0, 2π). A value above zero and below
                // π is read as a counterclockwise sweep. A mid point exactly at the begin angle
                // gives 0 and is taken as clockwise.
                double midAngle = Norm(Math.Atan2(mid.Y - cy, mid.X - cx) - a0);
                bool ccw = midAngle > 0 && midAngle < Math.PI;
                // The sweep is measured from the begin angle to the end angle in the chosen
                // direction. Counterclockwise example: begin at angle 0, mid at π/2, end at π
                // gives sweep Norm(π − 0) = π. Clockwise example: begin at π/2, mid at 0 (midAngle
                // 3π/2), end at −π/2 gives sweep Norm(π/2 + π/2) = π.
                double sweep = ccw
                    ? Norm(Math.Atan2(b.Y - cy, b.X - cx) - a0)
                    : Norm(a0 - Math.Atan2(b.Y - cy, b.X - cx));
                // An arc whose end angle equals its begin angle, such as a full circle, gives
                // sweep 0 and is dropped.
                if (sweep < 1e-9)
                    return null;

                return new BaselineSegment
                {
                    Type = "arc",
                    Geometry = JsonSerializer.SerializeToElement(new ArcSegment
                    {
                        Center = new BaselinePoint2D { X = cx, Y = cy },
                        Start = a,
                        End = b,
                        Radius = r,
                        ArcAngleRadians = sweep,
                        Direction = ccw ? "counterclockwise" : "clockwise",
                        Type = "arc",
                    }),
                    Length = r * sweep,
                };
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "FloorSplit ToArcCut failed");
                return null;
            }
        }

        /// <summary>
        /// Uses the middle of the curve's parameter range when the range is finite and increasing.
        /// Otherwise it uses 0.5, which is the midpoint of a 0..1 range.
        /// </summary>
        private static double MidParameter(ICurve3D curve)
        {
            try
            {
                double t0 = curve.MinParameter, t1 = curve.MaxParameter;
                if (double.IsFinite(t0) && double.IsFinite(t1) && t1 > t0)
                    return (t0 + t1) * 0.5;
            }
            catch { }
            return 0.5;
        }

        /// <summary>
        /// The C# % operator keeps the sign of the dividend, so negative results are shifted up by
        /// 2π. For example, −π/2 becomes 3π/2. Any result lies in [0, 2π).
        /// </summary>
        private static double Norm(double a)
        {
            const double twoPi = Math.PI * 2.0;
            a %= twoPi;
            if (a < 0) a += twoPi;
            return a;
        }

        /// <summary>
        /// Splits the source ring by each cut line in turn, applied to every piece produced so far.
        /// </summary>
        public List<Piece> SplitPieces(SourceFloor source, IReadOnlyList<BaselineSegment> cuts, out int cutLineCount)
        {
            cutLineCount = 0;
            // Returns null when nothing can be produced, and never an unsplit copy of the source.
            // Callers must treat null as "no split".
            if (source?.Segments == null || source.Segments.Count < 3)
                return null;
            if (cuts == null || cuts.Count == 0)
                return null;

            // Each cut is applied to every ring produced so far. For example, two crossing cuts on
            // one rectangle give two rings after the first cut and up to four after the second.
            var working = new List<List<BaselineSegment>> { source.Segments };
            for (int ci = 0; ci < cuts.Count; ci++)
            {
                BaselineSegment cut = cuts[ci];
                if (cut == null)
                    continue;

                var nextWorking = new List<List<BaselineSegment>>();
                var cutReasons = new List<string>();
                foreach (List<BaselineSegment> ring in working)
                {
                    List<List<BaselineSegment>> parts = RingLineSplit.SplitRing(ring, cut, out string cutFailure);
                    // A ring that a cut misses is carried forward unchanged, so a cut that crosses
                    // only some pieces still splits those pieces.
                    if (parts.Count == 0)
                    {
                        if (!string.IsNullOrEmpty(cutFailure))
                            cutReasons.Add(cutFailure);
                        nextWorking.Add(ring);
                    }
                    else
                        nextWorking.AddRange(parts);
                }

                // If the ring count did not grow, the cut is counted as not cutting and the
                // previous rings are kept. Only cuts that added rings count toward cutLineCount.
                if (nextWorking.Count == working.Count)
                {
                    Logger.Debug("FloorSplit cut[{0}] of {1} did not cut: {2}",
                        ci, cuts.Count,
                        cutReasons.Count == 0 ? "причина не определена" : string.Join("; ", cutReasons.Distinct()));
                    continue;
                }

                cutLineCount++;
                working = nextWorking;
            }

            if (cutLineCount == 0 || working.Count < 2)
                return null;

            var pieces = new List<Piece>(working.Count);
            foreach (List<BaselineSegment> ring in working)
            {
                // Each ring's outline is built from its segments (24 is passed as the sampling
                // argument) and then closed. Rings whose outline has fewer than four points are
                // dropped, and if fewer than two pieces remain the result is null.
                List<(double X, double Y)> outline = PolygonOperations.EnsureClosedCopy(
                    ArcPolygonClip.OutlineFromSegments(ring, 24), 1e-6, 3);
                if (outline == null || outline.Count < 4)
                    continue;
                pieces.Add(new Piece { Segments = ring, Outline = outline });
            }
            if (pieces.Count < 2)
                return null;
            return pieces;
        }

        /// <summary>
        /// Creates one floor per piece ring and optionally removes the source object.
        /// </summary>
        public CreateResult CreatePieces(SourceFloor source, IReadOnlyList<Piece> pieces, bool deleteSource)
        {
            var result = new CreateResult();
            IProject project = _app?.Project;
            IModel model = project?.Model;
            if (project == null || model == null)
            {
                result.Error = "Проект не открыт";
                return result;
            }
            // At least two pieces are required. A single piece would only recreate the source
            // object.
            if (source == null || pieces == null || pieces.Count < 2)
            {
                result.Error = "Нет кусков для создания";
                return result;
            }

            if (source.IsHatch)
            {
                // Hatches take their own path: each piece becomes a new hatch on the source level.
                return CreateHatchPieces(source, pieces, deleteSource);
            }

            // MaterialId is left at 0 here. The source material is set afterwards in
            // ApplyStyleOperation, together with thickness, offset and rounding radius.
            var grid = new FloorGridParameters
            {
                VerticalOffset = source.VerticalOffsetMm,
                MaterialId = 0,
                Thickness = source.ThicknessMm,
                RoundingRadius = source.RoundingRadiusMm,
                ControlType = ControlType,
                ContourSimplifyTolerance = 0,
            };

            var built = new List<FloorImportData>();
            foreach (Piece piece in pieces)
            {
                FloorImportData data = BuildPieceFloor(piece, source, grid);
                if (data != null)
                    built.Add(data);
            }
            if (built.Count == 0)
            {
                result.Error = "Не удалось построить контуры кусков";
                return result;
            }

            // These factory collections are cleared and reset before creation so that only floors
            // from this batch are recorded.
            _floorFactory.BatchCreatedFloorIds.Clear();
            _floorFactory.BatchCreatedOpeningIds.Clear();
            _floorFactory.ResetPendingNoMaterialFallback();
            List<int> createdIds = new List<int>();
            // Creation and the optional deletion of the source share one undoable operation. The
            // user can undo them in one step, and a failed deletion rolls the created pieces back
            // too.
            IOperation op = project.CreateOperationWithUndo(model.Id);
            op.Start();
            try
            {
                foreach (FloorImportData data in built)
                {
                    // Pieces whose curve the strict BuildCurve rejects are skipped with a warning.
                    // The other pieces are still created.
                    ICurve2D curve = _floorFactory.BuildCurve(_app.Math, data.BaselineCurve, true, true);
                    if (curve == null)
                    {
                        Logger.Warn("FloorSplit: strict BuildCurve rejected a piece");
                        continue;
                    }
                    int floorId = _floorFactory.CreateFloorObjectInternal(model, data, source.LevelId, out _, false, null, curve, true);
                    if (floorId > 0)
                    {
                        createdIds.Add(floorId);
                        _floorFactory.BatchCreatedFloorIds.Add(floorId);
                    }
                }
                // If no piece produced a floor, the operation is rolled back so no partial change
                // remains.
                if (createdIds.Count == 0)
                {
                    op.Rollback();
                    result.Error = "Не удалось создать перекрытия";
                    return result;
                }

                // The source is deleted only after at least one piece exists. If deletion throws,
                // everything is rolled back, so the source is never lost without replacements.
                if (deleteSource && source.Id > 0)
                {
                    try
                    {
                        model.DeleteObjectById(source.Id);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(ex, "FloorSplit: delete source {0} failed", source.Id);
                        op.Rollback();
                        result.Error = "Не удалось удалить исходное перекрытие";
                        return result;
                    }
                }

                op.Apply();
            }
            catch (Exception ex)
            {
                // Any exception rolls the operation back. A failing rollback is logged only, so
                // the original error is the one reported in result.Error.
                try { op.Rollback(); } catch (Exception rbEx) { Logger.Warn(rbEx, "FloorSplit Rollback failed"); }
                Logger.Error(ex, "FloorSplit CreatePieces geometry failed");
                result.Error = ex.Message ?? "Ошибка создания перекрытий";
                return result;
            }

            result.CreatedCount = createdIds.Count;
            result.CreatedIds.AddRange(createdIds);

            // Thickness, material, offsets and properties are applied in a separate operation;
            // errors are logged, not raised.
            ApplyStyleOperation(model, createdIds, source);
            return result;
        }

        /// <summary>
        /// Split path for a selected hatch: one new hatch of the hatch type per piece, hosted by the
        /// source level, then the source's parameters and properties are copied onto the pieces.
        /// </summary>
        private CreateResult CreateHatchPieces(SourceFloor source, IReadOnlyList<Piece> pieces, bool deleteSource)
        {
            var result = new CreateResult();
            IProject project = _app.Project;
            IModel model = project.Model;
            // Hatches have no real thickness. The value 10 only gives the shared contour builder a
            // positive thickness.
            var grid = new FloorGridParameters
            {
                Thickness = 10,
                ControlType = ControlType,
                ContourSimplifyTolerance = 0,
            };

            var built = new List<FloorImportData>();
            foreach (Piece piece in pieces)
            {
                FloorImportData data = BuildPieceFloor(piece, source, grid);
                if (data != null)
                    built.Add(data);
            }
            if (built.Count == 0)
            {
                result.Error = "Не удалось построить контуры кусков";
                return result;
            }

            Guid hatchTypeId = ResolveHatchTypeId();
            // This identity placement, together with the one below, makes the curve's plan
            // coordinates land unchanged in global coordinates.
            Placement2D hostAbsCs = new Placement2D
            {
                Origin = new Point2D { X = 0, Y = 0 },
                xAxis = new Vector2D { X = 1, Y = 0 },
            };

            var createdIds = new List<int>();
            IOperation op = project.CreateOperationWithUndo(model.Id);
            op.Start();
            try
            {
                foreach (FloorImportData data in built)
                {
                    ICurve2D curve = _floorFactory.BuildCurve(_app.Math, data.BaselineCurve, true, true);
                    if (curve == null)
                    {
                        Logger.Warn("FloorSplit hatch: strict BuildCurve rejected a piece");
                        continue;
                    }
                    INewEntityArgs args = model.CreateNewEntityArgs();
                    args.TypeId = hatchTypeId;
                    // The level becomes the host only when the source hatch had one. Otherwise the
                    // hatch is created without a host object.
                    if (source.LevelId > 0)
                        args.HostObjectId = source.LevelId;
                    args.Placement3D = new Placement3D
                    {
                        Origin = new Point3D { X = 0, Y = 0, Z = 0 },
                        xAxis = new Vector3D { X = 1, Y = 0, Z = 0 },
                        zAxis = new Vector3D { X = 0, Y = 0, Z = 1 },
                    };
                    IModelObject created = model.CreateObject(args);
                    if (created == null)
                        continue;
                    // A created object that cannot take a 2D baseline is deleted right away so
                    // that no empty hatch stays in the model.
                    if (!(created is IBaseline2DObject baseline))
                    {
                        try { model.DeleteObjectById(created.Id); } catch { }
                        continue;
                    }
                    baseline.SetBaselineInCS(hostAbsCs, curve);
                    createdIds.Add(created.Id);
                }
                if (createdIds.Count == 0)
                {
                    op.Rollback();
                    result.Error = "Не удалось создать штриховки";
                    return result;
                }

                // Deletion follows the same rule as for floors: only after at least one piece
                // exists, with full rollback if it fails.
                if (deleteSource && source.Id > 0)
                {
                    try
                    {
                        model.DeleteObjectById(source.Id);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(ex, "FloorSplit: delete hatch source {0} failed", source.Id);
                        op.Rollback();
                        result.Error = "Не удалось удалить исходную штриховку";
                        return result;
                    }
                }

                op.Apply();
            }
            catch (Exception ex)
            {
                try { op.Rollback(); } catch (Exception rbEx) { Logger.Warn(rbEx, "FloorSplit hatch Rollback failed"); }
                Logger.Error(ex, "FloorSplit CreateHatchPieces geometry failed");
                result.Error = ex.Message ?? "Ошибка создания штриховок";
                return result;
            }

            result.CreatedCount = createdIds.Count;
            result.CreatedIds.AddRange(createdIds);

            // Style change in its own operation; errors logged, never surfaced.
            ApplyHatchStyleOperation(model, createdIds, source);
            return result;
        }

        private FloorImportData BuildPieceFloor(Piece piece, SourceFloor source,
            FloorGridParameters grid)
        {
            if (piece?.Segments == null || piece.Segments.Count < 3)
                return null;
            // The closed segment contour prepared for Renga is preferred; the polygon outline
            // (radius 0) is the fallback.
            List<BaselineSegment> prepared = PolygonContourProcessor.PrepareClosedForRenga(
                piece.Segments, source.Segments, surroundingBaselines: null, true);
            if (prepared != null)
            {
                FloorImportData data = PolygonContourProcessor.ClosedSegmentsToFloor(prepared, grid);
                if (data != null)
                    return data;
            }
            return _contourProcessor.PolygonToFloor(piece.Outline, grid, radius: 0);
        }

        private void ApplyStyleOperation(IModel model, List<int> createdIds, SourceFloor source)
        {
            if (createdIds == null || createdIds.Count == 0)
                return;

            IModelObjectCollection objects = model.GetObjects();
            // This second operation is created without undo, unlike the geometry step. Any
            // exception rolls back the whole style pass for all pieces.
            IOperation op = _app.Project.CreateOperation();
            op.Start();
            try
            {
                foreach (int id in createdIds)
                {
                    IModelObject obj;
                    try { obj = objects.GetById(id); }
                    catch { continue; }
                    if (obj == null)
                        continue;

                    IParameterContainer pc = obj.GetParameters();
                    if (pc != null)
                    {
                        // Each parameter is written only if the new object has it. Thickness and
                        // material are also skipped when the source value is not positive, while
                        // the vertical offset and the raw rounding radius are always copied.
                        if (pc.Contains(MaterialParameterIds.Thickness) && source.ThicknessMm > 0)
                            pc.Get(MaterialParameterIds.Thickness).SetDoubleValue(source.ThicknessMm);
                        if (source.MaterialId > 0 && pc.Contains(MaterialParameterIds.StyleLayeredMaterial))
                            pc.Get(MaterialParameterIds.StyleLayeredMaterial).SetIntValue(source.MaterialId);
                        if (pc.Contains(GuidVerticalOffset))
                            pc.Get(GuidVerticalOffset).SetDoubleValue(source.VerticalOffsetMm);
                        if (pc.Contains(GuidRoundingRadius))
                            pc.Get(GuidRoundingRadius).SetDoubleValue(source.RoundingRadiusRaw);
                    }

                    // Properties are copied only when the snapshot is non-empty. The copy itself
                    // happens in RengaPropertyHelper.ApplyPropertySnapshot.
                    if (source.PropertySnapshot != null && source.PropertySnapshot.Count > 0)
                        RengaPropertyHelper.ApplyPropertySnapshot(obj.GetProperties(), source.PropertySnapshot);
                }
                op.Apply();
            }
            catch (Exception ex)
            {
                try { op.Rollback(); } catch { }
                Logger.Warn(ex, "FloorSplit style operation failed");
            }
        }

        private void ApplyHatchStyleOperation(IModel model, List<int> createdIds, SourceFloor source)
        {
            if (createdIds == null || createdIds.Count == 0)
                return;

            IModelObjectCollection objects = model.GetObjects();
            IOperation op = _app.Project.CreateOperation();
            op.Start();
            try
            {
                foreach (int id in createdIds)
                {
                    IModelObject obj;
                    try { obj = objects.GetById(id); }
                    catch { continue; }
                    if (obj == null)
                        continue;

                    // Hatch pieces get the generic parameter snapshot instead of the fixed floor
                    // set. ApplyParameterSnapshot skips parameters the new hatch lacks or marks
                    // read-only.
                    ApplyParameterSnapshot(obj.GetParameters(), source.ParameterSnapshot);
                    if (source.PropertySnapshot != null && source.PropertySnapshot.Count > 0)
                        RengaPropertyHelper.ApplyPropertySnapshot(obj.GetProperties(), source.PropertySnapshot);
                }
                op.Apply();
            }
            catch (Exception ex)
            {
                try { op.Rollback(); } catch { }
                Logger.Warn(ex, "FloorSplit hatch style operation failed");
            }
        }

        /// <summary>
        /// Uses EntityTypes.Hatch when it can be read and is not empty. Otherwise it falls back to
        /// the fixed hatch type id.
        /// </summary>
        private static Guid ResolveHatchTypeId()
        {
            try
            {
                Guid t = EntityTypes.Hatch;
                if (t != Guid.Empty)
                    return t;
            }
            catch { }
            return HatchTypeIdFallback;
        }

        /// <summary>
        /// Records only writable Int, Double, String and Bool parameters. Other value types and
        /// unreadable parameters are skipped, and an error while enumerating the container returns
        /// whatever was collected so far.
        /// </summary>
        private static List<(Guid Id, ParameterValueType VType, object Value)> SnapshotWritableParameters(IParameterContainer pc)
        {
            var snapshot = new List<(Guid, ParameterValueType, object)>();
            if (pc == null)
                return snapshot;
            try
            {
                IGuidCollection ids = pc.GetIds();
                if (ids == null)
                    return snapshot;
                for (int i = 0; i < ids.Count; i++)
                {
                    Guid id = ids.Get(i);
                    IParameter param;
                    try { param = pc.Get(id); }
                    catch { continue; }
                    if (param == null || param.IsReadOnly)
                        continue;
                    try
                    {
                        switch (param.ValueType)
                        {
                            case ParameterValueType.ParameterValueType_Int:
                                snapshot.Add((id, param.ValueType, param.GetIntValue()));
                                break;
                            case ParameterValueType.ParameterValueType_Double:
                                snapshot.Add((id, param.ValueType, param.GetDoubleValue()));
                                break;
                            case ParameterValueType.ParameterValueType_String:
                                snapshot.Add((id, param.ValueType, param.GetStringValue()));
                                break;
                            case ParameterValueType.ParameterValueType_Bool:
                                snapshot.Add((id, param.ValueType, param.GetBoolValue()));
                                break;
                        }
                    }
                    catch { /* unreadable parameter, skip */ }
                }
            }
            catch { /* container enumeration failed */ }
            return snapshot;
        }

        /// <summary>
        /// Each entry is applied on its own, so one rejected value does not stop the rest. Values
        /// are converted back with Convert using the value type stored in the snapshot, and a null
        /// string becomes empty.
        /// </summary>
        private static void ApplyParameterSnapshot(IParameterContainer pc, List<(Guid Id, ParameterValueType VType, object Value)> snapshot)
        {
            if (pc == null || snapshot == null || snapshot.Count == 0)
                return;
            foreach (var entry in snapshot)
            {
                try
                {
                    if (!pc.Contains(entry.Id))
                        continue;
                    IParameter param = pc.Get(entry.Id);
                    if (param == null || param.IsReadOnly)
                        continue;
                    switch (entry.VType)
                    {
                        case ParameterValueType.ParameterValueType_Int:
                            param.SetIntValue(Convert.ToInt32(entry.Value));
                            break;
                        case ParameterValueType.ParameterValueType_Double:
                            param.SetDoubleValue(Convert.ToDouble(entry.Value));
                            break;
                        case ParameterValueType.ParameterValueType_String:
                            param.SetStringValue(entry.Value as string ?? string.Empty);
                            break;
                        case ParameterValueType.ParameterValueType_Bool:
                            param.SetBoolValue(Convert.ToBoolean(entry.Value));
                            break;
                    }
                }
                catch { /* parameter setter rejected the value */ }
            }
        }

        private static int ToInt(object value)
        {
            try { return Convert.ToInt32(value); } catch { return 0; }
        }

        /// <summary>
        /// Returns 0 when the container is null, the parameter is absent, or reading it throws. Int
        /// parameters are widened to double so callers get a single numeric type.
        /// </summary>
        private static double ReadParamNumber(IParameterContainer pc, Guid id)
        {
            if (pc == null) return 0;
            try
            {
                if (!pc.Contains(id)) return 0;
                IParameter p = pc.Get(id);
                if (p.ValueType == ParameterValueType.ParameterValueType_Int)
                    return p.GetIntValue();
                return p.GetDoubleValue();
            }
            catch { return 0; }
        }

        private static int ReadParamInt(IParameterContainer pc, Guid id)
        {
            // Rounds to the nearest int. A value above int.MaxValue gives 0, which later counts as
            // "no material" in ApplyStyleOperation.
            double v = ReadParamNumber(pc, id);
            return v > int.MaxValue ? 0 : (int)Math.Round(v);
        }

        private static double ReadRoundingRadiusMm(IParameterContainer pc)
        {
            // Non-positive values give 0. Values below 50 are multiplied by 1000 and larger values
            // are kept as they are. For example, 0.3 becomes 300 and 120 stays 120.
            double raw = ReadParamNumber(pc, GuidRoundingRadius);
            if (raw <= 0) return 0;
            return raw < 50 ? raw * 1000.0 : raw;
        }
    }
}
