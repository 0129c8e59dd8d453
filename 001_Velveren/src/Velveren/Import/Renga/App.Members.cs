using Renga;

namespace Velveren.Import.Renga
{
    /// <summary>
    /// Поля App, которые использует его основной файл
    /// </summary>
    public partial class App
    {
        // Источник событий выделения (InitHook / DisposeHook)
        private SelectionEventSource eventSelection;
    }
}
