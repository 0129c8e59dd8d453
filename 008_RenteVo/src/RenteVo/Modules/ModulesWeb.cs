/*
 * Hosts the single modules window: a WebView2 page served from resources embedded in this
 * assembly. Its tabs come from every concrete IModule type that reflection finds in the same
 * assembly. The constructor discovers the modules and asks each one for a message handler before
 * WebView2 starts, so both tables are filled before the page can send anything. When the page
 * reports PageLoaded, the visible modules are sorted and sent, with their embedded HTML, CSS and
 * JS, as one ModulesList message. Each successful navigation re-arms that step, so a reload
 * receives the list again. Other page messages are either handled here or passed to the first
 * module handler that claims the name, and most paths answer with SendMessageJobDone.
 */
using Velveren.Common;
using Velveren.Interface;
using RenteVo.Modules.Handlers;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Message = Velveren.Interface.Message;

namespace RenteVo.Modules
{
    /// <summary>
    /// Форма «Модули»: WebView2 со списком вкладок модулей (HTML/CSS/JS из UI, скомпилированными в ресурсы)
    /// и сообщениями в <see cref="Handlers.IModulesMessageHandler"/>. Экземпляр один; настройки — <see cref="Config"/> и окружение плагина.
    /// </summary>
    public class ModulesWeb : WebForm
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static ModulesWeb _instance;
        /// <summary>
        /// Guards only the creation of the form; the fast path in GetInstance reads the field
        /// without it.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// The plugin captured when the form is constructed, handed to every module handler and
        /// used to publish statistics. It is null if no Modules was constructed before the form.
        /// </summary>
        private readonly Modules _handling;
        private readonly List<IModulesMessageHandler> _messageHandlers;
        /// <summary>
        /// Keyed by module Id. The keys decide which module wins when two share an Id.
        /// </summary>
        private readonly Dictionary<string, IModule> _modules;
        /// <summary>
        /// Set once the module list has been sent for the current page and cleared by each
        /// successful navigation. It stops repeated PageLoaded messages from sending the list
        /// twice.
        /// </summary>
        private bool _pageLoadedHandled = false;
        private Configuration<Config> _config;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Wrapper для окна Renga для корректного позиционирования
        /// </summary>
        private class NativeWindow : IWin32Window
        {
            private IntPtr _handle;
            public NativeWindow(IntPtr handle) { _handle = handle; }
            public IntPtr Handle { get { return _handle; } }
        }

        /// <summary>
        /// Плагин «Модули» скрывает окно при закрытии, сохраняя WebView2-сессию.
        /// </summary>
        protected override bool HideWindowOnCloseKeepWebView => true;

        /// <summary>Хром окна как у прочих плагинов Obtador.</summary>
        protected override bool PinObtadorWindowChrome => true;

        protected override bool UseCoreWebView2Controller => true;
        protected override string NativeWindowIconFile => "obtador-logo.ico";

        public static ModulesWeb Instance => GetInstance();
        /// <summary>
        /// Makes the base class's file picker and synchronization context reachable through public
        /// properties.
        /// </summary>
        public Velveren.Common.FilePicker filePicker { get => base.filePicker; set => base.filePicker = value; }
        public System.Threading.SynchronizationContext synchronizationContext { get => base.synchronizationContext; set => base.synchronizationContext = value; }

        /// <summary>
        /// Единственное окно плагина <c>ModulesWeb</c>.
        /// </summary>
        public static ModulesWeb GetInstance()
        {
            // Сначала быстрая проверка без блокировки
            if (_instance != null && !_instance.IsDisposed)
            {
                // An existing window is restored from minimised and activated instead of a second
                // one being created. The locked path below does the same.
                if (_instance.WindowState == FormWindowState.Minimized)
                    _instance.WindowState = FormWindowState.Normal;
                _instance.Activate();
                return _instance;
            }

            // Двойная проверка под блокировкой
            lock (_lock)
            {
                // Checked again under the lock because another thread may have created the form
                // after the unlocked check. A disposed form is replaced by a new one.
                if (_instance == null || _instance.IsDisposed)
                {
                    // If the constructor throws, the field keeps its previous value, so the next
                    // call tries again.
                    _instance = new ModulesWeb();
                }
                else
                {
                    if (_instance.WindowState == FormWindowState.Minimized)
                        _instance.WindowState = FormWindowState.Normal;
                    _instance.Activate();
                }
                return _instance;
            }
        }

        private ModulesWeb() : base(10000)
        {
            try
            {
                // Reads the plugin's static instance, so the plugin must already be constructed
                // before the first GetInstance call.
                _handling = Modules.GetInstance();
                // The start URL and the registered embedded source use the same prefix and page
                // path, so the two must change together.
                StartURL = EmbeddedUiResources.BuildEmbeddedVirtualUrl(nameof(Modules), "UI/html/modules.html");
                RegisterEmbeddedUiSource(
                    System.Reflection.Assembly.GetExecutingAssembly(),
                    nameof(Modules),
                    "UI/html/modules.html");

                InitializeComponent();

                this.Name = "ModulesWeb";
                // Falls back to a plain SynchronizationContext when the creating thread has none.
                synchronizationContext = System.Threading.SynchronizationContext.Current ?? new System.Threading.SynchronizationContext();
                _config = Configuration<Config>.Instance;
                // The config layout is ensured before the user config is loaded from its relative
                // path. The saved window properties are applied only after that load.
                ToolPackageConventions.EnsureToolConfigLayout(nameof(Modules));
                _config.LoadConfig(ToolPackageConventions.GetUserConfigRelativePath(nameof(Modules)), loadFirstTime: true);
                this.LoadWindowProperty(_config, false);

                // Both collections must exist before discovery, because RegisterModule writes into
                // them.
                _modules = new Dictionary<string, IModule>();
                _messageHandlers = new List<IModulesMessageHandler>();

                DiscoverAndRegisterModules();

                // The returned task is not awaited. The constructor therefore goes on to attach
                // the Shown handler while WebView2 setup may still be running.
                InitializeWebView2();

                this.Shown += ModulesWeb_Shown;

                _logger.Info("ModulesWeb form created successfully");
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Error creating ModulesWeb form");
                // Rethrowing makes GetInstance fail instead of storing a half-built form.
                throw;
            }
        }

        private void ModulesWeb_Shown(object sender, EventArgs e)
        {
            // A one-shot timer: its first tick stops and disposes it. The log line is written
            // once, about 500 ms after the form is shown, and is skipped if the form is disposed
            // or WebView2 is missing.
            var timer = new System.Windows.Forms.Timer { Interval = 500 };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                timer.Dispose();
                if (IsDisposed)
                    return;

                if (ActiveCoreWebView2 == null)
                    return;
                
                // Модули будут отправлены после загрузки страницы через PageLoaded
                _logger.Info($"ModulesWeb shown, WebView2 ready. Total modules: {_modules.Count}");
            };
            timer.Start();
        }

        protected override async Task InitializeWebView2()
        {
            try
            {
                // Base initialisation runs first, because the navigation hook can only be attached
                // once ActiveCoreWebView2 exists.
                await base.InitializeWebView2();

                if (ActiveCoreWebView2 != null)
                {
                    // Подписка только на NavigationCompleted.
                    ActiveCoreWebView2.NavigationCompleted += (sender, args) =>
                    {
                        // Only successful navigations clear the flag. A failed navigation leaves
                        // it as it was.
                        if (args.IsSuccess)
                        {
                            // Сброс флага при новой загрузке страницы
                            _pageLoadedHandled = false;
                            _logger.Debug("Page navigation completed, reset _pageLoadedHandled flag");
                        }
                    };

                    _logger.Info($"ModulesWeb initialized, URL: {StartURL}");
                }
                else
                {
                    _logger.Error("WebView2 or CoreWebView2 is null after initialization");
                }
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Failed to initialize WebView2");
                throw;
            }
        }

        /// <summary>
        /// Expects JSON with a string Name and an optional Data token. A blank message or a missing
        /// Name is logged and still answered with SendMessageJobDone.
        /// </summary>
        protected override void OnPluginWebMessageReceived(string webMessageAsJson)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(webMessageAsJson))
                    {
                        _logger.Warn("ModulesWeb: пустое сообщение от UI");
                        SendMessageJobDone();
                        return;
                    }

                    var jObject = JObject.Parse(webMessageAsJson);
                    var messageName = jObject["Name"]?.ToString();

                    if (string.IsNullOrWhiteSpace(messageName))
                {
                    _logger.Warn("ModulesWeb: отсутствует поле Name в сообщении");
                    SendMessageJobDone();
                    return;
                }

                // Data may be absent. The null-conditional reads below then yield empty strings,
                // or a null Data for module handlers.
                var msgData = jObject["Data"];

                    // Обработка системных сообщений напрямую
                    if (messageName == "SetWindowColors")
                    {
                        return;
                    }
                    else if (messageName == "DirectoryDialog" ||
                        messageName == "ColorDialog" || messageName == "SaveFileDialog")
                    {
                        return;
                    }
                    else if (messageName == "ModulesTabActive")
                    {
                        try
                        {
                            // Example: Data {moduleId:"SampleModule", moduleName:"Пример модуля"}
                            // is published as the same two fields. Missing fields become empty
                            // strings. A failed publish is only logged at debug level, and the
                            // page still gets its reply.
                            var moduleId = msgData?["moduleId"]?.ToString() ?? "";
                            var moduleName = msgData?["moduleName"]?.ToString() ?? "";
                            var payload = JsonConvert.SerializeObject(new { moduleId, moduleName });
                            _handling.Broker?.Publish(new Message("renga/stat/Modules/TabActive/", payload));
                        }
                        catch (Exception exStat)
                        {
                            _logger.Debug(exStat, "Modules TabActive stat failed");
                        }
                        SendMessageJobDone();
                        return;
                    }
                    else if (messageName == "PageLoaded")
                    {
                        // Страница загружена, отправляем список вкладок модулей
                        HandlePageLoaded();
                        // HandlePageLoaded sends its own SendMessageJobDone, except when the list
                        // was already sent for this page.
                        return;
                    }
                    else if (messageName == "ResetToolConfig")
                    {
                        try
                        {
                            // The user config is reloaded only when the reset succeeded, and a
                            // toast reports success or failure. An exception skips the toast, but
                            // the finally block always replies.
                            var ok = ToolPackageConventions.ResetUserConfigFromSeed(nameof(Modules), true);
                            if (ok)
                                _config.LoadConfig(ToolPackageConventions.GetUserConfigRelativePath(nameof(Modules)), loadFirstTime: true);
                            SendMessageToast("Модули", ok ? "success" : "warning",
                                new List<string> { ok ? "Настройки сброшены" : "Не удалось сбросить настройки" });
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn(ex, "ResetToolConfig");
                        }
                        finally
                        {
                            SendMessageJobDone();
                        }
                        return;
                    }
                    else
                    {
                        // Передаем сообщение зарегистрированным обработчикам модулей
                        foreach (var handler in _messageHandlers)
                        {
                            // Handlers are asked in registration order, and the first one that
                            // claims the name handles the message; later handlers never see it.
                            if (handler.CanHandle(messageName))
                            {
                                try
                                {
                                    // The handler receives a new object holding only Name and
                                    // Data, not the raw parsed message.
                                    var messageObject = new JObject
                                    {
                                        ["Name"] = messageName,
                                        ["Data"] = msgData
                                    };
                                    handler.Handle(messageObject);
                                    // Обработчики модулей сами вызывают SendMessageJobDone() после обработки
                                    return;
                                }
                                catch (Exception exHandler)
                                {
                                    // A throwing handler ends the search. The message is then
                                    // logged as unknown and answered here.
                                    _logger.Error(exHandler, $"Handler {handler.GetType().Name} threw an exception while handling message '{messageName}'");
                                    break;
                                }
                            }
                        }

                        _logger.Warn($"Unknown message: {messageName}");
                        SendMessageJobDone();
                    }
                }
                catch (Exception exc)
                {
                    // Parse errors and any other failure still send SendMessageJobDone.
                    _logger.Error(exc, "ModulesWeb message error");
                    SendMessageJobDone();
                }
            }

        private void HandlePageLoaded()
        {
            // Предотвращаем множественные вызовы
            if (_pageLoadedHandled)
            {
                // A repeat call returns before the try block, so no second SendMessageJobDone is
                // sent for it.
                _logger.Debug("HandlePageLoaded already called, skipping");
                return;
            }

            try
            {
                // Проверяем что WebView2 готов
                if (ActiveCoreWebView2 == null)
                {
                    // Returning here leaves the flag unset, so a later PageLoaded can still send
                    // the list; the finally block still replies.
                    _logger.Warn("WebView2 is not ready, cannot send modules list");
                    return;
                }

                // Visible modules are sorted by Order, then by Name. For example, A with order 2,
                // C with order 1 and B with order 1 go out as B, C, A. Invisible modules are never
                // sent.
                _pageLoadedHandled = true;

                // Загружаем содержимое файлов модулей (HTML, CSS, JS)
                    var modulesWithContent = _modules.Values
                        .Where(m => m.IsVisible)
                        .OrderBy(m => m.Order)
                        .ThenBy(m => m.Name)
                        .Select(m => {
                        // Each file is read separately, and a missing resource yields null. After
                        // an exception, any file not yet read stays null; the module is dropped
                        // later only if its HTML is null.
                        string htmlContent = null;
                        string cssContent = null;
                        string jsContent = null;
                        try
                        {
                            htmlContent = EmbeddedResourceResolver.ReadTextOrNull(
                                System.Reflection.Assembly.GetExecutingAssembly(), m.HtmlPath);
                            if (!string.IsNullOrEmpty(htmlContent))
                            {
                                _logger.Debug($"Loaded HTML for module {m.Id}: {m.HtmlPath}");
                            }
                            else
                            {
                                _logger.Warn($"HTML file not found for module {m.Id}: {m.HtmlPath}");
                            }

                            cssContent = EmbeddedResourceResolver.ReadTextOrNull(
                                System.Reflection.Assembly.GetExecutingAssembly(), m.CssPath);
                            if (!string.IsNullOrEmpty(cssContent))
                            {
                                _logger.Debug($"Loaded CSS for module {m.Id}: {m.CssPath}");
                            }
                            else
                            {
                                _logger.Warn($"CSS file not found for module {m.Id}: {m.CssPath}");
                            }

                            jsContent = EmbeddedResourceResolver.ReadTextOrNull(
                                System.Reflection.Assembly.GetExecutingAssembly(), m.JsPath);
                            if (!string.IsNullOrEmpty(jsContent))
                            {
                                _logger.Debug($"Loaded JS for module {m.Id}: {m.JsPath}");
                            }
                            else
                            {
                                _logger.Warn($"JS file not found for module {m.Id}: {m.JsPath}");
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, $"Failed to load files for module {m.Id}");
                        }
                        // These property names become the field names of each ModulesList entry
                        // that the page receives.
                        return new {
                            id = m.Id,
                            name = m.Name,
                            order = m.Order,
                            htmlContent = htmlContent,
                            cssContent = cssContent,
                            jsContent = jsContent
                        };
                    })
                    .ToList();
                
                // Only missing HTML drops a module. Missing CSS or JS is only logged and sent as
                // null.
                var modulesWithoutHTML = modulesWithContent.Where(m => string.IsNullOrEmpty(m.htmlContent)).ToList();
                if (modulesWithoutHTML.Any())
                {
                    _logger.Warn($"Skipping {modulesWithoutHTML.Count} module(s) with missing HTML: {string.Join(", ", modulesWithoutHTML.Select(m => m.name))}");
                }
                
                // Отправляем только модули с контентом
                modulesWithContent = modulesWithContent.Where(m => !string.IsNullOrEmpty(m.htmlContent)).ToList();
                
                _logger.Info($"Sending {modulesWithContent.Count} modules to UI: {string.Join(", ", modulesWithContent.Select(m => m.name))}");

                // If no module qualifies, an empty array is still sent.
                SendMessage("ModulesList", JArray.FromObject(modulesWithContent));

                _logger.Info($"Page loaded, sent {modulesWithContent.Count} modules to UI");
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "HandlePageLoaded failed");
            }
            finally
            {
                // Runs on every path past the duplicate check, including the WebView2-not-ready
                // return and exceptions.
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Instantiates each concrete type in this assembly that is assignable to IModule, using a
        /// public parameterless constructor. A type that fails to construct is logged and skipped,
        /// and the rest continue. Registration follows the order GetTypes returns, and that order
        /// sets both the handler dispatch order and which duplicate Id wins.
        /// </summary>
        private void DiscoverAndRegisterModules()
        {
            try
            {
                // Ищем все типы, которые реализуют IModule
                var moduleTypes = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetTypes()
                    .Where(t => typeof(IModule).IsAssignableFrom(t) && 
                               !t.IsInterface && 
                               !t.IsAbstract)
                    .Distinct()
                    .ToList();

                _logger.Info($"Found {moduleTypes.Count} module types to process");

                // Создаем экземпляры модулей и регистрируем их
                foreach (var moduleType in moduleTypes)
                {
                    try
                    {
                        var moduleInstance = Activator.CreateInstance(moduleType) as IModule;
                        if (moduleInstance != null)
                        {
                            RegisterModule(moduleInstance);
                            _logger.Info($"Discovered module: {moduleInstance.Id} ({moduleInstance.Name}) from type {moduleType.FullName}");
                        }
                        else
                        {
                            _logger.Warn($"Failed to create instance of module type {moduleType.FullName} - instance is null");
                        }
                    }
                    catch (Exception exType)
                    {
                        _logger.Error(exType, $"Failed to create instance of module type {moduleType.FullName}");
                    }
                }

                _logger.Info($"Total modules discovered and registered: {_modules.Count}");
                foreach (var kvp in _modules)
                {
                    _logger.Debug($"  - {kvp.Value.Id}: {kvp.Value.Name}");
                }
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Failed to discover modules");
            }
        }

        /// <summary>
        /// Регистрирует модуль
        /// </summary>
        private void RegisterModule(IModule module)
        {
            if (module == null)
            {
                _logger.Warn("Attempted to register null module");
                return;
            }

            // A later module with an Id that is already present is ignored along with its handler;
            // the first one registered keeps the tab.
            if (_modules.ContainsKey(module.Id))
            {
                _logger.Warn($"Module with ID '{module.Id}' is already registered");
                return;
            }

            // The module is stored before its handler is created. A module whose CreateHandler
            // throws or returns null therefore still gets a tab, but no handler here receives its
            // messages.
            _modules[module.Id] = module;

            try
            {
                var handler = module.CreateHandler(this, _handling);
                if (handler != null)
                {
                    _messageHandlers.Add(handler);
                    _logger.Info($"Registered handler for module: {module.Id}");
                }
                else
                {
                    _logger.Warn($"Module {module.Id} returned null handler");
                }
            }
            catch (Exception exc)
            {
                _logger.Error(exc, $"Failed to create handler for module {module.Id}");
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The components container is disposed only on explicit disposal; base disposal runs
            // in every case.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// P/Invoke для проверки существования окна Windows
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        /// <summary>
        /// Designer layout: a 1276×576 client area, centred on screen, with the icon from the
        /// form's resources. The constructor applies the saved window properties after this runs.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ModulesWeb));
            this.SuspendLayout();
            // 
            // ModulesWeb
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1276, 576);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ModulesWeb";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Модули";
            this.ResumeLayout(false);

        }
    }
}
