using Renga;

namespace Velveren.Import.Renga
{
    /// <summary>
    /// Члены App для инструментов на событиях хоста (006 и др.): проект, активный вид, выделение
    /// и его смена, проверка доступности модели
    /// </summary>
    public partial class App
    {
        private RengaComGuard comGuard;

        public RengaComGuard ComGuard => comGuard ??= new RengaComGuard(() => renga);

        public IProject GetProject() => renga != null && renga.HasProject() ? renga.Project : null;

        public IView GetActiveView() => renga != null && renga.HasProject() ? renga.ActiveView : null;

        public List<int> GetSelectedObjects()
        {
            var ids = renga?.Selection?.GetSelectedObjects();
            return ids == null ? new List<int>() : ids.Cast<object>().Select(Convert.ToInt32).ToList();
        }

        /// <summary>
        /// Подписка на смену выделения в хосте; Dispose отписывает
        /// </summary>
        public IDisposable SubscribeModelSelectionChanged(EventHandler handler)
        {
            var source = new SelectionEventSource(renga.Selection);
            source.ModelSelectionChanged += handler;
            return source;
        }
    }
}
