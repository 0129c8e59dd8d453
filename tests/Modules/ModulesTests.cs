/*
 * Runs the Modules plug-in that InitApp loaded against a project written to modules.json, and
 * checks the results in the project the host reads back. Each test's constructor writes the file,
 * opens it on the UI thread and makes sure a form is open; Dispose hides the web window and
 * reopens the host's own project. Page messages go in as {Name, Data} through the browser
 * control's SendFromPage, and replies are taken from the lines the web view posts, which a shared
 * static list gathers. Menu actions are run by title with Run. The "Start" collection keeps these
 * tests from running in parallel with others that share the host.
 */
using System.Collections;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StartTests;
using Velveren.Common;
using Velveren.Interface;
using Xunit;
using Message = Velveren.Interface.Message;

namespace ModulesTests
{
    /// <summary>
    /// The Modules tool (008) as InitApp loads it in the host example: its actions run on a project
    /// of the host stand-in, the page's messages go into the browser stand-in, replies are read
    /// from its log and the project is read back through the host
    /// </summary>
    [Collection("Start")]
    public class ModulesTests : IDisposable
    {
        /// <summary>
        /// Id of the String property that auto-numbering, the constructor and the journal check
        /// write to; both walls start with it empty.
        /// </summary>
        private const string Number = "aaaaaaaa-0000-0000-0000-000000000001";
        /// <summary>
        /// Id of the String property that has a formula for walls; the two walls differ only in
        /// whether their typed value matches it.
        /// </summary>
        private const string Mark = "aaaaaaaa-0000-0000-0000-000000000002";
        /// <summary>
        /// Id of the Double parameter written into the column; it is only put into the project file
        /// here.
        /// </summary>
        private const string VerticalOffset = "337fd89b-763e-46dc-b1a9-7aecb253adbf";
        private readonly StartHost _host;
        /// <summary>
        /// Rewritten by every constructor, so each test starts from the same three objects whatever
        /// earlier tests changed.
        /// </summary>
        private readonly string _path = Path.Combine(VelverenTests.TestProject.Dir, "modules.json");

        public ModulesTests(StartHost host)
        {
            _host = host;
            // The file must exist before OpenProject reads it.
            WriteProject();
            _host.Ui(() => _host.App.OpenProject(_path));
            // Makes sure Application.OpenForms is not empty before any lookup by form name; a form
            // is created only when the list is empty, so later tests reuse it.
            _host.Ui(() => { if (Application.OpenForms.Count == 0) new Form { Text = "host" }.Show(); });
        }

        public void Dispose()
        {
            // Web() is null when no test opened the window. The window is hidden rather than
            // closed, and SendRaw reopens it through Run when it finds it hidden.
            _host.Ui(() => Web()?.Hide());
            // Puts the host back on its own project so tests outside this class do not see
            // modules.json.
            _host.Ui(() => _host.App.OpenProject(_host.ProjectPath));
        }

        /// <summary>
        /// Objects passed in are appended after the three fixed ones through Concat; with none the
        /// project has walls 10 and 11 on level 1 and column 12 on level 2. The wall formula for
        /// Mark is the string literal "С": wall 10's typed "С-вручную" differs from it and wall
        /// 11's "С" matches, which the Checks test relies on. Column 12 sits at Z 450.
        /// </summary>
        private void WriteProject(params object[] more)
        {
            // Builds one String property entry with the given id, name and value.
            object Prop(string id, string name, string value) => new { guid = id, name, type = "String", value };
            File.WriteAllText(_path, JsonConvert.SerializeObject(new
            {
                levels = new[] { new { id = 1, name = "Этаж 1", elevation = 0 }, new { id = 2, name = "Этаж 2", elevation = 3000 } },
                propertyDefinitions = new object[]
                {
                    new { id = Number, name = "Номер", type = "String" },
                    new { id = Mark, name = "Марка", type = "String", expressions = new Dictionary<string, string> { [Renga.ObjectTypes.Wall.ToString()] = "\"С\"" } },
                },
                objects = new object[]
                {
                    new { id = 10, type = "Wall", name = "Стена 1", levelId = 1, placement = new[] { 0, 0, 0 }, box = new[] { 5000, 200, 3000 },
                          properties = new[] { Prop(Number, "Номер", ""), Prop(Mark, "Марка", "С-вручную") } },
                    new { id = 11, type = "Wall", name = "Стена 2", levelId = 1, placement = new[] { 0, 3000, 0 }, box = new[] { 5000, 200, 3000 },
                          properties = new[] { Prop(Number, "Номер", ""), Prop(Mark, "Марка", "С") } },
                    new { id = 12, type = "Column", name = "Колонна 1", levelId = 2, placement = new[] { 6000, 0, 450 }, box = new[] { 400, 400, 3000 },
                          parameters = new[] { new { guid = VerticalOffset, name = "VerticalOffset", type = "Double", value = 0.0 } } },
                }.Concat(more),
            }));
        }

        /// <summary>
        /// Reads InitApp's private "plugins" dictionary and picks the plug-in by full type name;
        /// Single throws when it is not loaded or loaded twice.
        /// </summary>
        private IRengaPlugin Plugin => ((IDictionary)StartHost.Field(_host.InitApp, "plugins")).Values.Cast<IRengaPlugin>()
            .Single(p => p.GetType().FullName == "RenteVo.Modules.Modules");

        /// <summary>
        /// Single throws when no action, or more than one, has this title. Execution happens on the
        /// UI thread with the host's App.
        /// </summary>
        private void Run(string action) => _host.Ui(() => Plugin.Actions.Single(a => a.Title == action).Execute(_host.App));

        /// <summary>
        /// Returns null while the window has never been created.
        /// </summary>
        private static Form Web() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "ModulesWeb");

        /// <summary>
        /// Throws when the window is not open, since Web() is then null.
        /// </summary>
        private Control Browser() => _host.Ui(() => Web().Controls.Cast<Control>().First(c => c.GetType().Name == "WebView2"));

        /// <summary>
        /// The multiline TextBox inside the browser control keeps a running text; callers take its
        /// Length first and look only at what was appended afterwards.
        /// </summary>
        private string Log() => _host.Ui(() => Browser().Controls.OfType<TextBox>().First(t => t.Multiline).Text);

        /// <summary>
        /// Called with no ids, this clears the selection.
        /// </summary>
        private void Select(params int[] ids) => _host.Ui(() => _host.App.Selection.SetSelectedObjects(ids));

        private Renga.IModelObject Object(int id) => _host.App.Project.Model.GetObjects().GetById(id);

        /// <summary>
        /// Returns null when the object has no property with this id, through the ?. on GetS.
        /// </summary>
        private string Value(int id, string property) => Object(id).GetProperties().GetS(property)?.GetStringValue();

        /// <summary>
        /// Static, so lines from earlier tests stay in it; every send counts from the length it had
        /// just before. It is always accessed under lock because the tap adds to it while a test
        /// reads.
        /// </summary>
        private static readonly List<string> Posted = new List<string>();

        /// <summary>The page's message; the reply is the posted line "message: {"Name":reply,...}", kept whole by the tap</summary>
        private string SendRaw(string name, object data, string reply)
        {
            // Opens the window when it is missing or was hidden by the previous test's Dispose.
            if (_host.Ui(Web) == null || !_host.Ui(() => Web().Visible)) Run("Модули");
            // SendFromPage and the tap both need the CoreWebView2, which exists only once the
            // browser has initialised.
            StartHost.WaitFor(() => _host.Ui(() => ((WebForm)Web()).ActiveCoreWebView2) != null);
            // The tap runs on every send because the window may have been created again since the
            // last one.
            StartHost.TapPosted(_host.Ui(() => ((WebForm)Web()).ActiveCoreWebView2), Posted);
            int before;
            // Lines already posted are skipped, so an earlier reply with the same name is not
            // taken for this one.
            lock (Posted) before = Posted.Count;
            var browser = Browser();
            // SendFromPage is found by reflection on the browser control; a null data is
            // serialised as "Data":null.
            _host.Ui(() => browser.GetType().GetMethod("SendFromPage").Invoke(browser, new object[] { JsonConvert.SerializeObject(new { Name = name, Data = data }) }));
            string line = null;
            // Matches the reply by the prefix message: {"Name":"reply", so Name must be the first
            // key of the posted JSON. The first matching line after the mark is returned.
            StartHost.WaitFor(() => { lock (Posted) return (line = Posted.Skip(before).FirstOrDefault(l => l.StartsWith("message: {\"Name\":\"" + reply + "\""))) != null; });
            return line;
        }

        /// <summary>
        /// Strips the "message: " prefix and returns Data. For example, message:
        /// {"Name":"Toast","Data":{"Status":"success"}} gives {"Status":"success"}.
        /// </summary>
        private JToken Send(string name, object data, string reply) => JObject.Parse(SendRaw(name, data, reply).Substring("message: ".Length))["Data"];

        [Fact]
        public void Open_PublishesShowAndAnswersPageTabAndReset()
        {
            // Subscribed before Run so the show statistic cannot be published before anyone
            // listens; the list is locked while read because the broker adds to it.
            var stats = _host.Listen("renga/stat/modules/#");
            Run("Модули");
            StartHost.WaitFor(() => { lock (stats) return stats.Any(s => s.Message.Topic == "renga/stat/modules/show/"); });
            // The visible modules with their HTML fragments, in their order
            var list = Send("PageLoaded", null, "ModulesList");
            // The page gets the visible modules in this order.
            Assert.Equal(new[] { "AutoNumbering", "Checks", "PropertyConstructor", "ResetZ" }, list.Select(m => (string)m["id"]));

            // The tab switch is answered with JobDone and reported as a statistic carrying the
            // moduleId.
            Send("ModulesTabActive", new { moduleId = "checks", moduleName = "Проверки" }, "JobDone");
            StartHost.WaitFor(() => { lock (stats) return stats.Any(s => s.Message.Topic == "renga/stat/modules/tabactive/"); });
            lock (stats) Assert.Equal("checks", (string)JObject.Parse(stats.Last(s => s.Message.Topic == "renga/stat/modules/tabactive/").Message.Payload)["moduleId"]);

            var relative = ToolPackageConventions.GetUserConfigRelativePath("Modules");
            var config = PluginPaths.GetUserDataPath(relative);
            // The seed of the tool's folder, beside the Velveren.dll this process uses (as StartHost copies the root seeds)
            Directory.CreateDirectory(Path.GetDirectoryName(PluginPaths.GetDefaultSeedPath(relative)));
            // The seed sits beside the Velveren.dll this process uses; it is copied there from the
            // plug-in folder so that the reset has something to read.
            File.Copy(Path.Combine(StartHost.PluginDir, relative), PluginPaths.GetDefaultSeedPath(relative), true);
            // A config that differs from the seed, so the comparison below shows whether the reset
            // really replaced it.
            File.WriteAllText(config, "{\"Forms\":{\"changed\":1}}");
            Assert.Equal("success", (string)Send("ResetToolConfig", null, "Toast")["Status"]);
            // After the reset the user config is the seed's text, character for character.
            Assert.Equal(File.ReadAllText(Path.Combine(StartHost.PluginDir, relative)), File.ReadAllText(config));
        }

        [Fact]
        public void ResetZAction_MovesTheSelectedObjectToItsLevel()
        {
            // Success must show no message, so the count is taken before the action and compared
            // after it.
            var messages = _host.HostUi.Messages.Count;
            Select(12);
            Run("Сбросить Z");
            // The column started at Z 450; the action brings it to 0.
            Assert.Equal(0, ((Renga.ILevelObject)Object(12)).GetPlacement().Origin.Z);
            Assert.Equal(messages, _host.HostUi.Messages.Count);
        }

        [Fact]
        public void ResetZAction_WithoutSelectionTellsTheUser()
        {
            // With an empty selection the action only shows a message.
            Select();
            Run("Сбросить Z");
            Assert.Equal("Нет выделенных объектов", _host.HostUi.Messages.Last().Text);
        }

        [Fact]
        public void AutoNumbering_NumbersTheSelectionByIdInOneOperation()
        {
            // Selected in the order 11, 10, yet numbered by id: 10 gets 5 and 11 gets 6.
            Select(11, 10);
            Assert.Equal(2, (int)Send("GetSelectedObjects", null, "SelectedObjectsInfo")["count"]);
            Assert.Contains(Send("GetAvailableProperties", null, "AvailableProperties")["properties"], p => (string)p["Id"] == Number);
            var result = Send("NumberObjects", new { propertyId = Number, startNumber = 5 }, "NumberingResult");
            Assert.Equal(("5", "6"), (Value(10, Number), Value(11, Number)));
            // The edit is recorded in the journal kept beside the project file.
            Assert.Contains("Edited Property " + Number, File.ReadAllText(_path + ".journal"));

            // While the watch runs, each change of host selection is pushed to the page, which the
            // log shows.
            Send("AN.StartSelectionWatch", null, "JobDone");
            var before = Log().Length;
            Select(10);
            StartHost.WaitFor(() => Log().Substring(before).Contains("\"SelectedObjectsInfo\",\"Data\":{\"objectIds\":[10]"));
            Send("AN.StopSelectionWatch", null, "JobDone");
        }

        [Fact]
        public void AutoNumbering_WithoutSelectionIsRefused()
        {
            Select();
            // Refused with a Toast, and wall 10's number stays empty.
            Send("NumberObjects", new { propertyId = Number, startNumber = 1 }, "Toast");
            Assert.Equal("", Value(10, Number));
        }

        [Fact]
        public void Checks_FindsTypedOverridesOfFormulasAndLeavesThem()
        {
            // The filters offer the property that has a formula.
            Assert.Contains(Send("Checks.GetFilters", null, "Checks.Filters")["properties"], p => p.ToString().Contains(Mark));
            // Only wall 10 is found, since wall 11's value equals the formula's result. Wall 10
            // still holds its typed value afterwards, so this run leaves the override in place
            // even with resetMatching set.
            var results = Send("Checks.Run", new { scope = "model", resetMatching = true }, "Checks.Results");
            var hit = Assert.Single(results["hits"]);
            Assert.Equal((10, "С-вручную"), ((int)hit["objectId"], (string)hit["value"]));
            Assert.Equal("С-вручную", Value(10, Mark));

            // The found objects become the host selection.
            Send("Checks.Select", new { objectIds = new[] { 10 } }, "JobDone");
            Assert.Equal(new[] { 10 }, _host.App.Selection.GetSelectedObjects().Cast<int>());
            // Resetting wall 10's Mark puts back the formula's value "С".
            var reset = Send("Checks.Reset", new { items = new[] { new { objectId = 10, propertyId = Mark } } }, "Checks.ResetResult");
            Assert.Equal(1, (int)reset["successCount"]);
            Assert.Equal("С", Value(10, Mark));
        }

        [Fact]
        public void PropertyConstructor_ObjectInfoFollowsTheSelectionAndWritesValues()
        {
            // One selected object gives ObjectInfo, two give MultipleSelection and none gives
            // SelectionCleared.
            Select(10);
            Assert.Equal(10, (int)Send("GetSelectedObject", null, "ObjectInfo")["Id"]);
            Select(10, 11);
            Send("GetSelectedObject", null, "MultipleSelection");
            Select();
            Send("GetSelectedObject", null, "SelectionCleared");
            // No object has id 999, so the answer is ObjectInfoError.
            Send("GetObjectById", new { objectId = 999 }, "ObjectInfoError");

            Send("UpdatePropertyValue", new { objectId = 10, id = Number, value = "N-7" }, "JobDone");
            Assert.Equal("N-7", Value(10, Number));
            // The formula is stored by property id and object type guid, and is read back from the
            // PropertyManager with the same pair.
            Send("WriteFormula", new { objectId = 10, objectTypeGuid = Renga.ObjectTypes.Wall.ToString(), propertyId = Number, formula = "\"N\"" }, "JobDone");
            Assert.Equal("\"N\"", _host.App.Project.PropertyManager.GetExpressionS(Number, Renga.ObjectTypes.Wall.ToString()));
        }

        [Fact]
        public void PropertyConstructor_TemplatesAreStoredExportedAndImported()
        {
            var created = Send("CreateTemplate", new { name = "Марки стен" }, "TemplateCreated");
            Send("SaveTemplates", null, "TemplatesSaved");
            // SaveTemplates writes the templates file in the writable data folder.
            var file = Path.Combine(PluginPaths.GetWritableDataDirectory(), "Modules", "property-constructor-templates.json");
            Assert.Contains("Марки стен", File.ReadAllText(file));
            // The id is searched for at any depth of the reply, as "Id" or as "id".
            var id = (string)created.SelectToken("..Id") ?? (string)created.SelectToken("..id");
            var exported = Send("ExportTemplate", new { templateId = id }, "TemplateExported");
            // Text that is not JSON is answered with ObjectInfoError.
            Send("ImportTemplate", new { json = "not json" }, "ObjectInfoError");
            // Uses the "json" token of the export when there is one, or else the whole export.
            Send("ImportTemplate", new { json = (string)exported.SelectToken("..json") ?? exported.ToString() }, "TemplateImported");

            Select(10);
            // Source options come from the current object, so it is selected and loaded first.
            Send("GetSelectedObject", null, "ObjectInfo");
            // Picks the first source path that names the property, either by its name or by its
            // id.
            var source = Send("GetSourceOptions", null, "SourceOptions").SelectTokens("..path").Select(t => (string)t).First(p => p.Contains("Марка") || p.Contains(Mark));
            SendRaw("AddRow", new { templateId = id, rowData = new { label = "Марка", sourcePath = source, enabled = true } }, "RowAdded");
            // SendRaw is used because the value is searched for in the whole posted line.
            Assert.Contains("С-вручную", SendRaw("ExecuteTemplate", new { templateId = id }, "ExecutionResult"));
        }

        [Fact]
        public void PropertyConstructor_TemplateKeepsTheZerosOfAFraction()
        {
            Select(10);
            // Stores "3.05"; the check below fails if the template output drops the zero and shows
            // "3.5".
            Send("UpdatePropertyValue", new { objectId = 10, id = Number, value = "3.05" }, "JobDone");
            var created = Send("CreateTemplate", new { name = "Номера" }, "TemplateCreated");
            var id = (string)created.SelectToken("..Id") ?? (string)created.SelectToken("..id");
            Send("GetSelectedObject", null, "ObjectInfo");
            var source = Send("GetSourceOptions", null, "SourceOptions").SelectTokens("..path").Select(t => (string)t).First(p => p.Contains("Номер") || p.Contains(Number));
            SendRaw("AddRow", new { templateId = id, rowData = new { label = "Номер", sourcePath = source, enabled = true } }, "RowAdded");
            Assert.Contains("3.05", SendRaw("ExecuteTemplate", new { templateId = id }, "ExecutionResult"));
        }

        [Fact]
        public void PropertyConstructor_AnUnreadableTemplatesFileIsNotOverwritten()
        {
            var file = Path.Combine(PluginPaths.GetWritableDataDirectory(), "Modules", "property-constructor-templates.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Any existing templates file is kept so that the finally block can restore it.
            var kept = File.Exists(file) ? File.ReadAllText(file) : null;
            // A file cut short, as an interrupted write leaves it
            const string cut = "{\"Version\":\"1.0\",\"Templates\":[{\"Name\":\"Марки стен\"";
            try
            {
                File.WriteAllText(file, cut);
                // TemplateStorage is made by reflection with its non-public constructor allowed,
                // so it reads the cut file.
                var storage = Activator.CreateInstance(Plugin.GetType().Assembly.GetType("RenteVo.Modules.PropertyConstructor.TemplateStorage"), true);
                storage.GetType().GetMethod("AddTemplate").Invoke(storage, new object[] { "Новый" });
                storage.GetType().GetMethod("SaveTemplates").Invoke(storage, null);
                // Saving after an add must leave the unreadable file as it was.
                Assert.Equal(cut, File.ReadAllText(file));
            }
            finally
            {
                // Removes the file when there was none before, or otherwise puts the old text
                // back.
                if (kept == null) File.Delete(file); else File.WriteAllText(file, kept);
            }
        }

        [Fact]
        public void ResetZTab_ReadsAndResetsTheSelection()
        {
            Select(12);
            // The reply carries the column's Z of 450.
            Assert.Contains("450", Send("ResetZ.GetSelectionZ", null, "ResetZ.SelectionZ").ToString());
            Assert.True((bool)Send("ResetZ.Reset", null, "ResetZ.ResetResult")["success"]);
            Assert.Equal(0, ((Renga.ILevelObject)Object(12)).GetPlacement().Origin.Z);

            // While the watch runs, each selection change pushes ResetZ.SelectionZ to the page.
            Send("ResetZ.StartSelectionWatch", null, "JobDone");
            var before = Log().Length;
            Select(11);
            StartHost.WaitFor(() => Log().Substring(before).Contains("\"ResetZ.SelectionZ\""));
            Send("ResetZ.StopSelectionWatch", null, "JobDone");
        }

        [Fact]
        public void SampleModule_AnswersWithAToast()
        {
            Assert.NotNull(Send("SampleAction", new { }, "Toast"));
        }

        [Fact]
        public void ProjectEvents_ClearTheObjectIdCache()
        {
            // Runs the window before reading the cache through reflection.
            Run("Модули");
            var ids = (List<int>)Plugin.GetType().GetMethod("GetAllObjectIds").Invoke(Plugin, null);
            Assert.DoesNotContain(13, ids);
            // Object 13 exists only in the rewritten file, so finding it after the reopen shows
            // the cache was refilled.
            WriteProject(new { id = 13, type = "Column", name = "Колонна 2", levelId = 1, placement = new[] { 0, 0, 0 }, box = new[] { 400, 400, 3000 } });
            _host.Ui(() => _host.App.OpenProject(_path));
            // Polled, because the project events that clear the cache arrive after OpenProject
            // returns.
            StartHost.WaitFor(() => ((List<int>)Plugin.GetType().GetMethod("GetAllObjectIds").Invoke(Plugin, null)).Contains(13));
        }
    }
}
