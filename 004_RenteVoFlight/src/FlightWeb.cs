/*
 * Hosts the flight tool's embedded web page in a WebView2 window and connects it to the 3D model
 * through a single shared form instance. Saved views and flight paths live in a FlightState. A
 * FlightStorage bound to the open project loads and saves them, and project change, project close
 * and form closing events move data between the two. Messages from the page are routed to built-in
 * cases or to the first matching handler in a list that is rebuilt whenever storage changes. A
 * separate cloud path lists views for the current project and scope and posts them to the page on
 * the UI thread.
 */
using NLog;
using Velveren.Common;
using Velveren.Geometry;
using Velveren.Interface;
using RenteVo.Flight.Handlers;
using RenteVo.Flight.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenteVo.Flight
{
    /// <summary>
    /// Single window for the flight tool, reached through GetInstance. The constructor is private,
    /// so the only instance is the one held in _instance.
    /// </summary>
    public class FlightWeb : WebForm
    {
        /// <summary>
        /// Tool id used both to build the embedded UI URL and to locate the tool's user config.
        /// </summary>
        private const string PluginToolId = "Flight";
        private const string PluginUiPath = "UI/html/flight.html";

        /// <summary>
        /// Set only by GetInstance, after the constructor has returned. A constructor that throws
        /// therefore never leaves a half-built form here.
        /// </summary>
        private static FlightWeb _instance;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly Handling _handling;
        /// <summary>
        /// Null whenever no project is open or storage setup failed. Every save and load path
        /// checks it and does nothing while it is null.
        /// </summary>
        private FlightStorage _storage;
        private readonly FlightState _state;
        private readonly ProjectManager _projectManager;
        /// <summary>
        /// Order matters: OnPluginWebMessageReceived gives each message to the first handler whose
        /// CanHandle accepts its name.
        /// </summary>
        private readonly List<Handlers.IFlightMessageHandler> _messageHandlers;
        /// <summary>
        /// Loaded from the tool's user config path. It also holds the per-project cloud scope under
        /// cloudScopeByProject.
        /// </summary>
        private Configuration<Config> _config;
        private IContainer components;

        private class NativeWindow : IWin32Window
        {
            private IntPtr _handle;

            public NativeWindow(IntPtr handle)
            {
                _handle = handle;
            }

            public IntPtr Handle => _handle;
        }
        #region Public API

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);
        protected override bool HideWindowOnCloseKeepWebView => true;

        /// <summary>Зиккурат-шапка + синхр. темы (как в Batcher) вместо WinForms-затемнения.</summary>
        protected override bool PinZiqquratWindowChrome => true;

        protected override bool UseCoreWebView2Controller => true;

        public static FlightWeb Instance => _instance;

        internal FlightViewCloudSync CloudSync => _cloudSync;
        /// <summary>
        /// Holds the signed-in state and the cloud listing calls. GetSessionStatus and IsLoggedIn
        /// are read from it on every cloud refresh.
        /// </summary>
        private readonly FlightViewCloudSync _cloudSync = new FlightViewCloudSync(null);
        /// <summary>
        /// Only "org" or "personal" when set by PersistCloudScope or ApplySavedCloudScope.
        /// RefreshCloudViewsAsync stores any non-blank scope it is given as is.
        /// </summary>
        internal string CloudScope { get; set; } = "personal";

        /// <summary>
        /// Unlike GetInstance, never creates a window. It returns null when none exists or the last
        /// one was disposed.
        /// </summary>
        public static FlightWeb GetInstanceIfExists()
        {
            if (_instance == null || _instance.IsDisposed)
            {
                return null;
            }
            return _instance;
        }

        /// <summary>
        /// Reuses the live instance, or builds a new one when none exists or the old one was
        /// disposed. A new instance is returned without being shown; callers show it, for example
        /// via ShowWithOwner.
        /// </summary>
        public static FlightWeb GetInstance()
        {
            if (_instance == null || _instance.IsDisposed)
            {
                // Only this line assigns _instance, and it runs after the constructor has
                // finished.
                _instance = new FlightWeb();
            }
            else
            {
                // Если форма свернута, разворачиваем её
                if (_instance.WindowState == FormWindowState.Minimized)
                {
                    _instance.WindowState = FormWindowState.Normal;
                }

                // Обновляем проект перед активацией
                _instance._projectManager.CheckAndUpdateProject();

                // Активируем форму
                _instance.Activate();
            }

            return _instance;
        }

        /// <summary>
        /// Hides the base method so that the project check runs before every show through this
        /// type.
        /// </summary>
        public void ShowWithOwner(IntPtr ownerHandle)
        {
            // Обновляем проект перед показом
            _projectManager.CheckAndUpdateProject();

            base.ShowWithOwner(ownerHandle);
        }
        #endregion
        public FilePicker filePicker { get => base.filePicker; set => base.filePicker = value; }
        public SynchronizationContext synchronizationContext { get => base.synchronizationContext; set => base.synchronizationContext = value; }

        /// <summary>
        /// The constructor order matters. Handling, state and the project manager must exist before
        /// storage is built. StartURL and the embedded source are registered before the WebView2
        /// starts. Handlers are created after InitializeStorage so they receive the current
        /// storage.
        /// </summary>
        private FlightWeb() : base(10000)
        {
            try
            {
                _handling = Handling.GetInstance();
                _state = new FlightState();
                _projectManager = new ProjectManager(_handling);
                StartURL = EmbeddedUiResources.BuildEmbeddedVirtualUrl(PluginToolId, PluginUiPath);
                RegisterEmbeddedUiSource(typeof(FlightWeb).Assembly, PluginToolId, PluginUiPath);
                InitializeComponent();
                Name = "FlightWeb";
                // Falls back to a plain SynchronizationContext when the constructing thread has
                // none.
                synchronizationContext = SynchronizationContext.Current ?? new SynchronizationContext();

                // Runs while _messageHandlers is still null, so InitializeStorage skips its
                // handler rebuild here; the list below is built with whatever storage this
                // produced.
                InitializeStorage();

                _config = Configuration<Config>.Instance;
                ToolPackageConventions.EnsureToolConfigLayout(PluginToolId);
                // EnsureToolConfigLayout runs first so the user config file path exists before it
                // is loaded.
                _config.LoadConfig(ToolPackageConventions.GetUserConfigRelativePath(PluginToolId), true);
                LoadWindowProperty(_config, false);

                // Подписываемся на события ProjectManager
                _projectManager.ProjectChanged += ProjectManager_ProjectChanged;
                _projectManager.ProjectClosed += ProjectManager_ProjectClosed;

                _messageHandlers = new List<Handlers.IFlightMessageHandler>
                {
                    new PointHandler(this, _state, _handling, _storage),
                    new GenerationHandler(this, _state, _handling, _storage),
                    new ViewHandler(this, _state, _handling, _storage),
                    new PathHandler(this, _state, _handling, _storage),
                    new PlaybackHandler(this, _state, _handling, _storage),
                };

                // Called without awaiting. The form finishes constructing while WebView2 starts,
                // which is why UpdateUI and the Shown timer check ActiveCoreWebView2 first.
                InitializeWebView2();

                FormClosing += FlightWeb_FormClosing;
                Shown += FlightWeb_Shown;
                ZigguratDesktopSession.Instance.SessionChanged += OnHostZigguratSessionChanged;

                _logger.Info("FlightWeb form created successfully");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error creating FlightWeb form");
                // Rethrown after logging, so GetInstance fails and _instance keeps its previous
                // value.
                throw;
            }
        }

        /// <summary>
        /// Invariant culture for ParseExpression, so "1.5" parses the same on every machine locale.
        /// </summary>
        private readonly CultureInfo culture = CultureInfo.InvariantCulture;

        #region Project Management Methods

        /// <summary>
        /// newProjectPath is only logged. The new project is read again from _handling inside
        /// InitializeStorage.
        /// </summary>
        private void ProjectManager_ProjectChanged(object sender, string newProjectPath)
        {
            try
            {
                _logger.Info($"Project changed to: {newProjectPath}");

                // Сохраняем данные предыдущего проекта, если они есть
                if (_storage != null && (_state.Views.Count > 0 || _state.FlightPaths.Count > 0))
                {
                    SaveAllData();
                }

                // Очищаем состояние
                _state.Clear();

                // Переинициализируем хранилище для нового проекта
                InitializeStorage();
                ApplySavedCloudScope();
                UpdateUI();
                // Not awaited; the cloud list arrives later through PostToUi.
                RefreshCloudViewsAsync(CloudScope);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error handling project change");
            }
        }

        /// <summary>
        /// Saves under the same condition as a project change, then drops storage so
        /// later saves become no-ops until a project is open again.
        /// </summary>
        private void ProjectManager_ProjectClosed(object sender, EventArgs e)
        {
            try
            {
                _logger.Info("Project closed");

                // Сохраняем данные
                if (_storage != null && (_state.Views.Count > 0 || _state.FlightPaths.Count > 0))
                {
                    SaveAllData();
                }

                // Очищаем состояние и хранилище
                _state.Clear();
                // Dropping storage makes SaveAllData, LoadStoredData and StartViewJson return
                // early or null until a project is open again.
                _storage = null;
                UpdateUI();
                // After a close, the page receives an empty cloud list together with the current
                // session and scope.
                SendLoggedOutCloudViews();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error handling project close");
            }
        }

        #endregion

        #region Storage Management

        /// <summary>
        /// Builds storage only when there is an import and a non-empty project name; otherwise
        /// _storage becomes null. On success the handlers are recreated so they hold the new
        /// storage, and stored data is loaded into _state. Any exception also leaves _storage null.
        /// </summary>
        private void InitializeStorage()
        {
            try
            {
                if (_handling?.Import == null)
                {
                    _logger.Warn("Cannot initialize FlightStorage: import is null");
                    _storage = null;
                    return;
                }

                string projectName = _handling.Import.GetProjectName();
                if (string.IsNullOrEmpty(projectName))
                {
                    _logger.Warn("Cannot initialize FlightStorage: project is not open");
                    _storage = null;
                    return;
                }

                _storage = new FlightStorage(_handling.Import);
                _logger.Info($"FlightStorage initialized for project: {projectName}");
                // Null only during the first call from the constructor, before the list exists.
                if (_messageHandlers != null)
                {
                    _messageHandlers.Clear();
                    _messageHandlers.AddRange(new Handlers.IFlightMessageHandler[]
                    {
                        new PointHandler(this, _state, _handling, _storage),
                        new GenerationHandler(this, _state, _handling, _storage),
                        new ViewHandler(this, _state, _handling, _storage),
                        new PathHandler(this, _state, _handling, _storage),
                        new PlaybackHandler(this, _state, _handling, _storage),
                    });
                }

                // Загружаем данные из нового хранилища
                LoadStoredData();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to initialize FlightStorage");
                _storage = null;
            }
        }

        /// <summary>
        /// Sends views, paths, points and generated points. It does nothing before the WebView2
        /// core is ready, and FlightWeb_Shown and HandlePageLoaded send the same data later.
        /// </summary>
        private void UpdateUI()
        {
            try
            {
                // Обновляем UI только если WebView2 инициализирован
                if (ActiveCoreWebView2 != null)
                {
                    SendViewsUpdated();
                    SendFlightPathsUpdated();
                    // Points are sent as a new list copied from the state's items.
                    SendMessage("PointsUpdated", new List<string>(_state.Points));
                    SendMessage("GeneratedUpdated", new List<string>(_state.GeneratedPoints));
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to update UI");
            }
        }

        /// <summary>
        /// Puts stored views and paths into _state. A null result from storage is replaced by an
        /// empty list, and the log counts it as 0.
        /// </summary>
        private void LoadStoredData()
        {
            try
            {
                if (_storage == null)
                {
                    return;
                }

                // Загружаем сохраненные данные
                var loadedViews = _storage.LoadViews();
                var loadedPaths = _storage.LoadPaths();

                _state.LoadState(loadedViews ?? new List<ViewState>(), loadedPaths ?? new List<FlightPath>());

                _logger.Info($"Loaded {loadedViews?.Count ?? 0} views and {loadedPaths?.Count ?? 0} paths");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to load stored data");
            }
        }

        /// <summary>
        /// Writes the current views and paths to storage. Each list is a new list of the same
        /// items, passed as the state's contents at this moment.
        /// </summary>
        private void SaveAllData()
        {
            try
            {
                if (_storage == null)
                {
                    return;
                }

                // Обновляем данные текущего пути перед сохранением
                _state.UpdateCurrentFlightPath();

                // Сохраняем данные
                _storage.SaveViews(new List<ViewState>(_state.Views));
                _storage.SavePaths(new List<FlightPath>(_state.FlightPaths));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to save data");
            }
        }
        #endregion

        /// <summary>
        /// Runs the project change path. The empty path string only shows up in the log.
        /// </summary>
        internal void ReloadAfterProjectOpened()
        {
            ProjectManager_ProjectChanged(this, "");
        }

        /// <summary>После закрытия модели — только очистка UI/state.</summary>
        internal void NotifyProjectClosed()
        {
            // Goes through the same close path, so it also saves first when views or paths exist.
            ProjectManager_ProjectClosed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Saves while _storage is still set, then hands over to the base closing logic.
        /// </summary>
        private void FlightWeb_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Сохраняем данные перед закрытием
            if (_storage != null)
            {
                SaveAllData();
            }

            WebForm_FormClosing(sender, e);
        }

        /// <summary>
        /// Checks the project at once, then uses a one-shot 500 ms Windows Forms timer that ticks
        /// on the UI thread. The timer stops and disposes itself on the first tick. It pushes the
        /// UI only if the form is alive and WebView2 is ready by then.
        /// </summary>
        private void FlightWeb_Shown(object sender, EventArgs e)
        {
            _projectManager.CheckAndUpdateProject();

            var timer = new System.Windows.Forms.Timer { Interval = 500 };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                timer.Dispose();
                if (IsDisposed)
                {
                    return;
                }
                if (ActiveCoreWebView2 == null)
                {
                    return;
                }
                UpdateUI();
            };
            timer.Start();
        }

        protected override async Task InitializeWebView2()
        {
            try
            {
                // StartURL and the embedded source were registered in the constructor before this
                // runs.
                await base.InitializeWebView2();

                if (ActiveCoreWebView2 != null)
                {
                    _logger.Info($"FlightWeb initialized, URL: {StartURL}");
                }
                else
                {
                    _logger.Error("WebView2 or CoreWebView2 is null after initialization");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to initialize WebView2");
                throw;
            }
        }

        /// <summary>
        /// Each message is JSON with Name and Data. A few names return here without a job-done
        /// reply. PageLoaded and ResetToolConfig are handled inline, and every other name goes to
        /// the first handler that accepts it. Unknown names and parse errors still get
        /// SendMessageJobDone.
        /// </summary>
        protected override void OnPluginWebMessageReceived(string webMessageAsJson)
        {
            try
            {
                var jsonObj = JObject.Parse(webMessageAsJson);
                var name = jsonObj["Name"]?.ToString();
                var data = jsonObj["Data"];

                if (name == "SetWindowColors" || name == "DirectoryDialog" || name == "ColorDialog" || name == "SaveFileDialog")
                {
                    return;
                }

                if (name == "PageLoaded")
                {
                    HandlePageLoaded();
                    return;
                }

                if (name == "ResetToolConfig")
                {
                    try
                    {
                        // force: true resets the user config from its seed. The config is reloaded
                        // only when the reset reports success.
                        bool ok = ToolPackageConventions.ResetUserConfigFromSeed(PluginToolId, force: true);

                        if (ok)
                        {
                            _config.LoadConfig(ToolPackageConventions.GetUserConfigRelativePath(PluginToolId), true);
                        }

                        SendMessageToast("Полёт", ok ? "success" : "warning", new List<string>
                        {
                            ok ? "Настройки сброшены" : "Не удалось сбросить настройки"
                        });
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn(ex, "ResetToolConfig");
                    }
                    finally { SendMessageJobDone(); }
                    return;
                }

                foreach (var handler in _messageHandlers)
                {
                    if (handler.CanHandle(name))
                    {
                        // Each handler gets a new object holding just Name and Data, even if the
                        // incoming JSON had other fields.
                        var handlerData = new JObject
                        {
                            ["Name"] = name,
                            ["Data"] = data
                        };
                        handler.Handle(handlerData);
                        return;
                    }
                }

                _logger.Warn($"Unknown message: {name}");
                SendMessageJobDone();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "FlightWeb message error");
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Fired when the page reports it has loaded. It refreshes the project and saved scope,
        /// loads stored data only if storage exists and the state is still empty, then sends
        /// initial parameters, lists and a cloud refresh. Job done is always sent in finally.
        /// </summary>
        private void HandlePageLoaded()
        {
            try
            {
                _projectManager.CheckAndUpdateProject();
                ApplySavedCloudScope();

                // The emptiness check keeps a page reload from loading stored data on top of what
                // is already in memory.
                if (_storage != null && _state.Views.Count == 0 && _state.FlightPaths.Count == 0)
                {
                    LoadStoredData();
                }

                SendInitialParameters();
                SendViewsUpdated();
                SendFlightPathsUpdated();
                SendMessage("PointsUpdated", new List<string>(_state.Points));
                SendMessage("GeneratedUpdated", new List<string>(_state.GeneratedPoints));
                RefreshCloudViewsAsync(CloudScope);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "HandlePageLoaded failed");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        private void SendInitialParameters()
        {
            try
            {
                // Defaults come from FlightConstants; the session status and scope tell the page
                // what cloud state to show.
                var parameters = new JObject
                {
                    ["frames"] = FlightConstants.DEFAULT_FRAMES,
                    ["interval"] = FlightConstants.DEFAULT_INTERVAL,
                    ["sleep"] = FlightConstants.DEFAULT_SLEEP,
                    ["ziggurat"] = _cloudSync.GetSessionStatus(),
                    ["cloudScope"] = CloudScope
                };
                SendMessage("InitialParameters", parameters);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SendInitialParameters failed");
            }
        }

        /// <summary>
        /// Expects space-separated numbers, camera X Y Z then focus X Y Z. "1 2 3 4 5 6" gives
        /// camera (1,2,3) and focus (4,5,6), and any numbers after the sixth are parsed but
        /// ignored. Double spaces make empty parts, and "1,5" fails under NumberStyles.Float; both
        /// throw FormatException.
        /// </summary>
        public (Point3D camera, Point3D focus) ParseExpression(string expression)
        {
            var parts = expression.Split(' ');
            var numbers = new float[parts.Length];

            for (int i = 0; i < parts.Length; i++)
            {
                if (!float.TryParse(parts[i], NumberStyles.Float, culture, out numbers[i]))
                {
                    throw new FormatException($"Некорректный формат числа: {parts[i]}");
                }
            }

            var camera = new Point3D(numbers[0], numbers[1], numbers[2]);
            var focus = new Point3D(numbers[3], numbers[4], numbers[5]);
            return (camera, focus);
        }

        /// <summary>
        /// Builds a view from the current camera and object visibility, then adds a PNG screenshot
        /// as a data URI. A screenshot failure is only logged and the view is returned without
        /// ScreenshotPath; any other failure returns null.
        /// </summary>
        public ViewState CaptureCurrentView(string name)
        {
            try
            {
                var view = new ViewState
                {
                    Name = name,
                    Description = ""
                };

                var (cameraPos, focusPoint, upVector) = _handling.GetCameraPosition();
                view.CameraPosition = cameraPos;
                view.TargetPosition = focusPoint;
                view.UpVector = upVector;
                _handling.CaptureViewVisibility(view);

                string tempScreenshot = null;
                try
                {
                    var tempDir = Path.GetTempPath();
                    var uniqueId = Guid.NewGuid().ToString();
                    // A GUID file name keeps captures made close together from sharing a temp
                    // file.
                    tempScreenshot = Path.Combine(tempDir, $"flight_view_{uniqueId}.png");
                    _handling.Import.MakeScreenShot(FlightConstants.DEFAULT_SCREENSHOT_WIDTH, FlightConstants.DEFAULT_SCREENSHOT_HEIGHT, tempScreenshot);

                    // Конвертируем скриншот в base64
                    if (File.Exists(tempScreenshot))
                    {
                        var screenshotBytes = File.ReadAllBytes(tempScreenshot);
                        var base64 = Convert.ToBase64String(screenshotBytes);
                        // The screenshot is stored inline as "data:image/png;base64,...", so no
                        // file has to stay on disk.
                        view.ScreenshotPath = $"data:image/png;base64,{base64}";
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Failed to create screenshot for view");
                }
                finally
                {
                    // Removes the temp file whether or not reading it succeeded. A failed delete
                    // is only logged.
                    if (tempScreenshot != null && File.Exists(tempScreenshot))
                    {
                        try
                        {
                            File.Delete(tempScreenshot);
                        }
                        catch (Exception deleteEx)
                        {
                            _logger.Warn(deleteEx, $"Failed to delete temporary screenshot file: {tempScreenshot}");
                        }
                    }
                }

                return view;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "CaptureCurrentView failed");
                return null;
            }
        }

        /// <summary>Захват вида для Ziggurat: PNG в памяти (без обязательного странного data URI как основного формата).</summary>
        public ViewState CaptureCurrentViewForCloud(string name, out byte[] pngBytes)
        {
            pngBytes = null;
            var view = CaptureCurrentView(name);
            if (view == null)
            {
                return null;
            }

            // The PNG bytes come back out of the data URI, and ScreenshotPath is then cleared, so
            // the view and the image are handed to the cloud path separately.
            pngBytes = FlightWebPThumb.TryDecodeDataUri(view.ScreenshotPath);
            view.ScreenshotPath = "";
            return view;
        }

        /// <summary>Как <c>BeginInvoke</c> на окно: ответ в WebView2 / обновление UI после async (Demiurge — тот же паттерн).</summary>
        public void PostToUi(Action action)
        {
            if (action == null)
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke(action);
                return;
            }
            action.Invoke();
        }

        /// <summary>
        /// Any value other than "org" in any case becomes "personal": "ORG" gives "org", "team" or
        /// null give "personal". The in-memory scope is updated even when there is no project key
        /// or config to persist to.
        /// </summary>
        internal void PersistCloudScope(string scope)
        {
            CloudScope = string.Equals(scope, "org", StringComparison.OrdinalIgnoreCase) ? "org" : "personal";
            var projectKey = CloudScopeProjectKey();
            if (projectKey == null || _config == null)
            {
                return;
            }
            try
            {
                _config.SetValue($"cloudScopeByProject.{projectKey}", CloudScope);
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "PersistCloudScope");
            }
        }

        /// <summary>
        /// Restores the scope saved for the current project. A missing or unrecognised value leaves
        /// CloudScope as it is.
        /// </summary>
        private void ApplySavedCloudScope()
        {
            var projectKey = CloudScopeProjectKey();
            if (projectKey == null || _config?.JsonRoot == null)
            {
                return;
            }
            var saved = _config.JsonRoot["cloudScopeByProject"]?[projectKey]?.ToString();
            if (string.Equals(saved, "org", StringComparison.OrdinalIgnoreCase))
            {
                CloudScope = "org";
            }
            else if (string.Equals(saved, "personal", StringComparison.OrdinalIgnoreCase))
            {
                CloudScope = "personal";
            }
        }

        /// <summary>
        /// Turns the project unique id into a config key: it trims whitespace, strips outer braces
        /// and removes dots, so "{ab.cd}" becomes "abcd". Dots are removed because the key is
        /// joined into the dot-separated path given to SetValue. A blank id or an exception gives
        /// null, which disables scope persistence.
        /// </summary>
        private string CloudScopeProjectKey()
        {
            try
            {
                var id = _handling.GetProjectUniqueIdS();
                if (string.IsNullOrWhiteSpace(id))
                {
                    return null;
                }
                return id.Trim().Trim('{', '}').Replace(".", "");
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "CloudScopeProjectKey");
                return null;
            }
        }

        /// <summary>
        /// Null when there is no storage or no start view; the page payloads carry that null as is.
        /// </summary>
        internal JObject StartViewJson()
        {
            return _storage?.GetStartView()?.ToJson();
        }

        /// <summary>Общие виды проекта (org) ищутся у всех участников по UniqueId ВКА.</summary>
        public string RequireProjectUniqueId()
        {
            // Unlike CloudScopeProjectKey this returns the raw id and throws when it is blank.
            // RefreshCloudViewsAsync relies on the throw to fall back to an empty list.
            var id = _handling.GetProjectUniqueIdS();
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new InvalidOperationException("Нет идентификатора проекта");
            }
            return id;
        }

        /// <summary>
        /// Each lookup is guarded on its own, so a failure in one still leaves the other. Missing
        /// values become empty strings. The name is the project file name without extension, so
        /// "Site.vka" gives "Site".
        /// </summary>
        internal JObject GetCloudProjectIdentity()
        {
            string uniqueId = null;
            string name = null;
            try
            {
                uniqueId = _handling.GetProjectUniqueIdS();
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "GetCloudProjectIdentity UniqueId");
            }
            try
            {
                var vkaPath = _handling.Import?.GetProjectName();
                if (!string.IsNullOrWhiteSpace(vkaPath))
                {
                    name = Path.GetFileNameWithoutExtension(vkaPath);
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "GetCloudProjectIdentity name");
            }
            return new JObject
            {
                ["uniqueId"] = uniqueId ?? "",
                ["name"] = name ?? ""
            };
        }

        /// <summary>Имя набора в Ziggurat по умолчанию — только имя открытого .vka, без суффиксов.</summary>
        public string DefaultCloudPackName()
        {
            try
            {
                var vkaPath = _handling.Import?.GetProjectName();
                if (!string.IsNullOrWhiteSpace(vkaPath))
                {
                    var fileBase = Path.GetFileNameWithoutExtension(vkaPath);
                    if (!string.IsNullOrWhiteSpace(fileBase))
                    {
                        return fileBase;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "DefaultCloudPackName");
            }
            // Fallback used when there is no project path, the base name is blank or the lookup
            // throws.
            return "Виды";
        }
        /// <summary>Loads cloud packs for <paramref name="scope"/> and posts to the page.</summary>
        internal async Task RefreshCloudViewsAsync(string scope)
        {
            // A blank scope becomes "personal". Other values are stored without the
            // "org"/"personal" normalising that PersistCloudScope does.
            CloudScope = string.IsNullOrWhiteSpace(scope) ? "personal" : scope;
            if (!_cloudSync.IsLoggedIn)
            {
                PostToUi(SendLoggedOutCloudViews);
                return;
            }
            try
            {
                // Иначе PATCH этого вида даст 403: сайт не видит вхождение в орг, пока в ContentsURL не лежит список.
                try
                {
                    // The organisation refresh may fail without stopping the listing. After
                    // ConfigureAwait(false) the code may run off the UI thread, so every page
                    // update below goes through PostToUi.
                    await ZigguratDesktopSession.Instance.RefreshOrganizationsFromApiAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex, "Flight: organizations refresh before session push");
                }
                // The session status is captured once and reused in the reply, even if the listing
                // that follows takes a while.
                var session = _cloudSync.GetSessionStatus();
                string projectId;
                try
                {
                    projectId = RequireProjectUniqueId();
                }
                catch
                {
                    // With no project id there is nothing to search by, so the page receives the
                    // session with an empty list.
                    PostToUi(() => SendCloudViewsUpdated(session, CloudScope, new List<FlightViewCloudSync.CloudViewRow>()));
                    return;
                }
                var rows = await _cloudSync.ListViewsForProjectAsync(CloudScope, projectId).ConfigureAwait(false);
                var sendRows = rows ?? new List<FlightViewCloudSync.CloudViewRow>();
                PostToUi(() => SendCloudViewsUpdated(session, CloudScope, sendRows));
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "RefreshCloudViewsAsync");
                // On any error the page still gets a reply: fresh session status and an empty
                // list.
                PostToUi(() => SendCloudViewsUpdated(_cloudSync.GetSessionStatus(), CloudScope, new List<FlightViewCloudSync.CloudViewRow>()));
            }
        }

        internal void SendLoggedOutCloudViews()
        {
            SendCloudViewsUpdated(_cloudSync.GetSessionStatus(), CloudScope, new List<FlightViewCloudSync.CloudViewRow>());
        }

        /// <summary>
        /// Builds the CloudViewsUpdated payload. Rows with no view are skipped, and null text
        /// fields become empty strings. Null session or scope fall back to the current ones, and
        /// project identity and start view are added each time.
        /// </summary>
        internal void SendCloudViewsUpdated(JObject session, string scope, List<FlightViewCloudSync.CloudViewRow> rows)
        {
            var viewArr = new JArray();
            foreach (var r in rows ?? new List<FlightViewCloudSync.CloudViewRow>())
            {
                if (r?.View == null)
                {
                    continue;
                }
                viewArr.Add(new JObject
                {
                    ["Name"] = r.View.Name ?? "",
                    ["Description"] = r.View.Description ?? "",
                    ["ScreenshotPath"] = r.View.ScreenshotPath ?? "",
                    ["packId"] = r.PackId,
                    ["index"] = r.Index,
                    ["isOwner"] = r.IsOwner,
                    ["author"] = r.Author,
                    ["ownerLogin"] = r.OwnerLogin ?? "",
                    ["ownerDisplayName"] = r.OwnerDisplayName ?? ""
                });
            }

            var payload = new JObject
            {
                ["session"] = session ?? _cloudSync.GetSessionStatus(),
                ["scope"] = scope ?? CloudScope,
                ["project"] = GetCloudProjectIdentity(),
                ["views"] = viewArr,
                ["startView"] = StartViewJson(),
                ["hint"] = "Войдите с помощью Зиккурат"
            };
            SendMessage("CloudViewsUpdated", payload);
        }

        /// <summary>При смене сессии на хосте (в т.ч. после входа отдельно в Flight — см. <see cref="FlightViewCloudSync"/> — обновить шапку и списки, без повторного F5 на вкладке).</summary>
        private void OnHostZigguratSessionChanged(object sender, EventArgs e)
        {
            // Session events may arrive on another thread. In that case the handler queues itself
            // onto the UI thread, unless the form has been disposed, and returns. The second pass
            // then starts the refresh.
            try
            {
                if (InvokeRequired)
                {
                    if (!IsDisposed)
                    {
                        BeginInvoke(new Action(() => OnHostZigguratSessionChanged(sender, e)));
                    }
                    return;
                }
                RefreshCloudViewsAsync(CloudScope);
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "FlightWeb: host session push failed");
            }
        }

        /// <summary>
        /// A null view is ignored. When RestoreViewState reports false, the user gets a warning
        /// toast and nothing else changes.
        /// </summary>
        public void ApplyViewState(ViewState view)
        {
            try
            {
                if (view == null)
                {
                    return;
                }
                if (!_handling.RestoreViewState(view, true))
                {
                    SendMessageToast("Полет", "warning", new List<string> { "Объекты этого вида в модели не найдены (удалены или заменены)." });
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "ApplyViewState failed");
            }
        }

        public void SendViewsUpdated()
        {
            // Null id, description and screenshot become "" for the page; the name is passed as
            // is.
            var viewsList = _state.Views.Select(v => new { id = v.Id ?? "", name = v.Name, description = v.Description ?? "", screenshotPath = v.ScreenshotPath ?? "" }).ToList();
            var viewsArray = JArray.FromObject(viewsList);
            var payload = new JObject
            {
                ["views"] = viewsArray,
                ["startView"] = StartViewJson()
            };
            SendMessage("ViewsUpdated", payload);
        }

        public void SendFlightPathsUpdated()
        {
            // Sends one summary per path. hasSmooth is true only when generated points exist and
            // the generation type is exactly "GenerateSmooth"; for example, 0 generated points
            // gives false whatever the type.
            var pathsList = _state.FlightPaths.Select(p => new
            {
                id = p.Id.ToString(),
                name = p.Name,
                pointsCount = p.Points.Count,
                generatedCount = p.GeneratedPoints.Count,
                generationType = p.GenerationType,
                frames = p.Frames,
                interval = p.Interval,
                hasSmooth = p.GeneratedPoints.Count > 0 && p.GenerationType == "GenerateSmooth"
            }).ToList();

            // Sent as an anonymous object, not a JObject. A null current path id is sent as null.
            var payload = new
            {
                paths = pathsList,
                currentFlightPathId = _state.CurrentFlightPathId?.ToString()
            };

            SendMessage("FlightPathsUpdated", payload);
        }
        #region Windows API

        /// <summary>
        /// Disposes the designer components when disposing, then lets the base form release the
        /// rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style setup: DPI scaling, the 1276×576 client size, the icon from resources and
        /// centred start position.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FlightWeb));
            SuspendLayout();
            // 
            // FlightWeb
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1276, 576);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "FlightWeb";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Полет";
            ResumeLayout(false);
        }
        #endregion

    }
}
