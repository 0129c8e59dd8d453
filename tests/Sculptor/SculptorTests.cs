/*
 * Drives the floor tools of the Sculptor window end to end. The constructor writes a small project
 * (a room, floors, cut lines and an opening) and opens it in the host. Open selects objects and
 * shows the window. Send injects a page message and waits for the named reply plus JobDone among
 * the lines posted after a mark. The tests then read the model through Objects and Outline. Tests
 * that watch selection-driven updates reset _mark themselves before changing the selection, so
 * Reply sees only the states that follow.
 */
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StartTests;
using Xunit;

namespace SculptorTests
{
    /// <summary>
    /// The Sculptor (012) as InitApp loads it in the host example, on the Generator library: its
    /// tool-menu row opens the window; page messages go in through the browser stand-in, replies
    /// are read from what it posts and results from the project in the host stand-in
    /// </summary>
    [Collection("Start")]
    public class SculptorTests : IDisposable
    {
        /// <summary>
        /// Parameter ids written into the project JSON and read back from created floors; the
        /// values are used only as keys.
        /// </summary>
        internal static readonly Guid Thickness = new Guid("f2712442-b9df-44fe-ac7b-c3524342c804");
        private static readonly Guid VerticalOffset = new Guid("337fd89b-763e-46dc-b1a9-7aecb253adbf");
        private static readonly Guid RoundingRadius = new Guid("3b97850d-d3ea-4a2d-91ff-0bc572d8795d");
        private readonly StartHost _host;
        private readonly string _path;
        /// <summary>
        /// Static, so one list collects every posted line across tests and windows; it is locked on
        /// each access because lines can be added off the test thread.
        /// </summary>
        private static readonly List<string> Posted = new List<string>();
        /// <summary>
        /// Index into Posted where the current exchange begins; Reply ignores everything before it.
        /// </summary>
        private int _mark;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from a freshly written
        /// and opened project.
        /// </summary>
        public SculptorTests(StartHost host)
        {
            _host = host;
            _path = Path.Combine(VelverenTests.TestProject.Dir, "sculptor.json");
            File.WriteAllText(_path, JsonConvert.SerializeObject(new
            {
                levels = new[] { new { id = 1, name = "Этаж 1", elevation = 0 } },
                materials = new[] { new { id = 1, name = "Бетон", color = new[] { 128, 128, 128, 255 } } },
                layeredMaterials = new[] { new { id = 1, name = "Пол 200", group = "Floor", baseLayerIndex = 0, layers = new[] { new { materialId = 1, thickness = 200 } } } },
                objects = new object[]
                {
                    new { id = 30, type = "Room", name = "Холл", levelId = 1, placement = new[] { 0, 0, 0 }, box = new[] { 8000, 4000, 3000 } },
                    new { id = 40, type = "Floor", name = "Перекрытие", levelId = 1, placement = new[] { 0, 0, 0 }, box = new[] { 4000, 3000, 200 },
                          parameters = new[] { new { guid = Thickness, name = "Толщина", type = "Double", value = 200 } } },
                    new { id = 41, type = "Floor", name = "Перекрытие с проемом", levelId = 1, placement = new[] { 5000, 0, 0 }, box = new[] { 2000, 2000, 200 } },
                    new { id = 43, type = "Floor", name = "Контур", levelId = 1, placement = new[] { 1000, 1000, 1000 }, box = new[] { 2000, 1000, 100 } },
                    new { id = 60, type = "Line3D", name = "Линия разреза", levelId = 1, placement = new[] { 0, 0, 0 }, axis = new[] { new[] { 2000, -500, 0 }, new[] { 2000, 3500, 0 } } },
                    // A cut across the bottom side 0.45 mm short of the corner (4000, 0), on to the top side
                    new { id = 61, type = "Line3D", name = "Линия у угла", levelId = 1, placement = new[] { 0, 0, 0 }, axis = new[] { new[] { 4999.55, -1000, 0 }, new[] { 699.55, 3300, 0 } } },
                    new { id = 42, type = "Opening", name = "Проем", levelId = 1, hostId = 41, placement = new[] { 5500, 500, 0 }, box = new[] { 500, 500, 200 } },
                },
            }));
            // Opening happens on the UI thread through _host.Ui, like every call into the host's
            // model and forms in this class.
            _host.Ui(() => _host.App.OpenProject(_path));
        }

        public void Dispose()
        {
            // The window may never have been opened, hence the null-conditional close; the host's
            // own project is then reopened so other test classes find it as before.
            _host.Ui(() => Form()?.Close());
            _host.Ui(() => _host.App.OpenProject(_host.ProjectPath));
        }

        /// <summary>Opens the test project with parameters added to floor 40 (the floors' template) and more objects</summary>
        private void OpenProjectWith(object[] floor40Parameters, params object[] more)
        {
            // Starts from the file the constructor wrote, not from the open model, so edits made
            // earlier in the test are not carried over.
            var project = JObject.Parse(File.ReadAllText(_path));
            var floor = (JObject)project["objects"].Single(o => (int)o["id"] == 40);
            // The cast assumes floor 40 already has a parameters array, which the constructor's
            // project gives it.
            foreach (var p in floor40Parameters) ((JArray)floor["parameters"]).Add(JObject.FromObject(p));
            foreach (var o in more) ((JArray)project["objects"]).Add(JObject.FromObject(o));
            // A separate file, so _path keeps the base project for the next test's constructor.
            var path = Path.Combine(VelverenTests.TestProject.Dir, "sculptor-more.json");
            File.WriteAllText(path, project.ToString());
            _host.Ui(() => _host.App.OpenProject(path));
        }

        /// <summary>
        /// Found by type name among the open forms on the UI thread; returns null while the window
        /// is not open.
        /// </summary>
        private Velveren.Common.WebForm Form() => _host.Ui(() => Application.OpenForms.Cast<Form>()
            .FirstOrDefault(f => f.GetType().Name == "SculptorWeb") as Velveren.Common.WebForm);

        /// <summary>
        /// Sets the selection first, so the window sees the chosen objects when it opens or
        /// refreshes.
        /// </summary>
        private void Open(params int[] selected)
        {
            _host.Ui(() => _host.App.Selection.SetSelectedObjects(selected));
            // The menu row is pressed only when the window is missing or hidden; pressing it on a
            // visible window is avoided.
            if (Form() == null || !_host.Ui(() => Form().Visible))
                _host.PressToolMenuRow("Скульптор");
            // Tapping needs the browser core, which exists only after the window has finished
            // initialising.
            StartHost.WaitFor(() => Form() != null && _host.Ui(() => Form().ActiveCoreWebView2 != null));
            StartHost.TapPosted(_host.Ui(() => Form().ActiveCoreWebView2), Posted);
        }

        private JToken Send(string name, object data, string reply, int ms = 15000)
        {
            // The mark is taken before sending, so replies from earlier exchanges cannot satisfy
            // this wait.
            lock (Posted) _mark = Posted.Count;
            var json = JsonConvert.SerializeObject(new { Name = name, Data = data });
            // The message goes in as if the page had posted it, through the window's private
            // webView2 field.
            _host.Ui(() => ((Microsoft.Web.WebView2.WinForms.WebView2)StartHost.Field(Form(), "webView2")).SendFromPage(json));
            JToken found = null;
            // Waits for both the requested reply and JobDone, so the job has ended before the test
            // reads the model; when reply is "JobDone" itself, its data is what is returned.
            StartHost.WaitFor(() => (found = Reply(reply)) != null && Reply("JobDone") != null, ms);
            return found;
        }

        private JToken Reply(string name)
        {
            List<string> lines;
            // Copies the tail under the lock and parses outside it, so posting is not held up
            // during parsing.
            lock (Posted) lines = Posted.Skip(_mark).ToList();
            JToken found = null;
            foreach (var line in lines.Where(l => l.StartsWith("message: ")))
            {
                var m = JObject.Parse(line.Substring("message: ".Length));
                // A later match overwrites an earlier one, so the newest reply wins; a message
                // without Data yields an empty object, not null, so waits still see it as found.
                if ((string)m["Name"] == name) found = m["Data"] ?? new JObject();
            }
            return found;
        }

        private List<Renga.IModelObject> Objects(Guid type)
        {
            var all = _host.App.Project.Model.GetObjects();
            // The model collection is indexed, so it is walked by position and filtered by object
            // type.
            return Enumerable.Range(0, all.Count).Select(all.GetByIndex).Where(o => o.ObjectType == type).ToList();
        }

        private static List<(double X, double Y)> Outline(Renga.IModelObject floor)
        {
            // Baseline taken in a coordinate system whose x axis is (1, 0), so the points come out
            // in model coordinates.
            var curve = ((Renga.IBaseline2DObject)floor.GetInterfaceByName("IBaseline2DObject")).GetBaselineInCS(new Renga.Placement2D { xAxis = new Renga.Vector2D { X = 1 } });
            var poly = (Renga.IPolyCurve2D)curve;
            // One begin point per segment; on a closed contour that is each vertex once, enough
            // for the min and max checks.
            return Enumerable.Range(0, poly.GetSegmentCount()).Select(i => poly.GetSegment(i).GetBeginPoint()).Select(p => (p.X, p.Y)).ToList();
        }

        [Fact]
        public void Setup_AnswersLevelsFontsAndMaterials()
        {
            // Opened with nothing selected; PageLoaded is the page's first message and answers the
            // general setup.
            Open();
            var setup = Send("PageLoaded", new { }, "MiscSetup");
            Assert.Equal("Этаж 1", (string)setup["levels"][0]["name"]);
            Assert.Contains("DejaVu Sans", setup["supportedFonts"].Select(f => (string)f));
            Assert.Contains("Пол 200", setup["drapeLayeredFloorMaterials"].ToString());
            // The offset state arrives in the same exchange, so it is already among the lines
            // after the mark.
            Assert.NotNull(Reply("FloorOffsetState"));
        }

        [Fact]
        public void TextFloors_PreviewCentresTheLettersOnTheRoom_AndCreateMakesTheSlabs()
        {
            Open(30);
            var text = new { surfacesType = "misc", miscSubType = "text", miscText = "IO", miscLetterHeightMm = 1000, miscThicknessMm = 50, miscLevelId = 1 };
            // Letters of height 1000 in the room's box of 8000 by 4000, so their box should centre
            // on (4000, 2000).
            var preview = Send("Preview", text, "PreviewData");
            // The letters' box is centred on the room's (8000 x 4000 from the origin)
            Assert.Equal(4000, ((double)preview["req"]["minX"] + (double)preview["req"]["maxX"]) / 2, 1);
            Assert.Equal(2000, ((double)preview["req"]["minY"] + (double)preview["req"]["maxY"]) / 2, 1);
            int before = Objects(Renga.ObjectTypes.Floor).Count;
            var toast = Send("Create", text, "Toast");
            Assert.Contains("Создано", toast.ToString());
            // Only more floors than before is checked, since the letter count need not map to a
            // fixed slab count.
            Assert.True(Objects(Renga.ObjectTypes.Floor).Count > before);
            // The hole of the "O" is cut as an opening in its slab
            Assert.Contains(Objects(Renga.ObjectTypes.Opening), o => o.Id > 60);
        }

        [Fact]
        public void Offset_MovesTheFloorContourOutward_LimitedTo600mm()
        {
            Open(40);
            Send("GetMiscSetup", new { miscSubType = "offset" }, "FloorOffsetState");
            // With live mode off, Set only stages the distance and Apply performs the move.
            Send("FloorOffsetMode", new { live = false }, "FloorOffsetState");
            // 900 asked for; the following asserts show it capped at 600, so 0..4000 becomes
            // -600..4600.
            Assert.Equal(1, (int)Send("FloorOffsetSet", new { mm = 900 }, "FloorOffsetState")["selected"]);
            Send("FloorOffsetApply", new { }, "FloorOffsetState");
            var outline = Outline(Objects(Renga.ObjectTypes.Floor).Single(f => f.Id == 40));
            Assert.Equal(-600, outline.Min(p => p.X), 1);
            Assert.Equal(4600, outline.Max(p => p.X), 1);
        }

        [Fact]
        public void Offset_FollowsTheSelection_AndSkipsAFloorWithDependentObjects()
        {
            Open(41);
            Send("GetMiscSetup", new { miscSubType = "offset" }, "FloorOffsetState");
            // The selection (after 150 ms) re-syncs the offset state: the floor with an opening is blocked
            lock (Posted) _mark = Posted.Count;
            _host.Ui(() => _host.App.Selection.SetSelectedObjects(new[] { 40, 41 }));
            JToken state = null;
            // Waits for the state counting both floors; earlier states sent for the old selection
            // are skipped.
            StartHost.WaitFor(() => (state = Reply("FloorOffsetState")) != null && (int)state["selected"] == 2);
            // Floor 41 hosts opening 42, so it is the one counted as blocked.
            Assert.Equal(1, (int)state["blocked"]);
            Send("FloorOffsetSet", new { mm = 100 }, "FloorOffsetState");
            Send("FloorOffsetApply", new { }, "FloorOffsetState");
            // Floor 41 stays at 5000 because it was skipped, while floor 40 moves out by the 100
            // asked, from 0 to -100.
            Assert.Equal(5000, Outline(Objects(Renga.ObjectTypes.Floor).Single(f => f.Id == 41)).Min(p => p.X), 1);
            Assert.Equal(-100, Outline(Objects(Renga.ObjectTypes.Floor).Single(f => f.Id == 40)).Min(p => p.X), 1);
        }

        [Fact]
        public void Split_RememberCutAndCreate_MakesThePieces()
        {
            Open(40);
            Send("GetMiscSetup", new { miscSubType = "split" }, "FloorSplitState");
            // Remembers the selected floor 40 as the source and then waits for cut lines to be
            // selected.
            var state = Send("FloorSplitRemember", new { }, "FloorSplitState");
            Assert.True((bool)state["haveSource"]);
            Assert.True((bool)state["waitingLines"]);
            lock (Posted) _mark = Posted.Count;
            _host.Ui(() => _host.App.Selection.SetSelectedObjects(new[] { 60 }));
            StartHost.WaitFor(() => (state = Reply("FloorSplitState")) != null && (int)state["pieces"] == 2);
            Send("Create", new { surfacesType = "misc", miscSubType = "split" }, "JobDone");
            // 41 and 43 are left out; the rest must be exactly the pieces.
            var floors = Objects(Renga.ObjectTypes.Floor).Where(f => f.Id != 41 && f.Id != 43).ToList();
            Assert.Equal(2, floors.Count);
            // The source floor is replaced by its pieces, not kept.
            Assert.DoesNotContain(floors, f => f.Id == 40);
            // The x = 2000 cut gives pieces starting at x 0 and 2000.
            Assert.Equal(new[] { 0.0, 2000.0 }, floors.Select(f => Math.Round(Outline(f).Min(p => p.X))).OrderBy(x => x));
        }

        [Fact]
        public void Split_ACutJustBesideACorner_MakesThePieces()
        {
            Open(40);
            Send("GetMiscSetup", new { miscSubType = "split" }, "FloorSplitState");
            Send("FloorSplitRemember", new { }, "FloorSplitState");
            lock (Posted) _mark = Posted.Count;
            _host.Ui(() => _host.App.Selection.SetSelectedObjects(new[] { 61 }));
            JToken state = null;
            // Passing only needs the state to report two pieces; nothing is created.
            StartHost.WaitFor(() => (state = Reply("FloorSplitState")) != null && (int)state["pieces"] == 2);
        }

        [Fact]
        public void Split_ThePiecesKeepTheRoundingRadiusOfTheFloor()
        {
            // 0.3 in the parameter (read as 300 mm) goes to the pieces as it stands
            OpenProjectWith(new[] { new { guid = RoundingRadius, name = "Радиус скругления", type = "Double", value = 0.3 } });
            Open(40);
            Send("GetMiscSetup", new { miscSubType = "split" }, "FloorSplitState");
            // The window keeps the state of a split made before: cancelling starts afresh
            Send("FloorSplitCancel", new { }, "FloorSplitState");
            Send("FloorSplitRemember", new { }, "FloorSplitState");
            lock (Posted) _mark = Posted.Count;
            _host.Ui(() => _host.App.Selection.SetSelectedObjects(new[] { 60 }));
            JToken state = null;
            StartHost.WaitFor(() => (state = Reply("FloorSplitState")) != null && (int)state["pieces"] == 2);
            Send("Create", new { surfacesType = "misc", miscSubType = "split" }, "JobDone");
            // Pieces get new ids above every existing object id, which here tops out at 61.
            var pieces = Objects(Renga.ObjectTypes.Floor).Where(f => f.Id > 60).ToList();
            Assert.Equal(2, pieces.Count);
            // Compared with six decimals against 0.3, so the value is copied as it stands, not
            // scaled.
            Assert.All(pieces, f => Assert.Equal(0.3, f.GetParameters().Get(RoundingRadius).GetDoubleValue(), 6));
        }

        [Fact]
        public void Split_Cancel_ForgetsTheFloor()
        {
            Open(40);
            Send("GetMiscSetup", new { miscSubType = "split" }, "FloorSplitState");
            Send("FloorSplitRemember", new { }, "FloorSplitState");
            // After cancelling, no source floor is held.
            Assert.False((bool)Send("FloorSplitCancel", new { }, "FloorSplitState")["haveSource"]);
        }

        [Fact]
        public void Split_CreateWithoutAFloor_WarnsAndEndsTheJob()
        {
            Open(40);
            Send("GetMiscSetup", new { miscSubType = "split" }, "FloorSplitState");
            // Cancelling first clears any source a previous test may have left in the window.
            Send("FloorSplitCancel", new { }, "FloorSplitState");
            // The warning comes as a Toast, and Send still waits for JobDone, so the job is ended
            // too.
            Assert.Contains("Сначала выделите линии разреза", Send("Create", new { surfacesType = "misc", miscSubType = "split" }, "Toast").ToString());
        }

        [Fact]
        public void Drape_SupportSettingsAndCreate_MakeTheDrapedFloor()
        {
            Open(40);
            Send("GetMiscSetup", new { miscSubType = "drape" }, "FloorDrapeState");
            // Floor 40 becomes the single support; the tool then waits for a contour selection.
            var state = Send("FloorDrapeRememberSupport", new { }, "FloorDrapeState");
            Assert.Equal(1, (int)state["supportCount"]);
            Assert.True((bool)state["waitingContour"]);
            // Each setter answers with the updated state, so its echo is checked directly.
            Assert.True((bool)Send("FloorDrapeSetDeleteSource", new { deleteSource = true }, "FloorDrapeState")["deleteSource"]);
            Assert.False((bool)Send("FloorDrapeSetWalls", new { createWalls = false }, "FloorDrapeState")["createWalls"]);
            lock (Posted) _mark = Posted.Count;
            _host.Ui(() => _host.App.Selection.SetSelectedObjects(new[] { 43 }));
            // Selecting floor 43 as the contour gives a state with clip regions over the support.
            StartHost.WaitFor(() => (state = Reply("FloorDrapeState")) != null && (int)state["clipCount"] > 0);
            Send("Create", new { surfacesType = "misc", miscSubType = "drape" }, "JobDone");
            var floors = Objects(Renga.ObjectTypes.Floor).Select(f => f.Id).ToList();
            // deleteSource was set, so the contour floor 43 is gone after Create.
            Assert.DoesNotContain(43, floors);
            Assert.Contains(floors, id => id > 60);
        }

        [Fact]
        public void Drape_OverABeam_TheLayerLiesOnItsTop()
        {
            // A support that is not a floor is read from the 3D export: the beam's top is at 300 mm
            OpenProjectWith(new[] { new { guid = VerticalOffset, name = "Смещение по вертикали", type = "Double", value = 0 } },
                new { id = 70, type = "Beam", name = "Балка", levelId = 1, placement = new[] { 0, 0, 0 }, box = new[] { 4000, 3000, 300 } });
            // The beam, id 70, is the support this time; floor 43 is again the contour.
            Open(70);
            Send("GetMiscSetup", new { miscSubType = "drape" }, "FloorDrapeState");
            Send("FloorDrapeRememberSupport", new { }, "FloorDrapeState");
            Send("FloorDrapeSetWalls", new { createWalls = false }, "FloorDrapeState");
            lock (Posted) _mark = Posted.Count;
            _host.Ui(() => _host.App.Selection.SetSelectedObjects(new[] { 43 }));
            JToken state = null;
            StartHost.WaitFor(() => (state = Reply("FloorDrapeState")) != null && (int)state["clipCount"] > 0);
            Send("Create", new { surfacesType = "misc", miscSubType = "drape" }, "JobDone");
            // Created layers have ids above the beam's 70.
            var layers = Objects(Renga.ObjectTypes.Floor).Where(f => f.Id > 70).ToList();
            Assert.NotEmpty(layers);
            // Its top (300) and the layer's default offset of 30 mm
            Assert.Equal(330, layers.Max(f => f.GetParameters().Get(VerticalOffset).GetDoubleValue()), 1);
        }

        [Fact]
        public void Drape_Cancel_ForgetsTheSupport()
        {
            Open(40);
            Send("GetMiscSetup", new { miscSubType = "drape" }, "FloorDrapeState");
            Send("FloorDrapeRememberSupport", new { }, "FloorDrapeState");
            // After cancelling, the support count is zero.
            Assert.Equal(0, (int)Send("FloorDrapeCancel", new { }, "FloorDrapeState")["supportCount"]);
        }
    }
}
