/*
 * Hosts the Navigator tool as one WebView2 window that trades JSON messages with an embedded HTML
 * page and, from those messages, builds the object tree, drives selection and visibility, and
 * manages local and cloud grouping templates. Callers obtain the window through GetInstance, which
 * creates the private-constructor form when none is alive and otherwise restores and activates the
 * existing one. The constructor loads the tool config and the persisted grouping source, starts
 * WebView2 setup, and subscribes to window and host-session events. Page messages enter
 * DeliverIncomingWebMessage and are routed by their "messageType" to handlers. PageLoaded is
 * processed once per navigation, guarded by _pageLoadedHandled, which NavigationStarting resets.
 * ReloadTree, SwitchViewTree and the Clear methods let the plugin report an opened project, a view
 * switch or a closed project, each discarding a different amount of cached state.
 */
using System.Reflection;
using Velveren.Common;
using Velveren.Import.Renga;
using Velveren.Interface;
using Velveren.Geometry;
using RenteVo.Modules;
using RenteVo.Modules.ResetZ;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using RengaSelection = Velveren.Import.Renga.Selection;
using RengaViewCategoryVisibility = Velveren.Import.Renga.ViewCategoryVisibility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.RegularExpressions;


namespace RenteVo.Navigator
{
    public partial class NavigatorWeb : WebForm
    {
        /// <summary>
        /// The one shared window. GetInstance replaces it once it is null or disposed, and
        /// GetInstanceIfExists reads it without creating one.
        /// </summary>
        private static NavigatorWeb _instance;
        /// <summary>
        /// Taken from Handling.GetInstance in the constructor and shared with
        /// ObjectPropertiesService.
        /// </summary>
        private readonly Handling _handling;
        private ObjectPropertiesService _propertiesService;
        /// <summary>
        /// Makes PageLoaded do its work only once per navigation. HandlePageLoaded sets it and
        /// CoreWebView2_NavigationStarting clears it, so every reload or navigation gets exactly
        /// one tree build.
        /// </summary>
        private bool _pageLoadedHandled = false;
        /// <summary>
        /// Set by SwitchViewTree just before it sends ProjectOpened, marking that the reload which
        /// follows should keep the per-tab tree cache.
        /// </summary>
        private bool _maintainCacheOnNextReload = false;
        /// Set while we're applying a selection on the Navigator side, so we can
        /// ignore the Renga SelectionChanged event that fires as a result (otherwise
        /// we ping-pong commands back to Navigator and the click flickers).
        private volatile bool _updatingFromNavigator = false;

        // ── Cloud property catalog (favorites) ────────────────────────────
        private Velveren.Common.Configuration<Config> _config;
        /// <summary>
        /// Identifies the cloud copy of the favorite-properties catalog. It is nullable, so it can
        /// stay empty until a cloud copy is known.
        /// </summary>
        private Guid? _favoriteCloudId;
        /// <summary>
        /// Version tag of the cloud favorites copy, kept together with _favoriteCloudId.
        /// </summary>
        private string _favoriteCloudEtag;
        private int _favoritePushRunning;      // 0/1 — reentrancy guard for the sync poller
        /// <summary>
        /// Marks favorites that still need pushing to the cloud. It is volatile so a write on one
        /// thread is seen by a reader on another without a lock.
        /// </summary>
        private volatile bool _favoritePushDirty;
        private bool _favoriteCloudPulled;  // first pull per open view

        // ── Active grouping template synced to the cloud (last-write-wins) ──
        private string _activeCloudModelTemplateId;
        /// <summary>
        /// Counterpart of the model template id on the line above: drawing views track their own
        /// active cloud template id.
        /// </summary>
        private string _activeCloudDrawingTemplateId;
        private JObject _activeCloudTemplateBody;  // current active body — grouping push target
        private string _activeCloudTemplateEtag;   // current active body version
        /// <summary>
        /// Login of the owner of the active cloud template, stored with its body and etag.
        /// </summary>
        private string _activeCloudTemplateOwnerLogin;
        /// <summary>
        /// Size limit that goes with _cacheKeyOrder for the per-view tree caches.
        /// </summary>
        private const int MaxCacheEntries = 20;

        /// <summary>
        /// Stored handler for pinned-state responses, kept in a field so the same delegate can be
        /// referred to later.
        /// </summary>
        private Action<Message> _setPinnedResponseHandler;
        /// <summary>
        /// Stored handler for visibility responses, kept for the same reason as the pinned handler
        /// above.
        /// </summary>
        private Action<Message> _setVisibilityResponseHandler;

        /// <summary>
        /// Stops the selection subscription from being set up more than once;
        /// InitializeSelectionMonitoring runs on every PageLoaded.
        /// </summary>
        private bool _selectionMonitoringInitialized = false;
        /// <summary>
        /// Renga selection subscription. It is IDisposable, so the owner is expected to dispose it
        /// when monitoring ends.
        /// </summary>
        private IDisposable _selectionSubscription;
        private Velveren.Import.Renga.ModelViewVisibilityChangedSubscription _visibilitySubscription;
        /// <summary>
        /// Handler that reacts to view changes for visibility tracking, held so it can be
        /// referenced after registration.
        /// </summary>
        private Action<Message> _viewChangedForVisibilityHandler;

        // Project property catalog lookup/cache, used to resolve saved property names to live indexes.
        private Dictionary<string, string> _projectPropertyNameById;
        /// <summary>
        /// Whole-project property list, kept together with _projectPropertyNameById. ClearTree sets
        /// both to null so the next project builds them again.
        /// </summary>
        private List<NavigatorProjectPropertyInfo> _allProjectPropertiesCache;

        // Grouping-settings export/import. The downloaded file is wrapped in this envelope so a template
        // file can't be confused with a full-settings file (and vice versa).
        private const string TemplateExportType = "obnobex-navigator-template";
        /// <summary>
        /// Envelope type written into full-settings exports. Import checks this value to tell a
        /// settings file from a single-template file.
        /// </summary>
        private const string SettingsExportType = "obnobex-navigator-settings";
        /// <summary>
        /// Format version stored in both export envelopes.
        /// </summary>
        private const int ExportFormatVersion = 1;
        /// <summary>
        /// 5 × 1024 × 1024 = 5,242,880 bytes. The long literals keep the multiplication in 64-bit
        /// arithmetic.
        /// </summary>
        private const long MaxImportFileBytes = 5L * 1024L * 1024L; // 5 MB guard on imported JSON text
        /// <summary>
        /// WinForms filter made of description|pattern pairs: JSON files first, then an all-files
        /// entry with a Russian label.
        /// </summary>
        private const string JsonFileDialogFilter = "JSON (*.json)|*.json|Все файлы (*.*)|*.*";

        /// <summary>
        /// Designer component container filled by InitializeComponent.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Tells the base form to hide the window on close and keep the WebView alive, so reopening
        /// does not reload the page.
        /// </summary>
        protected override bool HideWindowOnCloseKeepWebView => true;

        protected override bool PinZiqquratWindowChrome => true;

        /// <summary>
        /// Asks the base form to host the page through a CoreWebView2 controller.
        /// ActiveCoreWebView2 is checked against null throughout this class.
        /// </summary>
        protected override bool UseCoreWebView2Controller => true;

        /// <summary>
        /// Brand text and icon key for the base form's frameless title bar.
        /// </summary>
        protected override string FramelessTitlebarBrand => "obnobex";

        protected override string FramelessTitlebarIcon => "ziqqurat";

        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Calls GetInstance on every read, so reading this property can create the window or bring
        /// an existing one forward.
        /// </summary>
        public static NavigatorWeb Instance => GetInstance();

        /// <summary>
        /// Hides the base member with 'new' to expose it publicly; it reads and writes the same
        /// base storage.
        /// </summary>
        public new FilePicker filePicker
        {
            get { return base.filePicker; }
            set { base.filePicker = value; }
        }

        /// <summary>
        /// Same public pass-through for the base synchronization context, which the constructor
        /// assigns.
        /// </summary>
        public new SynchronizationContext synchronizationContext
        {
            get { return base.synchronizationContext; }
            set { base.synchronizationContext = value; }
        }

        /// <summary>
        /// Returns null instead of creating a window, and never activates the existing one. Use it
        /// when a caller only needs to talk to an already open Navigator.
        /// </summary>
        public static NavigatorWeb GetInstanceIfExists()
        {
            if (_instance == null || _instance.IsDisposed)
            {
                return null;
            }

            return _instance;
        }

        /// <summary>
        /// Lazy singleton accessor. A null or disposed instance is replaced by a new form; a live
        /// one is restored from minimized and activated.
        /// </summary>
        public static NavigatorWeb GetInstance()
        {
            if (_instance == null || _instance.IsDisposed)
            {
                _instance = new NavigatorWeb();
            }
            else
            {
                // A minimized window is restored before Activate so that activation actually makes
                // it visible.
                if (_instance.WindowState == FormWindowState.Minimized)
                {
                    _instance.WindowState = FormWindowState.Normal;
                }

                _instance.Activate();
            }

            return _instance;
        }

        // Grouping-to-cloud sync helpers live in NavigatorCloudSettingsHelper.
        private readonly NavigatorCloudSettingsHelper _cloudSync = new NavigatorCloudSettingsHelper(null);

        // Where the current groupings come from: 'local' or 'cloud' (library).
        // Persisted so it survives webview and plugin reinitialization.
        private string _groupingTemplateSource = "local";
        // Tree node key -> object ids for levels, categories and groups.
        private Dictionary<string, List<int>> _levelToObjectIds = new Dictionary<string, List<int>>();
        private Dictionary<string, List<int>> _categoryToObjectIds = new Dictionary<string, List<int>>();
        private Dictionary<string, List<int>> _groupToObjectIds = new Dictionary<string, List<int>>();
        private List<int> _currentSelectedObjectIds = new List<int>();
        private Dictionary<int, object> _modelObjectCache = new Dictionary<int, object>();

        // ── Per-tab tree cache ──────────────────────────────────────────────
        // Each browsing context (model or drawing) has its own cached tree
        // data.  Key = cache-key string (see HandlePageLoaded), Value = cached
        // UI payload + tree bookkeeping needed to restore the tree on PageReload.
        private readonly Dictionary<string, CachedTreeData> _treeCache = new Dictionary<string, CachedTreeData>();

        /// Resolved Navigator hits cached by cache key.
        private readonly Dictionary<
            string,
            Dictionary<int, (
                string groupType,
                string groupKey,
                double elevation,
                string levelKey,
                bool hasVisibilityState,
                bool isVisible,
                string categoryKey,
                (string layerKey, string[] layerNames) layerHit
            )>
        > _resolvedNavigatorByCacheKey = new Dictionary<string, Dictionary<
            int,
            (
                string groupType,
                string groupKey,
                double elevation,
                string levelKey,
                bool hasVisibilityState,
                bool isVisible,
                string categoryKey,
                (string layerKey, string[] layerNames) layerHit
            )
        >>();

        /// <summary>
        /// Level metrics stored per cache key, alongside _treeCache, so each view keeps its own.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, LevelMetrics>> _levelMetricsByCacheKey = new Dictionary<string, Dictionary<int, LevelMetrics>>();
        /// <summary>
        /// Level metrics for the view that is currently shown.
        /// </summary>
        private Dictionary<int, LevelMetrics> _levelMetrics = new Dictionary<int, LevelMetrics>();
        /// <summary>
        /// Cache keys in insertion order. ClearTreeCache empties it together with _treeCache and
        /// the resolved-hit cache.
        /// </summary>
        private readonly Queue<string> _cacheKeyOrder = new Queue<string>();

        /// <summary>
        /// Private, so windows are only made through GetInstance. Any failure is logged and
        /// rethrown, so GetInstance does not assign _instance.
        /// </summary>
        private NavigatorWeb() : base(10000)
        {
            try
            {
                _handling = Handling.GetInstance();
                // The property service is built from the same Handling instance that the tree code
                // uses.
                _propertiesService = new ObjectPropertiesService(_handling);

                // Virtual host → embedded package resource (no HTTP). Same mapping for dev + installed builds.
                StartURL = EmbeddedUiResources.BuildEmbeddedVirtualUrl(
                    "Navigator",
                    "UI/Ziqqurat.Navigator/navigator.html");
                // Registers the embedded resource under the same tool name and path that were used
                // to build StartURL, so the virtual host can serve the page.
                RegisterEmbeddedUiSource(
                    Assembly.GetExecutingAssembly(),
                    "Navigator",
                    "UI/Ziqqurat.Navigator/navigator.html");

                // Builds designer components before the form name is set and before config is
                // loaded into the window.
                InitializeComponent();
                this.Name = "NavigatorWeb";

                // Capture SynchronizationContext for async operations
                synchronizationContext = SynchronizationContext.Current ?? new SynchronizationContext();

                // Load configuration
                _config = Velveren.Common.Configuration<Config>.Instance;
                // Creates the tool's config folder layout first, so the relative path passed to
                // LoadConfig exists.
                Velveren.Common.ToolPackageConventions.EnsureToolConfigLayout("Navigator");
                _config.LoadConfig(
                    Velveren.Common.ToolPackageConventions.GetUserConfigRelativePath("Navigator"),
                    true);
                // Applies saved window properties from the loaded config. It has to run after
                // LoadConfig.
                LoadWindowProperty<Config>(_config, false);
                // Restores whether groupings come from local settings or the cloud library before
                // the page asks for settings.
                LoadPersistedGroupingSourceState();

                // Initialize WebView2
                InitializeWebView2();

                // Wire up close event
                FormClosing += NavigatorWeb_FormClosing;
                // Shown and VisibleChanged are subscribed after WebView2 setup has started.
                this.Shown += NavigatorWeb_Shown;
                this.VisibleChanged += NavigatorWeb_VisibleChanged;

                // Host Ziqqurat login/public mode: mirror into UI status.
                ZigguratDesktopSession.Instance.SessionChanged += OnHostZigguratSessionChanged;
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "Error creating NavigatorWeb form");
                // Rethrows after logging so the caller of GetInstance sees that construction
                // failed.
                throw;
            }
        }

        /// <summary>
        /// Runs on any thread. Off the UI thread it re-posts itself through BeginInvoke, unless the
        /// form is disposed, and returns; on the UI thread it pushes session status and then tries
        /// to pull favorites.
        /// </summary>
        private void OnHostZigguratSessionChanged(object sender, EventArgs e)
        {
            try
            {
                if (this.InvokeRequired)
                {
                    if (!IsDisposed)
                        this.BeginInvoke(new Action(() => OnHostZigguratSessionChanged(sender, e)));
                    return;
                }

                PushZigguratSessionToUi();
                MaybePullFavoriteProperties();
            }
            catch (Exception ex)
            {
                // Session push failures are logged at Debug only and are not passed on to the
                // sender of the event.
                _logger?.Debug(ex, "NavigatorWeb: host session push failed");
            }
        }

        /// <summary>
        /// Same thread marshalling as OnHostZigguratSessionChanged, but it does not pull favorites.
        /// The returned task is already complete and does not wait for a posted push to run.
        /// </summary>
        public override Task ApplyHostSessionAsync()
        {
            if (this.InvokeRequired)
            {
                if (!IsDisposed)
                    this.BeginInvoke(new Action(PushZigguratSessionToUi));
                return Task.CompletedTask;
            }

            PushZigguratSessionToUi();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Always sends the current session status. Only when the grouping source is the cloud does
        /// it also refresh the cloud template list for the active view kind (drawing or model).
        /// </summary>
        private void PushZigguratSessionToUi()
        {
            SendMessageToWebView("ZigguratSession", NavigatorCloudSettingsHelper.GetSessionStatus());

            if (!IsCloudGroupingSource())
            {
                return;
            }

            RefreshCloudTemplateListAsync(IsActiveDrawingView());
        }

        /// <summary>
        /// Awaits the base setup and then hooks NavigationStarting. A failure is logged and
        /// rethrown, which faults the returned task.
        /// </summary>
        protected override async Task InitializeWebView2()
        {
            try
            {
                await base.InitializeWebView2();

                // Subscribe to WebView2 navigation events to reset _pageLoadedHandled flag
                if (ActiveCoreWebView2 != null)
                {
                    // This handler is what makes a page reload re-arm PageLoaded handling.
                    ActiveCoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
                }
                else
                {
                    _logger?.Error("WebView2 or CoreWebView2 is null after initialization");
                }
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "Failed to initialize WebView2");
                throw;
            }
        }

        /// <summary>
        /// Clears the once-per-navigation guard so the next PageLoaded from the new page builds the
        /// tree again.
        /// </summary>
        private void CoreWebView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Reset flag when navigation starts, so PageLoaded will be handled again
            _pageLoadedHandled = false;
            _logger?.Debug($"Navigation starting, reset _pageLoadedHandled flag");
        }

        /// <summary>
        /// Entry point for every page message. The base handler sees each message first. Here the
        /// JSON is parsed, "messageType" picks the handler and "messageData" is passed on. If
        /// messageData is missing or not an object, the 'as' cast gives null, so handlers must
        /// accept null.
        /// </summary>
        protected override void DeliverIncomingWebMessage(string webMessageAsJson)
        {
            HandleBaseWebMessages(webMessageAsJson);
            try
            {
                var messageObj = JObject.Parse(webMessageAsJson);
                var messageType = messageObj["messageType"]?.Value<string>();

                // A missing or empty type ends processing here; the base handler has already
                // logged it.
                if (string.IsNullOrEmpty(messageType))
                {
                    // Just return, already logged in HandleBaseWebMessages
                    return;
                }

                var messageData = messageObj["messageData"] as JObject;

                switch (messageType)
                {
                    case "PageLoaded":
                        HandlePageLoaded(messageData);
                        break;
                    case "ExpandNode":
                        HandleExpandNode(messageData);
                        break;
                    case "SelectObjects":
                        HandleSelectObjects(messageData);
                        break;
                    case "SelectInRenga":
                        HandleSelectInRenga(messageData);
                        break;
                    case "IsolateObjects":
                        HandleIsolateObjects(messageData);
                        break;
                    case "DeleteObjects":
                        HandleDeleteObjects(messageData);
                        break;
                    case "SetObjectVisibility":
                        HandleSetObjectVisibility(messageData);
                        break;
                    case "SetObjectsVisibility":
                        HandleSetObjectsVisibility(messageData);
                        break;
                    case "SetLevelVisibility":
                        HandleSetLevelVisibility(messageData);
                        break;
                    case "SetCategoryVisibility":
                        HandleSetCategoryVisibility(messageData);
                        break;
                    case "SetGroupVisibility":
                        HandleSetGroupVisibility(messageData);
                        break;
                    case "SetAllVisibility":
                        HandleSetAllVisibility(messageData);
                        break;
                    case "SetObjectPinned":
                        HandleSetObjectPinned(messageData);
                        break;
                    case "SetLevelPinned":
                        HandleSetLevelPinned(messageData);
                        break;
                    case "SetCategoryPinned":
                        HandleSetCategoryPinned(messageData);
                        break;
                    case "SetGroupPinned":
                        HandleSetGroupPinned(messageData);
                        break;
                    case "SetAllPinned":
                        HandleSetAllPinned(messageData);
                        break;
                    case "SetMultiplePinned":
                        HandleSetMultiplePinned(messageData);
                        break;
                    case "Reload":
                        HandleReload(messageData);
                        break;
                    case "GetObjectProperties":
                        HandleGetObjectProperties(messageData);
                        break;
                    case "UpdateProperty":
                        // Queued with BeginInvoke rather than run inline, so the property update
                        // runs after this message handler has returned.
                        BeginInvoke((Action)(() => HandleUpdateProperty(messageData)));
                        break;
                    case "ResetLevelMetric":
                        // Deferred through BeginInvoke in the same way as UpdateProperty.
                        BeginInvoke((Action)(() => HandleResetLevelMetric(messageData)));
                        break;
                    case "SelectionCleared":
                        HandleSelectionCleared();
                        break;
                    case "SetWindowColors":
                        HandleSetWindowColors(messageData);
                        break;
                    case "SaveScrollToSelection":
                        HandleSaveScrollToSelection(messageData);
                        break;
                    case "SaveNavigatorUiSettings":
                        HandleSaveNavigatorUiSettings(messageData);
                        break;
                    case "SaveFavoriteProperties":
                        HandleSaveFavoriteProperties(messageData);
                        break;
                    case "SaveOnboarding":
                        HandleSaveOnboarding(messageData);
                        break;
                    case "SaveActiveGroupingTemplate":
                        HandleSaveActiveGroupingTemplate(messageData);
                        break;
                    case "SetGroupingTemplateSource":
                        SetGroupingTemplateSource(messageData);
                        break;
                    case "ListCloudGroupingTemplates":
                        HandleListCloudGroupingTemplatesAsync(messageData);
                        break;
                    case "ApplyCloudGroupingTemplate":
                        HandleApplyCloudGroupingTemplateAsync(messageData);
                        break;
                    case "SaveCloudGroupingTemplate":
                        HandleSaveCloudGroupingTemplateAsync(messageData);
                        break;
                    case "DeleteCloudGroupingTemplate":
                        HandleDeleteCloudGroupingTemplateAsync(messageData);
                        break;
                    case "MoveCloudGroupingTemplate":
                        HandleMoveCloudGroupingTemplateAsync(messageData);
                        break;
                    case "MoveLocalGroupingTemplateToCloud":
                        HandleMoveLocalGroupingTemplateToCloudAsync(messageData);
                        break;
                    case "PullCloudGroupingTemplateToLocal":
                        HandlePullCloudGroupingTemplateToLocalAsync(messageData);
                        break;
                    case "DuplicateCloudGroupingTemplate":
                        HandleDuplicateCloudGroupingTemplateAsync(messageData);
                        break;
                    case "GetGroupingCatalog":
                        HandleGetGroupingCatalog(messageData);
                        break;
                    case "GetGroupingTemplatesFull":
                        HandleGetGroupingTemplatesFull(messageData);
                        break;
                    case "SaveGroupingTemplate":
                        HandleSaveGroupingTemplate(messageData);
                        break;
                    case "DuplicateGroupingTemplate":
                        HandleDuplicateGroupingTemplate(messageData);
                        break;
                    case "DeleteGroupingTemplate":
                        HandleDeleteGroupingTemplate(messageData);
                        break;
                    case "ExportGroupingTemplate":
                        HandleExportGroupingTemplate(messageData);
                        break;
                    case "ExportAllGroupingSettings":
                        HandleExportAllGroupingSettings(messageData);
                        break;
                    case "ImportGroupingTemplate":
                        HandleImportGroupingTemplate(messageData);
                        break;
                    case "ImportAllGroupingSettings":
                        HandleImportAllGroupingSettings(messageData);
                        break;
                    case "ResetToolConfig":
                        try {
                            // Replaces the user config with the seed copy. Only on success does it
                            // reload the config file and rebuild through HandleReload with an
                            // empty payload.
                            var reset = Velveren.Common.ToolPackageConventions.ResetUserConfigFromSeed(
                                "Navigator", true);
                            if (reset) {
                                var navCfgFile = Velveren.Common.ToolPackageConventions
                                    .GetUserConfigRelativePath("Navigator");
                                _config.LoadConfig(navCfgFile, true);
                                HandleReload(new JObject());
                            }
                            // A toast is shown whether or not the reset succeeded, with a success
                            // or warning level and matching text. If an exception is thrown, no
                            // toast is shown and only a warning is logged.
                            SendMessageToast(
                                "Навигатор",
                                reset ? "success" : "warning",
                                new List<string> {
                                    reset ? "Настройки сброшены" : "Не удалось сбросить настройки"
                                },
                                true);
                        }
                        catch (Exception ex) {
                            _logger?.Warn(ex, "ResetToolConfig");
                        }
                        break;
                    default:
                        // Unknown types are logged and otherwise ignored.
                        _logger?.Warn($"Unknown message type: {messageType}");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Parse errors and handler exceptions stop here. They are logged and nothing is
                // reported back to the page.
                _logger?.Error(ex, "Error processing message from WebView2");
            }
        }

        /// <summary>
        /// Builds the tree and sends it, sends settings, and then starts monitoring. It runs once
        /// per navigation. Missing fields fall back to mergeLevels=true, skipModelLines=true,
        /// showOnlySelected=false and no template id.
        /// </summary>
        private void HandlePageLoaded(JObject messageData)
        {
            _logger?.Debug($"HandlePageLoaded called, _pageLoadedHandled={_pageLoadedHandled}");
            if (_pageLoadedHandled)
                return;

            // Set before the try block, so a failed build is not retried by a second PageLoaded
            // from the same navigation; only a new navigation re-arms it.
            _pageLoadedHandled = true;

            try
            {
                // Extract data with defaults
                var mergeLevels = messageData?["mergeLevels"]?.Value<bool>() ?? true;
                var skipModelLines = messageData?["skipModelLines"]?.Value<bool>() ?? true;
                var showOnlySelected = messageData?["showOnlySelected"]?.Value<bool>() ?? false;
                var groupingTemplateId = messageData?["groupingTemplateId"]?.Value<string>();

                _logger?.Debug($"HandlePageLoaded: mergeLevels={mergeLevels}, skipModelLines={skipModelLines}, showOnlySelected={showOnlySelected}, groupingTemplateId={groupingTemplateId}");

                // Try to build tree from model
                var treeData = BuildTreeFromModel(mergeLevels, skipModelLines, showOnlySelected, groupingTemplateId);

                // A null tree leads to a cleared tree with a status text that depends on whether a
                // project is open.
                if (treeData != null)
                {
                    SendMessageToWebView("TreeUpdated", treeData);
                }
                else
                {
                    // Counts as no project when either _handling or its Import is null.
                    var hasProject = _handling?.Import?.HasProject() ?? false;
                    var statusText = hasProject ? "Нет данных для отображения" : "Проект не открыт";
                    _logger?.Warn($"Tree data is null, clearing tree. hasProject={hasProject}");
                    SendTreeClearedState(statusText, "info");
                }

                // Settings are sent whether or not the tree was built, using the grouping payload
                // for the template id and view kind.
                var isDrawingViewPl = IsActiveDrawingView();
                var navPayload = BuildGroupingSettingsPayload(groupingTemplateId, isDrawingViewPl);

                SendMessageToWebView("NavigatorSettings", BuildNavigatorSettingsPayload(
                    navPayload,
                    isDrawingViewPl));

                // In cloud mode refresh the cloud template list.
                if (IsCloudGroupingSource())
                {
                    RefreshCloudTemplateListAsync(isDrawingViewPl);
                }

                // Order matters here: favorites are pulled, selection and visibility monitoring
                // are set up, and only then is the current Renga selection copied to the page, so
                // it reflects a selection made before it loaded.
                MaybePullFavoriteProperties();
                InitializeSelectionMonitoring();
                InitializeVisibilityMonitoring();
                SyncCurrentRengaSelection();
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "Error handling PageLoaded");
                // Errors are shown on the page as an error-type Status message.
                SendMessageToWebView("Status", new { message = $"Error: {ex.Message}", messageType = "error" });
            }
        }

        /// <summary>
        /// Builds nothing itself; it only sends ProjectOpened to the page. It is skipped while
        /// WebView2 is not ready.
        /// </summary>
        public void ReloadTree()
        {
            if (ActiveCoreWebView2 == null)
            {
                _logger?.Debug("WebView2 not ready, skipping tree reload");
                return;
            }

            _logger?.Info("Notifying Navigator of project opened");
            SendMessageToWebView("ProjectOpened", new { });
        }

        /// <summary>
        /// Like ReloadTree, but first sets _maintainCacheOnNextReload so the reload after a view
        /// switch keeps the cached trees.
        /// </summary>
        public void SwitchViewTree()
        {
            if (ActiveCoreWebView2 == null)
            {
                _logger?.Debug("WebView2 not ready, skipping tree view switch");
                return;
            }

            _maintainCacheOnNextReload = true;

            _logger?.Info("Notifying Navigator of view switch (preserve tree cache for reload)");
            SendMessageToWebView("ProjectOpened", new { });
        }

        /// <summary>
        /// Drops the cached trees, the resolved hits and the key order for every view. It does not
        /// touch the live node-to-object maps or the model object cache.
        /// </summary>
        public void ClearTreeCache()
        {
            _treeCache.Clear();
            _resolvedNavigatorByCacheKey.Clear();
            while (_cacheKeyOrder.Count > 0)
                _cacheKeyOrder.Dequeue();
            _logger?.Debug("Tree cache cleared");
        }

        /// Clears infoboard + Navigator tree payload on the active view when the plugin refreshes
        /// but the active tab is not model/drawing (e.g. spreadsheet). Does not wipe <c>_treeCache</c>
        /// so model/drawing tabs keep their cached hierarchies when the user switches back.
        public void ClearTreeViewOnly(string statusMessage = null)
        {
            // Assigns new dictionaries instead of clearing the old ones, so any earlier reference
            // to the old maps keeps its contents.
            _levelToObjectIds = new Dictionary<string, List<int>>();
            _categoryToObjectIds = new Dictionary<string, List<int>>();
            _groupToObjectIds = new Dictionary<string, List<int>>();
            _modelObjectCache.Clear();
            // Detaches the model object cache from the property service. All local state is
            // cleared even if WebView2 is not ready yet.
            _propertiesService?.SetModelObjectCache(null);

            if (ActiveCoreWebView2 == null)
            {
                _logger?.Debug("WebView2 not ready, skipping ClearTreeViewOnly");
                return;
            }

            try
            {
                // Falls back to the default "unsupported view" text when no message, or only
                // whitespace, is given.
                var msg = string.IsNullOrWhiteSpace(statusMessage)
                    ? "Активный вид не поддерживается навигатором"
                    : statusMessage;
                _logger?.Info("Navigator tree view cleared (model tree cache preserved): {0}", msg);
                SendTreeClearedState(msg, "info");
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "Error in ClearTreeViewOnly");
            }
        }

        /// <summary>
        /// Full reset for project close. It clears every tree cache, the object cache, the
        /// service's property cache and the project property catalog, so the next project resolves
        /// property names from scratch. The page message is skipped while WebView2 is not ready.
        /// </summary>
        public void ClearTree()
        {
            ClearTreeCache();
            _modelObjectCache.Clear();
            _propertiesService?.SetModelObjectCache(null);
            _propertiesService?.ClearPropertyCache();
            _projectPropertyNameById = null;
            _allProjectPropertiesCache = null;

            if (ActiveCoreWebView2 == null)
            {
                _logger?.Debug("WebView2 not ready, skipping tree clear");
                return;
            }

            try
            {
                _logger?.Info("Clearing Navigator tree after project closed");
                SendTreeClearedState("Project closed", "info");
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "Error clearing Navigator tree");
                // If clearing fails, the page gets an error Status message in place of the
                // cleared-tree state.
                SendMessageToWebView("Status", new { message = $"Error clearing tree: {ex.Message}", messageType = "error" });
            }
        }
    }
}
