/*
 * Drives the TEP manager window end to end through its page message protocol. The constructor
 * writes tep.json with six rooms in two groups and one cube element, then opens it. If the window
 * is not open yet, it is opened from its tool-menu row. The constructor also wraps the WebView2
 * core's private _log delegate, so each line the host posts to the page also lands in a list kept
 * per core in the static Posted. Send sets _logMark to that list's length, injects a JSON message
 * through the webView2 control, and polls with Wait until Reply finds the named reply after the
 * mark; Error, Settings and the tests build on it. Results are checked in the reply data and in
 * the host project through Property, Select and Selected, and Dispose reopens the host's own
 * project.
 */
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StartTests;
using Xunit;

namespace TepManagerTests
{
    /// <summary>
    /// The TEP manager (013) as InitApp loads it in the host example: its tool-menu row opens the
    /// window, page messages go in through the browser stand-in, replies are read from its log and
    /// results from the project in the host stand-in
    /// </summary>
    [Collection("Start")]
    public class TepManagerTests : IDisposable
    {
        /// <summary>
        /// Property ids shared by the seed project, the page messages and the Property reads. Each
        /// room carries the ten from Filter to FloorNumber. The cube carries LevelLiving and
        /// LevelTotal as properties and StyleParameter as a parameter.
        /// </summary>
        internal const string Filter = "905d0a4f-1e57-4c8f-a276-4b1bf18e6388";
        internal const string StyleParameter = "3b962fce-2ad8-4c53-a077-c84439463ffd";
        internal const string FloorNumber = "6f1a2b3c-4d5e-4f60-8a7b-9c0d1e2f3a4b";
        internal const string Group = "a0971aee-1482-4858-a81b-21d6dc7a5bd2";
        internal const string LivingArea = "160273c6-f46a-4a33-bb4b-f41f00303c87";
        internal const string FullArea = "a76e03cc-8a35-4fc4-a0c9-89dede878355";
        internal const string TotalArea = "75f34760-e21f-4394-804f-50d72c026cff";
        internal const string WriteLiving = "c3714967-89b3-4623-a0c3-347e610148be";
        internal const string WriteTotal = "d4327e0c-d3c2-4df5-8a31-8153f2cbb269";
        internal const string Usage = "36b7de87-3136-4de2-91c3-831de3c9c270";
        internal const string ApartmentType = "3d0e310b-a683-4add-8570-13472a4beb88";
        internal const string LevelLiving = "92e93e9b-7d95-4237-8025-82b85bde5be9";
        internal const string LevelTotal = "b7226403-bec8-4c9e-ae9b-0e6afcf38977";
        private readonly StartHost _host;
        /// <summary>
        /// Index into _posted where the current wait begins. Send resets it, and so do tests before
        /// raising an event, so Reply and Replies see only the lines posted after that point.
        /// </summary>
        private int _logMark;

        public TepManagerTests(StartHost host)
        {
            _host = host;
            // The tool's seed files, beside the Velveren.dll this process uses (the seed location)
            var seedDir = Path.Combine(Path.GetDirectoryName(typeof(Velveren.Common.PluginPaths).Assembly.Location), "tools", "TepManager");
            // The folder may not exist on a first run, and File.Copy below needs it.
            Directory.CreateDirectory(seedDir);
            // Every *.json seed from the plugin's own tool folder is copied with overwrite,
            // replacing any copy already there.
            foreach (var seed in Directory.GetFiles(Path.Combine(StartHost.PluginDir, "tools", "TepManager"), "*.json"))
                File.Copy(seed, Path.Combine(seedDir, Path.GetFileName(seed)), true);
            var path = Path.Combine(VelverenTests.TestProject.Dir, "tep.json");
            // Worked numbers the tests rely on. Group "1" (rooms 20, 21, 22) totals 20 + 15 + 5.5
            // = 40.5, group "2" (rooms 23, 24, 25) totals 20 + 18 + 12 = 50, and all six total
            // 90.5. Living area counts only rooms named "Жилая комната", so group 2 has 20 + 18 =
            // 38. Every room sits on level 1 although the two groups lie in rows at y 0 and y
            // 6000. Cube 30 points its style parameter at element style 1.
            File.WriteAllText(path, JsonConvert.SerializeObject(new
            {
                levels = new[] { new { id = 1, name = "Этаж 1", elevation = 0 }, new { id = 2, name = "Этаж 2", elevation = 3000 } },
                styles = new { ElementStyles = new[] { new { id = 1, name = "Этаж квартиры" } } },
                objects = new object[]
                {
                    Room(20, "Жилая комната", "1", 0, 0, 20), Room(21, "Кухня", "1", 4000, 0, 15), Room(22, "Балкон", "1", 7000, 0, 5.5),
                    Room(23, "Жилая комната", "2", 0, 6000, 20), Room(24, "Жилая комната", "2", 4000, 6000, 18), Room(25, "Кухня", "2", 8000, 6000, 12),
                    new { id = 30, type = "Element", name = "Куб", levelId = 1, placement = new[] { 0, 0, 0 }, box = new[] { 50, 50, 50 },
                          parameters = new[] { new { guid = StyleParameter, name = "Style", type = "Int", value = 1 } },
                          properties = new[] { Prop(LevelLiving, "Area", null), Prop(LevelTotal, "Area", null) } },
                },
            }));
            // An already open window belongs to an earlier test instance of this class.
            if (Form() != null)
            {
                // The open window reloads on the project events (the previous project's too),
                // which come through the broker after the opening
                lock (Posted.Values.Single()) _logMark = Posted.Values.Single().Count;
                // Wait and Replies read _posted, so it has to be set before the wait below.
                _posted = Posted.Values.Single();
                _host.Ui(() => _host.App.OpenProject(path));
                Wait(() => Replies("SFG.InitialData").Any(d => (int?)d["roomsCount"] == 6), 15000);
            }
            else
                _host.Ui(() => _host.App.OpenProject(path));
            if (Form() == null)
                _host.PressToolMenuRow("Менеджер ТЭП");
            // The wait covers both the form appearing and its WebView2 core being ready, since the
            // hook and every SendFromPage need the core.
            StartHost.WaitFor(() => Form() != null && _host.Ui(() => Form().ActiveCoreWebView2 != null));
            // What the host posts to the page, line by line (the control's log box keeps only its
            // first 32767 characters)
            var core = _host.Ui(() => Form().ActiveCoreWebView2);
            var field = core.GetType().GetField("_log", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Only the first instance to meet a given core wraps its delegate. Later instances
            // reuse the list stored under that core, so no line is recorded twice, while a newly
            // created core gets a fresh list.
            if (!Posted.TryGetValue(core, out _posted))
            {
                var log = (Action<string>)field.GetValue(core);
                var lines = _posted = Posted[core] = new List<string>();
                // The list is locked here and in every read because lines can arrive while a test
                // is scanning it. The original delegate is still called, so the control's log box
                // keeps filling.
                field.SetValue(core, (Action<string>)(line => { lock (lines) lines.Add(line); log(line); }));
            }
            // Each test starts from the seed settings, with no presets
            foreach (var preset in Send("SFG.GetPresets", new { }, "SFG.PresetsList")["presets"])
                Send("SFG.DeletePreset", new { presetId = (string)preset["id"] }, "SFG.PresetDeleted");
            // Clearing the selected preset means no test starts with one applied.
            Send("SFG.SaveSettings", new { selectedPresetId = "", presetScope = "local" }, "JobDone");
            // The reset is awaited by its InitialData here, while the presets test awaits the
            // UserConfigReset reply to the same message.
            Send("SFG.ResetUserConfig", new { }, "SFG.InitialData");
        }

        /// <summary>
        /// Static and keyed by the core object, so the hook and its lines outlive each test
        /// instance for as long as that core lives.
        /// </summary>
        private static readonly Dictionary<object, List<string>> Posted = new Dictionary<object, List<string>>();
        private readonly List<string> _posted;

        /// <summary>
        /// Puts the host back on its own project, so later tests do not start on tep.json or
        /// tep-other.json.
        /// </summary>
        public void Dispose() => _host.Ui(() => _host.App.OpenProject(_host.ProjectPath));

        /// <summary>
        /// The name is the id's first eight characters, which the preset test expects to see again
        /// on a property it creates in another project.
        /// </summary>
        private static object Prop(string guid, string type, object value) => new { guid, name = guid.Substring(0, 8), type, value };

        /// <summary>
        /// Every room has the same 3000 × 5000 × 3000 box on level 1. Living area equals the room's
        /// area only for "Жилая комната" and is 0 otherwise. The written totals, usage, apartment
        /// type and floor number start null for the tool to fill.
        /// </summary>
        private static object Room(int id, string name, string group, int x, int y, double area) => new
        {
            id, type = "Room", name, levelId = 1, placement = new[] { x, y, 0 }, box = new[] { 3000, 5000, 3000 },
            properties = new[]
            {
                Prop(Filter, "String", "Квартира"), Prop(Group, "String", group), Prop(LivingArea, "Area", name == "Жилая комната" ? area : 0), Prop(FullArea, "Area", area),
                Prop(TotalArea, "Area", area), Prop(WriteLiving, "Area", null), Prop(WriteTotal, "Area", null),
                Prop(Usage, "String", null), Prop(ApartmentType, "String", null), Prop(FloorNumber, "String", null),
            },
        };

        /// <summary>
        /// Matched by type name, and "as" gives null for any other form class, which callers treat
        /// as "no window".
        /// </summary>
        private Velveren.Common.WebForm Form() => _host.Ui(() => Application.OpenForms.Cast<Form>()
            .FirstOrDefault(f => f.GetType().Name == "TepManagerWeb") as Velveren.Common.WebForm);


        /// <summary>
        /// Sends the page's message and waits for the reply (the first message of that name after
        /// it) and the JobDone that ends the job; returns the reply's Data
        /// </summary>
        private JToken Send(string name, object data, string reply, int ms = 10000)
        {
            // The mark is taken before sending, so a reply that arrives at once still lies after
            // it.
            lock (_posted) _logMark = _posted.Count;
            var json = JsonConvert.SerializeObject(new { Name = name, Data = data });
            // The message enters through the private webView2 field on the UI thread, as if the
            // page had posted it.
            _host.Ui(() => ((Microsoft.Web.WebView2.WinForms.WebView2)StartHost.Field(Form(), "webView2")).SendFromPage(json));
            JToken found = null;
            // The assignment inside the condition keeps the token from the successful check. Wait
            // throws on timeout, so the returned token is never null.
            Wait(() => (found = Reply(reply)) != null, ms);
            return found;
        }

        /// <summary>
        /// Waits for the condition; on a timeout the messages posted since the last Send are shown
        /// </summary>
        private void Wait(Func<bool> condition, int ms = 5000)
        {
            try { StartHost.WaitFor(condition, ms); }
            catch (Exception ex)
            {
                // The message lists every line posted since the mark, under the lock, so a timeout
                // shows what the page got instead of the awaited reply.
                lock (_posted) throw new Exception(ex.Message + ": " + string.Join(Environment.NewLine, _posted.Skip(_logMark)), ex);
            }
        }

        /// <summary>
        /// Data of the first message of that name posted since the last Send
        /// </summary>
        private JToken Reply(string name) => Replies(name).FirstOrDefault();

        private List<JToken> Replies(string name)
        {
            List<string> lines;
            // Only the copy is taken under the lock, leaving the hook free while the lines are
            // parsed.
            lock (_posted) lines = _posted.Skip(_logMark).ToList();
            // Log lines without the "message: " prefix are skipped. The rest parse as objects with
            // Name and Data, and each match yields its Data in posting order.
            return lines.Where(l => l.StartsWith("message: ")).Select(l => JObject.Parse(l.Substring("message: ".Length)))
                .Where(m => (string)m["Name"] == name).Select(m => m["Data"]).ToList();
        }

        /// <summary>
        /// Reads through the host's model, so callers wrap it in _host.Ui.
        /// </summary>
        private Renga.IProperty Property(int objectId, string guid) =>
            _host.App.Project.Model.GetObjects().GetById(objectId).GetProperties().GetS(guid);

        /// <summary>
        /// A fresh copy of the tool's current settings, which most messages extend through With.
        /// </summary>
        private JObject Settings() => (JObject)Send("SFG.GetInitialData", new { }, "SFG.InitialData")["settings"];

        private static JObject With(JObject settings, object more)
        {
            // The clone leaves the caller's settings untouched, so a test can reuse one settings
            // object across several sends. Merge then adds or replaces the keys given in "more".
            var o = (JObject)settings.DeepClone();
            o.Merge(JObject.FromObject(more));
            return o;
        }

        /// <summary>
        /// Called with no ids, it clears the selection.
        /// </summary>
        private void Select(params int[] ids) => _host.Ui(() => _host.App.Selection.SetSelectedObjects(ids));

        /// <summary>
        /// Sorting lets tests compare with SequenceEqual whatever order the host reports.
        /// </summary>
        private int[] Selected() => _host.Ui(() => _host.App.Selection.GetSelectedObjects().Cast<int>().OrderBy(i => i).ToArray());

        private string Error(string name, object data)
        {
            // A refused job still ends with JobDone.
            Send(name, data, "JobDone");
            // The refusal may arrive as SFG.Error or as a Toast; the wait covers the case where
            // neither has been seen yet.
            Wait(() => Reply("SFG.Error") != null || Reply("Toast") != null);
            // SFG.Error's message wins. Otherwise the Toast's Messages are joined with spaces.
            return (string)Reply("SFG.Error")?["message"] ?? string.Join(" ", Reply("Toast")["Messages"]);
        }

        [Fact]
        public void GetInitialData_AnswersRoomsPropertiesCubesAndHealth()
        {
            var data = Send("SFG.GetInitialData", new { }, "SFG.InitialData");
            // The six rooms and the single cube carrying element style 1 come from the seed
            // project.
            Assert.Equal(6, (int)data["roomsCount"]);
            Assert.True((bool)data["cubeStyleExists"]);
            Assert.Equal(1, (int)data["floorHostCount"]);
            Assert.Contains(data["roomProperties"], p => (string)p["Id"] == Group);
            Assert.Equal("ok", (string)data["propertyHealth"]["items"].Single(i => (string)i["fieldKey"] == "group")["status"]);
        }

        [Fact]
        public void CalculateGroups_GroupsTheRoomsSumsAreasAndMarksStaleValues()
        {
            // Group keys are the rooms' Group values. Group 2 sums 20 + 18 + 12 = 50 in total and
            // 20 + 18 = 38 living from its two "Жилая комната" rooms. Its apartment type is stale
            // because the seed leaves ApartmentType null.
            var groups = Send("SFG.CalculateGroups", Settings(), "SFG.GroupsResult")["groups"];
            Assert.Equal(new[] { "1", "2" }, groups.Select(g => (string)g["GroupKey"]).OrderBy(k => k));
            var two = groups.Single(g => (string)g["GroupKey"] == "2");
            Assert.Equal(50.0, (double)two["SumTotalArea"], 3);
            Assert.Equal(38.0, (double)two["SumLivingArea"], 3);
            Assert.Equal(2, (int)two["ResidentialRoomCount"]);
            Assert.Equal("2", (string)two["CalculatedApartmentType"]);
            Assert.True((bool)two["ApartmentTypeStale"]);
        }

        [Fact]
        public void WriteGroupSums_WritesSumsUsageAndApartmentTypeToTheRooms()
        {
            var s = Settings();
            var groups = Send("SFG.CalculateGroups", s, "SFG.GroupsResult")["groups"];
            // The calculated groups travel back inside the settings under Groups.
            var result = Send("SFG.WriteGroupSums", With(s, new { Groups = groups }), "SFG.WriteResult");
            // Six rooms in two groups, each room written once.
            Assert.Equal(6, (int)result["successCount"]);
            _host.Ui(() =>
            {
                // Room 24 receives its group's total of 50. Living room 24 is marked "Жилое" and
                // kitchen 25 "Нежилое", and every room gets its group's apartment type.
                Assert.Equal(50.0, Property(24, WriteTotal).GetAreaValue(Renga.AreaUnit.AreaUnit_Meters2), 3);
                Assert.Equal("Жилое", Property(24, Usage).GetStringValue());
                Assert.Equal("Нежилое", Property(25, Usage).GetStringValue());
                Assert.Equal("2", Property(25, ApartmentType).GetStringValue());
            });
            // Recalculating after the write reads the written values back, so nothing is stale any
            // more.
            var again = Send("SFG.CalculateGroups", s, "SFG.GroupsResult")["groups"].Single(g => (string)g["GroupKey"] == "2");
            Assert.False((bool)again["WrittenAreasStale"]);
            Assert.False((bool)again["ApartmentTypeStale"]);
        }

        [Fact]
        public void WriteGroupSums_WithoutCalculatedGroupsIsRefused()
        {
            // Settings alone carry no Groups, so the write is refused.
            Assert.Equal("Нет данных для записи. Сначала выполните расчет.", Error("SFG.WriteGroupSums", Settings()));
        }

        [Fact]
        public void LevelTotals_AreWrittenToTheSelectedObjectOrTheCube()
        {
            var s = Settings();
            var groups = (JArray)Send("SFG.CalculateGroups", s, "SFG.GroupsResult")["groups"];
            Select(30);
            // The summed totals give 40.5 + 50 = 90.5 in total, the value LevelTotal then reads on
            // cube 30.
            Send("SFG.WriteLevelTotalsToSelection", With(s, new { TargetObjectId = 30, SumLivingArea = groups.Sum(g => (double)g["SumLivingArea"]),
                SumFullArea = groups.Sum(g => (double)g["SumFullArea"]), SumTotalArea = groups.Sum(g => (double)g["SumTotalArea"]) }), "SFG.WriteResult");
            _host.Ui(() => Assert.Equal(90.5, Property(30, LevelTotal).GetAreaValue(Renga.AreaUnit.AreaUnit_Meters2), 3));

            // Writing only group 1 replaces the earlier total with 40.5.
            Send("SFG.WriteSelectedGroupsToSelection", With(s, new { TargetObjectId = 30, SelectedGroups = new JArray(groups.Where(g => (string)g["GroupKey"] == "1")) }), "SFG.WriteResult");
            _host.Ui(() => Assert.Equal(40.5, Property(30, LevelTotal).GetAreaValue(Renga.AreaUnit.AreaUnit_Meters2), 3));

            // With nothing selected, the cube write has to go by CubeObjectId; its SumTotalArea of
            // 3.0 lands in LevelTotal.
            Select();
            Send("SFG.WriteCubeLevelTotals", With(s, new { CubeObjectId = 30, SumLivingArea = 1.0, SumFullArea = 2.0, SumTotalArea = 3.0 }), "SFG.WriteResult");
            _host.Ui(() => Assert.Equal(3.0, Property(30, LevelTotal).GetAreaValue(Renga.AreaUnit.AreaUnit_Meters2), 3));
        }

        [Fact]
        public void LevelTotals_RefuseAWrongSelection()
        {
            var s = Settings();
            // Two objects are selected although only one target is named.
            Select(20, 30);
            Assert.NotNull(Error("SFG.WriteLevelTotalsToSelection", With(s, new { TargetObjectId = 30, SumTotalArea = 1.0 })));
            // The single selection is room 20, not target 30.
            Select(20);
            Assert.NotNull(Error("SFG.WriteLevelTotalsToSelection", With(s, new { TargetObjectId = 30, SumTotalArea = 1.0 })));
            // The seed's null LevelTotal reads as 0, so neither refused write reached the cube.
            _host.Ui(() => Assert.Equal(0.0, Property(30, LevelTotal).GetAreaValue(Renga.AreaUnit.AreaUnit_Meters2)));
        }

        [Fact]
        public void Selection_SelectsInTheHostAndTheWatchAnswersTheContext()
        {
            Select();
            // The rooms are added to an empty selection.
            Send("SFG.SelectGroupRooms", new { roomIds = new[] { 23, 24 } }, "JobDone");
            Wait(() => Selected().SequenceEqual(new[] { 23, 24 }));
            Send("SFG.SelectRoom", new { roomId = 25 }, "JobDone");
            Wait(() => Selected().SequenceEqual(new[] { 23, 24, 25 }));
            // A second click on a selected room deselects it
            Send("SFG.SelectRoom", new { roomId = 25 }, "JobDone");
            Wait(() => Selected().SequenceEqual(new[] { 23, 24 }));
            Send("SFG.SelectCube", new { objectId = 30 }, "JobDone");
            Wait(() => Selected().SequenceEqual(new[] { 30 }));

            // The mark is reset after the watch's own first context, so the context read below
            // comes from Select(20).
            Send("SFG.StartSelectionWatch", new { }, "SFG.SelectionContext");
            _logMark = _posted.Count;
            Select(20);
            JToken context = null;
            Wait(() => (context = Reply("SFG.SelectionContext")) != null);
            Assert.Equal(20, (int)context["objectId"]);
            Send("SFG.StopSelectionWatch", new { }, "JobDone");
        }

        [Fact]
        public void CubeStyle_IsRememberedAndCreatedOnceFromTheStepFile()
        {
            Select();
            // With nothing selected, remembering is refused with this hint.
            Assert.Equal("Выделите объект в модели, который будет использоваться как куб этажа.", Error("SFG.RememberCubeStyle", new { }));
            Select(30);
            // Cube 30 is the one object reported as floor host.
            Assert.Equal(1, (int)Send("SFG.RememberCubeStyle", new { }, "SFG.CubeStyleRemembered")["floorHostCount"]);
            var created = Send("SFG.CreateCubeElementStyle", new { CubeObjectType = "element", CubeStyleName = "Куб ТЭП" }, "SFG.CubeElementStyleCreated");
            Assert.True((bool)created["cubeStyleCreated"]);
            var styles = _host.Ui(() => ((Renga.IProject)_host.App.Project).ElementStyles);
            // The new style takes id 2, after the seed's element style 1.
            var style = _host.Ui(() => styles.GetById(2));
            Assert.Equal("Куб ТЭП", _host.Ui(() => style.Name));
            // The same name in other letter case creates nothing, so the existing style is matched
            // without regard to case.
            Assert.False((bool)Send("SFG.CreateCubeElementStyle", new { CubeObjectType = "element", CubeStyleName = "куб тэп" }, "SFG.CubeElementStyleCreated")["cubeStyleCreated"]);
        }

        [Fact]
        public void LevelPlan_PathIsRememberedAndNumbersAreWrittenToTheRooms()
        {
            var s = Settings();
            Select(20);
            // Selecting room 20 selects its level, 1; both groups lie on it, hence two matches and
            // two path points.
            var plan = Send("SFG.GetLevelPlan", s, "SFG.LevelPlan");
            Assert.Equal(1, (int)plan["levelId"]);
            Assert.Equal(2, (int)plan["matchedCount"]);
            Assert.Equal(2, Send("SFG.PreviewGroupNumbers", s, "SFG.LevelPlan")["path"]["points"].Count());

            Assert.True((bool)Send("SFG.RememberGroupPath", s, "SFG.LevelPlan")["path"]["stored"]);
            // Placement plus half the box, averaged per group, gives these points: group 1 at
            // ((1500 + 5500 + 8500) / 3, 2500) ≈ (5167, 2500) and group 2 at ((1500 + 5500 + 9500)
            // / 3, 8500) = (5500, 8500). The path is read back from object 1, the id the seed
            // gives "Этаж 1".
            Assert.StartsWith("{\"v\":2,\"r\":0,\"max\":2,\"p\":[[5167,2500],[5500,8500]]", _host.Ui(() => Property(1, "7d2a1c8e-4b59-4f6e-a3c1-9e8b7d5f2a14").GetStringValue()));

            Send("SFG.WriteGroupNumbers", With(s, new { FloorNumberPropertyId = FloorNumber }), "SFG.LevelPlan");
            // Rooms are numbered by their group's place on the stored path: group 1 first, group 2
            // second.
            _host.Ui(() => Assert.Equal(new[] { "1", "1", "1", "2", "2", "2" }, new[] { 20, 21, 22, 23, 24, 25 }.Select(id => Property(id, FloorNumber).GetStringValue())));

            Send("SFG.StampFilterValue", With(s, new { roomId = 21, value = "Офис" }), "JobDone");
            // Only JobDone is awaited, so the test polls until the new filter value shows on room
            // 21.
            Wait(() => _host.Ui(() => Property(21, Filter).GetStringValue()) == "Офис");
        }

        [Fact]
        public void LevelPlan_WithoutALevelSelectedAsksForOne()
        {
            Select();
            // With nothing selected, the plan carries only this hint.
            Assert.Equal("Выделите уровень (или помещение уровня) в модели Renga", (string)Send("SFG.GetLevelPlan", Settings(), "SFG.LevelPlan")["hint"]);
        }

        [Fact]
        public void LocalPresets_SaveListApplyExportImportDeleteAndReset()
        {
            var s = Settings();
            // FilterValue is saved with the preset and comes back when it is applied.
            var saved = Send("SFG.SavePreset", With(s, new { name = "Дом", FilterValue = "Кв" }), "SFG.PresetSaved")["preset"];
            var id = (string)saved["id"];
            Assert.Contains(Send("SFG.GetPresets", new { }, "SFG.PresetsList")["presets"], p => (string)p["id"] == id);
            Assert.Equal("Кв", (string)Send("SFG.ApplyPreset", new { presetId = id }, "SFG.PresetApplied")["settings"]["FilterValue"]);
            Send("SFG.SaveSettings", new { selectedPresetId = id, presetScope = "local" }, "JobDone");
            // The selected preset id persists in the saved settings and returns in InitialData.
            Assert.Equal(id, (string)Send("SFG.GetInitialData", new { }, "SFG.InitialData")["selectedPresetId"]);

            var exported = Send("SFG.ExportPreset", new { presetId = id }, "SFG.PresetExported");
            Assert.EndsWith(".json", (string)exported["fileName"]);
            // Importing the exported JSON adds a second preset, so two names start with "Дом".
            var imported = Send("SFG.ImportPreset", new { json = (string)exported["json"] }, "SFG.PresetImported");
            Assert.Equal(2, Send("SFG.GetPresets", new { }, "SFG.PresetsList")["presets"].Count(p => ((string)p["name"]).StartsWith("Дом")));

            Send("SFG.DeletePreset", new { presetId = id }, "SFG.PresetDeleted");
            // Deleting the original leaves the imported copy behind.
            Assert.DoesNotContain(Send("SFG.GetPresets", new { }, "SFG.PresetsList")["presets"], p => (string)p["id"] == id);
            Assert.True((bool)Send("SFG.ResetUserConfig", new { }, "SFG.UserConfigReset")["ok"]);
        }

        [Fact]
        public void LocalPresets_KeepATabAsTheCsvDelimiter()
        {
            // A tab delimiter survives saving and applying the preset.
            var id = (string)Send("SFG.SavePreset", With(Settings(), new { name = "Таб", ExportCsvDelimiter = "\t", ExportDecimalSeparator = "." }), "SFG.PresetSaved")["preset"]["id"];
            Assert.Equal("\t", (string)Send("SFG.ApplyPreset", new { presetId = id }, "SFG.PresetApplied")["settings"]["ExportCsvDelimiter"]);
        }

        [Fact]
        public void ImportPreset_RejectsWhatIsNoPreset()
        {
            // A JSON object without a preset's fields is refused, and so is applying an id that
            // matches no preset.
            Assert.NotNull(Error("SFG.ImportPreset", new { json = "{\"nothing\":1}" }));
            Assert.NotNull(Error("SFG.ApplyPreset", new { presetId = Guid.NewGuid().ToString() }));
        }

        [Fact]
        public void PresetProperties_SavedInTheProjectAreCreatedInAProjectWithoutThem()
        {
            // The preset saved here carries the definitions of the properties its settings name;
            // the other project has a room and none of them
            var id = (string)Send("SFG.SavePreset", With(Settings(), new { name = "Новые свойства" }), "SFG.PresetSaved")["preset"]["id"];
            // A one-room project with no properties and no styles.
            var other = Path.Combine(VelverenTests.TestProject.Dir, "tep-other.json");
            File.WriteAllText(other, JsonConvert.SerializeObject(new { levels = new[] { new { id = 1, name = "Этаж 1", elevation = 0 } },
                objects = new[] { new { id = 20, type = "Room", name = "Кухня", levelId = 1, placement = new[] { 0, 0, 0 }, box = new[] { 3000, 5000, 3000 } } } }));
            _host.Ui(() => _host.App.OpenProject(other));
            // Usage is missing here but creatable from the definition saved with the preset.
            var item = Send("SFG.ValidatePresetProperties", new { presetId = id }, "SFG.PresetPropertyHealth")["items"].First(i => (string)i["id"] == Usage);
            Assert.True((bool)item["canCreate"]);
            Send("SFG.CreateMissingPresetProperties", new { presetId = id }, "SFG.PropertiesProvisioned");
            var pm = _host.Ui(() => _host.App.Project.PropertyManager);
            // The created property takes the name Prop gave it in tep.json, its id's first eight
            // characters, and is assigned to rooms.
            Assert.Equal(Usage.Substring(0, 8), _host.Ui(() => pm.GetPropertyNameS(Usage)));
            Assert.True(_host.Ui(() => pm.IsPropertyAssignedToTypeS(Usage, Renga.ObjectTypes.Room.ToString())));
            Assert.Equal("ok", (string)Send("SFG.ValidatePresetProperties", new { presetId = id }, "SFG.PresetPropertyHealth")["items"].First(i => (string)i["id"] == Usage)["status"]);
        }

        [Fact]
        public void CloudPresets_PushListPullPromoteApplyAndDelete()
        {
            // Before login the session reports logged out and any cloud listing is refused.
            Assert.False((bool)Send("SFG.GetZigguratSession", new { }, "SFG.ZigguratSession")["loggedIn"]);
            Assert.NotNull(Error("SFG.ListCloudPresets", new { scope = "personal" }));
            Velveren.Common.ZigguratDesktopSession.Instance.LoginWithBrowserAsync().Wait();
            // Logout sits in finally so a failing step does not leave the session logged in for
            // later tests.
            try
            {
                Assert.True((bool)Send("SFG.GetZigguratSession", new { }, "SFG.ZigguratSession")["loggedIn"]);
                var s = Settings();
                // A unique name, so Single finds exactly this run's preset among the cloud list.
                var name = "Облако " + Guid.NewGuid().ToString("N");
                var id = (string)Send("SFG.SavePreset", With(s, new { name, FilterValue = "Обл" }), "SFG.PresetSaved")["preset"]["id"];
                var pushed = Send("SFG.PushPresetToCloud", new { presetId = id, scope = "personal" }, "SFG.CloudPresetPushed");
                var list = Send("SFG.ListCloudPresets", new { scope = "personal" }, "SFG.CloudPresetsList");
                var profileId = (string)list["presets"].Single(p => (string)p["name"] == name)["id"];
                Assert.Equal("Обл", (string)Send("SFG.ApplyCloudPreset", new { profileId, scope = "personal" }, "SFG.PresetApplied")["settings"]["FilterValue"]);
                // removeFromCloud takes the preset off the personal list.
                Send("SFG.PullCloudPreset", new { profileId, scope = "personal", removeFromCloud = true }, "SFG.CloudPresetPulled");
                Assert.DoesNotContain(Send("SFG.ListCloudPresets", new { scope = "personal" }, "SFG.CloudPresetsList")["presets"], p => (string)p["id"] == profileId);
                // Saving with a personal scope puts the preset straight into the cloud list, as
                // the lookup by name below shows.
                Send("SFG.SavePreset", With(s, new { name = name + " 2", scope = "personal" }), "SFG.PresetSaved");
                var second = (string)Send("SFG.ListCloudPresets", new { scope = "personal" }, "SFG.CloudPresetsList")["presets"].Single(p => (string)p["name"] == name + " 2")["id"];
                // The promoted preset then appears in the community list.
                Send("SFG.PromoteCloudPreset", new { profileId = second, target = "community" }, "SFG.CloudPresetPromoted");
                Assert.Contains(Send("SFG.ListCloudPresets", new { scope = "community" }, "SFG.CloudPresetsList")["presets"], p => (string)p["name"] == name + " 2");
                Send("SFG.SavePreset", With(s, new { name = name + " 3", scope = "personal" }), "SFG.PresetSaved");
                second = (string)Send("SFG.ListCloudPresets", new { scope = "personal" }, "SFG.CloudPresetsList")["presets"].Single(p => (string)p["name"] == name + " 3")["id"];
                // With a personal scope, the delete removes the preset from the cloud list.
                Send("SFG.DeletePreset", new { presetId = second, scope = "personal" }, "SFG.PresetDeleted");
                Assert.DoesNotContain(Send("SFG.ListCloudPresets", new { scope = "personal" }, "SFG.CloudPresetsList")["presets"], p => (string)p["id"] == second);
            }
            finally
            {
                Velveren.Common.ZigguratDesktopSession.Instance.LogoutAsync().Wait();
            }
        }

        [Fact]
        public void CameraAndProjectEvents_ReachThePage()
        {
            // Collects requests published on this topic; the list is read under its own lock.
            var reset = _host.Listen("renga/request/view/camera_reset_world_up");
            // Marks the log before the event, so only the camera states that follow are searched.
            _logMark = _posted.Count;
            _host.Broker.Publish(new Velveren.Interface.Message("renga/event/view/camera_changed",
                "{\"IsValid\":true,\"ViewKind\":\"3d\",\"Position\":{\"X\":1,\"Y\":2,\"Z\":3},\"Target\":{\"X\":0,\"Y\":0,\"Z\":0},"
                + "\"UpVector\":{\"X\":0,\"Y\":0,\"Z\":1},\"Forward\":{\"X\":-1,\"Y\":0,\"Z\":0}}"));
            JToken camera = null;
            // the overlay tool publishes the host camera too: the page gets this state among them
            Wait(() => (camera = Replies("CameraOrientation").FirstOrDefault(c => (double)c["position"]["z"] == 3.0)) != null);
            var json = JsonConvert.SerializeObject(new { Name = "ResetCameraOrientation", Data = new { } });
            _host.Ui(() => ((Microsoft.Web.WebView2.WinForms.WebView2)StartHost.Field(Form(), "webView2")).SendFromPage(json));
            // Exactly one reset request must follow the page's message.
            Wait(() => { lock (reset) return reset.Count == 1; });

            // A new mark, so only the close and reopen messages are read.
            _logMark = _posted.Count;
            _host.Ui(() => _host.App.CloseProject(true));
            Wait(() => Reply("SFG.ProjectClosed") != null);
            _host.Ui(() => _host.App.OpenProject(Path.Combine(VelverenTests.TestProject.Dir, "tep.json")));
            Wait(() => Reply("SFG.ProjectOpening") != null && Reply("SFG.InitialData") != null);
            // The reopened project again shows its six rooms.
            Assert.Equal(6, (int)Reply("SFG.InitialData")["roomsCount"]);
        }
    }
}
