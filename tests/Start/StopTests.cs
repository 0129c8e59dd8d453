using System.Collections;
using StartTests;
using Xunit;

namespace StopTests
{
    /// <summary>
    /// The host's Stop at the end of a session (a test process of its own: it ends the plug-ins)
    /// </summary>
    [Collection("Start")]
    public class StopTests
    {
        private readonly StartHost _host;

        public StopTests(StartHost host) => _host = host;

        [Fact]
        public void Stop_DisposesThePlugins()
        {
            var plugins = ((IDictionary)StartHost.Field(_host.InitApp, "plugins")).Values.Cast<object>().ToList();
            var controlPanel = plugins.Single(p => p.GetType().FullName == "RenteVo.ControlPanel.Handling");
            var generator = plugins.Single(p => p.GetType().FullName == "RenteVo.Generator.Handling");
            Assert.NotNull(StartHost.Field(controlPanel, "_broker"));
            Assert.Same(generator, StartHost.Field(generator, "_instance"));

            _host.Ui(() => ((Renga.IPlugin)_host.InitApp).Stop());

            Assert.Null(StartHost.Field(controlPanel, "_broker"));
            Assert.Null(StartHost.Field(generator, "_instance"));
        }
    }
}
