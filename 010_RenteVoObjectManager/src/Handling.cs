/*
 * Registers the ObjectManager plugin's Renga actions, connects to Renga through an import object,
 * and reacts to model selection changes through a hook. Each action delegate runs one operation
 * and then publishes a statistics message on the broker. Project-scope variants pass null, and
 * selection-scope variants pass a new empty list. Selection events are debounced: the hook
 * callback arms a RengaSelectionDebounce for 150 ms, and its timer runs SelectionActionCore on the
 * UI thread of whichever form is still alive. Programmatic selections set a tick deadline so that
 * the echo events they cause are dropped. The constructor must open Renga before installing the
 * hook, because InitHook dereferences import.
 */
using Velveren.Common;
using Velveren.Config;
using Velveren.Geometry;
using Velveren.Import;
using Velveren.Import.Renga;
using Velveren.Interface;
using RenteVo.ObjectManager.Services;

using NLog;
using Control = System.Windows.Forms.Control;
using FormWindowState = System.Windows.Forms.FormWindowState;


namespace RenteVo.ObjectManager
{
    public partial class Handling : IRengaPlugin, IDisposable, IBrokerClient, IRengaProjectLifecycleListener
    {
        /// <summary>
        /// Action delegates publish statistics through this broker, and Dispose unsubscribes the
        /// journal handler from it.
        /// </summary>
        private IMessageBroker? _broker;
        /// <summary>
        /// Dispose disposes this subscription and sets it to null, so a second Dispose does nothing
        /// with it.
        /// </summary>
        private IDisposable? _lifecycleSubscription;
        /// <summary>
        /// The initial -1 is a placeholder id. SelectObjects keeps only ids greater than zero when
        /// it merges this collection, so the placeholder never reaches Renga.
        /// </summary>
        public ExtendedObservableCollection<int> currentIds = new() { -1 };
        public readonly ExtendedObservableCollection<Mesh> selectedMeshes = new();
        public int lastId = -1;
        public string PluginName { get; }
        public List<RengaAction> Actions { get; set; }
        public PropertyState ps = new(0, 0, 0);
        public Synonym sinonims = new("");

        public Velveren.Geometry.DeviceTree deviceTree = new();
        public List<Route> routes = new();
        /// <summary>
        /// Guards InitHook so the Renga hook is registered at most once until DisposeHook resets
        /// the flag.
        /// </summary>
        bool hookInited = false;

        /// <summary>Дебаунс по SelectObjects; также отсекаем echo-событие Renga после нашего выбора.</summary>
        private const int SelectionDebounceMs = 150;
        /// <summary>
        /// This is an Environment.TickCount64 deadline, and selection callbacks that arrive before
        /// it are dropped. For example, a selection made at tick 10000 sets it to 10250 (10000 +
        /// 150 + 100), so echoes for the next 250 ms are ignored.
        /// </summary>
        private long _ignoreSelectionUntilTick;
        /// <summary>
        /// Created lazily on the first selection event that passes the ignore window, and disposed
        /// in Dispose.
        /// </summary>
        private Velveren.Common.RengaSelectionDebounce? _selectionDebounce;

        private Action<Velveren.Interface.Message>? _journalHandler;
        private Action<Velveren.Interface.Message>? _viewHandler;
        /// <summary>
        /// Dispose cancels this debounce, disposes it and sets it to null.
        /// </summary>
        private Velveren.Common.RengaSelectionDebounce? _journalDebounce;

        /// <summary>Уникальные id изменённых из журнала объектов в ObjectManager (для кэша excel шкафов на вкладке «Хитницы»).</summary>
        private readonly object _journalLock = new();
        /// <summary>
        /// OrdinalIgnoreCase makes ids that differ only in letter case collapse into one entry.
        /// </summary>
        private readonly HashSet<string> _pendingEditedUniqueIds = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stays null until Start runs. Start assigns it before calling Open, so it is non-null
        /// even when the connection fails. OpenRenga and ShowManagerObject branch on null here.
        /// </summary>
        public Velveren.Import.Renga.App? import;

        /// <summary>
        /// Rebuilds Actions from scratch, so calling it again replaces the list instead of
        /// appending to it. Most operations come as a pair sharing one id: a project variant shown
        /// for HMD and a selection variant shown for WithBridgeDevice.
        /// </summary>
        private void ActionsCreate()
        {
            Actions = new();

            // The only entry on the Tools menu. It is shown Always, has id 999, and passes an
            // extra 0 argument that the context entries leave out.
            RengaAction? _action = new
            (
                "Менеджер обьектов",
                ActionRengaMenu.Tools,
                ActionRengaShowCase.Always,
                ActionRengaViewType.Default,
                "\\ObjectManager.png",
                param =>
                {
                    // The bool from ShowManagerObject is not checked, so the statistics message
                    // below is published even if the form was not shown.
                    ShowManagerObject(param);
                    _broker.Publish(new Message("renga/stat/" + PluginName + "/Show/", "{}"));
                },
                0,
                id: 999
            );
            Actions.Add(_action);

            // The context-menu twin of the Tools entry. It differs only in where it appears and in
            // the name it sends in its statistics body.
            _action = new(
                "Открыть менеджер обьектов",
                ActionRengaMenu.Context,
                ActionRengaShowCase.WithBridgeDevice,
                ActionRengaViewType.All,
                "\\ObjectManager.png",
                param =>
                {
                    ShowManagerObject(param);
                    _broker.Publish(new Message("renga/stat/" + PluginName + "/Show/", "{\"name\":\"showManagerObjectContext\"}"));
                },
                id: 0
            );
            Actions.Add(_action);

            // Катушка с трассами - действия
            _action = new(
                "Кабельный журнал - заполнить трассы - в проекте",
                ActionRengaMenu.Context,
                ActionRengaShowCase.HMD,
                ActionRengaViewType.All,
                "\\ObjectManager_setRouteData.png",
                param =>
                {
                    // Project-wide operations run under a progress overlay owned by the Renga main
                    // window. When import is null the handle falls back to 0, which gives
                    // IntPtr.Zero.
                    FormProgressOverlay.ShowProgress(
                        () =>
                        {
                            SetRouteData(null);
                            _broker.Publish(new Message("renga/stat/" + PluginName + "/SetRouteDataProject/", "{\"name\":\"Заполнить трассы в проекте\"}"));
                        },
                        new IntPtr(import?.GetWindowHandle() ?? 0)
                    );
                },
                id: 4
            );
            Actions.Add(_action);

            _action = new(
                "Кабельный журнал - заполнить выделенные трассы",
                ActionRengaMenu.Context,
                ActionRengaShowCase.WithBridgeDevice,
                ActionRengaViewType.All,
                "\\ObjectManager_setRouteData.png",
                param =>
                {
                    // Running through ExecuteAction calls InitHook after the operation, so the
                    // selection hook is installed if it is not already.
                    ExecuteAction(() =>
                    {
                        SetRouteData(new List<int>());
                        _broker.Publish(new Message("renga/stat/" + PluginName + "/SetRouteDataSelected/", "{\"name\":\"Заполнить трассы\"}"));
                    });
                },
                id: 4
            );
            Actions.Add(_action);

            _action = new(
                "Перенести CAB/LIN/DEV с трасс на линии электросети — в проекте",
                ActionRengaMenu.Context,
                ActionRengaShowCase.HMD,
                ActionRengaViewType.All,
                "\\ObjectManager_setRouteData.png",
                param =>
                {
                    FormProgressOverlay.ShowProgress(
                        () =>
                        {
                            CopyNumberingFromRoutesToElectricalLines(null);
                            _broker.Publish(new Message("renga/stat/" + PluginName + "/CopyNumberingRoutesToElectricalLines/", "{\"name\":\"Перенести CAB/LIN/DEV с трасс на линии электросети в проекте\"}"));
                        },
                        new IntPtr(import?.GetWindowHandle() ?? 0)
                    );
                },
                id: 12
            );
            Actions.Add(_action);

            _action = new(
                "Перенести CAB/LIN/DEV с трасс на линии электросети",
                ActionRengaMenu.Context,
                ActionRengaShowCase.WithBridgeDevice,
                ActionRengaViewType.All,
                "\\ObjectManager_setRouteData.png",
                param =>
                {
                    // This entry combines both wrappers. ExecuteAction calls InitHook only after
                    // ShowProgress returns.
                    ExecuteAction(() =>
                    {
                        FormProgressOverlay.ShowProgress(
                            () =>
                            {
                                CopyNumberingFromRoutesToElectricalLines(new List<int>());
                                _broker.Publish(new Message("renga/stat/" + PluginName + "/CopyNumberingRoutesToElectricalLinesSelected/", "{\"name\":\"Перенести CAB/LIN/DEV с трасс на линии электросети\"}"));
                            },
                            new IntPtr(import?.GetWindowHandle() ?? 0)
                        );
                    });
                },
                id: 12
            );
            Actions.Add(_action);

            // Проставление положения оборудования в помещении - действия
            _action = new(
                "Помещения - определить положение устройств - в проекте",
                ActionRengaMenu.Context,
                ActionRengaShowCase.HMD,
                ActionRengaViewType.All,
                "\\ObjectManager_setRoomToMesh.png",
                param =>
                {
                    // Same pattern as the other project-scope entries: a null list inside the
                    // progress overlay, with the publish inside the same delegate.
                    FormProgressOverlay.ShowProgress(
                        () =>
                        {
                            SetRoomToMesh(null);
                            _broker.Publish(new Message("renga/stat/" + PluginName + "/SetRoomToMesh/", "{\"name\":\"Определить положение устройств в проекте\"}"));
                        },
                        new IntPtr(import?.GetWindowHandle() ?? 0)
                    );
                },
                id: 9
            );
            Actions.Add(_action);

            _action = new(
                "Помещения - определить положение устройств",
                ActionRengaMenu.Context,
                ActionRengaShowCase.WithBridgeDevice,
                ActionRengaViewType.All,
                "\\ObjectManager_setRoomToMesh.png",
                param =>
                {
                    ExecuteAction(() =>
                    {
                        SetRoomToMesh(new List<int>());
                        _broker.Publish(new Message("renga/stat/" + PluginName + "/SetRoomToMeshSelected/", "{\"name\":\"Определить положение устройств\"}"));
                    });
                },
                id: 9
            );
            Actions.Add(_action);

            //Выделение линии
            _action = new(
                "Выделить линию",
                ActionRengaMenu.Context,
                ActionRengaShowCase.WithBridgeDevice,
                ActionRengaViewType.All,
                "\\ObjectManager_selectLine.png",
                param =>
                {
                    ExecuteAction(() =>
                    {
                        // The two line entries differ only in the second argument. This one passes
                        // false; the "Линия (+ коммуникации и шкаф)" entry passes true.
                        SelectLineByObjId(0, false);
                        _broker.Publish(new Message("renga/stat/" + PluginName + "/SelectLine/", "{\"name\":\"Выделить линию\"}"));
                    });
                },
                id: 1
            );
            Actions.Add(_action);

            _action = new(
                "Линия (+ коммуникации и шкаф)",
                ActionRengaMenu.Context,
                ActionRengaShowCase.WithBridgeDevice,
                ActionRengaViewType.All,
                "\\ObjectManager_selectLine.png",
                param =>
                {
                    ExecuteAction(() =>
                    {
                        SelectLineByObjId(0, true);
                        _broker.Publish(new Message("renga/stat/" + PluginName + "/SelectLineWithCables/", "{\"name\":\"Линия (+ коммуникации и шкаф)\"}"));
                    });
                },
                id: 2
            );
            Actions.Add(_action);

            _action = new(
                "Выделить ветвь",
                ActionRengaMenu.Context,
                ActionRengaShowCase.WithBridgeDevice,
                ActionRengaViewType.All,
                "",
                param =>
                {
                    ExecuteAction(() =>
                    {
                        // The branch entries mirror the line entries: false here, true in the
                        // variant that includes communications and cabinet.
                        SelectBranchByObjId(0, false);
                        _broker.Publish(new Message("renga/stat/" + PluginName + "/SelectBranch/", "{\"name\":\"Выделить ветвь\"}"));
                    });
                },
                id: 10
            );
            Actions.Add(_action);

            _action = new(
                "Ветвь (+ коммуникации и шкаф)",
                ActionRengaMenu.Context,
                ActionRengaShowCase.WithBridgeDevice,
                ActionRengaViewType.All,
                "",
                param =>
                {
                    ExecuteAction(() =>
                    {
                        SelectBranchByObjId(0, true);
                        _broker.Publish(new Message("renga/stat/" + PluginName + "/SelectBranchWithComms/", "{\"name\":\"Ветвь (+ коммуникации и шкаф)\"}"));
                    });
                },
                id: 11
            );
            Actions.Add(_action);

            _action = new(
                "Автонумерация устройств в проекте",
                ActionRengaMenu.Context,
                ActionRengaShowCase.HMD,
                ActionRengaViewType.All,
                "\\ObjectManager_autoNumerator.png",
                param =>
                {
                    FormProgressOverlay.ShowProgress(
                        () =>
                        {
                            AutoNumerator(null);
                            _broker.Publish(new Message("renga/stat/" + PluginName + "/Autonumerator/", "{\"name\":\"Автонумерация устройств в проекте\"}"));
                        },
                        new IntPtr(import?.GetWindowHandle() ?? 0)
                    );
                },
                id: 3
            );
            Actions.Add(_action);

            _action = new(
                "Автонумерация выделенного",
                ActionRengaMenu.Context,
                ActionRengaShowCase.WithBridgeDevice,
                ActionRengaViewType.All,
                "\\ObjectManager_autoNumerator.png",
                param =>
                {
                    ExecuteAction(() =>
                    {
                        // The selected-object numbering runs under the overlay inside
                        // ExecuteAction, so the hook check also happens after it.
                        FormProgressOverlay.ShowProgress(
                            () =>
                            {
                                AutoNumerator(new List<int>());
                                _broker.Publish(new Message("renga/stat/" + PluginName + "/AutonumeratorSelected/", "{\"name\":\"Автонумерация выделенного\"}"));
                            },
                            new IntPtr(import?.GetWindowHandle() ?? 0)
                        );
                    });
                },
                id: 3
            );
            Actions.Add(_action);

            //Дйствия с устройствами контрола и его текстом

            _action = new(
                "Передать свойства устройства -> контролы в проекте",
                ActionRengaMenu.Context,
                ActionRengaShowCase.HMD,
                ActionRengaViewType.All,
                "\\ObjectManager_copyPropertyFromObjToCtrls.png",
                param =>
                {
                    FormProgressOverlay.ShowProgress(
                        () =>
                        {
                            CopyPropertyFromObjsToCtrls(null);
                            _broker.Publish(new Message("renga/stat/" + PluginName + "/CopyPropertyFromObjToCtrls/", "{\"name\":\"Передать свойства устройства -> контролы в проекте\"}"));
                        },
                        new IntPtr(import?.GetWindowHandle() ?? 0)
                    );
                },
                id: 5
            );
            Actions.Add(_action);

            _action = new(
                "Передать свойства устройства -> контролы",
                ActionRengaMenu.Context,
                ActionRengaShowCase.WithBridgeDevice,
                ActionRengaViewType.All,
                "\\ObjectManager_copyPropertyFromObjToCtrls.png",
                param =>
                {
                    // This selection variant uses the overlay directly without ExecuteAction, so
                    // it does not call InitHook afterwards.
                    FormProgressOverlay.ShowProgress(
                        () =>
                        {
                            CopyPropertyFromObjsToCtrls(new List<int>());
                            _broker.Publish(new Message("renga/stat/" + PluginName + "/CopyPropertyFromObjToCtrlsSelected/", "{\"name\":\"Передать свойства устройства -> контролы\"}"));
                        },
                        new IntPtr(import?.GetWindowHandle() ?? 0)
                    );
                },
                id: 5
            );
            Actions.Add(_action);

            _action = new(
                "Передать свойства контролов -> устройства в проекте",
                ActionRengaMenu.Context,
                ActionRengaShowCase.HMD,
                ActionRengaViewType.All,
                "",
                param =>
                {
                    FormProgressOverlay.ShowProgress(
                        () => {
                            CopyPropertyFromCtrlsToObjs(null);
                            // Publishes through the Telemetry helper instead of building a Message
                            // by hand, as the two control-to-device entries do.
                            Telemetry.Publish(_broker, PluginName, "CopyPropertyFromCtrlsToObjs", "{\"name\":\"Передать свойства контролов -> устройства в проекте\"}");
                        },
                        new IntPtr(import?.GetWindowHandle() ?? 0)
                    );
                },
                id: 8
            );
            Actions.Add(_action);

            _action = new(
                "Передать свойства контролов -> устройства",
                ActionRengaMenu.Context,
                ActionRengaShowCase.WithBridgeDevice,
                ActionRengaViewType.All,
                "",
                param =>
                {
                    FormProgressOverlay.ShowProgress(
                        () => {
                            CopyPropertyFromCtrlsToObjs(new List<int>());
                            Telemetry.Publish(_broker, PluginName, "CopyPropertyFromCtrlsToObjsSelected", "{\"name\":\"Передать свойства контролов -> устройства\"}");
                        },
                        new IntPtr(import?.GetWindowHandle() ?? 0)
                    );
                },
                id: 8
            );
            Actions.Add(_action);

            _action = new(
                "Передать свойства текста -> контролы - в проекте",
                ActionRengaMenu.Context,
                ActionRengaShowCase.HMD,
                ActionRengaViewType.All,
                "",
                param =>
                {
                    FormProgressOverlay.ShowProgress(
                        () =>
                        {
                            CopyNumberingFromTextToControls(null);
                            _broker.Publish(new Message("renga/stat/" + PluginName + "/CopyNumberingFromTextToControls/", "{\"name\":\"Перенести нумерацию из текста в контролы в проекте\"}"));
                        },
                        new IntPtr(import?.GetWindowHandle() ?? 0)
                    );
                },
                id: 7
            );
            Actions.Add(_action);

            _action = new(
                "Передать свойства текста -> контролы",
                ActionRengaMenu.Context,
                ActionRengaShowCase.WithBridgeDevice,
                ActionRengaViewType.All,
                "",
                param =>
                {
                    ExecuteAction(() =>
                    {
                        CopyNumberingFromTextToControls(new List<int>());
                    });
                    // The publish sits outside the delegate given to ExecuteAction. It runs after
                    // both the operation and InitHook have returned.
                    _broker.Publish(new Message("renga/stat/" + PluginName + "/CopyNumberingFromTextToControlsSelected/", "{\"name\":\"Перенести нумерацию из текста в контролы\"}"));
                },
                id: 7
            );
            Actions.Add(_action);

            _action = new(
                "Перенести текст -> свойства текста - в проекте",
                ActionRengaMenu.Context,
                ActionRengaShowCase.HMD,
                ActionRengaViewType.All,
                "",
                param =>
                {
                    FormProgressOverlay.ShowProgress(
                        () =>
                        {
                            CopyTextFromRichTextToProperty(null);
                            _broker.Publish(new Message("renga/stat/" + PluginName + "/CopyTextToProperty/", "{\"name\":\"Перенести текст в свойство в проекте\"}"));
                        },
                        new IntPtr(import?.GetWindowHandle() ?? 0)
                    );
                },
                id: 6
            );
            Actions.Add(_action);

            _action = new(
                "Перенести текст -> свойства текста",
                ActionRengaMenu.Context,
                ActionRengaShowCase.WithBridgeDevice,
                ActionRengaViewType.All,
                "",
                param =>
                {
                    ExecuteAction(() =>
                    {
                        CopyTextFromRichTextToProperty(new List<int>());
                    });
                    // As with the text-to-controls selection entry, the statistics message is sent
                    // after ExecuteAction returns.
                    _broker.Publish(new Message("renga/stat/" + PluginName + "/CopyTextToPropertySelected/", "{\"name\":\"Перенести текст в свойство\"}"));
                },
                id: 6
            );
            Actions.Add(_action);
        }

        /// <summary>
        /// Runs the action on the calling thread, then makes sure the selection hook is registered.
        /// If the action throws, InitHook is skipped.
        /// </summary>
        private void ExecuteAction(System.Action action)
        {
            action();
            InitHook();
        }

        /// <summary>
        /// Fixed menu identifier reported to the host.
        /// </summary>
        public byte MenuId => 1;
        /// <summary>
        /// Static, and set by each constructor, so the most recently constructed instance wins.
        /// GetInstance returns null before any construction.
        /// </summary>
        static Handling _instance;
        public static Handling GetInstance() => _instance;

        /// <summary>
        /// Order matters here. Actions are built before anything can query them. The config layout
        /// is prepared before LoadConfig reads Const.fileConfig. OpenRenga assigns import before
        /// InitHook dereferences it.
        /// </summary>
        public Handling(object p)
        {
            PluginName = "ObjectManager";
            ActionsCreate();
            _instance = this;
            ToolPackageConventions.EnsureToolConfigLayout("ObjectManager");
            Velveren.Common.Configuration<Config>.Instance.LoadConfig(Const.fileConfig, true);
            OpenRenga(p);
            InitHook();            
        }

        /// <summary>
        /// Releases resources in a fixed order: lifecycle subscription, journal subscription and
        /// debounce, selection debounce, numerator overlay, and finally the manager form.
        /// </summary>
        public void Dispose()
        {
            _lifecycleSubscription?.Dispose();
            _lifecycleSubscription = null;
            if (_journalHandler != null && _broker != null)
            {
                // Any exception from Unsubscribe is swallowed so that the remaining cleanup still
                // runs.
                try { _broker.Unsubscribe("renga/event/navigator/journalRawDelta", _journalHandler); } catch { /* ignore */ }
            }
            _journalHandler = null;
            CancelJournalDebounce();
            _journalDebounce?.Dispose();
            _journalDebounce = null;
            CancelSelectionDebounce();
            _selectionDebounce?.Dispose();
            _selectionDebounce = null;
            FormNumeratorOverlay.DisposeInstance();
            // The window state is reset to Normal before Close, so a minimized or maximized form
            // is restored first.
            if (ObjectManagerWeb.Instance != null)
            {
                var f = ObjectManagerWeb.GetInstance();
                f.WindowState = FormWindowState.Normal;
                f.Close();
            }
        }

        /// <summary>
        /// Starts a bridge connection only when import is null, so repeated calls do not create a
        /// second App.
        /// </summary>
        public void OpenRenga(object param)
        {
            if (import == null)
                Start(new OpenParam { Mode = OpenMode.BRIDGE, Param = param});
        }

        //Показать менеджер объектов
        public bool ShowManagerObject(object param)
        {
            // Returns false without showing anything when import is missing or Renga reports a
            // window handle of 0. Otherwise it shows the form owned by the Renga main window,
            // prepares the numerator overlay from config, and runs SelectionAction directly so the
            // view reflects the current selection without waiting for a hook event.
            if (import == null)
            {
                logger.Error("Renga import is not available");
                return false;
            }

            var form = ObjectManagerWeb.GetInstance();
            var windowHandle = import.GetWindowHandle();

            if (windowHandle == 0)
            {
                logger.Error("Failed to get Renga window handle");
                return false;
            }

            var hWndMain = new IntPtr(windowHandle);
            form.ShowWithOwner(hWndMain);
            FormNumeratorOverlay.EnsureFromConfig();
            // После повторного Show (или на вкладке «Хитницы») обновить линии от выделения.
            SelectionAction(null, EventArgs.Empty);

            return true;

        }

        //Инициализация перехвата
        private void InitHook()
        {
            // Registers OnModelSelectionChangedDebounced as the selection callback on first use
            // only. If import is null this call throws.
            if (!hookInited)
            {
                import.InitHook(OnModelSelectionChangedDebounced);
                hookInited = true;
            }
        }

        /// <summary>Повторное создание хука выделения (после пакетных правок свойств).</summary>
        public void EnsureSelectionHook()
            => InitHook();

        /// <summary>
        /// Returns true when either the manager form is shown or the numerator overlay needs
        /// selected meshes; only then is selection state worth maintaining.
        /// </summary>
        private bool NeedSelectionUi()
            => ObjectManagerWeb.isShow() || FormNumeratorOverlay.NeedsSelectionMeshes;

        //Снятие перехвата
        private void DisposeHook()
        {
            // Any pending debounce is cancelled before the hook is removed, so a queued callback
            // does not run afterwards. Clearing hookInited lets the next InitHook register the
            // hook again.
            CancelSelectionDebounce();
            import.DisposeHook();
            hookInited = false;
        }

        private void CancelSelectionDebounce()
            => _selectionDebounce?.Cancel();

        /// <summary>
        /// Drops events inside the ignore window set by SelectObjects and SelectAndShowObject.
        /// Otherwise it arms the debounce for 150 ms. The UI host is the manager form if it is not
        /// disposed, otherwise the numerator overlay; if neither is alive, null is passed.
        /// </summary>
        private void OnModelSelectionChangedDebounced(object? sender, EventArgs args)
        {
            if (Environment.TickCount64 < _ignoreSelectionUntilTick)
            {
                return;
            }

            _selectionDebounce ??= new Velveren.Common.RengaSelectionDebounce();
            var managerForm = ObjectManagerWeb.GetInstanceIfExists();
            Control? uiHost = managerForm is { IsDisposed: false }
                ? managerForm
                : FormNumeratorOverlay.GetInstanceIfExists();
            _selectionDebounce.Arm(SelectionDebounceMs, () => RunSelectionActionOnUi(SelectionActionCore), uiHost is { IsDisposed: false } ? uiHost : null);
        }

        /// <summary>
        /// Picks the UI host again when the timer fires, because a form may have closed since Arm
        /// was called. When that host needs marshalling, the action is posted with BeginInvoke and
        /// the method returns at once; otherwise the action runs on the current thread.
        /// </summary>
        private void RunSelectionActionOnUi(Action action)
        {
            try
            {
                var managerForm = ObjectManagerWeb.GetInstanceIfExists();
                var numeratorForm = FormNumeratorOverlay.GetInstanceIfExists();
                Control? uiHost = managerForm is { IsDisposed: false }
                    ? managerForm
                    : numeratorForm;

                if (uiHost is { IsDisposed: false } && uiHost.InvokeRequired)
                {
                    uiHost.BeginInvoke(action);
                    return;
                }

                action();
            }
            catch (Exception ex)
            {
                // On any exception the action is logged at Debug level and then run once more
                // directly, with a second failure swallowed. An exception thrown by the action
                // itself on the direct path also leads to this second run.
                logger.Debug(ex, "RunSelectionActionOnUi");
                try { action(); }
                catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Does nothing when no UI consumes selection. It prefers the manager form and clears it
        /// through a blocking Invoke on its thread. Otherwise it asks the numerator overlay to
        /// refresh from this class. Errors are only logged.
        /// </summary>
        private void ClearSelectionStateWhenNoProject()
        {
            if (!NeedSelectionUi()) return;
            try
            {
                var managerForm = ObjectManagerWeb.GetInstanceIfExists();
                if (managerForm is { IsDisposed: false })
                {
                    managerForm.Invoke(new Action(managerForm.ClearSelectionState));
                    return;
                }

                FormNumeratorOverlay.PushFromHandling();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка очистки выделения при закрытом проекте");
            }
        }

        /// <summary>
        /// import is replaced before Open is attempted. A failed Open is logged but not signalled
        /// to the caller, so import stays non-null afterwards.
        /// </summary>
        public void Start(OpenParam openParam)
        {
            logger.Info("Запуск плагина " + GetType().Namespace);
            import = new Velveren.Import.Renga.App();

            if (!import.Open(openParam))
                logger.Error("Невозможно подключиться к источнику данных");
        }

        /// <summary>
        /// Выделение устройств в проводнике Renga без полного перепоиска в SelectionAction.
        /// </summary>
        public bool SelectObjects(List<int> ids, bool addToSelection = false)
        {
            // Keeps ids greater than zero, without duplicates. With addToSelection, the current
            // ids go first and the new ones follow. For example, currentIds {-1, 5, 7} with ids
            // {7, 9, 0} gives {5, 7, 9}. An empty result returns false before Renga is touched,
            // even when current ids exist.
            try
            {
                var valid = (ids ?? new List<int>()).Where(i => i > 0).Distinct().ToList();

                if (addToSelection && valid.Count > 0)
                {
                    valid = currentIds.Where(i => i > 0)
                        .Concat(valid)
                        .Distinct()
                        .ToList();
                }

                if (valid.Count == 0)
                    return false;

                // Гасим ответное событие выделения после наших вызовов Renga (синхронные и deferred).
                _ignoreSelectionUntilTick = Environment.TickCount64 + SelectionDebounceMs + 100;
                CancelSelectionDebounce();
                // Renga is always called with addToSelection: true, whatever the parameter says.
                // Any exception in this method yields false.
                return import.SelectObject(valid, addToSelection: true);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// All out values are set first, so they are defined on every early return.
        /// </summary>
        public bool ReconnectRoute(int routeId, string end, int objectId, int portIndex,
            out int newRouteId, out string error, int breakRouteId = 0)
        {
            newRouteId = 0;
            error = null;
            if (import?.RengaApp == null)
            {
                error = "Нет приложения Renga.";
                return false;
            }

            // The end name is matched case-insensitively: "Source" selects the source end,
            // "TARGET" the target end, and anything else returns an error without calling
            // RouteReconnect.
            var isSource = string.Equals(end, "source", StringComparison.OrdinalIgnoreCase);
            if (!isSource && !string.Equals(end, "target", StringComparison.OrdinalIgnoreCase))
            {
                error = "Не указан конец трассы.";
                return false;
            }

            // The actual move, including the optional breakRouteId, is delegated. newRouteId and
            // error come straight from TryMoveEnd.
            return RouteReconnect.TryMoveEnd(
                import.RengaApp, routeId, isSource, objectId, portIndex, out newRouteId, out error, breakRouteId);
        }

        public bool PreviewSwapRoutePorts(int objectId, int portA, int portB,
            out int routeA, out int routeB, out int badBefore, out int badAfter, out string error)
        {
            // All four counters and both route ids start at 0, so a missing Renga app returns
            // zeros alongside the error text.
            routeA = routeB = badBefore = badAfter = 0;
            error = null;
            if (import?.RengaApp == null)
            {
                error = "Нет приложения Renga.";
                return false;
            }

            // Preview only reports routes and the before/after counts from PreviewSwap. Nothing in
            // this method changes the model.
            return RouteReconnect.PreviewSwap(import.RengaApp, objectId, portA, portB,
                out routeA, out routeB, out badBefore, out badAfter, out error);
        }

        public bool SwapRoutePorts(int objectId, int portA, int portB,
            out int newRouteA, out int newRouteB, out int oldRouteA, out int oldRouteB, out string error)
        {
            // Old and new route ids default to 0, so the caller can see that no swap happened when
            // Renga is unavailable.
            newRouteA = newRouteB = oldRouteA = oldRouteB = 0;
            error = null;
            if (import?.RengaApp == null)
            {
                error = "Нет приложения Renga.";
                return false;
            }

            return RouteReconnect.TrySwapPorts(import.RengaApp, objectId, portA, portB,
                out newRouteA, out newRouteB, out oldRouteA, out oldRouteB, out error);
        }

        public bool ReverseRoute(int routeId, out int newRouteId, out int sourceId, out int targetId, out string error)
        {
            newRouteId = 0; sourceId = 0; targetId = 0;
            error = null;
            // Same guard as the other route methods: no Renga app means an error text and false,
            // with every out value left at 0.
            if (import?.RengaApp == null) { error = "Нет приложения Renga."; return false; }
            return RouteReconnect.TryReverse(import.RengaApp, routeId, out newRouteId, out sourceId, out targetId, out error);
        }

        public bool ConnectRoute(int fromId, int fromPort, int toId, int toPort,
            bool startIsSource, out int newRouteId, out int replacedRouteId, out string error, int breakRouteId = 0)
        {
            newRouteId = 0; replacedRouteId = 0;
            error = null;
            if (import?.RengaApp == null) { error = "Нет приложения Renga."; return false; }
            // startIsSource and breakRouteId are passed through unchanged; replacedRouteId reports
            // which route TryConnect replaced, if any.
            return RouteReconnect.TryConnect(import.RengaApp, fromId, fromPort, toId, toPort, startIsSource,
                out newRouteId, out replacedRouteId, out error, breakRouteId);
        }

        /// <summary>Выделение трассы в сцене + показ 3D-ячейки (вкладка «Хитницы»).</summary>
        public bool SelectAndShowObject(List<int> ids)
        {
            // Applies the same filtering as SelectObjects but never merges with currentIds. For
            // example, ids {0, 12, 12, 4} become {12, 4}, and the camera is moved to 12. The
            // return value reflects only the selection call; an exception from either call returns
            // false.
            try
            {
                var valid = (ids ?? new List<int>()).Where(i => i > 0).Distinct().ToList();
                if (valid.Count == 0) return false;

                // Sets the same 250 ms echo suppression as SelectObjects before the selection and
                // the camera move.
                _ignoreSelectionUntilTick = Environment.TickCount64 + SelectionDebounceMs + 100;
                CancelSelectionDebounce();
                var selOk = import.SelectObject(valid, true);
                import.SetCameraToMeshById(valid.First());
                return selOk;
            }
            catch
            {
                return false;
            }
        }
   }
}
