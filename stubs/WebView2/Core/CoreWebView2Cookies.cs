// Stand-in for the WebView2 browser control (runs here without Edge): the browser's cookies, kept
// in memory.
namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2CookieSameSiteKind
    {
        Lax,
    }

    public class CoreWebView2Cookie
    {
        internal CoreWebView2Cookie(string name, string value, string domain, string path)
        {
            Name = name;
            Value = value;
            Domain = domain;
            Path = path;
        }

        internal string Name { get; }
        internal string Value { get; }
        internal string Domain { get; }
        internal string Path { get; }

        public bool IsHttpOnly { get; set; }
        public bool IsSecure { get; set; }
        public CoreWebView2CookieSameSiteKind SameSite { get; set; }
    }

    public class CoreWebView2CookieManager
    {
        private readonly List<CoreWebView2Cookie> _cookies = new();

        internal CoreWebView2CookieManager() { }

        public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path) =>
            new(name, value, domain, path);

        /// <summary>A cookie with the same name, domain and path is replaced.</summary>
        public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
        {
            _cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
            _cookies.Add(cookie);
        }
    }
}
