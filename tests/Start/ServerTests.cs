/*
 * Exercises start-up jobs that talk to the local server. Most tests push action JSON into the
 * settings window and wait until the window's script log shows the answer, then check the server
 * directory, the session singleton or the host. Waits that match log text use a length mark or the
 * last matching line, so output from earlier steps or tests cannot satisfy them. Tests that sign
 * in sign out at the end, and the update test restores the version file and project in a finally
 * block.
 */
using System.Windows.Forms;
using Newtonsoft.Json;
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
        /// <summary>
        /// Shared host from the "Start" collection; its state, the signed-in session included,
        /// carries over between tests.
        /// </summary>
        private readonly StartHost _host;

        public ServerTests(StartHost host) => _host = host;

        [Fact]
        public void SignIn_LoginAndLogoutAnswerTheSessionAndPublishItsChange()
        {
            // Subscribed before anything is sent, so no publication of the change is missed.
            var changed = _host.Listen("ziggurat/session/changed");
            _host.OpenSettings();
            // Log length before the action; Substring(mark) then searches only output written
            // after it.
            var mark = _host.SettingsLog().Length;
            _host.SendToSettings("{\"action\":\"zigguratLogin\"}");
            StartHost.WaitFor(() => _host.SettingsLog().Substring(mark).Contains("applyZigguratSession({\"loggedIn\":true"));
            StartHost.WaitFor(() => { lock (changed) return changed.Count > 0; });
            mark = _host.SettingsLog().Length;
            int published;
            // Snapshot of the count so the logout wait needs a publication beyond every one seen
            // so far.
            lock (changed) published = changed.Count; // the sign-in may publish once more after its refresh
            _host.SendToSettings("{\"action\":\"zigguratLogout\"}");
            StartHost.WaitFor(() => _host.SettingsLog().Substring(mark).Contains("applyZigguratSession({\"loggedIn\":false"));
            StartHost.WaitFor(() => { lock (changed) return changed.Count > published; });
            Assert.False(ZigguratDesktopSession.Instance.IsLoggedIn);
        }

        [Fact]
        public void CommunityThemes_AreStoredOnTheServer()
        {
            _host.OpenSettings();
            _host.SendToSettings("{\"action\":\"zigguratLogin\"}");
            StartHost.WaitFor(() => ZigguratDesktopSession.Instance.IsLoggedIn);
            var profiles = Path.Combine(_host.ServerDir, "profiles");
            Directory.CreateDirectory(profiles);
            // Files already present are recorded, so Except(...).Single() isolates the theme just
            // saved and its id comes from that file name.
            var others = Directory.GetFiles(profiles);
            _host.SendToSettings("{\"action\":\"saveCommunityTheme\",\"displayName\":\"Море\",\"accentLight\":\"#123456\",\"accentDark\":\"#234567\",\"bgLight\":\"#FFFFFF\",\"bgDark\":\"#000000\"}");
            StartHost.WaitFor(() => _host.SettingsLog().Contains("onCommunityThemeSaved") && _host.SettingsLog().Contains("applyCommunityThemes"));
            var id = Path.GetFileNameWithoutExtension(Directory.GetFiles(profiles).Except(others).Single());

            _host.SendToSettings("{\"action\":\"renameCommunityTheme\",\"id\":\"" + id + "\",\"displayName\":\"Океан\"}");
            StartHost.WaitFor(() => _host.SettingsLog().Contains("onCommunityThemeRenamed"));
            _host.SendToSettings("{\"action\":\"updateCommunityTheme\",\"id\":\"" + id + "\",\"accentLight\":\"#654321\",\"accentDark\":\"#234567\",\"bgLight\":\"#FFFFFF\",\"bgDark\":\"#000000\"}");
            StartHost.WaitFor(() => _host.SettingsLog().Contains("onCommunityThemeUpdated"));
            var stored = File.ReadAllText(Path.Combine(profiles, id + ".json"));
            Assert.Contains("Океан", stored);
            Assert.Contains("#654321", stored);

            _host.SendToSettings("{\"action\":\"loadCommunityThemeColors\",\"ids\":[\"" + id + "\"]}");
            // An earlier load may have logged old colours, so only the last line with
            // applyCommunityThemeColors is checked for the new accent.
            StartHost.WaitFor(() => _host.SettingsLog().Contains("applyCommunityThemeColors") && _host.SettingsLog().Split('\n').Last(l => l.Contains("applyCommunityThemeColors")).Contains("#654321"));
            _host.SendToSettings("{\"action\":\"applyCommunityTheme\",\"id\":\"" + id + "\"}");
            StartHost.WaitFor(() => _host.SettingsLog().Contains("window.applyCommunityTheme"));

            _host.SendToSettings("{\"action\":\"deleteCommunityTheme\",\"id\":\"" + id + "\"}");
            StartHost.WaitFor(() => !File.Exists(Path.Combine(profiles, id + ".json")));
            // Signing out leaves the session as the next test expects to find it.
            _host.SendToSettings("{\"action\":\"zigguratLogout\"}");
            StartHost.WaitFor(() => !ZigguratDesktopSession.Instance.IsLoggedIn);
        }

        [Fact]
        public void Configurator_OpenPlantsTheSiteCookieOfTheSignedInSession()
        {
            _host.OpenSettings();
            _host.SendToSettings("{\"action\":\"zigguratLogin\"}");
            StartHost.WaitFor(() => ZigguratDesktopSession.Instance.IsLoggedIn);
            _host.PressToolMenuRow("Конфигуратор");
            // The cookie the site (POST /auth/desktop) gave for the session's bearer, in the window's browser
            WebForm Window() => Application.OpenForms.OfType<WebForm>().FirstOrDefault(f => f.GetType().Name == "ControlPanelWeb");
            StartHost.WaitFor(() => _host.Ui(() => Window()?.ActiveCoreWebView2 != null));
            // The cookie manager's private _cookies list is read by reflection, since the cookies
            // set in the window are not otherwise exposed here.
            var cookies = (System.Collections.IList)StartHost.Field(_host.Ui(() => Window().ActiveCoreWebView2.CookieManager), "_cookies");
            // Waits up to 10 s for the sign-in cookie to arrive.
            StartHost.WaitFor(() => _host.Ui(() => cookies.Count) > 0, 10000);
            var cookie = _host.Ui(() => cookies[0]);
            // The cookie's private Value must equal the session's access token.
            Assert.Equal(ZigguratDesktopSession.Instance.Snapshot.AccessToken, cookie.GetType().GetProperty("Value", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(cookie));
            _host.Ui(() => Window().Close());
            _host.SendToSettings("{\"action\":\"zigguratLogout\"}");
            StartHost.WaitFor(() => !ZigguratDesktopSession.Instance.IsLoggedIn);
        }

        [Fact]
        public void Statistics_AreSignedAndKeptByTheServer()
        {
            // A statistics event published on the broker as InitApp would receive it from a
            // plugin.
            _host.Broker.Publish(new Message("renga/stat/Probe/Run/", "{\"n\":1}"));
            var accumulator = StartHost.Field(_host.InitApp, "_dataAccumulator");
            // Waits until the private buffer holds the event, the plugin name read as "probe",
            // before flushing.
            StartHost.WaitFor(() => ((System.Collections.IEnumerable)StartHost.Field(accumulator, "_dataBuffer")).Cast<object>()
                .Any(d => (string)d.GetType().GetProperty("PluginName").GetValue(d) == "probe"));
            ((Task)accumulator.GetType().GetMethod("FlushAsync").Invoke(accumulator, new object[] { CancellationToken.None })).Wait();
            var rows = File.ReadAllLines(Path.Combine(_host.ServerDir, "statistics.jsonl"));
            Assert.Contains(rows, r => r.Contains("\"probe\"") && r.Contains("\"run\""));
            // The launcher's own start event must also have reached the server in the same file.
            Assert.Contains(rows, r => r.Contains("\"launcher\"") && r.Contains("\"start\""));
        }

        [Fact]
        public void UpdateChannel_SwitchWhenConfirmedDownloadsChecksAndSchedulesTheHostsRestart()
        {
            var installers = Path.Combine(_host.ServerDir, "installers", "stable");
            Directory.CreateDirectory(installers);
            var zip = Path.Combine(installers, "plugin-1.1.0.zip");
            // A "stable" catalogue offering 1.1.0, whose manifest holds the zip's real SHA-256.
            UpdateTests.UpdateTests.WritePayloadZip(zip, "1.1.0");
            File.WriteAllText(Path.Combine(installers, "manifest.json"), JsonConvert.SerializeObject(new
            {
                channel = "stable", productVersion = "1.1.0",
                artifacts = new[] { new { file = "plugin-1.1.0.zip", sha256 = UpdateTests.UpdateTests.Sha256(zip), kind = "zip" } },
            }));
            // The installed version is set to a dev build so that 1.1.0 counts as a switch target.
            var versionFile = Path.Combine(PluginPaths.GetInstallDirectory(), PayloadVersionStore.VersionFileName);
            var flags = Path.Combine(Path.GetTempPath(), "Ziqqurat");
            var waiter = Path.Combine(flags, "update-waiter.sh");
            // Removing an old script makes sure any waiter process found later was started by this
            // test.
            File.Delete(waiter);
            File.WriteAllText(versionFile, "1.0.0-dev.1");
            try
            {
                UpdateChannelStore.TrySet("dev", out _);
                _host.OpenSettings();
                _host.SendToSettings("{\"action\":\"switchUpdateChannel\",\"channel\":\"stable\"}");
                // Without confirmed, the switch is refused and the channel stays "dev".
                StartHost.WaitFor(() => _host.SettingsLog().Contains("onUpdateChannelSwitchResult({\"ok\":false,\"channel\":\"dev\""));
                Assert.Equal("dev", UpdateChannelStore.Read());
                // A file whose checksum is not the catalogue's is not installed
                var bytes = File.ReadAllBytes(zip);
                // One appended space changes the hash; the original bytes are kept to put back
                // afterwards.
                File.AppendAllText(zip, " ");
                _host.SendToSettings("{\"action\":\"switchUpdateChannel\",\"channel\":\"stable\",\"confirmed\":true}");
                StartHost.WaitFor(() => _host.HostUi.Messages.Any(m => m.Text.Contains("Контрольная сумма")), 20000);
                // A failed checksum must start no restart script.
                Assert.Empty(StartHost.ProcessesWith(waiter));
                File.WriteAllBytes(zip, bytes);

                // Resets the channel to "dev" so the next switch starts from the same state as the
                // first.
                UpdateChannelStore.TrySet("dev", out _);
                _host.SendToSettings("{\"action\":\"switchUpdateChannel\",\"channel\":\"stable\",\"confirmed\":true}");
                // The restart script's process shows the download passed its check and the restart
                // was scheduled; up to 20 s are allowed.
                StartHost.WaitFor(() => StartHost.ProcessesWith(waiter).Any(), 20000);
                var downloaded = Path.Combine(flags, "plugin-1.1.0.zip");
                // The copy in the temp folder must match the catalogue file byte for byte, by
                // hash.
                Assert.Equal(UpdateTests.UpdateTests.Sha256(zip), UpdateTests.UpdateTests.Sha256(downloaded));
                Assert.Contains(downloaded, File.ReadAllText(waiter));
                Assert.False(_host.Ui(() => _host.App.HasProject())); // the host was asked to quit
                Assert.Equal("stable", UpdateChannelStore.Read());
            }
            finally
            {
                // The cleanup runs on failure too, so a waiting script never outlives the test and
                // the host gets its project back.
                StartHost.Kill(StartHost.ProcessesWith(waiter));
                File.Delete(versionFile);
                _host.Ui(() => _host.App.OpenProject(_host.ProjectPath));
            }
        }
    }
}
