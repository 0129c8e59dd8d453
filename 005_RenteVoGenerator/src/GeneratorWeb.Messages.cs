/*
 * Receives each JSON message that the embedded web page posts to the plugin, reads its Name and
 * Data fields, and routes it through one switch to preview, creation, lighting-area merge,
 * engineering, transfer and configuration handlers held elsewhere in the partial class. Most
 * branches wrap their work in their own try/catch, so a failing handler logs and often shows a
 * warning toast instead of escaping. An outer catch logs anything left over, such as malformed
 * JSON. State shared across messages lives in instance fields such as _lastPreviewParams,
 * _suppressCompletionToast and the engineering-route flags. After every message, unless a branch
 * cleared sendJobDone, the finally block tells the page the job finished, tagged with a preview
 * request id when Preview produced one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Velveren.Common;
using RenteVo.Generator.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenteVo.Generator
{
    public partial class GeneratorWeb : WebForm
    {
        /// <summary>
        /// Names that match no case fall through the switch with no work done, but they still get a
        /// JobDone reply because sendJobDone starts as true.
        /// </summary>
        protected override void OnPluginWebMessageReceived(string webMessageAsJson)
        {
            // Defaults to true, so every message is answered with JobDone, including unrecognised
            // ones and ones whose handler threw. Only the GetFloorStyles and ClientPerfLog
            // branches set it to false.
            var sendJobDone = true;
            // Stays null unless the Preview branch reads a positive completed request id. A value
            // makes the finally block send JobDone addressed to that id instead of the generic
            // JobDone.
            int? jobDoneWebCppRequestId = null;
            try
            {
                // JObject.Parse throws on invalid JSON or on a root that is not an object. The
                // outer catch logs that, and the finally block still sends JobDone.
                var obj = JObject.Parse(webMessageAsJson);
                // A missing Name gives null, which matches no case, so such a message only
                // produces the JobDone reply.
                string name = obj["Name"]?.ToString();
                // Data may be absent, so dataToken can be null. Branches either check its type or
                // pass it on to their helpers unchanged.
                JToken dataToken = obj["Data"];

                switch (name)
                {
                    case "ConfirmEngineeringRouteAnalysis":
                        try
                        {
                            // BeginInvoke needs a live window handle and fails on a disposed form,
                            // so the request is dropped when the form is gone. Otherwise
                            // AcceptEngineeringRouteAnalysis runs asynchronously on the form's
                            // thread rather than inside this callback.
                            if (!IsDisposed && IsHandleCreated)
                            {
                                BeginInvoke(new Action(AcceptEngineeringRouteAnalysis));
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn(ex, "ConfirmEngineeringRouteAnalysis failed");
                        }
                        break;
                    // On page load, the stored parameters go out first and the floor styles
                    // second. Each call has its own try, so a failure in SendInitialParameters
                    // still lets the styles be sent.
                    case "PageLoaded":
                        try { SendInitialParameters(); } catch (Exception ex) { _logger.Error(ex, "SendInitialParameters on PageLoaded failed"); }
                        try { SendFloorStylesSetup(force: true); } catch (Exception ex) { _logger.Warn(ex, "SendFloorStylesSetup on PageLoaded failed"); }
                        break;
                    case "GetFloorStyles":
                        // No JobDone is sent for this request. The page gets only what
                        // SendFloorStylesSetup sends.
                        sendJobDone = false;
                        try { SendFloorStylesSetup(force: true); } catch (Exception ex) { _logger.Warn(ex, "GetFloorStyles failed"); }
                        break;
                    case "ResetCameraOrientation":
                        // If Handling.GetInstance() returns null, the ?. skips the reset without
                        // notice. This branch has no try of its own, so an exception from
                        // RequestCameraReset reaches the outer catch.
                        Handling.GetInstance()?.RequestCameraReset(dataToken);
                        break;
                    case "Preview":
                        try
                        {
                            // The parameters are stored before SendPreview runs, so
                            // _lastPreviewParams is updated even when the preview itself fails.
                            _lastPreviewParams = dataToken;
                            // Passes updateViewportTool false here, while PreviewParamsChanged and
                            // GetEngineeringSetup pass true.
                            UpdateUiToolModeFromWebData(dataToken, updateViewportTool: false);
                            SendPreview(dataToken);
                            // The field is read right after SendPreview. A positive value such as
                            // 17 makes the finally block send JobDone with request id 17, while 0
                            // or less falls back to the untagged SendMessageJobDone. If
                            // SendPreview throws, this line is skipped and the id stays null.
                            jobDoneWebCppRequestId = _lastCompletedPreviewRequestId > 0 ? (int?)_lastCompletedPreviewRequestId : null;
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "SendPreview failed");
                            // Besides the log entry, the page shows an auto-hiding warning toast
                            // for the failed preview.
                            SendMessageToast("Генератор контролов", "warning", new List<string>{ "Ошибка предпросмотра" }, autohide: true);
                        }
                        break;
                    case "PreviewParamsChanged":
                        try
                        {
                            // Only records the parameters and syncs the tool mode. No preview is
                            // built for this message, unlike Preview.
                            _lastPreviewParams = dataToken;
                            UpdateUiToolModeFromWebData(dataToken, updateViewportTool: true);
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn(ex, "PreviewParamsChanged failed");
                        }
                        break;
                    case "ClientPerfLog":
                        // No JobDone is sent back for performance reports.
                        sendJobDone = false;
                        try
                        {
                            var perfObj = dataToken as JObject;
                            // Each field has a fallback, so a null Data or missing keys are logged
                            // as empty strings and 0.0 ms instead of throwing.
                            var scope = (dataToken as JObject)?["scope"]?.Value<string>() ?? string.Empty;
                            var stage = perfObj?["stage"]?.Value<string>() ?? string.Empty;
                            var elapsed = perfObj?["elapsedMs"]?.Value<double?>() ?? 0.0;
                            // details is written back as compact JSON with Formatting.None, so the
                            // whole object fits on one debug log line.
                            var details = perfObj?["details"]?.ToString(Formatting.None) ?? string.Empty;
                            // The {2:F1} format prints elapsed with one decimal. For example,
                            // 12.345 is logged as 12.3ms.
                            _logger.Debug("ClientPerf scope={0} stage={1} elapsed={2:F1}ms details={3}", scope, stage, elapsed, details);
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn(ex, "ClientPerfLog failed");
                        }
                        break;
                    case "CalcGridFromLights":
                        // Defaults to lights. This value only chooses the wording of the not-found
                        // toast below: sensors requests get the sensors text, and everything else
                        // gets the lights text.
                        string reqControlType = "lights";
                        // The version check runs before any calculation. When it blocks, the page
                        // gets a warning toast and an empty preview through SendPreviewData(null),
                        // and break leaves the case. This check is outside any inner try, so its
                        // exceptions reach the outer catch.
                        if (IsControlModeBlockedByRengaVersion(dataToken))
                        {
                            SendMessageToast("Генератор контролов", "warning", new List<string>{ BuildRoomRegionUnsupportedMessage() });
                            SendPreviewData(null);
                            break;
                        }
                        if (dataToken is JObject reqObj && reqObj["controlType"] != null)
                        {
                            var v = reqObj["controlType"].Value<string>();
                            // The value is lower-cased so that, for example, "Sensors" still
                            // matches the sensors comparison. Blank or whitespace values keep the
                            // lights default.
                            if (!string.IsNullOrWhiteSpace(v)) reqControlType = v.ToLowerInvariant();
                        }
                        bool calcOk = false;
                        // An exception is logged and then treated like a false result, so the user
                        // sees the same not-found toast in both cases.
                        try { calcOk = TryCalcGridFromLights(dataToken); }
                        catch (Exception ex) { _logger.Error(ex, "CalcGridFromLights failed"); }
                        if (!calcOk)
                        {
                            string toastText = reqControlType == "sensors" ? "Датчики не найдены" : "Светильники не найдены";
                            SendMessageToast("Генератор контролов", "warning", new List<string>{ toastText });
                        }
                        else
                        {
                            // После успешного пересчёта сразу отправляем превью, чтобы zoom/доборка применились
                            try { SendPreview(dataToken); } catch (Exception ex) { _logger.Error(ex, "SendPreview after CalcGridFromLights failed"); }
                        }
                        break;
                    case "Create":
                        // The DTO is used only to read surfacesType, laSourceMode and controlType
                        // for the version gate, while CreateFromParams receives the raw dataToken.
                        // A null Data gives a null p, and every field then falls back. A Data
                        // shape that cannot bind to ParamsDto throws here, outside the inner try,
                        // so only the outer catch logs it.
                        var p = dataToken?.ToObject<ParamsDto>();
                        // A blank surfacesType counts as control. For example, null gives
                        // "control" and "Floor" gives "floor".
                        var createSurfacesType = string.IsNullOrWhiteSpace(p?.surfacesType) ? "control" : p.surfacesType.ToLowerInvariant();
                        var createLaSourceMode = NormalizeLightingAreaSourceMode(p?.laSourceMode);
                        // The version gate is bypassed for one combination only: a control surface
                        // with the zones control type built from selected controls. For example,
                        // control + zones + selectedcontrols skips the check, while control +
                        // lights + any mode still goes through it. Both sides are normalised first
                        // and then compared ignoring case.
                        var skipControlNotSupported = (string.Equals(createSurfacesType, "control", StringComparison.OrdinalIgnoreCase)
                                                    && string.Equals(NormalizeControlType(p?.controlType), "zones", StringComparison.OrdinalIgnoreCase)
                                                    && string.Equals(createLaSourceMode, "selectedcontrols", StringComparison.OrdinalIgnoreCase));
                        if (!skipControlNotSupported && IsControlModeBlockedByRengaVersion(dataToken))
                        {
                            // Marks that a warning has already been shown. The completion toasts
                            // in this method are shown only while _suppressCompletionToast is
                            // false.
                            _suppressCompletionToast = true;
                            SendMessageToast("Генератор контролов", "warning", new List<string>{ BuildRoomRegionUnsupportedMessage() });
                            break;
                        }
                        try
                        {
                            // These are the counts of floor and opening ids in the factory's batch
                            // lists before creation. They are passed, with the operation name, to
                            // RegisterCreatedFloorObjectsForCaches. A missing service, factory or
                            // list counts as 0.
                            int createdBeforeFloors = _services?.FloorFactory?.BatchCreatedFloorIds?.Count ?? 0;
                            int createdBeforeOpenings = _services?.FloorFactory?.BatchCreatedOpeningIds?.Count ?? 0;
                            int count = CreateFromParams(dataToken);
                            // Only a positive count registers the created objects and publishes a
                            // success statistic. A count of zero or less publishes a failure with
                            // the reason zero_count.
                            if (count > 0)
                            {
                                RegisterCreatedFloorObjectsForCaches("Create", createdBeforeFloors, createdBeforeOpenings);
                                PublishGeneratorStat("Create", dataToken, true);
                            }
                            else
                            {
                                PublishGeneratorStat("Create", dataToken, false, "zero_count");
                            }
                            // The summary toast depends on the count. For example, count 5 gives a
                            // gray-100 toast with the created count, and 0 gives a warning that
                            // nothing was created.
                            if (!_suppressCompletionToast)
                            {
                                SendMessageToast("Генератор контролов", count > 0 ? "gray-100" : "warning", new List<string> { count <= 0 ? "Ничего не создано" : ($"Создано: {count}") });
                            }
                        }
                        catch (Exception ex)
                        {
                            // The exception message becomes the toast text, and setting the flag
                            // keeps completion toasts hidden from then on.
                            _suppressCompletionToast = true;
                            _logger.Error(ex, "Create failed");
                            var err = ex.Message ?? "Ошибка создания полов";
                            SendMessageToast("Генератор контролов", "warning", new List<string> { err });
                        }
                        break;
                    // Follows the same flow as Create: the same zones/selectedcontrols exception
                    // to the version gate, the same batch counting and the same toasts. The work
                    // goes through CreateFromCells, and statistics and cache registration are
                    // tagged CreateFromCells.
                    case "CreateFromCells":
                        var pc = dataToken?.ToObject<ParamsDto>();
                        var createFromCellsSurfacesType = string.IsNullOrWhiteSpace(pc?.surfacesType) ? "control" : pc.surfacesType.ToLowerInvariant();
                        var createFromCellsLaSourceMode = NormalizeLightingAreaSourceMode(pc?.laSourceMode);
                        var skipControlCellsNotSupported = (string.Equals(createFromCellsSurfacesType, "control", StringComparison.OrdinalIgnoreCase)
                                                         && string.Equals(NormalizeControlType(pc?.controlType), "zones", StringComparison.OrdinalIgnoreCase)
                                                         && string.Equals(createFromCellsLaSourceMode, "selectedcontrols", StringComparison.OrdinalIgnoreCase));
                        if (!skipControlCellsNotSupported && IsControlModeBlockedByRengaVersion(dataToken))
                        {
                            _suppressCompletionToast = true;
                            SendMessageToast("Генератор контролов", "warning", new List<string>{ BuildRoomRegionUnsupportedMessage() });
                            break;
                        }
                        try
                        {
                            int createdBeforeFloors = _services?.FloorFactory?.BatchCreatedFloorIds?.Count ?? 0;
                            int createdBeforeOpenings = _services?.FloorFactory?.BatchCreatedOpeningIds?.Count ?? 0;
                            // The count returned by CreateFromCells drives registration, the
                            // statistic and the toast exactly as in the Create branch.
                            int count = CreateFromCells(dataToken);
                            if (count > 0)
                            {
                                RegisterCreatedFloorObjectsForCaches("CreateFromCells", createdBeforeFloors, createdBeforeOpenings);
                                PublishGeneratorStat("CreateFromCells", dataToken, true);
                            }
                            else
                            {
                                PublishGeneratorStat("CreateFromCells", dataToken, false, "zero_count");
                            }
                            if (!_suppressCompletionToast)
                            {
                                SendMessageToast("Генератор контролов", count > 0 ? "gray-100" : "warning", new List<string> { count <= 0 ? "Ничего не создано" : ($"Создано: {count}") });
                            }
                        }
                        catch (Exception ex)
                        {
                            _suppressCompletionToast = true;
                            _logger.Error(ex, "CreateFromCells failed");
                            var err = ex.Message ?? "Ошибка создания полов";
                            SendMessageToast("Генератор контролов", "warning", new List<string> { err });
                        }
                        break;
                    case "MergeLightingSources":
                        // These locals are declared before the local function so that
                        // LogMergeStage captures them. The request id and ids are filled during
                        // parsing and are echoed in both the normal reply and the error reply.
                        int mergeLaRequestId = 0;
                        var mergeLaIds = new List<int>();
                        var mergeLaStopwatch = Stopwatch.StartNew();
                        // Holds the total elapsed time at the previous stage, so each log line can
                        // report both the time since start and the time since the last stage.
                        var mergeLaStageLastMs = 0L;
                        // Each call updates the stage marker. For example, stages reached at 5 ms
                        // and then 12 ms log the second one as total=12ms delta=7ms. Details are
                        // appended after a space only when they are not blank.
                        void LogMergeStage(string stage, string details = null)
                        {
                            var totalMs = mergeLaStopwatch.ElapsedMilliseconds;
                            var deltaMs = totalMs - mergeLaStageLastMs;
                            mergeLaStageLastMs = totalMs;
                            _logger.Debug(
                                "LA Merge request={0} stage={1} total={2}ms delta={3}ms{4}",
                                mergeLaRequestId,
                                stage,
                                totalMs,
                                deltaMs,
                                string.IsNullOrWhiteSpace(details) ? string.Empty : (" " + details));
                        }
                        try
                        {
                            var payload = dataToken as JObject;
                            if (payload != null)
                            {
                                // Both camelCase and PascalCase keys are accepted. A missing or
                                // null request id becomes 0.
                                mergeLaRequestId = payload["requestId"]?.Value<int?>() ?? payload["RequestId"]?.Value<int?>() ?? 0;
                                var idsArray = payload["ids"] as JArray ?? payload["Ids"] as JArray;
                                if (idsArray != null)
                                {
                                    foreach (var jt in idsArray)
                                    {
                                        // Null entries and ids of zero or less are dropped. For
                                        // example, [3, 0, -1, null, 8] leaves [3, 8]. A
                                        // non-numeric entry throws and goes to the catch below.
                                        var v = jt?.Value<int?>() ?? 0;
                                        if (v > 0)
                                        {
                                            mergeLaIds.Add(v);
                                        }
                                    }
                                }
                            }

                            LogMergeStage("ParseIds");

                            object outlineObj = null;
                            // With no valid ids, nothing is collected and the reply carries a null
                            // outline.
                            if (mergeLaIds.Count > 0)
                            {
                                var sources = _services.LightingAreas.CollectSourcesFromObjectIds(
                                    mergeLaIds,
                                    _services.ContypeSynonyms,
                                    requiredToken: null);
                                LogMergeStage("CollectSourcesFromObjectIds", $"sources={sources?.Count ?? 0}");
                                // A merged outline is accepted only with at least three points,
                                // the minimum for an area. No sources, a failed merge, a null
                                // outline or fewer points all leave outlineObj null.
                                if (sources != null && sources.Count > 0 &&
                                    _services.LightingAreas.TryBuildMergedOutline(sources, out var outline) &&
                                    outline != null && outline.Count >= 3)
                                {
                                    LogMergeStage("TryBuildMergedOutline", $"points={outline.Count}");
                                    // The clipped outline is used when ApplyMergePreviewClip
                                    // returns one. A null result falls back to the unclipped
                                    // merged outline.
                                    var outlinePreview = ApplyMergePreviewClip(outline, sources) ?? outline;
                                    LogMergeStage("ApplyMergePreviewClip", $"points={outlinePreview?.Count ?? 0}");
                                    // Each point tuple becomes an object with x and y members, so
                                    // the page receives a list such as [{x: 0, y: 0}, {x: 10, y:
                                    // 0}, {x: 10, y: 5}].
                                    outlineObj = outlinePreview.Select(pt => (object)new { x = pt.Item1, y = pt.Item2 }).ToList();
                                    LogMergeStage("BuildOutlineJson");
                                }
                                else
                                {
                                    LogMergeStage("TryBuildMergedOutlineFailed");
                                }
                            }

                            // The reply always echoes requestId and the filtered ids. The outline
                            // is a JSON null whenever no area was built.
                            var resp = new JObject
                            {
                                ["requestId"] = mergeLaRequestId,
                                ["ids"] = new JArray(mergeLaIds),
                                ["outline"] = outlineObj == null ? JValue.CreateNull() : JToken.FromObject(outlineObj)
                            };
                            SendMessage("MergedLightingArea", resp);
                            LogMergeStage("SendMergedLightingArea", $"hasOutline={outlineObj != null}");
                        }
                        catch (Exception ex)
                        {
                            LogMergeStage("Failed", "error=" + ex.GetType().Name);
                            _logger.Error(ex, "MergeLightingSources failed");
                            // On failure, the same message shape is sent with a null outline, so
                            // the page still gets an answer carrying whatever request id and ids
                            // were parsed before the error (0 and an empty list if parsing itself
                            // failed).
                            SendMessage("MergedLightingArea", new JObject
                            {
                                ["requestId"] = mergeLaRequestId,
                                ["ids"] = new JArray(mergeLaIds),
                                ["outline"] = JValue.CreateNull()
                            });
                        }
                        break;
                    case "Undo":
                        try {
                            // The bool from UndoTwoSteps chooses between a gray-100 success toast
                            // and a warning. An exception is only logged, with no toast.
                            bool done = _services.FloorFactory.UndoTwoSteps();
                            SendMessageToast("Генератор контролов", done ? "gray-100" : "warning", new List<string>{ done ? "Отменено" : "Не удалось выполнить отмену" });
                        } catch (Exception ex) { _logger.Error(ex, "Undo failed"); }
                        break;
                    case "Status":
                        // Toast уведомления из WebView
                        if (dataToken is JObject statusObj)
                        {
                            // The page routes its own notifications through the plugin. Missing
                            // fields get defaults: a generic header, one placeholder message, info
                            // status and autohide true. There is no inner try here, so a
                            // non-boolean autohide throws into the outer catch.
                            var header = statusObj["header"]?.ToString() ?? "Уведомление";
                            var messages = (statusObj["message"] as JArray)?.Select(m => m.ToString()).ToList() ?? new List<string>{ "Сообщение" };
                            var status = statusObj["status"]?.ToString() ?? "info";
                            var autohide = statusObj["autohide"]?.Value<bool>() ?? true;
                            SendMessageToast(header, status, messages, autohide);
                        }
                        break;
                    case "GetEngineeringSetup":
                        try
                        {
                            UpdateUiToolModeFromWebData(dataToken, updateViewportTool: true);
                            // The success reply lists the lights, sensors and routes control types
                            // with their labels, and two orientation values, 1 and 2.
                            SendMessage("EngineeringLightsSetup", new
                            {
                                supportedControlTypes = new[] { "lights", "sensors", "routes" },
                                controlTypeItems = new[]
                                {
                                    new { value = "lights",  label = "Свет" },
                                    new { value = "sensors", label = "Датчики" },
                                    new { value = "routes",  label = "Трассы" },
                                },
                                orientationItems = new[]
                                {
                                    new { value = 1, label = "Нормаль вверх" },
                                    new { value = 2, label = "Нормаль вниз" }
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "GetEngineeringSetup failed");
                            // The fallback reply has empty lists but adds fields the success reply
                            // lacks: a default line height of 0, an empty route connector setup,
                            // and the room region support flag with the required and current
                            // version labels.
                            SendMessage("EngineeringLightsSetup", new
                            {
                                supportedControlTypes = new object[0],
                                controlTypeItems = new object[0],
                                orientationItems = new object[0],
                                lineHeightDefault = 0,
                                connectorSetup = BuildEmptyEngineeringRouteConnectorSetup(),
                                roomRegionSupported = IsRoomRegionApiSupported(),
                                roomRegionRequiredVersion = Infrastructure.RengaRoomRegionApi.MinVersionLabel,
                                currentRengaVersion = GetCurrentRengaVersionLabel()
                            });
                        }
                        break;
                    case "CreateEngineeringLights":
                        try
                        {
                            // Only a positive count publishes a success statistic and, unless
                            // suppressed, shows a toast whose text differs for exactly one light
                            // versus several. Zero publishes zero_count and shows no toast.
                            var createdCount = CreateEngineeringLightsFromParams(dataToken);
                            if (createdCount > 0)
                            {
                                PublishGeneratorStat("CreateEngineeringLights", dataToken, true);
                                if (!_suppressCompletionToast)
                                {
                                    var countText = createdCount == 1 ? "Создан светильник" : $"Создано {createdCount} светильников";
                                    SendMessageToast("Инженерия", "gray-100", new List<string> { countText });
                                }
                            }
                            else
                            {
                                PublishGeneratorStat("CreateEngineeringLights", dataToken, false, "zero_count");
                            }
                        }
                        catch (Exception ex)
                        {
                            _suppressCompletionToast = true;
                            _logger.Error(ex, "CreateEngineeringLights failed");
                            SendMessageToast("Инженерия", "warning", new List<string> { ex.Message ?? "Ошибка создания светильника" });
                        }
                        break;
                    case "CreateEngineeringSensors":
                        try
                        {
                            // Mirrors the lights branch: a positive count publishes success and
                            // shows a singular or plural sensor toast unless suppressed, and zero
                            // publishes zero_count.
                            var createdCount = CreateEngineeringSensorsFromParams(dataToken);
                            if (createdCount > 0)
                            {
                                PublishGeneratorStat("CreateEngineeringSensors", dataToken, true);
                                if (!_suppressCompletionToast)
                                {
                                    var countText = createdCount == 1 ? "Создан датчик" : $"Создано {createdCount} датчиков";
                                    SendMessageToast("Инженерия", "gray-100", new List<string> { countText });
                                }
                            }
                            else
                            {
                                PublishGeneratorStat("CreateEngineeringSensors", dataToken, false, "zero_count");
                            }
                        }
                        catch (Exception ex)
                        {
                            _suppressCompletionToast = true;
                            _logger.Error(ex, "CreateEngineeringSensors failed");
                            SendMessageToast("Инженерия", "warning", new List<string> { ex.Message ?? "Ошибка создания датчиков" });
                        }
                        break;
                    case "CreateEngineeringRoute":
                        try
                        {
                            try
                            {
                                // The request fields are logged with defaults before creation: 0
                                // for ids, -1 for port indexes, empty strings for modes and 0 for
                                // the chain count. The empty catch keeps a field that cannot be
                                // converted from stopping the route creation.
                                _logger.Info(
                                    "CreateEngineeringRoute request source={0} sourcePort={1} targetMode={2} target={3} targetPort={4} targetRoute={5} chainMode={6} chainCount={7} category={8} systemStyle={9} lineStyle={10} spliceStyle={11}",
                                    dataToken?["sourceObjectId"]?.Value<int>() ?? 0,
                                    dataToken?["sourcePortIndex"]?.Value<int>() ?? -1,
                                    dataToken?["targetMode"]?.Value<string>() ?? "",
                                    dataToken?["targetObjectId"]?.Value<int>() ?? 0,
                                    dataToken?["targetPortIndex"]?.Value<int>() ?? -1,
                                    dataToken?["targetRouteId"]?.Value<int>() ?? 0,
                                    dataToken?["chainMode"]?.Value<string>() ?? "",
                                    (dataToken?["routeChainObjectIds"] as JArray)?.Count ?? 0,
                                    dataToken?["systemCategory"]?.Value<int>() ?? 0,
                                    dataToken?["systemStyleId"]?.Value<int>() ?? 0,
                                    dataToken?["lineStyleId"]?.Value<int>() ?? 0,
                                    dataToken?["spliceStyleId"]?.Value<int>() ?? 0);
                            }
                            catch { }
                            // The result carries ok, supplyLines, the created connector ids, the
                            // point count, the chain connector ids and any consumed-port warnings.
                            // All of them are forwarded to the page on success.
                            var result = CreateEngineeringRouteFromParams(dataToken);
                            if (result.ok)
                            {
                                // A new route changes which ports are taken, so the occupied-ports
                                // snapshot flag is cleared and its object count set to -1.
                                _hasEngineeringRouteOccupiedPortsSnapshot = false;
                                _engineeringRouteOccupiedPortsSnapshotObjectCount = -1;
                                PublishGeneratorStat("CreateEngineeringRoute", dataToken, true);
                                SendMessage("EngineeringRouteCreateResult", new
                                {
                                    message = result.supplyLines ?? "",
                                    createdConnectorIds = result.createdConnectorIds,
                                    createdPointCount = result.createdPointCount,
                                    chainConnectorIds = result.chainConnectorIds,
                                    consumedPortWarnings = result.consumedPortWarnings
                                });
                                if (!_suppressCompletionToast)
                                {
                                    SendMessageToast("Инженерия", "gray-100", new List<string> { "Трасса создана" });
                                }
                            }
                            else
                            {
                                // A result that is not ok only publishes zero_count. No result
                                // message or toast is sent from here.
                                PublishGeneratorStat("CreateEngineeringRoute", dataToken, false, "zero_count");
                            }
                        }
                        catch (Exception ex)
                        {
                            _suppressCompletionToast = true;
                            _logger.Error(ex, "CreateEngineeringRoute failed");
                            SendMessageToast("Инженерия", "warning", new List<string> { ex.Message ?? "Ошибка создания трассы" });
                        }
                        finally
                        {
                            // Runs whether the route was created, rejected or threw, but only
                            // while the engineering routes mode is still active.
                            if (_engineeringRoutesModeActive)
                            {
                                // SDK clears Select/Point modes after operationCompleted; restore monitoring.
                                StartSelectionMonitoring();
                            }
                        }
                        break;
                    case "SelectEngineeringSurface":
                        try
                        {
                            // The flag is set before the state is sent, so the page sees selection
                            // as active. Then the current selection is captured immediately.
                            _engineeringSurfaceSelectionActive = true;
                            SendEngineeringSurfaceSelectionState();
                            TryCaptureEngineeringSurfaceSelection(silentIfMissing: true);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "SelectEngineeringSurface failed");
                            SendMessageToast("Инженерия", "warning", new List<string> { "Ошибка выбора перекрытия" });
                        }
                        break;
                    case "ResetEngineeringSurfaceSelection":
                        // Clears the mode flag and resets the chosen floor id to 0 before pushing
                        // the new state. This branch has no inner try, so errors go to the outer
                        // catch.
                        _engineeringSurfaceSelectionActive = false;
                        _selectedEngineeringFloorId = 0;
                        SendEngineeringSurfaceSelectionState();
                        break;
                    case "DebugInspect":
                        try
                        {
                            // On failure, the error message is sent in a DebugInspectResult with
                            // an error field. The empty inner catch keeps a failed send from
                            // reaching the outer catch.
                            var result = BuildDebugInspectData();
                            SendMessage("DebugInspectResult", result);
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn(ex, "DebugInspect failed");
                            try { SendMessage("DebugInspectResult", new { error = ex.Message }); } catch { }
                        }
                        break;
                    // Transfer, merge-cells and reapply follow one pattern: the helper's result is
                    // sent under a fixed reply name, and on failure the same name carries a null
                    // result plus the exception message.
                    case "ApplyTransfer":
                        try
                        {
                            var result = ApplyTransfer(dataToken);
                            SendMessage("TransferResult", result);
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn(ex, "ApplyTransfer failed");
                            try { SendMessage("TransferResult", new { result = (object)null, error = ex.Message }); } catch { }
                        }
                        break;
                    case "ApplyMergeCells":
                        try
                        {
                            var result = ApplyMergeCells(dataToken);
                            SendMessage("MergeCellsResult", result);
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn(ex, "ApplyMergeCells failed");
                            try { SendMessage("MergeCellsResult", new { result = (object)null, error = ex.Message }); } catch { }
                        }
                        break;
                    case "ReapplyParamsToCells":
                        try
                        {
                            var result = ReapplyParamsToCells(dataToken);
                            SendMessage("ReapplyParamsResult", result);
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn(ex, "ReapplyParamsToCells failed");
                            try { SendMessage("ReapplyParamsResult", new { result = (object)null, error = ex.Message }); } catch { }
                        }
                        break;
                    // === Config handlers ===
                    case "SaveParameter":
                        try
                        {
                            var saveObj = dataToken as JObject;
                            if (saveObj != null)
                            {
                                // Path and value are accepted under either capitalisation of the
                                // key. A missing path reaches SaveParameterFromUi as null. No
                                // reply is sent beyond JobDone.
                                var path = saveObj["path"]?.ToString() ?? saveObj["Path"]?.ToString();
                                JToken value = saveObj["value"] ?? saveObj["Value"];
                                SaveParameterFromUi(path, value);
                            }
                        }
                        catch (Exception ex) { _logger.Warn(ex, "SaveParameter handler failed"); }
                        break;
                    case "ResetParameter":
                        try
                        {
                            var resetObj = dataToken as JObject;
                            if (resetObj != null)
                            {
                                var path = resetObj["path"]?.ToString() ?? resetObj["Path"]?.ToString();
                                // The page gets the path and the success flag. Only a successful
                                // reset resends all parameters, so the form picks up the restored
                                // value.
                                bool success = ResetParameterToOriginal(path);
                                SendMessage("ParameterReset", new { path, success });
                                if (success) SendInitialParameters();
                            }
                        }
                        catch (Exception ex) { _logger.Warn(ex, "ResetParameter handler failed"); }
                        break;
                    case "ResetAllParameters":
                        try
                        {
                            // Same pattern as ResetParameter, but for every parameter at once: the
                            // success flag is reported, and parameters are resent only on success.
                            bool success = ResetAllParametersToOriginal();
                            SendMessage("ParametersReset", new { success });
                            if (success) SendInitialParameters();
                        }
                        catch (Exception ex) { _logger.Warn(ex, "ResetAllParameters handler failed"); }
                        break;
                    case "ResetToolConfig":
                        try
                        {
                            // Rebuilds the Generator user config from its seed, with force true.
                            // The result decides whether the snapshot and resend below happen.
                            bool success = Velveren.Common.ToolPackageConventions.ResetUserConfigFromSeed("Generator", force: true);
                            if (success)
                            {
                                // Re-snapshot пользовательского Original.json (зеркало
                                // текущего пользовательского Config.json), иначе
                                // «Сбросить параметр» дальше тянет старые значения из
                                // прошлой настройки вместо свежих дефолтов.
                                var configPath = _config?.ConfigFilePath;
                                var originalPath = GetUserOriginalConfigPath();
                                // The copy is skipped when either path is empty or the config file
                                // does not exist. overwrite true replaces the previous snapshot.
                                if (!string.IsNullOrEmpty(configPath) && !string.IsNullOrEmpty(originalPath)
                                    && System.IO.File.Exists(configPath))
                                {
                                    System.IO.File.Copy(configPath, originalPath, overwrite: true);
                                }
                                // Parameters are resent only after the snapshot is taken, so the
                                // page and the reset baseline both reflect the rebuilt config.
                                SendInitialParameters();
                            }
                            // ToolConfigReset and the auto-hiding toast are sent for both
                            // outcomes, styled as success or warning.
                            SendMessage("ToolConfigReset", new { success });
                            SendMessageToast("Генератор", success ? "success" : "warning",
                                new List<string> { success
                                    ? "Настройки пересозданы из установленных по умолчанию"
                                    : "Не удалось сбросить настройки" }, autohide: true);
                        }
                        catch (Exception ex) { _logger.Warn(ex, "ResetToolConfig handler failed"); }
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "GeneratorWeb message error");
            }
            finally
            {
                // Runs after every branch, including early breaks, handler exceptions, parse
                // failures and unknown names. Errors while sending JobDone are swallowed, so the
                // finally block never throws.
                if (sendJobDone)
                {
                    try
                    {
                        if (jobDoneWebCppRequestId.HasValue)
                        {
                            // The tagged form sends an empty payload addressed to the preview
                            // request id that the Preview branch recorded.
                            SendMessage("JobDone", "", jobDoneWebCppRequestId.Value);
                        }
                        else
                        {
                            // The generic JobDone is used for every message except a Preview that
                            // read a positive completed request id.
                            SendMessageJobDone();
                        }
                    }
                    catch { }
                }
            }
        }
    }
}
