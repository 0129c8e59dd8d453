// Stand-in for the host application: the application object of the one running session (every
// `new ApplicationClass()` serves it), with the open project, the selection and its change events,
// the active 3D view and the IFC export settings.
using System.Globalization;

namespace Renga
{
    public partial class ApplicationClass : Application
    {
        private static Project _project;
        private static ModelView _view;
        private static readonly Selection _selection = new Selection();
        private static bool _visible = true;

        /// <summary>
        /// Окно хоста - первая открытая форма процесса (Mono не знает MainWindowHandle)
        /// </summary>
        public int GetMainWindowHandle() => System.Windows.Forms.Application.OpenForms.Count > 0
            ? (int)System.Windows.Forms.Application.OpenForms[0].Handle
            : (int)System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;

        public IView ActiveView => (IView)_otherView ?? _view;

        public bool HasProject() => _project != null;

        public IProject Project => _project;

        public ISelection Selection => _selection;

        public string GetCurrentLocale() => CultureInfo.CurrentUICulture.Name;

        /// <summary>
        /// Открывает файл проекта (формат - см. Project.cs); 0 - успех, 1 - файл не прочитан
        /// </summary>
        public int OpenProject(string fileName)
        {
            Project project;
            try
            {
                project = new Project(fileName);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Project {fileName} not opened: {ex.Message}");
                return 1;
            }
            if (_project != null) CloseProject(true);
            _project = project;
            _view = new ModelView(project);
            ApplicationEventSource.NotifyProjectOpened(fileName);
            return 0;
        }

        public int CloseProject(bool discardChanges)
        {
            if (_project == null) return 1;
            ApplicationEventSource.NotifyBeforeProjectClose();
            _selection.SetSelectedObjects(new int[0]);
            _project = null;
            _view = null;
            _otherView = null;
            ApplicationEventSource.NotifyProjectClosed();
            return 0;
        }

        public void Quit()
        {
            CloseProject(true);
            _visible = false;
            QuitRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The host program (stubs/RengaHost) ends itself on this
        /// </summary>
        public static event EventHandler QuitRequested;

        public bool Visible { get => _visible; set => _visible = value; }

        public IIfcExportSettings CreateIfcExportSettings() => new IfcExportSettings();

        public ProductVersion Version => HostVersion();
    }

    /// <summary>
    /// Выделение объектов сессии; событие Changed - при смене набора id
    /// </summary>
    public partial class Selection : ISelection
    {
        private int[] _ids = new int[0];

        public event EventHandler Changed;

        public Array GetSelectedObjects() => _ids.ToArray();

        public void SetSelectedObjects(Array objectIds)
        {
            var ids = objectIds.Cast<object>().Select(Convert.ToInt32).ToArray();
            if (ids.SequenceEqual(_ids)) return;
            _ids = ids;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Источник события смены выделения (помощник SDK хоста)
    /// </summary>
    public partial class SelectionEventSource : IDisposable
    {
        private readonly Selection _selection;

        public SelectionEventSource(ISelection selection)
        {
            _selection = (Selection)selection;
            _selection.Changed += OnChanged;
        }

        public event EventHandler ModelSelectionChanged;

        private void OnChanged(object sender, EventArgs e) => ModelSelectionChanged?.Invoke(this, e);

        public void Dispose() => _selection.Changed -= OnChanged;
    }

    public partial class IfcExportSettings : IIfcExportSettings
    {
        public string ValueMappingFilePath { get; set; } = "";
        public string EntityTypeMappingFilePath { get; set; } = "";
        public string LayerMappingFilePath { get; set; } = "";
    }
}
