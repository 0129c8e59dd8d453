/*
 * Mesh answers geometric questions about an object by flattening the triangles of every grid into
 * one vertex list, skipping a null grid list and grids whose triangle list is null. The bounding
 * methods rebuild that list on every call. Each one handles a mesh without vertices differently:
 * the center is null, the diagonal throws, the box is an empty list and the plan test is false.
 * The text-array methods share GeometryText with Grid, so a mesh is written as one concatenated
 * surface.
 */
namespace Velveren.Geometry
{
    /// <summary>
    /// Объект модели: его гриды, свойства, порты и трасса
    /// </summary>
    [Serializable]
    public partial class Mesh
    {
        public int id { get; set; }
        public Guid uid { get; set; }
        public int parentId { get; set; }
        public string name { get; set; } = "";
        public string type { get; set; } = "";
        public int levelId { get; set; }
        public int materialId { get; set; }
        public List<Grid> grids { get; set; } = new List<Grid>();
        public List<Property> properties { get; set; } = new List<Property>();
        public List<Port> ports { get; set; } = new List<Port>();
        public Route route { get; set; }

        /// <summary>
        /// A grid whose triangle list is null counts as zero.
        /// </summary>
        public int GetTriangleCount() => (grids ?? new List<Grid>()).Sum(g => g.triangles?.Count ?? 0);

        private IEnumerable<Triangle> Triangles() => (grids ?? new List<Grid>()).Where(g => g.triangles != null).SelectMany(g => g.triangles);

        public string GetVerticesAsString() => GeometryText.Vertices(Triangles());
        public string GetVerticesIndexAsString() => GeometryText.Indices(Triangles());
        public string GetNormalsAsString(bool normalize) => GeometryText.Normals(Triangles(), normalize);

        /// <summary>
        /// Все вершины гридов меша
        /// </summary>
        private IEnumerable<Point3D> Vertices() =>
            (grids ?? new List<Grid>()).Where(g => g.triangles != null).SelectMany(g => g.triangles).SelectMany(t => t);

        /// <summary>
        /// Центр габарита; null, если у меша нет вершин
        /// </summary>
        public Point3D? BoundingBoxCenter()
        {
            var v = Vertices().ToList();
            if (v.Count == 0) return null;
            // This is the midpoint of the extents, not the mean of the vertices: X values 0, 1 and
            // 10 give 5.
            return new Point3D((v.Min(p => p.X) + v.Max(p => p.X)) / 2, (v.Min(p => p.Y) + v.Max(p => p.Y)) / 2, (v.Min(p => p.Z) + v.Max(p => p.Z)) / 2);
        }

        /// <summary>
        /// Диагональ габарита: минимальный и максимальный углы; у меша без вершин - исключение
        /// </summary>
        public (Point3D min, Point3D max) BoundingBoxDiagonal()
        {
            var v = Vertices().ToList();
            if (v.Count == 0) throw new InvalidOperationException($"Mesh {id} has no vertices");
            return (new Point3D(v.Min(p => p.X), v.Min(p => p.Y), v.Min(p => p.Z)), new Point3D(v.Max(p => p.X), v.Max(p => p.Y), v.Max(p => p.Z)));
        }

        /// <summary>
        /// Габаритный параллелепипед меша: 12 треугольников
        /// </summary>
        public List<Triangle> BoundingBox()
        {
            var v = Vertices().ToList();
            if (v.Count == 0) return new List<Triangle>();
            float x0 = v.Min(p => p.X), y0 = v.Min(p => p.Y), z0 = v.Min(p => p.Z);
            float x1 = v.Max(p => p.X), y1 = v.Max(p => p.Y), z1 = v.Max(p => p.Z);
            // Bit 0 of i picks the X extreme, bit 1 picks Y and bit 2 picks Z. Corner 0 is the
            // minimum, corner 7 the maximum, and corner 5 is (x1, y0, z1).
            Point3D P(int i) => new Point3D((i & 1) == 0 ? x0 : x1, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? z0 : z1);
            // These are the six quads as corner numbers: z-min, z-max, y-min, y-max, x-min and
            // x-max.
            int[][] faces = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            var result = new List<Triangle>();
            foreach (var f in faces)
            {
                // Each quad is split along its f0–f2 diagonal into two triangles, giving 12 in
                // all.
                result.Add(new Triangle(P(f[0]), P(f[1]), P(f[2])));
                result.Add(new Triangle(P(f[0]), P(f[2]), P(f[3])));
            }
            return result;
        }

        /// <summary>
        /// Попадает ли точка в прямоугольник габарита меша в плане (XY)
        /// </summary>
        public bool IsPointInRect(Point3D point)
        {
            var v = Vertices().ToList();
            if (v.Count == 0) return false;
            // Z is ignored, and points on the edges count as inside.
            return point.X >= v.Min(p => p.X) && point.X <= v.Max(p => p.X) && point.Y >= v.Min(p => p.Y) && point.Y <= v.Max(p => p.Y);
        }
    }
}
