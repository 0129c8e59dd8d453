// Stand-in for the host SDK's small event-source helpers: ActionEventSource (an action was
// pressed) and ApplicationEventSource (project opened, created, saved, about to close, closed).
// The session raises the project events through the internal Notify* methods below.

namespace Renga
{
    public partial class ActionEventSource : IDisposable
    {
        private ActionClass _action;

        public ActionEventSource(IAction action)
        {
            _action = (ActionClass)action;
            _action.Pressed += OnPressed;
        }

        public event EventHandler Triggered;

        private void OnPressed(object sender, EventArgs e) => Triggered?.Invoke(this, EventArgs.Empty);

        public void Dispose()
        {
            if (_action != null) _action.Pressed -= OnPressed;
            _action = null;
        }
    }

    public partial class ProjectCloseEventArgs : EventArgs
    {
    }

    public partial class ApplicationEventSource : IDisposable
    {
        // Every live source of the session; all instances serve the one running application.
        private static readonly List<ApplicationEventSource> _live = new List<ApplicationEventSource>();

        public ApplicationEventSource(IApplication application)
        {
            if (application == null) throw new ArgumentNullException(nameof(application));
            lock (_live) _live.Add(this);
        }

        public event Action<string> ProjectOpened;
        public event Action ProjectCreated;
        public event Action<string> ProjectSaved;
        public event Action<ProjectCloseEventArgs> BeforeProjectClose;
        public event Action ProjectClosed;

        public void Dispose()
        {
            lock (_live) _live.Remove(this);
        }

        private static ApplicationEventSource[] Live()
        {
            lock (_live) return _live.ToArray();
        }

        internal static void NotifyProjectOpened(string filePath)
        {
            foreach (var s in Live()) s.ProjectOpened?.Invoke(filePath);
        }

        internal static void NotifyProjectCreated()
        {
            foreach (var s in Live()) s.ProjectCreated?.Invoke();
        }

        internal static void NotifyProjectSaved(string filePath)
        {
            foreach (var s in Live()) s.ProjectSaved?.Invoke(filePath);
        }

        internal static void NotifyBeforeProjectClose()
        {
            var args = new ProjectCloseEventArgs();
            foreach (var s in Live()) s.BeforeProjectClose?.Invoke(args);
        }

        internal static void NotifyProjectClosed()
        {
            foreach (var s in Live()) s.ProjectClosed?.Invoke();
        }
    }
}
