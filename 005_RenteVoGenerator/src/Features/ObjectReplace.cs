/*
 * Declares plain data carriers for replacing objects: ObjectReplaceItem describes one requested
 * replacement, ObjectReplaceResult reports its outcome, and ObjectReplaceUiState holds the values
 * for the UI panel. None of them contains logic. Item and result properties are init-only, so they
 * are fixed once built, while the UI state has settable properties and can be changed after
 * creation.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Renga;

namespace RenteVo.Generator.Features
{
    internal sealed class ObjectReplaceItem
    {
        public int ObjectId { get; init; }
        public int TargetStyleId { get; init; }
        public Guid TargetObjectType { get; init; }
        public bool ConsiderEnclosing { get; init; }
        public int LineStyleId { get; init; }

        // Маршруты:
        public bool SkipReconnect { get; init; }
        /// <summary>
        /// The defaults of 2400 mm height and -20 mm offset match the ObjectReplaceUiState
        /// defaults, so an item built without these values carries the same numbers as a fresh UI
        /// state.
        /// </summary>
        public double HeightMm { get; init; } = 2400.0;
        public double OffsetMm { get; init; } = -20.0;
        /// <summary>
        /// Both maps default to empty, non-null dictionaries of integer keys to integer values, so
        /// lookups work without a null check when no mapping was supplied.
        /// </summary>
        public IReadOnlyDictionary<int, int> PortMap { get; init; }
            = new Dictionary<int, int>();
        public IReadOnlyDictionary<int, int> RouteStyleMap { get; init; }
            = new Dictionary<int, int>();
        public bool CopyObjectProperties { get; init; }
        public bool CopyStyleProperties { get; init; }
        
        /// <summary>Кастомная ориентация из UI интерфейса.</summary>
        public Renga.Placement3D PlacementOverride { get; init; }
        
        /// <summary>Явный признак игнорирования сохранения исходных углов.</summary>
        public bool HasPlacementOverride { get; init; }
    }

    internal sealed class ObjectReplaceResult
    {
        public bool Success { get; init; }
        public int AffectedCount { get; init; }
        public string Error { get; init; }
        /// <summary>
        /// The id arrays and the warning list start empty rather than null, so a failed result can
        /// still be enumerated.
        /// </summary>
        public int[] NewObjectIds { get; init; } = Array.Empty<int>();
        public int[] NewRouteIds { get; init; } = Array.Empty<int>();
        public List<string> Warnings { get; init; } = new List<string>();
    }

    internal sealed class ObjectReplaceUiState
    {
        public int objectId { get; set; }
        public string typeLabel { get; set; }
        public string styleName { get; set; }
        public int styleId { get; set; }
        public string objectType { get; set; }
        public int targetStyleId { get; set; }
        public bool targetInstanceMissing { get; set; }
        public string error { get; set; }
        public bool canReplace { get; set; }
        public bool considerEnclosing { get; set; }
        public int lineStyleId { get; set; }
        public double heightMm { get; set; } = 2400.0;
        public double offsetMm { get; set; } = -20.0;

        /// <summary>
        /// These lists are typed as object, so entries of any shape can be stored; like the
        /// warnings list, they start empty rather than null.
        /// </summary>
        public List<object> styles { get; set; } = new List<object>();
        public List<object> sourcePorts { get; set; } = new List<object>();
        public List<object> targetPorts { get; set; } = new List<object>();
        public List<object> lineStyles { get; set; } = new List<object>();
        public List<object> groups { get; set; } = new List<object>();
        public List<object> routeGroups { get; set; } = new List<object>();
        public List<object> systemStyles { get; set; } = new List<object>();
        public List<string> warnings { get; set; } = new List<string>();

        public int selectionCount { get; set; }
        public int routeCount { get; set; }
        public int skippedCount { get; set; }
    }
}
