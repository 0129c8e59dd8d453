/*
 * Writes every triangle of the model to a Wavefront OBJ text file. PrepareTriangle flattens the
 * grids of meshes whose grids are not null into one list; SaveModel then writes three vertices per
 * triangle, one normal repeated three times per triangle, and one face per triangle referring to
 * those vertices.
 */
using Velveren.Geometry;

namespace Velveren.Export
{
    internal class OBJ : Base, Interface.IExport
    {
        public OBJ() {
            Name = "OBJ";
        }
        /// <summary>
        /// Экспорт модели в файл
        /// </summary>
        /// <param name="model">Модель</param>
        /// <param name="filePath">Путь к файлу</param>
        protected override void SaveModel(Model model, string filePath)
        {
            List<Triangle> triangles = PrepareTriangle(model);

            using StreamWriter sw = new StreamWriter(File.Open(filePath, FileMode.Create));

            sw.WriteLine("g Mesh1 Model");
            sw.WriteLine();

            // записать вершины
            foreach (var triangle in triangles)
            {
                foreach (var point in triangle)
                {
                    // Vertices are not shared, so each triangle writes its own three; culture
                    // commas become dots.
                    sw.WriteLine($"v {point.X.ToString().Replace(",", ".")} {point.Y.ToString().Replace(",", ".")} {point.Z.ToString().Replace(",", ".")}");
                }
            }

            // записать нормали
            foreach (var triangle in triangles)
            {
                // One face normal per triangle, repeated for each corner so the normal lines line
                // up with the vertex lines.
                Point3D normal = triangle.Normal(true);
                for (int i = 0; i < 3; i++)
                {
                    sw.WriteLine($"vn {normal.X.ToString().Replace(",", ".")} {normal.Y.ToString().Replace(",", ".")} {normal.Z.ToString().Replace(",", ".")}");
                }
            }

            // Записать полигоны
            for (int i = 0; i < triangles.Count; i++)
            {
                // OBJ indices start at 1: triangle 0 gives "f 1 2 3" and triangle 1 gives "f 4 5
                // 6".
                sw.WriteLine($"f {3 * i + 1} {3 * i + 2} {3 * i + 3}");
            }
        }

        public List<Triangle> PrepareTriangle(Model model)
        {
            List<Triangle> allTriangles = new List<Triangle>();
            // Meshes with null grids are skipped; triangles keep mesh order, then grid order.
            List<Mesh> meshes = (from mesh in model.meshes
                                 where mesh.grids != null
                                 select mesh).ToList();
            foreach (Mesh mesh in meshes)
            {
                foreach (Grid grid in mesh.grids)
                {
                    foreach (Triangle triangle in grid.triangles)
                    {
                        allTriangles.Add(triangle);
                    }
                }
            }
            return allTriangles;
        }
    }
}
