/*
 * Tests the Navigator tool through its window. The window is opened from the tool-menu row, page
 * messages {messageType, messageData} are sent into its WebView2 through SendFromPage, and replies
 * are read from the lines the web view posts into a static list. Each constructor copies the
 * config seed, resets the user config from it, writes navigator.json and opens it, then waits for
 * the project-opened event that names this file. Send records the list length in _mark, and Reply
 * looks only at later lines, keeping the last one with the wanted name. Results are checked in the
 * host's project, its active view, the tool's user config file and broker topics; Dispose closes
 * the window and reopens the host's project.
 */
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StartTests;
using Velveren.Common;
using Xunit;
using Message = Velveren.Interface.Message;

namespace NavigatorTests
{
    /// <summary>
    /// The Navigator (009) as InitApp loads it in the host example: its tool-menu row opens the
    /// window; page messages {messageType, messageData} go in through the browser stand-in, replies
    /// are read from what it posts, results from the project in the host stand-in and the tool's config
    /// </summary>
    [Collection("Start")]
    public class NavigatorTests : IDisposable
    {
        /// <summary>
        /// Id of the String property that both walls carry, with values "А" and "Б".
        /// </summary>
        private const string Section = "bbbbbbbb-0000-0000-0000-000000000001";
        /// <summary>
        /// Id of the Double parameter holding the column's offset from its level.
        /// </summary>
        private const string VerticalOffset = "337fd89b-763e-46dc-b1a9-7aecb253adbf";
        /// <summary>
        /// Fixed unique id of column 12, so that journal deltas published by the tests can name it.
        /// </summary>
        private static readonly Guid ColumnUid = new Guid("bbbbbbbb-0000-0000-0000-000000000012");
        private readonly StartHost _host;
        private readonly string _path = Path.Combine(VelverenTests.TestProject.Dir, "navigator.json");
        /// <summary>
        /// Static, so lines from earlier tests remain; _mark keeps each read to the lines posted
        /// after it.
        /// </summary>
        private static readonly List<string> Posted = new List<string>();
        /// <summary>
        /// Made once for all instances through ??=, so a single listener gathers project-opened
        /// events across tests.
        /// </summary>
        private static List<(Message Message, int Thread)> _opened;
        /// <summary>
        /// Length of Posted when the current wait began. Send sets it, and tests set it by hand
        /// before triggering a reply that has no message of its own.
        /// </summary>
        private int _mark;

        public NavigatorTests(StartHost host)
        {
            _host = host;
            // The seed beside the Velveren.dll of this process, as the plug-in folder has it
            var seed = PluginPaths.GetDefaultSeedPath("tools/Navigator/config.json");
            Directory.CreateDirectory(Path.GetDirectoryName(seed));
            File.Copy(Path.Combine(StartHost.PluginDir, "tools/Navigator/config.json"), seed, true);
            // Every test starts from the seed config, whatever earlier tests saved.
            ToolPackageConventions.ResetUserConfigFromSeed("Navigator", true);
            object Prop(string value) => new[] { new { guid = Section, name = "Секция", type = "String", value } };
            // Column 12 stands at Z 3450 on level 2 (elevation 3000) with an offset of 450, which
            // the tests expect back as levelOffsetMm. The Line3D object has no Section property,
            // and the tree test does not expect it among the leaves.
            File.WriteAllText(_path, JsonConvert.SerializeObject(new
            {
                levels = new[] { new { id = 1, name = "Этаж 1", elevation = 0 }, new { id = 2, name = "Этаж 2", elevation = 3000 } },
                propertyDefinitions = new[] { new { id = Section, name = "Секция", type = "String" } },
                objects = new object[]
                {
                    new { id = 10, type = "Wall", name = "Стена 1", levelId = 1, placement = new[] { 0, 0, 0 }, box = new[] { 5000, 200, 3000 }, properties = Prop("А") },
                    new { id = 11, type = "Wall", name = "Стена 2", levelId = 1, placement = new[] { 0, 3000, 0 }, box = new[] { 5000, 200, 3000 }, properties = Prop("Б") },
                    new { id = 12, uniqueId = ColumnUid, type = "Column", name = "Колонна 1", levelId = 2, placement = new[] { 6000, 0, 3450 }, box = new[] { 400, 400, 3000 },
                          parameters = new[] { new { guid = VerticalOffset, name = "VerticalOffset", type = "Double", value = 450.0 } } },
                    new { id = 13, type = "Line3D", name = "Линия", levelId = 1, placement = new[] { 0, 0, 0 }, axis = new[] { new[] { 0, 0, 0 }, new[] { 1000, 0, 0 } } },
                },
            }));
            // The host's project events reach the window late: the tests start after this one's
            _opened ??= _host.Listen("renga/event/project/opened");
            int before;
            // Counted before the open so that an opened event left from an earlier test is not
            // taken for this one.
            lock (_opened) before = _opened.Count;
            _host.Ui(() => _host.App.OpenProject(_path));
            // Waits for the event whose payload names this file.
            StartHost.WaitFor(() => { lock (_opened) return _opened.Skip(before).Any(m => m.Message.Payload.Contains("navigator.json")); });
            // A synchronous empty call on the UI thread, so it returns only after that thread has
            // reached it.
            _host.Ui(() => { });
        }

        public void Dispose()
        {
            // Closed and disposed so that the next Open builds a new window; the ?. covers tests
            // that never opened one.
            _host.Ui(() => { var form = Form(); form?.Close(); form?.Dispose(); });
            _host.Ui(() => _host.App.OpenProject(_host.ProjectPath));
        }

        /// <summary>
        /// Null when no NavigatorWeb form is open or when it is not a WebForm.
        /// </summary>
        private WebForm Form() => _host.Ui(() => Application.OpenForms.Cast<Form>()
            .FirstOrDefault(f => f.GetType().Name == "NavigatorWeb") as WebForm);

        private void Open()
        {
            _host.PressToolMenuRow("Навигатор");
            // The window must exist and have its CoreWebView2 before messages can be sent or
            // tapped.
            StartHost.WaitFor(() => Form() != null && _host.Ui(() => Form().ActiveCoreWebView2 != null));
            StartHost.TapPosted(_host.Ui(() => Form().ActiveCoreWebView2), Posted);
        }

        /// <summary>Sends a page message and waits for the reply named reply (null - does not wait)</summary>
        private JToken Send(string type, object data, string reply, int ms = 15000)
        {
            // Set before sending, so replies from earlier sends are ignored.
            lock (Posted) _mark = Posted.Count;
            var json = JsonConvert.SerializeObject(new { messageType = type, messageData = data });
            // Reaches the form's private webView2 field and injects the JSON as if the page had
            // posted it.
            _host.Ui(() => ((Microsoft.Web.WebView2.WinForms.WebView2)StartHost.Field(Form(), "webView2")).SendFromPage(json));
            // A null reply name is used when the answer comes only later, after a file dialog or a
            // config write, and the test waits for it separately.
            if (reply == null) return null;
            JToken found = null;
            // Times out after ms, 15 seconds by default.
            StartHost.WaitFor(() => (found = Reply(reply)) != null, ms);
            return found;
        }

        private JToken Reply(string name)
        {
            List<string> lines;
            // Copies the lines under lock and parses them outside it, so the tap is not blocked
            // while parsing.
            lock (Posted) lines = Posted.Skip(_mark).ToList();
            JToken found = null;
            // Only lines with the "message: " prefix are parsed as JSON.
            foreach (var line in lines.Where(l => l.StartsWith("message: ")))
            {
                var m = JObject.Parse(line.Substring("message: ".Length));
                // The window's own messages are {messageType, messageData}; WebForm's (Toast) {Name, Data}
                if ((string)(m["messageType"] ?? m["Name"]) == name) found = m["messageData"] ?? m["Data"] ?? new JObject();
            }
            return found;
        }

        /// <summary>
        /// Does not move _mark, so it finds replies to the last Send or to a mark the test set by
        /// hand.
        /// </summary>
        private JToken Wait(string name)
        {
            JToken found = null;
            StartHost.WaitFor(() => (found = Reply(name)) != null, 15000);
            return found;
        }

        /// <summary>
        /// The page's load message is answered with TreeUpdated, and treeData is taken from it.
        /// </summary>
        private JArray Tree() => (JArray)Send("PageLoaded", new { }, "TreeUpdated")["treeData"];

        /// <summary>
        /// Gives every node found under a "children" array at any depth, followed by the token's
        /// own children; for the top-level array that covers every node.
        /// </summary>
        private static IEnumerable<JToken> Nodes(JToken tree) => tree.SelectTokens("$..children[*]").Concat(tree.Children());

        /// <summary>
        /// First throws when no node has this name.
        /// </summary>
        private static string NodeId(JToken tree, string name) => (string)Nodes(tree).First(n => (string)n["name"] == name)["id"];

        /// <summary>
        /// Returns null once the object has been deleted, which the delete tests assert.
        /// </summary>
        private Renga.IModelObject Object(int id) => _host.Ui(() => _host.App.Project.Model.GetObjects().GetById(id));

        private Renga.IModelView View() => _host.Ui(() => (Renga.IModelView)_host.App.ActiveView);

        /// <summary>
        /// Read from disk on each call, so it always shows the last write.
        /// </summary>
        private static JObject Config() => JObject.Parse(File.ReadAllText(PluginPaths.GetUserDataPath("tools/Navigator/config.json")));

        // ---------------- the jobs ----------------

        [Fact]
        public void Tree_PageLoadedAndReloadAnswerTheTreeSettingsAndStatus()
        {
            Open();
            var tree = Tree();
            // The tree is grouped by level at the top.
            Assert.Equal(new[] { "Этаж 1", "Этаж 2" }, tree.Select(n => (string)n["name"]));
            var leaves = Nodes(tree).Where(n => (string)n["type"] == "object").Select(n => (string)n["name"]).ToList();
            // Only the walls and the column are object leaves; the Line3D object is not one of
            // them.
            Assert.Equal(new[] { "Колонна 1", "Стена 1", "Стена 2" }, leaves.OrderBy(n => n));
            // Settings are posted alongside the tree on page load, with "levels" as the active
            // grouping.
            Assert.Equal("levels", (string)Wait("NavigatorSettings")["activeGroupingTemplateId"]);

            // Reload answers a success Status and then a fresh tree, both after the same mark.
            Assert.Equal("success", (string)Send("Reload", new { }, "Status")["messageType"]);
            Assert.NotNull(Reply("TreeUpdated"));
            Assert.NotNull(Send("ExpandNode", new { nodeId = tree[0]["id"] }, "JobDone"));
        }

        [Fact]
        public void Selection_GoesToTheHostAndComesBackFromIt()
        {
            Open();
            Tree();
            // Host selection follows the given ids in their order.
            Send("SelectInRenga", new { objectIds = new[] { 10, 12 } }, "Status");
            Assert.Equal(new[] { 10, 12 }, _host.Ui(() => _host.App.Selection.GetSelectedObjects()).Cast<int>());
            // No reply is awaited; the cleared selection is waited for in the host instead.
            Send("SelectionCleared", new { }, null);
            StartHost.WaitFor(() => _host.Ui(() => _host.App.Selection.GetSelectedObjects()).Length == 0);

            Thread.Sleep(500); // the Navigator's own change is not echoed for 350 ms
            // Set by hand because the host's change has no Send of its own to set the mark.
            lock (Posted) _mark = Posted.Count;
            _host.Ui(() => _host.App.Selection.SetSelectedObjects(new[] { 11 }));
            Assert.Equal(new[] { 11 }, Wait("RengaSelectionChanged")["objectIds"].ToObject<int[]>());
        }

        [Fact]
        public void IsolateAndDelete_ChangeTheModelAndAnswer()
        {
            Open();
            Tree();
            // Subscribed before isolating so the statistic is not missed.
            var stats = _host.Listen("renga/stat/Navigator/#");
            Send("IsolateObjects", new { objectIds = new[] { 10 } }, "Status");
            // Isolation leaves only wall 10 visible in the active view.
            Assert.True(View().IsObjectVisible(10));
            Assert.False(View().IsObjectVisible(11));
            StartHost.WaitFor(() => stats.Any(s => s.Message.Topic == "renga/stat/navigator/isolate/"));
            // The statistic reports how many objects were isolated.
            Assert.Equal(1, (int)JObject.Parse(stats.First(s => s.Message.Topic == "renga/stat/navigator/isolate/").Message.Payload)["count"]);

            // The reply lists the deleted ids, and the object is gone from the model.
            Assert.Equal(new[] { 11 }, Send("DeleteObjects", new { objectIds = new[] { 11 } }, "TreeObjectsRemoved")["removedIds"].ToObject<int[]>());
            Assert.Null(Object(11));
        }

        [Fact]
        public void VisibilityAndPinning_ChangeTheObjectsAndAnswerStatus()
        {
            Open();
            var tree = Tree();
            var status = Send("SetObjectVisibility", new { objectId = 10, visible = false }, "Status");
            Assert.Equal("success", (string)status["messageType"]);
            Assert.False(View().IsObjectVisible(10));
            // The host's visibility event comes back to the page with the hidden ids; it is posted
            // after the same mark as the Status.
            Assert.Equal(new[] { 10 }, Wait("RengaVisibilityChanged")["hiddenIds"].ToObject<int[]>());

            // The level id is taken from the tree node; pinning covers only the objects on level
            // 1, so the column on level 2 stays unpinned.
            Send("SetLevelPinned", new { levelId = NodeId(tree, "Этаж 1"), pinned = true }, "Status");
            Assert.True(_host.Ui(() => Object(10).Pinned && Object(11).Pinned && !Object(12).Pinned));
            Send("SetAllVisibility", new { visible = false }, "Status");
            // Hiding everything reaches the column on the other level as well.
            Assert.False(View().IsObjectVisible(12));
        }

        [Fact]
        public void LevelMetric_ResetMovesTheObjectToItsLevel()
        {
            Open();
            Tree();
            // Mode "level" moves the column down onto its level.
            var reply = Send("ResetLevelMetric", new { mode = "level", objectIds = new[] { 12 } }, "LevelMetricReset");
            Assert.True((bool)reply["success"], reply.ToString());
            Assert.Equal(1, (int)reply["moved"]);
            // The column's offset goes from 450 mm to 0.
            Assert.Equal(0.0, (double)reply["changes"][0]["levelOffsetMm"]);
        }

        [Fact]
        public void Properties_AreReadAndWritten()
        {
            Open();
            Tree();
            var info = Send("GetObjectProperties", new { objectId = 10 }, "ObjectProperties");
            // Properties come under data.Properties as Name/Value pairs.
            Assert.Equal("А", (string)info["data"]["Properties"].Single(p => (string)p["Name"] == "Секция")["Value"]);

            var updated = Send("UpdateProperty", new { objectId = 10, propertyId = Section, value = "В" }, "PropertyUpdated");
            Assert.True((bool)updated["success"], updated.ToString());
            // The new value is written into the model and read back by the property's Guid.
            Assert.Equal("В", _host.Ui(() => Object(10).GetProperties().Get(new Guid(Section)).GetStringValue()));
        }

        [Fact]
        public void Settings_AreKeptInTheToolConfigAndReset()
        {
            Open();
            Tree();
            // These five messages have no reply, so the test waits only until the last one, the
            // window colours, is written to the config and then expects the earlier four to be
            // there as well.
            Send("SaveScrollToSelection", new { enabled = false }, null);
            Send("SaveOnboarding", new { onboarding = new { seen = true } }, null);
            Send("SaveFavoriteProperties", new { properties = new[] { "Секция" } }, null);
            Send("SaveNavigatorUiSettings", new { settings = new { compact = true } }, null);
            Send("SetWindowColors", new { titleBarColor = "#112233", borderColor = "#445566" }, null);
            StartHost.WaitFor(() => (string)Config().SelectToken("Forms.NavigatorWeb.BorderColor") == "#445566");
            var config = Config();
            Assert.False((bool)config["Navigator"]["ScrollToSelection"]);
            Assert.True((bool)config["Navigator"]["Onboarding"]["seen"]);
            Assert.Equal("Секция", (string)config["Navigator"]["FavoriteProperties"][0]);
            Assert.True((bool)config["Navigator"]["UiSettings"]["compact"]);

            // Reset brings ScrollToSelection back to the seed's value of true.
            Assert.Equal("success", (string)Send("ResetToolConfig", new { }, "Toast")["Status"]);
            Assert.True((bool)Config()["Navigator"]["ScrollToSelection"]);
        }

        [Fact]
        public void LocalTemplates_SavedActivatedDuplicatedAndDeleted()
        {
            Open();
            Tree();
            // The catalog offers the section property for grouping.
            Assert.Contains("Секция", Send("GetGroupingCatalog", new { }, "GroupingCatalog")["properties"].Select(p => (string)p["name"]));
            var saved = Send("SaveGroupingTemplate", new { isDrawingMode = false, displayName = "По секциям",
                template = new { groupByLevel = false, groupByCategory = false, groupByProperties = new[] { "Секция" } } }, "GroupingTemplateSaved");
            var id = (string)saved["id"];
            // The full list is an object keyed by template id.
            Assert.Contains(id, Send("GetGroupingTemplatesFull", new { isDrawingMode = false }, "GroupingTemplatesFull")["templates"].ToObject<JObject>().Properties().Select(p => p.Name));

            var tree = (JArray)Send("SaveActiveGroupingTemplate", new { id, isDrawingMode = false }, "TreeUpdated")["treeData"];
            // Grouped by section, with the column and the line falling under "Без значения"
            // because they have no Section.
            Assert.Equal(new[] { "А", "Б", "Без значения" }, tree.Select(n => (string)n["name"]).OrderBy(n => n));
            // The active template is stored per mode, here under Model.
            Assert.Equal(id, (string)Config()["Navigator"]["ActiveGroupingTemplate"]["Model"]);

            var copy = (string)Send("DuplicateGroupingTemplate", new { id, isDrawingMode = false }, "GroupingTemplateDuplicated")["id"];
            // A duplicate takes the name with " (копия)" appended.
            Assert.Equal("По секциям (копия)", (string)Config()["Navigator"]["GroupingTemplates"]["Model"][copy]["displayName"]);
            Send("DeleteGroupingTemplate", new { id, isDrawingMode = false }, "GroupingTemplateDeleted");
            Assert.Null(Config()["Navigator"]["GroupingTemplates"]["Model"][id]);
            // Once the active template is deleted, another one becomes active.
            Assert.NotEqual(id, (string)Config()["Navigator"]["ActiveGroupingTemplate"]["Model"]);
        }

        /// <summary>Waits for the modal file dialog, types the path and presses its button</summary>
        private void AnswerFileDialog(string path)
        {
            Form dialog = null;
            // Polls for a visible DialogForm for up to 10 seconds, since the dialog opens only
            // after the fire-and-forget Send.
            StartHost.WaitFor(() => (dialog = _host.Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "DialogForm" && f.Visible))) != null, 10000);
            _host.Ui(() =>
            {
                // The path goes into the editable combo box, which is the file-name field.
                All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                // "&" is removed so that a button shown as "&Save" or "&Open" still matches.
                All(dialog).OfType<Button>().First(b => new[] { "Save", "Open" }.Contains(b.Text.Replace("&", ""))).PerformClick();
            });
        }

        /// <summary>
        /// Flattens the whole control tree, each control before its children, so nested controls
        /// can be found.
        /// </summary>
        private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        [Fact]
        public void LocalTemplates_ExportedAndImportedThroughFiles()
        {
            Open();
            Tree();
            var file = Path.Combine(VelverenTests.TestProject.Dir, "navigator-template.json");
            var all = Path.Combine(VelverenTests.TestProject.Dir, "navigator-settings.json");
            // Export has no immediate reply; the exported path is posted once the dialog has been
            // answered.
            Send("ExportGroupingTemplate", new { id = "levels", isDrawingMode = false }, null);
            AnswerFileDialog(file);
            Assert.Equal(file, (string)Wait("GroupingTemplateExported")["path"]);
            Send("ImportGroupingTemplate", new { isDrawingMode = false }, null);
            AnswerFileDialog(file);
            var imported = Wait("GroupingTemplatesImported");
            // Importing the exported "levels" template clashes with the existing one, so it is
            // renamed with " (импорт)".
            Assert.Equal(1, (int)imported["renamed"]);
            Assert.Equal("По уровням (импорт)", (string)Config()["Navigator"]["GroupingTemplates"]["Model"][(string)imported["lastImportedId"]]["displayName"]);

            Send("ExportAllGroupingSettings", new { }, null);
            AnswerFileDialog(all);
            Wait("GroupingSettingsExported");
            Send("ImportAllGroupingSettings", new { }, null);
            AnswerFileDialog(all);
            // Re-importing all settings reports 3 templates imported.
            Assert.Equal(3, (int)Wait("GroupingTemplatesImported")["imported"]);
            // Sums the template count of every mode's object under GroupingTemplates; each m is a
            // JProperty, and m.First is its value.
            Assert.Equal(6, Config()["Navigator"]["GroupingTemplates"].Sum(m => ((JObject)m.First).Count));

            // A template file is not a settings file
            Send("ImportAllGroupingSettings", new { }, null);
            AnswerFileDialog(file);
            // A single-template file given to the all-settings import is refused with an error.
            Assert.Contains("не является", (string)Wait("GroupingTemplateError")["message"]);
        }

        [Fact]
        public void CloudTemplates_SavedListedAppliedKeptOnRestartMovedAndPulled()
        {
            // The cloud scopes need a signed-in desktop session; the finally block always signs
            // out again.
            ZigguratDesktopSession.Instance.LoginWithBrowserAsync().GetAwaiter().GetResult();
            try
            {
                Open();
                Tree();
                // Switching the source to personal answers with the cloud list.
                Send("SetGroupingTemplateSource", new { scope = "personal", isDrawingMode = false }, "CloudGroupingTemplates");
                var template = new { groupByLevel = true, groupByCategory = true, groupByProperties = new string[0] };
                var saved = Send("SaveCloudGroupingTemplate", new { scope = "personal", isDrawingMode = false, displayName = "Облачный", template }, "CloudGroupingTemplateSaved");
                var id = (string)saved["id"];
                // Saving also posts a refreshed cloud list after the same mark, which already
                // holds the new id.
                Assert.Contains(id, Wait("CloudGroupingTemplates")["templates"].Select(t => (string)t["id"]));
                Assert.Contains(id, Send("ListCloudGroupingTemplates", new { scope = "personal", isDrawingMode = false }, "CloudGroupingTemplates")["templates"].Select(t => (string)t["id"]));
                Assert.Equal("Облачный", (string)Send("ApplyCloudGroupingTemplate", new { id, scope = "personal", isDrawingMode = false }, "CloudGroupingTemplateApplied")["displayName"]);
                // A new window (a restart) groups its tree by the active template, fetched by its id
                _host.Ui(() => Form().Dispose());
                Open();
                // The active template groups by level and by category, so category nodes appear
                // for Column and Wall only.
                Assert.Equal(new[] { "Column", "Wall" }, Nodes(Tree()).Where(n => (string)n["type"] == "category").Select(n => (string)n["name"]).OrderBy(n => n));
                var copy = (string)Send("DuplicateCloudGroupingTemplate", new { id, scope = "personal", isDrawingMode = false }, "CloudGroupingTemplateDuplicated")["id"];

                // The copy is moved to community and then deleted, leaving the personal scope as
                // it was.
                var moved = Send("MoveCloudGroupingTemplate", new { id = copy, fromScope = "personal", toScope = "community", isDrawingMode = false }, "CloudGroupingTemplateMoved");
                Assert.Equal("community", (string)moved["scope"]);
                Send("DeleteCloudGroupingTemplate", new { id = (string)moved["id"], scope = "community", isDrawingMode = false }, "CloudGroupingTemplateDeleted");

                var pulled = Send("PullCloudGroupingTemplateToLocal", new { id, fromScope = "personal", isDrawingMode = false }, "GroupingTemplateMoved");
                Assert.Equal("Облачный", (string)Config()["Navigator"]["GroupingTemplates"]["Model"][(string)pulled["id"]]["displayName"]);
                // Pulling a template to local stores it in the config and switches the source to
                // local.
                Assert.Equal("local", (string)Config()["Navigator"]["GroupingTemplateSource"]);

                var back = Send("MoveLocalGroupingTemplateToCloud", new { id = (string)pulled["id"], toScope = "personal", isDrawingMode = false }, "GroupingTemplateMoved");
                // Moving it back to the cloud removes it from the local config.
                Assert.Null(Config()["Navigator"]["GroupingTemplates"]["Model"][(string)pulled["id"]]);
                Send("DeleteCloudGroupingTemplate", new { id = (string)back["id"], scope = "personal", isDrawingMode = false }, "CloudGroupingTemplateDeleted");
            }
            finally { ZigguratDesktopSession.Instance.LogoutAsync().GetAwaiter().GetResult(); }
        }

        [Fact]
        public void TemplateSource_SwitchAnswersItsListAndTheTreeFollows()
        {
            ZigguratDesktopSession.Instance.LoginWithBrowserAsync().GetAwaiter().GetResult();
            try
            {
                Open();
                Tree();
                var local = (string)Send("SaveGroupingTemplate", new { isDrawingMode = false, displayName = "По секциям",
                    template = new { groupByLevel = false, groupByCategory = false, groupByProperties = new[] { "Секция" } } }, "GroupingTemplateSaved")["id"];
                // Activates the section grouping as the local template, so switching back to local
                // below must restore it.
                Send("SaveActiveGroupingTemplate", new { id = local, isDrawingMode = false }, "TreeUpdated");
                Send("SetGroupingTemplateSource", new { scope = "personal", isDrawingMode = false }, "CloudGroupingTemplates");
                var template = new { groupByLevel = true, groupByCategory = true, groupByProperties = new string[0] };
                var cloud = (string)Send("SaveCloudGroupingTemplate", new { scope = "personal", isDrawingMode = false, displayName = "Облачный", template }, "CloudGroupingTemplateSaved")["id"];
                // Lets the settings posted after the cloud save arrive before the next Send moves
                // the mark.
                Wait("NavigatorSettings");

                var tree = Send("SetGroupingTemplateSource", new { scope = "local", isDrawingMode = false }, "TreeUpdated")["treeData"];
                // The source change lists the built-in "levels" template first and then the saved
                // one.
                Assert.Equal(new[] { "levels", local }, Reply("GroupingTemplateSourceChanged")["groupings"].Select(g => (string)g["id"]));
                // Back on local, the tree is grouped by section again.
                Assert.Equal(new[] { "А", "Б", "Без значения" }, tree.Select(n => (string)n["name"]).OrderBy(n => n));

                Assert.Contains(cloud, Send("SetGroupingTemplateSource", new { scope = "personal", isDrawingMode = false }, "CloudGroupingTemplates")["templates"].Select(t => (string)t["id"]));
                Assert.Equal("personal", (string)Reply("GroupingTemplateSourceChanged")["source"]);

                // A pull answers with the tree, the moved template and the source change, all
                // after one mark.
                tree = Send("PullCloudGroupingTemplateToLocal", new { id = cloud, fromScope = "personal", isDrawingMode = false }, "TreeUpdated")["treeData"];
                var pulled = (string)Reply("GroupingTemplateMoved")["id"];
                // The pulled template joins the local list, while the tree stays grouped by
                // section.
                Assert.Contains(pulled, Reply("GroupingTemplateSourceChanged")["groupings"].Select(g => (string)g["id"]));
                Assert.Equal(new[] { "А", "Б", "Без значения" }, tree.Select(n => (string)n["name"]).OrderBy(n => n));
            }
            finally { ZigguratDesktopSession.Instance.LogoutAsync().GetAwaiter().GetResult(); }
        }

        [Fact]
        public void Journal_RemovedAndCreatedObjectsPatchTheTree()
        {
            Open();
            Tree();
            Thread.Sleep(500); // the journal watcher reads from the end of the file
            lock (Posted) _mark = Posted.Count;
            _host.Ui(() =>
            {
                // The delete runs inside an applied operation, and the journal sees it only
                // through that operation.
                var operation = _host.App.Project.CreateOperation();
                operation.Start();
                _host.App.Project.Model.DeleteObjectById(11);
                operation.Apply();
            });
            // The tree is patched by removing the deleted id.
            Assert.Equal(new[] { 11 }, Wait("TreeObjectsRemoved")["removedIds"].ToObject<int[]>());

            // An object the journal names as created goes into the tree with its level metrics
            lock (Posted) _mark = Posted.Count;
            // Publishes a journal delta that names column 12 by unique id as created.
            _host.Broker.Publish(new Message("renga/event/navigator/journalRawDelta", JsonConvert.SerializeObject(new { createdUniqueIds = new[] { ColumnUid.ToString() } })));
            var added = Wait("TreeObjectsAdded");
            Assert.Equal(new[] { 12 }, added["affectedIds"].ToObject<int[]>());
            // The added node carries its level offset of 450 mm (3450 minus the level's 3000).
            Assert.Equal(450.0, (double)Nodes(added["tree"]).Single(n => (string)n["id"] == "12")["levelOffsetMm"]);
        }

        [Fact]
        public void Journal_EditsThatKeepTheirBranchGetFreshLevelMetricsBesideOnesThatMove()
        {
            Open();
            Tree();
            _host.Ui(() =>
            {
                ((Renga.ModelObject)Object(10)).LevelId = 2;
                // The column stays on level 2 and only its offset changes, to 900.
                Object(12).GetParameters().Get(new Guid(VerticalOffset)).SetDoubleValue(900);
            });
            lock (Posted) _mark = Posted.Count;
            // Both objects are named as edited by their unique ids.
            var edited = new[] { Object(10).UniqueId.ToString(), ColumnUid.ToString() };
            _host.Broker.Publish(new Message("renga/event/navigator/journalRawDelta", JsonConvert.SerializeObject(new { editedUniqueIds = edited })));
            // The column is answered with its fresh offset of 900.
            Assert.Equal(900.0, (double)Wait("TreeLevelMetrics")["changes"].Single(c => (int)c["id"] == 12)["levelOffsetMm"]);
        }

        // ---------------- rules the jobs rest on ----------------

        [Fact]
        public void TemplateRules_BadBodiesAndTheLastTemplateAreRefused()
        {
            Open();
            Tree();
            // Eleven properties, one more than the ten the reply names.
            var deep = Enumerable.Range(1, 11).Select(i => "П" + i).ToArray();
            Assert.Contains("10", (string)Send("SaveGroupingTemplate", new { isDrawingMode = false, template = new { groupByProperties = deep } }, "GroupingTemplateError")["message"]);
            // A non-boolean groupByLevel is refused, and the message names the field.
            Assert.Contains("groupByLevel", (string)Send("SaveGroupingTemplate", new { isDrawingMode = false, template = new { groupByLevel = "да" } }, "GroupingTemplateError")["message"]);
            // "levels" is the only local template here, so it cannot be deleted.
            Assert.Equal("Последний шаблон удалить нельзя", (string)Send("DeleteGroupingTemplate", new { id = "levels", isDrawingMode = false }, "GroupingTemplateError")["message"]);
            // A move from "org" is refused, and the message text contains "личного".
            Assert.Contains("личного", (string)Send("MoveCloudGroupingTemplate", new { id = Guid.NewGuid(), fromScope = "org", toScope = "community" }, "GroupingTemplateError")["message"]);
        }

        [Fact]
        public void BranchRules_UnknownBranchesAndEmptyListsOnlyWarn()
        {
            Open();
            Tree();
            // An unknown level id is answered with a warning and changes nothing.
            Assert.Equal("warning", (string)Send("SetLevelVisibility", new { levelId = "level-unknown", visible = false }, "Status")["messageType"]);
            // An empty id list also gives only a warning.
            Assert.Equal("warning", (string)Send("DeleteObjects", new { objectIds = new int[0] }, "Status")["messageType"]);
            Assert.True(View().IsObjectVisible(10));
            Assert.NotNull(Object(10));
        }

        [Fact]
        public void Pinning_AHostFailureComesBackAsAnErrorStatus()
        {
            Open();
            Tree();
            // Set before closing, because the window's "Project closed" Status has no Send to set
            // the mark.
            lock (Posted) _mark = Posted.Count;
            _host.Ui(() => _host.App.CloseProject(true));
            StartHost.WaitFor(() => (string)Reply("Status")?["message"] == "Project closed");
            // With no open project, pinning comes back as an error Status with the text "Проект не
            // открыт".
            var status = Send("SetObjectPinned", new { objectId = 10, pinned = true }, "Status");
            Assert.Equal("error", (string)status["messageType"]);
            Assert.Equal("Проект не открыт", (string)status["message"]);
        }
    }
}
