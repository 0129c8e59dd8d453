/*
 * Holds the chosen preset and its scope, and turns a CalculateRequest into a normalized
 * SimpleFlatographySettings. FromCalculateRequest passes nearly every field through a small
 * normalizer that trims text, drops blanks, removes duplicates without regard to case, clamps a
 * number or maps an unknown value to a fixed fallback. CloneSettings reuses that same path by
 * turning settings back into a request and mapping them forward again, so a clone comes out
 * normalized. The export column order and the enabled map are both built from the same raw order,
 * property ids and removed base columns, so the two agree on which columns exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace RenteVo.TepManager;

/// <summary>
/// Serializable record of the preset picked in a session; its two properties are written to JSON
/// under the names held by SelectedPresetIdKey and PresetScopeKey.
/// </summary>
internal sealed class SimpleFlatographySession
{
    /// <summary>
    /// Key strings for reading and writing session or settings data; the first two match the
    /// JsonProperty names used on the properties below.
    /// </summary>
    public const string SelectedPresetIdKey = "selectedPresetId";
    public const string PresetScopeKey = "presetScope";
    public const string ConfigRevisionKey = "configRevision";
    public const string ActivePropertyDefinitionsKey = "_activePropertyDefinitions";
    public const string LegacyFilterPropertyIdKey = "FilterPropertyId";

    [JsonProperty("selectedPresetId")]
    public string? SelectedPresetId { get; set; }

    /// <summary>
    /// Starts as "local", the same value NormalizeScope returns for anything it does not recognize.
    /// </summary>
    [JsonProperty("presetScope")]
    public string PresetScope { get; set; } = "local";

    /// <summary>
    /// Compares without regard to case and returns the canonical lowercase spelling, so "ORG"
    /// becomes "org"; null, empty or any other text falls back to "local".
    /// </summary>
    public static string NormalizeScope(string? scope)
    {
        if (string.Equals(scope, "personal", StringComparison.OrdinalIgnoreCase))
            return "personal";
        if (string.Equals(scope, "org", StringComparison.OrdinalIgnoreCase))
            return "org";
        if (string.Equals(scope, "community", StringComparison.OrdinalIgnoreCase))
            return "community";
        return "local";
    }
}

/// <summary>
/// Maps requests to settings and normalizes every collection and choice field on the way, so code
/// reading a settings object can rely on trimmed, deduplicated and range-checked values.
/// </summary>
internal static class SimpleFlatographySettingsMapper
{
    internal static SimpleFlatographySettings FromCalculateRequest(CalculateRequest? request)
    {
        // A missing request yields a fresh settings object with ApplyMissingDefaults applied,
        // instead of a mapping from empty input.
        if (request == null)
        {
            var defaults = new SimpleFlatographySettings();
            SimpleFlatographySettings.ApplyMissingDefaults(defaults);
            return defaults;
        }

        // The delimiter and separator are worked out before the initializer because the
        // compatibility check may replace the delimiter through its ref parameter.
        var csvDelimiter = NormalizeCsvDelimiter(request.ExportCsvDelimiter);
        var decimalSeparator = NormalizeDecimalSeparator(request.ExportDecimalSeparator);
        EnsureDecimalCsvDelimiterCompatible(decimalSeparator, ref csvDelimiter);

        // GroupByFilterValue is forced to false whenever the filter mode normalizes to
        // groupByValue; for example FilterMode "GROUPBYVALUE" with GroupByFilterValue true gives
        // false. The column order and enabled map are given the raw request lists and normalize
        // them on their own.
        return new SimpleFlatographySettings
        {
            FilterPropertyId = request.FilterPropertyId,
            FilterValue = request.FilterValue,
            FilterMode = NormalizeFilterMode(request.FilterMode),
            FilterMatch = NormalizeFilterMatch(request.FilterMatch),
            SkipRoomsWithoutFilterValue = request.SkipRoomsWithoutFilterValue,
            GroupByFilterValue = request.GroupByFilterValue
                && !string.Equals(NormalizeFilterMode(request.FilterMode), "groupByValue", StringComparison.OrdinalIgnoreCase),
            GroupPropertyId = request.GroupPropertyId,
            GroupPathPropertyId = request.GroupPathPropertyId,
            SectionPropertyId = request.SectionPropertyId,
            FloorNumberPropertyId = request.FloorNumberPropertyId,
            ReadLivingAreaPropertyId = request.ReadLivingAreaPropertyId,
            ReadFullAreaPropertyId = request.ReadFullAreaPropertyId,
            ReadTotalAreaPropertyId = request.ReadTotalAreaPropertyId,
            ReadSummerAreaPropertyId = request.ReadSummerAreaPropertyId,
            ReadSummerAreaWithCoeffPropertyId = request.ReadSummerAreaWithCoeffPropertyId,
            WriteLivingAreaPropertyId = request.WriteLivingAreaPropertyId,
            WriteFullAreaPropertyId = request.WriteFullAreaPropertyId,
            WriteTotalAreaPropertyId = request.WriteTotalAreaPropertyId,
            WriteSummerAreaPropertyId = request.WriteSummerAreaPropertyId,
            WriteSummerAreaWithCoeffPropertyId = request.WriteSummerAreaWithCoeffPropertyId,
            WriteLevelLivingAreaPropertyId = request.WriteLevelLivingAreaPropertyId,
            WriteLevelFullAreaPropertyId = request.WriteLevelFullAreaPropertyId,
            WriteLevelTotalAreaPropertyId = request.WriteLevelTotalAreaPropertyId,
            UseSelectedOnly = request.UseSelectedOnly,
            SummerRoomNameTokens = NormalizeSummerRoomNameTokens(request.SummerRoomNameTokens),
            WriteRoomUsagePropertyId = request.WriteRoomUsagePropertyId,
            WriteApartmentTypePropertyId = request.WriteApartmentTypePropertyId,
            ResidentialRoomNameTokens = NormalizeNameTokens(request.ResidentialRoomNameTokens),
            NonResidentialRoomNameTokens = NormalizeNameTokens(request.NonResidentialRoomNameTokens),
            ResidentialUsageLabel = request.ResidentialUsageLabel,
            NonResidentialUsageLabel = request.NonResidentialUsageLabel,
            ApartmentTypeEnumValues = NormalizeApartmentTypeEnumValues(request.ApartmentTypeEnumValues),
            ApartmentTypeAutoExtendEnumeration = request.ApartmentTypeAutoExtendEnumeration,
            ApartmentTypeStudioMaxTotalAreaM2 = request.ApartmentTypeStudioMaxTotalAreaM2,
            ApartmentTypeStudioMaxResidentialRooms = request.ApartmentTypeStudioMaxResidentialRooms,
            ApartmentTypeOverflowFallback = request.ApartmentTypeOverflowFallback,
            AutoWriteLevelTotalsEnabled = request.AutoWriteLevelTotalsEnabled,
            CubeObjectType = string.IsNullOrWhiteSpace(request.CubeObjectType) ? string.Empty : request.CubeObjectType.Trim(),
            CubeStyleName = request.CubeStyleName ?? string.Empty,
            ExportPropertyIds = NormalizePropertyIds(request.ExportPropertyIds),
            ExportCsvDelimiter = csvDelimiter,
            ExportDecimalSeparator = decimalSeparator,
            ExportDecimalPlaces = NormalizeDecimalPlaces(request.ExportDecimalPlaces),
            ExportColumnNames = NormalizeExportColumnNames(request.ExportColumnNames),
            ExportRemovedBaseColumns = NormalizeStringList(request.ExportRemovedBaseColumns),
            ExportColumnOrder = NormalizeExportColumnOrder(
                request.ExportColumnOrder,
                request.ExportPropertyIds,
                request.ExportRemovedBaseColumns),
            ExportColumnEnabled = NormalizeExportColumnEnabled(
                request.ExportColumnEnabled,
                request.ExportColumnOrder,
                request.ExportPropertyIds,
                request.ExportRemovedBaseColumns),
            ExportColumnAggregation = NormalizeExportColumnAggregation(request.ExportColumnAggregation),
            SkipRoomsWithoutGroupNumber = request.SkipRoomsWithoutGroupNumber,
            ExportFileNamePartOrder = NormalizeExportFileNamePartOrder(request.ExportFileNamePartOrder),
        };
    }

    /// <summary>
    /// A null source gives a plain new settings object; unlike the null branch of
    /// FromCalculateRequest, ApplyMissingDefaults is not called on it.
    /// </summary>
    internal static SimpleFlatographySettings CloneSettings(SimpleFlatographySettings source)
    {
        if (source == null)
            return new SimpleFlatographySettings();

        // Round-tripping through a request runs every normalizer again; the normalizers shown here
        // build new lists and dictionaries, so those collections in the clone are separate
        // instances from the source's.
        var clone = FromCalculateRequest(ToCalculateRequest(source));
        // ConfigRevision is not one of the request fields copied by ToCalculateRequest, so the
        // round trip would lose it without this assignment.
        clone.ConfigRevision = source.ConfigRevision;
        return clone;
    }

    /// <summary>
    /// A field-by-field copy with no normalizing, apart from GroupByFilterValue, which gets the
    /// same groupByValue guard as in FromCalculateRequest.
    /// </summary>
    private static CalculateRequest ToCalculateRequest(SimpleFlatographySettings settings)
    {
        return new CalculateRequest
        {
            FilterPropertyId = settings.FilterPropertyId,
            FilterValue = settings.FilterValue,
            FilterMode = settings.FilterMode,
            FilterMatch = settings.FilterMatch,
            SkipRoomsWithoutFilterValue = settings.SkipRoomsWithoutFilterValue,
            GroupByFilterValue = settings.GroupByFilterValue
                && !string.Equals(NormalizeFilterMode(settings.FilterMode), "groupByValue", StringComparison.OrdinalIgnoreCase),
            GroupPropertyId = settings.GroupPropertyId,
            GroupPathPropertyId = settings.GroupPathPropertyId,
            SectionPropertyId = settings.SectionPropertyId,
            FloorNumberPropertyId = settings.FloorNumberPropertyId,
            ReadLivingAreaPropertyId = settings.ReadLivingAreaPropertyId,
            ReadFullAreaPropertyId = settings.ReadFullAreaPropertyId,
            ReadTotalAreaPropertyId = settings.ReadTotalAreaPropertyId,
            ReadSummerAreaPropertyId = settings.ReadSummerAreaPropertyId,
            ReadSummerAreaWithCoeffPropertyId = settings.ReadSummerAreaWithCoeffPropertyId,
            WriteLivingAreaPropertyId = settings.WriteLivingAreaPropertyId,
            WriteFullAreaPropertyId = settings.WriteFullAreaPropertyId,
            WriteTotalAreaPropertyId = settings.WriteTotalAreaPropertyId,
            WriteSummerAreaPropertyId = settings.WriteSummerAreaPropertyId,
            WriteSummerAreaWithCoeffPropertyId = settings.WriteSummerAreaWithCoeffPropertyId,
            WriteLevelLivingAreaPropertyId = settings.WriteLevelLivingAreaPropertyId,
            WriteLevelFullAreaPropertyId = settings.WriteLevelFullAreaPropertyId,
            WriteLevelTotalAreaPropertyId = settings.WriteLevelTotalAreaPropertyId,
            UseSelectedOnly = settings.UseSelectedOnly,
            SummerRoomNameTokens = settings.SummerRoomNameTokens,
            WriteRoomUsagePropertyId = settings.WriteRoomUsagePropertyId,
            WriteApartmentTypePropertyId = settings.WriteApartmentTypePropertyId,
            ResidentialRoomNameTokens = settings.ResidentialRoomNameTokens,
            NonResidentialRoomNameTokens = settings.NonResidentialRoomNameTokens,
            ResidentialUsageLabel = settings.ResidentialUsageLabel,
            NonResidentialUsageLabel = settings.NonResidentialUsageLabel,
            ApartmentTypeEnumValues = settings.ApartmentTypeEnumValues,
            ApartmentTypeAutoExtendEnumeration = settings.ApartmentTypeAutoExtendEnumeration,
            ApartmentTypeStudioMaxTotalAreaM2 = settings.ApartmentTypeStudioMaxTotalAreaM2,
            ApartmentTypeStudioMaxResidentialRooms = settings.ApartmentTypeStudioMaxResidentialRooms,
            ApartmentTypeOverflowFallback = settings.ApartmentTypeOverflowFallback,
            AutoWriteLevelTotalsEnabled = settings.AutoWriteLevelTotalsEnabled,
            CubeObjectType = settings.CubeObjectType,
            CubeStyleName = settings.CubeStyleName,
            ExportPropertyIds = settings.ExportPropertyIds,
            ExportCsvDelimiter = settings.ExportCsvDelimiter,
            ExportDecimalSeparator = settings.ExportDecimalSeparator,
            ExportDecimalPlaces = settings.ExportDecimalPlaces,
            ExportColumnNames = settings.ExportColumnNames,
            ExportColumnOrder = settings.ExportColumnOrder,
            ExportColumnEnabled = settings.ExportColumnEnabled,
            ExportColumnAggregation = settings.ExportColumnAggregation,
            ExportRemovedBaseColumns = settings.ExportRemovedBaseColumns,
            SkipRoomsWithoutGroupNumber = settings.SkipRoomsWithoutGroupNumber,
            ExportFileNamePartOrder = settings.ExportFileNamePartOrder,
        };
    }

    /// <summary>
    /// Only "templateProject", in any case, is kept; null and every other value become
    /// "projectTemplate".
    /// </summary>
    private static string NormalizeExportFileNamePartOrder(string? order)
    {
        if (string.Equals(order, "templateProject", StringComparison.OrdinalIgnoreCase))
            return "templateProject";
        return "projectTemplate";
    }

    /// <summary>
    /// Export property ids follow the same rules as the shared field-id helper.
    /// </summary>
    private static List<string> NormalizePropertyIds(IEnumerable<string>? propertyIds)
    {
        return SimpleFlatographyFieldAccess.NormalizeFieldIds(propertyIds);
    }

    /// <summary>
    /// Trims each token, skips blanks and keeps the first spelling of case-insensitive duplicates
    /// with its case intact; for example [" Loggia", "loggia", " "] gives ["Loggia"].
    /// </summary>
    internal static List<string> NormalizeSummerRoomNameTokens(IEnumerable<string>? tokens)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var token in tokens ?? Enumerable.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(token))
                continue;
            var normalized = token.Trim();
            if (seen.Add(normalized))
                result.Add(normalized);
        }
        // The three built-in tokens are used when the input is null, empty or holds only blanks.
        if (result.Count == 0)
            result.AddRange(new[] { "балкон", "лоджия", "терраса" });
        return result;
    }

    /// <summary>
    /// Unlike the summer tokens, these are also lowercased with the invariant culture and get no
    /// default list, so empty input stays empty; [" Kitchen ", "KITCHEN"] gives ["kitchen"].
    /// </summary>
    internal static List<string> NormalizeNameTokens(IEnumerable<string>? tokens)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var token in tokens ?? Enumerable.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(token))
                continue;
            var normalized = token.Trim().ToLowerInvariant();
            if (seen.Add(normalized))
                result.Add(normalized);
        }
        return result;
    }

    /// <summary>
    /// Same trimming and deduplication as the summer tokens with the original case kept; if nothing
    /// usable remains, the five built-in values are used in their listed order.
    /// </summary>
    internal static List<string> NormalizeApartmentTypeEnumValues(IEnumerable<string>? values)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in values ?? Enumerable.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(value))
                continue;
            var normalized = value.Trim();
            if (seen.Add(normalized))
                result.Add(normalized);
        }
        if (result.Count == 0)
            result.AddRange(new[] { "-", "Ст", "1", "2", "3" });
        return result;
    }

    /// <summary>
    /// Null items are skipped through the null-conditional trim; a null or empty input returns a
    /// new empty list.
    /// </summary>
    private static List<string> NormalizeStringList(List<string>? values)
    {
        if (values == null || values.Count == 0)
            return new List<string>();
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in values)
        {
            var normalized = item?.Trim();
            if (string.IsNullOrEmpty(normalized))
                continue;
            if (seen.Add(normalized))
                result.Add(normalized);
        }
        return result;
    }

    private static string NormalizeCsvDelimiter(string? delimiter)
    {
        // Only null or empty is checked here, because IsNullOrWhiteSpace treats a real tab as
        // whitespace, which would send a lone tab to a comma rather than to the tab branch.
        if (string.IsNullOrEmpty(delimiter))
            return ",";

        // A real tab character, the two-character escape backslash-t and the word "tab" in any
        // case all become a tab.
        if (delimiter is "\t" or "\\t" || string.Equals(delimiter, "tab", StringComparison.OrdinalIgnoreCase))
            return "\t";
        // Semicolon and pipe pass through; any other value, such as ":" or a space, falls back to
        // a comma.
        if (delimiter is ";" or "|")
            return delimiter;
        return ",";
    }

    /// <summary>
    /// Only an exact "." selects a dot; null, " . " and anything else give a comma.
    /// </summary>
    private static string NormalizeDecimalSeparator(string? separator)
    {
        return separator == "." ? "." : ",";
    }

    /// <summary>
    /// Clamps to the range 0 to 6, so -2 becomes 0 and 9 becomes 6.
    /// </summary>
    private static int NormalizeDecimalPlaces(int places)
    {
        if (places < 0)
            return 0;
        return places > 6 ? 6 : places;
    }

    /// <summary>
    /// With the values the normalizers above can return, the only clash is a comma used for both
    /// roles, and that turns the delimiter into a tab so decimal numbers do not split CSV fields.
    /// </summary>
    private static void EnsureDecimalCsvDelimiterCompatible(string decimalSeparator, ref string csvDelimiter)
    {
        if (!string.Equals(decimalSeparator, csvDelimiter, StringComparison.Ordinal))
            return;
        csvDelimiter = decimalSeparator == "," ? "\t" : ",";
    }

    /// <summary>
    /// Keys and values are trimmed, a null value becomes empty, and a later key that differs only
    /// in case overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, string> NormalizeExportColumnNames(Dictionary<string, string>? names)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (names != null)
        {
            foreach (var pair in names)
            {
                if (string.IsNullOrWhiteSpace(pair.Key))
                    continue;
                result[pair.Key.Trim()] = pair.Value?.Trim() ?? string.Empty;
            }
        }
        foreach (var pair in SimpleFlatographySettings.DefaultExportColumnNames())
        {
            // Default names fill any missing or blank entry, so a default column always ends up
            // with a non-empty header, while entries for other keys keep whatever the caller gave.
            if (!result.ContainsKey(pair.Key) || string.IsNullOrWhiteSpace(result[pair.Key]))
                result[pair.Key] = pair.Value;
        }
        return result;
    }

    /// <summary>
    /// Builds the allowed key set from the default columns minus the removed ones, plus the export
    /// property ids. Requested keys come first, with unknown and repeated keys dropped; then the
    /// remaining defaults in the order DefaultExportColumnNames yields them; then the remaining
    /// export ids. With defaults [A, B, C], removed [B], export ids [p1] and order [p1, C, X], the
    /// result is [p1, C, A].
    /// </summary>
    private static List<string> NormalizeExportColumnOrder(
        IEnumerable<string>? order,
        IEnumerable<string>? exportPropertyIds,
        IEnumerable<string>? removedBaseColumns = null)
    {
        var defaults = SimpleFlatographySettings.DefaultExportColumnNames().Keys.ToList();
        var exportIds = NormalizePropertyIds(exportPropertyIds);
        // Removal is applied only to default keys, so a removed name that is also an export
        // property id still enters through exportIds.
        var removed = new HashSet<string>(
            (removedBaseColumns ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim()),
            StringComparer.OrdinalIgnoreCase);
        var allKeys = new HashSet<string>(
            defaults.Where(k => !removed.Contains(k)).Concat(exportIds),
            StringComparer.OrdinalIgnoreCase);

        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (order != null)
        {
            foreach (var key in order)
            {
                if (string.IsNullOrWhiteSpace(key))
                    continue;
                var normalized = key.Trim();
                if (!allKeys.Contains(normalized) || !seen.Add(normalized))
                    continue;
                result.Add(normalized);
            }
        }
        foreach (var key in defaults)
        {
            if (removed.Contains(key))
                continue;
            if (seen.Add(key))
                result.Add(key);
        }
        foreach (var id in exportIds)
        {
            if (seen.Add(id))
                result.Add(id);
        }
        return result;
    }

    /// <summary>
    /// Explicit entries are kept even for keys that are not in the column order; every key in the
    /// normalized order that lacks an entry gets IsExportColumnEnabledByDefault.
    /// </summary>
    private static Dictionary<string, bool> NormalizeExportColumnEnabled(
        Dictionary<string, bool>? enabled,
        IEnumerable<string>? order,
        IEnumerable<string>? exportPropertyIds,
        IEnumerable<string>? removedBaseColumns = null)
    {
        var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        if (enabled != null)
        {
            foreach (var pair in enabled)
            {
                if (string.IsNullOrWhiteSpace(pair.Key))
                    continue;
                result[pair.Key.Trim()] = pair.Value;
            }
        }
        // The order is recomputed from the same raw inputs that FromCalculateRequest passes to
        // NormalizeExportColumnOrder, so this map covers exactly the columns in ExportColumnOrder.
        foreach (var key in NormalizeExportColumnOrder(order, exportPropertyIds, removedBaseColumns))
        {
            if (!result.ContainsKey(key))
                result[key] = SimpleFlatographySettings.IsExportColumnEnabledByDefault(key);
        }
        return result;
    }

    /// <summary>
    /// A null map gives an empty one with no defaults added; each kept key maps to "sum" only when
    /// its value is "sum" in any case, and to "list" otherwise, including null.
    /// </summary>
    private static Dictionary<string, string> NormalizeExportColumnAggregation(Dictionary<string, string>? aggregation)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (aggregation == null)
            return result;
        foreach (var pair in aggregation)
        {
            if (string.IsNullOrWhiteSpace(pair.Key))
                continue;
            result[pair.Key.Trim()] = string.Equals(pair.Value, "sum", StringComparison.OrdinalIgnoreCase) ? "sum" : "list";
        }
        return result;
    }

    /// <summary>
    /// Only "groupByValue", in any case, selects grouping; null and every other value give
    /// "filter".
    /// </summary>
    internal static string NormalizeFilterMode(string? mode)
    {
        return string.Equals(mode, "groupByValue", StringComparison.OrdinalIgnoreCase)
            ? "groupByValue"
            : "filter";
    }

    /// <summary>
    /// Returns the canonical spelling of contains, startsWith or endsWith; null and anything else
    /// give "equals".
    /// </summary>
    internal static string NormalizeFilterMatch(string? match)
    {
        if (string.Equals(match, "contains", StringComparison.OrdinalIgnoreCase))
            return "contains";
        if (string.Equals(match, "startsWith", StringComparison.OrdinalIgnoreCase))
            return "startsWith";
        if (string.Equals(match, "endsWith", StringComparison.OrdinalIgnoreCase))
            return "endsWith";
        return "equals";
    }
}
