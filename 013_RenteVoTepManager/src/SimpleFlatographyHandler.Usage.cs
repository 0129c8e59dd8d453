using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Renga;

namespace RenteVo.TepManager
{
    /// <summary>
    /// Members the handler's pieces call and no piece defines, written from their callers:
    /// usage kind of rooms, stale marks of written values, export sums, enumeration labels.
    /// </summary>
    internal partial class SimpleFlatographyHandler
    {
        /// <summary>
        /// Keyed case-insensitively by property id, with a null id stored under the empty key. An
        /// entry stays until InvalidateEnumerationCache removes it.
        /// </summary>
        private readonly Dictionary<string, List<string>> _enumerationLabels = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        private static List<string> NormalizeSummerRoomNameTokens(IEnumerable<string> tokens) => SimpleFlatographySettingsMapper.NormalizeSummerRoomNameTokens(tokens);
        private static List<string> NormalizeNameTokens(IEnumerable<string> tokens) => SimpleFlatographySettingsMapper.NormalizeNameTokens(tokens);
        private static List<string> NormalizeApartmentTypeEnumValues(IEnumerable<string> values) => SimpleFlatographySettingsMapper.NormalizeApartmentTypeEnumValues(values);

        /// <summary>
        /// A missing, empty or whitespace label falls back to the default word. A given label is
        /// trimmed.
        /// </summary>
        private static string GetResidentialUsageLabel(SimpleFlatographyRequestBase request) =>
            string.IsNullOrWhiteSpace(request?.ResidentialUsageLabel) ? "Жилое" : request.ResidentialUsageLabel.Trim();

        private static string GetNonResidentialUsageLabel(SimpleFlatographyRequestBase request) =>
            string.IsNullOrWhiteSpace(request?.NonResidentialUsageLabel) ? "Нежилое" : request.NonResidentialUsageLabel.Trim();

        /// <summary>
        /// Летнее помещение и помещение с нежилым словом в имени - нежилые; с жилым словом - жилые;
        /// остальные нежилые
        /// </summary>
        private static string ClassifyRoomUsage(IModelObject room, IRoom roomData, bool isSummerRoom, SimpleFlatographyRequestBase request)
        {
            // Object name and room name are joined by a space and lowercased, so a token can match
            // in either name. Example: "Кухня" and "" give "кухня ".
            var name = ((room?.Name ?? "") + " " + (roomData?.RoomName ?? "")).ToLowerInvariant();
            // Tokens match as plain substrings. A summer room or a non-residential token wins over
            // a residential token, so this check must come first.
            if (isSummerRoom || NormalizeNameTokens(request?.NonResidentialRoomNameTokens).Any(name.Contains))
                return GetNonResidentialUsageLabel(request);
            // A room that matches no token of either list counts as non-residential.
            return NormalizeNameTokens(request?.ResidentialRoomNameTokens).Any(name.Contains)
                ? GetResidentialUsageLabel(request)
                : GetNonResidentialUsageLabel(request);
        }

        /// <summary>
        /// Записанное отличается от вычисленного; пустое вычисленное ничего не отмечает
        /// </summary>
        private static bool UsageKindsDiffer(string calculated, string written) =>
            !string.IsNullOrWhiteSpace(calculated)
            && !string.Equals(calculated.Trim(), written?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase);

        /// <summary>Группы без секции идут после секций</summary>
        private static int SectionSortRank(string sectionKey) => string.IsNullOrWhiteSpace(sectionKey) ? 1 : 0;

        /// <summary>
        /// Значения столбцов экспорта группы: общее значение помещений (или пусто, если они
        /// разные) и сумма числовых, если столбец суммируется ("sum", по умолчанию)
        /// </summary>
        private static List<ExportPropertyValueDto> BuildExportValues(IEnumerable<RoomExtract> rooms, List<string> exportIds, Dictionary<string, string> aggregation)
        {
            // Materialized once because every export id walks the rooms again.
            var list = rooms.ToList();
            var result = new List<ExportPropertyValueDto>();
            // Null export ids give an empty result.
            foreach (var id in exportIds ?? new List<string>())
            {
                // A room without the value adds "" to the distinct set. Example: "A", "A" and a
                // missing value give two values, so the group's Value is empty.
                var values = list.Select(r => r.ExportPropertyValues != null && r.ExportPropertyValues.TryGetValue(id, out var v) ? v ?? "" : "").Distinct().ToList();
                // Keeps a null entry for each room without a number, so positions match the room
                // list.
                var numbers = list.Select(r => r.ExportPropertyNumericValues != null && r.ExportPropertyNumericValues.TryGetValue(id, out var n) ? n : null).ToList();
                // The column is summed unless its mode is "first" (any case). A null map or an
                // absent id means sum.
                bool sum = aggregation == null || !aggregation.TryGetValue(id, out var mode) || !string.Equals(mode, "first", StringComparison.OrdinalIgnoreCase);
                // Value is set only when every room agrees. NumericValue is the first room's
                // number in room order. Sum treats rooms without a number as 0 and is null when no
                // room has one. Example: 12.5, none and 3 give 15.5. With no rooms, Value is ""
                // and Sum is null.
                result.Add(new ExportPropertyValueDto
                {
                    PropertyId = id,
                    Value = values.Count == 1 ? values[0] : string.Empty,
                    NumericValue = numbers.FirstOrDefault(n => n.HasValue),
                    Sum = sum && numbers.Any(n => n.HasValue) ? numbers.Sum(n => n ?? 0) : (double?)null
                });
            }
            return result;
        }

        private static double? TryReadNumericIfPropertyPresent(IPropertyContainer container, string propertyId)
        {
            // Returns null when there is no container, the id is not a Guid, or the container
            // lacks the property, so absent properties are never read.
            if (container == null || !Guid.TryParse(propertyId, out var id) || !container.Contains(id))
                return null;
            return ReadNumericValue(container, propertyId);
        }

        private static string ReadPropertyDisplayValue(IPropertyContainer container, IProject project, string propertyId, string context, int objectId)
        {
            // Any read failure is logged at debug level and shown as empty.
            try
            {
                return container == null ? string.Empty : ReadDisplayValue(container, propertyId);
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "SFG read {Context}: object {Id} property {PropertyId}", context, objectId, propertyId);
                return string.Empty;
            }
        }

        /// <summary>
        /// The first room id that resolves to an object. Null when RoomIds is empty or none
        /// resolve.
        /// </summary>
        private static IModelObject FirstRoom(GroupResultDto group, IModelObjectCollection objects) =>
            group.RoomIds.Select(id => objects.GetById(id)).FirstOrDefault(o => o != null);

        /// <summary>
        /// Суммы, уже записанные на помещения группы, и отметка, что они расходятся с вычисленными
        /// </summary>
        private static void AnnotateWrittenAreasStale(List<GroupResultDto> groups, IModelObjectCollection objects, SimpleFlatographyRequestBase request)
        {
            // Only the first resolvable room is read, and its values stand for the whole group. A
            // group whose room has no properties keeps its earlier written sums and stale flag.
            foreach (var g in groups)
            {
                var props = FirstRoom(g, objects)?.GetProperties();
                if (props == null) continue;
                g.WrittenSumLivingArea = TryReadNumericIfPropertyPresent(props, request.WriteLivingAreaPropertyId);
                g.WrittenSumFullArea = TryReadNumericIfPropertyPresent(props, request.WriteFullAreaPropertyId);
                g.WrittenSumTotalArea = TryReadNumericIfPropertyPresent(props, request.WriteTotalAreaPropertyId);
                g.WrittenSumSummerArea = TryReadNumericIfPropertyPresent(props, request.WriteSummerAreaPropertyId);
                g.WrittenSumSummerAreaWithCoeff = TryReadNumericIfPropertyPresent(props, request.WriteSummerAreaWithCoeffPropertyId);
                // A property that is absent or unreadable (null) never marks the group stale. Only
                // a gap above WrittenAreasStaleEpsilonM2 does.
                bool Differs(double? written, double calculated) => written.HasValue && Math.Abs(written.Value - calculated) > WrittenAreasStaleEpsilonM2;
                g.WrittenAreasStale = Differs(g.WrittenSumLivingArea, g.SumLivingArea) || Differs(g.WrittenSumFullArea, g.SumFullArea)
                    || Differs(g.WrittenSumTotalArea, g.SumTotalArea) || Differs(g.WrittenSumSummerArea, g.SumSummerArea)
                    || Differs(g.WrittenSumSummerAreaWithCoeff, g.SumSummerAreaWithCoeff);
            }
        }

        /// <summary>
        /// Тип квартиры, записанный на помещения, и отметки расхождения типа и вида помещений
        /// </summary>
        private static void AnnotateWrittenClassificationStale(List<GroupResultDto> groups, IModelObjectCollection objects, IProject project, SimpleFlatographyRequestBase request)
        {
            foreach (var g in groups)
            {
                foreach (var r in g.Rooms)
                {
                    // A room that no longer resolves reads as empty, so it is stale whenever a
                    // type was calculated.
                    var props = objects.GetById(r.RoomId)?.GetProperties();
                    r.WrittenApartmentType = props == null ? string.Empty
                        : ReadPropertyDisplayValue(props, project, request.WriteApartmentTypePropertyId, "apartment-type", r.RoomId);
                    r.ApartmentTypeStale = UsageKindsDiffer(r.CalculatedApartmentType, r.WrittenApartmentType);
                }
                // Taken from the first room only. Disagreement between rooms shows up through
                // ApartmentTypeStale, not here.
                g.WrittenApartmentType = g.Rooms.FirstOrDefault()?.WrittenApartmentType ?? string.Empty;
                g.ApartmentTypeStale = g.Rooms.Any(r => r.ApartmentTypeStale);
                // Aggregates r.UsageStale as it was already set on each room; this method does not
                // compute it.
                g.UsageStale = g.Rooms.Any(r => r.UsageStale);
            }
        }

        /// <summary>
        /// Значения перечисления свойства проекта (запоминаются до InvalidateEnumerationCache)
        /// </summary>
        private List<string> FetchEnumerationLabels(IProject project, string propertyId)
        {
            // Hands out copies so callers cannot change the cached list.
            if (_enumerationLabels.TryGetValue(propertyId ?? string.Empty, out var cached))
                return cached.ToList();
            var labels = new List<string>();
            try
            {
                // A null description or item list, or a thrown error, leaves the list empty. That
                // empty list is cached too, so it stays empty until invalidated.
                var items = project?.PropertyManager?.GetPropertyDescription2S(propertyId)?.GetEnumerationItems();
                if (items != null)
                    labels.AddRange(items.Cast<object>().Select(i => Convert.ToString(i, CultureInfo.InvariantCulture)));
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "SFG enumeration labels of {PropertyId} unavailable", propertyId);
            }
            _enumerationLabels[propertyId ?? string.Empty] = labels;
            return labels.ToList();
        }

        /// <summary>
        /// The next FetchEnumerationLabels call reads from the project again.
        /// </summary>
        private void InvalidateEnumerationCache(string propertyId) => _enumerationLabels.Remove(propertyId ?? string.Empty);
    }
}
