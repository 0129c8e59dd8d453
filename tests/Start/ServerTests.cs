using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Velveren.Common;
using Velveren.Interface;
using Xunit;
using Message = Velveren.Interface.Message;

namespace StartTests
{
    /// <summary>
    /// Jobs of the start that go to the local server stand-in: sign-in, community themes,
    /// statistics and the update channel, through the settings window and InitApp
    /// </summary>
    [Collection("Start")]
    public class ServerTests
    {
        private readonly StartHost _host;

        public ServerTests(StartHost host) => _host = host;

        [Fact]
        public void SignIn_LoginAndLogoutAnswerTheSessionAndPublishItsChange()
        {
            var changed = _host.Listen("ziggurat/session/changed");
            OpenSettings();
            var mark = Log().Length;
            Send("{\"action\":\"zigguratLogin\"}");
            StartHost.WaitFor(() => Log().Substring(mark).Contains("applyZigguratSession({\"loggedIn\":true"));
            StartHost.WaitFor(() => { lock (changed) return changed.Count == 1; });
            mark = Log().Length;
            Send("{\"action\":\"zigguratLogout\"}");
            StartHost.WaitFor(() => Log().Substring(mark).Contains("applyZigguratSession({\"loggedIn\":false"));
            StartHost.WaitFor(() => { lock (changed) return changed.Count == 2; });
            Assert.False(ZigguratDesktopSession.Instance.IsLoggedIn);
        }

        [Fact]
        public void CommunityThemes_AreStoredOnTheServer()
        {
            OpenSettings();
            Send("{\"action\":\"zigguratLogin\"}");
            StartHost.WaitFor(() => ZigguratDesktopSession.Instance.IsLoggedIn);
            var profiles = Path.Combine(_host.ServerDir, "profiles");
            Directory.CreateDirectory(profiles);
            var others = Directory.GetFiles(profiles);
            Send("{\"action\":\"saveCommunityTheme\",\"displayName\":\"Море\",\"accentLight\":\"#123456\",\"accentDark\":\"#234567\",\"bgLight\":\"#FFFFFF\",\"bgDark\":\"#000000\"}");
            StartHost.WaitFor(() => Log().Contains("onCommunityThemeSaved") && Log().Contains("applyCommunityThemes"));
            var id = Path.GetFileNameWithoutExtension(Directory.GetFiles(profiles).Except(others).Single());

            Send("{\"action\":\"renameCommunityTheme\",\"id\":\"" + id + "\",\"displayName\":\"Океан\"}");
            StartHost.WaitFor(() => Log().Contains("onCommunityThemeRenamed"));
            Send("{\"action\":\"updateCommunityTheme\",\"id\":\"" + id + "\",\"accentLight\":\"#654321\",\"accentDark\":\"#234567\",\"bgLight\":\"#FFFFFF\",\"bgDark\":\"#000000\"}");
            StartHost.WaitFor(() => Log().Contains("onCommunityThemeUpdated"));
            var stored = File.ReadAllText(Path.Combine(profiles, id + ".json"));
            Assert.Contains("Океан", stored);
            Assert.Contains("#654321", stored);

            Send("{\"action\":\"loadCommunityThemeColors\",\"ids\":[\"" + id + "\"]}");
            StartHost.WaitFor(() => Log().Contains("applyCommunityThemeColors") && Log().Split('\n').Last(l => l.Contains("applyCommunityThemeColors")).Contains("#654321"));
            Send("{\"action\":\"applyCommunityTheme\",\"id\":\"" + id + "\"}");
            StartHost.WaitFor(() => Log().Contains("window.applyCommunityTheme"));

            Send("{\"action\":\"deleteCommunityTheme\",\"id\":\"" + id + "\"}");
            StartHost.WaitFor(() => !File.Exists(Path.Combine(profiles, id + ".json")));
            Send("{\"action\":\"zigguratLogout\"}");
            StartHost.WaitFor(() => !ZigguratDesktopSession.Instance.IsLoggedIn);
        }

        [Fact]
        public void Statistics_AreSignedAndKeptByTheServer()
        {
            _host.Broker.Publish(new Message("renga/stat/Probe/Run/", "{\"n\":1}"));
            var accumulator = StartHost.Field(_host.InitApp, "_dataAccumulator");
            StartHost.WaitFor(() => ((System.Collections.IEnumerable)StartHost.Field(accumulator, "_dataBuffer")).Cast<object>()
                .Any(d => (string)d.GetType().GetProperty("PluginName").GetValue(d) == "probe"));
            ((Task)accumulator.GetType().GetMethod("FlushAsync").Invoke(accumulator, new object[] { CancellationToken.None })).Wait();
            var rows = File.ReadAllLines(Path.Combine(_host.ServerDir, "statistics.jsonl"));
            Assert.Contains(rows, r => r.Contains("\"probe\"") && r.Contains("\"run\""));
            Assert.Contains(rows, r => r.Contains("\"launcher\"") && r.Contains("\"start\""));
        }

        [Fact]
        public void UpdateChannel_IsSwitchedOnlyWhenConfirmed()
        {
            OpenSettings();
            var before = UpdateChannelStore.Read();
            Send("{\"action\":\"switchUpdateChannel\",\"channel\":\"dev\"}");
            StartHost.WaitFor(() => Log().Contains("onUpdateChannelSwitchResult({\"ok\":false"));
            Assert.Equal(before, UpdateChannelStore.Read());
            Send("{\"action\":\"switchUpdateChannel\",\"channel\":\"dev\",\"confirmed\":true}");
            StartHost.WaitFor(() => Log().Contains("onUpdateChannelSwitchResult({\"ok\":true,\"channel\":\"dev\""));
            Assert.Equal("dev", UpdateChannelStore.Read());
        }

        private void OpenSettings()
        {
            _host.Ui(() => _host.InitApp.GetType().GetMethod("OpenHostSettingsWindow", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(_host.InitApp, null));
            StartHost.WaitFor(() => _host.Ui(() => Window() != null));
        }

        private static Form Window() =>
            Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "HostSettingsWeb");

        private Microsoft.Web.WebView2.WinForms.WebView2 Browser() =>
            (Microsoft.Web.WebView2.WinForms.WebView2)_host.Ui(() => StartHost.Field(Window(), "webView2"));

        private void Send(string json) => _host.Ui(() => Browser().SendFromPage(json));

        private string Log() => _host.Ui(() => ((TextBox)StartHost.Field(Browser(), "_log")).Text);
    }
}
