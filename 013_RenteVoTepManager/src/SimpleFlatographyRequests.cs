/*
 * Defines plain property bags with no behaviour of their own. The base holds the group ids, the
 * ids of the per-room area, usage and apartment-type properties to write, the room-name token
 * lists and the apartment-type thresholds. CalculateRequest adds filtering, read-side ids,
 * level-total ids, export layout and plan options. WriteLevelTotalsRequest stands apart and pairs
 * one target object id with three area sums and the ids to write them to. Every list and
 * dictionary except GroupEdits starts non-null.
 */
using System.Collections.Generic;

namespace RenteVo.TepManager
{
    /// <summary>
    /// Members shared by CalculateRequest. Most of them have same-named counterparts in
    /// SimpleFlatographySettings.
    /// </summary>
    internal class SimpleFlatographyRequestBase
    {
        public string GroupPropertyId { get; set; }
        public string GroupPathPropertyId { get; set; }
        public string WriteLivingAreaPropertyId { get; set; }
        public string WriteFullAreaPropertyId { get; set; }
        public string WriteTotalAreaPropertyId { get; set; }
        public string WriteSummerAreaPropertyId { get; set; }
        public string WriteSummerAreaWithCoeffPropertyId { get; set; }
        public string WriteRoomUsagePropertyId { get; set; }
        public string WriteApartmentTypePropertyId { get; set; }
        public string ResidentialUsageLabel { get; set; }
        public string NonResidentialUsageLabel { get; set; }
        public string ApartmentTypeOverflowFallback { get; set; }
        public bool UseSelectedOnly { get; set; }
        public List<string> ResidentialRoomNameTokens { get; set; } = new List<string>();
        public List<string> NonResidentialRoomNameTokens { get; set; } = new List<string>();
        public List<string> ApartmentTypeEnumValues { get; set; } = new List<string>();
        public bool ApartmentTypeAutoExtendEnumeration { get; set; } = true;
        /// <summary>
        /// These are the same 30 and 1 that SimpleFlatographySettings.ApplyMissingDefaults restores
        /// when a stored value is zero or negative, so a request that has not been filled still
        /// carries matching thresholds.
        /// </summary>
        public double ApartmentTypeStudioMaxTotalAreaM2 { get; set; } = 30;
        public int ApartmentTypeStudioMaxResidentialRooms { get; set; } = 1;
        public List<string> SummerRoomNameTokens { get; set; } = new List<string>();
    }

    internal class CalculateRequest : SimpleFlatographyRequestBase
    {
        public string FilterPropertyId { get; set; }
        public string FilterValue { get; set; }
        /// <summary>
        /// FilterMode and FilterMatch start with the same strings the settings class falls back to
        /// when these values are blank.
        /// </summary>
        public string FilterMode { get; set; } = "filter";
        public string FilterMatch { get; set; } = "equals";
        public bool SkipRoomsWithoutFilterValue { get; set; }
        public bool GroupByFilterValue { get; set; }
        public string SectionPropertyId { get; set; }
        public string FloorNumberPropertyId { get; set; }
        public string ReadLivingAreaPropertyId { get; set; }
        public string ReadFullAreaPropertyId { get; set; }
        public string ReadTotalAreaPropertyId { get; set; }
        public string ReadSummerAreaPropertyId { get; set; }
        public string ReadSummerAreaWithCoeffPropertyId { get; set; }
        public string WriteLevelLivingAreaPropertyId { get; set; }
        public string WriteLevelFullAreaPropertyId { get; set; }
        public string WriteLevelTotalAreaPropertyId { get; set; }
        public List<string> ExportPropertyIds { get; set; } = new List<string>();
        public string ExportCsvDelimiter { get; set; } = ",";
        public string ExportDecimalSeparator { get; set; } = ".";
        /// <summary>
        /// There is no range check here. The settings class resets values outside 0 to 6 to this
        /// same constant.
        /// </summary>
        public int ExportDecimalPlaces { get; set; } = SimpleFlatographyConstants.DEFAULT_EXPORT_DECIMAL_PLACES;
        public Dictionary<string, string> ExportColumnNames { get; set; } = new Dictionary<string, string>();
        public List<string> ExportColumnOrder { get; set; } = new List<string>();
        public Dictionary<string, bool> ExportColumnEnabled { get; set; } = new Dictionary<string, bool>();
        public Dictionary<string, string> ExportColumnAggregation { get; set; } = new Dictionary<string, string>();
        public List<string> ExportRemovedBaseColumns { get; set; } = new List<string>();
        public string ExportFileNamePartOrder { get; set; } = "projectTemplate";
        public string CubeObjectType { get; set; }
        public string CubeStyleName { get; set; }
        public bool AutoWriteLevelTotalsEnabled { get; set; }
        public bool SkipRoomsWithoutGroupNumber { get; set; }
        /// <summary>
        /// GroupEdits has no initializer, so unlike the other collections it stays null unless it
        /// is assigned. Its values are nullable, so a key can map to null.
        /// </summary>
        public Dictionary<string, int?> GroupEdits { get; set; }
        public string PlanMode { get; set; }
        /// <summary>
        /// Nullable, so an unset start number stays distinct from 0.
        /// </summary>
        public int? StartNumber { get; set; }
        public string PlanViewMode { get; set; }
        public string ActiveSectionKey { get; set; }
    }

    /// <summary>
    /// Not derived from the base class. Its three property ids match the WriteLevel* ids that
    /// CalculateRequest carries, and the target object id and sums are supplied per write.
    /// </summary>
    internal class WriteLevelTotalsRequest
    {
        public int TargetObjectId { get; set; }
        public double SumLivingArea { get; set; }
        public double SumFullArea { get; set; }
        public double SumTotalArea { get; set; }
        public string WriteLevelLivingAreaPropertyId { get; set; }
        public string WriteLevelFullAreaPropertyId { get; set; }
        public string WriteLevelTotalAreaPropertyId { get; set; }
    }
}
