/*
 * Wraps a plugin settings sync client to list, read, create, rename, recolour and delete shared
 * cloud profiles of one plugin id and profile kind, returning the results as JSON objects. Reads
 * go through GetAsync, which fills any missing colour key with a fixed hex fallback, and
 * ColorsByIdAsync runs that call in parallel for many ids. Create, rename, recolour and delete
 * first require a logged-in desktop session. Rename and recolour fetch the current profile detail,
 * then hand it to ReplaceAsync, which sends the etag from that detail with the update. The owner
 * flags in each summary come from comparing the profile owner login with the session login.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Velveren.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenteVo.Renga;

/// <summary>
/// Облачные профили <c>renga-plugin</c> / <c>ui-theme</c>: общие темы сообщества.
/// </summary>
internal sealed class ThemeCloudSettingsHelper
{
    public const string PluginId = "renga-plugin";
    public const string ProfileKind = "ui-theme";
    private const int SchemaVersion = 1;

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    private readonly IPluginSettingsSyncClient _client;

    /// <summary>
    /// With no client given, builds one from the shared desktop session singleton; passing a client
    /// lets callers supply another implementation.
    /// </summary>
    public ThemeCloudSettingsHelper(IPluginSettingsSyncClient? client = null)
    {
        _client = client ?? new PluginSettingsSyncClient(ZigguratDesktopSession.Instance);
    }

    public bool IsLoggedIn => ZigguratDesktopSession.Instance.IsLoggedIn;

    public static JObject ColorsBody(string accentLight, string accentDark, string bgLight, string bgDark)
        => new()
        {
            ["accentLight"] = accentLight,
            ["accentDark"] = accentDark,
            ["bgLight"] = bgLight,
            ["bgDark"] = bgDark,
        };

    /// <summary>
    /// Returns the trimmed string under the key, or the fallback when the key is absent, null or
    /// whitespace; for example, "  #112233 " gives "#112233".
    /// </summary>
    private static string Hex(JObject body, string key, string fallback)
    {
        var s = body[key]?.Value<string>();
        return string.IsNullOrWhiteSpace(s) ? fallback : s.Trim();
    }

    /// <summary>
    /// Ownership needs both logins to be non-blank and equal ignoring case, so with no session
    /// login every item gets isOwner and canDelete set to false; canDelete always mirrors isOwner.
    /// </summary>
    private static JObject Summary(CloudProfileSummary item, string? sessionLogin)
    {
        var isOwner = !string.IsNullOrWhiteSpace(sessionLogin)
            && !string.IsNullOrWhiteSpace(item.OwnerLogin)
            && string.Equals(item.OwnerLogin, sessionLogin, StringComparison.OrdinalIgnoreCase);
        return new JObject
        {
            ["id"] = item.Id.ToString("D"),
            ["displayName"] = item.DisplayName,
            ["ownerLogin"] = item.OwnerLogin,
            ["ownerDisplayName"] = item.OwnerDisplayName,
            ["isOwner"] = isOwner,
            ["canDelete"] = isOwner,
            ["updatedAt"] = item.UpdatedAt,
        };
    }

    public async Task<JArray> ListAsync(CancellationToken ct = default)
    {
        // The login is read once before the request, so every summary in one listing is compared
        // against the same value.
        var sessionLogin = ZigguratDesktopSession.Instance.Snapshot.Login;
        var items = await _client.ListAsync(
            PluginSettingsScope.Shared,
            PluginId,
            teamId: null,
            profileKind: ProfileKind,
            ct).ConfigureAwait(false);
        var outArr = new JArray();
        foreach (var item in items)
            outArr.Add(Summary(item, sessionLogin));
        return outArr;
    }

    public async Task<JObject> GetAsync(string profileId, CancellationToken ct = default)
    {
        // A malformed id fails here, before any network call is made.
        if (!Guid.TryParse(profileId, out var id))
            throw new InvalidOperationException("Некорректный id темы");

        var detail = await _client.GetAsync(PluginSettingsScope.Shared, PluginId, id, teamId: null, ct)
            .ConfigureAwait(false);
        // A profile stored without a body yields all four fallback colours instead of failing.
        var body = detail.Body ?? new JObject();
        return new JObject
        {
            ["id"] = detail.Id.ToString("D"),
            ["displayName"] = detail.DisplayName,
            ["accentLight"] = Hex(body, "accentLight", "#6E65E5"),
            ["accentDark"] = Hex(body, "accentDark", "#AAA5F5"),
            ["bgLight"] = Hex(body, "bgLight", "#e8e8e9"),
            ["bgDark"] = Hex(body, "bgDark", "#161616"),
        };
    }

    /// <summary>Цвета тем сообщества по id (параллельный GET), сбой по одной записи не валит список.</summary>
    public async Task<JObject> ColorsByIdAsync(IEnumerable<string>? profileIds, CancellationToken ct = default)
    {
        // Blank ids are dropped and the rest are trimmed and deduplicated ignoring case, so " A "
        // and "a" produce one request, keyed by the first spelling kept, "A".
        var ids = (profileIds ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (ids.Count == 0)
            return new JObject();

        // All GetAsync calls start at once, and Task.WhenAll returns their results in the order of
        // ids.
        var results = await Task.WhenAll(ids.Select(async id =>
        {
            try
            {
                var detail = await GetAsync(id, ct).ConfigureAwait(false);
                return KeyValuePair.Create(
                    id,
                    (JToken?)new JObject
                    {
                        ["accentLight"] = detail["accentLight"],
                        ["accentDark"] = detail["accentDark"],
                        ["bgLight"] = detail["bgLight"],
                        ["bgDark"] = detail["bgDark"],
                    });
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that the whole call ends, rather than returning a
                // partial object.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, including a malformed id, is logged at debug level and
                // becomes a null entry that the loop below skips, so only that key is missing from
                // the result.
                Logger.Debug(ex, "Community theme colours skipped for {Id}", id);
                return KeyValuePair.Create(id, (JToken?)null);
            }
        })).ConfigureAwait(false);

        var outObj = new JObject();
        foreach (var pair in results)
        {
            if (pair.Value != null)
                outObj[pair.Key] = pair.Value;
        }

        return outObj;
    }

    public async Task<JObject> CreateAsync(string displayName, JObject colors, CancellationToken ct = default)
    {
        EnsureLoggedIn();
        // A blank name becomes the default name; unlike RenameAsync, a long name is not cut to 40
        // characters here.
        var name = string.IsNullOrWhiteSpace(displayName) ? "Своя тема" : displayName.Trim();
        var envelope = new PluginProfileEnvelope
        {
            FormatVersion = 1,
            PluginId = PluginId,
            ProfileKind = ProfileKind,
            SchemaVersion = SchemaVersion,
            DisplayName = name,
            Body = colors ?? new JObject(),
        };
        var saved = await _client.SaveAsync(
            PluginSettingsScope.Shared,
            PluginId,
            envelope,
            teamId: null,
            ct).ConfigureAwait(false);
        return Summary(saved, ZigguratDesktopSession.Instance.Snapshot.Login);
    }

    public async Task<JObject> RenameAsync(string profileId, string displayName, CancellationToken ct = default)
    {
        EnsureLoggedIn();
        if (!Guid.TryParse(profileId, out var cloudId))
            throw new InvalidOperationException("Некорректный id темы");
        // A null name counts as empty; after trimming, a name longer than 40 characters keeps only
        // its first 40.
        var name = (displayName ?? "").Trim();
        if (name.Length == 0)
            throw new InvalidOperationException("Укажите имя темы");
        if (name.Length > 40)
            name = name[..40];

        var detail = await _client.GetAsync(PluginSettingsScope.Shared, PluginId, cloudId, teamId: null, ct)
            .ConfigureAwait(false);
        var sessionLogin = ZigguratDesktopSession.Instance.Snapshot.Login;
        // An exact ordinal match skips the update and returns the current summary; a change of
        // letter case alone still goes through ReplaceAsync.
        if (string.Equals(detail.DisplayName, name, StringComparison.Ordinal))
            return Summary(detail, sessionLogin);

        var body = detail.Body ?? new JObject();
        return await ReplaceAsync(cloudId, detail, name, body, ct).ConfigureAwait(false);
    }

    public async Task<JObject> UpdateColorsAsync(string profileId, JObject colors, CancellationToken ct = default)
    {
        EnsureLoggedIn();
        if (!Guid.TryParse(profileId, out var cloudId))
            throw new InvalidOperationException("Некорректный id темы");

        var before = await _client.GetAsync(PluginSettingsScope.Shared, PluginId, cloudId, teamId: null, ct)
            .ConfigureAwait(false);
        // Keeps the stored display name and replaces the whole body with colors; a null colors
        // gives an empty body, which GetAsync later reads back as the four fallback colours.
        return await ReplaceAsync(cloudId, before, before.DisplayName, colors ?? new JObject(), ct).ConfigureAwait(false);
    }

    private async Task<JObject> ReplaceAsync(
        Guid cloudId,
        CloudProfileDetail detail,
        string displayName,
        JObject body,
        CancellationToken ct)
    {
        var envelope = new PluginProfileEnvelope
        {
            FormatVersion = 1,
            PluginId = PluginId,
            ProfileKind = string.IsNullOrWhiteSpace(detail.ProfileKind) ? ProfileKind : detail.ProfileKind,
            SchemaVersion = detail.SchemaVersion > 0 ? detail.SchemaVersion : SchemaVersion,
            DisplayName = displayName,
            Body = body ?? new JObject(),
        };

        // The etag comes from the detail the caller fetched just before, so the update is sent
        // together with the version that was read.
        var updated = await _client.UpdateAsync(
            PluginSettingsScope.Shared,
            PluginId,
            cloudId,
            envelope,
            detail.Etag,
            teamId: null,
            ct).ConfigureAwait(false);
        return Summary(updated, ZigguratDesktopSession.Instance.Snapshot.Login);
    }

    public async Task DeleteAsync(string profileId, CancellationToken ct = default)
    {
        // Requires a session and a well-formed id; the delete request then goes directly to the
        // client.
        EnsureLoggedIn();
        if (!Guid.TryParse(profileId, out var cloudId))
            throw new InvalidOperationException("Некорректный id темы");
        await _client.DeleteAsync(PluginSettingsScope.Shared, PluginId, cloudId, teamId: null, ct)
            .ConfigureAwait(false);
    }

    private void EnsureLoggedIn()
    {
        if (!IsLoggedIn)
            throw new InvalidOperationException("Добавлять темы в сообщество можно только после входа в Зиккурат (Настройки Renga)");
    }
}
