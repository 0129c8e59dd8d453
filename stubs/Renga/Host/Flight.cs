// Stand-in for the host application: the visual style of the 3D view (objects without a style of
// their own show the view's style) and a picture of the view: the edges of the boxes of the visible
// objects as the camera sees them (perspective, the camera's vertical field of view), drawn in the
// colour of each object's style. Also the project's unique id, read from the project file.
using System.Drawing;

namespace Renga
{
    public partial class ProjectFile
    {
        /// <summary>The project's unique id ("uniqueId" of the project file); a new one when absent.</summary>
        public Guid? UniqueId { get; set; }
    }

    public partial class ModelView
    {
        public VisualStyle VisualStyle { get; set; } = VisualStyle.VisualStyle_Color;

        public VisualStyle GetObjectVisualStyle(int objectId) => _styles.TryGetValue(objectId, out var style) ? style : VisualStyle;

        public void SaveScreenshot(int width, int height, string filePath)
        {
            var project = (Project)new ApplicationClass().Project;
            var cam = Camera;
            double[] V(double x, double y, double z) => new[] { x, y, z };
            double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
            double[] Cross(double[] a, double[] b) => V(a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0]);
            double[] Unit(double[] a) { var l = Math.Sqrt(Dot(a, a)); return l == 0 ? a : V(a[0] / l, a[1] / l, a[2] / l); }
            var eye = V(cam.Position.X, cam.Position.Y, cam.Position.Z);
            var forward = Unit(V(cam.FocusPoint.X - eye[0], cam.FocusPoint.Y - eye[1], cam.FocusPoint.Z - eye[2]));
            var right = Unit(Cross(forward, V(cam.UpVector.X, cam.UpVector.Y, cam.UpVector.Z)));
            var up = Cross(right, forward);
            var scale = height / 2.0 / Math.Tan(cam.FovVertical / 2);
            PointF? ToScreen(double[] p)
            {
                var d = V(p[0] - eye[0], p[1] - eye[1], p[2] - eye[2]);
                var depth = Dot(d, forward);
                if (depth <= 1e-6) return null;
                return new PointF((float)(width / 2.0 + Dot(d, right) / depth * scale), (float)(height / 2.0 - Dot(d, up) / depth * scale));
            }

            using var bitmap = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(System.Drawing.Color.White);
                foreach (var o in project.Objects.Where(o => o.Box != null && IsObjectVisible(o.Id)))
                {
                    var corners = Enumerable.Range(0, 8).Select(i => ToScreen(V(
                        o.Placement[0] + ((i & 1) != 0 ? o.Box[0] : 0),
                        o.Placement[1] + ((i & 2) != 0 ? o.Box[1] : 0),
                        o.Placement[2] + ((i & 4) != 0 ? o.Box[2] : 0)))).ToArray();
                    var style = GetObjectVisualStyle(o.Id);
                    using var pen = new Pen(style == VisualStyle.VisualStyle_Color ? System.Drawing.Color.SteelBlue
                        : style == VisualStyle.VisualStyle_Textured ? System.Drawing.Color.SaddleBrown
                        : style == VisualStyle.VisualStyle_Monochrome ? System.Drawing.Color.Gray : System.Drawing.Color.Black);
                    // The 12 edges: pairs of corners that differ in one axis bit
                    for (int a = 0; a < 8; a++)
                        foreach (var bit in new[] { 1, 2, 4 })
                            if ((a & bit) == 0 && corners[a] is PointF p1 && corners[a | bit] is PointF p2)
                                g.DrawLine(pen, p1, p2);
                }
            }
            bitmap.Save(filePath, System.Drawing.Imaging.ImageFormat.Png);
        }
    }
}
