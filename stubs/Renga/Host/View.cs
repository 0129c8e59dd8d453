// Stand-in for the host application: the active 3D view of the open project, with object
// visibility, visual styles and its camera. The camera starts looking at the centre of the
// objects' boxes from above and to the side.

namespace Renga
{
    public partial class ModelView : IModelView, IView3DParams
    {
        private readonly HashSet<int> _hidden = new HashSet<int>();
        private readonly Dictionary<int, VisualStyle> _styles = new Dictionary<int, VisualStyle>();

        public ModelView(Project project)
        {
            var corners = project.Objects.Where(o => o.Box != null)
                .SelectMany(o => new[] { o.Placement, o.Placement.Zip(o.Box, (p, s) => p + s).ToArray() }).ToList();
            float Mid(int axis) => corners.Count == 0 ? 0 : (float)(corners.Min(c => c[axis]) + corners.Max(c => c[axis])) / 2;
            float size = corners.Count == 0 ? 10000 : (float)Enumerable.Range(0, 3).Max(a => corners.Max(c => c[a]) - corners.Min(c => c[a]));
            var focus = new FloatPoint3D { X = Mid(0), Y = Mid(1), Z = Mid(2) };
            Camera.LookAt(focus, new FloatPoint3D { X = focus.X + size, Y = focus.Y - size, Z = focus.Z + size }, new FloatVector3D { Z = 1 });
        }

        public int Id => 1;
        public ViewType Type => ViewType.ViewType_View3D;
        void IView._VtblGap1_1() { }

        public ICamera3D Camera { get; } = new Camera3D();

        public void SetObjectsVisibility(Array objectIds, bool visible)
        {
            foreach (var id in objectIds.Cast<object>().Select(Convert.ToInt32))
            {
                if (visible) _hidden.Remove(id);
                else _hidden.Add(id);
            }
            OnVisibilityChanged(objectIds, visible);
        }

        public bool IsObjectVisible(int objectId) => !_hidden.Contains(objectId);

        public void SetObjectsVisualStyle(Array objectIds, VisualStyle style)
        {
            // This stub only stores styles by object id, and no shown code reads them back; Renga
            // redraws the objects in the given style.
            foreach (var id in objectIds.Cast<object>().Select(Convert.ToInt32)) _styles[id] = style;
        }
    }

    public partial class Camera3D : ICamera3D
    {
        public FloatPoint3D Position { get; private set; }
        public FloatPoint3D FocusPoint { get; private set; }
        public FloatVector3D UpVector { get; private set; }
        // Углы обзора в радианах (60° и 40°)
        public double FovHorizontal => Math.PI / 3;
        public double FovVertical => Math.PI * 2 / 9;

        /// <summary>
        /// This stub only stores the three values, whereas Renga moves the view's camera.
        /// </summary>
        public void LookAt(FloatPoint3D focusPoint_, FloatPoint3D position_, FloatVector3D upVector_)
        {
            FocusPoint = focusPoint_;
            Position = position_;
            UpVector = upVector_;
        }
    }
}
