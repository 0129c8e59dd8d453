/*
 * Helpers for the flatography handler that read and write Renga element properties addressed by
 * GUID-string ids, resolve the active preset and settings from the saved session, normalize export
 * and CSV options, and match rooms against the configured filter and group them. Apartment-type
 * writes go through EnsureEnumerationContainsLabel, which can append a label to an enumeration
 * property, invalidate the cached label list and toast the user once per property and label.
 * ResolveActivePattern reads the session through _settingsStorage and _presetProvider and caches
 * its result in _activePatternMemo only while _planRequestMemoActive is set. The filter helpers
 * feed TryResolveFilterRoomGrouping, which decides whether a room is kept and which group it falls
 * into.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Velveren.Common;
using Velveren.Import.Renga;
using Helper = Velveren.Import.Renga.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Polygon = System.Collections.Generic.List<((double x, double y) p1, (double x, double y) p2)>;

namespace RenteVo.TepManager
{
    internal partial class SimpleFlatographyHandler : TepManagerHandlerBase, ITepMessageHandler
    {
        /// <summary>
        /// Returns true when the enumeration already holds the label or the label could be appended
        /// to it. Existing labels are compared trimmed and case-insensitively, so " Studio" counts
        /// as present when "studio" exists. Without autoExtend, or when propertyId is not a GUID, a
        /// missing label yields false.
        /// </summary>
        private bool EnsureEnumerationContainsLabel(Renga.IProject project, string propertyId, string label, bool autoExtend)
        {
            if (project == null || string.IsNullOrWhiteSpace(propertyId) || string.IsNullOrWhiteSpace(label))
            {
                return false;
            }

            var trimmed = label.Trim();
            var labels = FetchEnumerationLabels(project, propertyId);
            if (labels.Any(l => string.Equals(l?.Trim(), trimmed, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            if (!autoExtend)
            {
                return false;
            }

            if (!Guid.TryParse(propertyId, out _))
            {
                return false;
            }

            try
            {
                var manager = project.PropertyManager;
                // The description is dynamic, so the later SetEnumerationItems call is bound at
                // runtime rather than checked at compile time.
                dynamic? definition = null;
                try
                {
                    // The lookup is tried by Guid first and then by the raw string id. Exceptions
                    // from either attempt are swallowed so that the other attempt still runs.
                    definition = manager?.GetPropertyDescription2(Guid.Parse(propertyId));
                }
                catch
                {
                    // try by-string fallback below
                }
                if (definition == null)
                {
                    try
                    {
                        definition = manager?.GetPropertyDescription2S(propertyId);
                    }
                    catch
                    {
                        // ignore
                    }
                }
                if (definition == null)
                {
                    return false;
                }
                // The new label is appended after the existing labels, so the indexes of items
                // already in the enumeration do not move.
                var updated = new List<string>(labels) { trimmed };

                definition.SetEnumerationItems(updated.ToArray());

                // The cache is cleared so that the next FetchEnumerationLabels call, such as the
                // index lookup in TryWriteApartmentTypeValue, sees the extended list.
                InvalidateEnumerationCache(propertyId);

                // The toast is deduplicated per property and label pair for as long as
                // _enumExtendNotified keeps its entries. The lock guards the shared set.
                var key = propertyId + "::" + trimmed;
                lock (_enumExtendNotified)
                {
                    if (_enumExtendNotified.Add(key))
                    {
                        this.TepManagerWeb.SendMessageToast("Менеджер ТЭП", "gray-100", new List<string> { "В перечисление свойства добавлено значение: " + trimmed }, autoClose: true);
                    }
                }
                return true;
            }
            catch (Exception exc)
            {
                // Any failure during extension is logged and reported as false, which sends the
                // caller to its fallback label or makes it give up.
                _logger.Debug(exc, "SimpleFlatography: EnsureEnumerationContainsLabel failed for {PropertyId}, label={Label}", propertyId, label);
                return false;
            }
        }

        /// <summary>
        /// Writes only to properties of string type. A missing, non-GUID or absent property, a
        /// blank value, another type, or an exception thrown by the setter all give false.
        /// </summary>
        private static bool TryWriteStringValue(Renga.IPropertyContainer container, string propertyId, string value)
        {
            if (string.IsNullOrWhiteSpace(propertyId) || string.IsNullOrWhiteSpace(value)) return false;
            if (!Guid.TryParse(propertyId, out var propId) || !container.Contains(propId)) return false;
            var property = container.GetS(propertyId);
            if (property == null) return false;
            try
            {
                if (property.Type == Renga.PropertyType.PropertyType_String)
                {
                    property.SetStringValue(value);
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Writes the trimmed label into a string property directly. For an enumeration property it
        /// first makes sure the label exists, optionally extending the enumeration, and falls back
        /// to request.ApartmentTypeOverflowFallback when it cannot. The value is then set by label,
        /// and by index only if that fails.
        /// </summary>
        private bool TryWriteApartmentTypeValue(Renga.IProject project, Renga.IPropertyContainer container, string propertyId, string label, SimpleFlatographyRequestBase request)
        {
            if (container == null || string.IsNullOrWhiteSpace(propertyId) || string.IsNullOrWhiteSpace(label)) return false;
            if (!Guid.TryParse(propertyId, out var propId) || !container.Contains(propId)) return false;
            var property = container.GetS(propertyId);
            if (property == null) return false;

            var classified = label.Trim();
            try
            {
                if (property.Type == Renga.PropertyType.PropertyType_String)
                {
                    property.SetStringValue(classified);
                    return true;
                }
                if (property.Type == Renga.PropertyType.PropertyType_Enumeration)
                {
                    // If the label cannot be placed, a non-blank overflow fallback replaces it and
                    // must pass the same check. With no fallback configured the write is
                    // abandoned.
                    if (!EnsureEnumerationContainsLabel(project, propertyId, classified, request.ApartmentTypeAutoExtendEnumeration))
                    {
                        if (!string.IsNullOrWhiteSpace(request.ApartmentTypeOverflowFallback))
                        {
                            classified = request.ApartmentTypeOverflowFallback.Trim();
                        }
                        else
                        {
                            return false;
                        }
                        if (!EnsureEnumerationContainsLabel(project, propertyId, classified, request.ApartmentTypeAutoExtendEnumeration))
                        {
                            return false;
                        }
                    }

                    // The labels are fetched again after any extension so that the index reflects
                    // the current enumeration. If the label is still not found, its position in
                    // the request's configured value list is used instead.
                    var labels = FetchEnumerationLabels(project, propertyId);
                    var idx = labels.FindIndex(l => string.Equals(l?.Trim(), classified, StringComparison.OrdinalIgnoreCase));
                    if (idx < 0)
                    {
                        idx = NormalizeApartmentTypeEnumValues(request.ApartmentTypeEnumValues)
                            .FindIndex(l => string.Equals(l, classified, StringComparison.OrdinalIgnoreCase));
                    }

                    // Запись идёт через SetEnumerationValue(label); индекс оставляем только как последний резерв.
                    try
                    {
                        property.SetEnumerationValue(classified);
                        _logger.Debug("SFG write apt-type: SetEnumerationValue('{Label}') on property {PropertyId}", classified, propertyId);
                        return true;
                    }
                    catch (Exception setByLabelExc)
                    {
                        _logger.Debug(setByLabelExc, "SFG write apt-type: SetEnumerationValue failed, try index {Index}", idx);
                    }

                    // The index fallback runs only when SetEnumerationValue threw. It is skipped
                    // when neither label list contained the value (idx is -1).
                    if (idx >= 0)
                    {
                        property.SetIntegerValue(idx);
                        return true;
                    }
                }
            }
            catch (Exception exc)
            {
                _logger.Debug(exc, "SimpleFlatography: TryWriteApartmentTypeValue failed");
            }

            return false;
        }

        /// <summary>
        /// Returns the property value as text, or an empty string when the id is blank or not a
        /// GUID, the container lacks the property, or reading fails inside GetPropertyValue.
        /// </summary>
        private static string ReadDisplayValue(Renga.IPropertyContainer container, string propertyId)
        {
            if (string.IsNullOrWhiteSpace(propertyId)) return string.Empty;
            if (!Guid.TryParse(propertyId, out var propId)) return string.Empty;
            if (!container.Contains(propId)) return string.Empty;
            var property = container.GetS(propertyId);
            if (property == null) return string.Empty;
            return GetPropertyValue(property, propertyId)?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Returns 0 for every case that cannot be read, so a missing property and a real zero look
        /// the same to callers. A string value is parsed with the invariant culture. If that fails,
        /// commas are replaced by dots and it is parsed again: "12,5" fails the first attempt and
        /// becomes 12.5 on the second.
        /// </summary>
        private static double ReadNumericValue(Renga.IPropertyContainer container, string propertyId)
        {
            if (string.IsNullOrWhiteSpace(propertyId)) return 0;
            if (!Guid.TryParse(propertyId, out var propId)) return 0;
            if (!container.Contains(propId)) return 0;
            var property = container.GetS(propertyId);
            if (property == null) return 0;
            var value = GetPropertyValue(property, propertyId);
            if (value == null) return 0;
            if (value is double d) return d;
            if (value is float f) return f;
            if (value is int i) return i;
            if (double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) return parsed;
            if (double.TryParse(value.ToString()?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed)) return parsed;
            return 0;
        }

        /// <summary>
        /// Wraps Helper.GetValueByPropertyType so that a failing read is logged with the property's
        /// name and type and returns null instead of throwing.
        /// </summary>
        private static object GetPropertyValue(Renga.IProperty property, string propertyId)
        {
            try
            {
                return Helper.GetValueByPropertyType(property);
            }
            catch (Exception exc)
            {
                var propCtx = FormatIPropertyContext(property);
                _logger.Debug(
                    exc,
                    "SimpleFlatography: GetValueByPropertyType failed. PropertyId={PropertyId}, PropertyContext={PropertyContext}, Exception={ExceptionDump}",
                    propertyId ?? "(unknown)",
                    propCtx,
                    exc.ToString());
                return null;
            }
        }

        /// <summary>
        /// Builds a short description for log messages and never throws. Name is read in its own
        /// try block so that a failing Name getter still leaves the type in the text, for example
        /// "Type=PropertyType_Double".
        /// </summary>
        private static string FormatIPropertyContext(Renga.IProperty property)
        {
            if (property == null)
            {
                return "property=null";
            }

            try
            {
                var type = property.Type;
                string? name = null;
                try
                {
                    name = property.Name;
                }
                catch
                {
                    // ignore
                }

                return string.IsNullOrEmpty(name) ? $"Type={type}" : $"Name={name}, Type={type}";
            }
            catch (Exception ex)
            {
                return "unreadable (" + ex.Message + ")";
            }
        }

        /// <summary>
        /// Converts the number to whatever the property's type needs. Types other than string,
        /// double, integer and area are not written and give false. Setter exceptions are not
        /// caught here.
        /// </summary>
        private static bool TryWriteNumeric(Renga.IPropertyContainer container, string propertyId, double value)
        {
            if (string.IsNullOrWhiteSpace(propertyId)) return false;
            if (!Guid.TryParse(propertyId, out var propId)) return false;
            if (!container.Contains(propId)) return false;
            var property = container.GetS(propertyId);
            if (property == null) return false;
            switch (property.Type)
            {
                case Renga.PropertyType.PropertyType_String:
                    // The value is written with up to three decimals and the invariant culture:
                    // 12.34567 becomes "12.346" and 5.0 becomes "5".
                    property.SetStringValue(value.ToString("0.###", CultureInfo.InvariantCulture));
                    return true;
                case Renga.PropertyType.PropertyType_Double:
                    property.SetDoubleValue(value);
                    return true;
                case Renga.PropertyType.PropertyType_Integer:
                    // Math.Round uses banker's rounding by default, so 2.5 is stored as 2 and 3.5
                    // as 4.
                    property.SetIntegerValue((int)Math.Round(value));
                    return true;
                case Renga.PropertyType.PropertyType_Area:
                    // The value is taken to be in square meters.
                    property.SetAreaValue(value, Renga.AreaUnit.AreaUnit_Meters2);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Loads the session, changes it and saves it again. A null preset id leaves the stored id
        /// alone, while an empty string clears it. A blank scope leaves the stored scope unchanged.
        /// </summary>
        private void PersistSessionPointer(string selectedPresetId, string presetScope)
        {
            var session = _settingsStorage.LoadSession();
            if (selectedPresetId != null)
            {
                session.SelectedPresetId = selectedPresetId.Trim();
            }

            if (!string.IsNullOrWhiteSpace(presetScope))
            {
                session.PresetScope = SimpleFlatographySession.NormalizeScope(presetScope);
            }

            _settingsStorage.SaveSession(session);
        }

        /// <summary>
        /// While _planRequestMemoActive is set, the first resolved pattern is cached and returned
        /// by every later call, so session or preset changes made in that window are not seen.
        /// </summary>
        private ActivePattern ResolveActivePattern()
        {
            if (_activePatternMemo.HasValue)
            {
                return _activePatternMemo.Value;
            }

            var session = _settingsStorage.EnsureMigratedAndLoadSession(_presetProvider);
            var preset = FindPresetForSession(session);
            // A session whose selected id points outside the local scope (any scope other than
            // "local", including null) is not silently moved to a local preset when that preset
            // cannot be found. It falls through to the default settings instead.
            var requiredCloudMissing = session != null
                && !string.IsNullOrWhiteSpace(session.SelectedPresetId)
                && !string.Equals(session.PresetScope, "local", StringComparison.OrdinalIgnoreCase);
            if (preset == null && !requiredCloudMissing)
            {
                // With no selection, or a local selection that is gone, the first preset from the
                // provider is taken and saved to the session as the local choice.
                preset = _presetProvider.GetAll()?.FirstOrDefault();
                if (preset != null)
                {
                    session.SelectedPresetId = preset.Id;
                    session.PresetScope = "local";
                    _settingsStorage.SaveSession(session);
                }
            }

            SimpleFlatographySettings settings;
            List<JObject> defs;
            // Settings missing from the preset are filled by ApplyMissingDefaults. Without a
            // preset, the pattern uses fresh default settings and an empty definitions list.
            if (preset?.Settings != null)
            {
                settings = SimpleFlatographySettingsMapper.CloneSettings(preset.Settings);
                SimpleFlatographySettings.ApplyMissingDefaults(settings);
                defs = SimpleFlatographyPropertyProvision.CloneDefinitions(preset.PropertyDefinitions);
            }
            else
            {
                settings = new SimpleFlatographySettings();
                SimpleFlatographySettings.ApplyMissingDefaults(settings);
                defs = new List<JObject>();
            }

            var pattern = new ActivePattern(settings, defs, session);
            if (_planRequestMemoActive)
            {
                _activePatternMemo = pattern;
            }

            return pattern;
        }

        /// <summary>
        /// Looks the preset up by its id first. For sessions outside the local scope it then
        /// matches CloudProfileId, case-insensitively, against the selected id. Otherwise it
        /// returns null.
        /// </summary>
        private SimpleFlatographyPreset FindPresetForSession(SimpleFlatographySession session)
        {
            if (session == null || string.IsNullOrWhiteSpace(session.SelectedPresetId))
            {
                return null;
            }

            var preset = _presetProvider.GetById(session.SelectedPresetId);
            if (preset != null)
            {
                return preset;
            }

            if (!string.Equals(session.PresetScope, "local", StringComparison.OrdinalIgnoreCase))
            {
                var all = _presetProvider.GetAll();
                return all?.FirstOrDefault(p =>
                    string.Equals(p.CloudProfileId, session.SelectedPresetId, StringComparison.OrdinalIgnoreCase));
            }

            return null;
        }

        /// <summary>
        /// Only the section, level-area, cube and auto-total fields come from the request. Every
        /// other setting keeps the SimpleFlatographySettings constructor default. A blank cube
        /// object type becomes "element".
        /// </summary>
        private static SimpleFlatographySettings ToCubeWriteSettings(WriteRequest request)
        {
            return new SimpleFlatographySettings
            {
                SectionPropertyId = request.SectionPropertyId ?? string.Empty,
                WriteLevelLivingAreaPropertyId = request.WriteLevelLivingAreaPropertyId,
                WriteLevelFullAreaPropertyId = request.WriteLevelFullAreaPropertyId,
                WriteLevelTotalAreaPropertyId = request.WriteLevelTotalAreaPropertyId,
                CubeObjectType = string.IsNullOrWhiteSpace(request.CubeObjectType) ? "element" : request.CubeObjectType.Trim(),
                CubeStyleName = request.CubeStyleName ?? string.Empty,
                AutoWriteLevelTotalsEnabled = request.AutoWriteLevelTotalsEnabled
            };
        }

        /// <summary>
        /// Trims each entry, drops null and empty entries, and removes case-insensitive duplicates
        /// while keeping the first spelling and order. For example [" A", "a", "B", null] gives
        /// ["A", "B"].
        /// </summary>
        private static List<string> NormalizeStringList(List<string> values)
        {
            if (values == null || values.Count == 0)
            {
                return new List<string>();
            }

            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in values)
            {
                var value = raw?.Trim();
                if (string.IsNullOrEmpty(value) || !seen.Add(value))
                {
                    continue;
                }

                result.Add(value);
            }

            return result;
        }

        /// <summary>
        /// Accepts a tab (written as a real tab, the two characters backslash and t, or the word
        /// "tab"), ";" or "|". Any other value, blank included, becomes ",".
        /// </summary>
        private static string NormalizeCsvDelimiter(string delimiter)
        {
            if (string.IsNullOrWhiteSpace(delimiter))
            {
                return ",";
            }

            if (delimiter == "\t" || delimiter == "\\t" || string.Equals(delimiter, "tab", StringComparison.OrdinalIgnoreCase))
            {
                return "\t";
            }

            if (delimiter == ";" || delimiter == "|")
            {
                return delimiter;
            }

            return ",";
        }

        /// <summary>
        /// Only "." is kept. Every other input, null included, becomes ",".
        /// </summary>
        private static string NormalizeDecimalSeparator(string separator)
        {
            return separator == "." ? "." : ",";
        }

        /// <summary>
        /// Clamps the places to the range 0 to 6, so -1 becomes 0 and 9 becomes 6.
        /// </summary>
        private static int NormalizeDecimalPlaces(int places)
        {
            if (places < 0)
            {
                return 0;
            }

            if (places > 6)
            {
                return 6;
            }

            return places;
        }

        /// <summary>
        /// When both settings would use the same character, the delimiter is changed: a comma
        /// decimal separator moves the delimiter to a tab, and a dot moves it to ",".
        /// </summary>
        private static void EnsureDecimalCsvDelimiterCompatible(string decimalSeparator, ref string csvDelimiter)
        {
            if (!string.Equals(decimalSeparator, csvDelimiter, StringComparison.Ordinal))
            {
                return;
            }

            csvDelimiter = decimalSeparator == "," ? "\t" : ",";
        }

        /// <summary>
        /// Keys are trimmed and matched case-insensitively, so a later key differing only in case
        /// overwrites an earlier one. Default names fill any missing or blank entry, and extra
        /// custom keys are kept.
        /// </summary>
        private static Dictionary<string, string> NormalizeExportColumnNames(Dictionary<string, string> names)
        {
            var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (names != null)
            {
                foreach (var kvp in names)
                {
                    if (string.IsNullOrWhiteSpace(kvp.Key))
                    {
                        continue;
                    }

                    normalized[kvp.Key.Trim()] = kvp.Value?.Trim() ?? string.Empty;
                }
            }

            foreach (var kvp in SimpleFlatographySettings.DefaultExportColumnNames())
            {
                if (!normalized.ContainsKey(kvp.Key) || string.IsNullOrWhiteSpace(normalized[kvp.Key]))
                {
                    normalized[kvp.Key] = kvp.Value;
                }
            }

            return normalized;
        }

        /// <summary>
        /// Builds the column order from three sources: first the caller's order, limited to allowed
        /// columns and with duplicates removed; then every non-removed default column not yet
        /// listed; then any export property column not yet listed. With defaults [A, B, C], B
        /// removed, properties [P] and order [C, X, P], the result is [C, P, A].
        /// </summary>
        private static List<string> NormalizeExportColumnOrder(IEnumerable<string> order, IEnumerable<string> exportPropertyIds, IEnumerable<string> removedBaseColumns = null)
        {
            var defaultKeys = SimpleFlatographySettings.DefaultExportColumnNames().Keys.ToList();
            var propertyColumns = NormalizePropertyIds(exportPropertyIds);
            // Базовые колонки из removedBaseColumns в порядок не возвращаются.
            var removed = new HashSet<string>(
                (removedBaseColumns ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim()),
                StringComparer.OrdinalIgnoreCase);
            // Unknown names in the caller's order, such as stale property ids, are dropped because
            // they are not in this set.
            var allowed = new HashSet<string>(defaultKeys.Where(k => !removed.Contains(k)).Concat(propertyColumns), StringComparer.OrdinalIgnoreCase);
            var normalized = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (order != null)
            {
                foreach (var item in order)
                {
                    if (string.IsNullOrWhiteSpace(item))
                    {
                        continue;
                    }

                    var key = item.Trim();
                    if (allowed.Contains(key) && seen.Add(key))
                    {
                        normalized.Add(key);
                    }
                }
            }

            foreach (var key in defaultKeys)
            {
                if (!removed.Contains(key) && seen.Add(key))
                {
                    normalized.Add(key);
                }
            }

            foreach (var key in propertyColumns)
            {
                if (seen.Add(key))
                {
                    normalized.Add(key);
                }
            }

            return normalized;
        }

        /// <summary>
        /// Keeps every flag the caller supplied, including flags for columns no longer in the
        /// order. Each column in the normalized order without a flag gets its default from
        /// IsExportColumnEnabledByDefault.
        /// </summary>
        private static Dictionary<string, bool> NormalizeExportColumnEnabled(Dictionary<string, bool> enabled, IEnumerable<string> order, IEnumerable<string> exportPropertyIds, IEnumerable<string> removedBaseColumns = null)
        {
            var normalized = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            if (enabled != null)
            {
                foreach (var kvp in enabled)
                {
                    if (string.IsNullOrWhiteSpace(kvp.Key))
                    {
                        continue;
                    }

                    normalized[kvp.Key.Trim()] = kvp.Value;
                }
            }

            var columns = NormalizeExportColumnOrder(order, exportPropertyIds, removedBaseColumns);
            foreach (var key in columns)
            {
                if (!normalized.ContainsKey(key))
                {
                    normalized[key] = SimpleFlatographySettings.IsExportColumnEnabledByDefault(key);
                }
            }

            return normalized;
        }

        /// <summary>
        /// Each value becomes "sum" when it equals "sum" case-insensitively, and "list" otherwise.
        /// Null input gives an empty map, and no defaults are added.
        /// </summary>
        private static Dictionary<string, string> NormalizeExportColumnAggregation(Dictionary<string, string> aggregation)
        {
            var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (aggregation == null)
            {
                return normalized;
            }

            foreach (var kvp in aggregation)
            {
                if (string.IsNullOrWhiteSpace(kvp.Key))
                {
                    continue;
                }

                normalized[kvp.Key.Trim()] = StringComparer.OrdinalIgnoreCase.Equals(kvp.Value, "sum")
                    ? "sum"
                    : "list";
            }

            return normalized;
        }

        /// <summary>
        /// Warns the user when a parameter rather than a property is chosen for room usage or apartment type
        /// classification.
        /// </summary>
        private void WarnIfParameterUsedForClassification(CalculateRequest request)
        {
            var refs = new List<string>();
            if (SimpleFlatographyFieldRef.IsParameterField(request?.WriteRoomUsagePropertyId))
            {
                refs.Add("вид помещения");
            }

            if (SimpleFlatographyFieldRef.IsParameterField(request?.WriteApartmentTypePropertyId))
            {
                refs.Add("тип квартиры");
            }

            // Both fields selected gives one message naming both: "Для «вид помещения» и «тип
            // квартиры» …".
            if (refs.Count == 0) return;

            this.TepManagerWeb.SendMessageToast(
                "Менеджер ТЭП",
                "warning",
                new List<string> { "Для «" + string.Join("» и «", refs) + "» выбран параметр — классификация поддерживает только свойства." },
                autoClose: true
            );
        }

        /// <summary>
        /// A null request or mode normalizes to "filter", so this returns false.
        /// </summary>
        private static bool IsFilterGroupByValueMode(CalculateRequest request)
        {
            return StringComparer.OrdinalIgnoreCase.Equals(NormalizeFilterMode(request?.FilterMode), "groupByValue");
        }

        internal static bool UsesGroupByFilterValue(CalculateRequest request)
        {
            // GroupBy conflicts with the «consolidate filter values» mode: ignore it there.
            return request != null && request.GroupByFilterValue && !IsFilterGroupByValueMode(request);
        }

        /// <summary>
        /// Returns false in groupByValue mode and for rooms whose value matches none of the filter
        /// tokens. Otherwise it returns true and gives a display group name plus a grouping key.
        /// The grouping key is prefixed so that the "__empty__" marker cannot clash with a real
        /// value: a value "1" gives groupKey "1" and groupingKey "__value__:1".
        /// </summary>
        internal static bool TryResolveFilterRoomGrouping(string filterValueRaw, string groupPropertyValueRaw, CalculateRequest request, out string groupKey, out string groupingKey)
        {
            groupKey = null;
            groupingKey = null;
            if (request == null || IsFilterGroupByValueMode(request))
            {
                return false;
            }

            // hasValue is true when the raw filter value is blank, in which case value stays null.
            var hasValue = string.IsNullOrWhiteSpace(filterValueRaw);
            var value = hasValue ? null : filterValueRaw.Trim();
            // A null or empty value never matches, and a blank request.FilterValue gives no
            // tokens, so in either case the room is rejected here.
            if (!MatchesAnyFilterValue(value, request.FilterValue, request.FilterMatch))
            {
                return false;
            }

            if (UsesGroupByFilterValue(request))
            {
                groupKey = hasValue ? "Без номера группы" : value;
                groupingKey = hasValue ? "__empty__" : ("__value__:" + value);
                return true;
            }

            // Without group-by-filter-value, the group comes from the separate group property. A
            // blank group value falls into the shared "Без номера группы" group.
            var hasGroupValue = string.IsNullOrWhiteSpace(groupPropertyValueRaw);
            groupKey = hasGroupValue ? "Без номера группы" : groupPropertyValueRaw.Trim();
            groupingKey = hasGroupValue ? "__empty__" : ("__value__:" + groupKey);
            return true;
        }

        /// <summary>
        /// Only "groupByValue", in any letter case, survives. Every other mode, blank included,
        /// becomes "filter".
        /// </summary>
        private static string NormalizeFilterMode(string mode)
        {
            if (string.IsNullOrWhiteSpace(mode))
            {
                return "filter";
            }

            return StringComparer.OrdinalIgnoreCase.Equals(mode, "groupByValue")
                ? "groupByValue"
                : "filter";
        }

        private static string NormalizeFilterMatch(string match)
        {
            return SimpleFlatographySettingsMapper.NormalizeFilterMatch(match);
        }

        /// <summary>
        /// Comparisons ignore case. An empty haystack never matches. A null needle is treated as
        /// empty, so "contains", "startsWith" and "endsWith" then match any non-empty haystack. Any
        /// other normalized mode means whole-string equality.
        /// </summary>
        private static bool MatchesFilterValue(string haystack, string needle, string match)
        {
            if (string.IsNullOrEmpty(haystack)) return false;
            if (needle == null) needle = string.Empty;

            var normalized = NormalizeFilterMatch(match);
            if (string.Equals(normalized, "contains", StringComparison.OrdinalIgnoreCase))
            {
                return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            if (string.Equals(normalized, "startsWith", StringComparison.OrdinalIgnoreCase))
            {
                return haystack.StartsWith(needle, StringComparison.OrdinalIgnoreCase);
            }

            if (string.Equals(normalized, "endsWith", StringComparison.OrdinalIgnoreCase))
            {
                return haystack.EndsWith(needle, StringComparison.OrdinalIgnoreCase);
            }

            return string.Equals(haystack, needle, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true as soon as one token matches. An empty token list gives false.
        /// </summary>
        private static bool MatchesAnyFilterValue(string haystack, string filterValueRaw, string match)
        {
            var tokens = SplitFilterValueTokens(filterValueRaw);
            foreach (var token in tokens)
            {
                if (MatchesFilterValue(haystack, token, match))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Splits on commas, semicolons and line breaks and drops empty pieces before
        /// NormalizeNameTokens processes them. For example "1, 2;3" becomes the pieces "1", " 2"
        /// and "3".
        /// </summary>
        private static List<string> SplitFilterValueTokens(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return new List<string>();
            }

            return NormalizeNameTokens(raw.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Collects each room's trimmed filter value, keeping the first spelling of
        /// case-insensitive duplicates, and joins them with ", ". Rooms with "A", "a" and "B" give
        /// "A, B". When no room has a value, the label is null.
        /// </summary>
        private static string BuildFilterModePartitionLabel(IReadOnlyList<RoomExtract> rooms)
        {
            if (rooms == null || rooms.Count == 0)
            {
                return null;
            }

            var values = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var room in rooms)
            {
                var value = room?.FilterValue?.Trim();
                if (string.IsNullOrEmpty(value) || !seen.Add(value))
                {
                    continue;
                }

                values.Add(value);
            }

            if (values.Count == 0)
            {
                return null;
            }

            return values.Count == 1 ? values[0] : string.Join(", ", values);
        }
    }
}
