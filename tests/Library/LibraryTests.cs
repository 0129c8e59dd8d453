using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenteVo.Library;
using Velveren.Common;
using Xunit;

namespace LibraryTests
{
    /// <summary>
    /// Библиотека на сервере-заменителе (свободный порт, поставляемые данные во временной папке) и проект хоста;
    /// плагин создается так же, как его создает InitApp: new Handling(объект приложения)
    /// </summary>
    public class LibraryTests
    {
        private static readonly string Dir = Path.Combine(VelverenTests.TestProject.Dir, "library");
        private static readonly string Data = Path.Combine(Dir, "server", "library");
        private static readonly string AssemblyDir = Path.GetDirectoryName(typeof(Handling).Assembly.Location);
        /// <summary>
        /// Zero means the server has not been started; the field is static, so one server serves
        /// every test instance.
        /// </summary>
        private static int _port;

        public LibraryTests()
        {
            Directory.CreateDirectory(Path.Combine(AssemblyDir, "temp"));
            Directory.CreateDirectory(Path.Combine(AssemblyDir, "reports"));
            // Cache and report files left by earlier tests are removed, so the cache and report
            // assertions see only this test's files.
            foreach (var f in Directory.GetFiles(Path.Combine(AssemblyDir, "temp")).Concat(Directory.GetFiles(Path.Combine(AssemblyDir, "reports")))) File.Delete(f);
            if (_port == 0)
            {
                // Заменитель user32 (окна хоста для Sys) - из папки инструмента в папке плагина
                // (не поверх уже загруженной копии: та же библиотека из того же winapi.c)
                if (!File.Exists(Path.Combine(AssemblyDir, "libwinapi_stub.so")))
                    File.Copy(Path.GetFullPath(Path.Combine(AssemblyDir, "../../../build/plugin/tools/Library/libwinapi_stub.so")), Path.Combine(AssemblyDir, "libwinapi_stub.so"));
                // Runs only on the first construction; later tests reuse the port kept in _port.
                _port = StartTests.StartHost.StartOwnServer(Path.GetDirectoryName(Data));
            }
            // Runs for every test, unlike the server start above, and feeds the files that tests
            // edit through Write and File.WriteAllText.
            StartTests.StartHost.CopyServerData(Path.GetDirectoryName(Data));
            // Настройки плагина - поставляемые (library.json папки плагина), сервер и окно хоста - тестовые
            var config = JObject.Parse(File.ReadAllText(Path.Combine(StartTests.StartHost.PluginDir, "library.json")));
            config["Library"]["Addr"] = $"http://127.0.0.1:{_port}/library/";
            // Must equal the Text of the form shown in AddDeviceReportsEachSelectedObject; the
            // no-host-window test shows no such form.
            config["Library"]["RengaWindowTitle"] = "LibraryTestHost";
            File.WriteAllText(PluginPaths.GetUserDataPath("library.json"), config.ToString());
            var project = Path.Combine(Dir, "project.json");
            File.WriteAllText(project, JsonConvert.SerializeObject(new
            {
                levels = new[] { new { id = 1, name = "Этаж 1", elevation = 0 } },
                objects = new[]
                {
                    new
                    {
                        // Object 20 is the one the add-device tests select.
                        id = 20, type = "LightingFixture", name = "Светильник 1", levelId = 1, placement = new[] { 0, 0, 0 }, box = new[] { 600, 600, 100 },
                        properties = new[] { new { guid = Guid("13"), name = "Название", type = "String", value = "Светильник 600" } },
                    },
                },
            }));
            // The project must open with result 0, or every test in the class fails here.
            Assert.Equal(0, new Renga.ApplicationClass().OpenProject(project));
        }

        /// <summary>
        /// Builds a property GUID string by appending the tail to a fixed prefix.
        /// </summary>
        private static string Guid(string tail) => "3f1d6a52-8c47-4b1e-9a0d-5e7c2b9f4a" + tail;

        /// <summary>
        /// Overwrites the server data file name.json with the serialized value.
        /// </summary>
        private static void Write(string name, object value) => File.WriteAllText(Path.Combine(Data, name + ".json"), JsonConvert.SerializeObject(value));

        /// <summary>
        /// Reads a device record as the server stores it, e.g. to check its Downloads counter.
        /// </summary>
        private static JObject ServerDevice(int id) => JObject.Parse(File.ReadAllText(Path.Combine(Data, "devices", id + ".json")));

        private static Handling Plugin() => new Handling(new Renga.ApplicationClass());

        /// <summary>Открывает окно библиотеки действием плагина</summary>
        private static LibraryWeb Open(Handling plugin)
        {
            // The action opens the window, and the page counts as loaded once library.html appears
            // in the log.
            plugin.Actions.First(a => a.Title == "Библиотека").Execute(new Renga.ApplicationClass());
            Pump(() => Log().Contains("library.html"));
            return LibraryWeb.Instance;
        }

        /// <summary>
        /// Returns an empty string while no library window exists, so Pump can poll before the
        /// window opens.
        /// </summary>
        private static string Log() =>
            LibraryWeb.Instance?.Controls.OfType<WebView2>().First().Controls.OfType<TextBox>().First(t => t.Multiline).Text ?? "";

        private static void Pump(Func<bool> done)
        {
            var until = DateTime.Now.AddSeconds(10);
            // Polls every 10 ms for up to ten seconds and returns silently on timeout; callers
            // assert afterwards.
            while (!done() && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
        }

        /// <summary>Сообщение страницы; ответ - строка журнала "message: {"Name":reply...}"</summary>
        private static JToken Send(string message, string reply)
        {
            // Only log text written after this point is searched, so an older reply with the same
            // name is not matched.
            var before = Log().Length;
            LibraryWeb.Instance.Controls.OfType<WebView2>().First().SendFromPage(message);
            string line = null;
            // The line is assigned inside the condition, so it holds the first reply line once the
            // pump stops. For reply "Toast" it matches a line starting message: {"Name":"Toast".
            Pump(() => (line = Log().Substring(before).Split('\n').FirstOrDefault(l => l.StartsWith("message: {\"Name\":\"" + reply + "\""))) != null);
            Assert.NotNull(line);
            // The "message: " prefix is cut off and the reply's Data member is returned.
            return JObject.Parse(line.Substring("message: ".Length))["Data"];
        }

        private static void Close(Handling plugin) => plugin.Dispose();

        [Fact]
        public void OpenShowsLibraryPageForAdmin()
        {
            var plugin = Plugin();
            // With the admin role from the server's users.json, both actions are offered, in this
            // order.
            Assert.Equal(new[] { "Библиотека", "Добавить устройство" }, plugin.Actions.Select(a => a.Title));
            var web = Open(plugin);
            Assert.Equal("library.html", web.NamePage);
            Assert.True(web.Visible);
            Close(plugin);
        }

        [Fact]
        public void UserRoleGetsNoAddDevice()
        {
            // Only the role is changed; the token still matches, so the library action stays
            // available.
            File.WriteAllText(Path.Combine(Data, "users.json"), File.ReadAllText(Path.Combine(Data, "users.json")).Replace("\"admin\"", "\"user\""));
            Assert.Equal(new[] { "Библиотека" }, Plugin().Actions.Select(a => a.Title));
        }

        [Fact]
        public void UnknownTokenMakesNoActions()
        {
            // The only user now has a random token, so no role is found. Actions may be null,
            // hence the empty fallback.
            Write("users", new[] { new { token = System.Guid.NewGuid().ToString(), role = "admin" } });
            Assert.Empty(Plugin().Actions ?? new List<Velveren.Interface.RengaAction>());
        }

        [Fact]
        public void UnknownClipboardVersionMakesNoActions()
        {
            // Replacing the clipboard version list with this single entry leaves the plugin
            // without actions.
            Write("clipboardVersions", new[] { new { ClipboardVersionId = 1, VerClipboard = "application/renga-modelData-v1", VerRenga = 70 } });
            Assert.Empty(Plugin().Actions ?? new List<Velveren.Interface.RengaAction>());
        }

        [Fact]
        public void SearchGroupsServerDevicesByVendorAndCategory()
        {
            var plugin = Plugin();
            Open(plugin);
            // Category 1 is checked, vendors and places are left empty, and the text filter is
            // applied.
            var result = Send("{\"Name\":\"Search\",\"Data\":{\"Vendors\":[],\"Categories\":[{\"Id\":1,\"IsChecked\":\"true\"}],\"Place\":[],\"Text\":\"светильник\"}}", "SearchResult");
            var vendor = Assert.Single(result);
            Assert.Equal("Свет-Про", (string)vendor["VendorName"]);
            var category = Assert.Single(vendor["Categories"]);
            Assert.Equal("Светильники", (string)category["CategoryName"]);
            Assert.Equal(new[] { 1 }, category["Devices"].Select(d => (int)d["DeviceId"]));
            Close(plugin);
        }

        [Fact]
        public void DetailAndFavoriteAnswerFromServer()
        {
            var plugin = Plugin();
            Open(plugin);
            var detail = Send("{\"Name\":\"DeviceDetail\",\"Data\":{\"Id\":1}}", "DeviceDetail");
            Assert.Equal("Светильники", (string)detail["Category"]);
            Assert.Contains(detail["Propertiesfks"], p => (string)p["Title"] == "Мощность" && (string)p["Val"] == "40");
            Assert.Equal("Успешно", (string)Send("{\"Name\":\"SetFavorite\",\"Data\":{\"DeviceId\":1,\"State\":true}}", "Toast")["Title"]);
            // favorites.json holds one property whose array lists device 1.
            Assert.Equal(new[] { 1 }, JObject.Parse(File.ReadAllText(Path.Combine(Data, "favorites.json"))).Properties().Single().Value.Select(i => (int)i));
            Assert.True((bool)Send("{\"Name\":\"DeviceDetail\",\"Data\":{\"Id\":1}}", "DeviceDetail")["Favorite"]);
            Close(plugin);
        }

        [Fact]
        public void FavoriteOfUnknownDeviceShowsWarning()
        {
            var plugin = Plugin();
            Open(plugin);
            Assert.Equal("warning", (string)Send("{\"Name\":\"SetFavorite\",\"Data\":{\"DeviceId\":99,\"State\":true}}", "Toast")["Status"]);
            Close(plugin);
        }

        [Fact]
        public void DeviceSelectCachesServerClipboardAndRetriesFromCache()
        {
            var plugin = Plugin();
            Open(plugin);
            // Waits for JobDone, sent after the device has been fetched and the clipboard attempts
            // have ended.
            Send("{\"Name\":\"DeviceSelect\",\"Data\":{\"DeviceId\":1}}", "JobDone");
            // Кэш - запись сервера как есть (Bin сжат); она распаковывается в данные устройства
            var cache = JsonConvert.DeserializeObject<RenteVo.Library.RestApi.ClipboardData>(File.ReadAllText(Path.Combine(AssemblyDir, "temp", "rv_84_dev_1.json")));
            Assert.Contains("Светильник LED 40", System.Text.Encoding.UTF8.GetString(Compression.Decompress(Convert.FromBase64String(cache.Bin))));
            // Буфер обмена WPF здесь не работает: повторы (еще три) берут данные из кэша, сервер отдал их один раз
            Assert.Equal(1, (int)ServerDevice(1)["Downloads"]);
            Close(plugin);
        }

        [Fact]
        public void AddDeviceWithoutHostWindowSavesEmptyReport()
        {
            var plugin = Plugin();
            // No form with the configured title is shown, so grabbing returns nothing but still
            // saves one report with no rows.
            plugin.import.SelectObject(new List<int> { 20 });
            Assert.Empty(plugin.GrubDevice(null));
            var report = Assert.Single(plugin.GetReports());
            Assert.Empty(plugin.GetReport(report).Rows);
        }

        [Fact]
        public void AddDeviceReportsEachSelectedObject()
        {
            var plugin = Plugin();
            // This form's title is the RengaWindowTitle written in the constructor; using closes
            // it at the end of the test.
            using var host = new Form { Text = "LibraryTestHost" };
            host.Show();
            plugin.import.SelectObject(new List<int> { 20 });
            plugin.Actions.First(a => a.Title == "Добавить устройство").Execute(new Renga.ApplicationClass());
            // The add-device action ends on the report page, which the log shows once report.html
            // has loaded.
            Pump(() => Log().Contains("report.html"));
            var reports = Send("{\"Name\":\"GetReports\",\"Data\":{}}", "Reports")["data"];
            var name = (string)Assert.Single(reports)["Name"];
            var row = Assert.Single(Send("{\"Name\":\"GetReport\",\"Data\":{\"Id\":\"" + name + "\"}}", "Report")["data"]["Rows"]);
            // Объект выделен один; копирование через буфер обмена WPF здесь прерывает загрузку
            Assert.Equal(20, (int)row["Id"]);
            Assert.Equal("selected", (string)row["LastStatus"]);
            // Two files in the server's devices folder after the interrupted upload.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(Data, "devices")).Length);
            Close(plugin);
        }
    }
}
