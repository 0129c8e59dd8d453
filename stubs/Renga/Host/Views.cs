// Stand-in for the host application: switching the active view. The 3D view is the project's
// model view (View.cs); the drawing view shows the project's first drawing, if it has one
// (ObjectManager.cs); any other view type is a plain view that only tells its type and number.

namespace Renga
{
    public partial class ApplicationClass
    {
        private static IView _otherView;
        private static int _lastViewId = 1;

        /// <summary>
        /// Делает активным вид этого типа (как выбор вкладки вида в хосте)
        /// </summary>
        public void ActivateView(ViewType type)
        {
            if (_project == null) return;
            _otherView = type == ViewType.ViewType_View3D ? null : DrawingView.For(_project, type, ++_lastViewId) ?? new PlainView(type, _lastViewId);
        }
    }

    public sealed partial class PlainView : IView
    {
        public PlainView(ViewType type, int id)
        {
            Type = type;
            Id = id;
        }

        public int Id { get; }
        public ViewType Type { get; }
        void IView._VtblGap1_1() { }
    }
}
