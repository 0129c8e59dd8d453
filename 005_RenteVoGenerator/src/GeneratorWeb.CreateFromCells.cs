/*
 * Turns a JSON request holding drawn cell outlines into created controls, navigation room floors
 * or lighting areas, and returns the result of whichever creation service handles the request, or
 * 0. The request is parsed into a ParamsDto for settings, while the raw "cells" array is read
 * separately into outer contours, holes and addresses. Two flags decide the path: navRoomOverride
 * (surfaces "location" with navigation "room") builds navigation floors, control type "zones"
 * builds lighting areas, and anything else goes to explicit-cell control creation. Every early
 * exit shows a warning toast or logs and returns 0, and _suppressCompletionToast is reset on entry
 * and set only on some failure paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Velveren.Common;
using RenteVo.Generator.Models;
using RenteVo.Generator.Services;
using RenteVo.Generator.Geometry;
using Newtonsoft.Json.Linq;
using NLog;
using RenteVo.Generator.Infrastructure;

namespace RenteVo.Generator
{
    public partial class GeneratorWeb : WebForm
    {
        /// <summary>
        /// Returns 0 on every rejected or failed request; otherwise it returns the value from the
        /// navigation, lighting-area or explicit-cell creation call.
        /// </summary>
        private int CreateFromCells(JToken data)
        {
            // Reset on each call so a suppression set by an earlier failed call does not carry
            // over; only the material and InvalidOperationException failures below set it again.
            _suppressCompletionToast = false;
            try
            {
                var dto = data.ToObject<ParamsDto>();

                // Тип контрола
                var ctCell = NormalizeControlType(dto?.controlType);
                // Источник освещённых контуров: "selectedcontrols" = режим "Отмеченными контролами" (ветка ZONES)
                var laSrcCell = NormalizeLightingAreaSourceMode(dto?.laSourceMode);
                // True only when both the control type is "zones" and the source mode is
                // "selectedcontrols"; a "zones" request with any other source takes the room-based
                // zones path.
                bool isZonesCell = string.Equals(ctCell, "zones", StringComparison.OrdinalIgnoreCase)
                                && string.Equals(laSrcCell, "selectedcontrols", StringComparison.OrdinalIgnoreCase);

                // Blank values fall back to "control" and "room"; all other values are lowercased
                // before the comparisons below.
                var surfacesType = string.IsNullOrWhiteSpace(dto?.surfacesType) ? "control" : dto.surfacesType.ToLowerInvariant();
                var navigationType = string.IsNullOrWhiteSpace(dto?.navigationType) ? "room" : dto.navigationType.ToLowerInvariant();
                // When this is true the navigation branch runs instead of the control or zones
                // branches, even if the control type is "zones".
                bool navRoomOverride = string.Equals(surfacesType, "location", StringComparison.OrdinalIgnoreCase)
                                    && string.Equals(navigationType, "room", StringComparison.OrdinalIgnoreCase);

                // Rooms are extracted on every path, but an empty result is rejected only when a
                // room is required: every case except zones-by-selection without the override.
                var rooms = _services.GeometryExtractor.ExtractRoomPerimetersByIds(GetEffectiveRoomIds());
                if (!isZonesCell || navRoomOverride)
                {
                    if (rooms == null || rooms.Count == 0)
                    {
                        SendMessageToast("Генератор контролов", "warning", new List<string> { "Выберите помещение" }, true, null);
                        return 0;
                    }
                }

                // Cells come from the raw token rather than the DTO; a missing key, a non-array
                // value and an empty array all produce the same warning.
                var cellsToken = data?["cells"];
                if (cellsToken == null || !(cellsToken is JArray cells) || cells.Count == 0)
                {
                    SendMessageToast("Генератор контролов", "warning", new List<string> { "Нет ячеек для создания" }, true, null);
                    return 0;
                }

                _logger.Debug("CreateFromCells control={0} surfaces={1} cells={2}", ctCell, surfacesType, cells.Count);

                var innerDistanceMode = dto?.internalOffsetMode ?? "";
                // "betweenControls" uses gap as the internal gap, and any other mode (including a
                // blank one) uses wallGap; both are clamped so negatives become 0.
                double internalGapValue = string.Equals(innerDistanceMode, "betweenControls", StringComparison.OrdinalIgnoreCase)
                    ? Math.Max(0, dto.gap)
                    : Math.Max(0, dto.wallGap);

                var floorParameters = new FloorGridParameters
                {
                    Rows = dto?.rows ?? 4,
                    Columns = dto?.cols ?? 4,
                    Gap = Math.Max(0, dto?.gap ?? 0),
                    AlignTolerance = Math.Max(0, dto?.alignTol ?? 0),
                    LightAlignTolerance = Math.Max(0, dto?.lightAlignTol ?? 0) is var _lAl && _lAl > 0 ? _lAl : 10.0,
                    WallGap = Math.Max(0, dto?.wallGap ?? 0),
                    InternalGap = internalGapValue,
                    VerticalOffset = dto?.vOff ?? 0,
                    MaterialId = dto?.materialId ?? 0,
                    Thickness = 0,
                    RoundingRadius = Math.Max(0, dto?.round ?? 0),
                    RotationDegrees = dto?.rot ?? 0,
                    MaskEmptyCells = dto?.maskHoles ?? false,
                    AutoTransferAddressing = dto?.autoTransferAddressing ?? true,
                    LightFloodMode = dto?.lightFlood ?? false,
                    ControlType = ctCell,
                    SensorCircleRadius = dto?.sensorRadius > 0 ? dto.sensorRadius : 1200.0,
                    TessellationMode = ParseTessellationMode(dto?.tessellationMode ?? "ReflexProjection"),
                    RemnantMergeDirection = NormalizeRemnantMergeDirection(dto?.remnantMergeDirection ?? "HorizontalLeft"),
                    ReflexWidthTolerance = Math.Max(0, dto?.reflexWidthTolerance ?? 0.0),
                    ReflexDepthTolerance = Math.Max(0, dto?.reflexDepthTolerance ?? 0.0),
                    ReflexAxisTolerance = Math.Max(0, dto?.reflexAxisTolerance ?? 0.05),
                    ReflexMergeTolerance = Math.Max(0, dto?.reflexMergeTolerance ?? 1000.0),
                    CreateLaByMs = dto?.createLaByMs ?? false,
                    LaExplicitMaterialId = (dto?.laTemplateMaterialId > 0) ? dto.laTemplateMaterialId : null,
                    LaVerticalOffsetMm = dto?.laVerticalOffsetMm,
                    LaTemplateControlType = dto?.laTemplateControlType,
                    EqualizeCells = dto?.equalizeCells ?? false,
                    ExtraGridLines = MapExtraGridLines(dto)
                };

                // Material resolution runs only for ordinary control types; the navigation branch
                // resolves its own material later, and zones need none here.
                if (!navRoomOverride && !string.Equals(ctCell, "zones", StringComparison.OrdinalIgnoreCase))
                {
                    if (!_services.ControlOrchestrator.TryResolveMaterial(ref floorParameters, out var matErr))
                    {
                        // The material warning is shown here, so the flag is raised before
                        // returning.
                        _suppressCompletionToast = true;
                        var msg = !string.IsNullOrWhiteSpace(matErr) ? matErr : "Не найден подходящий материал для выбранного типа контролов. Загрузите материалы с нужными названиями (L, MS, LS и т.д.).";
                        SendMessageToast("Генератор контролов", "warning", new List<string> { msg }, true, null);
                        return 0;
                    }
                }

                // cellPolys and cellAddresses are filled together, so index i in one matches index
                // i in the other.
                var cellPolys = new List<(List<(double X, double Y)> Outer, List<List<(double X, double Y)>> Holes)>();
                var cellAddresses = new List<string>();
                // The counter is incremented before any skip, so logged cell numbers match
                // positions in the JSON array rather than in cellPolys.
                int cellIndex = -1;
                foreach (var cellToken in cells)
                {
                    cellIndex++;
                    if (!(cellToken is JObject cellObj)) continue;
                    var outlineArr = cellObj["outline"] as JArray;
                    // Non-object entries and outlines with fewer than three points are dropped
                    // without logging; only parse failures below are logged.
                    if (outlineArr == null || outlineArr.Count < 3) continue;
                    if (!TryParseCellOutline(outlineArr, out var outer, out var outFail)) { _logger.Warn("CreateFromCells: cell {0} skipped ({1}); pts={2}", cellIndex, outFail, outlineArr.Count); continue; }
                    var holes = new List<List<(double X, double Y)>>();
                    var holesArr = cellObj["holes"] as JArray;
                    if (holesArr != null)
                    {
                        int hi = -1;
                        foreach (var h in holesArr)
                        {
                            hi++;
                            // A bad hole drops only that hole, and the cell is still kept with its
                            // remaining holes.
                            if (!(h is JArray holeArr) || holeArr.Count < 3) continue;
                            if (!TryParseCellOutline(holeArr, out var holePts, out var holeFail)) { _logger.Warn("CreateFromCells: cell {0} hole {1} skipped ({2})", cellIndex, hi, holeFail); continue; }
                            holes.Add(holePts);
                        }
                    }
                    cellPolys.Add((outer, holes));
                    // The address is added only for kept cells, which preserves the alignment with
                    // cellPolys; a missing address becomes an empty string.
                    cellAddresses.Add(cellObj["address"]?.Value<string>() ?? string.Empty);
                }

                // Reached when the array had entries but every one was skipped.
                if (cellPolys.Count == 0)
                {
                    SendMessageToast("Генератор контролов", "warning", new List<string> { "Нет допустимых ячеек" }, true, null);
                    return 0;
                }

                if (navRoomOverride)
                {
                    // Navigation floors use a 1×1 grid with zero gaps, rounding and rotation, so
                    // each polygon is taken as drawn; only the vertical offset, the material and
                    // the contour tolerance (default 1.0) come from the request.
                    var navParamsRoom = new FloorGridParameters
                    {
                        Rows = 1,
                        Columns = 1,
                        Gap = 0,
                        AlignTolerance = 0,
                        WallGap = 0,
                        VerticalOffset = dto?.vOff ?? 0,
                        MaterialId = dto?.materialId ?? 0,
                        Thickness = 0,
                        RoundingRadius = 0,
                        RotationDegrees = 0,
                        MaskEmptyCells = false,
                        LightFloodMode = false,
                        ControlType = "navigation_room",
                        ContourSimplifyTolerance = Math.Max(0, dto?.navRoomContourTolerance ?? 1.0),
                        SensorCircleRadius = 0
                    };
                    // Uses the Materials service directly; unlike the control path, an empty error
                    // message yields no toast, only the return of 0.
                    if (!_services.Materials.ResolveMaterialParameters(ref navParamsRoom, out var matErr))
                    {
                        _suppressCompletionToast = true;
                        if (!string.IsNullOrWhiteSpace(matErr))
                            SendMessageToast("Генератор контролов", "warning", new List<string> { matErr }, true, null);
                        return 0;
                    }
                    // Holes are dropped for navigation floors; only outer contours are passed on.
                    var polys = cellPolys.Where(c => c.Outer != null && c.Outer.Count >= 3).Select(c => c.Outer).ToList();
                    if (polys.Count == 0)
                    {
                        SendMessageToast("Генератор контролов", "warning", new List<string> { "Нет допустимых ячеек навигации" }, true, null);
                        return 0;
                    }
                    // rooms[0] is present here because the room check above always runs
                    // when the override is set.
                    int created = _services.Tessellator.CreateNavigationRoomFloorsFromPolygons(rooms[0], polys, navParamsRoom);
                    // The created count and the vertical offset of the navigation parameters are
                    // passed on, and the orchestrator's return value becomes the result.
                    return _services.ControlOrchestrator.ApplyMaterialAndReturn(created, navParamsRoom.VerticalOffset);
                }

                if (string.Equals(ctCell, "zones", StringComparison.OrdinalIgnoreCase))
                {
                    // Stays null when no positive level is found, and is then passed as null to
                    // lighting-area creation.
                    int? fallbackLevelId = null;
                    if (isZonesCell)
                    {
                        // В режиме «Отмеченными контролами» — уровень берём из выделенных контролов
                    { var _selIds = RenteVo.Generator.Infrastructure.SelectionHelper.GetSelectedObjectIds(_rengaApp);
                      var _lvlSrc = _services.LightingAreas.CollectSourcesFromSelection(_selIds, _services.ContypeSynonyms, "L");
                      int _lvl = _services.LightingAreas.GetMostFrequentLevelId(_lvlSrc);
                      if (_lvl > 0) fallbackLevelId = _lvl; }
                    }
                    else if (rooms != null && rooms.Count > 0)
                    {
                        // In the room-based zones path the first room's level is used, if it is
                        // positive.
                        fallbackLevelId = rooms[0].LevelId > 0 ? rooms[0].LevelId : (int?)null;
                    }
                    // Применяется ТОЛЬКО в ветке «Отмеченными контролами» (isZonesCell) — не в дефолтном «Помещением».
                    if (isZonesCell && cellPolys.Count > 1)
                    {
                        var outers = cellPolys.Where(c => c.Outer != null && c.Outer.Count >= 3)
                                              .Select(c => c.Outer).ToList();
                        // mergeSpread is in radians, and the threshold 0.5·π/180 ≈ 0.0087 means
                        // cells whose axes differ by more than half a degree are logged as mixed.
                        double mergeAxis = PolygonOperations.ResolveMergeFrameAngle(outers, out double mergeSpread);
                        if (mergeSpread > 0.5 * Math.PI / 180.0)
                            _logger.Debug("CreateFromCells zones merge mixedAxes=True axisDeg={Axis:F2} spreadDeg={Spread:F2} cells={Count}",
                                mergeAxis * 180.0 / Math.PI, mergeSpread * 180.0 / Math.PI, outers.Count);
                        // All outer contours are fused into one contour using the resolved axis,
                        // with 2 mm micro-closing, 20 mm bridge padding and at most 32 iterations;
                        // holes are not included.
                        var merged = PolygonOperations.MergePolygonsToSingleOuterContour(outers, microCloseMaxMm: 2.0, bridgePaddingMm: 20.0, maxIterations: 32, axisRad: mergeAxis, log: null);
                        merged = PolygonOperations.EnsureClosedCopy(merged);
                        // At least four points are required after closing; otherwise the separate
                        // cells are kept. A successful merge replaces every cell with one
                        // hole-free polygon.
                        if (merged != null && merged.Count >= 4)
                        {
                            cellPolys = new List<(List<(double X, double Y)> Outer, List<List<(double X, double Y)>> Holes)>
                            {
                                (merged, new List<List<(double X, double Y)>>())
                            };
                        }
                    }
                    // The first extracted room is preferred as the clip boundary; without rooms,
                    // only the selection mode tries to find one.
                    RoomPerimeterData clipRoom = null;
                    if (rooms != null && rooms.Count > 0) clipRoom = rooms[0];
                    else if (isZonesCell)
                    {
                        // The cells are merged again only to obtain a centroid, and the room
                        // containing that point becomes the clip room. Any exception is logged,
                        // and clipRoom stays null.
                        try
                        {
                            var _allZonesOuters = cellPolys.Where(c => c.Outer != null && c.Outer.Count >= 3)
                                                           .Select(c => c.Outer).ToList();
                            double _axisForRoom = PolygonOperations.ResolveMergeFrameAngle(_allZonesOuters, out double _);
                            var _mergeForRoom = PolygonOperations.MergePolygonsToSingleOuterContour(_allZonesOuters, microCloseMaxMm: 2.0, bridgePaddingMm: 20.0, maxIterations: 32, axisRad: _axisForRoom, log: null);
                            _mergeForRoom = PolygonOperations.EnsureClosedCopy(_mergeForRoom);
                            if (_mergeForRoom != null && _mergeForRoom.Count >= 4)
                            {
                                var _centroid = PolygonOperations.PolygonCentroid(_mergeForRoom);
                                clipRoom = FindRoomContainingPoint(_centroid, null);
                            }
                        }
                        catch (Exception ex) { _logger.Warn(ex, "CreateFromCells: zonesBySelection clipRoom lookup failed"); }
                    }
                    // Addresses are passed unchanged even if the cells were merged above.
                    return CreateLightingAreasFromCells(cellPolys, dto, fallbackLevelId, clipRoom, cellAddresses);
                }

                // rooms[0] exists here, because this path has neither "zones" nor the override, so
                // the empty-room check above has already returned.
                return _services.ControlOrchestrator.CreateFromExplicitCells(rooms[0], cellPolys, floorParameters);
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException messages are shown to the user as warnings; all other
                // exceptions are only logged, with no toast.
                _suppressCompletionToast = true;
                SendMessageToast("Генератор контролов", "warning", new List<string> { ex.Message }, true, null);
                return 0;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "CreateFromCells failed");
                return 0;
            }
        }
    }
}
