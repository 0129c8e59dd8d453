/*
 * Keeps Flight views in cloud profiles of kind "view-pack" through IPluginSettingsSyncClient, in a
 * personal or organization scope picked by a string. Each pack body holds one project id and a
 * list of views, read and written by FlightViewPackCodec. Listing fetches every pack in the scope,
 * keeps those whose project id matches, and flattens their views into rows carrying pack id,
 * position and ownership. EnsureOwnPackAsync finds or creates the user's pack for a project;
 * UpdateAsync then writes a new body against that pack's etag. Organization-scope calls read the
 * active organization from the desktop session and throw InvalidOperationException when there is
 * none.
 */
using Newtonsoft.Json.Linq;
using RenteVo.Flight.Models;

namespace RenteVo.Flight
{
    /// <summary>
    /// Облачные наборы видов Полёта на сервере профилей (плагин "flight", вид профиля "view-pack"):
    /// в наборе виды одного проекта одного автора, личные (personal) или организации (org).
    /// </summary>
    internal sealed class FlightViewCloudSync
    {
        private const string PluginId = "flight";
        private const string PackKind = "view-pack";

        private readonly IPluginSettingsSyncClient _client;

        public FlightViewCloudSync(IPluginSettingsSyncClient client)
        {
            // Without an injected client, one over the shared ZigguratDesktopSession is created.
            _client = client ?? new PluginSettingsSyncClient(ZigguratDesktopSession.Instance);
        }

        /// <summary>Вид набора для страницы: сам вид, его набор и место в нём, автор.</summary>
        public sealed class CloudViewRow
        {
            public ViewState View { get; set; }
            public string PackId { get; set; }
            /// <summary>
            /// Position among the views that parsed; ParseViews drops items it cannot read, so
            /// Index may differ from the raw JSON array position.
            /// </summary>
            public int Index { get; set; }
            public bool IsOwner { get; set; }
            public string Author { get; set; }
            public string OwnerLogin { get; set; }
            public string OwnerDisplayName { get; set; }
        }

        public bool IsLoggedIn => ZigguratDesktopSession.Instance.IsLoggedIn;

        public JObject GetSessionStatus()
        {
            var snap = ZigguratDesktopSession.Instance.Snapshot;
            // Null entries are skipped; the name stays null when there is no active organization
            // or none matches.
            var org = snap.Organizations?.FirstOrDefault(o => o != null && o.OrganizationId == snap.ActiveOrganizationId);
            return new JObject
            {
                ["loggedIn"] = IsLoggedIn,
                ["login"] = snap.Login,
                ["displayName"] = snap.DisplayName,
                ["activeOrganizationId"] = snap.ActiveOrganizationId?.ToString("D"),
                ["activeOrganizationName"] = org?.Name,
            };
        }

        /// <summary>"org" — наборы организации, всё остальное — личные.</summary>
        public static PluginSettingsScope ParseSettingsScope(string scope) =>
            string.Equals(scope, "org", StringComparison.OrdinalIgnoreCase) ? PluginSettingsScope.Org : PluginSettingsScope.Personal;

        /// <summary>Личные наборы сервер отдаёт только автору; набор организации — свой, если автор — вошедший пользователь.</summary>
        public static bool IsOwner(string ownerLogin, PluginSettingsScope scope)
        {
            // For organization packs the login is compared case-insensitively; with no logged-in
            // login nothing counts as owned.
            if (scope == PluginSettingsScope.Personal) return true;
            var login = ZigguratDesktopSession.Instance.Snapshot.Login;
            return !string.IsNullOrEmpty(login) && string.Equals(ownerLogin, login, StringComparison.OrdinalIgnoreCase);
        }

        public Task<CloudProfileDetail> GetAsync(string scope, string packId)
        {
            // A packId that is not a Guid fails here, before any request is made.
            if (!Guid.TryParse(packId, out var id)) throw new InvalidOperationException(FlightConstants.ERROR_CLOUD_PACK_ID);
            var settingsScope = ParseSettingsScope(scope);
            return _client.GetAsync(settingsScope, PluginId, id, ResolveOrgId(settingsScope), CancellationToken.None);
        }

        /// <summary>Все виды наборов этого проекта в области (для org — наборы всех участников).</summary>
        public async Task<List<CloudViewRow>> ListViewsForProjectAsync(string scope, string projectId)
        {
            var settingsScope = ParseSettingsScope(scope);
            var rows = new List<CloudViewRow>();
            // ListProjectPacksAsync already returns full bodies, so the views are parsed without
            // further requests.
            foreach (var pack in await ListProjectPacksAsync(settingsScope, projectId).ConfigureAwait(false))
            {
                var views = FlightViewPackCodec.ParseViews(pack.Body);
                for (var i = 0; i < views.Count; i++)
                {
                    rows.Add(new CloudViewRow
                    {
                        View = views[i],
                        PackId = pack.Id.ToString("D"),
                        Index = i,
                        IsOwner = IsOwner(pack.OwnerLogin, settingsScope),
                        Author = string.IsNullOrWhiteSpace(pack.OwnerDisplayName) ? pack.OwnerLogin : pack.OwnerDisplayName,
                        OwnerLogin = pack.OwnerLogin,
                        OwnerDisplayName = pack.OwnerDisplayName,
                    });
                }
            }
            // Empty when no pack in the scope carries this project id.
            return rows;
        }

        /// <summary>Свой набор видов проекта в области; если его нет — создаётся пустой с именем packName.</summary>
        public async Task<CloudProfileDetail> EnsureOwnPackAsync(string scope, string projectId, string packName)
        {
            var settingsScope = ParseSettingsScope(scope);
            var own = (await ListProjectPacksAsync(settingsScope, projectId).ConfigureAwait(false))
                .FirstOrDefault(p => IsOwner(p.OwnerLogin, settingsScope));
            if (own != null) return own;
            // A new pack starts as {"projectId": projectId, "views": []}, so later listings find
            // it by project.
            var envelope = Envelope(packName, FlightViewPackCodec.BuildPack(projectId, new List<ViewState>()));
            return await _client.SaveAsync(settingsScope, PluginId, envelope, ResolveOrgId(settingsScope), CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>Записывает новое содержимое набора (If-Match — его etag).</summary>
        public Task<CloudProfileDetail> UpdateAsync(string scope, CloudProfileDetail pack, JObject body)
        {
            var settingsScope = ParseSettingsScope(scope);
            // body becomes the whole envelope Body, so it must keep projectId and every view (as
            // BuildPack gives); otherwise ListProjectPacksAsync stops matching the pack.
            return _client.UpdateAsync(settingsScope, PluginId, pack.Id, Envelope(pack.DisplayName, body), pack.Etag,
                ResolveOrgId(settingsScope), CancellationToken.None);
        }

        private async Task<List<CloudProfileDetail>> ListProjectPacksAsync(PluginSettingsScope scope, string projectId)
        {
            // Resolved once before any request, so organization scope without an active
            // organization fails before network calls.
            var orgId = ResolveOrgId(scope);
            var result = new List<CloudProfileDetail>();
            foreach (var summary in await _client.ListAsync(scope, PluginId, orgId, PackKind, CancellationToken.None).ConfigureAwait(false))
            {
                // One ListAsync plus one GetAsync per summary, awaited in turn; the project id is
                // read only from the full body.
                var pack = await _client.GetAsync(scope, PluginId, summary.Id, orgId, CancellationToken.None).ConfigureAwait(false);
                // Case-insensitive match; a null projectId matches only packs whose body has no
                // projectId.
                if (string.Equals(FlightViewPackCodec.ProjectId(pack.Body), projectId, StringComparison.OrdinalIgnoreCase))
                    result.Add(pack);
            }
            return result;
        }

        private static PluginProfileEnvelope Envelope(string name, JObject body) => new PluginProfileEnvelope
        {
            PluginId = PluginId,
            ProfileKind = PackKind,
            SchemaVersion = 1,
            DisplayName = name,
            Body = body,
        };

        private static Guid? ResolveOrgId(PluginSettingsScope scope)
        {
            // Personal scope sends no organization id.
            if (scope != PluginSettingsScope.Org) return null;
            return ZigguratDesktopSession.Instance.Snapshot.ActiveOrganizationId
                ?? throw new InvalidOperationException(FlightConstants.ERROR_CLOUD_NO_ORG);
        }
    }
}
