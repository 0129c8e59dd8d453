/*
 * Serves the Checks panel's web messages. Handle routes each known message name to a handler
 * method. That method reads the project through Handling.Import, calls PropertyOverrideScanner to
 * list, scan or reset formula-driven property values, and replies through ModulesWeb with JSON
 * messages and warning toasts. Each handler method sends the job-done signal from a finally block.
 * A separate selection watch subscribes to model selection changes and reports the selected object
 * count on the UI thread after a 200 ms debounce. Start, stop and the timer callback share the
 * subscription and timer fields, and the timer field is only swapped under _debounceLock.
 */
using Velveren.Import.Renga;
using Velveren.Interface;
using RenteVo.Modules.Handlers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renga;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RenteVo.Modules.Checks
{
    internal class ChecksHandler : BaseHandler, IModulesMessageHandler
    {
        /// <summary>
        /// Holds the live selection-changed subscription while the watch is on. It is null when the
        /// watch is off, and it is disposed before any replacement.
        /// </summary>
        private IDisposable _selectionSubscription;
        /// <summary>
        /// One-shot debounce timer. Each new selection change replaces it, so a pending push is
        /// reset instead of being queued again.
        /// </summary>
        private Timer _selectionPushTimer;
        private const int SelectionPushDebounceMs = 200;
        /// <summary>
        /// Guards _selectionPushTimer, because the timer callback runs on a thread-pool thread
        /// while scheduling and cancelling run elsewhere.
        /// </summary>
        private readonly object _debounceLock = new();

        public ChecksHandler(ModulesWeb modulesWeb, Modules handling)
            : base(modulesWeb, handling)
        {
        }

        /// <summary>
        /// Must list the same names as the switch in Handle. A name accepted here but missing from
        /// the switch would fall to the default branch and be answered only with job-done.
        /// </summary>
        public bool CanHandle(string messageName)
        {
            return messageName == "Checks.GetFilters"
                || messageName == "Checks.Run"
                || messageName == "Checks.Select"
                || messageName == "Checks.Reset"
                || messageName == "Checks.StartSelectionWatch"
                || messageName == "Checks.StopSelectionWatch";
        }

        public void Handle(JObject messageData)
        {
            try
            {
                // A missing Name gives null, which matches no case and so reaches the default
                // branch.
                string name = messageData["Name"]?.ToString();
                JToken data = messageData["Data"];

                switch (name)
                {
                    case "Checks.GetFilters":
                        HandleGetFilters();
                        break;
                    case "Checks.Run":
                        HandleRun(data);
                        break;
                    case "Checks.Select":
                        HandleSelect(data);
                        break;
                    case "Checks.Reset":
                        HandleReset(data);
                        break;
                    case "Checks.StartSelectionWatch":
                        HandleStartSelectionWatch();
                        break;
                    case "Checks.StopSelectionWatch":
                        HandleStopSelectionWatch();
                        break;
                    // Unknown names still send job-done, so the caller gets its completion signal
                    // even though no work was done.
                    default:
                        Logger.Warn("Unknown message in ChecksHandler: {Name}", name);
                        SendMessageJobDone();
                        break;
                }
            }
            catch (Exception ex)
            {
                HandleError("ChecksHandler", ex, "Ошибка при проверке");
            }
        }

        private void HandleGetFilters()
        {
            try
            {
                // TryGetProject has already shown the reason as a toast, so this branch only
                // exits, and the finally still sends job-done.
                if (!TryGetProject(out var project))
                    return;

                var formulas = PropertyOverrideScanner.BuildFormulaMap(project.PropertyManager);
                SendFilters(formulas);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "HandleGetFilters failed");
                SendError("Ошибка при проверке");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        private void HandleRun(JToken data)
        {
            try
            {
                if (!TryGetProject(out var project))
                {
                    SendResultsError();
                    return;
                }

                // Any scope other than "selection" (case-insensitive) scans every object. A
                // missing scope therefore means the whole model.
                string scope = data?["scope"]?.ToString() ?? "model";
                // A missing, unparsable or empty GUID becomes null, and that null is passed to
                // Scan as the filter value.
                Guid? objectTypeFilter = TryParseGuid(data?["objectTypeId"]?.ToString());
                Guid? propertyFilter = TryParseGuid(data?["propertyId"]?.ToString());
                // An absent or JSON-null resetMatching counts as true, so matching overrides are
                // reset by default.
                bool resetMatching = data?["resetMatching"]?.Value<bool?>() ?? true;

                List<int> objectIds;
                if (string.Equals(scope, "selection", StringComparison.OrdinalIgnoreCase))
                {
                    objectIds = Handling.Import?.GetSelectedObjects() ?? new List<int>();
                    // With selection scope and nothing selected, the client gets both a toast and
                    // an error result, so the panel does not wait for results that never come.
                    if (objectIds.Count == 0)
                    {
                        SendError("Нет выбранных объектов");
                        SendResultsError();
                        return;
                    }
                }
                else
                {
                    objectIds = Handling.GetAllObjectIds() ?? new List<int>();
                }

                var formulas = PropertyOverrideScanner.BuildFormulaMap(project.PropertyManager);
                var scan = PropertyOverrideScanner.Scan(
                    project,
                    objectIds,
                    formulas,
                    objectTypeFilter,
                    propertyFilter,
                    resetMatching);

                // Telemetry is published only after Scan returns. A scan that throws goes to the
                // catch and records no run.
                Telemetry.Publish(Handling.Broker, "Modules", "ChecksRun", "{\"moduleId\":\"Checks\",\"checkId\":\"property-overrides\"}");
                SendResults(scan.Hits, scan.AutoResetCount);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "HandleRun failed");
                SendError("Ошибка при проверке");
                SendResultsError();
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Selects the objects of the chosen result rows in the model. The ids are parsed and
        /// de-duplicated first, and a missing Import or a false result from SelectObject both end
        /// in the same toast.
        /// </summary>
        private void HandleSelect(JToken data)
        {
            try
            {
                var objectIds = ParseObjectIds(data?["objectIds"]);
                if (objectIds.Count == 0)
                {
                    SendError("Нет выбранных строк");
                    return;
                }

                // The short-circuit keeps SelectObject from being called when Import is null.
                if (Handling.Import == null || !Handling.Import.SelectObject(objectIds, true))
                    SendError("Не удалось выделить объекты в модели");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "HandleSelect failed");
                SendError("Не удалось выделить объекты в модели");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Resets the chosen object/property pairs through PropertyOverrideScanner.ApplyReset.
        /// Every exit path sends a ResetResult, using 0/0 on early exits and errors, so the client
        /// always gets one.
        /// </summary>
        private void HandleReset(JToken data)
        {
            try
            {
                if (!TryGetProject(out var project))
                {
                    SendResetResult(0, 0);
                    return;
                }

                var items = ParseResetItems(data?["items"]);
                if (items.Count == 0)
                {
                    SendError("Нет выбранных строк");
                    SendResetResult(0, 0);
                    return;
                }

                var (successCount, failCount) = PropertyOverrideScanner.ApplyReset(project, items);

                // Both counts are zero when ApplyReset processed nothing, so an extra toast is
                // shown. The zero result is still sent after it.
                if (successCount == 0 && failCount == 0)
                    SendError("Ошибка при сбросе значений");

                SendResetResult(successCount, failCount);
                Logger.Info("Checks reset done: success={Success} fail={Fail}", successCount, failCount);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "HandleReset failed");
                SendError("Ошибка при сбросе значений");
                SendResetResult(0, 0);
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        private void HandleStartSelectionWatch()
        {
            try
            {
                // Cancels any pending push and drops the previous subscription first. Calling
                // Start twice therefore never leaves two handlers attached.
                CancelDebouncedSelectionPush();
                _selectionSubscription?.Dispose();
                _selectionSubscription = null;

                var app = Handling.Import;
                if (app != null)
                    _selectionSubscription = app.SubscribeModelSelectionChanged(OnModelSelectionChanged);

                // Pushes the current count right away, so the panel is correct before the first
                // change event arrives.
                PushSelectionState();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Checks: StartSelectionWatch failed");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        private void HandleStopSelectionWatch()
        {
            try
            {
                _selectionSubscription?.Dispose();
                _selectionSubscription = null;
                CancelDebouncedSelectionPush();
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Runs on whatever thread raises the selection event. If a synchronization context is
        /// known, scheduling is posted to it; otherwise the timer is scheduled on the raising
        /// thread.
        /// </summary>
        private void OnModelSelectionChanged(object sender, EventArgs e)
        {
            var sync = ModulesWeb.synchronizationContext;
            if (sync != null)
            {
                sync.Post(_ =>
                {
                    ScheduleDebouncedPushSelectionState();
                }, null);
            }
            else
            {
                ScheduleDebouncedPushSelectionState();
            }
        }

        /// <summary>
        /// Each call disposes the previous timer and starts a new one that fires once. A burst of
        /// changes is therefore merged into one push 200 ms after the last change. Example: changes
        /// at 0, 100 and 150 ms lead to a single push at about 350 ms.
        /// </summary>
        private void ScheduleDebouncedPushSelectionState()
        {
            lock (_debounceLock)
            {
                _selectionPushTimer?.Dispose();
                _selectionPushTimer = new Timer(
                    OnSelectionPushTimerFired,
                    null,
                    SelectionPushDebounceMs,
                    Timeout.Infinite);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It clears the timer under the lock, then hands the push to
        /// the control's UI thread with BeginInvoke.
        /// </summary>
        private void OnSelectionPushTimerFired(object state)
        {
            try
            {
                lock (_debounceLock)
                {
                    _selectionPushTimer?.Dispose();
                    _selectionPushTimer = null;
                }

                // BeginInvoke needs a live window handle, so a disposed control, or one without a
                // handle yet, skips the push.
                if (ModulesWeb == null || ModulesWeb.IsDisposed || !ModulesWeb.IsHandleCreated)
                    return;

                ModulesWeb.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        PushSelectionState();
                    }
                    catch (Exception ex)
                    {
                        // Errors from a background push are only logged at Debug level and send no
                        // toast.
                        Logger.Debug(ex, "Checks: PushSelectionState failed");
                    }
                }));
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Checks: selection push timer");
            }
        }

        private void CancelDebouncedSelectionPush()
        {
            lock (_debounceLock)
            {
                _selectionPushTimer?.Dispose();
                _selectionPushTimer = null;
            }
        }

        /// <summary>
        /// Reports how many objects are selected. If Import or its selection list is null, the
        /// count sent is 0.
        /// </summary>
        private void PushSelectionState()
        {
            if (!CanQueryRengaModel())
                return;

            var count = Handling.Import?.GetSelectedObjects()?.Count ?? 0;
            ModulesWeb.SendMessage("Checks.SelectionInfo", new JObject { ["count"] = count });
        }

        /// <summary>
        /// On failure it shows the reason as a toast and returns false. Callers then send their own
        /// fallback result message.
        /// </summary>
        private bool TryGetProject(out IProject project)
        {
            project = Handling.Import?.GetProject();
            if (project == null)
            {
                SendError("Проект не открыт");
                return false;
            }

            if (!CanQueryRengaModel())
            {
                SendError("Модель Renga ещё не готова — повторите через несколько секунд");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Object types are grouped by id and take the name of their first assignment. Properties
        /// are not grouped: each assignment gives one entry with its objectTypeId, so a property
        /// used by two types is listed twice. Both lists are sorted by name, culture-aware and
        /// ignoring case.
        /// </summary>
        private void SendFilters(IReadOnlyList<FormulaPropertyAssignment> formulas)
        {
            var objectTypes = formulas
                .GroupBy(f => f.ObjectTypeId)
                .Select(g => new CheckFilterOption
                {
                    Id = g.Key.ToString(),
                    Name = g.First().ObjectTypeName
                })
                .OrderBy(o => o.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            var properties = formulas
                .Select(f => new
                {
                    id = f.PropertyId.ToString(),
                    name = f.PropertyName,
                    objectTypeId = f.ObjectTypeId.ToString()
                })
                .OrderBy(o => o.name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            ModulesWeb.SendMessage("Checks.Filters", new JObject
            {
                ["objectTypes"] = JArray.FromObject(objectTypes.Select(o => new { id = o.Id, name = o.Name })),
                ["properties"] = JArray.FromObject(properties)
            });
        }

        /// <summary>
        /// Null names and values are sent as empty strings, so the client always receives strings.
        /// </summary>
        private void SendResults(IReadOnlyList<PropertyOverrideHit> hits, int autoResetCount = 0)
        {
            var hitsJson = hits.Select(h => new JObject
            {
                ["objectId"] = h.ObjectId,
                ["objectTypeId"] = h.ObjectTypeId.ToString(),
                ["objectTypeName"] = h.ObjectTypeName ?? string.Empty,
                ["propertyId"] = h.PropertyId.ToString(),
                ["propertyName"] = h.PropertyName ?? string.Empty,
                ["value"] = h.Value ?? string.Empty
            });

            ModulesWeb.SendMessage("Checks.Results", new JObject
            {
                ["count"] = hits.Count,
                ["hits"] = new JArray(hitsJson),
                ["autoResetCount"] = autoResetCount
            });
        }

        /// <summary>
        /// Has the same shape as a normal result, with error set to true, so the client can read
        /// both the same way.
        /// </summary>
        private void SendResultsError()
        {
            ModulesWeb.SendMessage("Checks.Results", new JObject
            {
                ["error"] = true,
                ["count"] = 0,
                ["hits"] = new JArray(),
                ["autoResetCount"] = 0
            });
        }

        private void SendResetResult(int successCount, int failCount)
        {
            ModulesWeb.SendMessage("Checks.ResetResult", new JObject
            {
                ["successCount"] = successCount,
                ["failCount"] = failCount
            });
        }

        private void SendError(string message)
        {
            ModulesWeb.SendMessageToast("Модули", "warning", new List<string> { message }, true);
        }

        private static Guid? TryParseGuid(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // Guid.Empty is also treated as no value, so it never reaches Scan or a reset item.
            return Guid.TryParse(value, out var id) && id != Guid.Empty ? id : null;
        }

        /// <summary>
        /// Returns positive ids in first-seen order, without duplicates. A token that is not an
        /// array gives an empty list. Example: [5, "x", 5, -1, 7] gives [5, 7], because "x" fails
        /// to convert and is skipped, the second 5 is a duplicate, and -1 is not positive.
        /// </summary>
        private static List<int> ParseObjectIds(JToken token)
        {
            var result = new List<int>();
            if (token is not JArray arr)
                return result;

            var seen = new HashSet<int>();
            foreach (var item in arr)
            {
                int id;
                try
                {
                    id = item.Value<int>();
                }
                catch
                {
                    continue;
                }

                if (id > 0 && seen.Add(id))
                    result.Add(id);
            }

            return result;
        }

        /// <summary>
        /// Keeps only items with a positive objectId and a usable non-empty propertyId, and does
        /// not remove duplicate pairs. Unlike ParseObjectIds, the objectId conversion is not
        /// wrapped in a try, so a non-numeric objectId throws into HandleReset's catch.
        /// </summary>
        private static List<PropertyResetItem> ParseResetItems(JToken token)
        {
            var result = new List<PropertyResetItem>();
            if (token is not JArray arr)
                return result;

            foreach (var item in arr)
            {
                var objectId = item?["objectId"]?.Value<int>() ?? 0;
                var propertyId = TryParseGuid(item?["propertyId"]?.ToString());
                if (objectId <= 0 || propertyId == null)
                    continue;

                result.Add(new PropertyResetItem { ObjectId = objectId, PropertyId = propertyId.Value });
            }

            return result;
        }
    }
}
