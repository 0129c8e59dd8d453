/*
 * Turns Renga selection changes into auto-preview requests for the panel, and answers selection
 * queries about rooms, levels and walls. StartSelectionMonitoring attaches OnRengaSelectionChanged
 * to a SelectionEventSource. That handler only arms a debounce, which later runs
 * HandleRengaSelectionChangedCore. The core handler picks a branch from the last preview
 * parameters and the current selection, and sends preview work through DispatchAutoPreview.
 * DispatchAutoPreview uses in-flight, queued and reschedule fields so that previews run one at a
 * time on the UI thread. Sticky state in _lastSelectedRoomIds and _lastSelectedLevelId lets an
 * empty selection fall back to the last rooms or level.
 */
using Velveren.Common;
using Velveren.Import.Renga;
using Velveren.Geometry;
using RenteVo.Generator.Extraction;
using RenteVo.Generator.Infrastructure;
using Newtonsoft.Json.Linq;
using NLog;
using Renga;

using System.Diagnostics;
using System.Globalization;

using System.Windows.Forms;

namespace RenteVo.Generator;

/// <summary>
/// WebForm для панели плагина Generator
/// </summary>
public partial class GeneratorWeb : WebForm
{
    /// <summary>
    /// Start monitoring Renga selection changes
    /// API call: app.Selection.AddSelectionChangeHandler
    /// </summary>
    private void StartSelectionMonitoring()
    {
        // Any failure here is only logged, so the panel keeps working but no preview is triggered
        // by selection.
        try
        {
            StopSelectionMonitoring(); // Stop any existing monitoring first

            // With no Renga application or Selection object, no source is created and the handler
            // is never attached.
            if (_rengaApp?.Selection == null)
            {
                _logger.Warn("Cannot start selection monitoring - Renga Selection not available");
                return;
            }

            // The source is stored in a field, and the handler is attached to that instance.
            _selectionEventSource = new SelectionEventSource(_rengaApp.Selection);
            _selectionEventSource.ModelSelectionChanged += OnRengaSelectionChanged;

            _logger.Info("Selection monitoring started - preview will update automatically on room selection");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to start selection monitoring");
        }
    }

    /// <summary>
    /// Event handler for Renga selection changes
    /// Auto-updates preview when rooms are selected in the model
    /// </summary>
    private void OnRengaSelectionChanged(object? sender, EventArgs e)
    {
        // This runs inside the Renga selection callback, so it does only cheap checks. It then
        // hands HandleRengaSelectionChangedCore to the debounce with the gate delay and this form.
        try
        {
            if (_services == null)
                return;
            // A disposed, handle-less or hidden form skips the work. BeginInvoke later in the
            // chain needs a created window handle.
            if (IsDisposed || !IsHandleCreated || !Visible)
                return;

            // The debounce is created on the first event and reused for every later one.
            _rengaSelectionDebounce ??= new RengaSelectionDebounce();
            _rengaSelectionDebounce.Arm(
                RengaSelectionGateDebounceMs,
                HandleRengaSelectionChangedCore,
                this);
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "OnRengaSelectionChanged");
        }
    }

    private void HandleRengaSelectionChangedCore()
    {
        // The same guards are checked again because the form's state may change during the
        // debounce delay. Branch order matters: routes mode returns first, then the COM guard,
        // notifications and the lights auto-fill, and only then the preview decisions.
        try
        {
            if (_services == null)
                return;
            if (IsDisposed || !IsHandleCreated || !Visible)
                return;

            // While routes mode is active, only the connector setup is scheduled and all preview
            // logic below is skipped.
            if (_engineeringRoutesModeActive)
            {
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        ScheduleEngineeringRouteConnectorSetupFromSelection();
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn(ex, "Push route connector on selection failed");
                    }
                }));
                return;
            }

            // If the Renga application can no longer be queried, the handler stops before any
            // model access, including the debug notification.
            if (!RengaComLifecycleGuard.CanQueryRengaApplication(_rengaApp))
                return;

            // Notify the panel about the selection change outside the COM callback.
            BeginInvoke(new Action(() =>
            {
                try { SendMessage("DebugSelectionChanged", new PayloadEvent()); } catch { }
            }));

            // This branch does not return, so the surface capture is queued and the preview
            // decisions below still run for the same selection.
            if (_engineeringSurfaceSelectionActive)
            {
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        TryCaptureEngineeringSurfaceSelection(pushToPanel: true);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn(ex, "Engineering surface selection sync failed");
                    }
                }));
            }

            // The lights setup is pushed only when the selection yields line segments whose level
            // id is positive. Failures are swallowed so the preview logic still runs.
            try
            {
                var lineSegments = _services?.Line3DExtractor?.ExtractLineSegmentsFromSelection(_rengaApp);
                if (lineSegments != null && lineSegments.Count > 0 && _services.Line3DExtractor.GetLevelIdFromLines(lineSegments) > 0)
                {
                    BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            object setup = BuildEngineeringLightsSetup();
                            SendMessage("EngineeringLightsSetup", setup);
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn(ex, "Engineering lights level auto-fill failed");
                        }
                    }));
                }
            }
            catch { }

            // The mode comes from the last preview's parameters. An empty surfacesType defaults to
            // "control", and values are lowercased before comparison.
            var prevParams = _lastPreviewParams?.ToObject<ParamsDto>();
            string surfacesType = string.IsNullOrWhiteSpace(prevParams?.surfacesType) ? "control" : prevParams.surfacesType.ToLowerInvariant();
            string controlType = NormalizeControlType(prevParams?.controlType);
            string laSourceMode = NormalizeLightingAreaSourceMode(prevParams?.laSourceMode);
            // For lighting zones built from selected controls, every selection change re-runs the
            // last preview unchanged, without any room or level checks.
            if (string.Equals(surfacesType, "control", StringComparison.OrdinalIgnoreCase)
                && string.Equals(controlType, "zones", StringComparison.OrdinalIgnoreCase)
                && string.Equals(laSourceMode, "selectedcontrols", StringComparison.OrdinalIgnoreCase))
            {
                DispatchAutoPreview(_lastPreviewParams, "Auto-preview update for lighting zones (selected controls) failed");
                return;
            }
            // The level is read before the floor branch: it appears in that branch's log and
            // drives the non-floor level branch below.
            int? selectedLevelId = GetSelectedLevelId();
            string navigationType = string.IsNullOrWhiteSpace(prevParams?.navigationType)
                ? "room"
                : prevParams.navigationType.ToLowerInvariant();

            // Only location surfaces with floor navigation reach this branch, and every path
            // inside it returns.
            if (string.Equals(surfacesType, "location", StringComparison.OrdinalIgnoreCase)
                && string.Equals(navigationType, "floor", StringComparison.OrdinalIgnoreCase))
            {
                // allowStickyLevel is true, so an empty selection may resolve to the remembered
                // level.
                FloorNavigationTarget? target = GetFloorNavigationTarget(allowStickyLevel: true);
                _logger.Debug(
                    $"FloorSelectionChange floorMode=True surfaces={surfacesType} navigation={navigationType} " +
                    $"selectedLevel={FormatNullableInt(selectedLevelId)} target={target?.Source ?? "null"} " +
                    $"targetLevel={FormatNullableInt(target?.LevelId)} walls={target?.WallIds?.Count ?? 0} " +
                    $"stickyBefore={FormatNullableInt(_lastSelectedLevelId)}");

                // When a Level is selected - regenerate for that level
                if (target != null &&
                    string.Equals(target.Source, "selectedLevel", StringComparison.OrdinalIgnoreCase) &&
                    target.LevelId.HasValue)
                {
                    // The id stored here is what the stickyLevel branch and
                    // GetEffectiveLevelIdForFloor fall back to on a later empty selection.
                    _lastSelectedLevelId = target.LevelId; // Remember for later
                    _logger.Debug($"FloorSelectionChange decision=selectedLevel selectedLevel={target.LevelId.Value} " +
                                 $"stickyAfter={FormatNullableInt(_lastSelectedLevelId)} autoPreview={_lastPreviewParams != null}");
                    DispatchAutoPreview(_lastPreviewParams, "Auto-preview update for Level failed");
                    return;
                }

                // Wall selection → no automatic preview
                if (target != null && target.UsesSelectedWalls)
                {
                    _logger.Debug($"FloorSelectionChange decision=selectedWalls walls={target.WallIds.Count} " +
                                 $"level={FormatNullableInt(target.LevelId)} autoPreview=False");
                    return;
                }

                // When empty selection - use last selected level
                if (target != null &&
                    string.Equals(target.Source, "stickyLevel", StringComparison.OrdinalIgnoreCase) &&
                    target.LevelId.HasValue)
                {
                    _logger.Debug($"FloorSelectionChange decision=stickyLevel stickyLevel={target.LevelId.Value} " +
                                 $"autoPreview={_lastPreviewParams != null}");
                    DispatchAutoPreview(_lastPreviewParams, "Auto-preview update for floor (sticky level) failed");
                    return;
                }

                // Reached when the selection holds no level and no walls, and no sticky level
                // applies, for example when only other objects are selected.
                _logger.Debug("FloorSelectionChange decision=noLevel autoPreview=False");
                return;
            }

            // When level selected (non-floor navigation or other surfaces types) - update preview automatically.
            if (selectedLevelId.HasValue)
            {
                _logger.Debug($"FloorSelectionChange floorMode=False selectedLevel={selectedLevelId.Value} " +
                             $"surfaces={surfacesType} navigation={navigationType} dispatchLevelPreview=True");
                DispatchAutoPreview(_lastPreviewParams, "Auto-preview update for Level failed");
                return;
            }

            // The room path is reached only when no Level object is in the selection.
            int[] currentRoomIds = GetSelectedRoomIdsLightweight();

            if (currentRoomIds.Length == 0)
            {
                // Empty selection — do NOT clear sticky rooms.
                _logger.Info("RoomSelectionAutoPreview skip=emptySelection stickyRooms={0}",
                    FormatIdsForLog(_lastSelectedRoomIds, 12));
                return;
            }

            // Both arrays are sorted, so an element-wise comparison detects a repeat. For example,
            // [12,40] selected twice in a row skips the second callback.
            if (ArraysEqual(currentRoomIds, _lastSelectedRoomIds))
            {
                _logger.Info("RoomSelectionAutoPreview skip=unchanged rooms={0}",
                    FormatIdsForLog(currentRoomIds, 12));
                return;
            }

            // The rooms are stored before the params check, so a room selection made before any
            // preview still becomes the sticky fallback for GetEffectiveRoomIds.
            _lastSelectedRoomIds = currentRoomIds;

            if (_lastPreviewParams == null)
            {
                _logger.Info("RoomSelectionAutoPreview skip=noLastParams rooms={0}",
                    FormatIdsForLog(currentRoomIds, 12));
                return;
            }

            // Cloning keeps forceGeometryRefresh out of _lastPreviewParams, so only this dispatch
            // forces geometry refresh. A non-object token is sent without the flag.
            var roomSelectionData = _lastPreviewParams.DeepClone();
            if (roomSelectionData is JObject roomSelectionObject)
            {
                roomSelectionObject["forceGeometryRefresh"] = true;
            }

            _logger.Info("RoomSelectionAutoPreview dispatch rooms={0} forceGeometryRefresh=true",
                FormatIdsForLog(currentRoomIds, 12));
            DispatchAutoPreview(roomSelectionData, "Auto-preview update failed");
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "Selection change handler error");
        }
    }

    /// <summary>
    /// Coalesces a single pending preview while one is in flight, drains the
    /// queue once the current preview returns, so a new preview never starts
    /// while an earlier one is still running.
    /// </summary>
    private void DispatchAutoPreview(JToken? data, string failureContext)
    {
        // There are three paths. While a preview runs, the request goes to the reschedule slot.
        // While a delegate is queued, the request overwrites the queued slot. Otherwise a new
        // delegate is queued. Each slot keeps only the latest request: three calls during one
        // running preview leave only the third to run afterwards.
        if (data == null)
            return;
        if (IsDisposed || !IsHandleCreated)
            return;

        if (_autoPreviewInFlight)
        {
            _autoPreviewReschedule = true;
            // The data is deep-cloned so that later changes by the caller to the token do not
            // change the stored request.
            _autoPreviewRescheduleData = data.DeepClone();
            _autoPreviewRescheduleContext = failureContext;
            return;
        }

        // Not busy. If something is already Invoke-queued, just overwrite rather
        // than enqueueing another delegate. This collapses many rapid edits
        // (e.g. typing into a field) into one trailing preview.
        if (_autoPreviewQueued)
        {
            _autoPreviewQueuedData = data.DeepClone();
            _autoPreviewQueuedContext = failureContext;
            return;
        }

        // The flag is set before BeginInvoke, so calls made before the delegate runs only replace
        // the queued data.
        _autoPreviewQueued = true;
        _autoPreviewQueuedData = data.DeepClone();
        _autoPreviewQueuedContext = failureContext;

        try
        {
            BeginInvoke(new Action(() =>
            {
                // The queued slot is read and cleared first, so any request arriving after this
                // point gets a fresh queue entry or goes to the reschedule slot.
                _autoPreviewQueued = false;
                JToken? drained = _autoPreviewQueuedData;
                string? drainedCtx = _autoPreviewQueuedContext;
                _autoPreviewQueuedData = null;
                _autoPreviewQueuedContext = null;

                if (IsDisposed || drained == null)
                    return;
                if (!RengaComLifecycleGuard.CanQueryRengaApplication(_rengaApp))
                    return;

                // From here until the finally block, any DispatchAutoPreview call lands in the
                // reschedule slot instead of starting a second preview.
                _autoPreviewInFlight = true;
                int previewRequestId = 0;
                try
                {
                    JToken payload = drained.DeepClone();
                    if (payload is JObject obj)
                    {
                        // The generation counter advances only for object payloads. For example,
                        // generation 7 gives request id 8. A non-object payload keeps id 0 and
                        // ends with SendMessageJobDone.
                        previewRequestId = ++_previewRequestGeneration;
                        obj["previewRequestId"] = previewRequestId;
                        obj["previewSource"] = "selection";
                    }

                    // Tell the panel which previewRequestId + signature we are about to run with.
                    try
                    {
                        // The payload's own previewSignature is used first, and the last request
                        // signature is used when the payload has none.
                        string? startSignature = (payload as JObject)?["previewSignature"]?.Value<string>()
                                                 ?? _lastPreviewRequestSignature;
                        SendMessage("AutoPreviewStarted", new PayloadEvent<int, string?>(previewRequestId, startSignature));
                    }
                    catch
                    {
                        // Advisory UI message only.
                    }

                    try
                    {
                        SendPreview(payload);
                    }
                    finally
                    {
                        // Being in a finally block, JobDone is sent even when SendPreview throws.
                        // The exception then reaches the outer catch and is logged with the
                        // drained context.
                        try
                        {
                            if (previewRequestId > 0)
                            {
                                SendMessage("JobDone", "", previewRequestId);
                            }
                            else
                            {
                                SendMessageJobDone();
                            }
                        }
                        catch
                        {
                            // UI advisory only; preview outcome already reported.
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, drainedCtx ?? failureContext);
                }
                finally
                {
                    // The flag is cleared before the reschedule slot is drained, so the recursive
                    // call below queues a new delegate instead of being parked again.
                    _autoPreviewInFlight = false;
                }

                // Run the request that arrived while the previous preview was in flight.
                if (_autoPreviewReschedule)
                {
                    _autoPreviewReschedule = false;
                    JToken? rescheduleData = _autoPreviewRescheduleData;
                    string? rescheduleCtx = _autoPreviewRescheduleContext;
                    _autoPreviewRescheduleData = null;
                    _autoPreviewRescheduleContext = null;
                    if (rescheduleData != null)
                    {
                        // The recursive call does not run the preview inline. It queues a fresh
                        // BeginInvoke, so the next preview starts after the current message
                        // finishes.
                        DispatchAutoPreview(rescheduleData, rescheduleCtx ?? drainedCtx ?? failureContext);
                    }
                }
            }));
        }
        catch (Exception ex)
        {
            // If BeginInvoke throws, the queued state is reset. Otherwise _autoPreviewQueued would
            // stay true and every later request would only overwrite data that never runs.
            _autoPreviewQueued = false;
            _autoPreviewQueuedData = null;
            _autoPreviewQueuedContext = null;
            _logger.Warn(ex, failureContext ?? "Auto-preview dispatch failed");
        }
    }

    /// <summary>
    /// Lightweight selection snapshot focused on rooms only. Returns the room ids
    /// in stable order so sequential callbacks can be cheaply deduplicated.
    /// </summary>
    private int[] GetSelectedRoomIdsLightweight()
    {
        // Only Room objects are kept, sorted ascending. An empty selection, a missing model or any
        // exception returns an empty array, which the caller treats as an empty selection that
        // keeps the sticky rooms.
        try
        {
            var ids = SelectionHelper.GetSelectedObjectIds(_rengaApp);
            if (ids == null || ids.Count == 0)
                return Array.Empty<int>();

            var model = _rengaApp?.Project?.Model;
            if (model == null)
                return Array.Empty<int>();

            var objects = model.GetObjects();
            var rooms = new List<int>();
            foreach (var id in ids)
            {
                var obj = objects.GetById(id);
                if (obj != null && obj.ObjectType == EntityTypes.Room)
                    rooms.Add(id);
            }

            rooms.Sort();
            return rooms.ToArray();
        }
        catch
        {
            return Array.Empty<int>();
        }
    }

    /// <summary>
    /// Two nulls are equal, and a null never equals a non-null array. The comparison depends on
    /// order, so it relies on inputs already sorted by GetSelectedRoomIdsLightweight.
    /// </summary>
    private bool ArraysEqual(int[]? a, int[]? b)
    {
        if (a == null || b == null)
            return a == b;

        if (a.Length != b.Length)
            return false;

        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
                return false;
        }

        return true;
    }

    /// <summary>
    /// The method logs the time since the previous stage and then advances the caller's marker. For
    /// example, a marker of 120 with 350 elapsed logs deltaMs=230 and sets the marker to 350. A
    /// null stopwatch counts as 0 elapsed.
    /// </summary>
    private void LogTimedDebugStage(Stopwatch? stopwatch, ref long lastStageMs, string scope, string stage, string? details = null)
    {
        long totalMs = stopwatch?.ElapsedMilliseconds ?? 0;
        long deltaMs = totalMs - lastStageMs;
        lastStageMs = totalMs;
        _logger.Debug($"{scope} stage={stage} deltaMs={deltaMs} elapsedMs={totalMs}" +
                     (string.IsNullOrWhiteSpace(details) ? "" : " " + details));
    }

    private static string FormatNullableInt(int? value) =>
        value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "null";

    /// <summary>
    /// The value is formatted with up to three decimals in the invariant culture, for example
    /// 1.23456 becomes "1.235" and 2.0 becomes "2".
    /// </summary>
    private static string FormatDoubleLog(double value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);

    private static string FormatNullableDouble(double? value) =>
        value.HasValue ? FormatDoubleLog(value.Value) : "null";

    /// <summary>
    /// Only maxCount+1 items are taken, which is enough to tell whether more exist without
    /// enumerating the whole sequence. With maxCount 2 and ids 5,6,7,8 the result is "[5,6,...]".
    /// </summary>
    private static string FormatIdsForLog(IEnumerable<int>? ids, int maxCount = 12)
    {
        if (ids == null)
            return "null";

        var materialized = ids.Take(maxCount + 1).ToList();
        if (materialized.Count == 0)
            return "[]";

        var visible = materialized
            .Take(maxCount)
            .Select(id => id.ToString(CultureInfo.InvariantCulture));

        return materialized.Count > maxCount
            ? "[" + string.Join(",", visible) + ",...]"
            : "[" + string.Join(",", visible) + "]";
    }

    /// <summary>
    /// Level, Room and Wall get short names. Any other type falls back to the ObjectType value's
    /// ToString.
    /// </summary>
    private static string FormatObjectTypeForLog(IModelObject? obj)
    {
        if (obj == null)
            return "null";

        if (obj.ObjectType == EntityTypes.Level) return "Level";
        if (obj.ObjectType == EntityTypes.Room) return "Room";
        if (obj.ObjectType == EntityTypes.Wall) return "Wall";
        return obj.ObjectType.ToString();
    }

    /// <summary>
    /// A trace is flagged only with at least one gap warning, at least 8 external curves, some
    /// found boundaries, and found/external below 0.75. For example, 10 curves with 7 found gives
    /// 0.7, which is true, while 8 found gives 0.8, which is false.
    /// </summary>
    private static bool IsFloorBoundaryTraceSuspicious(int externalCurveCount, int foundBoundaryCount, int gapWarningCount)
    {
        if (gapWarningCount <= 0)
            return false;

        if (externalCurveCount < 8 || foundBoundaryCount <= 0)
            return false;

        double ratio = (double)foundBoundaryCount / externalCurveCount;
        return ratio < 0.75;
    }

    /// <summary>
    /// When no room is selected now, the last non-empty room selection is used.
    /// </summary>
    private int[] GetEffectiveRoomIds()
    {
        int[] currentSelection = GetSelectedRoomIdsLightweight();

        // Fall back to the last room selection when no room is selected now.
        return currentSelection.Length > 0
            ? currentSelection
            : _lastSelectedRoomIds ?? Array.Empty<int>();
    }

    /// <summary>
    /// The first Level in selection order wins, even if walls come before it. Otherwise any walls
    /// produce a wall target. The sticky level is used only for an empty selection. A non-empty
    /// selection of other objects returns null, as does any exception.
    /// </summary>
    private FloorNavigationTarget? GetFloorNavigationTarget(bool allowStickyLevel)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            List<int> selectedIds = SelectionHelper.GetSelectedObjectIds(_rengaApp) ?? new List<int>();
            IModelObjectCollection? objects = _rengaApp?.Project?.Model?.GetObjects();
            if (objects == null)
            {
                _logger.Debug($"FloorNavigationTarget selectionCount={selectedIds.Count} result=null reason=modelNull elapsedMs={stopwatch.ElapsedMilliseconds}");
                return null;
            }

            List<int> walls = new();
            List<int> wallLevels = new();
            // The inspected list is capped at 12 entries and is used only for the debug log.
            List<string> inspected = [];
            foreach (int id in selectedIds)
            {
                IModelObject? obj = objects.GetById(id);
                if (inspected.Count < 12)
                    inspected.Add($"{id}:{FormatObjectTypeForLog(obj)}");
                if (obj == null)
                    continue;

                if (obj.ObjectType == EntityTypes.Level)
                {
                    _logger.Debug($"FloorNavigationTarget selectionCount={selectedIds.Count} ids={FormatIdsForLog(selectedIds, 12)} " +
                                 $"inspected=[{string.Join(",", inspected)}] result=selectedLevel level={id} elapsedMs={stopwatch.ElapsedMilliseconds}");
                    return new FloorNavigationTarget
                    {
                        Source = "selectedLevel",
                        LevelId = id,
                        LevelName = TryGetLevelName(id),
                        HasExplicitSelection = selectedIds.Count > 0
                    };
                }

                if (obj.ObjectType == EntityTypes.Wall)
                {
                    walls.Add(id);
                    if (obj is ILevelObject levelObj && levelObj.LevelId > 0)
                        wallLevels.Add(levelObj.LevelId);
                }
            }

            if (walls.Count > 0)
            {
                // The level shared by most selected walls is picked. Ties go to the level seen
                // first, because GroupBy keeps first-occurrence order and the descending sort is
                // stable: [3,5,5] gives 5, and [3,5] gives 3. Walls without a positive level leave
                // the result null.
                int? wallLevelId = wallLevels
                    .GroupBy(v => v)
                    .OrderByDescending(g => g.Count())
                    .Select(g => (int?)g.Key)
                    .FirstOrDefault();
                // Duplicate wall ids are removed before the target is built.
                List<int> distinctWalls = walls.Distinct().ToList();
                _logger.Debug($"FloorNavigationTarget selectionCount={selectedIds.Count} ids={FormatIdsForLog(selectedIds, 12)} " +
                             $"inspected=[{string.Join(",", inspected)}] result=selectedWalls walls={distinctWalls.Count} " +
                             $"level={FormatNullableInt(wallLevelId)} elapsedMs={stopwatch.ElapsedMilliseconds}");
                return new FloorNavigationTarget
                {
                    Source = "selectedWalls",
                    LevelId = wallLevelId,
                    LevelName = wallLevelId.HasValue ? TryGetLevelName(wallLevelId.Value) : "",
                    WallIds = distinctWalls,
                    HasExplicitSelection = selectedIds.Count > 0
                };
            }

            // A sticky target is marked as not coming from an explicit selection.
            if (selectedIds.Count == 0 && allowStickyLevel && _lastSelectedLevelId.HasValue)
            {
                _logger.Debug($"FloorNavigationTarget selectionCount=0 result=stickyLevel level={_lastSelectedLevelId.Value} elapsedMs={stopwatch.ElapsedMilliseconds}");
                return new FloorNavigationTarget
                {
                    Source = "stickyLevel",
                    LevelId = _lastSelectedLevelId,
                    LevelName = TryGetLevelName(_lastSelectedLevelId.Value),
                    HasExplicitSelection = false
                };
            }

            _logger.Debug($"FloorNavigationTarget selectionCount={selectedIds.Count} ids={FormatIdsForLog(selectedIds, 12)} " +
                         $"inspected=[{string.Join(",", inspected)}] result=null elapsedMs={stopwatch.ElapsedMilliseconds}");
            return null;
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, $"FloorNavigationTarget failed elapsedMs={stopwatch.ElapsedMilliseconds}");
            return null;
        }
    }

    /// <summary>
    /// An empty string is returned for a non-positive id, a missing object, a non-Level object, or
    /// any exception.
    /// </summary>
    private string TryGetLevelName(int levelId)
    {
        try
        {
            if (levelId <= 0) return "";
            IModelObjectCollection? objects = _rengaApp?.Project?.Model?.GetObjects();
            IModelObject? obj = objects?.GetById(levelId);
            if (obj is not null && obj.ObjectType == EntityTypes.Level)
                return ((Renga.ILevel)obj).LevelName ?? "";
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Get selected level object ID from Renga selection
    /// </summary>
    private int? GetSelectedLevelId()
    {
        // The method returns the first Level in selection order. It returns null for an empty
        // selection, a missing model, a selection without levels, or an exception.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            List<int> selectedIds = SelectionHelper.GetSelectedObjectIds(_rengaApp);
            if (selectedIds == null || selectedIds.Count == 0)
            {
                _logger.Debug($"FloorLevelSelection selectionCount=0 result=null elapsedMs={stopwatch.ElapsedMilliseconds}");
                return null;
            }

            IModel? model = _rengaApp?.Project?.Model;
            if (model == null)
            {
                _logger.Debug($"FloorLevelSelection selectionCount={selectedIds.Count} ids={FormatIdsForLog(selectedIds, 12)} result=null reason=modelNull elapsedMs={stopwatch.ElapsedMilliseconds}");
                return null;
            }

            IModelObjectCollection objects = model.GetObjects();
            List<string> inspected = [];
            foreach (int id in selectedIds)
            {
                IModelObject? obj = objects.GetById(id);
                if (inspected.Count < 12)
                    inspected.Add($"{id}:{FormatObjectTypeForLog(obj)}");
                if (obj != null && obj.ObjectType == EntityTypes.Level)
                {
                    _logger.Debug($"FloorLevelSelection selectionCount={selectedIds.Count} ids={FormatIdsForLog(selectedIds, 12)} " +
                                 $"inspected=[{string.Join(",", inspected)}] result={id} elapsedMs={stopwatch.ElapsedMilliseconds}");
                    return id;
                }
            }

            _logger.Debug($"FloorLevelSelection selectionCount={selectedIds.Count} ids={FormatIdsForLog(selectedIds, 12)} " +
                         $"inspected=[{string.Join(",", inspected)}] result=null elapsedMs={stopwatch.ElapsedMilliseconds}");
            return null;
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, $"FloorLevelSelection failed elapsedMs={stopwatch.ElapsedMilliseconds}");
            return null;
        }
    }

    /// <summary>
    /// A selected level takes priority over the sticky one. This method reads the sticky value but
    /// never updates it.
    /// </summary>
    private int? GetEffectiveLevelIdForFloor()
    {
        int? selected = GetSelectedLevelId();
        int? result = selected ?? _lastSelectedLevelId;
        _logger.Debug($"FloorEffectiveLevel selected={FormatNullableInt(selected)} sticky={FormatNullableInt(_lastSelectedLevelId)} " +
                     $"result={FormatNullableInt(result)} source={(selected.HasValue ? "selection" : _lastSelectedLevelId.HasValue ? "sticky" : "none")}");
        return result;
    }

    private object BuildDebugInspectData()
    {
        // Only the first selected object is inspected. Failure cases return short message payloads
        // that carry the selection count, and the object id when one is known.
        List<int> selectedIds = SelectionHelper.GetSelectedObjectIds(_rengaApp);
        if (selectedIds == null || selectedIds.Count == 0)
        {
            return new PayloadEvent<int, string>(0, "Выделите объект в Renga");
        }

        IModel? model = _rengaApp?.Project?.Model;
        if (model == null)
        {
            return new PayloadEvent<int, string>(selectedIds.Count, "Модель недоступна");
        }

        IModelObject? modelObject = model.GetObjects().GetById(selectedIds[0]);
        if (modelObject == null)
        {
            return new PayloadEvent<int, int, string>(selectedIds.Count, selectedIds[0], "Объект не найден");
        }

        IModelObject obj = modelObject;
        if (obj == null)
        {
            return new PayloadEvent<int, int, string>(selectedIds.Count, selectedIds[0], "Не IModelObject");
        }

        // Interfaces implemented
        var interfaces = new List<string> { "IModelObject" };
        if (modelObject is ILevelObject) interfaces.Add("ILevelObject");
        if (modelObject is IBaseline2DObject) interfaces.Add("IBaseline2DObject");
        if (modelObject is IEntityWithPorts) interfaces.Add("IEntityWithPorts");

        // Placement3D (for ILevelObject)
        object? placement = null;
        // Placement is reported as the origin and the X, Y and Z axes. If it cannot be read,
        // placement stays null and the rest of the inspection still runs.
        if (modelObject is ILevelObject levelObj)
        {
            try
            {
                IPlacement3D? p3d = levelObj.GetPlacement();
                if (p3d != null)
                {
                    var o = p3d.Origin;
                    var ax = p3d.AxisX;
                    var ay = p3d.AxisY;
                    var az = p3d.AxisZ;
                    placement = new PayloadEvent<PayloadCenter, PayloadCenter, PayloadCenter, PayloadCenter>(
                        new PayloadCenter(o.X, o.Y, o.Z),
                        new PayloadCenter(ax.X, ax.Y, ax.Z),
                        new PayloadCenter(ay.X, ay.Y, ay.Z),
                        new PayloadCenter(az.X, az.Y, az.Z));
                }
            }
            catch { }
        }

        // Parameters - read ALL available parameters
        var parameters = ReadAllParameters(obj);

        // Properties - read ALL available properties
        var properties = ReadAllProperties(obj);

        // Hosted params as fallback
        var hostedParams = ReadHostedParams(obj);

        // The payload fields are, in order: selection count, id, type, type string, name, unique
        // id, interfaces, placement, parameters, properties and hosted parameters.
        return new PayloadInspectedObject<int, int, string, string, string, string, List<string>, object?, List<object>, List<object>, object?>(
            selectedIds.Count,
            obj.Id,
            modelObject.ObjectType.ToString(),
            obj.ObjectTypeS?.ToString() ?? "",
            obj.Name ?? "",
            obj.UniqueId.ToString(),
            interfaces,
            placement,
            parameters,
            properties,
            hostedParams);
    }
}
