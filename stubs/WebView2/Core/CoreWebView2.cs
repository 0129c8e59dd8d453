// Stand-in for the WebView2 browser control (runs here without Edge): the browser core. There is no
// page: what the host sends to it (messages, scripts, navigations, host objects) goes to the
// control's log, what the page would send comes from the control's input line, and every event is
// raised on the control's UI thread. Host objects, cookies and settings are kept in memory.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly Action<Action> _post;
        private readonly Action<string> _log;
        private readonly Dictionary<string, object> _hostObjects = new();

        /// <param name="post">Runs an action later on the control's UI thread.</param>
        /// <param name="log">Adds a line to the control's log.</param>
        internal CoreWebView2(Action<Action> post, Action<string> log)
        {
            _post = post;
            _log = log;
        }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public string Source { get; private set; } = "about:blank";

        public CoreWebView2Settings Settings { get; } = new();

        public CoreWebView2CookieManager CookieManager { get; } = new();

        public void Navigate(string uri)
        {
            var source = new Uri(uri).AbsoluteUri;
            _log("navigate: " + source);
            Load(source);
        }

        public void Reload()
        {
            _log("reload: " + Source);
            Load(Source);
        }

        public void PostWebMessageAsJson(string webMessageAsJson) => _log("message: " + webMessageAsJson);

        public void PostWebMessageAsString(string webMessageAsString) => _log("message (string): " + webMessageAsString);

        /// <summary>No page runs the script, so its result is JSON "null", as for a script without a value.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            _log("script: " + javaScript);
            return Task.FromResult("null");
        }

        public void AddHostObjectToScript(string name, object rawObject)
        {
            _hostObjects[name] = rawObject;
            _log("host object: " + name + " (" + rawObject?.GetType().FullName + ")");
        }

        /// <summary>The page's postMessage: the text arrives as the message's JSON.</summary>
        internal void ReceiveFromPage(string webMessageAsJson) =>
            _post(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(webMessageAsJson)));

        /// <summary>Loading the page always succeeds: the stand-in takes the page's place.</summary>
        private void Load(string source) => _post(() =>
        {
            Source = source;
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs());
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        });
    }

    public class CoreWebView2Settings
    {
        internal CoreWebView2Settings() { }

        public bool IsZoomControlEnabled { get; set; } = true;

        public bool IsPinchZoomEnabled { get; set; } = true;
    }
}
