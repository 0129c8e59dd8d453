/*
 * Plain data shapes passed between ChecksHandler and PropertyOverrideScanner. Filter options come
 * from formula assignments, scan hits and an auto-reset count go back as results, and reset items
 * carry object/property pairs parsed from the client. All properties are init-only, so an instance
 * is fixed once it is built.
 */
using System;
using System.Collections.Generic;

namespace RenteVo.Modules.Checks
{
    /// <summary>
    /// One formula-driven property on one object type. SendFilters builds both filter lists from
    /// these.
    /// </summary>
    internal sealed class FormulaPropertyAssignment
    {
        public Guid PropertyId { get; init; }
        public string PropertyName { get; init; }
        public Guid ObjectTypeId { get; init; }
        public string ObjectTypeName { get; init; }
        public string Expression { get; init; }
    }

    internal sealed class ScanPropertySnapshot
    {
        public Guid PropertyId { get; init; }
        public string DisplayValue { get; init; }
        public string ValueAfterReset { get; init; }
    }

    internal sealed class ScanObjectSnapshot
    {
        public int ObjectId { get; init; }
        public Guid ObjectTypeId { get; init; }
        public string ObjectTypeName { get; init; }
        public IReadOnlyDictionary<Guid, ScanPropertySnapshot> Properties { get; init; }
    }

    /// <summary>
    /// One scan result row. ChecksHandler sends each one to the client with its GUIDs as strings
    /// and null strings replaced by empty strings.
    /// </summary>
    internal sealed class PropertyOverrideHit
    {
        public int ObjectId { get; init; }
        public Guid ObjectTypeId { get; init; }
        public string ObjectTypeName { get; init; }
        public Guid PropertyId { get; init; }
        public string PropertyName { get; init; }
        public string Value { get; init; }
    }

    internal sealed class CheckFilterOption
    {
        public string Id { get; init; }
        public string Name { get; init; }
    }

    internal sealed class PropertyResetItem
    {
        public int ObjectId { get; init; }
        public Guid PropertyId { get; init; }
    }

    internal sealed class PropertyOverrideScanResult
    {
        /// <summary>
        /// Starts as an empty list, so a result built without hits still has a Hits list that can
        /// be counted.
        /// </summary>
        public List<PropertyOverrideHit> Hits { get; init; } = new List<PropertyOverrideHit>();
        public int AutoResetCount { get; init; }
    }
}
