/*
 * Describes an update channel's catalog as JSON-mapped manifest and artifact records, and turns
 * channel names, versions and artifact kinds into the decisions an in-plugin updater needs.
 * Manifest and artifact URLs are built from the configured public origin plus the normalized
 * channel, so a manifest whose own channel field says "dev" yields dev file links. Parse rejects
 * anything without a version or artifacts, IsUpdateAvailable compares the installed and offered
 * versions, and PickArtifactForInPluginUpdate chooses the zip payload or the matching installer
 * from the parsed list.
 */
using Newtonsoft.Json;

namespace Velveren.Common
{
    /// <summary>
    /// Файл каталога обновлений канала: {origin}/installers/{channel}/manifest.json
    /// </summary>
    public class InstallersManifest
    {
        [JsonProperty("channel")] public string Channel { get; set; }
        [JsonProperty("productVersion")] public string ProductVersion { get; set; }
        [JsonProperty("artifacts")] public List<InstallerArtifact> Artifacts { get; set; } = new List<InstallerArtifact>();
    }

    /// <summary>
    /// Файл обновления: kind "zip" - архив файлов плагина, "user"/"machine" - установщик
    /// </summary>
    public class InstallerArtifact
    {
        [JsonProperty("file")] public string File { get; set; }
        [JsonProperty("sha256")] public string Sha256 { get; set; }
        [JsonProperty("kind")] public string Kind { get; set; }
    }

    /// <summary>
    /// Каналы (stable, dev), адреса каталога и файлов, сравнение версий, выбор файла обновления
    /// </summary>
    public static class InstallerUpdateCatalog
    {
        /// <summary>
        /// Anything other than "dev" (trimmed, any case), including null or a typo, becomes
        /// "stable", so callers only ever see two channel names.
        /// </summary>
        public static string NormalizeChannel(string channel) =>
            string.Equals(channel?.Trim(), "dev", StringComparison.OrdinalIgnoreCase) ? "dev" : "stable";

        /// <summary>
        /// Версия с суффиксом ("1.4.0-dev.2") - тестовая сборка
        /// </summary>
        public static string ChannelFromVersion(string version) =>
            !string.IsNullOrWhiteSpace(version) && version.Contains('-') ? "dev" : "stable";

        /// <summary>
        /// Only "user" maps to "user"; null, "zip" or unknown kinds all count as "machine", so an
        /// artifact without a kind matches a machine request.
        /// </summary>
        public static string NormalizeInstallerKind(string kind) =>
            string.Equals(kind?.Trim(), "user", StringComparison.OrdinalIgnoreCase) ? "user" : "machine";

        public static string ManifestUrl(string channel) =>
            $"{PublicOriginFallback.Origin}/installers/{NormalizeChannel(channel)}/manifest.json";

        /// <summary>
        /// Returns null for a missing manifest or blank file name; the file name is escaped as one
        /// path segment, so "a b.zip" becomes "a%20b.zip".
        /// </summary>
        public static string ArtifactUrl(InstallersManifest manifest, string file) =>
            manifest == null || string.IsNullOrWhiteSpace(file)
                ? null
                : $"{PublicOriginFallback.Origin}/installers/{NormalizeChannel(manifest.Channel)}/{Uri.EscapeDataString(file)}";

        /// <summary>
        /// null - не JSON, нет версии или нет файлов
        /// </summary>
        public static InstallersManifest Parse(string json)
        {
            try
            {
                var manifest = JsonConvert.DeserializeObject<InstallersManifest>(json ?? "");
                // A missing "artifacts" key keeps the initializer's empty list, while an explicit
                // JSON null sets it to null; both are rejected, as is a null result from an empty
                // input string.
                return manifest == null || string.IsNullOrWhiteSpace(manifest.ProductVersion) || manifest.Artifacts == null || manifest.Artifacts.Count == 0
                    ? null
                    : manifest;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Новее установленной; при смене канала - любая другая сборка выбранного канала
        /// </summary>
        public static bool IsUpdateAvailable(string installed, string available, string channel)
        {
            // Equal strings, ignoring case and surrounding spaces, are never an update, even on a
            // channel switch.
            if (string.IsNullOrWhiteSpace(available) || string.Equals(installed?.Trim(), available.Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
            // Example: installed "1.4.0-dev.2", available "1.4.0" gives equal cores, and the
            // release has no suffix, so the comparison is 1 and the release is offered.
            if (CompareVersions(available, installed) > 0)
                return true;
            // A version that is not newer still counts when moving channels: installed
            // "1.5.0-dev.1" on channel "stable" accepts "1.4.0"; on the same channel an older
            // build is refused.
            var target = NormalizeChannel(channel);
            return ChannelFromVersion(installed) != target && ChannelFromVersion(available) == target;
        }

        public static InstallerArtifact PickArtifactForInPluginUpdate(InstallersManifest manifest, string installerKind, bool preferZip)
        {
            // Null entries and entries without a file name are dropped first, so neither choice
            // below can return them.
            var artifacts = manifest?.Artifacts?.Where(a => a != null && !string.IsNullOrWhiteSpace(a.File)).ToList() ?? new List<InstallerArtifact>();
            var installer = artifacts.FirstOrDefault(a => !IsPayloadZipArtifact(a) && NormalizeInstallerKind(a.Kind) == NormalizeInstallerKind(installerKind));
            // With preferZip the first zip wins and the installer is only the fallback; without it
            // a zip is never returned, and null means nothing fits.
            return preferZip ? artifacts.FirstOrDefault(IsPayloadZipArtifact) ?? installer : installer;
        }

        /// <summary>
        /// A zip by kind or by ".zip" file name both count; PendingUpdateStore relies on the
        /// file-name test alone.
        /// </summary>
        public static bool IsPayloadZipArtifact(InstallerArtifact artifact) =>
            artifact != null
            && (string.Equals(artifact.Kind, "zip", StringComparison.OrdinalIgnoreCase)
                || (artifact.File ?? "").EndsWith(".zip", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Сначала числовая часть, затем выпуск выше тестовой сборки той же версии
        /// </summary>
        private static int CompareVersions(string a, string b)
        {
            var (coreA, suffixA) = Split(a);
            var (coreB, suffixB) = Split(b);
            var c = coreA.CompareTo(coreB);
            if (c != 0) return c;
            // Reached when exactly one side or both lack a suffix: 1 if only a lacks it, -1 if
            // only b lacks it, 0 if both do.
            if (suffixA.Length == 0 || suffixB.Length == 0) return (suffixA.Length == 0 ? 1 : 0) - (suffixB.Length == 0 ? 1 : 0);
            return string.CompareOrdinal(suffixA, suffixB);
        }

        private static (Version Core, string Suffix) Split(string version)
        {
            var text = (version ?? "").Trim();
            var dash = text.IndexOf('-');
            var core = dash < 0 ? text : text.Substring(0, dash);
            // A single-number core such as "2" gets ".0" because Version.TryParse needs two parts;
            // an unparsable or empty core becomes 0.0, ranking below versions like 1.0.
            if (!Version.TryParse(core.Contains('.') ? core : core + ".0", out var parsed)) parsed = new Version(0, 0);
            // The suffix is everything after the first dash: "1.4.0-dev.2" splits into 1.4.0 and
            // "dev.2".
            return (parsed, dash < 0 ? "" : text.Substring(dash + 1));
        }
    }
}
