/*
 * Defines the wire records and the client for per-plugin settings profiles kept on the server in
 * personal, organization or shared scopes. Each public call maps to one REST request: Path builds
 * the URL from scope, plugin, optional profile id and query, SendAsync adds the session's bearer
 * token when logged in, and Detail turns the JSON reply into a CloudProfileDetail. Updates and
 * promotions pass an etag as If-Match, and promotion always starts from the personal profile URL
 * with the destination in the body.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Velveren.Common
{
    /// <summary>
    /// Чьи профили: личные, организации, общие (сообщества)
    /// </summary>
    public enum PluginSettingsScope
    {
        Personal,
        Organization,
        Shared,
        /// <summary>
        /// Org and Community share the numeric values of Organization and Shared, so Path treats
        /// them identically.
        /// </summary>
        Org = Organization,
        Community = Shared,
    }

    /// <summary>
    /// Перенос личного профиля: копия или перенос (личный удаляется)
    /// </summary>
    public enum PromoteMode
    {
        /// <summary>
        /// Sent to the server as lowercase "copy" or "move" by PromoteAsync.
        /// </summary>
        Copy,
        Move,
    }

    /// <summary>
    /// Профиль, отправляемый на сервер
    /// </summary>
    public class PluginProfileEnvelope
    {
        /// <summary>
        /// Every new envelope starts at format 1 unless the caller sets another value.
        /// </summary>
        [JsonProperty("formatVersion")] public int FormatVersion { get; set; } = 1;
        [JsonProperty("pluginId")] public string PluginId { get; set; }
        [JsonProperty("profileKind")] public string ProfileKind { get; set; }
        [JsonProperty("schemaVersion")] public int SchemaVersion { get; set; }
        [JsonProperty("displayName")] public string DisplayName { get; set; }
        /// <summary>
        /// Settings stay a raw JObject, so the client passes plugin content through without knowing
        /// its shape.
        /// </summary>
        [JsonProperty("body")] public JObject Body { get; set; }
    }

    /// <summary>
    /// Строка списка профилей
    /// </summary>
    public class CloudProfileSummary
    {
        [JsonProperty("id")] public Guid Id { get; set; }
        [JsonProperty("displayName")] public string DisplayName { get; set; }
        [JsonProperty("ownerLogin")] public string OwnerLogin { get; set; }
        [JsonProperty("ownerDisplayName")] public string OwnerDisplayName { get; set; }
        [JsonProperty("profileKind")] public string ProfileKind { get; set; }
        [JsonProperty("schemaVersion")] public int SchemaVersion { get; set; }
        /// <summary>
        /// This is the value UpdateAsync and the promote calls send back as If-Match.
        /// </summary>
        [JsonProperty("etag")] public string Etag { get; set; }
        [JsonProperty("updatedAt")] public DateTimeOffset UpdatedAt { get; set; }
    }

    /// <summary>
    /// Профиль с содержимым
    /// </summary>
    public class CloudProfileDetail : CloudProfileSummary
    {
        [JsonProperty("body")] public JObject Body { get; set; }
    }

    /// <summary>
    /// Облачные профили настроек плагинов (teamId - организация для Organization)
    /// </summary>
    public interface IPluginSettingsSyncClient
    {
        Task<IReadOnlyList<CloudProfileSummary>> ListAsync(PluginSettingsScope scope, string pluginId, Guid? teamId, string profileKind, CancellationToken ct);
        Task<CloudProfileDetail> GetAsync(PluginSettingsScope scope, string pluginId, Guid profileId, Guid? teamId, CancellationToken ct);
        Task<CloudProfileDetail> SaveAsync(PluginSettingsScope scope, string pluginId, PluginProfileEnvelope envelope, Guid? teamId, CancellationToken ct);
        Task<CloudProfileDetail> UpdateAsync(PluginSettingsScope scope, string pluginId, Guid profileId, PluginProfileEnvelope envelope, string ifMatchEtag, Guid? teamId, CancellationToken ct);
        Task DeleteAsync(PluginSettingsScope scope, string pluginId, Guid profileId, Guid? teamId, CancellationToken ct);
        Task<CloudProfileDetail> PromoteToOrgAsync(string pluginId, Guid profileId, Guid orgId, string ifMatchEtag, PromoteMode mode, CancellationToken ct);
        Task<CloudProfileDetail> PromoteToCommunityAsync(string pluginId, Guid profileId, string ifMatchEtag, PromoteMode mode, CancellationToken ct);
    }

    /// <summary>
    /// Клиент профилей сервера: /api/plugin-settings/{personal|org|community}/{плагин}/profiles[/{id}].
    /// Запросы идут с токеном сессии, если вход выполнен.
    /// </summary>
    public sealed class PluginSettingsSyncClient : IPluginSettingsSyncClient
    {
        private readonly ZigguratDesktopSession session;
        /// <summary>
        /// A null http or baseUrl makes ServerApi fall back to its shared client and the configured
        /// public origin.
        /// </summary>
        private readonly HttpClient http;
        private readonly string baseUrl;

        public PluginSettingsSyncClient(ZigguratDesktopSession session, HttpClient http = null, string baseUrl = null)
        {
            // Only the session is required; the other two arguments are optional overrides.
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            this.http = http;
            this.baseUrl = baseUrl;
        }

        public async Task<IReadOnlyList<CloudProfileSummary>> ListAsync(PluginSettingsScope scope, string pluginId, Guid? teamId, string profileKind, CancellationToken ct)
        {
            // profileKind narrows the list through a kind query parameter; an empty reply body
            // yields an empty list instead of null.
            var result = await SendAsync(HttpMethod.Get, Path(scope, pluginId, null, teamId, profileKind), null, null, ct).ConfigureAwait(false);
            return result?.ToObject<List<CloudProfileSummary>>() ?? new List<CloudProfileSummary>();
        }

        public async Task<CloudProfileDetail> GetAsync(PluginSettingsScope scope, string pluginId, Guid profileId, Guid? teamId, CancellationToken ct) =>
            Detail(await SendAsync(HttpMethod.Get, Path(scope, pluginId, profileId, teamId), null, null, ct).ConfigureAwait(false));

        public async Task<CloudProfileDetail> SaveAsync(PluginSettingsScope scope, string pluginId, PluginProfileEnvelope envelope, Guid? teamId, CancellationToken ct) =>
            Detail(await SendAsync(HttpMethod.Post, Path(scope, pluginId, null, teamId), envelope, null, ct).ConfigureAwait(false));

        /// <summary>
        /// The etag travels as If-Match, so the server can refuse an update based on a stale copy.
        /// </summary>
        public async Task<CloudProfileDetail> UpdateAsync(PluginSettingsScope scope, string pluginId, Guid profileId, PluginProfileEnvelope envelope, string ifMatchEtag, Guid? teamId, CancellationToken ct) =>
            Detail(await SendAsync(HttpMethod.Put, Path(scope, pluginId, profileId, teamId), envelope, ifMatchEtag, ct).ConfigureAwait(false));

        /// <summary>
        /// Returns the raw request task and ignores any reply body.
        /// </summary>
        public Task DeleteAsync(PluginSettingsScope scope, string pluginId, Guid profileId, Guid? teamId, CancellationToken ct) =>
            SendAsync(HttpMethod.Delete, Path(scope, pluginId, profileId, teamId), null, null, ct);

        public Task<CloudProfileDetail> PromoteToOrgAsync(string pluginId, Guid profileId, Guid orgId, string ifMatchEtag, PromoteMode mode, CancellationToken ct) =>
            PromoteAsync(pluginId, profileId, "org", orgId, ifMatchEtag, mode, ct);

        public Task<CloudProfileDetail> PromoteToCommunityAsync(string pluginId, Guid profileId, string ifMatchEtag, PromoteMode mode, CancellationToken ct) =>
            PromoteAsync(pluginId, profileId, "community", null, ifMatchEtag, mode, ct);

        private async Task<CloudProfileDetail> PromoteAsync(string pluginId, Guid profileId, string target, Guid? orgId, string ifMatchEtag, PromoteMode mode, CancellationToken ct)
        {
            // Example: a community copy sends {"target":"community","orgId":null,"mode":"copy"};
            // an org move carries the organization id instead of null.
            var body = new { target, orgId, mode = mode == PromoteMode.Move ? "move" : "copy" };
            // Posts to the personal profile path plus "/promote" with no orgId query; the
            // destination organization travels only in the body.
            return Detail(await SendAsync(HttpMethod.Post, Path(PluginSettingsScope.Personal, pluginId, profileId, null) + "/promote", body, ifMatchEtag, ct)
                .ConfigureAwait(false));
        }

        private async Task<JToken> SendAsync(HttpMethod method, string path, object body, string ifMatch, CancellationToken ct)
        {
            // Without a login the request goes out with no token; when logged in,
            // GetAccessTokenAsync may refresh first, and a null result from a refused refresh also
            // sends no header.
            var token = session.IsLoggedIn ? await session.GetAccessTokenAsync().ConfigureAwait(false) : null;
            return await ServerApi.SendAsync(method, path, token, body, ct, ifMatch, http, baseUrl).ConfigureAwait(false);
        }

        /// <summary>
        /// An empty success body becomes an InvalidOperationException, so Get, Save, Update and
        /// Promote never return null.
        /// </summary>
        private static CloudProfileDetail Detail(JToken token) =>
            token?.ToObject<CloudProfileDetail>() ?? throw new InvalidOperationException("Пустой ответ сервера профилей");

        private static string Path(PluginSettingsScope scope, string pluginId, Guid? profileId, Guid? teamId, string profileKind = null)
        {
            // Anything other than Organization or Shared, including Personal, maps to "personal".
            var scopeName = scope == PluginSettingsScope.Organization ? "org" : scope == PluginSettingsScope.Shared ? "community" : "personal";
            // pluginId is escaped as one segment; null gives an empty segment.
            var path = $"/api/plugin-settings/{scopeName}/{Uri.EscapeDataString(pluginId ?? "")}/profiles";
            // "D" is the hyphenated 36-character GUID form.
            if (profileId != null) path += "/" + profileId.Value.ToString("D");
            var query = new List<string>();
            if (teamId != null) query.Add("orgId=" + teamId.Value.ToString("D"));
            if (!string.IsNullOrEmpty(profileKind)) query.Add("kind=" + Uri.EscapeDataString(profileKind));
            // Example: Organization, plugin "cam", no profile id, team T, kind "preset" gives
            // /api/plugin-settings/org/cam/profiles?orgId=T&kind=preset.
            return query.Count == 0 ? path : path + "?" + string.Join("&", query);
        }
    }
}
