/*
 * Builds the fixture project and transform settings used by the Velveren tests, and loads the
 * project's model through the importer. The static constructor points XDG_CONFIG_HOME at a fresh
 * temporary folder so the plugin's writable data directory falls under it. It then writes
 * project.json and transform.json there and loads the transform config once. Load reloads that
 * config, opens the project in the host, reads it with the App importer in plugin mode, and closes
 * the importer and the project before returning the model. The project holds levels of equal
 * elevation, a layered wall, a window, a column, fixtures and accessories with properties, a board
 * with a port and a route, giving the modifiers data to act on.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Velveren.Common;
using Velveren.Config;
using Velveren.Geometry;
using Velveren.Import;
using Velveren.Import.Renga;
using Velveren.Interface;
using Xunit;

// Хост - одна сессия на процесс, настройки - одиночки: тесты идут по очереди
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelverenTests
{
    /// <summary>
    /// Проект хоста для тестов: файл проекта и настройки пишутся во временную папку (она же папка
    /// данных пользователя), проект открывается в хосте, модель загружается через App
    /// </summary>
    internal static class TestProject
    {
        /// <summary>
        /// A GUID suffix makes the folder unique per process run, so separate runs do not share
        /// files. Other test classes build their own paths under this folder.
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "velveren-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly string ProjectPath = Path.Combine(Dir, "project.json");

        /// <summary>
        /// Because the class has an explicit static constructor, any access to a static member runs
        /// it first. That includes another class reading Dir, so the environment variable and both
        /// files are always in place before Dir is used.
        /// </summary>
        static TestProject()
        {
            // Папка данных пользователя (ApplicationData под Mono) - Dir/Ziqqurat
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
            // Order matters here. The variable must be set before this call so the directory
            // resolves under Dir, and the directory must exist before the two files below are
            // written into it.
            Directory.CreateDirectory(PluginPaths.GetWritableDataDirectory());
            // Anonymous-type property names become the JSON keys, so the shape of Project() is the
            // shape of the file the host opens.
            File.WriteAllText(ProjectPath, JsonConvert.SerializeObject(Project()));
            // The file is written under the same name that LoadConfig receives on the next line
            // and again in Load.
            File.WriteAllText(PluginPaths.GetUserDataPath("transform.json"), JsonConvert.SerializeObject(Transform()));
            Configuration<Root>.Instance.LoadConfig("transform.json");
        }

        /// <summary>
        /// Открывает проект в хосте и загружает его модель
        /// </summary>
        public static Model Load()
        {
            // Other tools reload the shared model settings; the modifiers read these
            Configuration<Root>.Instance.LoadConfig("transform.json");
            // Each call creates a new host application object. The test requires OpenProject to
            // return 0 before the import goes on.
            var app = new Renga.ApplicationClass();
            Assert.Equal(0, app.OpenProject(ProjectPath));
            // The importer gets the host application as its plugin-mode parameter. It is closed
            // before the project, so the model is read while the project is still open.
            IImport import = new App();
            Assert.True(import.Open(new OpenParam { Mode = OpenMode.Plugin, Param = app }));
            var model = import.LoadModel(null);
            import.Close();
            app.CloseProject(true);
            return model;
        }

        /// <summary>
        /// An MD5 hash is exactly 16 bytes, the length the Guid constructor needs. The same name
        /// therefore always yields the same GUID; for example, every "Категория" property on
        /// objects 20, 21 and 22 shares one GUID.
        /// </summary>
        private static Guid GuidOf(string name) => new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(name)));

        private static object Prop(string name, string type, object value) => new { guid = GuidOf(name), name, type, value };

        /// <summary>
        /// Builds the keys every object has, then Merge adds the keys of more, such as a wall's
        /// layeredMaterialId and quantities. A null placement or box is serialized as JSON null, as
        /// for the route and the second switch.
        /// </summary>
        private static JObject Obj(int id, string type, string name, int levelId, int[] placement, int[] box, object more = null)
        {
            var o = JObject.FromObject(new { id, type, name, levelId, placement, box });
            if (more != null) o.Merge(JObject.FromObject(more));
            return o;
        }

        /// <summary>
        /// Levels 2 and 3 share elevation 3000, and level 4 holds no object. The column sits on
        /// level 3, and route 40 runs from port 0 of board 30 to fixture 20.
        /// </summary>
        private static object Project() => new
        {
            levels = new[]
            {
                new { id = 1, name = "Этаж 1", elevation = 0 },
                new { id = 2, name = "Этаж 2", elevation = 3000 },
                new { id = 3, name = "Антресоль", elevation = 3000 },
                new { id = 4, name = "Кровля", elevation = 6000 },
            },
            materials = new[]
            {
                new { id = 1, name = "Бетон", color = new[] { 128, 128, 128, 255 } },
                new { id = 2, name = "Стекло", color = new[] { 150, 200, 255, 100 } },
                new { id = 3, name = "Пластик", color = new[] { 240, 240, 240, 255 } },
            },
            layeredMaterials = new[] { new { id = 1, name = "Стена 200", group = "Wall", baseLayerIndex = 0, layers = new[] { new { materialId = 1, thickness = 200 } } } },
            styles = new Dictionary<string, object>
            {
                ["LightingFixtureStyles"] = new[] { new { id = 1, name = "Светильник LED", properties = new[] { Prop("Мощность", "Double", 36.0) } } },
                ["SystemStyles"] = new[] { new { id = 1, name = "Освещение" } },
            },
            objects = new[]
            {
                Obj(10, "Wall", "Стена 1", 1, new[] { 0, 0, 0 }, new[] { 5000, 200, 3000 },
                    new { layeredMaterialId = 1, quantities = new { NominalLength = 5000, Volume = 3 } }),
                Obj(11, "Window", "Окно 1", 1, new[] { 1000, 0, 900 }, new[] { 1200, 200, 1500 }, new { materialId = 2 }),
                Obj(12, "Column", "Колонна 1", 3, new[] { 0, 1000, 3000 }, new[] { 400, 400, 3000 }),
                Obj(20, "LightingFixture", "Светильник 1", 2, new[] { 2000, 2000, 2900 }, new[] { 600, 600, 100 }, new
                {
                    materialId = 3,
                    parameters = new[] { new { guid = Renga.ParameterIds.LightingFixtureStyleId, type = "Int", value = 1 } },
                    properties = new[]
                    {
                        Prop("Категория", "String", "D"), Prop("Вид", "String", "Свет"), Prop("Плоский", "Boolean", true),
                        Prop("AW Группа", "String", "G1"), Prop("Метка", "String", "Устройство DALI"), Prop("Уровень", "Integer", 2),
                    },
                }),
                Obj(21, "WiringAccessory", "Выключатель 1", 2, new[] { 1800, 1800, 2950 }, new[] { 1000, 1000, 50 }, new
                {
                    materialId = 3,
                    properties = new[]
                    {
                        Prop("Категория", "String", "D"), Prop("Вид", "String", "Свет"),
                        Prop("AW Группа", "String", "G1"), Prop("Метка", "String", "Контрол"), Prop("Уровень", "Integer", 2),
                    },
                }),
                // Плоский контрол без геометрии (габарита нет): гридов у меша нет
                Obj(22, "WiringAccessory", "Выключатель 2", 2, new[] { 1800, 2400, 2950 }, null, new
                {
                    properties = new[] { Prop("Категория", "String", "D"), Prop("Плоский", "Boolean", true), Prop("AW Группа", "String", "G1") },
                }),
                Obj(30, "ElectricDistributionBoard", "Щит 1", 1, new[] { 4000, 500, 0 }, new[] { 600, 300, 1000 },
                    new { ports = new[] { new { name = "Port1", flowDirection = "Outlet" } } }),
                Obj(40, "Route", "Трасса 1", 1, null, null, new
                {
                    route = new { sourceId = 30, targetId = 20, sourcePortIndex = 0, targetPortIndex = 0, styleId = 1, points = new[] { new[] { 4300, 650, 1000 }, new[] { 2300, 2300, 2900 } } },
                }),
            },
        };

        /// <summary>
        /// Разделы "transform.*", которые читают модификаторы
        /// </summary>
        private static object Transform() => new
        {
            transform = new
            {
                controldefiner = new { navigation = "{Вид}", device = "{AW Группа}" },
                resizer = new { multiplier = 1, delimeter = 1000 },
                meshselector = new
                {
                    export = new { format = "DAE", templates = new[] { "light" } },
                    templates = new[]
                    {
                        new
                        {
                            // The leading 1f makes the array float[], so the integer literals
                            // after it are widened. The colour is RGBA on a 0–1 scale.
                            id = "light", name = "Свет", split_by_level = false, material = new[] { 1f, 1, 0, 1 },
                            conditions = new[] { new { categories = new[] { "lighting fixture" }, rules = new[] { "dali" } } },
                        },
                    },
                    rules = new[] { new { id = "dali", name = "Метка", operand = "==", value = new[] { "Устройство DALI" } } },
                },
            },
        };
    }
}
