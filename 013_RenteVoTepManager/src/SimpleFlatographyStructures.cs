/*
 * Plain data holders for the room-to-group area calculation. RoomExtract carries what is gathered
 * for one room: its areas and its filter, group, section and floor values, each with a flag for an
 * empty property. GroupResultDto carries per-group sums beside the values already written, stale
 * and apartment-type flags, and its member rooms both as ids and as RoomClassificationDto entries.
 * ExportPropertyValueDto holds one export property's value within a group. None of these types has
 * behaviour, and every collection starts non-null.
 */
using System.Collections.Generic;

namespace RenteVo.TepManager
{
    /// <summary>
    /// Per-room snapshot. The *PropertyEmpty flags record that a property had no value, separately
    /// from the value field itself. The two export dictionaries keep a text form and an optional
    /// numeric form for each property id.
    /// </summary>
    internal class RoomExtract
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string RoomNumber { get; set; }
        public string RoomName { get; set; }
        public string GroupingKey { get; set; }
        public string GroupKey { get; set; }
        public bool GroupPropertyEmpty { get; set; }
        public bool RoomIdentityIssue { get; set; }
        public string FilterValue { get; set; }
        public bool FilterPropertyEmpty { get; set; }
        public string FilterPartitionKey { get; set; }
        public string FilterPartitionGroupingKey { get; set; }
        public double LivingArea { get; set; }
        public double FullArea { get; set; }
        public double TotalArea { get; set; }
        public double SummerArea { get; set; }
        public double SummerAreaWithCoeff { get; set; }
        public Dictionary<string, string> ExportPropertyValues { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, double?> ExportPropertyNumericValues { get; set; } = new Dictionary<string, double?>();
        public bool PassedFilter { get; set; }
        public int LevelId { get; set; }
        public string LevelName { get; set; }
        public string SectionKey { get; set; }
        public bool SectionPropertyEmpty { get; set; }
        public int FloorNumber { get; set; }
        /// <summary>
        /// Starts true, unlike the other empty flags. An extract whose floor is never recorded
        /// therefore reads as having an empty floor property, not as floor 0.
        /// </summary>
        public bool FloorPropertyEmpty { get; set; } = true;
        public bool IsSummerRoom { get; set; }
        public string CalculatedUsageKind { get; set; }
        public string WrittenUsageKind { get; set; }
        public bool IsResidentialForCount { get; set; }
    }

    /// <summary>
    /// Calculated per-room values sit next to their Written* counterparts. The written ones are
    /// nullable, so an absent stored value differs from a stored 0.
    /// </summary>
    internal class RoomClassificationDto
    {
        public int RoomId { get; set; }
        public string Name { get; set; }
        public double LivingArea { get; set; }
        public double FullArea { get; set; }
        public double TotalArea { get; set; }
        public double SummerArea { get; set; }
        public double SummerAreaWithCoeff { get; set; }
        public bool IsSummerRoom { get; set; }
        public double? WrittenLivingArea { get; set; }
        public double? WrittenFullArea { get; set; }
        public double? WrittenTotalArea { get; set; }
        public double? WrittenSummerArea { get; set; }
        public double? WrittenSummerAreaWithCoeff { get; set; }
        public string CalculatedUsageKind { get; set; }
        public string WrittenUsageKind { get; set; }
        public bool UsageStale { get; set; }
        public string CalculatedApartmentType { get; set; }
        public string WrittenApartmentType { get; set; }
        public bool ApartmentTypeStale { get; set; }
    }

    internal class ExportPropertyValueDto
    {
        public string PropertyId { get; set; }
        public string Value { get; set; }
        public double? NumericValue { get; set; }
        /// <summary>
        /// The numeric form and the sum are nullable, so a value with no numeric reading or no sum
        /// holds null rather than 0.
        /// </summary>
        public double? Sum { get; set; }
    }

    /// <summary>
    /// One group result, identified by its level, section, group and filter partition. The Sum*
    /// fields hold calculated totals and the WrittenSum* fields hold nullable stored ones, with
    /// stale flags beside them.
    /// </summary>
    internal class GroupResultDto
    {
        public int LevelId { get; set; }
        public string LevelName { get; set; }
        public string SectionKey { get; set; }
        public string GroupKey { get; set; }
        public string FilterPartitionKey { get; set; }
        public double SumLivingArea { get; set; }
        public double SumFullArea { get; set; }
        public double SumTotalArea { get; set; }
        public double SumSummerArea { get; set; }
        public double SumSummerAreaWithCoeff { get; set; }
        public int ResidentialRoomCount { get; set; }
        public bool IsEmptyGroup { get; set; }
        public bool HasRoomIdentityIssues { get; set; }
        public bool WrittenAreasStale { get; set; }
        public double? WrittenSumLivingArea { get; set; }
        public double? WrittenSumFullArea { get; set; }
        public double? WrittenSumTotalArea { get; set; }
        public double? WrittenSumSummerArea { get; set; }
        public double? WrittenSumSummerAreaWithCoeff { get; set; }
        public string CalculatedApartmentType { get; set; }
        public string WrittenApartmentType { get; set; }
        public bool ApartmentTypeStale { get; set; }
        public bool ApartmentTypeUnmapped { get; set; }
        public bool ApartmentTypeAmbiguous { get; set; }
        public bool ApartmentTypeInternalMismatch { get; set; }
        public string ApartmentTypePropertyKind { get; set; }
        public bool UsageStale { get; set; }
        /// <summary>
        /// RoomIds and Rooms both describe the member rooms. Both start as empty lists, not null.
        /// </summary>
        public List<int> RoomIds { get; set; } = new List<int>();
        public List<ExportPropertyValueDto> ExportValues { get; set; } = new List<ExportPropertyValueDto>();
        public List<RoomClassificationDto> Rooms { get; set; } = new List<RoomClassificationDto>();
    }
}
