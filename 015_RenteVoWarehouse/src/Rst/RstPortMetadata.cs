/*
 * Summarizes the ports of an RST package JSON tree into its metadata. Ports are grouped by name
 * prefix, a readable list of the groups is written to metadata.description, and
 * metadata.defaultName gets a bracketed count of the ports in groups that can vary.
 * ApplyPortSummaryToMetadata drives the flow: SummarizePorts builds the groups, BuildDescription
 * formats them, ReadVariablePortPrefixes finds the variable prefixes in styleParameters and
 * portGroups, and BuildVariableNameSuffix formats only those groups. The tree is edited in place.
 */
using System.Text.Json.Nodes;
using System.Linq;

namespace RenteVo.Warehouse.Rst;

/// <summary>
/// Сводка портов для карточки: описание групп портов и счётчики переменных групп в имени стиля.
/// </summary>
internal static partial class RstPortMetadata {
    /// <summary>
    /// The tree is left untouched when metadata is not an object, ports is missing or empty, or no
    /// port has a non-blank name. Example: two Inlet ports with text "Inlet | cold" and no
    /// categories, where Inlet is variable, and defaultName "Rack [1 Inlet]" give description
    /// "Inlet×2 (—)" and defaultName "Rack [2 Inlet]".
    /// </summary>
    public static void ApplyPortSummaryToMetadata(JsonNode root) {
        if (root["metadata"] is not JsonObject metadata)
        {
            return;
        }

        if (root["ports"] is not JsonArray ports || ports.Count == 0)
        {
            return;
        }

        List<PortGroupSummary> groups = SummarizePorts(ports);
        if (groups.Count == 0)
        {
            return;
        }

        string description = BuildDescription(groups);

        HashSet<string> variablePrefixes = ReadVariablePortPrefixes(root);
        string defaultName = metadata["defaultName"]?.GetValue<string>() ?? "RST";
        // The old bracket is stripped before the new one is appended, so repeated runs replace the
        // suffix instead of stacking brackets.
        defaultName = StripPortSuffix(defaultName);

        metadata["description"] = description;
        string? suffix = BuildVariableNameSuffix(groups, variablePrefixes);
        metadata["defaultName"] = suffix is null ? defaultName : $"{defaultName} [{suffix}]";
    }

    /// <summary>
    /// Blank input falls back to RST. Otherwise one trailing whitespace-and-bracket segment is
    /// removed from the trimmed name. Because .+ is greedy, "A [x] [y]" becomes "A".
    /// </summary>
    public static string StripPortSuffix(string defaultName) {
        if (string.IsNullOrWhiteSpace(defaultName))
        {
            return "RST";
        }

        return DefaultNamePortSuffixRegex().Replace(defaultName.Trim(), string.Empty);
    }

    /// <summary>
    /// Keys compare case-insensitively, so "inlet" and "Inlet" share a group. The order list keeps
    /// first appearance, so the output follows the ports array. Label and categories come from the
    /// first port of a group only, and later ports only raise Count.
    /// </summary>
    private static List<PortGroupSummary> SummarizePorts(JsonArray ports) {
        var map = new Dictionary<string, PortGroupSummary>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();

        foreach (JsonObject port in ports.OfType<JsonObject>())
        {
            string name = port["name"]?.GetValue<string>() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            string prefix = RstPortExpander.IsInstancePortName(name)
                ? RstPortExpander.StripInstanceSuffix(name)
                : name;

            if (!map.TryGetValue(prefix, out PortGroupSummary? summary))
            {
                order.Add(prefix);
                string text = port["text"]?.GetValue<string>() ?? prefix;
                string label = ShortLabel(text, prefix);
                List<string> categories = ReadCategories(port);
                summary = new PortGroupSummary {
                    Prefix = prefix,
                    Label = label,
                    Categories = categories
                };
                map[prefix] = summary;
            }

            summary.Count++;
        }

        return order.Select(p => map[p]).ToList();
    }

    /// <summary>
    /// A missing or non-array systemCategories yields an empty list, and null or blank entries are
    /// dropped.
    /// </summary>
    private static List<string> ReadCategories(JsonObject port) {
        if (port["systemCategories"] is not JsonArray arr)
        {
            return [];
        }

        return arr
            .Select(n => n?.GetValue<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Cast<string>()
            .ToList();
    }

    /// <summary>
    /// Keeps the trimmed text before the first " | ". Because the check is sep &gt; 0, a text that
    /// starts with the separator is returned whole. Blank text falls back to the prefix.
    /// </summary>
    private static string ShortLabel(string text, string fallback) {
        int sep = text.IndexOf(" | ", StringComparison.Ordinal);
        if (sep > 0)
        {
            return text[..sep].Trim();
        }

        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }

    /// <summary>
    /// Gives output such as "Inlet×2 (Water) | Outlet×1 (—)", with — for a group that has no
    /// categories.
    /// </summary>
    private static string BuildDescription(IReadOnlyList<PortGroupSummary> groups) {
        IEnumerable<string> parts = groups.Select(g =>
        {
            string sys = g.Categories.Count > 0 ? string.Join(", ", g.Categories) : "—";
            return $"{g.Label}×{g.Count} ({sys})";
        });

        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Суффикс в имени стиля только для группы, которую можно выбрать в Renga (variable).
    /// </summary>
    private static string? BuildVariableNameSuffix(
        IReadOnlyList<PortGroupSummary> groups,
        ISet<string> variablePrefixes) {
        if (variablePrefixes.Count == 0)
        {
            return null;
        }

        // The order follows SummarizePorts, and the set's comparer makes the match
        // case-insensitive. Variable prefixes without a group are ignored. Inlet×2 and Outlet×3,
        // both variable, give "2 Inlet, 3 Outlet".
        List<string> visible = groups
            .Where(g => variablePrefixes.Contains(g.Prefix))
            .Select(g => $"{g.Count} {g.Label}")
            .ToList();

        return visible.Count > 0 ? string.Join(", ", visible) : null;
    }

    /// <summary>
    /// A prefix is variable in either of two cases: a PortsSetup_X bucket whose X_count parameter
    /// allows a range, or a portGroups entry with multiplicity variable and a non-blank namePrefix.
    /// </summary>
    private static HashSet<string> ReadVariablePortPrefixes(JsonNode root) {
        var prefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (root["styleParameters"] is JsonArray styleParams)
        {
            foreach (JsonObject bucket in styleParams.OfType<JsonObject>())
            {
                string bucketName = bucket["name"]?.GetValue<string>() ?? string.Empty;
                if (!bucketName.StartsWith("PortsSetup_", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string portsName = bucketName["PortsSetup_".Length..];
                if (string.IsNullOrWhiteSpace(portsName))
                {
                    continue;
                }

                JsonObject? countParam = null;
                if (bucket["params"] is JsonArray countParams)
                {
                    foreach (JsonObject p in countParams.OfType<JsonObject>())
                    {
                        string paramName = p["name"]?.GetValue<string>() ?? string.Empty;
                        // If several params match, the last one wins.
                        if (string.Equals(paramName, portsName + "_count", StringComparison.OrdinalIgnoreCase))
                        {
                            countParam = p;
                        }
                    }
                }

                // A missing min defaults to 1 and a missing max to min, so a bucket without
                // X_count is never variable. Min 0 with max 4 marks X as variable, while min 2
                // with max 2 does not.
                int min = ReadInt(countParam?["min"], 1);
                int max = ReadInt(countParam?["max"], min);
                if (max > min)
                {
                    prefixes.Add(portsName);
                }
            }
        }

        if (root["portGroups"] is JsonArray groups)
        {
            foreach (JsonObject g in groups.OfType<JsonObject>())
            {
                string mult = g["multiplicity"]?.GetValue<string>() ?? string.Empty;
                if (!string.Equals(mult, "variable", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string? prefix = g["namePrefix"]?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(prefix))
                {
                    prefixes.Add(prefix);
                }
            }
        }

        return prefixes;
    }

    /// <summary>
    /// A value that cannot be read as an int, such as a string, returns the fallback instead of
    /// throwing.
    /// </summary>
    private static int ReadInt(JsonNode? node, int fallback) {
        if (node is null)
        {
            return fallback;
        }

        try
        {
            return node.GetValue<int>();
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Count is settable because SummarizePorts adds one for each port in the group.
    /// </summary>
    private sealed class PortGroupSummary {
        public string Prefix { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public int Count { get; set; }
        public List<string> Categories { get; init; } = [];
    }

    [System.Text.RegularExpressions.GeneratedRegex(
        @"\s\[.+]$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex DefaultNamePortSuffixRegex();
}
