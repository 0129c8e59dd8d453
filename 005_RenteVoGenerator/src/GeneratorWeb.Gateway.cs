/*
 * Builds a closed floor perimeter for the web preview and sends it through SendPreviewData, either
 * as a described object or as null when no contour can be made. It resolves the target first,
 * which is either a wall selection or a level, and remembers a directly selected level in
 * _lastSelectedLevelId. It then reads the contour tolerances from the request, falling back to
 * fixed defaults. It tries the curve-based builders first, then the polygon-based builders, and
 * only for a level target the model bounds expanded by the offset. Rounding is applied afterwards
 * only when no segment data survived, and every stage is timed into the debug log.
 */
using System.Runtime.CompilerServices;
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Models;
using RenteVo.Generator.Services;
using Velveren.Common;
using Renga;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Microsoft.Web.WebView2.Core;

namespace RenteVo.Generator
{
    public partial class GeneratorWeb : WebForm
    {
        /// <summary>
        /// Builds a floor perimeter preview from the selected level or the selected walls.
        /// Falls back to a polygon contour and finally to the model bounding box.
        /// </summary>
        private void SendPreviewForFloor(JToken param)
        {
            // The stopwatch and the running 'last' mark are shared by every LogTimedDebugStage
            // call below. 'last' is passed by reference, so the helper can move it forward between
            // stages.
            var sw = Stopwatch.StartNew();
            long last = 0;
            // This is the first stage entry. It records the remembered level and whether the
            // request carried parameters, before any model access happens.
            LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "Start",
                $"stickyLevel={FormatNullableInt(_lastSelectedLevelId)} paramNull={param == null}");

            try
            {
                // The result decides the whole path. UsesSelectedWalls selects the wall-based
                // builders, and LevelId selects the level-based builders and the bounding-box
                // fallback.
                var navContext = GetFloorNavigationTarget(allowStickyLevel: true);
                // A usable target needs either a wall selection or a level id. This check is what
                // makes the later navContext.LevelId.Value calls on the non-wall branches safe
                // from an empty nullable.
                if (navContext == null || (!navContext.UsesSelectedWalls && !navContext.LevelId.HasValue))
                {
                    LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "NoEffectiveLevel",
                        $"stickyLevel={FormatNullableInt(_lastSelectedLevelId)}");
                    // The user sees a warning, and a null preview is still sent. Every failure
                    // exit in this method follows the same pattern of a toast plus
                    // SendPreviewData(null).
                    base.SendMessageToast("Генератор контролов", "warning",
                        new List<string> { "Выделите уровень (Level) или стены для контура" }, true);
                    SendPreviewData(null);
                    return;
                }

                // Only a target whose source is "selectedLevel" (compared case-insensitively)
                // updates the remembered level. A target resolved from walls, or from the
                // remembered level itself, leaves the stored value unchanged.
                if (string.Equals(navContext.Source, "selectedLevel", StringComparison.OrdinalIgnoreCase) &&
                    navContext.LevelId.HasValue)
                    _lastSelectedLevelId = navContext.LevelId;

                LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "EffectiveTarget",
                    $"source={navContext.Source} level={FormatNullableInt(navContext.LevelId)} walls={(navContext.WallIds?.Count ?? 0)} stickyLevel={FormatNullableInt(_lastSelectedLevelId)}");

                // A null param gives a null p. In that case every tolerance below takes its
                // default, and controlType is normalized from null.
                var p = param?.ToObject<ParamsDto>();
                // A missing or non-positive floorOffset becomes 10000 mm. For example, floorOffset
                // = 0 yields offset = 10000, and floorOffset = 2500 is kept as 2500.
                var offset = p != null && p.floorOffset > 0 ? p.floorOffset : 10000.0;
                // Smoothing, notch, gap, extend and endpoint tolerances all follow the same rule:
                // only a positive request value replaces the default.
                var smoothTolerance = p != null && p.floorSmoothTolerance > 0
                    ? p.floorSmoothTolerance
                    : 1000.0;  // UI default: 1 м
                // Axis tolerance does not follow the positive-only rule. When parameters are
                // present, its value is used as given, even 0 or negative, and 0.05 applies only
                // when p is null.
                var axisTolerance = p != null ? p.floorAxisTolerance : 0.05;
                var notchTolerance = p != null && p.floorNotchTolerance > 0
                    ? p.floorNotchTolerance
                    : 6000.0;  // UI default: 6 м
                var gapTolerance = p != null && p.floorGapTolerance > 0
                    ? p.floorGapTolerance
                    : 1000.0;
                // The extend default is 50 mm and the endpoint default below is 200 mm. Both, like
                // the other tolerances, are forwarded unchanged to the curve-based builders.
                var segmentExtendTolerance = p != null && p.floorSegmentExtendTolerance > 0
                    ? p.floorSegmentExtendTolerance
                    : 50.0; // UI default: 0.05 м = 50 мм
                var useEndpointMaxTolerance = p != null && p.floorUseEndpointMaxTolerance > 0
                    ? p.floorUseEndpointMaxTolerance
                    : 200.0; // UI default: 0.2 м = 200 мм
                // A negative round is clamped to 0. Because rounding later requires round > 0, a
                // value of 0 turns fallback rounding off completely.
                var round = Math.Max(0.0, p != null ? p.round : 0);
                // Each raw request value is logged next to its effective value, so a default
                // substitution is visible. For example, rawOffset=0 appears beside offset=10000.
                LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "Params",
                    $"rawOffset={FormatNullableDouble(p == null ? (double?)null : p.floorOffset)} offset={FormatDoubleLog(offset)} " +
                    $"rawSmooth={FormatNullableDouble(p == null ? (double?)null : p.floorSmoothTolerance)} smooth={FormatDoubleLog(smoothTolerance)} " +
                    $"rawAxis={FormatNullableDouble(p == null ? (double?)null : p.floorAxisTolerance)} axis={FormatDoubleLog(axisTolerance)} " +
                    $"rawNotch={FormatNullableDouble(p == null ? (double?)null : p.floorNotchTolerance)} notch={FormatDoubleLog(notchTolerance)} " +
                    $"rawGap={FormatNullableDouble(p == null ? (double?)null : p.floorGapTolerance)} gap={FormatDoubleLog(gapTolerance)} " +
                    $"rawExtend={FormatNullableDouble(p == null ? (double?)null : p.floorSegmentExtendTolerance)} extend={FormatDoubleLog(segmentExtendTolerance)} " +
                    $"rawEndpoint={FormatNullableDouble(p == null ? (double?)null : p.floorUseEndpointMaxTolerance)} endpoint={FormatDoubleLog(useEndpointMaxTolerance)} " +
                    $"rawRound={FormatNullableDouble(p == null ? (double?)null : p.round)} round={FormatDoubleLog(round)}");

                // A missing level name becomes an empty string. The label built near the end tests
                // it with IsNullOrWhiteSpace.
                string levelName = navContext.LevelName ?? "";
                LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "LevelInfo",
                    $"source={navContext.Source} level={FormatNullableInt(navContext.LevelId)} levelName=\"{levelName}\"");

                // Try native layer curve processing first
                List<(double x, double y)> nativePolygon = null;
                // These results are declared outside the inner try so that they survive it. If the
                // native builder throws, all of them stay null and the polygon fallback takes
                // over.
                List<CurveOffsetProcessor.PreviewSegment> nativeSegments = null;
                List<Renga.ICurve2D> nativeProcessedCurves = null;
                List<Renga.ICurve2D> nativeBoundaryCurves = null;
                List<(double x, double y)> nativeOriginalPolygon = null;
                List<(double x, double y)> nativeSimplifiedPolygon = null;
                List<(double x, double y)> nativeGaps = null;

                try
                {
                    LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "NativeContourStart",
                        $"source={navContext.Source} level={FormatNullableInt(navContext.LevelId)} walls={(navContext.WallIds?.Count ?? 0)}");
                    // Both branches call builders that take the same tolerance set and return the
                    // same seven tuple fields. Only the source differs: explicit wall ids or every
                    // wall on the level.
                    if (navContext.UsesSelectedWalls)
                    {
                        var selectedResult = BuildFloorContourCurveFromSelectedWalls(
                            navContext.WallIds, offset, round, axisTolerance, smoothTolerance,
                            notchTolerance, gapTolerance, segmentExtendTolerance,
                            useEndpointMaxTolerance);
                        nativePolygon = selectedResult.polygon;
                        nativeSegments = selectedResult.segments;
                        nativeProcessedCurves = selectedResult.processedCurves;
                        nativeBoundaryCurves = selectedResult.boundaryCurves;
                        nativeOriginalPolygon = selectedResult.originalPolygon;
                        nativeSimplifiedPolygon = selectedResult.simplifiedPolygon;
                        nativeGaps = selectedResult.gaps;
                    }
                    else
                    {
                        var result = BuildFloorContourCurveFromWalls(
                            navContext.LevelId.Value, offset, round, axisTolerance, smoothTolerance,
                            notchTolerance, gapTolerance, segmentExtendTolerance,
                            useEndpointMaxTolerance);
                        nativePolygon = result.polygon;
                        nativeSegments = result.segments;
                        nativeProcessedCurves = result.processedCurves;
                        nativeBoundaryCurves = result.boundaryCurves;
                        nativeOriginalPolygon = result.originalPolygon;
                        nativeSimplifiedPolygon = result.simplifiedPolygon;
                        nativeGaps = result.gaps;
                    }

                    // Fewer than 4 points counts as failure here. The same threshold is applied
                    // again before the fallbacks, before rounding is adopted, and inside the
                    // rounding step.
                    if (nativePolygon != null && nativePolygon.Count >= 4)
                    {
                        _logger.Debug($"SendPreviewForFloor: Native curve approach succeeded with {nativePolygon.Count} points, {nativeSegments?.Count ?? 0} segments");
                        LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "NativeContourSuccess",
                            $"polygon={nativePolygon.Count} segments={nativeSegments?.Count ?? 0} " +
                            $"processedCurves={nativeProcessedCurves?.Count ?? 0} " +
                            $"foundBoundary={nativeBoundaryCurves?.Count ?? 0} original={nativeOriginalPolygon?.Count ?? 0} " +
                            $"simplified={nativeSimplifiedPolygon?.Count ?? 0} gaps={nativeGaps?.Count ?? 0}");
                    }
                    else
                    {
                        LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "NativeContourInvalid",
                            $"polygon={nativePolygon?.Count ?? 0} segments={nativeSegments?.Count ?? 0} " +
                            $"processedCurves={nativeProcessedCurves?.Count ?? 0} " +
                            $"foundBoundary={nativeBoundaryCurves?.Count ?? 0} gaps={nativeGaps?.Count ?? 0}");
                    }
                }
                catch (Exception nativeEx)
                {
                    // The exception is only logged at debug level and then swallowed. Execution
                    // continues to the polygon fallback with whatever results are still null.
                    _logger.Debug(nativeEx, "SendPreviewForFloor: Native curve approach failed, falling back to polygon");
                    LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "NativeContourException",
                        $"exception={nativeEx.GetType().Name}");
                }

                // Fallback to simple polygon approach if native approach failed
                if (nativePolygon == null || nativePolygon.Count < 4)
                {
                    // The polygon builders take only offset, smoothing, axis and notch tolerances.
                    // Round, gap, extend and endpoint settings do not reach this path.
                    LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "PolygonFallbackStart",
                        $"source={navContext.Source} level={FormatNullableInt(navContext.LevelId)} walls={(navContext.WallIds?.Count ?? 0)}");
                    if (navContext.UsesSelectedWalls)
                        nativePolygon = BuildFloorContourFromSelectedWalls(navContext.WallIds, offset, smoothTolerance, axisTolerance, notchTolerance);
                    else
                        nativePolygon = BuildFloorContourFromWalls(navContext.LevelId.Value, offset, smoothTolerance, axisTolerance, notchTolerance);
                    // Clearing the segments marks this as a fallback result. That lets the
                    // rounding block below run, and it keeps old segment data from being paired
                    // with the new polygon.
                    nativeSegments = null;
                    LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "PolygonFallbackResult",
                        $"polygon={nativePolygon?.Count ?? 0}");
                }

                if (nativePolygon == null || nativePolygon.Count < 4)
                {
                    // A wall selection never falls back to the whole-model box. If its contour
                    // fails, the method warns and sends a null preview.
                    if (navContext.UsesSelectedWalls)
                    {
                        LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "SelectedWallsContourInvalid",
                            $"walls={(navContext.WallIds?.Count ?? 0)}");
                        base.SendMessageToast("Генератор контролов", "warning",
                            new List<string> { "Не удалось сформировать замкнутый контур по выделенным стенам" }, true);
                        SendPreviewData(null);
                        return;
                    }

                    // Final fallback: bounding box
                    _logger.Debug("SendPreviewForFloor: All contour methods failed, falling back to bounding box");
                    LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "BoundingBoxFallbackStart",
                        $"level={navContext.LevelId.Value}");
                    // The extent of the entire model is used here, not only the chosen level. A
                    // null box, or one with zero or negative width or height, ends the method with
                    // a warning.
                    var bounds = _services.GeometryExtractor.GetModelBoundingBox();
                    if (bounds == null || bounds.Width <= 0 || bounds.Height <= 0)
                    {
                        LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "BoundingBoxInvalid",
                            $"boundsNull={bounds == null}");
                        base.SendMessageToast("Генератор контролов", "warning",
                            new List<string> { "Не удалось определить границы модели или стены этажа" }, true);
                        SendPreviewData(null);
                        return;
                    }
                    LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "BoundingBoxResult",
                        $"minX={FormatDoubleLog(bounds.MinX)} minY={FormatDoubleLog(bounds.MinY)} " +
                        $"maxX={FormatDoubleLog(bounds.MaxX)} maxY={FormatDoubleLog(bounds.MaxY)} " +
                        $"width={FormatDoubleLog(bounds.Width)} height={FormatDoubleLog(bounds.Height)}");
                    // The box is widened by the offset on every side and closed by repeating the
                    // first corner. For example, bounds 0..20000 by 0..10000 with offset 10000
                    // give (-10000,-10000), (30000,-10000), (30000,20000), (-10000,20000) and
                    // back, which is 5 points.
                    nativePolygon = new List<(double x, double y)>
                    {
                        (bounds.MinX - offset, bounds.MinY - offset),
                        (bounds.MaxX + offset, bounds.MinY - offset),
                        (bounds.MaxX + offset, bounds.MaxY + offset),
                        (bounds.MinX - offset, bounds.MaxY + offset),
                        (bounds.MinX - offset, bounds.MinY - offset),
                    };
                    // Null segments here make the box eligible for corner rounding, just like a
                    // polygon-fallback result.
                    nativeSegments = null;
                }

                // Apply corner rounding only on the fallback path.
                if (nativeSegments == null && round > 0 && nativePolygon != null && nativePolygon.Count >= 4)
                {
                    // This point is reached only when nativeSegments is null, meaning the polygon
                    // or bounding-box fallback ran, and round is positive. A native contour is
                    // never rounded here.
                    try
                    {
                        LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "FallbackRoundingStart",
                            $"polygon={nativePolygon.Count} round={FormatDoubleLog(round)}");
                        // The processor is built from the host application's Math interface, which
                        // it needs to create the rounded curve.
                        var geoForRound = new CurveOffsetProcessor(_rengaApp.Math);
                        var (roundedCurve, roundedSegments, roundedPolygon) = geoForRound.ApplyCornerRoundingToCurve(nativePolygon, round);
                        // The rounded result replaces the polygon only if a curve came back and
                        // the polygon still has at least 4 points. Otherwise the unrounded polygon
                        // is kept and the skip is logged.
                        if (roundedCurve != null && roundedPolygon != null && roundedPolygon.Count >= 4)
                        {
                            nativePolygon = roundedPolygon;
                            nativeSegments = roundedSegments;
                            // Polygons of 5 or more points are tidied in two steps. Near-collinear
                            // edges are merged (tolerance 0.12), then the polygon is simplified
                            // with a 50 mm epsilon and a 50 mm minimum vertex distance.
                            if (nativePolygon.Count >= 5)
                            {
                                nativePolygon = PolygonOperations.MergeCollinearEdges(nativePolygon, tolerance: 0.12);
                                nativePolygon = PolygonOperations.SimplifyPolygon(
                                    nativePolygon,
                                    epsilon: 50.0,
                                    minArea: 0.0,
                                    minVertexDistance: 50.0);
                            }
                            // Self-intersection removal runs last and only when the polygon still
                            // has at least 4 points, because simplification may have shortened it
                            // or returned null.
                            if (nativePolygon != null && nativePolygon.Count >= 4)
                                nativePolygon = PolygonOperations.RemoveSelfIntersections(nativePolygon);
                            LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "FallbackRoundingApplied",
                                $"polygon={nativePolygon?.Count ?? 0} segments={nativeSegments?.Count ?? 0}");
                        }
                        else
                        {
                            LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "FallbackRoundingSkipped",
                                $"roundedCurve={roundedCurve != null} roundedPolygon={roundedPolygon?.Count ?? 0}");
                        }
                    }
                    catch (Exception roundEx)
                    {
                        // A rounding failure is logged and ignored. The preview is still sent with
                        // the unrounded fallback polygon.
                        _logger.Debug(roundEx, "SendPreviewForFloor: fallback rounding failed");
                        LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "FallbackRoundingException",
                            $"exception={roundEx.GetType().Name}");
                    }
                }

                // Width, height and the min/max values reported to the page come from the final
                // polygon, not from the raw walls or the model box.
                var polygonBounds = PolygonOperations.ComputeBounds(nativePolygon);
                double width = polygonBounds.MaxX - polygonBounds.MinX;
                double height = polygonBounds.MaxY - polygonBounds.MinY;
                LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "Bounds",
                    $"polygon={nativePolygon?.Count ?? 0} width={FormatDoubleLog(width)} height={FormatDoubleLog(height)} " +
                    $"minX={FormatDoubleLog(polygonBounds.MinX)} minY={FormatDoubleLog(polygonBounds.MinY)} " +
                    $"maxX={FormatDoubleLog(polygonBounds.MaxX)} maxY={FormatDoubleLog(polygonBounds.MaxY)}");

                // Convert to JS-friendly format
                var jsPolygon = nativePolygon.Select(pt => new { x = pt.x, y = pt.y }).ToList();

                // Convert segments if available
                List<object> jsSegments = null;
                // Segments are serialized only when present and non-empty. Otherwise the payload
                // carries null segments.
                if (nativeSegments != null && nativeSegments.Count > 0)
                {
                    // Each segment becomes a plain object with its type, endpoints, radius, angle
                    // and direction. Center is null when the segment has none.
                    jsSegments = nativeSegments.Select(seg => new {
                        type = seg.Type,
                        start = new { x = seg.Start.X, y = seg.Start.Y },
                        end = new { x = seg.End.X, y = seg.End.Y },
                        center = seg.Center != null ? new { x = seg.Center.Value.X, y = seg.Center.Value.Y } : null,
                        radius = seg.Radius,
                        angle = seg.Angle,
                        clockwise = seg.Clockwise
                    }).ToList<object>();
                }

                List<object> jsWallLines = null;
                // Each found boundary curve is flattened into a polyline. Curves that produce
                // fewer than 2 points are dropped, so this list can have fewer entries than
                // nativeBoundaryCurves.
                if (nativeBoundaryCurves != null && nativeBoundaryCurves.Count > 0)
                {
                    var wallLineList = new List<object>();
                    foreach (var curve in nativeBoundaryCurves)
                    {
                        var polyline = CurveOffsetProcessor.CurveToPolyline(curve, 12);
                        if (polyline != null && polyline.Count >= 2)
                        {
                            wallLineList.Add(polyline.Select(pt => new { x = pt.X, y = pt.Y }).ToList<object>());
                        }
                    }
                    jsWallLines = wallLineList;
                }

                List<object> jsProcessedWallLines = null;
                // Processed curves are flattened the same way. The resulting list is sent twice,
                // as processedWallLines and as contourLines.
                if (nativeProcessedCurves != null && nativeProcessedCurves.Count > 0)
                {
                    var wallLineList = new List<object>();
                    foreach (var curve in nativeProcessedCurves)
                    {
                        var polyline = CurveOffsetProcessor.CurveToPolyline(curve, 12);
                        if (polyline != null && polyline.Count >= 2)
                        {
                            wallLineList.Add(polyline.Select(pt => new { x = pt.X, y = pt.Y }).ToList<object>());
                        }
                    }
                    jsProcessedWallLines = wallLineList;
                }

                List<object> jsGaps = null;
                // Gap points are sent as x/y objects. A null or empty gap list becomes an empty
                // list in the payload.
                if (nativeGaps != null && nativeGaps.Count > 0)
                {
                    jsGaps = nativeGaps.Select(g => new { x = g.x, y = g.y }).ToList<object>();
                }
                LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "PayloadPrepared",
                    $"polygon={jsPolygon.Count} segments={jsSegments?.Count ?? 0} " +
                    $"foundWallLines={(jsWallLines?.Count ?? 0)} processedWallLines={(jsProcessedWallLines?.Count ?? 0)} gaps={(jsGaps?.Count ?? 0)}");

                // A level target is labelled with the level name. A wall selection gets its own
                // label, with the level name added in parentheses only when it is not blank.
                var levelNameJs = !navContext.UsesSelectedWalls
                    ? $"Уровень: {levelName}"
                    : $"Выделенные стены{(string.IsNullOrWhiteSpace(levelName) ? "" : $" ({levelName})")}";

                // The payload always describes a location-mode floor target with a lights
                // connector. levelId is 0 when there is no level, the control points, lines and
                // spacings are empty or zero, and allPoints wraps the perimeter as a single group.
                SendPreviewData(new
                {
                    info = new
                    {
                        levelName = levelNameJs,
                        level = "",
                        levelId = navContext.LevelId ?? 0,
                        levelProjectName = levelName,
                        widthMm = width,
                        heightMm = height,
                        minX = polygonBounds.MinX,
                        maxX = polygonBounds.MaxX,
                        minY = polygonBounds.MinY,
                        maxY = polygonBounds.MaxY
                    },
                    perimeter = jsPolygon,
                    wallLines = jsWallLines,
                    processedWallLines = jsProcessedWallLines,
                    originalPolygon = nativeOriginalPolygon != null
                        ? (object)nativeOriginalPolygon.Select(pt => new { x = pt.x, y = pt.y }).ToList()
                        : null,
                    simplifiedPolygon = nativeSimplifiedPolygon != null
                        ? (object)nativeSimplifiedPolygon.Select(pt => new { x = pt.x, y = pt.y }).ToList()
                        : null,
                    contour = (object)null,
                    allPoints = new[] { new { points = jsPolygon } },
                    controlPoints = new List<object>(),
                    spacingAlongMm = 0,
                    spacingPerimeterMm = 0,
                    controlLines = new List<object>(),
                    segments = jsSegments,
                    contourLines = jsProcessedWallLines,
                    round = round,
                    gaps = jsGaps ?? new List<object>(),
                    mode = "location",
                    target = "floor",
                    controlType = NormalizeControlType(p?.controlType),
                    connectorType = "lights"
                });
                // This entry is reached only after the payload has been handed to SendPreviewData
                // without an exception.
                LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "SentPreviewData",
                    $"source={navContext.Source} level={FormatNullableInt(navContext.LevelId)} walls={(navContext.WallIds?.Count ?? 0)}");
            }
            catch (Exception ex)
            {
                // Any exception not handled by the inner blocks ends up here, including one from
                // the target lookup or from serialization. It is logged as an error and answered
                // with a null preview, so nothing propagates to the caller.
                LogTimedDebugStage(sw, ref last, "FloorPreviewStage", "Exception",
                    $"exception={ex.GetType().Name}");
                _logger.Error(ex, "SendPreviewForFloor failed");
                SendPreviewData(null);
            }
        }

    }
}
