/*
 * Extracts variable port group declarations from Lua source with regular expressions rather than a
 * parser, and returns them in the same JSON shape that a "portGroups" array has, so the port
 * expander can read them.
 */
using System.Text.Json.Nodes;

namespace RenteVo.Warehouse.Rst;

/// <summary>
/// Чтение переменных групп портов (portGroups) из Lua-текста.
/// </summary>
internal static partial class RstPortManifestLua
{
    [System.Text.RegularExpressions.GeneratedRegex(@"namePrefix\s*=\s*""([^""]+)""", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex NamePrefixRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"multiplicity\s*=\s*""([^""]+)""", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex MultiplicityRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"minCount\s*=\s*(\d+)", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex MinCountRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"maxCount\s*=\s*(\d+)", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex MaxCountRegex();

    /// <summary>
    /// Each namePrefix occurrence opens a window of up to 500 characters from its start;
    /// multiplicity, minCount and maxCount are the first matches inside that window, so a field
    /// missing from one entry can be read from the next entry. Returns null for blank input or when
    /// no entry is "variable".
    /// </summary>
    public static JsonArray? TryParseToJsonArray(string? luaText)
    {
        if (string.IsNullOrWhiteSpace(luaText))
            return null;

        var array = new JsonArray();
        foreach (System.Text.RegularExpressions.Match m in NamePrefixRegex().Matches(luaText))
        {
            var start = m.Index;
            var slice = luaText.Substring(start, Math.Min(500, luaText.Length - start));
            var mult = MultiplicityRegex().Match(slice).Groups[1].Value;
            if (!string.Equals(mult, "variable", StringComparison.OrdinalIgnoreCase))
                continue;

            var minM = MinCountRegex().Match(slice);
            var maxM = MaxCountRegex().Match(slice);
            // minCount defaults to 1 and maxCount to min; a digit run too long for int makes
            // int.Parse throw OverflowException.
            var min = minM.Success ? int.Parse(minM.Groups[1].Value) : 1;
            var max = maxM.Success ? int.Parse(maxM.Groups[1].Value) : min;

            array.Add(new JsonObject
            {
                ["namePrefix"] = m.Groups[1].Value,
                ["multiplicity"] = "variable",
                ["minCount"] = min,
                ["maxCount"] = max
            });
        }

        return array.Count > 0 ? array : null;
    }
}
