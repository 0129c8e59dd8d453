// Stand-in for the host's UI, in memory: actions, images, panel extensions, context menus and
// message boxes. Registrations and messages are recorded here; the host example (stubs/RengaHost)
// shows them as buttons and lists and presses the actions.
using System.Drawing;

namespace Renga
{
    public partial class ApplicationClass
    {
        // One UI for the one session, like the rest of the session state.
        private static readonly UIClass _ui = new UIClass();

        public IUI UI => _ui;
    }

    public partial class UIClass : IUI
    {
        private readonly object _lock = new object();
        private readonly List<UIPanelExtensionClass> _primaryPanel = new List<UIPanelExtensionClass>();
        private readonly List<(UIPanelExtensionClass Panel, ViewType View)> _actionsPanels = new List<(UIPanelExtensionClass, ViewType)>();
        private readonly List<(Guid Id, ContextMenuClass Menu, ViewType View, ContextMenuShowCase ShowCase)> _contextMenus = new List<(Guid, ContextMenuClass, ViewType, ContextMenuShowCase)>();
        private readonly List<(MessageIcon Icon, string Title, string Text)> _messages = new List<(MessageIcon, string, string)>();

        /// <summary>Raised on the caller's thread for every message box shown (no modal dialog).</summary>
        public event Action<(MessageIcon Icon, string Title, string Text)> MessageShown;

        public IReadOnlyList<UIPanelExtensionClass> PrimaryPanel { get { lock (_lock) return _primaryPanel.ToArray(); } }
        public IReadOnlyList<(UIPanelExtensionClass Panel, ViewType View)> ActionsPanels { get { lock (_lock) return _actionsPanels.ToArray(); } }
        public IReadOnlyList<(Guid Id, ContextMenuClass Menu, ViewType View, ContextMenuShowCase ShowCase)> ContextMenus { get { lock (_lock) return _contextMenus.ToArray(); } }
        public IReadOnlyList<(MessageIcon Icon, string Title, string Text)> Messages { get { lock (_lock) return _messages.ToArray(); } }

        public IAction CreateAction() => new ActionClass();
        public IImage CreateImage() => new ImageClass();
        public IUIPanelExtension CreateUIPanelExtension() => new UIPanelExtensionClass();
        public IContextMenu CreateContextMenu() => new ContextMenuClass();

        public void AddExtensionToPrimaryPanel(IUIPanelExtension extension)
        {
            lock (_lock) _primaryPanel.Add((UIPanelExtensionClass)extension);
        }

        public void AddExtensionToActionsPanel(IUIPanelExtension extension, ViewType viewType)
        {
            lock (_lock) _actionsPanels.Add(((UIPanelExtensionClass)extension, viewType));
        }

        public void AddContextMenu(Guid id, IContextMenu contextMenu, ViewType viewType, ContextMenuShowCase showCase)
        {
            lock (_lock) _contextMenus.Add((id, (ContextMenuClass)contextMenu, viewType, showCase));
        }

        public void ShowMessageBox(MessageIcon icon, string title, string message)
        {
            var shown = (icon, title, message);
            lock (_lock) _messages.Add(shown);
            MessageShown?.Invoke(shown);
        }
    }

    public partial class ActionClass : IAction
    {
        private string _displayName;
        private IImage _icon;

        public string DisplayName { get => _displayName; set { _displayName = value; Changed?.Invoke(this, EventArgs.Empty); } }
        public IImage Icon { get => _icon; set { _icon = value; Changed?.Invoke(this, EventArgs.Empty); } }

        /// <summary>Raised when the name or the icon changes, so a shown button can follow.</summary>
        public event EventHandler Changed;

        // Every ActionEventSource made for this action listens here.
        internal event EventHandler Pressed;

        /// <summary>Presses the action, as the user does on its button or menu item.</summary>
        public void Trigger() => Pressed?.Invoke(this, EventArgs.Empty);
    }

    public partial class ImageClass : IImage
    {
        public byte[] Data { get; private set; }
        public string FilePath { get; private set; }

        public void LoadFromData(Array data, ImageFormat format)
        {
            var bytes = new byte[data.Length];
            Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
            Data = bytes;
            FilePath = null;
        }

        public void LoadFromFile(string path)
        {
            Data = File.ReadAllBytes(path);
            FilePath = path;
        }

        /// <summary>The loaded picture for display, or null when nothing decodable is loaded.</summary>
        public Image ToImage()
        {
            if (Data == null) return null;
            try
            {
                var image = new Bitmap(new MemoryStream(Data));
                // Mono's GDI+ may accept undecodable bytes and fail on first use.
                return image.Width > 0 ? image : null;
            }
            catch (ArgumentException) { return null; }
        }
    }

    public partial class UIPanelExtensionClass : IUIPanelExtension
    {
        private readonly List<ActionClass> _buttons = new List<ActionClass>();

        public IReadOnlyList<ActionClass> Buttons { get { lock (_buttons) return _buttons.ToArray(); } }

        public void AddToolButton(IAction action)
        {
            lock (_buttons) _buttons.Add((ActionClass)action);
        }
    }

    public partial class ContextMenuClass : IContextMenu
    {
        private readonly List<ContextMenuNodeItemClass> _nodes = new List<ContextMenuNodeItemClass>();

        public IReadOnlyList<ContextMenuNodeItemClass> Nodes { get { lock (_nodes) return _nodes.ToArray(); } }

        public IContextMenuNodeItem AddNodeItem()
        {
            var node = new ContextMenuNodeItemClass();
            lock (_nodes) _nodes.Add(node);
            return node;
        }
    }

    public partial class ContextMenuNodeItemClass : IContextMenuNodeItem
    {
        private readonly List<ActionClass> _actions = new List<ActionClass>();

        public string DisplayName { get; set; }
        public IReadOnlyList<ActionClass> Actions { get { lock (_actions) return _actions.ToArray(); } }

        public void AddActionItem(IAction action)
        {
            lock (_actions) _actions.Add((ActionClass)action);
        }
    }
}
