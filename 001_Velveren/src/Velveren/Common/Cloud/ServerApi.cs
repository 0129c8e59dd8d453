/*
 * Sends JSON requests to the server and returns the parsed reply as a JToken. Callers share one
 * HttpClient with a 20-second timeout unless they pass their own, and the origin comes from a base
 * URL argument or the configured public origin. A non-success status becomes a ServerApiException
 * carrying the status code and the response text.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Velveren.Common
{
    /// <summary>
    /// Ответ сервера с кодом ошибки; текст содержит код и тело ответа
    /// </summary>
    public class ServerApiException : InvalidOperationException
    {
        public HttpStatusCode Status { get; }

        public ServerApiException(HttpStatusCode status, string message) : base(message)
        {
            Status = status;
        }
    }

    /// <summary>
    /// JSON-запросы к серверу (PublicOriginFallback.Origin)
    /// </summary>
    internal static class ServerApi
    {
        /// <summary>
        /// Static, so it is created once with the type and reused by every request that passes no
        /// client.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(PublicOriginFallback.CreateSocketsHandler())
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        /// <summary>
        /// Строки, похожие на даты, остаются строками: тела профилей возвращаются как были сохранены
        /// </summary>
        public static JToken Parse(string json) =>
            string.IsNullOrWhiteSpace(json)
                ? null
                : JsonConvert.DeserializeObject<JToken>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

        public static async Task<JToken> SendAsync(HttpMethod method, string path, string accessToken, object body,
            CancellationToken ct, string ifMatch = null, HttpClient http = null, string baseUrl = null)
        {
            // The trailing slash is trimmed so the origin joins paths that start with "/" without
            // a double slash.
            var origin = (baseUrl ?? PublicOriginFallback.Origin)?.TrimEnd('/');
            if (string.IsNullOrEmpty(origin))
                throw new InvalidOperationException("Не задан адрес сервера (publicOrigin в " + CloudSettings.FileName + ")");

            using var request = new HttpRequestMessage(method, origin + path);
            if (!string.IsNullOrEmpty(accessToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            if (!string.IsNullOrEmpty(ifMatch))
                request.Headers.TryAddWithoutValidation("If-Match", ifMatch);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

            // The body is read before the status check so error messages can include the server's
            // text.
            using var response = await (http ?? Http).SendAsync(request, ct).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new ServerApiException(response.StatusCode,
                    $"{method} {path}: HTTP {(int)response.StatusCode} {response.ReasonPhrase}: {text}");
            // An empty success body, such as a reply with no content, parses to null instead of
            // failing.
            return Parse(text);
        }
    }
}
