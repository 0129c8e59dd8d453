/*
 * HTTP client for package variants, package parameters and RST files. Every call goes through
 * SendAsync, which normalises the base, sends an optional JSON body and, on failure, fills the
 * Result with status, server error code and message. On success, each caller parses the body and
 * fills only the Result fields it needs. Insert flows first pick a library base with
 * TryResolveInsertLibraryBase, then fetch the variant payload and the package RST together through
 * GetVariantForInsertAsync.
 */
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenteVo.ControlPanel
{
    /// <summary>
    /// Варианты RST-пакетов склада на сервере библиотеки (libraryApiBaseUrl, пути rst/packages/...)
    /// и сохранение параметров пакета через редактор (cubeApiBaseUrl, libraries/&lt;id&gt;/packages/...)
    /// </summary>
    public static class CpcWarehouseVariantClient
    {
        /// <summary>
        /// One result type serves all calls and each method fills only its own fields, so RstBytes,
        /// for example, stays null after a variant save. Ok false marks any failure.
        /// </summary>
        public sealed class Result
        {
            public bool Ok { get; set; }
            public string Message { get; set; }
            public int StatusCode { get; set; }
            public string Code { get; set; }
            public int RstVariantId { get; set; }
            public string StyleName { get; set; }
            public int SortOrder { get; set; }
            public string ValidationStatus { get; set; }
            public int PackageId { get; set; }
            public string PackageName { get; set; }
            public string RstHash { get; set; }
            public JToken Parameters { get; set; }
            public string ParametersJson { get; set; }
            public string PayloadJson { get; set; }
            public byte[] RstBytes { get; set; }
        }

        /// <summary>
        /// Lets a base join cleanly with relative paths: "api" becomes "api/", "api/" stays as it
        /// is, and a blank value becomes null, which callers treat as not configured.
        /// </summary>
        private static string Base(string url) => string.IsNullOrWhiteSpace(url) ? null : url.EndsWith("/") ? url : url + "/";

        private static async Task<(Result result, HttpResponseMessage response)> SendAsync(string baseUrl, HttpMethod method, string path, object body, CancellationToken ct)
        {
            // No request is made without a base: Ok stays false, StatusCode is 0 and the response
            // is null.
            if (Base(baseUrl) == null) return (new Result { Message = "Адрес сервера не задан" }, null);
            using var client = new HttpClient();
            var request = new HttpRequestMessage(method, Base(baseUrl) + path);
            if (body != null) request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            // On success the body is left unread for the caller, which is why the response travels
            // together with the result.
            if (response.IsSuccessStatusCode) return (new Result { Ok = true, StatusCode = (int)response.StatusCode }, response);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            JObject error = null;
            // Only JSON parse errors are swallowed; a non-JSON error body then becomes the message
            // as raw text, with Code left null.
            try { error = JObject.Parse(text); } catch (JsonException) { }
            return (new Result { StatusCode = (int)response.StatusCode, Code = (string)error?["error"], Message = (string)error?["message"] ?? text }, response);
        }

        private static async Task<JObject> Json(HttpResponseMessage response) => JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));

        private static async Task<Result> VariantAsync(string baseUrl, HttpMethod method, string path, string styleName, Dictionary<string, string> values, CancellationToken ct)
        {
            // The request body is an object with styleName and values, serialised by JSON.NET
            // under those property names.
            var (result, response) = await SendAsync(baseUrl, method, path, new { styleName, values }, ct).ConfigureAwait(false);
            if (!result.Ok) return result;
            var json = await Json(response).ConfigureAwait(false);
            result.Message = "Вариант сохранен";
            result.RstVariantId = (int)json["rstVariantId"];
            result.StyleName = (string)json["styleName"];
            // A missing or null sortOrder reads as 0.
            result.SortOrder = (int?)json["sortOrder"] ?? 0;
            result.ValidationStatus = (string)json["validationStatus"];
            return result;
        }

        public static Task<Result> AppendVariantAsync(string baseUrl, int packageId, string styleName, Dictionary<string, string> values, CancellationToken ct) =>
            VariantAsync(baseUrl, HttpMethod.Post, $"rst/packages/{packageId}/variants", styleName, values, ct);

        public static Task<Result> PatchVariantAsync(string baseUrl, int packageId, int variantId, string styleName, Dictionary<string, string> values, CancellationToken ct) =>
            VariantAsync(baseUrl, new HttpMethod("PATCH"), $"rst/packages/{packageId}/variants/{variantId}", styleName, values, ct);

        public static async Task<Result> GetPackageParametersAsync(string baseUrl, int packageId, CancellationToken ct)
        {
            var (result, response) = await SendAsync(baseUrl, HttpMethod.Get, $"rst/packages/{packageId}", null, ct).ConfigureAwait(false);
            if (!result.Ok) return result;
            var json = await Json(response).ConfigureAwait(false);
            result.Message = "Пакет получен";
            result.PackageId = (int)json["packageId"];
            result.PackageName = (string)json["packageName"];
            result.RstHash = (string)json["rstHash"];
            // Parameters keeps the raw JSON token, so the caller decides how to read its shape.
            result.Parameters = json["parameters"];
            return result;
        }

        private static async Task<Result> RstAsync(string baseUrl, int packageId, CancellationToken ct)
        {
            var (result, response) = await SendAsync(baseUrl, HttpMethod.Get, $"rst/packages/{packageId}/rst", null, ct).ConfigureAwait(false);
            if (result.Ok) result.RstBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            return result;
        }

        /// <summary>parameters.json из RST-файла пакета (RST - zip-архив)</summary>
        public static async Task<Result> GetParametersJsonFromRstAsync(string baseUrl, int packageId, CancellationToken ct)
        {
            var result = await RstAsync(baseUrl, packageId, ct).ConfigureAwait(false);
            if (!result.Ok) return result;
            using var zip = new ZipArchive(new MemoryStream(result.RstBytes), ZipArchiveMode.Read);
            // The entry is matched by file name, so parameters.json is found in any folder of the
            // archive; the first match wins.
            var entry = zip.Entries.FirstOrDefault(e => string.Equals(e.Name, "parameters.json", StringComparison.OrdinalIgnoreCase));
            // A fresh Result is returned here, so the status code and RST bytes of the successful
            // download are not carried over.
            if (entry == null) return new Result { Message = "В RST-файле нет parameters.json", Code = "no_parameters" };
            using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
            result.ParametersJson = reader.ReadToEnd();
            result.Message = "Параметры получены";
            return result;
        }

        public static async Task<Result> SavePackageParametersViaCubeAsync(string cubeBaseUrl, string libraryId, int packageId, string expectedRstHash,
            string parametersJson, string description, string source, CancellationToken ct)
        {
            // Sent as a PUT to the editor base. expectedRstHash goes along with the new
            // parameters, and on success the hash returned by the server replaces RstHash.
            var (result, response) = await SendAsync(cubeBaseUrl, HttpMethod.Put, $"libraries/{libraryId}/packages/{packageId}/parameters",
                new { expectedRstHash, parametersJson, description, source }, ct).ConfigureAwait(false);
            if (!result.Ok) return result;
            result.RstHash = (string)(await Json(response).ConfigureAwait(false))["rstHash"];
            result.Message = "Параметры пакета сохранены";
            return result;
        }

        /// <summary>Id библиотеки редактора - последний сегмент адреса библиотеки</summary>
        public static string DeriveLibraryId(string libraryBaseUrl) =>
            Uri.TryCreate(libraryBaseUrl ?? "", UriKind.Absolute, out var uri) ? uri.AbsolutePath.Trim('/').Split('/').Last() : "";

        /// <summary>
        /// Библиотека вставки: настроенная (для библиотеки по умолчанию или без id), иначе адрес,
        /// подсказанный страницей
        /// </summary>
        public static bool TryResolveInsertLibraryBase(string configuredBase, string libraryId, bool isDefaultLibrary, string libraryBaseUrlHint,
            out string libraryBase, out string message)
        {
            // The default library, or a blank libraryId, uses the configured base; anything else
            // uses the page hint. Example: a non-default library with id "abc" and a blank hint
            // gives a null base and the "not supported" message.
            libraryBase = isDefaultLibrary || string.IsNullOrWhiteSpace(libraryId) ? Base(configuredBase) : Base(libraryBaseUrlHint);
            message = null;
            // Only absolute http or https addresses are accepted; anything else clears
            // libraryBase.
            if (libraryBase != null && Uri.TryCreate(libraryBase, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
                return true;
            libraryBase = null;
            message = $"Библиотека «{libraryId}» не поддерживается для вставки";
            return false;
        }

        /// <summary>Данные варианта (payload) и RST-файл его пакета</summary>
        public static async Task<Result> GetVariantForInsertAsync(string libraryBase, int packageId, int variantId, CancellationToken ct)
        {
            // Two requests run in sequence: the payload first, then the package RST. If the
            // payload request fails, the RST is not fetched; if the RST request fails, its error
            // is returned and the payload is dropped.
            var (result, response) = await SendAsync(libraryBase, HttpMethod.Get, $"rst/packages/{packageId}/variants/{variantId}/payload", null, ct).ConfigureAwait(false);
            if (!result.Ok) return result;
            var payloadJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var rst = await RstAsync(libraryBase, packageId, ct).ConfigureAwait(false);
            if (!rst.Ok) return rst;
            // The RST call's Result is reused, so it carries RstBytes and now the payload text as
            // well.
            rst.PayloadJson = payloadJson;
            rst.Message = "Вариант получен";
            return rst;
        }
    }

    /// <summary>Адреса страниц входа сервера входа (их открывает вход через браузер хоста)</summary>
    public static class ZigguratHostLoginUrls
    {
        /// <summary>
        /// Only the path counts, compared ignoring case and any trailing slash, so query strings do
        /// not matter; null or relative input returns false.
        /// </summary>
        public static bool IsHostLoginUrl(string url) =>
            Uri.TryCreate(url ?? "", UriKind.Absolute, out var uri)
            && uri.AbsolutePath.TrimEnd('/').EndsWith("/auth/desktop/login", StringComparison.OrdinalIgnoreCase);
    }
}
