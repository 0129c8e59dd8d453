/*
 * Drives the object manager plug-in end to end inside a shared host. The constructor writes a JSON
 * project, resets the tool's settings from its seed, opens the project and finds the plug-in
 * instance in the host's plug-in dictionary. Tests act in three ways: they run a plug-in action by
 * its title, type a message into the browser as if the page sent it, or publish a request on the
 * broker. They check the browser's log text, the broker's replies or property values read back
 * from the host's model. Flush publishes a marker and waits for it before any assertion, and
 * Dispose closes the manager window and reopens the host's own project for the next test. X11
 * posts raw key events to a window so that hotkeys can be tested.
 */
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StartTests;
using Velveren.Common;
using Velveren.Interface;
using Xunit;
using Message = Velveren.Interface.Message;

namespace ObjectManagerTests
{
    /// <summary>
    /// The object manager (010) as InitApp loads it in the host example: actions run with the host
    /// application object, page messages typed into the browser stand-in, broker requests; results
    /// read back from the browser log, the broker and the project in the host stand-in
    /// </summary>
    [Collection("Start")]
    public class ObjectManagerTests : IDisposable
    {
        /// <summary>
        /// GUIDs of the properties every written project uses, so that P can write them and Prop
        /// and Int can read them back. Only the first four also appear in the project's
        /// propertyDefinitions; the others exist only on the objects that carry them.
        /// </summary>
        private static readonly Guid Cab = new Guid("11111111-0000-0000-0000-000000000001");
        private static readonly Guid Lin = new Guid("11111111-0000-0000-0000-000000000002");
        private static readonly Guid Dev = new Guid("11111111-0000-0000-0000-000000000003");
        private static readonly Guid Label = new Guid("11111111-0000-0000-0000-000000000004");
        private static readonly Guid Group = new Guid("11111111-0000-0000-0000-000000000005");
        private static readonly Guid ObjType = new Guid("11111111-0000-0000-0000-000000000006");
        private static readonly Guid Category = new Guid("11111111-0000-0000-0000-000000000007");
        private static readonly Guid RoomName = new Guid("11111111-0000-0000-0000-000000000008");
        private static readonly Guid RoomNumber = new Guid("11111111-0000-0000-0000-000000000009");
        private readonly StartHost _host;
        /// <summary>
        /// The object manager's plug-in instance as InitApp loaded it, found in the constructor and
        /// used by Run and Select.
        /// </summary>
        private readonly IRengaPlugin _plugin;

        /// <summary>
        /// Runs before each test, so every test starts from the same project file and the same
        /// seeded settings.
        /// </summary>
        public ObjectManagerTests(StartHost host)
        {
            _host = host;
            // Eight objects on level 1: board 30 (cabinet 1, two ports), fixtures 20 and 21, route
            // 41 from the board's first port to fixture 20 carrying cable 50 at half its length,
            // route 42 from fixture 20's second port to fixture 21, control 60 of group Г1 whose
            // box surrounds fixture 20's position, and model text 70.
            var path = WriteProject("objectmanager.json", new object[]
                {
                    new { id = 30, type = "ElectricDistributionBoard", name = "Щит 1", levelId = 1, placement = new[] { 0, 0, 0 }, box = new[] { 600, 300, 1800 },
                          properties = new[] { P(Cab, "Шкаф", 1) }, ports = new[] { new { name = "1", flowDirection = "InletAndOutlet" }, new { name = "2", flowDirection = "Outlet" } } },
                    new { id = 20, type = "LightingFixture", name = "Светильник", levelId = 1, placement = new[] { 3000, 0, 2800 }, box = new[] { 600, 600, 100 },
                          properties = new[] { P(Cab, "Шкаф", 5), P(Lin, "Линия", 0), P(Dev, "Устройство", 0), P(Label, "Метка", "Устройство DALI"), P(Group, "Группа", "Г1") },
                          ports = new[] { new { name = "1", flowDirection = "InletAndOutlet" }, new { name = "2", flowDirection = "Outlet" } } },
                    new { id = 21, type = "LightingFixture", name = "Светильник", levelId = 1, placement = new[] { 6000, 0, 2800 }, box = new[] { 600, 600, 100 },
                          properties = new[] { P(Cab, "Шкаф", 1), P(Lin, "Линия", 1), P(Dev, "Устройство", 7) }, ports = new[] { new { name = "1", flowDirection = "InletAndOutlet" } } },
                    new { id = 41, type = "Route", name = "Трасса 1", levelId = 1, properties = new[] { P(Cab, "Шкаф", 0), P(Lin, "Линия", 0) },
                          route = new { sourceId = 30, targetId = 20, sourcePortIndex = 0, targetPortIndex = 0, points = new[] { new[] { 0, 0, 0 }, new[] { 3000, 0, 2800 } },
                                        objectsOnRoute = new[] { new { id = 50, parameter = 0.5 } } } },
                    new { id = 42, type = "Route", name = "Трасса 2", levelId = 1, properties = new[] { P(Cab, "Шкаф", 0), P(Lin, "Линия", 0) },
                          route = new { sourceId = 20, targetId = 21, sourcePortIndex = 1, targetPortIndex = 0, points = new[] { new[] { 3000, 0, 2800 }, new[] { 6000, 0, 2800 } } } },
                    new { id = 50, type = "LineElectricalCircuit", name = "Кабель 1", levelId = 1, properties = new[] { P(Cab, "Шкаф", 0) } },
                    new { id = 60, type = "WiringAccessory", name = "Контрол", levelId = 1, placement = new[] { 2800, -200, 0 }, box = new[] { 800, 800, 3000 },
                          properties = new[] { P(Cab, "Шкаф", 2), P(Lin, "Линия", 3), P(Dev, "Устройство", 4), P(Label, "Метка", "Контрол"),
                                              P(Group, "Группа", "Г1"), P(ObjType, "Тип объекта", "Контроллер DALI") } },
                    new { id = 70, type = "ModelText", name = "Текст", levelId = 1, placement = new[] { 2900, 0, 0 }, box = new[] { 400, 200, 0 }, text = "DALI 1.2.3" },
                });
            // The tool's settings from its seed (the test process's Velveren.dll is not in the plug-in folder);
            // opening the project reloads them
            var config = PluginPaths.GetUserDataPath("tools/ObjectManager/config.json");
            // File.Copy does not create folders, so the user-data folder must exist before the
            // seed is copied into it.
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            // Overwrite is on, so a config edited by an earlier test (as
            // CableJournal_TheRoutesTargetGivesThePropertiesOfTheTargetList does) is replaced by
            // the seed again.
            File.Copy(Path.Combine(StartHost.PluginDir, "tools", "ObjectManager", "config.json"), config, true);
            _host.Ui(() => _host.App.OpenProject(path));
            // Lets the project events from opening reach the tool before the test starts.
            Flush();
            // The host's main window, the owner of the manager window
            _host.Ui(() => { if (Application.OpenForms.Count == 0) new Form { Text = "Renga" }.Show(); });
            // Reads InitApp's non-public "plugins" field through StartHost.Field; its values are
            // the loaded IRengaPlugin instances.
            var plugins = (System.Collections.IDictionary)StartHost.Field(_host.InitApp, "plugins");
            // Single throws when the handler type is missing or loaded more than once, so the
            // tests fail at setup instead of acting on the wrong plug-in.
            _plugin = plugins.Values.Cast<IRengaPlugin>().Single(p => p.GetType().FullName == "RenteVo.ObjectManager.Handling");
        }

        /// <summary>
        /// Builds one property entry; string values are typed "String" and any other value
        /// "Integer", so P(Cab, "Шкаф", 5) gives type Integer, value 5.
        /// </summary>
        private static object P(Guid g, string name, object value) => new { guid = g, name, type = value is string ? "String" : "Integer", value };

        /// <summary>A project file of one level (elevation 0), the levels given and one drawing with the objects given</summary>
        private static string WriteProject(string name, object[] objects, params object[] levels)
        {
            // Files are written into the test project's folder under a fixed name, so each call
            // replaces the previous file of that name.
            var path = Path.Combine(VelverenTests.TestProject.Dir, name);
            // Level 1 (elevation 0) is always first; extra levels are appended after it, as
            // OpenLoneFixture does with level 2 at elevation 3000.
            File.WriteAllText(path, JsonConvert.SerializeObject(new
            {
                levels = new object[] { new { id = 1, name = "Этаж 1", elevation = 0 } }.Concat(levels),
                drawings = new[] { new { id = 500, name = "Лист 1" } },
                propertyDefinitions = new[] { new { id = Cab, name = "Шкаф", type = "Integer" }, new { id = Lin, name = "Линия", type = "Integer" },
                                              new { id = Dev, name = "Устройство", type = "Integer" }, new { id = Label, name = "Метка", type = "String" } },
                objects,
            }));
            return path;
        }

        /// <summary>
        /// Opens a project of its own: a board whose line holds one fixture (a device of group Г1 in its control's
        /// outline), the board's route to it numbered and carrying a cable, and an electrical line of group Г1
        /// outlining the fixture; on level 2 (elevation 3000) a device and an electrical line of group Г1 at the same place
        /// </summary>
        private void OpenLoneFixture()
        {
            var path = WriteProject("objectmanager-lone.json", new object[]
            {
                new { id = 30, type = "ElectricDistributionBoard", name = "Щит 1", levelId = 1, placement = new[] { 0, 0, 0 }, box = new[] { 600, 300, 1800 },
                      properties = new[] { P(Cab, "Шкаф", 1) }, ports = new[] { new { name = "1", flowDirection = "InletAndOutlet" } } },
                new { id = 20, type = "LightingFixture", name = "Светильник", levelId = 1, placement = new[] { 3000, 0, 2800 }, box = new[] { 600, 600, 100 },
                      properties = new[] { P(Cab, "Шкаф", 5), P(Lin, "Линия", 6), P(Dev, "Устройство", 7), P(Label, "Метка", "Устройство DALI"),
                                          P(Group, "Группа", "Г1"), P(Category, "Категория", "Устройство") },
                      ports = new[] { new { name = "1", flowDirection = "InletAndOutlet" } } },
                new { id = 41, type = "Route", name = "Трасса 1", levelId = 1, properties = new[] { P(Cab, "Шкаф", 3), P(Lin, "Линия", 4), P(Dev, "Устройство", 9) },
                      route = new { sourceId = 30, targetId = 20, sourcePortIndex = 0, targetPortIndex = 0, points = new[] { new[] { 0, 0, 0 }, new[] { 3000, 0, 2800 } },
                                    objectsOnRoute = new[] { new { id = 50, parameter = 0.5 } } } },
                new { id = 50, type = "LineElectricalCircuit", name = "Кабель 1", levelId = 1, properties = new[] { P(Cab, "Шкаф", 0), P(Lin, "Линия", 0), P(Dev, "Устройство", 0) } },
                new { id = 60, type = "WiringAccessory", name = "Контрол", levelId = 1, placement = new[] { 2800, -200, 0 }, box = new[] { 800, 800, 3000 },
                      properties = new[] { P(Cab, "Шкаф", 2), P(Lin, "Линия", 3), P(Dev, "Устройство", 4), P(Label, "Метка", "Контрол"),
                                          P(Group, "Группа", "Г1"), P(ObjType, "Тип объекта", "Контроллер DALI") } },
                new { id = 61, type = "LineElectricalCircuit", name = "Контур", levelId = 1, placement = new[] { 2900, -100, 2700 }, box = new[] { 800, 800, 300 },
                      properties = new[] { P(Cab, "Шкаф", 9), P(Lin, "Линия", 9), P(Dev, "Устройство", 9), P(Group, "Группа", "Г1") } },
                new { id = 22, type = "LightingFixture", name = "Светильник 2", levelId = 2, placement = new[] { 3000, 0, 2800 }, box = new[] { 600, 600, 100 },
                      properties = new[] { P(Cab, "Шкаф", 1), P(Lin, "Линия", 1), P(Dev, "Устройство", 1), P(Group, "Группа", "Г1"), P(Category, "Категория", "Устройство") } },
                new { id = 62, type = "LineElectricalCircuit", name = "Контур 2", levelId = 2, placement = new[] { 2900, -100, 2700 }, box = new[] { 800, 800, 300 },
                      properties = new[] { P(Cab, "Шкаф", 8), P(Lin, "Линия", 8), P(Dev, "Устройство", 8), P(Group, "Группа", "Г1") } },
            }, new { id = 2, name = "Этаж 2", elevation = 3000 });
            // Replaces the project the constructor opened; Flush then waits for the open's events
            // as the constructor does.
            _host.Ui(() => _host.App.OpenProject(path));
            Flush();
        }

        /// <summary>
        /// The window is closed first, then the host's own project is reopened, so state from one
        /// test does not leak into the next.
        /// </summary>
        public void Dispose()
        {
            // FirstOrDefault with ?. leaves this a no-op for tests that never opened the manager.
            _host.Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "ObjectManagerWeb")?.Close());
            _host.Ui(() => _host.App.OpenProject(_host.ProjectPath));
            Flush();
        }

        /// <summary>Waits until the broker has delivered what was published before (project events)</summary>
        private void Flush()
        {
            // The listener is attached before the marker is published so its delivery cannot be
            // missed.
            var done = _host.Listen("test/objectmanager/done");
            _host.Broker.Publish(new Message("test/objectmanager/done", "{}"));
            // The received list is read under a lock on itself, the same pattern Request and the
            // broker tests use.
            StartHost.WaitFor(() => { lock (done) return done.Count > 0; });
        }

        /// <summary>
        /// First throws when no action has this title; the action runs on the UI thread with the
        /// host application object.
        /// </summary>
        private void Run(string title) => _host.Ui(() => _plugin.Actions.First(a => a.Title == title).Execute(_host.App));

        /// <summary>
        /// Returns null while the manager is not open or is hidden, which Page uses to decide
        /// whether to open it.
        /// </summary>
        private Form Window() => _host.Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "ObjectManagerWeb" && f.Visible));

        /// <summary>
        /// Searches every nested control of the manager window, not only its direct children.
        /// </summary>
        private WebView2 Browser() => _host.Ui(() => Descendants(Window()).OfType<WebView2>().First());

        /// <summary>
        /// Pre-order: each control comes before its own descendants.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Descendants(x)));

        /// <summary>
        /// The browser's log is the first multiline TextBox among the WebView2's child controls.
        /// Callers keep its length at a point and slice from there to see only newer messages.
        /// </summary>
        private string Log() => _host.Ui(() => Browser().Controls.OfType<TextBox>().First(t => t.Multiline).Text);

        /// <summary>Opens the manager, types a page message, returns what the host posted since</summary>
        private string Page(string name, object data, string until)
        {
            // The first call opens the manager and waits until the page has received
            // SessionSettings, taken as the sign that it is ready for messages.
            if (Window() == null)
            {
                Run("Открыть менеджер обьектов");
                StartHost.WaitFor(() => Window() != null && Log().Contains("SessionSettings"));
            }
            // Only log text appended after this length counts as the reply, so messages from
            // earlier steps cannot satisfy the wait.
            int before = Log().Length;
            // Serializes { Name, Data }; a null data argument goes out as a JSON null.
            _host.Ui(() => Browser().SendFromPage(JsonConvert.SerializeObject(new { Name = name, Data = data })));
            // Waits for the given marker, passing a longer limit of 10000 to WaitFor than the
            // other waits use.
            StartHost.WaitFor(() => Log().Substring(before).Contains(until), 10000);
            return Log().Substring(before);
        }

        /// <summary>
        /// Looks the object up by model id and its property by GUID, on the UI thread.
        /// </summary>
        private Renga.IProperty Prop(int id, Guid g) => _host.Ui(() => _host.App.Project.Model.GetObjects().GetById(id).GetProperties().Get(g));

        private int Int(int id, Guid g) => _host.Ui(() => Prop(id, g).GetIntegerValue());

        /// <summary>
        /// Publishes one request for the tool and returns the first reply that arrives.
        /// </summary>
        private JObject Request(JObject body)
        {
            // Listening starts before publishing; the source written below is "test", the suffix
            // of this topic.
            var got = _host.Listen("renga/response/test");
            body["source"] = "test";
            // A fresh id is set on each request.
            body["id"] = Guid.NewGuid();
            _host.Broker.Publish(new Message("renga/request/objectmanager", body.ToString()));
            StartHost.WaitFor(() => { lock (got) return got.Count > 0; });
            return JObject.Parse(got[0].Message.Payload);
        }

        /// <summary>Selects in the host and waits until the tool has taken the selection (after its debounce)</summary>
        private void Select(params int[] ids)
        {
            // The selection is set in the host; the tool picks it up later, after its debounce.
            _host.Ui(() => _host.App.Selection.SetSelectedObjects(ids));
            // Reads the plug-in's public currentIds field once and keeps that collection, then
            // polls its contents on the UI thread.
            var current = (IEnumerable<int>)_plugin.GetType().GetField("currentIds").GetValue(_plugin);
            // The comparison ignores order; Select() with no ids waits until the tool's set is
            // empty.
            StartHost.WaitFor(() => _host.Ui(() => current.OrderBy(i => i).SequenceEqual(ids.OrderBy(i => i))));
        }

        /// <summary>
        /// Text of the first control of the visible numerator overlay, or null while no overlay is
        /// shown.
        /// </summary>
        private string Numerator() => _host.Ui(() => Application.OpenForms.Cast<Form>()
            .FirstOrDefault(f => f.GetType().Name == "FormNumeratorOverlay" && f.Visible)?.Controls[0].Text);

        [Fact]
        public void Open_ShowsTheManagerTheNumeratorAndTheSelection()
        {
            // Selecting before opening means the page's first SelectedItems must already hold
            // fixture 20. The numerator must show CAB: 5, fixture 20's cabinet value.
            Select(20);
            Run("Открыть менеджер обьектов");
            StartHost.WaitFor(() => Window() != null && Log().Contains("\"Name\":\"SelectedItems\"") && Log().Contains("Светильник"));
            StartHost.WaitFor(() => Numerator()?.Contains("CAB: 5") == true);
        }

        [Fact]
        public void Table_ProjectMeshesGoToThePageAndAColumnEditIsWrittenToTheHost()
        {
            // The project table load ends with GraphDto; the same slice of log must hold the
            // selection, board 30's name and the project scope.
            var log = Page("LoadProjectMeshesToTable", null, "\"Name\":\"GraphDto\"");
            Assert.Contains("\"Name\":\"SelectedItems\"", log);
            Assert.Contains("Щит 1", log);
            Assert.Contains("\"Scope\":\"project\"", log);

            // The column is named by property name; fixture 20's device goes from 0 to 7 in the
            // host.
            Page("SetMeshColumnValue", new { id = 20, propertyName = "Устройство", propertyValue = 7 }, "JobDone");
            Assert.Equal(7, Int(20, Dev));
        }

        [Fact]
        public void ProjectActions_CableJournalAutonumberingAndDeviceToControlCopy()
        {
            Run("Кабельный журнал - заполнить трассы - в проекте");
            Assert.Equal(1, Int(41, Cab));
            Assert.Equal(5, Int(41, Lin));
            Assert.Equal(1, Int(50, Cab));

            // The line from the board's port "1": the board's cabinet, line 1, devices 1 and 2 along it
            Run("Автонумерация устройств в проекте");
            // Fixture 20 starts at 5.0.0 and fixture 21 at 1.1.7; fixture 21 lies after 20 through
            // route 42 and becomes device 2.
            Assert.Equal((1, 1, 1), (Int(20, Cab), Int(20, Lin), Int(20, Dev)));
            Assert.Equal(2, Int(21, Dev));

            // The control of the same group whose outline holds the device takes its numbers
            Run("Передать свойства устройства -> контролы в проекте");
            // Control 60 starts at 2.3.4 and takes fixture 20's 1.1.1.
            Assert.Equal((1, 1, 1), (Int(60, Cab), Int(60, Lin), Int(60, Dev)));
        }

        [Fact]
        public void CableJournal_TheRoutesTargetGivesThePropertiesOfTheTargetList()
        {
            // Edits the seeded config in place; the next test's constructor copies the seed over
            // it again.
            var config = PluginPaths.GetUserDataPath("tools/ObjectManager/config.json");
            var json = JObject.Parse(File.ReadAllText(config));
            json["copyRoute"]["listObjectTargetProperty"] = new JArray("Устройство");
            File.WriteAllText(config, json.ToString());
            // Reopening the same project makes the tool reload the edited settings.
            _host.Ui(() => _host.App.OpenProject(Path.Combine(VelverenTests.TestProject.Dir, "objectmanager.json")));
            Flush();
            // Route 2 runs from fixture 20 to fixture 21 (device 7): its line takes the target's device
            Run("Кабельный журнал - заполнить трассы - в проекте");
            Assert.Equal(7, Int(42, Lin));
        }

        [Fact]
        public void BrokerRequests_TextsWithGeometryAndCopyTextWithoutIdRun()
        {
            // Asks for texts 70 and 20; only model text 70 comes back, with its text and geometry.
            var reply = Request(new JObject { ["action"] = "getTextWithGeometry", ["ids"] = new JArray(70, 20) });
            Assert.Equal("ok", (string)reply["result"]);
            var text = (JObject)Assert.Single((JArray)reply["objects"]);
            Assert.Equal("DALI 1.2.3", (string)text["text"]);
            // The whole reply is the failure message, so a wrong geometry shows everything the
            // tool answered.
            Assert.True(2900 == (double)text["geometry"]["left"], reply.ToString());
            Assert.Equal(200, (double)text["geometry"]["top"]);

            // 005's form of the request: no id, no source
            var got = _host.Listen("renga/response/");
            _host.Broker.Publish(new Message("renga/request/objectmanager", "{\"action\":\"copytext\",\"ids\":[70]}"));
            StartHost.WaitFor(() => { lock (got) return got.Count > 0; });
            Assert.Equal("ok", (string)JObject.Parse(got[0].Message.Payload)["result"]);
        }

        [Fact]
        public void ColumnTemplates_SavedLocallyThenMovedToTheCloudProfile()
        {
            // The reply line has the form "message: " followed by JSON; the saved template's id is
            // read from its Data.
            var log = Page("SaveColumnTemplate", new { scope = "local", name = "Мой", columns = new[] { new { Name = "NAME" }, new { Name = "Шкаф" } } }, "ColumnTemplateSaved");
            var id = (string)JObject.Parse(log.Split('\n').First(l => l.Contains("ColumnTemplateSaved")).Substring("message: ".Length))["Data"]["id"];
            Assert.Contains("\"Мой\"", File.ReadAllText(PluginPaths.GetUserDataPath("tools/ObjectManager/column-templates.json")));

            // Signs in to the desktop session; the finally below always signs out, because
            // MoveToCloud_WithoutSignInIsRefused expects no session.
            ZigguratDesktopSession.Instance.LoginWithBrowserAsync().GetAwaiter().GetResult();
            try
            {
                log = Page("MoveColumnTemplateToCloud", new { id, targetScope = "personal" }, "JobDone");
                Assert.Contains("ColumnTemplateMoved", log);
                log = Page("ListColumnTemplates", new { scope = "personal" }, "ColumnTemplatesList");
                Assert.Contains("\"Мой\"", log);
            }
            finally { ZigguratDesktopSession.Instance.LogoutAsync().GetAwaiter().GetResult(); }
        }

        [Fact]
        public void ReverseRoute_SwapsItsEndsInOneUndoableOperation()
        {
            // Waits for any text containing "Route"; the slice must then also hold RouteReversed.
            var log = Page("ReverseRoute", new { routeId = 41 }, "Route");
            Assert.True(log.Contains("RouteReversed"), log);
            var ends = _host.Ui(() =>
            {
                var objects = _host.App.Project.Model.GetObjects();
                // Scans every model object for route parameters and keeps the single route that
                // starts or ends at board 30.
                return Enumerable.Range(0, objects.Count).Select(i => objects.GetByIndex(i)).OfType<Renga.IRouteParams>()
                    .Select(r => (r.SourceModelObjectId, r.TargetModelObjectId)).Single(r => r.SourceModelObjectId == 30 || r.TargetModelObjectId == 30);
            });
            // Route 41 ran 30 to 20 and must now run 20 to 30.
            Assert.Equal((20, 30), ends);
        }

        [Fact]
        public void Analyses_DeviceControlNumberingAndRouteDirections()
        {
            // Each analysis is checked only by its reply name and, for the first, the presence of
            // its pair count.
            var log = Page("AnalyzeDeviceControlNumbering", null, "DeviceControlAnalysis");
            Assert.Contains("\"TotalPairs\":", log);
            log = Page("AnalyzeRouteDirections", null, "RouteDirectionAnalysis");
            Assert.Contains("RouteDirectionAnalysis", log);

            // toControl copies device 20's numbers to control 60, so cabinet 2 becomes 5.
            Page("SyncNumberingOnePair", new { DeviceId = 20, ControlId = 60, Direction = "toControl" }, "JobDone");
            Assert.Equal(5, Int(60, Cab));

            // The schema of cabinet 1 (board 30) on the drawing the active view shows
            _host.Ui(() => _host.App.ActivateView(Renga.ViewType.ViewType_Drawing));
            log = Page("GenerateSchemaOnDrawing", new { CabinetId = 30 }, "SchemaGenerated");
            Assert.Contains("\"Success\":true", log);
            var texts = _host.Ui(() =>
            {
                // Reads the first drawing's model (drawing 500) and collects the first token of
                // the first paragraph of each non-empty text.
                var objects = ((Renga.IModel)_host.App.Project.Drawings2.GetByIndex(0)).GetObjects();
                return Enumerable.Range(0, objects.Count).Select(i => objects.GetByIndex(i)).OfType<Renga.ITextObject>()
                    .Select(t => t.GetRichTextDocument()).Where(d => d.ParagraphCount > 0).Select(d => d.GetParagraph(0).GetToken(0).Text).ToList();
            });
            Assert.Contains("DALI 1.1", texts);
            Assert.Contains("Щит 1 №1", texts);
        }

        [Fact]
        public void JournalEdits_ReloadTheEditedRowsOfTheTable()
        {
            Page("LoadProjectMeshesToTable", null, "\"Name\":\"GraphDto\"");
            // Changes fixture 20's device to 42 directly in the host, inside an operation and
            // outside the manager page.
            _host.Ui(() =>
            {
                var op = _host.App.Project.CreateOperation();
                op.Start();
                Prop(20, Dev).SetIntegerValue(42);
                op.Apply();
            });
            int before = Log().Length;
            var uid = _host.Ui(() => _host.App.Project.Model.GetObjects().GetById(20).UniqueId);
            // Only the edited object's unique id is published; the tool must reload that row and
            // send MeshesPatched with the value as the string "42".
            _host.Broker.Publish(new Message("renga/event/navigator/journalRawDelta", JsonConvert.SerializeObject(new { editedUniqueIds = new[] { uid.ToString() } })));
            StartHost.WaitFor(() => Log().Substring(before).Contains("MeshesPatched"));
            Assert.Contains("\"42\"", Log().Substring(before));
        }

        [Fact]
        public void SelectionHookAndHotkeys_FillTheNumeratorAndSendSetNextToThePage()
        {
            // Opens the manager first, then selects control 60, whose cabinet 2 must appear in the
            // numerator.
            Run("Открыть менеджер обьектов");
            Select(60);
            StartHost.WaitFor(() => Numerator()?.Contains("CAB: 2") == true);

            // Ctrl+F2 (the seed's SetDev) pressed in the host's window
            StartHost.WaitFor(() => Log().Contains("SessionSettings"));
            int before = Log().Length;
            // Application.OpenForms[0] is the host main window; it is activated and focused before
            // keys are sent to its handle.
            var host = _host.Ui(() => { var f = Application.OpenForms[0]; f.Activate(); f.Focus(); return f.Handle; });
            // Left Control goes down first with no modifier state; F2 follows with the Control bit
            // set, as a real keyboard reports it.
            X11.Press(host, X11.ControlL, 0);
            X11.Press(host, X11.F2, X11.ControlMask);
            StartHost.WaitFor(() => Log().Substring(before).Contains("\"Name\":\"ButtonClick\",\"Data\":\"setNext\""));
            // Only Control is released, always with a state of 0.
            X11.Release(host, X11.ControlL);
        }

        [Fact]
        public void BrokerRequest_AnUnknownActionAnswersOk_AndAutonumberingWithoutAProjectAnswersError()
        {
            // An unknown action still answers ok. After the project is closed, autonumbering
            // answers error.
            Assert.Equal("ok", (string)Request(new JObject { ["action"] = "nothing" })["result"]);
            _host.Ui(() => _host.App.CloseProject(true));
            var reply = Request(new JObject { ["action"] = "autonumerator" });
            Assert.Equal("error", (string)reply["result"]);
        }

        [Fact]
        public void PageMessages_UnknownOrEmptyRequestsAreReportedNotRun()
        {
            // Each message ends with JobDone: an unknown name is reported in the log, an empty id
            // list gives ObjectsDeleteFailed, and a template of another format is rejected.
            var log = Page("NoSuchMessage", null, "JobDone");
            Assert.Contains("Неизвестная команда: NoSuchMessage", log);
            log = Page("DeleteObjects", new { ids = new int[0] }, "JobDone");
            Assert.Contains("ObjectsDeleteFailed", log);
            log = Page("ImportColumnTemplate", new { json = "{\"format\":\"other\"}" }, "JobDone");
            Assert.Contains("неверный формат файла", log);
            // The final assertion pins the model's object count, so none of these requests may
            // remove objects.
            Assert.Equal(7, _host.Ui(() => _host.App.Project.Model.GetObjects().Count) - 2);
        }

        [Fact]
        public void MoveToCloud_WithoutSignInIsRefused()
        {
            // Without sign-in the move must send no ColumnTemplateMoved and must send a warning.
            var log = Page("SaveColumnTemplate", new { scope = "local", name = "Без входа", columns = new[] { new { Name = "NAME" } } }, "ColumnTemplateSaved");
            var id = (string)JObject.Parse(log.Split('\n').First(l => l.Contains("ColumnTemplateSaved")).Substring("message: ".Length))["Data"]["id"];
            log = Page("MoveColumnTemplateToCloud", new { id, targetScope = "personal" }, "JobDone");
            Assert.DoesNotContain("ColumnTemplateMoved", log);
            Assert.Contains("warning", log);
        }

        [Fact]
        public void CopyNumberingFromRoutes_TheRoutesCabinetLineAndDeviceGoToItsCable()
        {
            // Route 41's 3/4/9 must move to cable 50, which starts at 0/0/0.
            OpenLoneFixture();
            Run("Перенести CAB/LIN/DEV с трасс на линии электросети — в проекте");
            Assert.Equal((3, 4, 9), (Int(50, Cab), Int(50, Lin), Int(50, Dev)));
        }

        [Fact]
        public void NumberingAnalysis_PairsEachDeviceWithTheElectricalLineOutliningItOnItsOwnLevel()
        {
            OpenLoneFixture();
            var log = Page("AnalyzeDeviceControlNumbering", null, "DeviceControlAnalysis");
            Assert.Contains("\"TotalPairs\":2,\"Mismatches\":[{\"DeviceId\":20,", log);
            Assert.Contains("\"ControlId\":61,", log);
            // The log shortens the message: its end holds the pair of device 22 (1.1.1) and line 62 (8.8.8)
            Assert.Contains("\"DeviceCab\":1,\"DeviceLin\":1,\"DeviceDev\":1,\"ControlCab\":8,", log);
        }

        [Fact]
        public void PairTargets_ASelectedDeviceLeadsToItsControl_AndTheControlToTheDevice()
        {
            // Resolves from the live selection as well as from the ids sent, so each Select
            // precedes its request.
            OpenLoneFixture();
            Run("Открыть менеджер обьектов");
            Select(20);
            var log = Page("ResolveAnalysisPairTargets", new { ids = new[] { 20 } }, "AnalysisPairTargets");
            // From device 20 the target is control 60, and from control 60 it is device 20.
            Assert.Contains("{\"Enabled\":true,\"Label\":\"Выделить контрол\",\"TargetIds\":[60]}", log);
            Select(60);
            log = Page("ResolveAnalysisPairTargets", new { ids = new[] { 60 } }, "AnalysisPairTargets");
            Assert.Contains("{\"Enabled\":true,\"Label\":\"Выделить устройство\",\"TargetIds\":[20]}", log);
        }

        [Fact]
        public void CopyOnASelection_TheDeviceAloneGivesItsControlItsNumbers_AndASelectedPairTakesTheControls()
        {
            // The device alone is selected, so its 5.6.7 goes to control 60, replacing 2.3.4.
            OpenLoneFixture();
            Select(20);
            Run("Передать свойства устройства -> контролы");
            Assert.Equal((5, 6, 7), (Int(60, Cab), Int(60, Lin), Int(60, Dev)));

            // Control 60's device is set to 8 in the host, so the reverse copy has a value that
            // differs from the device's 7.
            _host.Ui(() =>
            {
                var op = _host.App.Project.CreateOperation();
                op.Start();
                Prop(60, Dev).SetIntegerValue(8);
                op.Apply();
            });
            // With both ends selected, the control-to-device copy writes 8 into device 20.
            Select(20, 60);
            Run("Передать свойства контролов -> устройства");
            Assert.Equal(8, Int(20, Dev));
        }

        [Fact]
        public void CopyOnASelection_WithNothingSelectedNoControlTakesNumbers()
        {
            // Select(20) then Select() makes sure the tool has taken a selection and then seen it
            // cleared before the action runs.
            Select(20);
            Select();
            Run("Передать свойства устройства -> контролы");
            // Control 60 keeps its seeded 2.3.4.
            Assert.Equal((2, 3, 4), (Int(60, Cab), Int(60, Lin), Int(60, Dev)));
        }

        [Fact]
        public void Rooms_ADeviceTakesItsRoomsNameAndNumber_BesideAGroupedObjectWithoutGeometry()
        {
            // Room 80's box (6000 by 6000 by 3000 from the origin) holds socket 20 at 3000, 3000,
            // 300. Cable 50 is in the same group but has no placement or box.
            var path = WriteProject("objectmanager-room.json", new object[]
            {
                new { id = 80, type = "Room", name = "Помещение", levelId = 1, placement = new[] { 0, 0, 0 }, box = new[] { 6000, 6000, 3000 },
                      properties = new[] { P(RoomName, "Имя помещения", "Щитовая"), P(RoomNumber, "Номер помещения", "101") } },
                new { id = 20, type = "WiringAccessory", name = "Розетка", levelId = 1, placement = new[] { 3000, 3000, 300 }, box = new[] { 100, 100, 100 },
                      properties = new[] { P(Group, "Группа", "Г1"), P(RoomName, "Имя помещения", ""), P(RoomNumber, "Номер помещения", "") } },
                new { id = 50, type = "LineElectricalCircuit", name = "Кабель 1", levelId = 1, properties = new[] { P(Group, "Группа", "Г1") } },
            });
            _host.Ui(() => _host.App.OpenProject(path));
            Flush();
            Run("Помещения - определить положение устройств - в проекте");
            // The socket's empty room name and number become the room's values.
            Assert.Equal(("Щитовая", "101"), _host.Ui(() => (Prop(20, RoomName).GetStringValue(), Prop(20, RoomNumber).GetStringValue())));
        }

        [Fact]
        public void ProjectAutonumbering_NumbersAFixtureAloneOnItsBoardsLine()
        {
            // Fixture 20, alone on board 30's line, starts at 5.6.7 and becomes 1.1.1.
            OpenLoneFixture();
            Run("Автонумерация устройств в проекте");
            Assert.Equal((1, 1, 1), (Int(20, Cab), Int(20, Lin), Int(20, Dev)));
        }
    }

    /// <summary>Key events sent through the X server to a window, as a keyboard gives them</summary>
    internal static class X11
    {
        /// <summary>
        /// X keysyms for left Control and F2, turned into keycodes for the display at send time.
        /// </summary>
        public const ulong ControlL = 0xffe3, F2 = 0xffbf;
        /// <summary>
        /// The Control modifier bit of an X event's state field.
        /// </summary>
        public const uint ControlMask = 4;

        /// <summary>
        /// Mirrors Xlib's XKeyEvent on a 64-bit system: IntPtr stands for each C long, pointer,
        /// Window and Time. Size 192 pads it to the size of the XEvent union.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 192)]
        private struct XKeyEvent
        {
            public int type; public IntPtr serial; public int send_event; public IntPtr display, window, root, subwindow, time;
            public int x, y, x_root, y_root; public uint state, keycode; public int same_screen;
        }

        [System.Runtime.InteropServices.DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
        [System.Runtime.InteropServices.DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
        [System.Runtime.InteropServices.DllImport("libX11.so.6")] private static extern byte XKeysymToKeycode(IntPtr display, UIntPtr keysym);
        [System.Runtime.InteropServices.DllImport("libX11.so.6")] private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref XKeyEvent e);
        [System.Runtime.InteropServices.DllImport("libX11.so.6")] private static extern int XFlush(IntPtr display);

        /// <summary>
        /// One connection for all sends, opened when the class is first used; a null name makes
        /// Xlib use the DISPLAY environment variable.
        /// </summary>
        private static readonly IntPtr Display = XOpenDisplay(IntPtr.Zero);

        private static void Send(IntPtr window, ulong keysym, uint state, bool down)
        {
            // Type 2 is KeyPress and 3 KeyRelease; coordinates and time stay 0.
            var e = new XKeyEvent
            {
                type = down ? 2 : 3, display = Display, window = window, root = XDefaultRootWindow(Display), state = state,
                keycode = XKeysymToKeycode(Display, (UIntPtr)keysym), same_screen = 1,
            };
            // Propagate is true and the event mask is empty, which in Xlib sends the event to the
            // client that created the window.
            XSendEvent(Display, window, true, IntPtr.Zero, ref e);
            // Xlib buffers requests, so the flush sends the event now instead of at some later
            // call.
            XFlush(Display);
        }

        public static void Press(IntPtr window, ulong keysym, uint state) => Send(window, keysym, state, true);
        public static void Release(IntPtr window, ulong keysym) => Send(window, keysym, 0, false);
    }
}
