/*
 * Rewrites the "ports" array of an RST parameter document so that each variable port group becomes
 * numbered instances such as "Inlet_1".."Inlet_N". Group definitions come from the first source
 * that yields any: split "PortsSetup_<prefix>" style-parameter groups, then "portGroups" entries
 * with multiplicity "variable", then Integer params of a single "PortsSetup" group. The split path
 * rebuilds every port from the groups and caller overrides, and writes the clamped count back into
 * each group's count param. The other two paths collapse existing ports into one template per base
 * name, re-expand them to the resolved counts and rebuild the PortsSetup params. The typed
 * overloads reuse the node logic through a JSON round trip.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenteVo.Warehouse.Rst;

/// <summary>
/// Раскрывает динамические порты: каждый порт получает text/flowDirection/systemCategories из PortsSetup_*.
/// </summary>
internal static partial class RstPortExpander
{
    /// <summary>
    /// Count bounds for one variable group read from "portGroups" or from a legacy Integer param;
    /// instances of the group are named NamePrefix_1 through NamePrefix_N.
    /// </summary>
    private sealed class PortGroupManifest
    {
        public string NamePrefix { get; init; } = string.Empty;
        public int MinCount { get; init; } = 1;
        public int MaxCount { get; init; } = 1;
    }

    /// <summary>
    /// Everything needed to generate the instances of one "PortsSetup_&lt;prefix&gt;" group;
    /// CountParam is the live "&lt;prefix&gt;_count" node inside the document, kept so the count
    /// actually used can be written back as its default.
    /// </summary>
    private sealed class SplitPortSetupSpec
    {
        public string Prefix { get; init; } = string.Empty;
        public string Text { get; init; } = string.Empty;
        public string FlowDirection { get; init; } = "Inlet";
        public int MinCount { get; init; } = 1;
        public int MaxCount { get; init; } = 1;
        public int DefaultCount { get; init; } = 1;
        public string DefaultSystemCategory { get; init; } = "OtherElectricalSystem";
        public JsonObject? CountParam { get; init; }
    }

    private const string PortsSetupPrefix = "PortsSetup_";

    /// <summary>
    /// Matches an underscore followed by digits at the very end, so "Inlet_3" strips to "Inlet" and
    /// "Power_In_2" to "Power_In", while "Inlet_A" and "Inlet" do not match.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"_(\d+)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex InstanceSuffixRegex();

    public static bool IsInstancePortName(string name) => InstanceSuffixRegex().IsMatch(name);

    public static string StripInstanceSuffix(string name) => InstanceSuffixRegex().Replace(name, string.Empty);

    /// <summary>
    /// Null or blank input yields the single category "OtherElectricalSystem"; otherwise entries
    /// are trimmed and empty ones dropped, so " A, ,B " gives ["A","B"] and a string of only commas
    /// gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> ParseSystemCategories(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return ["OtherElectricalSystem"];

        return raw.Split(',').Select(s => s.Trim())
                  .Where(s => !string.IsNullOrWhiteSpace(s))
                  .ToArray();
    }

    /// <summary>
    /// True when at least one styleParameters group is named "PortsSetup_" followed by a non-blank
    /// prefix; it builds the full specs to find out.
    /// </summary>
    public static bool HasSplitPortSetupGroups(JsonNode root) =>
        ReadSplitPortSetupManifest(root).Count > 0;

    /// <summary>
    /// Checks the same three sources in the same order as ExpandJson; in the legacy case only an
    /// Integer param whose name has no numeric suffix counts as a controller.
    /// </summary>
    public static bool HasDynamicPortControllers(JsonNode root)
    {
        if (HasSplitPortSetupGroups(root))
            return true;

        if (ReadVariablePortGroups(root).Count > 0)
            return true;

        var paramsArray = FindPortsSetupGroup(root)?["params"] as JsonArray;
        if (paramsArray == null)
            return false;

        return paramsArray.Any(p =>
            p is JsonObject obj
            && string.Equals(GetString(obj, "type"), "Integer", StringComparison.OrdinalIgnoreCase)
            && !IsInstancePortName(GetString(obj, "name") ?? string.Empty));
    }

    /// <summary>
    /// Mutates root in place. countOverrides is keyed by group prefix and used on every path, while
    /// categoryOverrides, textOverrides and effectiveCounts are only used when split groups are
    /// present.
    /// </summary>
    public static void ExpandJson(
        JsonNode root,
        IReadOnlyDictionary<string, int>? countOverrides = null,
        IReadOnlyDictionary<string, string>? categoryOverrides = null,
        IReadOnlyDictionary<string, string>? textOverrides = null,
        IDictionary<string, int>? effectiveCounts = null)
    {
        // Split groups take precedence: when any exist, "portGroups" and the legacy PortsSetup
        // params are not consulted.
        if (HasSplitPortSetupGroups(root))
        {
            SyncPortsFromSplitGroups(root, countOverrides, categoryOverrides, textOverrides, effectiveCounts);
            return;
        }

        var manifest = ReadVariablePortGroups(root);
        if (manifest.Count == 0)
        {
            // The legacy Integer params are read only when no "variable" entry exists in
            // "portGroups".
            manifest = ReadLegacyIntegerManifest(root);
            if (manifest.Count == 0)
                return;
        }

        var variablePrefixes = manifest.Select(g => g.NamePrefix)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Instances are generated only from templates, so a variable group whose prefix matches no
        // existing port produces no ports at all, whatever its count.
        var ports = root["ports"] as JsonArray ?? new JsonArray();
        var templates = BuildTemplatesJson(ports, variablePrefixes);
        var counts = ResolveCountsFromManifest(manifest, countOverrides);
        var expanded = ExpandPortsJson(templates, variablePrefixes, counts);
        root["ports"] = expanded;

        // The rebuilt params hold only "ports_placement" and one String param per fixed port;
        // params of the variable groups, including legacy Integer controllers, are not carried
        // over.
        var group = FindPortsSetupGroup(root);
        if (group != null)
        {
            var existingParams = group["params"] as JsonArray ?? [];
            group["params"] = RebuildPortsSetupParamsJson(existingParams, templates, variablePrefixes);
        }
    }

    /// <summary>
    /// For a group named "PortsSetup_Inlet" the prefix is "Inlet" and the params "Inlet_count" and
    /// "Inlet_systemCategory" are looked up case-insensitively; if a name appears twice, the later
    /// param wins.
    /// </summary>
    private static List<SplitPortSetupSpec> ReadSplitPortSetupManifest(JsonNode root)
    {
        var specs = new List<SplitPortSetupSpec>();
        if (root["styleParameters"] is not JsonArray styleParams)
            return specs;

        var allPorts = root["ports"] as JsonArray ?? [];
        var ports = allPorts.OfType<JsonObject>().ToList();

        foreach (var group in styleParams.OfType<JsonObject>())
        {
            var groupName = GetString(group, "name") ?? string.Empty;
            if (!groupName.StartsWith(PortsSetupPrefix, StringComparison.OrdinalIgnoreCase))
                continue;

            var prefix = groupName[PortsSetupPrefix.Length..];
            if (string.IsNullOrWhiteSpace(prefix))
                continue;

            JsonObject? countParam = null;
            JsonObject? categoryParam = null;
            if (group["params"] is JsonArray groupParams)
            {
                foreach (var param in groupParams.OfType<JsonObject>())
                {
                    var pName = GetString(param, "name") ?? string.Empty;
                    if (string.Equals(pName, prefix + "_count", StringComparison.OrdinalIgnoreCase))
                        countParam = param;
                    else if (string.Equals(pName, prefix + "_systemCategory", StringComparison.OrdinalIgnoreCase))
                        categoryParam = param;
                }
            }

            // Without a count param min, max and default are all 1; with min 2 and no max, max
            // becomes 2; a default of 5 with max 4 is clamped to 4. If min exceeds max, Math.Clamp
            // throws ArgumentException.
            var minCount = ReadInt(countParam?["min"], 1);
            var maxCount = ReadInt(countParam?["max"], minCount);
            var defaultCount = ReadInt(countParam?["default"], minCount);
            defaultCount = Math.Clamp(defaultCount, minCount, maxCount);

            var defaultData = GetDefaultString(categoryParam) ?? "OtherElectricalSystem";
            var text = ResolvePortText(group, prefix, ports);
            // Direction is inferred from the prefix text alone: any prefix containing "Outlet",
            // e.g. "PowerOutlet", is an outlet, every other prefix is an inlet.
            var flowDirection = prefix.Contains("Outlet", StringComparison.OrdinalIgnoreCase)
                ? "Outlet"
                : "Inlet";

            specs.Add(new SplitPortSetupSpec
            {
                Prefix = prefix,
                Text = text,
                FlowDirection = flowDirection,
                MinCount = minCount,
                MaxCount = maxCount,
                DefaultCount = defaultCount,
                DefaultSystemCategory = defaultData,
                CountParam = countParam
            });
        }

        return specs;
    }

    /// <summary>
    /// Replaces the ports array entirely, so any port that belongs to no split group is dropped;
    /// output order follows the order of the groups in styleParameters. An override count of 10
    /// with max 4 produces prefix_1 through prefix_4.
    /// </summary>
    private static void SyncPortsFromSplitGroups(
        JsonNode root,
        IReadOnlyDictionary<string, int>? countOverrides,
        IReadOnlyDictionary<string, string>? categoryOverrides,
        IReadOnlyDictionary<string, string>? textOverrides = null,
        IDictionary<string, int>? effectiveCounts = null)
    {
        var specs = ReadSplitPortSetupManifest(root);
        var expandedPorts = new JsonArray();

        foreach (var spec in specs)
        {
            var count = spec.DefaultCount;
            if (countOverrides != null && countOverrides.TryGetValue(spec.Prefix, out var overrideCount))
                count = overrideCount;

            count = Math.Clamp(count, spec.MinCount, spec.MaxCount);
            // Writing the clamped count back as the default means a later run without overrides
            // reproduces the same number of ports.
            if (spec.CountParam != null)
                spec.CountParam["default"] = count;

            if (effectiveCounts != null)
                effectiveCounts[spec.Prefix] = count;

            var dataString = spec.DefaultSystemCategory;
            if (categoryOverrides != null
                && categoryOverrides.TryGetValue(spec.Prefix, out var overrideData)
                && !string.IsNullOrWhiteSpace(overrideData))
            {
                dataString = overrideData;
            }

            // A batch block holds one port text per line; empty entries from "\r\n" pairs and
            // blank lines are removed by the split, so the k-th non-empty line goes to instance k.
            string[]? resolvedNames = null;
            if (textOverrides != null
                && textOverrides.TryGetValue(spec.Prefix, out var batchBlock)
                && !string.IsNullOrWhiteSpace(batchBlock))
            {
                resolvedNames = batchBlock.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
            }

            for (var i = 1; i <= count; i++)
            {
                var portName = $"{spec.Prefix}_{i}";
                var portText = spec.Text;

                // Text priority per instance: the batch line (trimmed), then a per-port override
                // keyed "prefix_i" (used untrimmed), then the group text; whitespace-only batch
                // lines fall through.
                if (resolvedNames != null && i - 1 < resolvedNames.Length && !string.IsNullOrWhiteSpace(resolvedNames[i - 1]))
                    portText = resolvedNames[i - 1].Trim();
                else if (textOverrides != null
                    && textOverrides.TryGetValue(portName, out var perPort)
                    && !string.IsNullOrWhiteSpace(perPort))
                {
                    portText = perPort;
                }

                expandedPorts.Add(new JsonObject
                {
                    ["name"] = portName,
                    ["text"] = portText,
                    ["flowDirection"] = spec.FlowDirection,
                    ["systemCategories"] = BuildCategoriesJson(dataString)
                });
            }
        }

        root["ports"] = expandedPorts;
    }

    private static JsonArray BuildCategoriesJson(string? rawDataString)
    {
        var arr = new JsonArray();
        foreach (var item in ParseSystemCategories(rawDataString))
            arr.Add(item);
        return arr;
    }

    /// <summary>
    /// Takes the text of the first existing port named the prefix, or the prefix plus a numeric
    /// suffix, or anything starting with "prefix_", provided the text is non-blank; otherwise falls
    /// back to the group's own text, or the bare prefix.
    /// </summary>
    private static string ResolvePortText(JsonObject group, string prefix, List<JsonObject> existingPorts)
    {
        foreach (var port in existingPorts)
        {
            var name = GetString(port, "name") ?? string.Empty;
            var normalized = IsInstancePortName(name) ? StripInstanceSuffix(name) : name;
            if (string.Equals(normalized, prefix, StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(prefix + "_", StringComparison.OrdinalIgnoreCase))
            {
                var text = GetString(port, "text");
                if (!string.IsNullOrWhiteSpace(text))
                    return text;
            }
        }

        var custom = GetString(group, "text") ?? prefix;
        // A group text starting with this literal loses it, so only the remainder becomes the port
        // text.
        const string tail = "Настройка ";
        if (custom.StartsWith(tail, StringComparison.Ordinal))
            return custom[tail.Length..];

        return custom;
    }

    /// <summary>
    /// Keeps only entries with multiplicity "variable" and a non-blank namePrefix; minCount
    /// defaults to 1 and maxCount to the resolved min.
    /// </summary>
    private static List<PortGroupManifest> ReadVariablePortGroups(JsonNode root)
    {
        var groups = new List<PortGroupManifest>();
        if (root["portGroups"] is not JsonArray portGroups)
            return groups;

        foreach (var item in portGroups.OfType<JsonObject>())
        {
            if (!string.Equals(GetString(item, "multiplicity"), "variable", StringComparison.OrdinalIgnoreCase))
                continue;

            var namePrefix = GetString(item, "namePrefix");
            if (string.IsNullOrWhiteSpace(namePrefix))
                continue;

            var min = ReadInt(item["minCount"], 1);
            var max = ReadInt(item["maxCount"], min);
            groups.Add(new PortGroupManifest
            {
                NamePrefix = namePrefix,
                MinCount = min,
                MaxCount = max
            });
        }

        return groups;
    }

    /// <summary>
    /// Each Integer param of the PortsSetup group whose name lacks a numeric suffix becomes a group
    /// named after the param; its "default" value is not read, so counts start from min.
    /// </summary>
    private static List<PortGroupManifest> ReadLegacyIntegerManifest(JsonNode root)
    {
        var groups = new List<PortGroupManifest>();
        var portsSetup = FindPortsSetupGroup(root);
        if (portsSetup?["params"] is not JsonArray paramsArray)
            return groups;

        foreach (var item in paramsArray.OfType<JsonObject>())
        {
            if (!string.Equals(GetString(item, "type"), "Integer", StringComparison.OrdinalIgnoreCase))
                continue;

            var name = GetString(item, "name");
            if (string.IsNullOrWhiteSpace(name) || IsInstancePortName(name))
                continue;

            var min = ReadInt(item["min"], 1);
            var max = ReadInt(item["max"], min);
            groups.Add(new PortGroupManifest { NamePrefix = name, MinCount = min, MaxCount = max });
        }

        return groups;
    }

    private static Dictionary<string, int> ResolveCountsFromManifest(
        List<PortGroupManifest> manifest,
        IReadOnlyDictionary<string, int>? countOverrides)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var group in manifest)
        {
            // Without an override the count is the group minimum, e.g. min 2, max 5 gives 2 ports;
            // an override of 9 is clamped to 5.
            var defaultCount = group.MinCount;
            if (countOverrides != null && countOverrides.TryGetValue(group.NamePrefix, out var overrideCount))
                defaultCount = overrideCount;

            counts[group.NamePrefix] = Math.Clamp(defaultCount, group.MinCount, group.MaxCount);
        }

        return counts;
    }

    /// <summary>
    /// Returns the first styleParameters group named exactly "PortsSetup", ignoring case; split
    /// "PortsSetup_*" groups never match here.
    /// </summary>
    private static JsonObject? FindPortsSetupGroup(JsonNode root)
    {
        if (root["styleParameters"] is not JsonArray styleParams)
            return null;

        foreach (var item in styleParams.OfType<JsonObject>())
        {
            var name = GetString(item, "name");
            if (string.Equals(name, "PortsSetup", StringComparison.OrdinalIgnoreCase))
                return item;
        }

        return null;
    }

    /// <summary>Один шаблон на базовое имя порта (берётся первый встреченный экземпляр).</summary>
    private static Dictionary<string, JsonObject> BuildTemplatesJson(
        JsonArray ports,
        HashSet<string> variablePrefixes)
    {
        // Keys are case-insensitive, and the template's name is rewritten to the base name, so
        // "Inlet_2" under variable prefix "Inlet" yields template "Inlet"; a port without a name
        // is keyed by the empty string.
        var templates = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);

        foreach (var port in ports.OfType<JsonObject>())
        {
            var name = GetString(port, "name") ?? string.Empty;
            var templateName = ResolveTemplateBaseName(name, variablePrefixes);

            if (templates.ContainsKey(templateName))
                continue;

            templates[templateName] = new JsonObject
            {
                ["name"] = templateName,
                ["text"] = GetString(port, "text"),
                ["flowDirection"] = GetString(port, "flowDirection"),
                ["systemCategories"] = port["systemCategories"]?.DeepClone()
            };
        }

        return templates;
    }

    /// <summary>
    /// A numeric suffix is stripped only when the remainder is a variable prefix, so "Cable_2"
    /// stays "Cable_2" unless "Cable" is variable.
    /// </summary>
    private static string ResolveTemplateBaseName(string portName, HashSet<string> variablePrefixes)
    {
        if (variablePrefixes.Contains(portName))
            return portName;

        if (IsInstancePortName(portName))
        {
            var stripped = StripInstanceSuffix(portName);
            if (variablePrefixes.Contains(stripped))
                return stripped;
        }

        return portName;
    }

    /// <summary>
    /// Integer nodes are read directly; when that throws, a string node such as "3" is parsed to 3,
    /// and any other kind, such as 3.5 or an object, gives the fallback.
    /// </summary>
    private static int ReadInt(JsonNode? node, int fallback)
    {
        if (node == null)
            return fallback;

        try
        {
            return node.GetValue<int>();
        }
        catch
        {
            return node.GetValueKind() == JsonValueKind.String && int.TryParse(node.GetValue<string>(), out var parsed)
                ? parsed
                : fallback;
        }
    }

    /// <summary>
    /// A string default is returned as is and any other kind through ToString, so a number 5
    /// becomes "5"; a missing param or default gives null.
    /// </summary>
    private static string? GetDefaultString(JsonObject? param)
    {
        if (param?["default"] == null)
            return null;

        var node = param["default"];
        if (node!.GetValueKind() == JsonValueKind.String)
            return node.GetValue<string>();

        return node.ToString();
    }

    /// <summary>
    /// A variable template emits count copies named base_1 through base_N, each with its own clone
    /// of the categories, and none when the count is 0; a fixed template is emitted once under its
    /// own name.
    /// </summary>
    private static JsonArray ExpandPortsJson(
        Dictionary<string, JsonObject> templates,
        HashSet<string> variablePrefixes,
        Dictionary<string, int> counts)
    {
        var ports = new JsonArray();

        foreach (var (baseName, template) in templates)
        {
            if (variablePrefixes.Contains(baseName))
            {
                var count = counts[baseName];
                for (var i = 1; i <= count; i++)
                {
                    ports.Add(new JsonObject
                    {
                        ["name"] = $"{baseName}_{i}",
                        ["text"] = GetString(template, "text"),
                        ["flowDirection"] = GetString(template, "flowDirection"),
                        ["systemCategories"] = template["systemCategories"]?.DeepClone()
                    });
                }
            }
            else
            {
                ports.Add(new JsonObject
                {
                    ["name"] = GetString(template, "name"),
                    ["text"] = GetString(template, "text"),
                    ["flowDirection"] = GetString(template, "flowDirection"),
                    ["systemCategories"] = template["systemCategories"]?.DeepClone()
                });
            }
        }

        return ports;
    }

    /// <summary>
    /// "ports_placement" is copied first, then each fixed port gets a String param labelled with
    /// the literal prefix plus the port text (or its name) and a single-space default.
    /// </summary>
    private static JsonArray RebuildPortsSetupParamsJson(
        JsonArray existingParams,
        Dictionary<string, JsonObject> templates,
        HashSet<string> variablePrefixes)
    {
        var result = new JsonArray();

        var placement = existingParams.OfType<JsonObject>()
            .FirstOrDefault(p => string.Equals(GetString(p, "name"), "ports_placement", StringComparison.OrdinalIgnoreCase));
        if (placement != null)
            result.Add(placement.DeepClone());

        foreach (var (baseName, template) in templates)
        {
            if (variablePrefixes.Contains(baseName))
                continue;

            var label = GetString(template, "text") ?? baseName;
            result.Add(new JsonObject
            {
                ["name"] = baseName,
                ["text"] = "Порт: " + label,
                ["type"] = "String",
                ["default"] = " "
            });
        }

        return result;
    }

    /// <summary>
    /// Null when the object or key is missing; a value that is not a JSON string makes
    /// GetValue&lt;string&gt; throw InvalidOperationException.
    /// </summary>
    private static string? GetString(JsonObject? obj, string key) =>
        obj?[key]?.GetValue<string>();

    /// <summary>
    /// Typed variant of the node check: any group whose name starts with "PortsSetup_" counts, even
    /// with an empty prefix, no namePrefix is required, and the "PortsSetup" name match is
    /// case-sensitive.
    /// </summary>
    public static bool HasDynamicPortControllers(RstParametersJson parsed)
    {
        var hasSplitSetup = parsed.StyleParameters.Any(g =>
            g.Name.StartsWith(PortsSetupPrefix, StringComparison.OrdinalIgnoreCase));

        if (hasSplitSetup)
            return true;

        var hasManifest = parsed.PortGroups.Any(g =>
            string.Equals(g.Multiplicity, "variable", StringComparison.OrdinalIgnoreCase));

        if (hasManifest)
            return true;

        var ps = parsed.StyleParameters.FirstOrDefault(g => g.Name == "PortsSetup");
        if (ps == null)
            return false;

        return ps.Params.Any(p =>
            p.Type.Equals("Integer", StringComparison.OrdinalIgnoreCase)
            && !IsInstancePortName(p.Name));
    }

    /// <summary>
    /// Serializes the typed object, runs ExpandJson on the node tree and deserializes the result;
    /// the effective counts are not returned by this overload.
    /// </summary>
    public static RstParametersJson Expand(
        RstParametersJson parsed,
        IReadOnlyDictionary<string, int>? countOverrides = null,
        IReadOnlyDictionary<string, string>? categoryOverrides = null,
        IReadOnlyDictionary<string, string>? textOverrides = null)
    {
        var node = JsonNode.Parse(JsonSerializer.Serialize(parsed))!;
        ExpandJson(node, countOverrides, categoryOverrides, textOverrides);
        return JsonSerializer.Deserialize<RstParametersJson>(node.ToJsonString())!;
    }
}
