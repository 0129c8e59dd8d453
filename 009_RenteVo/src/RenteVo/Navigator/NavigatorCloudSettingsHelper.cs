using Newtonsoft.Json.Linq;
using Velveren.Common;

namespace RenteVo.Navigator
{
    /// <summary>
    /// Шаблоны группировки Навигатора на сервере профилей (плагин "navigator"; вид профиля -
    /// шаблон модели или чертежа): личные (personal), организации (org), общие (community).
    /// Источник "local" - шаблоны в настройках инструмента.
    /// </summary>
    public sealed class NavigatorCloudSettingsHelper
    {
        private const string PluginId = "navigator";
        private readonly IPluginSettingsSyncClient _client;

        public NavigatorCloudSettingsHelper(IPluginSettingsSyncClient client)
        {
            _client = client ?? new PluginSettingsSyncClient(ZigguratDesktopSession.Instance);
        }

        /// <summary>"personal", "org", "community"; всё прочее (и пусто) - "local"</summary>
        public static string NormalizeSource(string source)
        {
            var s = source?.Trim().ToLowerInvariant();
            return s == "personal" || s == "org" || s == "community" ? s : "local";
        }

        public static bool IsCloudSource(string source) => NormalizeSource(source) != "local";

        public static JObject GetSessionStatus()
        {
            var snap = ZigguratDesktopSession.Instance.Snapshot;
            var org = snap.Organizations?.FirstOrDefault(o => o != null && o.OrganizationId == snap.ActiveOrganizationId);
            return new JObject
            {
                ["loggedIn"] = ZigguratDesktopSession.Instance.IsLoggedIn,
                ["login"] = snap.Login,
                ["displayName"] = snap.DisplayName,
                ["activeOrganizationId"] = snap.ActiveOrganizationId?.ToString("D"),
                ["activeOrganizationName"] = org?.Name,
            };
        }

        private static string Kind(bool isDrawingMode) => isDrawingMode ? "grouping-drawing" : "grouping-model";

        private static PluginSettingsScope Scope(string source) => NormalizeSource(source) switch
        {
            "org" => PluginSettingsScope.Org,
            "community" => PluginSettingsScope.Community,
            "personal" => PluginSettingsScope.Personal,
            _ => throw new InvalidOperationException("Источник шаблонов не облачный"),
        };

        private static Guid? OrgId(PluginSettingsScope scope) =>
            scope != PluginSettingsScope.Org ? null
                : ZigguratDesktopSession.Instance.Snapshot.ActiveOrganizationId
                  ?? throw new InvalidOperationException("Выберите активную организацию в Настройках");

        private static Guid ParseId(string id) =>
            Guid.TryParse(id, out var guid) ? guid : throw new InvalidOperationException("Некорректный id шаблона");

        private static JObject Item(CloudProfileSummary p, string source, bool isDrawingMode) => new JObject
        {
            ["id"] = p.Id.ToString("D"),
            ["displayName"] = p.DisplayName,
            ["scope"] = NormalizeSource(source),
            ["isDrawingMode"] = isDrawingMode,
            ["etag"] = p.Etag,
            ["ownerLogin"] = p.OwnerLogin,
            ["ownerDisplayName"] = p.OwnerDisplayName,
            ["isOwner"] = string.Equals(p.OwnerLogin, ZigguratDesktopSession.Instance.Snapshot.Login, StringComparison.OrdinalIgnoreCase),
        };

        private static PluginProfileEnvelope Envelope(bool isDrawingMode, string displayName, JObject template) => new PluginProfileEnvelope
        {
            PluginId = PluginId,
            ProfileKind = Kind(isDrawingMode),
            SchemaVersion = 1,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? "Шаблон" : displayName.Trim(),
            Body = template,
        };

        /// <summary>Шаблоны области; общие видны и без входа</summary>
        public async Task<JArray> ListCloudAsync(string source, bool isDrawingMode, CancellationToken ct)
        {
            var scope = Scope(source);
            if (scope != PluginSettingsScope.Community && !ZigguratDesktopSession.Instance.IsLoggedIn)
                throw new InvalidOperationException("Войдите в Зиккурат в Настройках Renga");
            var items = await _client.ListAsync(scope, PluginId, OrgId(scope), Kind(isDrawingMode), ct).ConfigureAwait(false);
            return new JArray(items.Select(p => Item(p, source, isDrawingMode)));
        }

        /// <summary>Тело шаблона, его имя, версия (etag) и автор</summary>
        public async Task<(JObject Body, string DisplayName, string Etag, string OwnerLogin)> GetCloudAsync(string id, string source, CancellationToken ct)
        {
            var scope = Scope(source);
            var p = await _client.GetAsync(scope, PluginId, ParseId(id), OrgId(scope), ct).ConfigureAwait(false);
            return (p.Body ?? new JObject(), p.DisplayName, p.Etag, p.OwnerLogin);
        }

        public async Task<JObject> CreateCloudAsync(string source, bool isDrawingMode, string displayName, JObject template, CancellationToken ct)
        {
            var scope = Scope(source);
            var saved = await _client.SaveAsync(scope, PluginId, Envelope(isDrawingMode, displayName, template), OrgId(scope), ct).ConfigureAwait(false);
            return Item(saved, source, isDrawingMode);
        }

        public async Task<JObject> UpdateCloudAsync(string id, string source, bool isDrawingMode, string displayName, JObject template, string etag, CancellationToken ct)
        {
            var scope = Scope(source);
            var saved = await _client.UpdateAsync(scope, PluginId, ParseId(id), Envelope(isDrawingMode, displayName, template), etag, OrgId(scope), ct).ConfigureAwait(false);
            return Item(saved, source, isDrawingMode);
        }

        public Task DeleteCloudAsync(string id, string source, CancellationToken ct)
        {
            var scope = Scope(source);
            return _client.DeleteAsync(scope, PluginId, ParseId(id), OrgId(scope), ct);
        }

        /// <summary>Копия шаблона в той же области; без имени - «(копия)» к имени исходного</summary>
        public async Task<JObject> DuplicateCloudAsync(string sourceId, string source, bool isDrawingMode, string displayName, CancellationToken ct)
        {
            var (body, name, _, _) = await GetCloudAsync(sourceId, source, ct).ConfigureAwait(false);
            return await CreateCloudAsync(source, isDrawingMode, string.IsNullOrWhiteSpace(displayName) ? name + " (копия)" : displayName, body, ct).ConfigureAwait(false);
        }

        /// <summary>Личный шаблон переносится в организацию (личный удаляется)</summary>
        public async Task<JObject> PromoteToOrgAsync(string id, CancellationToken ct)
        {
            var orgId = OrgId(PluginSettingsScope.Org).Value;
            var moved = await _client.PromoteToOrgAsync(PluginId, ParseId(id), orgId, null, PromoteMode.Move, ct).ConfigureAwait(false);
            return Item(moved, "org", moved.ProfileKind == Kind(true));
        }

        public async Task<JObject> PromoteToCommunityAsync(string id, CancellationToken ct)
        {
            var moved = await _client.PromoteToCommunityAsync(PluginId, ParseId(id), null, PromoteMode.Move, ct).ConfigureAwait(false);
            return Item(moved, "community", moved.ProfileKind == Kind(true));
        }
    }
}
