/*
 * Builds preview payloads for the web form from the current Renga selection, and routes creation
 * requests from the JS side to the matching branch. The engineering-lights preview clusters the
 * selected 3D line segments and labels each cluster with the nearest text near it. It also pads
 * the overall bounds and attaches the chosen floor's name, level and contour. The routes preview
 * hands off to a topology or a route builder, and the lighting-area preview merges the outlines of
 * selected L controls. Shared state is _lastEngineeringSelectionIds, which the lights preview
 * reuses when the selection is empty, and _suppressCompletionToast, which CreateFromParams sets.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

using Velveren.Common;
using RenteVo.Generator.Services;
using RenteVo.Generator.Extraction;
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Infrastructure;
using RenteVo.Generator.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renga;
using NLog;

namespace RenteVo.Generator
{
    public partial class GeneratorWeb : WebForm
    {
        #region Webform Events
        /// <summary>
        /// Отправка предпросмотра линий (инженерия) из выбранных элементов в Renga.
        /// При пустой выборке используется последняя успешно проанализированная выборка.
        /// </summary>
        private void SendPreviewForEngineeringLights(Newtonsoft.Json.Linq.JToken param)
        {
            // Any exception in the preview is logged as an error, clears the remembered ids and
            // sends a null preview.
            try
            {
                var selectedIds = SelectionHelper.GetSelectedObjectIds(_rengaApp);
                // A null selection becomes an empty list, so the later Count checks and ToArray
                // never see null.
                if (selectedIds == null) selectedIds = new System.Collections.Generic.List<int>();
                
                // If _services or its extractor is null, segments stay null and the code falls
                // through to the fallback and then to the warning path. Because of this, the
                // unguarded _services calls further down only run when extraction succeeded.
                var segments = _services?.Line3DExtractor?.ExtractLineSegmentsFromIds(_rengaApp, selectedIds);
                
                // Use last successful selection if current is empty
                if (segments == null || segments.Count == 0)
                {
                    // Falls back to the ids remembered from the last successful preview.
                    // selectedIds is replaced too, so text lookup and the ids stored at the end
                    // come from that remembered set.
                    if (_lastEngineeringSelectionIds != null && _lastEngineeringSelectionIds.Length > 0)
                    {
                        selectedIds = System.Linq.Enumerable.ToList(_lastEngineeringSelectionIds);
                        segments = _services?.Line3DExtractor?.ExtractLineSegmentsFromIds(_rengaApp, selectedIds);
                    }
                }
                
                if (segments == null || segments.Count == 0)
                {
                    // Clearing the remembered ids on failure means a second empty call does not
                    // retry the same fallback.
                    _lastEngineeringSelectionIds = new int[0];
                    SendMessageToast("Инженерия", "warning",
                        new System.Collections.Generic.List<string> { "Выделите 3D-линии (Line3D или Model Line) в Renga" }, true, null);
                    SendPreviewData(null);
                    return;
                }
                
                // Groups the segments into connected clusters, passing 50d as the connection
                // tolerance.
                var sourceClusters = _services.Line3DExtractor.ClusterConnectedSegments(segments, 50d);
                // Keeps clusters of two or more segments, and single segments only when they form
                // a closed curve within tolerance 1d. c[0] relies on every cluster having at least
                // one segment.
                var previewClusters = sourceClusters
                    .Where(c => c.Count > 1 || Line3DGeometryExtractor.IsClosedCurve(c[0], 1d))
                    .ToList();

                // Only the first two centroid components (X, Y) are kept. The list index matches
                // previewClusters, and the marker loop below pairs the two by that index.
                var clusterCenters = previewClusters
                    .Select(c => _services.Line3DExtractor.ComputeCentroid(c))
                    .Select(t => (t.Item1, t.Item2))
                    .ToList();
                
                // Extract text items for mapping
                var texts = selectedIds != null && selectedIds.Count > 0
                    ? TextWithGeometryExtractor.ExtractFromIds(_rengaApp, selectedIds)
                    : new System.Collections.Generic.List<TextWithGeometryExtractor.TextItem>();
                
                var clustersWithMarkers = new System.Collections.Generic.List<object>();
                for (int clusterIdx = 0; clusterIdx < clusterCenters.Count; clusterIdx++)
                {
                    // Center and cluster are taken at the same index, so each marker gets the
                    // centroid of its own cluster.
                    var (centerX, centerY) = clusterCenters[clusterIdx];
                    var cluster = previewClusters[clusterIdx];

                    // Compute cluster bounds with buffer (50mm expansion)
                    double bufferMm = 50;
                    // The cluster box is widened by bufferMm on every side. For example, segments
                    // spanning X 100..400 give a search window of X 50..450.
                    var clusterMinX = cluster.Min(s => Math.Min(s.StartX, s.EndX)) - bufferMm;
                    var clusterMaxX = cluster.Max(s => Math.Max(s.StartX, s.EndX)) + bufferMm;
                    var clusterMinY = cluster.Min(s => Math.Min(s.StartY, s.EndY)) - bufferMm;
                    var clusterMaxY = cluster.Max(s => Math.Max(s.StartY, s.EndY)) + bufferMm;
                    
                    // Find nearest text within bounds
                    string nearestText = null;
                    if (texts != null && texts.Count > 0)
                    {
                        TextWithGeometryExtractor.TextItem nearest = null;
                        double nearestDist = double.MaxValue;
                        foreach (var txt in texts)
                        {
                            // This is an overlap test, not a containment test: a text box is kept
                            // if any part of it touches the window.
                            if (txt.MaxX < clusterMinX || txt.MinX > clusterMaxX || txt.MaxY < clusterMinY || txt.MinY > clusterMaxY)
                                continue; // Outside bounds
                            
                            var textCenterX = (txt.MinX + txt.MaxX) / 2;
                            var textCenterY = (txt.MinY + txt.MaxY) / 2;
                            // Distance runs from the cluster centroid to the text box center. The
                            // strict < means that on a tie the first text in the list wins.
                            var dist = Math.Sqrt((centerX - textCenterX) * (centerX - textCenterX) + (centerY - textCenterY) * (centerY - textCenterY));
                            if (dist < nearestDist)
                            {
                                nearestDist = dist;
                                nearest = txt;
                            }
                        }
                        // When no text overlaps the window, the marker's text stays null.
                        if (nearest != null)
                        {
                            nearestText = nearest.Text;
                        }
                    }
                    
                    // One marker is added per kept cluster, in the same order as previewClusters.
                    clustersWithMarkers.Add(new
                    {
                        x = centerX,
                        y = centerY,
                        text = nearestText
                    });
                }
                
                // Calculate group bounds
                var allPts = new System.Collections.Generic.List<(double, double)>();
                // The group bounds cover all extracted segments, including those in clusters that
                // the filter dropped, plus every cluster center.
                foreach (var s in segments)
                {
                    allPts.Add((s.StartX, s.StartY));
                    allPts.Add((s.EndX, s.EndY));
                }
                foreach (var center in clusterCenters)
                {
                    allPts.Add(center);
                }
                var (minX, minY, maxX, maxY) = PolygonOperations.ComputeBounds(allPts);
                // The bounds are padded by 2000 on each side. For example, minX 0 and maxX 3000
                // become -2000..5000, giving widthMm 7000.
                double padMm = 2000;
                double boundsMinX = minX - padMm;
                double boundsMinY = minY - padMm;
                double boundsMaxX = maxX + padMm;
                double boundsMaxY = maxY + padMm;
                double widthMm = boundsMaxX - boundsMinX;
                double heightMm = boundsMaxY - boundsMinY;

                var b = new
                {
                    name = "Линии",
                    minX = boundsMinX,
                    maxX = boundsMaxX,
                    minY = boundsMinY,
                    maxY = boundsMaxY,
                    widthMm = widthMm,
                    heightMm = heightMm
                };

                // Only a positive floor id triggers the floor lookup; otherwise the names stay
                // empty and floorContour stays null.
                int floorId = _selectedEngineeringFloorId;
                string floorName = string.Empty;
                string levelName = string.Empty;
                System.Collections.Generic.List<object> floorContourPoints = null;
                if (floorId > 0)
                {
                    // This inner try keeps a failed floor lookup from cancelling the preview: it
                    // only logs at debug level and sends whatever names were found.
                    try
                    {
                        var project = _rengaApp?.Project;
                        var m = project?.Model;
                        var objs = m?.GetObjects();
                        if (objs != null)
                        {
                            var floorObj = objs.GetById(floorId);
                            floorName = floorObj?.Name ?? string.Empty;
                            if (floorObj is ILevelObject lvlObj)
                            {
                                // The level name comes from a second lookup through the floor's
                                // LevelId and stays empty if that object is not an ILevel.
                                var lvl = objs.GetById(lvlObj.LevelId) as ILevel;
                                if (lvl != null) levelName = lvl.LevelName ?? string.Empty;
                            }
                            // Extract floor contour
                            ICurve2D floorContour = null;
                            // The baseline converted to the global coordinate system is preferred;
                            // the IFloorParams contour is used only when the object has no
                            // baseline.
                            if (floorObj is IBaseline2DObject baseCheck)
                                floorContour = RengaPlacementHelper.GetBaseline2DInGlobalCS(baseCheck);
                            else if (floorObj is IFloorParams fp)
                                floorContour = fp.GetContour();
                            if (floorContour != null)
                            {
                                // The curve is turned into points with 16 passed as the sampling
                                // argument. A result with fewer than 3 points is not a polygon, so
                                // it is dropped.
                                var contourPts = CurveOffsetProcessor.CurveToPolygon(floorContour, 16);
                                if (contourPts != null && contourPts.Count >= 3)
                                {
                                    floorContourPoints = contourPts.Select(pt => (object)new { x = pt.Item1, y = pt.Item2 }).ToList();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug(ex, "SendPreviewForEngineeringLights: Floor contour extraction failed");
                    }
                }

                // polygon is always null in this mode. The mode fields echo param and fall back to
                // "room", "lights" and "lights" when they are missing.
                var result = new
                {
                    room = b,
                    polygon = (object)null,
                    clusters = clustersWithMarkers,
                    engineeringClusters = previewClusters.Count,
                    selectedFloorId = floorId,
                    selectedFloorName = floorName,
                    selectedLevelName = levelName,
                    floorContour = floorContourPoints,
                    convertMode = "engineering",
                    navigationType = param?["navigationType"]?.Value<string>() ?? "room",
                    controlType = param?["controlType"]?.Value<string>() ?? "lights",
                    engineeringSubType = param?["engineeringSubType"]?.Value<string>() ?? "lights"
                };
                
                // The ids are remembered only after a successful build. They may be the fallback
                // ids rather than the current selection.
                _lastEngineeringSelectionIds = selectedIds.ToArray();
                SendPreviewData(result);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SendPreviewForEngineeringLights failed");
                _lastEngineeringSelectionIds = new int[0];
                SendPreviewData(null);
            }
        }

        /// <summary>
        /// Предпросмотр для инженерии на маршруты.
        /// При активном топологическом режиме — данные топологии помещений, иначе — данные маршрутов.
        /// </summary>
        private void SendPreviewForEngineeringRoutes(Newtonsoft.Json.Linq.JToken param)
        {
            try
            {
                // Topology mode requires param to be a JObject with roomTopology set to true. Any
                // other token, including null, takes the route path.
                if (param is Newtonsoft.Json.Linq.JObject jo && jo["roomTopology"]?.Value<bool>() == true)
                {
                    var topologyPreview = BuildRoomTopologyPreviewData(param);
                    // The topology payload carries a topology key, while the route payload below
                    // carries data. engineeringSubType is fixed to "routes" in both.
                    SendPreviewData(new
                    {
                        topology = topologyPreview,
                        convertMode = "engineering",
                        navigationType = param?["navigationType"]?.Value<string>() ?? "room",
                        controlType = param?["controlType"]?.Value<string>() ?? "lights",
                        engineeringSubType = "routes"
                    });
                    return;
                }

                // The route builder receives the raw param, and whatever it returns is wrapped
                // without any checks.
                var result = BuildEngineeringRoutePreviewData(param);
                SendPreviewData(new
                {
                    data = result,
                    convertMode = "engineering",
                    navigationType = param?["navigationType"]?.Value<string>() ?? "room",
                    controlType = param?["controlType"]?.Value<string>() ?? "lights",
                    engineeringSubType = "routes"
                });
            }
            catch (Exception ex)
            {
                // Failures here are logged as warnings, not errors, and the UI gets a null
                // preview.
                _logger.Warn(ex, "SendPreviewForEngineeringRoutes failed");
                SendPreviewData(null);
            }
        }

        /// <summary>
        /// Предпросмотр LA по текущим выделенным контрольным элементам (без привязки к помещению).
        /// </summary>
        private void SendPreviewForLightingAreasFromSelection(Newtonsoft.Json.Linq.JToken param)
        {
            try
            {
                // A null param yields a default ParamsDto, so p.round and p.tessellationMode can
                // be read safely below.
                var p = param?.ToObject<ParamsDto>() ?? new ParamsDto();
                var selectedIds = SelectionHelper.GetSelectedObjectIds(_rengaApp);
                // Sources are gathered from the selected ids using the synonym table and the code
                // "L". An empty result shows a toast asking the user to select L controls.
                var sources = _services.LightingAreas.CollectSourcesFromSelection(selectedIds, _services.ContypeSynonyms, "L");
                if (sources == null || sources.Count == 0)
                {
                    SendMessageToast("Генератор контролов", "warning",
                        new System.Collections.Generic.List<string> { "Выделите контролы L для построения LA" }, true, null);
                    SendPreviewData(null);
                    return;
                }

                // When the outline cannot be merged, a null preview is sent without any toast.
                if (!_services.LightingAreas.TryBuildMergedOutline(sources, out var mergedOutline))
                {
                    SendPreviewData(null);
                    return;
                }

                // Unlike the lights preview, these bounds are not padded, so the box fits the
                // merged outline exactly.
                var (minX, minY, maxX, maxY) = PolygonOperations.ComputeBounds(mergedOutline.ToList());
                double widthMm = maxX - minX;
                double heightMm = maxY - minY;

                var boundary = new
                {
                    name = "Выделенные контролы",
                    type = "",
                    number = "",
                    widthMm = widthMm,
                    heightMm = heightMm,
                    minX = minX,
                    maxX = maxX,
                    minY = minY,
                    maxY = maxY
                };
                // The rectangle repeats its first corner at the end, giving five points for a
                // closed ring.
                var boundaryRect = new[]
                {
                    new { x = minX, y = minY },
                    new { x = maxX, y = minY },
                    new { x = maxX, y = maxY },
                    new { x = minX, y = maxY },
                    new { x = minX, y = minY }
                }.Cast<object>().ToList();

                // The merged outline becomes a single polygon with no holes.
                var polygon = new[]
                {
                    new
                    {
                        points = mergedOutline.Select(pt => new { x = pt.Item1, y = pt.Item2 }).Cast<object>().ToList(),
                        holes = new System.Collections.Generic.List<object>()
                    }
                }.Cast<object>().ToList();
                // Each source becomes a zone marker at its center. An unnamed source is labelled
                // "#" followed by its id, for example "#42".
                var clusters = sources.Select(s => new
                {
                    x = s.Center.Item1,
                    y = s.Center.Item2,
                    text = s.ObjectName ?? $"#{s.ObjectId}"
                }).Cast<object>().ToList();

                // The result lists are left empty because this preview only shows outlines and
                // markers. remnantMergeThreshold clamps p.round at zero, so -5 becomes 0, and
                // tessellationMode is passed on as a raw string, not through
                // ParseTessellationMode.
                var payload = new
                {
                    room = boundary,
                    boundary = boundaryRect,
                    roomBoundary = boundaryRect,
                    polygon = polygon,
                    lightingAreaResults = new System.Collections.Generic.List<System.Collections.Generic.List<object>>(),
                    zones = clusters,
                    drawOverlays = new System.Collections.Generic.List<System.Collections.Generic.List<object>>(),
                    unmatchedOutlines = new System.Collections.Generic.List<System.Collections.Generic.List<object>>(),
                    placedRectangles = new System.Collections.Generic.List<object>(),
                    occupiedZones = new System.Collections.Generic.List<object>(),
                    remnantMergeApplied = false,
                    remnantMergeThreshold = Math.Max(0d, p.round),
                    mergeMode = "zones",
                    remnantMergeDirection = (object)null,
                    sourceSelectionCount = sources.Count,
                    skippedSourceCount = 0,
                    roomId = (object)null,
                    tessellationMode = p.tessellationMode ?? "ReflexProjection",
                    surfacesType = "control",
                    navigationType = "room",
                    controlType = "lights"
                };
                SendPreviewData(payload);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "SendPreviewForLightingAreasFromSelection failed");
                SendPreviewData(null);
            }
        }

        /// <summary>
        /// Input is trimmed and lowercased before matching the aliases, so " BSP " maps to
        /// SmartBsp. Blank or unknown text falls back to ReflexProjection.
        /// </summary>
        private static TessellationMode ParseTessellationMode(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return TessellationMode.ReflexProjection;

            var normalized = value.Trim().ToLowerInvariant();
            switch (normalized)
            {
                case "smartbsp":
                case "bsp":
                    return TessellationMode.SmartBsp;
                case "reflexprojection":
                case "reflex":
                    return TessellationMode.ReflexProjection;
                case "chebyshevvoronoi":
                case "voronoi":
                case "chebyshev":
                    return TessellationMode.ChebyshevVoronoi;
                case "reflexgrid":
                    return TessellationMode.ReflexGrid;
                default:
                    return TessellationMode.ReflexProjection;
            }
        }

        /// <summary>
        /// There is no whitelist: any non-blank value comes back trimmed and lowercased, so " Zones
        /// " becomes "zones", while blank input becomes "lights".
        /// </summary>
        private static string NormalizeControlType(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "lights";
            return value.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Only "selectedcontrols" survives, ignoring case and spaces; any other value, including
        /// blank, becomes "room".
        /// </summary>
        private static string NormalizeLightingAreaSourceMode(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "room";
            var v = value.Trim().ToLowerInvariant();
            return v == "selectedcontrols" ? "selectedcontrols" : "room";
        }

        /// <summary>
        /// A null p is tolerated: its controlType reads as null, normalizes to "lights" and returns
        /// false. Lighting-area mode means the control type is "zones".
        /// </summary>
        private static bool IsLightingAreaMode(ParamsDto p)
        {
            return string.Equals(NormalizeControlType(p?.controlType), "zones", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only "HorizontalRight", ignoring case and outer spaces, is kept; blank or any other text
        /// gives "HorizontalLeft".
        /// </summary>
        private static string NormalizeRemnantMergeDirection(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "HorizontalLeft";
            if (string.Equals(value.Trim(), "HorizontalRight", StringComparison.OrdinalIgnoreCase))
                return "HorizontalRight";
            return "HorizontalLeft";
        }

        // Создание (вызывается из бизнес-логики JS).
        // Возвращает число созданных элементов: > 0 — успех, ≤ 0 — без общего toast.
        private int CreateFromParams(Newtonsoft.Json.Linq.JToken data)
        {
            // The flag is reset on every call and set to true only on paths that have already
            // shown their own toast, so the caller can skip its general one.
            _suppressCompletionToast = false;
            try
            {
                var p = data.ToObject<ParamsDto>();

                // Both values are lowercased for the comparisons below, defaulting to "control"
                // and "room" when blank.
                var surfacesType = string.IsNullOrWhiteSpace(p.surfacesType) ? "control" : p.surfacesType.ToLowerInvariant();
                var navigationType = string.IsNullOrWhiteSpace(p.navigationType) ? "room" : p.navigationType.ToLowerInvariant();
                var controlType = NormalizeControlType(p.controlType);
                var laSourceMode = NormalizeLightingAreaSourceMode(p.laSourceMode);
                _logger.Debug("CreateFromParams control={0} surfaces={1} nav={2}", controlType, surfacesType, navigationType);

                // Навигация по полу (bypass geometry extraction — floor has no perimeters)
                if (surfacesType == "location" && navigationType == "floor")
                {
                    // Floor navigation is checked before room perimeters are extracted, so it
                    // works with no room selected.
                    return CreateNavigationFloorFromParams(p);
                }

                if (surfacesType == "control" && IsLightingAreaMode(p) &&
                    string.Equals(laSourceMode, "selectedcontrols", StringComparison.OrdinalIgnoreCase))
                {
                    // Lighting areas built from selected controls also skip perimeter extraction;
                    // the room-based lighting-area branch below needs a perimeter.
                    return CreateLightingAreasFromSelection(p);
                }

                // Every branch below uses only the first perimeter, even when more rooms are in
                // effect.
                var perimeters = _services.GeometryExtractor.ExtractRoomPerimetersByIds(GetEffectiveRoomIds());
                if (perimeters.Count == 0)
                {
                    // An empty room selection returns 0 with its own warning and sets the flag so
                    // no second toast appears.
                    _suppressCompletionToast = true;
                    SendMessageToast("Генератор контролов", "warning",
                        new System.Collections.Generic.List<string> { "Выберите помещение" }, true, null);
                    return 0;
                }

                // Навигация по помещению
                if (surfacesType == "location" && navigationType == "room")
                {
                    // Room navigation runs before the lighting-area check, so a "location" request
                    // never reaches the control branches.
                    return CreateNavigationRoomFromParams(perimeters[0], p);
                }

                if (surfacesType == "control" && IsLightingAreaMode(p))
                {
                    return CreateLightingAreasFromRoom(perimeters[0], p);
                }

                // Everything not matched above, including control types other than "zones", goes
                // to generic control creation.
                return CreateControlsFromPerimeter(perimeters[0], p);
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException's message is shown to the user as a warning. Other
                // exceptions are only logged, return 0 and leave the flag false.
                _suppressCompletionToast = true;
                SendMessageToast("Генератор контролов", "warning",
                    new System.Collections.Generic.List<string> { ex.Message }, true, null);
                return 0;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "CreateFromParams failed");
                return 0;
            }
        }
        #endregion
    }
}
