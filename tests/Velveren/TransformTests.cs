using Velveren.Geometry;
using Velveren.Interface;
using Xunit;

namespace VelverenTests
{
    public class TransformTests
    {
        private static Mesh Mesh(List<Model> models, int id) => models.Single().meshes.Single(m => m.id == id);

        /// <summary>
        /// Что каждый модификатор меняет в модели тестового проекта
        /// </summary>
        private static readonly Dictionary<string, Action<List<Model>>> Checks = new Dictionary<string, Action<List<Model>>>
        {
            // Контролы (свойство "Категория") получают группу по шаблону device; группы с одним именем сливаются
            ["ControlDefiner"] = m =>
            {
                var group = m.Single().meshes.Single(x => x.type == "group");
                Assert.Equal("G1", group.name);
                Assert.Equal(new[] { group.id, group.id }, new[] { Mesh(m, 20).parentId, Mesh(m, 21).parentId });
                Assert.Equal("СВЕТ", Mesh(m, 20).name);
            },
            // У плоского контрола остается один грид - грань с наибольшими треугольниками (низ)
            ["ControlFlattener"] = m =>
            {
                Assert.Equal(2900f, Mesh(m, 20).grids.Single().triangles.SelectMany(t => t).Max(p => p.Z));
                Assert.Equal(6, Mesh(m, 21).grids.Count);
            },
            // Меши без треугольников (уровни, трасса) удаляются
            ["EmptyRemover"] = m => Assert.Equal(new[] { 10, 11, 12, 20, 21, 30 }, m.Single().meshes.Select(x => x.id).OrderBy(x => x)),
            // У окна откосы удалены, стекла стали двусторонними с материалом 1
            ["GlassCreator"] = m =>
            {
                Assert.Equal(new[] { "sill", "frame", "glass", "glass" }, Mesh(m, 11).grids.Select(g => g.gridType));
                Assert.All(Mesh(m, 11).grids.Where(g => g.gridType == "glass"), g => Assert.Equal((4, 1), (g.triangles.Count, g.materialId)));
            },
            // Гриды меша сливаются по материалу
            ["GridGrouper"] = m => Assert.Equal(("union", 12), (Mesh(m, 10).grids.Single().gridType, Mesh(m, 10).grids.Single().triangles.Count)),
            // Уровни одной высоты объединяются, неиспользуемый уровень удаляется
            ["LevelCorrector"] = m =>
            {
                Assert.Equal(new[] { "Этаж 1", "Этаж 2_Антресоль" }, m.Single().levels.Select(l => l.Name));
                Assert.Equal(2, Mesh(m, 12).levelId);
            },
            // Гриды получают материалы гридов экспортера (цвет материала объекта)
            ["MaterialUnifer"] = m =>
            {
                Assert.All(Mesh(m, 10).grids, g => Assert.Equal(1, g.materialId));
                Assert.All(Mesh(m, 11).grids, g => Assert.Equal(2, g.materialId));
            },
            // По шаблону "light" остается только светильник с меткой DALI, с цветом шаблона
            ["MeshSelector"] = m =>
            {
                var selected = m.Single();
                Assert.Equal("project-Свет", selected.name);
                var fixture = selected.meshes.Single();
                Assert.Equal(20, fixture.id);
                var color = selected.materials.materials.Single(x => x.Id == fixture.materialId).Diffuse;
                Assert.Equal((255, 255, 0, 255), (color.Red, color.Green, color.Blue, color.Alpha));
            },
            // Координаты делятся на 1000
            ["Resizer"] = m =>
            {
                Assert.Equal(0.001f, m.Single().muiltiplier);
                Assert.Equal(5f, Mesh(m, 10).grids.SelectMany(g => g.triangles).SelectMany(t => t).Max(p => p.X), 3);
            },
            // Устройство DALI в плане внутри контрола той же группы: оба получают общий новый материал
            ["ShapeGenerator"] = m =>
            {
                Assert.Equal((10, 10), (Mesh(m, 20).materialId, Mesh(m, 21).materialId));
                Assert.Contains(m.Single().materials.materials, x => x.Id == 10);
            },
        };

        [Theory]
        [InlineData("ControlDefiner")]
        [InlineData("ControlFlattener")]
        [InlineData("EmptyRemover")]
        [InlineData("GlassCreator")]
        [InlineData("GridGrouper")]
        [InlineData("LevelCorrector")]
        [InlineData("MaterialUnifer")]
        [InlineData("MeshSelector")]
        [InlineData("Resizer")]
        [InlineData("ShapeGenerator")]
        public void Transform_ChangesModel(string name)
        {
            var model = TestProject.Load();
            var modifier = (IModify)Velveren.Transform.Helper.CreateInstance(name);
            modifier.Model = new List<Model> { model };

            Assert.True(modifier.Transform(""));
            Assert.True(modifier.Modified);
            Checks[name](modifier.ModifiedModel);
        }

        /// <summary>
        /// Навигационный контрол (категория "N") без гридов заменяется узлом с именем по шаблону navigation
        /// </summary>
        [Fact]
        public void ControlDefiner_NavigationControlWithoutGrids_IsReplacedByItsNode()
        {
            var model = TestProject.Load();
            model.meshes.Add(new Mesh
            {
                id = 50, type = "Camera", grids = null,
                properties = new List<Property> { new Property { Name = "Категория", Value = "N" }, new Property { Name = "Вид", Value = "План" } },
            });
            var modifier = (IModify)Velveren.Transform.Helper.CreateInstance("ControlDefiner");
            modifier.Model = new List<Model> { model };

            Assert.True(modifier.Transform(""));
            var node = Assert.Single(modifier.ModifiedModel.Single().meshes, m => m.type == "Camera");
            Assert.Equal((100000050, "План"), (node.id, node.name));
        }
    }
}
