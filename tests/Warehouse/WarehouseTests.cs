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
        private const string Uid = "3f1d6a52-8c47-4b1e-9a0d-5e7c2b9f4a10";
        private static readonly string Dir = Path.Combine(VelverenTests.TestProject.Dir, "warehouse");

        public WarehouseTests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PluginPaths.GetUserDataPath(ToolPackageConventions.GetUserConfigRelativePath("Warehouse"))));
            File.WriteAllText(PluginPaths.GetUserDataPath(ToolPackageConventions.GetUserConfigRelativePath("Warehouse")), JsonConvert.SerializeObject(new
            {
                Libraries = new[] { new { Id = "warehouse", Title = "Склад", Url = "http://127.0.0.1:9/warehouse/catalog/", ApiUrl = "http://127.0.0.1:9/warehouse/api/", MenuId = 1, Width = 800, Height = 600 } },
            }));
            Directory.CreateDirectory(Dir);
            var project = Path.Combine(Dir, "project.json");
            File.WriteAllText(project, JsonConvert.SerializeObject(new
            {
                levels = new[] { new { id = 1, name = "Этаж 1", elevation = 0 } },
                objects = new[]
                {
                    new
                    {
                        id = 20, type = "LightingFixture", name = "Светильник 1", levelId = 1, placement = new[] { 0, 0, 0 }, box = new[] { 600, 600, 100 },
                        properties = new[] { new { guid = Uid, name = "UID", type = "String", value = "" } },
                    },
                },
            }));
            Assert.Equal(0, new Renga.ApplicationClass().OpenProject(project));
        }

        private static LibraryWeb Window() => Application.OpenForms.OfType<LibraryWeb>().LastOrDefault();

        private static string Log() =>
            Window()?.Controls.OfType<WebView2>().First().Controls.OfType<TextBox>().First(t => t.Multiline).Text ?? "";

        private static void Pump(Func<bool> done)
        {
            var until = DateTime.Now.AddSeconds(10);
            while (!done() && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
        }

        private static Handling Open()
        {
            var plugin = new Handling(new Renga.ApplicationClass());
            plugin.Actions.Single(a => a.Title == "Библиотека").Execute(new Renga.ApplicationClass());
            Pump(() => Log().Contains("warehouse/catalog"));
            return plugin;
        }

        private static JToken Send(string message, string reply)
        {
            var before = Log().Length;
            Window().Controls.OfType<WebView2>().First().SendFromPage(message);
            string line = null;
            Pump(() => (line = Log().Substring(before).Split('\n').FirstOrDefault(l => l.StartsWith("message: {\"Name\":\"" + reply + "\""))) != null);
            Assert.NotNull(line);
            return JObject.Parse(line.Substring("message: ".Length));
        }

        private static string UidOf20()
        {
            var o = new Renga.ApplicationClass().Project.Model.GetObjects().GetById(20);
            return o.GetProperties().GetS(Uid).GetStringValue();
        }

        [Fact]
        public void OpenShowsConfiguredCatalogAndAnswersVersion()
        {
            var plugin = Open();
            Assert.Equal("http://127.0.0.1:9/warehouse/catalog/", Window().StartURL);
            var version = Send("{\"Name\":\"Version\",\"RequestId\":5}", "VersionResult");
            Assert.Equal(5, (int)version["RequestId"]);
            Assert.Equal("8.4", (string)version["Data"]["VersionRenga"]);
            Assert.Equal("application/renga-modelData-v84", (string)version["Data"]["VersionClipboard"]);
            plugin.Dispose();
        }

        [Fact]
        public void ClosingSavesWindowSizeInLibraryConfig()
        {
            var plugin = Open();
            Window().Width = 900;
            Window().Close();
            var config = JObject.Parse(File.ReadAllText(PluginPaths.GetUserDataPath(ToolPackageConventions.GetUserConfigRelativePath("Warehouse"))));
            Assert.Equal(900, (int)config["Libraries"][0]["Width"]);
            plugin.Dispose();
        }

        [Fact]
        public void DeviceSelectAndSetRengaGuidWorkOnTheModel()
        {
            var plugin = Open();
            Window().Controls.OfType<WebView2>().First().SendFromPage("{\"Name\":\"DeviceSelect\",\"Data\":{\"DeviceId\":20}}");
            Pump(() => ((int[])new Renga.ApplicationClass().Selection.GetSelectedObjects()).SequenceEqual(new[] { 20 }));
            Assert.Equal(new[] { 20 }, (int[])new Renga.ApplicationClass().Selection.GetSelectedObjects());
            var guid = Guid.NewGuid().ToString();
            var reply = Send("{\"Name\":\"SetRengaGUID\",\"RequestId\":7,\"Data\":{\"DeviceId\":20,\"RengaGuid\":\"" + guid + "\",\"PropertyGuid\":\"" + Uid + "\"}}", "SetRengaGUIDResult");
            Assert.Equal("success", (string)reply["Data"]["status"]);
            Assert.Equal(guid, UidOf20());
            plugin.Dispose();
        }

        [Fact]
        public void SetRengaGuidOfPropertyTheObjectLacksAnswersError()
        {
            var plugin = Open();
            var reply = Send("{\"Name\":\"SetRengaGUID\",\"RequestId\":8,\"Data\":{\"DeviceId\":20,\"RengaGuid\":\"" + Guid.NewGuid() + "\",\"PropertyGuid\":\"" + Guid.NewGuid() + "\"}}", "SetRengaGUIDResult");
            Assert.Equal("error", (string)reply["Data"]["status"]);
            plugin.Dispose();
        }

        private sealed class Broker : IMessageBroker
        {
            public readonly List<Message> Published = new();
            public readonly Dictionary<string, Action<Message>> Handlers = new();
            public void Publish(Message message) { lock (Published) Published.Add(message); }
            public void Subscribe(string topicPattern, Action<Message> handler) => Handlers[topicPattern] = handler;
            public void Unsubscribe(string topicPattern, Action<Message> handler) => Handlers.Remove(topicPattern);
        }

        [Fact]
        public void RstApplyRequestIsAcceptedThenAnsweredWithError()
        {
            var plugin = new Handling(new Renga.ApplicationClass());
            var broker = new Broker();
            plugin.InitBrokerClient(broker);
            var file = Path.Combine(Dir, "request.json");
            File.WriteAllText(file, JsonConvert.SerializeObject(new { PackageId = 3, VariantId = 4 }));
            broker.Handlers["renga/request/warehouse/rst-apply"](new Message("renga/request/warehouse/rst-apply", JsonConvert.SerializeObject(new { correlationId = "c1", requestFile = file })));
            Pump(() => { lock (broker.Published) return broker.Published.Count >= 2; });
            var replies = broker.Published.Select(m => JObject.Parse(m.Payload)).ToList();
            Assert.Equal("accepted", (string)replies[0]["stage"]);
            // Вариант не передан и не получен с сервера (нет ответа по адресу библиотеки)
            Assert.Equal("error", (string)replies[1]["status"]);
            Assert.Equal("c1", (string)replies[1]["correlationId"]);
            plugin.Dispose();
        }
    }
}
