using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StartTests;
using Xunit;

namespace GeneratorTests
{
    /// <summary>
    /// The Generator (005) as InitApp loads it in the host example: its tool-menu rows, the
    /// object-replacement window driven through the browser stand-in, and the services' caches
    /// </summary>
    [Collection("Start")]
    public class GeneratorTests : IDisposable
    {
        internal static readonly Guid FixtureStyle = Renga.ParameterIds.LightingFixtureStyleId;
        internal const string Mark = "3f1d0d2e-6b1a-4c55-8f2e-1b6a2e9c7d10";
        private readonly StartHost _host;
        private readonly string _path;
        private int _logMark;

        public GeneratorTests(StartHost host)
        {
            _host = host;
            _path = Path.Combine(VelverenTests.TestProject.Dir, "generator.json");
            File.WriteAllText(_path, JsonConvert.SerializeObject(new
            {
                levels = new[] { new { id = 1, name = "Этаж 1", elevation = 0 } },
                styles = new Dictionary<string, object>
                {
                    ["LightingFixtureStyles"] = new[] { new { id = 1, name = "Светильник А" }, new { id = 2, name = "Светильник Б" } },
                    ["SystemStyles"] = new[] { new { id = 1, name = "Освещение", category = "ElectricLight" }, new { id = 2, name = "Розетки", category = "ElectricPower" } },
                },
                propertyDefinitions = new[] { new { id = Mark, name = "Марка", type = "String" } },
                objects = new object[]
                {
                    new { id = 20, type = "LightingFixture", name = "Светильник 1", levelId = 1, hostId = 50, placement = new[] { 1000, 1900, 2700 }, box = new[] { 600, 600, 100 },
                          parameters = new[] { new { guid = FixtureStyle, name = "Стиль", type = "Int", value = 1 } },
                          ports = new[] { new { name = "P1", flowDirection = "InletAndOutlet", routeId = 70 } },
                          properties = new[] { new { guid = Mark, name = "Марка", type = "String", value = "L-1" } } },
                    new { id = 21, type = "LightingFixture", name = "Светильник 2", levelId = 1, hostId = 50, placement = new[] { 4000, 1000, 2700 }, box = new[] { 600, 600, 100 },
                          parameters = new[] { new { guid = FixtureStyle, name = "Стиль", type = "Int", value = 2 } },
                          ports = new[] { new { name = "P1", flowDirection = "InletAndOutlet", routeId = 70 } } },
                    new { id = 70, type = "Route", name = "Трасса", levelId = 1,
                          route = new { sourceId = 20, targetId = 21, sourcePortIndex = 0, targetPortIndex = 0, styleId = 1, points = new[] { new[] { 1300, 2200, 2700 }, new[] { 4300, 1300, 2700 } } } },
                    new { id = 50, type = "Beam", name = "Балка 1", levelId = 1, placement = new[] { 0, 2400, 2800 }, box = new[] { 6000, 200, 400 } },
                },
            }));
            _host.Ui(() => _host.App.OpenProject(_path));
        }

        public void Dispose()
        {
            // Closing hides the window (it keeps its browser); the next open reloads the selection
            _host.Ui(() => Form()?.Close());
            _host.Ui(() => _host.App.OpenProject(_host.ProjectPath));
        }

        private static Form Window(string typeName) => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == typeName);

        private Velveren.Common.WebForm Form() => _host.Ui(() => Window("ObjectReplaceWeb") as Velveren.Common.WebForm);

        /// <summary>Presses the tool-menu row under the host's "Зиккурат" button</summary>
        private void Press(string row)
        {
            _host.Ui(() => { if (Application.OpenForms.Count == 0) new Form { Text = "Renga" }.Show(); });
            var button = _host.HostUi.PrimaryPanel.SelectMany(p => p.Buttons).Single(b => b.DisplayName == "Зиккурат");
            _host.Ui(button.Trigger);
            var menu = (ToolStripDropDown)StartHost.Field(_host.InitApp, "_openAssemblyMenu");
            _host.Ui(() => menu.Items.Cast<ToolStripItem>().Single(i => i.Text == row).PerformClick());
        }

        /// <summary>Selects the objects and opens the window, which loads the selection</summary>
        private void OpenReplaceWindow(params int[] selected)
        {
            _host.Ui(() => _host.App.Selection.SetSelectedObjects(selected));
            if (Form() != null) { Tap(); lock (Posted) _logMark = Posted.Count; }
            Press("Заменить объект");
            StartHost.WaitFor(() => Form() != null && _host.Ui(() => Form().ActiveCoreWebView2 != null));
            Tap();
            StartHost.WaitFor(() => Reply("ObjectReplaceState") != null || _logMark == 0);
        }

        // Full lines the window posts (the stand-in's visible log shortens long ones)
        private static readonly List<string> Posted = new List<string>();

        /// <summary>Taps the browser stand-in's log of the window once, to keep its lines whole</summary>
        private void Tap()
        {
            var core = _host.Ui(() => Form().ActiveCoreWebView2);
            var field = core.GetType().GetField("_log", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var log = (Action<string>)field.GetValue(core);
            if (log.Target is TapMark) return;
            var mark = new TapMark();
            field.SetValue(core, (Action<string>)(line => { mark.Touch(); lock (Posted) Posted.Add(line); log(line); }));
        }

        private sealed class TapMark { public void Touch() { } }

        private JToken Send(string name, object data, string reply, int ms = 10000)
        {
            Tap();
            lock (Posted) _logMark = Posted.Count;
            var json = JsonConvert.SerializeObject(new { Name = name, Data = data });
            _host.Ui(() => ((Microsoft.Web.WebView2.WinForms.WebView2)StartHost.Field(Form(), "webView2")).SendFromPage(json));
            JToken found = null;
            StartHost.WaitFor(() => (found = Reply(reply)) != null && Reply("JobDone") != null, ms);
            return found;
        }

        /// <summary>Data of the first message of that name posted since the last Send</summary>
        private JToken Reply(string name)
        {
            List<string> lines;
            lock (Posted) lines = Posted.Skip(_logMark).ToList();
            foreach (var line in lines.Where(l => l.StartsWith("message: ")))
            {
                var m = JObject.Parse(line.Substring("message: ".Length));
                if ((string)m["Name"] == name) return m["Data"] ?? new JObject();
            }
            return null;
        }

        private Renga.IModelObject Object(int id) => _host.App.Project.Model.GetObjects().GetById(id);

        [Fact]
        public void Start_BothActionsInTheToolMenu_AndReplaceWindowOpensWithStatistic()
        {
            var stats = _host.Listen("renga/stat/Generator/#");
            _host.Ui(() => _host.App.Selection.SetSelectedObjects(new[] { 20 }));
            Press("Заменить объект");
            var menu = (ToolStripDropDown)StartHost.Field(_host.InitApp, "_openAssemblyMenu");
            Assert.Contains("Генератор", _host.Ui(() => menu.Items.Cast<ToolStripItem>().Select(i => i.Text).ToList()));
            StartHost.WaitFor(() => Form() != null);
            StartHost.WaitFor(() => { lock (stats) return stats.Any(s => s.Message.Topic == "renga/stat/generator/objectreplace/"); });
        }

        [Fact]
        public void PageLoadedAndPreviews_AnswerStateOfTheSelection()
        {
            OpenReplaceWindow(20);
            var state = Send("PageLoaded", new { }, "ObjectReplaceState");
            Assert.Equal("Светильник А", (string)state["styleName"]);
            Assert.Equal(new[] { 1, 2 }, state["styles"].Select(t => (int)t["id"]));
            state = Send("ObjectReplacePreviewStyle", new { objectId = 20, targetStyleId = 2 }, "ObjectReplaceState");
            Assert.Equal(2, (int)state["targetStyleId"]);
            Assert.True((bool)state["canReplace"]);
            var key = (string)state["groups"][0]["key"] ?? (string)state["groups"][0]["groupKey"];
            state = Send("ObjectReplacePreviewGroup", new { groupKey = key, targetStyleId = 1 }, "ObjectReplaceState");
            Assert.Single(state["groups"]);
            // The fixture's route (70) is listed with it
            state = Send("ObjectReplacePreviewRoutes", new { routeTargets = new object[0] }, "ObjectReplaceState");
            Assert.Equal(1, (int)state["routeCount"]);
        }

        [Fact]
        public void Apply_RecreatesTheObjectWithTheTargetStyleAndItsProperties()
        {
            OpenReplaceWindow(20);
            Send("PageLoaded", new { }, "ObjectReplaceState");
            var toast = Send("ObjectReplaceApply", new { objectId = 20, targetStyleId = 2, copyObjectProperties = true }, "Toast");
            Assert.Contains("Объект заменён.", toast.ToString());
            Assert.Null(Object(20));
            var created = _host.App.Project.Model.GetObjects();
            var replaced = Enumerable.Range(0, created.Count).Select(created.GetByIndex).Single(o => o.ObjectType == Renga.ObjectTypes.LightingFixture && o.Id != 21);
            Assert.Equal(2, replaced.GetParameters().Get(FixtureStyle).GetIntValue());
            Assert.Equal("L-1", replaced.GetProperties().GetS(Mark).GetStringValue());
        }

        [Fact]
        public void ApplyRoutes_RecreatesTheRouteWithTheTargetSystemStyle()
        {
            OpenReplaceWindow(70);
            var targets = new[] { new { targetSystemStyleId = 2, routeIds = new[] { 70 } } };
            Assert.Equal(1, (int)Send("ObjectReplacePreviewRoutes", new { routeTargets = targets }, "ObjectReplaceState")["routeCount"]);
            var toast = Send("ObjectReplaceApply", new { routeTargets = targets }, "Toast");
            Assert.Contains("Заменено трасс: 1.", toast.ToString());
            Assert.Null(Object(70));
            var all = _host.App.Project.Model.GetObjects();
            var route = (Renga.IRouteParams)Enumerable.Range(0, all.Count).Select(all.GetByIndex).Single(o => o.ObjectType == Renga.ObjectTypes.Route).GetInterfaceByName("IRouteParams");
            Assert.Equal(2, route.SystemStyleId);
            Assert.Equal(new[] { 20, 21 }, new[] { route.SourceModelObjectId, route.TargetModelObjectId }.OrderBy(i => i));
        }

        [Fact]
        public void Apply_WithoutATargetStyle_ChangesNothing()
        {
            OpenReplaceWindow(20);
            var toast = Send("ObjectReplaceApply", new { objectId = 20, targetStyleId = 0 }, "Toast");
            Assert.Contains("Нет строк с целевым стилем.", toast.ToString());
            Assert.Equal(1, Object(20).GetParameters().Get(FixtureStyle).GetIntValue());
        }

        [Fact]
        public void Center_MovesTheFixtureUnderTheBeamAxis()
        {
            OpenReplaceWindow(20);
            Send("PageLoaded", new { }, "ObjectReplaceState");
            Send("ObjectReplaceCenter", new { }, "Toast");
            // The fixture's centre (origin + half its 600 mm box) comes onto the beam's axis, y = 2500
            var origin = ((Renga.ILevelObject)Object(20).GetInterfaceByName("ILevelObject")).GetPlacement().Origin;
            Assert.Equal(2200, origin.Y, 1);
        }

        [Fact]
        public void Services_ProjectEventsClearTheCaches_AndSelectionRefreshesTheWindow()
        {
            OpenReplaceWindow(20);
            var services = (RenteVo.Generator.Services.GeneratorServices)StartHost.Field(RenteVo.Generator.Handling.GetInstance(), "_services");
            services.FloorFactory.BatchCreatedFloorIds.Add(999);
            _host.Ui(() => _host.App.OpenProject(_path));
            Assert.Empty(services.FloorFactory.BatchCreatedFloorIds);
            Tap();
            lock (Posted) _logMark = Posted.Count;
            _host.Ui(() => _host.App.Selection.SetSelectedObjects(new[] { 21 }));
            JToken state = null;
            StartHost.WaitFor(() => (state = Reply("ObjectReplaceState")) != null && (int)state["objectId"] == 21);
            Assert.Equal("Светильник Б", (string)state["styleName"]);
        }
    }
}
