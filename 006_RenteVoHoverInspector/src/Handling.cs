/*
 * Shows a floating tooltip with chosen properties of one selected Renga model object, gated by the
 * hover settings and the active view type. Broker messages and project lifecycle callbacks call
 * Refresh, which under _stateLock either creates the cursor watcher and the model-selection
 * subscription or tears both down. A selection change hides any tooltip and arms a debounce whose
 * callback is posted to the captured UI context; that handler reads the properties through
 * PropertyReader, shows the popup at the cursor and arms the watcher, whose events hide it again.
 * Dispose sets _disposing first, then detaches and closes the popup.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Velveren.Common;
using Velveren.Import;
using Velveren.Import.Renga;
using Velveren.Interface;
using NLog;
using M = Renga.ViewType;
using Message = Velveren.Interface.Message;

namespace RenteVo.HoverInspector
{
    public sealed partial class Handling : IBrokerClient, IDisposable, IRengaProjectLifecycleListener
    {
        private IMessageBroker _broker;
        private Action<Message> _settingsHandler;
        private Action<Message> _viewHandler;
        private IDisposable _lifecycleSubscription;
        /// <summary>
        /// Set first thing in Dispose and read by Refresh, HandleSelectionChangedOnUi, ShowPopup
        /// and CanQueryRengaModel, so work arriving from the debounce or posted UI callbacks stops
        /// once disposal has begun.
        /// </summary>
        private volatile bool _disposing;

        public List<RengaAction> Actions { get; set; }
        public byte MenuId => 2;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly Configuration<HostSharedSettings> _cfg = Configuration<HostSharedSettings>.Instance;

        /// <summary>«Нет кэшированного типа вида» до первого успешного запроса.</summary>
        private volatile int _cachedActiveViewType = UnsupportedViewType;

        /// <summary>Неподдерживаемый или отсутствующий тип вида — скрыть подсказку.</summary>
        private const int UnsupportedViewType = -1;

        /// <summary>Пауза после смены выделения.</summary>
        private const int SelectionDebounceMs = 120;

        /// <summary>
        /// Guards _watcher, _selectionSub and _popup, which are created and torn down from broker,
        /// lifecycle, debounce and UI paths; Monitor is re-entrant, so SuspendUnderLock can call
        /// HidePopup, which locks again, on the same thread.
        /// </summary>
        private readonly object _stateLock = new object();
        private RengaSelectionDebounce _selectionDebounce;

        private CursorMoveWatcher _watcher;
        private FormHoverTooltip _popup;
        private IDisposable _selectionSub;
        /// <summary>
        /// Target for RunOnUi; taken in the constructor, or in InitBrokerClient if the constructor
        /// ran without a context, and left null otherwise so actions run inline.
        /// </summary>
        private SynchronizationContext _uiCtx;

        /// <summary>После правого клика (500 мс) — не открывать popup.</summary>
        private const int RightClickSuppressMs = 500;
        /// <summary>
        /// Win32 virtual-key code of the right mouse button, passed to GetAsyncKeyState.
        /// </summary>
        private const int VkRButton = 0x02;

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Construction never throws: settings-layout setup and Renga import failures are only
        /// logged, leaving _import null so every later gate exits early.
        /// </summary>
        public Handling(object parameter)
        {
            Actions = new List<RengaAction>();
            _uiCtx = SynchronizationContext.Current;
            try
            {
                ToolPackageConventions.EnsureHostSharedSettingsLayout();
                OpenRenga(parameter);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "HoverInspector init failed");
            }
        }

        /// <summary>
        /// Creates _import only when the host hands over a Renga application object; for null or
        /// any other type _import stays null, so Refresh returns at once and CanQueryRengaModel
        /// stays false.
        /// </summary>
        private void OpenRenga(object parameter)
        {
            try
            {
                if (parameter == null)
                    return;

                var typeName = parameter.GetType().FullName;
                // Matches the runtime type's full name exactly (ordinal), so both the
                // interface-named and class-named COM wrappers are accepted.
                var isRenga = string.Equals(typeName, "Renga.Application", StringComparison.Ordinal)
                           || string.Equals(typeName, "Renga.ApplicationClass", StringComparison.Ordinal);
                if (!isRenga)
                    return;

                _import = new Velveren.Import.Renga.App();
                // A failed Open is only logged; _import is still kept, so later calls rely on
                // ComGuard to decide whether the model can be queried.
                if (_import.Open(new OpenParam { Mode = OpenMode.Auto, Param = parameter }))
                    Logger.Info("HoverInspector: Renga import initialized");
                else
                    Logger.Warn("HoverInspector: Renga import Open failed");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "HoverInspector OpenRenga");
            }
        }

        // ---------------------------------------------------------------------
        // Broker wiring
        // ---------------------------------------------------------------------
        public void InitBrokerClient(IMessageBroker broker)
        {
            // Stores the broker so Dispose can unsubscribe from it later.
            _broker = broker;
            if (_uiCtx == null)
                _uiCtx = SynchronizationContext.Current;

            // A previous lifecycle subscription is released before re-subscribing, so a repeated
            // call keeps only one set of lifecycle callbacks.
            _lifecycleSubscription?.Dispose();
            _lifecycleSubscription = RengaProjectLifecycle.Subscribe(broker, this, "HoverInspector");

            // The delegates are kept in fields because Unsubscribe in Dispose needs the same
            // instances that were subscribed.
            _settingsHandler = OnSettingsChanged;
            _viewHandler = OnViewChanged;

            _broker.Subscribe("renga/settings/changed", _settingsHandler);
            _broker.Subscribe("renga/event/view/changed", _viewHandler);
        }

        public void OnProjectBeforeClose()
        {
        }

        public void OnProjectOpened(string filePath)
        {
            // The view cache is refreshed before Refresh so the view gate sees the newly opened
            // project's active view instead of a stale value.
            RefreshActiveViewTypeCache();
            Refresh();
        }

        public void OnProjectClosed()
        {
            // Clearing the cache means the next IsActiveViewSupported queries the view again
            // instead of trusting the closed project's value.
            _cachedActiveViewType = UnsupportedViewType;
            Suspend();
        }

        private void OnSettingsChanged(Message m)
        {
            // Settings changes unrelated to hover are ignored to avoid needless rebuilds of the
            // watcher and subscription.
            if (!PayloadTouchesHover(m?.Payload))
                return;

            Refresh();
        }

        private void OnViewChanged(Message m)
        {
            RefreshActiveViewTypeCache();
            Refresh();
        }

        /// <summary>
        /// A null or empty payload counts as relevant; otherwise any case-insensitive "Hover"
        /// substring matches, e.g. "HoverOpacityPercent" yes, "Theme" no.
        /// </summary>
        private static bool PayloadTouchesHover(string payload)
        {
            if (string.IsNullOrEmpty(payload))
                return true;
            return payload.IndexOf("Hover", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>COM только при живом документе и не после unload.</summary>
        private bool CanQueryRengaModel()
        {
            // A missing import or disposal in progress blocks every model query before ComGuard is
            // consulted.
            if (_import == null || _disposing)
                return false;
            return _import.ComGuard.CanQueryModel();
        }

        // ---------------------------------------------------------------------
        // Gating
        // ---------------------------------------------------------------------
        private static bool IsViewTypeSupported(int viewType)
        {
            // Only these five view types show the tooltip; any other value, including the -1
            // sentinel, is treated as unsupported.
            return viewType == (int)M.ViewType_View3D
                || viewType == (int)M.ViewType_Level
                || viewType == (int)M.ViewType_Section
                || viewType == (int)M.ViewType_Facade
                || viewType == (int)M.ViewType_Assembly;
        }

        /// <summary>
        /// Stores the active view's type as an int, or -1 when the model can't be queried, there is
        /// no active view, or the COM call throws.
        /// </summary>
        private void RefreshActiveViewTypeCache()
        {
            if (!CanQueryRengaModel())
            {
                _cachedActiveViewType = UnsupportedViewType;
                return;
            }

            try
            {
                var v = _import.GetActiveView();
                _cachedActiveViewType = v == null ? UnsupportedViewType : (int)v.Type;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "RefreshActiveViewTypeCache");
                _cachedActiveViewType = UnsupportedViewType;
            }
        }

        private bool IsActiveViewSupported()
        {
            if (!CanQueryRengaModel())
                return false;

            // A negative cache means no successful query yet, so only then is the view fetched; a
            // cached valid type is reused without COM.
            if (_cachedActiveViewType < 0)
                RefreshActiveViewTypeCache();

            return IsViewTypeSupported(_cachedActiveViewType);
        }

        private bool IsCachedActiveViewSupported()
        {
            // Unlike IsActiveViewSupported this never fetches the view, so the selection path
            // relies solely on the cache kept by view and project events.
            if (!CanQueryRengaModel())
                return false;
            return IsViewTypeSupported(_cachedActiveViewType);
        }

        private bool IsFeatureEnabledBySettings()
        {
            try
            {
                // Comparing with true makes a missing settings object or a null flag count as
                // disabled.
                return _cfg.ConfigObject?.Experimental?.HoverTooltipEnabled == true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Parses the configured property ids, trimming each one and skipping blank or unparsable
        /// entries; e.g. [" id1 ", "", "abc"] yields one Guid when id1 is a valid Guid. Any
        /// exception yields the Guids parsed so far.
        /// </summary>
        private List<Guid> GetSelectedPropertyGuids()
        {
            var list = new List<Guid>();
            try
            {
                var raw = _cfg.ConfigObject?.Experimental?.HoverTooltipPropertyIds;
                if (raw == null)
                    return list;
                foreach (var s in raw)
                {
                    if (string.IsNullOrWhiteSpace(s)) continue;
                    if (Guid.TryParse(s.Trim(), out var g))
                        list.Add(g);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "GetSelectedPropertyGuids");
            }
            return list;
        }

        /// <summary>
        /// Central gate: with the feature on and a supported active view it ensures the watcher and
        /// selection subscription exist; otherwise it tears everything down and hides the popup.
        /// </summary>
        internal void Refresh()
        {
            if (_disposing) return;

            try
            {
                if (_import == null) return;

                // Healing runs before the unload flag is checked.
                _import.ComGuard.TryHeal();

                // Прежде чем любой COM — проверить явный сигнал unload.
                if (Velveren.Import.Renga.RengaComLifecycleGuard.ProjectModelClosed)
                    return;

                // The gate test and the create-or-suspend step happen under one lock so concurrent
                // Refresh and Suspend calls can't leave a half-built state.
                lock (_stateLock)
                {
                    if (IsFeatureEnabledBySettings() && IsActiveViewSupported())
                    {
                        // Ленивая инициализация watcher — только под lock.
                        EnsureWatcher();
                        EnsureSelectionSubscription();
                    }
                    else
                    {
                        SuspendUnderLock();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "HoverInspector Refresh");
            }
        }

        private void EnsureWatcher()
        {
            // Idempotent: a repeated Refresh keeps the existing watcher and its event handlers.
            if (_watcher != null) return;
            _watcher = new CursorMoveWatcher();
            _watcher.MovedAway += OnCursorMovedAway;
            _watcher.ButtonDown += OnCursorButtonDown;
        }

        private void EnsureSelectionSubscription()
        {
            // Idempotent; if subscribing throws, _selectionSub stays null and the next Refresh
            // tries again.
            if (_selectionSub != null) return;
            if (_import == null) return;
            try
            {
                _selectionSub = _import.SubscribeModelSelectionChanged(OnModelSelectionChanged);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "EnsureSelectionSubscription");
            }
        }

        private void OnCursorMovedAway(object sender, EventArgs e)
            => RunOnUi(HidePopup);

        private void OnCursorButtonDown(object sender, EventArgs e)
            => RunOnUi(HidePopup);

        /// <summary>
        /// Runs on whatever thread raises the selection event, so all UI work is routed through
        /// RunOnUi.
        /// </summary>
        private void OnModelSelectionChanged(object sender, EventArgs e)
        {
            // Any visible tooltip belongs to the old selection, so it is hidden right away, before
            // the pause elapses.
            RunOnUi(HidePopup);

            // Created lazily on first selection change; Dispose releases it and sets the field to
            // null.
            if (_selectionDebounce == null)
                _selectionDebounce = new RengaSelectionDebounce();

            // After the 120 ms pause the callback again posts to the UI context, where the
            // selection is read and the popup shown.
            _selectionDebounce.Arm(SelectionDebounceMs, () => RunOnUi(HandleSelectionChangedOnUi), null);
        }

        private bool IsRightClickSelectionSuppress()
        {
            // The high bit of GetAsyncKeyState is set while the key is physically down, so a right
            // button still held suppresses the popup.
            if ((GetAsyncKeyState(VkRButton) & 0x8000) != 0)
                return true;

            // Also suppresses when the watcher saw a right-button press within the last 500 ms,
            // covering the selection change that follows a right click after release.
            var w = _watcher;
            return w != null && w.MsSinceLastRightDown <= RightClickSuppressMs;
        }

        private void HandleSelectionChangedOnUi()
        {
            try
            {
                // Rechecks every gate because the settings, the view or the project may have
                // changed during the debounce pause.
                if (_disposing || !CanQueryRengaModel())
                    return;

                if (!IsFeatureEnabledBySettings() || !IsCachedActiveViewSupported())
                    return;

                if (_import == null)
                    return;

                // Правый клик (и следующий selection-change в pending-window) — без popup.
                if (IsRightClickSelectionSuppress())
                {
                    Logger.Debug("HoverInspector: selection change в рамках правого клика — пропуск popup");
                    return;
                }

                var sel = _import.GetSelectedObjects();
                // Only a single selected object gets a popup; an empty or multiple selection
                // leaves it hidden.
                if (sel == null || sel.Count != 1)
                    return;

                var guids = GetSelectedPropertyGuids();
                if (guids.Count == 0)
                {
                    Logger.Debug("HoverInspector: пустой список свойств в настройках — popup пропуск");
                    return;
                }

                var objectId = sel[0];
                // Returns only properties the object has; an empty result means none of the
                // configured ids applied, so nothing is shown.
                var rows = PropertyReader.Read(_import, objectId, guids);
                if (rows.Count == 0)
                {
                    Logger.Debug("HoverInspector: у объекта {Id} нет ни одного из выбранных свойств", objectId);
                    return;
                }

                // The popup is placed at the current cursor, and the watcher is armed from that
                // same point so moving away from it hides the popup.
                var cursor = CursorMoveWatcher.GetCursor();
                ShowPopup(cursor, rows, GetTooltipStyle());
                _watcher?.Arm(cursor);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "HandleSelectionChangedOnUi");
            }
        }

        private void Suspend()
        {
            lock (_stateLock)
            {
                SuspendUnderLock();
            }
        }

        /// <summary>
        /// Caller must hold _stateLock. Cancels any pending debounce, resets the view cache, stops
        /// and drops the watcher, releases the selection subscription and hides the popup; each
        /// release is guarded separately so one failure doesn't skip the rest.
        /// </summary>
        private void SuspendUnderLock()
        {
            _selectionDebounce?.Cancel();
            _cachedActiveViewType = UnsupportedViewType;

            try
            {
                _watcher?.Stop();
                _watcher?.Dispose();
                _watcher = null;
            }
            catch (Exception ex) { Logger.Debug(ex, "SuspendUnderLock watcher"); }

            try
            {
                _selectionSub?.Dispose();
                _selectionSub = null;
            }
            catch (Exception ex) { Logger.Debug(ex, "SuspendUnderLock selectionSub"); }

            // Гарантированно скрываем — без этого popup может «залипнуть» при unload.
            HidePopup();
        }

        private void HidePopup()
        {
            try
            {
                // Disarming first stops the watcher from firing further hides for a popup that is
                // already going away.
                _watcher?.Disarm();

                FormHoverTooltip p;
                // Only the reference is taken under the lock; HideTooltip is called outside it.
                lock (_stateLock)
                {
                    p = _popup;
                }

                if (p == null)
                    return;

                // When the popup's handle lives on another thread the hide is queued there with
                // BeginInvoke; without a handle or on the owning thread it runs directly.
                if (p.IsHandleCreated && p.InvokeRequired)
                    p.BeginInvoke(new Action(() =>
                    {
                        try { p.HideTooltip(); } catch { /* ignore */ }
                    }));
                else
                    p.HideTooltip();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "HidePopup");
            }
        }

        private void ShowPopup(Point screenPoint, IReadOnlyList<KeyValuePair<string, string>> rows, HoverTooltipStyle style)
        {
            try
            {
                FormHoverTooltip popup;
                lock (_stateLock)
                {
                    // Checked under the lock that Dispose also uses to take _popup, so once
                    // disposal has begun no new popup is created.
                    if (_disposing) return;
                    // A popup disposed elsewhere is replaced with a new instance instead of being
                    // reused.
                    if (_popup == null || _popup.IsDisposed)
                        _popup = new FormHoverTooltip();
                    popup = _popup;
                }

                popup.ShowTooltip(screenPoint, rows, style);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "ShowPopup");
            }
        }

        private HoverTooltipStyle GetTooltipStyle()
        {
            try
            {
                var exp = _cfg.ConfigObject?.Experimental;
                // Each missing setting falls back to a default: names shown, 95 percent opacity,
                // 16 px edge gap, 12 px inner padding; any exception returns
                // HoverTooltipStyle.Default.
                return new HoverTooltipStyle(
                    exp?.HoverShowPropertyNames ?? true,
                    exp?.HoverOpacityPercent ?? 95,
                    exp?.HoverEdgeGapPx ?? 16,
                    exp?.HoverInnerPaddingPx ?? 12);
            }
            catch
            {
                return HoverTooltipStyle.Default;
            }
        }

        /// <summary>
        /// Публикация в UI-thread через захваченный SynchronizationContext;
        /// без контекста — выполнение на текущем потоке.
        /// </summary>
        private void RunOnUi(Action action)
        {
            try
            {
                // Post queues the action and returns immediately; with no captured context the
                // action runs synchronously on the caller's thread.
                var ctx = _uiCtx;
                if (ctx != null)
                    ctx.Post(_ => SafeInvoke(action), null);
                else
                    SafeInvoke(action);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "RunOnUi");
            }
        }

        /// <summary>
        /// Wraps every action sent to the UI so an exception is logged instead of escaping into the
        /// message loop.
        /// </summary>
        private static void SafeInvoke(Action a)
        {
            try { a(); }
            catch (Exception ex) { Logger.Debug(ex, "SafeInvoke"); }
        }

        // ---------------------------------------------------------------------
        // Dispose
        // ---------------------------------------------------------------------
        public void Dispose()
        {
            // Set before anything is released so concurrent Refresh, debounce and UI callbacks
            // bail out during teardown.
            _disposing = true;

            _selectionDebounce?.Dispose();
            _selectionDebounce = null;

            _lifecycleSubscription?.Dispose();
            _lifecycleSubscription = null;

            // Unsubscribes with the same delegate instances that InitBrokerClient registered.
            if (_broker != null)
            {
                if (_settingsHandler != null)
                    _broker.Unsubscribe("renga/settings/changed", _settingsHandler);
                if (_viewHandler != null)
                    _broker.Unsubscribe("renga/event/view/changed", _viewHandler);
                _broker = null;
            }

            // Stops the watcher and the selection subscription under the lock before the popup
            // itself is closed.
            Suspend();

            try
            {
                FormHoverTooltip popup;
                // _popup is detached under the lock so ShowPopup can't hand out the instance that
                // is about to be closed.
                lock (_stateLock)
                {
                    popup = _popup;
                    _popup = null;
                }

                // Close runs on the popup's own thread via BeginInvoke when its handle belongs to
                // another thread, otherwise directly.
                if (popup != null && !popup.IsDisposed)
                {
                    // Close() на UI-thread.
                    if (popup.IsHandleCreated && popup.InvokeRequired)
                        popup.BeginInvoke(new Action(() => { try { popup.Close(); } catch { /* ignore */ } }));
                    else
                        popup.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Dispose popup");
            }
        }
    }
}
