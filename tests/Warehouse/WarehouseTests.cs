/*
 * Runs the Warehouse plugin's Handling against a host project. It drives the library window by
 * typing page messages into its WebView2 control and reading the replies from the control's log
 * text box. The first constructor call starts a local server on a free port, points the cloud
 * settings at it and signs the desktop session in. Every constructor call resets the server's
 * library data, writes the Warehouse user config with one library on that server, and reopens a
 * one-fixture project. Tests open the window with Open, exchange messages with Send or SendLong,
 * check the model, files, clipboard or session, then dispose the plugin. Pump spins the WinForms
 * loop so plugin UI work proceeds while a test waits.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenteVo.Warehouse;
using Velveren.Common;
using Velveren.Interface;
using Xunit;
using Message = Velveren.Interface.Message;

namespace WarehouseTests
{
    /// <summary>
    /// Склад на проекте хоста; плагин создается так же, как его создает InitApp
    /// </summary>
    public class WarehouseTests
    {
        /// <summary>
        /// This is the GUID of the fixture's "UID" property, which starts empty. SetRengaGUID and
        /// the property-template tests write into it, and UidOf20 reads it back.
        /// </summary>
        private const string Uid = "3f1d6a52-8c47-4b1e-9a0d-5e7c2b9f4a10";
        private const string CategoryUid = "3f1d6a52-8c47-4b1e-9a0d-5e7c2b9f4a11";
        private const string VendorUid = "3f1d6a52-8c47-4b1e-9a0d-5e7c2b9f4a12";
        /// <summary>
        /// Passed as EntityTypeId in every RST apply and capture request below.
        /// </summary>
        private const string LightingFixture = "c59fd4c5-4050-47a0-b11a-f52c4799470c";
        /// <summary>
        /// The server's files live under TestProject.Dir/warehouse/server. New devices registered
        /// through the library appear under library/devices.
        /// </summary>
        private static readonly string Dir = Path.Combine(VelverenTests.TestProject.Dir, "warehouse");
        private static readonly string Library = Path.Combine(Dir, "server", "library");
        // RST-файл - zip с parameters.json: {"styleParameters":[{"name":"Main","params":[{"name":"Power","type":"Double"}]}]}
        private const string Rst = "UEsDBBQAAAAIAKm0jV0h9WTSPwAAAFEAAAAPAAAAcGFyYW1ldGVycy5qc29uq1YqLqnMSQ1ILErMTS1JLSpWsoquVsoDcpSslHwTM/OUdJQKQJIoEgH55alFQJmSygIQ1yW/NCknVak2FggBUEsBAhQDFAAAAAgAqbSNXSH1ZNI/AAAAUQAAAA8AAAAAAAAAAAAAAIABAAAAAHBhcmFtZXRlcnMuanNvblBLBQYAAAAAAQABAD0AAABsAAAAAAA=";
        /// <summary>
        /// The port is static, so the server, cloud settings, login and library copy run only on
        /// the first construction in the process. A value of zero means not yet started.
        /// </summary>
        private static int _port;

        public WarehouseTests()
        {
            if (_port == 0)
            {
                // Сервер-заменитель (свободный порт): вход хоста и REST склада
                _port = StartTests.StartHost.StartOwnServer(Path.Combine(Dir, "server"));
                // The cloud settings file is written before it is loaded on the next line, so the
                // session logs in against the local server.
                File.WriteAllText(PluginPaths.GetUserDataPath(CloudSettings.FileName), JsonConvert.SerializeObject(new { publicOrigin = $"http://127.0.0.1:{_port}" }));
                Configuration<CloudSettings>.Instance.LoadConfig(CloudSettings.FileName);
                // Blocks until the browser login completes, so every test starts signed in.
                ZigguratDesktopSession.Instance.LoginWithBrowserAsync().GetAwaiter().GetResult();
                // Заменитель user32 (клавиши в окно хоста) - из папки инструмента в папке плагина
                var here = Path.GetDirectoryName(typeof(Handling).Assembly.Location);
                // The library is copied next to the test assembly only if it is not already there.
                if (!File.Exists(Path.Combine(here, "libwinapi_stub.so")))
                    File.Copy(Path.GetFullPath(Path.Combine(here, "../../../build/plugin/tools/Warehouse/libwinapi_stub.so")), Path.Combine(here, "libwinapi_stub.so"));
            }
            // Поставляемые данные сервера: устройства - только они
            Directory.Delete(Path.Combine(Library, "devices"), true);
            StartTests.StartHost.CopyServerData(Path.Combine(Dir, "server"));
            // The config's folder is created first so the file write cannot fail on a missing
            // directory.
            Directory.CreateDirectory(Path.GetDirectoryName(PluginPaths.GetUserDataPath(ToolPackageConventions.GetUserConfigRelativePath("Warehouse"))));
            // One library is configured. Url is the catalog page the window opens, and ApiUrl is
            // the REST root on the same server.
            File.WriteAllText(PluginPaths.GetUserDataPath(ToolPackageConventions.GetUserConfigRelativePath("Warehouse")), JsonConvert.SerializeObject(new
            {
                Libraries = new[] { new { Id = "warehouse", Title = "Склад", Url = $"http://127.0.0.1:{_port}/warehouse/catalog/", ApiUrl = $"http://127.0.0.1:{_port}/library/", MenuId = 1, Width = 800, Height = 600 } },
            }));
            // Fixture 20 has style 1 through its style parameter, an empty UID property, and
            // category and vendor values used by the template tests.
            var project = Path.Combine(Dir, "project.json");
            File.WriteAllText(project, JsonConvert.SerializeObject(new
            {
                levels = new[] { new { id = 1, name = "Этаж 1", elevation = 0 } },
                objects = new[]
                {
                    new
                    {
                        id = 20, type = "LightingFixture", name = "Светильник 1", levelId = 1, placement = new[] { 0, 0, 0 }, box = new[] { 600, 600, 100 },
                        parameters = new[] { new { guid = Renga.ParameterIds.LightingFixtureStyleId.ToString(), name = "Стиль", type = "Int", value = 1 } },
                        properties = new[]
                        {
                            new { guid = Uid, name = "UID", type = "String", value = "" },
                            new { guid = CategoryUid, name = "Категория", type = "String", value = "Светильники" },
                            new { guid = VendorUid, name = "Производитель", type = "String", value = "Свет-Про" },
                        },
                    },
                },
            }));
            // The project stays open in the host session. Later code creates new ApplicationClass
            // objects and still reads this project's objects and selection.
            Assert.Equal(0, new Renga.ApplicationClass().OpenProject(project));
        }

        /// <summary>
        /// Returns the most recently opened library window, or null when none is open.
        /// </summary>
        private static LibraryWeb Window() => Application.OpenForms.OfType<LibraryWeb>().LastOrDefault();

        /// <summary>
        /// The log is the multiline text box inside the WebView2 control. It reads as empty when no
        /// window exists, so Pump conditions never throw on a missing window.
        /// </summary>
        private static string Log() =>
            Window()?.Controls.OfType<WebView2>().First().Controls.OfType<TextBox>().First(t => t.Multiline).Text ?? "";

        /// <summary>
        /// Stops when done() returns true or after 10 s, without failing. Callers assert the
        /// outcome themselves afterwards.
        /// </summary>
        private static void Pump(Func<bool> done)
        {
            var until = DateTime.Now.AddSeconds(10);
            while (!done() && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
        }

        /// <summary>
        /// The plugin is built as InitApp builds it, and its "Библиотека" action is executed. Open
        /// returns once the log shows the catalog URL, meaning the page has been navigated.
        /// </summary>
        private static Handling Open()
        {
            var plugin = new Handling(new Renga.ApplicationClass());
            plugin.Actions.Single(a => a.Title == "Библиотека").Execute(new Renga.ApplicationClass());
            Pump(() => Log().Contains("warehouse/catalog"));
            return plugin;
        }

        /// <summary>
        /// Strips the "message: " prefix from the reply line and parses the JSON that follows.
        /// </summary>
        private static JToken Send(string message, string reply) => JObject.Parse(SendLong(message, reply).Substring("message: ".Length));

        /// <summary>Строка ответа в журнале (длинная - начало, конец и длина)</summary>
        private static string SendLong(string message, string reply)
        {
            // Only log text added after this point is searched, so an older reply with the same
            // name cannot match.
            var before = Log().Length;
            Window().Controls.OfType<WebView2>().First().SendFromPage(message);
            string line = null;
            // The first new line whose JSON starts with the expected Name wins. For example, reply
            // "VersionResult" matches a line starting message: {"Name":"VersionResult".
            Pump(() => (line = Log().Substring(before).Split('\n').FirstOrDefault(l => l.StartsWith("message: {\"Name\":\"" + reply + "\""))) != null);
            Assert.NotNull(line);
            return line;
        }

        /// <summary>
        /// Reads fixture 20's UID property through a new application object on the same host
        /// session.
        /// </summary>
        private static string UidOf20()
        {
            var o = new Renga.ApplicationClass().Project.Model.GetObjects().GetById(20);
            return o.GetProperties().GetS(Uid).GetStringValue();
        }

        [Fact]
        public void OpenShowsConfiguredCatalogAndAnswersVersion()
        {
            var plugin = Open();
            Assert.Equal($"http://127.0.0.1:{_port}/warehouse/catalog/", Window().StartURL);
            // RequestId 5 must come back unchanged in the reply, alongside the host and clipboard
            // version strings.
            var version = Send("{\"Name\":\"Version\",\"RequestId\":5}", "VersionResult");
            Assert.Equal(5, (int)version["RequestId"]);
            Assert.Equal("8.4", (string)version["Data"]["VersionRenga"]);
            Assert.Equal("application/renga-modelData-v84", (string)version["Data"]["VersionClipboard"]);
            plugin.Dispose();
        }

        [Fact]
        public void SessionReachesThePageRefreshResetsTheProfileAndClosingSavesSizeAndZoom()
        {
            var session = ZigguratDesktopSession.Instance;
            var plugin = Open();
            // После загрузки страницы ей переданы токены сессии хоста
            Pump(() => Log().Contains(session.Snapshot.AccessToken));
            Assert.Contains("localStorage.setItem('ziqqurat.accessToken'", Log());
            Assert.Contains(session.Snapshot.AccessToken, Log());
            // Вход, выполненный страницей каталога, становится входом хоста; выход страницы - выходом хоста
            using (var http = new System.Net.Http.HttpClient())
            {
                // The login endpoint of the local server issues a fresh token pair. Syncing it
                // from the page must make it the host session's token.
                var tokens = JObject.Parse(http.PostAsync($"http://127.0.0.1:{_port}/auth/desktop/login", new System.Net.Http.StringContent("{}")).Result.Content.ReadAsStringAsync().Result);
                Window().Controls.OfType<WebView2>().First().SendFromPage(JsonConvert.SerializeObject(new { Name = "ZigguratCatalogSessionSync", Data = new { accessToken = (string)tokens["accessToken"], refreshToken = (string)tokens["refreshToken"] } }));
                Pump(() => session.Snapshot.AccessToken == (string)tokens["accessToken"]);
                Assert.Equal((string)tokens["accessToken"], session.Snapshot.AccessToken);
            }
            // A logout from the page must end the host session. The test logs in again right after
            // so the later steps and tests stay signed in.
            Window().Controls.OfType<WebView2>().First().SendFromPage("{\"Name\":\"ZigguratCatalogLogout\"}");
            Pump(() => !session.IsLoggedIn);
            Assert.False(session.IsLoggedIn);
            session.LoginWithBrowserAsync().GetAwaiter().GetResult();
            // Обновление каталога: окно закрыто, профиль WebView2 удален, каталог открыт заново
            var old = Window();
            // An empty file is placed in the WebView2 profile folder, so the refresh can be shown
            // to have deleted that folder's contents.
            var profileFile = Path.Combine(WebView2PluginEnvironment.GetUserDataFolder("warehouse"), "cache.bin");
            File.WriteAllText(profileFile, "");
            old.Controls.OfType<WebView2>().First().SendFromPage("{\"Name\":\"RefreshCatalog\"}");
            // A refresh must dispose the old window and open a new one on the same catalog URL.
            Pump(() => Window() != null && Window() != old && Log().Contains("warehouse/catalog"));
            Assert.True(old.IsDisposed);
            Assert.False(File.Exists(profileFile));
            Assert.Equal($"http://127.0.0.1:{_port}/warehouse/catalog/", Window().StartURL);
            // Сброс настроек: файл пользователя - снова seed-файл из папки инструмента
            var seed = PluginPaths.GetDefaultSeedPath(ToolPackageConventions.GetUserConfigRelativePath("Warehouse"));
            Directory.CreateDirectory(Path.GetDirectoryName(seed));
            // The seed file is copied from the build's Warehouse folder. After the reset, the user
            // config must match it byte for byte.
            File.Copy(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Handling).Assembly.Location), "../../../build/plugin/tools/Warehouse/config.json")), seed, true);
            var toast = SendLong("{\"Name\":\"ResetToolConfig\"}", "Toast");
            Assert.Contains("\"Status\":\"success\"", toast);
            var config = PluginPaths.GetUserDataPath(ToolPackageConventions.GetUserConfigRelativePath("Warehouse"));
            Assert.Equal(File.ReadAllText(seed), File.ReadAllText(config));
            // Закрытие сохраняет размер окна и масштаб страницы в настройках библиотеки
            Window().Width = 900;
            Window().Controls.OfType<WebView2>().First().ZoomFactor = 1.25;
            // Closing the window must write Width 900 and Zoom 1.25 into the first library entry
            // of the user config.
            Window().Close();
            var library = JObject.Parse(File.ReadAllText(config))["Libraries"][0];
            Assert.Equal(900, (int)library["Width"]);
            Assert.Equal(1.25, (double)library["Zoom"]);
            plugin.Dispose();
        }

        [Fact]
        public void DeviceSelectAndSetRengaGuidWorkOnTheModel()
        {
            var plugin = Open();
            Window().Controls.OfType<WebView2>().First().SendFromPage("{\"Name\":\"DeviceSelect\",\"Data\":{\"DeviceId\":20}}");
            // DeviceSelect must make object 20 the host's only selected object.
            Pump(() => ((int[])new Renga.ApplicationClass().Selection.GetSelectedObjects()).SequenceEqual(new[] { 20 }));
            Assert.Equal(new[] { 20 }, (int[])new Renga.ApplicationClass().Selection.GetSelectedObjects());
            var guid = Guid.NewGuid().ToString();
            // A new GUID is written into the Uid property of object 20, and UidOf20 must read the
            // same string back.
            var reply = Send("{\"Name\":\"SetRengaGUID\",\"RequestId\":7,\"Data\":{\"DeviceId\":20,\"RengaGuid\":\"" + guid + "\",\"PropertyGuid\":\"" + Uid + "\"}}", "SetRengaGUIDResult");
            Assert.Equal("success", (string)reply["Data"]["status"]);
            Assert.Equal(guid, UidOf20());
            plugin.Dispose();
        }

        [Fact]
        public void SetRengaGuidOfPropertyTheObjectLacksAnswersError()
        {
            var plugin = Open();
            // A random property GUID does not exist on object 20, so the reply status must be
            // "error".
            var reply = Send("{\"Name\":\"SetRengaGUID\",\"RequestId\":8,\"Data\":{\"DeviceId\":20,\"RengaGuid\":\"" + Guid.NewGuid() + "\",\"PropertyGuid\":\"" + Guid.NewGuid() + "\"}}", "SetRengaGUIDResult");
            Assert.Equal("error", (string)reply["Data"]["status"]);
            plugin.Dispose();
        }

        private static Renga.IModelObjectCollection Objects() => new Renga.ApplicationClass().Project.Model.GetObjects();

        private static int[] Selected() => (int[])new Renga.ApplicationClass().Selection.GetSelectedObjects();

        private static byte[] Gzip(byte[] data)
        {
            // The GZipStream is disposed in the inner using before ToArray. That flushes the
            // compressed data, and ToArray still works on the MemoryStream after the GZipStream
            // closes it.
            using var output = new MemoryStream();
            using (var gzip = new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionMode.Compress)) gzip.Write(data, 0, data.Length);
            return output.ToArray();
        }

        [Fact]
        public void DevicePastesIntoTheModelAndDataAndPictureComeFromIt()
        {
            var plugin = Open();
            // Данные устройства - буфер обмена хоста (формат заменителя: объекты в виде файла проекта), сжатые GZip
            var bin = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { objects = new[] { new { type = "LightingFixture", name = "Светильник склада", levelId = 1, placement = new[] { 0, 0, 0 }, box = new[] { 300, 300, 80 } } } }));
            var paste = JsonConvert.SerializeObject(new { Name = "DevicePaste", Data = new { DeviceId = 7, Bin = Convert.ToBase64String(Gzip(bin)), Format = "application/renga-modelData-v84" } });
            Send(paste, "JobDone");
            // The pasted object ends up as the only selected one. It takes id 21, the next after
            // fixture 20.
            var pasted = Objects().GetById(Selected().Single());
            Assert.Equal("Светильник склада", pasted.Name);
            Assert.Equal(21, pasted.Id);
            // Getting the device data for 20 copies it to the clipboard, and also leaves 20 as the
            // only selection.
            var data = SendLong("{\"Name\":\"GetDeviceData\",\"RequestId\":11,\"Data\":{\"DeviceId\":20}}", "GetDeviceDataResult");
            Assert.Contains("\"status\":\"success\"", data);
            Assert.Contains("\"format\":\"application/renga-modelData-v84\"", data);
            Assert.Equal(new[] { 20 }, Selected());
            // The picture request must return a base64 bin and echo DeviceImageId 5.
            var picture = SendLong("{\"Name\":\"GetNewPicture\",\"Data\":{\"DeviceImageId\":5}}", "GetNewPictureResult");
            Assert.Contains("\"bin\":\"iVBORw0KGgo", picture);
            Assert.Contains("\"DeviceImageId\":5", picture);
            plugin.Dispose();
        }

        [Fact]
        public void CtrlVWithAnotherProgramsTextPastesTheTextAndTheHostStillCopiesAndPastesObjects()
        {
            var plugin = Open();
            // Ctrl+C в хосте: объект в буфере обмена в формате хоста
            Assert.Contains("\"status\":\"success\"", SendLong("{\"Name\":\"GetDeviceData\",\"RequestId\":1,\"Data\":{\"DeviceId\":20}}", "GetDeviceDataResult"));
            // Текст другой программы (xclip отдает его под любым форматом) - Ctrl+V в строке ввода окна
            const string text = "{\"Name\":\"Version\"}";
            // xclip puts plain text on the X clipboard as UTF8_STRING, replacing the host object
            // copied just before.
            var xclip = Process.Start(new ProcessStartInfo("xclip", "-selection clipboard -t UTF8_STRING -i") { UseShellExecute = false, RedirectStandardInput = true });
            xclip.StandardInput.Write(text);
            xclip.StandardInput.Close();
            xclip.WaitForExit();
            // The input line is the single-line editable text box inside the browser control, as
            // opposed to the multiline log.
            var input = Window().Controls.OfType<WebView2>().First().Controls.OfType<TextBox>().First(t => !t.Multiline && !t.ReadOnly);
            Window().Activate();
            input.Focus();
            // Control is held down, v is pressed with the control mask, and Control is released
            // only after the text has arrived.
            ObjectManagerTests.X11.Press(input.Handle, ObjectManagerTests.X11.ControlL, 0);
            ObjectManagerTests.X11.Press(input.Handle, 'v', ObjectManagerTests.X11.ControlMask);
            Pump(() => input.Text.Contains(text));
            ObjectManagerTests.X11.Release(input.Handle, ObjectManagerTests.X11.ControlL);
            Assert.EndsWith(text, input.Text);
            // Объекты хоста по-прежнему копируются и вставляются
            Assert.Contains("\"status\":\"success\"", SendLong("{\"Name\":\"GetDeviceData\",\"RequestId\":2,\"Data\":{\"DeviceId\":20}}", "GetDeviceDataResult"));
            var bin = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { objects = new[] { new { type = "LightingFixture", name = "Светильник 2", levelId = 1, placement = new[] { 0, 0, 0 } } } }));
            Send(JsonConvert.SerializeObject(new { Name = "DevicePaste", Data = new { DeviceId = 7, Bin = Convert.ToBase64String(Gzip(bin)), Format = "application/renga-modelData-v84" } }), "JobDone");
            Assert.Equal("Светильник 2", Objects().GetById(Selected().Single()).Name);
            plugin.Dispose();
        }

        [Fact]
        public void CopiedObjectIsRegisteredAsDeviceWithRequiredProperties()
        {
            var plugin = Open();
            // Copying object 20 fills the clipboard, which the probe must report as the same
            // version.
            SendLong("{\"Name\":\"GetDeviceData\",\"RequestId\":1,\"Data\":{\"DeviceId\":20}}", "GetDeviceDataResult");
            var probe = SendLong("{\"Name\":\"ProbeRengaClipboardForRegister\",\"RequestId\":2}", "ProbeRengaClipboardForRegisterResult");
            Assert.Contains("\"status\":\"success\"", probe);
            Assert.Contains("\"sameVersion\":true", probe);
            // The count of host UI messages is taken first, so the wait below detects the message
            // AddDevice adds.
            var messages = ((Renga.UIClass)new Renga.ApplicationClass().UI).Messages.Count;
            Window().Controls.OfType<WebView2>().First().SendFromPage("{\"Name\":\"AddDevice\"}");
            Pump(() => ((Renga.UIClass)new Renga.ApplicationClass().UI).Messages.Count > messages);
            // The new device file is 3.json. Its name, category, vendor property and clipboard
            // payload all come from fixture 20.
            var device = JObject.Parse(File.ReadAllText(Path.Combine(Library, "devices", "3.json")));
            Assert.Equal("Светильник 1", (string)device["DeviceName"]);
            Assert.Equal(1, (int)device["CategoryId"]);
            Assert.Equal("Свет-Про", (string)device["Properties"]["4"]);
            Assert.Contains("Светильник 1", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String((string)device["Clipboards"]["application/renga-modelData-v84"])));
            // Обязательное свойство: нет в проекте -> создано и назначено -> заполнено
            const string article = "3f1d6a52-8c47-4b1e-9a0d-5e7c2b9f4a13";
            // Concatenated with the closing braces in the messages below, this forms a Data object
            // listing one required property, "Артикул".
            var required = "{\"properties\":[{\"guid\":\"" + article + "\",\"name\":\"Артикул\",\"type\":\"String\"}]";
            // The property is not registered in the project and is missing on object 20. Create
            // must then add it and Fill must set it to "A-100".
            var probed = Send("{\"Name\":\"ProbeRequiredProperties\",\"RequestId\":3,\"Data\":" + required + "}}", "ProbeRequiredPropertiesResult")["Data"]["properties"][0];
            Assert.False((bool)probed["registered"]);
            Assert.Equal(new[] { 20 }, probed["missingOn"].Select(i => (int)i));
            Assert.Equal("success", (string)Send("{\"Name\":\"CreateRequiredProperties\",\"RequestId\":4,\"Data\":" + required + "}}", "CreateRequiredPropertiesResult")["Data"]["status"]);
            Assert.Equal("success", (string)Send("{\"Name\":\"FillRequiredProperties\",\"RequestId\":5,\"Data\":{\"values\":{\"" + article + "\":\"A-100\"}}}", "FillRequiredPropertiesResult")["Data"]["status"]);
            Assert.Equal("A-100", Objects().GetById(20).GetProperties().GetS(article).GetStringValue());
            plugin.Dispose();
        }

        [Fact]
        public void AddDeviceWhileSignedOutIsRefused()
        {
            var plugin = Open();
            // After logout, AddDevice must fail with a host message starting "401 " and no device
            // file. The test logs in again before asserting so later tests stay signed in.
            ZigguratDesktopSession.Instance.LogoutAsync().GetAwaiter().GetResult();
            new Renga.ApplicationClass().Selection.SetSelectedObjects(new[] { 20 });
            var ui = (Renga.UIClass)new Renga.ApplicationClass().UI;
            var messages = ui.Messages.Count;
            Window().Controls.OfType<WebView2>().First().SendFromPage("{\"Name\":\"AddDevice\"}");
            Pump(() => ui.Messages.Count > messages);
            ZigguratDesktopSession.Instance.LoginWithBrowserAsync().GetAwaiter().GetResult();
            Assert.StartsWith("401 ", ui.Messages.Last().Text);
            Assert.False(File.Exists(Path.Combine(Library, "devices", "3.json")));
            plugin.Dispose();
        }

        [Fact]
        public void PropertyTemplateIsCapturedEvaluatedAndApplied()
        {
            var plugin = Open();
            new Renga.ApplicationClass().Selection.SetSelectedObjects(new[] { 20 });
            // The capture list offers the selected fixture's properties, including the vendor.
            var list = Send("{\"Name\":\"PropertyTemplatesCaptureList\",\"RequestId\":1}", "PropertyTemplatesCaptureListResult")["Data"];
            Assert.Contains(list["properties"], p => (string)p["name"] == "Производитель");
            // Capturing by the vendor GUID must return its current value "Свет-Про".
            var captured = Send("{\"Name\":\"PropertyTemplatesCapture\",\"RequestId\":2,\"Data\":{\"guids\":[\"" + VendorUid + "\"]}}", "PropertyTemplatesCaptureResult")["Data"];
            Assert.Equal("Свет-Про", (string)captured["template"][VendorUid]);
            var template = "{\"template\":{\"" + Uid + "\":\"{Производитель}/{Категория}\"}}";
            // Evaluating {Производитель}/{Категория} must give "Свет-Про/Светильники" without
            // writing it. The UID stays "" until Apply is sent.
            var evaluated = Send("{\"Name\":\"PropertyTemplatesEvaluate\",\"RequestId\":3,\"Data\":" + template + "}", "PropertyTemplatesEvaluateResult")["Data"];
            Assert.Equal("Свет-Про/Светильники", (string)evaluated["items"][0]["values"][Uid]);
            Assert.Equal("", UidOf20());
            Assert.Equal("success", (string)Send("{\"Name\":\"PropertyTemplatesApply\",\"RequestId\":4,\"Data\":" + template + "}", "PropertyTemplatesApplyResult")["Data"]["status"]);
            Assert.Equal("Свет-Про/Светильники", UidOf20());
            plugin.Dispose();
        }

        /// <summary>
        /// Power is a range 10–40 with step 1 and an empty raw value. An apply with this payload
        /// therefore needs the value entered in the style dialog.
        /// </summary>
        private static object Payload(string styleName) => new
        {
            RstPackageId = 3, RstVariantId = 1, StyleName = styleName, EntityTypeId = LightingFixture, RstHash = "abc123",
            ParameterValues = new[] { new { ParameterName = "Power", ParameterType = "Double", RawValue = "", ValueKind = "range", ValueMeta = new { Min = 10, Max = 40, Step = 1 } } },
        };

        [Fact]
        public void RstStyleIsAppliedInTheHostAndCapturedFromTheSelection()
        {
            var plugin = Open();
            // Power - диапазон: значение вводится в модальном окне RstRangeDialog (в потоке UI)
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Параметры стиля");
                if (dialog == null) return;
                timer.Stop();
                dialog.Controls[0].Controls.OfType<NumericUpDown>().Single().Value = 24;
                ((Button)dialog.AcceptButton).PerformClick();
            };
            timer.Start();
            var apply = JsonConvert.SerializeObject(new { Name = "RstStyleApply", RequestId = 6, Data = new { PackageId = 3, VariantId = 1, Payload = Payload("Котел 24"), RstBinBase64 = Rst } });
            var applied = Send(apply, "RstStyleApplyResult")["Data"];
            timer.Dispose();
            Assert.Equal("success", (string)applied["status"]);
            // The applied style gets id 1, the same style that fixture 20's style parameter names.
            Assert.Equal(1, (int)applied["styleId"]);
            // Объект 20 - стиля 1 (параметр стиля светильника)
            new Renga.ApplicationClass().Selection.SetSelectedObjects(new[] { 20 });
            var capture = JsonConvert.SerializeObject(new { Name = "RstStyleCaptureFromSelection", RequestId = 7, Data = new { EntityTypeId = LightingFixture, RstHash = "abc123", Parameters = new[] { new { Name = "Power", Type = "Double" } } } });
            var captured = Send(capture, "RstStyleCaptureResult")["Data"];
            Assert.Equal("success", (string)captured["status"]);
            Assert.Equal("Котел 24", (string)captured["styleName"]);
            // The category name joins the package id and the hash: package 3 with hash abc123
            // gives "RST 3 abc123". Power must read back as the "24" entered in the dialog.
            Assert.Equal("RST 3 abc123", (string)captured["categoryName"]);
            Assert.Equal("24", (string)captured["values"]["Power"]);
            Assert.Empty(captured["warnings"]);
            plugin.Dispose();
        }

        [Fact]
        public void VariantPortsAreRepackedWithRstBuilderBeforeTheStyleIsApplied()
        {
            // RstBuilder.exe (заменитель) - рядом со сборкой склада, как в папке плагина
            var here = Path.GetDirectoryName(typeof(Handling).Assembly.Location);
            // RstBuilder is copied from the build folder to tools/RstBuilder next to the test
            // assembly.
            var builder = Path.GetFullPath(Path.Combine(here, "../../../build/plugin/tools/Warehouse/tools/RstBuilder"));
            Directory.CreateDirectory(Path.Combine(here, "tools", "RstBuilder"));
            foreach (var f in Directory.GetFiles(builder)) File.Copy(f, Path.Combine(here, "tools", "RstBuilder", Path.GetFileName(f)), true);
            var parameters = new
            {
                styleParameters = new object[]
                {
                    new { name = "Main", @params = new[] { new { name = "Power", type = "Double" } } },
                    new { name = "PortsSetup_Inlet", @params = new[] { new { name = "Inlet_count", type = "Integer", min = 1, max = 4, @default = 1 } } },
                },
                ports = new object[0],
            };
            // Исходный RST-файл пакета собирает тот же RstBuilder
            var source = Path.Combine(Dir, "rst-source");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "parameters.json"), JsonConvert.SerializeObject(parameters));
            File.WriteAllText(Path.Combine(source, "main.lua"), "-- style");
            // The source RST is built with the same tool under mono, with no port entries, and the
            // test waits for the build to finish.
            var build = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(builder, "RstBuilder.exe")}\" \"{source}/parameters.json\" \"{source}/main.lua\" -o \"{source}/base.rst\"") { UseShellExecute = false });
            build.WaitForExit();
            var rst = File.ReadAllBytes(Path.Combine(source, "base.rst"));
            var plugin = Open();
            // RequiresPortRebuild with Inlet_count 3 makes the apply repack the file. The captured
            // Inlet_count must then be "3".
            var payload = new
            {
                RstPackageId = 4, RstVariantId = 1, StyleName = "Щит 3 ввода", EntityTypeId = LightingFixture, RstHash = "base", RequiresPortRebuild = true,
                ParameterValues = new[]
                {
                    new { ParameterName = "Power", ParameterType = "Double", RawValue = "5", ValueKind = "fixed" },
                    new { ParameterName = "PortsSetup_Inlet.Inlet_count", ParameterType = "Integer", RawValue = "3", ValueKind = "fixed" },
                },
            };
            var apply = JsonConvert.SerializeObject(new { Name = "RstStyleApply", RequestId = 8, Data = new { PackageId = 4, VariantId = 1, Payload = payload, RstBinBase64 = Convert.ToBase64String(rst) } });
            var applied = Send(apply, "RstStyleApplyResult")["Data"];
            Assert.Equal("success", (string)applied["status"]);
            new Renga.ApplicationClass().Selection.SetSelectedObjects(new[] { 20 });
            var capture = JsonConvert.SerializeObject(new { Name = "RstStyleCaptureFromSelection", RequestId = 9, Data = new { EntityTypeId = LightingFixture, Parameters = new[] { new { Name = "Inlet_count", Type = "Integer" }, new { Name = "Power", Type = "Double" } } } });
            var captured = Send(capture, "RstStyleCaptureResult")["Data"];
            Assert.Equal("Щит 3 ввода", (string)captured["styleName"]);
            Assert.Equal("3", (string)captured["values"]["Inlet_count"]);
            // Категория - из пересобранного файла (другой хэш, чем у пакета на сервере)
            Assert.DoesNotContain("base", (string)captured["categoryName"]);
            plugin.Dispose();
        }

        [Fact]
        public void ImageRefsResolveToDataFromTheServerOrAnError()
        {
            var plugin = Open();
            Directory.CreateDirectory(Path.Combine(Dir, "server", "export", "ifc"));
            // A four-byte file is served at export/ifc/device.png. The expected data URL is the
            // base64 form of those same four bytes.
            File.WriteAllBytes(Path.Combine(Dir, "server", "export", "ifc", "device.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            // The first ref is an HTTP URL to that file. The second is a local path that does not
            // exist and must come back with status "error".
            var request = JsonConvert.SerializeObject(new { Name = "ResolveImageRefs", RequestId = 12, Data = new { items = new[] { new { @ref = $"http://127.0.0.1:{_port}/export/ifc/device.png" }, new { @ref = Path.Combine(Dir, "none.png") } } } });
            var items = Send(request, "ResolveImageRefsResult")["Data"]["items"];
            Assert.Equal("data:image/png;base64,iVBORw==", (string)items[0]["dataUrl"]);
            Assert.Equal("error", (string)items[1]["status"]);
            plugin.Dispose();
        }

        /// <summary>
        /// An in-memory broker records published messages under a lock, because replies may come
        /// from another thread.
        /// </summary>
        private sealed class Broker : IMessageBroker
        {
            public readonly List<Message> Published = new();
            public readonly Dictionary<string, Action<Message>> Handlers = new();
            public void Publish(Message message) { lock (Published) Published.Add(message); }
            /// <summary>
            /// Only one handler is kept per topic pattern, and a later Subscribe on the same
            /// pattern replaces the earlier one.
            /// </summary>
            public void Subscribe(string topicPattern, Action<Message> handler) => Handlers[topicPattern] = handler;
            public void Unsubscribe(string topicPattern, Action<Message> handler) => Handlers.Remove(topicPattern);
        }

        [Fact]
        public void RstApplyRequestIsAcceptedThenAnsweredWithError()
        {
            // No window is opened for this test. The request reaches the plugin directly through
            // the rst-apply handler it subscribes in InitBrokerClient.
            var plugin = new Handling(new Renga.ApplicationClass());
            var broker = new Broker();
            plugin.InitBrokerClient(broker);
            var file = Path.Combine(Dir, "request.json");
            File.WriteAllText(file, JsonConvert.SerializeObject(new { PackageId = 3, VariantId = 4 }));
            broker.Handlers["renga/request/warehouse/rst-apply"](new Message("renga/request/warehouse/rst-apply", JsonConvert.SerializeObject(new { correlationId = "c1", requestFile = file })));
            // Two replies are expected: first the "accepted" stage, then the final result carrying
            // correlation id "c1".
            Pump(() => { lock (broker.Published) return broker.Published.Count >= 2; });
            var replies = broker.Published.Select(m => JObject.Parse(m.Payload)).ToList();
            Assert.Equal("accepted", (string)replies[0]["stage"]);
            // Вариант не передан и не получен с сервера (нет такого пакета)
            Assert.Equal("error", (string)replies[1]["status"]);
            Assert.Equal("c1", (string)replies[1]["correlationId"]);
            plugin.Dispose();
        }
    }
}
