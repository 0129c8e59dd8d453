using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenteVo.ControlPanel;
using Velveren.Common;
using Velveren.Interface;
using Xunit;
using Message = Velveren.Interface.Message;

namespace ControlPanelTests
{
    /// <summary>
    /// Конфигуратор с сервером-заменителем (свободный порт; RST-пакет 3 поставляемых данных);
    /// плагин создается так же, как его создает InitApp
    /// </summary>
    public class ControlPanelTests
    {
        /// <summary>
        /// Package is the folder of rst package 3 inside the server data; tests read its
        /// package.json and package.rst directly to check what the server wrote.
        /// </summary>
        private static readonly string Dir = Path.Combine(VelverenTests.TestProject.Dir, "controlpanel");
        private static readonly string Package = Path.Combine(Dir, "server", "library", "rst", "3");
        /// <summary>
        /// Zero means the server is not started yet; xUnit makes a new instance per test, so the
        /// field is static to start the server once.
        /// </summary>
        private static int _port;
        // Окно хоста: его handle - владелец окна конфигуратора
        private static Form _host;

        public ControlPanelTests()
        {
            if (_port == 0)
                _port = StartTests.StartHost.StartOwnServer(Path.Combine(Dir, "server"));
            // Unlike the server start, this runs before every test.
            StartTests.StartHost.CopyServerData(Path.Combine(Dir, "server"));
            var config = PluginPaths.GetUserDataPath(ToolPackageConventions.GetUserConfigRelativePath("ControlPanel"));
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            // The config points the site, the library API and the editor API at the same local
            // port, with cubeLibraryId set to "library".
            File.WriteAllText(config, JsonConvert.SerializeObject(new
            {
                siteUrl = $"http://127.0.0.1:{_port}/cpc/", cubeLibraryId = "library",
                libraryApiBaseUrl = $"http://127.0.0.1:{_port}/library/", cubeApiBaseUrl = $"http://127.0.0.1:{_port}/editor/",
            }));
            if (_host == null)
            {
                _host = new Form { Text = "ControlPanelTestHost" };
                _host.Show();
            }
            // OpenProject returns 0 on success, which the assert requires; an already open project
            // is kept.
            if (!new Renga.ApplicationClass().HasProject())
                Assert.Equal(0, new Renga.ApplicationClass().OpenProject(Path.Combine(VelverenTests.TestProject.Dir, "project.json")));
        }

        /// <summary>
        /// Records every published message; Subscribe does nothing, so no message ever reaches the
        /// plugin through this broker.
        /// </summary>
        private sealed class Broker : IMessageBroker
        {
            public readonly List<Message> Published = new();
            public void Publish(Message message) => Published.Add(message);
            public void Subscribe(string topicPattern, Action<Message> handler) { }
            public void Unsubscribe(string topicPattern, Action<Message> handler) { }
        }

        /// <summary>
        /// The newest configurator window, or null when none is open.
        /// </summary>
        private static ControlPanelWeb Window() => Application.OpenForms.OfType<ControlPanelWeb>().LastOrDefault();

        private static string Log() =>
            Window()?.Controls.OfType<WebView2>().FirstOrDefault()?.Controls.OfType<TextBox>().First(t => t.Multiline).Text ?? "";

        /// <summary>
        /// Posted actions and events only run when the UI thread handles messages, so this loop
        /// pumps them; after 10 seconds it returns without failing, and the caller's assert reports
        /// the timeout.
        /// </summary>
        private static void Pump(Func<bool> done)
        {
            var until = DateTime.Now.AddSeconds(10);
            while (!done() && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
        }

        private static Broker Open()
        {
            var plugin = new Handling(new Renga.ApplicationClass());
            var broker = new Broker();
            plugin.InitBrokerClient(broker);
            plugin.Actions.Single(a => a.Title == "Конфигуратор").Execute(new Renga.ApplicationClass());
            Pump(() => Log().Contains("/cpc/"));
            return broker;
        }

        private static JToken Send(string name, object data)
        {
            // Only log text written after this point is searched, so a reply from an earlier Send
            // with the same name cannot match.
            var before = Log().Length;
            // The request goes in as JSON text, so the host receives it as WebMessageAsJson with
            // Name, RequestId 9 and Data.
            Window().Controls.OfType<WebView2>().First().SendFromPage(JsonConvert.SerializeObject(new { Name = name, RequestId = 9, Data = data }));
            string line = null;
            // The reply is the "message: " line PostWebMessageAsJson logs; for
            // Send("CpcGetRstPackage", …) the wait ends at the first line starting with message:
            // {"Name":"CpcGetRstPackageResult".
            Pump(() => (line = Log().Substring(before).Split('\n').FirstOrDefault(l => l.StartsWith("message: {\"Name\":\"" + name + "Result\""))) != null);
            Assert.NotNull(line);
            var reply = JObject.Parse(line.Substring("message: ".Length));
            // The host must echo the request's id, 9, in its reply.
            Assert.Equal(9, (int)reply["RequestId"]);
            return reply["Data"];
        }

        /// <summary>
        /// Lowercase hex SHA-256 of package.rst on disk, the form the server's rstHash is compared
        /// against.
        /// </summary>
        private static string RstHash()
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Path.Combine(Package, "package.rst")))).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void OpenShowsTheConfiguredSiteAndCountsIt()
        {
            var broker = Open();
            Assert.Equal($"http://127.0.0.1:{_port}/cpc/", Window().StartURL);
            // Opening publishes a statistics message on this topic to the broker.
            Assert.Contains(broker.Published, m => m.Topic == "renga/stat/ControlPanel/Show/");
        }

        [Fact]
        public void WithoutSiteUrlAMessageIsShownAndNothingOpens()
        {
            // An empty object leaves siteUrl unset.
            File.WriteAllText(PluginPaths.GetUserDataPath(ToolPackageConventions.GetUserConfigRelativePath("ControlPanel")), "{}");
            // Окно конфигуратора одно на процесс: окно прошлого теста закрыто совсем
            Window()?.Dispose();
            // Окно сообщения модально: его закрывает таймер в потоке UI (окно конфигуратора - не модальное)
            string caption = null;
            // Execute does not return while the message box is open; the timer polls every 50 ms
            // on the UI thread, stops at the first modal form, keeps its caption and closes it.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (box == null) return;
                timer.Stop();
                caption = box.Text;
                box.Close();
            };
            timer.Start();
            new Handling(new Renga.ApplicationClass()).Actions.Single(a => a.Title == "Конфигуратор").Execute(new Renga.ApplicationClass());
            timer.Dispose();
            Assert.Equal("Конфигуратор", caption);
            // No configurator window was created.
            Assert.Null(Window());
        }

        [Fact]
        public void VariantsAreCreatedUpdatedAndReadOnTheServer()
        {
            Open();
            // The variant's value names must be parameters of the package; the server answers with
            // the new variant's id, 2 here.
            var created = Send("CpcCreateWarehouseVariant", new { packageId = 3, styleName = "Котел 30", values = new { Power = "30" } });
            Assert.Equal("success", (string)created["status"]);
            Assert.Equal(2, (int)created["rstVariantId"]);
            Assert.Equal("success", (string)Send("CpcUpdateWarehouseVariant", new { packageId = 3, variantId = 2, styleName = "Котел 32", values = new { Power = "32" } })["status"]);
            // Variants[1] is the second variant in the file, the one created above, read from disk
            // to check what the server stored.
            var variant = JObject.Parse(File.ReadAllText(Path.Combine(Package, "package.json")))["Variants"][1];
            Assert.Equal("Котел 32", (string)variant["StyleName"]);
            Assert.Equal("32", (string)variant["Values"]["Power"]);
            var package = Send("CpcGetRstPackage", new { packageId = 3 });
            Assert.Equal("Котел", (string)package["packageName"]);
            // The hash the server reports equals the hash of package.rst on disk.
            Assert.Equal(RstHash(), (string)package["rstHash"]);
            Assert.Equal("Power", (string)package["parameters"][0]["params"][0]["name"]);
            var parameters = Send("CpcGetRstParametersJson", new { packageId = 3 });
            Assert.Equal("success", (string)parameters["status"]);
        }

        [Fact]
        public void VariantWithUnknownParameterIsRefused()
        {
            Open();
            // Voltage is not a parameter of the package, so the server refuses with 400.
            var reply = Send("CpcCreateWarehouseVariant", new { packageId = 3, styleName = "Котел 40", values = new { Voltage = "230" } });
            Assert.Equal("error", (string)reply["status"]);
            Assert.Equal(400, (int)reply["statusCode"]);
        }

        [Fact]
        public void PackageParametersAreSavedIntoTheRstFile()
        {
            Open();
            // parametersJson is a JSON document sent as a string inside Data, not as a nested
            // object.
            var parametersJson = JsonConvert.SerializeObject(new { styleParameters = new[] { new { name = "Main", @params = new[] { new { name = "Power", type = "Double" }, new { name = "Label", type = "String" } } } } });
            // expectedRstHash is the file's current hash; the reply's rstHash must equal the hash
            // of the rewritten file, and the package then lists Label as the second parameter.
            var reply = Send("CpcSavePackageParameters", new { packageId = 3, expectedRstHash = RstHash(), parametersJson });
            Assert.Equal("success", (string)reply["status"]);
            Assert.True((bool)reply["reloadRst"]);
            Assert.Equal(RstHash(), (string)reply["rstHash"]);
            Assert.Equal("Label", (string)Send("CpcGetRstPackage", new { packageId = 3 })["parameters"][0]["params"][1]["name"]);
        }

        /// <summary>Шина, передающая сообщения подписчикам (конфигуратор и склад)</summary>
        private sealed class RoutingBroker : IMessageBroker
        {
            /// <summary>
            /// One handler per topic string; a later Subscribe on the same topic replaces it, and
            /// Publish matches topics by exact equality only.
            /// </summary>
            private readonly Dictionary<string, Action<Message>> _handlers = new();
            public void Publish(Message message)
            {
                Action<Message> handler;
                // Only the lookup is locked; the handler runs after the lock is released.
                lock (_handlers) _handlers.TryGetValue(message.Topic, out handler);
                handler?.Invoke(message);
            }
            public void Subscribe(string topicPattern, Action<Message> handler) { lock (_handlers) _handlers[topicPattern] = handler; }
            public void Unsubscribe(string topicPattern, Action<Message> handler) { lock (_handlers) _handlers.Remove(topicPattern); }
        }

        [Fact]
        public void InsertedVariantIsAppliedByTheWarehouseInTheHost()
        {
            // One warehouse library pointing at the same local server as the configurator.
            var warehouseConfig = PluginPaths.GetUserDataPath(ToolPackageConventions.GetUserConfigRelativePath("Warehouse"));
            Directory.CreateDirectory(Path.GetDirectoryName(warehouseConfig));
            File.WriteAllText(warehouseConfig, JsonConvert.SerializeObject(new
            {
                Libraries = new[] { new { Id = "warehouse", Title = "Склад", Url = $"http://127.0.0.1:{_port}/warehouse/catalog/", ApiUrl = $"http://127.0.0.1:{_port}/library/", MenuId = 1 } },
            }));
            var broker = new RoutingBroker();
            // Both plugins share one routing broker, so messages the configurator publishes reach
            // the warehouse's subscriptions.
            var warehouse = new RenteVo.Warehouse.Handling(new Renga.ApplicationClass());
            warehouse.InitBrokerClient(broker);
            var plugin = new Handling(new Renga.ApplicationClass());
            plugin.InitBrokerClient(broker);
            plugin.Actions.Single(a => a.Title == "Конфигуратор").Execute(new Renga.ApplicationClass());
            Pump(() => Log().Contains("/cpc/"));
            var reply = Send("CpcInsertWarehouseVariant", new { packageId = 3, variantId = 1, isDefaultLibrary = true });
            Assert.Equal("success", (string)reply["status"]);
            Assert.Equal("Котел 24", (string)reply["styleName"]);
            Assert.Null(reply["warnings"]);
            var project = new Renga.ApplicationClass().Project;
            // The style collection is read through reflection on the project's runtime type, then
            // the style is looked up by the id in the reply.
            var styles = (Renga.IEntityCollection)project.GetType().GetProperty("LightingFixtureStyles").GetValue(project);
            var style = styles.GetById((int)reply["styleId"]);
            Assert.Equal("Котел 24", style.Name);
            // The style's parameters are scanned for one named Power whose double value is 24.
            var power = ((Renga.IParameterContainer)style).GetIds();
            Assert.Contains(Enumerable.Range(0, power.Count).Select(i => ((Renga.IParameterContainer)style).Get(power.Get(i))),
                p => p.Definition.Name == "Power" && p.GetDoubleValue() == 24);
            warehouse.Dispose();
        }

        [Fact]
        public void PackageParametersOfAChangedRstFileAreRefused()
        {
            Open();
            // "0000" is not the file's hash, so the server refuses the save with 409.
            var reply = Send("CpcSavePackageParameters", new { packageId = 3, expectedRstHash = "0000", parametersJson = "{}" });
            Assert.Equal("error", (string)reply["status"]);
            Assert.Equal(409, (int)reply["statusCode"]);
        }
    }
}
