using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json;
using Velveren.Interface;
using Xunit;
using Message = Velveren.Interface.Message;

namespace StartTests
{
    /// <summary>
    /// The host example's part for the start tests: one UI thread with a message loop, a project
    /// opened in the host stand-in, and RenteVo.Renga.dll loaded from the built plug-in folder
    /// (build/plugin, with its tools/) and initialized, as stubs/RengaHost does.
    /// </summary>
    public sealed class StartHost : IDisposable
    {
        public static readonly string PluginDir = Path.Combine(FindRoot(), "build", "plugin");
        public readonly string ProjectPath;
        public readonly Renga.ApplicationClass App;
        public readonly object InitApp;
        public readonly bool Initialized;
        public int UiThreadId;
        public readonly string ServerDir;
        private readonly System.Diagnostics.Process _server;
        private Control _ui;

        public StartHost()
        {
            _ = VelverenTests.TestProject.Dir; // the user data folder of the test run
            // The seed files of the plug-in folder (and its tools' configs), beside the Velveren.dll this process uses
            var velverenDir = Path.GetDirectoryName(typeof(Velveren.Common.PluginPaths).Assembly.Location);
            foreach (var seed in Directory.GetFiles(PluginDir, "*.json").Append(Path.Combine(PluginDir, "NLog.config")))
                File.Copy(seed, Path.Combine(velverenDir, Path.GetFileName(seed)), true);
            CopyTree(Path.Combine(PluginDir, "tools"), Path.Combine(velverenDir, "tools"), "config.json");
            ProjectPath = Path.Combine(VelverenTests.TestProject.Dir, "start.json");
            File.WriteAllText(ProjectPath, JsonConvert.SerializeObject(new
            {
                levels = new[] { new { id = 1, name = "Этаж 1", elevation = 0 } },
                propertyDefinitions = new[] { new { id = MarkId, name = "Марка", type = "String" } },
                objects = new[]
                {
                    new { id = 10, uniqueId = WallUid, type = "Wall", name = "Стена 1", levelId = 1,
                          placement = new[] { 0, 0, 0 }, box = new[] { 5000, 200, 3000 },
                          properties = new[] { new { guid = MarkId, name = "Марка", type = "String", value = "С-1" } } },
                },
            }));
            // The host example's folder first in PATH (explorer.exe), as RengaHost sets it
            Environment.SetEnvironmentVariable("PATH", Path.Combine(FindRoot(), "build", "host") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // The local server stand-in (stubs/Server) on the shipped data, where the seed settings point
            ServerDir = Path.Combine(VelverenTests.TestProject.Dir, "server");
            _server = StartServer(ServerDir, 8790);
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                _ui = new Control();
                _ui.CreateControl();
                UiThreadId = Thread.CurrentThread.ManagedThreadId;
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            App = Ui(() => new Renga.ApplicationClass());
            Assert.Equal(0, Ui(() => App.OpenProject(ProjectPath)));
            var assembly = Assembly.LoadFrom(Path.Combine(PluginDir, "RenteVo.Renga.dll"));
            var type = assembly.GetExportedTypes().Single(t => typeof(Renga.IPlugin).IsAssignableFrom(t));
            InitApp = Ui(() => Activator.CreateInstance(type));
            Initialized = Ui(() => ((Renga.IPlugin)InitApp).Initialize(PluginDir));
        }

        public static readonly Guid MarkId = new Guid("3f1d0d2e-6b1a-4c55-8f2e-1b6a2e9c7d10");
        public static readonly Guid WallUid = new Guid("6a1e2f0c-1a2b-4c3d-8e9f-000000000010");

        public Renga.UIClass HostUi => (Renga.UIClass)App.UI;

        public IMessageBroker Broker => (IMessageBroker)Field(InitApp, "_broker");

        public T Ui<T>(Func<T> f) => (T)_ui.Invoke(f);

        public void Ui(Action a) => _ui.Invoke(a);

        public static object Field(object o, string name) =>
            o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static).GetValue(o);

        /// <summary>
        /// Waits (the UI thread keeps pumping) until the condition holds
        /// </summary>
        public static void WaitFor(Func<bool> condition, int ms = 5000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// The processes whose command line holds every part (programs the plug-ins start)
        /// </summary>
        public static List<int> ProcessesWith(params string[] parts) =>
            Directory.GetDirectories("/proc").Select(d => int.TryParse(Path.GetFileName(d), out var id) ? id : 0).Where(id =>
            {
                try { return id > 0 && parts.All(File.ReadAllText($"/proc/{id}/cmdline").Replace('\0', ' ').Contains); }
                catch (IOException) { return false; }
            }).ToList();

        public static void Kill(IEnumerable<int> pids)
        {
            foreach (var pid in pids)
                try { System.Diagnostics.Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
        }

        /// <summary>
        /// Presses a row of the tool menu under the host's "Зиккурат" button, over the host's main
        /// window (the window tool windows are shown over)
        /// </summary>
        public void PressToolMenuRow(string row)
        {
            Ui(() => { if (Application.OpenForms.Count == 0) new Form { Text = "Renga" }.Show(); });
            var button = HostUi.PrimaryPanel.SelectMany(p => p.Buttons).Single(b => b.DisplayName == "Зиккурат");
            Ui(button.Trigger);
            var menu = (ToolStripDropDown)Field(InitApp, "_openAssemblyMenu");
            Ui(() => menu.Items.Cast<ToolStripItem>().Single(i => i.Text == row).PerformClick());
        }

        /// <summary>
        /// A server stand-in of a test class's own, on a free port; it ends with the test process
        /// </summary>
        public static int StartOwnServer(string dataDir)
        {
            var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            var port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var server = StartServer(dataDir, port);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill();
            return port;
        }

        /// <summary>
        /// The server stand-in on a data folder that holds the shipped data (build/server-data); its
        /// id goes to the file tests/run names in TEST_SERVER_PIDS (the run stops it by that id)
        /// </summary>
        private static System.Diagnostics.Process StartServer(string dataDir, int port)
        {
            CopyServerData(dataDir);
            var server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono",
                $"\"{Path.Combine(FindRoot(), "build", "server", "LocalServer.exe")}\" \"{dataDir}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true });
            if (Environment.GetEnvironmentVariable("TEST_SERVER_PIDS") is string pids && pids.Length > 0) File.AppendAllText(pids, server.Id + "\n");
            // The server writes a line when it listens, then one per request (read on, so its pipe never fills)
            var listening = new ManualResetEventSlim();
            server.OutputDataReceived += (_, _) => listening.Set();
            server.BeginOutputReadLine();
            listening.Wait(20000);
            return server;
        }

        /// <summary>
        /// The shipped server data as the build lays it out (build/server-data) copied over a data folder
        /// </summary>
        public static void CopyServerData(string dataDir) => CopyTree(Path.Combine(FindRoot(), "build", "server-data"), dataDir, "*");

        private static void CopyTree(string from, string to, string pattern)
        {
            foreach (var file in Directory.GetFiles(from, pattern, SearchOption.AllDirectories))
            {
                var copy = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy, true);
            }
        }

        /// <summary>
        /// Keeps whole what the browser stand-in of a tool window posts (its visible log shortens
        /// long lines): each line also goes to posted; once for each browser
        /// </summary>
        public static void TapPosted(object core, List<string> posted)
        {
            var field = core.GetType().GetField("_log", BindingFlags.Instance | BindingFlags.NonPublic);
            var log = (Action<string>)field.GetValue(core);
            if (log.Target is PostedTap) return;
            field.SetValue(core, (Action<string>)new PostedTap { Log = log, Posted = posted }.Add);
        }

        private sealed class PostedTap
        {
            public Action<string> Log;
            public List<string> Posted;
            public void Add(string line) { lock (Posted) Posted.Add(line); Log(line); }
        }

        /// <summary>
        /// Collects the broker messages of a topic pattern, with the thread each arrived on
        /// </summary>
        public List<(Message Message, int Thread)> Listen(string pattern)
        {
            var got = new List<(Message, int)>();
            Broker.Subscribe(pattern, m => { lock (got) got.Add((m, Thread.CurrentThread.ManagedThreadId)); });
            return got;
        }

        /// <summary>
        /// The settings window (the "Настройки" row), its browser stand-in's input line and log
        /// </summary>
        public void OpenSettings()
        {
            Ui(() => InitApp.GetType().GetMethod("OpenHostSettingsWindow", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(InitApp, null));
            WaitFor(() => Ui(() => SettingsWindow() != null));
        }

        public static Form SettingsWindow() =>
            Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "HostSettingsWeb");

        private Microsoft.Web.WebView2.WinForms.WebView2 SettingsBrowser() =>
            (Microsoft.Web.WebView2.WinForms.WebView2)Ui(() => Field(SettingsWindow(), "webView2"));

        public void SendToSettings(string json) => Ui(() => SettingsBrowser().SendFromPage(json));

        public string SettingsLog() => Ui(() => ((TextBox)Field(SettingsBrowser(), "_log")).Text);

        public void Dispose()
        {
            Ui(() => ((Renga.IPlugin)InitApp).Stop());
            Ui(Application.ExitThread);
            _server.Kill();
        }

        public static string FindRoot()
        {
            var dir = Path.GetDirectoryName(typeof(StartHost).Assembly.Location);
            while (dir != null && !File.Exists(Path.Combine(dir, "RengaPlugin.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }

    [CollectionDefinition("Start")]
    public class StartCollection : ICollectionFixture<StartHost> { }
}
