/*
 * Schedules, defers and cancels full reloads of the object table, and ties route connect requests
 * from the web page to that reload timing. Reload requests from the connect path, the Renga
 * journal and the fallback timers all go through ScheduleFullReload. It merges them into one
 * pending reload, tracked by _fullReloadPending and _fullReloadReason, with a single WinForms
 * timer. RunScheduledFullReload checks visibility and a Renga COM gate, retrying with growing
 * delays before it loads either the project or the selection. After a successful connect, the
 * reload waits for a JS acknowledgement or a fallback timer, and journal echoes of that own
 * operation are skipped for a short window.
 */
using Velveren.Common;
using Velveren.Geometry;
using Velveren.Import.Renga;
using RenteVo.ObjectManager.Model;
using RenteVo.ObjectManager.Services;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RenteVo.ObjectManager
{
    public partial class ObjectManagerWeb : WebForm
    {
        /// <summary>
        /// Releases both timers and clears the pending and acknowledgement flags. hadPending is
        /// read before CancelScheduledFullReload clears it, so the log shows whether a queued
        /// reload was dropped. Exceptions are logged at debug level and swallowed, so teardown
        /// during handle destruction does not throw.
        /// </summary>
        private void TearDownReloadScheduling(string why)
        {
            try
            {
                bool hadPending = _fullReloadPending;
                CancelScheduledFullReload();
                if (_fullReloadTimer != null)
                {
                    // The handler is detached before Dispose and the field is nulled, so
                    // ArmFullReloadTimer creates and wires a fresh timer if scheduling is used
                    // again.
                    _fullReloadTimer.Tick -= OnFullReloadTimerTick;
                    _fullReloadTimer.Dispose();
                    _fullReloadTimer = null;
                }
                if (_reconnectFallbackTimer != null)
                {
                    _reconnectFallbackTimer.Stop();
                    _reconnectFallbackTimer.Tick -= OnReconnectFallbackTick;
                    _reconnectFallbackTimer.Dispose();
                    _reconnectFallbackTimer = null;
                }
                _reconnectAckPending = false;
                _logger.Info("[OM-perf] reload.teardown why={0} hadPending={1}", why, hadPending);
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "[OM-perf] reload.teardown failed why={0}", why);
            }
        }
        /// <summary>
        /// On hide, a pending reload becomes a stale mark and all timers stop. On show, a stale
        /// mark triggers a reload after 300 ms. Nothing happens once the form is disposed or
        /// disposing.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            try
            {
                if (IsDisposed || Disposing)
                    return;
                if (!Visible)
                {
                    if (_fullReloadPending)
                        _fullReloadStaleWhileHidden = true;
                    CancelScheduledFullReload();
                    // Stopping the fallback and clearing the acknowledgement flag means a hidden
                    // window stops waiting for a JS confirmation. HandleConnectRoute then accepts
                    // new connects again.
                    _reconnectFallbackTimer?.Stop();
                    _reconnectAckPending = false;
                }
                else if (_fullReloadStaleWhileHidden)
                {
                    _fullReloadStaleWhileHidden = false;
                    _logger.Info("[OM-perf] reload.on-show (model changed while hidden)");
                    ScheduleFullReload("shown-stale", 300);
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "[OM-perf] OnVisibleChanged reload bookkeeping failed");
            }
        }

        /// <summary>
        /// Терминальное закрытие окна: таймеры перезагрузки гасятся, чтобы не сработать по закрытому WebView2.
        /// _<br/>
        /// _<br/>
        /// Terminal closing of the window: the reload timers are stopped so they do not fire on the closed WebView2.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            // When the handle is only being recreated, the form lives on and its timers are kept;
            // only final destruction tears scheduling down.
            if (!RecreatingHandle)
                TearDownReloadScheduling("handle-destroyed");
            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// Resets all pending-reload state but leaves _fullReloadStaleWhileHidden untouched, so a
        /// stale mark set while hidden survives the cancel.
        /// </summary>
        private void CancelScheduledFullReload()
        {
            _fullReloadTimer?.Stop();
            _fullReloadPending = false;
            _fullReloadReason = null;
            _fullReloadDeferCount = 0;
        }

        /// <summary>
        /// Пред-гейт: пока COM-сессия Renga недоступна или идёт операция проекта, full reload откладывается.
        /// _<br/>
        /// _<br/>
        /// Pre-gate: while the Renga COM session is unavailable or a project operation is in progress, full reload is deferred.
        /// </summary>
        private bool CanRunFullReloadNow(out string why)
        {
            why = null;
            var imp = _handling?.import;
            // With no import object, or no guard, there is nothing to wait for, so the reload may
            // run at once.
            if (imp == null)
                return true;
            try
            {
                var guard = imp.ComGuard;
                if (guard == null)
                    return true;
                if (guard.CanQueryModel())
                    return true;
                // When the model cannot be queried, the cause is checked in order: lifecycle not
                // ready, then no open project (which lets the reload run), then an active project
                // operation versus a plain COM gate. The why text only feeds the caller's logs.
                if (!RengaComLifecycleGuard.IsLifecycleReady())
                {
                    why = "lifecycle";
                    return false;
                }
                if (!imp.HasProject())
                    return true;
                why = imp.IsProjectOperationActive() ? "active-operation" : "com-gate";
                return false;
            }
            catch (Exception ex)
            {
                // A throwing check is treated as "gate-error" and defers the reload, so repeated
                // failures end at the give-up limit.
                _logger.Debug(ex, "[OM-perf] reload gate check failed");
                why = "gate-error";
                return false;
            }
        }
        /// <summary>
        /// Runs the pending reload on the UI thread. A timer tick or a queued BeginInvoke that
        /// arrives after cancellation exits early, because _fullReloadPending is already false.
        /// </summary>
        private void RunScheduledFullReload()
        {
            _fullReloadTimer?.Stop();
            if (!_fullReloadPending)
                return;
            if (IsDisposed || Disposing)
            {
                CancelScheduledFullReload();
                _logger.Info("[OM-perf] reload.skip closed");
                return;
            }
            // A hidden window never reloads; the work passes to OnVisibleChanged through the stale
            // mark.
            if (!Visible)
            {
                _fullReloadStaleWhileHidden = true;
                _logger.Info("[OM-perf] reload.skip hidden reason={0} (reload on show)", _fullReloadReason);
                CancelScheduledFullReload();
                return;
            }
            if (!CanRunFullReloadNow(out string deferWhy))
            {
                // After ReloadDeferMaxAttempts deferrals the reload is dropped with a warning
                // instead of being retried without end.
                if (_fullReloadDeferCount >= ReloadDeferMaxAttempts)
                {
                    _logger.Warn("[OM-perf] reload.giveup reason={0} why={1} attempts={2} waitedMs={3}",
                        _fullReloadReason, deferWhy, _fullReloadDeferCount, _fullReloadWatch.ElapsedMilliseconds);
                    CancelScheduledFullReload();
                    return;
                }
                _fullReloadDeferCount++;
                // The delay grows by 50 ms per attempt and is capped at ReloadDeferMaxMs. Attempt
                // 1 waits ReloadDeferMinMs, attempt 3 waits ReloadDeferMinMs + 100, and so on
                // until the cap.
                int next = Math.Min(ReloadDeferMaxMs, ReloadDeferMinMs + 50 * (_fullReloadDeferCount - 1));
                // Only the first and every tenth deferral log at info level, so a long wait writes
                // few info lines.
                if (_fullReloadDeferCount == 1 || _fullReloadDeferCount % 10 == 0)
                    _logger.Info("[OM-perf] reload.deferred reason={0} why={1} attempt={2} nextMs={3}",
                        _fullReloadReason, deferWhy, _fullReloadDeferCount, next);
                else
                    _logger.Debug("[OM-perf] reload.deferred reason={0} why={1} attempt={2} nextMs={3}",
                        _fullReloadReason, deferWhy, _fullReloadDeferCount, next);
                ArmFullReloadTimer(next);
                return;
            }
            // State is cleared before the load runs. A ScheduleFullReload call made during the
            // load therefore starts a new pending reload instead of merging into this one.
            var reason = _fullReloadReason;
            int deferWaited = _fullReloadDeferCount;
            _fullReloadReason = null;
            _fullReloadPending = false;
            _fullReloadDeferCount = 0;
            _fullReloadStaleWhileHidden = false;
            _logger.Info("[OM-perf] reload.start reason={0} queuedMs={1} deferred={2} scope={3}",
                reason, _fullReloadWatch.ElapsedMilliseconds, deferWaited,
                _tableScopeProject ? "project" : "selection");
            try
            {
                // Project scope loads meshes for the whole project; otherwise the reload goes
                // through _handling.SelectionAction with both arguments null.
                if (_tableScopeProject)
                    LoadProjectMeshesToTable();
                else
                    _handling.SelectionAction(null, null);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[OM-perf] reload failed reason={0}", reason);
            }
            _logger.Info("[OM-perf] reload.done reason={0} totalMs={1}", reason, _fullReloadWatch.ElapsedMilliseconds);
        }

        #region Connect/Break

        /// <summary>
        /// Reads a connect request from the page, asks _handling to create the route in Renga and
        /// reports the outcome to JS by message. Returns false, with a user message in
        /// resultMessage, on failure. Returns true on success or when a loop confirmation was sent
        /// instead.
        /// </summary>
        private bool HandleConnectRoute(object data, List<string> resultMessage)
        {
            // Accepts a JToken or any object Json.NET can serialize; anything that is not a JSON
            // object fails here.
            var obj = (data as JToken ?? (data == null ? null : JToken.FromObject(data))) as JObject;
            if (obj == null)
            {
                resultMessage.Add("Не удалось прочитать соединение.");
                return false;
            }
            // Missing ids default to 0, ports to -1, startIsSource to true and breakRouteId to 0;
            // ConnectRoute receives these values as they are.
            var fromId = obj.Value<int?>("fromId") ?? 0;
            var fromPort = obj.Value<int?>("fromPort") ?? -1;
            var toId = obj.Value<int?>("toId") ?? 0;
            var toPort = obj.Value<int?>("toPort") ?? -1;
            var startIsSource = obj.Value<bool?>("startIsSource") ?? true;
            var tempId = obj.Value<string>("tempId");
            int breakBeforeRouteId = obj.Value<int?>("breakRouteId") ?? 0;

            // While an earlier connect still awaits its JS acknowledgement, a new one is rejected.
            // The page gets RouteConnectFailed with its tempId, and an immediate reload is
            // scheduled.
            if (_reconnectAckPending)
            {
                _logger.Info("[OM-perf] connect.busy from={0}:{1} to={2}:{3}", fromId, fromPort, toId, toPort);
                resultMessage.Add("Подождите: предыдущее соединение ещё применяется.");
                SendMessage("RouteConnectFailed", new
                {
                    tempId = tempId
                });
                ScheduleFullReload("connect-busy");
                return false;
            }

            var watch = Stopwatch.StartNew();
            if (!_handling.ConnectRoute(fromId, fromPort, toId, toPort, startIsSource,
                out var newRouteId, out var replacedRouteId, out var error, breakBeforeRouteId))
            {
                // If ConnectRoute fails while RouteReconnect.LastLoopRouteId is positive,
                // SendLoopConfirm gets the error and the request fields. When it returns true, the
                // method reports success with no failure message and no reload.
                if (RouteReconnect.LastLoopRouteId > 0
                    && SendLoopConfirm(error, new JObject
                    {
                        ["kind"] = "connect",
                        ["tempId"] = tempId,
                        ["fromId"] = fromId,
                        ["fromPort"] = fromPort,
                        ["toId"] = toId,
                        ["toPort"] = toPort,
                        ["startIsSource"] = startIsSource
                    }))
                {
                    return true;
                }
                _logger.Info("[OM-perf] connect.failed from={0}:{1} to={2}:{3} error={4}",
                    fromId, fromPort, toId, toPort, error);
                // An empty error text falls back to a generic message.
                resultMessage.Add(string.IsNullOrWhiteSpace(error) ? "Не удалось создать трассу." : error);
                SendMessage("RouteConnectFailed", new
                {
                    tempId = tempId
                });
                ScheduleFullReload("connect-failed");
                return false;
            }

            _logger.Info("[OM-perf] connect.renga from={0}:{1} to={2}:{3} newRouteId={4} replaced={5} ms={6}",
                fromId, fromPort, toId, toPort, newRouteId, replacedRouteId, watch.ElapsedMilliseconds);
            // commitMs tells the page how long the Renga call took.
            SendMessage("RouteConnected", new { tempId, newRouteId, replacedRouteId, commitMs = watch.ElapsedMilliseconds });
            resultMessage.Add(replacedRouteId > 0 ? "Подключение заменено." : "Трасса создана.");

            // Port cache entries for both endpoints and both routes are removed; zero ids are
            // skipped by InvalidatePortCache, so replacedRouteId 0 has no effect there. Then the
            // same one-shot keep flags are set as on the journal path.
            InvalidatePortCache(fromId, toId, newRouteId, replacedRouteId);
            _keepPortCacheOnce = true;
            _keepMembersCacheOnce = true;
            _routeMembersCache.Remove(replacedRouteId);
            _routeMembersCache.Remove(newRouteId);
            // JS applyConnectMutation принял localState без SelectionAction — reload только по ACK applied.
            _reconnectAckPending = true;
            // The acknowledgement flag blocks journal reloads and new connects. MarkOwnStructureOp
            // opens a 3-second echo window, and the fallback timer reloads if JS never
            // acknowledges.
            MarkOwnStructureOp();
            StartReconnectFallbackTimer();
            return true;
        }

        /// <summary>
        /// Изменение структуры модели Renga из журнала: полная перезагрузка с дебаунсом; эхо своей операции пропускается.
        /// _<br/>
        /// _<br/>
        /// Structure change of the Renga model from the journal: debounced full reload; the echo of an own operation is skipped.
        /// </summary>
        internal void OnJournalStructureChanged(int created, int removed)
        {
            // Journal notifications may arrive on another thread; they are marshaled to the UI
            // thread with BeginInvoke, and marshaling failures are ignored.
            if (IsDisposed)
                return;
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(new Action(() => OnJournalStructureChanged(created, removed)));
                }
                catch { }
                return;
            }

            _logger.Info("[OM-perf] journal.structure created={0} removed={1} ackPending={2}", created, removed, _reconnectAckPending);
            // While a connect awaits acknowledgement, the journal event is dropped, because the
            // acknowledgement or the fallback timer will reload.
            if (_reconnectAckPending)
                return;
            // Эхо своей операции: перезагрузка уже запущена (окно ограничено таймаутом).
            if (_ownOpReloaded && DateTime.UtcNow < _ownStructOpUntil)
            {
                _logger.Info("[OM-perf] journal.skip own-op echo created={0} removed={1}", created, removed);
                return;
            }

            // Journal reloads are debounced by JournalReloadDebounceMs, so a burst of changes
            // turns into one reload.
            _keepPortCacheOnce = true;
            _keepMembersCacheOnce = true;
            ScheduleFullReload("journal", JournalReloadDebounceMs);
        }

        /// <summary>
        /// A connect at time T skips journal structure events until T+3 s, but only after the
        /// acknowledgement or fallback has set _ownOpReloaded. Before that, _reconnectAckPending
        /// does the blocking.
        /// </summary>
        private void MarkOwnStructureOp()
        {
            _ownStructOpUntil = DateTime.UtcNow.AddMilliseconds(3000);
            _ownOpReloaded = false;
        }

        /// <summary>
        /// The timer is created once with interval JournalReloadDebounceCapMs and restarted on each
        /// connect. Removing the handler before adding it keeps exactly one subscription.
        /// </summary>
        private void StartReconnectFallbackTimer()
        {
            if (_reconnectFallbackTimer == null)
            {
                _reconnectFallbackTimer = new System.Windows.Forms.Timer { Interval = JournalReloadDebounceCapMs };
            }
            _reconnectFallbackTimer.Stop();
            _reconnectFallbackTimer.Tick -= OnReconnectFallbackTick;
            _reconnectFallbackTimer.Tick += OnReconnectFallbackTick;
            _reconnectFallbackTimer.Start();
        }

        /// <summary>
        /// Fires when JS has not acknowledged within the interval. It does nothing if
        /// HandleReconnectApplied already cleared the flag. It marks the reload as own, so journal
        /// echoes for the rest of the window are skipped.
        /// </summary>
        private void OnReconnectFallbackTick(object sender, EventArgs e)
        {
            _reconnectFallbackTimer?.Stop();
            if (!_reconnectAckPending)
                return;
            _reconnectAckPending = false;
            _logger.Info("[OM-perf] reconnect.ack timeout - reload by timer");
            _ownOpReloaded = true;
            ScheduleFullReload("reconnect-timer", 0);
        }

        /// <summary>
        /// JS подтвердил отрисовку подключения — запускается полная перезагрузка.
        /// _<br/>
        /// _<br/>
        /// JS confirmed that the connection was painted — a full reload is started.
        /// </summary>
        private void HandleReconnectApplied()
        {
            // Stopping the fallback first prevents a second reload from the timer. A late or
            // repeated acknowledgement with no pending flag is ignored.
            _reconnectFallbackTimer?.Stop();
            if (!_reconnectAckPending)
                return;
            _reconnectAckPending = false;
            _logger.Info("[OM-perf] reconnect.ack ui painted - reload");
            _ownOpReloaded = true;
            ScheduleFullReload("reconnect", 0);
        }

        /// <summary>
        /// Ids of zero or below are skipped.
        /// </summary>
        private void InvalidatePortCache(params int[] ids)
        {
            foreach (var id in ids)
                if (id > 0)
                    _graphPortCache.Remove(id);
        }

        /// <summary>
        /// debounceMs = 0 → перезагрузка ставится в очередь через BeginInvoke; иначе взводится таймер,
        /// повторные вызовы склеиваются в одну перезагрузку.
        /// _<br/>
        /// _<br/>
        /// debounceMs = 0 → the reload is queued via BeginInvoke; otherwise the timer is armed,
        /// repeated calls are coalesced into one reload.
        /// </summary>
        private void ScheduleFullReload(string reason, int debounceMs = 0)
        {
            // Calls from other threads re-enter this method on the UI thread through BeginInvoke.
            if (IsDisposed || Disposing)
            {
                _logger.Info("[OM-perf] reload.skip closed reason={0}", reason);
                return;
            }
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(() => ScheduleFullReload(reason, debounceMs))); }
                catch (Exception ex) { _logger.Debug(ex, "[OM-perf] reload.schedule marshal failed reason={0}", reason); }
                return;
            }
            // Cancelling here also drops any reload that was already pending; it reruns on show.
            if (!Visible)
            {
                // Таб скрыт — перезагрузка откладывается до следующего показа.
                _fullReloadStaleWhileHidden = true;
                CancelScheduledFullReload();
                _logger.Info("[OM-perf] reload.skip hidden reason={0} (reload on show)", reason);
                return;
            }
            // Reasons build up across merged calls; "journal" followed by "connect-failed" gives
            // "journal+connect-failed" in the start log.
            _fullReloadReason = string.IsNullOrEmpty(_fullReloadReason)
                ? reason
                : _fullReloadReason + "+" + reason;
            if (_fullReloadPending)
            {
                // Сдвигать таймер — только пока задержка свежая и не превышен кап дебаунса.
                if (debounceMs > 0 && _fullReloadDeferCount == 0)
                {
                    // The timer is pushed back only while it is running and less than
                    // JournalReloadDebounceCapMs has passed since scheduling. A steady stream of
                    // journal events thus cannot delay the reload past that cap. After deferral
                    // has begun, or when debounceMs is 0, the schedule stands.
                    if ((_fullReloadTimer?.Enabled ?? false)
                        && _fullReloadWatch.ElapsedMilliseconds < JournalReloadDebounceCapMs)
                        ArmFullReloadTimer(debounceMs);
                }
                _logger.Debug("[OM-perf] reload.coalesced reason={0}", reason);
                return;
            }
            // Restarting the watch here makes queuedMs and totalMs count from the first request of
            // the batch.
            _fullReloadPending = true;
            _fullReloadDeferCount = 0;
            _fullReloadWatch.Restart();
            _logger.Info("[OM-perf] reload.scheduled reason={0} debounceMs={1}", reason, debounceMs);
            if (debounceMs > 0)
            {
                ArmFullReloadTimer(debounceMs);
                return;
            }
            // If BeginInvoke throws, the reload is retried by the timer after 300 ms.
            try
            {
                BeginInvoke(new Action(RunScheduledFullReload));
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "[OM-perf] reload.schedule failed - retry by timer");
                ArmFullReloadTimer(300);
            }
        }

        /// <summary>
        /// Singleton-таймер на дочернем WebForm: одновременно ожидает одна перезагрузка.
        /// _<br/>
        /// _<br/>
        /// Singleton timer on a child WebForm: only one reload waits at a time.
        /// </summary>
        private void ArmFullReloadTimer(int ms)
        {
            // Interval is held to at least 1 ms, since a WinForms Timer rejects 0; a new call
            // replaces any earlier delay.
            if (_fullReloadTimer == null)
            {
                _fullReloadTimer = new System.Windows.Forms.Timer();
                _fullReloadTimer.Tick += OnFullReloadTimerTick;
            }
            _fullReloadTimer.Stop();
            _fullReloadTimer.Interval = Math.Max(1, ms);
            _fullReloadTimer.Start();
        }

        /// <summary>
        /// Stops before running, so the repeating WinForms timer fires once per arming;
        /// RunScheduledFullReload may arm it again.
        /// </summary>
        private void OnFullReloadTimerTick(object sender, EventArgs e)
        {
            _fullReloadTimer?.Stop();
            RunScheduledFullReload();
        }

        #endregion
    }
}
