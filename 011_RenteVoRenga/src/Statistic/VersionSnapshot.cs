/*
 * Captures version details once, for the host assembly, an optional installer registry value, the
 * running Renga application and each loaded plugin assembly, then turns them into telemetry
 * payloads. Build gathers the four values through the private readers and hands them to the
 * private constructor, so the instance does not change afterwards. ToLaunchRecord builds an
 * anonymous object with snake_case keys, while MergeIntoPayload adds a smaller subset to an
 * existing JSON string without replacing keys already there. Both use PluginAuthGeneration and
 * derive account_session from the same boolean.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renga;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace RenteVo.Renga.Statistic;

public sealed class VersionSnapshot
{
    /// <summary>Поколение auth `handoff` / `host_inject` (v2).</summary>
    public const int PluginAuthGeneration = 2;
    /// <summary>
    /// Opened read-only under HKEY_LOCAL_MACHINE; a missing key, an empty value or any exception
    /// yields a null installer version instead of an error.
    /// </summary>
    private const string InstallerRegistryPath = @"Software\Obtador\Obnobex BIM Lab";
    private const string InstallerVersionValueName = "Version";

    public string HostVersion { get; }
    public string? InstallerVersion { get; }
    public string RengaVersion { get; }
    public IReadOnlyList<PluginVersionInfo> Plugins { get; }

    private VersionSnapshot(
        string hostVersion,
        string? installerVersion,
        string rengaVersion,
        IReadOnlyList<PluginVersionInfo> plugins)
    {
        HostVersion = hostVersion;
        InstallerVersion = installerVersion;
        RengaVersion = rengaVersion;
        Plugins = plugins;
    }

    public static VersionSnapshot Build(
        IApplication app,
        IReadOnlyDictionary<string, Assembly> pluginAssemblies)
    {
        // The host version is read from the executing assembly's file metadata, preferring product
        // version, then file version, then the assembly version.
        var hostVersion = ReadReportedVersion(Assembly.GetExecutingAssembly());
        var installerVersion = TryReadInstallerVersion();
        var rengaVersion = FormatRengaVersion(app);
        var plugins = CollectPlugins(pluginAssemblies);

        return new VersionSnapshot(hostVersion, installerVersion, rengaVersion, plugins);
    }

    /// <summary>
    /// Unlike MergeIntoPayload, last_auth_flows is always emitted here (an empty ordinal dictionary
    /// when null is passed), and installer_version is emitted even when null.
    /// </summary>
    public object ToLaunchRecord(
        string os,
        string net,
        IReadOnlyList<string> macAddresses,
        bool zigguratDesktopSession,
        IReadOnlyDictionary<string, string>? lastAuthFlows = null) =>
        new
        {
            host_version = HostVersion,
            installer_version = InstallerVersion,
            renga_version = RengaVersion,
            os,
            net,
            mac_addresses = macAddresses,
            plugin_auth_generation = PluginAuthGeneration,
            supported_auth_flows = new[] { "host_inject", "handoff" },
            ziggurat_desktop_session = zigguratDesktopSession,
            account_session = zigguratDesktopSession ? "authenticated" : "anonymous",
            last_auth_flows = lastAuthFlows is null
                ? new Dictionary<string, string>(StringComparer.Ordinal)
                : lastAuthFlows.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal),
            plugins = Plugins.Select(p => new
            {
                name = p.Name,
                assembly_version = p.AssemblyVersion,
                file_version = p.FileVersion
            }).ToList()
        };

    /// <summary>Добавляет версии в JSON, не затирая существующие ключи.</summary>
    public string MergeIntoPayload(string? existingJson, bool zigguratDesktopSession, IReadOnlyDictionary<string, string>? lastAuthFlows = null)
    {
        var account = new JObject
        {
            ["host_version"] = HostVersion,
            ["renga_version"] = RengaVersion,
            ["plugin_auth_generation"] = PluginAuthGeneration,
            ["account_session"] = zigguratDesktopSession ? "authenticated" : "anonymous",
            ["ziggurat_desktop_session"] = zigguratDesktopSession
        };
        // An empty dictionary adds no key, so the payload only gains last_auth_flows when at least
        // one flow was recorded.
        if (lastAuthFlows is not null && lastAuthFlows.Count > 0)
        {
            var flows = new JObject();
            foreach (var kv in lastAuthFlows)
                flows[kv.Key] = kv.Value;
            account["last_auth_flows"] = flows;
        }
        if (!string.IsNullOrEmpty(InstallerVersion))
        {
            account["installer_version"] = InstallerVersion;
        }

        // Blank input or the exact text "{}" returns the version object alone; "{ }" with a space
        // goes through parsing and ends the same way.
        if (string.IsNullOrWhiteSpace(existingJson) || existingJson == "{}")
        {
            return account.ToString(Formatting.None);
        }

        try
        {
            var merged = JObject.Parse(existingJson);
            foreach (var prop in account.Properties())
            {
                // The indexer returns null only for an absent key, so a key already present, even
                // with a JSON null value, keeps its existing value.
                if (merged[prop.Name] is null)
                    merged[prop.Name] = prop.Value;
            }
            return merged.ToString(Formatting.None);
        }
        catch
        {
            // Text that is not a JSON object, such as malformed JSON or an array, makes
            // JObject.Parse throw, and the existing content is then discarded in favour of the
            // version object alone.
            return account.ToString(Formatting.None);
        }
    }

    private static string FormatRengaVersion(IApplication app)
    {
        var version = app.Version;
        // Only three parts are used, so Major 2, Minor 3 and BuildNumber 45 give "2.3.45".
        return $"{version.Major}.{version.Minor}.{version.BuildNumber}";
    }

    private static string? TryReadInstallerVersion()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(InstallerRegistryPath, writable: false);
            var value = key?.GetValue(InstallerVersionValueName)?.ToString();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch
        {
            return null;
        }
    }

    private static List<PluginVersionInfo> CollectPlugins(
        IReadOnlyDictionary<string, Assembly> pluginAssemblies)
    {
        // Names are deduplicated ignoring case after prefix stripping, so "RenteVo.Foo" and an
        // assembly named "foo" collapse to whichever comes first in enumeration order.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<PluginVersionInfo>();

        // Distinct drops the same Assembly object registered under several dictionary keys before
        // names are compared.
        foreach (var asm in pluginAssemblies.Values.Distinct())
        {
            var full = asm.GetName().Name ?? "unknown";
            // The "RenteVo." prefix is stripped with an ordinal, case-sensitive match, so
            // "RenteVo.Foo" becomes "Foo" while another casing keeps its full name.
            var name = full.StartsWith("RenteVo.", StringComparison.Ordinal)
                ? full["RenteVo.".Length..]
                : full;

            if (!seen.Add(name))
                continue;

            var assemblyVersion = asm.GetName().Version?.ToString() ?? "0.0.0.0";
            var fileVersion = ReadReportedVersion(asm);
            list.Add(new PluginVersionInfo(name, assemblyVersion, fileVersion));
        }

        // Sorting by name ignoring case gives the same plugin order whatever order the dictionary
        // enumerates in.
        return list.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static string ReadReportedVersion(Assembly assembly)
    {
        try
        {
            // Location is empty for an assembly loaded from bytes, which skips the file metadata
            // and goes to the assembly version.
            var path = assembly.Location;
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                var info = FileVersionInfo.GetVersionInfo(path);
                if (!string.IsNullOrWhiteSpace(info.ProductVersion))
                    return info.ProductVersion.Trim();

                if (!string.IsNullOrWhiteSpace(info.FileVersion))
                    return info.FileVersion.Trim();
            }
        }
        catch
        {
            // fall through
        }

        return assembly.GetName().Version?.ToString() ?? "0.0.0.0";
    }
}
