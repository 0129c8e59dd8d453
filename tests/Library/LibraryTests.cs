using System.Diagnostics;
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
    /// Библиотека на сервере-заменителе (свободный порт, данные во временной папке) и проект хоста;
    /// плагин создается так же, как его создает InitApp: new Handling(объект приложения)
    /// </summary>
    public class LibraryTests
    {
        private const string Token = "6c0f3e2a-5d1b-4f7e-8a39-2b4c6d8e0f17";
        private static readonly string Dir = Path.Combine(VelverenTests.TestProject.Dir, "library");
        private static readonly string Data = Path.Combine(Dir, "server", "library");
        private static readonly string AssemblyDir = Path.GetDirectoryName(typeof(Handling).Assembly.Location);
        private static Process _server;
        private static int _port;

        public LibraryTests()
        {
            Directory.CreateDirectory(Path.Combine(Data, "devices"));
            Directory.CreateDirectory(Path.Combine(AssemblyDir, "temp"));
            Directory.CreateDirectory(Path.Combine(AssemblyDir, "reports"));
            foreach (var f in Directory.GetFiles(Path.Combine(AssemblyDir, "temp")).Concat(Directory.GetFiles(Path.Combine(AssemblyDir, "reports")))) File.Delete(f);
            foreach (var f in Directory.GetFiles(Path.Combine(Data, "devices"))) File.Delete(f);
            Write("users", new[] { new { token = Token, role = "admin" } });
            Write("categories", new[] { new { CategoryId = 1, CategoryName = "Светильники", Sort = 1 }, new { CategoryId = 2, CategoryName = "Датчики", Sort = 2 } });
            Write("vendors", new[] { new { VendorId = 1, VendorName = "Свет-Про", Sort = 1 } });
            Write("descriptions", new[] { new { DescriptionId = 4, Title = "Название", RengaGuid = Guid("13") }, new { DescriptionId = 5, Title = "Мощность", RengaGuid = Guid("16") } });
            Write("clipboardVersions", new[] { new { ClipboardVersionId = 1, VerClipboard = "application/renga-modelData-v16451266", VerRenga = 84 } });
            Write("favorites", new { });
            Device(1, "Светильник LED 40", 1, 1);
            Device(2, "Датчик движения", 2, 1);
            Device(3, "Светильник без производителя", 1, 7);
            File.WriteAllText(PluginPaths.GetUserDataPath("library.json"), JsonConvert.SerializeObject(new
            {
                Forms = new { },
                Library = new
                {
                    CacheBinHour = 24, SendPaste = true, SendPasteMethod = 1, Addr = $"http://127.0.0.1:{Port()}/library/",
                    RengaWindowTitle = "LibraryTestHost", TempDir = "/temp/", ReportDir = "/reports/",
                    RengaGuid = Guid("10"), CategoryGuid = Guid("11"), VendorGuid = Guid("12"), NameGuid = Guid("13"),
                    UrlGuid = Guid("14"), UrlImagesGuid = Guid("15"), ClipboardVersion = "current",
                },
                Security = new { Token },
            }));
            if (_server == null)
            {
                // Заменитель user32 (окна хоста для Sys) - из папки инструмента в папке плагина
                // (не поверх уже загруженной копии: та же библиотека из того же winapi.c)
                if (!File.Exists(Path.Combine(AssemblyDir, "libwinapi_stub.so")))
                    File.Copy(Path.GetFullPath(Path.Combine(AssemblyDir, "../../../build/plugin/tools/Library/libwinapi_stub.so")), Path.Combine(AssemblyDir, "libwinapi_stub.so"));
                var exe = Path.GetFullPath(Path.Combine(AssemblyDir, "../../../build/server/LocalServer.exe"));
                _server = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" \"{Path.GetDirectoryName(Data)}\" {Port()}") { UseShellExecute = false, RedirectStandardOutput = true });
                _server.StandardOutput.ReadLine();
                AppDomain.CurrentDomain.ProcessExit += (_, _) => _server.Kill();
            }
            var project = Path.Combine(Dir, "project.json");
            File.WriteAllText(project, JsonConvert.SerializeObject(new
            {
                levels = new[] { new { id = 1, name = "Этаж 1", elevation = 0 } },
                objects = new[]
                {
                    new
                    {
                        id = 20, type = "LightingFixture", name = "Светильник 1", levelId = 1, placement = new[] { 0, 0, 0 }, box = new[] { 600, 600, 100 },
                        properties = new[] { new { guid = Guid("13"), name = "Название", type = "String", value = "Светильник 600" } },
                    },
                },
            }));
            Assert.Equal(0, new Renga.ApplicationClass().OpenProject(project));
        }

        private static int Port()
        {
            if (_port == 0)
            {
                var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                free.Start();
                _port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
            }
            return _port;
        }

        private static string Guid(string tail) => "3f1d6a52-8c47-4b1e-9a0d-5e7c2b9f4a" + tail;

        private static void Write(string name, object value) => File.WriteAllText(Path.Combine(Data, name + ".json"), JsonConvert.SerializeObject(value));

        private static JObject ServerDevice(int id) => JObject.Parse(File.ReadAllText(Path.Combine(Data, "devices", id + ".json")));

        private static void Device(int id, string name, int category, int vendor) => File.WriteAllText(Path.Combine(Data, "devices", id + ".json"), JsonConvert.SerializeObject(new
        {
            DeviceId = id, RengaGuid = System.Guid.NewGuid(), DeviceName = name, Article = "A" + id, CategoryId = category, VendorId = vendor,
            Properties = new Dictionary<string, string> { ["5"] = "40" },
            Clipboards = new Dictionary<string, string> { ["application/renga-modelData-v16451266"] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("clipboard of device " + id)) },
        }));

        private static Handling Plugin() => new Handling(new Renga.ApplicationClass());

        /// <summary>Открывает окно библиотеки действием плагина</summary>
        private static LibraryWeb Open(Handling plugin)
        {
            plugin.Actions.First(a => a.Title == "Библиотека").Execute(new Renga.ApplicationClass());
            Pump(() => Log().Contains("library.html"));
            return LibraryWeb.Instance;
        }

        private static string Log() =>
            LibraryWeb.Instance?.Controls.OfType<WebView2>().First().Controls.OfType<TextBox>().First(t => t.Multiline).Text ?? "";

        private static void Pump(Func<bool> done)
        {
            var until = DateTime.Now.AddSeconds(10);
            while (!done() && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
        }

        /// <summary>Сообщение страницы; ответ - строка журнала "message: {"Name":reply...}"</summary>
        private static JToken Send(string message, string reply)
        {
            var before = Log().Length;
            LibraryWeb.Instance.Controls.OfType<WebView2>().First().SendFromPage(message);
            string line = null;
            Pump(() => (line = Log().Substring(before).Split('\n').FirstOrDefault(l => l.StartsWith("message: {\"Name\":\"" + reply + "\""))) != null);
            Assert.NotNull(line);
            return JObject.Parse(line.Substring("message: ".Length))["Data"];
        }

        private static void Close(Handling plugin) => plugin.Dispose();

        [Fact]
        public void OpenShowsLibraryPageForAdmin()
        {
            var plugin = Plugin();
            Assert.Equal(new[] { "Библиотека", "Добавить устройство" }, plugin.Actions.Select(a => a.Title));
            var web = Open(plugin);
            Assert.Equal("library.html", web.NamePage);
            Assert.True(web.Visible);
            Close(plugin);
        }

        [Fact]
        public void UserRoleGetsNoAddDevice()
        {
            Write("users", new[] { new { token = Token, role = "user" } });
            Assert.Equal(new[] { "Библиотека" }, Plugin().Actions.Select(a => a.Title));
        }

        [Fact]
        public void UnknownTokenMakesNoActions()
        {
            Write("users", new[] { new { token = System.Guid.NewGuid().ToString(), role = "admin" } });
            Assert.Empty(Plugin().Actions ?? new List<Velveren.Interface.RengaAction>());
        }

        [Fact]
        public void UnknownClipboardVersionMakesNoActions()
        {
            Write("clipboardVersions", new[] { new { ClipboardVersionId = 1, VerClipboard = "application/renga-modelData-v1", VerRenga = 70 } });
            Assert.Empty(Plugin().Actions ?? new List<Velveren.Interface.RengaAction>());
        }

        [Fact]
        public void SearchGroupsServerDevicesByVendorAndCategory()
        {
            var plugin = Plugin();
            Open(plugin);
            var result = Send("{\"Name\":\"Search\",\"Data\":{\"Vendors\":[],\"Categories\":[{\"Id\":1,\"IsChecked\":\"true\"},{\"Id\":2,\"IsChecked\":\"false\"}],\"Place\":[],\"Text\":\"светильник\"}}", "SearchResult");
            // Устройство 3 - производителя нет в списке: внутреннее соединение его отбрасывает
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
            Assert.Equal("40", (string)detail["Propertiesfks"][0]["Val"]);
            Assert.Equal("Мощность", (string)detail["Propertiesfks"][0]["Title"]);
            Assert.Equal("Успешно", (string)Send("{\"Name\":\"SetFavorite\",\"Data\":{\"DeviceId\":1,\"State\":true}}", "Toast")["Title"]);
            Assert.Equal(new[] { 1 }, JObject.Parse(File.ReadAllText(Path.Combine(Data, "favorites.json")))[Token].Select(i => (int)i));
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
            Send("{\"Name\":\"DeviceSelect\",\"Data\":{\"DeviceId\":1}}", "JobDone");
            // Кэш - запись сервера как есть (Bin сжат); она распаковывается в данные устройства
            var cache = JsonConvert.DeserializeObject<RenteVo.Library.RestApi.ClipboardData>(File.ReadAllText(Path.Combine(AssemblyDir, "temp", "rv_84_dev_1.json")));
            Assert.Equal("clipboard of device 1", System.Text.Encoding.UTF8.GetString(Compression.Decompress(Convert.FromBase64String(cache.Bin))));
            // Буфер обмена WPF здесь не работает: повторы (еще три) берут данные из кэша, сервер отдал их один раз
            Assert.Equal(1, (int)ServerDevice(1)["Downloads"]);
            Close(plugin);
        }

        [Fact]
        public void AddDeviceWithoutHostWindowSavesEmptyReport()
        {
            var plugin = Plugin();
            plugin.import.SelectObject(new List<int> { 20 });
            Assert.Empty(plugin.GrubDevice(null));
            var report = Assert.Single(plugin.GetReports());
            Assert.Empty(plugin.GetReport(report).Rows);
        }

        [Fact]
        public void AddDeviceReportsEachSelectedObject()
        {
            var plugin = Plugin();
            using var host = new Form { Text = "LibraryTestHost" };
            host.Show();
            plugin.import.SelectObject(new List<int> { 20 });
            plugin.Actions.First(a => a.Title == "Добавить устройство").Execute(new Renga.ApplicationClass());
            Pump(() => Log().Contains("report.html"));
            var reports = Send("{\"Name\":\"GetReports\",\"Data\":{}}", "Reports")["data"];
            var name = (string)Assert.Single(reports)["Name"];
            var row = Assert.Single(Send("{\"Name\":\"GetReport\",\"Data\":{\"Id\":\"" + name + "\"}}", "Report")["data"]["Rows"]);
            // Объект выделен один; копирование через буфер обмена WPF здесь прерывает загрузку
            Assert.Equal(20, (int)row["Id"]);
            Assert.Equal("selected", (string)row["LastStatus"]);
            Assert.Equal(3, Directory.GetFiles(Path.Combine(Data, "devices")).Length);
            Close(plugin);
        }
    }
}
