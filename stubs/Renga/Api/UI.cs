// Stand-in declarations of the host's UI API (namespace Renga) that the start (InitApp) uses:
// actions, panel extensions, context menus, images, message boxes and the plug-in entry point.
// Written from their callers; the in-memory host in ../Host implements them.

namespace Renga
{
    /// <summary>
    /// The plug-in entry point the host calls.
    /// </summary>
    public interface IPlugin
    {
        bool Initialize(string pluginFolder);
        void Stop();
    }

    public partial interface IApplication
    {
        IUI UI { get; }
    }

    public partial interface IUI
    {
        IAction CreateAction();
        IImage CreateImage();
        IUIPanelExtension CreateUIPanelExtension();
        IContextMenu CreateContextMenu();
        void AddExtensionToPrimaryPanel(IUIPanelExtension extension);
        void AddExtensionToActionsPanel(IUIPanelExtension extension, ViewType viewType);
        void AddContextMenu(Guid id, IContextMenu contextMenu, ViewType viewType, ContextMenuShowCase showCase);
        void ShowMessageBox(MessageIcon icon, string title, string message);
    }

    public partial interface IAction
    {
        string DisplayName { get; set; }
        IImage Icon { get; set; }
    }

    public partial interface IImage
    {
        void LoadFromData(Array data, ImageFormat format);
        void LoadFromFile(string path);
    }

    public partial interface IUIPanelExtension
    {
        void AddToolButton(IAction action);
    }

    public partial interface IContextMenu
    {
        IContextMenuNodeItem AddNodeItem();
    }

    public partial interface IContextMenuNodeItem
    {
        string DisplayName { get; set; }
        void AddActionItem(IAction action);
    }

    public enum MessageIcon
    {
        MessageIcon_Info,
        MessageIcon_Warning,
        MessageIcon_Error
    }

    public enum ImageFormat
    {
        ImageFormat_PNG,
        ImageFormat_BMP,
        ImageFormat_ICO
    }

    public enum ContextMenuShowCase
    {
        ContextMenuShowCase_Scene,
        ContextMenuShowCase_SingleSelectedItem,
        ContextMenuShowCase_MultipleSelectedItems
    }
}
