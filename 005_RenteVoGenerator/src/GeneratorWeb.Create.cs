/*
 * Maps the page's ParamsDto onto FloorGridParameters and hands that grid to the tessellator and
 * the service factories that build control floors, navigation floors and lighting areas in the
 * Renga model. The preview path tessellates without creating anything: it detects control points
 * and columns, builds cells, shrinks each by half the gap, and packs cells, pre-union pieces,
 * columns and cut lines for the page. Each creating method calls
 * RegisterCreatedFloorObjectsForCaches after its service call. The engineering part creates lights
 * and sensors from the selection, copies text numbering onto the new lights, and keeps the floor
 * chosen as their surface in _selectedEngineeringFloorId; the inspect helpers read an object's
 * parameters and properties into plain objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velveren.Common;
using RenteVo.Generator.Extraction;
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Infrastructure;
using RenteVo.Generator.Models;
using RenteVo.Generator.Services;
using Newtonsoft.Json.Linq;
using Renga;

namespace RenteVo.Generator
{
    /// <summary>
    /// What the generator creates in the host (control floors, navigation floors, lighting areas,
    /// engineering lights and sensors) and the preview cells it shows before.
    /// </summary>
    public partial class GeneratorWeb : WebForm
    {
        #region Grid parameters

        /// <summary>The page's parameters as the floor grid the tessellation and the factories take.</summary>
        private static FloorGridParameters BuildGridParameters(ParamsDto p)
        {
            var controlType = NormalizeControlType(p?.controlType);
            // Every value has a fallback when p is null. Rows and columns become 4 unless
            // positive, the light alignment tolerance 10 and the sensor radius 1200, and gaps,
            // tolerances and the radius are clamped to 0 or more. InternalGap takes the gap only
            // when internalOffsetMode is "betweenControls" in any case, otherwise the wall gap.
            return new FloorGridParameters
            {
                Rows = p?.rows > 0 ? p.rows : 4,
                Columns = p?.cols > 0 ? p.cols : 4,
                Gap = Math.Max(0, p?.gap ?? 0),
                AlignTolerance = Math.Max(0, p?.alignTol ?? 0),
                LightAlignTolerance = p?.lightAlignTol > 0 ? p.lightAlignTol : 10.0,
                WallGap = Math.Max(0, p?.wallGap ?? 0),
                InternalGap = string.Equals(p?.internalOffsetMode, "betweenControls", StringComparison.OrdinalIgnoreCase) ? Math.Max(0, p.gap) : Math.Max(0, p?.wallGap ?? 0),
                VerticalOffset = p?.vOff ?? 0,
                MaterialId = p?.materialId ?? 0,
                RoundingRadius = Math.Max(0, p?.round ?? 0),
                RotationDegrees = p?.rot ?? 0,
                MaskEmptyCells = p?.maskHoles ?? false,
                AutoTransferAddressing = p?.autoTransferAddressing ?? true,
                LightFloodMode = p?.lightFlood ?? false,
                ControlType = controlType,
                SensorCircleRadius = p?.sensorRadius > 0 ? p.sensorRadius : 1200.0,
                TessellationMode = ParseTessellationMode(p?.tessellationMode ?? "ReflexProjection"),
                RemnantMergeDirection = NormalizeRemnantMergeDirection(p?.remnantMergeDirection ?? "HorizontalLeft"),
                ReflexWidthTolerance = Math.Max(0, p?.reflexWidthTolerance ?? 0),
                ReflexDepthTolerance = Math.Max(0, p?.reflexDepthTolerance ?? 0),
                ReflexAxisTolerance = Math.Max(0, p?.reflexAxisTolerance ?? 0.05),
                ReflexMergeTolerance = Math.Max(0, p?.reflexMergeTolerance ?? 1000.0),
                CreateLaByMs = p?.createLaByMs ?? false,
                LaExplicitMaterialId = p?.laTemplateMaterialId > 0 ? p.laTemplateMaterialId : null,
                LaVerticalOffsetMm = p?.laVerticalOffsetMm,
                LaTemplateControlType = p?.laTemplateControlType,
                EqualizeCells = p?.equalizeCells ?? false,
                ExtraGridLines = MapExtraGridLines(p)
            };
        }

        /// <summary>In the reflex modes the inset stops half a gap short of the wall gap, so the gap shows at the walls as between cells.</summary>
        private static double GetEffectiveWallGapForInset(double wallGap, double gap, bool reflex, bool lightFlood) =>
            reflex ? Math.Max(0, wallGap - Math.Max(0, gap) / 2) : Math.Max(0, wallGap);

        #endregion

        #region Preview

        /// <summary>The cells of the room's grid around its lights (or sensors), with the room's columns.</summary>
        private PreviewCellsResult ComputePreviewCells(JToken param, RoomPerimeterData room, List<(double X, double Y)> inset, List<(double X, double Y)> polygonRaw)
        {
            var p = param?.ToObject<ParamsDto>();
            var grid = BuildGridParameters(p);
            var result = new PreviewCellsResult();
            // The inset outline is used when given; the raw room polygon only when there is no
            // inset.
            var outline = inset ?? polygonRaw;
            if (outline == null || outline.Count < 3) return result;
            var points = DetectControlPoints(room, grid.ControlType);
            // Columns are detected with the internal gap, or with the wall gap when that is null.
            // Their original footprints go to the tessellator as the grid's holes.
            var columns = _services.ColumnEngine.DetectColumnsInsideRoom(room, grid.InternalGap ?? grid.WallGap);
            grid.Holes = columns?.Where(c => c?.OriginalPolygon != null && c.OriginalPolygon.Count >= 3)
                .Select(c => c.OriginalPolygon.Select(q => (q.x, q.y)).Select(q => (X: q.Item1, Y: q.Item2)).ToList()).ToList();
            var preUnion = new List<List<(double X, double Y)>>();
            // Cut lines are collected only in ReflexProjection mode. In other modes the list is
            // null and the page gets no cut lines.
            var cutLines = grid.TessellationMode == TessellationMode.ReflexProjection ? new List<ReflexCutLine>() : null;
            // BuildTessellation fills preUnion, and cutLines when given, as side outputs besides
            // returning the cells.
            var cells = _services.Tessellator.BuildTessellation(outline, points, grid, preUnion, cutLines) ?? new List<List<(double X, double Y)>>();
            double half = grid.Gap / 2;
            foreach (var cell in cells.Where(c => c != null && c.Count >= 3))
            {
                // Each cell shrinks by half the gap so that two neighbours end a full gap apart.
                // For example, gap 40 shrinks each cell by 20.
                var shrunk = half > 0 ? PolygonOperations.OffsetPolygonInward(cell, half) : cell;
                // Cells that the inward offset collapses are left out of the preview.
                if (shrunk == null || shrunk.Count < 3) continue;
                result.Cells.Add(new CellPreview
                {
                    Outline = shrunk.Select(q => (q.X, q.Y)).Select(q => (x: q.Item1, y: q.Item2)).ToList(),
                    Holes = ComputeHolesFromColumns(ToLower(shrunk), columns?.Select(c => c.OriginalPolygon).ToList()),
                });
            }
            // When the tessellator left no pre-union pieces, the unshrunk cells are sent as the
            // pre-union cells instead.
            result.PreUnionCells.AddRange((preUnion.Count > 0 ? preUnion : cells).Select(ToLower));
            foreach (var c in columns ?? new List<ColumnFootprint>())
            {
                // Both the offset polygon and the original footprint of each column are sent, each
                // only when present.
                if (c?.Polygon != null) result.Columns.Add(c.Polygon);
                if (c?.OriginalPolygon != null) result.OriginalColumns.Add(c.OriginalPolygon);
            }
            if (cutLines != null) result.CutLines.AddRange(cutLines);
            return result;
        }

        /// <summary>Sources whose centre lies in the room.</summary>
        private static List<LightingAreaSource> KeepSourcesInsideRoomPolygon(List<LightingAreaSource> sources, List<(double X, double Y)> room)
        {
            // Without a usable room polygon, the sources are returned unfiltered, or as an empty
            // list when null.
            if (sources == null || room == null || room.Count < 3) return sources ?? new List<LightingAreaSource>();
            return sources.Where(s =>
            {
                var o = s?.ZoneOutline;
                // Sources without a zone outline are dropped.
                if (o == null || o.Count == 0) return false;
                var c = PolygonOperations.PolygonCentroid(o);
                // Only the zone's centroid is tested, with a 1.0 edge tolerance, so a zone lying
                // partly outside the room is kept.
                return PolygonOperations.PointInPolygonOrOnBoundary(room, c.X, c.Y, 1.0);
            }).ToList();
        }

        /// <summary>The sources' zone outlines as point lists for the page's underlay.</summary>
        private static List<List<object>> PackLightingAreaUnderlayPolygons(List<LightingAreaSource> sources) =>
            (sources ?? new List<LightingAreaSource>())
                .Where(s => s?.ZoneOutline != null && s.ZoneOutline.Count >= 3)
                .Select(s => s.ZoneOutline.Select(q => (object)new { x = q.X, y = q.Y }).ToList())
                .ToList();

        /// <summary>
        /// Each segment becomes an anonymous object. Its Geometry JsonElement is re-parsed from raw
        /// text into a Newtonsoft token, and an undefined element becomes null.
        /// </summary>
        private static List<object> BaselineSegmentsToPreviewJson(List<BaselineSegment> segments) =>
            (segments ?? new List<BaselineSegment>()).Select(s => (object)new
            {
                type = s.Type,
                length = s.Length,
                index = s.Index,
                geometry = s.Geometry.ValueKind == System.Text.Json.JsonValueKind.Undefined ? null : JToken.Parse(s.Geometry.GetRawText())
            }).ToList();

        /// <summary>The merged outline clipped to the room holding the sources (the outline itself when there is none).</summary>
        private List<(double X, double Y)> ApplyMergePreviewClip(List<(double X, double Y)> outline, List<LightingAreaSource> sources)
        {
            if (outline == null || outline.Count < 3) return outline;
            // The room is looked up at the outline's centroid, on the first source's level when
            // there is a source.
            var room = FindRoomContainingPoint(PolygonOperations.PolygonCentroid(outline), sources?.FirstOrDefault()?.LevelId);
            var roomPolygon = room == null ? null : _services.GeometryExtractor.GetRoomPolygon(room);
            if (roomPolygon == null || roomPolygon.Count < 3) return outline;
            var clipped = PolygonOperations.IntersectPolygonWithPolygon(outline, roomPolygon);
            // Clipping can split the outline, so the largest piece is kept. The unclipped outline
            // is returned when nothing remains.
            return PolygonOperations.SelectLargestPolygon(clipped ?? new List<List<(double X, double Y)>>()) ?? outline;
        }

        /// <summary>The room (on the level, when given) whose outline holds the point.</summary>
        private RoomPerimeterData FindRoomContainingPoint((double X, double Y) point, int? levelId)
        {
            // Every model object is scanned to collect the room ids before their perimeters are
            // extracted.
            var objects = _rengaApp?.Project?.Model?.GetObjects();
            var roomIds = new List<int>();
            for (int i = 0; objects != null && i < objects.Count; i++)
            {
                var o = objects.GetByIndex(i);
                if (o.ObjectType == EntityTypes.Room) roomIds.Add(o.Id);
            }
            // A null or non-positive level id disables the level filter. The first room whose
            // polygon holds the point, with a 1.0 edge tolerance, is returned, and null when there
            // is none.
            return _services.GeometryExtractor.ExtractRoomPerimetersByIds(roomIds.ToArray())
                .Where(r => !levelId.HasValue || levelId.Value <= 0 || r.LevelId == levelId.Value)
                .FirstOrDefault(r =>
                {
                    var poly = _services.GeometryExtractor.GetRoomPolygon(r);
                    return poly != null && PolygonOperations.PointInPolygonOrOnBoundary(poly, point.X, point.Y, 1.0);
                });
        }

        /// <summary>
        /// The floor contour around walls: the walls' baselines buffered and merged into the
        /// outline (BuildFloorContourFromWallLines), with the corners rounded.
        /// </summary>
        private (List<(double x, double y)> polygon, List<CurveOffsetProcessor.PreviewSegment> segments, List<ICurve2D> processedCurves,
            List<ICurve2D> boundaryCurves, List<(double x, double y)> originalPolygon, List<(double x, double y)> simplifiedPolygon, List<(double x, double y)> gaps)
            BuildFloorContourCurveFromWallCurves(List<ICurve2D> wallCurves, string sourceLabel, bool requireWalls, double offset, double roundingRadius,
                double axisTolerance, double mergeTolerance, double notchTolerance, double gapTolerance, double segmentExtendMm, double useEndpointMaxMm)
        {
            // The gaps element of the result is always this empty list.
            var empty = new List<(double x, double y)>();
            // Without walls, only the input curves come back and the other elements are null. The
            // debug note is logged only when walls were required.
            if (wallCurves == null || wallCurves.Count == 0)
            {
                if (requireWalls) _logger.Debug("BuildFloorContourCurve: no walls for " + sourceLabel);
                return (null, null, wallCurves, null, null, null, empty);
            }
            var lines = new List<((double, double), (double, double))>();
            foreach (var curve in wallCurves)
            {
                var pts = CurveOffsetProcessor.CurveToPolyline(curve, 8);
                // Each pair of consecutive polyline points becomes one line segment for the
                // buffering and the contour below.
                for (int i = 0; i + 1 < pts.Count; i++) lines.Add(((pts[i].X, pts[i].Y), (pts[i + 1].X, pts[i + 1].Y)));
            }
            // original is the walls buffered by 500 and unioned. It is returned even when the
            // simplified contour fails.
            var original = PolygonOperations.BufferAndUnionLines(lines, 500.0);
            var simplified = BuildFloorContourFromWallLines(lines, sourceLabel, offset, mergeTolerance, axisTolerance, notchTolerance);
            // A simplified contour with fewer than 4 points ends the method here, returning only
            // the input curves and the buffered outline.
            if (simplified == null || simplified.Count < 4)
                return (null, null, wallCurves, null, original?.Select(q => (q.X, q.Y)).Select(q => (x: q.Item1, y: q.Item2)).ToList(), null, empty);
            var processor = new CurveOffsetProcessor(_rengaApp.Math);
            var (curveOut, segments, contour) = processor.ApplyCornerRoundingToCurve(simplified.Select(q => (X: q.Item1, Y: q.Item2)).ToList(), Math.Max(0, roundingRadius));
            // When rounding yields no contour, the simplified polygon is returned without
            // rounding.
            var polygon = (contour ?? simplified.Select(q => (X: q.Item1, Y: q.Item2)).ToList()).Select(q => (x: q.X, y: q.Y)).ToList();
            // processedCurves is the input wallCurves. boundaryCurves holds only the rounded
            // curve, or is null when there is none.
            return (polygon, segments, wallCurves, curveOut == null ? null : new List<ICurve2D> { curveOut },
                original?.Select(q => (x: q.X, y: q.Y)).ToList(), simplified.Select(q => (x: q.Item1, y: q.Item2)).ToList(), empty);
        }

        #endregion

        #region Create

        private int CreateControlsFromPerimeter(RoomPerimeterData perimeter, ParamsDto p)
        {
            var grid = BuildGridParameters(p);
            // TryResolveMaterial can change grid through ref, so the resolved grid is the one
            // passed on. A blank error is replaced by a default message.
            if (!_services.ControlOrchestrator.TryResolveMaterial(ref grid, out var error))
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? "Не найден подходящий материал для выбранного типа контролов." : error);
            int created = _services.ControlOrchestrator.CreateFromPerimeter(perimeter, grid);
            // Registration follows a successful creation; an exception above skips it.
            RegisterCreatedFloorObjectsForCaches("CreateControls", 0, 0);
            return created;
        }

        /// <summary>One navigation floor on the room's contour (simplified by the page's tolerance).</summary>
        private int CreateNavigationRoomFromParams(RoomPerimeterData perimeter, ParamsDto p)
        {
            var grid = BuildGridParameters(p);
            // The page's material is used when positive, otherwise the configured navigation room
            // style, which defaults to 0.
            grid.MaterialId = p?.materialId > 0 ? p.materialId : GetConfigValue("Parameters.Navigations.Room.FloorStyleId", 0);
            // This replaces the vertical offset set by BuildGridParameters: a missing vOff now
            // takes the configured value, default -15, instead of 0.
            grid.VerticalOffset = p?.vOff ?? GetConfigValue("Parameters.Navigations.Room.VerticalOffset", -15.0);
            int created = _services.Tessellator.CreateNavigationRoomFloor(perimeter, grid);
            RegisterCreatedFloorObjectsForCaches("CreateNavigationRoom", 0, 0);
            return created;
        }

        /// <summary>One navigation floor around the level's (or the selected) walls.</summary>
        private int CreateNavigationFloorFromParams(ParamsDto p)
        {
            var target = GetFloorNavigationTarget(allowStickyLevel: true);
            // A missing target, or one without a level id, is refused with an exception.
            if (target == null || !target.LevelId.HasValue)
                throw new InvalidOperationException("Выберите уровень или стены");
            // Missing or non-positive page values fall back to an offset of 10000, smoothing of
            // 1000 and a notch tolerance of 6000. The axis tolerance defaults to 0.05.
            double offset = p != null && p.floorOffset > 0 ? p.floorOffset : 10000.0;
            double smooth = p != null && p.floorSmoothTolerance > 0 ? p.floorSmoothTolerance : 1000.0;
            double notch = p != null && p.floorNotchTolerance > 0 ? p.floorNotchTolerance : 6000.0;
            // When the target uses selected walls, they are used instead of all walls of the
            // level.
            var polygon = target.UsesSelectedWalls
                ? BuildFloorContourFromSelectedWalls(target.WallIds, offset, smooth, p?.floorAxisTolerance ?? 0.05, notch)
                : BuildFloorContourFromWalls(target.LevelId.Value, offset, smooth, p?.floorAxisTolerance ?? 0.05, notch);
            // With fewer than 4 points no floor contour is formed, and an exception is thrown.
            if (polygon == null || polygon.Count < 4)
                throw new InvalidOperationException("Не удалось сформировать контур пола по стенам");
            var grid = BuildGridParameters(p);
            grid.MaterialId = p?.materialId > 0 ? p.materialId : GetConfigValue("Parameters.Navigations.Floor.FloorStyleId", 0);
            // The contour's Item1/Item2 pairs are renamed to X/Y for the tessellator.
            int created = _services.Tessellator.CreateNavigationFloorFloor(polygon.Select(q => (X: q.Item1, Y: q.Item2)).ToList(), grid, target.LevelId.Value);
            RegisterCreatedFloorObjectsForCaches("CreateNavigationFloor", 0, 0);
            return created;
        }

        /// <summary>
        /// A missing vertical offset takes the configured lighting-zone value, default 15. The
        /// template material is used when positive, otherwise the page material. A blank template
        /// type becomes "LA".
        /// </summary>
        private LightingAreaCreateOptions BuildLightingAreaOptions(ParamsDto p) => new LightingAreaCreateOptions
        {
            VerticalOffsetMm = p?.laVerticalOffsetMm ?? GetConfigValue("Parameters.Controls.LightingZones.VerticalOffset", 15.0),
            MaterialId = p?.laTemplateMaterialId > 0 ? p.laTemplateMaterialId : (p?.materialId ?? 0),
            RoundingRadiusMm = Math.Max(0, p?.round ?? 0),
            TemplateControlType = string.IsNullOrWhiteSpace(p?.laTemplateControlType) ? "LA" : p.laTemplateControlType,
        };

        /// <summary>
        /// A null room gives no clip context. The polygon inset by the wall gap falls back to the
        /// plain room polygon when the inset is null.
        /// </summary>
        private LightingAreaClipContext BuildClipContext(RoomPerimeterData room, double wallGap) => room == null ? null : new LightingAreaClipContext
        {
            RoomPolygonInset = _services.GeometryExtractor.GetRoomInsetPolygon(room, Math.Max(0, wallGap), _rengaApp.Math) ?? _services.GeometryExtractor.GetRoomPolygon(room),
            Columns = _services.ColumnEngine.DetectColumnsInsideRoom(room, Math.Max(0, wallGap)),
        };

        /// <summary>Lighting areas from the room's light (L) sources (MS when the page asks), clipped to the room.</summary>
        private int CreateLightingAreasFromRoom(RoomPerimeterData room, ParamsDto p)
        {
            var polygon = _services.GeometryExtractor.GetRoomPolygon(room);
            // createLaByMs switches from sources of contype "L" to zone sources. Both kinds are
            // collected within the room polygon.
            var sources = p?.createLaByMs == true
                ? _services.LightingAreas.CollectZonesSourcesInRoom(room, polygon, _services.ContypeSynonyms, true)
                : _services.LightingAreas.CollectSourcesInRoom(room, polygon, _services.ContypeSynonyms, "L");
            // No sources is an error, thrown before anything is created.
            if (sources == null || sources.Count == 0)
                throw new InvalidOperationException("В помещении нет источников для зон освещения");
            // The clip context uses the page's wall gap, and the addressing resolver is built for
            // the same room.
            int created = _services.LightingAreas.CreateAreasFromSources(sources, BuildLightingAreaOptions(p), _services.ContypeSynonyms,
                BuildClipContext(room, p?.wallGap ?? 0), out var ids, _services.LightingAreas.BuildAddressingResolverForRoom(room, _services.ContypeSynonyms));
            RegisterCreatedFloorObjectsForCaches("CreateLightingAreasFromRoom", 0, 0);
            return created;
        }

        /// <summary>One lighting area from the selected controls, merged.</summary>
        private int CreateLightingAreasFromSelection(ParamsDto p)
        {
            var ids = SelectionHelper.GetSelectedObjectIds(_rengaApp) ?? new List<int>();
            var sources = _services.LightingAreas.CollectSourcesFromSelection(ids, _services.ContypeSynonyms, null);
            if (sources == null || sources.Count == 0)
                throw new InvalidOperationException("Выделите контролы для зоны освещения");
            // All selected sources are merged into one area, and null is passed where the other
            // paths give a clip context.
            int created = _services.LightingAreas.CreateSingleAreaFromMergedSources(sources, BuildLightingAreaOptions(p), _services.ContypeSynonyms, null, out var createdIds);
            RegisterCreatedFloorObjectsForCaches("CreateLightingAreasFromSelection", 0, 0);
            return created;
        }

        /// <summary>Lighting areas on the page's cells (with their addresses), clipped to the room when one is known.</summary>
        private int CreateLightingAreasFromCells(List<(List<(double X, double Y)> Outer, List<List<(double X, double Y)>> Holes)> cells, ParamsDto p,
            int? fallbackLevelId, RoomPerimeterData clipRoom, List<string> addresses)
        {
            // Here the clip context uses a wall gap of 0. An addressing resolver exists only when
            // clipRoom is given, and then no clip context is built either.
            int created = _services.LightingAreas.CreateAreasFromCells(cells, BuildLightingAreaOptions(p), fallbackLevelId, _services.ContypeSynonyms,
                BuildClipContext(clipRoom, 0), out var ids, clipRoom == null ? null : _services.LightingAreas.BuildAddressingResolverForRoom(clipRoom, _services.ContypeSynonyms), addresses);
            RegisterCreatedFloorObjectsForCaches("CreateLightingAreasFromCells", 0, 0);
            return created;
        }

        /// <summary>Fixtures at the centres of the selected line clusters; the numbers of the nearby texts go to them.</summary>
        private int CreateEngineeringLightsFromParams(JToken data)
        {
            // The completion toast is enabled again for this command.
            _suppressCompletionToast = false;
            var ids = SelectionHelper.GetSelectedObjectIds(_rengaApp) ?? new List<int>();
            var result = _services.ControlOrchestrator.CreateEngineeringLights(_rengaApp, data, ids.ToArray(), _selectedEngineeringFloorId);
            // Numbering is copied only when something was created and clusters came back. The
            // created count is returned either way.
            if (result.Count > 0 && result.Created != null && result.Clusters != null)
            {
                var model = _rengaApp.Project.Model;
                var objects = model.GetObjects();
                var texts = TextWithGeometryExtractor.ExtractFromIds(_rengaApp, ids);
                // Texts come from the same selection; with no texts there is nothing to number.
                if (texts.Count > 0)
                {
                    EnsureObjectManagerCopyTextOperation(texts.Select(t => t.Id).ToList());
                    // Texts without a numbering entry are dropped below, so only numbered texts
                    // reach the lights.
                    var numberingByText = BuildNumberingByTextId(texts, objects);
                    int levelId = data?["levelId"]?.Value<int?>() ?? 0;
                    // Texts are matched to clusters by the cluster centres, the level id from data
                    // (0 when missing) and the elevation of each level.
                    var matched = MatchTextToClusters(result.Clusters, result.Centers.Select(c => (c.X, c.Y)).ToList(), texts, levelId, BuildLevelElevationMap(objects));
                    // bySource maps each matched cluster key to the numbering of its matched text.
                    var bySource = matched.Where(kv => numberingByText.ContainsKey(kv.Value.Id)).ToDictionary(kv => kv.Key, kv => numberingByText[kv.Value.Id]);
                    ApplyNumberingToCreatedLuminaires(result.Created, bySource, objects, model);
                }
            }
            return result.Count;
        }

        /// <summary>
        /// Sensors are created from the selected ids and the request data; the completion toast is
        /// enabled again first.
        /// </summary>
        private int CreateEngineeringSensorsFromParams(JToken data)
        {
            _suppressCompletionToast = false;
            var ids = SelectionHelper.GetSelectedObjectIds(_rengaApp) ?? new List<int>();
            return _services.ControlOrchestrator.CreateEngineeringSensors(_rengaApp, data, ids.ToArray());
        }

        /// <summary>The levels, the fixture styles and the level of the selected lines, for the lights form.</summary>
        private object BuildEngineeringLightsSetup()
        {
            var objects = _rengaApp?.Project?.Model?.GetObjects();
            var levels = new List<object>();
            for (int i = 0; objects != null && i < objects.Count; i++)
            {
                // Each level is listed with its LevelName, or with the object name when that is
                // null, and with its elevation.
                var o = objects.GetByIndex(i);
                if (o.ObjectType == EntityTypes.Level && o is ILevel level)
                    levels.Add(new { id = o.Id, name = level.LevelName ?? o.Name, elevation = level.Elevation });
            }
            var styles = new List<object>();
            var styleCollection = _rengaApp?.Project?.LightingFixtureStyles;
            for (int i = 0; styleCollection != null && i < styleCollection.Count; i++)
            {
                var s = styleCollection.GetByIndex(i);
                if (s != null) styles.Add(new { id = s.Id, name = s.Name });
            }
            var lines = _services?.Line3DExtractor?.ExtractLineSegmentsFromSelection(_rengaApp);
            // The level of the selected lines is used when positive; otherwise the configured
            // fixtures level, else 0.
            int levelId = lines != null && lines.Count > 0 ? _services.Line3DExtractor.GetLevelIdFromLines(lines) : 0;
            // Missing configuration gives 0 for the offset and the style, and true for adding the
            // slab thickness.
            var cfg = _config?.ConfigObject?.Parameters?.Engineering?.LightingFixtures;
            return new
            {
                levels,
                lightingFixtureStyles = styles,
                levelId = levelId > 0 ? levelId : cfg?.LightingFixturesLevelId ?? 0,
                verticalOffsetMm = cfg?.LightingFixturesVerticalOffset ?? 0,
                styleId = cfg?.LightingFixturesStyleId ?? 0,
                addSlabThicknessToOffset = cfg?.AddSlabThicknessToOffset ?? true
            };
        }

        #endregion

        #region Engineering surface

        private void SendEngineeringSurfaceSelectionState()
        {
            // An id whose object no longer exists is reported as floor 0 with an empty name.
            var floor = _selectedEngineeringFloorId > 0 ? _rengaApp?.Project?.Model?.GetObjects()?.GetById(_selectedEngineeringFloorId) : null;
            SendMessage("EngineeringSurfaceSelectionState", new
            {
                active = _engineeringSurfaceSelectionActive,
                floorId = floor != null ? _selectedEngineeringFloorId : 0,
                floorName = floor?.Name ?? string.Empty
            });
        }

        /// <summary>The selected floor becomes the surface the lights go on.</summary>
        private bool TryCaptureEngineeringSurfaceSelection(bool silentIfMissing = false, bool pushToPanel = false)
        {
            var objects = _rengaApp?.Project?.Model?.GetObjects();
            // The first selected floor is taken. FirstOrDefault yields 0 when no floor is
            // selected, which the check below treats as missing.
            var floorId = (SelectionHelper.GetSelectedObjectIds(_rengaApp) ?? new List<int>())
                .FirstOrDefault(id => objects?.GetById(id)?.ObjectType == EntityTypes.Floor);
            if (floorId <= 0)
            {
                // silentIfMissing only suppresses the warning toast; the method still returns
                // false.
                if (!silentIfMissing)
                    SendMessageToast("Инженерия", "warning", new List<string> { "Выделите перекрытие" }, true);
                return false;
            }
            _selectedEngineeringFloorId = floorId;
            // Capturing ends the selection mode before the state is sent, so the page receives it
            // as inactive.
            _engineeringSurfaceSelectionActive = false;
            SendEngineeringSurfaceSelectionState();
            return true;
        }

        #endregion

        #region Inspect

        private static List<object> ReadAllParameters(IModelObject obj)
        {
            var result = new List<object>();
            // A failure anywhere in the outer block returns the entries read so far.
            try
            {
                var parameters = obj.GetParameters();
                var ids = parameters.GetIds();
                for (int i = 0; i < ids.Count; i++)
                {
                    var p = parameters.Get(ids.Get(i));
                    if (p == null) continue;
                    object value = null;
                    try
                    {
                        // Only int, double, string and bool values are read. Other types, or a
                        // read that throws, leave value null, and the entry is still added.
                        value = p.ValueType switch
                        {
                            ParameterValueType.ParameterValueType_Int => p.GetIntValue(),
                            ParameterValueType.ParameterValueType_Double => p.GetDoubleValue(),
                            ParameterValueType.ParameterValueType_String => p.GetStringValue(),
                            ParameterValueType.ParameterValueType_Bool => (object)p.GetBoolValue(),
                            _ => null
                        };
                    }
                    catch { }
                    result.Add(new { id = ids.Get(i), name = p.Definition?.Text, type = p.ValueType.ToString(), value });
                }
            }
            catch { }
            return result;
        }

        private static List<object> ReadAllProperties(IModelObject obj)
        {
            var result = new List<object>();
            try
            {
                var props = obj.GetProperties();
                var ids = props.GetIds();
                for (int i = 0; i < ids.Count; i++)
                {
                    var p = props.Get(ids.Get(i));
                    if (p == null) continue;
                    object value = null;
                    // String properties are read as strings and every other type as a double. A
                    // read that throws leaves value null.
                    try { value = p.Type == PropertyType.PropertyType_String ? p.GetStringValue() : (object)p.GetDoubleValue(); } catch { }
                    result.Add(new { id = ids.Get(i), name = p.Name, type = p.Type.ToString(), value });
                }
            }
            catch { }
            return result;
        }

        /// <summary>The host of a hosted object and the objects it hosts.</summary>
        private static object ReadHostedParams(IModelObject obj)
        {
            try
            {
                // The interface is first asked for by name, with a direct cast as the fallback. An
                // object that is not a host gives an empty id list.
                var host = obj.GetInterfaceByName("IHostObject") as IHostObject ?? obj as IHostObject;
                var dependents = host?.GetDependentObjectIds();
                return new
                {
                    hostedObjectIds = dependents?.Cast<object>().Select(Convert.ToInt32).ToList() ?? new List<int>()
                };
            }
            catch
            {
                // Any exception gives null instead of an object.
                return null;
            }
        }

        #endregion
    }
}
