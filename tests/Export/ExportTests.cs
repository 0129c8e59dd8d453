/*
 * Drives the export tool end to end inside the shared StartHost, which is shared by the "Start"
 * collection. Each test writes a small project holding a wall, a room and two lighting fixtures,
 * opens it in the host, then clicks the tool's menu rows and sends page messages through the
 * embedded browser control. Results are read back from the browser's multiline log, from files on
 * disk, from the tool's user config JSON and from statistic messages captured on the broker. The
 * constructor resets the seed and user config, the shared model settings and the server data for
 * every test. Dispose reopens the host's own project and reloads the default configs, so tests do
 * not see each other's state.
 */
using System.Collections;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StartTests;
using Velveren.Common;
using Xunit;
using Message = Velveren.Interface.Message;

namespace ExportTests
{
    /// <summary>
    /// The export tool (003) as InitApp loads it in the host example: its actions run from the
    /// tool menu, the page's messages go through the browser stand-in, the results are read back
    /// from the log, the files, the host's project and the broker
    /// </summary>
    [Collection("Start")]
    public class ExportTests : IDisposable
    {
        /// <summary>
        /// Unique ids of the wall (object 10) and the first fixture (object 20); the IFC assertions
        /// look for them in entity lines, and the upload test resolves Light back to object 20.
        /// </summary>
        private const string Wall = "7a000000-0000-0000-0000-000000000010", Light = "7a000000-0000-0000-0000-000000000020";
        /// <summary>
        /// Project, output folders and the XDG data folder all live under this directory, so every
        /// test writes into one place.
        /// </summary>
        private static readonly string Dir = Path.Combine(VelverenTests.TestProject.Dir, "export");
        private static readonly string ProjectPath = Path.Combine(Dir, "project.json");
        /// <summary>
        /// User copy of the tool's config; the constructor overwrites it from the seed, and
        /// Config() reads its "export" section straight from disk.
        /// </summary>
        private static readonly string ConfigPath = PluginPaths.GetUserDataPath("tools/Export/config.json");
        private readonly StartHost _host;
        /// <summary>
        /// Statistics received on the tool's stat topic together with a thread number; the listener
        /// appends to it, so Stat reads it only under a lock.
        /// </summary>
        private readonly List<(Message Message, int Thread)> _stats;

        public ExportTests(StartHost host)
        {
            _host = host;
            Directory.CreateDirectory(Dir);
            // The IfcTabActivated test writes the host's IFC geometry settings under
            // Dir/data/"Renga Software", which the tool finds through this variable.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "data"));
            // The tool's seed settings, beside the Velveren.dll of this process; the user copy from it
            var seed = Path.Combine(StartHost.PluginDir, "tools", "Export", "config.json");
            // Both the default seed path and the user config below are filled from the same seed
            // file, so a reset and a fresh start give the same settings.
            var seedCopy = PluginPaths.GetDefaultSeedPath("tools/Export/config.json");
            Directory.CreateDirectory(Path.GetDirectoryName(seedCopy));
            File.Copy(seed, seedCopy, true);
            // The Windows API stand-in (the host's running object table, for the DAE export) beside
            // Velveren.dll; a new file, as the old one may be mapped
            var stub = Path.Combine(Path.GetDirectoryName(typeof(PluginPaths).Assembly.Location), "libwinapi_stub.so");
            // File.Delete does nothing when the file is absent, so the first run needs no check.
            File.Delete(stub);
            File.Copy(Path.Combine(StartHost.PluginDir, "libwinapi_stub.so"), stub);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // The user config must be rewritten before ConfigExport.Load, otherwise the plug-in
            // would keep whatever an earlier test left in memory.
            File.Copy(seed, ConfigPath, true);
            Plugin.ConfigExport.Load();
            // Removing the project's server link file makes the upload window start with hasZq=0.
            File.Delete(ProjectPath + ".zq.json");
            // The shared model settings the tool reads (the Velveren tests keep theirs in transform.json)
            Configuration<Velveren.Config.Root>.Instance.LoadConfig(ToolPackageConventions.GetSharedModelDataRelativePath("config.json"));
            // The shipped server data again (with its IFC mapping files, which a test removes)
            StartHost.CopyServerData(_host.ServerDir);
            // Fixture 20 gets device "3" and fixture 21 gets "*"; the stop test expects only
            // object 21 to be reported and selected, and the room (12) is what HideRooms removes.
            File.WriteAllText(ProjectPath, JsonConvert.SerializeObject(new
            {
                levels = new[] { new { id = 1, name = "Этаж 1", elevation = 0 } },
                objects = new object[]
                {
                    new { id = 10, uniqueId = Wall, type = "Wall", name = "Стена 1", levelId = 1, placement = new[] { 0, 0, 0 }, box = new[] { 5000, 200, 3000 } },
                    new { id = 12, type = "Room", name = "Помещение 1", levelId = 1, placement = new[] { 0, 200, 0 }, box = new[] { 5000, 4000, 3000 } },
                    Fixture(20, Light, "Светильник 1", "3"),
                    Fixture(21, "7a000000-0000-0000-0000-000000000021", "Светильник 2", "*"),
                },
            }));
            // Opening the project publishes events. Drain runs before Listen, so those events are
            // delivered before stats are captured.
            _host.Ui(() => _host.App.OpenProject(ProjectPath));
            Drain();
            _stats = _host.Listen("renga/stat/Export/#");
            // If no form is open, a visible host form is created on the UI thread, so
            // Application.OpenForms is not empty when windows are looked up.
            _host.Ui(() => { if (Application.OpenForms.Count == 0) new Form { Text = "RengaHost" }.Show(); });
        }

        public void Dispose()
        {
            // Dispose reopens the host's own project and makes the plug-in reread its user config
            // file. The next constructor copies the seed over that file anyway.
            _host.Ui(() => _host.App.OpenProject(_host.ProjectPath));
            Plugin.ConfigExport.Load();
            // The shared model settings go back to the file the Velveren tests use.
            Configuration<Velveren.Config.Root>.Instance.LoadConfig("transform.json");
        }

        /// <summary>
        /// A lighting fixture with its address (cabinet, line, device) and category properties
        /// </summary>
        private static object Fixture(int id, string uniqueId, string name, string device) => new
        {
            id, uniqueId, type = "LightingFixture", name, levelId = 1, placement = new[] { 1000, 1000, 2900 }, box = new[] { 600, 600, 100 },
            properties = new[]
            {
                Prop(1, "Категория", "D"), Prop(2, "Вид", "Свет"), Prop(3, "Шкаф", "1"), Prop(4, "Линия", "2"), Prop(5, "Устройство", device),
            },
        };

        /// <summary>
        /// n is a single digit here, 1 to 5, so the property guids end in …0001 through …0005.
        /// </summary>
        private static object Prop(int n, string name, string value) => new { guid = $"7b000000-0000-0000-0000-00000000000{n}", name, type = "String", value };

        /// <summary>
        /// Finds the loaded plug-in by reflection on InitApp's private "plugins" dictionary,
        /// matched by full type name; Single throws if there is no match or more than one. dynamic
        /// lets tests call ConfigExport, InitBrokerClient and GetIfcRengaApp without a compile-time
        /// reference.
        /// </summary>
        private dynamic Plugin => ((IDictionary)StartHost.Field(_host.InitApp, "plugins")).Values.Cast<object>().Single(p => p.GetType().FullName == "RenteVo.Export.Handling");

        /// <summary>Runs the tool's row of the tool menu</summary>
        private void Run(string title)
        {
            // The "Зиккурат" button must be triggered first: it opens the drop-down held in
            // InitApp's _openAssemblyMenu, and only then can the row with the given title be
            // clicked.
            var button = _host.HostUi.PrimaryPanel.SelectMany(p => p.Buttons).Single(b => b.DisplayName == "Зиккурат");
            _host.Ui(button.Trigger);
            var menu = (ToolStripDropDown)StartHost.Field(_host.InitApp, "_openAssemblyMenu");
            _host.Ui(() => menu.Items.Cast<ToolStripItem>().Single(i => i.Text == title).PerformClick());
        }

        /// <summary>
        /// Returns null when no visible form of that type is open, so callers poll it through
        /// WaitFor.
        /// </summary>
        private Form Window(string type) => _host.Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == type && f.Visible));

        /// <summary>
        /// The browser control is dynamic, so Reload and SendFromPage are bound at run time.
        /// </summary>
        private dynamic Browser(Form form) => form.Controls.Cast<Control>().Single(c => c.GetType().Name == "WebView2");

        /// <summary>
        /// The first multiline text box inside the browser collects its log. Navigations appear as
        /// "navigate: …" lines and messages sent to the page as "message: {json}" lines.
        /// </summary>
        private string Log(Form form) => _host.Ui(() => ((Control)Browser(form)).Controls.OfType<TextBox>().First(t => t.Multiline).Text);

        /// <summary>Opens the export window; its page loads again (as after F5)</summary>
        private Form OpenExport()
        {
            Run("Экспорт");
            // Waits for both the window and its first page load before reloading, so every test
            // works on a freshly loaded page. The method returns without waiting for the reload.
            StartHost.WaitFor(() => Window("ExportWeb") != null && Log(Window("ExportWeb")).Contains("export.html"));
            var form = Window("ExportWeb");
            _host.Ui(() => { Browser(form).Reload(); });
            return form;
        }

        /// <summary>The page's message; the Data of the first host message named reply after it</summary>
        private JToken Send(Form form, string message, string reply, int ms = 10000)
        {
            // Only log text after this offset is searched, so replies of the same name from
            // earlier steps are ignored.
            var before = Log(form).Length;
            _host.Ui(() => { Browser(form).SendFromPage(message); });
            string line = null;
            // The prefix match needs "Name" to be the first JSON property of the reply. ms is
            // raised to 30 s by the export tests.
            StartHost.WaitFor(() => (line = Log(form).Substring(before).Split('\n')
                .FirstOrDefault(l => l.StartsWith("message: {\"Name\":\"" + reply + "\""))) != null, ms);
            // Strips the "message: " prefix and returns only the Data part. For example, a Toast
            // reply yields the object with Title, Status and Messages.
            return JObject.Parse(line.Substring("message: ".Length))["Data"];
        }

        /// <summary>
        /// All message lines after the offset, with the prefix removed and trailing "\r" trimmed,
        /// in log order.
        /// </summary>
        private List<string> Replies(Form form, int from) =>
            Log(form).Substring(from).Split('\n').Where(l => l.StartsWith("message: ")).Select(l => l.Substring("message: ".Length).Trim()).ToList();

        private JObject Stat(string action)
        {
            // The broker keeps topics in lower case
            var topic = $"renga/stat/export/{action}/".ToLowerInvariant();
            StartHost.WaitFor(() => { lock (_stats) return _stats.Any(s => s.Message.Topic == topic); });
            // Takes the newest matching statistic, so a repeated action is judged by its latest
            // run.
            lock (_stats) return JObject.Parse(_stats.Last(s => s.Message.Topic == topic).Message.Payload);
        }

        /// <summary>
        /// Selection is set and read on the UI thread, the same way the host's own calls are made.
        /// </summary>
        private void Select(params int[] ids) => _host.Ui(() => _host.App.Selection.SetSelectedObjects(ids));

        private int[] Selected() => _host.Ui(() => ((int[])_host.App.Selection.GetSelectedObjects()));

        [Fact]
        public void ExportAction_OpensTheWindowOnTheHostAndCountsIt()
        {
            // Stat is called only for its wait: the test fails unless the ShowUnified statistic
            // reaches the broker.
            var form = OpenExport();
            Assert.Contains("navigate: https://export.embedded.local/UI/html/export.html", Log(form));
            Assert.Contains("host object: modelExportUi", Log(form));
            Stat("ShowUnified");
        }

        [Fact]
        public void ExportDae_SavesTheSelectedTemplatesInTheChosenFormat()
        {
            var form = OpenExport();
            var outDir = Path.Combine(Dir, "dae");
            Directory.CreateDirectory(outDir);
            // OBJ output with only the "engineering" template checked. InProjectPath false sends
            // the file to the given folder.
            var toast = Send(form, "{\"Name\":\"ExportDae\",\"Data\":{\"Path\":\"" + outDir + "\",\"FormatSelected\":\"OBJ\",\"InProjectPath\":false," +
                "\"Templates\":[{\"Name\":\"engineering\",\"Checked\":true}]}}", "Toast", 30000);
            Assert.Equal("Успешно", (string)toast["Title"]);
            // The template "engineering" of the shared model settings: the lighting fixtures
            var file = Assert.Single(Directory.GetFiles(outDir));
            // The file name joins the project file's name with the template's display name; the
            // STL case in FormState_… gets the same stem.
            Assert.Equal("project-Инженерия.obj", Path.GetFileName(file));
            // At least one face line, so the geometry is not empty.
            Assert.Contains(File.ReadLines(file), l => l.StartsWith("f "));
            Assert.True((bool)Stat("ExportDae")["success"]);
            // Besides the toast, the job ends with a JobDone message whose Data is null.
            Assert.Contains("{\"Name\":\"JobDone\",\"Data\":null}", Log(form));
        }

        [Fact]
        public void ExportDae_UnknownFormatIsReported()
        {
            var form = OpenExport();
            // An unknown format with no templates still produces a toast, as a warning, and a
            // statistic with success false.
            var toast = Send(form, "{\"Name\":\"ExportDae\",\"Data\":{\"Path\":\"" + Dir + "\",\"FormatSelected\":\"XYZ\",\"Templates\":[]}}", "Toast", 30000);
            Assert.Equal("warning", (string)toast["Status"]);
            Assert.Contains("Экспорт XYZ невозможен", toast["Messages"].Select(m => (string)m));
            Assert.False((bool)Stat("ExportDae")["success"]);
        }

        [Fact]
        public void ExportIfc_WritesTheSelectionWithoutRoomsThroughTheDownloadedMappings()
        {
            var form = OpenExport();
            // Wall, room and fixture 20 are selected. ExportMode 2 writes only the selection, and
            // HideRooms drops the room.
            Select(10, 12, 20);
            var file = Path.Combine(Dir, "selected.ifc");
            var from = Log(form).Length;
            var toast = Send(form, "{\"Name\":\"ExportIfc\",\"Data\":{\"Path\":\"" + file + "\",\"ExportMode\":2,\"HideRooms\":true}}", "Toast", 30000);
            Assert.Equal("Экспорт IFC выполнен успешно.", (string)toast["Messages"][0]);
            var entities = File.ReadLines(file).Where(l => l.StartsWith("#")).ToList();
            // Three entity lines: the wall as #2, the fixture as #3, and no room.
            Assert.Equal(3, entities.Count);
            Assert.StartsWith("#2=IFCWALL('" + Wall + "',$,'Стена 1',$,'Стены'", entities[1]);
            Assert.StartsWith("#3=IFCLIGHTFIXTURE('" + Light + "'", entities[2]);
            // Each IfcExportProgress reply becomes "step:state". The expected list has all four
            // steps reported pending before any of them succeeds.
            var progress = Replies(form, from).Where(r => r.Contains("IfcExportProgress")).Select(r => (string)JObject.Parse(r)["Data"]["step"] + ":" + (string)JObject.Parse(r)["Data"]["state"]).ToList();
            Assert.Equal(new[] { "download:pending", "merge:pending", "exportStart:pending", "exportFinish:pending",
                "download:success", "merge:success", "exportStart:success", "exportFinish:success" }, progress);
            // The mapping files downloaded from the server are kept in the user data folder.
            Assert.True(File.Exists(PluginPaths.GetUserDataPath("ifc-export/ifc/LayerMapping.json")));
            Assert.True((bool)Stat("ExportIfc")["success"]);
        }

        [Fact]
        public void ExportIfc_StopsAndSelectsObjectsWithAnIncompleteAddress()
        {
            var form = OpenExport();
            var file = Path.Combine(Dir, "all.ifc");
            // ExportMode 1 checks every object. Fixture 21, whose device is "*", stops the export
            // before any file is written, and it is left as the only selected object.
            var toast = Send(form, "{\"Name\":\"ExportIfc\",\"Data\":{\"Path\":\"" + file + "\",\"ExportMode\":1}}", "Toast", 30000);
            Assert.StartsWith("Экспорт остановлен: у 1 объекта", (string)toast["Messages"][0]);
            Assert.Equal(new[] { 21 }, Selected());
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void ExportIfc_UsesTheToolsOwnMappingsWhenTheServerHasNone()
        {
            // With the server's IFC mapping files and the local download cache both removed, the
            // download step cannot succeed.
            foreach (var f in Directory.GetFiles(Path.Combine(_host.ServerDir, "export", "ifc"))) File.Delete(f);
            if (Directory.Exists(PluginPaths.GetUserDataPath("ifc-export"))) Directory.Delete(PluginPaths.GetUserDataPath("ifc-export"), true);
            var form = OpenExport();
            Select(20);
            var file = Path.Combine(Dir, "local.ifc");
            var from = Log(form).Length;
            // JobDone is awaited instead of a toast; the fallback notice is then searched among
            // all replies.
            Send(form, "{\"Name\":\"ExportIfc\",\"Data\":{\"Path\":\"" + file + "\",\"ExportMode\":2}}", "JobDone", 30000);
            Assert.Contains(Replies(form, from), r => r.Contains("Не удалось обновить файлы настроек экспорта. Использованы локальные копии."));
            // The copy installed with the tool names the lighting fixture, the host's own file the rest
            Assert.StartsWith("#2=IFCLIGHTFIXTURE(", File.ReadLines(file).Single(l => l.StartsWith("#2=")));
        }

        [Fact]
        public void IfcTabActivated_OffersToFixTheHostSettingsAndSchedulesTheRestart()
        {
            var form = OpenExport();
            // The settings file has voids as reference off and only the Brep geometry variant
            // listed. The test expects the tool to offer a fix for it.
            var settings = Path.Combine(Dir, "data", "Renga Software", "Renga Standard", "ifc_geometry_type_settings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            File.WriteAllText(settings, "{\"IfcVoidsAsReference\":false,\"ifcGeometryTypesExportSettings\":[{\"enable\":true,\"itemName\":\"Brep\"}]}");
            // The restart script is named after this process's id. Deleting it first makes the
            // wait below see only the script written by this run.
            var script = Path.Combine(Path.GetTempPath(), "Ziqqurat", $"restart-{System.Diagnostics.Process.GetCurrentProcess().Id}.sh");
            File.Delete(script);
            // HostPageReady is posted first, so the check triggered by IfcTabActivated finds a
            // ready page.
            Post(form, "{\"Name\":\"HostPageReady\"}");
            var request = Send(form, "{\"Name\":\"IfcTabActivated\"}", "HostDialogRequest");
            Assert.Equal("Исправить", (string)request["primaryButtonText"]);
            // The dialog result must echo the requestId from the request, and "primary" chooses
            // the fix button.
            Post(form, "{\"Name\":\"HostDialogResult\",\"Data\":{\"requestId\":" + request["requestId"] + ",\"result\":\"primary\"}}");
            StartHost.WaitFor(() => File.Exists(script));
            // The waiter started for the restart is this test's: it is ended by its id
            var waiter = Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(d => d.All(char.IsDigit))
                .Single(d => { try { return File.ReadAllText($"/proc/{d}/cmdline").Contains(script); } catch (IOException) { return false; } });
            System.Diagnostics.Process.GetProcessById(int.Parse(waiter)).Kill();
            // The waiter copies patches/N.json to line N of targets.txt once the host has exited
            var cache = File.ReadLines(script).Select(l => System.Text.RegularExpressions.Regex.Match(l, "^cd '([^']*ObnobexRengaIfcGeom_[^']*)'")).Single(m => m.Success).Groups[1].Value;
            // One target, the settings file written above, so its patch is patches/0.json.
            Assert.Equal(new[] { settings }, File.ReadAllLines(Path.Combine(cache, "targets.txt")));
            var patch = JObject.Parse(File.ReadAllText(Path.Combine(cache, "patches", "0.json")));
            Assert.True((bool)patch["IfcVoidsAsReference"]);
            Assert.True((bool)patch["IfcSplitObjectsWithLayeredMaterialIntoParts"]);
            Assert.False((bool)patch["ifcGeometryTypesExportSettings"][0]["enable"]);
            // The variants the file lacked are added enabled, so the written file passes the next check
            Assert.Equal(new[] { ("Brep", false), ("FootPrint", true), ("TriangulatedFaceSet", true) },
                patch["ifcGeometryTypesExportSettings"].Select(e => ((string)e["itemName"], (bool)e["enable"])));
        }

        [Fact]
        public void IfcTabActivated_ChecksNothingWhenTheSettingsDoNotOfferIfc()
        {
            // Renaming the "IfcExport" key in the user config takes IFC out of the offered
            // exports; Load makes the plug-in reread the file.
            File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("\"IfcExport\"", "\"Other\""));
            Plugin.ConfigExport.Load();
            var form = OpenExport();
            var from = Log(form).Length;
            Thread.Sleep(1200); // a check an earlier reset queued gives up after 1 s without a ready page
            Post(form, "{\"Name\":\"HostPageReady\"}");
            Post(form, "{\"Name\":\"IfcTabActivated\"}");
            // Neither posted message gets a reply within 1.5 s, so the log after the offset holds
            // no messages.
            Thread.Sleep(1500);
            Assert.Empty(Replies(form, from));
        }

        [Fact]
        public void FormState_IsSavedResetAndTheOlderExportMessageIsRouted()
        {
            var form = OpenExport();
            // Post does not wait for a reply, so the config file is polled until the second change
            // has been written.
            Post(form, "{\"Name\":\"PersistIfcExportPath\",\"Data\":{\"Path\":\"/tmp/a.ifc\",\"ExportMode\":3,\"HideRooms\":false}}");
            Post(form, "{\"Name\":\"PersistDaeExportPath\",\"Data\":{\"Path\":\"/tmp/dae\",\"FormatSelected\":\"STL\"}}");
            // JsonReaderException is caught because the file may be read while it is being
            // written.
            StartHost.WaitFor(() => { try { return (string)Config()["format"] == "STL"; } catch (JsonReaderException) { return false; } });
            Assert.Equal("/tmp/a.ifc", (string)Config()["ifcFilePath"]);
            Assert.Equal(3, (int)Config()["ifcExportMode"]);
            Assert.False((bool)Config()["ifcHideRooms"]);
            // The stored DAE folder gains a trailing backslash.
            Assert.Equal("/tmp/dae\\", (string)Config()["daeFolder"]);

            // The reset restores the seed values: format "DAE" and an empty IFC path.
            Assert.Equal("Настройки сброшены", (string)Send(form, "{\"Name\":\"ResetToolConfig\"}", "Toast")["Messages"][0]);
            Assert.Equal("DAE", (string)Config()["format"]);
            Assert.Equal("", (string)Config()["ifcFilePath"]);

            // Export with the fields of the DAE form goes to the DAE export
            var outDir = Path.Combine(Dir, "legacy");
            Directory.CreateDirectory(outDir);
            // The older "Export" message name, carrying DAE fields, writes an STL file through the
            // DAE export.
            Send(form, "{\"Name\":\"Export\",\"Data\":{\"Path\":\"" + outDir + "\",\"FormatSelected\":\"STL\",\"Templates\":[{\"Name\":\"engineering\",\"Checked\":true}]}}", "JobDone", 30000);
            Assert.Equal("project-Инженерия.stl", Path.GetFileName(Assert.Single(Directory.GetFiles(outDir))));
        }

        [Fact]
        public void ResetToolConfig_StaysWhenTheWindowCloses()
        {
            var form = OpenExport();
            // A saved IFC path followed by a reset and a close: the config must keep the reset
            // values, not the saved ones.
            Post(form, "{\"Name\":\"PersistIfcExportPath\",\"Data\":{\"Path\":\"/tmp/b.ifc\",\"ExportMode\":2,\"HideRooms\":false}}");
            Send(form, "{\"Name\":\"ResetToolConfig\"}", "Toast");
            _host.Ui(form.Close);
            // Closing also ends the plug-in's project-event subscription (Handling.Dispose); the other tests need it
            Plugin.InitBrokerClient(_host.Broker);
            // Seed values after the reset: empty path, mode 1, rooms hidden.
            Assert.Equal("", (string)Config()["ifcFilePath"]);
            Assert.Equal(1, (int)Config()["ifcExportMode"]);
            Assert.True((bool)Config()["ifcHideRooms"]);
        }

        [Fact]
        public void UploadWindow_OpensTheProjectsAddressAndServesThePagesRequests()
        {
            // Without the link file the upload page opens with hasZq=0.
            File.Delete(ProjectPath + ".zq.json");
            Run("Загрузка");
            StartHost.WaitFor(() => Window("ExportIfcApiWeb") != null && Log(Window("ExportIfcApiWeb")).Contains("hasZq=0"));
            var form = Window("ExportIfcApiWeb");
            Assert.Contains("navigate: http://127.0.0.1:8790/ifc-api/main.html?embedded=1&hasZq=0", Log(form));
            Stat("ShowIfcApi");

            // Writes the link for server 5 and project 7. Running "Загрузка" again navigates the
            // same window to the address that carries them.
            Assert.True((bool)Send(form, "{\"Name\":\"TryWriteZqLinkFromIfcApi\",\"Data\":{\"serverId\":5,\"projectId\":7},\"RequestId\":1}", "TryWriteZqLinkFromIfcApi")["ok"]);
            Run("Загрузка");
            StartHost.WaitFor(() => Log(form).Contains("main.html?embedded=1&hasZq=1&serverId=5&projectId=7"));

            // One known unique id and one random one: only object 20 resolves and ends up
            // selected.
            var selected = Send(form, "{\"Name\":\"SelectAndShow\",\"Data\":{\"uniqueIds\":[\"" + Light + "\",\"" + Guid.NewGuid() + "\"]},\"RequestId\":2}", "SelectAndShow");
            Assert.True((bool)selected["ok"]);
            Assert.Equal(1, (int)selected["resolved"]);
            Assert.Equal(new[] { 20 }, Selected());

            // The browser's log shortens long lines: the reply starts with the IFC file's "ISO-10303-21"
            var before = Log(form).Length;
            // Posted, not sent, because the reply line is shortened in the log; the check matches
            // its start.
            Post(form, "{\"Name\":\"ExportIfcToBytes\",\"Data\":{\"exportMode\":2},\"RequestId\":3}");
            StartHost.WaitFor(() => Log(form).Substring(before).Contains("message: {\"Name\":\"ExportIfcToBytes\""), 30000);
            // Mode 2 exports the current selection, object 20, into model.ifc. The base64 prefix
            // is the file header the comment above names.
            Assert.Contains("\"Data\":{\"ok\":true,\"errors\":[],\"fileName\":\"model.ifc\",\"base64\":\"SVNPLTEwMzAzLTIx", Log(form).Substring(before));
        }

        [Fact]
        public void UploadWindow_ReportsRequestsItCannotServe()
        {
            Run("Загрузка");
            StartHost.WaitFor(() => Window("ExportIfcApiWeb") != null);
            var form = Window("ExportIfcApiWeb");
            // A request without uniqueIds is refused with an error message, and serverId 0 is
            // refused as well.
            var select = Send(form, "{\"Name\":\"SelectAndShow\",\"Data\":{},\"RequestId\":4}", "SelectAndShow");
            Assert.False((bool)select["ok"]);
            Assert.Equal("В отчёте нет идентификаторов объектов Renga (UniqueId).", (string)select["errorMessage"]);
            Assert.False((bool)Send(form, "{\"Name\":\"TryWriteZqLinkFromIfcApi\",\"Data\":{\"serverId\":0,\"projectId\":7},\"RequestId\":5}", "TryWriteZqLinkFromIfcApi")["ok"]);
        }

        [Fact]
        public void ProjectEvents_ReleaseTheSelectionHookAndSendTheUploadWindowToTheNewAddress()
        {
            // The link for server 3 and project 4 exists before the windows open, so the upload
            // address carries it.
            File.WriteAllText(ProjectPath + ".zq.json", "{\"serverId\":3,\"projectId\":4}");
            OpenExport(); // the export window connects to the host and hooks its selection
            Run("Загрузка");
            StartHost.WaitFor(() => Window("ExportIfcApiWeb") != null && Log(Window("ExportIfcApiWeb")).Contains("serverId=3&projectId=4"));
            var form = Window("ExportIfcApiWeb");
            // The export's own view of the host application, whose current_selection the selection
            // hook updates.
            Velveren.Import.Renga.App app = Plugin.GetIfcRengaApp();
            Select(10);
            // Proves the hook works before the project events.
            StartHost.WaitFor(() => app.current_selection?.SequenceEqual(new[] { 10 }) == true);

            var from = Log(form).Length;
            // Closing the project sends the upload window to the unlinked address, and reopening
            // it sends the window back to the linked one.
            _host.Ui(() => _host.App.CloseProject(true));
            StartHost.WaitFor(() => Log(form).Substring(from).Contains("main.html?embedded=1&hasZq=0"));
            _host.Ui(() => _host.App.OpenProject(ProjectPath));
            StartHost.WaitFor(() => Log(form).Substring(from).Contains("main.html?embedded=1&hasZq=1&serverId=3&projectId=4"));
            // The hook is gone: the host's selection no longer reaches the export
            var kept = app.current_selection.ToList();
            Select(20);
            Assert.Equal(kept, app.current_selection);
            Assert.DoesNotContain(20, app.current_selection);
        }

        /// <summary>Waits until the broker has delivered what was published before (the project's events)</summary>
        private void Drain()
        {
            // The subscription is made before publishing, so the marker cannot be missed. The wait
            // is limited to 5 s, and the handler is removed so later tests do not collect
            // handlers.
            var done = new ManualResetEventSlim();
            Action<Message> marker = m => done.Set();
            _host.Broker.Subscribe("test/export/done", marker);
            _host.Broker.Publish(new Message("test/export/done", "{}"));
            Assert.True(done.Wait(5000));
            _host.Broker.Unsubscribe("test/export/done", marker);
        }

        /// <summary>
        /// Fire-and-forget counterpart of Send, for messages whose effect is checked in files or
        /// not at all.
        /// </summary>
        private void Post(Form form, string message) => _host.Ui(() => { Browser(form).SendFromPage(message); });

        /// <summary>
        /// Parses the whole file on each call, so every assertion sees the file as it is at that
        /// moment.
        /// </summary>
        private static JObject Config() => (JObject)JObject.Parse(File.ReadAllText(ConfigPath))["export"];
    }
}
