/*
 * Drives three overlay windows over the Renga viewport: a view cube, a property stamp panel and a
 * visual style bar, each a WebView-backed form parented to the viewport window. The constructor
 * opens a Renga import object from the host application. InitBrokerClient then subscribes to
 * broker topics for settings, view changes, camera requests and journal deltas, and to project
 * lifecycle callbacks; each of these feeds a refresh path that decides, from settings and the
 * active view type, whether to create, resume or suspend each overlay, and then pushes JSON-like
 * state to it through BeginInvoke. Stamp value writes go through PropertyStampService with
 * coalesced flushes and growing retry intervals on WinForms timers. Camera state is polled every
 * 100 ms and published on renga/event/view/camera_changed. Dispose raises _pluginDisposing first
 * so timer ticks and callbacks bail out, then unsubscribes and closes the forms.
 */
using Velveren.Common;
using Velveren.Geometry;
using Velveren.Import;
using Velveren.Import.Renga;
using Velveren.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Message = Velveren.Interface.Message;

namespace RenteVo.ViewportOverlay
{
    /// <summary>
    /// Обработчик оверлеев видовых панелей: куб вида, панель параметров и панель визуальных стилей.
    /// </summary>
    public sealed partial class Handling : IBrokerClient, IDisposable, IRengaProjectLifecycleListener
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Set by the constructor and cleared by Dispose, so Instance is null after Dispose and
        /// otherwise refers to the most recently constructed handler.
        /// </summary>
        private static Handling _instance;

        public static Handling Instance => _instance;

        private IMessageBroker _broker;
        /// <summary>
        /// The three overlay form fields are each paired with their own lock (_cubeLock,
        /// _stampLock, _styleBarLock). Cross-thread readers take a snapshot under that lock and
        /// then work on the snapshot. The forms are created lazily by the Ensure*Visible methods
        /// and are detached and closed by the RequestClose*Detached methods.
        /// </summary>
        private FormViewCube _cube;
        /// <summary>
        /// Created in InitBrokerClient. It is stopped on project close and whenever the user starts
        /// a manual orbit drag, so a running animation never overwrites the drag.
        /// </summary>
        private ViewportCameraAnimator _cubeCameraAnimator;
        private FormPropertyStamp _stamp;
        private FormVisualStyleBar _styleBar;
        /// <summary>
        /// Created once by UpdateStyleBarSubscriptions. Later refreshes only call Refresh on it to
        /// rebind it to the current active view; disabling the style bar disposes it.
        /// </summary>
        private ModelViewVisibilityChangedSubscription _styleBarViewSubscription;
        private IDisposable _styleBarSelectionSubscription;
        /// <summary>Коалесцинг частых ModelSelectionChanged для панели стилей.</summary>
        private System.Windows.Forms.Timer _styleBarSelectionDebounceTimer;
        private const int StyleBarSelectionDebounceMs = 250;
        /// <summary>
        /// Shared settings singleton. Every Is*AllowedBySettings check and every placement or width
        /// lookup reads its Experimental section on each call, so settings changes take effect on
        /// the next refresh without any caching here.
        /// </summary>
        private Configuration<HostSharedSettings> _cfg = Configuration<HostSharedSettings>.Instance;
        /// <summary>
        /// Created in InitBrokerClient with ScheduleStampFlush as its flush-request callback and
        /// OnStampPropertyCatalogEdited as its catalog-change callback. It reports pending writes
        /// through HasPending and FlushPending.
        /// </summary>
        private PropertyStampService _stampService;
        private IDisposable _stampSelectionSubscription;
        private System.Windows.Forms.Timer _stampFlushTimer;
        private System.Windows.Forms.Timer _stampSelectionDebounceTimer;
        private System.Windows.Forms.Timer _stampHudDeferTimer;
        /// <summary>
        /// Counts deferred HUD ticks while the property manager is not yet queryable. It is reset
        /// on project open, on settings change and after a successful tick, and is capped by
        /// StampHudDeferMaxAttempts.
        /// </summary>
        private int _stampHudDeferAttempts;
        /// <summary>
        /// Current retry interval for stamp flushes. FlushStampNow resets it to 500 before each
        /// immediate flush. The first failure keeps 500, and each later failure adds 300 up to
        /// 4000; for example the retries run at 500, 800, 1100 … 3800, then 4000. A success returns
        /// it to 500.
        /// </summary>
        private int _stampFlushIntervalMs = 700;
        /// <summary>Тема из последнего пришедшего сообщения — см. OnSettingsChanged.</summary>
        private UiThemeSettings _themeFromMessage;
        /// <summary>
        /// Set when a flush was requested but no overlay form had a window handle to post it to.
        /// EnsureStampVisible consumes it through TryRunDeferredStampFlush once the stamp form
        /// exists.
        /// </summary>
        private volatile bool _stampFlushDeferred;
        /// <summary>
        /// Holds 0 or 1 and is changed only through Interlocked. It is 1 while a flush is queued on
        /// the overlay UI thread, so further requests only set _stampFlushReschedule instead of
        /// posting again.
        /// </summary>
        private int _stampFlushPosted;
        /// <summary>
        /// Holds 0 or 1. It is set when a flush request arrives while one is queued or running. It
        /// is drained exactly once after that flush, which triggers a single follow-up
        /// ScheduleStampFlush no matter how many requests piled up.
        /// </summary>
        private int _stampFlushReschedule;
        /// <summary>
        /// Reentrancy guard for RunStampFlushCore. A nested call, for example from a timer tick
        /// while a flush is still executing, marks a reschedule instead of running twice.
        /// </summary>
        private volatile bool _stampFlushInProgress;
        /// <summary>
        /// False after a successful flush. The first failure only sets it, so the interval starts
        /// to grow from the second consecutive failure on.
        /// </summary>
        private bool _stampFlushBackoff;
        /// <summary>Нижняя граница интервала ретрая Value.</summary>
        private const int StampFlushIntervalMinMs = 500;
        /// <summary>Верхняя граница ретрая Value.</summary>
        private const int StampFlushIntervalMaxMs = 4000;
        private const int StampSelectionDebounceMs = 250;
        private const int StampHudDeferMs = 400;
        private const int StampHudDeferMaxAttempts = 15;
        private System.Windows.Forms.Timer _stampNavDeferTimer;
        private System.Windows.Forms.Timer _stampAssignStatusClearTimer;
        /// <summary>
        /// True for the duration of RunStampAssignToSelection. While it is set, selection-change
        /// events and debounce ticks are ignored, and BuildStampOverlayState shows the value being
        /// assigned instead of re-reading the selection.
        /// </summary>
        private volatile bool _stampBulkAssignInProgress;
        private string _stampAssignStatusText;
        /// <summary>
        /// Slot index and value of the assignment in progress. Both are non-null only while
        /// _stampBulkAssignInProgress is true and are cleared in the finally block of
        /// RunStampAssignToSelection.
        /// </summary>
        private int? _stampAssignSlotIndex;
        private string _stampAssignTargetValue;
        /// <summary>
        /// Maps propertyId + "\0" + selected value to the button actions last computed by
        /// ResolveNavActions. InvalidateStampNavScan clears it after a hide or lock toggle changes
        /// object state.
        /// </summary>
        private readonly Dictionary<string, (string VisibilityAction, string PinAction)> _stampNavActionsCache =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Cache keys whose scan was deferred because the overlay state was built with allowScan
        /// false. OnStampNavDeferTick drains them in one batch.
        /// </summary>
        private readonly HashSet<string> _stampNavDeferKeys = new(StringComparer.Ordinal);
        /// <summary>Отложенный пересчёт флагов видимости/фиксации.</summary>
        private const int StampNavDeferMs = 400;
        /// <summary>Как долго показывать «Назначено N из M» после массового назначения.</summary>
        private const int StampAssignStatusClearMs = 3000;
        /// <summary>
        /// Control value sent when the selection holds differing values. OnStampValueChanged and
        /// OnStampAssignToSelection ignore it when the panel echoes it back, and
        /// ResolveSelectionValues filters it out of the list.
        /// </summary>
        private const string StampMixedControlValue = "<разные>";
        /// <summary>
        /// Set first thing in Dispose. Timer ticks, selection handlers and camera callbacks check
        /// it and return early, so queued work that fires during teardown does nothing.
        /// </summary>
        private volatile bool _pluginDisposing;
        /// <summary>
        /// Обработчик renga/settings/changed, подписан динамически через broker.Subscribe.
        /// </summary>
        private Action<Message> _settingsHandler;
        /// <summary>
        /// The handler delegates are kept in fields so that Dispose can unsubscribe the same
        /// delegate instances that InitBrokerClient registered.
        /// </summary>
        private EventHandler _uiThemeHandler;
        private Action<Message> _viewHandler;
        private Action<Message> _cameraStateRequestHandler;
        private Action<Message> _cameraResetRequestHandler;
        /// <summary>Дельта журнала Renga.</summary>
        private Action<Message> _journalHandler;
        private IDisposable _lifecycleSubscription;
        private System.Windows.Forms.Timer _cameraStateTimer;
        private CameraStateSnapshot _lastPublishedCameraState;
        /// <summary>
        /// Incremented before each publish, so the first published camera state has Sequence 1 and
        /// the numbers rise strictly while this handler lives.
        /// </summary>
        private long _cameraStateSequence;
        /// <summary>
        /// Latched true by DisableCameraStatePublishingDueToMissingCommon. After that, Start and
        /// Publish return immediately for the rest of the handler's life.
        /// </summary>
        private bool _cameraOrientationMathUnavailable;
        private const int CameraStatePollIntervalMs = 100;
        /// <summary>
        /// Per-component tolerance used to suppress duplicate camera publications and to reject a
        /// degenerate camera-to-target distance.
        /// </summary>
        private const double CameraStateEpsilon = 0.0001d;

        public List<RengaAction> Actions { get; set; }
        public byte MenuId => 2;
        private readonly object _cubeLock = new();
        private readonly object _stampLock = new();
        private readonly object _styleBarLock = new();

        /// <summary>
        /// Receives the host's Renga application object. _instance is assigned before anything can
        /// throw. Exceptions are only logged, so a failed init leaves the import object unset, and
        /// every handler checks for that before touching Renga.
        /// </summary>
        public Handling(object parameter)
        {
            _instance = this;
            Actions = new List<RengaAction>();
            try
            {
                // Runs before OpenRenga so the shared settings layout exists before anything reads
                // configuration.
                ToolPackageConventions.EnsureHostSharedSettingsLayout();
                OpenRenga(parameter);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ViewportOverlay init failed");
            }
        }

        /// <summary>
        /// Accepts the parameter only when its runtime type's full name is Renga.Application or
        /// Renga.ApplicationClass. A null or any other object returns without creating the import
        /// object, so the overlays never appear.
        /// </summary>
        private void OpenRenga(object parameter)
        {
            try
            {
                if (parameter == null)
                    return;
                var fullName = parameter.GetType().FullName ?? string.Empty;
                if (!string.Equals(fullName, "Renga.Application", StringComparison.Ordinal)
                    && !string.Equals(fullName, "Renga.ApplicationClass", StringComparison.Ordinal))
                    return;

                // Full open mode. Open returning false is only logged; the import object stays
                // assigned even then.
                _import = new App();
                var ok = _import.Open(new OpenParam
                {
                    Mode = OpenMode.Full,
                    Param = parameter,
                });
                if (ok)
                    Logger.Info("ViewportOverlay: Renga import initialized");
                else
                    Logger.Warn("ViewportOverlay: Renga import Open failed");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ViewportOverlay OpenRenga");
            }
        }

        /// <summary>
        /// The order matters. The lifecycle subscription is disposed and recreated first, so a
        /// repeated call does not stack lifecycle callbacks. Broker handlers are registered next.
        /// The stamp service is created before the journal subscription that feeds it. The cube
        /// animator is created last, with delegates that re-check closed-project and disposal state
        /// on every frame.
        /// </summary>
        public void InitBrokerClient(IMessageBroker broker)
        {
            _broker = broker;
            _lifecycleSubscription?.Dispose();
            _lifecycleSubscription = RengaProjectLifecycle.Subscribe(_broker, this, "ViewportOverlay");

            #region Подписки:

            _settingsHandler = OnSettingsChanged;
            _uiThemeHandler = OnHostUiThemeColorsChanged;
            HostUiThemeCoordinator.Changed += _uiThemeHandler;
            _viewHandler              = OnViewChanged;
            _cameraStateRequestHandler = OnCameraStateRequested;
            _cameraResetRequestHandler = OnCameraResetRequested;
            _broker.Subscribe("renga/settings/changed", _settingsHandler);
            _broker.Subscribe("renga/event/view/changed",         _viewHandler);
            _broker.Subscribe("renga/request/view/camera_state", _cameraStateRequestHandler);
            _broker.Subscribe("renga/request/view/camera_reset_world_up", _cameraResetRequestHandler);

            // _import may still be null here if OpenRenga rejected the parameter; the service
            // receives whatever value is current.
            _stampService = new PropertyStampService(_import, _cfg, ScheduleStampFlush, OnStampPropertyCatalogEdited);
            _journalHandler = OnJournalRawDelta;
            _broker.Subscribe("renga/event/navigator/journalRawDelta", _journalHandler);

            #endregion

            // First delegate: the current camera, or null when the model is closed, the handler is
            // disposing, or the view is not 3D. Second delegate: whether frames may be applied at
            // all. Third delegate: forwards each interpolated frame to the cube, so the cube
            // follows the animation without re-reading Renga.
            _cubeCameraAnimator = new ViewportCameraAnimator(
                () =>
                {
                    if (RengaComLifecycleGuard.ProjectModelClosed || _pluginDisposing || _import == null || !IsActiveView3D())
                        return null;
                    try
                    {
                        return _import.GetCameraPosition();
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug(ex, "ViewCube camera animator getCamera");
                        return null;
                    }
                },
                () => !RengaComLifecycleGuard.ProjectModelClosed && !_pluginDisposing && _import != null && IsActiveView3D(),
                (pos, target, up) => PushCubeCameraOrientationFrame(pos, target, up));
        }

        /// <inheritdoc />
        public void OnProjectBeforeClose()
        {
            // Stops the 100 ms poll before the model goes away, so no tick queries a closing
            // project.
            StopCameraStatePublishing();
        }

        /// <inheritdoc />
        public void OnProjectOpened(string filePath)
        {
            // The deferred stamp refresh starts with a fresh attempt counter because a newly
            // opened project may take several 400 ms ticks before its property manager answers.
            StartCameraStatePublishing();
            RefreshCubeHud();
            RefreshStampOnViewportChange(resetDeferAttempts: true);
        }

        /// <inheritdoc />
        public void OnProjectClosed()
        {
            // Announces the unavailable camera to listeners, then stops all stamp timers and
            // clears the assignment status. The three overlays are suspended, not closed, so they
            // can be resumed on the next project.
            StopCameraStatePublishing();
            PublishCameraStateUnavailable("project_closed");
            StopStampHudDeferTimer();
            StopStampNavDeferTimer();
            StopStampAssignStatusClearTimer();
            _stampBulkAssignInProgress = false;
            _stampAssignStatusText = null;
            _cubeCameraAnimator?.Stop();
            SuspendCubeOverlay();
            SuspendStampOverlay();
            SuspendStyleBarOverlay();
        }

        private void OnJournalRawDelta(Message message)
        {
            _stampService?.OnJournalRawDelta(message);
        }

        /// <summary>Сообщение от <see cref="PropertyStampService"/> после правки каталога свойств; обновление HUD — на UI-потоке панели.</summary>
        private void OnStampPropertyCatalogEdited()
        {

            void Refresh() => ScheduleStampHudRefresh(resetAttempts: false);

            Form stampForm;
            lock (_stampLock)
                stampForm = _stamp != null && !_stamp.IsDisposed && _stamp.IsHandleCreated ? _stamp : null;

            if (stampForm == null)
                return;
            if (stampForm.InvokeRequired)
                stampForm.BeginInvoke(new Action(Refresh));
            else
                Refresh();
        }

        /// <summary>Смена темы HOST_UI — только перекраска уже показанных оверлеев, без полного обновления HUD.</summary>
        private void OnHostUiThemeColorsChanged(object sender, EventArgs e)
        {
            try
            {
                Logger.Debug("[theme] смена режима окна — перекрашиваю оверлеи");
                PushThemeToOverlayPanels();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "[theme] OnHostUiThemeColorsChanged");
            }
        }

        /// <summary>
        /// Hover-only or debug-only payloads return early. Otherwise the HUD is refreshed first,
        /// using the configured theme. Then _themeFromMessage is set so that CurrentTheme prefers
        /// the incoming theme during the repaint, and the finally block clears it again, so later
        /// pushes fall back to the configuration.
        /// </summary>
        private void OnSettingsChanged(Message m)
        {
            if (PayloadIsHoverOrDebugOnly(m?.Payload))
                return;
            _stampHudDeferAttempts = 0;
            // rebindStyleBarView false keeps the existing view subscription, because a settings
            // change does not switch the active view.
            RefreshViewportHud(rebindStyleBarView: false);
            // Тема — после обновления HUD и отдельно от него.
            _themeFromMessage = ParseThemeFromPayload(m?.Payload);
            Logger.Debug("[theme] OnSettingsChanged: тема из сообщения {Theme}, ключи payload={Keys}",
                _themeFromMessage == null ? "НЕ РАСПОЗНАНА (null)" : DescribeTheme(_themeFromMessage),
                DescribePayloadKeys(m?.Payload));
            try
            {
                PushThemeToOverlayPanels();
            }
            finally
            {
                _themeFromMessage = null;
            }
        }

        /// <summary>
        /// Тема HOST_UI прямо из пришедшего сообщения, а не из кэша настроек.
        /// </summary>
        private static UiThemeSettings ParseThemeFromPayload(string payload)
        {
            if (string.IsNullOrEmpty(payload))
                return null;
            try
            {
                var ui = JObject.Parse(payload)["Experimental"]?["UiTheme"];
                if (ui == null)
                    return null;

                var saved = new List<UiThemeSavedTheme>();
                if (ui["saved"] is JArray arr)
                {
                    foreach (var item in arr)
                    {
                        var id = item["id"]?.Value<string>();
                        var name = item["name"]?.Value<string>();
                        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name))
                            continue;
                        saved.Add(new UiThemeSavedTheme
                        {
                            Id = id,
                            Name = name,
                            AccentLight = item["accentLight"]?.Value<string>() ?? "",
                            AccentDark = item["accentDark"]?.Value<string>() ?? "",
                            BgLight = item["bgLight"]?.Value<string>() ?? "",
                            BgDark = item["bgDark"]?.Value<string>() ?? "",
                        });
                    }
                }

                return new UiThemeSettings
                {
                    SelectedId = ui["selectedId"]?.Value<string>() ?? "",
                    AccentLight = ui["accentLight"]?.Value<string>() ?? "",
                    AccentDark = ui["accentDark"]?.Value<string>() ?? "",
                    BgLight = ui["bgLight"]?.Value<string>() ?? "",
                    BgDark = ui["bgDark"]?.Value<string>() ?? "",
                    Saved = saved,
                };
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "ParseThemeFromPayload");
                return null;
            }
        }

        /// <summary>
        /// Тема из сообщения, если она заполнена; иначе — из настроек HostSharedSettings.
        /// </summary>
        private UiThemeSettings CurrentTheme()
        {
            var fromMessage = _themeFromMessage;
            if (fromMessage != null
                && !string.IsNullOrWhiteSpace(fromMessage.SelectedId)
                && (!string.IsNullOrWhiteSpace(fromMessage.BgLight)
                    || !string.IsNullOrWhiteSpace(fromMessage.BgDark)))
            {
                return fromMessage;
            }
            return Configuration<HostSharedSettings>.Instance.ConfigObject?.UiTheme
                ?? _cfg.ConfigObject?.UiTheme;
        }

        private static string DescribeTheme(UiThemeSettings t)
            => t == null
                ? "null"
                : $"id={t.SelectedId} accent={t.AccentLight}/{t.AccentDark} bg={t.BgLight}/{t.BgDark}";

        /// <summary>
        /// Ключи верхнего уровня payload — для диагностики.
        /// </summary>
        private static string DescribePayloadKeys(string payload)
        {
            try
            {
                if (string.IsNullOrEmpty(payload))
                    return "(пусто)";
                var obj = JObject.Parse(payload);
                return string.Join(",", obj.Properties().Select(p => p.Name));
            }
            catch (Exception ex)
            {
                return $"не разобрать: {ex.GetType().Name}";
            }
        }

        /// <summary>
        /// Перекраска всех показанных оверлеев по палитре из <see cref="CurrentTheme"/>.
        /// </summary>
        private void PushThemeToOverlayPanels()
        {
            try
            {
                var theme = PropertyStampThemeResolver.Resolve(CurrentTheme());
                Logger.Debug(
                    "[theme] палитра на отправку: bg={Bg} brand={Brand} border={Border} text={Text} scheme={Scheme}",
                    theme.Bg, theme.Brand, theme.Border, theme.Text, theme.ColorScheme);

                FormPropertyStamp stamp;
                lock (_stampLock)
                    stamp = _stamp;
                string stampState = "нет панели";
                if (stamp != null)
                {
                    if (!CanQueryPropertyManagerForStamp())
                    {
                        stampState = "есть, но COM-guard закрыт";
                    }
                    else
                    {
                        PushStampStateToOverlay();
                        stampState = "отправлено";
                        var capturedStamp = stamp;
                        if (capturedStamp.InvokeRequired)
                            capturedStamp.BeginInvoke(
                                () => Logger.Debug("[theme]   панель наборов: BackColor={Form} WebViewBg={Web}", capturedStamp.BackColor, capturedStamp.WebViewBackgroundColor));
                        else
                            Logger.Debug("[theme]   панель наборов: BackColor={Form} WebViewBg={Web}", capturedStamp.BackColor, capturedStamp.WebViewBackgroundColor);
                    }
                }
                Logger.Debug("[theme]   панель наборов: {State}", stampState);

                FormViewCube cube;
                lock (_cubeLock)
                    cube = _cube;
                string cubeState = "нет панели";
                if (cube != null)
                {
                    PushCubeThemeToOverlay();
                    cubeState = "отправлено";
                    var capturedCube = cube;
                    if (capturedCube.InvokeRequired)
                        capturedCube.BeginInvoke(
                            () => Logger.Debug("[theme]   куб: BackColor={C}", capturedCube.BackColor));
                    else
                        Logger.Debug("[theme]   куб: BackColor={C}", capturedCube.BackColor);
                }
                Logger.Debug("[theme]   куб: {State}", cubeState);



                FormVisualStyleBar bar;
                lock (_styleBarLock)
                    bar = _styleBar;

                string styleBarState = "нет панели";
                if (bar != null)
                {
                    PushStyleBarStateToOverlay();
                    styleBarState = "отправлено";
                    var captured = bar;
                    if (captured.InvokeRequired)
                        captured.BeginInvoke(
                            () => Logger.Debug("[theme]   панель стилей: BackColor={C}", captured.BackColor));
                    else
                        Logger.Debug("[theme]   панель стилей: BackColor={C}", captured.BackColor);
                }
                Logger.Debug("[theme]   панель стилей: {State}", styleBarState);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "[theme] PushThemeToOverlayPanels");
            }
        }

        /// <summary>
        /// Пропускать полный Refresh только для PropertyStamp/ViewCube hover-like payload.
        /// Смена Experimental.UiTheme приходит тем же путём, что смена Debug/LogLevel,
        /// поэтому DebugLogging больше нельзя считать достаточным признаком "это hover".
        /// </summary>
        private static bool PayloadIsHoverOrDebugOnly(string payload)
        {
            if (string.IsNullOrEmpty(payload))
                return false;

            // Тема и реальные настройки оверлеев должны перекрывать слова
            // Debug/Log, потому что общий канал settings/changed payload-only.
            var touchesOverlay =
                payload.IndexOf("ViewCube", StringComparison.OrdinalIgnoreCase) >= 0
                || payload.IndexOf("VisualStyle", StringComparison.OrdinalIgnoreCase) >= 0
                || payload.IndexOf("ViewportToolbar", StringComparison.OrdinalIgnoreCase) >= 0
                || payload.IndexOf("PropertyStamp", StringComparison.OrdinalIgnoreCase) >= 0;

            if (touchesOverlay)
                return false;

            return payload.IndexOf("Hover", StringComparison.OrdinalIgnoreCase) >= 0
                || payload.IndexOf("DebugLogging", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Смена вида: публикация состояния камеры и обновление HUD.
        /// </summary>
        private void OnViewChanged(Message m)
        {
            PublishCurrentCameraState(force: true);
            RefreshViewportHud(true);
        }

        private void OnCameraStateRequested(Message message)
        {
            PublishCurrentCameraState(force: true);
        }

        /// <summary>
        /// Re-centres the camera to look straight down at the requested centre, with up set to -Y.
        /// Worked example: eye (0,0,10), target (0,0,0) gives oldDistance 10. A request with center
        /// x=5, y=5, no z and fitSize 20 gives targetZ 0 and nextDistance = max(10, 25) = 25, so
        /// the eye moves to (5,5,25) and the target to (5,5,0). The camera state is force-published
        /// afterwards.
        /// </summary>
        private void OnCameraResetRequested(Message message)
        {
            try
            {
                if (RengaComLifecycleGuard.ProjectModelClosed || _import == null || !IsActiveView3D())
                    return;

                var request = TryParseCameraResetRequest(message?.Payload);
                var cam = _import.GetCameraPosition();
                var position = cam.CameraPosition;
                var target = cam.TargetPosition;
                var oldDistance = System.Math.Sqrt(
                    (position.X - target.X) * (position.X - target.X) +
                    (position.Y - target.Y) * (position.Y - target.Y) +
                    (position.Z - target.Z) * (position.Z - target.Z));
                // An eye sitting on its target has no usable distance, so the request is ignored.
                if (oldDistance < CameraStateEpsilon)
                    return;

                // Without a parsed centre the current target is kept. A missing z arrives as NaN
                // and is replaced by the current target height.
                var center = request.Center ?? new CameraVector3(target.X, target.Y, target.Z);
                // A fit size at or below the epsilon counts as 0, so the camera never moves closer
                // than its current distance; fitSize * 1.25 only enlarges it.
                var fitSize = request.FitSize > CameraStateEpsilon ? request.FitSize : 0d;
                var targetZ = double.IsNaN(center.Z) ? target.Z : center.Z;
                var nextDistance = System.Math.Max(oldDistance, fitSize * 1.25d);
                var nextPosition = new Point3D(
                    (float)center.X,
                    (float)center.Y,
                    (float)(targetZ + nextDistance));
                var nextTarget = new Point3D((float)center.X, (float)center.Y, (float)targetZ);
                cam.LookAt(nextPosition, nextTarget, new Point3D(0f, -1f, 0f));
                PublishCurrentCameraState(force: true);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "OnCameraResetRequested failed");
            }
        }

        private readonly record struct CameraResetRequest(CameraVector3 Center, double FitSize);

        /// <summary>
        /// Returns a centre only when both x and y parse; z is optional and becomes NaN. Any JSON
        /// error, including a non-object payload, yields (null, 0), which OnCameraResetRequested
        /// treats as keep target and keep distance.
        /// </summary>
        private static CameraResetRequest TryParseCameraResetRequest(string? payload)
        {
            try
            {
                var root = string.IsNullOrWhiteSpace(payload)
                    ? null
                    : Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(payload);
                var center = root?["center"];
                CameraVector3? vector = null;
                var x = center?["x"]?.Value<double?>();
                var y = center?["y"]?.Value<double?>();
                var z = center?["z"]?.Value<double?>();
                if (x.HasValue && y.HasValue)
                    vector = new CameraVector3(x.Value, y.Value, z ?? double.NaN);

                var fitSize = root?["fitSize"]?.Value<double?>() ?? 0d;
                return new CameraResetRequest(vector, fitSize);
            }
            catch
            {
                return new CameraResetRequest(null, 0d);
            }
        }

        /// <summary>
        /// Does nothing after the orientation math has been disabled, while a timer already exists,
        /// before a broker is set, or during disposal, so repeated project-open callbacks create
        /// only one timer. Timer ticks publish only on change; the first publish is forced.
        /// </summary>
        private void StartCameraStatePublishing()
        {
            if (_cameraOrientationMathUnavailable)
                return;
            if (_cameraStateTimer != null || _broker == null || _pluginDisposing)
                return;

            _cameraStateTimer = new System.Windows.Forms.Timer { Interval = CameraStatePollIntervalMs };
            _cameraStateTimer.Tick += (_, _) => PublishCurrentCameraState();
            _cameraStateTimer.Start();
            PublishCurrentCameraState(force: true);
        }

        /// <summary>
        /// Clearing the last published snapshot makes the first publish after a restart go out even
        /// if the camera has not moved.
        /// </summary>
        private void StopCameraStatePublishing()
        {
            _cameraStateTimer?.Stop();
            _cameraStateTimer?.Dispose();
            _cameraStateTimer = null;
            _lastPublishedCameraState = null;
        }

        /// <summary>
        /// Latches once, stops the poll timer and logs a single warning; later failures return
        /// early.
        /// </summary>
        private void DisableCameraStatePublishingDueToMissingCommon(Exception ex)
        {
            if (_cameraOrientationMathUnavailable)
                return;
            _cameraOrientationMathUnavailable = true;
            StopCameraStatePublishing();
            Logger.Warn(
                ex,
                "CameraOrientationMath missing from Velveren.Common — mixed ProgramData payload. Camera state publish disabled; reinstall / update Зиккурат.");
        }

        /// <summary>
        /// Timer ticks call this with force false and publish only when the state differs from the
        /// last one. A closed model or a non-3D view publishes an invalid state with a reason
        /// instead. The inner try catches type-load and missing-method failures from the
        /// orientation math, and the outer catch covers the same type-load failure elsewhere; both
        /// disable publishing for good. Other exceptions are only logged.
        /// </summary>
        private void PublishCurrentCameraState(bool force = false)
        {
            if (_cameraOrientationMathUnavailable)
                return;
            try
            {
                if (_broker == null || _pluginDisposing)
                    return;
                if (RengaComLifecycleGuard.ProjectModelClosed || _import == null || !IsActiveView3D())
                {
                    PublishCameraStateUnavailable(
                        RengaComLifecycleGuard.ProjectModelClosed ? "project_closed" : "not_3d_view",
                        force);
                    return;
                }

                var cam = _import.GetCameraPosition();
                var position = ToCameraVector(cam.CameraPosition);
                var target = ToCameraVector(cam.TargetPosition);
                var up = ToCameraVector(cam.UpVector);
                var forwardRaw = new CameraVector3(
                    target.X - position.X,
                    target.Y - position.Y,
                    target.Z - position.Z);
                CameraVector3 forward;
                try
                {
                    // A zero-length forward vector, with eye equal to target, cannot be normalized
                    // and is reported as invalid_camera.
                    if (!TryNormalizeCameraForward(forwardRaw, out forward))
                    {
                        PublishCameraStateUnavailable("invalid_camera", force);
                        return;
                    }
                }
                catch (TypeLoadException ex)
                {
                    DisableCameraStatePublishingDueToMissingCommon(ex);
                    return;
                }
                catch (MissingMethodException ex)
                {
                    DisableCameraStatePublishingDueToMissingCommon(ex);
                    return;
                }

                var state = new CameraStateSnapshot
                {
                    TimestampUtc = DateTime.UtcNow,
                    ViewId = "active",
                    ViewKind = "3d",
                    IsValid = true,
                    Position = position,
                    Target = target,
                    UpVector = up,
                    Forward = forward,
                };

                // Forward is not compared because it follows from position and target.
                if (!force && AreCameraStatesEquivalent(_lastPublishedCameraState, state))
                    return;
                PublishCameraState(state);
            }
            catch (TypeLoadException ex)
            {
                DisableCameraStatePublishingDueToMissingCommon(ex);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "PublishCurrentCameraState failed");
            }
        }

        /// <summary>
        /// Wraps the only call into CameraOrientationMath. A missing type or method therefore
        /// surfaces as an exception at this call, where PublishCurrentCameraState can catch it,
        /// rather than while the JIT compiles the caller.
        /// </summary>
        private static bool TryNormalizeCameraForward(CameraVector3 forward, out CameraVector3 normalized)
        {
            return CameraOrientationMath.TryNormalize(forward, out normalized);
        }

        /// <summary>
        /// Defaults to a forced publish for one-off events such as project close. The poll path
        /// passes force false, so an unchanged unavailable reason is published once and then
        /// suppressed.
        /// </summary>
        private void PublishCameraStateUnavailable(string reason, bool force = true)
        {
            if (_broker == null || _pluginDisposing)
                return;

            var state = new CameraStateSnapshot
            {
                TimestampUtc = DateTime.UtcNow,
                ViewId = "active",
                ViewKind = "unknown",
                IsValid = false,
                Reason = reason,
            };

            if (!force && AreCameraStatesEquivalent(_lastPublishedCameraState, state))
                return;
            PublishCameraState(state);
        }

        /// <summary>
        /// The with expression produces a copy stamped with the next sequence number. That copy is
        /// remembered for the duplicate check and serialized to the camera_changed topic.
        /// </summary>
        private void PublishCameraState(CameraStateSnapshot state)
        {
            var publishedState = state with
            {
                Sequence = ++_cameraStateSequence,
            };
            _lastPublishedCameraState = publishedState;
            _broker?.Publish(new Message(
                "renga/event/view/camera_changed",
                Newtonsoft.Json.JsonConvert.SerializeObject(publishedState)));
        }

        private static CameraVector3 ToCameraVector(Point3D point)
        {
            return new CameraVector3(point.X, point.Y, point.Z);
        }

        /// <summary>
        /// States differ when there is no previous state, when validity differs or when the reason
        /// differs. Two invalid states with the same reason are equal. Valid states compare
        /// position, target and up vector within CameraStateEpsilon.
        /// </summary>
        private static bool AreCameraStatesEquivalent(CameraStateSnapshot? previous, CameraStateSnapshot current)
        {
            if (previous == null || previous.IsValid != current.IsValid || previous.Reason != current.Reason)
                return false;
            if (!previous.IsValid)
                return true;
            return AreCameraVectorsEquivalent(previous.Position, current.Position)
                && AreCameraVectorsEquivalent(previous.Target, current.Target)
                && AreCameraVectorsEquivalent(previous.UpVector, current.UpVector);
        }

        /// <summary>
        /// Per-axis test, not a distance test; for example a shift of 0.00008 on every axis still
        /// counts as equivalent.
        /// </summary>
        private static bool AreCameraVectorsEquivalent(CameraVector3 left, CameraVector3 right)
        {
            return Math.Abs(left.X - right.X) <= CameraStateEpsilon
                && Math.Abs(left.Y - right.Y) <= CameraStateEpsilon
                && Math.Abs(left.Z - right.Z) <= CameraStateEpsilon;
        }

        /// <summary>
        /// Both ordinary 3D views and assembly views count as 3D. Any COM error counts as not 3D,
        /// which hides the cube and suppresses camera actions.
        /// </summary>
        private bool IsActiveView3D()
        {
            try
            {
                if (_import == null)
                    return false;
                var view = _import.GetActiveView();
                if (view == null)
                    return false;
                var type = view.Type;
                return type == Renga.ViewType.ViewType_View3D || type == Renga.ViewType.ViewType_Assembly;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "IsActiveView3D");
                return false;
            }
        }

        /// <summary>
        /// Each settings gate defaults to false when the configuration or its Experimental section
        /// is missing, or when reading it throws, so an overlay stays hidden until it is explicitly
        /// enabled.
        /// </summary>
        private bool IsCubeAllowedBySettings()
        {
            try
            {
                return _cfg.ConfigObject?.Experimental?.ViewCubeEnabled ?? false;
            }
            catch
            {
                return false;
            }
        }

        private bool IsStampAllowedBySettings()
        {
            try
            {
                return _cfg.ConfigObject?.Experimental?.ViewportToolbarEnabled ?? false;
            }
            catch
            {
                return false;
            }
        }

        private bool IsStyleBarAllowedBySettings()
        {
            try
            {
                return _cfg.ConfigObject?.Experimental?.VisualStyleBarEnabled ?? false;
            }
            catch
            {
                return false;
            }
        }

        private string ResolveStyleBarPlacement()
        {
            var raw = _cfg.ConfigObject?.Experimental?.VisualStyleBarPlacement;
            return VisualStyleBarPlacements.Normalize(raw);
        }

        /// <summary>
        /// Missing values default to 45 px and the result is clamped to 0..120; for example 200
        /// becomes 120 and -5 becomes 0.
        /// </summary>
        private int ResolveStyleBarEdgeGap()
        {
            var raw = _cfg.ConfigObject?.Experimental?.VisualStyleBarEdgeGapPx ?? 45;
            return Math.Clamp(raw, 0, 120);
        }

        /// <summary>
        /// Only the Left placement gets a vertical web layout; every other normalized placement is
        /// horizontal.
        /// </summary>
        private string ResolveStyleBarWebLayout()
        {
            return ResolveStyleBarPlacement() == "Left" ? "vertical" : "horizontal";
        }

        /// <summary>
        /// Reads placement and gap on the calling thread and applies them on the bar's UI thread.
        /// </summary>
        private void ApplyStyleBarPlacementFromSettings()
        {
            FormVisualStyleBar bar;
            lock (_styleBarLock)
                bar = _styleBar;
            if (bar == null || bar.IsDisposed)
                return;

            var placement = ResolveStyleBarPlacement();
            var gap = ResolveStyleBarEdgeGap();
            InvokeOnStyleBar(bar, () => bar.ApplyPlacement(placement, gap));
        }

        private static string GetConfiguredStampPropertyId(Configuration<HostSharedSettings> cfg)
        {
            return cfg.ConfigObject?.Experimental?.PropertyStampPropertyId?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Uses the configured slots when there are any. With none configured, and only while the
        /// property manager can be queried, it falls back to a single slot for the built-in workset
        /// property if that property is registered, carrying the legacy single selected value.
        /// Errors during the fallback leave the list empty.
        /// </summary>
        private List<PropertyStampSlotSettings> ResolveStampSlots()
        {
            var experimental = _cfg.ConfigObject?.Experimental;
            var slots = PropertyStampSettingsHelper.GetNormalizedSlots(experimental);
            if (slots.Count == 0 && _import != null && CanQueryPropertyManagerForStamp())
            {
                try
                {
                    if (App.IsBuiltInWorksetPropertyRegistered(_import.GetProject()?.PropertyManager))
                    {
                        slots.Add(new PropertyStampSlotSettings
                        {
                            PropertyId = App.BuiltInWorksetPropertyId,
                            SelectedValue = experimental?.PropertyStampSelectedValue ?? string.Empty,
                        });
                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, "ResolveStampSlots");
                }
            }
            return slots;
        }

        private string ResolveStampPropertyId()
        {
            var slots = ResolveStampSlots();
            return slots.Count > 0 ? slots[0].PropertyId?.Trim() ?? string.Empty : string.Empty;
        }

        /// <summary>
        /// Normalizes the stamp value. For the built-in workset property it also normalizes the
        /// label and turns a blank result into "Общий", so that slot always carries a non-blank
        /// value.
        /// </summary>
        private static string NormalizeSlotSelected(string propertyId, string raw)
        {
            var s = App.NormalizeStampValue(raw ?? string.Empty);
            if (App.IsBuiltInWorksetPropertyId(propertyId))
            {
                s = App.NormalizeBuiltInWorksetLabel(s);
                if (string.IsNullOrWhiteSpace(s))
                    s = "Общий";
            }
            return s;
        }

        /// <summary>
        /// Returns the labels for the panel's visibility and pin buttons. When the property manager
        /// cannot be queried or an input is blank, it returns the defaults hide and lock. A cache
        /// hit is returned directly. Without allowScan, the key is queued for a deferred scan and
        /// the defaults are returned for now. Otherwise the flags are scanned once and cached,
        /// including the defaults for a null match.
        /// </summary>
        private (string VisibilityAction, string PinAction) ResolveNavActions(string propertyId, string selected, bool allowScan)
        {
            if (_import == null || !CanQueryPropertyManagerForStamp()
                || string.IsNullOrWhiteSpace(propertyId) || string.IsNullOrWhiteSpace(selected))
            {
                return ("hide", "lock");
            }

            // The NUL separator cannot appear in either part, so OnStampNavDeferTick can split the
            // key back unambiguously.
            var key = propertyId + "\0" + selected;
            if (_stampNavActionsCache.TryGetValue(key, out var cached))
            {
                PropertyStampPerf.LogMs("navCache", 0, "kind=merged hit=1");
                return cached;
            }

            if (!allowScan)
            {
                ScheduleStampNavScanRefresh(key);
                return ("hide", "lock");
            }

            var sw = Stopwatch.StartNew();
            var match = _import.TryGetStampNavFlagsByStampValue(propertyId, selected);
            PropertyStampPerf.LogMs("navCache", sw.ElapsedMilliseconds,
                $"kind=merged hit=0 flagsOnly=1");
            // show only when every matched object is hidden, meaning none visible and at least one
            // hidden. unlock only when every matched object is pinned. Mixed or empty matches keep
            // hide and lock.
            var visibilityAction = match != null && !match.AnyVisible && match.AnyHidden ? "show" : "hide";
            var pinAction = match != null && !match.AnyUnpinned && match.AnyPinned ? "unlock" : "lock";
            var resolvedPair = (visibilityAction, pinAction);
            _stampNavActionsCache[key] = resolvedPair;
            return resolvedPair;
        }

        /// <summary>
        /// Each call restarts the 400 ms timer, so a burst of builds collapses into one scan pass.
        /// Removing the Tick handler before adding it keeps exactly one subscription across
        /// repeated calls.
        /// </summary>
        private void ScheduleStampNavScanRefresh(string scanKey)
        {
            try
            {
                if (_pluginDisposing || string.IsNullOrEmpty(scanKey))
                    return;
                _stampNavDeferKeys.Add(scanKey);
                if (_stampNavDeferTimer == null)
                    _stampNavDeferTimer = new System.Windows.Forms.Timer { Interval = StampNavDeferMs };
                _stampNavDeferTimer.Stop();
                _stampNavDeferTimer.Tick -= OnStampNavDeferTick;
                _stampNavDeferTimer.Tick += OnStampNavDeferTick;
                _stampNavDeferTimer.Start();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "ScheduleStampNavScanRefresh");
            }
        }

        /// <summary>
        /// The pending keys are copied and cleared before scanning. Keys without a propertyId or
        /// without a value are skipped. If new keys arrived meanwhile the timer is re-armed;
        /// otherwise the overlay is rebuilt with resolveNavScan true, which now mostly hits the
        /// freshly filled cache.
        /// </summary>
        private void OnStampNavDeferTick(object sender, EventArgs e)
        {
            try
            {
                _stampNavDeferTimer?.Stop();
                if (_pluginDisposing || RengaComLifecycleGuard.ProjectModelClosed || !CanQueryPropertyManagerForStamp())
                    return;
                var keys = _stampNavDeferKeys.ToArray();
                _stampNavDeferKeys.Clear();
                foreach (var key in keys)
                {
                    var sep = key.IndexOf('\0');
                    if (sep <= 0 || sep >= key.Length - 1)
                        continue;
                    var propertyId = key[..sep];
                    var selected = key[(sep + 1)..];
                    ResolveNavActions(propertyId, selected, allowScan: true);
                }
                if (_stampNavDeferKeys.Count > 0)
                    _stampNavDeferTimer?.Start();
                else
                    PushStampStateToOverlay(resolveNavScan: true);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "OnStampNavDeferTick");
            }
        }

        /// <summary>
        /// Stops the timer and drops queued keys but keeps the timer object for reuse; Dispose
        /// releases it.
        /// </summary>
        private void StopStampNavDeferTimer()
        {
            if (_stampNavDeferTimer == null)
                return;
            try
            {
                _stampNavDeferTimer.Stop();
                _stampNavDeferTimer.Tick -= OnStampNavDeferTick;
                _stampNavDeferKeys.Clear();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "StopStampNavDeferTimer");
            }
        }

        /// <summary>
        /// The stamp panel and the style bar are allowed in 3D, assembly, level, section and facade
        /// views; any other view type, a missing view or a COM error hides them.
        /// </summary>
        private bool IsPanelOverlayViewContext()
        {
            try
            {
                if (_import == null)
                    return false;
                var view = _import.GetActiveView();
                if (view == null)
                    return false;
                return view.Type switch
                {
                    Renga.ViewType.ViewType_View3D => true,
                    Renga.ViewType.ViewType_Assembly => true,
                    Renga.ViewType.ViewType_Level => true,
                    Renga.ViewType.ViewType_Section => true,
                    Renga.ViewType.ViewType_Facade => true,
                    _ => false,
                };
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "IsPanelOverlayViewContext");
                return false;
            }
        }

        /// <summary>
        /// Delegates readiness to the import's COM guard. A missing import or an active disposal
        /// answers false without asking the guard.
        /// </summary>
        private bool CanQueryPropertyManagerForStamp()
        {
            if (_import == null || _pluginDisposing)
                return false;
            return _import.ComGuard.CanQueryPropertyManager();
        }

        /// <summary>
        /// Проект открыт, но ещё не готов к запросам: отложенно довести HUD,
        /// когда обращения к Renga станут доступны.
        /// </summary>
        private void ScheduleStampHudRefresh(bool resetAttempts = false)
        {
            try
            {
                if (_pluginDisposing)
                    return;
                if (resetAttempts)
                    _stampHudDeferAttempts = 0;
                ArmStampHudDeferTimer();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "ScheduleStampHudRefresh");
            }
        }

        /// <summary>
        /// Restarts the 400 ms one-shot timer. The handler is removed before it is added so
        /// repeated arming never doubles the tick.
        /// </summary>
        private void ArmStampHudDeferTimer()
        {
            try
            {
                if (_pluginDisposing)
                    return;
                _stampHudDeferTimer ??= new System.Windows.Forms.Timer { Interval = StampHudDeferMs };
                _stampHudDeferTimer.Stop();
                _stampHudDeferTimer.Tick -= OnStampHudDeferTick;
                _stampHudDeferTimer.Tick += OnStampHudDeferTick;
                _stampHudDeferTimer.Start();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "ArmStampHudDeferTimer");
            }
        }

        /// <summary>Подстраховка: если проект всё так же заблокирован — перепроверка через guard.</summary>
        private void TryHealProjectGate()
        {
            _import?.ComGuard.TryHeal();
        }

        /// <summary>
        /// Tries to heal the project gate first, then re-checks settings and view type, because
        /// either may have changed since the timer was armed. A still-unready property manager
        /// re-arms the timer. With the cap of 15, the timer fires at most 15 times, about 6 s,
        /// before it gives up. Success resets the counter and shows the full HUD.
        /// </summary>
        private void OnStampHudDeferTick(object sender, EventArgs e)
        {
            try
            {
                _stampHudDeferTimer?.Stop();
                if (_pluginDisposing)
                    return;

                TryHealProjectGate();
                if (RengaComLifecycleGuard.ProjectModelClosed)
                    return;

                if (!IsStampAllowedBySettings() || !IsPanelOverlayViewContext())
                {
                    Logger.Debug(
                        "[PropertyStamp] HUD suppressed: toolbarEnabled={Toolbar}, viewContext={ViewCtx}, configuredPropertyId='{PropertyId}'",
                        IsStampAllowedBySettings(),
                        IsPanelOverlayViewContext(),
                        GetConfiguredStampPropertyId(_cfg));
                    lock (_stampLock)
                    {
                        SuspendStampUnderLock();
                        UpdateStampSelectionSubscription(enable: false);
                    }
                    return;
                }

                if (!CanQueryPropertyManagerForStamp())
                {
                    if (++_stampHudDeferAttempts < StampHudDeferMaxAttempts)
                        ArmStampHudDeferTimer();
                    else
                        Logger.Debug("[PropertyStamp] stamp HUD defer gave up after {Attempts} attempts",
                            _stampHudDeferAttempts);
                    return;
                }

                _stampHudDeferAttempts = 0;
                RefreshStampHud();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "OnStampHudDeferTick");
            }
        }

        private void StopStampHudDeferTimer()
        {
            if (_stampHudDeferTimer == null)
                return;
            try
            {
                _stampHudDeferTimer.Stop();
                _stampHudDeferTimer.Tick -= OnStampHudDeferTick;
                // Не Dispose: тик мог уже начаться и ещё не вернуться.
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "StopStampHudDeferTimer");
            }
        }

        /// <summary>
        /// Синхронизировать оверлеи с активным видом и настройками.
        /// <paramref name="rebindStyleBarView"/> — заново привязать подписку панели стилей к виду.
        /// </summary>
        internal void RefreshViewportHud(bool rebindStyleBarView = true)
        {
            try
            {
                if (_import == null)
                    return;
                TryHealProjectGate();
                if (RengaComLifecycleGuard.ProjectModelClosed)
                    return;

                RefreshCubeHud();
                RefreshStampOnViewportChange();
                RefreshStyleBarHud(rebindView: rebindStyleBarView);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "RefreshViewportHud");
            }
        }

        /// <summary>
        /// A disallowed setting or view type suspends the panel and drops its selection
        /// subscription. When Renga is not ready yet, an empty shell is shown at once. In every
        /// allowed case the full refresh is deferred through the HUD timer, so real data appears at
        /// least 400 ms later.
        /// </summary>
        private void RefreshStampOnViewportChange(bool resetDeferAttempts = false)
        {
            if (!IsStampAllowedBySettings() || !IsPanelOverlayViewContext())
            {
                lock (_stampLock)
                {
                    SuspendStampUnderLock();
                    UpdateStampSelectionSubscription(enable: false);
                }
                return;
            }

            if (!CanQueryPropertyManagerForStamp())
            {
                // Проект ещё не готов — показываем оболочку панели без данных Renga.
                RefreshStampShellHud();
            }
            ScheduleStampHudRefresh(resetDeferAttempts);
        }

        /// <summary>
        /// The theme is pushed after the lock is released; PushCubeThemeToOverlay takes _cubeLock
        /// again itself.
        /// </summary>
        private void RefreshCubeHud()
        {
            lock (_cubeLock)
            {
                if (!IsCubeAllowedBySettings() || !IsActiveView3D())
                {
                    SuspendCubeUnderLock();
                    return;
                }

                EnsureCubeVisible();
            }
            PushCubeThemeToOverlay();
        }

        /// <summary>
        /// The selection subscription is enabled only together with a visible panel and is dropped
        /// whenever the panel is suspended, so hidden panels never react to selection changes.
        /// </summary>
        private void RefreshStampHud()
        {
            lock (_stampLock)
            {
                if (!IsStampAllowedBySettings() || !IsPanelOverlayViewContext())
                {
                    SuspendStampUnderLock();
                    UpdateStampSelectionSubscription(enable: false);
                    return;
                }

                EnsureStampVisible();
                UpdateStampSelectionSubscription(enable: true);
            }
        }

        /// <summary>
        /// Shows the panel frame without data and without a selection subscription, used while the
        /// property manager is still unavailable.
        /// </summary>
        private void RefreshStampShellHud()
        {
            lock (_stampLock)
            {
                if (!IsStampAllowedBySettings() || !IsPanelOverlayViewContext())
                {
                    SuspendStampUnderLock();
                    UpdateStampSelectionSubscription(enable: false);
                    return;
                }

                EnsureStampShellVisible();
            }
        }

        /// <param name="rebindView">
        /// Заново привязаться к событиям активного вида (см. ModelViewVisibilityChangedSubscription.Refresh).
        /// </param>
        private void RefreshStyleBarHud(bool rebindView = true)
        {
            lock (_styleBarLock)
            {
                if (!IsStyleBarAllowedBySettings() || !IsPanelOverlayViewContext()
                    || !CanQueryVisualStyleBar())
                {
                    SuspendStyleBarUnderLock();
                    UpdateStyleBarSubscriptions(enable: false);
                    return;
                }

                EnsureStyleBarVisible();
                UpdateStyleBarSubscriptions(enable: true, rebindView: rebindView);
                ApplyStyleBarPlacementFromSettings();
                PushStyleBarStateToOverlay();
            }
        }

        private bool CanQueryVisualStyleBar()
        {
            if (_import == null || _pluginDisposing || RengaComLifecycleGuard.ProjectModelClosed)
                return false;
            try
            {
                return _import.HasProject();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "CanQueryVisualStyleBar");
                return false;
            }
        }

        /// <summary>
        /// Idempotent: enabling twice keeps the first subscription, and a missing import leaves it
        /// disabled. Disabling disposes and clears it.
        /// </summary>
        private void UpdateStampSelectionSubscription(bool enable)
        {
            try
            {
                if (!enable)
                {
                    _stampSelectionSubscription?.Dispose();
                    _stampSelectionSubscription = null;
                    return;
                }
                if (_stampSelectionSubscription != null || _import == null)
                    return;
                _stampSelectionSubscription = _import.SubscribeModelSelectionChanged(OnStampSelectionChanged);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "UpdateStampSelectionSubscription");
            }
        }

        /// <summary>
        /// Selection events are ignored during bulk assignment, because the assignment itself
        /// changes what Renga reports. Otherwise they only arm the 250 ms debounce.
        /// </summary>
        private void OnStampSelectionChanged(object sender, EventArgs e)
        {
            try
            {
                if (_pluginDisposing || RengaComLifecycleGuard.ProjectModelClosed || _stampBulkAssignInProgress)
                    return;
                if (!IsStampAllowedBySettings())
                    return;
                ArmStampSelectionDebounce();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "OnStampSelectionChanged");
            }
        }

        private void ArmStampSelectionDebounce()
        {
            try
            {
                if (_pluginDisposing)
                    return;
                _stampSelectionDebounceTimer ??= new System.Windows.Forms.Timer { Interval = StampSelectionDebounceMs };
                _stampSelectionDebounceTimer.Stop();
                _stampSelectionDebounceTimer.Tick -= OnStampSelectionDebounceTick;
                _stampSelectionDebounceTimer.Tick += OnStampSelectionDebounceTick;
                _stampSelectionDebounceTimer.Start();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "ArmStampSelectionDebounce");
            }
        }

        /// <summary>
        /// Rebuilds the panel once per burst of selection changes. A pending value write is
        /// re-scheduled, so a selection change does not drop it.
        /// </summary>
        private void OnStampSelectionDebounceTick(object sender, EventArgs e)
        {
            try
            {
                _stampSelectionDebounceTimer?.Stop();
                if (_pluginDisposing || _stampBulkAssignInProgress)
                    return;
                PushStampStateToOverlay();
                // Ожидающий Value при смене выделения не сбрасывать.
                if (_stampService?.HasPending == true)
                    ScheduleStampFlush();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "OnStampSelectionDebounceTick");
            }
        }

        /// <summary>
        /// Запрос немедленного применения Value с коалесцингом: если применение уже стоит
        /// в очереди UI-потока — ставим флаг повтора вместо второго запроса.
        /// </summary>
        private void ScheduleStampFlush()
        {
            if (Interlocked.CompareExchange(ref _stampFlushPosted, 1, 0) != 0)
            {
                Interlocked.Exchange(ref _stampFlushReschedule, 1);
                Logger.Debug("[PropertyStamp] schedule flush coalesced, thread={ThreadId}",
                    Thread.CurrentThread.ManagedThreadId);
                return;
            }

            Logger.Debug("[PropertyStamp] schedule flush requested, thread={ThreadId}",
                Thread.CurrentThread.ManagedThreadId);
            PostToOverlayUiThread(() =>
            {
                try
                {
                    FlushStampNow();
                }
                finally
                {
                    Interlocked.Exchange(ref _stampFlushPosted, 0);
                    if (Interlocked.Exchange(ref _stampFlushReschedule, 0) == 1)
                        ScheduleStampFlush();
                }
            });
        }

        /// <summary>Запуск таймера ретрая с текущим интервалом.</summary>
        private void ArmStampRetryTimer()
        {
            try
            {
                if (_pluginDisposing)
                    return;
                _stampFlushTimer ??= CreateStampFlushTimer();
                _stampFlushTimer.Interval = _stampFlushIntervalMs;
                _stampFlushTimer.Stop();
                _stampFlushTimer.Start();
                Logger.Debug("[PropertyStamp] retry timer armed, interval={IntervalMs}ms, thread={ThreadId}",
                    _stampFlushIntervalMs, Thread.CurrentThread.ManagedThreadId);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "ArmStampRetryTimer");
            }
        }

        /// <summary>
        /// One-shot: the tick stops the timer before running the flush, and a further retry is
        /// armed only by RunStampFlushCore when writes are still pending.
        /// </summary>
        private System.Windows.Forms.Timer CreateStampFlushTimer()
        {
            var timer = new System.Windows.Forms.Timer { Interval = _stampFlushIntervalMs };
            timer.Tick += (_, _) =>
            {
                try
                {
                    timer.Stop();
                    Logger.Debug("[PropertyStamp] retry timer tick, thread={ThreadId}",
                        Thread.CurrentThread.ManagedThreadId);
                    RunStampFlushCore();
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, "StampFlushTimer tick");
                }
            };
            return timer;
        }

        /// <summary>
        /// An explicit flush cancels any waiting retry and restarts the backoff at the 500 ms
        /// minimum.
        /// </summary>
        private void FlushStampNow()
        {
            try
            {
                _stampFlushTimer?.Stop();
                _stampFlushIntervalMs = StampFlushIntervalMinMs;
                RunStampFlushCore();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "FlushStampNow");
            }
        }

        /// <summary>
        /// Одна попытка применения Value к Renga; при неудаче — ретрай с увеличенным интервалом.
        /// </summary>
        private void RunStampFlushCore()
        {
            if (_stampFlushInProgress)
            {
                Interlocked.Exchange(ref _stampFlushReschedule, 1);
                Logger.Debug(
                    "[PropertyStamp] flush skipped: already in progress, thread={ThreadId}",
                    Thread.CurrentThread.ManagedThreadId);
                return;
            }

            _stampFlushInProgress = true;
            var keepPendingRetry = false;
            try
            {
                Logger.Debug("[PropertyStamp] flush execute, thread={ThreadId}",
                    Thread.CurrentThread.ManagedThreadId);
                keepPendingRetry = _stampService?.FlushPending() == true;
                if (keepPendingRetry)
                {
                    if (_stampFlushBackoff)
                        _stampFlushIntervalMs = Math.Min(_stampFlushIntervalMs + 300, StampFlushIntervalMaxMs);
                    else
                        _stampFlushBackoff = true;
                    ArmStampRetryTimer();
                }
                else
                {
                    _stampFlushBackoff = false;
                    _stampFlushIntervalMs = StampFlushIntervalMinMs;
                }
            }
            finally
            {
                _stampFlushInProgress = false;
                if (!keepPendingRetry && _stampService?.HasPending == true)
                    ScheduleStampFlush();
            }
        }

        /// <summary>
        /// Prefers the stamp form's thread, then the cube's, because flushes must run on an overlay
        /// UI thread. Without a form that has a handle, the flush is marked deferred and the posted
        /// flag is released, so later requests are not coalesced into a flush that will never run.
        /// </summary>
        private void PostToOverlayUiThread(Action action)
        {
            Form target = null;
            lock (_stampLock)
            {
                if (_stamp != null && !_stamp.IsDisposed)
                    target = _stamp;
            }
            if (target == null)
            {
                lock (_cubeLock)
                {
                    if (_cube != null && !_cube.IsDisposed)
                        target = _cube;
                }
            }
            if (target is { IsHandleCreated: true })
            {
                if (target.InvokeRequired)
                {
                    Logger.Debug("[PropertyStamp] post to overlay UI thread via BeginInvoke, target={Target}, thread={ThreadId}",
                        target.GetType().Name, Thread.CurrentThread.ManagedThreadId);
                    target.BeginInvoke(action);
                }
                else
                {
                    action();
                }
                return;
            }
            Logger.Debug("[PropertyStamp] overlay not ready, defer flush, thread={ThreadId}",
                Thread.CurrentThread.ManagedThreadId);
            _stampFlushDeferred = true;
            Interlocked.Exchange(ref _stampFlushPosted, 0);
        }

        private void TryRunDeferredStampFlush()
        {
            if (!_stampFlushDeferred)
                return;
            _stampFlushDeferred = false;
            Logger.Debug("[PropertyStamp] run deferred flush, thread={ThreadId}", Thread.CurrentThread.ManagedThreadId);
            FlushStampNow();
        }

        /// <summary>
        /// Requires a live viewport window handle. An existing form is resumed if hidden. Otherwise
        /// a new form is created with the face-click, orientation-poll, orbit and turn callbacks.
        /// It is shown on the calling thread, with the background option taken from settings.
        /// </summary>
        private void EnsureCubeVisible()
        {
            try
            {
                var hParent = _import.GetWindowHandle();
                var hParentPtr = new IntPtr(hParent);
                if (hParentPtr == IntPtr.Zero || !IsWindow(hParentPtr))
                    return;
                if (_cube != null && !_cube.IsDisposed)
                {
                    if (!_cube.Visible)
                        InvokeOnCube(_cube, _cube.ResumeOverlay);
                    return;
                }

                _cube = new FormViewCube(
                    hParentPtr,
                    OnCubeFaceClicked,
                    PollCameraOrientationJson,
                    OnCubeOrbitDelta,
                    OnCubeTurn);
                _cube.SetUseFakeViewCubeBackground(_cfg.ConfigObject?.Experimental?.UseFakeViewCubeBackground ?? false);
                Logger.Debug("[ViewCube] renderer=WebView2");
                _cube.Show();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "EnsureCubeVisible");
            }
        }

        /// <summary>
        /// After ensuring the form, it pushes full state, runs any flush that was deferred for lack
        /// of a form, and starts WebView initialization if it is not ready yet.
        /// </summary>
        private void EnsureStampVisible()
        {
            try
            {
                if (!TryEnsureStampFormCreated())
                    return;

                PushStampStateToOverlay();
                TryRunDeferredStampFlush();
                if (!_stamp.IsWebViewReady)
                    InvokeOnStamp(_stamp, () => _stamp.TryEnsureWebViewAsync());
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "EnsureStampVisible");
            }
        }

        private void EnsureStampShellVisible()
        {
            try
            {
                if (!TryEnsureStampFormCreated())
                    return;

                PushStampSkeletonStateToOverlay();
                if (!_stamp.IsWebViewReady)
                    InvokeOnStamp(_stamp, () => _stamp.TryEnsureWebViewAsync());
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "EnsureStampShellVisible");
            }
        }

        /// <summary>
        /// Returns false when the viewport handle is zero or not a window. An existing undisposed
        /// form is resumed if hidden and reused. Otherwise a new form is created with the seven
        /// panel callbacks.
        /// </summary>
        private bool TryEnsureStampFormCreated()
        {
            var hParent = _import.GetWindowHandle();
            var hParentPtr = new IntPtr(hParent);
            if (hParentPtr == IntPtr.Zero || !IsWindow(hParentPtr))
                return false;

            if (_stamp != null && !_stamp.IsDisposed)
            {
                if (!_stamp.Visible)
                    InvokeOnStamp(_stamp, _stamp.ResumeOverlay);
                return true;
            }

            _stamp = new FormPropertyStamp(
                hParentPtr,
                OnStampValueChanged,
                OnStampAssignToSelection,
                OnStampSelectSelection,
                OnStampIsolateSelection,
                OnStampHideSelection,
                OnStampLockSelection,
                OnStampFixMissingProperty);
            _stamp.Show();
            Logger.Info("[PropertyStamp] overlay shown, slotCount={SlotCount}, configured='{ConfiguredId}'",
                ResolveStampSlots().Count, GetConfiguredStampPropertyId(_cfg));
            return true;
        }

        private void PushStampSkeletonStateToOverlay()
        {
            if (_stamp == null || _stamp.IsDisposed)
                return;

            var state = BuildStampSkeletonOverlayState();
            InvokeOnStamp(_stamp, () => _stamp.PushStampState(state));
        }

        /// <summary>
        /// Placeholder state: no slots, no selection key and no assignment status, but the real
        /// theme, width and name setting, so the shell already matches the final look.
        /// </summary>
        private object BuildStampSkeletonOverlayState()
        {
            var experimental = _cfg.ConfigObject?.Experimental;
            return new
            {
                slots = Array.Empty<object>(),
                canCreateParameter = true,
                showPropertyNames = experimental?.PropertyStampShowPropertyNames == true,
                maxPanelWidth = GetStampMaxPanelWidth(),
                theme = BuildStampThemeState(CurrentTheme()),
                bulkAssignInProgress = false,
                assignStatusText = string.Empty,
            };
        }

        /// <summary>
        /// The state is built synchronously on the calling thread, where the Renga queries run, and
        /// only the push into the WebView is marshalled with BeginInvoke. The optional override
        /// pins one slot's displayed value.
        /// </summary>
        private void PushStampStateToOverlay(int? selectionOverrideSlotIndex = null, string? selectionDisplayOverride = null, bool resolveNavScan = false)
        {
            if (_stamp == null || _stamp.IsDisposed)
                return;
            if (!CanQueryPropertyManagerForStamp())
                return;

            var sw = PropertyStampPerf.Start();
            var state = BuildStampOverlayState(selectionOverrideSlotIndex, selectionDisplayOverride, resolveNavScan);
            var buildMs = sw.ElapsedMilliseconds;
            // Async: не блокировать поток (в т.ч. Renga COM) на ExecuteScriptAsync WebView2.
            InvokeOnStamp(_stamp, () =>
            {
                var pushSw = PropertyStampPerf.Start();
                _stamp.PushStampState(state);
                PropertyStampPerf.Log("push", pushSw, $"buildMs={buildMs} navScan={(resolveNavScan ? 1 : 0)}");
            });
            PropertyStampPerf.Log("pushTotal", sw, $"buildMs={buildMs} navScan={(resolveNavScan ? 1 : 0)} async=1");
        }

        /// <summary>
        /// Builds one entry per configured slot: descriptor, selection state, navigation labels,
        /// match flag and control value. Descriptor and selection reads happen only while the
        /// property manager can be queried. Timings and model counts go into the performance
        /// accumulator, which is logged at the end.
        /// </summary>
        private object BuildStampOverlayState(int? selectionOverrideSlotIndex = null, string? selectionDisplayOverride = null, bool resolveNavScan = false)
        {
            var totalSw = PropertyStampPerf.Start();
            var acc = new PropertyStampPerf.BuildAccumulator();

            var experimental = _cfg.ConfigObject?.Experimental;
            var slotSettings = ResolveStampSlots();
            acc.SlotCount = slotSettings.Count;
            _import?.TryGetPropertyStampModelCounts(out acc.PropertyCount, out acc.ObjectCount);
            var slots = new List<object>();

            for (var slotIndex = 0; slotIndex < slotSettings.Count; slotIndex++)
            {
                var slotSetting = slotSettings[slotIndex];
                var propertyId = slotSetting.PropertyId?.Trim() ?? string.Empty;
                var selected = NormalizeSlotSelected(propertyId, slotSetting.SelectedValue);
                PropertyStampDescriptor? descriptor = null;
                if (CanQueryPropertyManagerForStamp() && !string.IsNullOrWhiteSpace(propertyId))
                {
                    var descriptorSw = Stopwatch.StartNew();
                    descriptor = _import?.TryGetPropertyStampDescriptor(propertyId);
                    acc.DescriptorMs += descriptorSw.ElapsedMilliseconds;
                }

                PropertyStampSelectionState selection;
                // The caller's override, used right after a successful assignment, shows the
                // assigned value without re-reading Renga; HasSelection still reflects the live
                // selection.
                if (selectionOverrideSlotIndex == slotIndex && !string.IsNullOrWhiteSpace(selectionDisplayOverride))
                {
                    selection = new PropertyStampSelectionState
                    {
                        HasSelection = _import?.GetSelectedObjects() is { Count: > 0 },
                        Display = selectionDisplayOverride,
                        DistinctValues = new[] { selectionDisplayOverride },
                    };
                }
                else if (!_stampBulkAssignInProgress)
                {
                    // Normal path: read the selection's value for this property, or an empty state
                    // when the property is blank or Renga cannot be queried.
                    var selSw = Stopwatch.StartNew();
                    selection = !string.IsNullOrWhiteSpace(propertyId) && _import != null && CanQueryPropertyManagerForStamp()
                        ? _import.TryReadStampValueForSelection(propertyId)
                        : new PropertyStampSelectionState();
                    acc.SelectionMs += selSw.ElapsedMilliseconds;
                }
                else if (_stampAssignSlotIndex == slotIndex && !string.IsNullOrWhiteSpace(_stampAssignTargetValue))
                {
                    // During bulk assignment, the slot being assigned shows its target value as a
                    // uniform selection.
                    selection = new PropertyStampSelectionState
                    {
                        HasSelection = true,
                        Display = _stampAssignTargetValue,
                        DistinctValues = new[] { _stampAssignTargetValue },
                    };
                }
                else
                {
                    // During bulk assignment, other slots are read normally; when they cannot be
                    // read, they show as selected but empty rather than as no selection.
                    selection = _import != null && CanQueryPropertyManagerForStamp() && !string.IsNullOrWhiteSpace(propertyId)
                        ? _import.TryReadStampValueForSelection(propertyId)
                        : new PropertyStampSelectionState { HasSelection = true };
                }
                // Navigation buttons are offered only for Enumeration and String properties that
                // have a non-blank default value.
                var hasEnum = !string.IsNullOrWhiteSpace(propertyId)
                    && (string.Equals(descriptor?.PropertyType, "Enumeration", StringComparison.Ordinal)
                        || string.Equals(descriptor?.PropertyType, "String", StringComparison.Ordinal));
                var canNav = hasEnum && !string.IsNullOrWhiteSpace(selected);
                string visibilityAction;
                string pinAction;
                if (canNav)
                {
                    var navSw = Stopwatch.StartNew();
                    (visibilityAction, pinAction) = ResolveNavActions(propertyId, selected, resolveNavScan);
                    acc.NavScanMs += navSw.ElapsedMilliseconds;
                    acc.NavScanCalls += resolveNavScan ? 1 : 0;
                }
                else
                {
                    visibilityAction = "hide";
                    pinAction = "lock";
                }
                var isSelected = DoesStampSelectionMatchSelected(propertyId, selection, selected, descriptor);
                // The clear control appears only for an existing property whose selected objects
                // all have an empty value.
                var showClear = selection.HasSelection
                    && selection.DisplayKind == PropertyStampSelectionDisplayKind.Empty
                    && descriptor != null
                    && !string.IsNullOrWhiteSpace(propertyId);
                var controlInfo = ResolveStampControlValue(selection, selected);
                var controlValue = controlInfo.controlValue;
                var valueDisplayKind = controlInfo.displayKindName;
                var selectionValues = ResolveSelectionValues(selection);

                slots.Add(new
                {
                    slotIndex,
                    propertyId,
                    propertyName = descriptor?.Name ?? string.Empty,
                    propertyType = descriptor?.PropertyType ?? string.Empty,
                    options = descriptor?.EnumerationValues ?? new List<string>(),
                    selected,
                    controlValue,
                    valueDisplayKind,
                    selectionValues,
                    isBuiltInWorkset = App.IsBuiltInWorksetPropertyId(propertyId),
                    hasSelection = selection.HasSelection,
                    selectionMatches = isSelected,
                    showClear,
                    hasEnum,
                    canNav,
                    visibilityAction,
                    pinAction,
                });
            }

            // selectionKey fingerprints the selection this state was built for. The panel sends it
            // back with an assignment, so OnStampAssignToSelection can reject an assignment made
            // against a stale selection.
            var result = new
            {
                slots,
                canCreateParameter = false,
                showPropertyNames = experimental?.PropertyStampShowPropertyNames == true,
                maxPanelWidth = GetStampMaxPanelWidth(),
                theme = BuildStampThemeState(CurrentTheme()),
                bulkAssignInProgress = _stampBulkAssignInProgress,
                assignStatusText = _stampAssignStatusText ?? string.Empty,
                selectionKey = TryBuildCurrentStampSelectionKey(),
            };
            acc.LogTotal(totalSw);
            return result;
        }

        /// <summary>
        /// Значения выделения для таблицы свойств.
        /// </summary>
        private static List<string> ResolveSelectionValues(PropertyStampSelectionState selection)
        {
            if (!selection.HasSelection || selection.DisplayKind == PropertyStampSelectionDisplayKind.Empty)
                return new List<string>();

            if (selection.DistinctValues is { Count: > 0 })
            {
                var list = new List<string>(selection.DistinctValues.Count);
                foreach (var d in selection.DistinctValues)
                {
                    var v = d?.Trim() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(v) && v != "â€”" && !string.Equals(v, "не назначен", StringComparison.Ordinal)
                        && !string.Equals(v, StampMixedControlValue, StringComparison.Ordinal))
                    {
                        list.Add(v);
                    }
                }
                return list;
            }

            var display = selection.Display?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(display) || display == "â€”"
                || string.Equals(display, "не назначен", StringComparison.Ordinal)
                || string.Equals(display, StampMixedControlValue, StringComparison.Ordinal))
            {
                return new List<string>();
            }

            return new List<string> { display };
        }

        /// <summary>
        /// No selection shows the slot's default value. A mixed selection shows the mixed marker.
        /// An empty selection, a blank display or a not-assigned display shows an empty control.
        /// Otherwise the trimmed display value is shown. The second element always carries the
        /// display kind name.
        /// </summary>
        private (string controlValue, string displayKindName) ResolveStampControlValue(
            PropertyStampSelectionState selection,
            string selectedDefault)
        {
            if (!selection.HasSelection)
                return (selectedDefault, PropertyStampSelectionDisplayKind.NoSelection.ToString());

            if (selection.DisplayKind == PropertyStampSelectionDisplayKind.Mixed)
                return (StampMixedControlValue, selection.DisplayKind.ToString());

            if (selection.DisplayKind == PropertyStampSelectionDisplayKind.Empty)
                return (string.Empty, selection.DisplayKind.ToString());

            var display = selection.Display?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(display) || display == "â€”" || string.Equals(display, "не назначен", StringComparison.Ordinal))
                return (string.Empty, selection.DisplayKind.ToString());

            return (display, selection.DisplayKind.ToString());
        }

        /// <summary>
        /// No selection, no default value and an empty selection all count as a match. A mixed
        /// selection never matches. Otherwise the normalized default, with the workset label
        /// normalized too, is compared with the display using the descriptor's type and options.
        /// </summary>
        private static bool DoesStampSelectionMatchSelected(
            string propertyId,
            PropertyStampSelectionState selection,
            string selected,
            PropertyStampDescriptor? descriptor)
        {
            if (!selection.HasSelection || string.IsNullOrWhiteSpace(selected))
                return true;
            if (selection.DisplayKind == PropertyStampSelectionDisplayKind.Empty)
                return true;
            if (selection.DisplayKind == PropertyStampSelectionDisplayKind.Mixed)
                return false;

            var selDisplay = selection.Display?.Trim() ?? string.Empty;
            selected = App.NormalizeStampValue(selected);
            if (App.IsBuiltInWorksetPropertyId(propertyId))
                selected = App.NormalizeBuiltInWorksetLabel(selected);
            return App.StampOverlaySelectionMatches(
                selDisplay,
                selected,
                descriptor?.PropertyType ?? string.Empty,
                descriptor?.EnumerationValues);
        }

        /// <summary>
        /// Normalizes the value the same way as the slot defaults, then asks Renga for the object
        /// ids carrying it. Returns false when Renga cannot be queried, an input is blank, or no
        /// result comes back.
        /// </summary>
        private bool TryResolveStampNavTargets(string propertyId, string selected, out StampEnumerationMatchResult? match)
        {
            match = null;
            if (_import == null || !CanQueryPropertyManagerForStamp())
                return false;
            selected = NormalizeSlotSelected(propertyId, selected);
            if (string.IsNullOrWhiteSpace(propertyId) || string.IsNullOrWhiteSpace(selected))
                return false;

            match = _import.TryGetObjectIdsByStampValue(propertyId, selected);
            return match != null;
        }

        /// <summary>
        /// A value sent by the panel takes precedence over the slot's stored default. An index
        /// outside the resolved slot list returns false with a null match.
        /// </summary>
        private bool TryResolveStampNavTargets(int slotIndex, string? valueOverride, out StampEnumerationMatchResult? match)
        {
            match = null;
            var slots = ResolveStampSlots();
            if (slotIndex < 0 || slotIndex >= slots.Count)
                return false;

            var slot = slots[slotIndex];
            var selected = string.IsNullOrWhiteSpace(valueOverride) ? slot.SelectedValue : valueOverride;
            return TryResolveStampNavTargets(slot.PropertyId, selected ?? string.Empty, out match);
        }

        /// <summary>
        /// Called after visibility or pin changes, which make every cached button label stale.
        /// </summary>
        private void InvalidateStampNavScan()
        {
            _stampNavActionsCache.Clear();
            _stampNavDeferKeys.Clear();
            StopStampNavDeferTimer();
        }

        /// <summary>
        /// Палитра темы для веб-панелей оверлеев.
        /// </summary>
        private static object BuildStampThemeState(UiThemeSettings theme)
        {
            var p = PropertyStampThemeResolver.Resolve(theme);
            return new
            {
                bg = p.Bg,
                border = p.Border,
                iconColor = p.IconColor,
                divider = p.Divider,
                text = p.Text,
                textMuted = p.TextMuted,
                controlBg = p.ControlBg,
                controlBorder = p.ControlBorder,
                brand = p.Brand,
                colorScheme = p.ColorScheme,
            };
        }

        private void PushCubeThemeToOverlay()
        {
            FormViewCube cube;
            lock (_cubeLock)
                cube = _cube;
            if (cube == null || cube.IsDisposed)
                return;
            var theme = BuildStampThemeState(CurrentTheme());
            var useFake = _cfg.ConfigObject?.Experimental?.UseFakeViewCubeBackground ?? false;
            InvokeOnCube(cube, () =>
            {
                cube.SetUseFakeViewCubeBackground(useFake);
                cube.PushTheme(theme);
            });
        }

        /// <summary>
        /// Changes the slot's default value only while nothing is selected in Renga; with a
        /// selection the call returns and assignment goes through OnStampAssignToSelection. Mixed
        /// markers and unknown slots are ignored. The updated slots are written back as legacy
        /// settings values, the retry backoff is reset, the service is notified for that property
        /// and the panel is rebuilt.
        /// </summary>
        private void OnStampValueChanged(int slotIndex, string propertyId, string value)
        {
            try
            {
                if (string.Equals(value, StampMixedControlValue, StringComparison.Ordinal))
                    return;

                if (!CanQueryPropertyManagerForStamp())
                    return;

                // Непустое выделение в Renga имеет приоритет над значением по умолчанию.
                var selectionIds = _import?.GetSelectedObjects();
                if (selectionIds is { Count: > 0 })
                    return;

                value = App.NormalizeStampValue(value);

                var experimental = _cfg.ConfigObject?.Experimental;
                if (!PropertyStampSettingsHelper.TryUpdateSlotSelectedValue(
                        experimental,
                        slotIndex,
                        propertyId,
                        value ?? string.Empty,
                        out var updatedSlots))
                {
                    return;
                }

                var legacy = PropertyStampSettingsHelper.BuildLegacySyncValues(updatedSlots);
                _cfg.SetValues(legacy);
                _stampFlushIntervalMs = StampFlushIntervalMinMs;
                _stampService?.OnStampValueChanged(propertyId);
                PushStampStateToOverlay();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "OnStampValueChanged");
            }
        }

        /// <summary>
        /// Order- and duplicate-insensitive fingerprint of a set of object ids: distinct ids are
        /// sorted, folded with an FNV-1a style 32-bit hash, and prefixed with their count. For
        /// example, ids 5, 3, 5 and 3, 5 both give 2: followed by the same 8-digit hex hash. Null
        /// or empty input gives "0:" plus the hash's starting value.
        /// </summary>
        private static string BuildStampSelectionKey(IEnumerable<int> ids)
        {
            var sorted = (ids ?? Array.Empty<int>()).Distinct().OrderBy(id => id).ToArray();
            var hash = 2166136261u;
            foreach (var id in sorted)
            {
                hash ^= (uint)id;
                hash *= 16777619u;
            }

            return sorted.Length + ":" + hash.ToString("x8");
        }

        /// <summary>
        /// Returns an empty key when Renga cannot be queried or the read fails. An empty key
        /// disables the stale-selection check in OnStampAssignToSelection.
        /// </summary>
        private string TryBuildCurrentStampSelectionKey()
        {
            try
            {
                return CanQueryPropertyManagerForStamp() && _import != null
                    ? BuildStampSelectionKey(_import.GetSelectedObjects())
                    : string.Empty;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "TryBuildCurrentStampSelectionKey");
                return string.Empty;
            }
        }

        /// <summary>
        /// Ignores the request while Renga is busy with a project operation, for blank or mixed
        /// values, for a blank property and for an empty selection.
        /// </summary>
        private void OnStampAssignToSelection(int slotIndex, string propertyId, string value, string selectionKey)
        {
            try
            {
                if (_import == null || !CanQueryPropertyManagerForStamp() || _import.IsProjectOperationActive())
                    return;
                value = NormalizeSlotSelected(propertyId, value);
                if (string.IsNullOrWhiteSpace(value) || string.Equals(value, StampMixedControlValue, StringComparison.Ordinal))
                    return;
                propertyId = propertyId?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(propertyId))
                    return;

                // The selection is re-read here and compared with the key the panel sent. A
                // mismatch means the user changed the selection after editing, so the panel is
                // refreshed instead of writing to the wrong objects.
                var ids = _import.GetSelectedObjects();
                if (ids == null || ids.Count == 0)
                    return;

                // Выделение в Renga изменилось с момента ввода — не назначать, обновить панель.
                if (!string.IsNullOrEmpty(selectionKey)
                    && !string.Equals(selectionKey, BuildStampSelectionKey(ids), StringComparison.Ordinal))
                {
                    Logger.Info("[PropertyStamp] assign skipped: selection changed since input (count={Count})",
                        ids.Count);
                    PushStampStateToOverlay();
                    return;
                }

                RunStampAssignToSelection(slotIndex, propertyId, value, ids);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "OnStampAssignToSelection");
            }
        }

        /// <summary>
        /// Одно назначение с индикацией ожидания.
        /// Курсор WaitCursor только для выделений &gt; 1 объекта.
        /// </summary>
        private void RunStampAssignToSelection(int slotIndex, string propertyId, string value, IReadOnlyList<int> ids)
        {
            _stampBulkAssignInProgress = true;
            _stampAssignSlotIndex = slotIndex;
            _stampAssignTargetValue = value;
            _stampAssignStatusText = $"Назначение набора… ({ids.Count})";
            string statusText = null;
            var applied = 0;
            var showWait = ids.Count > 1;
            try
            {
                if (showWait)
                    SetStampWaitCursor(true);
                Logger.Info(
                    "[PropertyStamp] assign start count={Count}, propertyId={PropertyId}, value='{Value}', singleApply=1",
                    ids.Count,
                    propertyId,
                    value);
                var batch = _import.ApplyPropertyStampToSelectionBatch(ids, propertyId, value);
                applied = batch.AppliedUniqueIds.Count;
                var total = ids.Count;
                var skipped = batch.SkippedUniqueIds.Count;
                Logger.Info(
                    "[PropertyStamp] assign finished applied={Applied}/{Total}, skipped={Skipped}, singleApply=1",
                    applied,
                    total,
                    skipped);
                if (skipped > 0)
                    statusText = $"Назначено {applied} из {total}, у {skipped} нет свойства на категории";
            }
            finally
            {
                _stampBulkAssignInProgress = false;
                _stampAssignSlotIndex = null;
                _stampAssignTargetValue = null;
                _stampAssignStatusText = statusText;
                if (showWait)
                    SetStampWaitCursor(false);
                if (applied > 0)
                    PushStampStateToOverlay(slotIndex, value);
                else
                    PushStampStateToOverlay();
            }

            if (!string.IsNullOrWhiteSpace(statusText))
                ArmStampAssignStatusClearTimer();
        }

        private void ArmStampAssignStatusClearTimer()
        {
            try
            {
                _stampAssignStatusClearTimer ??= new System.Windows.Forms.Timer { Interval = StampAssignStatusClearMs };
                _stampAssignStatusClearTimer.Stop();
                _stampAssignStatusClearTimer.Tick -= OnStampAssignStatusClearTick;
                _stampAssignStatusClearTimer.Tick += OnStampAssignStatusClearTick;
                _stampAssignStatusClearTimer.Start();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "ArmStampAssignStatusClearTimer");
            }
        }

        /// <summary>
        /// Clears the status text and rebuilds the panel once the 3 s display time has elapsed.
        /// </summary>
        private void OnStampAssignStatusClearTick(object sender, EventArgs e)
        {
            try
            {
                _stampAssignStatusClearTimer?.Stop();
                _stampAssignStatusText = null;
                PushStampStateToOverlay();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "OnStampAssignStatusClearTick");
            }
        }

        private void StopStampAssignStatusClearTimer()
        {
            if (_stampAssignStatusClearTimer == null)
                return;
            try
            {
                _stampAssignStatusClearTimer.Stop();
                _stampAssignStatusClearTimer.Tick -= OnStampAssignStatusClearTick;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "StopStampAssignStatusClearTimer");
            }
        }

        /// <summary>Синхронная отправка состояния на панель параметров.</summary>
        private void PushStampStateToOverlaySync()
        {
            if (_stamp == null || _stamp.IsDisposed || !CanQueryPropertyManagerForStamp())
                return;
            var state = BuildStampOverlayState();
            InvokeOnStampSync(_stamp, () => _stamp.PushStampState(state));
        }

        /// <summary>
        /// Sets the cursor process-wide; failures are ignored because the cursor is cosmetic.
        /// </summary>
        private static void SetStampWaitCursor(bool wait)
        {
            try
            {
                Cursor.Current = wait ? Cursors.WaitCursor : Cursors.Default;
            }
            catch
            {
                // ignore cursor errors
            }
        }

        /// <summary>
        /// Invoke waits for the UI thread, so calling this from a thread that the UI thread is
        /// itself waiting on would block both.
        /// </summary>
        private static void InvokeOnStampSync(FormPropertyStamp form, Action action)
        {
            if (form == null || form.IsDisposed)
                return;
            try
            {
                if (form.InvokeRequired)
                    form.Invoke(action);
                else
                    action();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "InvokeOnStampSync");
            }
        }

        /// <summary>
        /// Selects, in Renga, every object whose property equals the slot value or the value sent
        /// by the panel. No matching objects means no change.
        /// </summary>
        private void OnStampSelectSelection(int slotIndex, string propertyId, string value)
        {
            try
            {
                if (_import == null || !TryResolveStampNavTargets(slotIndex, value, out var match) || match == null)
                    return;
                if (match.ObjectIds.Count == 0)
                {
                    Logger.Debug(
                        "[PropertyStamp] select by stamp value slot={Slot}, propertyId={PropertyId}: no objects matched",
                        slotIndex,
                        propertyId);
                    return;
                }
                _import.SelectObject(match.ObjectIds, true);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "OnStampSelectSelection");
            }
        }

        private void OnStampIsolateSelection(int slotIndex, string propertyId, string value)
        {
            try
            {
                if (_import == null || !TryResolveStampNavTargets(slotIndex, value, out var match) || match == null)
                    return;
                if (match.ObjectIds.Count == 0)
                {
                    Logger.Debug(
                        "[PropertyStamp] isolate by stamp value slot={Slot}, propertyId={PropertyId}: no objects matched",
                        slotIndex,
                        propertyId);
                    return;
                }
                _import.IsolateObjects(match.ObjectIds);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "OnStampIsolateSelection");
            }
        }

        /// <summary>
        /// Toggles visibility: when every matched object is hidden, the ids go into the first list
        /// of the batch call; otherwise they go into the second. The cached button labels are then
        /// dropped and the panel is rebuilt.
        /// </summary>
        private void OnStampHideSelection(int slotIndex, string propertyId, string value)
        {
            try
            {
                if (_import == null || !TryResolveStampNavTargets(slotIndex, value, out var match) || match == null)
                    return;
                if (match.ObjectIds.Count == 0)
                {
                    Logger.Debug(
                        "[PropertyStamp] hide/show by stamp value slot={Slot}, propertyId={PropertyId}: no objects matched",
                        slotIndex,
                        propertyId);
                    return;
                }
                if (!match.AnyVisible && match.AnyHidden)
                    _import.SetObjectsVisibilityBatch(match.ObjectIds, new List<int>());
                else
                    _import.SetObjectsVisibilityBatch(new List<int>(), match.ObjectIds);
                InvalidateStampNavScan();
                PushStampStateToOverlay();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "OnStampHideSelection");
            }
        }

        /// <summary>
        /// Toggles pinning: when every matched object is pinned, the ids go into the second list of
        /// the batch call; otherwise they go into the first. The cache is invalidated and the panel
        /// rebuilt.
        /// </summary>
        private void OnStampLockSelection(int slotIndex, string propertyId, string value)
        {
            try
            {
                if (_import == null || !TryResolveStampNavTargets(slotIndex, value, out var match) || match == null)
                    return;
                if (match.ObjectIds.Count == 0)
                {
                    Logger.Debug(
                        "[PropertyStamp] lock/unlock by stamp value slot={Slot}, propertyId={PropertyId}: no objects matched",
                        slotIndex,
                        propertyId);
                    return;
                }
                if (!match.AnyUnpinned && match.AnyPinned)
                    _import.SetObjectsPinnedBatch(new List<int>(), match.ObjectIds);
                else
                    _import.SetObjectsPinnedBatch(match.ObjectIds, new List<int>());
                InvalidateStampNavScan();
                PushStampStateToOverlay();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "OnStampLockSelection");
            }
        }

        /// <summary>
        /// Asks Renga to add the slot's property to the categories of the selected objects. A
        /// failure message is only logged at debug level. On success the panel is rebuilt so
        /// missing-property hints disappear.
        /// </summary>
        private void OnStampFixMissingProperty(int slotIndex, string propertyId)
        {
            try
            {
                if (_import == null || !CanQueryPropertyManagerForStamp())
                    return;
                if (!_import.TryAssignStampPropertyToSelectionCategories(propertyId, out var message))
                {
                    Logger.Debug(
                        "[PropertyStamp] fix missing property slot={Slot}, propertyId={PropertyId}: {Message}",
                        slotIndex,
                        propertyId,
                        message);
                    return;
                }
                Logger.Info(
                    "[PropertyStamp] fix missing property slot={Slot}, propertyId={PropertyId}: {Message}",
                    slotIndex,
                    propertyId,
                    message);
                PushStampStateToOverlay();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "OnStampFixMissingProperty");
            }
        }

        private void SuspendStampOverlay()
        {
            FormPropertyStamp stamp;
            lock (_stampLock)
                stamp = _stamp;
            if (stamp == null || stamp.IsDisposed)
                return;
            InvokeOnStamp(stamp, stamp.SuspendOverlay);
        }

        private void SuspendStyleBarOverlay()
        {
            FormVisualStyleBar bar;
            lock (_styleBarLock)
                bar = _styleBar;
            if (bar == null || bar.IsDisposed)
                return;
            InvokeOnStyleBar(bar, bar.SuspendOverlay);
        }

        /// <summary>
        /// The caller must hold _styleBarLock; the field is read without locking.
        /// </summary>
        private void SuspendStyleBarUnderLock()
        {
            var bar = _styleBar;
            if (bar == null || bar.IsDisposed)
                return;
            InvokeOnStyleBar(bar, bar.SuspendOverlay);
        }

        /// <summary>
        /// Disabling disposes both subscriptions. Enabling creates the selection subscription once
        /// and the view-visibility subscription once; later enables with rebindView only call
        /// Refresh on the existing view subscription. Both subscriptions push fresh bar state.
        /// </summary>
        private void UpdateStyleBarSubscriptions(bool enable, bool rebindView = true)
        {
            try
            {
                if (!enable)
                {
                    _styleBarSelectionSubscription?.Dispose();
                    _styleBarSelectionSubscription = null;
                    _styleBarViewSubscription?.Dispose();
                    _styleBarViewSubscription = null;
                    return;
                }

                if (_import == null)
                    return;

                _styleBarSelectionSubscription ??= _import.SubscribeModelSelectionChanged(OnStyleBarSelectionChanged);

                if (_styleBarViewSubscription == null)
                {
                    _styleBarViewSubscription = _import.SubscribeModelViewVisibilityChanged(
                        null,
                        _ => PushStyleBarStateToOverlay(),
                        () => PushStyleBarStateToOverlay());
                }
                else if (rebindView)
                    _styleBarViewSubscription.Refresh();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "UpdateStyleBarSubscriptions");
            }
        }

        /// <summary>
        /// Ignored when closed, disposing or disabled by settings; otherwise coalesced through the
        /// 250 ms debounce.
        /// </summary>
        private void OnStyleBarSelectionChanged(object sender, EventArgs e)
        {
            try
            {
                if (_pluginDisposing || RengaComLifecycleGuard.ProjectModelClosed)
                    return;
                if (!IsStyleBarAllowedBySettings())
                    return;
                ArmStyleBarSelectionDebounce();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "OnStyleBarSelectionChanged");
            }
        }

        private void ArmStyleBarSelectionDebounce()
        {
            try
            {
                if (_pluginDisposing)
                    return;
                _styleBarSelectionDebounceTimer ??= new System.Windows.Forms.Timer
                {
                    Interval = StyleBarSelectionDebounceMs,
                };
                _styleBarSelectionDebounceTimer.Stop();
                _styleBarSelectionDebounceTimer.Tick -= OnStyleBarSelectionDebounceTick;
                _styleBarSelectionDebounceTimer.Tick += OnStyleBarSelectionDebounceTick;
                _styleBarSelectionDebounceTimer.Start();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "ArmStyleBarSelectionDebounce");
            }
        }

        private void OnStyleBarSelectionDebounceTick(object sender, EventArgs e)
        {
            try
            {
                _styleBarSelectionDebounceTimer?.Stop();
                if (_pluginDisposing)
                    return;
                PushStyleBarStateToOverlay();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "OnStyleBarSelectionDebounceTick");
            }
        }

        /// <summary>
        /// An existing bar is resumed if hidden, re-placed from settings and gets its WebView
        /// initialized if needed. A new bar is configured with placement and gap before Show, and
        /// those are applied again once it is shown.
        /// </summary>
        private void EnsureStyleBarVisible()
        {
            try
            {
                var hParent = _import.GetWindowHandle();
                var hParentPtr = new IntPtr(hParent);
                if (hParentPtr == IntPtr.Zero || !IsWindow(hParentPtr))
                    return;

                if (_styleBar != null && !_styleBar.IsDisposed)
                {
                    if (!_styleBar.Visible)
                        InvokeOnStyleBar(_styleBar, _styleBar.ResumeOverlay);
                    ApplyStyleBarPlacementFromSettings();
                    if (!_styleBar.IsWebViewReady)
                        InvokeOnStyleBar(_styleBar, () => _styleBar.TryEnsureWebViewAsync());
                    return;
                }

                _styleBar = new FormVisualStyleBar(hParentPtr, OnStyleBarApply);
                _styleBar.ConfigurePlacement(ResolveStyleBarPlacement(), ResolveStyleBarEdgeGap());
                _styleBar.Show();
                ApplyStyleBarPlacementFromSettings();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "EnsureStyleBarVisible");
            }
        }

        /// <summary>
        /// Snapshots the bar under its lock, builds the state only when a project is open, and
        /// pushes it on the bar's thread.
        /// </summary>
        private void PushStyleBarStateToOverlay()
        {
            FormVisualStyleBar bar;
            lock (_styleBarLock)
                bar = _styleBar;
            if (bar == null || bar.IsDisposed || !CanQueryVisualStyleBar())
                return;

            var state = BuildVisualStyleState();
            InvokeOnStyleBar(bar, () => bar.PushState(state));
        }

        // Id панели (VisualStyleCatalog) - значение VisualStyle хоста; App ведет стили своим кодом
        // (1 - одноцветный, 2 - цветной, 3 - текстуры, 4 - каркас): здесь код App по id панели
        private static readonly byte[] AppStyleCodeByStyleId = { 0, 4, 1, 2, 3 };

        /// <summary>
        /// With no selection, the panel shows the active view's style in view mode. With a
        /// selection, it shows each distinct style of the selected objects in selection mode, so
        /// several ids can be highlighted at once.
        /// </summary>
        private object BuildVisualStyleState()
        {
            var styles = VisualStyleCatalog.Styles.Select(s => new { id = s.Id, label = s.Label, icon = s.IconKey })
                .ToArray();
            var layout = ResolveStyleBarWebLayout();
            var theme = BuildStampThemeState(CurrentTheme());

            var selectedIds = _import?.GetSelectedObjects() ?? new List<int>();
            if (selectedIds.Count == 0)
            {
                var viewStyleId = _import.GetActiveViewVisualStyle();
                return new
                {
                    mode = "view",
                    layout,
                    theme,
                    selectedStyleIds = new[] { Array.IndexOf(AppStyleCodeByStyleId, viewStyleId) },
                    styles,
                };
            }

            var uniqueStyleIds = _import.GetUniqueObjectVisualStyles(selectedIds);
            return new
            {
                mode = "selection",
                layout,
                theme,
                selectedStyleIds = uniqueStyleIds.Select(b => Array.IndexOf(AppStyleCodeByStyleId, b)).ToArray(),
                styles,
            };
        }

        /// <summary>
        /// The bar's id is mapped to the host code by index. With nothing selected, the style
        /// applies to the active view; otherwise it applies to the selected objects. Either way the
        /// bar is refreshed afterwards.
        /// </summary>
        private void OnStyleBarApply(byte styleId)
        {
            try
            {
                if (_import == null || _pluginDisposing || RengaComLifecycleGuard.ProjectModelClosed)
                    return;
                var selectedIds = _import.GetSelectedObjects();
                if (selectedIds == null || selectedIds.Count == 0)
                    _import.SetActiveViewVisualStyle(AppStyleCodeByStyleId[styleId]);
                else
                    _import.MeshChangeVisualStyle(selectedIds, AppStyleCodeByStyleId[styleId]);
                PushStyleBarStateToOverlay();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "OnStyleBarApply styleId={StyleId}", styleId);
            }
        }

        /// <summary>
        /// Queues the action with BeginInvoke when called off the bar's thread, or runs it inline
        /// on that thread. A disposed or null form is ignored.
        /// </summary>
        private static void InvokeOnStyleBar(FormVisualStyleBar form, Action action)
        {
            if (form == null || form.IsDisposed)
                return;
            try
            {
                if (form.InvokeRequired)
                    form.BeginInvoke(action);
                else
                    action();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "InvokeOnStyleBar");
            }
        }

        /// <summary>
        /// The field is cleared under the lock, but the blocking close runs after the lock is
        /// released, so the Invoke does not hold the lock while the UI thread might need it.
        /// </summary>
        private void RequestCloseStyleBarDetached()
        {
            FormVisualStyleBar bar;
            lock (_styleBarLock)
            {
                bar = _styleBar;
                _styleBar = null;
            }
            CloseStyleBarOnUiThread(bar, waitForClose: true);
        }

        /// <summary>
        /// waitForClose chooses Invoke, which blocks until closed, over BeginInvoke. Errors from
        /// Close are swallowed, so teardown continues.
        /// </summary>
        private static void CloseStyleBarOnUiThread(FormVisualStyleBar form, bool waitForClose = false)
        {
            if (form == null || form.IsDisposed)
                return;
            try
            {
                if (form.InvokeRequired)
                {
                    if (waitForClose)
                        form.Invoke(() => { try { if (!form.IsDisposed) form.Close(); } catch { } });
                    else
                        form.BeginInvoke(() => { try { if (!form.IsDisposed) form.Close(); } catch { } });
                }
                else
                {
                    try { if (!form.IsDisposed) form.Close(); } catch { }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "CloseStyleBarOnUiThread");
            }
        }

        /// <summary>
        /// The caller must hold _stampLock; the field is read without locking.
        /// </summary>
        private void SuspendStampUnderLock()
        {
            var stamp = _stamp;
            if (stamp == null || stamp.IsDisposed)
                return;
            InvokeOnStamp(stamp, stamp.SuspendOverlay);
        }

        private static void InvokeOnStamp(FormPropertyStamp form, Action action)
        {
            if (form == null || form.IsDisposed)
                return;
            try
            {
                if (form.InvokeRequired)
                    form.BeginInvoke(action);
                else
                    action();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "InvokeOnStamp");
            }
        }

        private void RequestCloseStampDetached()
        {
            FormPropertyStamp stamp;
            lock (_stampLock)
            {
                stamp = _stamp;
                _stamp = null;
            }
            CloseStampOnUiThread(stamp, waitForClose: true);
        }

        private static void CloseStampOnUiThread(FormPropertyStamp form, bool waitForClose = false)
        {
            if (form == null || form.IsDisposed)
                return;
            try
            {
                if (form.InvokeRequired)
                {
                    if (waitForClose)
                        form.Invoke(() => { try { if (!form.IsDisposed) form.Close(); } catch { } });
                    else
                        form.BeginInvoke(() => { try { if (!form.IsDisposed) form.Close(); } catch { } });
                }
                else
                {
                    try { if (!form.IsDisposed) form.Close(); } catch { }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "CloseStampOnUiThread");
            }
        }

        private void SuspendCubeOverlay()
        {
            FormViewCube cube;
            lock (_cubeLock)
                cube = _cube;
            if (cube != null && !cube.IsDisposed)
                InvokeOnCube(cube, cube.SuspendOverlay);
        }

        private static void InvokeOnCube(FormViewCube c, Action action)
        {
            if (c == null || c.IsDisposed)
                return;
            try
            {
                if (c.InvokeRequired)
                    c.BeginInvoke(action);
                else
                    action();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "InvokeOnCube");
            }
        }

        /// <summary>
        /// Limits the stamp panel to 85% of the viewport's client width, clamped to 300..736 px.
        /// For example 1000 px gives 736, 600 px gives 510, and 300 px gives 300 rather than 255.
        /// Any lookup failure returns 736.
        /// </summary>
        private int GetStampMaxPanelWidth()
        {
            try
            {
                var viewportHwnd = _import?.GetWindowHandle() ?? 0;
                if (viewportHwnd == 0 || !IsWindow(new IntPtr(viewportHwnd)))
                    return 736;
                if (!GetClientRect(new IntPtr(viewportHwnd), out var rect))
                    return 736;
                var vpW = Math.Max(0, rect.Right - rect.Left);
                return Math.Clamp((int)(vpW * 0.85), 300, 736);
            }
            catch
            {
                return 736;
            }
        }

        /// <summary>Окончательный Close — на UI-потоке формы, с ожиданием.</summary>
        private void RequestCloseCubeDetached()
        {
            FormViewCube c;
            lock (_cubeLock)
            {
                c = _cube;
                _cube = null;
            }
            CloseCubeOnUiThread(c, waitForClose: true);
        }

        /// <summary>Под <see cref="_cubeLock"/> — снять ссылку и запустить асинхронное закрытие.</summary>
        private void DisposeCubeFormUnderLock()
        {
            var c = _cube;
            _cube = null;
            CloseCubeOnUiThread(c, waitForClose: false);
        }

        private void SuspendCubeUnderLock()
        {
            var c = _cube;
            if (c != null && !c.IsDisposed)
                InvokeOnCube(c, c.SuspendOverlay);
        }

        /// <summary>
        /// Like the other close helpers: blocking Invoke when waitForClose is set, otherwise
        /// BeginInvoke, with Close errors swallowed.
        /// </summary>
        private static void CloseCubeOnUiThread(FormViewCube c, bool waitForClose = false)
        {
            if (c == null || c.IsDisposed)
                return;
            try
            {
                if (c.InvokeRequired)
                {
                    if (waitForClose)
                        c.Invoke(() => { try { if (!c.IsDisposed) c.Close(); } catch { } });
                    else
                        c.BeginInvoke(() => { try { if (!c.IsDisposed) c.Close(); } catch { } });
                }
                else
                    try { if (!c.IsDisposed) c.Close(); } catch { }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "CloseCubeOnUiThread");
            }
        }

        /// <summary>
        /// Вращение камеры перетаскиванием по кубу: поворот вокруг мировой оси Z (dx)
        /// и вокруг горизонтальной оси вида (dy) с сохранением расстояния до цели.
        /// </summary>
        private void OnCubeOrbitDelta(float dx, float dy)
        {
            try
            {
                if (RengaComLifecycleGuard.ProjectModelClosed || _import == null || !IsActiveView3D())
                    return;
                if (Math.Abs(dx) < 0.0001f && Math.Abs(dy) < 0.0001f)
                    return;

                _cubeCameraAnimator?.Stop();
                var cam = _import.GetCameraPosition();
                var position = cam.CameraPosition;
                var target = cam.TargetPosition;
                var relative = position - target;
                var distance = relative.Magnitude();
                if (distance < 0.0001f || float.IsNaN(distance) || float.IsInfinity(distance))
                    return;

                const float orbitSpinPerPixelRad = 0.008f;
                var spin = -dx * orbitSpinPerPixelRad;
                var elev = -dy * orbitSpinPerPixelRad;
                var cs = MathF.Cos(spin);
                var sn = MathF.Sin(spin);
                var yawed = new Point3D(
                    relative.X * cs - relative.Y * sn,
                    relative.X * sn + relative.Y * cs,
                    relative.Z);

                // Ось наклона = forward × worldUp.
                var forward = (target - position);
                var forwardLength = forward.Magnitude();
                if (forwardLength < 0.0001f)
                    return;
                forward = new Point3D(forward.X / forwardLength, forward.Y / forwardLength, forward.Z / forwardLength);
                var worldUp = new Point3D(0f, 0f, 1f);
                var elevAxis = new Point3D(
                    forward.Y * worldUp.Z - forward.Z * worldUp.Y,
                    forward.Z * worldUp.X - forward.X * worldUp.Z,
                    forward.X * worldUp.Y - forward.Y * worldUp.X);
                var elevAxisLength = elevAxis.Magnitude();
                // Looking straight along Z makes the cross product vanish, so world X is used as
                // the tilt axis instead.
                if (elevAxisLength < 0.0001f)
                    elevAxis = new Point3D(1f, 0f, 0f);
                else
                    elevAxis = new Point3D(elevAxis.X / elevAxisLength, elevAxis.Y / elevAxisLength, elevAxis.Z / elevAxisLength);

                // Поворот Родрига вектора yawed вокруг elevAxis.
                var ce = MathF.Cos(elev);
                var se = MathF.Sin(elev);
                var cross = new Point3D(
                    elevAxis.Y * yawed.Z - elevAxis.Z * yawed.Y,
                    elevAxis.Z * yawed.X - elevAxis.X * yawed.Z,
                    elevAxis.X * yawed.Y - elevAxis.Y * yawed.X);
                var dot = elevAxis.X * yawed.X + elevAxis.Y * yawed.Y + elevAxis.Z * yawed.Z;
                // Rodrigues rotation by the elevation angle of the yawed offset about the unit
                // tilt axis.
                var relRot = new Point3D(
                    yawed.X * ce + cross.X * se + elevAxis.X * dot * (1f - ce),
                    yawed.Y * ce + cross.Y * se + elevAxis.Y * dot * (1f - ce),
                    yawed.Z * ce + cross.Z * se + elevAxis.Z * dot * (1f - ce));
                var relRotLength = relRot.Magnitude();
                if (relRotLength < 0.0001f)
                    return;
                // Сохранить радиус орбиты.
                relRot = new Point3D(relRot.X / relRotLength * distance, relRot.Y / relRotLength * distance, relRot.Z / relRotLength * distance);

                // Не подпускать камеру вплотную к полюсу: минимальное горизонтальное смещение.
                var pH = MathF.Sqrt(relRot.X * relRot.X + relRot.Y * relRot.Y);
                // Keeps the horizontal radius at no less than 2% of the distance, so the camera
                // never sits exactly above or below the target. For example, with distance 10 and
                // horizontal radius 0.1, the gain is 2, which pushes the radius to 0.2 before the
                // offset is rescaled back to length 10.
                if (pH < distance * 0.02f)
                {
                    var gain = distance * 0.02f / Math.Max(pH, 1e-6f);
                    relRot = new Point3D(relRot.X * gain, relRot.Y * gain, relRot.Z);
                    var rLen = relRot.Magnitude();
                    relRot = new Point3D(relRot.X / rLen * distance, relRot.Y / rLen * distance, relRot.Z / rLen * distance);
                }

                var newPosition = target + relRot;
                var newForward = target - newPosition;
                if (newForward.Magnitude() < 0.0001f)
                    return;
                // The up vector is rebuilt from world Z rather than carried over, so repeated
                // drags do not roll the view.
                var newUp = ViewportCameraDirections_ProjectUp(newPosition - target);
                cam.LookAt(newPosition, target, newUp);
                PushCubeCameraOrientationFrame(newPosition, target, newUp);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "OnCubeOrbitDelta");
            }
        }

        /// <summary>Корректный up-вектор после поворота orbit: перпендикуляризация глобального Z к направлению взгляда (targetToEye = eye − target).</summary>
        private static Point3D ViewportCameraDirections_ProjectUp(Point3D targetToEye)
        {
            var dir = targetToEye.Normalize();
            var forwardX = -dir.X;
            var forwardY = -dir.Y;
            var forwardZ = -dir.Z;
            var dotUp = forwardZ; // worldZ.Dot(forward), worldZ = (0,0,1)
            var upX = -forwardX * dotUp;
            var upY = -forwardY * dotUp;
            var upZ = 1f - forwardZ * dotUp;
            var upLen = MathF.Sqrt(upX * upX + upY * upY + upZ * upZ);
            return upLen < 0.0001f ? new Point3D(0f, 1f, 0f) : new Point3D(upX / upLen, upY / upLen, upZ / upLen);
        }

        /// <summary>
        /// Шаг камеры стрелками куба: «cw»/«ccw» — поворот на 45° вокруг полюса при виде сверху/снизу,
        /// «left»/«right» — поворот на 90° вокруг мировой оси Z, «up»/«down» — на 90° вокруг горизонтальной оси вида.
        /// </summary>
        private void OnCubeTurn(string direction)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(direction))
                    return;
                if (RengaComLifecycleGuard.ProjectModelClosed || _import == null || !IsActiveView3D())
                    return;

                const float radToDeg = 180f / MathF.PI;
                var key = direction.Trim().ToLowerInvariant();
                var cam = _import.GetCameraPosition();
                var position = cam.CameraPosition;
                var target = cam.TargetPosition;
                var upVector = cam.UpVector;
                var relative = position - target;
                var distance = relative.Magnitude();
                if (distance < 0.0001f || float.IsNaN(distance) || float.IsInfinity(distance))
                    return;

                var isPole = key is "cw" or "ccw";
                if (isPole)
                {
                    var toTarget = (target - position).Normalize();
                    if (toTarget.Magnitude() < 0.0001f)
                        return;
                    // cw and ccw act only when the view direction is within about 45° of vertical,
                    // |Z| ≥ 0.7; from side views they are ignored.
                    if (MathF.Abs(toTarget.Z) < 0.7f)
                        return;

                    // cw rotates by -45° and ccw by +45°. The current up vector is projected onto
                    // XY, falling back to +Y when it is vertical, and rotated by that angle to
                    // become the new screen-up.
                    var cmdAngle = key == "cw" ? -MathF.PI / 4f : MathF.PI / 4f;
                    var cosCmd = MathF.Cos(cmdAngle);
                    var sinCmd = MathF.Sin(cmdAngle);
                    var isTop = toTarget.Z < -0.7f;

                    // Текущий up, спроецированный на плоскость XY.
                    var flatLen = MathF.Sqrt(upVector.X * upVector.X + upVector.Y * upVector.Y);
                    Point3D current;
                    if (flatLen > 0.0001f)
                        current = new Point3D(upVector.X / flatLen, upVector.Y / flatLen, 0f);
                    else
                        current = new Point3D(0f, 1f, 0f);
                    Point3D upOut = new(
                        current.X * cosCmd - current.Y * sinCmd,
                        current.X * sinCmd + current.Y * cosCmd,
                        0f);
                    var upOutLen = MathF.Sqrt(upOut.X * upOut.X + upOut.Y * upOut.Y);
                    if (upOutLen < 0.0001f)
                        return;
                    upOut = new Point3D(upOut.X / upOutLen, upOut.Y / upOutLen, 0f);

                    // The eye goes to the exact pole point that ViewportCameraDirections returns
                    // for this target, distance and top or bottom flag, removing any small tilt
                    // left from earlier moves.
                    var exactPole = ViewportCameraDirections.ExactPoleEye(target, distance, isTop);
                    var lookAtUp = upOut;

                    var startYaw = MathF.Atan2(current.Y, current.X) * radToDeg;
                    var endYaw = MathF.Atan2(upOut.Y, upOut.X) * radToDeg;
                    var cmdDelta = cmdAngle * radToDeg;
                    var rengaDelta = endYaw - startYaw;
                    while (rengaDelta > 180f) rengaDelta -= 360f;
                    while (rengaDelta < -180f) rengaDelta += 360f;

                    Logger.Debug("[ViewCube:turn] {Dir} poleSpin isTop={IsTop} startYaw={StartYaw:F1} endYaw={EndYaw:F1} rengaDelta={RDelta:F1} cmdDelta={Delta:F1} flatR={FlatR:F4} dist={Dist:F4} up0=({Ux:F3},{Uy:F3},{Uz:F3}) screenUp=({Sx:F3},{Sy:F3},{Sz:F3}) lookAtUp=({Lx:F3},{Ly:F3},{Lz:F3}) eye=({Ex:F3},{Ey:F3},{Ez:F3}) spunEye=({SEx:F3},{SEy:F3},{SEz:F3})",
                        key, isTop, startYaw, endYaw, rengaDelta, cmdDelta, 0f, distance,
                        upVector.X, upVector.Y, upVector.Z,
                        upOut.X, upOut.Y, upOut.Z,
                        lookAtUp.X, lookAtUp.Y, lookAtUp.Z,
                        position.X, position.Y, position.Z,
                        exactPole.X, exactPole.Y, exactPole.Z);

                    if (_cubeCameraAnimator != null)
                    {
                        _cubeCameraAnimator.AnimateLookAt(exactPole, target, lookAtUp);
                    }
                    else
                    {
                        cam.LookAt(exactPole, target, lookAtUp);
                        var readUp = cam.UpVector;
                        var readYaw = MathF.Atan2(readUp.Y, readUp.X) * radToDeg;
                        Logger.Debug("[ViewCube:turn] readback yaw={RbYaw:F1} intendedYaw={IntYaw:F1} up=({Ux:F3},{Uy:F3},{Uz:F3})",
                            readYaw, endYaw, readUp.X, readUp.Y, readUp.Z);
                        PushCubeCameraOrientationFrame(exactPole, target, lookAtUp);
                    }
                    return;
                }

                // right and left yaw by -90° and +90° about world Z; up and down pitch by +90° and
                // -90° about the horizontal view axis. Only one of the two angles is non-zero per
                // key.
                float yawAngle = 0f;
                float pitchAngle = 0f;
                switch (key)
                {
                    case "right":
                        yawAngle = -MathF.PI / 2f;
                        break;
                    case "left":
                        yawAngle = MathF.PI / 2f;
                        break;
                    case "up":
                        pitchAngle = MathF.PI / 2f;
                        break;
                    case "down":
                        pitchAngle = -MathF.PI / 2f;
                        break;
                    default:
                        Logger.Debug("[ViewCube] unknown turn direction: {Dir}", direction);
                        return;
                }

                var cosYaw = MathF.Cos(yawAngle);
                var sinYaw = MathF.Sin(yawAngle);
                var yawedTurn = new Point3D(
                    relative.X * cosYaw - relative.Y * sinYaw,
                    relative.X * sinYaw + relative.Y * cosYaw,
                    relative.Z);
                var axisUnit = target - position;
                var axisLength = axisUnit.Magnitude();
                if (axisLength < 0.0001f)
                    return;
                axisUnit = new Point3D(axisUnit.X / axisLength, axisUnit.Y / axisLength, axisUnit.Z / axisLength);
                var planetUp = new Point3D(0f, 0f, 1f);
                // Same tilt-axis construction and Rodrigues rotation as the orbit drag, with world
                // X as the fallback when looking straight along Z.
                var pitchAxis = new Point3D(
                    axisUnit.Y * planetUp.Z - axisUnit.Z * planetUp.Y,
                    axisUnit.Z * planetUp.X - axisUnit.X * planetUp.Z,
                    axisUnit.X * planetUp.Y - axisUnit.Y * planetUp.X);
                var pitchAxisLength = pitchAxis.Magnitude();
                if (pitchAxisLength < 0.0001f)
                    pitchAxis = new Point3D(1f, 0f, 0f);
                else
                    pitchAxis = new Point3D(pitchAxis.X / pitchAxisLength, pitchAxis.Y / pitchAxisLength, pitchAxis.Z / pitchAxisLength);
                var cosPitch = MathF.Cos(pitchAngle);
                var sinPitch = MathF.Sin(pitchAngle);
                var stepCross = new Point3D(
                    pitchAxis.Y * yawedTurn.Z - pitchAxis.Z * yawedTurn.Y,
                    pitchAxis.Z * yawedTurn.X - pitchAxis.X * yawedTurn.Z,
                    pitchAxis.X * yawedTurn.Y - pitchAxis.Y * yawedTurn.X);
                var stepDot = pitchAxis.X * yawedTurn.X + pitchAxis.Y * yawedTurn.Y + pitchAxis.Z * yawedTurn.Z;
                var stepRot = new Point3D(
                    yawedTurn.X * cosPitch + stepCross.X * sinPitch + pitchAxis.X * stepDot * (1f - cosPitch),
                    yawedTurn.Y * cosPitch + stepCross.Y * sinPitch + pitchAxis.Y * stepDot * (1f - cosPitch),
                    yawedTurn.Z * cosPitch + stepCross.Z * sinPitch + pitchAxis.Z * stepDot * (1f - cosPitch));
                var stepRotLength = stepRot.Magnitude();
                if (stepRotLength < 0.0001f)
                    return;
                stepRot = new Point3D(stepRot.X / stepRotLength * distance, stepRot.Y / stepRotLength * distance, stepRot.Z / stepRotLength * distance);
                // The rotated offset is rescaled to the original distance, so a turn keeps the
                // zoom; the up vector is rebuilt from world Z.
                var intended = target + stepRot;
                var upOutTurn = ViewportCameraDirections_ProjectUp(intended - target);
                if (_cubeCameraAnimator != null)
                    _cubeCameraAnimator.AnimateLookAt(intended, target, upOutTurn);
                else
                {
                    cam.LookAt(intended, target, upOutTurn);
                    PushCubeCameraOrientationFrame(intended, target, upOutTurn);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "OnCubeTurn");
            }
        }

        /// <summary>
        /// The target pose comes from ViewportCameraDirections.TryComputeLookAt; most of this
        /// method only gathers diagnostics. Movement happens only through the animator: when there
        /// is none, the click does not move the camera. Afterwards a top or bottom click schedules
        /// an exact pole snap, and other faces schedule a plain re-sync of the cube.
        /// </summary>
        private void OnCubeFaceClicked(string face)
        {
            try
            {
                const float radToDeg = 180f / MathF.PI;
                const float degToRad = MathF.PI / 180f;
                var key = (face ?? "").Trim().ToLowerInvariant();
                var faceKind = ViewportCameraDirections.ClassifyNavKind(key);
                Logger.Debug("[ViewCube] nav click kind={Kind} key={Face}", faceKind, face);
                if (RengaComLifecycleGuard.ProjectModelClosed || _import == null || !IsActiveView3D())
                    return;
                var cam = _import.GetCameraPosition();
                var position = cam.CameraPosition;
                var target = cam.TargetPosition;
                var startUp = cam.UpVector;
                if (!ViewportCameraDirections.TryComputeLookAt(cam, face, out var intended, out var lookTarget, out var lookUp))
                    return;
                // Диагностика: начальное и конечное положение камеры.
                var startYaw = MathF.Atan2(startUp.Y, startUp.X) * radToDeg;
                var endYaw = MathF.Atan2(lookUp.Y, lookUp.X) * radToDeg;
                var toTxStart = target.X - position.X;
                var toTyStart = target.Y - position.Y;
                var flatMagStart = MathF.Sqrt(toTxStart * toTxStart + toTyStart * toTyStart);
                var screenFwdYaw = flatMagStart > 0.0001f
                    ? MathF.Atan2(toTyStart / flatMagStart, toTxStart / flatMagStart) * radToDeg
                    : startYaw;
                var upDot = startUp.X * lookUp.X + startUp.Y * lookUp.Y + startUp.Z * lookUp.Z;
                var endDx = intended.X - target.X;
                var endDy = intended.Y - target.Y;
                var endDz = intended.Z - target.Z;
                var distNorm = MathF.Sqrt(endDx * endDx + endDy * endDy + endDz * endDz);
                var endDirZ = distNorm > 0.0001f ? endDz / distNorm : 0f;
                // Rounds the start yaw to the nearest multiple of 45° and checks whether that
                // multiple is odd. For example 44° rounds to step 1, which is edge45, and 10°
                // rounds to step 0, which is cardinal. The result is used only in the log line.
                var mode = ((int)MathF.Round(screenFwdYaw * degToRad / (MathF.PI / 4f)) & 1) != 0
                    ? "edge45" : "cardinal";
                Logger.Debug("[ViewCube:nav] kind={Kind} key={Face} mode={Mode} endDirZ={EDZ:F3} " +
                    "start eye=({Ex:F3},{Ey:F3},{Ez:F3}) up=({Ux:F3},{Uy:F3},{Uz:F3}) yaw={Yaw:F1} screenFwdYaw={SYaw:F1} | " +
                    "end eye=({EEx:F3},{EEy:F3},{EEz:F3}) lookAtUp=({Lx:F3},{Ly:F3},{Lz:F3}) bakedYaw={EYaw:F1} upDot={Dot:F3}",
                    faceKind, key, mode, endDirZ,
                    position.X, position.Y, position.Z,
                    startUp.X, startUp.Y, startUp.Z, startYaw, screenFwdYaw,
                    intended.X, intended.Y, intended.Z,
                    lookUp.X, lookUp.Y, lookUp.Z, endYaw, upDot);
                _cubeCameraAnimator?.AnimateLookAt(intended, lookTarget, lookUp);
                // Верх/низ: после завершения анимации довести камеру точно на полюс.
                var snapFace = face.Trim().ToLowerInvariant();
                if (snapFace is "top" or "bottom")
                    ScheduleCardinalTopBottomSnap(snapFace);
                else
                    SchedulePostFaceNavCameraPush();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "OnCubeFaceClicked");
            }
        }

        /// <summary>
        /// После завершения анимации к верху/низу прочитать камеру и поставить её точно на полюс
        /// с ближайшим кратным 45° азимутом.
        /// </summary>
        private void ScheduleCardinalTopBottomSnap(string faceKey)
        {
            try
            {
                var snapTimer = new System.Windows.Forms.Timer { Interval = 240 };
                snapTimer.Tick += (_, _) =>
                {
                    try
                    {
                        snapTimer.Stop();
                        snapTimer.Dispose();
                        SnapCardinalTopBottom(faceKey);
                        PushCurrentCubeCameraFromRenga("post-top-bottom-snap");
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug(ex, "ScheduleCardinalTopBottomSnap tick");
                    }
                };
                snapTimer.Start();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "ScheduleCardinalTopBottomSnap");
            }
        }

        /// <summary>
        /// Re-syncs the cube from the real camera 240 ms after a face click, unless an animation is
        /// still running, in which case the animator's own frames keep the cube current.
        /// </summary>
        private void SchedulePostFaceNavCameraPush()
        {
            try
            {
                var pushTimer = new System.Windows.Forms.Timer { Interval = 240 };
                pushTimer.Tick += (_, _) =>
                {
                    try
                    {
                        pushTimer.Stop();
                        pushTimer.Dispose();
                        if (_cubeCameraAnimator?.IsAnimating == true)
                            return;
                        PushCurrentCubeCameraFromRenga("post-face-nav");
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug(ex, "SchedulePostFaceNavCameraPush tick");
                    }
                };
                pushTimer.Start();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "SchedulePostFaceNavCameraPush");
            }
        }

        /// <summary>
        /// Reads the live camera, so the cube reflects the pose Renga actually applied rather than
        /// the requested one.
        /// </summary>
        private void PushCurrentCubeCameraFromRenga(string reason)
        {
            try
            {
                if (RengaComLifecycleGuard.ProjectModelClosed || _import == null || !IsActiveView3D())
                    return;
                var cam = _import.GetCameraPosition();
                PushCubeCameraOrientationFrame(cam.CameraPosition, cam.TargetPosition, cam.UpVector);
                Logger.Debug("[ViewCube:push] PushCurrentCubeCameraFromRenga reason={Reason}", reason);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "PushCurrentCubeCameraFromRenga");
            }
        }

        /// <summary>
        /// Runs only when no animation is active and the view is within about 45° of vertical. A
        /// screen direction is taken from the horizontal part of the view direction, or from the up
        /// vector when the camera is almost on the pole. That direction is rounded to the nearest
        /// 45° step, and the camera is placed exactly on the pole with the matching up vector. An
        /// already aligned camera is left alone.
        /// </summary>
        private void SnapCardinalTopBottom(string faceKey)
        {
            if (RengaComLifecycleGuard.ProjectModelClosed || _import == null || !IsActiveView3D())
                return;
            if (_cubeCameraAnimator?.IsAnimating == true)
                return;
            const float radToDeg = 180f / MathF.PI;
            const float stepRad = MathF.PI / 4f;
            var cam = _import.GetCameraPosition();
            var postPosition = cam.CameraPosition;
            var postTarget = cam.TargetPosition;
            var postUp = cam.UpVector;
            var toTarget = (postTarget - postPosition).Normalize();
            if (toTarget.Magnitude() < 0.0001f || MathF.Abs(toTarget.Z) < 0.7f)
                return;
            var distance = (postPosition - postTarget).Magnitude();
            if (distance < 0.0001f)
                return;
            var topCardinal = faceKey == "top";
            var dx = postTarget.X - postPosition.X;
            var dy = postTarget.Y - postPosition.Y;
            var offMag = MathF.Sqrt(dx * dx + dy * dy);
            float screenUpX, screenUpY;
            // Below 2% of the distance, the horizontal offset is too small to give a reliable
            // direction.
            if (offMag >= distance * 0.02f)
            {
                screenUpX = dx / offMag;
                screenUpY = dy / offMag;
            }
            else
            {
                // Камера почти на полюсе: направление берём из горизонтальной части up.
                var flat = new Point3D(postUp.X, postUp.Y, 0f);
                if (flat.Magnitude() < 0.0001f)
                    return;
                flat = flat.Normalize();
                screenUpX = flat.X;
                screenUpY = flat.Y;
            }
            var screenAngle = MathF.Atan2(screenUpY, screenUpX);
            // For example, a screen angle of 50° gives step index round(1.11) = 1, so the nearest
            // angle is 45° and the offset is -5°. Rotating by that offset lands the direction
            // exactly on the step.
            var stepIndex = (int)MathF.Round(screenAngle / stepRad);
            var nearestAngle = stepIndex * stepRad;
            var mode = (stepIndex & 1) != 0 ? "edge45" : "cardinal";
            var offsetAngle = nearestAngle - screenAngle;
            if (offsetAngle > MathF.PI) offsetAngle -= 2f * MathF.PI;
            if (offsetAngle < -MathF.PI) offsetAngle += 2f * MathF.PI;
            var cosOff = MathF.Cos(offsetAngle);
            var sinOff = MathF.Sin(offsetAngle);
            var upX = screenUpX * cosOff - screenUpY * sinOff;
            var upY = screenUpX * sinOff + screenUpY * cosOff;
            var upLen = MathF.Sqrt(upX * upX + upY * upY);
            if (upLen < 0.0001f)
                return;
            upX /= upLen;
            upY /= upLen;
            var exactPole = ViewportCameraDirections.ExactPoleEye(postTarget, distance, topCardinal);
            var eyeErr = (postPosition - exactPole).Magnitude();
            var horizOffset = MathF.Sqrt(
                (postPosition.X - postTarget.X) * (postPosition.X - postTarget.X) +
                (postPosition.Y - postTarget.Y) * (postPosition.Y - postTarget.Y));
            // For the top face the sign is flipped, so a camera looking straight down gives lookZ
            // 1 for top just as looking straight up does for bottom.
            var lookZ = topCardinal ? -toTarget.Z : toTarget.Z;
            var upAlign = postUp.X * upX + postUp.Y * upY;
            // Skip only when the rotation offset is under 0.001 rad, the eye is within 0.5% of the
            // distance from the pole axis, the view is within about 2.6° of vertical (lookZ >
            // 0.999) and the current up already points within about 45° of the snapped direction.
            if (MathF.Abs(offsetAngle) < 0.001f
                && horizOffset < distance * 0.005f
                && lookZ > 0.999f
                && upAlign > 0.7f)
            {
                Logger.Debug("[ViewCube:snap] SnapCardinal {Face} mode={Mode} skip already-aligned " +
                    "screen=({Sx:F3},{Sy:F3}) angDeg={Ang:F1} finalYaw={Yaw:F1} lookZ={LZ:F4} xyOffset={XY:F4}",
                    faceKey, mode,
                    upX, upY, offsetAngle * radToDeg,
                    MathF.Atan2(upY, upX) * radToDeg,
                    toTarget.Z, horizOffset);
                return;
            }
            var lookAtUp = new Point3D(-upX, -upY, 0f);
            var intendedYaw = MathF.Atan2(upY, upX) * radToDeg;
            Logger.Debug("[ViewCube:snap] SnapCardinal {Face} mode={Mode} screen=({Sx:F3},{Sy:F3}) angDeg={Ang:F1} " +
                "lookAtUp=({Lx:F3},{Ly:F3}) intendedYaw={IntYaw:F1} preLookZ={LZ:F4} preXyOffset={XY:F4} " +
                "eyeErr={EE:F4} lookAtPass=true",
                faceKey, mode, upX, upY, offsetAngle * radToDeg,
                lookAtUp.X, lookAtUp.Y,
                intendedYaw,
                toTarget.Z, horizOffset, eyeErr);
            // The up vector is read back after LookAt, and that read-back value is sent to the
            // cube, so the cube shows what Renga actually applied.
            cam.LookAt(exactPole, postTarget, lookAtUp);
            var finalUp = cam.UpVector;
            var finalYaw = MathF.Atan2(finalUp.Y, finalUp.X) * radToDeg;
            var readDelta = finalYaw - intendedYaw;
            while (readDelta > 180f) readDelta -= 360f;
            while (readDelta < -180f) readDelta += 360f;
            var readBack = cam.CameraPosition;
            var readBackTarget = cam.TargetPosition;
            var readBackToTarget = (readBackTarget - readBack).Normalize();
            var readHoriz = MathF.Sqrt(
                (readBack.X - readBackTarget.X) * (readBack.X - readBackTarget.X) +
                (readBack.Y - readBackTarget.Y) * (readBack.Y - readBackTarget.Y));
            var readZ = topCardinal ? -readBackToTarget.Z : readBackToTarget.Z;
            Logger.Debug("[ViewCube:snap] readback yaw={RbYaw:F1} intendedYaw={IntYaw:F1} readDelta={RD:F1} flip180={Flip} up=({Ux:F3},{Uy:F3},{Uz:F3}) lookZ={LZ:F4} xyOffset={XY:F4} lookDotPole={LDP:F4}",
                finalYaw, intendedYaw, readDelta, false,
                finalUp.X, finalUp.Y, finalUp.Z, readBackToTarget.Z, readHoriz, readZ);
            PushCubeCameraOrientationFrame(cam.CameraPosition, cam.TargetPosition, finalUp);
        }

        /// <summary>
        /// Отправить ориентацию камеры (позиция/цель/up) в куб без повторного чтения положения камеры.
        /// </summary>
        private void PushCubeCameraOrientationFrame(Point3D position, Point3D target, Point3D upVector)
        {
            string? projection = null;
            try
            {
                if (_import != null && !RengaComLifecycleGuard.ProjectModelClosed && IsActiveView3D())
                    projection = TryReadCameraProjectionName(_import.GetCameraPosition());
            }
            catch
            {
                // проекция по умолчанию
            }

            var json = BuildCameraOrientationJson(position, target, upVector, projection);
            FormViewCube cube;
            lock (_cubeLock)
                cube = _cube;
            if (cube == null || cube.IsDisposed)
                return;
            InvokeOnCube(cube, () => cube.PushCameraOrientationJson(json));
        }

        /// <summary>
        /// JSON кадра для куба: position/target/up и имя проекции.
        /// </summary>
        private static string BuildCameraOrientationJson(Point3D position, Point3D target, Point3D upVector, string? projection = null)
            => Newtonsoft.Json.JsonConvert.SerializeObject(new {
                position = new { x = (double)position.X, y = (double)position.Y, z = (double)position.Z },
                target = new { x = (double)target.X, y = (double)target.Y, z = (double)target.Z },
                up = new { x = (double)upVector.X, y = (double)upVector.Y, z = (double)upVector.Z },
                projection = string.IsNullOrEmpty(projection) ? "Perspective" : projection
            });

        /// <summary>
        /// Имя проекции камеры; null, если прочитать не удалось.
        /// </summary>
        private static string? TryReadCameraProjectionName(Camera cam)
        {
            try
            {
                return cam?.ProjectionName;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Поллинг кубом: текущая ориентация камеры в том же JSON, что и при явной отправке;
        /// null во время анимации или когда активный вид не 3D.
        /// </summary>
        private string? PollCameraOrientationJson()
        {
            try
            {
                if (_pluginDisposing)
                    return null;
                if (RengaComLifecycleGuard.ProjectModelClosed)
                    return null;
                if (_cubeCameraAnimator?.IsAnimating == true)
                    return null;
                if (_import == null || !IsActiveView3D())
                    return null;
                var cam = _import.GetCameraPosition();
                var position = cam.CameraPosition;
                var target = cam.TargetPosition;
                var upVector = cam.UpVector;
                var projection = TryReadCameraProjectionName(cam);
                return BuildCameraOrientationJson(position, target, upVector, projection);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "PollCameraOrientationJson");
                return null;
            }
        }

        /// <summary>
        /// Win32 check that a handle still names an existing window; it guards every overlay
        /// creation and the width lookup.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// Sequential layout matching the Win32 RECT of four ints, as filled by GetClientRect.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        /// <summary>
        /// The disposing flag is raised first, so ticks and callbacks already queued see it and
        /// return. Then camera publishing and the animator stop, broker and theme handlers are
        /// unsubscribed, the three forms are closed with blocking waits, subscriptions are
        /// disposed, every timer is stopped and released, and finally the stamp service and the
        /// singleton reference are cleared.
        /// </summary>
        public void Dispose()
        {
            _pluginDisposing = true;
            StopCameraStatePublishing();
            _cubeCameraAnimator?.Dispose();
            _cubeCameraAnimator = null;
            _lifecycleSubscription?.Dispose();
            _lifecycleSubscription = null;
            if (_broker != null)
            {
                if (_settingsHandler is not null) _broker.Unsubscribe("renga/settings/changed", _settingsHandler);
                if (_viewHandler is not null) _broker.Unsubscribe("renga/event/view/changed", _viewHandler);
                if (_cameraStateRequestHandler is not null) _broker.Unsubscribe("renga/request/view/camera_state", _cameraStateRequestHandler);
                if (_cameraResetRequestHandler is not null) _broker.Unsubscribe("renga/request/view/camera_reset_world_up", _cameraResetRequestHandler);
                if (_journalHandler is not null) _broker.Unsubscribe("renga/event/navigator/journalRawDelta", _journalHandler);
                if (_uiThemeHandler != null)
                {
                    HostUiThemeCoordinator.Changed -= _uiThemeHandler;
                    _uiThemeHandler = null;
                }
                _broker = null;
            }

            RequestCloseCubeDetached();
            RequestCloseStampDetached();
            RequestCloseStyleBarDetached();
            _stampSelectionSubscription?.Dispose();
            _stampSelectionSubscription = null;
            _styleBarSelectionSubscription?.Dispose();
            _styleBarSelectionSubscription = null;
            _styleBarViewSubscription?.Dispose();
            _styleBarViewSubscription = null;
            if (_styleBarSelectionDebounceTimer != null)
            {
                _styleBarSelectionDebounceTimer.Stop();
                _styleBarSelectionDebounceTimer.Dispose();
                _styleBarSelectionDebounceTimer = null;
            }
            if (_stampFlushTimer != null)
            {
                _stampFlushTimer.Stop();
                _stampFlushTimer.Dispose();
                _stampFlushTimer = null;
            }
            if (_stampSelectionDebounceTimer != null)
            {
                _stampSelectionDebounceTimer.Stop();
                _stampSelectionDebounceTimer.Dispose();
                _stampSelectionDebounceTimer = null;
            }
            // The tick handler is removed before Dispose so a tick already dispatched cannot
            // re-arm a disposed timer through ArmStampHudDeferTimer.
            if (_stampHudDeferTimer != null)
            {
                _stampHudDeferTimer.Stop();
                _stampHudDeferTimer.Tick -= OnStampHudDeferTick;
                _stampHudDeferTimer.Dispose();
                _stampHudDeferTimer = null;
            }
            // StopStampNavDeferTimer and StopStampAssignStatusClearTimer only stop and unhook
            // their timers; releasing the timer objects happens here.
            StopStampNavDeferTimer();
            if (_stampNavDeferTimer != null)
            {
                _stampNavDeferTimer.Dispose();
                _stampNavDeferTimer = null;
            }
            StopStampAssignStatusClearTimer();
            if (_stampAssignStatusClearTimer != null)
            {
                _stampAssignStatusClearTimer.Dispose();
                _stampAssignStatusClearTimer = null;
            }
            _stampService?.Dispose();
            _instance = null;
        }
    }
}
