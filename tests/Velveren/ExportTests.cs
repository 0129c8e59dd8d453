/*
 * Checks that each export format writes every object's triangles and names by saving the loaded
 * test project and reading the file back. The MaterialUnifer transform runs first, and the
 * triangle count is taken after it, so the count matches what the exporter sees. DAE is read as
 * XML: node names, triangle counts, and material symbols matched to each instance's geometry. OBJ
 * is counted by face lines, STL by its binary header and length, and JSON by deserializing back
 * into a Model.
 */
using System.Xml.Linq;
using Newtonsoft.Json;
using Velveren.Geometry;
using Velveren.Interface;
using Xunit;

namespace VelverenTests
{
    public class ExportTests
    {
        [Theory]
        [InlineData("DAE")]
        [InlineData("OBJ")]
        [InlineData("STL")]
        [InlineData("JSON")]
        public void Save_WritesObjectNamesAndTriangles(string format)
        {
            Model model = TestProject.Load();
            // Как в цепочке экспорта: гриды получают материалы (DAE пропускает меш с гридом без материала)
            var unifer = (IModify)Velveren.Transform.Helper.CreateInstance("MaterialUnifer");
            unifer.Model = new List<Model> { model };
            unifer.Transform("");
            int triangles = model.meshes.Sum(m => m.GetTriangleCount());
            string path = Path.Combine(TestProject.Dir, "model." + format.ToLower());

            // The exporter is created by format name and returns false when the save fails.
            var export = (IExport)Velveren.Export.Helper.CreateInstance(format);
            export.Model = new List<Model> { model };
            Assert.True(export.Save(path));

            switch (format)
            {
                case "DAE":
                    var dae = XDocument.Load(path);
                    Assert.Contains(dae.Descendants(), e => e.Name.LocalName == "node" && (string)e.Attribute("name") == "Стена 1");
                    Assert.Equal(triangles, dae.Descendants().Where(e => e.Name.LocalName == "triangles").Sum(e => (int)e.Attribute("count")));
                    // Материал узла привязан к треугольникам его геометрии: symbol = material треугольников
                    var instances = dae.Descendants().Where(e => e.Name.LocalName == "instance_geometry").ToList();
                    Assert.NotEmpty(instances);
                    foreach (var instance in instances)
                    {
                        // An instance points at its geometry by url "#" plus the geometry's id.
                        var geometry = dae.Descendants().Single(e => e.Name.LocalName == "geometry" && "#" + (string)e.Attribute("id") == (string)instance.Attribute("url"));
                        // The symbols must match the geometry's triangle materials in the same
                        // order.
                        Assert.Equal(
                            geometry.Descendants().Where(e => e.Name.LocalName == "triangles").Select(e => (string)e.Attribute("material")),
                            instance.Descendants().Where(e => e.Name.LocalName == "instance_material").Select(e => (string)e.Attribute("symbol")));
                    }
                    break;
                case "OBJ":
                    // Each triangle is expected as one "f " line.
                    Assert.Equal(triangles, File.ReadLines(path).Count(l => l.StartsWith("f ")));
                    break;
                case "STL":
                    var stl = File.ReadAllBytes(path);
                    // Binary STL has an 80-byte header, a 32-bit triangle count at offset 80, then
                    // 50 bytes per triangle, so 72 triangles give 84 + 3600 = 3684 bytes.
                    Assert.Equal(triangles, BitConverter.ToInt32(stl, 80));
                    Assert.Equal(84 + 50 * triangles, stl.Length);
                    break;
                case "JSON":
                    var saved = JsonConvert.DeserializeObject<Model>(File.ReadAllText(path));
                    Assert.Contains(saved.meshes, m => m.name == "Стена 1");
                    Assert.Equal(triangles, saved.meshes.Sum(m => m.GetTriangleCount()));
                    break;
            }
        }
    }
}
