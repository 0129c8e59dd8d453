/*
 * Writes the model's triangles as a binary STL file: an 80-byte zero header, the triangle count as
 * a 4-byte little-endian integer, then one record per triangle made of its normal, its corner
 * points and a two-byte attribute. PrepareTriangle gathers triangles from every grid of meshes
 * whose grids are not null, in mesh and then grid order.
 */
using Velveren.Geometry;

namespace Velveren.Export
{
    internal class STL : Base, Interface.IExport
    {
        public STL() {
            Name = "STL";
        }
        /// <summary>
        /// Экспорт модели в файл
        /// </summary>
        /// <param name="model">Модель</param>
        /// <param name="filePath">Путь к файлу</param>
        protected override void SaveModel(Model model, string filePath)
        {
            List<Triangle> triangles = PrepareTriangle(model);
            using BinaryWriter writer = new BinaryWriter(File.Open(filePath, FileMode.Create));
            // записать заголовок (80 байтов)
            byte[] header = new byte[80];
            writer.Write(header);
            // записать количество треугольников
            writer.Write(triangles.Count);

            foreach (var triangle in triangles)
            {
                // записать нормаль
                foreach (float coord in triangle.Normal(true))
                {
                    // Each float takes 4 bytes; when the normal and each point give three floats,
                    // a record is 12 + 36 + 2 = 50 bytes, so 10 triangles make 84 + 500 = 584
                    // bytes.
                    writer.Write(coord);
                }

                // записать координаты вершин
                foreach (var point in triangle)
                {
                    foreach (float coord in point)
                    {
                        writer.Write(coord);
                    }
                }

                  
                // записать атрибуты (2 байта)
                writer.Write((ushort)0);
                
            }
        }

        /// <summary>
        /// Meshes whose grids are null are skipped; triangles are listed in mesh and then grid
        /// order.
        /// </summary>
        public List<Triangle> PrepareTriangle(Model model)
        {
            List<Triangle> allTriangles = new List<Triangle>();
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
