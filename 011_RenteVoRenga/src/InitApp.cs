/*
 * Bootstraps the host plugin inside Renga and keeps it running until Stop. Initialize sets up
 * logging, a message broker pumped by a background loop, and shared dependencies in the host load
 * context. It then moves tool DLLs into per-tool folders, loads each tool into its own collectible
 * load context and creates its IRengaPlugin instances. Their actions become Renga buttons,
 * context-menu items, or rows in an owner-drawn drop-down opened from one toolbar button. Project
 * lifecycle, active-view changes and journal deltas go out as broker messages, and "renga/stat/#"
 * messages feed a batching statistics accumulator. Stop disposes these pieces and unloads the tool
 * contexts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velveren.Common;
using Velveren.Import.Renga;
using Velveren.Interface;
using RenteVo.Renga.Update;
using RenteVo.Renga.Service;
using RenteVo.Renga.Statistic;
using Newtonsoft.Json;
using NLog;
using NLog.Config;
using NLog.Targets;
using Renga;
using Action = System.Action;
using Application = System.Windows.Forms.Application;
using Message = Velveren.Interface.Message;
using Color = System.Drawing.Color;
using FlowDirection = System.Windows.Forms.FlowDirection;
using FontStyle = System.Drawing.FontStyle;
using Timer = System.Threading.Timer;

namespace RenteVo.Renga
{
    /// <summary>
    /// Инициализация и загрузка плагинов
    /// </summary>
    public class InitApp : IPlugin
    {
        /// <summary>
        /// Shared with the nested load-context and menu classes. InitLog later replaces
        /// LogManager.Configuration and calls ReconfigExistingLoggers, so this instance picks up
        /// the file-based rules without being recreated.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        // Полный путь к текущей сборке плагина (корректен и для .NET, и для .NET Framework)
        private static readonly string fullPathAsembly = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// Host directory. NLog.config, the preloaded shared dependencies and the Resolving
        /// fallback for shared assemblies are all read from here.
        /// </summary>
        private static readonly string dir = Path.GetDirectoryName(fullPathAsembly);
        /// <summary>
        /// Root of the statistics disk backup folder built in StatCollection.
        /// </summary>
        private static readonly string tempPath = Path.GetTempPath();
        /// <summary>
        /// Load context that loaded this host assembly, or Default when GetLoadContext returns
        /// null. Shared dependencies are preloaded here, and tool contexts resolve shared names
        /// from it. Host and tools therefore share one copy of each contract type, so casts such as
        /// the one to IRengaPlugin succeed across contexts.
        /// </summary>
        private static readonly AssemblyLoadContext hostAlc = AssemblyLoadContext.GetLoadContext(typeof(InitApp).Assembly) ?? AssemblyLoadContext.Default;
        /// <summary>
        /// Tint for the main toolbar button at startup.
        /// </summary>
        private static readonly System.Drawing.Color MenuButtonIdle = System.Drawing.Color.FromArgb(105, 124, 140);
        /// <summary>
        /// Tint applied through SetMenuButtonIconFromUpdate.
        /// </summary>
        private static readonly System.Drawing.Color MenuButtonUpdate = System.Drawing.Color.FromArgb(0, 87, 71);
        /// <summary>
        /// Filled by FindLibrary and later by AdoptEnabledPlugins. CreatePluginsInstance walks only
        /// the assemblies present when it runs.
        /// </summary>
        private readonly List<Assembly> assemblies = new List<Assembly>();
        /// <summary>
        /// Every tool context created is kept here so Stop can call Unload on each.
        /// </summary>
        private readonly List<AssemblyLoadContext> pluginLoadContexts = new List<AssemblyLoadContext>();
        private global::Renga.Application renga_app;
        private ApplicationEventSource _applicationEventSource;
        private JournalTailWatcher _journalTailWatcher;

        /// <summary>
        /// Keyed by assembly FullName, so one assembly can register only one plugin instance. A
        /// second key insert throws and is caught by the surrounding try.
        /// </summary>
        private readonly Dictionary<string, IRengaPlugin> plugins = new Dictionary<string, IRengaPlugin>();
        /// <summary>
        /// Read once during Initialize. Passed to ShouldLoad when choosing plugin files and to
        /// AllowAction when filtering menu rows at display time.
        /// </summary>
        private IReadOnlyCollection<string> _serviceCodes = Array.Empty<string>();
        /// <summary>
        /// Written together with plugins. Used to find icon resources, build the version snapshot,
        /// and tell AdoptEnabledPlugins which files are already loaded.
        /// </summary>
        private readonly Dictionary<string, Assembly> pluginAssembliesByFullName = new Dictionary<string, Assembly>();
        /// <summary>
        /// Holds every action event source so its Triggered handlers stay subscribed; Stop disposes
        /// them all.
        /// </summary>
        private readonly List<ActionEventSource> actions = new List<ActionEventSource>();
        /// <summary>
        /// Fires on a pool thread; its callback only queues work onto the UI thread through
        /// _staControl.
        /// </summary>
        private Timer _activeViewMonitorTimer;
        /// <summary>
        /// Guards _lastPublishedActiveViewState, which both the startup seeding and the queued
        /// checks read and write.
        /// </summary>
        private readonly object _activeViewStateLock = new object();
        /// <summary>
        /// Last view-state key published. It is compared ordinally, so any textual change counts as
        /// a new view.
        /// </summary>
        private string _lastPublishedActiveViewState = string.Empty;

        /// <summary>
        /// Created once in Initialize. Project events, statistics, launch record and settings
        /// window all use this single broker.
        /// </summary>
        private IMessageBroker _broker;
        /// <summary>
        /// Hidden control whose handle is created on the thread running Initialize. BeginInvoke on
        /// it marshals theme retinting and active-view checks back to that thread.
        /// </summary>
        private Control _staControl;
        /// <summary>
        /// Shared with SimpleBroker and drained one message at a time by ProcessMessageQueue.
        /// </summary>
        private ConcurrentQueue<Message> _messageQueue;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource(); // токен для фоновых задач

        /// <summary>
        /// Created in StatCollection. Receives stat messages, error-log records and restored backup
        /// entries.
        /// </summary>
        private DataAccumulator _dataAccumulator;
        /// <summary>
        /// Built after plugins load, so it includes their assemblies. Merged into every statistics
        /// payload when present.
        /// </summary>
        private VersionSnapshot _versionSnapshot;
        /// <summary>
        /// The single toolbar button that opens the custom drop-down. SetMenuButtonIcon swaps its
        /// icon.
        /// </summary>
        private IAction _menuToolAction;
        /// <summary>
        /// Flattened display list rebuilt from _menuRows. An entry whose fields are all null marks
        /// a slot boundary, which becomes a separator.
        /// </summary>
        private readonly List<(string Title, Action Run, string IconPath, string AssemblyFile)> _assemblyTools = new List<(string Title, Action Run, string IconPath, string AssemblyFile)>();
        /// <summary>
        /// Unordered source rows. RebuildAssemblyMenu sorts them by Slot, then Group, then Seq. Seq
        /// comes from _menuSeq, so rows with equal slot and group keep their insertion order.
        /// </summary>
        private readonly List<(int Slot, int Group, int Seq, string Title, Action Run, string IconPath, string AssemblyFile)> _menuRows = new List<(int Slot, int Group, int Seq, string Title, Action Run, string IconPath, string AssemblyFile)>();
        /// <summary>
        /// With _assemblyUpdateRun and _assemblyUpdateIcon, describes an optional extra row
        /// appended after the tool rows. It is shown only when both title and run are set.
        /// </summary>
        private string _assemblyUpdateTitle;
        private Action _assemblyUpdateRun;
        private string _assemblyUpdateIcon;
        /// <summary>
        /// Ensures OnMenuThemeChanged is attached to the theme coordinator at most once.
        /// </summary>
        private bool _menuIconThemeHooked;
        /// <summary>
        /// Actions whose icon was loaded from a tinted PNG, with the source path. RetintMenuIcons
        /// redraws them when the theme changes. RememberAccent keeps one entry per action by
        /// reference.
        /// </summary>
        private readonly List<(global::Renga.IAction Action, string IconPath)> _accentMenuIcons = new List<(global::Renga.IAction, string)>();
        /// <summary>
        /// Last instance that ran Initialize. The static entry points route through it and either
        /// do nothing or fall back to untinted loading while it is null.
        /// </summary>
        private static InitApp _live;
        /// <summary>
        /// Guid.Empty means not read yet. EnsureInstanceGuid fills it from RegistryGuidProvider on
        /// first use.
        /// </summary>
        private static Guid _instanceGuid;
        private int _menuSeq;
        /// <summary>
        /// Pixel gap between the button and the menu. It is also the base value that
        /// MenuGapForButton scales with button size.
        /// </summary>
        private const int MenuBelowIconGap = 4;
        /// <summary>
        /// Measuring and drawing use the same flags, so widths computed in MeasureContentWidth
        /// match the drawn text.
        /// </summary>
        private const TextFormatFlags MenuTextFlags =
            TextFormatFlags.NoPadding |
            TextFormatFlags.PreserveGraphicsTranslateTransform |
            TextFormatFlags.PreserveGraphicsClipping |
            TextFormatFlags.NoPrefix |
            TextFormatFlags.SingleLine |
            TextFormatFlags.VerticalCenter;
        /// <summary>
        /// Menu created by the last ShowAssemblyToolMenu call. On the next call it is disposed only
        /// if it is no longer visible.
        /// </summary>
        private MenuWithoutShadow _openAssemblyMenu;

        /// <summary>
        /// These Win32 and accessibility imports let MeasureMenuButton find the screen rectangle of
        /// the toolbar control under the mouse pointer.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out NativePoint point);
        [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(NativePoint point);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hwnd, out NativeRect rect);
        [DllImport("user32.dll")] private static extern bool ScreenToClient(IntPtr hwnd, ref NativePoint point);
        [DllImport("user32.dll")] private static extern IntPtr RealChildWindowFromPoint(IntPtr parent, NativePoint point);
        [DllImport("oleacc.dll")] private static extern int AccessibleObjectFromPoint(NativePoint pt, [MarshalAs(UnmanagedType.Interface)] out IAccessibleLocation acc, [MarshalAs(UnmanagedType.Struct)] out object child);

        /// <summary>Процесс-уникальный GUID (тот же, что в <see cref="VersionSnapshot"/> / Stat).</summary>
        public static Guid InstanceGUID
        {
            // Lazily reads the GUID through EnsureInstanceGuid. Later reads return the cached
            // value, so every statistics emitter sees the same GUID.
            get
            {
                if (_instanceGuid != Guid.Empty)
                    return _instanceGuid;
                return EnsureInstanceGuid();
            }
        }

        #region public methods (IPlugin)

        /// <summary>
        /// Order matters throughout. Logging, the window guard and shared dependencies come before
        /// any tool loads, and the broker exists before events and plugins use it. Layout migration
        /// precedes FindLibrary, and plugin instances exist before menus and the version snapshot.
        /// Steps inside try blocks only log on failure, and the method returns true once it reaches
        /// the end.
        /// </summary>
        public bool Initialize(string pluginFolder)
        {
            // COM entry object for the running Renga instance; every later UI, project and window
            // call goes through it.
            renga_app = new global::Renga.ApplicationClass();
            // Published before anything else so PaintTrackedIcon and the update-service callbacks
            // reach this instance during startup.
            _live = this;
            _staControl = new Control();
            // Forces the handle to exist now, on this thread. Otherwise the IsHandleCreated checks
            // in QueueActiveViewCheck and OnMenuThemeChanged would skip all marshalled work.
            _staControl.CreateControl();
            _messageQueue = new ConcurrentQueue<Message>();
            global::Renga.IUI uI = renga_app.UI;
            global::Renga.IUIPanelExtension panelExtensionRight = uI.CreateUIPanelExtension();
            global::Renga.IUIPanelExtension panelExtensionTop = uI.CreateUIPanelExtension();

            // A failed logging setup only shows an information box; startup continues with
            // whatever NLog configuration was already active.
            if (!InitLog())
                uI.ShowMessageBox(global::Renga.MessageIcon.MessageIcon_Info, "Инфо", $"Ошибка чтения файла конфигурации логирования.");

            try
            {
                // The main-window handle is passed as a lambda, so it is read when the guard needs
                // it rather than captured now.
                RengaWindowGuard.Install(() => new IntPtr(renga_app.GetMainWindowHandle()));
            }
            catch (Exception ex) { logger.Warn(ex, "[win-guard] install failed"); }
            // Fire-and-forget: the returned task is discarded and startup does not wait for it.
            _ = PublicOriginFallback.EnsureResolvedAsync();
            // Runs before any ToolAssemblyLoadContext exists. Tool contexts then find these
            // assemblies already in hostAlc instead of loading private copies.
            PreloadSharedDependencies();
            // Prime WebView2 environment while host is idle.
            WebView2PluginEnvironment.PrewarmDefault();
            // Attached before tools load, so shared names that were not preloaded can still be
            // resolved from the host directory.
            RegisterDefaultAlcSharedFallback();
            // The broker gets the UI-thread control and the queue that ProcessMessageQueue drains.
            _broker = new SimpleBroker(_staControl, _messageQueue, "http://localhost:8888/");
            // Both layouts are ensured before LoadConfig reads the settings file through its
            // relative path.
            ToolPackageConventions.EnsureHostSharedSettingsLayout();
            ToolPackageConventions.EnsureSharedModelDataLayout();

            try
            {
                // A missing Experimental section or DebugLogging value counts as false. A load
                // failure leaves the defaults and is logged.
                Configuration<HostSharedSettings>.Instance.LoadConfig(ToolPackageConventions.GetHostSharedSettingsRelativePath(), true);
                var debugLogging = Configuration<HostSharedSettings>.Instance.ConfigObject?.Experimental?.DebugLogging;
                PluginLogLevel.ApplyDebugLogging(debugLogging ?? false);
            }
            catch (Exception ex) { logger.Warn(ex, "Host shared settings load failed"); }
            
            // Запускаем обработку очереди сообщений
            Task.Run(() => ProcessMessageQueue(_cts.Token));

            // Event handlers are attached before the open-project check so a project opened from
            // now on is also seen.
            SubscribeToProjectEvents();
            // A project already open at startup raised ProjectOpened before the subscription, so
            // the journal watcher is started directly here.
            if (renga_app?.Project != null)
            {
                try
                {
                    StartJournalWatcherForCurrentProject();
                }
                catch (Exception ex)
                {
                    logger.Debug(ex, "[NAV-JOURNAL] Initial journal watcher start failed");
                }
            }
            // Seeds the current view state before the timer starts, so the first tick publishes
            // nothing unless the view has changed.
            StartActiveViewMonitoring();
            // Blocks this thread until the async read finishes. The codes must be known before
            // FindLibrary filters plugin files with them.
            _serviceCodes = PluginToolCatalog.ReadServiceCodesAsync().GetAwaiter().GetResult();
            logger.Info("Plugin service claims: {Codes}", _serviceCodes.Count == 0 ? "(none)" : string.Join(", ", _serviceCodes));
            // Moves root-level tool DLLs into tool folders before FindLibrary scans, so moved
            // files load from their new location in this same session.
            EnsureToolLayoutMigration();
            FindLibrary();
            CreatePluginsInstance();
            // Publishes project/opened for a project that was already open, after plugins exist
            // and have subscribed to the broker.
            BootstrapProjectOpenedIfNeeded();
            logger.Info("Плагин ObnobexRenga запущен");

            Application.EnableVisualStyles();

            // Встраиваем логотип в dll через ресурс EmbeddedResource и грузим из временного файла
            // (кросс-платфортно, без зависимости от dll-path плагина)
            var asm = Assembly.GetExecutingAssembly();
            // Extracts the embedded logo to a file path. An empty result leads to the warning
            // below and a button without an icon.
            var logoPath = EmbeddedResourceResolver.TryGetMaterializedFilePath(asm, "logo-2.png");

            var menuAct = uI.CreateAction();
            menuAct.DisplayName = "Зиккурат";
            _menuToolAction = menuAct;
            // The event source is kept in actions; without that reference the Triggered handler
            // would not stay wired.
            var menuEvent = new ActionEventSource(menuAct);
            menuEvent.Triggered += (sender, args) =>
            {
                ShowAssemblyToolMenu();
            };
            actions.Add(menuEvent);

            // The right panel extension also receives per-action buttons from no other place; here
            // it only carries the main menu button.
            panelExtensionRight.AddToolButton(menuAct);
            if (!string.IsNullOrEmpty(logoPath))
                SetMenuButtonIcon(logoPath, MenuButtonIdle);
            else
                logger.Warn("Embedded logo not found: logo-2.png in {Assembly}", asm.GetName().Name);
            // Adds the top extension to the model view. Plugin actions with ModelActionsPanel are
            // added to it in the loop below.
            uI.AddExtensionToActionsPanel(panelExtensionTop, ViewType.ViewType_Model);

            // Добавляем кнопку плагина в ленту
            uI.AddExtensionToPrimaryPanel(panelExtensionRight);

            // Добавляем кнопку плагина в панели действий библиотек
            var viewTypesToAddButton = new[]
            {
                ViewType.ViewType_Level,
                ViewType.ViewType_ProjectExplorer,
                ViewType.ViewType_Properties,
                ViewType.ViewType_Navisworks,
                ViewType.ViewType_BCF,
                ViewType.ViewType_Clash,
                ViewType.ViewType_Rules,
                ViewType.ViewType_Graph,
                ViewType.ViewType_ClassificationTree,
                ViewType.ViewType_Print,
                ViewType.ViewType_Task
            };
            // One panel extension is attached to each listed view type, so the same main button
            // appears in every one of them.
            foreach (var viewType in viewTypesToAddButton)
            {
                uI.AddExtensionToActionsPanel(panelExtensionRight, viewType);
            }
            
            // Two separate context menus are built, each with one node section. The counters
            // decide whether each menu is registered at all.
            var lContextMenu = uI.CreateContextMenu();
            var menuNodeSection1 = lContextMenu.AddNodeItem();
            menuNodeSection1.DisplayName = "OBNOBEX Systems";
            int obnobexContextItems = 0;

            var lContextMenu2 = uI.CreateContextMenu();
            var menuNodeSection2 = lContextMenu2.AddNodeItem();
            menuNodeSection2.DisplayName = "OBNOBEX Systems";
            int toolboxContextItems = 0;

            // Плагины инициализируются отдельно и добавляются как действия
            foreach (var pluginPair in plugins)
            {
                Assembly pluginAssembly = null;
                // Leaves pluginAssembly null when no assembly is recorded for the key. The file
                // name and icon lookups below then stay null.
                pluginAssembliesByFullName.TryGetValue(pluginPair.Key, out pluginAssembly);

                if (pluginPair.Value.Actions != null && pluginPair.Value.Actions.Count > 0)
                {
                    // Actions are ordered by OrderBy, then by Title. This order is also the
                    // insertion order that becomes Seq for custom-menu rows.
                    foreach (var act in pluginPair.Value.Actions.OrderBy(a => a.OrderBy).ThenBy(a => a.Title))
                    {
                        var pluginFileName = pluginAssembly == null ? null : Path.GetFileName(pluginAssembly.Location);
                        string iconPath = null;
                        // Icons are resolved only when the owning assembly is known, because they
                        // are embedded resources of that assembly.
                        if (!string.IsNullOrEmpty(act.IconFileName) && pluginAssembly != null)
                        {
                            iconPath = EmbeddedResourceResolver.TryGetMaterializedFilePath(pluginAssembly, act.IconFileName);
                            if (string.IsNullOrEmpty(iconPath))
                                logger.Warn("Icon not found for action {Title}: {Icon} in {Assembly}", act.Title, act.IconFileName, pluginAssembly.GetName().Name);
                        }

                        // Plugin-menu actions do not become Renga UI actions. They become rows in
                        // the custom drop-down and skip the rest of the loop body.
                        if (act.ActionMenu == ActionRengaMenu.ObnobexPluginMenu)
                        {
                            // A MenuId of 0 means the action inherits its plugin's MenuId. For
                            // example, action 0 with plugin 1 gives 1, which IsObnobexLibraryItem
                            // treats as a library item.
                            var menuId = act.MenuId == 0 ? pluginPair.Value.MenuId : act.MenuId;
                            // The lambda captures the foreach variable act. Each iteration has its
                            // own act, so every row runs its own action.
                            AddMenuRow(pluginFileName, act.Title, menuId, iconPath, () => act.Execute(renga_app));
                            continue;
                        }

                        try
                        {
                            var menuAction = uI.CreateAction();
                            menuAction.DisplayName = act.Title;
                            if (!string.IsNullOrEmpty(iconPath))
                            {
                                var image = uI.CreateImage();
                                // PaintIcon loads the image, assigns it to menuAction, and records
                                // it for retinting when tinting succeeded.
                                PaintIcon(image, iconPath, menuAction);
                            }
                            var actionEventsource = new ActionEventSource(menuAction);
                            actionEventsource.Triggered += (sender, args) =>
                            {
                                act.Execute(renga_app);
                            };
                            actions.Add(actionEventsource);

                            // Only model-panel actions and the two context-menu show cases are
                            // attached. Actions of any other kind are created and wired but not
                            // placed by this switch.
                            switch (act.ActionMenu)
                            {
                                case ActionRengaMenu.ModelActionsPanel:
                                    panelExtensionTop.AddToolButton(menuAction);
                                    break;
                                case ActionRengaMenu.ContextMenu:
                                    switch (act.ActionShowCase)
                                    {
                                        case ActionRengaShowCase.ObjectInModel:
                                            menuNodeSection1.AddActionItem(menuAction);
                                            obnobexContextItems++;
                                            break;
                                        case ActionRengaShowCase.SelectedInExplorer:
                                            menuNodeSection2.AddActionItem(menuAction);
                                            toolboxContextItems++;
                                            break;
                                    }
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure is isolated to this one action. It is logged and reported,
                            // and the loop continues with the next action.
                            logger.Error(ex, "Ошибка инициализации пункта меню ++" + act.Title + "++ библиотеки " + pluginPair.Key);
                            renga_app.UI.ShowMessageBox(global::Renga.MessageIcon.MessageIcon_Error,
                        "Ошибка инициализации пункта меню", $"Ошибка инициализации пункта меню " + act.Title + " библиотеки: " + pluginPair.Key);
                        }

                    }
                    
                }
            }
            // The settings row is added after all plugin rows, and then the display list is built
            // once from every row collected so far.
            RegisterHostUiSettingsActions();
            RebuildAssemblyMenu();
            // Each context menu is registered only if it received an item, each under a fresh
            // GUID.
            if (obnobexContextItems > 0)
                uI.AddContextMenu(Guid.NewGuid(), lContextMenu, ViewType.ViewType_Model, ContextMenuShowCase.ContextMenuShowCase_SingleSelectedItem);
            if (toolboxContextItems > 0)
                uI.AddContextMenu(Guid.NewGuid(), lContextMenu2, ViewType.ViewType_Model, ContextMenuShowCase.ContextMenuShowCase_MultipleSelectedItems);

            // Built after CreatePluginsInstance, so the snapshot lists the versions of the plugin
            // assemblies that actually loaded.
            _versionSnapshot = VersionSnapshot.Build(renga_app, pluginAssembliesByFullName);
            // Must precede PublishLaunchRecord, because the "renga/stat/#" subscription that
            // forwards Launcher/Start to the accumulator is created inside StatCollection.
            StatCollection();
            PublishLaunchRecord();
            try
            {
                HookMenuIconTheme();
                var updSvc = new PluginUpdateService(renga_app, uI, _staControl);
                // Update-service start failures are logged at debug level only and do not affect
                // the result of Initialize.
                updSvc.StartBackgroundCheck();   // initial check + 4 h watch
            }
            catch (Exception ex) { logger.Debug(ex, "PluginUpdateService start failed"); }
            return true;
        }

        /// <summary>Host lifecycle aggregate: versions (launch schema) + network + session (Zig login).</summary>
        private void PublishLaunchRecord()
        {
            // Defaults to "{}". If building the record throws, it becomes an object carrying the
            // exception message and type, so a Start message is still published.
            var payload = "{}";
            try
            {
                var macs = NetworkHelper.GetAllMacAddresses();
                payload = JsonConvert.SerializeObject(
                    _versionSnapshot.ToLaunchRecord(
                        RuntimeInformation.OSDescription,
                        RuntimeInformation.FrameworkDescription,
                        macs,
                        ZigguratDesktopSession.Instance.IsLoggedIn,
                        ZigguratDesktopSession.Instance.LastAuthFlows));
            }
            catch (Exception ex)
            {
                payload = JsonConvert.SerializeObject(new { error = ex.Message, type = ex.GetType().Name });
            }
            // The topic is under "renga/stat/", so StatCollection's subscription turns it into a
            // PluginData entry.
            _broker.Publish(new Message("renga/stat/Launcher/Start/", payload));
        }

        /// <summary>
        /// Maps a menu row to its sort position. A library item from the warehouse DLL is pinned to
        /// slot 3, group 4. An export-DLL title containing "Загруз" uses the catalog key for that
        /// file plus "#Загрузка". Every other row uses the catalog slot for its file name, and a
        /// null file becomes an empty name.
        /// </summary>
        private static (int Slot, int Group) ResolveMainMenuSlot(string assemblyFile, string title, byte menuId)
        {
            var file = Path.GetFileName(assemblyFile ?? "");
            if (file.Equals("RenteVo.Warehouse.dll", StringComparison.OrdinalIgnoreCase) &&
                IsObnobexLibraryItem(title, menuId))
            {
                return (3, 4);
            }
            if (file.Equals("RenteVo.Export.dll", StringComparison.OrdinalIgnoreCase) &&
                title != null &&
                title.IndexOf("Загруз", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return PluginToolCatalog.MenuSlot("RenteVo.Export.dll#Загрузка");
            }
            return PluginToolCatalog.MenuSlot(file);
        }

        /// <summary>
        /// Static entry for code outside this class. Without a live instance the file is loaded
        /// untinted and not tracked, so theme changes will not retint it.
        /// </summary>
        internal static void PaintTrackedIcon(
            global::Renga.IAction action, global::Renga.IImage image, string path)
        {
            if (_live == null)
            {
                image.LoadFromFile(path);
                action.Icon = image;
                return;
            }
            _live.PaintIcon(image, path, action);
        }

        /// <summary>
        /// No-op until Initialize has set _live.
        /// </summary>
        internal static void SetMenuButtonIconFromUpdate(string path)
        {
            _live?.SetMenuButtonIcon(path, MenuButtonUpdate);
        }

        /// <summary>
        /// Only stores the row data; the row appears the next time ShowAssemblyToolMenu builds a
        /// menu.
        /// </summary>
        internal static void SetAssemblyUpdateTool(string title, Action run, string iconPath)
        {
            if (_live == null) return;
            _live._assemblyUpdateTitle = title;
            _live._assemblyUpdateRun = run;
            _live._assemblyUpdateIcon = iconPath;
        }
        
        /// <summary>Icon for host main menu button.</summary>
        private void SetMenuButtonIcon(string path, System.Drawing.Color color)
        {
            // Returns without effect on an empty path or when the UI object is unavailable.
            if (string.IsNullOrEmpty(path) || renga_app?.UI == null) return;
            if (_menuToolAction != null)
            {
                var img = renga_app.UI.CreateImage();
                LoadIcon(img, path, color);
                _menuToolAction.Icon = img;
            }
        }

        /// <summary>
        /// Returns true only when the tinted PNG was used. Callers use that result to decide
        /// whether the action needs retinting on theme changes.
        /// </summary>
        private static bool LoadIcon(global::Renga.IImage image, string path, System.Drawing.Color accent)
        {
            var tinted = MenuIconTint.TryAccentPng(path, accent);
            if (tinted != null)
            {
                image.LoadFromData(tinted, global::Renga.ImageFormat.ImageFormat_PNG);
                return true;
            }
            image.LoadFromFile(path);
            return false;
        }

        /// <summary>
        /// Renga-panel icons are tinted with the light accent. An action is tracked only when
        /// tinting succeeded and an action was given.
        /// </summary>
        private void PaintIcon(global::Renga.IImage image, string path, global::Renga.IAction track)
        {
            if (LoadIcon(image, path, RengaPanelAccent()) && track != null)
                RememberAccent(track, path);
            if (track != null)
                track.Icon = image;
        }

        /// <summary>
        /// Linear search by reference identity. A repeated action has its path replaced rather than
        /// adding a second entry.
        /// </summary>
        private void RememberAccent(global::Renga.IAction action, string path)
        {
            for (var i = 0; i < _accentMenuIcons.Count; i++)
            {
                if (ReferenceEquals(_accentMenuIcons[i].Action, action))
                {
                    _accentMenuIcons[i] = (action, path);
                    return;
                }
            }
            _accentMenuIcons.Add((action, path));
        }

        /// <summary>
        /// Renga's own panels always use the light-theme accent, whatever theme the host UI
        /// resolves to. The custom drop-down uses CurrentMenuAccent instead.
        /// </summary>
        private static System.Drawing.Color RengaPanelAccent() => MenuAccent(dark: false);

        internal static System.Drawing.Color CurrentMenuAccent() =>
            MenuAccent(HostUiThemeCoordinator.IsResolvedDark);

        /// <summary>
        /// Resolves the configured theme for the requested mode. A missing, unparsable or failing
        /// accent falls back to the fixed color below.
        /// </summary>
        private static Color MenuAccent(bool dark)
        {
            try
            {
                var cfg = Configuration<HostSharedSettings>.Instance.ConfigObject;
                var resolved = UiThemePresets.Resolve(cfg?.UiTheme, dark);
                if (TryParseAccent(resolved.Accent, out var color)) return color;
            }
            catch (Exception ex) { logger.Debug(ex, "menu accent resolve failed"); }
            return Color.FromArgb(0x05, 0x58, 0x47);
        }

        /// <summary>
        /// Accepts exactly six hex digits after trimming and removing leading '#'. For "#1A2B3C"
        /// the result is r=26, g=43, b=60. Three- or eight-digit forms, or null, return false with
        /// color left at default.
        /// </summary>
        private static bool TryParseAccent(string hex, out Color color)
        {
            color = default;
            var value = hex?.Trim().TrimStart('#');
            if (value == null || value.Length != 6)
                return false;
            if (!int.TryParse(value.AsSpan(0, 2), System.Globalization.NumberStyles.HexNumber, null, out var r) ||
                !int.TryParse(value.AsSpan(2, 2), System.Globalization.NumberStyles.HexNumber, null, out var g) ||
                !int.TryParse(value.AsSpan(4, 2), System.Globalization.NumberStyles.HexNumber, null, out var b))
                return false;
            color = Color.FromArgb(r, g, b);
            return true;
        }

        private void HookMenuIconTheme()
        {
            if (_menuIconThemeHooked) return;
            _menuIconThemeHooked = true;
            // Detaching is never done here, so the handler stays for the life of the process.
            HostUiThemeCoordinator.Changed += OnMenuThemeChanged;
        }

        /// <summary>
        /// The theme event may arrive on any thread. Work is marshalled to the UI thread and
        /// skipped when the control is gone or has no handle.
        /// </summary>
        private void OnMenuThemeChanged(object sender, EventArgs e)
        {
            try
            {
                if (_staControl == null || _staControl.IsDisposed || !_staControl.IsHandleCreated)
                    return;
                if (_staControl.InvokeRequired)
                    _staControl.BeginInvoke(new Action(RetintMenuIcons));
                else
                    RetintMenuIcons();
            }
            catch (Exception ex) { logger.Debug(ex, "menu icon retint schedule failed"); }
        }

        /// <summary>
        /// Retints every tracked action from its original path. An entry whose tint fails now is
        /// skipped and keeps its current icon.
        /// </summary>
        private void RetintMenuIcons()
        {
            var accent = RengaPanelAccent();
            var ui = renga_app?.UI;
            if (ui == null) return;
            foreach (var (action, path) in _accentMenuIcons)
            {
                try
                {
                    var tinted = MenuIconTint.TryAccentPng(path, accent);
                    if (tinted == null) continue;
                    var img = ui.CreateImage();
                    img.LoadFromData(tinted, global::Renga.ImageFormat.ImageFormat_PNG);
                    action.Icon = img;
                }
                catch (Exception ex) { logger.Debug(ex, "menu icon retint failed for {Path}", path); }
            }
        }
        /// <summary>
        /// The settings icon falls back through two logo resources. Slot 1000 sorts this row after
        /// every row with a smaller slot, and its null AssemblyFile is passed to AllowAction at
        /// display time.
        /// </summary>
        private void RegisterHostUiSettingsActions()
        {
            var hostAsm = Assembly.GetExecutingAssembly();
            var settingsIcon = EmbeddedResourceResolver.TryGetMaterializedFilePath(hostAsm, "Settings.png")
                ?? EmbeddedResourceResolver.TryGetMaterializedFilePath(hostAsm, "logo-2.png")
                ?? EmbeddedResourceResolver.TryGetMaterializedFilePath(hostAsm, "logo-1.png");
            _menuRows.Add((1000, 0, _menuSeq++, "Настройки", () => OpenHostSettingsWindow(), settingsIcon, null));
        }

        /// <summary>
        /// Computes the slot and group from file, title and menu id, and stamps the next sequence
        /// number so insertion order breaks ties.
        /// </summary>
        private void AddMenuRow(
            string assemblyFile,
            string title,
            byte menuId,
            string iconPath,
            Action run)
        {
            var slot = ResolveMainMenuSlot(assemblyFile, title, menuId);
            _menuRows.Add((slot.Slot, slot.Group, _menuSeq++, title, run, iconPath, assemblyFile));
        }

        /// <summary>
        /// Menu id 1, or a title containing "Библиотека" in any case, marks a library item.
        /// </summary>
        private static bool IsObnobexLibraryItem(string title, byte menuId)
        {
            if (menuId == 1)
                return true;
            return title != null &&
                   title.IndexOf("Библиотека", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Finds the screen rectangle of the toolbar button under the cursor. It first asks the
        /// accessibility object at the point, then walks real child windows under the pointer, up
        /// to 8 levels deep. Only rectangles up to 140 px in both sizes count as a button. A
        /// default result, with Found false, means nothing fitting was found.
        /// </summary>
        private static MenuButtonBounds MeasureMenuButton()
        {
            if (!GetCursorPos(out var pointer))
                return default;

            var hwnd = WindowFromPoint(pointer);
            var buttonRect = default(NativeRect);
            var hasRect = false;
            var custom = false;

            try
            {
                if (AccessibleObjectFromPoint(pointer, out var acc, out var child) == 0 &&
                    acc != null)
                {
                    // A null child is passed as 0, which in accessibility calls means the object
                    // itself rather than a sub-element.
                    acc.accLocation(out var left, out var top, out var width, out var height, child ?? 0);
                    // An accessible rectangle between 8 and 140 px on both sides is accepted as
                    // the button; the window walk below is then skipped.
                    if (width >= 8 && width <= 140 && height >= 8 && height <= 140)
                    {
                        buttonRect = new NativeRect
                        {
                            Left = left,
                            Top = top,
                            Right = left + width,
                            Bottom = top + height
                        };
                        hasRect = true;
                        custom = true;
                    }
                }
            }
            catch
            {
            }

            // Accessibility errors are ignored and fall through to this walk. It stops at the
            // first window no larger than 140 px, or when no deeper child exists.
            for (var depth = 0; depth < 8 && hwnd != IntPtr.Zero && !custom; depth++)
            {
                if (!GetWindowRect(hwnd, out var rect))
                    break;

                buttonRect = rect;
                hasRect = true;
                var width = rect.Right - rect.Left;
                var height = rect.Bottom - rect.Top;
                if (width > 0 && width <= 140 && height > 0 && height <= 140)
                    break;

                var point = pointer;
                if (!ScreenToClient(hwnd, ref point))
                    break;

                var child = RealChildWindowFromPoint(hwnd, point);
                if (child == IntPtr.Zero || child == hwnd)
                    break;
                hwnd = child;
            }

            // The last rectangle seen may still be too large when the walk ended early, so it is
            // checked again before being reported.
            if (!hasRect)
                return default;

            var buttonWidth = buttonRect.Right - buttonRect.Left;
            var buttonHeight = buttonRect.Bottom - buttonRect.Top;
            if (buttonWidth <= 0 || buttonHeight <= 0 || buttonWidth > 140 || buttonHeight > 140)
                return default;

            return new MenuButtonBounds
            {
                Left = buttonRect.Left,
                Top = buttonRect.Top,
                Right = buttonRect.Right,
                Bottom = buttonRect.Bottom,
                Found = true
            };
        }

        /// <summary>
        /// Places the menu under the button, offset by a gap that grows with button width. Example:
        /// left 100, bottom 40, width 64 gives a gap of 8 and an origin of (100, 48). Overflow to
        /// the right shifts the menu left, but not past the work area. Overflow below flips it
        /// above the button. Without a button it opens just below the cursor.
        /// </summary>
        private static Point MenuOriginUnderIcon(ToolStripDropDown menu, MenuButtonBounds button)
        {
            var cursor = Cursor.Position;
            var origin = new Point(cursor.X, cursor.Y + MenuBelowIconGap);
            if (!button.Found)
                return origin;

            // MenuWithoutShadow overrides GetPreferredSize, so this size comes from its own row
            // metrics.
            var size = menu.GetPreferredSize(Size.Empty);
            var left = button.Left;
            var top = button.Bottom + MenuGapForButton(button.Width);
            var work = Screen.FromPoint(new Point(left, top)).WorkingArea;
            if (size.Width > 0 && left + size.Width > work.Right)
                left = Math.Max(work.Left, work.Right - size.Width);
            if (size.Height > 0 && top + size.Height > work.Bottom)
                top = Math.Max(work.Top, button.Top - MenuGapForButton(button.Width) - size.Height);
            return new Point(left, top);
        }
        /// <summary>
        /// Any failure or value below 96 yields 96, so callers never scale below 100 percent.
        /// </summary>
        private static int DpiOf(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return 96;
            try { var d = GetDpiForWindow(hwnd); if (d >= 96) return (int)d; } catch { }
            return 96;
        }

        /// <summary>
        /// These are the documented DPI_AWARENESS_CONTEXT handle values for the system-aware,
        /// per-monitor and per-monitor-v2 modes.
        /// </summary>
        private static readonly IntPtr DpiCtxSystemAware = new IntPtr(-2);
        private static readonly IntPtr DpiCtxPerMonitor = new IntPtr(-3);
        private static readonly IntPtr DpiCtxPerMonitorV2 = new IntPtr(-4);

        [DllImport("user32.dll")] private static extern IntPtr GetThreadDpiAwarenessContext();
        [DllImport("user32.dll")] private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr dpiContext);
        [DllImport("user32.dll")] private static extern bool AreDpiAwarenessContextsEqual(IntPtr a, IntPtr b);
        [DllImport("user32.dll")] private static extern uint GetDpiForSystem();
        [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(NativePoint pt, uint flags);
        [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);

        /// <summary>
        /// A zero context or an API failure returns false rather than throwing.
        /// </summary>
        private static bool DpiCtxIs(IntPtr ctx, IntPtr kind)
        {
            try { return ctx != IntPtr.Zero && AreDpiAwarenessContextsEqual(ctx, kind); }
            catch { return false; }
        }

        private static IntPtr CurrentDpiContext()
        {
            try { return GetThreadDpiAwarenessContext(); } catch { return IntPtr.Zero; }
        }

        /// <summary>
        /// Both per-monitor versions count, so the thread is switched only when it is in neither
        /// mode.
        /// </summary>
        private static bool IsPerMonitorContext(IntPtr ctx) =>
            DpiCtxIs(ctx, DpiCtxPerMonitorV2) || DpiCtxIs(ctx, DpiCtxPerMonitor);

        /// <summary>
        /// Reads the effective DPI of the monitor nearest the point. A failed call or a value below
        /// 96 returns 96.
        /// </summary>
        private static int MonitorDpiAt(Point pt)
        {
            try
            {
                var mon = MonitorFromPoint(new NativePoint { X = pt.X, Y = pt.Y }, 2 /*MONITOR_DEFAULTTONEAREST*/);
                if (mon != IntPtr.Zero && GetDpiForMonitor(mon, 0 /*EFFECTIVE*/, out _, out var dy) == 0 && dy >= 96)
                    return (int)dy;
            }
            catch { }
            return 96;
        }

        /// <summary>Per-monitor context: DPI of the monitor under the popup; system-aware: system DPI; otherwise 96.</summary>
        private static int MenuDpiFor(Point pt, IntPtr ctx)
        {
            if (IsPerMonitorContext(ctx)) return MonitorDpiAt(pt);
            if (DpiCtxIs(ctx, DpiCtxSystemAware))
            {
                // System-aware threads use the system DPI, clamped to at least 96.
                try { var s = (int)GetDpiForSystem(); return s >= 96 ? s : 96; } catch { }
            }
            return 96;
        }

        /// <summary>
        /// Scales the base gap by button size relative to 32 px, with the base as a floor. A 48 px
        /// button gives 48*4/32 = 6, and a 24 px button gives 4.
        /// </summary>
        private static int MenuGapForButton(int buttonPx) =>
            Math.Max(MenuBelowIconGap, buttonPx * MenuBelowIconGap / 32);

        private static int MeasureMenuText(string text, Font font)
        {
            if (string.IsNullOrEmpty(text) || font == null)
                return 0;
            // The unbounded size keeps the text on one line, so the width is the full single-line
            // width.
            return TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue), MenuTextFlags).Width;
        }

        /// <summary>
        /// An explicit display string wins over converting the Keys value. A hidden shortcut,
        /// Keys.None or a conversion error returns null.
        /// </summary>
        private static string MenuShortcutText(ToolStripMenuItem item)
        {
            if (item == null || !item.ShowShortcutKeys)
                return null;
            if (!string.IsNullOrEmpty(item.ShortcutKeyDisplayString))
                return item.ShortcutKeyDisplayString;
            if (item.ShortcutKeys == Keys.None)
                return null;
            try
            {
                return TypeDescriptor.GetConverter(typeof(Keys)).ConvertToString(item.ShortcutKeys);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Draws the source into a px-by-px transparent bitmap, scaled to fit and centered. A 32x16
        /// source at px 16 scales by 0.5 to 16x8 and is drawn at y=4. TileFlipXY makes edge
        /// sampling mirror the image instead of blending in outside pixels.
        /// </summary>
        private static Bitmap ScaleMenuIcon(Image source, int px)
        {
            var bitmap = new Bitmap(px, px, PixelFormat.Format32bppPArgb);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Transparent);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                var sourceWidth = Math.Max(1, source.Width);
                var sourceHeight = Math.Max(1, source.Height);
                var scale = Math.Min((float)px / sourceWidth, (float)px / sourceHeight);
                var width = Math.Max(1, (int)Math.Round(sourceWidth * scale));
                var height = Math.Max(1, (int)Math.Round(sourceHeight * scale));
                using (var attributes = new ImageAttributes())
                {
                    attributes.SetWrapMode(WrapMode.TileFlipXY);
                    graphics.DrawImage(
                        source,
                        new Rectangle((px - width) / 2, (px - height) / 2, width, height),
                        0, 0, source.Width, source.Height,
                        GraphicsUnit.Pixel,
                        attributes);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Builds all menu colors from the resolved theme. Each unparsable color falls back to its
        /// system color, and any exception returns the full system-color palette. Hover is the
        /// accent at alpha 40.
        /// </summary>
        private static MenuPalette CurrentMenuPalette()
        {
            Color Parse(string hex, Color fallback) => TryParseAccent(hex, out var parsed) ? parsed : fallback;

            try
            {
                var dark = HostUiThemeCoordinator.IsResolvedDark;
                var colors = UiThemePresets.Resolve(Configuration<HostSharedSettings>.Instance.ConfigObject?.UiTheme, dark);
                var surfaces = UiThemePresets.Surfaces(colors, dark);
                var accent = Parse(colors.Accent, Color.FromArgb(0x05, 0x58, 0x47));
                return new MenuPalette
                {
                    Bg = Parse(colors.Bg, SystemColors.Window),
                    Panel = Parse(surfaces.Panel, SystemColors.Control),
                    Text = Parse(surfaces.Text, SystemColors.ControlText),
                    Border = Parse(surfaces.Border, SystemColors.ControlDark),
                    Divider = Parse(surfaces.Divider, SystemColors.ControlDark),
                    Hover = Color.FromArgb(40, accent)
                };
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "menu palette failed");
                return new MenuPalette
                {
                    Bg = SystemColors.Window,
                    Panel = SystemColors.Control,
                    Text = SystemColors.ControlText,
                    Border = SystemColors.ControlDark,
                    Divider = SystemColors.ControlDark,
                    Hover = Color.FromArgb(40, 0x05, 0x58, 0x47)
                };
            }
        }

        /// <summary>
        /// Returns a tinted bitmap, or the plain file when tinting yields nothing, or null on an
        /// empty path or any failure. The decoded image is copied into a new Bitmap so the memory
        /// stream can be disposed.
        /// </summary>
        private static Image AssemblyMenuImage(string path, bool forceAccent = false)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            try
            {
                var tinted = MenuIconTint.TryAccentPng(path, CurrentMenuAccent(), forceAccent);
                if (tinted != null)
                {
                    using (var stream = new MemoryStream(tinted))
                    using (var decoded = Image.FromStream(stream))
                        return new Bitmap(decoded);
                }
                return Image.FromFile(path);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Example: rows in slots 1, 1 and 3 give A, B, a null marker, and C. Rows without Run are
        /// dropped before they can change lastSlot, and no marker precedes the first row.
        /// </summary>
        private void RebuildAssemblyMenu()
        {
            _assemblyTools.Clear();
            var hasItems = false;
            var lastSlot = -1;
            foreach (var row in _menuRows.OrderBy(r => r.Slot).ThenBy(r => r.Group).ThenBy(r => r.Seq))
            {
                if (row.Run == null)
                    continue;
                if (hasItems && row.Slot != lastSlot)
                    _assemblyTools.Add((null, null, null, null));
                _assemblyTools.Add((row.Title, row.Run, row.IconPath, row.AssemblyFile));
                lastSlot = row.Slot;
                hasItems = true;
            }
        }

        /// <summary>
        /// Loads plugins enabled after startup without a restart. A file whose name is already
        /// loaded, or that ShouldLoad rejects, is skipped. Only plugin-menu actions become rows
        /// here. Returns the number of rows added, and zero tells the caller to skip the rebuild.
        /// </summary>
        private int AdoptEnabledPlugins()
        {
            var hostDir = Path.GetDirectoryName(fullPathAsembly);
            var pluginFiles = PluginToolCatalog.ListPluginFiles(hostDir);
            var disabled = Configuration<HostSharedSettings>.Instance.ConfigObject?.DisabledPlugins;
            var loadedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var loadedAssembly in pluginAssembliesByFullName.Values)
            {
                var loadedName = Path.GetFileName(loadedAssembly.Location);
                if (!string.IsNullOrEmpty(loadedName))
                    loadedFiles.Add(loadedName);
            }

            var added = 0;
            foreach (var pluginFile in pluginFiles)
            {
                var fileName = Path.GetFileName(pluginFile);
                if (loadedFiles.Contains(fileName) || !PluginToolCatalog.ShouldLoad(fileName, _serviceCodes, disabled))
                    continue;

                Assembly pluginAssembly;
                try
                {
                    // Each new file gets its own collectible context named after its folder, as in
                    // FindLibrary.
                    var loadContext = new ToolAssemblyLoadContext(Path.GetDirectoryName(pluginFile) ?? hostDir);
                    pluginLoadContexts.Add(loadContext);
                    pluginAssembly = loadContext.LoadFromAssemblyPath(pluginFile);
                    assemblies.Add(pluginAssembly);
                    loadedFiles.Add(fileName);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Failed to load enabled plugin {PluginFile}", pluginFile);
                    continue;
                }

                IRengaPlugin plugin = null;
                // The first exported type that constructs with the Renga application wins. A type
                // whose construction or registration fails is logged and the next type is tried.
                foreach (var exportedType in pluginAssembly.GetExportedTypes())
                {
                    if (!typeof(IRengaPlugin).IsAssignableFrom(exportedType))
                        continue;
                    try
                    {
                        plugin = (IRengaPlugin)Activator.CreateInstance(exportedType, renga_app);
                        plugins.Add(pluginAssembly.FullName, plugin);
                        pluginAssembliesByFullName[pluginAssembly.FullName] = pluginAssembly;
                        (plugin as IBrokerClient)?.InitBrokerClient(_broker);
                        break;
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Plugin instance creation failed: {PluginType}", exportedType?.FullName);
                    }
                }

                // A file with no constructible plugin, or a plugin without actions, adds nothing,
                // but its assembly stays recorded as loaded.
                if (plugin?.Actions == null)
                    continue;

                foreach (var act in plugin.Actions.OrderBy(a => a.OrderBy).ThenBy(a => a.Title))
                {
                    if (act.ActionMenu != ActionRengaMenu.ObnobexPluginMenu)
                        continue;
                    string iconPath = null;
                    if (!string.IsNullOrEmpty(act.IconFileName))
                        iconPath = EmbeddedResourceResolver.TryGetMaterializedFilePath(pluginAssembly, act.IconFileName);
                    var menuId = act.MenuId == 0 ? plugin.MenuId : act.MenuId;
                    AddMenuRow(fileName, act.Title, menuId, iconPath, () => act.Execute(renga_app));
                    added++;
                }
            }
            return added;
        }

        /// <summary>
        /// Adopts newly enabled plugins, then builds a fresh menu scaled for the monitor under the
        /// button. The thread is switched to per-monitor-v2 awareness only for this call. The
        /// finally block restores the previous context only when the switch returned one.
        /// </summary>
        private void ShowAssemblyToolMenu()
        {
            if (AdoptEnabledPlugins() > 0)
                RebuildAssemblyMenu();
            if (_assemblyTools.Count == 0)
                return;

            var previousDpiContext = IntPtr.Zero;
            try
            {
                var dpiContext = CurrentDpiContext();
                if (!IsPerMonitorContext(dpiContext))
                {
                    try { previousDpiContext = SetThreadDpiAwarenessContext(DpiCtxPerMonitorV2); }
                    catch { previousDpiContext = IntPtr.Zero; }
                    dpiContext = CurrentDpiContext();
                }

                var button = MeasureMenuButton();
                // DPI is sampled at the button's lower-left corner, or at the cursor when no
                // button was found.
                var dpi = MenuDpiFor(button.Found ? new Point(button.Left, button.Bottom) : Cursor.Position, dpiContext);

                var previousMenu = _openAssemblyMenu;
                _openAssemblyMenu = null;
                // A menu that is still visible is left alone; only a hidden one is disposed here.
                if (previousMenu != null && !previousMenu.Visible)
                {
                    try { previousMenu.Dispose(); }
                    catch (Exception ex) { logger.Debug(ex, "menu dispose failed"); }
                }

                var menu = new MenuWithoutShadow(dpi);
                _openAssemblyMenu = menu;
                // Read at display time, so changes to the disabled list filter rows without a
                // restart.
                var disabled = Configuration<HostSharedSettings>.Instance.ConfigObject?.DisabledPlugins;
                var pendingSeparator = false;
                var shown = 0;
                foreach (var item in _assemblyTools)
                {
                    if (item.Run == null)
                    {
                        // A boundary only arms a separator if some row has been shown. Leading
                        // separators are avoided, and several boundaries in a row collapse into
                        // one.
                        pendingSeparator = shown > 0;
                        continue;
                    }
                    // Rows are filtered at display time. Filtered rows also do not consume an
                    // armed separator, which stays pending for the next shown row.
                    if (!PluginToolCatalog.AllowAction(item.AssemblyFile, item.Title, _serviceCodes, disabled))
                        continue;

                    if (pendingSeparator)
                    {
                        menu.Items.Add(new ToolStripSeparator());
                        pendingSeparator = false;
                    }
                    shown++;
                    // Copied to a local so the click handler runs this row's delegate.
                    var run = item.Run;
                    var row = new MenuRow(item.Title, AssemblyMenuImage(item.IconPath));
                    row.Click += (sender, args) =>
                    {
                        try
                        {
                            run();
                        }
                        catch (Exception ex)
                        {
                            logger.Warn(ex, "Assembly tool {Title} failed", item.Title);
                        }
                    };
                    menu.Items.Add(row);
                }

                // The update row is appended last with a forced accent tint, without a separator
                // before it.
                if (!string.IsNullOrEmpty(_assemblyUpdateTitle) && _assemblyUpdateRun != null)
                {
                    var updateRun = _assemblyUpdateRun;
                    var updateRow = new MenuRow(_assemblyUpdateTitle, AssemblyMenuImage(_assemblyUpdateIcon, forceAccent: true));
                    updateRow.Click += (sender, args) =>
                    {
                        try
                        {
                            updateRun();
                        }
                        catch (Exception ex)
                        {
                            logger.Warn(ex, "Assembly update tool failed");
                        }
                    };
                    menu.Items.Add(updateRow);
                }

                // Applied after all items are added, so the content width accounts for every row's
                // text before the position is computed.
                menu.ApplyMetrics();
                menu.Show(MenuOriginUnderIcon(menu, button));
            }
            finally
            {
                if (previousDpiContext != IntPtr.Zero)
                {
                    try { SetThreadDpiAwarenessContext(previousDpiContext); } catch { }
                }
            }
        }

        /// <summary>
        /// Opens a single settings window owned by the Renga main window. Any failure is logged and
        /// shown in a message box, and a failing box is ignored.
        /// </summary>
        private void OpenHostSettingsWindow()
        {
            try
            {
                var mainWnd = renga_app.GetMainWindowHandle();
                HostSettingsWeb.ShowSingleton(
                    Configuration<HostSharedSettings>.Instance,
                    _broker,
                    new IntPtr(mainWnd),
                    renga_app);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "OpenHostSettingsWindow failed");
                try
                {
                    renga_app.UI.ShowMessageBox(
                        MessageIcon.MessageIcon_Error,
                        "Настройки",
                        "Не удалось открыть настройки: " + ex.Message);
                }
                catch { }
            }
        }
        /// <summary>
        /// Runs on a pool thread until _cts is cancelled. It processes at most one message per 50
        /// ms pause, so a burst is worked off at about 20 messages per second. The cast means the
        /// broker must be a SimpleBroker.
        /// </summary>
        private void ProcessMessageQueue(CancellationToken cancellationToken)
        {
            logger.Info($"ProcessMessageQueue in Thread: {Thread.CurrentThread.ManagedThreadId}");
            while (!cancellationToken.IsCancellationRequested)
            {
                if (_messageQueue.TryDequeue(out var message))
                {
                    ((SimpleBroker)_broker).ProcessMessage(message);
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Loads the listed WebView2 assemblies from the host directory into hostAlc. A missing
        /// file or failed load is logged and the next file is tried.
        /// </summary>
        private void PreloadSharedDependencies()
        {
            var sharedAssemblyNames = new[]
            {
                "Microsoft.Web.WebView2.Core.dll",
                "Microsoft.Web.WebView2.WinForms.dll",
                "Microsoft.Web.WebView2.Wpf.dll"
            };
            logger.Info(
                "Preloading shared deps into host ALC '{Alc}'",
                hostAlc.Name ?? "<default>");
            foreach (var fileName in sharedAssemblyNames)
            {
                var path = Path.Combine(dir, fileName);
                if (!File.Exists(path))
                {
                    logger.Warn("Shared dependency missing in host dir: {Path}", path);
                    continue;
                }
                try
                {
                    var asm = hostAlc.LoadFromAssemblyPath(path);
                    logger.Info(
                        "Preloaded {Name} {Version} into host ALC",
                        asm.GetName().Name, asm.GetName().Version);
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Failed to preload shared dependency: {File}", fileName);
                }
            }
        }

        /// <summary>
        /// Fallback resolver for any shared assembly still missing after <see cref="PreloadSharedDependencies"/>.
        /// </summary>
        private void RegisterDefaultAlcSharedFallback()
        {
            // The Resolving event runs only after the context could not find the assembly itself.
            // Names outside the shared set, or files absent from the host directory, return null.
            hostAlc.Resolving += (context, requestedName) =>
            {
                if (!IsSharedDependencyName(requestedName)) return null;
                var candidate = Path.Combine(dir, requestedName.Name + ".dll");
                if (!File.Exists(candidate)) return null;
                try
                {
                    // Ensure version byte-identity with the host contract — if the host version
                    // differs, fail closed (let CLR raise FileNotFound) rather than mix builds.
                    var requestedVer = requestedName.Version;
                    var foundVer = AssemblyName.GetAssemblyName(candidate)?.Version;
                    // A version check is made only when both versions are known, so a request
                    // without a version accepts any file.
                    if (requestedVer != null && foundVer != null && foundVer != requestedVer)
                    {
                        logger.Warn(
                            "Host ALC fallback: version mismatch for {Name}: requested {Requested}, host has {Found}",
                            requestedName.Name, requestedVer, foundVer);
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    logger.Debug(ex, "Host ALC fallback metadata read failed: {Path}", candidate);
                    return null;
                }
                try
                {
                    var loaded = context.LoadFromAssemblyPath(candidate);
                    logger.Info(
                        "Host ALC fallback loaded {Name} {Version} from host dir",
                        loaded.GetName().Name, loaded.GetName().Version);
                    return loaded;
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Host ALC fallback LoadFromAssemblyPath failed: {Path}", candidate);
                    return null;
                }
            };
        }

        /// <summary>
        /// Shared means the listed library prefixes, an ordinal "Renga" prefix, the exact names
        /// Interop.Renga, NLog or Newtonsoft.Json, or any WebView2 assembly. The "Renga" prefix is
        /// case-sensitive, while the exact names ignore case.
        /// </summary>
        private static bool IsSharedDependencyName(AssemblyName assemblyName)
        {
            var simpleName = assemblyName?.Name;
            if (string.IsNullOrWhiteSpace(simpleName)) return false;
            return simpleName.StartsWith("Velveren.", StringComparison.Ordinal)
                || simpleName.StartsWith("Renga", StringComparison.Ordinal)
                || string.Equals(simpleName, "Interop.Renga", StringComparison.OrdinalIgnoreCase)
                || string.Equals(simpleName, "NLog", StringComparison.OrdinalIgnoreCase)
                || string.Equals(simpleName, "Newtonsoft.Json", StringComparison.OrdinalIgnoreCase)
                || simpleName.StartsWith("Microsoft.Web.WebView2", StringComparison.OrdinalIgnoreCase);
        }

        //Находим библиотеки
        private void FindLibrary()
        {
            // Each allowed plugin file gets its own collectible context rooted at its folder. A
            // failed load is logged, and the file is simply absent from assemblies.
            var hostDir = Path.GetDirectoryName(fullPathAsembly);
            var pluginFiles = PluginToolCatalog.ListPluginFiles(hostDir);
            var disabled = Configuration<HostSharedSettings>.Instance.ConfigObject?.DisabledPlugins;

            foreach (var pluginFile in pluginFiles)
            {
                if (!PluginToolCatalog.ShouldLoad(Path.GetFileName(pluginFile), _serviceCodes, disabled))
                {
                    logger.Info("Plugin skipped: {PluginFile}", pluginFile);
                    continue;
                }
                try
                {
                    var loadContext = new ToolAssemblyLoadContext(Path.GetDirectoryName(pluginFile) ?? hostDir);
                    pluginLoadContexts.Add(loadContext);
                    var PluginAssebly = loadContext.LoadFromAssemblyPath(pluginFile);
                    assemblies.Add(PluginAssebly);
                    logger.Info("Plugin assembly loaded: {PluginFile}", pluginFile);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Failed to load plugin assembly {PluginFile}", pluginFile);
                }
            }
        }

        /// <summary>
        /// Moves root-level plugin DLLs, other than the host DLL, into tool folders named by the
        /// last dot segment of the file name. The copy is made only when the target is missing, and
        /// the root file is deleted either way. Exclusive dependencies are then relocated and the
        /// shared UI is synced. Any failure aborts the rest and is logged.
        /// </summary>
        private void EnsureToolLayoutMigration()
        {
            try
            {
                var rootPath = Path.GetDirectoryName(fullPathAsembly) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
                    return;

                // The host dll itself is excluded. For example, "RenteVo.Export.dll" moves
                // to the tool folder for "Export".
                var legacyPluginFiles = Directory.GetFiles(rootPath, "RenteVo.*.dll", SearchOption.TopDirectoryOnly)
                    .Where(file => !string.Equals(Path.GetFileName(file), "RenteVo.Renga.dll", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                foreach (var sourcePath in legacyPluginFiles)
                {
                    // The stem is the last dot-separated segment, so a name with more segments
                    // still maps to its final one.
                    var stem = Path.GetFileNameWithoutExtension(sourcePath).Split('.').LastOrDefault();
                    if (string.IsNullOrWhiteSpace(stem))
                        continue;

                    var toolDir = Path.Combine(rootPath, ToolPackageConventions.GetToolDirectoryRelativePath(stem));
                    Directory.CreateDirectory(toolDir);
                    var targetPath = Path.Combine(toolDir, Path.GetFileName(sourcePath));
                    if (!File.Exists(targetPath))
                    {
                        File.Copy(sourcePath, targetPath);
                        logger.Info("Plugin migrated to tool folder: {Source} -> {Target}", sourcePath, targetPath);
                    }
                    // A delete failure leaves the root copy in place. That file is found again and
                    // retried at the next start.
                    try { File.Delete(sourcePath); }
                    catch (Exception ex) { logger.Warn(ex, "Failed to delete legacy root plugin dll: {Source}", sourcePath); }
                    ToolPackageConventions.EnsureToolConfigLayout(stem);
                }

                // Переносим exclusive-зависимости инструментов из корня host в папки инструментов.
                RelocateOrphanedToolExclusiveDependencies(rootPath);

                SyncHostUiToToolFolders(rootPath);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Tool layout migration failed");
            }
        }

        /// <summary>
        /// Переносит exclusive-зависимости, оставшиеся в корне host, в папку инструмента
        /// (копия в папку инструмента, затем удаление из корня).
        /// </summary>
        private void RelocateOrphanedToolExclusiveDependencies(string hostDir)
        {
            // Each pair names a root-level file and the tool folder that owns it. A pair is
            // handled only when that tool folder already exists.
            var pairs = new (string File, string Tool)[]
            {
                ("Clipper2Lib.dll", "Generator"),
            };
            foreach (var (depFile, tool) in pairs)
            {
                var depPath = Path.Combine(hostDir, depFile);
                if (!File.Exists(depPath))
                    continue;
                var toolDir = Path.Combine(hostDir, ToolPackageConventions.GetToolDirectoryRelativePath(tool));
                if (!Directory.Exists(toolDir))
                    continue;
                var target = Path.Combine(toolDir, depFile);
                try
                {
                    Directory.CreateDirectory(toolDir);
                    if (!File.Exists(target))
                    {
                        File.Copy(depPath, target);
                        logger.Info("Exclusive tool dependency relocated: {Source} -> {Target}", depPath, target);
                    }
                    try { File.Delete(depPath); }
                    catch (Exception ex) { logger.Warn(ex, "Failed to delete orphaned exclusive dep from host root: {Source}", depPath); }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Failed to relocate exclusive tool dependency {File} to {Tool}", depFile, tool);
                }
            }
        }

        /// <summary>
        /// Copies the host UI folder into each tool folder that contains a plugin DLL. It copies to
        /// a temporary folder first, then replaces the old UI with it, so a failed copy leaves the
        /// existing UI in place.
        /// </summary>
        private void SyncHostUiToToolFolders(string hostDir)
        {
            var uiSrc = Path.Combine(hostDir, "UI");
            if (!Directory.Exists(uiSrc))
                return;

            var toolsRoot = Path.Combine(hostDir, "tools");
            if (!Directory.Exists(toolsRoot))
                return;

            foreach (var toolDir in Directory.GetDirectories(toolsRoot))
            {
                // Sync UI into tool folders with plugin dlls.
                var pluginFiles = Directory.GetFiles(toolDir, "RenteVo.*.dll", SearchOption.TopDirectoryOnly);
                if (pluginFiles.Length == 0)
                    continue;

                var uiDst = Path.Combine(toolDir, "UI");
                if (!ShouldSyncUiFolder(uiSrc, uiDst))
                    continue;
                var tempDst = uiDst + ".tmp-" + Guid.NewGuid().ToString("N");
                try
                {
                    CopyDirectoryRecursive(uiSrc, tempDst);
                    if (Directory.Exists(uiDst))
                        Directory.Delete(uiDst, recursive: true);
                    Directory.Move(tempDst, uiDst);
                    logger.Info("Plugin UI synced to tool folder: {Target}", uiDst);
                }
                catch (Exception ex)
                {
                    // Keep existing tool UI if sync fails; next host start retries update.
                    logger.Warn(ex, "Failed to sync UI folder to {UiDst}", uiDst);
                    try { if (Directory.Exists(tempDst)) Directory.Delete(tempDst, recursive: true); }
                    catch (Exception cleanupEx) { logger.Debug(cleanupEx, "Failed to remove temporary UI folder {TempDst}", tempDst); }
                }
            }
        }

        /// <summary>Sync UI when tool UI folder is missing or its webform.js is missing or older.</summary>
        private static bool ShouldSyncUiFolder(string uiSrc, string uiDst)
        {
            // A missing target always syncs. When the source has no webform.js, an existing target
            // is never replaced. Otherwise the newer write time of the source file decides.
            if (!Directory.Exists(uiDst))
                return true;

            var webformSrc = Path.Combine(uiSrc, "js", "webform.js");
            var webformDst = Path.Combine(uiDst, "js", "webform.js");
            if (!File.Exists(webformSrc))
                return false;
            if (!File.Exists(webformDst))
                return true;

            return File.GetLastWriteTimeUtc(webformSrc) > File.GetLastWriteTimeUtc(webformDst);
        }

        /// <summary>
        /// Recurses through every subfolder and overwrites existing files of the same name.
        /// </summary>
        private static void CopyDirectoryRecursive(string sourceDir, string destDir)
        {
            Directory.CreateDirectory(destDir);

            foreach (var filePath in Directory.EnumerateFiles(sourceDir))
            {
                var fileName = Path.GetFileName(filePath);
                File.Copy(filePath, Path.Combine(destDir, fileName), overwrite: true);
            }

            foreach (var subDir in Directory.EnumerateDirectories(sourceDir))
            {
                var dirName = Path.GetFileName(subDir);
                CopyDirectoryRecursive(subDir, Path.Combine(destDir, dirName));
            }
        }

        /// <summary>Проект уже открыт в Renga до Initialize — ProjectOpened мог не сработать.</summary>
        private void BootstrapProjectOpenedIfNeeded()
        {
            if (renga_app?.Project == null)
                return;
            try
            {
                // Lifecycle seam owns accessor grace (2.5s after open / 0.5s after close).
                RengaComLifecycleGuard.NotifyOpened();
                // Publishes the same topic as the ProjectOpened handler, with an empty filePath.
                var payload = JsonConvert.SerializeObject(new { filePath = string.Empty });
                _broker.Publish(new Message("renga/event/project/opened", payload));
                QueueActiveViewCheck();
                logger.Info("Bootstrap project/opened published (project already open at plugin init)");

            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Bootstrap project/opened failed");
            }
        }

        /// <summary>
        /// Instantiates every exported IRengaPlugin type, each through a constructor that takes the
        /// Renga application. A constructor or registration failure is logged and shown in an error
        /// box. Plugins that implement IBrokerClient receive the broker right after creation.
        /// </summary>
        private void CreatePluginsInstance()
        {
            foreach (var assembly in assemblies)
            {
                foreach (var exportedType in assembly.GetExportedTypes())
                {
                    if (typeof(IRengaPlugin).IsAssignableFrom(exportedType))
                    {
                        try
                        {
                            var plugin = (IRengaPlugin)Activator.CreateInstance(exportedType, renga_app);
                            plugins.Add(assembly.FullName, plugin);
                            pluginAssembliesByFullName[assembly.FullName] = assembly;
                            (plugin as IBrokerClient)?.InitBrokerClient(_broker);
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Plugin instance creation failed: {PluginType}", exportedType?.FullName);
                            renga_app.UI.ShowMessageBox(MessageIcon.MessageIcon_Error,
                            "Ошибка инициализации плагина", $"Ошибка инициализации плагина {exportedType}: {ex.Message}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rotates the previous log before NLog opens the file. It then loads NLog.config from the
        /// host directory and routes Error and Fatal from every logger to the errorStat target. Any
        /// exception returns false and leaves the previous configuration active.
        /// </summary>
        public bool InitLog()
        {
            try
            {
                RotatePreviousSessionLog();
                var config = new XmlLoggingConfiguration(Path.Combine(dir, "NLog.config"));
                config.AddTarget(new ErrorStatTarget());
                config.AddRule(LogLevel.Error, LogLevel.Fatal, "errorStat", "*");
                LogManager.Configuration = config;
                LogManager.ReconfigExistingLoggers();
                logger.Info("NLog profile applied: Release build (minimum level Info, internal NLog log Off).");

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps one earlier session: the active log replaces any existing previous-session file. A
        /// missing directory or file, or any IO error, leaves things as they are.
        /// </summary>
        private static void RotatePreviousSessionLog()
        {
            try
            {
                var activePath = PluginLogLevel.LogFilePath;
                var directory = Path.GetDirectoryName(activePath);
                if (string.IsNullOrEmpty(directory))
                    return;
                if (!File.Exists(activePath))
                    return;

                var lastSessionPath = Path.Combine(directory, "bim-lab.prev.log");
                File.Move(activePath, lastSessionPath, overwrite: true);
            }
            catch
            { }
        }

        /// <summary>
        /// Reads the registry-backed GUID once; later calls return the cached value.
        /// </summary>
        private static Guid EnsureInstanceGuid()
        {
            if (_instanceGuid == Guid.Empty)
                _instanceGuid = new RegistryGuidProvider().GetGuid();
            return _instanceGuid;
        }

        // Take statistic
        private void StatCollection()
        {
            // The endpoint address goes through Rewrite before the client uses it.
            var url = PublicOriginFallback.Rewrite("https://stats.example/statistic/stat/append");

            // Один и тот же GUID для всех stat-эмитов процесса (plugin topics + Launcher/Start + errorStat).
            var instanceGuid = EnsureInstanceGuid();

            var tempFilePath = Path.Combine(tempPath, "Obnobex", "RengaPlugin");
            // 20 s timeout per request; the client owns and disposes its handler.
            var httpClient = new HttpClient(PublicOriginFallback.CreateSocketsHandler(), disposeHandler: true)
            {
                Timeout = TimeSpan.FromSeconds(20)
            };
            // Accumulator settings: 60 s flush period, capacity 1000, with a disk backup under
            // %TEMP%\Obnobex\RengaPlugin.
            _dataAccumulator = new DataAccumulator(httpClient, url, tempFilePath,
                TimeSpan.FromSeconds(60), 1000);

            // The merge lambda returns the raw JSON when no snapshot exists or the merge yields
            // null.
            ErrorStatSink.Attach(_dataAccumulator, instanceGuid,
                json => _versionSnapshot?.MergeIntoPayload(
                            json,
                            ZigguratDesktopSession.Instance.IsLoggedIn,
                            ZigguratDesktopSession.Instance.LastAuthFlows) ?? json);

            // Restore in background, после того как утилита уже начала собирать новые записи
            // в _dataAccumulator.Add(...). Restore добавляет бэкап тоже туда же через AddData.
            // Элементы, которые Add вызвал до Restore, на момент Restore могут уже лежать в
            // бэкапе файле с тем же id — будут двойными в бэкапе (на сервер же уйдут только
            // новые id, дубли в бэкапе переживут до следующего retry). Миллисекундное окно —
            // на практике пренебрежимо для телеметрии.
            _ = Task.Run(async () =>
            {
                try
                {
                    var backup = await _dataAccumulator.RestoreFromBackupAsync();
                    foreach (var pluginData in backup)
                        _dataAccumulator.AddData(pluginData);
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Stat backup restore failed");
                }
            });

            // The topic is split into plugin name and action. Every message becomes one PluginData
            // stamped with the instance GUID and the current UTC time.
            _broker.Subscribe("renga/stat/#", (message) =>
            {
                Telemetry.TryParseStatTopic(message.Topic, out var pluginName, out var pluginAction);
                var additionalData = _versionSnapshot?.MergeIntoPayload(
                                        message.Payload,
                                        ZigguratDesktopSession.Instance.IsLoggedIn,
                                        ZigguratDesktopSession.Instance.LastAuthFlows)
                                    ?? message.Payload;
                var data = new PluginData
                {
                    Instance = instanceGuid,
                    DateTime = DateTime.UtcNow,
                    PluginName = pluginName,
                    PluginAction = pluginAction,
                    AdditionalData = additionalData
                };
                _dataAccumulator.AddData(data);
            });

            // Empty strings stand in for versions when no snapshot was built.
            SessionFaultBeacon.NoteStart(
                _dataAccumulator,
                instanceGuid,
                _versionSnapshot?.HostVersion ?? string.Empty,
                _versionSnapshot?.RengaVersion ?? string.Empty);
        }

        #endregion

        #region Project Events

        /// <summary>
        /// Подписка на события проекта и публикация в брокер сообщений
        /// </summary>
        private void SubscribeToProjectEvents()
        {
            try
            {
                if (renga_app == null)
                {
                    logger.Warn("Cannot subscribe to project events: renga_app is null");
                    return;
                }

                _applicationEventSource = new ApplicationEventSource(renga_app);
                _applicationEventSource.ProjectOpened += (filePath) =>
                {
                    try
                    {
                        // Business event open → accessor grace for every COM client via lifecycle seam.
                        RengaComLifecycleGuard.NotifyOpened();
                        var payload = JsonConvert.SerializeObject(new { filePath });
                        _broker.Publish(new Message("renga/event/project/opened", payload));
                        
                        QueueActiveViewCheck();
                        StartJournalWatcherForCurrentProject();
                        
                        
                        logger.Info($"Project opened event published: {filePath}");
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Error publishing project opened event");
                    }
                };

                _applicationEventSource.ProjectClosed += () =>
                {
                    try
                    {
                        StopJournalWatcher();
                        RengaComLifecycleGuard.NotifyClosed();
                        var payload = JsonConvert.SerializeObject(new { });
                        _broker.Publish(new Message("renga/event/project/closed", payload));
                        
                        QueueActiveViewCheck();
                        logger.Info("Project closed event published");
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Error publishing project closed event");
                    }
                };

                try
                {
                    // Fires when a new project is created: restart journal watcher and publish project/opened.
                    _applicationEventSource.ProjectCreated += () =>
                    {
                        try
                        {
                            StartJournalWatcherForCurrentProject();
                            RengaComLifecycleGuard.NotifyOpened();
                            var payload = JsonConvert.SerializeObject(new { filePath = string.Empty });
                            _broker.Publish(new Message("renga/event/project/opened", payload));
                            QueueActiveViewCheck();
                            logger.Info("[NAV-JOURNAL] ProjectCreated — journal watcher started, project/opened published");
                        }
                        catch (Exception ex)
                        {
                            logger.Warn(ex, "[NAV-JOURNAL] ProjectCreated journal start failed");
                        }
                    };
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "ProjectCreated subscription unavailable for this Renga build");
                }

                // If the host build omits the event the subscribe throws — wrapped so old hosts stay compatible.
                try
                {
                    _applicationEventSource.BeforeProjectClose += (e) =>
                    {
                        try
                        {
                            RengaComLifecycleGuard.NotifyBeforeClose();
                            var payload = JsonConvert.SerializeObject(new { });
                            _broker.Publish(new Message("renga/event/project/before_close", payload));
                            logger.Info("Project before_close event published");
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Error publishing project before_close event");
                        }
                    };
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "BeforeProjectClose subscription unavailable for this Renga build");
                }

                logger.Info("Subscribed to Renga project events");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to subscribe to Renga project events");
            }
        }

        /// <summary>
        /// Stops any previous watcher first, so at most one is running. A missing project or empty
        /// journal path leaves none running. Changes are debounced by 200 ms and buffered at up to
        /// 30 lines before PublishJournalRawDelta is called.
        /// </summary>
        private void StartJournalWatcherForCurrentProject()
        {
            try
            {
                StopJournalWatcher();

                var project = renga_app?.Project;
                if (project == null)
                {
                    logger.Warn("[NAV-JOURNAL] Cannot start watcher: Project is null");
                    return;
                }

                var journalPath = project.JournalPath;
                string uniqueId = null;
                // Failure to read the project id only affects the log line below.
                try { uniqueId = project.ProjectInfo?.UniqueIdS; } catch { }

                logger.Info("[NAV-JOURNAL] JournalPath={0} FilePath={1} ProjectUniqueId={2}",
                    journalPath, project.FilePath, uniqueId);

                if (string.IsNullOrWhiteSpace(journalPath))
                {
                    logger.Warn("[NAV-JOURNAL] JournalPath is empty — incremental sync disabled");
                    return;
                }

                _journalTailWatcher = new JournalTailWatcher(
                    onDeltaReady: PublishJournalRawDelta,
                    debounceMs: 200,
                    maxLinesPerBuffer: 30);
                _journalTailWatcher.Start(journalPath);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "[NAV-JOURNAL] StartJournalWatcherForCurrentProject failed");
            }
        }

        /// <summary>
        /// Drops null batches, a missing broker, and batches whose four id lists are all null or
        /// empty. Only batches with at least one change reach "journalRawDelta".
        /// </summary>
        private void PublishJournalRawDelta(JournalDeltaBatch batch)
        {
            try
            {
                if (batch == null || _broker == null)
                    return;

                if ((batch.CreatedUniqueIds?.Count ?? 0) == 0
                    && (batch.RemovedUniqueIds?.Count ?? 0) == 0
                    && (batch.EditedUniqueIds?.Count ?? 0) == 0
                    && (batch.EditedPropertyIds?.Count ?? 0) == 0)
                    return;

                var payload = JsonConvert.SerializeObject(new
                {
                    createdUniqueIds = batch.CreatedUniqueIds,
                    removedUniqueIds = batch.RemovedUniqueIds,
                    editedUniqueIds = batch.EditedUniqueIds,
                    editedPropertyIds = batch.EditedPropertyIds
                });
                _broker.Publish(new Message("renga/event/navigator/journalRawDelta", payload));
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "[NAV-JOURNAL] PublishJournalRawDelta failed");
            }
        }

        /// <summary>
        /// Disposing twice is avoided by nulling the field right after disposal.
        /// </summary>
        private void StopJournalWatcher()
        {
            try
            {
                _journalTailWatcher?.Dispose();
                _journalTailWatcher = null;
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "[NAV-JOURNAL] StopJournalWatcher failed");
            }
        }

        /// <summary>
        /// The baseline is stored before the timer starts. The first tick comes after 1 s and then
        /// every 700 ms, and each tick only queues a check onto the UI thread.
        /// </summary>
        private void StartActiveViewMonitoring()
        {
            try
            {
                lock (_activeViewStateLock)
                {
                    _lastPublishedActiveViewState = BuildActiveViewStateSnapshot();
                }

                _activeViewMonitorTimer = new Timer(_ =>
                {
                    QueueActiveViewCheck();
                }, null, dueTime: TimeSpan.FromSeconds(1), period: TimeSpan.FromMilliseconds(700));

                logger.Info("Started active view monitor");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to start active view monitor");
            }
        }

        /// <summary>
        /// Silently skips when the control is gone or has no handle. The check itself runs later on
        /// the control's thread.
        /// </summary>
        private void QueueActiveViewCheck()
        {
            try
            {
                if (_staControl == null || _staControl.IsDisposed || !_staControl.IsHandleCreated)
                    return;

                _staControl.BeginInvoke((Action)CheckAndPublishActiveViewChanged);
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "QueueActiveViewCheck failed");
            }
        }

        /// <summary>
        /// Compare and swap happen under the lock, so two queued checks cannot both publish the
        /// same change. Publishing happens outside the lock.
        /// </summary>
        private void CheckAndPublishActiveViewChanged()
        {
            try
            {
                var currentState = BuildActiveViewStateSnapshot();
                bool changed;
                lock (_activeViewStateLock)
                {
                    changed = !string.Equals(_lastPublishedActiveViewState, currentState, StringComparison.Ordinal);
                    if (changed)
                        _lastPublishedActiveViewState = currentState;
                }

                if (!changed)
                    return;

                var payload = JsonConvert.SerializeObject(new
                {
                    viewState = currentState,
                    timestamp = DateTime.UtcNow
                });
                _broker.Publish(new Message("renga/event/view/changed", payload));
                logger.Info($"Active view changed event published: {currentState}");
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "CheckAndPublishActiveViewChanged failed");
            }
        }

        /// <summary>
        /// The key comes from ViewStateKey.Build, so other code using it compares the same strings.
        /// </summary>
        private string BuildActiveViewStateSnapshot()
        {
            // Delegate to the single source of truth shared with other tools.
            return ViewStateKey.Build(renga_app);
        }

        /// <summary>
        /// Отписка от событий при выгрузке плагина
        /// </summary>
        public void Stop()
        {
            // Cancelling first ends the queue loop before the broker's clients are disposed.
            _cts.Cancel();
            RengaWindowGuard.Uninstall();
            try
            {
                StopJournalWatcher();
                _applicationEventSource?.Dispose();
                _applicationEventSource = null;
                logger.Info("Unsubscribed from Renga project events");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error unsubscribing from project events");
            }

            try
            {
                _activeViewMonitorTimer?.Dispose();
                _activeViewMonitorTimer = null;
                logger.Info("Stopped active view monitor");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error stopping active view monitor");
            }

            actions.ForEach(action =>
            {
                action.Dispose();
            });

            // Plugins are disposed after their actions, so no Renga action can still trigger a
            // disposed plugin.
            plugins.Values.Where(a => a != null).ToList().ForEach(p => p.Dispose());
            SessionFaultBeacon.NoteCleanStop();
            _dataAccumulator?.DisposeAsync();

            // Unload only starts collection. Each context is actually freed once nothing
            // references its assemblies any more.
            foreach (var context in pluginLoadContexts)
            {
                try
                {
                    context.Unload();
                }
                catch (Exception ex)
                {
                    logger.Debug(ex, "Plugin context unload failed");
                }
            }

        }
        #endregion

        /// <summary>
        /// A default value has Found false, which MenuOriginUnderIcon treats as "place under the
        /// cursor".
        /// </summary>
        private struct MenuButtonBounds
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
            public bool Found;

            public int Width => Right - Left;
        }

        /// <summary>
        /// Pixel sizes and font for one DPI, scaled from 96. At 144 DPI the scale is 1.5, giving
        /// row 36, icon 24, strip 6+24+6=36, text left 45, separator thickness 1 and an 18 px font.
        /// Every size is at least 1, and DPI below 96 is raised to 96. It owns its font and
        /// disposes it.
        /// </summary>
        private sealed class MenuMetrics : IDisposable
        {
            public int Dpi { get; private set; }
            public int RowHeight { get; private set; }
            public int IconPx { get; private set; }
            public int IconLeft { get; private set; }
            public int StripWidth { get; private set; }
            public int SeparatorStripGap { get; private set; }
            public int TextLeft { get; private set; }
            public int ShortcutGap { get; private set; }
            public int ShortcutRightPad { get; private set; }
            public int TextRightPad { get; private set; }
            public int ArrowZone { get; private set; }
            public int SeparatorHeight { get; private set; }
            public int SeparatorThickness { get; private set; }
            public int PadV { get; private set; }
            public int MinWidth { get; private set; }
            public Font Font { get; private set; }

            public static MenuMetrics For(int dpi)
            {
                if (dpi < 96)
                    dpi = 96;
                var scale = dpi / 96f;
                int P(float value) => Math.Max(1, (int)Math.Round(value * scale));

                var metrics = new MenuMetrics
                {
                    Dpi = dpi,
                    RowHeight = P(24f),
                    IconPx = P(16f),
                    IconLeft = P(4f),
                    StripWidth = P(4f) + P(16f) + P(4f),
                    SeparatorStripGap = P(4f),
                    TextLeft = P(30f),
                    ShortcutGap = P(28f),
                    ShortcutRightPad = P(12f),
                    TextRightPad = P(20f),
                    ArrowZone = P(22f),
                    SeparatorHeight = P(7f),
                    SeparatorThickness = Math.Max(1, (int)Math.Floor(scale)),
                    PadV = P(2f),
                    MinWidth = P(140f)
                };
                metrics.BuildFont(12f * scale);
                return metrics;
            }

            /// <summary>
            /// Takes family and style from the system menu font, defaulting to Segoe UI Regular.
            /// When the measured line height differs from the font-metric height by more than the
            /// allowed band, the size is divided by their ratio. Expected 16 and measured 20 give
            /// ratio 1.25, so 18 px becomes 14.4 px.
            /// </summary>
            private void BuildFont(float px)
            {
                var familyName = "Segoe UI";
                var style = FontStyle.Regular;
                try
                {
                    using (var menuFont = SystemFonts.MenuFont)
                    {
                        if (menuFont != null)
                        {
                            familyName = menuFont.FontFamily.Name;
                            style = menuFont.Style;
                        }
                    }
                }
                catch
                {
                }

                var font = new Font(familyName, px, style, GraphicsUnit.Pixel);
                var expected = ExpectedLineHeight(font.FontFamily, style, px);
                var measured = MeasureLine(font);
                if (expected > 0f && measured > 0f)
                {
                    var ratio = measured / expected;
                    if (ratio > 1.15f || ratio < 0.87f)
                    {
                        font.Dispose();
                        px /= ratio;
                        font = new Font(familyName, px, style, GraphicsUnit.Pixel);
                    }
                }
                Font = font;
            }

            /// <summary>
            /// Line height from ascent plus descent, scaled from design units to px. Zero means
            /// unknown and disables the correction.
            /// </summary>
            private static float ExpectedLineHeight(FontFamily family, FontStyle style, float px)
            {
                try
                {
                    var emHeight = family.GetEmHeight(style);
                    if (emHeight <= 0)
                        return 0f;
                    return (family.GetCellAscent(style) + family.GetCellDescent(style)) * px / emHeight;
                }
                catch
                {
                    return 0f;
                }
            }

            private static float MeasureLine(Font font)
            {
                try
                {
                    // "Ag" covers both an ascender and a descender, giving the full line height.
                    return TextRenderer.MeasureText("Ag", font, new Size(int.MaxValue, int.MaxValue), MenuTextFlags).Height;
                }
                catch
                {
                    return 0f;
                }
            }

            public void Dispose()
            {
                Font?.Dispose();
            }
        }

        /// <summary>
        /// Plain color set captured when a menu is created; a theme change affects only menus
        /// created afterwards.
        /// </summary>
        private readonly struct MenuPalette
        {
            public Color Bg { get; init; }
            public Color Panel { get; init; }
            public Color Text { get; init; }
            public Color Border { get; init; }
            public Color Divider { get; init; }
            public Color Hover { get; init; }
        }

        /// <summary>
        /// Paints the owner-drawn menu. The background, a left icon strip up to StripRight, a hover
        /// overlay, indented separators, icons at fixed metric positions, and text with a
        /// right-aligned shortcut. Items not owned by a MenuWithoutShadow get the base rendering.
        /// </summary>
        private sealed class MenuRenderer : ToolStripRenderer
        {
            private readonly MenuPalette _palette;

            public MenuRenderer(MenuPalette palette)
            {
                _palette = palette;
            }

            private static MenuWithoutShadow MenuOf(ToolStripItem item) => item?.Owner as MenuWithoutShadow;

            private void FillRow(Graphics g, MenuWithoutShadow menu, ToolStripItem item)
            {
                using (var background = new SolidBrush(_palette.Bg))
                    g.FillRectangle(background, 0, 0, item.Width, item.Height);

                // StripRight is in menu coordinates, while item graphics start at the item's X, so
                // the strip width is shifted by that X.
                var stripWidth = menu.StripRight - item.Bounds.X;
                if (stripWidth > 0)
                {
                    using (var panel = new SolidBrush(_palette.Panel))
                        g.FillRectangle(panel, 0, 0, Math.Min(stripWidth, item.Width), item.Height);
                }
            }

            protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
            {
                if (!(e.ToolStrip is MenuWithoutShadow menu))
                {
                    base.OnRenderToolStripBackground(e);
                    return;
                }
                var bounds = menu.ClientRectangle;
                using (var background = new SolidBrush(_palette.Bg))
                    e.Graphics.FillRectangle(background, bounds);
                using (var panel = new SolidBrush(_palette.Panel))
                    e.Graphics.FillRectangle(panel, bounds.Left, bounds.Top, Math.Max(0, menu.StripRight - bounds.Left), bounds.Height);
            }

            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
            {
                if (!(e.ToolStrip is MenuWithoutShadow menu))
                {
                    base.OnRenderToolStripBorder(e);
                    return;
                }
                var bounds = menu.ClientRectangle;
                using (var pen = new Pen(_palette.Border))
                    e.Graphics.DrawRectangle(pen, bounds.Left, bounds.Top, bounds.Width - 1, bounds.Height - 1);
            }

            /// <summary>
            /// Left empty because the strip is already painted by the background and row fills.
            /// </summary>
            protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
            {
            }

            protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
            {
                var menu = MenuOf(e.Item);
                if (menu == null)
                {
                    base.OnRenderMenuItemBackground(e);
                    return;
                }
                FillRow(e.Graphics, menu, e.Item);
                // The hover overlay applies only to enabled items that are selected or pressed.
                if (e.Item.Enabled && (e.Item.Selected || e.Item.Pressed))
                {
                    using (var hover = new SolidBrush(_palette.Hover))
                        e.Graphics.FillRectangle(hover, 0, 0, e.Item.Width, e.Item.Height);
                }
            }

            protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
            {
                var menu = MenuOf(e.Item);
                var metrics = menu?.Metrics;
                if (metrics == null)
                {
                    base.OnRenderSeparator(e);
                    return;
                }
                FillRow(e.Graphics, menu, e.Item);
                // The divider starts after the icon strip plus a gap and runs to the item's right
                // edge, centered vertically.
                var left = Math.Max(0, menu.StripRight - e.Item.Bounds.X) + metrics.SeparatorStripGap;
                var top = (e.Item.Height - metrics.SeparatorThickness) / 2;
                using (var divider = new SolidBrush(_palette.Divider))
                    e.Graphics.FillRectangle(divider, left, top, Math.Max(0, e.Item.Width - left), metrics.SeparatorThickness);
            }

            protected override void OnRenderItemImage(ToolStripItemImageRenderEventArgs e)
            {
                var metrics = MenuOf(e.Item)?.Metrics;
                var image = e.Image ?? e.Item?.Image;
                if (metrics == null || image == null)
                {
                    base.OnRenderItemImage(e);
                    return;
                }
                // Icons are drawn at the metric size and vertically centered, ignoring the layout
                // rectangle from the base class.
                var top = (e.Item.Height - metrics.IconPx) / 2;
                e.Graphics.DrawImage(
                    image,
                    new Rectangle(metrics.IconLeft, top, metrics.IconPx, metrics.IconPx),
                    0, 0, image.Width, image.Height,
                    GraphicsUnit.Pixel);
            }

            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                var metrics = MenuOf(e.Item)?.Metrics;
                if (metrics == null || !(e.Item is ToolStripMenuItem item))
                {
                    base.OnRenderItemText(e);
                    return;
                }
                // Render calls whose text is not the item's own text are ignored, because the
                // shortcut is drawn in this same pass.
                if (!string.Equals(e.Text, item.Text, StringComparison.Ordinal))
                    return;

                var color = item.Enabled ? _palette.Text : SystemColors.GrayText;
                var height = e.Item.Height;
                // The right edge leaves room for a submenu arrow or the shortcut padding. Text is
                // cut with an ellipsis before the shortcut plus gap.
                var right = e.Item.Width - (item.HasDropDownItems ? metrics.ArrowZone : metrics.ShortcutRightPad);
                var shortcut = MenuShortcutText(item);
                var shortcutWidth = 0;
                if (!string.IsNullOrEmpty(shortcut))
                {
                    shortcutWidth = MeasureMenuText(shortcut, metrics.Font);
                    TextRenderer.DrawText(
                        e.Graphics, shortcut, metrics.Font,
                        new Rectangle(right - shortcutWidth, 0, shortcutWidth, height),
                        color, MenuTextFlags | TextFormatFlags.Right);
                }
                var textRight = shortcutWidth > 0
                    ? right - shortcutWidth - metrics.ShortcutGap
                    : e.Item.Width - (item.HasDropDownItems ? metrics.ArrowZone : 0);
                TextRenderer.DrawText(
                    e.Graphics, item.Text, metrics.Font,
                    new Rectangle(metrics.TextLeft, 0, Math.Max(0, textRight - metrics.TextLeft), height),
                    color, MenuTextFlags | TextFormatFlags.EndEllipsis);
            }
        }

        /// <summary>
        /// Owns its source image and a scaled copy for the current icon size. Both are disposed
        /// with the row.
        /// </summary>
        private sealed class MenuRow : ToolStripMenuItem
        {
            private readonly Image _source;
            private Image _scaled;
            private int _scaledPx;

            public MenuRow(string text, Image source) : base(text)
            {
                _source = source;
                ImageScaling = ToolStripItemImageScaling.None;
            }

            /// <summary>
            /// Rescales only when the size changes. The new bitmap is assigned before the old one
            /// is disposed, so the item never holds a disposed image.
            /// </summary>
            public void ApplyIcon(int px)
            {
                if (_source == null || px <= 0 || (_scaled != null && _scaledPx == px))
                    return;
                var previous = _scaled;
                _scaled = ScaleMenuIcon(_source, px);
                _scaledPx = px;
                Image = _scaled;
                previous?.Dispose();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    Image = null;
                    _scaled?.Dispose();
                    _scaled = null;
                    _source?.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Drop-down with the shadow turned off both through the property and the window class
        /// style. Items are laid out top-down at fixed metric sizes. It tracks its own DPI and
        /// rebuilds metrics when moved to a monitor with a different DPI.
        /// </summary>
        private sealed class MenuWithoutShadow : ToolStripDropDown
        {
            private const int CS_DROPSHADOW = 0x20000;
            private const int WM_DPICHANGED = 0x02E0;
            private bool _applying;

            public MenuMetrics Metrics { get; private set; }
            public int ContentWidth { get; private set; }
            /// <summary>
            /// Right edge of the icon strip in menu coordinates; zero strip width while Metrics is
            /// null.
            /// </summary>
            public int StripRight => Padding.Left + (Metrics?.StripWidth ?? 0);

            public MenuWithoutShadow(int dpi)
            {
                DropShadowEnabled = false;
                var palette = CurrentMenuPalette();
                BackColor = palette.Bg;
                ForeColor = palette.Text;
                Renderer = new MenuRenderer(palette);
                GripStyle = ToolStripGripStyle.Hidden;
                CanOverflow = false;
                LayoutStyle = ToolStripLayoutStyle.Flow;
                if (LayoutSettings is FlowLayoutSettings flow)
                {
                    flow.FlowDirection = FlowDirection.TopDown;
                    flow.WrapContents = false;
                }
                AutoSize = true;
                Metrics = MenuMetrics.For(dpi);
                ApplyMetrics();
            }

            /// <summary>
            /// Widest of MinWidth and each row's text left, plus text, optional shortcut with gap,
            /// plus right padding. At 96 DPI a 100 px title without shortcut needs 30+100+20 = 150,
            /// above the minimum of 140.
            /// </summary>
            private int MeasureContentWidth(MenuMetrics m)
            {
                var width = m.MinWidth;
                foreach (var entry in Items)
                {
                    if (!(entry is ToolStripMenuItem item))
                        continue;
                    var shortcut = MenuShortcutText(item);
                    var shortcutWidth = string.IsNullOrEmpty(shortcut) ? 0 : m.ShortcutGap + MeasureMenuText(shortcut, m.Font);
                    var rightPad = item.HasDropDownItems ? m.ArrowZone : shortcutWidth > 0 ? m.ShortcutRightPad : m.TextRightPad;
                    width = Math.Max(width, m.TextLeft + MeasureMenuText(item.Text, m.Font) + shortcutWidth + rightPad);
                }
                return width;
            }

            /// <summary>
            /// The _applying flag blocks re-entry, since property changes here can trigger DPI or
            /// layout callbacks that call back in. Every item is given the shared content width and
            /// a fixed height, and layout resumes once at the end.
            /// </summary>
            public void ApplyMetrics()
            {
                var metrics = Metrics;
                if (_applying || metrics == null)
                    return;
                _applying = true;
                SuspendLayout();
                try
                {
                    if (!ReferenceEquals(Font, metrics.Font))
                        Font = metrics.Font;
                    var iconSize = new Size(metrics.IconPx, metrics.IconPx);
                    if (ImageScalingSize != iconSize)
                        ImageScalingSize = iconSize;
                    var padding = new Padding(1, metrics.PadV, 1, metrics.PadV);
                    if (Padding != padding)
                        Padding = padding;
                    ContentWidth = MeasureContentWidth(metrics);
                    foreach (ToolStripItem item in Items)
                    {
                        item.AutoSize = false;
                        item.Margin = Padding.Empty;
                        item.Padding = Padding.Empty;
                        if (item is MenuRow row)
                            row.ApplyIcon(metrics.IconPx);
                        var size = new Size(ContentWidth, item is ToolStripSeparator ? metrics.SeparatorHeight : metrics.RowHeight);
                        if (item.Size != size)
                            item.Size = size;
                    }
                }
                finally
                {
                    ResumeLayout(true);
                    _applying = false;
                }
            }

            /// <summary>
            /// Height is the sum of fixed heights of available items plus vertical padding; width
            /// is the stored content width plus horizontal padding.
            /// </summary>
            public override Size GetPreferredSize(Size proposedSize)
            {
                var metrics = Metrics;
                if (metrics == null)
                    return base.GetPreferredSize(proposedSize);
                var height = 0;
                foreach (ToolStripItem item in Items)
                {
                    if (item.Available)
                        height += item is ToolStripSeparator ? metrics.SeparatorHeight : metrics.RowHeight;
                }
                return new Size(ContentWidth + Padding.Horizontal, height + Padding.Vertical);
            }

            /// <summary>
            /// Compares the window's actual DPI with the metrics. On a change it installs new
            /// metrics before disposing the old ones, whose font may still be in use until then.
            /// </summary>
            private void SyncDpi()
            {
                if (!IsHandleCreated || Metrics == null || _applying)
                    return;
                var dpi = DpiOf(Handle);
                if (dpi != Metrics.Dpi)
                {
                    var previous = Metrics;
                    Metrics = MenuMetrics.For(dpi);
                    ApplyMetrics();
                    previous.Dispose();
                    Invalidate();
                    return;
                }
                ApplyMetrics();
            }

            protected override void OnOpening(CancelEventArgs e)
            {
                ApplyMetrics();
                base.OnOpening(e);
            }

            /// <summary>
            /// Checked each time the menu becomes visible, because it may open on a monitor other
            /// than the one the metrics were built for.
            /// </summary>
            protected override void OnVisibleChanged(EventArgs e)
            {
                base.OnVisibleChanged(e);
                if (Visible)
                    SyncDpi();
            }

            protected override void RescaleConstantsForDpi(int deviceDpiOld, int deviceDpiNew)
            {
                base.RescaleConstantsForDpi(deviceDpiOld, deviceDpiNew);
                SyncDpi();
            }

            protected override void WndProc(ref System.Windows.Forms.Message m)
            {
                base.WndProc(ref m);
                if (m.Msg == WM_DPICHANGED)
                    SyncDpi();
            }

            /// <summary>
            /// The metrics font is disposed after the base disposal has released the items that
            /// used it.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                if (disposing)
                    Metrics?.Dispose();
            }

            protected override CreateParams CreateParams
            {
                get
                {
                    var cp = base.CreateParams;
                    cp.ClassStyle &= ~CS_DROPSHADOW;
                    return cp;
                }
            }
        }

        /// <summary>
        /// Collectible context for one tool folder, named after that folder. Load tries the host's
        /// shared assemblies, then a sibling tool folder, then the deps resolver, then the folder
        /// itself. The resolver comes from the first "*.plugin.*.dll" file in the folder, if any.
        /// </summary>
        private sealed class ToolAssemblyLoadContext : AssemblyLoadContext
        {
            private readonly AssemblyDependencyResolver resolver;
            private readonly string pluginDirectory;

            public ToolAssemblyLoadContext(string pluginDirectory)
                : base("tool-" + Path.GetFileName(pluginDirectory), isCollectible: true)
            {
                this.pluginDirectory = pluginDirectory;
                var pluginPath = Directory.GetFiles(pluginDirectory, "*.plugin.*.dll", SearchOption.TopDirectoryOnly).FirstOrDefault();
                if (!string.IsNullOrEmpty(pluginPath))
                    resolver = new AssemblyDependencyResolver(pluginPath);
            }

            protected override Assembly Load(AssemblyName assemblyName)
            {
                var shared = ResolveSharedFromDefaultContext(assemblyName);
                if (shared != null)
                    return shared;

                var sibling = TryLoadSiblingTool(assemblyName);
                if (sibling != null)
                    return sibling;

                // A shared name the host could not supply is not loaded privately. Null hands it
                // back to the runtime's default resolution.
                if (IsSharedDependencyName(assemblyName))
                    return null;

                var resolvedPath = resolver?.ResolveAssemblyToPath(assemblyName);
                if (!string.IsNullOrEmpty(resolvedPath))
                    return LoadFromAssemblyPath(resolvedPath);

                return TryLoadFromDirectory(assemblyName, pluginDirectory);
            }

            /// <summary>
            /// Host-prefixed names other than the host itself are looked up in the sibling folder
            /// named after the part after the prefix. A folder resolving to the requester's own is
            /// skipped.
            /// </summary>
            private Assembly TryLoadSiblingTool(AssemblyName assemblyName)
            {
                var name = assemblyName?.Name;
                if (string.IsNullOrEmpty(name)
                    || !name.StartsWith("RenteVo.", StringComparison.Ordinal)
                    || string.Equals(name, "RenteVo.Renga", StringComparison.OrdinalIgnoreCase))
                    return null;

                // For example "RenteVo.Export" maps to the sibling folder "../Export" next
                // to the requesting tool's folder.
                var toolName = name.Substring("RenteVo.".Length);
                var siblingDir = Path.GetFullPath(Path.Combine(pluginDirectory, "..", toolName));
                if (string.Equals(Path.GetFullPath(pluginDirectory), siblingDir, StringComparison.OrdinalIgnoreCase))
                    return null;

                var loaded = TryLoadFromDirectory(assemblyName, siblingDir);
                if (loaded != null)
                    logger.Info("Tool ALC loaded sibling {Name} from {Dir}", name, siblingDir);
                return loaded;
            }

            /// <summary>
            /// Loads "Name.dll" from the folder only when both versions are unknown or equal
            /// exactly. A mismatch or unreadable metadata returns null rather than loading it.
            /// </summary>
            private Assembly TryLoadFromDirectory(AssemblyName assemblyName, string directory)
            {
                if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(assemblyName?.Name))
                    return null;

                var path = Path.Combine(directory, assemblyName.Name + ".dll");
                if (!File.Exists(path))
                    return null;

                try
                {
                    var requested = assemblyName.Version;
                    var found = AssemblyName.GetAssemblyName(path)?.Version;
                    if (requested != null && found != null && requested != found)
                    {
                        logger.Warn(
                            "Assembly version mismatch for {AssemblyName}: requested {Requested}, found {Found} at {Path}",
                            assemblyName.Name, requested, found, path);
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    logger.Debug(ex, "Failed to read assembly metadata: {Path}", path);
                    return null;
                }

                return LoadFromAssemblyPath(path);
            }

            /// <summary>
            /// Prefers an assembly already in hostAlc with the same name and exact version, or any
            /// version when none was requested. Otherwise it asks hostAlc to load the name, and a
            /// failure returns null.
            /// </summary>
            private static Assembly ResolveSharedFromDefaultContext(AssemblyName requestedAssembly)
            {
                if (!IsSharedDependencyName(requestedAssembly))
                    return null;

                var assemblySimpleName = requestedAssembly.Name;
                var requestedVersion = requestedAssembly.Version;
                var loaded = hostAlc.Assemblies.FirstOrDefault(a =>
                    string.Equals(a.GetName().Name, assemblySimpleName, StringComparison.OrdinalIgnoreCase)
                    && (requestedVersion == null || a.GetName().Version == requestedVersion));
                if (loaded == null)
                {
                    try
                    {
                        loaded = hostAlc.LoadFromAssemblyName(requestedAssembly);
                    }
                    catch (Exception ex)
                    {
                        logger.Debug(ex, "host ALC LoadFromAssemblyName failed for {Name}", requestedAssembly.FullName);
                    }
                }
                return loaded;
            }
        }

        /// <summary>
        /// Dispatch-only view of the standard accessibility interface, exposing just accLocation
        /// under its standard dispatch id.
        /// </summary>
        [ComImport]
        [Guid("618736E0-3C3D-11CF-810C-00AA00389B71")]
        [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
        private interface IAccessibleLocation
        {
            [DispId(-5015)]
            void accLocation(out int left, out int top, out int width, out int height, [MarshalAs(UnmanagedType.Struct)] object child);
        }

        /// <summary>
        /// Field order matches the Win32 POINT layout expected by the imported calls.
        /// </summary>
        private struct NativePoint
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Field order matches the Win32 RECT layout filled by GetWindowRect.
        /// </summary>
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }

}
