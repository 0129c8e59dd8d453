/*
 * Bridges the web UI's Z reset messages to ResetZService and keeps the UI's picture of the current
 * selection's heights up to date. Handle dispatches four message names. A reset reads the selected
 * ids, runs the service, sends a detailed result message plus a toast, then republishes the
 * selection state. Selection watching subscribes to Renga's selection-changed event and posts each
 * event to ModulesWeb's synchronization context. It then debounces through a one-shot timer whose
 * pool-thread callback hops back to the control's thread via BeginInvoke before PushSelectionState
 * reads the model. The subscription and the timer are shared state, and a lock guards the timer
 * field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using RenteVo.Modules.Handlers;
using Newtonsoft.Json.Linq;
using Renga;

namespace RenteVo.Modules.ResetZ
{
    /// <summary>
    /// Проверка выделения и сброс Z (высоты) у выделенных объектов модели.
    /// </summary>
    internal class ResetZHandler : BaseHandler, IModulesMessageHandler
    {
        /// <summary>
        /// Disposable returned by SubscribeModelSelectionChanged; disposing it ends watching, and
        /// it is null while nothing is subscribed.
        /// </summary>
        private IDisposable _selectionSubscription;
        /// <summary>
        /// One-shot timer recreated on every selection event; null when no push is pending.
        /// </summary>
        private System.Threading.Timer _selectionPushTimer;
        // Дебаунс пересчёта: во время перетаскивания выделения Renga шлёт события постоянно.
        // 200 мс достаточно, чтобы список обновился сразу после отпускания мыши.
        private const int SelectionPushDebounceMs = 200;
        /// <summary>
        /// Guards _selectionPushTimer, which is replaced from the scheduling side and cleared from
        /// the timer's own pool-thread callback.
        /// </summary>
        private readonly object _debounceLock = new object();

        public ResetZHandler(ModulesWeb modulesWeb, Modules handling) : base(modulesWeb, handling)
        {
        }

        /// <summary>
        /// Must accept exactly the names Handle switches on; a name accepted here but missing from
        /// that switch falls into its default branch, which only logs and signals job done.
        /// </summary>
        public bool CanHandle(string messageName)
        {
            switch (messageName)
            {
                case "ResetZ.StartSelectionWatch":
                case "ResetZ.StopSelectionWatch":
                case "ResetZ.GetSelectionZ":
                case "ResetZ.Reset":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Each branch ends in SendMessageJobDone, either in the called method's finally or inline,
        /// so the UI is released even when a step returns early; an exception that still escapes a
        /// branch reaches HandleError.
        /// </summary>
        public void Handle(JObject messageData)
        {
            try
            {
                string name = messageData["Name"]?.ToString();
                switch (name)
                {
                    case "ResetZ.StartSelectionWatch":
                        HandleStartSelectionWatch();
                        break;
                    case "ResetZ.StopSelectionWatch":
                        HandleStopSelectionWatch();
                        break;
                    case "ResetZ.GetSelectionZ":
                        // This message has no handler method of its own, so the finally here sends
                        // job done even when reading the model throws.
                        try { PushSelectionState(); } finally { SendMessageJobDone(); }
                        break;
                    case "ResetZ.Reset":
                        HandleReset();
                        break;
                    default:
                        Logger.Warn("Unknown message in ResetZHandler: {Name}", name);
                        SendMessageJobDone();
                        break;
                }
            }
            catch (Exception ex)
            {
                HandleError("ResetZHandler", ex, "Ошибка при сбросе Z");
            }
        }

        /// <summary>
        /// Early returns inside the try still pass through the finally, so the UI always gets job
        /// done exactly once. Toast choice, for example: Moved 3 and AlreadyZero 2 with nothing
        /// skipped gives a success toast "Z сброшен: 3, уже 0: 2"; one skipped entry turns it into
        /// a warning instead.
        /// </summary>
        private void HandleReset()
        {
            try
            {
                // TryGetProject has already shown its own toast when it returns false.
                if (!TryGetProject(out var project)) return;

                // A missing Import and an empty selection both become an empty list and end in the
                // same "no selection" toast.
                var ids = Handling.Import?.GetSelectedObjects() ?? new List<int>();
                if (ids.Count == 0)
                {
                    SendWarning("Нет выделенных объектов");
                    return;
                }

                var result = ResetZService.ResetZ(project, ids);

                // Детальный результат — отдельным сообщением для JS.
                ModulesWeb.SendMessage("ResetZ.ResetResult", new JObject
                {
                    ["success"] = result.Success,
                    ["error"] = result.Error,
                    ["requested"] = result.Requested,
                    ["moved"] = result.Moved,
                    ["alreadyZero"] = result.AlreadyZero,
                    ["skipped"] = new JArray(result.Skipped),
                    ["warnings"] = new JArray(result.Warnings)
                });

                // The detailed message is sent before the toast, whatever the outcome, so the page
                // receives counts and reasons even on failure.
                if (!result.Success)
                {
                    SendWarning(result.Error ?? "Ошибка при сбросе Z");
                }
                else if (result.Skipped.Count > 0 || result.Warnings.Count > 0)
                {
                    SendWarning($"Сброшено: {result.Moved}, пропущено: {result.Skipped.Count}");
                }
                else
                {
                    SendSuccess($"Z сброшен: {result.Moved}" + (result.AlreadyZero > 0 ? $", уже 0: {result.AlreadyZero}" : ""));
                }

                // Republishes so the page shows the new heights; because it runs inside the try, a
                // failure here is logged and toasted as a reset error even though the model change
                // was already applied.
                PushSelectionState();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ResetZ: HandleReset failed");
                SendWarning("Ошибка при сбросе Z");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Cancelling a pending push and disposing the old subscription first means a repeated
        /// start leaves a single subscription rather than two handlers.
        /// </summary>
        private void HandleStartSelectionWatch()
        {
            try
            {
                // Повторный StartSelectionWatch сначала снимает прежнюю подписку.
                CancelDebouncedSelectionPush();
                _selectionSubscription?.Dispose();
                _selectionSubscription = null;

                var app = Handling.Import;
                // Without Import nothing subscribes, but the current state is still pushed below.
                if (app != null)
                    _selectionSubscription = app.SubscribeModelSelectionChanged(OnModelSelectionChanged);

                // Immediate push so the page has data before the first selection change arrives.
                PushSelectionState();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "ResetZ: StartSelectionWatch failed");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// There is no catch here: an exception from Dispose propagates to Handle's catch after the
        /// finally has already sent job done.
        /// </summary>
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
        /// Scheduling is posted to ModulesWeb's synchronization context when one exists; otherwise
        /// the timer is restarted directly on the raising thread.
        /// </summary>
        private void OnModelSelectionChanged(object sender, EventArgs e)
        {
            var sync = ModulesWeb.synchronizationContext;
            if (sync != null)
                sync.Post(_ => ScheduleDebouncedPushSelectionState(), null);
            else
                ScheduleDebouncedPushSelectionState();
        }

        /// <summary>
        /// Each call disposes the pending timer and starts a fresh one due after
        /// SelectionPushDebounceMs with no period, so only the last event of a burst fires; events
        /// at 0, 100 and 250 ms give a single push at about 450 ms.
        /// </summary>
        private void ScheduleDebouncedPushSelectionState()
        {
            lock (_debounceLock)
            {
                _selectionPushTimer?.Dispose();
                _selectionPushTimer = new System.Threading.Timer(OnSelectionPushTimerFired, null, SelectionPushDebounceMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Runs on a thread pool thread. It clears the timer field, skips when the control is
        /// disposed or has no handle (BeginInvoke needs one), then queues the push on the control's
        /// thread, where failures are only logged at debug level.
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
                        Logger.Debug(ex, "ResetZ: PushSelectionState failed");
                    }
                }));
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "ResetZ: selection push timer");
            }
        }

        /// <summary>
        /// Shared by start and stop so that neither leaves a timer that would push after watching
        /// has changed.
        /// </summary>
        private void CancelDebouncedSelectionPush()
        {
            lock (_debounceLock)
            {
                _selectionPushTimer?.Dispose();
                _selectionPushTimer = null;
            }
        }

        /// <summary>
        /// Payload example: three selected ids, one of which is a level, give count 3, resettable 2
        /// and skipped 1. The local and global summaries cover only the two resettable objects.
        /// Count is the raw selection size, while the other counts come from ReadZ's deduplicated
        /// list. Z values are rounded to two decimals, and missing ones are sent as JSON null.
        /// </summary>
        private void PushSelectionState()
        {
            // Returns silently with no message when the model cannot be queried, unlike
            // TryGetProject, which shows a toast.
            if (!CanQueryRengaModel()) return;

            var project = Handling.Import?.GetProject();
            var ids = Handling.Import?.GetSelectedObjects() ?? new List<int>();
            var infos = project == null ? new List<ZObjectInfo>() : ResetZService.ReadZ(project, ids);

            // CanReset needs a non-None Kind, and ReadOne sets Kind only after filling both LocalZ
            // and GlobalZ, so the .Value reads below only touch filled values.
            var resettable = infos.Where(i => i.CanReset).ToList();

            var payload = new JObject
            {
                ["count"] = ids.Count,
                ["resettable"] = resettable.Count,
                ["skipped"] = infos.Count - resettable.Count,
                ["local"] = Aggregate(resettable.Select(i => i.LocalZ.Value)),
                ["global"] = Aggregate(resettable.Select(i => i.GlobalZ.Value)),
                ["items"] = new JArray(infos.Select(i => new JObject
                {
                    ["id"] = i.Id,
                    ["name"] = i.Name ?? "",
                    ["kind"] = i.Kind.ToString(),
                    ["localZ"] = i.LocalZ.HasValue ? (JToken)Math.Round(i.LocalZ.Value, 2) : JValue.CreateNull(),
                    ["globalZ"] = i.GlobalZ.HasValue ? (JToken)Math.Round(i.GlobalZ.Value, 2) : JValue.CreateNull(),
                    ["canReset"] = i.CanReset,
                    ["skipReason"] = i.SkipReason ?? ""
                }))
            };
            ModulesWeb.SendMessage("ResetZ.SelectionZ", payload);
        }

        /// <summary>Сводка по выделению: одно общее значение или диапазон min..max.</summary>
        private static JObject Aggregate(IEnumerable<double> values)
        {
            // "value" is the first element, not an average; for example 120.0 and 80.5 give same
            // false, value 120, min 80.5 and max 120. An empty input carries only the empty flag.
            var list = values.ToList();
            if (list.Count == 0)
                return new JObject { ["empty"] = true };

            double min = list.Min();
            double max = list.Max();
            return new JObject
            {
                ["empty"] = false,
                ["same"] = Math.Abs(max - min) < ResetZConstants.Z_TOLERANCE_MM,
                ["value"] = Math.Round(list[0], 2),
                ["min"] = Math.Round(min, 2),
                ["max"] = Math.Round(max, 2)
            };
        }

        /// <summary>
        /// The project is checked first, so with no open project the user sees that message rather
        /// than the readiness one.
        /// </summary>
        private bool TryGetProject(out IProject project)
        {
            project = Handling.Import?.GetProject();
            if (project == null)
            {
                SendWarning("Проект не открыт");
                return false;
            }

            if (!CanQueryRengaModel())
            {
                SendWarning("Модель Renga ещё не готова — повторите после загрузки проекта");
                return false;
            }

            return true;
        }

        // Simple toast on the "Модули" tab
        private void SendWarning(string message)
        {
            var errors = new List<string> { message };
            ModulesWeb.SendMessageToast("Модули", "warning", errors);
        }
    }
}
