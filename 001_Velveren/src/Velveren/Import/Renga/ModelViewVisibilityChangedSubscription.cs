using Renga;

namespace Velveren.Import.Renga
{
    /// <summary>
    /// Подписка на показ и скрытие объектов в активном виде модели (shown ids, hidden ids) и на
    /// закрытие проекта. Refresh заново привязывается к активному виду (после смены вида).
    /// </summary>
    public sealed class ModelViewVisibilityChangedSubscription : IDisposable
    {
        private readonly IApplication _app;
        private readonly Action<int[], int[]> _visibilityChanged;
        private readonly Action _resubscribe;
        private readonly ApplicationEventSource _appEvents;
        private ModelViewEventSource _viewEvents;

        public ModelViewVisibilityChangedSubscription(IApplication app, Action<int[], int[]> visibilityChanged,
            Action<string> projectClosedCallback, Action resubscribeCallback)
        {
            _app = app;
            _visibilityChanged = visibilityChanged;
            _resubscribe = resubscribeCallback;
            _appEvents = new ApplicationEventSource(app);
            if (projectClosedCallback != null)
                _appEvents.ProjectClosed += () => projectClosedCallback("project_closed");
            Attach();
        }

        /// <summary>
        /// Id вида, к которому привязана подписка (-1 - ни к какому)
        /// </summary>
        public int ViewId { get; private set; } = -1;

        public bool IsHookAttached => _viewEvents != null;

        private void Attach()
        {
            var view = _app.HasProject() ? _app.ActiveView as IModelView : null;
            if (view == null) return;
            _viewEvents = new ModelViewEventSource(view);
            if (_visibilityChanged != null) _viewEvents.ObjectsVisibilityChanged += _visibilityChanged;
            ViewId = view.Id;
        }

        private void Detach()
        {
            _viewEvents?.Dispose();
            _viewEvents = null;
            ViewId = -1;
        }

        public void Refresh()
        {
            Detach();
            Attach();
            _resubscribe?.Invoke();
        }

        public void Dispose()
        {
            Detach();
            _appEvents.Dispose();
        }
    }
}
