/*
 * Tests the flight tool's Handling plug-in in a host of its own. A static STA thread runs a
 * message loop with a host form, and the first constructed test creates the plug-in and the
 * in-memory Broker that every later test reuses. Each test writes a fresh project file into a new
 * folder and opens it. Page messages go through the WebView2 control's SendFromPage, and replies
 * are read from its multiline log. Results are checked through the active view's camera and object
 * visibility, the view storage folder beside the project, the broker's published messages and, for
 * cloud views, the profile files of a local server.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenteVo.Flight;
using Velveren.Common;
using Velveren.Interface;
using Xunit;
using Message = Velveren.Interface.Message;

namespace FlightTests
{
    /// <summary>
    /// «Полёт» в хосте-заменителе: один поток UI с циклом сообщений и окном хоста, плагин создан
    /// так же, как его создает InitApp (new Handling(объект приложения) и брокер), проект - файл
    /// в новой папке на каждый тест; хранилище видов - папка &lt;проект&gt;.zqrt рядом с ним
    /// </summary>
    public class FlightTests
    {
        /// <summary>
        /// Repository root, found by walking up to RengaPlugin.sln; the reset test copies the
        /// tool's seed config from it.
        /// </summary>
        private static readonly string Root = FindRoot();
        /// <summary>
        /// Keeps every published message in Published, so tests can assert on statistic topics
        /// after an action.
        /// </summary>
        private static readonly Broker Bus = new Broker();
        /// <summary>
        /// Every UI call is marshalled to this form's thread through Invoke.
        /// </summary>
        private static Form _host;
        private static Handling _plugin;
        /// <summary>
        /// Stays 0 until SignIn starts the local server. Later sign-ins reuse the same port.
        /// </summary>
        private static int _port;

        /// <summary>
        /// All three ids start with "6a1e", which the saved-view test uses to filter out other
        /// visible ids.
        /// </summary>
        private const string WallUid = "6a1e2f0c-1a2b-4c3d-8e9f-000000000010";
        private const string Column1Uid = "6a1e2f0c-1a2b-4c3d-8e9f-000000000011";
        private const string Column2Uid = "6a1e2f0c-1a2b-4c3d-8e9f-000000000012";

        private readonly Renga.ApplicationClass App;
        private readonly string ProjectPath;
        /// <summary>
        /// New for each test instance. ServerPack matches the server's packs by it, so packs from
        /// earlier tests are never picked.
        /// </summary>
        private readonly string ProjectUid = Guid.NewGuid().ToString();
        /// <summary>
        /// The project file is always house.json, so storage is always house.zqrt in the project's
        /// own folder.
        /// </summary>
        private string Storage => Path.Combine(Path.GetDirectoryName(ProjectPath), "house.zqrt");

        public FlightTests()
        {
            // The discard only forces the property, and the setup behind it, to run first.
            _ = VelverenTests.TestProject.Dir; // папка данных пользователя тестов
            if (_host == null)
            {
                // Shown is set only once the form is on screen. By then the form has a handle,
                // which Invoke needs.
                var ready = new ManualResetEventSlim();
                var thread = new Thread(() =>
                {
                    _host = new Form { Text = "FlightTestHost" };
                    _host.Shown += (_, _) => ready.Set();
                    Application.Run(_host);
                });
                // STA apartment for WinForms and the WebView2 control. IsBackground lets the
                // process end while the loop still runs.
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                ready.Wait();
            }
            // A new application object for each test, created on the UI thread.
            App = Ui(() => new Renga.ApplicationClass());
            ProjectPath = Path.Combine(VelverenTests.TestProject.Dir, "flight", Guid.NewGuid().ToString("N"), "house.json");
            Directory.CreateDirectory(Path.GetDirectoryName(ProjectPath));
            WriteProject(WallUid, Column1Uid, Column2Uid);
            // OpenProject returns 0 on success.
            Assert.Equal(0, Ui(() => App.OpenProject(ProjectPath)));
            if (_plugin == null)
            {
                // Created only once, with the first test's application object, and joined to Bus
                // right after. Later tests reuse this instance.
                _plugin = Ui(() => (Handling)Activator.CreateInstance(typeof(Handling), App));
                _plugin.InitBrokerClient(Bus);
            }
        }

        /// <summary>
        /// The uids are taken in order for the wall (10), column 1 (11) and column 2 (12), so at
        /// least three are needed. Rewriting with new uids keeps the ids but replaces the objects'
        /// identities.
        /// </summary>
        private void WriteProject(params string[] uids) => File.WriteAllText(ProjectPath, JsonConvert.SerializeObject(new
        {
            uniqueId = ProjectUid,
            levels = new[] { new { id = 1, name = "Этаж 1", elevation = 0 } },
            objects = new[]
            {
                new { id = 10, uniqueId = uids[0], type = "Wall", name = "Стена 1", levelId = 1, placement = new[] { 0, 0, 0 }, box = new[] { 5000, 200, 3000 } },
                new { id = 11, uniqueId = uids[1], type = "Column", name = "Колонна 1", levelId = 1, placement = new[] { 2000, 2000, 0 }, box = new[] { 400, 400, 3000 } },
                new { id = 12, uniqueId = uids[2], type = "Column", name = "Колонна 2", levelId = 1, placement = new[] { 4000, 2000, 0 }, box = new[] { 400, 400, 3000 } },
            },
        }));

        /// <summary>
        /// Invoke blocks until the delegate has run on the UI thread and returns its result as
        /// object, hence the cast.
        /// </summary>
        private static T Ui<T>(Func<T> f) => (T)_host.Invoke(f);

        private static void Ui(Action a) => _host.Invoke(a);

        /// <summary>
        /// Polls every 20 ms until the condition holds, and fails with the detail text once the
        /// limit (10 s by default) has passed.
        /// </summary>
        private static void WaitFor(Func<bool> condition, int ms = 10000, Func<string> detail = null)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out " + detail?.Invoke());
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// FlightWeb.Instance is the tool's window; it is read only after OpenTool or a wait has
        /// seen it.
        /// </summary>
        private static WebView2 Browser => FlightWeb.Instance.Controls.OfType<WebView2>().First();

        private static string Log() => Ui(() => Browser.Controls.OfType<TextBox>().First(t => t.Multiline).Text);

        private Renga.ICamera3D Camera => Ui(() => ((Renga.IView3DParams)App.ActiveView).Camera);

        /// <summary>
        /// Position then focus point. This is the same order as the six numbers of a
        /// SetCameraPosition string, so "100 0 0 110 0 0" reads back as {100, 0, 0, 110, 0, 0}.
        /// </summary>
        private float[] CameraNumbers()
        {
            var c = Camera;
            return new[] { c.Position.X, c.Position.Y, c.Position.Z, c.FocusPoint.X, c.FocusPoint.Y, c.FocusPoint.Z };
        }

        private bool Visible(int id) => Ui(() => ((Renga.IModelView)App.ActiveView).IsObjectVisible(id));

        /// <summary>Кнопка «Полет» в хосте и загрузка страницы (PageLoaded)</summary>
        private void OpenTool()
        {
            // The action runs on the UI thread. After the page loads, PageLoaded is sent and the
            // reply awaited is CloudViewsUpdated.
            Ui(() => _plugin.Actions.First(a => a.Title == "Полет").Execute(App));
            WaitFor(() => FlightWeb.Instance != null && Log().Contains("flight.html"));
            Send("{\"Name\":\"PageLoaded\"}", "CloudViewsUpdated");
        }

        /// <summary>
        /// Сообщение страницы; ответ - первая после него строка журнала "message: {"Name":reply,...}",
        /// ждать - до JobDone (или до ответа, если это он и есть)
        /// </summary>
        private static JToken Send(string message, string reply = "JobDone")
        {
            // Both the reply and JobDone must appear after this offset. When reply is "JobDone",
            // the same line satisfies both.
            var before = Log().Length;
            Ui(() => Browser.SendFromPage(message));
            // Finds the first log line for a message name, looking only after the offset.
            string Line(string name) => Log().Substring(before).Split('\n').FirstOrDefault(l => l.StartsWith("message: {\"Name\":\"" + name + "\""));
            WaitFor(() => Line(reply) != null && Line("JobDone") != null, 10000, () => Log().Substring(before));
            var line = Line(reply).Substring("message: ".Length).TrimEnd('\r');
            // A line ending in " chars)" is one the log shortened, so null is returned instead of
            // parsing it.
            return line.EndsWith(" chars)") ? null : JObject.Parse(line)["Data"];
        }

        /// <summary>
        /// The first entry of the toast's Messages array.
        /// </summary>
        private static JToken Toast(string message) => Send(message, "Toast")["Messages"][0];

        /// <summary>
        /// The storage index, read from disk each time.
        /// </summary>
        private JObject Index() => JObject.Parse(File.ReadAllText(Path.Combine(Storage, "index.json")));

        private static string FindRoot()
        {
            var dir = Path.GetDirectoryName(typeof(FlightTests).Assembly.Location);
            while (dir != null && !File.Exists(Path.Combine(dir, "RengaPlugin.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>Брокер сообщений, как у InitApp: топики и подписчики</summary>
        private sealed class Broker : IMessageBroker
        {
            /// <summary>
            /// Add is locked because Publish can be called from any thread.
            /// </summary>
            public readonly List<Message> Published = new List<Message>();
            private readonly List<(string Topic, Action<Message> Handler)> _handlers = new List<(string, Action<Message>)>();

            public void Publish(Message message)
            {
                lock (Published) Published.Add(message);
                // Handlers match by exact topic equality, with no wildcards, and run synchronously
                // on the publishing thread. ToList lets a handler subscribe or unsubscribe while
                // delivery is under way.
                foreach (var h in _handlers.Where(h => h.Topic == message.Topic).ToList()) h.Handler(message);
            }

            public void Subscribe(string topicPattern, Action<Message> handler) => _handlers.Add((topicPattern, handler));

            /// <summary>
            /// Removes only the entries whose topic and delegate both match.
            /// </summary>
            public void Unsubscribe(string topicPattern, Action<Message> handler) => _handlers.RemoveAll(h => h.Topic == topicPattern && h.Handler == handler);
        }

        // ---------------- jobs ----------------

        [Fact]
        public void OpenShowsWindowAndPageLoadedAnswersEveryList()
        {
            Ui(() => _plugin.Actions.First(a => a.Title == "Полет").Execute(App));
            // The action publishes its statistic before the window has loaded.
            Assert.Contains(Bus.Published, m => m.Topic == "renga/stat/Flight/Show/");
            WaitFor(() => FlightWeb.Instance != null && Log().Contains("flight.html"));
            Assert.True(Ui(() => FlightWeb.Instance.Visible));
            var before = Log().Length;
            var parameters = Send("{\"Name\":\"PageLoaded\"}", "InitialParameters");
            // The initial parameters sent to the page: frames, interval, sleep and cloud scope.
            Assert.Equal((60, 11, 33, "personal"), ((int)parameters["frames"], (int)parameters["interval"], (int)parameters["sleep"], (string)parameters["cloudScope"]));
            var log = Log().Substring(before);
            foreach (var name in new[] { "ViewsUpdated", "FlightPathsUpdated", "PointsUpdated", "GeneratedUpdated" })
                Assert.Contains("message: {\"Name\":\"" + name + "\"", log);
            // Loading the page creates the storage index.
            Assert.True(File.Exists(Path.Combine(Storage, "index.json")));
        }

        [Fact]
        public void FrameSelectionIsolatesItAndMovesCameraToIt()
        {
            // Waits until the model-settle delay has run out before changing the selection.
            WaitFor(() => Velveren.Import.Renga.RengaComLifecycleGuard.RemainingModelSettleMs() == 0);
            Ui(() => App.Selection.SetSelectedObjects(new[] { 11 }));
            var before = CameraNumbers();
            Ui(() => _plugin.Actions.First(a => a.Title == "Приблизить к объекту").Execute(App));
            Assert.Contains(Bus.Published, m => m.Topic == "renga/stat/Flight/FrameSelected/");
            // Only column 1 is left visible; the wall and column 2 are hidden.
            Assert.Equal((false, true, false), (Visible(10), Visible(11), Visible(12)));
            // Камера - на линии взгляда через центр колонны (2200, 2200, 1500), направление прежнее
            var c = CameraNumbers();
            Assert.NotEqual(before, c);
            // The view direction before the action (focus minus position). For column 1, placed at
            // (2000, 2000, 0) with box 400×400×3000, the centre is (2200, 2200, 1500).
            var dir = new[] { before[3] - before[0], before[4] - before[1], before[5] - before[2] };
            var toCenter = new[] { 2200 - c[0], 2200 - c[1], 1500 - c[2] };
            // The cross product of the direction and the vector to the centre is close to zero
            // when the two are parallel. The tolerance is 1% of the product of their component
            // sums.
            var cross = new[] { dir[1] * toCenter[2] - dir[2] * toCenter[1], dir[2] * toCenter[0] - dir[0] * toCenter[2], dir[0] * toCenter[1] - dir[1] * toCenter[0] };
            Assert.True(cross.All(v => Math.Abs(v) < 1e-2 * dir.Sum(Math.Abs) * toCenter.Sum(Math.Abs)));
            // Камера - вне колонны, и каждый угол колонны - в конусе вертикального угла обзора (радианы)
            Assert.False(c[0] > 2000 && c[0] < 2400 && c[1] > 2000 && c[1] < 2400 && c[2] > 0 && c[2] < 3000);
            var fov = Ui(() => Camera.FovVertical);
            // For each of the eight corners, the cosine of the angle to the view direction must
            // exceed cos(fov/2), which puts the corner inside half the vertical field of view.
            foreach (var x in new[] { 2000, 2400 }) foreach (var y in new[] { 2000, 2400 }) foreach (var z in new[] { 0, 3000 })
            {
                var v = new[] { x - c[0], y - c[1], z - c[2] };
                Assert.True(v.Zip(dir, (a, b) => a * b).Sum() / Math.Sqrt(v.Sum(a => a * a) * dir.Sum(a => a * a)) > Math.Cos(fov / 2));
            }
        }

        [Fact]
        public void RoutePointsFollowTheCameraAndGoToAFileAndBack()
        {
            OpenTool();
            Send("{\"Name\":\"SetCameraPosition\",\"Data\":\"0 -8000 1500 2500 1000 1500\"}");
            // SetPoint records the current camera as a route point in the "x y z fx fy fz" form.
            Assert.Equal(new[] { "0 -8000 1500 2500 1000 1500" }, Send("{\"Name\":\"SetPoint\"}", "PointsUpdated").ToObject<string[]>());
            Send("{\"Name\":\"SetCameraPosition\",\"Data\":\"100 -7000 1500 2500 1000 1500\"}");
            Send("{\"Name\":\"SetPoint\"}", "PointsUpdated");
            // Deleting index 0 removes the first point, which leaves the second.
            Assert.Equal(new[] { "100 -7000 1500 2500 1000 1500" }, Send("{\"Name\":\"DeletePoint\",\"Data\":{\"index\":0}}", "PointsUpdated").ToObject<string[]>());

            var file = Path.Combine(Path.GetDirectoryName(ProjectPath), "points.txt");
            // SavePoints opens a modal save dialog, which AnswerFileDialog fills in.
            AnswerFileDialog(file, () => Ui(() => Browser.SendFromPage("{\"Name\":\"SavePoints\"}")));
            WaitFor(() => File.Exists(file));
            Assert.Equal(new[] { "100 -7000 1500 2500 1000 1500" }, File.ReadAllLines(file));

            Assert.Empty(Send("{\"Name\":\"ClearPoints\"}", "PointsUpdated"));
            // "1,5" uses a comma as the decimal mark; the PointsUpdated message reports it as
            // "1.5".
            File.WriteAllLines(file, new[] { "1,5 2 3 4 5 6", "7 8 9 10 11 12" });
            var before = Log().Length;
            AnswerFileDialog(file, () => Ui(() => Browser.SendFromPage("{\"Name\":\"LoadPoints\"}")));
            WaitFor(() => Log().Substring(before).Contains("Точки загружены"));
            Assert.Contains("message: {\"Name\":\"PointsUpdated\",\"Data\":[\"1.5 2 3 4 5 6\",\"7 8 9 10 11 12\"]}", Log().Substring(before));
        }

        /// <summary>Ждет модальный диалог выбора файла, вводит путь и нажимает его кнопку</summary>
        private static void AnswerFileDialog(string path, Action open)
        {
            // The dialog is opened first and then polled for. On timeout, the message lists every
            // open form with its type, title and visibility.
            open();
            Form dialog = null;
            WaitFor(() => (dialog = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "DialogForm" && f.Visible))) != null,
                10000, () => string.Join(", ", Ui(() => Application.OpenForms.Cast<Form>().Select(f => f.GetType().FullName + ":" + f.Text + ":" + f.Visible).ToList())));
            Ui(() =>
            {
                // The first editable drop-down is the file name field. The button is found by its
                // text with the & accelerator marks removed.
                var name = All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                name.Text = path;
                All(dialog).OfType<Button>().First(b => new[] { "Save", "Open" }.Contains(b.Text.Replace("&", ""))).PerformClick();
            });
        }

        /// <summary>
        /// Depth first: each control comes before its descendants.
        /// </summary>
        private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        [Fact]
        public void GenerateInterpolatesSmoothsAndClears()
        {
            OpenTool();
            Send("{\"Name\":\"SetCameraPosition\",\"Data\":\"0 0 0 10 0 0\"}");
            Send("{\"Name\":\"SetPoint\"}", "PointsUpdated");
            Send("{\"Name\":\"SetCameraPosition\",\"Data\":\"100 0 0 110 0 0\"}");
            Send("{\"Name\":\"SetPoint\"}", "PointsUpdated");
            // Three frames between (0,0,0→10,0,0) and (100,0,0→110,0,0) give the linear midpoint:
            // position 50 and focus 60.
            Assert.Equal(new[] { "0 0 0 10 0 0", "50 0 0 60 0 0", "100 0 0 110 0 0" },
                Send("{\"Name\":\"Generate\",\"Data\":{\"frames\":3}}", "GeneratedUpdated").ToObject<string[]>());
            // The smoothed path keeps the first point and has more than two frames.
            var smooth = Send("{\"Name\":\"GenerateSmooth\",\"Data\":{\"frames\":4,\"interval\":5}}", "GeneratedUpdated").ToObject<string[]>();
            Assert.Equal("0 0 0 10 0 0", smooth.First());
            Assert.True(smooth.Length > 2);
            Assert.Empty(Send("{\"Name\":\"ClearGenerated\"}", "GeneratedUpdated"));
        }

        [Fact]
        public void FlightPathsAreCreatedSwitchedRenamedAndDeleted()
        {
            OpenTool();
            Send("{\"Name\":\"SetPoint\"}", "PointsUpdated");
            // Creating a path makes it the current one, and its id is kept for switching, renaming
            // and deleting.
            var paths = Send("{\"Name\":\"CreateFlightPath\",\"Data\":{\"name\":\"Облёт\"}}", "FlightPathsUpdated");
            var first = (string)paths["currentFlightPathId"];
            Assert.Equal("Облёт", (string)paths["paths"][0]["name"]);
            paths = Send("{\"Name\":\"SaveFlightPath\",\"Data\":{\"name\":\"Второй\"}}", "FlightPathsUpdated");
            Assert.Equal(2, paths["paths"].Count());
            // The CurrentFlightPathChanged reply carries just the id as its Data.
            Assert.Equal(first, (string)Send("{\"Name\":\"SwitchFlightPath\",\"Data\":{\"pathId\":\"" + first + "\"}}", "CurrentFlightPathChanged"));
            Send("{\"Name\":\"RenameFlightPath\",\"Data\":{\"pathId\":\"" + first + "\",\"name\":\"Вокруг\"}}", "FlightPathsUpdated");
            Assert.Equal(new[] { "Вокруг", "Второй" }, Index()["Paths"].Select(p => (string)p["Name"]));
            // The first path's file holds the one point set earlier.
            Assert.Single(JObject.Parse(File.ReadAllText(Path.Combine(Storage, "paths", "path_001.json")))["Points"]);
            paths = Send("{\"Name\":\"DeleteFlightPath\",\"Data\":{\"pathId\":\"" + first + "\"}}", "FlightPathsUpdated");
            Assert.Equal(new[] { "Второй" }, paths["paths"].Select(p => (string)p["name"]));
            Assert.Equal(new[] { "Второй" }, Index()["Paths"].Select(p => (string)p["Name"]));
        }

        [Fact]
        public void PlayMovesTheCameraThroughEveryFrame()
        {
            OpenTool();
            Send("{\"Name\":\"SetCameraPosition\",\"Data\":\"0 0 0 10 0 0\"}");
            Send("{\"Name\":\"SetPoint\"}", "PointsUpdated");
            Send("{\"Name\":\"SetCameraPosition\",\"Data\":\"100 0 0 110 0 0\"}");
            Send("{\"Name\":\"SetPoint\"}", "PointsUpdated");
            Send("{\"Name\":\"Generate\",\"Data\":{\"frames\":3}}", "GeneratedUpdated");
            Send("{\"Name\":\"SetCameraPosition\",\"Data\":\"5 5 5 6 6 6\"}");
            // Play leaves the camera on the last generated frame, whatever position it had before.
            Send("{\"Name\":\"Play\",\"Data\":{\"sleep\":5}}");
            Assert.Equal(new float[] { 100, 0, 0, 110, 0, 0 }, CameraNumbers());
            // Slider index 1 is the middle frame, (50,0,0) looking at (60,0,0).
            Send("{\"Name\":\"SetCameraPositionFromSlider\",\"Data\":{\"index\":1}}");
            Assert.Equal(new float[] { 50, 0, 0, 60, 0, 0 }, CameraNumbers());
        }

        [Fact]
        public void SavedViewKeepsCameraObjectsStyleAndScreenshotAndComesBack()
        {
            OpenTool();
            Send("{\"Name\":\"SetCameraPosition\",\"Data\":\"0 -8000 1500 2500 1000 1500\"}");
            Send("{\"Name\":\"AddView\"}", "ViewsUpdated");
            var view = JObject.Parse(File.ReadAllText(Path.Combine(Storage, "views", "view_001.json")));
            // The saved view lists all three objects as visible; other ids are filtered out by the
            // prefix.
            Assert.Equal(new[] { WallUid, Column1Uid, Column2Uid }, view["VisibleUniqueIds"].Select(u => (string)u).Where(u => u.StartsWith("6a1e")));
            Assert.Equal(2, (int)view["ViewVisualStyle"]);
            // The screenshot file starts with the first four bytes of the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(Storage, "views", "screenshots", "view_001.png")).Take(4));

            // Другая камера, колонна скрыта, вид - каркас; применение вида возвращает всё
            Send("{\"Name\":\"SetCameraPosition\",\"Data\":\"9000 9000 9000 0 0 0\"}");
            Ui(() => ((Renga.IModelView)App.ActiveView).SetObjectsVisibility(new[] { 12 }, false));
            Ui(() => ((Renga.IModelView)App.ActiveView).VisualStyle = Renga.VisualStyle.VisualStyle_Wireframe);
            // Applying the view restores the camera, shows column 2 again and brings back the
            // colour style.
            Send("{\"Name\":\"ApplyView\",\"Data\":{\"index\":0}}");
            Assert.Equal(new float[] { 0, -8000, 1500, 2500, 1000, 1500 }, CameraNumbers());
            Assert.True(Visible(12));
            Assert.Equal(Renga.VisualStyle.VisualStyle_Color, Ui(() => ((Renga.IModelView)App.ActiveView).VisualStyle));

            Send("{\"Name\":\"SetCameraPosition\",\"Data\":\"9000 9000 9000 0 0 0\"}");
            // UpdateView overwrites the stored camera with the current one; X becomes 9000.
            Send("{\"Name\":\"UpdateView\",\"Data\":{\"index\":0}}", "ViewsUpdated");
            Assert.Equal(9000f, (float)JObject.Parse(File.ReadAllText(Path.Combine(Storage, "views", "view_001.json")))["CameraPosition"]["X"], 0);
            Send("{\"Name\":\"RenameView\",\"Data\":{\"index\":0,\"name\":\"Фасад\"}}", "ViewsUpdated");
            Send("{\"Name\":\"UpdateViewDescription\",\"Data\":{\"index\":0,\"description\":\"с юга\"}}", "ViewsUpdated");
            Assert.Equal(("Фасад", "с юга"), ((string)Index()["Views"][0]["Name"], (string)Index()["Views"][0]["Description"]));
            Send("{\"Name\":\"DeleteView\",\"Data\":{\"index\":0}}", "ViewsUpdated");
            Assert.Empty(Index()["Views"]);
            // Deleting the view removes its screenshot as well.
            Assert.False(File.Exists(Path.Combine(Storage, "views", "screenshots", "view_001.png")));
        }

        [Fact]
        public void StartViewIsRestoredWhenTheProjectOpensAndStateClearsOnClose()
        {
            OpenTool();
            Send("{\"Name\":\"SetCameraPosition\",\"Data\":\"0 -8000 1500 2500 1000 1500\"}");
            Send("{\"Name\":\"AddView\"}", "ViewsUpdated");
            var id = (string)JObject.Parse(File.ReadAllText(Path.Combine(Storage, "views", "view_001.json")))["Id"];
            // A local view becomes the start view, recorded in the index as source and id.
            Send("{\"Name\":\"SetStartView\",\"Data\":{\"source\":\"local\",\"id\":\"" + id + "\"}}", "ViewsUpdated");
            Assert.Equal(("local", id), ((string)Index()["startView"]["source"], (string)Index()["startView"]["id"]));

            var before = Log().Length;
            Ui(() => App.CloseProject(true));
            // The host's project events reach the plug-in only through Bus, so the closed event is
            // published by hand.
            Ui(() => Bus.Publish(new Message("renga/event/project/closed", "{}")));
            Assert.Contains("message: {\"Name\":\"ViewsUpdated\",\"Data\":{\"views\":[],\"startView\":null}}", Log().Substring(before));

            // Модель еще закрыта: восстановление ждет ее на таймере
            Velveren.Import.Renga.RengaComLifecycleGuard.NotifyBeforeClose();
            Ui(() => App.OpenProject(ProjectPath));
            Ui(() => ((Renga.IModelView)App.ActiveView).SetObjectsVisibility(new[] { 12 }, false));
            // Column 2 is hidden first, so restoring the view has to show it again.
            Ui(() => Bus.Publish(new Message("renga/event/project/opened", JsonConvert.SerializeObject(new { filePath = ProjectPath }))));
            Assert.NotEqual(new float[] { 0, -8000, 1500, 2500, 1000, 1500 }, CameraNumbers());
            // After NotifyOpened the timer-driven restore can run, and the camera reaches the
            // start view.
            Velveren.Import.Renga.RengaComLifecycleGuard.NotifyOpened();
            WaitFor(() => CameraNumbers().SequenceEqual(new float[] { 0, -8000, 1500, 2500, 1000, 1500 }));
            Assert.True(Visible(12)); // объекты вида изолированы, то есть показаны
        }

        [Fact]
        public void ResetToolConfigRestoresTheSeed()
        {
            var relative = ToolPackageConventions.GetUserConfigRelativePath("Flight");
            Directory.CreateDirectory(Path.GetDirectoryName(PluginPaths.GetDefaultSeedPath(relative)));
            // The repository's seed is installed as the default seed before the tool opens, so the
            // reset has a known source.
            File.Copy(Path.Combine(Root, "004_RenteVoFlight", "seed", "config.json"), PluginPaths.GetDefaultSeedPath(relative), true);
            OpenTool();
            // A per-project value the reset must remove.
            Configuration<Config>.Instance.SetValue("cloudScopeByProject.abc", "org");
            Assert.Equal("Настройки сброшены", (string)Toast("{\"Name\":\"ResetToolConfig\"}"));
            // After the reset the user file is the seed, text for text.
            Assert.Equal(File.ReadAllText(PluginPaths.GetDefaultSeedPath(relative)), File.ReadAllText(PluginPaths.GetUserDataPath(relative)));
            Assert.Null(Configuration<Config>.Instance.JsonRoot["cloudScopeByProject"]["abc"]);
        }

        // ---------------- cloud views ----------------

        /// <summary>Сервер-заменитель на свободном порту, вход его пользователя</summary>
        private static void SignIn()
        {
            // The server is started once. Each sign-in rewrites the cloud settings with its
            // origin, reloads them and logs in synchronously.
            if (_port == 0)
                _port = StartTests.StartHost.StartOwnServer(Path.Combine(VelverenTests.TestProject.Dir, "flight-server"));
            File.WriteAllText(PluginPaths.GetUserDataPath(CloudSettings.FileName), JsonConvert.SerializeObject(new { publicOrigin = $"http://127.0.0.1:{_port}" }));
            Configuration<CloudSettings>.Instance.LoadConfig(CloudSettings.FileName);
            ZigguratDesktopSession.Instance.LoginWithBrowserAsync().GetAwaiter().GetResult();
        }

        private static string ProfilesDir => Path.Combine(VelverenTests.TestProject.Dir, "flight-server", "profiles");

        /// <summary>Набор видов этого проекта на сервере (файл профиля)</summary>
        private (string File, JObject Pack) ServerPack(string scope)
        {
            // Single requires exactly one profile with this scope for this test's project.
            var file = Directory.GetFiles(ProfilesDir, "*.json").Single(f =>
            {
                var p = JObject.Parse(File.ReadAllText(f));
                return (string)p["scope"] == scope && (string)p["body"]["projectId"] == ProjectUid;
            });
            return (file, JObject.Parse(File.ReadAllText(file)));
        }

        [Fact]
        public void CloudViewsAreAddedEditedAppliedAndDeletedOnTheServer()
        {
            SignIn();
            OpenTool();
            var before = Log().Length;
            Send("{\"Name\":\"ListCloudViewPacks\",\"Data\":{\"scope\":\"personal\"}}", "CloudViewsUpdated");
            Assert.Contains("\"loggedIn\":true", Log().Substring(before));
            Send("{\"Name\":\"SetCameraPosition\",\"Data\":\"0 -8000 1500 2500 1000 1500\"}");
            // The pack created on the server holds one view. Its screenshot is embedded as a WebP
            // data URL, and its camera is the one set just before.
            Send("{\"Name\":\"AddCloudView\",\"Data\":{\"scope\":\"personal\"}}", "CloudViewsUpdated");
            var (_, pack) = ServerPack("personal");
            var packId = (string)pack["id"];
            var view = Assert.Single(pack["body"]["views"]);
            Assert.StartsWith("data:image/webp;base64,", (string)view["ScreenshotPath"]);
            Assert.Equal(-8000f, (float)view["CameraPosition"]["Y"]);

            // Every later call addresses the view by scope, pack id and index.
            var target = "\"scope\":\"personal\",\"packId\":\"" + packId + "\",\"index\":0";
            Send("{\"Name\":\"RenameCloudView\",\"Data\":{" + target + ",\"name\":\"Юг\"}}", "CloudViewsUpdated");
            Send("{\"Name\":\"UpdateCloudViewDescription\",\"Data\":{" + target + ",\"description\":\"вход\"}}", "CloudViewsUpdated");
            Send("{\"Name\":\"SetCameraPosition\",\"Data\":\"9000 9000 9000 0 0 0\"}");
            Send("{\"Name\":\"UpdateCloudView\",\"Data\":{" + target + "}}", "CloudViewsUpdated");
            var stored = ServerPack("personal").Pack["body"]["views"][0];
            Assert.Equal(("Юг", "вход", 9000f), ((string)stored["Name"], (string)stored["Description"], (float)stored["CameraPosition"]["X"]));

            Send("{\"Name\":\"SetCameraPosition\",\"Data\":\"1 1 1 0 0 0\"}");
            // The camera goes back to X 9000, the position stored by UpdateCloudView, and the test
            // waits for it.
            Send("{\"Name\":\"ApplyCloudView\",\"Data\":{" + target + "}}");
            WaitFor(() => CameraNumbers()[0] == 9000);

            Send("{\"Name\":\"DeleteCloudView\",\"Data\":{" + target + "}}", "CloudViewsUpdated");
            Assert.Empty(ServerPack("personal").Pack["body"]["views"]);
        }

        // ---------------- faults ----------------

        [Fact]
        public void CloudViewOfAnotherAuthorIsNotChanged()
        {
            SignIn();
            OpenTool();
            Send("{\"Name\":\"AddCloudView\",\"Data\":{\"scope\":\"org\"}}", "CloudViewsUpdated");
            var (file, pack) = ServerPack("org");
            // The file on the server is edited directly to give the pack another owner.
            pack["ownerLogin"] = "someone-else";
            File.WriteAllText(file, pack.ToString());
            Assert.Equal("Изменять вид может только автор",
                (string)Toast("{\"Name\":\"RenameCloudView\",\"Data\":{\"scope\":\"org\",\"packId\":\"" + pack["id"] + "\",\"index\":0,\"name\":\"Чужой\"}}"));
            Assert.NotEqual("Чужой", (string)ServerPack("org").Pack["body"]["views"][0]["Name"]);
        }

        [Fact]
        public void CloudViewNeedsSignIn()
        {
            // Logs out first, since an earlier test may have signed in.
            ZigguratDesktopSession.Instance.LogoutAsync().GetAwaiter().GetResult();
            OpenTool();
            Assert.Equal("Войдите с помощью Зиккурат", (string)Toast("{\"Name\":\"AddCloudView\",\"Data\":{\"scope\":\"personal\"}}"));
        }

        [Fact]
        public void ViewWhoseObjectsAreGoneWarns()
        {
            OpenTool();
            Send("{\"Name\":\"AddView\"}", "ViewsUpdated");
            // Тот же проект, но его объекты заменены другими
            Ui(() => App.CloseProject(true));
            // Same ids, new unique ids, so the saved view's objects no longer exist in the model.
            WriteProject(Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
            Ui(() => App.OpenProject(ProjectPath));
            Assert.Equal("Объекты этого вида в модели не найдены (удалены или заменены).", (string)Toast("{\"Name\":\"ApplyView\",\"Data\":{\"index\":0}}"));
        }

        [Fact]
        public void DeletingTheStartViewClearsIt()
        {
            OpenTool();
            Send("{\"Name\":\"AddView\"}", "ViewsUpdated");
            var id = (string)JObject.Parse(File.ReadAllText(Path.Combine(Storage, "views", "view_001.json")))["Id"];
            Send("{\"Name\":\"SetStartView\",\"Data\":{\"source\":\"local\",\"id\":\"" + id + "\"}}", "ViewsUpdated");
            Send("{\"Name\":\"DeleteView\",\"Data\":{\"index\":0}}", "ViewsUpdated");
            Assert.Null(Index()["startView"]);
        }

        [Fact]
        public void DamagedIndexIsNotOverwritten()
        {
            OpenTool();
            Send("{\"Name\":\"AddView\"}", "ViewsUpdated");
            var file = Path.Combine(Storage, "index.json");
            // Cutting the closing braces leaves an index that cannot be parsed.
            var damaged = File.ReadAllText(file).TrimEnd().TrimEnd('}');
            File.WriteAllText(file, damaged);
            // Send still waits for JobDone; the damaged file must be left byte for byte as it was.
            Send("{\"Name\":\"SetStartView\",\"Data\":{\"source\":\"local\",\"id\":\"x\"}}");
            Assert.Equal(damaged, File.ReadAllText(file));
        }

        [Fact]
        public void BadInputIsReportedAndChangesNothing()
        {
            OpenTool();
            Send("{\"Name\":\"SetCameraPosition\",\"Data\":\"0 0 0 10 0 0\"}");
            // The malformed position is reported with a toast, and the camera stays where it was
            // set before.
            Assert.Equal("Ошибка установки позиции камеры", (string)Toast("{\"Name\":\"SetCameraPosition\",\"Data\":\"1 2 x\"}"));
            Send("{\"Name\":\"Play\"}");
            Assert.Equal(new float[] { 0, 0, 0, 10, 0, 0 }, CameraNumbers());
            // A non-numeric point index and an out-of-range view index are each reported with
            // their own message.
            Assert.Equal("Неверный индекс точки", (string)Toast("{\"Name\":\"DeletePoint\",\"Data\":{\"index\":\"first\"}}"));
            Assert.Equal("Неверный индекс вида", (string)Toast("{\"Name\":\"ApplyView\",\"Data\":{\"index\":5}}"));
        }
    }
}
