/*
 * Grid holds the triangles of one surface, and its hash and DAE text arrays are all derived from
 * them through GeometryText, which Mesh reuses for all its grids. Vertices are written once per
 * triangle corner with no sharing, so the index and normal arrays line up with that flat order.
 */
namespace Velveren.Geometry
{
    /// <summary>
    /// Поверхность меша: треугольники одного типа и материала
    /// </summary>
    [Serializable]
    public partial class Grid
    {
        public string objectType { get; set; }
        public string gridType { get; set; }
        public int materialId { get; set; }
        public List<Triangle> triangles { get; set; } = new List<Triangle>();
        public List<Point3D> vertices { get; set; }
        public List<Point3D> normals { get; set; }

        /// <summary>
        /// Хэш геометрии: хэши треугольников по порядку
        /// </summary>
        public string CalculateHash() => string.Concat((triangles ?? new List<Triangle>()).Select(t => t.CalculateHash()));

        public string GetVerticesAsString() => GeometryText.Vertices(triangles);
        public string GetVerticesIndexAsString() => GeometryText.Indices(triangles);
        public string GetNormalsAsString(bool normalize) => GeometryText.Normals(triangles, normalize);
    }

    /// <summary>
    /// Текстовые массивы DAE: вершины, индексы и нормали треугольников (по вершине на угол)
    /// </summary>
    internal static class GeometryText
    {
        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator on any machine locale, so 1.5f is
        /// written as 1.5.
        /// </summary>
        private static string F(float v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public static string Vertices(IEnumerable<Triangle> triangles) =>
            string.Join(" ", (triangles ?? Enumerable.Empty<Triangle>()).SelectMany(t => t).Select(p => $"{F(p.X)} {F(p.Y)} {F(p.Z)}"));

        /// <summary>
        /// Vertices are emitted per corner, so the indices are just 0 to 3n−1. Two triangles give
        /// "0 1 2 3 4 5".
        /// </summary>
        public static string Indices(IEnumerable<Triangle> triangles) =>
            string.Join(" ", Enumerable.Range(0, (triangles ?? Enumerable.Empty<Triangle>()).Count() * 3));

        /// <summary>
        /// Each triangle's normal is repeated three times, so every corner in the vertex array gets
        /// its own copy.
        /// </summary>
        public static string Normals(IEnumerable<Triangle> triangles, bool normalize) =>
            string.Join(" ", (triangles ?? Enumerable.Empty<Triangle>()).Select(t => t.Normal(normalize)).SelectMany(n => new[] { n, n, n }).Select(p => $"{F(p.X)} {F(p.Y)} {F(p.Z)}"));
    }
}
