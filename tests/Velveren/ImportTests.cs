/*
 * Checks that TestProject.Load builds the model's name, levels, materials and meshes, with the
 * grids, properties, ports and routes of sample objects picked by id.
 */
using Velveren.Geometry;
using Xunit;

namespace VelverenTests
{
    public class ImportTests
    {
        [Fact]
        public void LoadModel_BuildsMeshesGridsLevelsMaterialsAndProperties()
        {
            Model model = TestProject.Load();

            Assert.Equal("project", model.name);
            Assert.Equal(new[] { "Этаж 1", "Этаж 2", "Антресоль", "Кровля" }, model.levels.Select(l => l.Name));
            // The second level, "Этаж 2", has H of 3000.
            Assert.Equal(3000f, model.levels[1].H);
            Assert.Contains(model.materials.materials, m => m.Id == 1 && m.Name == "Бетон" && m.Diffuse.Red == 128);
            // Шесть объектов с габаритом, по 12 треугольников
            Assert.Equal(72, model.meshes.Sum(m => m.GetTriangleCount()));

            // Стена: грани габарита с типами гридов стены, материал - базовый слой многослойного
            var wall = model.meshes.Single(m => m.id == 10);
            Assert.Equal(("wall", "Стена 1", 1, 1), (wall.type, wall.name, wall.levelId, wall.materialId));
            // The grid types follow the box faces in this order.
            Assert.Equal(new[] { "bottom", "top", "front side", "back side", "first butt", "second butt" }, wall.grids.Select(g => g.gridType));
            Assert.Equal(5000f, wall.grids.SelectMany(g => g.triangles).SelectMany(t => t).Max(p => p.X));
            // The length property reads 5.0, while the geometry reaches X 5000.
            Assert.Equal(5.0, wall.properties.Single(p => p.Name == "NominalLength").Value);
            Assert.Contains(wall.properties, p => p.Name == "Бетон" && p.Source == "layeredmaterial");

            // Светильник: свойства объекта и его стиля
            var fixture = model.meshes.Single(m => m.id == 20);
            Assert.Equal("lighting fixture", fixture.type);
            Assert.Equal("D", fixture.properties.Single(p => p.Name == "Категория").Value);
            // The power comes from the fixture's style, marked by its Source.
            Assert.Equal(36.0, fixture.properties.Single(p => p.Name == "Мощность" && p.Source == "style.properties").Value);

            Assert.Equal("Port1", model.meshes.Single(m => m.id == 30).ports.Single().Name);
            var route = model.meshes.Single(m => m.id == 40).route;
            // The route runs from source object 30 to fixture 20 with style 1.
            Assert.Equal((30, 20, 1), (route.SourceId, route.TargetId, route.Style));
        }
    }
}
