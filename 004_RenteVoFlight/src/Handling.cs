/*
 * Acts as the plugin entry point for the host application: it opens the model access object,
 * registers two menu actions and reacts to project open and close events delivered through the
 * message broker. On project open it restores a stored start view, either from local storage or
 * from a cloud pack fetched in the background. The fetch result is posted back to the thread that
 * built a hidden pump control, and a WinForms timer retries while the model cannot yet be queried,
 * up to a fixed attempt limit. Per-project restore state lives in shared fields that the open and
 * close handlers reset. It also captures and reapplies view visibility and styles, and frames the
 * current selection with the camera.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velveren.Common;
using Velveren.Geometry;
using Velveren.Import;
using Velveren.Import.Renga;
using Velveren.Interface;
using RenteVo.Flight.Models;
using Newtonsoft.Json;
using NLog;

namespace RenteVo.Flight
{
    /// <summary>
    /// GetInstance returns the object most recently constructed, because each constructor call
    /// overwrites the static field.
    /// </summary>
    public class Handling : IRengaPlugin, IDisposable, IBrokerClient, IRengaProjectLifecycleListener
    {
        /// <summary>
        /// Counts calls to ScheduleRestoreRetry since the last project open or close; the call that
        /// pushes the count past this limit abandons the restore instead of scheduling another
        /// tick.
        /// </summary>
        private const int RestoreMaxAttempts = 12;

        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private IMessageBroker _broker;
        private IDisposable _lifecycleSubscription;
        /// <summary>
        /// Created on the constructing thread, so its window handle ties BeginInvoke to that
        /// thread; PostToSta uses it to bring background results back.
        /// </summary>
        private Control _staPump;
        private System.Windows.Forms.Timer _restoreTimer;
        /// <summary>
        /// Key of the project whose start view has been dealt with, whether restored, found missing
        /// or abandoned; compared case-insensitively, so each project is restored at most once
        /// until a close event clears it.
        /// </summary>
        private string _restoredStartProjectId;
        private int _restoreStartAttempts;
        /// <summary>
        /// The in-flight cloud fetch; AwaitCloudStartFetchAsync compares its own task against this
        /// reference and ignores its result once the field has been replaced or cleared.
        /// </summary>
        private Task<ViewState> _cloudStartFetch;
        /// <summary>
        /// Concatenation of project, pack, index and scope; an equal key with a live task means the
        /// fetch is not started again.
        /// </summary>
        private string _cloudStartFetchKey;
        /// <summary>
        /// Result of the finished fetch, held so that a timer retry can apply it once the model
        /// becomes queryable.
        /// </summary>
        private ViewState _pendingCloudStartView;

        public IMessageBroker Broker => _broker;

        static Handling _instance=null;
        public static Handling GetInstance()
        {
            return _instance;
        }
        App _import;
        public App Import => _import;
        public List<RengaAction> Actions { get; set; } // Property to hold the actions added by this plugin
        private readonly FlightViewCloudSync _cloudSync = new FlightViewCloudSync(null);
        public Byte MenuId { get; } = 2;
        

        /// <summary>
        /// The control's handle is forced here; if that fails, PostToSta runs actions inline on
        /// whatever thread calls it. The model is opened before the menu actions are registered.
        /// </summary>
        public Handling(object p)
        {
            _instance = this;
            try
            {
                _staPump = new Control();
                _staPump.CreateControl();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Flight STA pump create");
            }

            OpenRenga(p);
            ActionsCreate();
        }
        /// <summary>
        /// Stopping the timer first keeps a pending tick from calling TryRestoreStartView during
        /// teardown; the broker subscription is then ended so no lifecycle handler runs afterwards.
        /// </summary>
        public void Dispose()
        {
            _restoreTimer?.Stop();
            _restoreTimer?.Dispose();
            _restoreTimer = null;
            _lifecycleSubscription?.Dispose();
            _lifecycleSubscription = null;
            _staPump?.Dispose();

        }
        /// <summary>
        /// Registers two menu commands: one in the File menu that is always shown and opens the web
        /// form, and one in the selection menu, shown only while the document tree selection is
        /// non-empty, that frames the selection.
        /// </summary>
        void ActionsCreate()
        {
            Actions = new List<RengaAction>();

            var action_show = new RengaAction("Полет", ActionRengaMenu.File,ActionRengaShowCase.Always, ActionRengaViewType.Unknown, @"\Flight.png", (param) => { ShowWebExportForm(param); }, 0, 999);
            Actions.Add(action_show);

            var action_frame = new RengaAction("Приблизить к объекту", ActionRengaMenu.Selection, ActionRengaShowCase.SelectionInDocumentTreeIsNotEmpty, ActionRengaViewType.Unknown, @"\Flight.png", (param) => { FrameSelectedObjects(param); }, 0, 999);
            Actions.Add(action_frame);
        }
        /// <summary>
        /// Publishes a usage message, makes sure the model access object exists, then shows the
        /// singleton form owned by the host main window; returns false when the access object or a
        /// non-zero window handle is unavailable.
        /// </summary>
        public bool ShowWebExportForm(object param)
        {
            _broker?.Publish(new Message("renga/stat/Flight/Show/", "{}"));
            OpenRenga(param);

            if (_import == null)
            {
                NLog.LogManager.GetCurrentClassLogger().Error("Renga import is not available");
                return false;
            }

            var flightWeb = FlightWeb.GetInstance();
            int hwnd = _import.GetWindowHandle();

            if (hwnd == 0)
            {
                NLog.LogManager.GetCurrentClassLogger().Error("Failed to get Renga window handle");
                return false;
            }

            IntPtr rengaWindow = new IntPtr(hwnd);
            flightWeb.ShowWithOwner(rengaWindow);
            return true;
        }
        /// <summary>
        /// Creates the access object only the first time; later calls keep the existing one and
        /// ignore the new parameter.
        /// </summary>
        public void OpenRenga(object param)
        {
            if (_import == null)
            {
                var m = new OpenParam() { Mode = OpenMode.Unknown, Param = param };
                Start(new OpenParam() { Mode = m.Mode, Param = m.Param });
            }
        }

        public void Start(OpenParam openParam)
        {
            _import = new App();
            _import.Open(openParam);
        }
        public (Point3D position, Point3D target, Point3D up) GetCameraPosition()
        {
            var camera = _import.GetCameraPosition();
            return (camera.CameraPosition, camera.TargetPosition, camera.UpVector);
        }
        /// <summary>
        /// An up vector shorter than 0.001 counts as unset and is replaced by +Z, so a zero vector
        /// from the host yields (0, 0, 1).
        /// </summary>
        public Point3D GetCameraUpVector()
        {
            var camera = _import.GetCameraPosition();
            var up = camera.UpVector;
            // If UpVector is zero or invalid, return default Z-up
            if (up.Magnitude() < 0.001f)
                return new Point3D(0, 0, 1);
            return up;
        }
        /// <summary>
        /// Exceptions from the host are swallowed into null, which CurrentProjectKey then treats as
        /// having no unique id.
        /// </summary>
        public string GetProjectUniqueIdS()
        {
            try { return _import?.GetProjectUniqueIdS(); }
            catch { return null; }
        }

        /// <summary>
        /// When no access object exists, false is returned with objectId left at zero; otherwise
        /// the result comes from the access object's own lookup.
        /// </summary>
        public bool TryGetIdFromUniqueIdS(string uniqueId, out int objectId)
        {
            objectId = 0;
            if (_import == null)
                return false;
            return _import.TryResolveObjectIdFromUniqueId(uniqueId, out objectId);
        }
        public void SetCameraPosition(Point3D camera, Point3D target, Point3D up)
        {
            _import.SetCameraPosition(camera, target, up);
        }

        /// <summary>
        /// Any previous subscription is disposed first so repeated calls do not stack listeners; a
        /// null broker leaves the plugin unsubscribed.
        /// </summary>
        public void InitBrokerClient(Velveren.Interface.IMessageBroker broker)
        {
            _broker = broker;
            _lifecycleSubscription?.Dispose();
            _lifecycleSubscription = broker == null ? null : RengaProjectLifecycle.Subscribe(broker, this, "Полет");
        }

        public void OnProjectBeforeClose()
        {
        }

        /// <summary>
        /// Resets the attempt count and cloud fetch state before restoring, so a fetch started for
        /// an earlier project is discarded when it finishes. The restored project key is not
        /// cleared here, so reopening the same project without a close event in between skips the
        /// restore.
        /// </summary>
        public void OnProjectOpened(string filePath)
        {
            _restoreStartAttempts = 0;
            _cloudStartFetch = null;
            _cloudStartFetchKey = null;
            _pendingCloudStartView = null;
            TryRestoreStartView();
            RengaProjectLifecycle.RunOnForm(FlightWeb.GetInstanceIfExists(),
                f => f.ReloadAfterProjectOpened(),
                "Flight: reload UI after project opened failed");
        }

        /// <summary>
        /// Clears all per-project restore state, including the restored key, and stops a pending
        /// retry so no tick runs against the closed project.
        /// </summary>
        public void OnProjectClosed()
        {
            _restoredStartProjectId = null;
            _restoreStartAttempts = 0;
            _cloudStartFetch = null;
            _cloudStartFetchKey = null;
            _pendingCloudStartView = null;
            StopRestoreTimer();
            RengaProjectLifecycle.RunOnForm(FlightWeb.GetInstanceIfExists(),
                f => f.NotifyProjectClosed(),
                "Flight: notify UI about closed project failed");
        }

        /// <summary>
        /// Null or empty keys never count as restored, even when the stored key is null as well.
        /// </summary>
        internal bool HasRestoredStartView(string projectId)
        {
            return !string.IsNullOrEmpty(projectId)
                   && string.Equals(_restoredStartProjectId, projectId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs on project open and on each timer tick. Every path that finishes or gives up stores
        /// the project key in _restoredStartProjectId, while paths that wait for the model or a
        /// cloud fetch schedule a retry instead. Exceptions are logged and leave the key unset.
        /// </summary>
        private void TryRestoreStartView()
        {
            try
            {
                if (_import == null)
                {
                    return;
                }

                var projectId = CurrentProjectKey();
                // A project can be open before its key is readable; only then is a retry
                // scheduled, without a key, so giving up after the limit leaves that project
                // unmarked.
                if (string.IsNullOrEmpty(projectId))
                {
                    if (_import.HasProject())
                    {
                        ScheduleRestoreRetry();
                    }

                    return;
                }

                if (HasRestoredStartView(projectId))
                {
                    return;
                }

                var storage = FlightStorage.TryOpenExisting(_import);
                var start = storage?.GetStartView();
                // No storage or no configured start view: the project is marked handled so later
                // ticks do nothing.
                if (start == null)
                {
                    _restoredStartProjectId = projectId;
                    return;
                }

                // A missing guard counts as ready; otherwise the settle-skipping check decides
                // whether the model can be queried now.
                var comReady = _import.ComGuard == null || _import.ComGuard.CanQueryModelSkipSettle();

                ViewState view;
                if (start.IsCloud)
                {
                    if (!_cloudSync.IsLoggedIn)
                    {
                        Logger.Info("Flight start view cloud skipped: not logged in");
                        _restoredStartProjectId = projectId;
                        return;
                    }

                    if (!FlightStartView.TryParseCloudId(start.Id, out var packId, out var index))
                    {
                        Logger.Info("Flight start view cloud skipped: bad id");
                        _restoredStartProjectId = projectId;
                        return;
                    }

                    // A scope stored with the start view wins; otherwise the scope saved for this
                    // project in the user config is used.
                    var preferredScope = start.Scope ?? ReadSavedCloudScope(projectId);
                    // The fetch starts before the readiness check so the download overlaps the
                    // wait; later ticks with the same key reuse the running task.
                    BeginCloudStartFetch(projectId, packId, index, preferredScope);
                    if (!comReady)
                    {
                        ScheduleRestoreRetry(projectId);
                        return;
                    }

                    // A result already delivered by AwaitCloudStartFetchAsync is applied here on a
                    // retry tick.
                    if (_pendingCloudStartView != null)
                    {
                        RestoreViewState(_pendingCloudStartView, showMatchedFirst: false);
                        _restoredStartProjectId = projectId;
                        return;
                    }

                    if (_cloudStartFetch != null && !_cloudStartFetch.IsCompleted)
                    {
                        ScheduleRestoreRetry(projectId);
                        return;
                    }

                    // Reached when the fetch has finished but no view was delivered, for example
                    // when no scope held the index.
                    Logger.Warn("Flight start view missing in cloud pack {PackId}:{Index}", packId, index);
                    _restoredStartProjectId = projectId;
                    return;
                }
                else
                {
                    if (!comReady)
                    {
                        ScheduleRestoreRetry(projectId);
                        return;
                    }

                    // Local start views are matched by id, ignoring case; a null list from storage
                    // is treated as empty.
                    var views = storage.LoadViews() ?? new List<ViewState>();
                    view = views.FirstOrDefault(v => string.Equals(v.Id, start.Id, StringComparison.OrdinalIgnoreCase));
                    if (view == null)
                    {
                        Logger.Warn("Flight start view missing locally: {Id}", start.Id);
                    }
                    else
                    {
                        RestoreViewState(view, showMatchedFirst: false);
                    }
                }

                _restoredStartProjectId = projectId;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Flight start view restore failed");
            }
        }

        /// <summary>
        /// Starting a new fetch clears any pending result, and replacing _cloudStartFetch makes an
        /// earlier AwaitCloudStartFetchAsync drop its result. The awaiting task is discarded; fetch
        /// exceptions are caught inside it.
        /// </summary>
        private void BeginCloudStartFetch(string projectId, string packId, int index, string preferredScope)
        {
            var fetchKey = projectId + "|" + packId + "|" + index + "|" + preferredScope;
            if (_cloudStartFetch != null && string.Equals(_cloudStartFetchKey, fetchKey, StringComparison.Ordinal))
            {
                return;
            }

            _cloudStartFetchKey = fetchKey;
            _pendingCloudStartView = null;
            _cloudStartFetch = FetchCloudStartViewAsync(packId, index, preferredScope);
            _ = AwaitCloudStartFetchAsync(projectId, packId, index);
        }

        private async Task AwaitCloudStartFetchAsync(string projectId, string packId, int index)
        {
            ViewState view = null;
            var fetch = _cloudStartFetch;
            try
            {
                // ConfigureAwait(false) lets the continuation run on a pool thread; PostToSta
                // moves the follow-up back to the pump thread before shared fields are touched.
                view = await fetch.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Flight cloud start view fetch failed");
            }

            PostToSta(delegate
            {
                if (!ReferenceEquals(_cloudStartFetch, fetch))
                {
                    return;
                }

                // Stored before the marked check so that a retry tick already scheduled by
                // TryRestoreStartView can pick the view up.
                _pendingCloudStartView = view;
                if (HasRestoredStartView(projectId))
                {
                    return;
                }

                var comReady = _import?.ComGuard == null || _import.ComGuard.CanQueryModelSkipSettle();
                if (!comReady)
                {
                    // Schedules only when no tick is pending, so an outstanding retry is not
                    // re-armed and the attempt count grows once per tick.
                    if (_restoreTimer == null || !_restoreTimer.Enabled)
                    {
                        ScheduleRestoreRetry(projectId);
                    }

                    return;
                }

                if (view != null)
                {
                    RestoreViewState(view, showMatchedFirst: false);
                }
                else
                {
                    Logger.Warn("Flight start view missing in cloud pack {PackId}:{Index}", packId, index);
                }

                _restoredStartProjectId = projectId;
            });
        }

        private async Task<ViewState> FetchCloudStartViewAsync(string packId, int index, string preferredScope)
        {
            // Tries the preferred scope first, then personal, then org; blanks and
            // case-insensitive repeats are skipped, so a preferred 'org' gives the order org,
            // personal.
            var scopes = new[] { preferredScope, "personal", "org" };
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var scope in scopes)
            {
                if (string.IsNullOrWhiteSpace(scope) || !seen.Add(scope))
                {
                    continue;
                }

                try
                {
                    var reply = await _cloudSync.GetAsync(scope, packId).ConfigureAwait(false);
                    var views = FlightViewPackCodec.ParseViews(reply?.Body);
                    // A pack whose view list is too short for the index, or a failing request,
                    // falls through to the next scope; null means no scope had the view.
                    if (index >= 0 && index < views.Count)
                    {
                        return views[index];
                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, "FetchCloudStartViewAsync scope={0}", scope);
                }
            }

            return null;
        }

        /// <summary>
        /// Each call counts as one attempt. Once the limit is passed the restore is abandoned, and
        /// with a key the project is marked handled so later ticks stop.
        /// </summary>
        private void ScheduleRestoreRetry(string projectId = null)
        {
            _restoreStartAttempts++;
            if (_restoreStartAttempts > RestoreMaxAttempts)
            {
                Logger.Warn("start view restore skipped: COM not ready");
                if (!string.IsNullOrEmpty(projectId))
                {
                    // помечаем как попытку, чтобы не зацикливаться
                    _restoredStartProjectId = projectId;
                }
                StopRestoreTimer();
                return;
            }

            var remaining = RengaComLifecycleGuard.RemainingModelSettleMs();
            // Waits just past the remaining settle time, or a flat 250 ms when little remains: 300
            // ms left gives 350, 40 ms left gives 250.
            var interval = remaining > 50 ? remaining + 50 : 250;
            if (_restoreTimer == null)
            {
                _restoreTimer = new System.Windows.Forms.Timer();
            }

            _restoreTimer.Interval = interval;
            // Removing before adding keeps exactly one handler attached when the timer is reused.
            _restoreTimer.Tick -= OnRestoreTimerTick;
            _restoreTimer.Tick += OnRestoreTimerTick;
            _restoreTimer.Start();
        }

        /// <summary>
        /// The timer is stopped first so it behaves as a one-shot; TryRestoreStartView re-arms it
        /// if it still has to wait.
        /// </summary>
        private void OnRestoreTimerTick(object sender, EventArgs e)
        {
            StopRestoreTimer();
            TryRestoreStartView();
        }

        private void StopRestoreTimer()
        {
            if (_restoreTimer == null)
            {
                return;
            }

            _restoreTimer.Stop();
            _restoreTimer.Tick -= OnRestoreTimerTick;
        }

        /// <summary>
        /// Marshals to the pump thread only when called from another thread and the handle exists;
        /// on the pump thread, without a usable handle, or if BeginInvoke throws, the action runs
        /// synchronously on the caller's thread.
        /// </summary>
        private void PostToSta(Action action)
        {
            if (action == null)
            {
                return;
            }

            try
            {
                if (_staPump != null && !_staPump.IsDisposed && _staPump.IsHandleCreated && _staPump.InvokeRequired)
                {
                    _staPump.BeginInvoke(action);
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Flight PostToSta");
            }

            action();
        }

        /// <summary>
        /// Prefers the host unique id, normalised by trimming, dropping braces and removing dots,
        /// so ' {12.34} ' becomes '1234'. Falls back to the project name and returns null when
        /// neither is available.
        /// </summary>
        internal string CurrentProjectKey()
        {
            try
            {
                var raw = GetProjectUniqueIdS();
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    return raw.Trim().Trim('{', '}').Replace(".", "");
                }

                var name = _import?.GetProjectName();
                return string.IsNullOrWhiteSpace(name) ? null : name;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "CurrentProjectKey");
                return null;
            }
        }

        /// <summary>
        /// Only 'org' and 'personal' in any case are returned as stored; a missing entry, any other
        /// value or any error gives 'personal'. The config is loaded only when it is not already
        /// loaded.
        /// </summary>
        private static string ReadSavedCloudScope(string projectKey)
        {
            try
            {
                ToolPackageConventions.EnsureToolConfigLayout("Flight");
                var cfgService = Configuration<Config>.Instance;
                if (!cfgService.IsLoaded)
                {
                    cfgService.LoadConfig(ToolPackageConventions.GetUserConfigRelativePath("Flight"), loadFirstTime: true);
                }

                var scope = cfgService.JsonRoot?["cloudScopeByProject"]?[projectKey]?.ToString();
                if (string.Equals(scope, "org", StringComparison.OrdinalIgnoreCase))
                {
                    return "org";
                }

                if (string.Equals(scope, "personal", StringComparison.OrdinalIgnoreCase))
                {
                    return "personal";
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "ReadSavedCloudScope");
            }

            return "personal";
        }

        /// <summary>
        /// Stores visibility by unique id and clears the numeric ObjectVisibility list. Per-object
        /// styles are kept only for visible objects that have both a unique id and a reported
        /// style, and are keyed by that unique id.
        /// </summary>
        public void CaptureViewVisibility(ViewState view)
        {
            if (_import == null || view == null)
            {
                return;
            }

            var visibleIds = _import.GetVisibleObjects() ?? new List<int>();
            var idToUnique = _import.GetUniqueIds(visibleIds);
            view.VisibleUniqueIds = new List<string>(idToUnique.Values);
            view.ObjectVisibility = null;
            view.ViewVisualStyle = _import.GetActiveViewVisualStyle();
            var idToStyle = _import.GetObjectVisualStyleState(visibleIds);
            var styleByUnique = new Dictionary<string, byte>(idToUnique.Count);
            foreach (var kv in idToUnique)
            {
                if (idToStyle.TryGetValue(kv.Key, out var st))
                {
                    styleByUnique[kv.Value] = st;
                }
            }

            view.ObjectVisualStylesByUniqueId = styleByUnique;
            NLog.LogManager.GetCurrentClassLogger().Info(
                "CaptureCurrentView '{0}': visible={1} uniqueIds={2} viewStyle={3} objectStyles={4}",
                view.Name ?? "", visibleIds.Count, idToUnique.Count, view.ViewVisualStyle, styleByUnique.Count);
        }

        /// <summary>
        /// Applies camera, view style, visibility and per-object styles in that order. Returns true
        /// only when at least one stored object resolved and was isolated; failures are logged and
        /// return false.
        /// </summary>
        public bool RestoreViewState(ViewState view, bool showMatchedFirst = true)
        {
            // Resolves through the model-object lookup first, accepting only positive ids, then
            // through the general lookup; 0 marks an unresolved id.
            int UniqueIdToId(string uid)
            {
                if (_import.TryResolveModelObjectIdFromUniqueId(uid, out var id) && id > 0)
                {
                    return id;
                }

                return TryGetIdFromUniqueIdS(uid, out id) ? id : 0;
            }

            try
            {
                if (_import == null || view == null)
                {
                    return false;
                }

                var logger = NLog.LogManager.GetCurrentClassLogger();
                SetCameraPosition(view.CameraPosition, view.TargetPosition, view.ResolveCameraUp());

                _import.SetActiveViewVisualStyle(view.ViewVisualStyle);
                var selection = view.ResolveVisibleObjectIds(UniqueIdToId);
                var plan = FlightViewRestoreVisibility.PlanSteps(selection.Count);
                logger.Info(
                    "RestoreViewState '{0}': isolate={1} unique={2} viewStyle={3} steps={4}",
                    view.Name ?? "",
                    selection.Count,
                    view.VisibleUniqueIds?.Count ?? 0,
                    view.ViewVisualStyle,
                    string.Join("+", plan));

                if (selection.Count > 0)
                {
                    // Shows the matched objects before isolating them when the caller asks for it;
                    // the start-view restore skips this step.
                    if (showMatchedFirst)
                    {
                        _import.SetObjectsVisibilityBatch(selection, null);
                    }

                    _import.IsolateObjects(selection);
                }
                else
                {
                    logger.Warn(
                        "RestoreViewState '{0}': no visible objects — visibility left as-is, isolate skipped",
                        view.Name ?? "");
                }

                var styleGroups = view.ResolveObjectStyleGroups(UniqueIdToId);
                // Views without unique-id styles fall back to styles keyed by numeric id, grouped
                // by style value, with keys of zero or below ignored: {5:1, 7:1, 9:2} becomes
                // 1→[5,7] and 2→[9].
                if (styleGroups.Count == 0 && view.ObjectVisualStyles != null && view.ObjectVisualStyles.Count > 0)
                {
                    foreach (var kv in view.ObjectVisualStyles)
                    {
                        if (kv.Key <= 0)
                        {
                            continue;
                        }

                        if (!styleGroups.TryGetValue(kv.Value, out var group))
                        {
                            group = new List<int>();
                            styleGroups[kv.Value] = group;
                        }

                        group.Add(kv.Key);
                    }
                }

                if (styleGroups.Count > 0)
                {
                    _import.SetObjectsVisualStyleBatch(styleGroups);
                }

                return selection.Count > 0;
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(ex, "RestoreViewState failed");
                return false;
            }
        }
        /// <summary>
        /// Hides visible objects outside the selection and shows every selected one, visible or
        /// not: visible {1,2,3} with selection {2,4} hides {1,3} and shows {2,4}. Nothing changes
        /// when the model is not queryable or reports no visible objects.
        /// </summary>
        private void IsolateObjects(List<int> selectedIds)
        {
            var logger = NLog.LogManager.GetCurrentClassLogger();
            try
            {
                if (_import == null || selectedIds == null || selectedIds.Count == 0)
                {
                    return;
                }
                if (!_import.ComGuard.CanQueryModel())
                {
                    logger.Warn("IsolateObjects: Renga COM not ready");
                    return;
                }
                // Get all visible objects in the model
                var allVisibleIds = _import.GetVisibleObjects();
                if (allVisibleIds == null || allVisibleIds.Count == 0)
                {
                    logger.Debug("IsolateObjects: no visible objects found");
                    return;
                }

                // Find objects that need to be hidden (visible but not selected)
                var idsToHide = allVisibleIds.Except(selectedIds).ToList();

                // Find objects that stay shown (selected and currently visible)
                var idsToShow = selectedIds.Intersect(allVisibleIds).ToList();

                // Handle objects that are selected but not currently visible (need to show them)
                var notVisibleIds = selectedIds.Except(allVisibleIds).ToList();
                // Intersect and Except both return distinct ids, so the combined show list holds
                // each selected id once.
                if (notVisibleIds.Count > 0)
                {
                    // Include them in idsToShow as well
                    idsToShow.AddRange(notVisibleIds);
                }

                // Apply visibility changes
                if (idsToHide.Count > 0 || idsToShow.Count > 0)
                {
                    _import.SetObjectsVisibilityBatch(idsToShow, idsToHide);
                    logger.Debug($"IsolateObjects: isolated {selectedIds.Count} objects, hid {idsToHide.Count} objects");
                }
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(ex, "IsolateObjects failed");
            }
        }
        /// <summary>
        /// Frames the current selection: isolates it, merges the mesh bounding boxes, then moves
        /// the camera back along its current viewing direction until the box fits the narrower
        /// field of view, keeping the up vector.
        /// </summary>
        public void FrameSelectedObjects(object param=null)
        {
            var logger = NLog.LogManager.GetCurrentClassLogger();
            try
            {
                _broker?.Publish(new Message("renga/stat/Flight/FrameSelected/", "{}"));
                OpenRenga(param);
                
                // Get selected objects
                if (_import == null)
                {
                    logger.Warn("FrameSelectedObjects: _import is null after OpenRenga");
                    return;
                }
                if (!_import.ComGuard.CanQueryModel())
                {
                    logger.Warn("FrameSelectedObjects: Renga COM not ready");
                    return;
                }

                var selectedIds = _import.GetSelectedObjects();
                if (selectedIds == null || selectedIds.Count == 0)
                {
                    logger.Warn("FrameSelectedObjects: no objects selected");
                    return;
                }
                // Isolation happens before the mesh lookup, so the view is already narrowed even
                // if framing stops further down.
                IsolateObjects(selectedIds);
                // Get mesh geometry for selected objects
                var meshes = _import.GetMeshGeometryByIds(selectedIds);
                if (meshes == null || meshes.Count == 0)
                {
                    logger.Warn("FrameSelectedObjects: no meshes found for selected objects");
                    return;
                }

                // Calculate combined bounding box from all meshes
                float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
                float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
                bool hasValidBoundingBox = false;

                foreach (var mesh in meshes)
                {
                    try
                    {
                        // A mesh whose box cannot be computed is skipped; framing continues if any
                        // other mesh succeeded.
                        var (min, max) = mesh.BoundingBoxDiagonal();
                        minX = Math.Min(minX, min.X);
                        minY = Math.Min(minY, min.Y);
                        minZ = Math.Min(minZ, min.Z);
                        maxX = Math.Max(maxX, max.X);
                        maxY = Math.Max(maxY, max.Y);
                        maxZ = Math.Max(maxZ, max.Z);
                        hasValidBoundingBox = true;
                    }
                    catch (Exception ex)
                    {
                        logger.Debug(ex, $"FrameSelectedObjects: failed to get bounding box for mesh {mesh.id}");
                    }
                }

                if (!hasValidBoundingBox)
                {
                    logger.Warn("FrameSelectedObjects: no valid bounding boxes found");
                    return;
                }

                // Calculate object center
                var objectCenter = new Point3D((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2);

                // Calculate object size (largest extent of bounding box)
                float objectWidth = maxX - minX;
                float objectHeight = maxY - minY;
                float objectDepth = maxZ - minZ;
                float maxObjectSize = Math.Max(Math.Max(objectWidth, objectHeight), objectDepth);

                // Ensure minimum size to avoid division by zero
                if (maxObjectSize <= 0)
                {
                    logger.Warn("FrameSelectedObjects: invalid bounding box size");
                    return;
                }

                // Get current camera parameters
                var currentCamera = _import.GetCameraPosition();
                double fovH = currentCamera.FovH;
                double fovV = currentCamera.FovV;
                // The narrower angle is used so the object fits both horizontally and vertically.
                double fov = Math.Min(fovH, fovV); // Use smaller FOV as we want object to fit within frame

                // Convert FOV from degrees to radians
                double fovRad = fov * Math.PI / 180.0;

                // Calculate the diagonal of the object's bounding box
                double objectDiameter = Math.Sqrt(objectWidth * objectWidth + objectHeight * objectHeight + objectDepth * objectDepth);

                // Use the larger of the biggest extent and a share of the diagonal
                double effectiveObjectDiameter = Math.Max(maxObjectSize, objectDiameter * 0.7);

                // Calculate required distance to fit the object within FOV
                // Using tan(FOV/2) = (objectSize/2) / distance
                // => distance = (objectSize/2) / tan(FOV/2)
                double tanHalfFov = Math.Tan(fovRad / 2.0);
                // A zero or negative field of view gives a non-positive tangent, and framing stops
                // there.
                if (tanHalfFov <= 0)
                {
                    logger.Warn("FrameSelectedObjects: invalid FOV calculation");
                    return;
                }

                // For a 10 x 4 x 3 box the diagonal is about 11.18, and 70% of it is 7.83, so the
                // effective size stays 10; at a 60° field of view tan(30°)≈0.577 gives about 8.66
                // before the two frame factors.
                double requiredDistance = (effectiveObjectDiameter / 2.0) / tanHalfFov * FlightConstants.FRAME_PADDING_FACTOR * FlightConstants.FRAME_DISTANCE_FACTOR;
                
                // Get camera direction from current camera position and target
                var currentCameraPos = currentCamera.CameraPosition;
                var currentTargetPos = currentCamera.TargetPosition;

                // Calculate camera direction vector (from camera to target)
                var directionVector = currentTargetPos - currentCameraPos;
                // The camera is placed requiredDistance behind the object centre against this
                // direction, and the target ahead of it at the old camera-target distance, so the
                // viewing direction is kept.
                float directionMagnitude = directionVector.Magnitude();
                // A camera sitting on its target has no direction, so -Z is used and maxObjectSize
                // becomes the camera-target distance.
                if (directionMagnitude < 0.001f)
                {
                    // Camera and target are at the same point, use default forward direction (-Z)
                    directionVector = new Point3D(0, 0, -1);
                    directionMagnitude = maxObjectSize;
                    logger.Debug("FrameSelectedObjects: using default camera direction");
                }

                // Normalize direction vector
                var directionNormalized = directionVector.Normalize();
                if (directionNormalized.Magnitude() < 0.001f)
                {
                    // Normalization failed, use default
                    directionNormalized = new Point3D(0, 0, -1);
                }

                // Ensure minimum distance for camera-target
                if (directionMagnitude < 1.0f)
                {
                    // Short camera-target distances are raised to at least 1, or to a tenth of the
                    // object size if that is larger.
                    directionMagnitude = Math.Max(1.0f, maxObjectSize * 0.1f);
                }

                // Calculate new camera position:
                // It should be at distance 'requiredDistance' from the object center,
                // along the direction OPPOSITE to the camera's viewing direction
                // (move camera further back to frame the object)
                var newCameraPosition = new Point3D(
                    objectCenter.X - (float)(directionNormalized.X * requiredDistance),
                    objectCenter.Y - (float)(directionNormalized.Y * requiredDistance),
                    objectCenter.Z - (float)(directionNormalized.Z * requiredDistance)
                );

                // Calculate new target position: maintain the same camera-target distance
                // from the new camera position along the same viewing direction
                var newTargetPosition = new Point3D(
                    newCameraPosition.X + directionNormalized.X * directionMagnitude,
                    newCameraPosition.Y + directionNormalized.Y * directionMagnitude,
                    newCameraPosition.Z + directionNormalized.Z * directionMagnitude
                );

                // Use current up vector from Renga to maintain camera orientation
                var newUpVector = currentCamera.UpVector;
                // If UpVector is zero or invalid, use default Z-up
                if (newUpVector.Magnitude() < 0.001f)
                {
                    newUpVector = new Point3D(0, 0, 1);
                }

                // Set new camera position
                SetCameraPosition(newCameraPosition, newTargetPosition, newUpVector);

                logger.Info($"FrameSelectedObjects: camera positioned at distance {requiredDistance:F2} from center");
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(ex, "FrameSelectedObjects failed");
            }
        }
    }
}
