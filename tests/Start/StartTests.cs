using System.Collections;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Velveren.Common;
using Velveren.Interface;
using Xunit;
using Message = Velveren.Interface.Message;

namespace StartTests
{
    /// <summary>
    /// xUnit builds one StartHost for every class in the "Start" collection and does not run these
    /// classes in parallel, which the shared project and broker need.
    /// </summary>
    [Collection("Start")]
    public class StartTests
    {
        private readonly StartHost _host;

        public StartTests(StartHost host) => _host = host;

        /// <summary>
        /// Read afresh on each access; keys start with a tool file's name followed by a comma,
        /// values are the loaded tool plug-ins.
        /// </summary>
        private IDictionary Plugins => (IDictionary)StartHost.Field(_host.InitApp, "plugins");

        [Fact]
        public void Start_LoadsEveryToolAndPlacesTheMenuButton()
        {
            Assert.True(_host.Initialized);
            var toolFiles = PluginToolCatalog.ListPluginFiles(StartHost.PluginDir);
            // Equal counts plus one key per file means each tool file produced exactly one
            // plug-in.
            Assert.Equal(toolFiles.Count, Plugins.Count);
            foreach (var file in toolFiles)
                Assert.Contains(Plugins.Keys.Cast<string>(), k => k.StartsWith(Path.GetFileNameWithoutExtension(file) + ","));
            Assert.Contains(_host.HostUi.PrimaryPanel.SelectMany(p => p.Buttons), b => b.DisplayName == "Зиккурат");
        }

        [Fact]
        public void ToolMenu_ListsThePlacedActionsThenSettings_AndARowRunsItsAction()
        {
            var button = _host.HostUi.PrimaryPanel.SelectMany(p => p.Buttons).Single(b => b.DisplayName == "Зиккурат");
            // Triggering the button fills and shows the dropdown, so its items are only read after
            // this call.
            _host.Ui(button.Trigger);
            var menu = (ToolStripDropDown)StartHost.Field(_host.InitApp, "_openAssemblyMenu");
            var rows = _host.Ui(() => menu.Items.Cast<ToolStripItem>().Where(i => !(i is ToolStripSeparator)).ToList());
            var titles = rows.Select(r => r.Text).ToList();
            // Tools with null Actions contribute no rows; only actions placed in the plug-in menu
            // are expected in the dropdown.
            var toolRows = Plugins.Values.Cast<IRengaPlugin>().SelectMany(p => p.Actions ?? new List<RengaAction>())
                .Where(a => a.ActionMenu == ActionRengaMenu.ObnobexPluginMenu).Select(a => a.Title).ToList();
            // Both sides are sorted, so only the set of rows before "Настройки" matters: titles
            // [B, A, Настройки] give [A, B], which equals the tool rows [A, B].
            Assert.Equal(toolRows.OrderBy(t => t), titles.TakeWhile(t => t != "Настройки").OrderBy(t => t));
            Assert.Contains("Настройки", titles);

            _host.Ui(() => rows.Single(r => r.Text == "Настройки").PerformClick());
            // The settings window appears asynchronously; WaitFor polls and fails the test after
            // its default timeout.
            StartHost.WaitFor(() => _host.Ui(() => StartHost.SettingsWindow() != null));
        }

        [Fact]
        public void Broker_DeliversPostedMessagesToMatchingSubscribersOnTheUiThread()
        {
            var all = _host.Listen("test/http/#");
            var exact = _host.Listen("test/http/a");
            var other = _host.Listen("test/other");
            // The topic is posted with capitals and the payload as an escaped JSON string; the
            // asserts below show it arrives lowercased and unescaped.
            Assert.Equal(HttpStatusCode.OK, Post("{\"Topic\":\"Test/HTTP/a\",\"Payload\":\"{\\\"x\\\":1}\"}", "application/json"));
            // Handlers add from the UI thread, so both lists are read under their locks.
            StartHost.WaitFor(() => { lock (all) lock (exact) return all.Count == 1 && exact.Count == 1; });
            Assert.Equal("test/http/a", all[0].Message.Topic);
            Assert.Equal("{\"x\":1}", all[0].Message.Payload);
            // Delivery is marshalled onto the fixture's UI thread, not the HTTP listener's thread.
            Assert.Equal(_host.UiThreadId, all[0].Thread);
            // A handler subscribed and unsubscribed under a name with capitals gets nothing
            var unsubscribed = new List<Message>();
            Action<Message> handler = m => { lock (unsubscribed) unsubscribed.Add(m); };
            _host.Broker.Subscribe("test/http/Gone", handler);
            _host.Broker.Unsubscribe("test/http/Gone", handler);
            // Waiting until "all" reaches two proves this post was delivered, and the sleep gives
            // any late delivery time to land before the empty checks.
            Assert.Equal(HttpStatusCode.OK, Post("{\"Topic\":\"test/http/gone\",\"Payload\":\"{}\"}", "application/json"));
            StartHost.WaitFor(() => { lock (all) return all.Count == 2; });
            Thread.Sleep(200);
            Assert.Empty(other);
            Assert.Empty(unsubscribed);
        }

        [Fact]
        public void Broker_RejectsWrongRequestsAndTopics()
        {
            // The listener checks the content type before parsing the body, then rejects invalid
            // JSON and any method other than POST.
            Assert.Equal(HttpStatusCode.UnsupportedMediaType, Post("{}", "text/plain"));
            Assert.Equal(HttpStatusCode.BadRequest, Post("{not json", "application/json"));
            using (var client = new HttpClient())
                Assert.Equal(HttpStatusCode.MethodNotAllowed, client.GetAsync("http://localhost:8888/").Result.StatusCode);
            // Publishing needs a non-empty topic without wildcards, and "#" is accepted only as
            // the last level of a subscription pattern.
            Assert.Throws<ArgumentException>(() => _host.Broker.Publish(new Message("", "{}")));
            Assert.Throws<ArgumentException>(() => _host.Broker.Publish(new Message("renga/#", "{}")));
            Assert.Throws<ArgumentException>(() => _host.Broker.Subscribe("renga/#/x", m => { }));
        }

        [Fact]
        public void HostEvents_ProjectViewAndJournalArePublished()
        {
            var events = _host.Listen("renga/event/#");
            // Closing with true and reopening yields the three project events in the order
            // asserted below.
            _host.Ui(() => _host.App.CloseProject(true));
            _host.Ui(() => _host.App.OpenProject(_host.ProjectPath));
            StartHost.WaitFor(() => Topics(events).Contains("renga/event/project/opened"));
            // Take(3) ignores project events published later by other activity on the same
            // subscription.
            Assert.Equal(new[] { "renga/event/project/before_close", "renga/event/project/closed", "renga/event/project/opened" },
                Topics(events).Where(t => t.StartsWith("renga/event/project/")).Take(3));
            lock (events)
                Assert.Equal(_host.ProjectPath, (string)JObject.Parse(events.Last(e => e.Message.Topic == "renga/event/project/opened").Message.Payload)["filePath"]);

            _host.Ui(() => _host.App.ActivateView(Renga.ViewType.ViewType_Level));
            StartHost.WaitFor(() => Topics(events).Contains("renga/event/view/changed"));

            Thread.Sleep(500); // the journal watcher reads from the end of the file
            // The edit runs inside an operation on the UI thread; Apply writes the change that the
            // journal watcher then reports as a delta.
            _host.Ui(() =>
            {
                var project = _host.App.Project;
                var operation = project.CreateOperation();
                operation.Start();
                // Properties are looked up by the definition's GUID string, here the "Марка"
                // property of the wall with id 10.
                project.Model.GetObjects().GetById(10).GetProperties().GetS(StartHost.MarkId.ToString()).SetStringValue("С-2");
                operation.Apply();
            });
            StartHost.WaitFor(() => Topics(events).Contains("renga/event/navigator/journalrawdelta"));
            lock (events)
            {
                var delta = JObject.Parse(events.First(e => e.Message.Topic == "renga/event/navigator/journalrawdelta").Message.Payload);
                // The delta names both the edited object's uniqueId and the edited property's id.
                Assert.Contains(StartHost.WallUid.ToString(), delta["editedUniqueIds"].Values<string>());
                Assert.Contains(StartHost.MarkId.ToString(), delta["editedPropertyIds"].Values<string>());
            }
        }

        [Fact]
        public void HostWindow_OpenProjectButton_ClosesTheProjectAndOpensTheChosenFile()
        {
            var events = _host.Listen("renga/event/project/#");
            var second = Path.Combine(Path.GetDirectoryName(_host.ProjectPath), "second.json");
            File.Copy(_host.ProjectPath, second, true);
            // The host example's window class is loaded from its executable and built around the
            // fixture's application object.
            var hostForm = Assembly.LoadFrom(Path.Combine(StartHost.FindRoot(), "build", "host", "RengaHost.exe")).GetType("RengaHost.HostForm");
            var window = _host.Ui(() => (Form)Activator.CreateInstance(hostForm, _host.App));
            try
            {
                _host.Ui(window.Show);
                // The file dialog is modal: the button is pressed from the window's queue, the dialog filled in once it shows
                _host.Ui(() => window.BeginInvoke(new Action(All(window).OfType<Button>().Single(b => b.Text == "Open project...").PerformClick)));
                StartHost.WaitFor(() => _host.Ui(() => Application.OpenForms.Cast<Form>().Any(f => f.Text == "Open")));
                _host.Ui(() =>
                {
                    var dialog = Application.OpenForms.Cast<Form>().Single(f => f.Text == "Open");
                    // The editable combo box is the dialog's file name field.
                    All(dialog).OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = second;
                    All(dialog).OfType<Button>().Single(b => b.Text == "Open").PerformClick();
                });
                StartHost.WaitFor(() => Topics(events).Contains("renga/event/project/opened"));
                Assert.Equal(new[] { "renga/event/project/before_close", "renga/event/project/closed", "renga/event/project/opened" }, Topics(events));
                lock (events)
                    Assert.Equal(second, (string)JObject.Parse(events.Last().Message.Payload)["filePath"]);
                // The window title follows the opened file.
                Assert.Equal("RengaHost - " + second, _host.Ui(() => window.Text));
            }
            finally
            {
                // The window is closed and the fixture's project reopened even when an assert
                // fails, so later tests see the usual project.
                _host.Ui(window.Close);
                _host.Ui(() => _host.App.OpenProject(_host.ProjectPath));
            }
        }

        [Fact]
        public void SettingsWindow_AnswersSavesResetsAndEnsuresTheWorksetProperty()
        {
            var changed = _host.Listen("renga/settings/changed");
            // Reopening first ensures the project holds the "Марка" property the catalog check
            // expects.
            _host.Ui(() => _host.App.OpenProject(_host.ProjectPath));
            _host.OpenSettings();

            _host.SendToSettings("{\"action\":\"requestHostSettings\"}");
            StartHost.WaitFor(() => _host.SettingsLog().Contains("applyHostSettings"));

            _host.SendToSettings("{\"action\":\"saveHostSettings\",\"experimental\":{\"hoverTooltipEnabled\":true,\"hoverTooltipPropertyIds\":[\"" + StartHost.MarkId + "\"]}}");
            StartHost.WaitFor(() => { lock (changed) return changed.Count > 0; });
            var settings = Configuration<HostSharedSettings>.Instance;
            Assert.True(settings.ConfigObject.Experimental.HoverTooltipEnabled);
            // The saved settings are also written to the user data file as indented JSON.
            Assert.Contains("\"HoverTooltipEnabled\": true", File.ReadAllText(PluginPaths.GetUserDataPath(ToolPackageConventions.GetHostSharedSettingsRelativePath())));

            _host.SendToSettings("{\"action\":\"resetHostSettings\"}");
            // Reset restores defaults, so the experimental flag set above turns off again.
            StartHost.WaitFor(() => !Configuration<HostSharedSettings>.Instance.ConfigObject.Experimental.HoverTooltipEnabled);

            _host.SendToSettings("{\"action\":\"requestPropertyCatalog\"}");
            StartHost.WaitFor(() => _host.SettingsLog().Contains("applyPropertyCatalog") && _host.SettingsLog().Contains("Марка"));

            _host.SendToSettings("{\"action\":\"ensureBuiltInWorksetProperty\"}");
            StartHost.WaitFor(() => _host.SettingsLog().Contains("onBuiltInWorksetPropertyResult"));
            var pm = _host.Ui(() => _host.App.Project.PropertyManager);
            Assert.True(Velveren.Import.Renga.App.IsBuiltInWorksetPropertyRegistered(pm));

            // The file manager (stubs/Explorer) opens the log's folder with the log selected
            Assert.True(File.Exists(PluginLogLevel.LogFilePath));
            _host.SendToSettings("{\"action\":\"openPluginLog\"}");
            StartHost.WaitFor(() => StartHost.ProcessesWith("explorer.exe", "/select," + PluginLogLevel.LogFilePath).Any());
            StartHost.Kill(StartHost.ProcessesWith("explorer.exe"));
        }

        [Fact]
        public void ErrorStatistics_AtMostTwentyAnHour()
        {
            var sink = _host.InitApp.GetType().Assembly.GetType("RenteVo.Renga.Statistic.ErrorStatSink");
            System.Reflection.FieldInfo Static(string name) => sink.GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            // Moving the window start two hours back makes the sink open a new hour window on the
            // next error.
            Static("WindowStartUtc").SetValue(null, DateTime.UtcNow.AddHours(-2)); // the hour of earlier errors is over
            var logger = NLog.LogManager.GetLogger("RenteVo.StartTests");
            for (int i = 0; i < 25; i++) logger.Error("test failure " + i);
            // Twenty-five errors give a count of 20, since errors past the cap are not counted,
            // and the cap flag is set.
            Assert.Equal(20, (int)Static("WindowCount").GetValue(null));
            Assert.True((bool)Static("SentCap").GetValue(null));
            var accumulator = StartHost.Field(_host.InitApp, "_dataAccumulator");
            var rows = ((IEnumerable)StartHost.Field(accumulator, "_dataBuffer")).Cast<object>()
                .Select(d => d.GetType().GetProperty("PluginAction").GetValue(d) + " " + d.GetType().GetProperty("AdditionalData").GetValue(d))
                .Concat(File.Exists(Path.Combine(_host.ServerDir, "statistics.jsonl")) ? File.ReadAllLines(Path.Combine(_host.ServerDir, "statistics.jsonl")) : new string[0]);
            Assert.Contains(rows, r => r.Contains("LogError") && r.Contains("test failure 0"));
        }

        private static HttpStatusCode Post(string body, string contentType)
        {
            using var client = new HttpClient();
            // Blocks on the result and returns only the status code; error codes do not throw.
            return client.PostAsync("http://localhost:8888/", new StringContent(body, Encoding.UTF8, contentType)).Result.StatusCode;
        }

        private static IEnumerable<Control> All(Control control) =>
            control.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

        private static List<string> Topics(List<(Message Message, int Thread)> events)
        {
            // Returns a snapshot taken under the lock, since handlers add to the list from the UI
            // thread.
            lock (events) return events.Select(e => e.Message.Topic).ToList();
        }
    }
}
