using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Velveren.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace RenteVo.TepManager
{
    /// <summary>
    /// Simple Flatography (selection-only) backend.
    /// </summary>
    internal partial class SimpleFlatographyHandler : TepManagerHandlerBase, ITepMessageHandler
    {
        /// <summary>
        /// Returns the group number already assigned to the given room ids if every assigned id
        /// parses to the same positive group number; otherwise null (unassigned, or the targets
        /// span more than one group).
        /// </summary>
        /// <param name="roomIds">Ids of the rooms being targeted.</param>
        /// <param name="rooms">Read-only snapshot of canvas rooms to resolve ids against.</param>
        /// <returns>A single positive group number, or null when unassigned / mixed.</returns>
        internal static int? ExistingGroupNumber(
            IReadOnlyList<int> roomIds,
            IEnumerable<RoomPlanPoint> rooms)
        {
            if (roomIds == null || roomIds.Count == 0 || rooms == null) return null;
            // Duplicate room ids collapse to their first occurrence, so ToDictionary cannot throw
            // on a repeated key. Null entries are dropped before r.Id is read.
            var byId = rooms
                .Where(r => r != null)
                .GroupBy(r => r.Id)
                .ToDictionary(g => g.Key, g => g.First());
            // This holds the first positive group seen and is compared against every later
            // assigned target.
            int? single = null;
            foreach (var id in roomIds)
            {
                // Ids that are absent from the snapshot or whose group property is empty are
                // skipped, so they never force a null result on their own.
                if (!byId.TryGetValue(id, out var r) || r.GroupPropertyEmpty) continue;
                // Keys that fail to parse, and group numbers of zero or below, count as unassigned
                // rather than as a conflicting group.
                if (!GroupPathCodec.TryParseGroupNumber(r.GroupKey, out int g) || g <= 0) continue;
                if (!single.HasValue)
                {
                    single = g;
                }
                else if (single.Value != g)
                {
                    // The first differing group number ends the scan, because the targets then
                    // span more than one group.
                    return null;
                }
            }
            // This stays null when no target carried a parsable positive group. For example, ids
            // {3, 7, 9} with groups 4, 4 and empty return 4, and groups 4 and 5 return null.
            return single;
        }

        /// <summary>
        /// Pure Windows Explorer ordering for strings: shlwapi.StrCmpLogicalW (no padding or transformation applied).
        /// </summary>
        private sealed class NaturalStringComparer : IComparer<string>
        {
            public static readonly NaturalStringComparer Instance = new NaturalStringComparer();

            /// <summary>
            /// StrCmpLogicalW is only available on Windows, where shlwapi.dll exists.
            /// </summary>
            [DllImport("shlwapi.dll", EntryPoint = "StrCmpLogicalW", CharSet = CharSet.Unicode)]
            private static extern int StrCmpLogicalW(string psz1, string psz2);

            public int Compare(string x, string y)
            {
                // Two nulls, or the same instance, compare equal before the native call is
                // reached.
                if (ReferenceEquals(x, y)) return 0;
                // Null sorts before any non-null string, so the native comparer never receives a
                // null pointer.
                if (x == null) return -1;
                if (y == null) return 1;
                // The native comparer treats digit runs as numbers, so "Room 2" sorts before "Room
                // 10".
                return StrCmpLogicalW(x, y);
            }
        }

        /// <summary>
        /// Currently active pattern: settings + raw JSON definitions + persisted session state.
        /// </summary>
        private readonly struct ActivePattern
        {
            public ActivePattern(
                SimpleFlatographySettings settings,
                List<JObject> definitions,
                SimpleFlatographySession session)
            {
                // Settings is not defaulted and can therefore still be null.
                Settings = settings;
                // A null definitions list is replaced with an empty list, so readers can enumerate
                // it without a null check.
                Definitions = definitions ?? new List<JObject>();
                // A null session is replaced with a new, default session, so its state is always
                // readable.
                Session = session ?? new SimpleFlatographySession();
            }

            public SimpleFlatographySettings Settings { get; }
            public List<JObject> Definitions { get; }
            public SimpleFlatographySession Session { get; }
        }

        /// <summary>
        /// Resolution result for a single group's footprint comparison path.
        /// </summary>
        private sealed class ResolvedPath
        {
            /// <summary>Stored path source-frame coordinates, or null when unavailable.</summary>
            public List<(double X, double Y)> Stored { get; set; }

            /// <summary>True when <see cref="Stored"/> is a usable source-frame outline.</summary>
            public bool HasStored { get; set; }

            /// <summary>True when the stored outline is a source-frame reference to live geometry.</summary>
            public bool StoredIsReference { get; set; }

            /// <summary>Authoritative outline used for actual comparison/matching.</summary>
            public List<(double X, double Y)> Points { get; set; } = new List<(double X, double Y)>();

            /// <summary>Inferred outline, kept for diagnostics.</summary>
            public List<(double X, double Y)> Inferred { get; set; } = new List<(double X, double Y)>();

            /// <summary>
            /// Ordered footprint templates; empty when none are available.
            /// </summary>
            public List<GroupContourTemplate> Templates { get; set; } = new List<GroupContourTemplate>();
        }

        /// <summary>
        /// Per-level placement context.
        /// </summary>
        private sealed partial class LevelPlanContext
        {
            public CalculateRequest Request { get; set; }
            public int LevelId { get; set; }
            public string LevelName { get; set; }
            public List<GroupCentroid> Groups { get; set; }
            /// <summary>Rooms on this level.</summary>
            public List<RoomPlanPoint> PlanRooms { get; set; }
            /// <summary>Rooms included in the calculation on this level.</summary>
            public List<RoomPlanPoint> CalculationRooms { get; set; }
            public JArray RoomRows { get; set; }
            public List<string> SectionKeys { get; set; }
            /// <summary>Inferred footprint of the selected group on this level (source-frame scratch path).</summary>
            public List<(double X, double Y)> InferredPath { get; set; }
            /// <summary>Frozen/stored footprint of the selected group on this level (source-frame scratch path).</summary>
            public List<(double X, double Y)> StoredPath { get; set; }
            /// <summary>True when <see cref="StoredPath"/> holds source-frame reference geometry.</summary>
            public bool StoredIsReference { get; set; }
            /// <summary>Authoritative footprint used for matching.</summary>
            public List<(double X, double Y)> PathPoints { get; set; }
            /// <summary>Optional multi-group match segments.</summary>
            public List<GroupPathMatch> Matches { get; set; }
            public List<string> SkippedLevels { get; set; }
        }
    }
}
