namespace Velveren.Interface
{
    /// <summary>
    /// Где InitApp размещает действие: меню инструментов, панель действий модели или контекстное
    /// меню. Остальные имена - те же места под именами, которые используют плагины.
    /// </summary>
    public enum ActionRengaMenu
    {
        ObnobexPluginMenu = 0,
        ModelActionsPanel = 1,
        ContextMenu = 2,
        Tools = ObnobexPluginMenu,
        Files = ObnobexPluginMenu,
        File = ObnobexPluginMenu,
        Main = ObnobexPluginMenu,
        Modules = ObnobexPluginMenu,
        Collaboration = ObnobexPluginMenu,
        Widget = ObnobexPluginMenu,
        Selection = ObnobexPluginMenu,
        ResetZGroup = ObnobexPluginMenu,
        Context = ContextMenu
    }

    /// <summary>
    /// Когда показывать действие
    /// </summary>
    public enum ActionRengaShowCase
    {
        Any,
        Always,
        Allways,
        Show,
        Close,
        ObjectInModel,
        SelectedInExplorer,
        // 010: действия над выделением - в контекстном меню объекта, над всем проектом - во втором
        WithBridgeDevice = ObjectInModel,
        HMD = SelectedInExplorer,
        ObjectsSelected,
        SelectionInDocumentTreeIsNotEmpty,
        // Контекстное меню объекта модели (007): там, где InitApp размещает ObjectInModel
        ContextGeometry = ObjectInModel
    }

    /// <summary>
    /// Виды, в которых доступно действие (флаги)
    /// </summary>
    [Flags]
    public enum ActionRengaViewType
    {
        Unknown = 0,
        None = 0,
        No = 0,
        Irrelevant = 0,
        Default = 0,
        ModelView = 1,
        Model = ModelView,
        ProjectTree = 2,
        AnyView = ModelView | ProjectTree,
        All = AnyView
    }

    /// <summary>
    /// Действие плагина: заголовок, место, значок и обработчик
    /// </summary>
    public class RengaAction
    {
        public delegate void ActionHandler(object param);

        private readonly ActionHandler _actionHandler;

        public string Title { get; }
        public ActionRengaMenu ActionMenu { get; }
        public ActionRengaShowCase ActionShowCase { get; }
        public ActionRengaViewType ActionViewType { get; }
        public string IconFileName { get; }
        public byte MenuId { get; }
        public int OrderBy { get; }

        public RengaAction(string caption, ActionRengaMenu menu, ActionRengaShowCase showCase, ActionRengaViewType viewType,
            string icon, ActionHandler actionHandler, byte id, int priority)
        {
            Title = caption;
            ActionMenu = menu;
            ActionShowCase = showCase;
            ActionViewType = viewType;
            IconFileName = icon;
            _actionHandler = actionHandler;
            MenuId = id;
            OrderBy = priority;
        }

        public RengaAction(string caption, ActionRengaMenu menu, ActionRengaShowCase showCase, ActionRengaViewType viewType,
            string icon, ActionHandler actionHandler, int priority)
            : this(caption, menu, showCase, viewType, icon, actionHandler, 0, priority) { }

        public RengaAction(string caption, ActionRengaMenu menu, ActionRengaShowCase showCase,
            string icon, ActionHandler actionHandler, byte id, int priority)
            : this(caption, menu, showCase, ActionRengaViewType.Unknown, icon, actionHandler, id, priority) { }

        // 010: id задаётся по имени, порядок необязателен; id вне byte (999) - наследовать MenuId плагина
        public RengaAction(string caption, ActionRengaMenu menu, ActionRengaShowCase showCase, ActionRengaViewType viewType,
            string icon, ActionHandler actionHandler, int priority = 0, int id = 0)
            : this(caption, menu, showCase, viewType, icon, actionHandler, id is >= 0 and <= byte.MaxValue ? (byte)id : (byte)0, priority) { }

        /// <summary>
        /// Запускает обработчик с объектом приложения
        /// </summary>
        public void Execute(object param) => _actionHandler?.Invoke(param);
    }
}
