/*
 * Runs the generator as a single hosted web window. GetInstance creates or reuses it, and the
 * constructor then points it at the page embedded in this assembly. The constructor also loads the
 * user's Config.json, keeps a one-time Original.json copy beside it, and then starts selection
 * monitoring and the WebView. Settings go from the page into the config by dotted path, and reset
 * reads values back from the Original.json copy. On page load the window reloads the config, fills
 * any missing parameter groups with defaults, and sends them with the host-version support flag.
 * The fields hold page mode, selection and preview-request state that the window's handlers read
 * and update.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Velveren.Common;
using RenteVo.Generator.Infrastructure;
using RenteVo.Generator.Services;
using Newtonsoft.Json.Linq;
using Renga;

namespace RenteVo.Generator
{
    /// <summary>
    /// The generator window itself: its construction, its state, the settings it reads and writes
    /// (user Config.json and its Original.json snapshot) and what it sends to the page on load.
    /// </summary>
    public partial class GeneratorWeb : WebForm
    {
        /// <summary>
        /// One tool id serves three purposes: building the embedded URL, registering the embedded
        /// source and locating the tool's config layout. The URL only resolves if the same id and
        /// path are used for both the URL and the registration.
        /// </summary>
        private const string PluginToolId = "Generator";
        private const string PluginUiPath = "UI/html/generator.html";
        private const int RengaSelectionGateDebounceMs = 120;
        private const int EngineeringRouteSelectionDebounceMs = 250;
        private const int EngineeringRouteAnalysisConfirmThreshold = 40;
        private const double ExistingRoutePreviewStubMaxMm = 600;
        private const int ExportIndexProbeRadius = 8;

        /// <summary>
        /// Process-wide instance, replaced by GetInstance once the form is disposed.
        /// </summary>
        private static GeneratorWeb _instance;

        private System.ComponentModel.IContainer components = null;
        private GeneratorServices _services;
        private readonly Renga.Application _rengaApp;
        private readonly Configuration<Config> _config;

        private JToken _lastPreviewParams;
        private bool _suppressCompletionToast;
        private string _uiSurfacesType = "control";
        private string _uiEngineeringSubType = string.Empty;

        private SelectionEventSource _selectionEventSource;
        private RengaSelectionDebounce _rengaSelectionDebounce;
        private int[] _lastSelectedRoomIds = new int[0];
        private int? _lastSelectedLevelId;
        private int[] _lastEngineeringSelectionIds = new int[0];
        private int[] _lastEngineeringRouteSelectionIds = new int[0];
        private string _lastRouteSetupSignature = string.Empty;
        private string _routeAnalysisPromptedKey = string.Empty;
        private string _routeAnalysisAcceptedKey = string.Empty;
        private System.Windows.Forms.Timer _engineeringRouteConnectorSelectionTimer;
        private bool _engineeringRoutesModeActive;
        private bool _engineeringSurfaceSelectionActive;
        private int _selectedEngineeringFloorId;

        private bool _autoPreviewInFlight;
        private bool _autoPreviewQueued;
        private JToken _autoPreviewQueuedData;
        private string _autoPreviewQueuedContext;
        private bool _autoPreviewReschedule;
        private JToken _autoPreviewRescheduleData;
        private string _autoPreviewRescheduleContext;
        /// <summary>
        /// Local counter for request ids, advanced only when the page sends no usable requestId of
        /// its own.
        /// </summary>
        private int _previewRequestGeneration;
        private int _activePreviewRequestId;
        private int _lastCompletedPreviewRequestId;
        private string _lastPreviewRequestSignature;

        /// <summary>
        /// Cache entries are keyed by room id, wall gap and two flags, so changing any one of them
        /// gives a separate entry rather than reusing a stale polygon.
        /// </summary>
        private readonly Dictionary<(int roomId, double wallGap, bool reflex, bool insetPolygonCacheKeyExplode), List<(double X, double Y)>> _insetPolygonCache =
            new Dictionary<(int roomId, double wallGap, bool reflex, bool insetPolygonCacheKeyExplode), List<(double X, double Y)>>();
        private Guid? _cachedModelIdForInsetCache;

        private RouteStyleSnapshot _routeStyleSnapshot;
        private int _engineeringSetupCatalogCacheGeneration;
        private Dictionary<int, HashSet<int>> _engineeringRouteOccupiedPortsSnapshot;
        private HashSet<(int, int)> _engineeringRouteConnectedPairsSnapshot;
        private int _engineeringRouteOccupiedPortsSnapshotObjectCount = -1;
        private bool _hasEngineeringRouteOccupiedPortsSnapshot;
        private HashSet<(int, int)> _orthogonalElbowFlips = new HashSet<(int, int)>();

        protected override bool PinZiqquratWindowChrome => true;
        protected override bool UseCoreWebView2Controller => true;
        protected override string NativeWindowIconFile => "obnobex-logo.ico";
        protected override string FramelessTitlebarBrand => "obnobex";
        protected override string ZiqquratTitleBarFallbackTitle => "Генератор";
        protected override bool HideWindowOnCloseKeepWebView => true;

        /// <summary>One window per process; a disposed one is rebuilt, a live one gets the given services.</summary>
        public static GeneratorWeb GetInstance(GeneratorServices services)
        {
            // A null services argument keeps the live window's existing services instead of
            // clearing them.
            if (_instance == null || _instance.IsDisposed)
                _instance = new GeneratorWeb(services);
            else if (services != null)
                _instance._services = services;
            // Restores a minimized window, so that showing it brings it into view.
            if (_instance.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                _instance.WindowState = System.Windows.Forms.FormWindowState.Normal;
            return _instance;
        }

        private GeneratorWeb(GeneratorServices services) : base(10000)
        {
            _services = services;
            _rengaApp = services?.Application;
            // StartURL and the registration use the same id and path, and both are set before
            // InitializeWebView2 runs at the end of the constructor.
            StartURL = EmbeddedUiResources.BuildEmbeddedVirtualUrl(PluginToolId, PluginUiPath);
            RegisterEmbeddedUiSource(Assembly.GetExecutingAssembly(), PluginToolId, PluginUiPath);
            InitializeComponent();
            Text = "Генератор";

            _config = Configuration<Config>.Instance;
            // The order matters: the layout is ensured, then the user config is loaded, and only
            // then is the snapshot copied. On a first run, Original.json therefore equals the
            // Config.json just loaded.
            ToolPackageConventions.EnsureToolConfigLayout(PluginToolId);
            _config.LoadConfig(ToolPackageConventions.GetUserConfigRelativePath(PluginToolId), true);
            EnsureOriginalConfigSnapshot();
            LoadWindowProperty<Config>(_config, false);

            StartSelectionMonitoring();
            InitializeWebView2();
        }

        #region Settings

        /// <summary>Original.json beside the user's Config.json: the values "reset" returns to.</summary>
        private string GetUserOriginalConfigPath()
        {
            // Null when the config has no file path; the reset methods then return false.
            var configPath = _config?.ConfigFilePath;
            if (string.IsNullOrEmpty(configPath)) return null;
            // For example, a config at ...\Generator\Config.json gives
            // ...\Generator\Original.json. If the directory is null, the result is the bare
            // relative "Original.json".
            return Path.Combine(Path.GetDirectoryName(configPath) ?? string.Empty, "Original.json");
        }

        private void EnsureOriginalConfigSnapshot()
        {
            var configPath = _config?.ConfigFilePath;
            var originalPath = GetUserOriginalConfigPath();
            // The copy is made only when Original.json is missing, so later edits to Config.json
            // never overwrite the reset baseline.
            if (!string.IsNullOrEmpty(originalPath) && !File.Exists(originalPath) && File.Exists(configPath))
                File.Copy(configPath, originalPath);
        }

        private T GetConfigValue<T>(string path, T defaultValue)
        {
            try
            {
                // A missing or empty element, JSON null, a parse error and a failed conversion to
                // T all return defaultValue.
                var json = _config?.GetElementJson(path);
                if (string.IsNullOrEmpty(json)) return defaultValue;
                var token = JToken.Parse(json);
                return token.Type == JTokenType.Null ? defaultValue : token.ToObject<T>();
            }
            catch
            {
                return defaultValue;
            }
        }

        private void SaveParameterFromUi(string path, JToken value)
        {
            // Blank paths are ignored. The path is trimmed, and the value is stored exactly as the
            // page sent it.
            if (string.IsNullOrWhiteSpace(path) || _config == null) return;
            _config.SetValue(path.Trim(), value);
        }

        private bool ResetParameterToOriginal(string path)
        {
            var originalPath = GetUserOriginalConfigPath();
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrEmpty(originalPath) || !File.Exists(originalPath))
                return false;
            // Malformed JSON in Original.json throws here, and the exception is not caught in this
            // method.
            JToken current = JObject.Parse(File.ReadAllText(originalPath));
            // Walks the dotted path one segment at a time, matching names case-insensitively;
            // "a.b" steps into property a and then into b. The walk fails with false when a
            // segment is absent or when a non-object is reached before the path ends.
            foreach (var part in path.Trim().Split('.'))
            {
                current = (current as JObject)?.Properties()
                    .FirstOrDefault(p => string.Equals(p.Name, part, StringComparison.OrdinalIgnoreCase))?.Value;
                if (current == null) return false;
            }
            // The value found is written under the trimmed path exactly as the caller spelled it.
            _config.SetValue(path.Trim(), current);
            return true;
        }

        private bool ResetAllParametersToOriginal()
        {
            var configPath = _config?.ConfigFilePath;
            var originalPath = GetUserOriginalConfigPath();
            if (string.IsNullOrEmpty(configPath) || string.IsNullOrEmpty(originalPath) || !File.Exists(originalPath))
                return false;
            // Overwrites the whole Config.json, then reloads so the in-memory config matches the
            // restored file.
            File.Copy(originalPath, configPath, true);
            _config.Load();
            return true;
        }

        /// <summary>The generator's parameters (defaults where the file has none) and the page's tool mode.</summary>
        private void SendInitialParameters()
        {
            // Reloads from disk so the page sees the current file, including any reset done since
            // the window opened.
            _config.Load();
            var p = _config.ConfigObject?.Parameters ?? new GeneratorParametersGroupedConfig();
            // Fills every null group and subgroup, so the page always receives objects rather than
            // nulls, even when the file lacks a section.
            p.Controls ??= new ParametersControlsConfig();
            p.Controls.LightingZones ??= new ParametersLightingZonesConfig();
            p.Controls.LightingFixtures ??= new ParametersLightingFixturesConfig();
            p.Controls.Sensors ??= new ParametersSensorsConfig();
            p.Navigations ??= new ParametersNavigationsConfig();
            p.Navigations.Room ??= new ParametersRoomConfig();
            p.Navigations.Floor ??= new ParametersFloorConfig();
            p.Engineering ??= new ParametersEngineeringConfig();
            p.Engineering.LightingFixtures ??= new ParametersEngineeringLightingFixturesConfig();
            p.Misc ??= new ParametersMiscConfig();
            p.Misc.Drape ??= new ParametersMiscDrapeConfig();
            p.Mode ??= new ParametersMode();
            SendMessage("InitialParameters", new
            {
                parameters = p,
                roomRegionSupported = IsRoomRegionApiSupported(),
                currentRengaVersion = GetCurrentRengaVersionLabel()
            });
        }

        /// <summary>The project's floor layered materials (the styles of created floors) and the configured ids.</summary>
        private void SendFloorStylesSetup(bool force = false)
        {
            // Falls back to an empty list when services or materials are unavailable.
            var styles = _services?.Materials?.GetLayeredMaterials(LayeredMaterialGroup.LayeredMaterialGroup_Floor) ?? new Dictionary<int, string>();
            var p = _config?.ConfigObject?.Parameters;
            SendMessage("FloorStylesSetup", new
            {
                force,
                styles = styles.OrderBy(kv => kv.Value, StringComparer.CurrentCulture).Select(kv => new { id = kv.Key, name = kv.Value }).ToList(),
                lightingZones = p?.Controls?.LightingZones?.FloorStyleId ?? 0,
                lightingFixtures = p?.Controls?.LightingFixtures?.FloorStyleId ?? 0,
                sensorsMs = p?.Controls?.Sensors?.FloorStyleIdMs ?? 0,
                sensorsLs = p?.Controls?.Sensors?.FloorStyleIdLs ?? 0,
                navigationRoom = p?.Navigations?.Room?.FloorStyleId ?? 0,
                navigationFloor = p?.Navigations?.Floor?.FloorStyleId ?? 0
            });
        }

        #endregion

        #region Page state

        private void SendPreviewData(object payload)
        {
            SendMessage("PreviewData", payload);
        }

        /// <summary>The page's surfaces type and engineering sub-type; the routes mode follows them.</summary>
        private void UpdateUiToolModeFromWebData(JToken data, bool updateViewportTool)
        {
            if (!(data is JObject obj)) return;
            var surfaces = obj["surfacesType"]?.Value<string>();
            // A blank surfacesType keeps the previous value. Non-blank values are trimmed and
            // lowercased, so "Control " becomes "control".
            if (!string.IsNullOrWhiteSpace(surfaces)) _uiSurfacesType = surfaces.Trim().ToLowerInvariant();
            var sub = obj["engineeringSubType"]?.Value<string>();
            // Unlike surfacesType, an empty engineeringSubType clears the stored value, whereas an
            // absent one keeps it.
            if (sub != null) _uiEngineeringSubType = sub.Trim().ToLowerInvariant();
            // Recomputed on every call from the two fields above.
            _engineeringRoutesModeActive = IsEngineeringRoutesToolMode();
        }

        /// <summary>The id the page gave this preview request (0 when none).</summary>
        private void BeginPreviewRequest(JToken param)
        {
            int id = 0;
            // A missing, non-numeric or non-positive requestId ends up as 0; a conversion
            // exception is swallowed.
            try { id = param?["requestId"]?.Value<int?>() ?? 0; } catch { }
            // For example, requestId 17 gives 17. With no requestId and the generation at 4, the
            // id becomes 5.
            _activePreviewRequestId = id > 0 ? id : ++_previewRequestGeneration;
        }

        private void StopSelectionMonitoring()
        {
            try
            {
                if (_selectionEventSource != null)
                {
                    // Detaches the handler before disposing the source. Nulling the field makes a
                    // second call skip this block.
                    _selectionEventSource.ModelSelectionChanged -= OnRengaSelectionChanged;
                    _selectionEventSource.Dispose();
                    _selectionEventSource = null;
                }
                _rengaSelectionDebounce?.Cancel();
                _engineeringRouteConnectorSelectionTimer?.Stop();
            }
            catch (Exception ex)
            {
                // Failures while stopping are logged as warnings, not rethrown.
                _logger.Warn(ex, "StopSelectionMonitoring");
            }
        }

        #endregion

        #region Host version

        private string GetCurrentRengaVersionLabel() => RengaRoomRegionApi.GetVersionLabel(_rengaApp);

        /// <summary>Room regions (and the control modes built on them) need the host's 8.12 or later.</summary>
        private bool IsRoomRegionApiSupported() => RengaRoomRegionApi.IsSupported(_rengaApp);

        private static string BuildRoomRegionUnsupportedMessage() =>
            "Контролы требуют Renga " + RengaRoomRegionApi.MinVersionLabel + " (API областей помещений).";

        private bool IsControlModeBlockedByRengaVersion(JToken data)
        {
            var surfaces = data?["surfacesType"]?.Value<string>();
            // A missing or blank surfacesType counts as control mode. "Control" matches
            // case-insensitively after trimming, so the default page state is blocked on hosts
            // without room-region support.
            bool control = string.IsNullOrWhiteSpace(surfaces) || string.Equals(surfaces.Trim(), "control", StringComparison.OrdinalIgnoreCase);
            return control && !IsRoomRegionApiSupported();
        }

        #endregion
    }
}
