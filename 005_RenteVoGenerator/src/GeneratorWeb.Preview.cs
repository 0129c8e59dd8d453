/*
 * Builds the room preview that the web view draws as an underlay. It reads a JSON request and
 * sends some scene, navigation and control combinations to dedicated preview senders. Otherwise it
 * gathers one room's outline, inset contour, computed cells, detected fixtures or sensors and
 * lighting-area underlays into a single anonymous object passed to SendPreviewData. Each
 * non-routed path sends either a payload or null, including early returns and the outer failure
 * handler. Inset contours are kept in _insetPolygonCache, which this method clears when the model
 * reports a change or its id differs, and from which it drops the entries of the rooms being
 * previewed. Every step is timed through a local logger that records per-stage and total
 * milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Runtime.InteropServices;
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Infrastructure;
using RenteVo.Generator.Models;
using RenteVo.Generator.ReflexGrid;
using RenteVo.Generator.Services;

namespace RenteVo.Generator
{
    public partial class GeneratorWeb : Velveren.Common.WebForm
    {
        #region Методы отправки данных в webView

        /// <summary>
        /// Ячейки зон освещения + контролы под ними (MS/контактный датчик/L/LS/MW) для подложки, как при выборе помещения.
        /// </summary>
        private void SendPreview(JToken? param = null)
        {
            // Registers this call as the active preview request. The finally block later copies
            // that id to _lastCompletedPreviewRequestId and resets the active id to 0.
            BeginPreviewRequest(param);
            // The stopwatch runs across the whole call, including routed sub-previews. Both the
            // stage logger and the final summary log read it.
            var previewStopwatch = Stopwatch.StartNew();
            long previewStageLastMs = 0;
            // Log-only copies of the scene and control type, taken from the raw JSON before the
            // DTO is parsed, so a request that fails to deserialize is still logged with them. The
            // scene string is not lower-cased here, unlike surfacesType below.
            string previewSurfacesType = param is JObject jObj && jObj["surfacesType"]?.Value<string>() is string st
                ? st
                : "control";
            string previewControlType = param is JObject jObj2
                ? NormalizeControlType(jObj2["controlType"]?.Value<string>())
                : "lights";
            // Local stage logger that writes the milliseconds since the previous stage and since
            // the start. For example, if stages are reached at 12 ms and then 40 ms, the second
            // logs deltaMs=28 totalMs=40. Extra text is appended only when it is not blank.
            void AddStage(string stage, int roomObjectId = 0, string? extra = null)
            {
                var totalMs = previewStopwatch.ElapsedMilliseconds;
                var deltaMs = totalMs - previewStageLastMs;
                previewStageLastMs = totalMs;
                var extraText = string.IsNullOrWhiteSpace(extra) ? "" : $" {extra}";
                _logger.Debug(
                    $"[SendPreview] stage={stage} roomObjectId={roomObjectId} deltaMs={deltaMs} totalMs={totalMs} scene={previewSurfacesType} control={previewControlType}{extraText}");
            }

            AddStage("Start");
            // The preview scopes are opened before the try, so the finally block runs for every
            // route. That includes the early returns to the floor, selection and engineering
            // previews, which therefore execute inside these scopes.
            _services.LightingAreas.BeginPreviewScope();
            _services.SpatialIndex.BeginPreviewScope();
            _services.SensorBuilder.BeginPreviewScope();
            AddStage("BeginPreviewScopes");
            try
            {
                // Parsed view of the request. Missing or blank surfacesType and navigationType
                // default to control and room and are lower-cased, so the later comparisons can
                // use lower-case literals.
                var p = param?.ToObject<ParamsDto>();
                var surfacesType = string.IsNullOrWhiteSpace(p?.surfacesType) ? "control" : p!.surfacesType.ToLowerInvariant();
                var navType = string.IsNullOrWhiteSpace(p?.navigationType) ? "room" : p!.navigationType.ToLowerInvariant();
                var controlType = NormalizeControlType(p?.controlType);
                var laSourceMode = NormalizeLightingAreaSourceMode(p?.laSourceMode);
                // A location scene with room navigation still runs this method's room pipeline. It
                // skips fixture detection and adds both the L and the MS underlays further down.
                var isNavigationRoomPreview = string.Equals(surfacesType, "location", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(navType, "room", StringComparison.OrdinalIgnoreCase);

                // Routing order matters. Floor navigation is checked first, then zone previews
                // sourced from selected controls. Only after those does the room-region API check
                // apply, so neither of these two routes is stopped by it.
                if (string.Equals(surfacesType, "location", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(navType, "floor", StringComparison.OrdinalIgnoreCase))
                {
                    AddStage("RouteFloorPreview");
                    SendPreviewForFloor(param);
                    return;
                }

                if (string.Equals(surfacesType, "control", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(controlType, "zones", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(laSourceMode, "selectedcontrols", StringComparison.OrdinalIgnoreCase))
                {
                    AddStage("RouteLightingAreasSelectionPreview");
                    SendPreviewForLightingAreasFromSelection(param);
                    return;
                }

                // Only the control scene depends on the room-region API; other scenes and the
                // navigation room preview pass through. When the API is unavailable, the user is
                // warned and a null preview is sent so the client gets an empty answer.
                if (!string.Equals(surfacesType, "control", StringComparison.OrdinalIgnoreCase)
                    || isNavigationRoomPreview
                    || IsRoomRegionApiSupported())
                {
                    // API доступен
                }
                else
                {
                    AddStage("RoomRegionUnsupported");
                    SendMessageToast("Генератор контролов", "warning", new List<string> { BuildRoomRegionUnsupportedMessage() });
                    SendPreviewData(null);
                    return;
                }

                // The engineering subtype is read from the raw JSON when the request is an object,
                // otherwise from the DTO. A missing subtype counts as lights, so an engineering
                // request without one goes to the lights preview. Sensors share that same sender.
                var engSubType = param is JObject engParam
                    ? engParam["engineeringSubType"]?.Value<string>()
                    : p?.engineeringSubType;
                if (string.Equals(surfacesType, "engineering", StringComparison.OrdinalIgnoreCase)
                    && (string.Equals(engSubType ?? "lights", "lights", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(engSubType ?? string.Empty, "sensors", StringComparison.OrdinalIgnoreCase)))
                {
                    AddStage("RouteEngineeringLightsPreview", 0, $"subType={engSubType ?? "lights"}");
                    SendPreviewForEngineeringLights(param);
                    return;
                }

                // For the routes preview, room ids come from the request's roomIds array with
                // nulls and zeros dropped and duplicates removed; for example [5, 0, 5, null, 7]
                // becomes [5, 7]. Without that array the effective selection is used. The geometry
                // caches of those rooms are invalidated before the routes preview runs.
                if (string.Equals(surfacesType, "engineering", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(engSubType ?? string.Empty, "routes", StringComparison.OrdinalIgnoreCase))
                {
                    // Форсированная инвалидация кэшей геометрии для запрошенных/выбранных помещений.
                    var routeRoomIds = (param as JObject)?["roomIds"] is JArray jr
                        ? jr.Select(t => t?.Value<int?>() ?? 0).Where(v => v != 0).Distinct().ToArray()
                        : GetEffectiveRoomIds();
                    _services?.GeometryExtractor?.InvalidateRoomCaches(routeRoomIds);
                    AddStage("RouteEngineeringRoutesPreview", 0, $"invalidateRooms={routeRoomIds?.Length ?? 0}");
                    SendPreviewForEngineeringRoutes(param);
                    return;
                }

                // When the service reports a model change, every cached inset contour is
                // discarded, not only those of the selected rooms.
                var changed = _services.HasModelChanged();
                AddStage("HasModelChanged", 0, $"changed={changed}");
                if (changed)
                {
                    _insetPolygonCache.Clear();
                }

                // The effective room ids drive everything below. Only the first extracted
                // perimeter is rendered, but all ids are kept in _lastSelectedRoomIds.
                var ids = GetEffectiveRoomIds();
                AddStage("GetEffectiveRoomIds", 0, $"count={(ids == null ? 0 : ids.Count())}");

                // Инвалидация кэшей контуров помещений и inset-полигонов,
                // чтобы расчёт превью шёл с нуля.
                var forceRefresh = (bool?)(param as JObject)?["forceGeometryRefresh"] ?? false;
                // Each selected room's perimeter cache and its inset-cache entries are dropped on
                // every preview, so the contour and inset are rebuilt from the model. The matching
                // keys are copied with ToList first, so the cache is not modified while its keys
                // are being enumerated.
                foreach (var rid in ids)
                {
                    _services?.GeometryExtractor?.InvalidateRoomCache(rid);
                    foreach (var key in _insetPolygonCache.Keys.Where(k => k.roomId == rid).ToList())
                        _insetPolygonCache.Remove(key);
                }
                // The forceGeometryRefresh flag adds a log stage with the room count.
                if (forceRefresh)
                {
                    AddStage("ForceGeometryRefresh", 0, $"rooms={(ids == null ? 0 : ids.Count())}");
                }

                // When no perimeter comes back for the ids, the preview ends with a prompt to
                // choose a room and a null payload.
                var roomPerimeters = _services.GeometryExtractor.ExtractRoomPerimetersByIds(ids);
                AddStage("ExtractRoomPerimetersByIds", 0, $"count={roomPerimeters?.Count ?? 0}");
                if (roomPerimeters.Count == 0)
                {
                    SendMessageToast("Генератор контролов", "warning", new List<string> { "Выберите помещение" });
                    SendPreviewData(null);
                    return;
                }

                // Формат ответа дашборда: один room (первый из выбранных).
                _lastSelectedRoomIds = ids;
                var roomPerimeter = roomPerimeters[0];

                // Bounds give the room's extent for the canvas. A null result stops the preview
                // with a warning and a null payload before any model metadata is read.
                var bounds = _services.GeometryExtractor.CalcBounds(roomPerimeter.PerimeterCurve);
                AddStage("CalcBounds", roomPerimeter.ObjectId, bounds == null ? "bounds=null" : $"width={bounds.Width:F1} height={bounds.Height:F1}");
                if (bounds == null)
                {
                    SendMessageToast("Генератор контролов", "warning", new List<string> { "Не удалось определить границы помещения" });
                    SendPreviewData(null);
                    return;
                }

                // Room number, level name and level id default to empty strings and null. Each
                // lookup through the host model is wrapped, so a failing call leaves these
                // defaults instead of aborting the preview. The level is looked up only when the
                // object is a room, and its name is read only when the referenced object is a
                // level.
                var roomNumber = "";
                var levelName = "";
                int? levelId = null;
                try
                {
                    var model = _rengaApp?.Project?.Model;
                    if (model != null)
                    {
                        var coll = model.GetObjects();
                        var roomObj = coll.GetById(roomPerimeter.ObjectId);
                        if (roomObj != null && roomObj.ObjectType == Renga.EntityTypes.Room)
                        {
                            roomNumber = ((Renga.IRoom)roomObj).RoomNumber ?? "";
                            try
                            {
                                var lvlObj = ((Renga.ILevelObject)roomObj);
                                if (lvlObj != null)
                                {
                                    var lid = lvlObj.LevelId;
                                    levelId = lid;
                                    var lvl = coll.GetById(lid);
                                    if (lvl != null && lvl.ObjectType == Renga.EntityTypes.Level)
                                        levelName = ((Renga.ILevel)lvl).LevelName ?? "";
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
                AddStage("RoomMetadata", roomPerimeter.ObjectId);

                // roomData is built before the polygon check, so even the degraded response below
                // still carries the room's id, name, level and bounds.
                var roomData = new
                {
                    objectId = roomPerimeter.ObjectId,
                    objectName = roomPerimeter.ObjectName,
                    roomNumber,
                    levelName,
                    levelId,
                    width = bounds.Width,
                    height = bounds.Height,
                    minX = bounds.MinX,
                    maxX = bounds.MaxX,
                    minY = bounds.MinY,
                    maxY = bounds.MaxY
                };

                var polygonRaw = _services.GeometryExtractor.GetRoomPolygon(roomPerimeter);
                AddStage("GetRoomPolygon", roomPerimeter.ObjectId, $"points={polygonRaw?.Count ?? 0}");
                // Fewer than three points cannot enclose an area. In that case the client receives
                // roomData with null polygons and empty cells and lights, rather than a null
                // payload.
                if (polygonRaw == null || polygonRaw.Count < 3)
                {
                    SendMessageToast("Генератор контролов", "warning", new List<string> { "Периметр помещения не найден" });
                    SendPreviewData(new
                    {
                        roomData,
                        polygon = (object?)null,
                        insetPolygon = (object?)null,
                        cells = new List<List<object>>(),
                        lights = new List<object>()
                    });
                    return;
                }
                // polygon для подложки (canvas2d).
                var polygon = polygonRaw.Select(t => new { x = t.X, y = t.Y }).ToList();

                // lightFlood and round are read only when present. round is clamped at zero and
                // later matters only for the l-snap baseline of cells.
                var lightFlood = false;
                double roundingRadius = 0;
                if (param is JObject lf && lf["lightFlood"] != null)
                    lightFlood = (bool)lf["lightFlood"]!;
                if (param is JObject roundParam && roundParam["round"] != null)
                    roundingRadius = Math.Max(0, (double)roundParam["round"]!);

                object? insetPolygon = null;
                object? insetReflexGridBudJson = null;
                List<object>? lightsPayload = null;
                List<List<object>>? originalColumnsPayload = null;
                object? sensorControlsPayload = null;
                List<(double X, double Y)>? inset = null;
                var wallGap = 0.0;
                // wallGap and gap are clamped to non-negative values, so a request with wallGap
                // -50 uses 0.
                if (param is JObject wg && wg["wallGap"] != null)
                    wallGap = Math.Max(0, (double)wg["wallGap"]!);
                var gap = 0.0;
                if (param is JObject gp && gp["gap"] != null)
                    gap = Math.Max(0, (double)gp["gap"]!);
                var tessellationMode = (param as JObject)?["tessellationMode"]?.Value<string>();
                // ReflexGrid builds a segment-based inset through the host math API instead of a
                // point polygon. In this branch inset stays null, so cell computation below falls
                // back to the raw room polygon.
                if (string.Equals(tessellationMode, "ReflexGrid", StringComparison.OrdinalIgnoreCase))
                {
                    var reflexApp = (Renga.IMath?)_rengaApp?.Math;
                    // The tolerance defaults are 0 for width and depth, 0.05 for axis and 1000 for
                    // merge. Any value given in the request replaces its default after being
                    // clamped at zero.
                    var budWidthTol = 0.0;
                    var budDepthTol = 0.0;
                    var budAxisTol = 0.05;
                    var budMergeTol = 1000.0;
                    if (param is JObject reflexParam)
                    {
                        if (reflexParam["reflexWidthTolerance"] != null)
                            budWidthTol = Math.Max(0.0, (double)reflexParam["reflexWidthTolerance"]!);
                        if (reflexParam["reflexDepthTolerance"] != null)
                            budDepthTol = Math.Max(0.0, (double)reflexParam["reflexDepthTolerance"]!);
                        if (reflexParam["reflexAxisTolerance"] != null)
                            budAxisTol = Math.Max(0.0, (double)reflexParam["reflexAxisTolerance"]!);
                        if (reflexParam["reflexMergeTolerance"] != null)
                            budMergeTol = Math.Max(0.0, (double)reflexParam["reflexMergeTolerance"]!);
                    }

                    // If the inset cannot be created, the unmodified room contour is converted to
                    // a curve instead. insetReflexGridBud ends up null only when both results are
                    // null.
                    var inset2DCurveBud = ReflexGridGeometry.CreateRoomInset(
                        roomPerimeter,
                        wallGap,
                        reflexApp,
                        budWidthTol,
                        budDepthTol,
                        budAxisTol,
                        budMergeTol) ?? ReflexGridGeometry.ContourToCurve(roomPerimeter.PerimeterCurve, reflexApp);
                    var budSegments = inset2DCurveBud != null
                        ? ReflexGridGeometry.ICurve2DToRoomSegments(inset2DCurveBud)
                        : null;
                    insetReflexGridBudJson = budSegments;
                    inset = null;
                    insetPolygon = null;
                    AddStage("BuildInsetReflexGrid", roomPerimeter.ObjectId, $"segments={budSegments?.Count ?? 0}");
                }
                else
                {
                    // ReflexProjection and ChebyshevVoronoi need the reflex offset, while any
                    // other or missing mode builds a plain inset. The effective wall gap is
                    // derived from wallGap, gap, that flag and lightFlood together.
                    var needReflexOffset =
                        string.Equals(tessellationMode, "ReflexProjection", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(tessellationMode, "ChebyshevVoronoi", StringComparison.OrdinalIgnoreCase);
                    var effectiveWallGapForInset = GetEffectiveWallGapForInset(wallGap, gap, needReflexOffset, lightFlood);
                    // The cache key pairs the room with the effective gap and the offset kind, so
                    // changing either one builds a separate entry. The explode component is always
                    // false here.
                    var insetKey = (roomPerimeter.ObjectId, effectiveWallGapForInset, needReflexOffset, insetPolygonCacheKeyExplode: false);
                    // The model id is read defensively. When it differs from the last id seen,
                    // including a change to or from null, the whole inset cache is cleared and the
                    // new id is remembered.
                    Guid? currentModelId = null;
                    try
                    {
                        currentModelId = _rengaApp?.Project?.Model?.Id;
                    }
                    catch { }
                    if (currentModelId != _cachedModelIdForInsetCache)
                    {
                        _insetPolygonCache.Clear();
                        _cachedModelIdForInsetCache = currentModelId;
                    }

                    try
                    {
                        // A cache hit reuses the stored contour. On a miss the code first tries
                        // the host math inset, then a simple inward offset of the raw polygon,
                        // then the raw polygon itself. Each fallback is taken only while the
                        // result has fewer than three points, and the result is stored only when
                        // it is non-null.
                        if (_insetPolygonCache.TryGetValue(insetKey, out var cachedInset))
                        {
                            inset = cachedInset;
                            AddStage(
                                "BuildInset",
                                roomPerimeter.ObjectId,
                                $"cacheHit=True effectiveWallGap={effectiveWallGapForInset:F1} points={inset?.Count ?? 0}");
                        }
                        else
                        {
                            var math = (Renga.IMath?)_rengaApp?.Math;
                            inset = math != null && roomPerimeter != null
                                ? _services.GeometryExtractor.GetRoomInsetPolygon(roomPerimeter, effectiveWallGapForInset, math, needReflexOffset)
                                : null;
                            if (inset == null || inset.Count < 3)
                                inset = PolygonOperations.OffsetPolygonInward(polygonRaw, effectiveWallGapForInset);
                            if (inset == null || inset.Count < 3)
                                inset = polygonRaw;
                            if (inset != null)
                                _insetPolygonCache[insetKey] = inset;
                            AddStage(
                                "BuildInset",
                                roomPerimeter.ObjectId,
                                $"cacheHit=False effectiveWallGap={effectiveWallGapForInset:F1} points={inset?.Count ?? 0}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while building the inset falls back to the raw polygon, so
                        // cells are still computed against the room outline.
                        _logger.Warn(ex, "Inset computation failed");
                        inset = polygonRaw;
                        AddStage("BuildInsetFailed", roomPerimeter.ObjectId);
                    }

                    // insetPolygon is sent as a list of x/y objects and is null only when no
                    // contour was produced.
                    insetPolygon = inset != null
                        ? inset.Select(t => (object)new { x = t.X, y = t.Y }).ToList()
                        : null;
                }

                // The payload lists start empty, so a failure in cell computation still gives the
                // client empty arrays rather than nulls.
                var cellsPayload = new List<object>();
                var preUnionPayload = new List<List<object>>();
                var columnsPayload = new List<List<object>>();
                var cutLinesPayload = new List<object>();
                var lightCutLinesPayload = new List<object>();
                string? sensorBasisPath = null;
                object? geometryDebugPayload = null;
                try
                {
                    // Cells are computed against the inset when one exists, otherwise against the
                    // raw polygon, which is always the case in ReflexGrid mode.
                    var previewInsetForCells = inset ?? polygonRaw;
                    var preview = ComputePreviewCells(param, roomPerimeter, previewInsetForCells, polygonRaw);
                    AddStage("ComputePreviewCells", roomPerimeter.ObjectId, $"cells={preview?.Cells?.Count ?? 0} preUnion={preview?.PreUnionCells?.Count ?? 0} columns={preview?.Columns?.Count ?? 0}");
                    if (preview != null)
                    {
                        if (preview.Cells != null && preview.Cells.Count > 0)
                        {
                            // Baseline segments are computed only when the preview chose the
                            // l-snap sensor basis and a positive rounding radius was requested.
                            // When bufLoc is null, they are skipped for every cell.
                            FloorGridParameters? bufLoc = string.Equals(preview.SensorBasisPath, "l-snap", StringComparison.OrdinalIgnoreCase)
                                                          && roundingRadius > 0
                                ? new FloorGridParameters { RoundingRadius = roundingRadius }
                                : null;
                            foreach (var c in preview.Cells)
                            {
                                var outline = c.Outline?.Select(t => t).ToList() as List<(double X, double Y)>;
                                object? outlineList = outline != null ? outline.Select(t => (object)new { x = t.X, y = t.Y }).ToList() : null;
                                List<List<(double X, double Y)>>? holesList = c.Holes != null
                                    ? c.Holes.Select(h => h.Select(t => t).ToList() as List<(double X, double Y)>).Where(h => h != null).ToList()!
                                    : null;
                                object? holesPayload = holesList != null
                                    ? holesList.Select(h => (object)h.Select(t => (object)new { x = t.X, y = t.Y }).ToList()).ToList()
                                    : null;
                                var sourceIdsPayload = c.SourceIds != null && c.SourceIds.Count > 0
                                    ? c.SourceIds.ToList()
                                    : null;
                                // Blank addresses and empty source-id lists become null, so the
                                // client sees absent values rather than empty ones.
                                var zoneAddress = string.IsNullOrWhiteSpace(c.Address) ? null : c.Address;
                                List<object>? baselineSegmentsPayload = null;
                                // The outline is closed on a copy before floor conversion.
                                // Baseline segments are attached only when the resulting baseline
                                // has at least one segment.
                                if (bufLoc != null && c.Outline != null && c.Outline.Count >= 3)
                                {
                                    var polyClosed = PolygonOperations.EnsureClosedCopy(c.Outline);
                                    var flooredTmp = _services.ContourProcessor.PolygonToFloor(polyClosed, bufLoc, 0);
                                    if (flooredTmp?.BaselineCurve?.Segments != null && flooredTmp.BaselineCurve.Segments.Count > 0)
                                        baselineSegmentsPayload = BaselineSegmentsToPreviewJson(flooredTmp.BaselineCurve.Segments);
                                }
                                // Восстановление исходных углов примитива ячейки.
                                object? outlineOriginal = c.Outline != null && c.Outline.Count >= 3
                                    ? PolygonOperations.RecoverOriginalCorners(c.Outline).Select(t => (object)new { x = t.X, y = t.Y }).ToList()
                                    : null;
                                // Each cell entry carries the drawn outline, its holes, source
                                // ids, zone address, optional baseline segments, and the outline
                                // with its original corners recovered. That last one is null for
                                // outlines of fewer than three points.
                                cellsPayload.Add(new { outline = outlineList, holes = holesPayload, sourceIds = sourceIdsPayload, address = zoneAddress, baselineSegments = baselineSegmentsPayload, outlineOriginal = outlineOriginal });
                            }
                        }
                        // Pre-union cells, columns and original columns are converted to x/y point
                        // lists only when non-empty. Otherwise the empty defaults remain, or null
                        // in the case of original columns.
                        if (preview.PreUnionCells != null && preview.PreUnionCells.Count > 0)
                        {
                            preUnionPayload = preview.PreUnionCells
                                .Select(c => c.Select(t => (object)new { x = t.x, y = t.y }).ToList())
                                .ToList();
                        }
                        if (preview.Columns != null && preview.Columns.Count > 0)
                        {
                            columnsPayload = preview.Columns
                                .Select(c => c.Select(t => (object)new { x = t.x, y = t.y }).ToList())
                                .ToList();
                        }
                        // For wall cut lines with a known exterior direction, the normal sent is
                        // that outward direction; otherwise it is the projection normal. Light cut
                        // lines below follow the same rule but omit the separate exterior fields.
                        if (preview.CutLines != null && preview.CutLines.Count > 0)
                        {
                            cutLinesPayload = preview.CutLines.Select(l => (object)new
                            {
                                source = new { x = l.SourcePoint.X, y = l.SourcePoint.Y },
                                normal = l.IsWall && l.ExteriorDirection.HasValue
                                    ? new { x = l.ExteriorDirection.Value.OutX, y = l.ExteriorDirection.Value.OutY }
                                    : new { x = l.Projection.Normal.X, y = l.Projection.Normal.Y },
                                projSource = new { x = l.Projection.SourcePoint.X, y = l.Projection.SourcePoint.Y },
                                bestPoint = new { x = l.Projection.Foot.X, y = l.Projection.Foot.Y },
                                distance = l.Length,
                                isWall = l.IsWall,
                                exteriorX = l.ExteriorDirection.HasValue ? l.ExteriorDirection.Value.OutX : (double?)null,
                                exteriorY = l.ExteriorDirection.HasValue ? l.ExteriorDirection.Value.OutY : (double?)null
                            }).ToList<object>();
                        }
                        if (preview.LightCutLines != null && preview.LightCutLines.Count > 0)
                        {
                            lightCutLinesPayload = preview.LightCutLines.Select(l => (object)new
                            {
                                source = new { x = l.SourcePoint.X, y = l.SourcePoint.Y },
                                normal = l.IsWall && l.ExteriorDirection.HasValue
                                    ? new { x = l.ExteriorDirection.Value.OutX, y = l.ExteriorDirection.Value.OutY }
                                    : new { x = l.Projection.Normal.X, y = l.Projection.Normal.Y },
                                projSource = new { x = l.Projection.SourcePoint.X, y = l.Projection.SourcePoint.Y },
                                bestPoint = new { x = l.Projection.Foot.X, y = l.Projection.Foot.Y },
                                distance = l.Length,
                                isWall = l.IsWall
                            }).ToList<object>();
                        }
                        // The sensor basis path and the geometry debug data are forwarded as they
                        // are; a blank basis path stays null.
                        if (!string.IsNullOrWhiteSpace(preview.SensorBasisPath))
                            sensorBasisPath = preview.SensorBasisPath;
                        if (preview.GeometryDebug != null)
                            geometryDebugPayload = preview.GeometryDebug;
                        if (preview.OriginalColumns is { Count: > 0 })
                        {
                            originalColumnsPayload = preview.OriginalColumns
                                .Select(c => c.Select(t => (object)new { x = t.x, y = t.y }).ToList())
                                .ToList();
                        }

                        // Sensor circle coverage preview.
                        if (preview.SensorControls != null)
                        {
                            // Sensor coverage is sent as tiles and circles. Missing intersection
                            // or ring lists become empty arrays and null rings become empty rings,
                            // while missing tile or circle lists stay null.
                            var sc = preview.SensorControls;
                            var tilesPayload = sc.Tiles?.Select(t => (object)new
                            {
                                zoneId = t.ZoneId,
                                address = t.Address,
                                outline = t.Outline?.Select(v => (object)new { x = v.x, y = v.y }).ToList(),
                                bbox = t.Bbox?.Select(v => (object)new { x = v.X, y = v.Y }).ToList(),
                                x = t.X,
                                y = t.Y
                            }).ToList<object>();
                            var circlesPayload = sc.Circles?.Select(c => (object)new
                            {
                                zoneId = c.ZoneId,
                                address = c.Address,
                                center = new { x = c.Center.X, y = c.Center.Y },
                                radius = c.Radius,
                                intersections = (c.Intersections ?? new List<List<(double X, double Y)>>())
                                    .Select(poly => (object)poly.Select(v => (object)new { x = v.X, y = v.Y }).ToList()).ToList(),
                                rings = (c.Rings ?? new List<List<(double X, double Y)>>())
                                    .Select(r => (object)(r ?? new List<(double X, double Y)>()).Select(v => (object)new { x = v.X, y = v.Y }).ToList()).ToList()
                            }).ToList<object>();
                            sensorControlsPayload = new
                            {
                                tiles = tilesPayload,
                                circles = circlesPayload
                            };
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure here is logged and shown as a toast. The preview still continues
                    // with whatever payload lists were filled before the exception, and the toast
                    // call is guarded so a second failure cannot end the preview.
                    _logger.Warn(ex, "ComputePreviewCells failed");
                    AddStage("ComputePreviewCellsFailed", roomPerimeter.ObjectId);
                    try
                    {
                        SendMessageToast("Генератор контролов", "warning", new List<string> { "Ошибка расчёта ячеек" });
                    }
                    catch { }
                }

                int? lightsCountForPayload = null;
                int? sensorsCountForPayload = null;
                List<(double X, double Y)>? detectionPointsForPayload = null;
                List<DetectedControlPoint>? sensorDetectionPointsForPayload = null;
                List<(double X, double Y, string addressLabel)>? lightDetectionTripletsForPayload = null;
                try
                {
                    // Detection depends on the control type. The navigation room preview sends an
                    // empty lights list, and zones report the cell count as lightsCount with no
                    // detection points. Sensors detect wiring accessories with metadata, and any
                    // other type detects lighting fixtures with address labels.
                    if (isNavigationRoomPreview)
                    {
                        lightsPayload = new List<object>();
                        AddStage("SkipControlUnderlayForNavigationRoom", roomPerimeter.ObjectId);
                    }
                    else if (string.Equals(controlType, "zones", StringComparison.OrdinalIgnoreCase))
                    {
                        lightsCountForPayload = cellsPayload?.Count ?? 0;
                        detectionPointsForPayload = null;
                    }
                    else if (string.Equals(controlType, "sensors", StringComparison.OrdinalIgnoreCase))
                    {
                        var sensorDetected = _services.SensorBuilder.DetectWiringAccessoriesWithMetadata(roomPerimeter);
                        sensorsCountForPayload = sensorDetected?.Count ?? 0;
                        sensorDetectionPointsForPayload = sensorDetected;
                        detectionPointsForPayload = sensorDetectionPointsForPayload?
                            .Select(t => (t.X, t.Y))
                            .ToList();
                    }
                    else
                    {
                        var lightsRich = _services.SpatialIndex.DetectLightingFixturesInsideRoomWithAddr(
                            roomPerimeter,
                            _services.AddrSynonyms);
                        lightsCountForPayload = lightsRich?.Count ?? 0;
                        detectionPointsForPayload = lightsRich?.Select(t => (t.x, t.y)).ToList();
                        lightDetectionTripletsForPayload = lightsRich;
                    }
                    // Light flood output is built only when detection points exist, so zones never
                    // produce it. Without lightFlood, lightsPayload stays null except for the
                    // navigation room. Sensors are passed through with their metadata, while
                    // lights are aligned to a grid.
                    if (lightFlood && detectionPointsForPayload != null)
                    {
                        if (sensorDetectionPointsForPayload != null)
                        {
                            lightsPayload = sensorDetectionPointsForPayload
                                .Select(t => (object)new
                                {
                                    x = t.X,
                                    y = t.Y,
                                    id = t.Id,
                                    sourceType = t.SourceType,
                                    classSubject = t.ClassSubject,
                                    classSubjectRaw = t.ClassSubjectRaw,
                                    typeName = t.TypeName,
                                    normalizedAddressLabel = t.NormalizedAddressLabel
                                })
                                .ToList();
                        }
                        else
                        {
                        // rot is read in degrees. alignTol defaults to 10, and a zero or negative
                        // tolerance also falls back to 10.
                        var angleRad = 0.0;
                        var alignTol = 10.0;
                        if (param is JObject rotParam)
                        {
                            if (rotParam["rot"] != null) angleRad = (double)rotParam["rot"]!;
                            if (rotParam["lightAlignTol"] != null)
                            {
                                var t = Math.Max(0, (double)rotParam["lightAlignTol"]!);
                                alignTol = t > 0 ? t : 10.0;
                            }
                        }

                        var trips = lightDetectionTripletsForPayload
                                    ?? new List<(double X, double Y, string addressLabel)>();

                        // Degrees are reduced modulo 360 and converted to radians; for example,
                        // rot 450 gives 90° and then π/2. The points are rotated by the negative
                        // angle so rows and columns of fixtures line up with the axes before
                        // clustering.
                        angleRad = angleRad % 360.0 * Math.PI / 180.0;
                        var cos = Math.Cos(angleRad);
                        var sin = Math.Sin(angleRad);
                        var rotated = trips.Select(pt => (pt.X * cos + pt.Y * sin, pt.X * (-sin) + pt.Y * cos, pt.addressLabel)).ToList();
                        // X and Y coordinates are clustered separately with the tolerance, and
                        // each point then snaps to its nearest center on each axis. For example,
                        // with x centers 100 and 300, a fixture at x 104 moves to 100. The centers
                        // are sorted, so a point exactly halfway between two centers takes the
                        // smaller one, since OrderBy keeps the earlier of equal keys. With no
                        // centers the coordinate is kept as it is.
                        var centersX = PolygonOperations.ClusterCoordinates(rotated.Select(r => r.Item1).ToList(), alignTol);
                        var centersY = PolygonOperations.ClusterCoordinates(rotated.Select(r => r.Item2).ToList(), alignTol);
                        centersX.Sort();
                        centersY.Sort();
                        var snapped = rotated.Select(r => (
                            centersX.Count > 0 ? centersX.OrderBy(cx => Math.Abs(cx - r.Item1)).First() : r.Item1,
                            centersY.Count > 0 ? centersY.OrderBy(cy => Math.Abs(cy - r.Item2)).First() : r.Item2,
                            r.Item3)).ToList();
                        // The snapped points are rotated back by the positive angle into model
                        // coordinates, keeping each fixture's address label.
                        lightsPayload = new List<object>();
                        foreach (var r in snapped)
                        {
                            lightsPayload.Add(new { x = r.Item1 * cos - r.Item2 * sin, y = r.Item1 * sin + r.Item2 * cos, addressLabel = r.Item3 });
                        }
                        }
                    }
                    AddStage(
                        "DetectControlsForPayload",
                        roomPerimeter.ObjectId,
                        $"lightsCount={lightsCountForPayload?.ToString() ?? "null"} sensorsCount={sensorsCountForPayload?.ToString() ?? "null"} detectionPoints={detectionPointsForPayload?.Count ?? 0}");
                }
                catch (Exception ex)
                {
                    // A detection failure leaves lightsPayload, the counts and the points as they
                    // were when it happened, and the preview is still sent.
                    _logger.Warn(ex, "Detection failed");
                    AddStage("DetectControlsForPayloadFailed", roomPerimeter.ObjectId);
                }

                List<object>? roomSegmentsPayload = null;
                if (roomPerimeter?.PerimeterCurve?.Segments != null && roomPerimeter.PerimeterCurve.Segments.Count > 0)
                {
                    // Short perimeter steps are collapsed using a 2 mm step limit and a 0.1° angle
                    // tolerance converted to radians. The collapse count is logged only when debug
                    // logging is enabled.
                    var collapsedSegments = PolygonOperations.CollapseMicroStepsInPerimeterSegments(
                        roomPerimeter.PerimeterCurve.Segments,
                        maxStepMm: 2.0,
                        angleTolerance: 0.1 * Math.PI / 180.0,
                        out var microCollapses);
                    if (_logger.IsDebugEnabled)
                    {
                        _logger.Debug(
                            $"BuildRoomSegmentsPayload room={roomPerimeter.ObjectId}: micro-steps collapsed={microCollapses}, segs {roomPerimeter.PerimeterCurve.Segments.Count}→{collapsedSegments.Count}");
                    }
                    roomSegmentsPayload = new List<object>();
                    foreach (var s in collapsedSegments)
                    {
                        // Segments without geometry are skipped. Arcs with a radius above 1e-9 are
                        // sent with center, radius, angle and a clockwise flag. Any other segment,
                        // including a degenerate arc, is sent as a straight line between its ends.
                        if (s?.Geometry is null)
                            continue;
                        var start = new { x = s.Geometry.Start.X, y = s.Geometry.Start.Y };
                        var end = new { x = s.Geometry.End.X, y = s.Geometry.End.Y };
                        if (s.Type == "arc" && s.Radius > 1e-9)
                        {
                            var cw = string.Equals(s.Direction, "clockwise", StringComparison.OrdinalIgnoreCase);
                            roomSegmentsPayload.Add(new
                            {
                                type = "arc",
                                start,
                                end,
                                center = new { x = s.Center.X, y = s.Center.Y },
                                radius = s.Radius,
                                angle = s.ArcAngleRadians,
                                clockwise = cw
                            });
                        }
                        else
                        {
                            roomSegmentsPayload.Add(new
                            {
                                type = "line",
                                start,
                                end
                            });
                        }
                    }
                }
                AddStage("BuildRoomSegmentsPayload", roomPerimeter.ObjectId, $"segments={roomSegmentsPayload?.Count ?? 0}");

                List<List<object>>? laUnderlayPolygonsPayload = null;
                // The L underlay is built for sensor previews and for the navigation room preview.
                // A failure only logs a warning, and the payload then carries an empty underlay.
                if (string.Equals(controlType, "sensors", StringComparison.OrdinalIgnoreCase) || isNavigationRoomPreview)
                {
                    try
                    {
                        // Тот же пайплайн, что и «Контроли по зоне помещения»: дизайн-LA (L) + LightingAreas,
                        // не SpatialIndex contype=LS (иначе «работа по всем помещениям» и 0 на контуре).
                        laUnderlayPolygonsPayload = PackLightingAreaUnderlayPolygons(
                            _services.LightingAreas.CollectSourcesInRoom(
                                roomPerimeter,
                                polygonRaw,
                                _services.ContypeSynonyms,
                                "L"));
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn(
                            ex,
                            isNavigationRoomPreview
                                ? "Navigation room: LA floor underlay (L contours) failed"
                                : "Sensor preview: LA floor underlay (L contours) failed");
                    }
                    AddStage(
                        isNavigationRoomPreview ? "NavigationRoomLUnderlay" : "SensorLaUnderlay",
                        roomPerimeter.ObjectId,
                        $"polygons={laUnderlayPolygonsPayload?.Count ?? 0}");
                }

                // MS по помещению или «по выбору» (зоны освещения управления) — тот же формат preview-data.underlay.area
                List<List<object>>? msLightingZonesUnderlayArea = null;
                // The MS underlay is built for zone previews and for the navigation room preview.
                // The navigation room always collects from the room, while zones follow
                // laSourceMode and may collect from the current selection instead. The sources are
                // then filtered to those inside the raw room polygon.
                if (string.Equals(controlType, "zones", StringComparison.OrdinalIgnoreCase) || isNavigationRoomPreview)
                {
                    try
                    {
                        var effectiveLaMode = isNavigationRoomPreview
                            ? "room"
                            : NormalizeLightingAreaSourceMode(p?.laSourceMode);
                        List<LightingAreaSource> msSources;
                        if (string.Equals(effectiveLaMode, "selectedcontrols", StringComparison.OrdinalIgnoreCase))
                        {
                            var selIds = SelectionHelper.GetSelectedObjectIds(_rengaApp);
                            msSources = _services.LightingAreas.CollectSourcesFromSelection(
                                selIds,
                                _services.ContypeSynonyms,
                                "MS");
                        }
                        else
                        {
                            msSources = _services.LightingAreas.CollectSourcesInRoom(
                                roomPerimeter,
                                polygonRaw,
                                _services.ContypeSynonyms,
                                "MS");
                        }

                        msSources = KeepSourcesInsideRoomPolygon(msSources, polygonRaw);
                        msLightingZonesUnderlayArea = PackLightingAreaUnderlayPolygons(msSources);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn(ex, "MS floor underlay collection failed");
                    }

                    AddStage(
                        isNavigationRoomPreview ? "NavigationRoomMsUnderlay" : "LightingZonesMsUnderlay",
                        roomPerimeter.ObjectId,
                        $"polygons={msLightingZonesUnderlayArea?.Count ?? 0}");
                }

                // Payload collections that may be null are replaced by empty lists, except lights,
                // insetPolygon, insetReflexGridBud, roomSegments and the sensor data, which can
                // reach the client as null. A missing tessellationMode is reported as
                // ReflexProjection.
                var payload = new
                {
                    roomData,
                    polygon,
                    insetPolygon,
                    insetReflexGridBud = insetReflexGridBudJson,
                    cells = cellsPayload,
                    preUnionCells = preUnionPayload ?? new List<List<object>>(),
                    laUnderlay = laUnderlayPolygonsPayload ?? new List<List<object>>(),
                    msUnderlay = msLightingZonesUnderlayArea ?? new List<List<object>>(),
                    lights = lightsPayload,
                    columns = columnsPayload ?? new List<List<object>>(),
                    originalColumns = originalColumnsPayload ?? new List<List<object>>(),
                    cutLines = cutLinesPayload ?? new List<object>(),
                    lightCutLines = lightCutLinesPayload ?? new List<object>(),
                    lightFlood,
                    roundingRadius,
                    controlType,
                    surfacesType,
                    navigationType = navType,
                    sensorControls = sensorControlsPayload,
                    sensorBasisPath,
                    lightsCount = lightsCountForPayload,
                    sensorsCount = sensorsCountForPayload,
                    roomSegments = roomSegmentsPayload,
                    tessellationMode = tessellationMode ?? "ReflexProjection",
                    engineeringSubType = p?.engineeringSubType,
                    geometryDebug = geometryDebugPayload
                };
                AddStage("BuildPayload", roomPerimeter.ObjectId, $"cells={cellsPayload?.Count ?? 0} lights={lightsPayload?.Count ?? 0}");

                // Sending happens inside the try, so a failure while sending falls to the outer
                // catch, which sends a null preview.
                SendPreviewData(payload);
                AddStage("SendPreviewData", roomPerimeter.ObjectId);
            }
            catch (Exception ex)
            {
                // Any failure not caught earlier is logged as an error and answered with a null
                // preview.
                _logger.Error(ex, "SendPreview failed");
                SendPreviewData(null);
            }
            finally
            {
                // Each scope close is wrapped separately, so one failing close cannot skip the
                // other or the request bookkeeping that follows.
                try { _services?.SensorBuilder?.EndPreviewScope(); } catch { }
                try { _services?.SpatialIndex?.EndPreviewScope(); } catch { }
                // The active id is recorded as completed and then cleared, whichever route or exit
                // this call took.
                _lastCompletedPreviewRequestId = _activePreviewRequestId;
                _activePreviewRequestId = 0;
                previewStopwatch.Stop();
                // The summary log uses the log-only scene and control values captured at the
                // start, so it is written even when parsing failed.
                _logger.Debug("Preview finished in {0}ms surfaces={1} control={2}", previewStopwatch.ElapsedMilliseconds, previewSurfacesType, previewControlType);
            }
        }
        #endregion
    }
}
