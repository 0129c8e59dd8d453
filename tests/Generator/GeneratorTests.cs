/*
 * Tests for the Generator tool as the host example loads it: its tool-menu rows, the
 * object-replacement window and the generator window, plus the services' caches. Each test writes
 * a project JSON, opens it on the UI thread, selects objects, presses a tool-menu row and then
 * acts as the window's page. Sent messages go in through the WebView2 control's SendFromPage.
 * Answers are read from the shared Posted log, starting at the index in _logMark. The order is
 * always Tap, then move the mark, then send, so that a reply left over from an earlier step is
 * never matched.
 */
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
        /// <summary>
        /// The parameter id a fixture's style is stored under; the tests read its int value to
        /// check which style an object has after a change.
        /// </summary>
        internal static readonly Guid FixtureStyle = Renga.ParameterIds.LightingFixtureStyleId;
        /// <summary>
        /// Id of the property definition in the first project; fixture 20 holds the value "L-1"
        /// under it, which a replace with property copying must carry over.
        /// </summary>
        internal const string Mark = "3f1d0d2e-6b1a-4c55-8f2e-1b6a2e9c7d10";
        /// <summary>
        /// Shared through the "Start" collection, so every test class in it works with the same
        /// host and UI thread.
        /// </summary>
        private readonly StartHost _host;
        /// <summary>
        /// The replacement project's file, kept so the services test can open it again.
        /// </summary>
        private readonly string _path;
        /// <summary>
        /// Index into Posted from which Reply and Replies start reading; messages before it are
        /// ignored.
        /// </summary>
        private int _logMark;

        /// <summary>
        /// xUnit builds a new instance for each test, so each one starts from this project.
        /// Fixtures 20 and 21 have styles 1 and 2 and are hosted on beam 50. Route 70 joins them
        /// from port 0 to port 0.
        /// </summary>
        public GeneratorTests(StartHost host)
        {
            _host = host;
            // The tool's seed settings beside the tests' Velveren.dll, as the plug-in folder has them
            var seed = Velveren.Common.PluginPaths.GetDefaultSeedPath(Velveren.Common.ToolPackageConventions.GetUserConfigRelativePath("Generator"));
            // File.Copy does not create folders, so the seed folder is made first; overwriting
            // keeps the seed equal to the tool package's copy on every run.
            Directory.CreateDirectory(Path.GetDirectoryName(seed));
            // Two levels up from the plugin folder lies the tool's own folder, whose seed config
            // holds the defaults the settings tests expect (WallGap 300, Gap 200).
            File.Copy(Path.Combine(StartHost.PluginDir, "..", "..", "005_RenteVoGenerator", "seed", "config.json"), seed, true);
            _path = Path.Combine(VelverenTests.TestProject.Dir, "generator.json");
            // Styles are keyed by category. Objects refer to each other by id: levelId, hostId,
            // the ports' routeId and the route's source and target.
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
            // Project calls go through _host.Ui so they run on the host's UI thread.
            _host.Ui(() => _host.App.OpenProject(_path));
        }

        /// <summary>
        /// Runs after every test: it closes the window named by _window and opens the host's own
        /// project again, so the next test does not start in this one's model.
        /// </summary>
        public void Dispose()
        {
            // Closing hides the window (it keeps its browser); the next open reloads the selection
            _host.Ui(() => Form()?.Close());
            _host.Ui(() => _host.App.OpenProject(_host.ProjectPath));
        }

        /// <summary>
        /// Matches by runtime type name; gives null when no such form is open.
        /// </summary>
        private static Form Window(string typeName) => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == typeName);

        // The window the helpers below talk to
        private string _window = "ObjectReplaceWeb";

        /// <summary>
        /// The "as" cast gives null when no form of that name is open or the form is not a WebForm;
        /// the helpers use null to mean "not open yet".
        /// </summary>
        private Velveren.Common.WebForm Form() => _host.Ui(() => Window(_window) as Velveren.Common.WebForm);

        /// <summary>
        /// Clicks the row with this exact text in the host's tool menu.
        /// </summary>
        private void Press(string row) => _host.PressToolMenuRow(row);

        /// <summary>Selects the objects and opens the window, which loads the selection</summary>
        private void OpenReplaceWindow(params int[] selected)
        {
            // The selection is set before the row is pressed, because the window loads whatever is
            // selected when it opens.
            _host.Ui(() => _host.App.Selection.SetSelectedObjects(selected));
            // A window that is already open is only hidden by Close, and it answers the reload
            // with a new state. Moving the mark makes the wait below ignore its older states.
            if (Form() != null) { Tap(); lock (Posted) _logMark = Posted.Count; }
            Press("Заменить объект");
            // Tap needs the CoreWebView2, so the wait covers both the form and its browser being
            // ready.
            StartHost.WaitFor(() => Form() != null && _host.Ui(() => Form().ActiveCoreWebView2 != null));
            Tap();
            // When no earlier window had to be reused, _logMark is still 0 in a fresh instance,
            // and the wait ends at once.
            StartHost.WaitFor(() => Reply("ObjectReplaceState") != null || _logMark == 0);
        }

        // Full lines the window posts (the stand-in's visible log shortens long ones)
        private static readonly List<string> Posted = new List<string>();

        /// <summary>Taps the browser stand-in's log of the window once, to keep its lines whole</summary>
        private void Tap() => StartHost.TapPosted(_host.Ui(() => Form().ActiveCoreWebView2), Posted);

        /// <summary>
        /// Sends a message the way the page would: serialized {Name, Data} pushed in through
        /// SendFromPage. It waits up to ms milliseconds until both the named reply and a JobDone
        /// appear after the new mark. It returns the data of the first reply of that name. With
        /// reply "JobDone" it simply waits for the job to end.
        /// </summary>
        private JToken Send(string name, object data, string reply, int ms = 10000)
        {
            // Tapping before the mark is set keeps lines posted by earlier steps below the mark.
            Tap();
            lock (Posted) _logMark = Posted.Count;
            var json = JsonConvert.SerializeObject(new { Name = name, Data = data });
            // The WebView2 control is read from the form's private "webView2" field.
            _host.Ui(() => ((Microsoft.Web.WebView2.WinForms.WebView2)StartHost.Field(Form(), "webView2")).SendFromPage(json));
            JToken found = null;
            // found is assigned inside the predicate, so the value that ended the wait is the one
            // returned.
            StartHost.WaitFor(() => (found = Reply(reply)) != null && Reply("JobDone") != null, ms);
            return found;
        }

        /// <summary>Data of the first message of that name posted since the last Send</summary>
        private JToken Reply(string name)
        {
            List<string> lines;
            // A copy taken under the lock that guards Posted everywhere in this class, so parsing
            // works on a fixed list.
            lock (Posted) lines = Posted.Skip(_logMark).ToList();
            // Only log lines with the "message: " prefix carry a posted JSON message; other lines
            // are skipped.
            foreach (var line in lines.Where(l => l.StartsWith("message: ")))
            {
                var m = JObject.Parse(line.Substring("message: ".Length));
                // A message without Data gives an empty object rather than null, so a caller can
                // tell "arrived with no data" from "not arrived yet".
                if ((string)m["Name"] == name) return m["Data"] ?? new JObject();
            }
            // Null means no such message after the mark yet; the WaitFor loops keep polling on it.
            return null;
        }

        /// <summary>
        /// Looks up by id in the current project's model; the tests check this after a replace or
        /// undo for ids that should be gone.
        /// </summary>
        private Renga.IModelObject Object(int id) => _host.App.Project.Model.GetObjects().GetById(id);

        private List<Renga.IModelObject> Objects(Guid type)
        {
            var all = _host.App.Project.Model.GetObjects();
            // Goes by index over every model object and keeps those whose ObjectType equals the
            // given type id.
            return Enumerable.Range(0, all.Count).Select(all.GetByIndex).Where(o => o.ObjectType == type).ToList();
        }

        // The generator window's project: a 6 x 4 m room with walls, two fixtures with DALI ports
        // and two light (L) floors in it, a floor style
        private void OpenGeneratorProject(string hostVersion = "8.12", params object[] more)
        {
            // A second file beside generator.json, so the two projects never overwrite each other.
            var path = Path.Combine(VelverenTests.TestProject.Dir, "generator-window.json");
            // The contour is the wall's two end points; the four walls below close the 6000 x 4000
            // outline of room 30.
            object Wall(int id, int[] a, int[] b) => new { id, type = "Wall", name = "Стена " + id, levelId = 1, contour = new[] { a, b }, box = new[] { 100, 200, 3000 } };
            // Port 0 is the DALI inlet and port 1 the outlet; the route tests connect source port
            // 1 to target port 0.
            object Fixture(int id, int x) => new
            {
                id, type = "LightingFixture", name = "Светильник DALI " + id, levelId = 1, placement = new[] { x, 1700, 2700 }, box = new[] { 600, 600, 100 },
                ports = new[] { new { name = "DALI вход", flowDirection = "Inlet" }, new { name = "DALI выход", flowDirection = "Outlet" } },
            };
            // Both axis points are at height 2700, the fixtures' mounting height.
            object Line(int id, int[] a, int[] b) => new { id, type = "Line3D", name = "Линия " + id, levelId = 1, axis = new[] { new[] { a[0], a[1], 2700 }, new[] { b[0], b[1], 2700 } } };
            // Each L floor is a 2000 x 2000 square from x to x + 2000 and y 1000 to 3000. Floor 40
            // (x = 500) spans 500..2500 and floor 41 (x = 2500) spans 2500..4500, so their merged
            // outline runs from 500 to 4500.
            object LightFloor(int id, int x) => new
            {
                id, type = "Floor", name = "L " + id, levelId = 1, contour = new[] { new[] { x, 1000 }, new[] { x + 2000, 1000 }, new[] { x + 2000, 3000 }, new[] { x, 3000 } },
                box = new[] { 2000, 2000, 4 }, properties = new[] { new { guid = Contype, name = "Тип подключения", type = "String", value = "L" } },
            };
            // hostVersion is written into the project so a test can open it as an older host, as
            // "8.4" does below.
            File.WriteAllText(path, JsonConvert.SerializeObject(new
            {
                hostVersion,
                levels = new[] { new { id = 1, name = "Этаж 1", elevation = 0 } },
                materials = new[] { new { id = 1, name = "Бетон" } },
                layeredMaterials = new[]
                {
                    new { id = 1, name = "Пол 50", group = "Floor", baseLayerIndex = 0, layers = new[] { new { materialId = 1, thickness = 50 } } },
                    new { id = 2, name = "L 4", group = "Floor", baseLayerIndex = 0, layers = new[] { new { materialId = 1, thickness = 4 } } },
                },
                styles = new Dictionary<string, object>
                {
                    ["LightingFixtureStyles"] = new[] { new { id = 1, name = "Светильник DALI" }, new { id = 2, name = "Светильник DALI 2" } },
                    ["WiringAccessoryStyles"] = new[] { new { id = 1, name = "Распаечная коробка DALI" } },
                    ["ElectricalCircuitLineStyles"] = new[] { new { id = 1, name = "Линия DALI" } },
                },
                propertyDefinitions = new[] { new { id = Contype, name = "Тип подключения", type = "String" } },
                objects = new object[]
                {
                    new { id = 30, type = "Room", name = "Помещение 1", levelId = 1, contour = new[] { new[] { 0, 0 }, new[] { 6000, 0 }, new[] { 6000, 4000 }, new[] { 0, 4000 } }, box = new[] { 6000, 4000, 3000 } },
                    new { id = 35, type = "Room", name = "Помещение 2", levelId = 1, contour = new[] { new[] { 6000, 0 }, new[] { 9000, 0 }, new[] { 9000, 4000 }, new[] { 6000, 4000 } }, box = new[] { 3000, 4000, 3000 } },
                    Wall(31, new[] { 0, 0 }, new[] { 6000, 0 }), Wall(32, new[] { 6000, 0 }, new[] { 6000, 4000 }),
                    Wall(33, new[] { 6000, 4000 }, new[] { 0, 4000 }), Wall(34, new[] { 0, 4000 }, new[] { 0, 0 }),
                    Fixture(20, 1200), Fixture(21, 4200),
                    LightFloor(40, 500), LightFloor(41, 2500),
                    // A square of 3D lines, the outline of a fixture to place
                    Line(50, new[] { 2800, 3300 }, new[] { 3200, 3300 }), Line(51, new[] { 3200, 3300 }, new[] { 3200, 3700 }),
                    Line(52, new[] { 3200, 3700 }, new[] { 2800, 3700 }), Line(53, new[] { 2800, 3700 }, new[] { 2800, 3300 }),
                    new { id = 54, type = "ModelText", name = "Номер", levelId = 1, placement = new[] { 2900, 3400, 2700 }, box = new[] { 200, 100, 0 }, text = "DALI 1.2.3" },
                }.Concat(more).ToArray(),
            }));
            // Opening this project replaces whatever project the constructor opened.
            _host.Ui(() => _host.App.OpenProject(path));
        }

        /// <summary>
        /// Id of the "Тип подключения" property definition; every L floor carries the value "L"
        /// under it.
        /// </summary>
        internal const string Contype = "5b0e7a61-3c2d-4e8f-9a1b-2c3d4e5f6a70";

        /// <summary>Opens the generator window ("Генератор") on its project with the objects selected</summary>
        private void OpenGenerator(params int[] selected) => OpenGeneratorOn("8.12", selected);

        /// <summary>
        /// Adds no extra objects to the generator project.
        /// </summary>
        private void OpenGeneratorOn(string hostVersion, params int[] selected) => OpenGeneratorWith(hostVersion, new object[0], selected);

        /// <summary>
        /// Switching _window makes Form, Tap, Send and Dispose work with the generator window. It
        /// does not move _logMark, so the first Send sets the mark.
        /// </summary>
        private void OpenGeneratorWith(string hostVersion, object[] more, int[] selected)
        {
            // The project is opened before the selection is set, because opening it replaces the
            // model the ids refer to.
            OpenGeneratorProject(hostVersion, more);
            _window = "GeneratorWeb";
            _host.Ui(() => _host.App.Selection.SetSelectedObjects(selected));
            Press("Генератор");
            StartHost.WaitFor(() => Form() != null && _host.Ui(() => Form().ActiveCoreWebView2 != null));
            Tap();
        }

        /// <summary>The page's message and the window's first answer of that name (before JobDone)</summary>
        private JToken Ask(string name, object data, string reply) => Send(name, data, reply);

        /// <summary>Data of every message of that name posted since the last Send</summary>
        private List<JToken> Replies(string name)
        {
            // Same reading as Reply, but it keeps every match in posting order. That lets a test
            // look for a later answer when an earlier one of the same name does not fit.
            List<string> lines;
            lock (Posted) lines = Posted.Skip(_logMark).ToList();
            return lines.Where(l => l.StartsWith("message: ")).Select(l => JObject.Parse(l.Substring("message: ".Length)))
                .Where(m => (string)m["Name"] == name).Select(m => m["Data"] ?? new JObject()).ToList();
        }

        /// <summary>Sends the message and waits for a toast with the text</summary>
        private void SendExpectingToast(string name, object data, string text)
        {
            // Waits for JobDone first. It then polls for any Toast after the mark whose JSON
            // contains the text.
            Send(name, data, "JobDone");
            // The toast's whole data is matched as text, so the wanted words may sit in any of its
            // fields.
            StartHost.WaitFor(() => Replies("Toast").Any(t => t.ToString().Contains(text)));
        }

        [Fact]
        public void Start_BothActionsInTheToolMenu_AndReplaceWindowOpensWithStatistic()
        {
            // A "#" topic listens on everything below renga/stat/Generator; the list is appended
            // to elsewhere, so reads take its lock.
            var stats = _host.Listen("renga/stat/Generator/#");
            _host.Ui(() => _host.App.Selection.SetSelectedObjects(new[] { 20 }));
            Press("Заменить объект");
            // The dropdown is read from InitApp's private _openAssemblyMenu field; the assertion
            // only needs "Генератор" among its items.
            var menu = (ToolStripDropDown)StartHost.Field(_host.InitApp, "_openAssemblyMenu");
            Assert.Contains("Генератор", _host.Ui(() => menu.Items.Cast<ToolStripItem>().Select(i => i.Text).ToList()));
            StartHost.WaitFor(() => Form() != null);
            // Opening the replacement window must also publish its statistic message on this exact
            // topic.
            StartHost.WaitFor(() => { lock (stats) return stats.Any(s => s.Message.Topic == "renga/stat/generator/objectreplace/"); });
        }

        [Fact]
        public void PageLoadedAndPreviews_AnswerStateOfTheSelection()
        {
            // Fixture 20 has style 1, so the loaded state names "Светильник А" and lists both
            // fixture styles.
            OpenReplaceWindow(20);
            var state = Send("PageLoaded", new { }, "ObjectReplaceState");
            Assert.Equal("Светильник А", (string)state["styleName"]);
            Assert.Equal(new[] { 1, 2 }, state["styles"].Select(t => (int)t["id"]));
            state = Send("ObjectReplacePreviewStyle", new { objectId = 20, targetStyleId = 2 }, "ObjectReplaceState");
            Assert.Equal(2, (int)state["targetStyleId"]);
            Assert.True((bool)state["canReplace"]);
            // The group key is read from "key" or, when that is null, from "groupKey".
            var key = (string)state["groups"][0]["key"] ?? (string)state["groups"][0]["groupKey"];
            // Previewing one group with a target style narrows the state to that group.
            state = Send("ObjectReplacePreviewGroup", new { groupKey = key, targetStyleId = 1 }, "ObjectReplaceState");
            Assert.Single(state["groups"]);
            // The fixture's route (70) is listed with it
            state = Send("ObjectReplacePreviewRoutes", new { routeTargets = new object[0] }, "ObjectReplaceState");
            // Route 70 runs from fixture 20, so with no route targets the state still counts that
            // one route.
            Assert.Equal(1, (int)state["routeCount"]);
        }

        [Fact]
        public void Apply_RecreatesTheObjectWithTheTargetStyleAndItsProperties()
        {
            OpenReplaceWindow(20);
            Send("PageLoaded", new { }, "ObjectReplaceState");
            // copyObjectProperties makes the new object get fixture 20's properties, which the
            // "L-1" check below depends on.
            var toast = Send("ObjectReplaceApply", new { objectId = 20, targetStyleId = 2, copyObjectProperties = true }, "Toast");
            Assert.Contains("Объект заменён.", toast.ToString());
            Assert.Null(Object(20));
            var created = _host.App.Project.Model.GetObjects();
            // The replacement has a new id, so it is found as the only fixture other than 21.
            var replaced = Enumerable.Range(0, created.Count).Select(created.GetByIndex).Single(o => o.ObjectType == Renga.ObjectTypes.LightingFixture && o.Id != 21);
            Assert.Equal(2, replaced.GetParameters().Get(FixtureStyle).GetIntValue());
            Assert.Equal("L-1", replaced.GetProperties().GetS(Mark).GetStringValue());
        }

        [Fact]
        public void ApplyRoutes_RecreatesTheRouteWithTheTargetSystemStyle()
        {
            OpenReplaceWindow(70);
            // Route 70 is grouped under target system style 2, which is "Розетки" in the
            // ElectricPower category.
            var targets = new[] { new { targetSystemStyleId = 2, routeIds = new[] { 70 } } };
            Assert.Equal(1, (int)Send("ObjectReplacePreviewRoutes", new { routeTargets = targets }, "ObjectReplaceState")["routeCount"]);
            var toast = Send("ObjectReplaceApply", new { routeTargets = targets }, "Toast");
            Assert.Contains("Заменено трасс: 1.", toast.ToString());
            Assert.Null(Object(70));
            var all = _host.App.Project.Model.GetObjects();
            var route = (Renga.IRouteParams)Enumerable.Range(0, all.Count).Select(all.GetByIndex).Single(o => o.ObjectType == Renga.ObjectTypes.Route).GetInterfaceByName("IRouteParams");
            Assert.Equal(2, route.SystemStyleId);
            // The endpoints are sorted, so the check holds whichever way the new route is
            // directed.
            Assert.Equal(new[] { 20, 21 }, new[] { route.SourceModelObjectId, route.TargetModelObjectId }.OrderBy(i => i));
        }

        [Fact]
        public void Apply_WithoutATargetStyle_ChangesNothing()
        {
            OpenReplaceWindow(20);
            // A target style id of 0 counts as no target, and the window answers with a toast and
            // does nothing else.
            var toast = Send("ObjectReplaceApply", new { objectId = 20, targetStyleId = 0 }, "Toast");
            Assert.Contains("Нет строк с целевым стилем.", toast.ToString());
            // Fixture 20 still exists with its original style 1.
            Assert.Equal(1, Object(20).GetParameters().Get(FixtureStyle).GetIntValue());
        }

        [Fact]
        public void Center_MovesTheFixtureUnderTheBeamAxis()
        {
            OpenReplaceWindow(20);
            Send("PageLoaded", new { }, "ObjectReplaceState");
            // The centring step ends with a toast, so Send waits for that before the position is
            // read.
            Send("ObjectReplaceCenter", new { }, "Toast");
            // The fixture's centre (origin + half its 600 mm box) comes onto the beam's axis, y = 2500
            var origin = ((Renga.ILevelObject)Object(20).GetInterfaceByName("ILevelObject")).GetPlacement().Origin;
            Assert.Equal(2200, origin.Y, 1);
        }

        [Fact]
        public void Services_ProjectEventsClearTheCaches_AndSelectionRefreshesTheWindow()
        {
            OpenReplaceWindow(20);
            // The services are read from the Handling singleton's private _services field.
            var services = (RenteVo.Generator.Services.GeneratorServices)StartHost.Field(RenteVo.Generator.Handling.GetInstance(), "_services");
            // The id 999 stands in no model; it only shows that opening a project empties this
            // cache.
            services.FloorFactory.BatchCreatedFloorIds.Add(999);
            _host.Ui(() => _host.App.OpenProject(_path));
            Assert.Empty(services.FloorFactory.BatchCreatedFloorIds);
            Tap();
            // The mark is moved by hand because no message is sent: the selection change alone
            // must make the window post a new state.
            lock (Posted) _logMark = Posted.Count;
            _host.Ui(() => _host.App.Selection.SetSelectedObjects(new[] { 21 }));
            JToken state = null;
            // Earlier states for fixture 20 may follow the mark, so the wait holds out for one
            // whose objectId is 21.
            StartHost.WaitFor(() => (state = Reply("ObjectReplaceState")) != null && (int)state["objectId"] == 21);
            Assert.Equal("Светильник Б", (string)state["styleName"]);
        }

        // ---- The generator window (issue 14) ----

        [Fact]
        public void Generator_Open_PageLoadedSendsParametersAndFloorStyles()
        {
            OpenGenerator(30);
            var parameters = Ask("PageLoaded", new { }, "InitialParameters");
            // 300 is the WallGap default from the copied seed config.
            Assert.Equal(300, (double)parameters["parameters"]["Controls"]["WallGap"]);
            var styles = Reply("FloorStylesSetup");
            // The answer lists "L 4" first, which is not the order the layered materials have in
            // the project file.
            Assert.Equal(new[] { "L 4", "Пол 50" }, styles["styles"].Select(t => (string)t["name"]));
            lock (Posted) _logMark = Posted.Count;
            // Posted straight through SendFromPage rather than Send, so only a new
            // FloorStylesSetup is awaited and no JobDone.
            _host.Ui(() => ((Microsoft.Web.WebView2.WinForms.WebView2)StartHost.Field(Form(), "webView2")).SendFromPage(JsonConvert.SerializeObject(new { Name = "GetFloorStyles", Data = new { } })));
            StartHost.WaitFor(() => Reply("FloorStylesSetup") != null);
        }

        // The control grid the preview and the create work on: one row, two columns around the two fixtures
        private static object Grid(string surfaces = "control") => new
        {
            surfacesType = surfaces, navigationType = "room", controlType = "lights", rows = 1, cols = 2, wallGap = 300, gap = 200, materialId = 1,
            tessellationMode = "Standard"
        };

        [Fact]
        public void Generator_Preview_AnswersTheRoomsCells_AndSelectionPreviewsAgain()
        {
            OpenGenerator(30);
            // One row by two columns gives two cells for room 30.
            var preview = Send("Preview", Grid(), "PreviewData");
            Assert.Equal(30, (int)preview["roomData"]["objectId"]);
            Assert.Equal(2, preview["cells"].Count());
            // The stored parameters drive the preview that follows a new selection
            Send("PreviewParamsChanged", Grid("location"), "JobDone");
            lock (Posted) _logMark = Posted.Count;
            // The mark is moved before the selection changes, so only previews produced by it are
            // looked at.
            _host.Ui(() => _host.App.Selection.SetSelectedObjects(new[] { 35 }));
            StartHost.WaitFor(() => Replies("PreviewData").Any(r => (int?)r["roomData"]?["objectId"] == 35));
        }

        [Fact]
        public void Generator_Preview_OfARoomWithAClosedOutline_AnswersAllItsSides()
        {
            // Room 36 has only a placement and a 3000 x 3000 box, with no contour; its preview
            // still answers four sides.
            OpenGeneratorWith("8.12", new object[] { new { id = 36, type = "Room", name = "Помещение 3", levelId = 1, placement = new[] { 0, 5000, 0 }, box = new[] { 3000, 3000, 3000 } } }, new[] { 36 });
            var sides = Send("Preview", Grid(), "PreviewData")["roomSegments"];
            Assert.Equal(4, sides.Count());
        }

        [Fact]
        public void Generator_Create_MakesTheFloorsWithStatistic_AndUndoTakesThemBack()
        {
            OpenGenerator(30);
            var stats = _host.Listen("renga/stat/Generator/#");
            // In "location" mode one floor is made for the room, and the toast reports "Создано:
            // 1".
            SendExpectingToast("Create", Grid("location"), "Создано: 1");
            // The new floor is the only Floor other than the L floors 40 and 41.
            var floor = Objects(Renga.ObjectTypes.Floor).Single(o => o.Id != 40 && o.Id != 41);
            StartHost.WaitFor(() => { lock (stats) return stats.Any(m => m.Message.Topic.StartsWith("renga/stat/generator/create")); });
            SendExpectingToast("Undo", new { }, "Отменено");
            Assert.Null(Object(floor.Id));
        }

        [Fact]
        public void Generator_CreateFromCells_MakesAControlFloorPerCell()
        {
            OpenGenerator(30);
            // The cells come from a real preview, so CreateFromCells gets them in the form the
            // window itself produces.
            var cells = Send("Preview", Grid(), "PreviewData")["cells"];
            var data = JObject.FromObject(Grid());
            data["cells"] = cells;
            SendExpectingToast("CreateFromCells", data, "Создано: 2");
            // Two existing L floors plus one control floor for each of the two cells make 4.
            Assert.Equal(4, Objects(Renga.ObjectTypes.Floor).Count);
        }

        [Fact]
        public void Generator_GridFromLights_AnswersRowsAndColumnsAndAPreview()
        {
            OpenGenerator(30);
            // The 4 x 4 in the request is replaced by what the fixtures give. Fixtures 20 and 21
            // share y 1700 at x 1200 and 4200, so the answer is 1 row and 2 columns.
            var grid = Send("CalcGridFromLights", new { controlType = "lights", surfacesType = "control", rows = 4, cols = 4 }, "UpdateParams");
            Assert.Equal(1, (int)grid["rows"]);
            Assert.Equal(2, (int)grid["cols"]);
            // A grid computed from the lights is followed by its own preview.
            StartHost.WaitFor(() => Reply("PreviewData") != null);
        }

        [Fact]
        public void Generator_MergeLightingSources_AnswersTheMergedOutline()
        {
            OpenGenerator(30);
            // The requestId is echoed back, so the page can match the answer to its request.
            var merged = Send("MergeLightingSources", new { requestId = 3, ids = new[] { 40, 41 } }, "MergedLightingArea");
            Assert.Equal(3, (int)merged["requestId"]);
            var xs = merged["outline"].Select(p => (double)p["x"]).ToList();
            // Floors 40 and 41 touch at x 2500, so the merged outline spans 500 to 4500 with a
            // tolerance of one decimal place.
            Assert.Equal(500, xs.Min(), 1);
            Assert.Equal(4500, xs.Max(), 1);
        }

        [Fact]
        public void Generator_Engineering_SetupSurfaceAndRouteBetweenTheFixtures()
        {
            // Floor 40 is selected so that the surface selection below reports it.
            OpenGenerator(40);
            Assert.Contains("routes", Send("GetEngineeringSetup", new { }, "EngineeringLightsSetup")["supportedControlTypes"].Select(t => (string)t));
            Send("SelectEngineeringSurface", new { }, "EngineeringSurfaceSelectionState");
            // Earlier surface states may name no floor, so the wait scans all answers for floorId
            // 40.
            StartHost.WaitFor(() => Replies("EngineeringSurfaceSelectionState").Any(r => (int)r["floorId"] == 40));
            // Source port 1 is fixture 20's outlet and target port 0 is fixture 21's inlet.
            var result = Send("CreateEngineeringRoute", new { sourceObjectId = 20, sourcePortIndex = 1, targetMode = "device", targetObjectId = 21, targetPortIndex = 0, systemCategory = 22 },
                "EngineeringRouteCreateResult");
            // Exactly one connector is expected for a device-to-device route.
            int routeId = (int)result["createdConnectorIds"].Single();
            var route = (Renga.IRouteParams)Object(routeId).GetInterfaceByName("IRouteParams");
            Assert.Equal(new[] { 20, 21 }, new[] { route.SourceModelObjectId, route.TargetModelObjectId });
        }

        // A DALI line beyond the rooms: fixtures on the beam 60, a splice of the project to copy (106)
        private static object DaliDevice(int id, int x, int y = 6000, int inRoute = 0, int outRoute = 0) => new
        {
            id, type = "LightingFixture", name = "Светильник DALI " + id, levelId = 1, hostId = 60, placement = new[] { x, y, 2700 }, box = new[] { 600, 600, 100 },
            ports = new[] { new { name = "DALI вход", flowDirection = "Inlet", routeId = inRoute }, new { name = "DALI выход", flowDirection = "Outlet", routeId = outRoute } },
        };

        /// <summary>
        /// Placed at y 5900 with a width of 200, so its axis lies at y 6000, where DaliDevice puts
        /// fixtures by default.
        /// </summary>
        private static readonly object DaliBeam = new { id = 60, type = "Beam", name = "Балка 60", levelId = 1, placement = new[] { 0, 5900, 2800 }, box = new[] { 9000, 200, 400 } };

        /// <summary>
        /// Each route runs from the source's outlet (port 1) to the target's inlet (port 0).
        /// </summary>
        private static object DaliRoute(int id, int from, int to) => new
        {
            id, type = "Route", name = "DALI " + id, levelId = 1, route = new { sourceId = from, targetId = to, sourcePortIndex = 1, targetPortIndex = 0 },
        };

        /// <summary>Switches the window to the routes mode and selects the objects in the host</summary>
        private void SelectInRoutesMode(params int[] ids)
        {
            // The mode is switched first, so the selection made next is analysed as routes.
            Send("PreviewParamsChanged", new { surfacesType = "engineering", engineeringSubType = "routes" }, "JobDone");
            _host.Ui(() => _host.App.Selection.SetSelectedObjects(ids));
        }

        [Fact]
        public void Generator_Engineering_ALargeSelectionWaitsForTheConfirmation_ThenAnswersTheRouteOptions()
        {
            // The 41 ids are 200 to 240, placed 200 mm apart from x 0 to 8000 at y 9000.
            var ids = Enumerable.Range(200, 41).ToArray();
            OpenGeneratorWith("8.12", ids.Select(id => DaliDevice(id, 200 * (id - 200), 9000)).Append(DaliBeam).ToArray(), new int[0]);
            SelectInRoutesMode(ids);
            // This many objects makes the window ask for confirmation with a count before it
            // analyses them.
            StartHost.WaitFor(() => Reply("EngineeringRouteAnalysisConfirm") != null);
            Assert.Equal(41, (int)Reply("EngineeringRouteAnalysisConfirm")["count"]);
            // Until the confirmation no route options are sent.
            Assert.Empty(Replies("EngineeringRouteConnectorSetup"));
            var setup = Send("ConfirmEngineeringRouteAnalysis", new { }, "EngineeringRouteConnectorSetup");
            Assert.Equal(41, setup["setup"]["objects"].Count());
            // The window is put back into control-grid mode before the test ends.
            Send("PreviewParamsChanged", Grid(), "JobDone");
        }

        [Fact]
        public void Generator_Engineering_BranchFromAnOccupiedFixture_MakesASpliceOnItsBeam()
        {
            // 101 -> 102 -> 103 wired; 102 (all its ports taken) with the new 104, 105 selected
            OpenGeneratorWith("8.12", new[]
            {
                DaliBeam, DaliDevice(101, 1000, outRoute: 110), DaliDevice(102, 2500, inRoute: 110, outRoute: 111), DaliDevice(103, 4000, inRoute: 111),
                DaliDevice(104, 2500, 7500), DaliDevice(105, 4000, 7500), DaliRoute(110, 101, 102), DaliRoute(111, 102, 103),
                new { id = 106, type = "WiringAccessory", name = "Распайка DALI", levelId = 1, hostId = 60, placement = new[] { 500, 6000, 2700 }, box = new[] { 100, 100, 50 },
                      ports = new[] { new { name = "DALI вход", flowDirection = "Inlet" }, new { name = "DALI выход 1", flowDirection = "Outlet" }, new { name = "DALI выход 2", flowDirection = "Outlet" } } },
            }, new int[0]);
            // Fixture 102 has both ports taken by routes 110 and 111; 104 and 105 are new and
            // unconnected.
            SelectInRoutesMode(102, 104, 105);
            JToken setup = null;
            // The last setup answer is the one for the whole selection.
            StartHost.WaitFor(() => (setup = Replies("EngineeringRouteConnectorSetup").LastOrDefault()?["setup"]) != null);
            Assert.Equal("branch-junction", (string)setup["selectedAlgorithm"]);
            // The branch plan from the setup is sent back unchanged as the branchJunction data.
            var result = Send("CreateEngineeringRoute", new { chainMode = "branch-junction", branchJunction = setup["branchPlanLog"], systemCategory = 22 }, "EngineeringRouteCreateResult");
            Send("PreviewParamsChanged", Grid(), "JobDone");
            // The splice is the only WiringAccessory other than the prepared 106, and it must be
            // hosted on beam 60.
            var splice = Objects(Renga.ObjectTypes.WiringAccessory).Single(o => o.Id != 106);
            Assert.Equal(60, ((Renga.IHostedObject)splice.GetInterfaceByName("IHostedObject")).HostObjectId);
            var routes = Objects(Renga.ObjectTypes.Route).Select(o => (Renga.IRouteParams)o.GetInterfaceByName("IRouteParams"))
                .Select(r => (r.SourceModelObjectId, r.TargetModelObjectId)).OrderBy(r => r).ToList();
            // Sorted (source, target) pairs: 101 feeds the splice, which feeds 102 and 104; 102 to
            // 103 remains, and 104 feeds 105. The listed order holds only when the splice's new id
            // is above 104.
            Assert.Equal(new[] { (101, splice.Id), (102, 103), (104, 105), (splice.Id, 102), (splice.Id, 104) }, routes);
            Assert.Equal(5, result["createdConnectorIds"].Count());
        }

        [Fact]
        public void Generator_Engineering_LightsInTheLinesOutline_AndRouteOptionsAndPreviewOfTheSelection()
        {
            OpenGenerator(50, 51, 52, 53, 54);
            // Listening starts before the lights are created, so the copy request cannot be
            // missed.
            var copyText = _host.Listen("renga/request/objectmanager");
            SendExpectingToast("CreateEngineeringLights", new { levelId = 1, lightingFixtureStyleId = 2 }, "Создан светильник");
            // The text among the lines goes to the object manager to be copied
            StartHost.WaitFor(() => { lock (copyText) return copyText.Any(m => m.Message.Payload.Contains("copytext") && m.Message.Payload.Contains("54")); });
            var placed = Objects(Renga.ObjectTypes.LightingFixture).Single(o => o.Id != 20 && o.Id != 21);
            // The new fixture's x must fall inside the square, between 2800 and 3200.
            Assert.True(_host.Ui(() => ((Renga.ILevelObject)placed.GetInterfaceByName("ILevelObject")).GetPlacement().Origin.X) is var x && x > 2800 && x < 3200);
            // The style id 2 sent in the request is the one given to the placed fixture.
            Assert.Equal(2, _host.Ui(() => placed.GetParameters().Get(FixtureStyle).GetIntValue()));
            // In the routes mode a selection of devices answers the route options
            _host.Ui(() => _host.App.Selection.SetSelectedObjects(new[] { 20, 21 }));
            Send("PreviewParamsChanged", new { surfacesType = "engineering", engineeringSubType = "routes" }, "JobDone");
            // The wait looks for a setup with two objects, since earlier setups may cover other
            // selections.
            StartHost.WaitFor(() => Replies("EngineeringRouteConnectorSetup").Any(r => r["setup"]["objects"].Count() == 2));
            Assert.Equal("Линия DALI", (string)Replies("EngineeringRouteConnectorSetup").First(r => r["setup"]["objects"].Count() == 2)["setup"]["electricalLineStyles"].Single()["Name"]);
            // The preview goes from fixture 20's outlet to fixture 21's inlet, and its end reports
            // object 21.
            var preview = Send("Preview", new { surfacesType = "engineering", engineeringSubType = "routes", sourceObjectId = 20, sourcePortIndex = 1, targetObjectId = 21, targetPortIndex = 0 }, "PreviewData");
            Assert.Equal(21, (int)preview["data"]["End"]["ObjectId"]);
            // The window is put back into control-grid mode before the test ends.
            Send("PreviewParamsChanged", Grid(), "JobDone");
        }

        [Fact]
        public void Generator_Cells_MergeTransferAndReapply()
        {
            OpenGenerator(30);
            var preview = Send("Preview", Grid(), "PreviewData");
            var cells = preview["cells"];
            // Merging cells 0 and 1 of the two-cell preview leaves one cell.
            var merged = Send("ApplyMergeCells", new { cells, indices = new[] { 0, 1 }, gap = 200 }, "MergeCellsResult");
            Assert.Single(merged["cells"]);
            // Changing the gap from 200 to 400 keeps the cell count at 2.
            var reapplied = Send("ReapplyParamsToCells", new { cells, previousGap = 200, gap = 400 }, "ReapplyParamsResult");
            Assert.Equal(2, reapplied["cells"].Count());
            // The transfer uses the preview's pre-union cells; here only a non-null cell list is
            // checked.
            var transfer = Send("ApplyTransfer", new { cells, preUnionCells = preview["preUnionCells"], targetIdx = 0, preUnionIndices = new[] { 1 }, gap = 200 }, "TransferResult");
            Assert.NotNull(transfer["cells"]);
        }

        [Fact]
        public void Generator_Settings_SaveResetAndResetAll()
        {
            OpenGenerator(30);
            // A saved value is what the next PageLoaded reports.
            Send("SaveParameter", new { path = "Parameters.Controls.WallGap", value = 450 }, "JobDone");
            Assert.Equal(450, (double)Send("PageLoaded", new { }, "InitialParameters")["parameters"]["Controls"]["WallGap"]);
            // A reset also posts InitialParameters, which the next line reads back as the seed
            // value 300.
            Assert.True((bool)Send("ResetParameter", new { path = "Parameters.Controls.WallGap" }, "ParameterReset")["success"], "ResetParameter");
            Assert.Equal(300, (double)Reply("InitialParameters")["parameters"]["Controls"]["WallGap"]);
            Send("SaveParameter", new { path = "Parameters.Controls.Gap", value = 10 }, "JobDone");
            // ResetAllParameters brings Gap back from 10 to the seed value 200.
            Assert.True((bool)Send("ResetAllParameters", new { }, "ParametersReset")["success"], "ResetAllParameters");
            Assert.Equal(200, (double)Reply("InitialParameters")["parameters"]["Controls"]["Gap"]);
            Assert.True((bool)Send("ResetToolConfig", new { }, "ToolConfigReset")["success"], "ResetToolConfig");
        }

        [Fact]
        public void Generator_Other_StatusInspectAndCameraReset()
        {
            OpenGenerator(30);
            // A Status message is echoed as a toast containing its message lines.
            Assert.Contains("Привет", Send("Status", new { header = "Генератор", status = "info", message = new[] { "Привет" } }, "Toast").ToString());
            // DebugInspect answers with data about selected room 30, whose Name is "Помещение 1".
            Assert.Equal("Помещение 1", (string)Send("DebugInspect", new { }, "DebugInspectResult")["Name"]);
            var camera = _host.Listen("renga/request/view/#");
            Send("ResetCameraOrientation", new { }, "JobDone");
            // The camera reset goes out as a request on this exact view topic.
            StartHost.WaitFor(() => { lock (camera) return camera.Any(m => m.Message.Topic == "renga/request/view/camera_reset_world_up"); });
        }
            /// <summary>
            /// Opened as host version 8.4, the control-mode Create answers a toast that mentions
            /// "8.12" and adds no floor. Location mode still creates its floor.
            /// </summary>
            [Fact]
        public void Generator_ControlModes_OnAHostBefore812_CreateNothing_NavigationStillDoes()
        {
            OpenGeneratorOn("8.4", 30);
            SendExpectingToast("Create", Grid(), "8.12");
            // Only the two L floors, 40 and 41, remain.
            Assert.Equal(2, Objects(Renga.ObjectTypes.Floor).Count);
            SendExpectingToast("Create", Grid("location"), "Создано: 1");
        }
    }
}
