/*
 * Hosts the WebView2 window for the "Заменить объект" tool and keeps it in step with the Renga
 * selection. Messages from the page go through OnPluginWebMessageReceived. They update the preview
 * targets (per object, per group, per route) or start a replace or centering through
 * ObjectReplaceService. After each change, PushState rebuilds the UI state from the captured
 * selection ids and those remembered targets and sends it back to the page. While the window is
 * visible, a Renga selection event source feeds a debounce, which reloads the state only when the
 * selected id set actually changes. Every Renga-touching step first checks RengaBusy and skips its
 * work while a project operation is active.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Velveren.Common;
using RenteVo.Generator.Features;
using RenteVo.Generator.Infrastructure;
using RenteVo.Generator.Services;
using Newtonsoft.Json.Linq;
using NLog;
using Renga;

namespace RenteVo.Generator
{
    /// <summary>
    /// Single window per process, reached through ShowSingleton; the constructor is private so no
    /// second instance can be built.
    /// </summary>
    public sealed class ObjectReplaceWeb : WebForm
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared instance. It survives hide/show because closing only hides the window, and it is
        /// rebuilt only once disposed.
        /// </summary>
        private static ObjectReplaceWeb _instance;

        /// <summary>
        /// Delay passed to the selection debounce for normal selection changes;
        /// OnSelectionChangedCore retries with 500 ms while Renga is busy.
        /// </summary>
        private const int SelectionDebounceMs = 120;

        private GeneratorServices _services;
        /// <summary>
        /// Id of the single selected or previewed object, 0 when the selection has zero or several
        /// objects.
        /// </summary>
        private int _objectId;
        /// <summary>
        /// Target style and object type chosen on the page for the single-object preview; reset to
        /// 0 and Guid.Empty on reload and after a successful replace.
        /// </summary>
        private int _targetStyleId;
        private Guid _targetObjectType;
        private SelectionEventSource _selectionEventSource;
        private RengaSelectionDebounce _selectionDebounce;

        protected override bool PinZiqquratWindowChrome => true;
        protected override bool UseCoreWebView2Controller => true;

        protected override string NativeWindowIconFile => "obnobex-logo.ico";

        protected override string FramelessTitlebarBrand => "obnobex";

        protected override string ZiqquratTitleBarFallbackTitle => "Заменить объект";

        /// <summary>Hidden instance is reused on next open.</summary>
        protected override bool HideWindowOnCloseKeepWebView => true;

        public static ObjectReplaceWeb Instance => _instance;

        /// <summary>
        /// Returns the live instance, creating it when none exists or the old one is disposed. A
        /// non-null services argument replaces the stored services of a reused window; null keeps
        /// the old ones. It only restores a minimized window and does not show it itself.
        /// </summary>
        public static ObjectReplaceWeb ShowSingleton(GeneratorServices services)
        {
            if (_instance == null || _instance.IsDisposed)
            {
                _instance = new ObjectReplaceWeb(services);
            }
            else if (services != null)
            {
                _instance._services = services;
            }

            if (_instance.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                _instance.WindowState = System.Windows.Forms.FormWindowState.Normal;
            return _instance;
        }

        /// <summary>
        /// Snapshot of the Renga selection ids that every UI state is built from;
        /// OnSelectionChangedCore compares it with the live selection.
        /// </summary>
        private readonly List<int> _selectedIds = new List<int>();
        /// <summary>
        /// Target style and object type per UI group key, compared ordinally; RememberGroupTarget
        /// removes an entry when its style is not positive.
        /// </summary>
        private readonly Dictionary<string, (int styleId, Guid objectType)> _groupTargets =
            new Dictionary<string, (int styleId, Guid objectType)>(StringComparer.Ordinal);
        /// <summary>
        /// Route id to target system style id, filled from ObjectReplacePreviewRoutes messages and
        /// cleared on reload or after replacing.
        /// </summary>
        private readonly Dictionary<int, int> _routeTargets = new Dictionary<int, int>();

        /// <summary>
        /// Points the page at the embedded object-replace.html and loads the Generator user config.
        /// EnsureToolConfigLayout runs before LoadConfig so the config path exists, and the stored
        /// zoom is forced back to 1.
        /// </summary>
        private ObjectReplaceWeb(GeneratorServices services) : base(10000)
        {
            _services = services;
            StartURL = EmbeddedUiResources.BuildEmbeddedVirtualUrl("Generator", "UI/html/object-replace.html");
            RegisterEmbeddedUiSource(
                Assembly.GetExecutingAssembly(), "Generator", "UI/html/object-replace.html");
            Name = "ObjectReplaceWeb";
            Text = "Заменить объект";
            ClientSize = new Size(680, 680);
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;

            var config = Configuration<Config>.Instance;
            ToolPackageConventions.EnsureToolConfigLayout("Generator");
            config.LoadConfig(ToolPackageConventions.GetUserConfigRelativePath("Generator"), true);
            LoadWindowProperty<Config>(config, false);
            if (_formConfig != null)
                _formConfig.Zoom = 1f;

            InitializeWebView2();
        }

        /// <summary>
        /// Rebuilds the window from the current Renga selection. All remembered targets are dropped
        /// first, because they belong to the previous selection. The method does nothing while
        /// Renga is busy.
        /// </summary>
        public void ReloadFromSelection()
        {
            if (RengaBusy())
                return;
            _targetStyleId = 0;
            _targetObjectType = Guid.Empty;
            _groupTargets.Clear();
            _routeTargets.Clear();
            CaptureSelection();
            Logger.Info("ObjectReplace reload ids={0}", _selectedIds.Count);
            PushState();
        }

        /// <summary>
        /// Re-sends state for an open window without recapturing the selection. It is skipped when
        /// the window is hidden or nothing has ever been captured.
        /// </summary>
        internal void RefreshOpenState()
        {
            if (IsDisposed || !Visible)
                return;
            if (RengaBusy())
                return;
            if (_selectedIds.Count == 0 && _objectId <= 0)
                return;
            PushState();
        }

        /// <summary>
        /// Because a closed window is only hidden, each show restarts the selection watch and
        /// reloads from the current selection, and each hide stops the watch.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
            {
                StartSelectionWatch();
                ScheduleReloadFromSelection();
            }
            else
            {
                StopSelectionWatch();
            }
        }

        /// <summary>
        /// Defers the reload through BeginInvoke, which needs a window handle. Without a handle, it
        /// waits for HandleCreated, and the handler unsubscribes itself so it runs once.
        /// </summary>
        private void ScheduleReloadFromSelection()
        {
            void Go()
            {
                if (IsDisposed || !Visible)
                    return;
                ReloadFromSelection();
            }

            void OnHandle(object sender, EventArgs args)
            {
                HandleCreated -= OnHandle;
                if (!IsDisposed && IsHandleCreated)
                    BeginInvoke(new Action(Go));
            }

            if (IsHandleCreated)
                BeginInvoke(new Action(Go));
            else
                HandleCreated += OnHandle;
        }

        protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
        {
            StopSelectionWatch();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Dispatches page messages by Name, with the payload in Data. Unknown names are ignored.
        /// Any exception becomes a warning toast, and SendMessageJobDone is sent in every case so
        /// the page always gets its completion signal.
        /// </summary>
        protected override void OnPluginWebMessageReceived(string webMessageAsJson)
        {
            try
            {
                var msg = JObject.Parse(webMessageAsJson);
                string name = msg["Name"]?.ToString();
                JToken data = msg["Data"];

                switch (name)
                {
                    case "PageLoaded":
                    case "ObjectReplaceLoad":
                        // The selection is captured only when nothing is held yet, so a page
                        // reload after a replace keeps the new object ids instead of re-reading
                        // Renga.
                        if (_selectedIds.Count == 0)
                            CaptureSelection();
                        PushState();
                        break;
                    case "ObjectReplacePreviewStyle":
                    {
                        // A missing objectId falls back to the current _objectId, and a
                        // non-positive one leaves it unchanged; a missing style becomes 0.
                        int objectId = (data?["objectId"])?.Value<int?>() ?? _objectId;
                        int styleId = (data?["targetStyleId"])?.Value<int?>() ?? 0;
                        if (objectId > 0)
                            _objectId = objectId;
                        _targetStyleId = styleId;
                        // A missing or unparsable type becomes Guid.Empty.
                        _targetObjectType = ParseGuid(data?["targetObjectType"]);
                        string groupKey = data?["groupKey"]?.ToString();
                        if (!string.IsNullOrEmpty(groupKey))
                            RememberGroupTarget(groupKey, styleId, _targetObjectType);
                        PushState();
                        break;
                    }
                    case "ObjectReplacePreviewGroup":
                    {
                        string key = data?["groupKey"]?.ToString();
                        int styleId = (data?["targetStyleId"])?.Value<int?>() ?? 0;
                        Guid objectType = ParseGuid(data?["targetObjectType"]);
                        if (!string.IsNullOrEmpty(key))
                            RememberGroupTarget(key, styleId, objectType);
                        PushState();
                        break;
                    }
                    case "ObjectReplacePreviewRoutes":
                        RememberRouteTargets(data?["routeTargets"]);
                        PushState();
                        break;
                    case "ObjectReplaceApply":
                        ApplyReplace(data);
                        break;
                    case "ObjectReplaceCenter":
                        CenterSelectedObjects();
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ObjectReplace message failed");
                SendMessageToast("Заменить объект", "warning",
                    new List<string> { $"Ошибка замены: {ex.Message}" });
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Reads the apply options, each falling back to a default when absent, and runs either the
        /// object replacement or, when no object items result, the route-only replacement. On
        /// success, the window is rebased on the ids that the service returns.
        /// </summary>
        private void ApplyReplace(JToken data)
        {
            var app = _services?.Application;
            if (app == null) {
                SendMessageToast("Заменить объект", "warning", new List<string> { "Renga недоступна." });
                return;
            }

            var heightMm = (data?["heightMm"])?.Value<double?>() ?? EngineeringRouteTwoPortHelper.DefaultHeightMm;
            var offsetMm = (data?["offsetMm"])?.Value<double?>() ?? EngineeringRouteTwoPortHelper.DefaultOffsetMm;
            var considerEnclosing = (data?["considerEnclosing"])?.Value<bool?>() ?? false;
            var lineStyleId = (data?["lineStyleId"])?.Value<int?>() ?? 0;
            var skipReconnect = (data?["skipReconnect"])?.Value<bool?>() ?? false;
            var copyObjectProperties = (data?["copyObjectProperties"])?.Value<bool?>() ?? false;
            var copyStyleProperties = (data?["copyStyleProperties"])?.Value<bool?>() ?? false;
            var routeStyleMap = ReadRouteStyleMap(data?["routeTargets"]);
            // Skipping reconnection also empties the route map, so a route-only request then finds
            // nothing to do and shows the "Нет строк" toast.
            if (skipReconnect)
                routeStyleMap.Clear();
            var items = ExpandApplyItems(data, heightMm, offsetMm, considerEnclosing, lineStyleId,
                skipReconnect, copyObjectProperties, copyStyleProperties, routeStyleMap);
            if (items.Count == 0 && routeStyleMap.Count == 0) {
                SendMessageToast("Заменить объект", "warning", new List<string> { "Нет строк с целевым стилем." });
                return;
            }

            Logger.Info("Object replace apply objects={0} routes={1} skipReconnect={2}",
                items.Count, routeStyleMap.Count, skipReconnect);
            // Object items take priority. Routes are replaced on their own only when no object row
            // has a target style.
            var result = items.Count > 0
                ? ObjectReplaceService.Replace(app, items)
                : ObjectReplaceService.ReplaceRoutes(app, routeStyleMap, heightMm, offsetMm,
                    considerEnclosing, lineStyleId);
            if (!result.Success) {
                var msg = result.Error ?? "Замена не выполнена.";
                Logger.Warn("Object replace failed: {0}", msg);
                SendMessageToast("Заменить объект", "warning", new List<string> { msg }, storeInBox: false);
                PushFail(msg);
                return;
            }

            // Example: 3 items give "Заменено объектов: 3."; with no items, the count comes from
            // NewRouteIds.
            var lines = new List<string> {
                items.Count > 0
                    ? (items.Count == 1 ? "Объект заменён." : $"Заменено объектов: {items.Count}.")
                    : $"Заменено трасс: {result.NewRouteIds.Length}."
            };
            if (result.Warnings != null && result.Warnings.Count > 0)
                lines.AddRange(result.Warnings);
            SendMessageToast("Заменить объект", result.Warnings.Count > 0 ? "warning" : "success", lines);

            // The old ids no longer refer to the replaced objects, so the selection becomes the
            // new ids and every remembered target is cleared.
            if (result.NewObjectIds != null && result.NewObjectIds.Length > 0) {
                _selectedIds.Clear();
                _selectedIds.AddRange(result.NewObjectIds);
                _objectId = result.NewObjectIds.Length == 1 ? result.NewObjectIds[0] : 0;
                _targetStyleId = 0;
                _targetObjectType = Guid.Empty;
                _groupTargets.Clear();
                _routeTargets.Clear();
                PushState();
            } else if (result.NewRouteIds != null && result.NewRouteIds.Length > 0) {
                try {
                    app.Selection?.SetSelectedObjects(result.NewRouteIds);
                } catch (Exception ex) {
                    Logger.Debug(ex, "Route replacement select new ids failed");
                }
                _selectedIds.Clear();
                _selectedIds.AddRange(result.NewRouteIds);
                _objectId = 0;
                _routeTargets.Clear();
                PushState();
            }
        }

        /// <summary>
        /// Asks ObjectReplaceService.CenterByBeam to center the captured selection, passing the
        /// spatial index from the services. It reports the result as a toast, adopts any new ids it
        /// returns, and always pushes fresh state on success.
        /// </summary>
        private void CenterSelectedObjects()
        {
            var app = _services?.Application;
            if (app == null) {
                SendMessageToast("Центрирование", "warning", new List<string> { "Renga недоступна." });
                return;
            }

            var result = ObjectReplaceService.CenterByBeam(app, _selectedIds, _services?.SpatialIndex);
            if (!result.Success) {
                var msg = result.Error ?? "Центрирование не выполнено.";
                Logger.Warn("Object center by beam failed: {0}", msg);
                SendMessageToast("Центрирование", "warning", new List<string> { msg }, storeInBox: false);
                PushFail(msg);
                return;
            }

            // Text choice: with a positive AffectedCount it shows the count. With zero affected,
            // warnings mean centering failed, and no warnings means the objects already sit on the
            // beam axis.
            var lines = new List<string> {
                result.AffectedCount > 0
                    ? $"Центрировано объектов: {result.AffectedCount}."
                    : result.Warnings.Count > 0
                        ? "Центрирование не выполнено для выбранных объектов."
                        : "Объекты уже находятся по оси балки."
            };
            if (result.Warnings != null && result.Warnings.Count > 0)
                lines.AddRange(result.Warnings);
            SendMessageToast("Центрирование", result.Warnings.Count > 0 ? "warning" : "success", lines);

            if (result.NewObjectIds != null && result.NewObjectIds.Length > 0) {
                _selectedIds.Clear();
                _selectedIds.AddRange(result.NewObjectIds);
                _objectId = result.NewObjectIds.Length == 1 ? result.NewObjectIds[0] : 0;
            }
            PushState();
        }

        /// <summary>
        /// Turns the apply payload into one ObjectReplaceItem per object id. Example: groups
        /// [{targetStyleId:5, objectIds:[11,12]}, {targetStyleId:0, objectIds:[13]}] give items for
        /// 11 and 12 with style 5, and object 13 is skipped. All items share the same options and
        /// route map.
        /// </summary>
        private List<ObjectReplaceItem> ExpandApplyItems(JToken data, double heightMm, double offsetMm,
            bool considerEnclosing, int lineStyleId, bool skipReconnect, bool copyObjectProperties,
            bool copyStyleProperties,
            IReadOnlyDictionary<int, int> routeStyleMap)
        {
            var items = new List<ObjectReplaceItem>();
            var groups = data?["groups"] as JArray;
            if (groups != null && groups.Count > 0) {
                foreach (var g in groups) {
                    int styleId = g?["targetStyleId"]?.Value<int>() ?? 0;
                    if (styleId <= 0)
                        continue;
                    var objType = ParseGuid(g?["targetObjectType"]);
                    var ids = ReadObjectIds(g?["objectIds"]);
                    var pm = ReadPortMap(g?["portMap"]);
                    // A group without its own portMap uses the top-level portMap.
                    if (pm.Count == 0)
                        pm = ReadPortMap(data?["portMap"]);
                    foreach (var id in ids) {
                        items.Add(new ObjectReplaceItem {
                            ObjectId = id,
                            TargetStyleId = styleId,
                            TargetObjectType = objType,
                            PortMap = pm,
                            RouteStyleMap = routeStyleMap,
                            HeightMm = heightMm,
                            OffsetMm = offsetMm,
                            ConsiderEnclosing = considerEnclosing,
                            LineStyleId = lineStyleId,
                            SkipReconnect = skipReconnect,
                            CopyObjectProperties = copyObjectProperties,
                            CopyStyleProperties = copyStyleProperties
                        });
                    }
                }
                // When a groups array with entries is present, the single-object fields are
                // ignored even if every group was skipped.
                return items;
            }

            // Совместимость со старым payload: одно выделение.
            int oid = (data?["objectId"])?.Value<int>() ?? _objectId;
            // The legacy single-object form falls back to the remembered _objectId and
            // _targetStyleId, and both must be positive to produce an item.
            int sid = (data?["targetStyleId"])?.Value<int>() ?? _targetStyleId;
            if (oid > 0 && sid > 0)
            {
                items.Add(new ObjectReplaceItem
                {
                    ObjectId = oid,
                    TargetStyleId = sid,
                    TargetObjectType = ParseGuid(data?["targetObjectType"]),
                    PortMap = ReadPortMap(data?["portMap"]),
                    RouteStyleMap = routeStyleMap,
                    HeightMm = heightMm,
                    OffsetMm = offsetMm,
                    ConsiderEnclosing = considerEnclosing,
                    LineStyleId = lineStyleId,
                    SkipReconnect = skipReconnect,
                    CopyObjectProperties = copyObjectProperties,
                    CopyStyleProperties = copyStyleProperties
                });
            }
            return items;
        }

        /// <summary>
        /// Merges into _routeTargets, so ids from earlier messages stay and repeated ids take the
        /// newest style. Non-positive ids are already dropped by ReadRouteStyleMap.
        /// </summary>
        private void RememberRouteTargets(JToken token) {
            foreach (var kv in ReadRouteStyleMap(token))
                if (kv.Key > 0)
                    _routeTargets[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Flattens [{targetSystemStyleId, routeIds}] into route id to style. Example:
        /// [{7,[3,4]},{9,[4]}] gives {3:7, 4:9}, because later entries win. A missing style becomes
        /// 0, and non-positive route ids are dropped.
        /// </summary>
        private static Dictionary<int, int> ReadRouteStyleMap(JToken token) {
            var m = new Dictionary<int, int>();
            if (!(token is JArray arr))
                return m;
            foreach (var item in arr) {
                var styleId = item?["targetSystemStyleId"]?.Value<int>() ?? 0;
                if (!(item?["routeIds"] is JArray ids))
                    continue;
                foreach (var idToken in ids) {
                    var id = idToken?.Value<int?>() ?? 0;
                    if (id > 0)
                        m[id] = styleId;
                }
            }
            return m;
        }

        private static Guid ParseGuid(JToken token)
        {
            return Guid.TryParse(token?.ToString(), out var g) ? g : Guid.Empty;
        }

        /// <summary>
        /// Keeps only positive ids from a JSON array; a token that is not an array gives an empty
        /// list.
        /// </summary>
        private static List<int> ReadObjectIds(JToken token)
        {
            var ids = new List<int>();
            if (!(token is JArray arr))
                return ids;
            foreach (var item in arr)
            {
                int id = item?.Value<int?>() ?? 0;
                if (id > 0)
                    ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// Reads [{s, t}] pairs into source to target. Example: [{s:1,t:2},{s:3}] gives {1:2,
        /// 3:-1}, so -1 marks a missing target. Entries without s are ignored.
        /// </summary>
        private static Dictionary<int, int> ReadPortMap(JToken token)
        {
            var map = new Dictionary<int, int>();
            if (!(token is JArray arr))
                return map;
            foreach (var item in arr)
            {
                int? s = item?["s"]?.Value<int?>();
                int? t = item?["t"]?.Value<int?>();
                if (s.HasValue)
                    map[s.Value] = t ?? -1;
            }
            return map;
        }

        /// <summary>
        /// Any exception while asking Renga counts as busy, so callers skip their work instead of
        /// touching Renga.
        /// </summary>
        private bool RengaBusy()
        {
            try
            {
                return _services?.Application?.Project?.HasActiveOperation() == true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// A non-positive style clears the group's target, which lets the page deselect a group
        /// target.
        /// </summary>
        private void RememberGroupTarget(string groupKey, int styleId, Guid objectType)
        {
            if (string.IsNullOrEmpty(groupKey))
                return;
            if (styleId <= 0)
                _groupTargets.Remove(groupKey);
            else
                _groupTargets[groupKey] = (styleId, objectType);
        }

        /// <summary>
        /// Builds the page state from the selection and remembered targets. A positive objectId or
        /// style chosen by the service is written back, so later legacy applies and previews use
        /// it.
        /// </summary>
        private void PushState()
        {
            if (RengaBusy())
                return;
            var state = ObjectReplaceService.BuildUiState(_services?.Application, _selectedIds,
                _targetStyleId, _targetObjectType, _groupTargets, _routeTargets);
            if (state.objectId > 0)
                _objectId = state.objectId;
            if (state.targetStyleId > 0)
                _targetStyleId = state.targetStyleId;
            SendMessage("ObjectReplaceState", state);
        }

        /// <summary>
        /// Same as PushState but attaches the error text. While Renga is busy, the error is only
        /// logged and the page gets no state.
        /// </summary>
        private void PushFail(string error)
        {
            if (RengaBusy())
            {
                Logger.Warn("ObjectReplace fail while Renga busy: {0}", error);
                return;
            }
            var state = ObjectReplaceService.BuildUiState(_services?.Application, _selectedIds,
                _targetStyleId, _targetObjectType, _groupTargets, _routeTargets);
            if (state.objectId > 0)
                _objectId = state.objectId;
            if (state.targetStyleId > 0)
                _targetStyleId = state.targetStyleId;
            state.error = error;
            SendMessage("ObjectReplaceState", state);
        }

        /// <summary>
        /// Replaces the snapshot with the current Renga selection; a null result leaves it empty.
        /// _objectId is set only for exactly one selected object.
        /// </summary>
        private void CaptureSelection()
        {
            _selectedIds.Clear();
            var ids = SelectionHelper.GetSelectedObjectIds(_services?.Application);
            if (ids != null)
                _selectedIds.AddRange(ids);
            _objectId = _selectedIds.Count == 1 ? _selectedIds[0] : 0;
        }

        /// <summary>
        /// Order-insensitive check: equal counts and every id of b found in a. Example: [4,7] and
        /// [7,4] are the same.
        /// </summary>
        private static bool SameIds(List<int> a, List<int> b)
        {
            if (a == null || b == null || a.Count != b.Count)
                return false;
            var set = new HashSet<int>(a);
            foreach (var id in b)
            {
                if (!set.Contains(id))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Subscribes once; a second call while a source exists does nothing. A null Selection or a
        /// failure is logged and leaves the watch off.
        /// </summary>
        private void StartSelectionWatch()
        {
            if (_selectionEventSource != null)
                return;
            try
            {
                var selection = _services?.Application?.Selection;
                if (selection == null)
                {
                    Logger.Warn("ObjectReplace selection watch skipped — Selection is null");
                    return;
                }
                _selectionEventSource = new SelectionEventSource(selection);
                _selectionEventSource.ModelSelectionChanged += OnRengaSelectionChanged;
                Logger.Info("ObjectReplace selection watch started");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ObjectReplace selection watch failed");
            }
        }

        /// <summary>
        /// Disposes the debounce and the event source, ignoring errors, and nulls both so the next
        /// show can start a fresh watch.
        /// </summary>
        private void StopSelectionWatch()
        {
            try
            {
                _selectionDebounce?.Dispose();
            }
            catch
            {
                // ignored
            }
            _selectionDebounce = null;
            if (_selectionEventSource == null)
                return;
            try
            {
                _selectionEventSource.ModelSelectionChanged -= OnRengaSelectionChanged;
                _selectionEventSource.Dispose();
            }
            catch
            {
                // ignored
            }
            finally
            {
                _selectionEventSource = null;
            }
        }

        /// <summary>
        /// Ignores events for a hidden, disposed or handle-less window. Otherwise it creates the
        /// debounce on first use and arms it with SelectionDebounceMs and OnSelectionChangedCore.
        /// Errors are only logged.
        /// </summary>
        private void OnRengaSelectionChanged(object sender, EventArgs e)
        {
            try
            {
                if (IsDisposed || !IsHandleCreated || !Visible)
                    return;
                (_selectionDebounce ??= new RengaSelectionDebounce()).Arm(SelectionDebounceMs,
                    OnSelectionChangedCore, this);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "ObjectReplace selection changed");
            }
        }

        /// <summary>
        /// While Renga is busy, the check is re-armed with 500 ms instead of being dropped. An
        /// unchanged id set is skipped so page-chosen targets are not reset.
        /// </summary>
        private void OnSelectionChangedCore()
        {
            if (IsDisposed || !Visible)
                return;
            if (RengaBusy())
            {
                (_selectionDebounce ??= new RengaSelectionDebounce()).Arm(500,
                    OnSelectionChangedCore, this);
                return;
            }

            var ids = SelectionHelper.GetSelectedObjectIds(_services?.Application) ?? new List<int>();
            if (SameIds(_selectedIds, ids))
                return;

            ReloadFromSelection();
        }
    }
}
