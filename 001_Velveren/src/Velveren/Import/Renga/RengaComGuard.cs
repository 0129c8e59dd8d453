namespace Velveren.Import.Renga
{
    /// <summary>
    /// Можно ли сейчас обращаться к модели хоста через App: есть приложение и открытый проект и
    /// модель не закрыта (RengaComLifecycleGuard). Паузу после открытия ждут сами задачи, которым
    /// она нужна (RengaComLifecycleGuard.RemainingModelSettleMs): обработчики события "opened"
    /// обращаются к модели сразу.
    /// </summary>
    public sealed class RengaComGuard
    {
        private readonly Func<global::Renga.IApplication> _app;

        public RengaComGuard(Func<global::Renga.IApplication> app) => _app = app;

        private bool HasProject()
        {
            try
            {
                var app = _app();
                return app != null && app.HasProject();
            }
            catch
            {
                return false;
            }
        }

        public bool CanQueryModelSkipSettle() => !RengaComLifecycleGuard.ProjectModelClosed && HasProject();

        public bool CanQueryModel() => CanQueryModelSkipSettle();

        public bool CanQueryPropertyManager()
        {
            try
            {
                return CanQueryModel() && _app().Project.PropertyManager != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Снимает устаревший признак "модель закрыта", если в хосте открыт проект
        /// </summary>
        public bool TryHeal()
        {
            if (!RengaComLifecycleGuard.ProjectModelClosed || !HasProject()) return false;
            RengaComLifecycleGuard.NotifyOpened();
            return true;
        }
    }
}
