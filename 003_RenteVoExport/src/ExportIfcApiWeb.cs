/*
 * Hosts an embedded web page in one shared window and answers the messages it sends. The static
 * helpers check a page address and build its query string. GetInstance either creates the window
 * or reuses the open one and navigates it to the new address. In both cases it stores the
 * OpenParam that later IFC exports use. Each incoming message is deserialized and dispatched by
 * Name to Handling. The reply goes back through SendMessage with the same name and RequestId, so
 * the page can pair replies with its requests.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenteVo.Export.Model;
using Velveren.Common;
using Velveren.Import;

namespace RenteVo.Export
{
    /// <summary>
    /// Окно «Загрузка»: страница IFC API (export.ifcApiMainUrl) с id сервера и проекта в адресе.
    /// Запросы страницы {Name, Data, RequestId} называются по методам Handling:
    /// SelectAndShow {ids, uniqueIds}, TryWriteZqLinkFromIfcApi {serverId, projectId},
    /// ExportIfcToBytes {exportMode, hideRooms}; ответ - сообщение с тем же именем и RequestId.
    /// </summary>
    public class ExportIfcApiWeb : WebForm
    {
        private static ExportIfcApiWeb _instance;
        private OpenParam _openParam;

        /// <summary>
        /// Адрес страницы без запроса: абсолютный http(s), путь кончается на /main.html
        /// </summary>
        public static bool TryNormalizeMainUrl(string url, out string mainUrl)
        {
            // mainUrl is cleared first so it has a defined value on every false return.
            mainUrl = null;
            if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || !uri.AbsolutePath.EndsWith("/main.html", StringComparison.OrdinalIgnoreCase))
                return false;
            mainUrl = uri.GetLeftPart(UriPartial.Path);
            return true;
        }

        /// <summary>
        /// main.html?embedded=1&amp;hasZq=0|1[&amp;serverId=..&amp;projectId=..][&amp;extraQuery]
        /// </summary>
        public static string BuildEmbeddedMainUrl(string mainUrl, int? serverId, int? projectId, bool hasZq, string extraQuery)
        {
            var query = "embedded=1&hasZq=" + (hasZq ? "1" : "0");
            if (serverId.HasValue) query += "&serverId=" + serverId;
            if (projectId.HasValue) query += "&projectId=" + projectId;
            // Leading "?" and "&" are trimmed so no separator is doubled; serverId 5, no
            // projectId, hasZq true and extraQuery "?a=b" give
            // "main.html?embedded=1&hasZq=1&serverId=5&a=b".
            if (!string.IsNullOrEmpty(extraQuery)) query += "&" + extraQuery.TrimStart('?', '&');
            return mainUrl + "?" + query;
        }

        /// <summary>
        /// Одно окно: открытое переходит на url
        /// </summary>
        public static ExportIfcApiWeb GetInstance(string url, OpenParam openParam)
        {
            // A disposed window is replaced by a new one, so at most one live window is kept in
            // the static field.
            if (_instance == null || _instance.IsDisposed) _instance = new ExportIfcApiWeb(url);
            else _instance.NavigateToSemanticEmbeddedUrl(url);
            // Set after creating or navigating, so exports use the parameters of the latest call.
            _instance.SetOpenParam(openParam);
            return _instance;
        }

        public static ExportIfcApiWeb TryGetOpenInstance() => _instance == null || _instance.IsDisposed ? null : _instance;

        private ExportIfcApiWeb(string url) : base(10000)
        {
            Name = "ExportIfcApiWeb";
            Text = "Загрузка";
            ClientSize = new System.Drawing.Size(1000, 700);
            StartURL = url;
            LoadWindowProperty(Configuration<Config>.Instance);
        }

        public void SetOpenParam(OpenParam openParam) => _openParam = openParam;

        public void NavigateToSemanticEmbeddedUrl(string url)
        {
            StartURL = url;
            // Before the web view is ready ActiveCoreWebView2 is null; navigation is then skipped
            // and only StartURL holds the address.
            ActiveCoreWebView2?.Navigate(url);
        }

        protected override void OnPluginWebMessageReceived(string webMessageAsJson)
        {
            var message = JsonConvert.DeserializeObject<WebViewMessage>(webMessageAsJson);
            // Missing or non-object Data becomes an empty object, so every lookup below yields
            // null and the defaults apply.
            var data = message.Data as JObject ?? new JObject();
            var handling = Handling.GetInstance();
            // Names not listed here fall through and get no reply.
            switch (message.Name)
            {
                case "SelectAndShow":
                {
                    var ok = handling.SelectAndShow(data["ids"]?.ToObject<List<int>>(), data["uniqueIds"]?.ToObject<List<string>>(),
                        out var errorMessage, out var requested, out var resolved, out var unresolved);
                    SendMessage(message.Name, new { ok, errorMessage, requested, resolved, unresolved }, message.RequestId);
                    break;
                }
                case "TryWriteZqLinkFromIfcApi":
                {
                    // An absent serverId or projectId is passed as 0.
                    var ok = handling.TryWriteZqLinkFromIfcApi((int?)data["serverId"] ?? 0, (int?)data["projectId"] ?? 0, out var errorMessage);
                    SendMessage(message.Name, new { ok, errorMessage }, message.RequestId);
                    break;
                }
                case "ExportIfcToBytes":
                {
                    // exportMode arrives as an integer cast to ExportIfcMode, defaulting to All;
                    // hideRooms defaults to true.
                    var (errors, ok, bytes) = handling.ExportIfcToBytes(_openParam, (ExportIfcMode?)(int?)data["exportMode"] ?? ExportIfcMode.All,
                        (bool?)data["hideRooms"] ?? true);
                    // The file goes back base64-encoded under the fixed name model.ifc; base64 is
                    // null when Handling returned no bytes.
                    SendMessage(message.Name, new { ok, errors, fileName = "model.ifc", base64 = bytes == null ? null : Convert.ToBase64String(bytes) }, message.RequestId);
                    break;
                }
            }
        }
    }
}
