/*
 * Hosts a web configurator page in a WebView2 window and connects it to the desktop side in two
 * ways. For sign-in, it posts the desktop access token to /auth/desktop and copies the returned
 * cookies into the WebView2 cookie store. It reloads the page once after the first successful
 * copy, and logs the page out when the desktop session is gone. Navigations that look like login
 * or register pages start the desktop browser login instead of loading the page. For data, named
 * JSON messages from the page go to async handlers, which call CpcWarehouseVariantClient or
 * CpcWarehouseRstApplyBridge and reply through SendMessage with a "…Result" name and the caller's
 * request id. Interlocked integer flags keep the login flow and the session injection from running
 * twice at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Velveren.Common;

namespace RenteVo.ControlPanel
{
    /// <summary>
    /// One window per process, handed out by GetInstance; the constructor is private, so other code
    /// cannot create a second one.
    /// </summary>
    public class ControlPanelWeb : WebForm
    {
        public const string ToolId = "ControlPanel";

        protected override bool HideWindowOnCloseKeepWebView => true;
        protected override bool PinZiqquratWindowChrome => true;
        protected override bool UseCoreWebView2Controller => true;
        protected override string NativeWindowIconFile => "ControlPanel.ico";
        protected override bool RemountTitleBarOnEveryNavigation => true;
        /// <summary>
        /// Also assigned to Text in the constructor, after InitializeComponent has set the same
        /// literal.
        /// </summary>
        protected override string ZiqquratTitleBarFallbackTitle => "Конфигуратор щитов";

        /// <summary>
        /// Accepts only absolute http or https URLs after trimming whitespace, and returns the
        /// Uri's canonical string. For example, a bare host with no path comes back with a trailing
        /// slash, and a mixed-case scheme or host comes back in lower case.
        /// </summary>
        public static bool TryNormalizeSiteUrl(string rawUrl, out string normalizedUrl)
        {
            // Set before any check, so every false return also leaves the out value null.
            normalizedUrl = null;
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return false;
            }

            var trimmed = rawUrl.Trim();
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
            {
                return false;
            }

            // Uri.Scheme is already lower case, so an input written as HTTPS still matches the
            // constant; ftp, file and other schemes are rejected.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }

            normalizedUrl = uri.ToString();
            return true;
        }

        /// <summary>
        /// Replaced by GetInstance once the previous window has been disposed.
        /// </summary>
        private static ControlPanelWeb _instance;

        /// <summary>
        /// The startUrl argument is used only when a new window is built; an existing live window
        /// keeps its own StartURL and is only restored from minimized. It is not otherwise shown or
        /// activated here.
        /// </summary>
        public static ControlPanelWeb GetInstance(string startUrl)
        {
            if (_instance == null || _instance.IsDisposed)
            {
                _instance = new ControlPanelWeb(startUrl);
            }
            else if (_instance.WindowState == FormWindowState.Minimized)
            {
                _instance.WindowState = FormWindowState.Normal;
            }

            return _instance;
        }

        /// <summary>
        /// StartURL must be set before InitializeWebView2, because PlantDesktopSessionCookieAsync
        /// later uses it as the origin for the /auth/desktop call and for the cookies.
        /// </summary>
        private ControlPanelWeb(string startUrl)
            : base(10000)
        {
            StartURL = startUrl;
            InitializeComponent();
            Name = "ControlPanelWeb";
            Text = ZiqquratTitleBarFallbackTitle;
            var config = Configuration<Config>.Instance;
            LoadWindowProperty(config, suppressReload: false);
            InitializeWebView2();
        }

        /// <summary>
        /// Lets outside code push the current desktop session into the page. It shares the
        /// reentrancy guard of the injection method, so a call made while an injection is running
        /// does nothing.
        /// </summary>
        public override Task ApplyHostSessionAsync()
        {
            return InjectHostZigguratTokensAsync();
        }

        /// <summary>
        /// Runs injection after every successful navigation. The task is discarded, but
        /// InjectHostZigguratTokensAsync catches and logs its own exceptions. The
        /// _desktopReloadOnce flag keeps the reload it may trigger from starting an endless
        /// navigate-and-reload loop.
        /// </summary>
        protected override void OnPluginNavigationCompleted(CoreWebView2NavigationCompletedEventArgs e)
        {
            base.OnPluginNavigationCompleted(e);
            if (e.IsSuccess)
            {
                _ = InjectHostZigguratTokensAsync();
            }
        }

        /// <summary>
        /// Returning true tells the base class the URL was handled here, so it is not opened
        /// externally; any non-login URL is left to the base class.
        /// </summary>
        protected override bool TryHandleOpenExternalUrl(string url, string pageSource)
        {
            if (!IsHostLoginNavigation(url))
            {
                return false;
            }

            _ = RunHostZigguratLoginAsync();
            return true;
        }

        /// <summary>
        /// Same rule as the external-URL hook: login and register navigations are replaced by the
        /// desktop login flow, which runs without being awaited.
        /// </summary>
        protected override bool TryHandleHostLoginNavigation(string url)
        {
            if (!IsHostLoginNavigation(url))
            {
                return false;
            }

            _ = RunHostZigguratLoginAsync();
            return true;
        }

        /// <summary>
        /// Checks ZigguratHostLoginUrls first, then falls back to a case-insensitive substring test
        /// on the path only. For example, a path of /app/AUTH/Login/step matches, while /auth/login
        /// placed in the query string does not, because AbsolutePath excludes the query.
        /// </summary>
        private static bool IsHostLoginNavigation(string url)
        {
            if (ZigguratHostLoginUrls.IsHostLoginUrl(url))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(url)
                || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return false;
            }

            var path = uri.AbsolutePath ?? "";
            return path.Contains("/auth/login", StringComparison.OrdinalIgnoreCase)
                || path.Contains("/auth/register", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Guard flags are ints so Interlocked can flip them atomically: 0 means idle, 1 means a
        /// run is in progress.
        /// </summary>
        private int _hostZigguratLoginRunning;
        private int _hostSessionInjectRunning;
        /// <summary>
        /// Becomes 1 after the first reload that follows a planted cookie, and goes back to 0
        /// whenever the desktop session is found logged out. The next login therefore reloads the
        /// page once again.
        /// </summary>
        private int _desktopReloadOnce;

        /// <summary>
        /// Page-side logout: if /auth/me answers OK, the page still holds a session, so the script
        /// posts to /auth/logout and reloads. If /auth/me fails or is not OK it stops, and it
        /// reloads even when the logout request throws.
        /// </summary>
        private const string HostSessionClearedScript =
            "(async function(){var me;try{me=await fetch('/auth/me',{credentials:'include'});}catch(e){return;}if(!me.ok)return;try{await fetch('/auth/logout',{method:'POST',credentials:'include',headers:{'Content-Type':'application/json'},body:'{}'});}catch(e){}location.reload();})();";

        private async Task InjectHostZigguratTokensAsync()
        {
            // A call that arrives while another injection is running is dropped, not queued.
            if (Interlocked.CompareExchange(ref _hostSessionInjectRunning, 1, 0) != 0)
            {
                return;
            }

            try
            {
                // On a background thread the work is re-posted to the UI thread and this call
                // returns. The finally block clears the guard before the posted call runs, so that
                // call can take the guard itself.
                if (InvokeRequired)
                {
                    if (!IsDisposed)
                    {
                        BeginInvoke(new Action(() => _ = InjectHostZigguratTokensAsync()));
                    }

                    return;
                }

                // Null until the WebView2 core is ready; injection is then skipped rather than
                // retried.
                var core = ActiveCoreWebView2;
                if (core == null)
                {
                    return;
                }

                var session = ZigguratDesktopSession.Instance;
                if (!session.IsLoggedIn)
                {
                    // Resetting the reload flag here means the next successful plant after a fresh
                    // login reloads the page again.
                    Interlocked.Exchange(ref _desktopReloadOnce, 0);
                    await core.ExecuteScriptAsync(HostSessionClearedScript).ConfigureAwait(true);
                    return;
                }

                var accessToken = await session.GetAccessTokenAsync().ConfigureAwait(true);
                // IsLoggedIn is checked again because the session can end while the token is being
                // awaited; an empty token is handled the same way as being logged out.
                if (string.IsNullOrWhiteSpace(accessToken) || !session.IsLoggedIn)
                {
                    Interlocked.Exchange(ref _desktopReloadOnce, 0);
                    await core.ExecuteScriptAsync(HostSessionClearedScript).ConfigureAwait(true);
                    return;
                }

                var planted = await PlantDesktopSessionCookieAsync(core, accessToken).ConfigureAwait(true);
                // A failed cookie exchange leaves the page as it is: no reload and no telemetry.
                if (!planted)
                {
                    return;
                }

                // Only the first successful plant since the last logout reloads the page. The
                // reload fires another navigation and another injection, which plants the cookies
                // again but skips this branch.
                if (Interlocked.Exchange(ref _desktopReloadOnce, 1) == 0)
                {
                    core.Reload();
                }

                // Published on every successful plant, not only on the ones that reloaded.
                Velveren.Interface.Telemetry.PublishSessionBridge(
                    Handling.GetInstance()?.Broker,
                    ToolId,
                    "host_inject",
                    "control_panel_webview");
            }
            catch (Exception ex)
            {
                // Errors are logged at debug level only and never reach the caller or the page.
                _logger.Debug(ex, "ControlPanel host session inject failed");
            }
            finally
            {
                Interlocked.Exchange(ref _hostSessionInjectRunning, 0);
            }
        }

        /// <summary>
        /// Exchanges the bearer token for session cookies using a throwaway HttpClient with its own
        /// cookie jar. The result is true only when the response was a success and at least one
        /// cookie came back for the origin. Network exceptions are not caught here; they reach the
        /// caller's catch.
        /// </summary>
        private async Task<bool> PlantDesktopSessionCookieAsync(CoreWebView2 core, string accessToken)
        {
            // StartURL must be absolute. Anything else returns false, and injection then ends
            // quietly.
            if (!Uri.TryCreate(StartURL, UriKind.Absolute, out var origin))
            {
                return false;
            }

            var jar = new CookieContainer();
            using var handler = new HttpClientHandler { UseCookies = true, CookieContainer = jar };
            using var http = new HttpClient(handler);
            // A rooted relative path replaces StartURL's path, so a start page under /panel/index
            // still posts to /auth/desktop at the host root.
            using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(origin, "/auth/desktop"));
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
            req.Content = new StringContent("{}", System.Text.Encoding.UTF8, "application/json");

            using var resp = await http.SendAsync(req).ConfigureAwait(true);
            if (!resp.IsSuccessStatusCode)
            {
                return false;
            }

            // The jar returns only cookies it would send to the StartURL address itself, so a
            // cookie scoped to a path that does not cover StartURL's path is not found here.
            var cookies = jar.GetCookies(origin);
            if (cookies.Count == 0)
            {
                return false;
            }

            foreach (Cookie c in cookies)
            {
                // Each cookie is re-created on the origin host with path "/", whatever domain or
                // path the server gave it. Only the name, value, HttpOnly and Secure flags carry
                // over.
                var wv = core.CookieManager.CreateCookie(c.Name, c.Value, origin.Host, "/");
                wv.IsHttpOnly = c.HttpOnly;
                wv.IsSecure = c.Secure;
                // SameSite is always Lax, whatever attribute the server set.
                wv.SameSite = CoreWebView2CookieSameSiteKind.Lax;
                core.CookieManager.AddOrUpdateCookie(wv);
            }

            return true;
        }

        /// <summary>
        /// Runs the desktop browser login at most once at a time. If a session already exists, it
        /// only injects it. After a successful login it publishes telemetry, records the auth
        /// method, then injects.
        /// </summary>
        private async Task RunHostZigguratLoginAsync()
        {
            if (Interlocked.CompareExchange(ref _hostZigguratLoginRunning, 1, 0) != 0)
            {
                return;
            }

            try
            {
                if (ZigguratDesktopSession.Instance.IsLoggedIn)
                {
                    // If an injection is already running, this call returns at once because of the
                    // injection guard.
                    await InjectHostZigguratTokensAsync().ConfigureAwait(true);
                    return;
                }

                // A cancelled login is swallowed silently below, so no telemetry or last-auth
                // record is written for it.
                await ZigguratDesktopSession.Instance.LoginWithBrowserAsync().ConfigureAwait(true);

                Velveren.Interface.Telemetry.PublishAuthSuccess(
                    Handling.GetInstance()?.Broker,
                    ToolId,
                    "desktop_loopback",
                    "control_panel_webview");

                ZigguratDesktopSession.Instance.RememberLastAuth("host_settings", "desktop_loopback");

                await InjectHostZigguratTokensAsync().ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "ControlPanel host Ziggurat login failed");
            }
            finally
            {
                // Cleared in finally, so a failed or cancelled login does not block later
                // attempts.
                Interlocked.Exchange(ref _hostZigguratLoginRunning, 0);
            }
        }

        // ---------------- Host bridge: warehouse variant creation ----------------

        protected override void OnPluginWebMessageReceived(string webMessageAsJson)
        {
            // Dispatches on an exact, case-sensitive message name; unknown names are ignored. Each
            // handler runs without being awaited and sends its own reply, so the catch here only
            // sees deserialization failures, which get no reply.
            try
            {
                var message = Newtonsoft.Json.JsonConvert
                    .DeserializeObject<WebViewMessage>(webMessageAsJson);
                if (message == null || string.IsNullOrWhiteSpace(message.Name))
                {
                    return;
                }

                // A message without RequestId is answered with request id 0.
                var rid = message.RequestId ?? 0;
                if (string.Equals(message.Name, "CpcCreateWarehouseVariant", StringComparison.Ordinal))
                {
                    _ = HandleCpcCreateWarehouseVariantAsync(message.Data, rid);
                    return;
                }

                if (string.Equals(message.Name, "CpcGetRstPackage", StringComparison.Ordinal))
                {
                    _ = HandleCpcGetRstPackageAsync(message.Data, rid);
                    return;
                }

                if (string.Equals(message.Name, "CpcUpdateWarehouseVariant", StringComparison.Ordinal))
                {
                    _ = HandleCpcUpdateWarehouseVariantAsync(message.Data, rid);
                    return;
                }

                if (string.Equals(message.Name, "CpcGetRstParametersJson", StringComparison.Ordinal))
                {
                    _ = HandleCpcGetRstParametersJsonAsync(message.Data, rid);
                    return;
                }

                if (string.Equals(message.Name, "CpcSavePackageParameters", StringComparison.Ordinal))
                {
                    _ = HandleCpcSavePackageParametersAsync(message.Data, rid);
                    return;
                }

                if (string.Equals(message.Name, "CpcInsertWarehouseVariant", StringComparison.Ordinal))
                {
                    _ = HandleCpcInsertWarehouseVariantAsync(message.Data, rid);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "ControlPanel OnPluginWebMessageReceived failed");
            }
        }

        /// <summary>
        /// Each key is read in camelCase first, then PascalCase. Data may be a JObject or JSON
        /// text, and null becomes an empty object, so a missing packageId turns into 0 and is
        /// passed on as-is. A missing styleName becomes an empty string.
        /// </summary>
        private async Task HandleCpcCreateWarehouseVariantAsync(object data, int requestId)
        {
            try
            {
                var payload = data as JObject ?? JObject.Parse(data?.ToString() ?? "{}");
                var packageId = payload.Value<int?>("packageId") ?? payload.Value<int?>("PackageId") ?? 0;
                var styleName = payload.Value<string>("styleName")
                                ?? payload.Value<string>("StyleName")
                                ?? "";
                // Values are sent only when "values" is a JSON object; any other shape passes
                // null.
                var valueToken = payload["values"] ?? payload["Values"];
                Dictionary<string, string> values = null;
                if (valueToken is JObject valueObj)
                {
                    // Keys are case-insensitive, so "Width" and "width" collapse into one entry
                    // and the later property wins. Numbers become their text, nested objects their
                    // JSON text, and JSON null becomes an empty string.
                    values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var prop in valueObj.Properties())
                    {
                        values[prop.Name] = prop.Value?.ToString() ?? "";
                    }
                }

                var cfg = Configuration<Config>.Instance;
                // The tool's user config is loaded on every request before LibraryApiBaseUrl is
                // read, so the base URL comes from that load and not from the copy read when the
                // window opened.
                cfg.LoadConfig(ToolPackageConventions.GetUserConfigRelativePath(ToolId), suppressReload: true);
                var baseUrl = cfg.ConfigObject?.LibraryApiBaseUrl;
                var result = await CpcWarehouseVariantClient
                    .AppendVariantAsync(baseUrl, packageId, styleName, values, CancellationToken.None)
                    .ConfigureAwait(true);

                // The success reply echoes the requested packageId. Failure replies add
                // statusCode. Exceptions reply with the message only, without packageId.
                if (result.Ok)
                {
                    SendMessage(
                        "CpcCreateWarehouseVariantResult",
                        new
                        {
                            status = "success",
                            message = result.Message,
                            rstVariantId = result.RstVariantId,
                            styleName = result.StyleName,
                            sortOrder = result.SortOrder,
                            validationStatus = result.ValidationStatus,
                            packageId
                        },
                        requestId);
                }
                else
                {
                    SendMessage(
                        "CpcCreateWarehouseVariantResult",
                        new { status = "error", message = result.Message, statusCode = result.StatusCode, packageId },
                        requestId);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "HandleCpcCreateWarehouseVariantAsync");
                SendMessage(
                    "CpcCreateWarehouseVariantResult",
                    new { status = "error", message = ex.Message },
                    requestId);
            }
        }

        /// <summary>
        /// Reads a package's parameters. The success reply takes packageId from the client result,
        /// and an error takes it from the request.
        /// </summary>
        private async Task HandleCpcGetRstPackageAsync(object data, int requestId)
        {
            try
            {
                var payload = data as JObject ?? JObject.Parse(data?.ToString() ?? "{}");
                var packageId = payload.Value<int?>("packageId") ?? payload.Value<int?>("PackageId") ?? 0;
                var cfg = Configuration<Config>.Instance;
                cfg.LoadConfig(ToolPackageConventions.GetUserConfigRelativePath(ToolId), suppressReload: true);
                var baseUrl = cfg.ConfigObject?.LibraryApiBaseUrl;
                var result = await CpcWarehouseVariantClient
                    .GetPackageParametersAsync(baseUrl, packageId, CancellationToken.None)
                    .ConfigureAwait(true);
                if (result.Ok)
                {
                    // name and packageName carry the same value, so page code may read either key.
                    SendMessage(
                        "CpcGetRstPackageResult",
                        new
                        {
                            status = "success",
                            message = result.Message,
                            packageId = result.PackageId,
                            name = result.PackageName,
                            packageName = result.PackageName,
                            rstHash = result.RstHash,
                            parameters = result.Parameters
                        },
                        requestId);
                }
                else
                {
                    SendMessage(
                        "CpcGetRstPackageResult",
                        new { status = "error", message = result.Message, statusCode = result.StatusCode, packageId },
                        requestId);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "HandleCpcGetRstPackageAsync");
                SendMessage("CpcGetRstPackageResult", new { status = "error", message = ex.Message }, requestId);
            }
        }

        /// <summary>
        /// Like creation, but it also reads variantId. A missing styleName stays null here rather
        /// than becoming an empty string, so PatchVariantAsync receives null.
        /// </summary>
        private async Task HandleCpcUpdateWarehouseVariantAsync(object data, int requestId)
        {
            try
            {
                var payload = data as JObject ?? JObject.Parse(data?.ToString() ?? "{}");
                var packageId = payload.Value<int?>("packageId") ?? payload.Value<int?>("PackageId") ?? 0;
                var variantId = payload.Value<int?>("variantId") ?? payload.Value<int?>("VariantId") ?? 0;
                var styleName = payload.Value<string>("styleName")
                                ?? payload.Value<string>("StyleName");
                var valueToken = payload["values"] ?? payload["Values"];
                Dictionary<string, string> values = null;
                if (valueToken is JObject valueObj)
                {
                    values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var prop in valueObj.Properties())
                    {
                        values[prop.Name] = prop.Value?.ToString() ?? "";
                    }
                }

                var cfg = Configuration<Config>.Instance;
                cfg.LoadConfig(ToolPackageConventions.GetUserConfigRelativePath(ToolId), suppressReload: true);
                var baseUrl = cfg.ConfigObject?.LibraryApiBaseUrl;
                var result = await CpcWarehouseVariantClient
                    .PatchVariantAsync(baseUrl, packageId, variantId, styleName, values, CancellationToken.None)
                    .ConfigureAwait(true);

                if (result.Ok)
                {
                    SendMessage(
                        "CpcUpdateWarehouseVariantResult",
                        new
                        {
                            status = "success",
                            message = result.Message,
                            rstVariantId = result.RstVariantId,
                            styleName = result.StyleName,
                            sortOrder = result.SortOrder,
                            validationStatus = result.ValidationStatus,
                            packageId,
                            variantId
                        },
                        requestId);
                }
                else
                {
                    SendMessage(
                        "CpcUpdateWarehouseVariantResult",
                        new
                        {
                            status = "error",
                            message = result.Message,
                            statusCode = result.StatusCode,
                            packageId,
                            variantId
                        },
                        requestId);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "HandleCpcUpdateWarehouseVariantAsync");
                SendMessage(
                    "CpcUpdateWarehouseVariantResult",
                    new { status = "error", message = ex.Message },
                    requestId);
            }
        }

        /// <summary>
        /// Asks the client for the parameters JSON of a package and returns it as parametersJson;
        /// packageId in every non-exception reply is the requested one.
        /// </summary>
        private async Task HandleCpcGetRstParametersJsonAsync(object data, int requestId)
        {
            try
            {
                var payload = data as JObject ?? JObject.Parse(data?.ToString() ?? "{}");
                var packageId = payload.Value<int?>("packageId") ?? payload.Value<int?>("PackageId") ?? 0;
                var cfg = Configuration<Config>.Instance;
                cfg.LoadConfig(ToolPackageConventions.GetUserConfigRelativePath(ToolId), suppressReload: true);
                var baseUrl = cfg.ConfigObject?.LibraryApiBaseUrl;
                var result = await CpcWarehouseVariantClient
                    .GetParametersJsonFromRstAsync(baseUrl, packageId, CancellationToken.None)
                    .ConfigureAwait(true);
                if (result.Ok)
                {
                    SendMessage(
                        "CpcGetRstParametersJsonResult",
                        new
                        {
                            status = "success",
                            message = result.Message,
                            packageId,
                            parametersJson = result.ParametersJson
                        },
                        requestId);
                }
                else
                {
                    SendMessage(
                        "CpcGetRstParametersJsonResult",
                        new { status = "error", message = result.Message, statusCode = result.StatusCode, packageId },
                        requestId);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "HandleCpcGetRstParametersJsonAsync");
                SendMessage("CpcGetRstParametersJsonResult", new { status = "error", message = ex.Message }, requestId);
            }
        }

        /// <summary>
        /// Saves package parameters through the Cube API, not the library API. The hash and JSON
        /// default to empty strings. description and source are read only in camelCase, and get
        /// fixed defaults when absent.
        /// </summary>
        private async Task HandleCpcSavePackageParametersAsync(object data, int requestId)
        {
            try
            {
                var payload = data as JObject ?? JObject.Parse(data?.ToString() ?? "{}");
                var packageId = payload.Value<int?>("packageId") ?? payload.Value<int?>("PackageId") ?? 0;
                var expectedRstHash = payload.Value<string>("expectedRstHash")
                                      ?? payload.Value<string>("ExpectedRstHash")
                                      ?? "";
                var parametersJson = payload.Value<string>("parametersJson")
                                     ?? payload.Value<string>("ParametersJson")
                                     ?? "";
                var description = payload.Value<string>("description") ?? "CPC PortsSetup upsert";
                var source = payload.Value<string>("source") ?? "manual";

                var cfg = Configuration<Config>.Instance;
                cfg.LoadConfig(ToolPackageConventions.GetUserConfigRelativePath(ToolId), suppressReload: true);
                var cubeBase = cfg.ConfigObject?.CubeApiBaseUrl;
                var libraryBase = cfg.ConfigObject?.LibraryApiBaseUrl;
                var cubeLibraryId = cfg.ConfigObject?.CubeLibraryId;
                // If no Cube library id is configured, one is derived from the library base URL by
                // the client helper.
                if (string.IsNullOrWhiteSpace(cubeLibraryId))
                {
                    cubeLibraryId = CpcWarehouseVariantClient.DeriveLibraryId(libraryBase);
                }

                var result = await CpcWarehouseVariantClient
                    .SavePackageParametersViaCubeAsync(
                        cubeBase,
                        cubeLibraryId,
                        packageId,
                        expectedRstHash,
                        parametersJson,
                        description,
                        source,
                        CancellationToken.None)
                    .ConfigureAwait(true);

                if (result.Ok)
                {
                    // reloadRst is always true on success, as a signal to the page to fetch the
                    // package again.
                    SendMessage(
                        "CpcSavePackageParametersResult",
                        new
                        {
                            status = "success",
                            message = result.Message,
                            packageId,
                            rstHash = result.RstHash,
                            reloadRst = true
                        },
                        requestId);
                }
                else
                {
                    SendMessage(
                        "CpcSavePackageParametersResult",
                        new { status = "error", message = result.Message, statusCode = result.StatusCode, packageId },
                        requestId);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "HandleCpcSavePackageParametersAsync");
                SendMessage("CpcSavePackageParametersResult", new { status = "error", message = ex.Message }, requestId);
            }
        }

        /// <summary>
        /// WebView2 → Desktop: вставка варианта из библиотеки в Renga.
        /// </summary>
        private const string CpcInsertResultName = "CpcInsertWarehouseVariantResult";
        /// <summary>
        /// Covers the whole insert, from request parsing to the bridge reply; the bridge receives
        /// whatever part of it is left.
        /// </summary>
        private static readonly TimeSpan CpcInsertTotalTimeout = TimeSpan.FromSeconds(170);
        /// <summary>
        /// Handed to the bridge unchanged as its separate accept timeout.
        /// </summary>
        private static readonly TimeSpan CpcInsertAcceptTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Validates the request, resolves which library base to use, downloads the variant payload
        /// and RST bytes, then hands them to the apply bridge. Exactly one result message is sent
        /// on every path. The ids and names are declared outside the try so the outer catch blocks
        /// can still report them.
        /// </summary>
        private async Task HandleCpcInsertWarehouseVariantAsync(object data, int requestId)
        {
            // Taken before parsing, so the time spent resolving and downloading comes out of the
            // 170-second budget.
            var startedUtc = DateTime.UtcNow;
            var packageId = 0;
            var variantId = 0;
            var libraryId = "";
            var styleName = "";

            try
            {
                JObject payload;
                bool isDefaultLibrary;
                string libraryBaseUrlHint;
                try
                {
                    payload = data as JObject ?? JObject.Parse(data?.ToString() ?? "{}");
                    packageId = payload.Value<int?>("packageId") ?? payload.Value<int?>("PackageId") ?? 0;
                    variantId = payload.Value<int?>("variantId") ?? payload.Value<int?>("VariantId") ?? 0;
                    libraryId = (payload.Value<string>("libraryId")
                                 ?? payload.Value<string>("LibraryId")
                                 ?? "").Trim();
                    isDefaultLibrary = payload.Value<bool?>("isDefaultLibrary")
                                       ?? payload.Value<bool?>("IsDefaultLibrary")
                                       ?? false;
                    libraryBaseUrlHint = (payload.Value<string>("libraryBaseUrl")
                                          ?? payload.Value<string>("LibraryBaseUrl")
                                          ?? "").Trim();
                    styleName = payload.Value<string>("styleName")
                                ?? payload.Value<string>("StyleName")
                                ?? "";
                }
                catch (Exception ex) when (ex is JsonException or FormatException or InvalidCastException or OverflowException)
                {
                    // Only these parse errors give the format message. Fields parsed before the
                    // failing one still appear in the reply, for example a valid packageId with an
                    // unparsable variantId. Other exceptions reach the outer catch.
                    _logger.Warn(ex, "CpcInsertWarehouseVariant: invalid Data");
                    SendCpcInsertResult(requestId, "error", "Неверный формат запроса вставки.", packageId, variantId, styleName, libraryId);
                    return;
                }

                // Missing ids default to 0, so they fail here together with zero or negative
                // values.
                if (packageId <= 0 || variantId <= 0)
                {
                    SendCpcInsertResult(requestId, "error", "packageId и variantId обязательны.",
                        packageId, variantId, styleName, libraryId);
                    return;
                }

                _logger.Info(
                    "CpcInsertWarehouseVariant: start styleName={StyleName} packageId={PackageId} variantId={VariantId} libraryId={LibraryId} isDefaultLibrary={IsDefault} libraryBaseUrl={LibraryBaseUrl}",
                    styleName,
                    packageId,
                    variantId,
                    libraryId,
                    isDefaultLibrary,
                    libraryBaseUrlHint);

                var cfg = Configuration<Config>.Instance;
                cfg.LoadConfig(ToolPackageConventions.GetUserConfigRelativePath(ToolId), suppressReload: true);
                // Fails with a client-supplied message and code "unsupported_library". statusCode
                // 0 keeps statusCode out of the reply payload.
                if (!CpcWarehouseVariantClient.TryResolveInsertLibraryBase(
                        cfg.ConfigObject?.LibraryApiBaseUrl,
                        libraryId,
                        isDefaultLibrary,
                        libraryBaseUrlHint,
                        out var libraryBase,
                        out var unsupportedMessage))
                {
                    SendCpcInsertResult(
                        requestId,
                        "error",
                        unsupportedMessage,
                        packageId,
                        variantId,
                        styleName,
                        libraryId,
                        statusCode: 0,
                        code: "unsupported_library");
                    return;
                }

                var variantResult = await CpcWarehouseVariantClient
                    .GetVariantForInsertAsync(libraryBase, packageId, variantId, CancellationToken.None)
                    .ConfigureAwait(true);
                // Download failures pass the client's HTTP status and code through to the page.
                if (!variantResult.Ok)
                {
                    SendCpcInsertResult(
                        requestId,
                        "error",
                        variantResult.Message,
                        packageId,
                        variantId,
                        styleName,
                        libraryId,
                        variantResult.StatusCode,
                        variantResult.Code);
                    return;
                }

                // For example, if parsing and download took 12 seconds, the bridge gets 158
                // seconds.
                var remaining = CpcInsertTotalTimeout - (DateTime.UtcNow - startedUtc);
                var bridgeOutcome = await CpcWarehouseRstApplyBridge
                    .ApplyAsync(
                        Handling.GetInstance()?.Broker,
                        packageId,
                        variantId,
                        variantResult.PayloadJson,
                        variantResult.RstBytes,
                        CpcInsertAcceptTimeout,
                        remaining)
                    .ConfigureAwait(true);

                // The reply status is whatever the bridge reports. Passing the outcome adds the
                // style id, style name and warnings when the bridge supplies them.
                SendCpcInsertResult(
                    requestId,
                    bridgeOutcome.Status,
                    bridgeOutcome.Message,
                    packageId,
                    variantId,
                    styleName,
                    libraryId,
                    outcome: bridgeOutcome);
            }
            catch (OperationCanceledException ocex)
            {
                // Cancellation is reported to the page with status "cancelled", not as an error.
                _logger.Warn(ocex, "HandleCpcInsertWarehouseVariantAsync cancelled");
                SendCpcInsertResult(requestId, "cancelled", "Вставка отменена.", packageId, variantId, styleName, libraryId);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "HandleCpcInsertWarehouseVariantAsync");
                SendCpcInsertResult(
                    requestId,
                    "error",
                    "Ошибка вставки в Renga: " + ex.Message,
                    packageId,
                    variantId,
                    styleName,
                    libraryId);
            }
        }

        /// <summary>
        /// Builds the insert reply and logs it. The styleName parameter is used only in the log
        /// line; the reply gets styleName only from the bridge outcome. A blank message is filled
        /// from the status, with any unknown status getting the generic failure text.
        /// </summary>
        private void SendCpcInsertResult(
            int requestId,
            string status,
            string message,
            int packageId,
            int variantId,
            string styleName,
            string libraryId,
            int statusCode = 0,
            string code = null,
            CpcWarehouseRstApplyBridge.ApplyOutcome outcome = null)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                message = status switch
                {
                    "success" => "Вариант вставлен в Renga.",
                    "cancelled" => "Вставка отменена.",
                    _ => "Не удалось вставить вариант в Renga.",
                };
            }

            var payload = new Dictionary<string, object>
            {
                ["status"] = status,
                ["message"] = message,
                ["variantId"] = variantId,
                ["packageId"] = packageId,
            };
            // Optional fields are added only when they carry information: statusCode above 0, a
            // non-empty code, and, from the outcome, a positive style id, a non-empty name and at
            // least one warning.
            if (statusCode > 0)
            {
                payload["statusCode"] = statusCode;
            }

            if (!string.IsNullOrEmpty(code))
            {
                payload["code"] = code;
            }

            if (outcome != null)
            {
                if (outcome.StyleId > 0)
                {
                    payload["styleId"] = outcome.StyleId;
                }

                if (!string.IsNullOrEmpty(outcome.StyleName))
                {
                    payload["styleName"] = outcome.StyleName;
                }

                if (outcome.Warnings != null && outcome.Warnings.Count > 0)
                {
                    payload["warnings"] = outcome.Warnings;
                }
            }

            // Only the exact status "error" is logged as a warning; "success", "cancelled" and any
            // other status from the bridge are logged at info level.
            if (string.Equals(status, "error", StringComparison.Ordinal))
            {
                _logger.Warn(
                    "CpcInsertWarehouseVariant: result status={Status} code={Code} statusCode={StatusCode} styleName={StyleName} packageId={PackageId} variantId={VariantId} libraryId={LibraryId} message={Message}",
                    status,
                    code,
                    statusCode,
                    styleName,
                    packageId,
                    variantId,
                    libraryId,
                    message);
            }
            else
            {
                _logger.Info(
                    "CpcInsertWarehouseVariant: result status={Status} code={Code} statusCode={StatusCode} styleName={StyleName} packageId={PackageId} variantId={VariantId} libraryId={LibraryId} message={Message}",
                    status,
                    code,
                    statusCode,
                    styleName,
                    packageId,
                    variantId,
                    libraryId,
                    message);
            }

            SendMessage(CpcInsertResultName, payload, requestId);
        }

        // ---------------- Designer lifecycle ----------------
        protected override void Dispose(bool disposing)
        {
            // Container-owned components are released only on explicit disposal, never from the
            // finalizer path; the base class is disposed in every case.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style setup. A manual start position makes the form open at its Location
        /// property instead of a spot chosen by the system.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1280, 800);
            Name = "ControlPanelWeb";
            StartPosition = FormStartPosition.Manual;
            Text = "Конфигуратор щитов";
            ResumeLayout(false);
        }

        /// <summary>
        /// Disposed in Dispose when it is not null.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
    }
}
