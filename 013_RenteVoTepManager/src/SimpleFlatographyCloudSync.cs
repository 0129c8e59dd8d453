/*
 * Moves SimpleFlatography presets between a local preset store and cloud profiles kept under one
 * plugin id, and returns the results as JSON objects. Each public operation turns a scope string
 * into a settings scope, finds the organization id when the scope is Org, calls the sync client
 * and then updates the local store. Login and organization data come from the shared desktop
 * session singleton at the moment of each call. Cloud bodies hold a "settings" object and a
 * "propertyDefinitions" array. Local presets that mirror a cloud profile are found by their
 * CloudProfileId and removed whenever that profile is moved or deleted.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Velveren.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenteVo.TepManager;

/// <summary>
/// Holds no mutable state of its own beyond the two injected collaborators, so each call reads the
/// current session snapshot afresh.
/// </summary>
internal sealed class SimpleFlatographyCloudSync
{
    /// <summary>
    /// Plugin key passed to every client call, so all profiles this class lists, saves, updates,
    /// deletes or promotes share this one namespace.
    /// </summary>
    private const string PluginId = "tep-manager";

    private readonly ISimpleFlatographyPresetProvider _local;
    private readonly IPluginSettingsSyncClient _client;

    public SimpleFlatographyCloudSync(ISimpleFlatographyPresetProvider local, IPluginSettingsSyncClient? client = null)
    {
        _local = local;
        // When no client is injected, a default one is built on the shared desktop session; tests
        // or callers can pass their own implementation instead.
        _client = client
            ?? new PluginSettingsSyncClient(ZigguratDesktopSession.Instance, null, null);
    }

    public bool IsLoggedIn => ZigguratDesktopSession.Instance.IsLoggedIn;

    public JObject GetSessionStatus()
    {
        var snap = ZigguratDesktopSession.Instance.Snapshot;
        string? orgName = null;
        string? role = null;
        // Organization name and role are looked up only when both an active organization id and a
        // membership list exist; otherwise both stay null and isOrgAdmin comes out false.
        if (snap.ActiveOrganizationId is { } orgId && snap.Organizations is { } orgs)
        {
            // Null entries in the membership list are skipped, and the first membership whose id
            // equals the active id wins.
            var membership = orgs.FirstOrDefault(o => o != null && o.OrganizationId == orgId);
            orgName = membership?.Name;
            role = membership?.Role;
        }

        var isOrgAdmin = IsOrgAdminRole(role);

        return new JObject
        {
            ["loggedIn"] = IsLoggedIn,
            ["login"] = snap.Login,
            ["displayName"] = snap.DisplayName,
            ["activeOrganizationId"] = snap.ActiveOrganizationId?.ToString("D"),
            ["activeOrganizationName"] = string.IsNullOrWhiteSpace(orgName) ? null : orgName.Trim(),
            ["activeOrganizationRole"] = string.IsNullOrWhiteSpace(role) ? null : role.Trim(),
            ["isOrgAdmin"] = isOrgAdmin,
        };
    }

    /// <summary>
    /// Case-insensitive match on exactly two role names, so "Owner" or "ADMIN" count as admin,
    /// while null or any other role gives false.
    /// </summary>
    internal static bool IsOrgAdminRole(string? role) =>
        string.Equals(role, "owner", StringComparison.OrdinalIgnoreCase)
        || string.Equals(role, "admin", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Personal and any unlisted enum value both map to "personal", which lets ParseSettingsScope
    /// turn each of these strings back into the same scope.
    /// </summary>
    internal static string ToSourceConstant(PluginSettingsScope scope) => scope switch
    {
        PluginSettingsScope.Org => "org",
        PluginSettingsScope.Community => "community",
        _ => "personal",
    };

    /// <summary>
    /// Null, blank or unknown strings fall back to Personal, so a typo such as "orgs" targets the
    /// personal store rather than failing.
    /// </summary>
    private static PluginSettingsScope ParseSettingsScope(string? scope)
    {
        if (string.Equals(scope, "org", StringComparison.OrdinalIgnoreCase))
            return PluginSettingsScope.Org;
        if (string.Equals(scope, "community", StringComparison.OrdinalIgnoreCase))
            return PluginSettingsScope.Community;
        return PluginSettingsScope.Personal;
    }

    /// <summary>
    /// Only Org scope needs an organization id; Personal and Community always return null, and Org
    /// without an active organization stops the call before any request is sent.
    /// </summary>
    private Guid? ResolveOrgId(PluginSettingsScope settingsScope)
    {
        if (settingsScope != PluginSettingsScope.Org)
            return null;
        var orgId = ZigguratDesktopSession.Instance.Snapshot.ActiveOrganizationId;
        if (orgId == null)
            throw new InvalidOperationException("Выберите активную организацию в Настройках");
        return orgId.Value;
    }

    public async Task<JArray> ListCloudAsync(string scope, CancellationToken ct = default)
    {
        var settingsScope = ParseSettingsScope(scope);
        // Community profiles can be listed without a login, but personal and org listings require
        // one.
        if (settingsScope != PluginSettingsScope.Community && !IsLoggedIn)
            throw new InvalidOperationException("Войдите в Зиккурат в Настройках Renga");

        var orgId = ResolveOrgId(settingsScope);
        var login = ZigguratDesktopSession.Instance.Snapshot.Login;
        var items = await _client.ListAsync(settingsScope, PluginId, orgId, null, ct).ConfigureAwait(false);
        var arr = new JArray();
        foreach (var item in items)
        {
            var ownerLogin = item.OwnerLogin;
            // Ownership needs a non-blank current login; with no login, no community item is
            // marked as owned.
            var isOwner = !string.IsNullOrWhiteSpace(login)
                && string.Equals(ownerLogin, login, StringComparison.OrdinalIgnoreCase);

            // For personal and org items isOwner is always true; only community items carry the
            // real comparison, e.g. owner "Ivan" and login "ivan" give true.
            arr.Add(new JObject
            {
                ["id"] = item.Id.ToString("D"),
                ["name"] = item.DisplayName,
                ["source"] = ToSourceConstant(settingsScope),
                ["etag"] = item.Etag,
                ["updatedAt"] = item.UpdatedAt,
                ["ownerLogin"] = ownerLogin,
                ["ownerDisplayName"] = item.OwnerDisplayName,
                ["isOwner"] = settingsScope != PluginSettingsScope.Community || isOwner,
            });
        }

        return arr;
    }

    public async Task<(
        SimpleFlatographySettings Settings,
        IList<JObject> PropertyDefinitions,
        string Name,
        string ProfileId,
        string Source,
        string Etag,
        DateTimeOffset ModifiedAt)> LoadCloudForApplyAsync(string profileId, string scope, CancellationToken ct = default)
    {
        // The id must parse as a Guid before any request is made, so a malformed id fails locally
        // with no network call.
        if (!Guid.TryParse(profileId, out var id))
            throw new InvalidOperationException("Некорректный id профиля");

        var settingsScope = ParseSettingsScope(scope);
        var orgId = ResolveOrgId(settingsScope);
        var detail = await _client.GetAsync(settingsScope, PluginId, id, orgId, ct).ConfigureAwait(false);

        // Accepts both body shapes: when there is no "settings" entry the whole body is read as
        // settings, and a missing body gives default settings.
        var settingsJson = detail.Body?["settings"] ?? detail.Body;
        var settings = settingsJson?.ToObject<SimpleFlatographySettings>() ?? new SimpleFlatographySettings();
        var propertyDefinitions = SimpleFlatographyPropertyProvision.ParseDefinitions(detail.Body?["propertyDefinitions"]);

        return (
            settings,
            propertyDefinitions,
            detail.DisplayName,
            profileId,
            ToSourceConstant(settingsScope),
            detail.Etag,
            detail.UpdatedAt);
    }

    public async Task<JObject> PullAsync(string profileId, string scope, CancellationToken ct, bool removeFromCloud = false)
    {
        // Only the move form is accepted; a plain copy to local must go through the apply path
        // instead.
        if (!removeFromCloud)
            throw new InvalidOperationException("Pull без removeFromCloud больше не поддерживается — используйте ApplyCloud");

        if (!Guid.TryParse(profileId, out var id))
            throw new InvalidOperationException("Некорректный id профиля");

        var settingsScope = ParseSettingsScope(scope);
        var orgId = ResolveOrgId(settingsScope);
        var detail = await _client.GetAsync(settingsScope, PluginId, id, orgId, ct).ConfigureAwait(false);
        var settingsJson = detail.Body?["settings"] ?? detail.Body;
        var settings = settingsJson?.ToObject<SimpleFlatographySettings>() ?? new SimpleFlatographySettings();
        var propertyDefinitions = SimpleFlatographyPropertyProvision.ParseDefinitions(detail.Body?["propertyDefinitions"]);

        // Earlier local mirrors of this profile are removed first, so after the move the store
        // holds only the new plain local preset for it.
        DeleteLocalCloudMirrors(profileId);

        var preset = _local.Add(detail.DisplayName, settings, propertyDefinitions);
        // The new preset is marked as purely local, with every cloud link field cleared, so it is
        // no longer treated as a mirror.
        preset.Source = "local";
        preset.CloudProfileId = null;
        preset.RemoteEtag = null;
        preset.RemoteUpdatedAt = null;
        // Cloud fields are written back only when the store is the concrete local provider; other
        // implementations keep whatever Add stored.
        if (_local is LocalSimpleFlatographyPresetProvider localProvider)
            localProvider.PersistCloudFields(preset);

        // The cloud profile is deleted last, after the local copy exists; if this delete throws,
        // the local copy stays and the method does not return a result.
        await _client.DeleteAsync(settingsScope, PluginId, id, orgId, ct).ConfigureAwait(false);

        return new JObject
        {
            ["preset"] = JObject.FromObject(preset),
            ["moved"] = true,
        };
    }

    /// <summary>Удаляет локальные зеркала облачных пресетов SimpleFlatography.</summary>
    public int PurgeLocalCloudMirrors() => RemoveCloudMirrors(null);

    /// <summary>Удаляет локальные копии по cloudProfileId.</summary>
    private void DeleteLocalCloudMirrors(string? profileId)
    {
        // A blank id returns here because passing null on to RemoveCloudMirrors would match every
        // mirror and purge them all.
        if (string.IsNullOrWhiteSpace(profileId))
            return;
        RemoveCloudMirrors(profileId);
    }

    /// <summary>
    /// A null argument matches every preset that has any CloudProfileId; a non-null one matches
    /// only presets with that id, compared case-insensitively.
    /// </summary>
    private int RemoveCloudMirrors(string? matchProfileId)
    {
        // Ids are collected into a list before deleting, so the store is not changed while its own
        // enumeration is still running.
        var toDelete = _local.GetAll()
            .Where(p => p != null
                && !string.IsNullOrWhiteSpace(p.CloudProfileId)
                && (matchProfileId == null
                    || string.Equals(p.CloudProfileId, matchProfileId, StringComparison.OrdinalIgnoreCase)))
            .Select(p => p.Id)
            .ToList();
        // Counts only deletions the store reports as successful, so the result can be lower than
        // the number of matches.
        var deleted = 0;
        foreach (var id in toDelete)
        {
            if (_local.Delete(id))
                deleted++;
        }
        return deleted;
    }

    public async Task<JObject> PushLocalAsync(string presetId, string targetScope, CancellationToken ct = default)
    {
        var preset = _local.GetById(presetId);
        // A preset without settings is treated the same as a missing one.
        if (preset?.Settings == null)
            throw new InvalidOperationException("Локальный шаблон не найден");

        var settingsScope = ParseSettingsScope(targetScope);
        var orgId = ResolveOrgId(settingsScope);
        var envelope = new PluginProfileEnvelope
        {
            PluginId = PluginId,
            DisplayName = preset.Name,
            SchemaVersion = 1,
            Body = new JObject
            {
                ["settings"] = JObject.FromObject(preset.Settings),
                ["propertyDefinitions"] = new JArray(SimpleFlatographyPropertyProvision.CloneDefinitions(preset.PropertyDefinitions)),
            },
        };

        CloudProfileDetail saved;
        // The existing cloud profile is updated in place only when the target is Personal, the
        // preset holds a parseable cloud id and its Source is "personal"; every other case creates
        // a new profile.
        if (settingsScope == PluginSettingsScope.Personal
            && !string.IsNullOrWhiteSpace(preset.CloudProfileId)
            && Guid.TryParse(preset.CloudProfileId, out var cloudId)
            && preset.Source == "personal")
        {
            try
            {
                // The stored remote etag is sent with the update, and org id is null because this
                // branch is always Personal.
                saved = await _client.UpdateAsync(
                    PluginSettingsScope.Personal,
                    PluginId,
                    cloudId,
                    envelope,
                    preset.RemoteEtag,
                    null,
                    ct).ConfigureAwait(false);
            }
            catch (InvalidOperationException ex) when (IsMissingCloudProfile(ex))
            {
                saved = await _client.SaveAsync(settingsScope, PluginId, envelope, orgId, ct).ConfigureAwait(false);
            }
        }
        else
        {
            saved = await _client.SaveAsync(settingsScope, PluginId, envelope, orgId, ct).ConfigureAwait(false);
        }

        // The local preset is deleted only after the cloud save succeeded, so a failed save leaves
        // it untouched; a failed delete here throws even though the cloud copy already exists.
        if (!_local.Delete(presetId))
            throw new InvalidOperationException("Не удалось удалить локальный шаблон после переноса в облако");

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
        if (!Guid.TryParse(profileId, out var id))
            throw new InvalidOperationException("Некорректный id профиля");

        var settingsScope = ParseSettingsScope(scope);
        var orgId = ResolveOrgId(settingsScope);
        await _client.DeleteAsync(settingsScope, PluginId, id, orgId, ct).ConfigureAwait(false);
        // Local mirrors are removed only after the cloud delete returns, so a failing delete keeps
        // them.
        DeleteLocalCloudMirrors(profileId);
    }

    public async Task<JObject> CreateCloudAsync(
        string scope,
        string displayName,
        SimpleFlatographySettings settings,
        IList<JObject> propertyDefinitions,
        CancellationToken ct)
    {
        // Name and settings are checked before any request, and the name is trimmed before it is
        // sent.
        if (string.IsNullOrWhiteSpace(displayName))
            throw new InvalidOperationException("Укажите имя шаблона");
        if (settings == null)
            throw new InvalidOperationException("Настройки шаблона не заданы");

        var settingsScope = ParseSettingsScope(scope);
        var orgId = ResolveOrgId(settingsScope);
        var envelope = new PluginProfileEnvelope
        {
            PluginId = PluginId,
            DisplayName = displayName.Trim(),
            SchemaVersion = 1,
            Body = new JObject
            {
                ["settings"] = JObject.FromObject(settings),
                ["propertyDefinitions"] = new JArray(SimpleFlatographyPropertyProvision.CloneDefinitions(propertyDefinitions)),
            },
        };

        var saved = await _client.SaveAsync(settingsScope, PluginId, envelope, orgId, ct).ConfigureAwait(false);
        // Owner fields and isOwner in the response come from the current session, not from the
        // saved profile returned by the server.
        var snap = ZigguratDesktopSession.Instance.Snapshot;
        return new JObject
        {
            ["preset"] = new JObject
            {
                ["id"] = saved.Id.ToString("D"),
                ["name"] = saved.DisplayName,
                ["source"] = ToSourceConstant(settingsScope),
                ["etag"] = saved.Etag,
                ["updatedAt"] = saved.UpdatedAt,
                ["cloudProfileId"] = saved.Id.ToString("D"),
                ["remoteEtag"] = saved.Etag,
                ["isOwner"] = true,
                ["ownerLogin"] = snap.Login,
                ["ownerDisplayName"] = snap.DisplayName,
            },
            ["scope"] = ToSourceConstant(settingsScope),
        };
    }

    public async Task<JObject> UpdateCloudAsync(
        string profileId,
        string scope,
        string displayName,
        SimpleFlatographySettings settings,
        IList<JObject> propertyDefinitions,
        string ifMatchEtag,
        CancellationToken ct,
        bool renameOnly = false)
    {
        if (!Guid.TryParse(profileId, out var cloudId))
            throw new InvalidOperationException("Некорректный id профиля");
        if (string.IsNullOrWhiteSpace(displayName))
            throw new InvalidOperationException("Укажите имя шаблона");

        var settingsScope = ParseSettingsScope(scope);
        var orgId = ResolveOrgId(settingsScope);
        var etag = ifMatchEtag;

        // The current profile is fetched only when it is needed: for a rename, when no settings
        // were given, or when no etag was supplied.
        if (renameOnly || settings == null || string.IsNullOrWhiteSpace(etag))
        {
            var current = await _client.GetAsync(settingsScope, PluginId, cloudId, orgId, ct).ConfigureAwait(false);
            // A caller-supplied etag always wins; the server's etag fills in only a blank one.
            // Example: renameOnly with etag "abc" still fetches, but keeps "abc".
            if (string.IsNullOrWhiteSpace(etag))
                etag = current.Etag;
            // For a rename or missing settings, both settings and property definitions are
            // replaced by the stored ones, so only the display name changes.
            if (renameOnly || settings == null)
            {
                var settingsJson = current.Body?["settings"] ?? current.Body;
                settings = settingsJson?.ToObject<SimpleFlatographySettings>() ?? new SimpleFlatographySettings();
                propertyDefinitions = SimpleFlatographyPropertyProvision.ParseDefinitions(current.Body?["propertyDefinitions"]);
            }
        }

        if (settings == null)
            throw new InvalidOperationException("Настройки шаблона не заданы");

        var envelope = new PluginProfileEnvelope
        {
            PluginId = PluginId,
            DisplayName = displayName.Trim(),
            SchemaVersion = 1,
            Body = new JObject
            {
                ["settings"] = JObject.FromObject(settings),
                ["propertyDefinitions"] = new JArray(SimpleFlatographyPropertyProvision.CloneDefinitions(propertyDefinitions)),
            },
        };

        // The update is sent with the chosen etag as its precondition together with the org id
        // resolved for the scope.
        var saved = await _client.UpdateAsync(
            settingsScope,
            PluginId,
            cloudId,
            envelope,
            etag,
            orgId,
            ct).ConfigureAwait(false);

        return new JObject
        {
            ["preset"] = new JObject
            {
                ["id"] = saved.Id.ToString("D"),
                ["name"] = saved.DisplayName,
                ["source"] = ToSourceConstant(settingsScope),
                ["etag"] = saved.Etag,
                ["updatedAt"] = saved.UpdatedAt,
                ["cloudProfileId"] = saved.Id.ToString("D"),
                ["remoteEtag"] = saved.Etag,
            },
            ["scope"] = ToSourceConstant(settingsScope),
        };
    }

    /// <summary>
    /// Decides by message text alone: a message containing " 404 " with surrounding spaces, a
    /// quoted "not_found", or "Profile not found" counts as missing; a null exception gives an
    /// empty message and false.
    /// </summary>
    private static bool IsMissingCloudProfile(InvalidOperationException ex)
    {
        var msg = ex?.Message ?? string.Empty;
        return msg.IndexOf(" 404 ", StringComparison.Ordinal) >= 0
               || msg.IndexOf("\"not_found\"", StringComparison.OrdinalIgnoreCase) >= 0
               || msg.IndexOf("Profile not found", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public async Task<JObject> PromoteAsync(string cloudProfileId, CancellationToken ct = default)
    {
        if (!Guid.TryParse(cloudProfileId, out var id))
            throw new InvalidOperationException("Некорректный id профиля");

        // Promotion needs an active organization, read straight from the session, for every call
        // rather than only for Org scope.
        var orgId = ZigguratDesktopSession.Instance.Snapshot.ActiveOrganizationId;
        if (orgId == null)
            throw new InvalidOperationException("Выберите активную организацию");

        // Move mode is requested, and the source profile's local mirrors are cleared afterwards,
        // since its id no longer refers to the promoted copy.
        var detail = await _client.PromoteToOrgAsync(PluginId, id, orgId.Value, null, PromoteMode.Move, ct).ConfigureAwait(false);
        DeleteLocalCloudMirrors(cloudProfileId);
        return new JObject
        {
            ["orgProfileId"] = detail.Id.ToString("D"),
            ["displayName"] = detail.DisplayName,
            ["etag"] = detail.Etag,
            ["moved"] = true,
        };
    }

    public async Task<JObject> PromoteToCommunityAsync(string cloudProfileId, CancellationToken ct = default)
    {
        if (!Guid.TryParse(cloudProfileId, out var id))
            throw new InvalidOperationException("Некорректный id профиля");

        var detail = await _client.PromoteToCommunityAsync(PluginId, id, null, PromoteMode.Move, ct).ConfigureAwait(false);
        DeleteLocalCloudMirrors(cloudProfileId);
        // The new community id is returned under both communityProfileId and cloudProfileId keys.
        var communityId = detail.Id.ToString("D");
        return new JObject
        {
            ["communityProfileId"] = communityId,
            ["cloudProfileId"] = communityId,
            ["targetScope"] = "community",
            ["displayName"] = detail.DisplayName,
            ["etag"] = detail.Etag,
            ["moved"] = true,
        };
    }
}
