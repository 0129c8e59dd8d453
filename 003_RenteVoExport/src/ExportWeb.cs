/*
 * Hosts the export web page in a WebView2 window and connects it to the export handler. A single
 * window is reused through GetInstance, and it is recreated only after it has been disposed. On
 * startup the saved DAE and IFC form fields are read from the export config and handed to the page
 * as host objects. Messages from the page are routed to four kinds of work: saving those fields,
 * running a DAE or IFC export through Handling, answering modal dialogs, and resetting settings.
 * Modal dialogs are matched to their answers by request id through TaskCompletionSource entries.
 * The cached field values are written back to config on every save, on every export and when the
 * window closes.
 */
using Velveren.Common;
using Velveren.Config;
using Velveren.Import;
using Velveren.Interface;
using RenteVo.Export.Model;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenteVo.Export
{
    /// <summary>
    /// Окно плагина «Экспорт»: веб-UI внутри WebView2.
    ///
    /// Контракт JSON-сообщений (Host → UI → Host):
    /// <list type="bullet">
    ///   <item><c>HostPageReady</c> — UI инициализирован.</item>
    ///   <item><c>IfcTabActivated</c> — открыта вкладка «Экспорт IFC»: ленивая проверка геометрии Renga.</item>
    ///   <item><c>ExportDae</c> { Path, FormatSelected, Templates[], InProjectPath } — выгрузка DAE.</item>
    ///   <item><c>ExportIfc</c> { Path, ExportMode, HideRooms } — выгрузка IFC.</item>
    ///   <item><c>PersistDaeExportPath</c> { Path, FormatSelected, InProjectPath } — сохранить поля DAE.</item>
    ///   <item><c>PersistIfcExportPath</c> { Path, ExportMode, HideRooms } — сохранить поля IFC.</item>
    ///   <item><c>HostDialogResult</c> { requestId, result } — результат модалки.</item>
    ///   <item><c>Export</c> — legacy fallback, маршрутизируется по полям Data.</item>
    /// </list>
    /// В обратную сторону: <c>IfcExportProgress</c> (шаги IFC),
    /// <c>HostDialogRequest</c> { requestId, kind, text, primaryButtonText, secondaryButtonText } —
    /// запрос модального окна; UI отвечает <c>HostDialogResult</c>.
    /// </summary>
    public class ExportWeb : WebForm
    {
        protected override bool HideWindowOnCloseKeepWebView => true;
        protected override bool PinZiqquratWindowChrome => true;
        protected override bool UseCoreWebView2Controller => true;
        protected override string FramelessTitlebarBrand => "obnobex";
        protected override string ZiqquratTitleBarFallbackTitle => "Экспорт проекта";
        /// <summary>
        /// Obtained from Handling.GetInstance in the constructor and disposed in the closing
        /// handler; both exports run through it and use its Broker for telemetry.
        /// </summary>
        private Handling _handling;            // ссылка на обработчик экспорта
        /// <summary>
        /// Static, so every GetInstance call shares it; a new window is built only when this is
        /// null or already disposed.
        /// </summary>
        private static ExportWeb _instance;     // Ссылка на экземпляр класса (дабы не устанавливать его каждый раз для этих же параметров)
        /// <summary>
        /// Holds the last non-null OpenParam given to GetInstance; each export copies its Mode and
        /// Param into a fresh OpenParam instead of passing this object.
        /// </summary>
        private static OpenParam _param;
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Every GetInstance call overwrites this, and the default is true, so a call with no
        /// arguments turns IFC back on.
        /// </summary>
        private static bool _ifcEnabled = true;

        /// <summary>
        /// Dialogs still waiting for an answer, keyed by request id. All access is under a lock on
        /// the dictionary itself, and entries leave on an answer, a send failure or a timeout.
        /// </summary>
        private readonly Dictionary<int, TaskCompletionSource<string>> _dialogRequests = new();
        /// <summary>
        /// Raised only by Interlocked.Increment from zero, so the first id handed out is 1.
        /// </summary>
        private int _dialogRequestId;
        /// <summary>
        /// Volatile because the polling loops read it after awaits; HostPageReady sets it and
        /// NavigationStarting clears it.
        /// </summary>
        private volatile bool _pageReady;
        /// <summary>
        /// Limits the Renga geometry check to once per page load; NavigationStarting clears it.
        /// </summary>
        private volatile bool _ifcSettingsChecked;
        private Configuration<Config> _config;

        /// <summary>
        /// The next five fields mirror the export section of config and are what the closing
        /// handler writes back.
        /// </summary>
        private string _daeCachedPath;
        private string _daeCachedFormat;
        private string _ifcCachedPath;
        private int _ifcCachedExportMode;
        private bool _ifcCachedHideRooms;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// A null openParam keeps the previous _param, while ifcEnabled is always applied. An
        /// existing window is restored from minimized and activated rather than rebuilt.
        /// </summary>
        public static ExportWeb GetInstance(OpenParam openParam = null, bool ifcEnabled = true)
        {
            if (openParam != null)
            {
                _param = openParam;
            }

            _ifcEnabled = ifcEnabled;

            if (_instance == null || _instance.IsDisposed)
            {
                _instance = new ExportWeb(_param, _ifcEnabled);
            }
            else
            {
                // This only changes the field, which later gates EnsureIfcSettingsAsync; the
                // modelExportUi object already given to the page keeps the value it was built
                // with.
                _instance.UpdateUiModel(_ifcEnabled);
                if (_instance.WindowState == FormWindowState.Minimized)
                {
                    _instance.WindowState = FormWindowState.Normal;
                }
                _instance.Activate();
            }

            return _instance;
        }

        /// <summary>
        /// Order matters: the cached form state is loaded before InitializeWebView2 because the
        /// host objects are built from those fields.
        /// </summary>
        public ExportWeb(OpenParam openParam, bool ifcEnabled) : base(10000)
        {
            StartURL = EmbeddedUiResources.BuildEmbeddedVirtualUrl("Export", "UI/html/export.html");
            RegisterEmbeddedUiSource(Assembly.GetExecutingAssembly(), "Export", "UI/html/export.html");
            // Captured on the creating thread, which for a WinForms form is the UI thread.
            synchronizationContext = SynchronizationContext.Current;
            _config = Configuration<Config>.Instance;
            _handling = Handling.GetInstance();

            InitializeComponent();
            Name = "ExportWeb";
            var iconPath = EmbeddedResourceResolver.TryGetMaterializedFilePath(Assembly.GetExecutingAssembly(), "obnobex-logo.ico");
            // The icon is set only when the resolver returns a non-empty path; otherwise the
            // default form icon stays.
            if (!string.IsNullOrEmpty(iconPath))
            {
                Icon = new System.Drawing.Icon(iconPath);
            }
            LoadWindowProperty(_config);

            // Чуть шире, чтобы самы длинные подписи чекбоксов DAE не обрезались.
            var minW = MinimumSize.Width > 0 ? MinimumSize.Width : 480;
            MinimumSize = new System.Drawing.Size(minW, 528);

            UpdateUiModel(ifcEnabled);
            LoadCachedFormStateFromConfig();
            // The returned Task is not awaited, so host objects are registered later, once the
            // base WebView2 setup finishes.
            InitializeWebView2();
        }

        private void UpdateUiModel(bool ifcEnabled)
        {
            _ifcEnabled = ifcEnabled;
        }

        /// <summary>
        /// Values are read with fallbacks: daeFolder first, then the older folder key, then "".
        /// Format defaults to "DAE", and hide-rooms defaults to true. An out-of-range mode such as
        /// 0 or 5 becomes 1.
        /// </summary>
        private void LoadCachedFormStateFromConfig()
        {
            var exportCfg = _config.ConfigObject?.Export;
            _daeCachedPath = exportCfg?.daeFolder;
            if (string.IsNullOrWhiteSpace(_daeCachedPath))
            {
                _daeCachedPath = exportCfg?.folder ?? "";
            }
            _daeCachedFormat = exportCfg?.format ?? "DAE";
            _ifcCachedPath = exportCfg?.ifcFilePath ?? "";
            _ifcCachedExportMode = exportCfg?.ifcExportMode ?? 1;
            if (_ifcCachedExportMode < 1 || _ifcCachedExportMode > 3) _ifcCachedExportMode = 1;
            _ifcCachedHideRooms = exportCfg?.ifcHideRooms ?? true;
        }

        /// <summary>
        /// Clearing both flags on reload makes dialogs wait for a fresh HostPageReady and lets the
        /// next IfcTabActivated run the geometry check again.
        /// </summary>
        private void WebView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            _pageReady = false;
            _ifcSettingsChecked = false;
        }

        /// <summary>
        /// After the base setup the page receives three host objects under fixed script names. If
        /// CoreWebView2 is still null, the method logs and returns, and the page gets no host
        /// objects.
        /// </summary>
        protected override async Task InitializeWebView2()
        {
            await base.InitializeWebView2();
            if (ActiveCoreWebView2 == null)
            {
                Logger.Error("ExportWeb: CoreWebView2 is not initialized");
                return;
            }

            ActiveCoreWebView2.NavigationStarting += WebView2_NavigationStarting;

            var modelExportFormDae = PrepareDaeFormModel();
            var modelExportFormIfc = PrepareIfcFormModel();
            // A snapshot of _ifcEnabled at this moment; later changes are not pushed to the page.
            var uiModel = new ExportUiModel { IfcEnabled = _ifcEnabled };

            ActiveCoreWebView2.AddHostObjectToScript("modelExportForm", modelExportFormDae);
            ActiveCoreWebView2.AddHostObjectToScript("modelIfcExportForm", modelExportFormIfc);
            ActiveCoreWebView2.AddHostObjectToScript("modelExportUi", uiModel);
        }

        /// <summary>
        /// Templates is always a list, and it stays empty when LoadTemplates returns null.
        /// </summary>
        private FormDae PrepareDaeFormModel()
        {
            var modelExportForm = new FormDae
            {
                Path = _daeCachedPath ?? "",
                FormatSelected = _daeCachedFormat ?? "DAE"
            };

            var templates = LoadTemplates();
            modelExportForm.Templates = new List<Model.Template>();
            if (templates != null)
            {
                foreach (var template in templates)
                {
                    modelExportForm.Templates.Add(new Model.Template
                    {
                        Name = template.Name,
                        Title = template.Title,
                        Checked = template.Checked
                    });
                }
            }

            return modelExportForm;
        }

        private FormIfc PrepareIfcFormModel()
        {
            // Cached 2 maps to Selected and 3 to Visible; every other value, including the default
            // 1, maps to All.
            var model = new FormIfc
            {
                Path = _ifcCachedPath ?? "",
                ExportMode = _ifcCachedExportMode switch
                {
                    2 => ExportIfcMode.Selected,
                    3 => ExportIfcMode.Visible,
                    _ => ExportIfcMode.All
                },
                HideRooms = _ifcCachedHideRooms
            };
            return model;
        }

        /// <summary>
        /// Reads the meshselector section of the root config. For each template, its id becomes
        /// Name and its name becomes Title, and it is checked when the id is listed in
        /// export.templates. Returns null when the section has no templates list.
        /// </summary>
        private List<(string Name, string Title, bool Checked)> LoadTemplates()
        {
            var templates = new List<(string Name, string Title, bool Checked)>();
            var MeshSelectorRoot = JsonConvert.DeserializeObject<Velveren.Config.MeshSelector>(Configuration<Velveren.Config.Root>.Instance.GetElementJson("transform.meshselector"));
            var usingTemplate = MeshSelectorRoot.export.templates;
            if (MeshSelectorRoot.templates != null)
            {
                foreach (Velveren.Config.Template template in MeshSelectorRoot.templates)
                {
                    bool checked_sts = usingTemplate.Contains(template.id);
                    templates.Add((template.id, template.name, checked_sts));
                }
                Logger.Debug("Прочитаны настройки MeshSelector-а");
                return templates;
            }
            else
            {
                Logger.Error("Не найден файл настроек MeshSelector-а");
                return null;
            }
        }

        /// <summary>
        /// Replaces export.templates with the given names and writes the whole meshselector object
        /// back. Any exception is logged and gives false.
        /// </summary>
        private bool SaveUsingTemplates(List<string> templates)
        {
            try
            {
                var meshSelectorRoot = JsonConvert.DeserializeObject<Velveren.Config.MeshSelector>(Configuration<Velveren.Config.Root>.Instance.GetElementJson("transform.meshselector"));
                meshSelectorRoot.export.templates.Clear();
                meshSelectorRoot.export.templates.AddRange(templates);
                Configuration<Velveren.Config.Root>.Instance.SetValue("transform.meshselector", meshSelectorRoot);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Ошибка сохранения конфигурации meshselector");
                return false;
            }
        }

        /// <summary>
        /// All six cached fields are written in one SetValues call, with the DAE path going to both
        /// daeFolder and folder. A failed write is only logged and does not stop the close, and
        /// afterwards the handler is disposed and the base closing logic runs.
        /// </summary>
        private async void ExportWeb_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                _config.SetValues(new Dictionary<string, object>
                {
                    ["export.daeFolder"] = _daeCachedPath ?? "",
                    ["export.folder"] = _daeCachedPath ?? "",
                    ["export.format"] = _daeCachedFormat ?? "DAE",
                    ["export.ifcFilePath"] = _ifcCachedPath ?? "",
                    ["export.ifcExportMode"] = _ifcCachedExportMode,
                    ["export.ifcHideRooms"] = _ifcCachedHideRooms
                });
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "ExportWeb: не удалось сохранить поля формы при закрытии");
            }
            _handling.Dispose();
            WebForm_FormClosing(sender, e);
            // Awaits a completed task, so the method finishes synchronously.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Диспетчер входящих JSON-сообщений от UI. Ничего не выбрасывает наружу.
        /// </summary>
        protected override void OnPluginWebMessageReceived(string webMessageAsJson)
        {
            // Empty text and text that does not parse as a JSON object are logged and dropped;
            // nothing is sent back to the page.
            JObject msg;
            try
            {
                if (string.IsNullOrWhiteSpace(webMessageAsJson))
                {
                    Logger.Warn("ExportWeb: пустое сообщение от UI");
                    return;
                }
                msg = JObject.Parse(webMessageAsJson);
            }
            catch (JsonReaderException ex)
            {
                Logger.Warn(ex, "ExportWeb: ошибка разбора JSON сообщения");
                return;
            }
            catch (ArgumentNullException ex)
            {
                Logger.Warn(ex, "ExportWeb: ошибка разбора JSON сообщения");
                return;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "ExportWeb: непредвиденная ошибка разбора сообщения");
                return;
            }

            var nameToken = msg["Name"];
            var dataToken = msg["Data"];
            // A message without Name is dropped. A missing or null Data becomes an empty object,
            // so handlers never receive null.
            if (nameToken == null || nameToken.Type == JTokenType.Null)
            {
                Logger.Warn("ExportWeb: отсутствует поле Name в сообщении");
                return;
            }

            var name = nameToken.ToString();
            var data = (dataToken == null || dataToken.Type == JTokenType.Null) ? JObject.Parse("{}") : (object)dataToken;

            // A Name that matches no case is ignored without logging.
            switch (name)
            {
                case "HostPageReady":
                    _pageReady = true;
                    break;

                case "IfcTabActivated":
                    // Started and not awaited; EnsureIfcSettingsAsync catches and logs its own
                    // exceptions.
                    _ = EnsureIfcSettingsAsync();
                    break;

                case "PersistDaeExportPath":
                    PersistDaeState(data);
                    break;

                case "PersistIfcExportPath":
                    PersistIfcState(data);
                    break;

                case "ExportDae":
                    RunDaeExport(data);
                    break;

                case "ExportIfc":
                    RunIfcExport(data);
                    break;

                case "Export":
                    // legacy fallback: маршрутизация по полям JSON
                    RouteLegacyExport(data);
                    break;

                case "HostDialogResult":
                    ResolveHostDialog(data);
                    break;

                case "ResetToolConfig":
                    try
                    {
                        // After a successful reset the config and the cached form fields (which
                        // closing the window writes back) are reloaded and the geometry check
                        // is queued again. It only reruns if the page has reloaded since the last
                        // check, because _ifcSettingsChecked stays set.
                        var ok = ToolPackageConventions.ResetUserConfigFromSeed(InstallConventions.ExportPackageId, force: true);
                        if (ok)
                        {
                            _config.LoadConfig(ToolPackageConventions.GetUserConfigRelativePath(InstallConventions.ExportPackageId));
                            LoadCachedFormStateFromConfig();
                        }
                        SendMessageToast("Экспорт", ok ? "success" : "warning", new List<string> { ok ? "Настройки сброшены" : "Не удалось сбросить настройки" });
                        if (ok)
                        {
                            _ = EnsureIfcSettingsAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(ex, "ResetToolConfig");
                    }
                    break;
            }
        }

        /// <summary>
        /// In-project mode stores an empty path. Otherwise a separator is appended when missing, so
        /// "C:\out" becomes "C:\out\" while "C:\out/" and "" stay unchanged. A non-boolean
        /// InProjectPath makes Value&lt;bool&gt; throw, which is logged and leaves the cache
        /// unchanged.
        /// </summary>
        private void PersistDaeState(object data)
        {
            try
            {
                var msg = data is JObject jo ? jo : JObject.Parse(data?.ToString() ?? "{}");
                var inProjectToken = msg["InProjectPath"];
                var inProject = inProjectToken != null && inProjectToken.Value<bool>();
                string path = msg["Path"]?.ToString() ?? "";
                if (inProject)
                {
                    path = "";
                }
                else if (!string.IsNullOrEmpty(path) && !path.EndsWith("\\") && !path.EndsWith("/"))
                {
                    path += "\\";
                }
                var format = msg["FormatSelected"]?.ToString() ?? "DAE";
                _daeCachedPath = path;
                _daeCachedFormat = format;
                _config.SetValues(new Dictionary<string, object>
                {
                    ["export.daeFolder"] = _daeCachedPath,
                    ["export.folder"] = _daeCachedPath,
                    ["export.format"] = _daeCachedFormat,
                });
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "PersistDaeExportPath");
            }
        }

        /// <summary>
        /// A missing ExportMode or HideRooms keeps its cached value, but a missing Path overwrites
        /// the cache with "". The mode is clamped, so 4 is stored as 1, and the path is stored
        /// without separator handling.
        /// </summary>
        private void PersistIfcState(object data)
        {
            try
            {
                var msg = data is JObject jo ? jo : JObject.Parse(data?.ToString() ?? "{}");
                var path = msg["Path"]?.ToString() ?? "";
                var mode = msg["ExportMode"] == null
                    ? _ifcCachedExportMode
                    : msg["ExportMode"].Value<int>();
                var hideRooms = msg["HideRooms"] == null
                    ? _ifcCachedHideRooms
                    : msg["HideRooms"].Value<bool>();
                if (mode < 1 || mode > 3) mode = 1;

                _ifcCachedPath = path;
                _ifcCachedExportMode = mode;
                _ifcCachedHideRooms = hideRooms;
                _config.SetValues(new Dictionary<string, object>
                {
                    ["export.ifcFilePath"] = _ifcCachedPath,
                    ["export.ifcExportMode"] = _ifcCachedExportMode,
                    ["export.ifcHideRooms"] = _ifcCachedHideRooms
                });
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "PersistIfcExportPath");
            }
        }

        /// <summary>
        /// The path is normalised differently from PersistDaeState: it is trimmed and then one
        /// backslash is added, so "C:\out\\" becomes "C:\out\". The checked template names and the
        /// form fields are saved before Handling.Start runs on the calling thread. An empty message
        /// list counts as success.
        /// </summary>
        private void RunDaeExport(object data)
        {
            var model = JsonConvert.DeserializeObject<FormDae>(data.ToString());
            model.Path = model.InProjectPath ? "" : (model.Path.TrimEnd('\\') + "\\");
            var usingTemplates = model.Templates.Where(p => p.Checked).Select(p => p.Name).ToList();
            SaveUsingTemplates(usingTemplates);

            var format = model.FormatSelected ?? "DAE";
            _daeCachedPath = model.Path;
            _daeCachedFormat = format;
            _config.SetValues(new Dictionary<string, object>
            {
                ["export.daeFolder"] = model.Path,
                ["export.folder"] = model.Path,
                ["export.format"] = format,
            });

            var resultMessages = _handling.Start(
                new object[] { new OpenParam { Mode = _param.Mode, Param = _param.Param }, model.FormatSelected, model.Path, false },
                UpdateForm);

            if (resultMessages.Count <= 0)
            {
                SendMessageToast("Успешно", "body", new List<string> { "Данные выгружены успешно" });
            }
            else
            {
                SendMessageToast("Ошибка", "warning", resultMessages);
            }

            Telemetry.Publish(_handling.Broker, InstallConventions.ExportPackageId, "ExportDae", JsonConvert.SerializeObject(new
            {
                success = resultMessages.Count == 0,
                format,
                messageCount = resultMessages.Count
            }));
            SendMessageJobDone();
        }

        /// <summary>
        /// The form fields are cached and saved first. All four pipeline steps are then sent as
        /// pending so the page can show them before StartFilter reports each step through the
        /// callback. Item1 holds the messages and Item2 the overall success.
        /// </summary>
        private void RunIfcExport(object data)
        {
            var model = JsonConvert.DeserializeObject<FormIfc>(data.ToString());
            _ifcCachedPath = model.Path ?? "";
            _ifcCachedExportMode = (int)model.ExportMode;
            _ifcCachedHideRooms = model.HideRooms;
            _config.SetValues(new Dictionary<string, object>
            {
                ["export.ifcFilePath"] = _ifcCachedPath,
                ["export.ifcExportMode"] = _ifcCachedExportMode,
                ["export.ifcHideRooms"] = _ifcCachedHideRooms
            });

            SendIfcExportProgress("download", "pending", "Скачивание конфига...");
            SendIfcExportProgress("merge", "pending", "Мёрдж конфига...");
            SendIfcExportProgress("exportStart", "pending", "Подготовка старта экспорта...");
            SendIfcExportProgress("exportFinish", "pending", "Ожидание завершения экспорта...");

            var result = _handling.StartFilter(
                new object[] { new OpenParam { Mode = _param.Mode, Param = _param.Param }, null, null, false },
                UpdateForm,
                model.Path,
                model.ExportMode,
                model.HideRooms,
                pipelineStepCallback: step => SendIfcExportProgress(step.Step, ToUiState(step.State), step.Message));

            // Blank messages are skipped here and left out of the telemetry count as well.
            foreach (var message in result.Item1)
            {
                if (!string.IsNullOrWhiteSpace(message))
                {
                    SendMessageToast("Экспорт IFC", "warning", new List<string> { message });
                }
            }

            if (!result.Item2)
            {
                SendMessageToast("Экспорт IFC", "warning", new List<string> { "Экспорт IFC завершился с ошибкой." });
            }
            else
            {
                SendMessageToast("Экспорт IFC", "body", new List<string> { "Экспорт IFC выполнен успешно." });
            }

            Telemetry.Publish(_handling.Broker, InstallConventions.ExportPackageId, "ExportIfc", JsonConvert.SerializeObject(new
            {
                success = result.Item2,
                format = "IFC",
                messageCount = result.Item1.Count(m => !string.IsNullOrWhiteSpace(m))
            }));
            SendMessageJobDone();
        }

        // legacy fallback: автоопределение формы по полям Data
        private void RouteLegacyExport(object data)
        {
            try
            {
                var coreForm = data is JObject jo ? jo : JObject.Parse(data?.ToString() ?? "{}");
                if (coreForm["Templates"] != null || coreForm["FormatSelected"] != null)
                {
                    RunDaeExport(coreForm);
                    return;
                }
                RunIfcExport(coreForm);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Legacy Export routing failed");
            }
        }

        // Разрешает ожидающую модалку по ответу UI
        private void ResolveHostDialog(object data)
        {
            try
            {
                var msg = data is JObject jo ? jo : JObject.Parse(data?.ToString() ?? "{}");
                var requestIdToken = msg["requestId"];
                var requestId = requestIdToken == null ? 0 : requestIdToken.Value<int>();
                var resultToken = msg["result"];
                var result = resultToken?.Value<string>() ?? "close";

                lock (_dialogRequests)
                {
                    if (_dialogRequests.TryGetValue(requestId, out var pending))
                    {
                        _dialogRequests.Remove(requestId);
                        pending.TrySetResult(result);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "HostDialogResult parse error");
            }
        }

        // Проверка настроек геометрии Renga при открытии вкладки IFC
        private async Task EnsureIfcSettingsAsync()
        {
            if (!_ifcEnabled || _ifcSettingsChecked) return;
            _ifcSettingsChecked = true;

            try
            {
                if (!await WaitForWebViewReadyAsync(1000)) return;
                if (!await WaitForPageReadyAsync(1000)) return;
                await Task.Delay(50);

                IReadOnlyList<string> targets = RengaIfcGeometrySettingsChecker.GetPathsToEvaluate();
                // If every path already complies, the check ends without a dialog.
                if (RengaIfcGeometrySettingsChecker.AllPathsCompliant(targets, out _)) return;

                while (true)
                {
                    var choice = await ShowWebDialogAsync(
                        "Настройки экспорта Renga не соответствуют рекомендуемым.\n\n"
                        + "Мы исправим настройки Экспорта IFC в системных настройках Renga.\n\n"
                        + "При нажатии \"Исправить\" - Renga перезапустится автоматически.\n\nИсправить?",
                        kind: "warning", primaryButtonText: "Исправить", secondaryButtonText: "Отмена",
                        timeoutMs: 120000);
                    // Any answer other than primary, including close, timeout or send_failed,
                    // leads to the risk dialog instead of a restart.
                    if (string.Equals(choice, "primary", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!_handling.TryScheduleRengaRestart(targets, out var startError))
                        {
                            await ShowWebDialogAsync(
                                string.IsNullOrEmpty(startError) ? "Не удалось перезапустить Renga. Следует сделать это вручную." : startError,
                                kind: "error", primaryButtonText: "Понятно", timeoutMs: 120000);
                        }
                        return;
                    }

                    var ignore = await ShowWebDialogAsync(
                        "Если не исправить - загрузка проекта в Т-Server может происходить с ошибками.",
                        kind: "warning", primaryButtonText: "Принимаю риск", secondaryButtonText: "Вернуться",
                        timeoutMs: 120000);
                    // Only secondary returns to the first dialog. Every other result, including
                    // timeout, ends the check, so the loop cannot continue without the user
                    // choosing to return.
                    if (!string.Equals(ignore, "secondary", StringComparison.OrdinalIgnoreCase))
                    {
                        // Пользователь принял риск.
                        return;
                    }
                    // Вернуться к первой модалке.
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Проверка ifc_geometry_type_settings при открытии вкладки экспорта IFC");
            }
        }

        // Модальное окно через postMessage (вместо MessageBox/WebMessageBox)
        private async Task<string> ShowWebDialogAsync(string text, string kind = "info",
            string primaryButtonText = "Понятно", string secondaryButtonText = null, int timeoutMs = 120000)
        {
            if (!await WaitForWebViewReadyAsync(1000)) return "close";
            if (!await WaitForPageReadyAsync(1000)) return "close";

            // Between await points another thread can invoke this and allocate the same id (Interlocked); map updates behind lock.
            var requestId = Interlocked.Increment(ref _dialogRequestId);
            // Asynchronous continuations keep the awaiting code from running inline inside
            // ResolveHostDialog while it still holds the dictionary lock.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            lock (_dialogRequests)
            {
                _dialogRequests[requestId] = tcs;
            }

            if (!SendMessage("HostDialogRequest", new
            {
                requestId,
                kind,
                text,
                primaryButtonText,
                secondaryButtonText
            }, requestId))
            {
                lock (_dialogRequests)
                {
                    _dialogRequests.Remove(requestId);
                }
                Logger.Warn("HostDialogRequest send failed for requestId={0}", requestId);
                return "send_failed";
            }

            // The delay task is not cancelled when the answer arrives first. On timeout the entry
            // is removed, so a late answer is ignored by ResolveHostDialog.
            if (await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)) == tcs.Task)
            {
                return await tcs.Task;
            }

            lock (_dialogRequests)
            {
                _dialogRequests.Remove(requestId);
            }
            Logger.Warn("HostDialogRequest timeout for requestId={0}, timeoutMs={1}", requestId, timeoutMs);
            return "timeout";
        }

        private void SendIfcExportProgress(string step, string state, string message)
        {
            // The result of SendMessage is ignored, so a failed progress update is not reported.
            SendMessage("IfcExportProgress", new
            {
                step,
                state,
                message
            });
        }

        /// <summary>
        /// Any state not listed here, including future ones, is shown as pending.
        /// </summary>
        private static string ToUiState(IfcPipelineStepState state)
        {
            return state switch
            {
                IfcPipelineStepState.Success => "success",
                IfcPipelineStepState.Warning => "warning",
                IfcPipelineStepState.Error => "error",
                _ => "pending"
            };
        }

        /// <summary>
        /// Polls every 50 ms on the monotonic TickCount64 and checks once more after the time runs
        /// out; with 1000 ms that is about 20 polls.
        /// </summary>
        private async Task<bool> WaitForWebViewReadyAsync(int timeoutMs = 1000)
        {
            var start = Environment.TickCount64;
            while (Environment.TickCount64 - start < timeoutMs)
            {
                if (ActiveCoreWebView2 != null) return true;
                await Task.Delay(50);
            }
            return ActiveCoreWebView2 != null;
        }

        /// <summary>
        /// Uses the same polling as WaitForWebViewReadyAsync, but waits for the HostPageReady flag
        /// instead of CoreWebView2.
        /// </summary>
        private async Task<bool> WaitForPageReadyAsync(int timeoutMs = 1000)
        {
            var start = Environment.TickCount64;
            while (Environment.TickCount64 - start < timeoutMs)
            {
                if (_pageReady) return true;
                await Task.Delay(50);
            }
            return _pageReady;
        }

        protected override void Dispose(bool disposing)
        {
            // Owned components are disposed only on an explicit dispose, not from a finalizer.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets a 520x760 client area and a manual start position, and hooks the closing handler
        /// that saves the form fields.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            // 
            // ExportWeb
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(520, 760);
            Margin = new Padding(2);
            Name = "ExportWeb";
            StartPosition = FormStartPosition.Manual;
            FormClosing += ExportWeb_FormClosing;
            ResumeLayout(false);
        }
    }
}
