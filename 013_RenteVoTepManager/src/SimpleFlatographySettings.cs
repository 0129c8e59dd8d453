/*
 * Holds the stored configuration for the area calculation and the CSV export, and restores
 * defaults for anything missing. Property initializers give a new instance most of its defaults,
 * but several members start null: the room-name token lists, the enum values, and the section,
 * floor, level-write and cube style ids. ExportPropertyIds and ExportColumnOrder start empty.
 * ApplyMissingDefaults must therefore run after construction or loading before those members hold
 * defaults. It fills blanks field by field, reconciles the decimal separator with the CSV
 * delimiter, then tops up the export column name, enabled and aggregation dictionaries from the
 * Default* factories.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RenteVo.TepManager
{
    internal class SimpleFlatographySettings
    {
        /// <summary>
        /// This is the only member with an explicit JSON name. ApplyMissingDefaults never reads or
        /// changes it.
        /// </summary>
        [JsonProperty("configRevision")]
        public int ConfigRevision { get; set; }

        /// <summary>
        /// These members are declared without initializers, so the strings and lists here are null
        /// on a new instance until ApplyMissingDefaults fills them. GroupPathPropertyId is not
        /// filled there at all.
        /// </summary>
        public bool SkipRoomsWithoutFilterValue { get; set; }
        public bool GroupByFilterValue { get; set; }
        public string GroupPathPropertyId { get; set; }
        public string SectionPropertyId { get; set; }
        public string FloorNumberPropertyId { get; set; }
        public string WriteLevelLivingAreaPropertyId { get; set; }
        public string WriteLevelFullAreaPropertyId { get; set; }
        public string WriteLevelTotalAreaPropertyId { get; set; }
        public bool UseSelectedOnly { get; set; }
        public string CubeStyleName { get; set; }
        public bool SkipRoomsWithoutGroupNumber { get; set; }
        public List<string> ResidentialRoomNameTokens { get; set; }
        public List<string> NonResidentialRoomNameTokens { get; set; }
        public List<string> ApartmentTypeEnumValues { get; set; }

        /// <summary>
        /// Passes no key set, which counts as an initial load. An empty ExportRemovedBaseColumns
        /// list is then replaced by the four default columns.
        /// </summary>
        internal static void ApplyMissingDefaults(SimpleFlatographySettings s)
        {
            ApplyMissingDefaults(s, null);
        }

        /// <summary>
        /// Changes s in place and does nothing for null. presentKeys is only tested for null; its
        /// contents are never read. Most ids are replaced when they are null, empty or whitespace.
        /// The section, floor, level-write and cube style values are replaced only when null, so an
        /// empty string stored there is kept, and FloorNumberPropertyId even defaults to empty.
        /// </summary>
        internal static void ApplyMissingDefaults(SimpleFlatographySettings s, ISet<string> presentKeys)
        {
            if (s == null) return;
            if (string.IsNullOrWhiteSpace(s.FilterPropertyId)) s.FilterPropertyId = "905d0a4f-1e57-4c8f-a276-4b1bf18e6388";
            if (string.IsNullOrWhiteSpace(s.FilterValue)) s.FilterValue = "Квартира";
            if (string.IsNullOrWhiteSpace(s.FilterMode)) s.FilterMode = "filter";
            if (string.IsNullOrWhiteSpace(s.FilterMatch)) s.FilterMatch = "equals";
            if (string.IsNullOrWhiteSpace(s.GroupPropertyId)) s.GroupPropertyId = "a0971aee-1482-4858-a81b-21d6dc7a5bd2";
            if (s.SectionPropertyId == null) s.SectionPropertyId = "cde06f0e-b983-4037-a816-06e471d6c5b0";
            if (s.FloorNumberPropertyId == null) s.FloorNumberPropertyId = string.Empty;
            if (string.IsNullOrWhiteSpace(s.ReadLivingAreaPropertyId)) s.ReadLivingAreaPropertyId = "160273c6-f46a-4a33-bb4b-f41f00303c87";
            if (string.IsNullOrWhiteSpace(s.ReadFullAreaPropertyId)) s.ReadFullAreaPropertyId = "a76e03cc-8a35-4fc4-a0c9-89dede878355";
            if (string.IsNullOrWhiteSpace(s.ReadTotalAreaPropertyId)) s.ReadTotalAreaPropertyId = "75f34760-e21f-4394-804f-50d72c026cff";
            if (string.IsNullOrWhiteSpace(s.ReadSummerAreaPropertyId)) s.ReadSummerAreaPropertyId = "b8b33f17-fcda-48d6-b400-4955c611e1b4";
            if (string.IsNullOrWhiteSpace(s.ReadSummerAreaWithCoeffPropertyId)) s.ReadSummerAreaWithCoeffPropertyId = "75f34760-e21f-4394-804f-50d72c026cff";
            if (string.IsNullOrWhiteSpace(s.WriteLivingAreaPropertyId)) s.WriteLivingAreaPropertyId = "c3714967-89b3-4623-a0c3-347e610148be";
            if (string.IsNullOrWhiteSpace(s.WriteFullAreaPropertyId)) s.WriteFullAreaPropertyId = "99f6e6f4-caee-4f4f-84cc-a9f85a441999";
            if (string.IsNullOrWhiteSpace(s.WriteTotalAreaPropertyId)) s.WriteTotalAreaPropertyId = "d4327e0c-d3c2-4df5-8a31-8153f2cbb269";
            if (string.IsNullOrWhiteSpace(s.WriteSummerAreaPropertyId)) s.WriteSummerAreaPropertyId = "79f402b5-c6f7-4bc9-8e08-f944505ce2c8";
            if (string.IsNullOrWhiteSpace(s.WriteSummerAreaWithCoeffPropertyId)) s.WriteSummerAreaWithCoeffPropertyId = "cc7e1cdd-ba63-4341-a8b7-29cc6ba3b9fc";
            if (s.WriteLevelLivingAreaPropertyId == null) s.WriteLevelLivingAreaPropertyId = "92e93e9b-7d95-4237-8025-82b85bde5be9";
            if (s.WriteLevelFullAreaPropertyId == null) s.WriteLevelFullAreaPropertyId = "a61b8533-5315-420b-bc42-ccbe035cb7ff";
            if (s.WriteLevelTotalAreaPropertyId == null) s.WriteLevelTotalAreaPropertyId = "b7226403-bec8-4c9e-ae9b-0e6afcf38977";
            if (string.IsNullOrWhiteSpace(s.CubeObjectType)) s.CubeObjectType = "element";
            if (s.CubeStyleName == null) s.CubeStyleName = "Этаж квартиры";
            if (s.SummerRoomNameTokens == null || s.SummerRoomNameTokens.Count == 0) s.SummerRoomNameTokens = new List<string> { "балкон", "лоджия", "терраса" };
            if (string.IsNullOrWhiteSpace(s.WriteRoomUsagePropertyId)) s.WriteRoomUsagePropertyId = "36b7de87-3136-4de2-91c3-831de3c9c270";
            if (string.IsNullOrWhiteSpace(s.WriteApartmentTypePropertyId)) s.WriteApartmentTypePropertyId = "3d0e310b-a683-4add-8570-13472a4beb88";
            if (s.ResidentialRoomNameTokens == null || s.ResidentialRoomNameTokens.Count == 0) s.ResidentialRoomNameTokens = DefaultResidentialRoomNameTokens();
            if (s.NonResidentialRoomNameTokens == null || s.NonResidentialRoomNameTokens.Count == 0) s.NonResidentialRoomNameTokens = DefaultNonResidentialRoomNameTokens();
            if (string.IsNullOrWhiteSpace(s.ResidentialUsageLabel)) s.ResidentialUsageLabel = "Жилое";
            if (string.IsNullOrWhiteSpace(s.NonResidentialUsageLabel)) s.NonResidentialUsageLabel = "Нежилое";
            if (s.ApartmentTypeEnumValues == null || s.ApartmentTypeEnumValues.Count == 0) s.ApartmentTypeEnumValues = DefaultApartmentTypeEnumValues();
            // A threshold of zero or below falls back to 30 m² or 1 room. Positive values are kept
            // as stored.
            if (s.ApartmentTypeStudioMaxTotalAreaM2 <= 0) s.ApartmentTypeStudioMaxTotalAreaM2 = 30;
            if (s.ApartmentTypeStudioMaxResidentialRooms <= 0) s.ApartmentTypeStudioMaxResidentialRooms = 1;
            if (string.IsNullOrWhiteSpace(s.ApartmentTypeOverflowFallback)) s.ApartmentTypeOverflowFallback = "-";
            if (s.ExportPropertyIds == null || s.ExportPropertyIds.Count == 0) s.ExportPropertyIds = DefaultExportPropertyIds();
            // Uses IsNullOrEmpty rather than IsNullOrWhiteSpace so that a tab or space delimiter
            // survives. Otherwise the tab that EnsureDecimalCsvDelimiterCompatible may choose
            // would be reset to a comma on the next load.
            if (string.IsNullOrEmpty(s.ExportCsvDelimiter)) s.ExportCsvDelimiter = ",";
            if (string.IsNullOrWhiteSpace(s.ExportDecimalSeparator)) s.ExportDecimalSeparator = ".";
            // The accepted range is 0 to 6 inclusive. For example, 7 or -1 becomes the shared
            // constant.
            if (s.ExportDecimalPlaces < 0 || s.ExportDecimalPlaces > 6) s.ExportDecimalPlaces = SimpleFlatographyConstants.DEFAULT_EXPORT_DECIMAL_PLACES;
            // Runs after both the separator and the delimiter have their fallbacks, so it compares
            // final values. With the defaults "." and "," nothing changes.
            EnsureDecimalCsvDelimiterCompatible(s);
            // The dictionaries must exist before the ApplyMissing* calls at the end. Those calls
            // return early on null and would leave a missing dictionary unfilled.
            if (s.ExportColumnNames == null) s.ExportColumnNames = new Dictionary<string, string>();
            // An empty order is treated as missing, unlike ExportRemovedBaseColumns below. The
            // default order contains every base column that is not in
            // DefaultExportRemovedBaseColumns, plus the three default property ids.
            if (s.ExportColumnOrder == null || s.ExportColumnOrder.Count == 0) s.ExportColumnOrder = DefaultExportColumnOrder();
            if (s.ExportColumnEnabled == null) s.ExportColumnEnabled = new Dictionary<string, bool>();
            if (s.ExportColumnAggregation == null) s.ExportColumnAggregation = new Dictionary<string, string>();
            // ExportRemovedBaseColumns defaults should only apply to the initial settings load.
            // When saving from the UI, unchecking all removed base columns is represented by
            // an empty list, and that value must be preserved instead of being replaced by the
            // old fixed column combination.
            if (s.ExportRemovedBaseColumns == null)
            {
                // A null list becomes empty rather than the defaults, whichever overload was used.
                s.ExportRemovedBaseColumns = new List<string>();
            }
            else if (s.ExportRemovedBaseColumns.Count == 0 && presentKeys == null)
            {
                s.ExportRemovedBaseColumns = DefaultExportRemovedBaseColumns();
            }
            // Accepts exactly "templateProject" or "projectTemplate", ignoring case, and keeps the
            // stored casing. Anything else, for example "project", becomes "projectTemplate".
            if (string.IsNullOrWhiteSpace(s.ExportFileNamePartOrder)
                || (!string.Equals(s.ExportFileNamePartOrder, "templateProject", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(s.ExportFileNamePartOrder, "projectTemplate", StringComparison.OrdinalIgnoreCase)))
            {
                s.ExportFileNamePartOrder = "projectTemplate";
            }
            // These calls only add or repair entries. Names, flags and aggregations already
            // present and not blank are left as they are.
            ApplyMissingExportColumnNames(s.ExportColumnNames);
            ApplyMissingExportColumnEnabled(s.ExportColumnEnabled);
            ApplyMissingExportColumnAggregation(s.ExportColumnAggregation);
        }

        /// <summary>
        /// Each Default* factory builds a new collection on every call, so callers may change the
        /// result without altering later defaults.
        /// </summary>
        internal static List<string> DefaultResidentialRoomNameTokens()
        {
            return new List<string>
            {
                "жилая", "жилое", "комната", "спальня", "кабинет", "гостиная", "гостиная-столовая",
                "детская", "зал", "столовая"
            };
        }

        internal static List<string> DefaultNonResidentialRoomNameTokens()
        {
            return new List<string>
            {
                "кухня", "кухня-ниша", "санузел", "сан", "ванн", "туалет", "коридор",
                "прихожая", "холл", "кладовая", "гардероб", "постирочная", "с/у", "клад"
            };
        }

        internal static List<string> DefaultApartmentTypeEnumValues()
        {
            return new List<string> { "-", "Ст", "1", "2", "3" };
        }

        /// <summary>
        /// These three keys also drive DefaultExportColumnOrder, ApplyMissingExportColumnEnabled
        /// and ApplyMissingExportColumnAggregation. The third equals the default
        /// WriteApartmentTypePropertyId.
        /// </summary>
        internal static List<string> DefaultExportPropertyIds()
        {
            return new List<string>
            {
                "2a5c1ffd-fa4f-4ef9-b05b-b53b746fa188",
                "param:8cdf2e5b-03f7-4101-9b43-93b9da18f411",
                "3d0e310b-a683-4add-8570-13472a4beb88"
            };
        }

        /// <summary>
        /// Three of these four are also disabled by IsExportColumnEnabledByDefault;
        /// residentialRoomCount is not.
        /// </summary>
        internal static List<string> DefaultExportRemovedBaseColumns()
        {
            return new List<string> { "level", "residentialRoomCount", "apartmentType", "usageSummary" };
        }

        internal static List<string> DefaultExportColumnOrder()
        {
            return new List<string>
            {
                "index", "name",
                "2a5c1ffd-fa4f-4ef9-b05b-b53b746fa188", "section", "group", "param:8cdf2e5b-03f7-4101-9b43-93b9da18f411",
                "living", "3d0e310b-a683-4add-8570-13472a4beb88", "full", "summer", "summerCoeff", "total"
            };
        }

        /// <summary>
        /// The keys are the base column ids. ApplyMissingExportColumnEnabled iterates these keys,
        /// so a base column added here also gets an enabled flag.
        /// </summary>
        internal static Dictionary<string, string> DefaultExportColumnNames()
        {
            return new Dictionary<string, string>
            {
                { "index", "№ п/п" },
                { "name", "Наименование" },
                { "section", "Секция (подъезд)" },
                { "group", "Порядквый номер" },
                { "level", "Этаж" },
                { "living", "Жилая площадь, кв.м" },
                { "residentialRoomCount", "Количество жилых помещений" },
                { "full", "Общая площадь без учета летних помещений, кв.м" },
                { "total", "Проектная общая площадь с балконом и лоджией с коэф., кв.м" },
                { "summer", "Площадь летних помещений, кв.м." },
                { "summerCoeff", "Площадь летних помещений с коэф, кв.м." },
                { "apartmentType", "Тип квартиры" },
                { "usageSummary", "Вид помещений (сводка)" }
            };
        }

        /// <summary>
        /// Adds flags only for absent keys, so a column that was switched off stays off. Absent
        /// base columns take IsExportColumnEnabledByDefault, and absent default export property ids
        /// are added as enabled.
        /// </summary>
        private static void ApplyMissingExportColumnEnabled(Dictionary<string, bool> enabled)
        {
            if (enabled == null) return;
            foreach (var key in DefaultExportColumnNames().Keys)
            {
                if (!enabled.ContainsKey(key)) enabled[key] = IsExportColumnEnabledByDefault(key);
            }
            foreach (var propertyId in DefaultExportPropertyIds())
            {
                if (!enabled.ContainsKey(propertyId)) enabled[propertyId] = true;
            }
        }

        /// <summary>
        /// Fills every default base name that is missing or whitespace, then four property-id keys
        /// with fixed names. Any other key is untouched, so these headers can never be stored
        /// blank.
        /// </summary>
        private static void ApplyMissingExportColumnNames(Dictionary<string, string> names)
        {
            if (names == null) return;
            foreach (var item in DefaultExportColumnNames())
            {
                if (!names.ContainsKey(item.Key) || string.IsNullOrWhiteSpace(names[item.Key])) names[item.Key] = item.Value;
            }
            if (!names.ContainsKey("2a5c1ffd-fa4f-4ef9-b05b-b53b746fa188") || string.IsNullOrWhiteSpace(names["2a5c1ffd-fa4f-4ef9-b05b-b53b746fa188"])) names["2a5c1ffd-fa4f-4ef9-b05b-b53b746fa188"] = "№ Корпуса";
            if (!names.ContainsKey("45d7b7e4-2f78-4201-ac61-e9c8dda64fce") || string.IsNullOrWhiteSpace(names["45d7b7e4-2f78-4201-ac61-e9c8dda64fce"])) names["45d7b7e4-2f78-4201-ac61-e9c8dda64fce"] = "Этаж";
            if (!names.ContainsKey("param:8cdf2e5b-03f7-4101-9b43-93b9da18f411") || string.IsNullOrWhiteSpace(names["param:8cdf2e5b-03f7-4101-9b43-93b9da18f411"])) names["param:8cdf2e5b-03f7-4101-9b43-93b9da18f411"] = "Этаж";
            if (!names.ContainsKey("3d0e310b-a683-4add-8570-13472a4beb88") || string.IsNullOrWhiteSpace(names["3d0e310b-a683-4add-8570-13472a4beb88"])) names["3d0e310b-a683-4add-8570-13472a4beb88"] = "Количество жилых помещений";
        }

        /// <summary>
        /// Case-insensitive. It returns false only for level, apartmentType and usageSummary, so
        /// every other key, including property ids, counts as enabled.
        /// </summary>
        internal static bool IsExportColumnEnabledByDefault(string key)
        {
            return !string.Equals(key, "level", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(key, "apartmentType", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(key, "usageSummary", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stops one character from being both the decimal separator and the field delimiter. With
        /// separator "," and delimiter ",", the delimiter becomes a tab. With ";" and ";", the
        /// separator becomes ",". The comparison is ordinal, and two nulls also match, which sets
        /// the separator to ",".
        /// </summary>
        internal static void EnsureDecimalCsvDelimiterCompatible(SimpleFlatographySettings s)
        {
            if (s == null) return;
            if (!string.Equals(s.ExportDecimalSeparator, s.ExportCsvDelimiter, StringComparison.Ordinal)) return;
            if (s.ExportDecimalSeparator == ",") s.ExportCsvDelimiter = "\t";
            else s.ExportDecimalSeparator = ",";
        }

        /// <summary>
        /// Only the default export property ids get the fallback "list", and only when their entry
        /// is missing or blank. No other key, including the base columns, receives an entry here.
        /// </summary>
        private static void ApplyMissingExportColumnAggregation(Dictionary<string, string> aggregation)
        {
            if (aggregation == null) return;
            foreach (var propertyId in DefaultExportPropertyIds())
            {
                if (!aggregation.ContainsKey(propertyId) || string.IsNullOrWhiteSpace(aggregation[propertyId]))
                {
                    aggregation[propertyId] = "list";
                }
            }
        }

        /// <summary>
        /// These initializers repeat the fallbacks in ApplyMissingDefaults, so a new instance
        /// already has them. The method is still needed because a loaded value can be null or
        /// blank.
        /// </summary>
        public string FilterPropertyId { get; set; } = "905d0a4f-1e57-4c8f-a276-4b1bf18e6388";
        public string FilterValue { get; set; } = "Квартира";
        public string FilterMode { get; set; } = "filter";
        public string FilterMatch { get; set; } = "equals";
        public string GroupPropertyId { get; set; } = "a0971aee-1482-4858-a81b-21d6dc7a5bd2";
        public string ReadLivingAreaPropertyId { get; set; } = "160273c6-f46a-4a33-bb4b-f41f00303c87";
        public string ReadFullAreaPropertyId { get; set; } = "a76e03cc-8a35-4fc4-a0c9-89dede878355";
        public string ReadTotalAreaPropertyId { get; set; } = "75f34760-e21f-4394-804f-50d72c026cff";
        public string ReadSummerAreaPropertyId { get; set; } = "b8b33f17-fcda-48d6-b400-4955c611e1b4";
        public string ReadSummerAreaWithCoeffPropertyId { get; set; } = "75f34760-e21f-4394-804f-50d72c026cff";
        public string WriteLivingAreaPropertyId { get; set; } = "c3714967-89b3-4623-a0c3-347e610148be";
        public string WriteFullAreaPropertyId { get; set; } = "99f6e6f4-caee-4f4f-84cc-a9f85a441999";
        public string WriteTotalAreaPropertyId { get; set; } = "d4327e0c-d3c2-4df5-8a31-8153f2cbb269";
        public string WriteSummerAreaPropertyId { get; set; } = "79f402b5-c6f7-4bc9-8e08-f944505ce2c8";
        public string WriteSummerAreaWithCoeffPropertyId { get; set; } = "cc7e1cdd-ba63-4341-a8b7-29cc6ba3b9fc";
        /// <summary>
        /// An empty token list counts as missing and is reset to these three tokens.
        /// </summary>
        public List<string> SummerRoomNameTokens { get; set; } = new List<string> { "балкон", "лоджия", "терраса" };
        /// <summary>
        /// ApplyMissingDefaults never touches this bool, or ApartmentTypeAutoExtendEnumeration
        /// below, so a stored false is kept.
        /// </summary>
        public bool AutoWriteLevelTotalsEnabled { get; set; } = true;
        public string CubeObjectType { get; set; } = "element";
        /// <summary>
        /// Starts empty, like ExportColumnOrder. ApplyMissingDefaults treats an empty
        /// ExportPropertyIds or ExportColumnOrder as missing and fills in the defaults.
        /// </summary>
        public List<string> ExportPropertyIds { get; set; } = new List<string>();
        public string ExportCsvDelimiter { get; set; } = ",";
        public string ExportDecimalSeparator { get; set; } = ".";
        public int ExportDecimalPlaces { get; set; } = SimpleFlatographyConstants.DEFAULT_EXPORT_DECIMAL_PLACES;
        public Dictionary<string, string> ExportColumnNames { get; set; } = new Dictionary<string, string>();
        public List<string> ExportColumnOrder { get; set; } = new List<string>();
        public Dictionary<string, bool> ExportColumnEnabled { get; set; } = new Dictionary<string, bool>();
        public Dictionary<string, string> ExportColumnAggregation { get; set; } = new Dictionary<string, string>();
        public string ExportFileNamePartOrder { get; set; } = "projectTemplate";
        public List<string> ExportRemovedBaseColumns { get; set; } = new List<string>();
        public string WriteRoomUsagePropertyId { get; set; } = "36b7de87-3136-4de2-91c3-831de3c9c270";
        public string WriteApartmentTypePropertyId { get; set; } = "3d0e310b-a683-4add-8570-13472a4beb88";
        public string ResidentialUsageLabel { get; set; } = "Жилое";
        public string NonResidentialUsageLabel { get; set; } = "Нежилое";
        public bool ApartmentTypeAutoExtendEnumeration { get; set; } = true;
        public double ApartmentTypeStudioMaxTotalAreaM2 { get; set; } = 30;
        public int ApartmentTypeStudioMaxResidentialRooms { get; set; } = 1;
        public string ApartmentTypeOverflowFallback { get; set; } = "-";
    }
}
