// Stand-in for the WebView2 browser control (runs here without Edge): the arguments of the
// browser's events.
using Newtonsoft.Json;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) => WebMessageAsJson = webMessageAsJson;

        public string WebMessageAsJson { get; }

        /// <summary>A JSON string literal is given unquoted; any other text is given as it came.</summary>
        public string TryGetWebMessageAsString()
        {
            try
            {
                using var reader = new JsonTextReader(new StringReader(WebMessageAsJson)) { DateParseHandling = DateParseHandling.None };
                if (reader.Read() && reader.TokenType == JsonToken.String)
                {
                    var value = (string)reader.Value;
                    if (!reader.Read()) return value;
                }
            }
            catch (JsonReaderException) { }
            return WebMessageAsJson;
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs() { }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs() { }

        /// <summary>Always true: there is no page that could fail to load.</summary>
        public bool IsSuccess => true;
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2InitializationCompletedEventArgs() { }

        /// <summary>Always true: no browser process has to start.</summary>
        public bool IsSuccess => true;
    }

    public class CoreWebView2AcceleratorKeyPressedEventArgs : EventArgs
    {
        internal CoreWebView2AcceleratorKeyPressedEventArgs() { }
    }
}
