// Stand-in for the host application: the pinned state of model objects and the host SDK's helper
// ModelViewEventSource, which raises ObjectsVisibilityChanged(shown ids, hidden ids) when objects
// of its model view are shown or hidden.
namespace Renga
{
    public partial class ModelObject
    {
        public bool Pinned { get; set; }
    }

    public partial class ModelView
    {
        internal event Action<int[], int[]> VisibilityChanged;

        private void OnVisibilityChanged(Array objectIds, bool visible)
        {
            var ids = objectIds.Cast<object>().Select(Convert.ToInt32).ToArray();
            VisibilityChanged?.Invoke(visible ? ids : new int[0], visible ? new int[0] : ids);
        }
    }

    public partial class ModelViewEventSource : IDisposable
    {
        private ModelView _view;

        public ModelViewEventSource(IModelView view)
        {
            _view = (ModelView)view;
            _view.VisibilityChanged += OnChanged;
        }

        public event Action<int[], int[]> ObjectsVisibilityChanged;

        private void OnChanged(int[] shown, int[] hidden) => ObjectsVisibilityChanged?.Invoke(shown, hidden);

        public void Dispose()
        {
            if (_view != null) _view.VisibilityChanged -= OnChanged;
            _view = null;
        }
    }
}
