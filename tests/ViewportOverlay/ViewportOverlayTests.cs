/*
 * Drives the viewport overlays through the shared StartHost fixture. Each test writes its own
 * small project, enables the overlays in the shared host settings, opens the project in a 3D view
 * and waits until the view cube, property stamp and style bar forms are visible. Tests then either
 * publish broker topics or type page messages into an overlay's WebView2 control. They read back
 * the host's camera, selection, visibility and property values, polling with StartHost.WaitFor.
 * Dispose disables the overlays and reopens the host's own project, so the next test starts from
 * the host's state rather than this one. Host and form calls are wrapped in _host.Ui.
 */
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StartTests;
using Velveren.Common;
using Xunit;
using Message = Velveren.Interface.Message;

namespace ViewportOverlayTests
{
    /// <summary>
    /// The overlays of 014 as InitApp loads them in the host example: broker topics, the overlay
    /// windows' page messages through the browser stand-in, results read back from the host
    /// </summary>
    [Collection("Start")]
    public class ViewportOverlayTests : IDisposable
    {
        /// <summary>
        /// This is the GUID of the "Секция" string property on both walls and the property id of
        /// stamp slot 0. The column has no such property, so Value(12) reads null for it.
        /// </summary>
        private const string SectionId = "33333333-3333-3333-3333-333333333333";
        /// <summary>
        /// This is wall 11's uniqueId, which the journal-delta test reports as a created object.
        /// </summary>
        private const string Wall2Uid = "aaaaaaaa-0000-0000-0000-000000000011";
        private readonly StartHost _host;

        /// <summary>
        /// xUnit builds a new instance for each test, so this setup and Dispose wrap every test in
        /// the class.
        /// </summary>
        public ViewportOverlayTests(StartHost host)
        {
            _host = host;
            var path = Path.Combine(VelverenTests.TestProject.Dir, "overlay.json");
            // The walls are placed 1000 apart along Y with the same box. Wall 10's section is "А"
            // and wall 11's is empty, which the stamp tests rely on.
            object Wall(int id, string uid, string section) => new
            {
                id, uniqueId = uid, type = "Wall", name = "Стена " + id, levelId = 1, placement = new[] { 0, id * 1000, 0 }, box = new[] { 5000, 200, 3000 },
                properties = new[] { new { guid = SectionId, name = "Секция", type = "String", value = section } },
            };
            // Writing into TestProject.Dir runs that class's static constructor first.
            File.WriteAllText(path, JsonConvert.SerializeObject(new
            {
                levels = new[] { new { id = 1, name = "Этаж 1", elevation = 0 } },
                objects = new[]
                {
                    Wall(10, "aaaaaaaa-0000-0000-0000-000000000010", "А"), Wall(11, Wall2Uid, ""),
                    new { id = 12, uniqueId = "aaaaaaaa-0000-0000-0000-000000000012", type = "Column", name = "Колонна", levelId = 1,
                          placement = new[] { 6000, 0, 0 }, box = new[] { 400, 400, 3000 }, properties = new object[0] },
                },
            }));
            // The overlays are enabled before the project opens. The slot's default value "Б" is
            // the value the auto-stamp test expects on wall 11.
            SetOverlays(true);
            // The overlays sit on the host's window (the stand-in's main window is the first open form)
            _host.Ui(() => { if (Application.OpenForms.Count == 0) new Form { Text = "Host window" }.Show(); });
            _host.Ui(() => _host.App.OpenProject(path));
            _host.Ui(() => _host.App.ActivateView(Renga.ViewType.ViewType_View3D));
            Publish("renga/settings/changed", "{}");
            // This waits up to 20 s for all three overlay forms to be visible.
            StartHost.WaitFor(() => Shown("FormViewCube") != null && Shown("FormPropertyStamp") != null && Shown("FormVisualStyleBar") != null, 20000);
        }

        /// <summary>
        /// Undoes the constructor in reverse order. The overlays are disabled and the change is
        /// published, then the host's own project is reopened.
        /// </summary>
        public void Dispose()
        {
            SetOverlays(false);
            Publish("renga/settings/changed", "{}");
            _host.Ui(() => _host.App.OpenProject(_host.ProjectPath));
        }

        /// <summary>
        /// All four keys are written in one call. The only stamp slot targets SectionId with "Б" as
        /// its selected value.
        /// </summary>
        private static void SetOverlays(bool on) => Configuration<HostSharedSettings>.Instance.SetValues(new Dictionary<string, object>
        {
            ["Experimental.ViewCubeEnabled"] = on,
            ["Experimental.ViewportToolbarEnabled"] = on,
            ["Experimental.VisualStyleBarEnabled"] = on,
            ["Experimental.PropertyStampSlots"] = new[] { new PropertyStampSlotSettings { PropertyId = SectionId, SelectedValue = "Б" } },
        });

        [Fact]
        public void CameraTopics_StateOnRequestAndTopDownReset()
        {
            // Listening starts before the request is published, so the reply to the state request
            // is the first message collected.
            var changed = _host.Listen("renga/event/view/camera_changed");
            Publish("renga/request/view/camera_state", "{}");
            StartHost.WaitFor(() => Messages(changed).Count == 1);
            var state = Last(changed);
            Assert.True((bool)state["IsValid"]);
            // The reported position must match the host camera's X to 3 decimals.
            Assert.Equal(Camera().Position.X, (double)state["Position"]["X"], 3);

            // The reset is centred on (1000, 2000) with fitSize 100000. The asserts below expect
            // position and focus both at that X and Y, with a Z gap of 125000, which is 1.25 ×
            // 100000.
            Publish("renga/request/view/camera_reset_world_up", "{\"center\":{\"x\":1000,\"y\":2000},\"fitSize\":100000}");
            var camera = Camera();
            Assert.Equal(new[] { 1000f, 2000f }, new[] { camera.Position.X, camera.Position.Y });
            Assert.Equal(new[] { 1000f, 2000f }, new[] { camera.FocusPoint.X, camera.FocusPoint.Y });
            Assert.Equal(125000f, camera.Position.Z - camera.FocusPoint.Z, 1);
            // The reset produces a second camera_changed message whose Target X is the centre's X.
            StartHost.WaitFor(() => Messages(changed).Count == 2);
            Assert.Equal(1000d, (double)Last(changed)["Target"]["X"], 3);
        }

        [Fact]
        public void CameraTopics_PollPublishesChangesAndTheClose()
        {
            var changed = _host.Listen("renga/event/view/camera_changed");
            // The camera is moved directly in the host, with no request topic. The only way a
            // message with Position.Z 9003 can arrive is through the overlay's own change
            // detection.
            _host.Ui(() => Camera().LookAt(new Renga.FloatPoint3D { X = 1, Y = 2, Z = 3 }, new Renga.FloatPoint3D { X = 1, Y = 2, Z = 9003 }, new Renga.FloatVector3D { Y = 1 }));
            StartHost.WaitFor(() => Messages(changed).Any(m => (double?)m["Position"]?["Z"] == 9003));

            // Closing the project must produce a camera_changed message with Reason
            // "project_closed".
            _host.Ui(() => _host.App.CloseProject(true));
            StartHost.WaitFor(() => Messages(changed).Any(m => (string)m["Reason"] == "project_closed"));
        }

        [Fact]
        public void Overlays_FollowTheViewTypeAndTheSettingsAndTakeTheTheme()
        {
            // A level view hides the cube but keeps the stamp. A drawing view then hides the stamp
            // and the style bar as well.
            _host.Ui(() => _host.App.ActivateView(Renga.ViewType.ViewType_Level));
            Publish("renga/event/view/changed", "{}");
            StartHost.WaitFor(() => Shown("FormViewCube") == null);
            Assert.NotNull(Shown("FormPropertyStamp"));

            _host.Ui(() => _host.App.ActivateView(Renga.ViewType.ViewType_Drawing));
            Publish("renga/event/view/changed", "{}");
            StartHost.WaitFor(() => Shown("FormPropertyStamp") == null && Shown("FormVisualStyleBar") == null);

            _host.Ui(() => _host.App.ActivateView(Renga.ViewType.ViewType_View3D));
            // Back in 3D, a custom theme is published. The cube's page log must then show a Theme
            // message carrying the colour 112233.
            Publish("renga/settings/changed", "{\"Experimental\":{\"UiTheme\":{\"selectedId\":\"own\",\"bgLight\":\"#112233\",\"bgDark\":\"#112233\",\"accentLight\":\"#445566\",\"accentDark\":\"#445566\"}}}");
            StartHost.WaitFor(() => Log("FormViewCube").Contains("\"Name\":\"Theme\"") && Log("FormViewCube").Contains("#112233"));
        }

        [Fact]
        public void SettingsChanged_HoverOnlyChangesAreIgnored()
        {
            // The setting is changed only in the config, with no notification. A payload that
            // touches only hoverTooltipEnabled must leave the cube shown, while one naming
            // viewCubeEnabled must hide it.
            Configuration<HostSharedSettings>.Instance.SetValue("Experimental.ViewCubeEnabled", false);
            Publish("renga/settings/changed", "{\"experimental\":{\"hoverTooltipEnabled\":true}}");
            // No wait is needed here because Publish returns only after its marker message has
            // been handled.
            Assert.NotNull(Shown("FormViewCube"));
            Publish("renga/settings/changed", "{\"experimental\":{\"viewCubeEnabled\":false}}");
            StartHost.WaitFor(() => Shown("FormViewCube") == null);
        }

        [Fact]
        public void ViewCube_FaceClickOrbitAndTurnMoveTheCamera()
        {
            // Clicking the top face must end with the view pointing straight down (Z below
            // −0.999). The sleep lets the final snap finish before the next command.
            Send("FormViewCube", "CubeFaceClicked", new { face = "top" });
            StartHost.WaitFor(() => Direction().Z < -0.999);
            Thread.Sleep(400); // the snap onto the pole after the animation

            // Turning up from the pole must bring the view back to horizontal, with |Z| below
            // 0.01.
            Send("FormViewCube", "CubeTurn", new { direction = "up" });
            StartHost.WaitFor(() => Math.Abs(Direction().Z) < 0.01);

            Thread.Sleep(300);
            var before = Direction();
            // A drag of dx 100 must change the view's heading, taken as atan2(Y, X), by more than
            // 0.7 rad.
            Send("FormViewCube", "CubeOrbitDelta", new { dx = 100, dy = 0 });
            StartHost.WaitFor(() => Math.Abs(Math.Atan2(Direction().Y, Direction().X) - Math.Atan2(before.Y, before.X)) > 0.7);
        }

        [Fact]
        public void ViewCube_TurnDownFromALevelViewLeavesTheUpAcrossTheView()
        {
            // The front face gives a horizontal view, the starting point for turning down onto the
            // pole.
            Send("FormViewCube", "CubeFaceClicked", new { face = "front" });
            StartHost.WaitFor(() => Math.Abs(Direction().Z) < 0.001);
            Thread.Sleep(300);

            // A turn onto the pole: the camera's up must not run along the view
            Send("FormViewCube", "CubeTurn", new { direction = "down" });
            StartHost.WaitFor(() => Math.Abs(Direction().Z) > 0.999);
            Thread.Sleep(400); // the animation's last frame
            var d = Direction();
            var up = _host.Ui(() => Camera().UpVector);
            // d is a unit vector, so the dot product divided by |up| is the cosine of the angle
            // between them. Requiring it to be below 0.01 means up is nearly perpendicular to the
            // view.
            Assert.True(Math.Abs(up.X * d.X + up.Y * d.Y + up.Z * d.Z) < 0.01 * Math.Sqrt(up.X * up.X + up.Y * up.Y + up.Z * up.Z));
        }

        [Fact]
        public void PropertyStamp_DefaultAssignNavigationAndFix()
        {
            // A value change in slot 0 must be saved into the shared settings' SelectedValue.
            Send("FormPropertyStamp", "StampValueChanged", new { slotIndex = 0, propertyId = SectionId, value = "В" });
            StartHost.WaitFor(() => Configuration<HostSharedSettings>.Instance.ConfigObject.Experimental.PropertyStampSlots[0].SelectedValue == "В");

            // Walls and the column are selected together. Only wall 11 receives "В", because
            // column 12 has no section property and stays null.
            Select(11, 12);
            Send("FormPropertyStamp", "StampAssignToSelection", new { slotIndex = 0, propertyId = SectionId, value = "В", selectionKey = "" });
            StartHost.WaitFor(() => Value(11) == "В");
            Assert.Null(Value(12));

            // With an empty selection, selecting by value "А" must select only wall 10. Isolate,
            // hide and lock then act on that set in turn.
            Select();
            Send("FormPropertyStamp", "StampSelectSelection", new { slotIndex = 0, propertyId = SectionId, value = "А" });
            StartHost.WaitFor(() => _host.Ui(() => _host.App.Selection.GetSelectedObjects().Cast<int>().SequenceEqual(new[] { 10 })));
            Send("FormPropertyStamp", "StampIsolateSelection", new { slotIndex = 0, propertyId = SectionId, value = "А" });
            StartHost.WaitFor(() => !Visible(11) && Visible(10));
            Send("FormPropertyStamp", "StampHideSelection", new { slotIndex = 0, propertyId = SectionId, value = "А" });
            StartHost.WaitFor(() => !Visible(10));
            Send("FormPropertyStamp", "StampLockSelection", new { slotIndex = 0, propertyId = SectionId, value = "А" });
            StartHost.WaitFor(() => _host.Ui(() => _host.App.Project.Model.GetObjects().GetById(10).Pinned));

            // The fix adds the missing property to column 12 with an empty value.
            Select(12);
            Send("FormPropertyStamp", "StampFixMissingProperty", new { slotIndex = 0, propertyId = SectionId });
            StartHost.WaitFor(() => Value(12) == "");
        }

        [Fact]
        public void PropertyStamp_AssignRefusedWhenTheSelectionChangedSinceInput()
        {
            // The first assign carries a selection key that does not match the current selection,
            // and the second has an empty property id. The test expects neither to change wall 11,
            // and since nothing changes there is nothing to wait for, hence the fixed 300 ms
            // sleep.
            Select(11);
            Send("FormPropertyStamp", "StampAssignToSelection", new { slotIndex = 0, propertyId = SectionId, value = "В", selectionKey = "2:00000000" });
            Send("FormPropertyStamp", "StampAssignToSelection", new { slotIndex = 0, propertyId = "", value = "Г", selectionKey = "" });
            Thread.Sleep(300);
            Assert.Equal("", Value(11));
        }

        [Fact]
        public void AutoStamp_CreatedObjectsGetTheSlotValue_UnknownIdsWait()
        {
            // Wall 11 is known and gets the slot value "Б". The unknown id must stay queued, so
            // the service's private _pending collection holds exactly one entry.
            Publish("renga/event/navigator/journalRawDelta", JsonConvert.SerializeObject(new
            {
                createdUniqueIds = new[] { Wall2Uid, "bbbbbbbb-0000-0000-0000-000000000099" },
            }));
            StartHost.WaitFor(() => Value(11) == "Б");
            var service = StartHost.Field(StartHost.Field(PluginHandling(), "_stampService"), "_pending");
            Assert.Equal(1, ((System.Collections.ICollection)service).Count);
        }

        [Fact]
        public void StyleBar_AppliesAndShowsTheStyleItNames()
        {
            // The posted list collects lines sent to the page. State takes the Data of the last
            // StyleBarState line after its "message: " prefix.
            var posted = new List<string>();
            var browser = Browser("FormVisualStyleBar");
            StartHost.WaitFor(() => _host.Ui(() => browser.CoreWebView2 != null));
            StartHost.TapPosted(_host.Ui(() => browser.CoreWebView2), posted);
            JToken State() { lock (posted) return posted.Where(l => l.Contains("\"StyleBarState\"")).Select(l => JObject.Parse(l.Substring("message: ".Length))["Data"]).LastOrDefault(); }
            // The bar's ids are the host's VisualStyle values: without a selection the view takes the
            // style (object 10 shows it), with object 10 selected only the object does
            foreach (var selected in new[] { new int[0], new[] { 10 } })
            {
                // First pass, with nothing selected: the view takes each style and object 10 shows
                // it. Second pass, with object 10 selected: only the object changes, so the view
                // keeps 4, the last style of the first pass.
                Select(selected);
                foreach (var style in new[] { 1, 2, 3, 4 })
                {
                    Send("FormVisualStyleBar", "StyleBarApply", new { styleId = style });
                    StartHost.WaitFor(() => _host.Ui(() => (int)ModelView().VisualStyle == (selected.Length == 0 ? style : 4) && (int)ModelView().GetObjectVisualStyle(10) == style)
                        && State()?["selectedStyleIds"]?.ToString(Formatting.None) == "[" + style + "]");
                }
            }
        }

        /// <summary>
        /// The plugin is found by type name in InitApp's private plugins dictionary, and its
        /// _handling field is returned.
        /// </summary>
        private object PluginHandling()
        {
            var plugins = (System.Collections.IDictionary)StartHost.Field(_host.InitApp, "plugins");
            var plugin = plugins.Values.Cast<object>().Single(p => p.GetType().Name == "ViewportOverlayPlugin");
            return StartHost.Field(plugin, "_handling");
        }

        /// <summary>
        /// Publishes the topic and then a marker topic, and blocks for up to 20 s until the marker
        /// handler runs. Callers rely on the topic's effects being done by then.
        /// </summary>
        private void Publish(string topic, string payload)
        {
            var done = new ManualResetEventSlim();
            Action<Message> marker = m => done.Set();
            _host.Broker.Subscribe("test/overlay/done", marker);
            _host.Broker.Publish(new Message(topic, payload));
            _host.Broker.Publish(new Message("test/overlay/done", "{}"));
            // Showing an overlay again re-lays out the browser stand-in's log, which grows: allow time
            Assert.True(done.Wait(20000));
            // Unsubscribing the marker keeps later Publish calls from sharing a handler with this
            // one.
            _host.Broker.Unsubscribe("test/overlay/done", marker);
        }

        private static List<JObject> Messages(List<(Message Message, int Thread)> got)
        {
            // The lock guards against the listener appending while the snapshot is taken. Last
            // throws on an empty list, so callers wait for a count first.
            lock (got) return got.Select(m => JObject.Parse(m.Message.Payload)).ToList();
        }

        private static JObject Last(List<(Message Message, int Thread)> got) => Messages(got).Last();

        private Renga.IModelView ModelView() => (Renga.IModelView)_host.App.ActiveView;

        private Renga.ICamera3D Camera() => _host.Ui(() => ((Renga.IView3DParams)_host.App.ActiveView).Camera);

        private (double X, double Y, double Z) Direction() => _host.Ui(() =>
        {
            var c = ((Renga.IView3DParams)_host.App.ActiveView).Camera;
            // The direction is focus minus position, normalized to length 1. For example, position
            // (0,0,10) and focus (0,0,0) give (0,0,−1), looking straight down.
            double x = c.FocusPoint.X - c.Position.X, y = c.FocusPoint.Y - c.Position.Y, z = c.FocusPoint.Z - c.Position.Z;
            var l = Math.Sqrt(x * x + y * y + z * z);
            return (x / l, y / l, z / l);
        });

        private void Select(params int[] ids) => _host.Ui(() => _host.App.Selection.SetSelectedObjects(ids));

        /// <summary>
        /// Returns null when GetS gives null, that is, when the object lacks the section property,
        /// as column 12 does.
        /// </summary>
        private string Value(int id) => _host.Ui(() => _host.App.Project.Model.GetObjects().GetById(id).GetProperties().GetS(SectionId)?.GetStringValue());

        private bool Visible(int id) => _host.Ui(() => ModelView().IsObjectVisible(id));

        /// <summary>
        /// Only visible forms match, so null means the overlay of that type is hidden or absent.
        /// </summary>
        private Form Shown(string type) => _host.Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == type && f.Visible));

        /// <summary>
        /// The form's WebView2 is read from its private webView2 field.
        /// </summary>
        private Microsoft.Web.WebView2.WinForms.WebView2 Browser(string type) =>
            (Microsoft.Web.WebView2.WinForms.WebView2)_host.Ui(() => StartHost.Field(Application.OpenForms.Cast<Form>().First(f => f.GetType().Name == type), "webView2"));

        /// <summary>
        /// Types the page's message {Name, Data} into the overlay's browser stand-in
        /// </summary>
        private void Send(string type, string name, object data)
        {
            var browser = Browser(type);
            // Waits until the browser core exists, since a page message cannot be sent before it
            // does.
            StartHost.WaitFor(() => _host.Ui(() => browser.CoreWebView2 != null));
            _host.Ui(() => browser.SendFromPage(JsonConvert.SerializeObject(new { Name = name, Data = data })));
        }

        /// <summary>
        /// Reads the text of the browser control's private _log text box, where the page's received
        /// messages appear.
        /// </summary>
        private string Log(string type) => _host.Ui(() => ((TextBox)StartHost.Field(Browser(type), "_log")).Text);
    }
}
