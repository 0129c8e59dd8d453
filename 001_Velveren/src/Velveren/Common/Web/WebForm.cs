using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace Velveren.Common
{
    /// <summary>
    /// Окно инструмента со страницей в WebView2 (элемент заполняет окно). Сообщения страницы
    /// {Name, Data, RequestId} приходят в DeliverIncomingWebMessage: сначала общие
    /// (HandleBaseWebMessages), затем OnPluginWebMessageReceived наследника; ответы уходят через
    /// SendMessage. Положение окна хранится в настройках инструмента под Forms.&lt;Name&gt;.
    /// </summary>
    public class WebForm : Form
    {
        protected static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        protected WebView2 webView2;
        protected WebFormConfig _formConfig;
        /// <summary>
        /// Сколько ждать создания окружения WebView2, мс
        /// </summary>
        protected int _timeout;
        protected FilePicker filePicker;
        protected SynchronizationContext synchronizationContext;

        private bool _initializationStarted;
        private bool _revealOnNavigationCompleted;
        private CoreWebView2WebMessageReceivedEventArgs _lastMessage;
        private Action _saveWindowProperty;

        public WebForm() : this(10000)
        {
        }

        public WebForm(int timeout)
        {
            _timeout = timeout;
            webView2 = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(webView2);
            webView2.WebMessageReceived += WebView2_WebMessageReceived;
            FormClosing += WebForm_FormClosing;
        }

        /// <summary>
        /// Адрес страницы, открываемой после инициализации
        /// </summary>
        public string StartURL { get; set; }

        /// <summary>
        /// Имя открытой страницы (для окон, переходящих между страницами)
        /// </summary>
        public string NamePage { get; set; }

        /// <summary>
        /// Закрыть окно совсем, даже если обычно оно при закрытии только скрывается
        /// </summary>
        public bool DestroyOnClose { get; set; }

        public CoreWebView2 ActiveCoreWebView2 => webView2?.CoreWebView2;

        /// <summary>
        /// Ядро готово и подписано на переходы: адрес можно открывать
        /// </summary>
        protected bool WebViewDocumentScriptsReady { get; private set; }

        protected bool IsWebContentVisible => webView2.Visible;

        #region Параметры наследников

        /// <summary>
        /// Закрытие пользователем только скрывает окно; страница и WebView2 остаются
        /// </summary>
        protected virtual bool HideWindowOnCloseKeepWebView => false;

        /// <summary>
        /// Подпапка данных WebView2 (профиль); null — общий профиль
        /// </summary>
        protected virtual string WebViewUserDataSubfolder => null;

        /// <summary>
        /// Файл иконки окна (ресурс сборки наследника или файл рядом с ней)
        /// </summary>
        protected virtual string NativeWindowIconFile => null;

        /// <summary>
        /// WebView2 скрыт до окончания первого перехода
        /// </summary>
        protected virtual bool DeferWebView2VisibleUntilFirstNavigation => false;

        // Оформление заголовка и показ по первому кадру страницы. Браузер-заместитель не рисует
        // страницу и заголовок, так что окно остается обычным окном WinForms, а кадра страницы
        // (WebViewFirstFrameReady) никто не пришлет.
        protected virtual bool PinZiqquratWindowChrome => false;
        protected virtual bool PinObtadorWindowChrome => false;
        protected virtual bool UseCoreWebView2Controller => false;
        protected virtual bool RemountTitleBarOnEveryNavigation => false;
        protected virtual string ZiqquratTitleBarFallbackTitle => null;
        protected virtual string FramelessTitlebarBrand => null;
        protected virtual string FramelessTitlebarIcon => null;
        protected virtual bool DeferWebViewRevealUntilFirstFrameMessage => false;
        protected virtual bool IgnoreWebViewWindowColorOverrides => false;

        #endregion

        #region WebView2

        /// <summary>
        /// Создает окружение и ядро WebView2, подписывается на переходы и открывает StartURL.
        /// Ядро готово, когда у окна есть дескриптор (вызов из конструктора завершается после показа).
        /// </summary>
        protected virtual async Task InitializeWebView2()
        {
            _initializationStarted = true;
            var environmentTask = WebView2PluginEnvironment.GetOrCreateAsync(WebViewUserDataSubfolder);
            if (await Task.WhenAny(environmentTask, Task.Delay(_timeout)) != environmentTask)
                throw new TimeoutException($"WebView2 environment was not created in {_timeout} ms");
            await webView2.EnsureCoreWebView2Async(await environmentTask);

            var core = webView2.CoreWebView2;
            WebView2PluginEnvironment.ApplyHostSettings(core);
            core.NavigationStarting += (_, _) => TryHandleHostLoginNavigation(core.Source);
            core.NavigationCompleted += (_, e) =>
            {
                if (_revealOnNavigationCompleted)
                {
                    _revealOnNavigationCompleted = false;
                    webView2.Visible = true;
                }
                var script = BuildAddScriptToExecuteOnDocumentCreated();
                if (!string.IsNullOrEmpty(script)) _ = core.ExecuteScriptAsync(script);
                OnPluginNavigationCompleted(e);
            };
            WebViewDocumentScriptsReady = true;
            if (string.IsNullOrEmpty(StartURL)) return;
            if (DeferWebView2VisibleUntilFirstNavigation) ArmDeferredWebViewRevealBeforeNavigate();
            core.Navigate(StartURL);
        }

        /// <summary>
        /// Скрывает WebView2 до окончания следующего перехода
        /// </summary>
        protected void ArmDeferredWebViewRevealBeforeNavigate()
        {
            _revealOnNavigationCompleted = true;
            webView2.Visible = false;
        }

        /// <summary>
        /// Окно, не начавшее инициализацию в конструкторе, начинает ее при загрузке
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            var iconPath = EmbeddedResourceResolver.TryGetMaterializedFilePath(GetType().Assembly, NativeWindowIconFile);
            if (iconPath != null)
            {
                try { Icon = new Icon(iconPath); }
                catch (Exception ex) { _logger.Debug(ex, "Window icon {0}", iconPath); }
            }
            if (!_initializationStarted)
                InitializeWebView2().ContinueWith(t => _logger.Error(t.Exception, "InitializeWebView2"), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Страница встроена в сборку инструмента; браузер-заместитель ее не показывает, адрес
        /// (EmbeddedUiResources.BuildEmbeddedVirtualUrl) только отображается
        /// </summary>
        protected void RegisterEmbeddedUiSource(Assembly assembly, string toolId, string relativePath)
        {
            var fileName = Path.GetFileName(relativePath.Replace('\\', '/'));
            var embedded = assembly.GetManifestResourceNames().Any(r => r.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase));
            _logger.Debug("UI {0}: {1} from {2} (embedded: {3})", toolId, relativePath, assembly.GetName().Name, embedded);
        }

        /// <summary>
        /// Скрипт, выполняемый в каждом открытом документе
        /// </summary>
        protected virtual string BuildAddScriptToExecuteOnDocumentCreated() => string.Empty;

        protected virtual void OnPluginNavigationCompleted(CoreWebView2NavigationCompletedEventArgs e)
        {
        }

        /// <summary>
        /// true — переход на адрес входа хоста обработан наследником
        /// </summary>
        protected virtual bool TryHandleHostLoginNavigation(string url) => false;

        /// <summary>
        /// true — внешний адрес обработан наследником, иначе он открывается в браузере системы
        /// </summary>
        protected virtual bool TryHandleOpenExternalUrl(string url, string pageSource) => false;

        /// <summary>
        /// Хост сменил сессию пользователя: окно передает ее странице
        /// </summary>
        public virtual Task ApplyHostSessionAsync() => Task.CompletedTask;

        #endregion

        #region Сообщения

        /// <summary>
        /// Сообщение страницы. Одно и то же событие обрабатывается один раз, даже если наследник
        /// подписан на него сам и вызывает этот метод.
        /// </summary>
        protected void WebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (ReferenceEquals(e, _lastMessage)) return;
            _lastMessage = e;
            // Страница может прислать JSON строкой (postMessage(JSON.stringify(...)))
            var json = e.TryGetWebMessageAsString() ?? e.WebMessageAsJson;
            try
            {
                DeliverIncomingWebMessage(json);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Web message: {0}", json);
            }
        }

        protected virtual void DeliverIncomingWebMessage(string webMessageAsJson)
        {
            HandleBaseWebMessages(webMessageAsJson);
            OnPluginWebMessageReceived(webMessageAsJson);
        }

        /// <summary>
        /// Общие сообщения: OpenExternalUrl {url}
        /// </summary>
        protected void HandleBaseWebMessages(string webMessageAsJson)
        {
            JObject message;
            try { message = JObject.Parse(webMessageAsJson); }
            catch (JsonException)
            {
                _logger.Warn("{0}: message is not a JSON object: {1}", Name, webMessageAsJson);
                return;
            }
            var name = message["Name"]?.ToString();
            _logger.Debug("{0}: message {1}", Name, name ?? message["messageType"]?.ToString() ?? message["action"]?.ToString() ?? "(no name)");

            if (name == "OpenExternalUrl")
            {
                var data = message["Data"];
                var url = data is JObject o ? (o["url"] ?? o["Url"])?.ToString() : data?.ToString();
                if (string.IsNullOrWhiteSpace(url) || TryHandleOpenExternalUrl(url, ActiveCoreWebView2?.Source)) return;
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch (Exception ex) { _logger.Warn(ex, "OpenExternalUrl {0}", url); }
            }
        }

        protected virtual void OnPluginWebMessageReceived(string webMessageAsJson)
        {
        }

        /// <summary>
        /// Отправляет странице {Name, Data[, RequestId]}; false — страница еще не готова
        /// </summary>
        public bool SendMessage(string name, object data, int? requestId = null)
        {
            var message = requestId.HasValue
                ? (object)new WebViewMessage { Name = name, Data = data, RequestId = requestId }
                : new { Name = name, Data = data };
            var json = JsonConvert.SerializeObject(message);
            if (IsDisposed || ActiveCoreWebView2 == null)
            {
                _logger.Warn("{0}: {1} not sent, WebView2 is not ready", Name, name);
                return false;
            }
            if (InvokeRequired) BeginInvoke(new Action(() => ActiveCoreWebView2?.PostWebMessageAsJson(json)));
            else ActiveCoreWebView2.PostWebMessageAsJson(json);
            return true;
        }

        /// <summary>
        /// Всплывающее сообщение страницы; status — вид ("warning", "success", "gray-100", ...)
        /// </summary>
        public void SendMessageToast(string title, string status, List<string> messages, bool autoClose = false, int? requestId = null, bool storeInBox = true)
        {
            SendMessage("Toast", new { Title = title, Status = status, Messages = messages, AutoClose = autoClose, StoreInBox = storeInBox }, requestId);
        }

        public void SendMessageToast(string title, string status, List<string> messages, bool autohide) =>
            SendMessageToast(title, status, messages, autoClose: autohide);

        /// <summary>
        /// Обработка сообщения закончена: страница снимает ожидание
        /// </summary>
        public void SendMessageJobDone() => SendMessage("JobDone", null);

        /// <summary>
        /// Дает окну обработать накопившиеся события во время долгой работы в потоке UI
        /// </summary>
        public void UpdateForm() => Application.DoEvents();

        #endregion

        #region Окно

        /// <summary>
        /// Показывает окно немодально. Владельцем становится окно хоста, если это окно этого
        /// процесса; иначе окно показывается без владельца.
        /// </summary>
        public void ShowWithOwner(IntPtr ownerHandle)
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            if (!Visible)
            {
                var owner = ownerHandle != IntPtr.Zero ? Control.FromHandle(ownerHandle) : null;
                if (owner != null && owner != this) Show(owner);
                else Show();
            }
            Activate();
        }

        /// <summary>
        /// Показывает окно (owner null — без владельца). Браузер готовится, когда у окна есть
        /// дескриптор, поэтому окно показывается сразу.
        /// </summary>
        public Task ShowOwnedWhenReadyAsync(IWin32Window owner)
        {
            if (!Visible)
            {
                if (owner != null) Show(owner);
                else Show();
            }
            Activate();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Восстанавливает окно из Forms.&lt;Name&gt; настроек; без suppressReload файл перечитывается.
        /// Закрытие окна сохраняет его положение туда же.
        /// </summary>
        protected void LoadWindowProperty<T>(Configuration<T> config, bool suppressReload = false) where T : class
        {
            if (!suppressReload && config.ConfigFilePath != null) config.Load();
            var json = config.GetElementJson("Forms." + Name);
            ApplyWindowConfig(json != null ? JsonConvert.DeserializeObject<WebFormConfig>(json) : new WebFormConfig());
            _saveWindowProperty = () => SaveWindowProperty(config);
        }

        protected void SaveWindowProperty<T>(Configuration<T> config) where T : class
        {
            SyncFormConfigFromBounds();
            config.SetValue("Forms." + Name, _formConfig);
        }

        protected void ApplyWindowConfig(WebFormConfig config)
        {
            _formConfig = config ?? new WebFormConfig();
            if (_formConfig.Width > 0 && _formConfig.Height > 0)
            {
                var bounds = new Rectangle(_formConfig.Left, _formConfig.Top, _formConfig.Width, _formConfig.Height);
                Size = bounds.Size;
                // Положение берется, только если окно попадает на один из экранов
                if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(bounds)))
                {
                    StartPosition = FormStartPosition.Manual;
                    Location = bounds.Location;
                }
            }
            if (!string.IsNullOrEmpty(_formConfig.Title)) Text = _formConfig.Title;
            if (_formConfig.Zoom > 0) webView2.ZoomFactor = _formConfig.Zoom;
        }

        protected void SyncFormConfigFromBounds()
        {
            _formConfig ??= new WebFormConfig();
            var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            _formConfig.Width = bounds.Width;
            _formConfig.Height = bounds.Height;
            _formConfig.Top = bounds.Top;
            _formConfig.Left = bounds.Left;
            _formConfig.Zoom = GetPersistedZoom();
        }

        /// <summary>
        /// Текущий масштаб страницы (до инициализации — сохраненный)
        /// </summary>
        protected double GetPersistedZoom() =>
            ActiveCoreWebView2 != null ? webView2.ZoomFactor : _formConfig?.Zoom > 0 ? _formConfig.Zoom : 1.0;

        /// <summary>
        /// Фон под страницей до ее показа — цвет заголовка из настроек окна
        /// </summary>
        protected void PrepareClientSurfaceBeforeShow() => ApplyClientAreaBackgroundFromChrome(_formConfig);

        /// <summary>
        /// Рамка окна: полоса цвета BorderColor вокруг страницы
        /// </summary>
        protected void ApplyWindowFrameColors(WebFormConfig config)
        {
            if (string.IsNullOrEmpty(config?.BorderColor)) return;
            BackColor = ColorTranslator.FromHtml(config.BorderColor);
            Padding = new Padding(1);
        }

        protected void ApplyClientAreaBackgroundFromChrome(WebFormConfig config)
        {
            if (string.IsNullOrEmpty(config?.TitleBarColor)) return;
            webView2.BackColor = ColorTranslator.FromHtml(config.TitleBarColor);
        }

        /// <summary>
        /// Закрытие: сохраняет положение окна; закрытие пользователем окна с
        /// HideWindowOnCloseKeepWebView только скрывает его (кроме DestroyOnClose)
        /// </summary>
        protected void WebForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (Visible)
            {
                try { _saveWindowProperty?.Invoke(); }
                catch (Exception ex) { _logger.Warn(ex, "{0}: window position not saved", Name); }
            }
            if (HideWindowOnCloseKeepWebView && !DestroyOnClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        }

        #endregion
    }
}
