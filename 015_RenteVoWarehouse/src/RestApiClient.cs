/*
 * Sends HTTP requests to a server rooted at ApiUrl. Each request uses a new HttpClient and carries
 * a bearer token from the desktop session singleton when the user is logged in. GetAsync returns
 * the raw response, and RstApiClient turns any non-success status into null. SendJsonAsync instead
 * throws on a non-success status and parses the body as JSON. GetJson and PostJson block on
 * SendJsonAsync through Task.Run, so its awaits run on the thread pool rather than on the caller's
 * thread.
 */
using Newtonsoft.Json;
using RenteVo.Warehouse.Rst;

namespace RenteVo.Warehouse;

/// <summary>Клиент REST API склада (адрес - ApiUrl библиотеки)</summary>
public class RestApiClient
{
    /// <summary>
    /// Adds a missing trailing slash so that ApiUrl + path joins cleanly: a base "x/api" becomes
    /// "x/api/", and the path "rst/packages/5/rst" then gives "x/api/rst/packages/5/rst". Paths
    /// passed in should not start with a slash.
    /// </summary>
    public RestApiClient(string apiUrl) => ApiUrl = apiUrl.EndsWith("/") ? apiUrl : apiUrl + "/";

    public string ApiUrl { get; }

    internal async Task<HttpResponseMessage> GetAsync(string path)
    {
        // SendAsync with its default completion option buffers the body before returning, so
        // callers can still read the response after this client is disposed.
        using var client = new HttpClient();
        var token = Velveren.Common.ZigguratDesktopSession.Instance.IsLoggedIn
            ? await Velveren.Common.ZigguratDesktopSession.Instance.GetAccessTokenAsync().ConfigureAwait(false) : null;
        var request = new HttpRequestMessage(HttpMethod.Get, ApiUrl + path);
        if (!string.IsNullOrEmpty(token)) request.Headers.Add("Authorization", "Bearer " + token);
        return await client.SendAsync(request).ConfigureAwait(false);
    }

    private async Task<Newtonsoft.Json.Linq.JToken> SendJsonAsync(HttpMethod method, string path, object body)
    {
        using var client = new HttpClient();
        var token = Velveren.Common.ZigguratDesktopSession.Instance.IsLoggedIn
            ? await Velveren.Common.ZigguratDesktopSession.Instance.GetAccessTokenAsync().ConfigureAwait(false) : null;
        var request = new HttpRequestMessage(method, ApiUrl + path);
        if (!string.IsNullOrEmpty(token)) request.Headers.Add("Authorization", "Bearer " + token);
        if (body != null) request.Content = new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");
        var response = await client.SendAsync(request).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // The message carries the status code, the path and the body, for example "404
        // rst/packages/5/rst: <body>".
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"{(int)response.StatusCode} {path}: {text}");
        // An empty success body, as with a 204 response, makes JToken.Parse throw.
        return Newtonsoft.Json.Linq.JToken.Parse(text);
    }

    /// <summary>GET path (JSON); ошибка сервера - исключение</summary>
    public Newtonsoft.Json.Linq.JToken GetJson(string path) => Task.Run(() => SendJsonAsync(HttpMethod.Get, path, null)).GetAwaiter().GetResult();

    /// <summary>POST path с телом JSON; ответ JSON</summary>
    public Newtonsoft.Json.Linq.JToken PostJson(string path, object body) => Task.Run(() => SendJsonAsync(HttpMethod.Post, path, body)).GetAwaiter().GetResult();
}

/// <summary>Варианты RST-пакетов и их файлы на сервере склада; null - нет на сервере</summary>
public static class RstApiClient
{
    /// <summary>
    /// Returns null for any non-success status, 404 included. A success body of "null" also gives
    /// null.
    /// </summary>
    public static async Task<RstVariantPayload> GetVariantPayloadAsync(RestApiClient client, int packageId, int variantId)
    {
        var response = await client.GetAsync($"rst/packages/{packageId}/variants/{variantId}/payload").ConfigureAwait(false);
        return response.IsSuccessStatusCode
            ? JsonConvert.DeserializeObject<RstVariantPayload>(await response.Content.ReadAsStringAsync().ConfigureAwait(false)) : null;
    }

    public static async Task<byte[]> GetRstBinAsync(RestApiClient client, int packageId)
    {
        var response = await client.GetAsync($"rst/packages/{packageId}/rst").ConfigureAwait(false);
        return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false) : null;
    }
}
