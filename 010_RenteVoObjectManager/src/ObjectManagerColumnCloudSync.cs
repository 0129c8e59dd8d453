using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Velveren.Common;
using NLog;
using Newtonsoft.Json.Linq;

namespace RenteVo.ObjectManager
{
    /// <summary>
    /// Connects locally stored column templates with the cloud settings client, using plugin id
    /// "object-manager" and profile kind "table-columns". Every cloud method first turns its scope
    /// string into a settings scope. For the organization scope, it also takes the active
    /// organization id from the shared desktop session singleton, so the results depend on the
    /// current login and organization choice.
    /// </summary>
    internal sealed class ObjectManagerColumnCloudSync
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// PushLocalAsync reads templates from this provider and deletes the local copy after a
        /// successful upload.
        /// </summary>
        private readonly LocalColumnTemplateProvider _local;
        /// <summary>
        /// When no client is injected, a client bound to the session singleton is built, so a
        /// caller can pass another implementation instead.
        /// </summary>
        private readonly IPluginSettingsSyncClient _client;

        public ObjectManagerColumnCloudSync(
            LocalColumnTemplateProvider local,
            IPluginSettingsSyncClient client = null)
        {
            // A null provider throws here, which is why later methods use _local without checking
            // it.
            _local = local ?? throw new ArgumentNullException(nameof(local));
            _client = client ?? new PluginSettingsSyncClient(ZigguratDesktopSession.Instance, null, null);
        }

        /// <summary>
        /// Reads the session on every access rather than caching it, so the value follows logins
        /// and logouts made after construction.
        /// </summary>
        public bool IsLoggedIn => ZigguratDesktopSession.Instance.IsLoggedIn;

        /// <summary>
        /// The organization name and role come from the Organizations entry whose id matches
        /// ActiveOrganizationId. If there is no active id, the list is null, or no entry matches,
        /// both stay null.
        /// </summary>
        public JObject GetSessionStatus()
        {
            var snapshot = ZigguratDesktopSession.Instance.Snapshot;
            string orgName = null;
            string role = null;
            if (snapshot.ActiveOrganizationId is Guid orgId && snapshot.Organizations != null)
            {
                var org = snapshot.Organizations.FirstOrDefault(o => o != null && o.OrganizationId == orgId);
                orgName = org?.Name;
                role = org?.Role;
            }

            // Role matching ignores case, so "Owner" or "ADMIN" gives true, while a null role or
            // "member" gives false.
            var isOrgAdmin =
                string.Equals(role, "owner", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(role, "admin", StringComparison.OrdinalIgnoreCase);

            return new JObject
            {
                ["loggedIn"] = IsLoggedIn,
                ["login"] = snapshot.Login,
                ["displayName"] = snapshot.DisplayName,
                ["activeOrganizationId"] = snapshot.ActiveOrganizationId?.ToString("D"),
                ["activeOrganizationName"] = string.IsNullOrWhiteSpace(orgName) ? null : orgName.Trim(),
                ["activeOrganizationRole"] = string.IsNullOrWhiteSpace(role) ? null : role.Trim(),
                ["isOrgAdmin"] = isOrgAdmin,
            };
        }

        public async Task<JArray> ListCloudAsync(string scope, CancellationToken ct = default)
        {
            // Throws InvalidOperationException before any network call when the session is not
            // logged in.
            if (!IsLoggedIn)
                throw new InvalidOperationException("Войдите в Зиккурат в Настройках Renga");

            var settingsScope = ParseSettingsScope(scope);
            var orgId = ResolveOrgId(settingsScope);
            // The organization id passed here is null for the personal scope, as returned by
            // ResolveOrgId.
            var summaries = await _client
                .ListAsync(settingsScope, "object-manager", orgId, "table-columns", ct)
                .ConfigureAwait(false);

            var result = new JArray();
            // Each entry's source is the requested scope echoed back as "org" or "personal", in
            // the same shape CreateCloudAsync returns.
            foreach (var s in summaries)
            {
                result.Add(new JObject
                {
                    ["id"] = s.Id.ToString("D"),
                    ["name"] = s.DisplayName,
                    ["source"] = ToSourceConstant(settingsScope),
                    ["etag"] = s.Etag,
                    ["updatedAt"] = s.UpdatedAt,
                    ["ownerLogin"] = s.OwnerLogin,
                    ["ownerDisplayName"] = s.OwnerDisplayName,
                });
            }

            return result;
        }

        public async Task<(JArray columns, string name)> LoadCloudColumnsAsync(
            string profileId,
            string scope,
            CancellationToken ct = default)
        {
            // A profileId that does not parse as a Guid throws before the scope is resolved or the
            // client is called.
            if (!Guid.TryParse(profileId, out var id))
                throw new InvalidOperationException("Некорректный id профиля");

            var settingsScope = ParseSettingsScope(scope);
            var orgId = ResolveOrgId(settingsScope);
            var detail = await _client.GetAsync(settingsScope, "object-manager", id, orgId, ct)
                .ConfigureAwait(false);

            // If the body is null, or "columns" is missing or is not an array, an empty array is
            // returned. A null cloud display name is replaced by a fixed default label.
            var body = detail.Body?["columns"] as JArray ?? new JArray();
            return (LocalColumnTemplateProvider.CloneColumns(body), detail.DisplayName ?? "Облачный шаблон");
        }

        public async Task<JObject> PushLocalAsync(string templateId, string targetScope, CancellationToken ct = default)
        {
            // Uploads the local template to the cloud and then deletes it locally. The result
            // always reports moved = true, because a failed local delete is only logged.
            var template = _local.GetById(templateId);
            if (template == null)
                throw new InvalidOperationException("Локальный шаблон не найден");

            var settingsScope = ParseSettingsScope(targetScope);
            var orgId = ResolveOrgId(settingsScope);
            // The envelope has the same plugin id, kind, schema version 1 and {"columns": [...]}
            // body layout used by SaveCloudAsync and CreateCloudAsync.
            var envelope = new PluginProfileEnvelope
            {
                PluginId = "object-manager",
                ProfileKind = "table-columns",
                DisplayName = template.Name,
                SchemaVersion = 1,
                Body = new JObject { ["columns"] = LocalColumnTemplateProvider.CloneColumns(template.Columns) },
            };

            CloudProfileDetail saved;
            // An update in place happens only for the personal scope when the template carries a
            // cloud id that parses as a Guid. The organization scope, or a missing or invalid id,
            // always creates a new profile.
            if (settingsScope == PluginSettingsScope.Personal &&
                !string.IsNullOrWhiteSpace(template.CloudProfileId) &&
                Guid.TryParse(template.CloudProfileId, out var existingId))
            {
                // The template's stored RemoteEtag is passed with the update.
                try
                {
                    saved = await _client
                        .UpdateAsync(
                            PluginSettingsScope.Personal,
                            "object-manager",
                            existingId,
                            envelope,
                            template.RemoteEtag,
                            null,
                            ct)
                        .ConfigureAwait(false);
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("404") ||
                                                           ex.Message.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    saved = await _client
                        .SaveAsync(settingsScope, "object-manager", envelope, orgId, ct)
                        .ConfigureAwait(false);
                }
            }
            else
            {
                saved = await _client
                    .SaveAsync(settingsScope, "object-manager", envelope, orgId, ct)
                    .ConfigureAwait(false);
            }

            // This step is reached only after a save or update has succeeded. A false return from
            // Delete is logged with the template id and does not fail the push.
            if (!_local.Delete(templateId))
                Logger.Warn("ObjectManager: cloud push ok but local delete failed for {Id}", templateId);

            return new JObject
            {
                ["targetScope"] = ToSourceConstant(settingsScope),
                ["cloudProfileId"] = saved.Id.ToString("D"),
                ["displayName"] = saved.DisplayName,
                ["moved"] = true,
            };
        }

        public async Task DeleteCloudAsync(string profileId, string scope, CancellationToken ct = default)
        {
            // The id is validated as a Guid before the scope is resolved and the delete request is
            // sent.
            if (!Guid.TryParse(profileId, out var id))
                throw new InvalidOperationException("Некорректный id профиля");

            var settingsScope = ParseSettingsScope(scope);
            var orgId = ResolveOrgId(settingsScope);
            await _client.DeleteAsync(settingsScope, "object-manager", id, orgId, ct)
                .ConfigureAwait(false);
        }

        public async Task SaveCloudAsync(string profileId, string scope, string name, JArray columns, CancellationToken ct = default)
        {
            // Overwrites an existing cloud profile by id. A blank name falls back to a fixed
            // default label, and other names are trimmed.
            if (!Guid.TryParse(profileId, out var id))
                throw new InvalidOperationException("Некорректный id профиля");

            var settingsScope = ParseSettingsScope(scope);
            var orgId = ResolveOrgId(settingsScope);
            var envelope = new PluginProfileEnvelope
            {
                PluginId = "object-manager",
                ProfileKind = "table-columns",
                DisplayName = string.IsNullOrWhiteSpace(name) ? "Шаблон колонок" : name.Trim(),
                SchemaVersion = 1,
                Body = new JObject { ["columns"] = LocalColumnTemplateProvider.CloneColumns(columns) },
            };

            // The etag is passed as null here, unlike PushLocalAsync, which passes the template's
            // RemoteEtag.
            await _client.UpdateAsync(
                    settingsScope,
                    "object-manager",
                    id,
                    envelope,
                    null,
                    orgId,
                    ct)
                .ConfigureAwait(false);
        }

        public async Task<JObject> CreateCloudAsync(string scope, string name, JArray columns, CancellationToken ct = default)
        {
            // Always creates a new profile, even if one with the same name already exists. A blank
            // name gets its own default label.
            if (!IsLoggedIn)
                throw new InvalidOperationException("Войдите в Зиккурат в Настройках Renga");

            var settingsScope = ParseSettingsScope(scope);
            var orgId = ResolveOrgId(settingsScope);
            var envelope = new PluginProfileEnvelope
            {
                PluginId = "object-manager",
                ProfileKind = "table-columns",
                DisplayName = string.IsNullOrWhiteSpace(name) ? "Новый шаблон" : name.Trim(),
                SchemaVersion = 1,
                Body = new JObject { ["columns"] = LocalColumnTemplateProvider.CloneColumns(columns) },
            };

            var saved = await _client
                .SaveAsync(settingsScope, "object-manager", envelope, orgId, ct)
                .ConfigureAwait(false);

            // The result matches the shape of a ListCloudAsync entry, apart from etag and owner
            // fields.
            return new JObject
            {
                ["id"] = saved.Id.ToString("D"),
                ["name"] = saved.DisplayName,
                ["source"] = ToSourceConstant(settingsScope),
            };
        }

        private static PluginSettingsScope ParseSettingsScope(string scope)
        {
            // Only "org", compared without case, selects the organization scope. Everything else,
            // including null, "personal" or "team", maps to Personal, so "ORG" gives Organization
            // and "Org1" gives Personal.
            return string.Equals(scope, "org", StringComparison.OrdinalIgnoreCase)
                ? PluginSettingsScope.Organization
                : PluginSettingsScope.Personal;
        }

        private static string ToSourceConstant(PluginSettingsScope scope)
        {
            // This is the inverse of ParseSettingsScope for the two scopes, so
            // ToSourceConstant(ParseSettingsScope("ORG")) returns "org".
            return scope == PluginSettingsScope.Organization ? "org" : "personal";
        }

        private Guid? ResolveOrgId(PluginSettingsScope settingsScope)
        {
            // The personal scope needs no organization id, so null is returned.
            if (settingsScope != PluginSettingsScope.Organization)
                return null;

            var orgId = ZigguratDesktopSession.Instance.Snapshot.ActiveOrganizationId;
            // With the organization scope and no active organization in the session, this throws
            // InvalidOperationException before any client call.
            if (!orgId.HasValue)
                throw new InvalidOperationException("Выберите активную организацию в Настройках");

            return orgId;
        }
    }
}
