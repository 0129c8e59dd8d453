// Stand-in for the WebView2 browser control (runs here without Edge): the browser environment.
// No browser process starts; creating an environment only makes its user data folder.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        public static Task<CoreWebView2Environment> CreateAsync(
            string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            if (!string.IsNullOrEmpty(userDataFolder))
                Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>The browser arguments have nothing to act on: no browser process starts.</summary>
    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { }
    }

    public class CoreWebView2Controller
    {
        internal CoreWebView2Controller() { }
    }
}
