/*
 * Builds the JSON payload that describes one level's plan: the rooms, the groups with their
 * existing and proposed numbers and floors, the list of levels, and path details. Room ids from
 * matched Matches are first mapped to their proposed group number and floor. Group entries then
 * come from one of two sources. One is Matches, plus a solo entry for each room that is in no
 * match. The other is Groups, where each group takes its proposal from the room-id maps. Finally
 * the JObjects in RoomRows are changed in place with the proposals and returned under "rooms".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace RenteVo.TepManager;

internal partial class SimpleFlatographyHandler : TepManagerHandlerBase, ITepMessageHandler
{
    private sealed partial class LevelPlanContext
    {
        /// <summary>
        /// Reads the context's room lists, Matches, Groups, RoomRows and Request, and returns a new
        /// JObject. The only side effect is the added proposal properties on the RoomRows objects.
        /// </summary>
        public JObject ToPayload()
        {
            // CalculationRooms wins over PlanRooms when both are set. If both are null the room
            // list is empty, so no lookups succeed.
            var rooms = CalculationRooms ?? PlanRooms ?? new List<RoomPlanPoint>();
            var roomsById = new Dictionary<int, RoomPlanPoint>(rooms.Count);
            foreach (var room in rooms)
            {
                // Null rooms are skipped. For a duplicate id the first room in list order is kept.
                if (room != null && !roomsById.ContainsKey(room.Id)) roomsById[room.Id] = room;
            }

            // These maps are keyed by room id, not group id: every room of a
            // matched group maps to that group's proposed number and floor.
            var assignmentByRoom = new Dictionary<int, int>();
            // A room is only recorded here when its match's proposed floor is positive. A later
            // lookup for a room whose proposed floor was 0 finds nothing.
            var proposedFloorByRoom = new Dictionary<int, int>();
            var matchedGroupRoomIds = new HashSet<int>();
            // When the request names no floor-number property, every floorNumber and
            // proposedFloorNumber below is emitted as null.
            var floorEnabled = !string.IsNullOrWhiteSpace(Request?.FloorNumberPropertyId);
            if (Matches != null)
            {
                foreach (var match in Matches.Where(x => x.Matched && x.RoomIds != null))
                {
                    foreach (var id in match.RoomIds!)
                    {
                        // If a room id appears in several matched matches, the last one in Matches
                        // order sets its number.
                        assignmentByRoom[id] = match.ProposedNumber;
                        if (match.ProposedFloorNumber > 0) proposedFloorByRoom[id] = match.ProposedFloorNumber;
                        matchedGroupRoomIds.Add(id);
                    }
                }
            }

            var groupsArray = new JArray();
            // True when ExistingGroupNumber returns a value for at least one group.
            var hasRoomMatches = Groups != null && Groups.Any(g => ExistingGroupNumber(g.RoomIds, rooms).HasValue);
            // The mode is trimmed and compared without case, so " Manual " counts. A null PlanMode
            // means not manual.
            var manualPlanMode = Request != null && string.Equals(Request.PlanMode?.Trim(), "manual", StringComparison.OrdinalIgnoreCase);

            // The match-based branch runs when there are matches and either no group has an
            // existing number or the plan mode is manual. For example, matches with numbered
            // groups in "auto" mode take the Groups branch below. If Matches is null, the Groups
            // branch always runs.
            if (Matches != null && (!hasRoomMatches || manualPlanMode))
            {
                foreach (var g in Matches)
                {
                    // In manual mode unmatched matches produce no entry. Otherwise they are
                    // emitted with an empty key and unmatched set to true.
                    if (manualPlanMode && !g.Matched) continue;
                    var geometry = GroupGeometryJson(g.Contour, g.Holes, g.Contours);
                    var existingNumber = ExistingGroupNumber(g.RoomIds, CalculationRooms ?? PlanRooms);
                    var groupRooms = new List<RoomPlanPoint>();
                    if (g.RoomIds != null)
                    {
                        foreach (var rid in g.RoomIds)
                        {
                            if (roomsById.TryGetValue(rid, out var gr)) groupRooms.Add(gr);
                        }
                    }
                    // When none of the match's rooms are found in roomsById, or all of them are
                    // flagged GroupPropertyEmpty, the group key is blanked. The entry is also
                    // marked empty.
                    var groupPropertiesEmpty = groupRooms.Count == 0 || groupRooms.All(r => r.GroupPropertyEmpty);
                    var key = groupPropertiesEmpty ? string.Empty : g.GroupKey ?? string.Empty;
                    // The match's own section key is used first. Otherwise the rooms' section key
                    // is used when they share one, and null when there are no rooms.
                    var sectionKey = g.SectionKey
                        ?? groupRooms.Select(r => r.SectionKey).Distinct().SingleOrDefault();
                    // The first positive level id among the rooms is used, and the match's LevelId
                    // is the fallback.
                    var levelId = groupRooms.Select(r => r.LevelId).FirstOrDefault(id => id > 0);
                    if (levelId <= 0) levelId = g.LevelId;
                    var levelName = groupRooms.Select(r => r.LevelName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
                    var levelElevation = groupRooms.Select(r => r.LevelElevation).FirstOrDefault();
                    if (levelElevation == 0 && g.LevelElevation != 0) levelElevation = g.LevelElevation;
                    // For a matched group, "key" is the proposed number as an invariant string, so
                    // 12 becomes "12".
                    groupsArray.Add(new JObject
                    {
                        ["key"] = g.Matched ? g.ProposedNumber.ToString(CultureInfo.InvariantCulture) : string.Empty,
                        ["groupKey"] = key,
                        ["familyKey"] = g.FamilyKey ?? string.Empty,
                        ["sectionKey"] = sectionKey != null ? new JValue(sectionKey) : JValue.CreateNull(),
                        ["levelId"] = levelId,
                        ["levelName"] = levelName ?? string.Empty,
                        ["levelElevation"] = levelElevation,
                        ["number"] = existingNumber.HasValue ? (JToken)existingNumber.Value : JValue.CreateNull(),
                        ["proposedNumber"] = g.Matched ? (JToken)g.ProposedNumber : JValue.CreateNull(),
                        ["floorNumber"] = floorEnabled ? (ExistingFloorNumber(g.RoomIds, CalculationRooms ?? PlanRooms) is var n && n.HasValue ? (JToken)n.Value : JValue.CreateNull()) : JValue.CreateNull(),
                        ["proposedFloorNumber"] = floorEnabled && g.Matched && g.ProposedFloorNumber > 0 ? (JToken)g.ProposedFloorNumber : JValue.CreateNull(),
                        ["pathIndex"] = g.PathIndex,
                        ["empty"] = !g.Matched || groupPropertiesEmpty,
                        ["matched"] = g.Matched,
                        ["unmatched"] = !g.Matched,
                        ["cx"] = g.TargetX,
                        ["cy"] = g.TargetY,
                        ["roomIds"] = new JArray(g.RoomIds ?? new List<int>()),
                        ["contour"] = geometry["contour"],
                        ["contours"] = geometry["contours"],
                        ["holes"] = geometry["holes"]
                    });
                }

                // This set holds the rooms of every match, matched or not. So the rooms of
                // unmatched matches that were skipped in manual mode get no solo entry and do not
                // appear among the groups.
                var assigned = new HashSet<int>(
                    Matches
                        .Where(m => m.RoomIds != null)
                        .SelectMany(m => m.RoomIds!));
                foreach (var room in (CalculationRooms ?? PlanRooms ?? new List<RoomPlanPoint>())
                             .Where(r => !assigned.Contains(r.Id)))
                {
                    // Each room left over becomes its own unmatched, empty entry with no existing
                    // or proposed numbers. Its floor number is shown only when the floor property
                    // is set on the room and is positive.
                    var solo = GroupPathMatching.SoloRoomGroup(room, true);
                    var geometry = GroupGeometryJson(solo.Contour, solo.Holes, solo.Contours);
                    groupsArray.Add(new JObject
                    {
                        ["key"] = string.Empty,
                        ["groupKey"] = string.Empty,
                        ["familyKey"] = room.FamilyKey ?? string.Empty,
                        ["sectionKey"] = room.SectionKey != null ? new JValue(room.SectionKey) : JValue.CreateNull(),
                        ["levelId"] = room.LevelId,
                        ["levelName"] = room.LevelName ?? string.Empty,
                        ["levelElevation"] = room.LevelElevation,
                        ["number"] = JValue.CreateNull(),
                        ["proposedNumber"] = JValue.CreateNull(),
                        ["floorNumber"] = floorEnabled && !room.FloorPropertyEmpty && room.FloorNumber > 0 ? (JToken)room.FloorNumber : JValue.CreateNull(),
                        ["proposedFloorNumber"] = JValue.CreateNull(),
                        ["pathIndex"] = JValue.CreateNull(),
                        ["empty"] = true,
                        ["matched"] = false,
                        ["unmatched"] = true,
                        ["cx"] = solo.X,
                        ["cy"] = solo.Y,
                        ["roomIds"] = new JArray(solo.RoomIds ?? new List<int>()),
                        ["contour"] = geometry["contour"],
                        ["contours"] = geometry["contours"],
                        ["holes"] = geometry["holes"]
                    });
                }
            }
            else
            {
                // When Groups is null, this branch adds no group entries at all.
                foreach (var g in Groups ?? new List<GroupCentroid>())
                {
                    int? proposed = null;
                    bool matched = false;
                    if (g.RoomIds != null)
                    {
                        foreach (var rid in g.RoomIds)
                        {
                            // The proposal comes from the first room, in RoomIds order, that has
                            // an assignment. Other rooms of the group are not checked for a
                            // different number.
                            if (assignmentByRoom.TryGetValue(rid, out var n))
                            {
                                proposed = n;
                                matched = true;
                                break;
                            }
                        }
                    }

                    // With Matches present, a non-empty group with no proposal counts as
                    // unmatched. An empty group counts as unmatched only when none of its rooms
                    // belonged to a matched match. With Matches null the flag stays false.
                    bool unmatchedMatch = !g.Empty && proposed == null && Matches != null;
                    if (g.Empty && Matches != null)
                        unmatchedMatch = g.RoomIds == null || !g.RoomIds.Any(matchedGroupRoomIds.Contains);

                    int? pathIdx = null;
                    if (Matches != null && g.RoomIds != null)
                    {
                        foreach (var m in Matches)
                        {
                            // The path index comes from the first match, matched or not, that
                            // shares any room id with the group.
                            if (m.RoomIds != null && g.RoomIds.Any(id => m.RoomIds.Contains(id)))
                            {
                                pathIdx = m.PathIndex;
                                break;
                            }
                        }
                    }

                    var geometryClosed = GroupGeometryJson(g.Contour, g.Holes, g.Contours);
                    int? existingNumber = ExistingGroupNumber(g.RoomIds, rooms);
                    // A group stays empty unless at least one of its rooms is found in roomsById
                    // with a non-empty group property. Room ids missing from the map count as
                    // empty.
                    var groupPropertiesEmpty = true;
                    if (g.RoomIds != null)
                    {
                        foreach (var id in g.RoomIds)
                        {
                            if (roomsById.TryGetValue(id, out var room) && !room.GroupPropertyEmpty)
                            {
                                groupPropertiesEmpty = false;
                                break;
                            }
                        }
                    }
                    // Here "key" and "groupKey" both carry the group key. In the match branch,
                    // "key" holds the proposed number instead.
                    var groupKey = groupPropertiesEmpty ? string.Empty : g.GroupKey ?? string.Empty;
                    // Level fields come from the first group room found in roomsById. If none is
                    // found they default to 0, an empty name and 0.0.
                    var groupRoom = g.RoomIds != null
                        ? g.RoomIds.Select(id => roomsById.TryGetValue(id, out var r) ? r : null).FirstOrDefault(r => r != null)
                        : null;
                    groupsArray.Add(new JObject
                    {
                        ["key"] = groupKey,
                        ["groupKey"] = groupKey,
                        ["familyKey"] = g.FamilyKey ?? string.Empty,
                        ["sectionKey"] = g.SectionKey != null ? new JValue(g.SectionKey) : JValue.CreateNull(),
                        ["levelId"] = groupRoom?.LevelId ?? 0,
                        ["levelName"] = groupRoom?.LevelName ?? string.Empty,
                        ["levelElevation"] = groupRoom?.LevelElevation ?? 0d,
                        ["number"] = existingNumber.HasValue ? (JToken)existingNumber.Value : JValue.CreateNull(),
                        ["proposedNumber"] = proposed.HasValue ? (JToken)proposed.Value : JValue.CreateNull(),
                        ["floorNumber"] = floorEnabled && ExistingFloorNumber(g.RoomIds, rooms) is var fn && fn.HasValue ? (JToken)fn.Value : JValue.CreateNull(),
                        ["proposedFloorNumber"] = floorEnabled && proposed.HasValue ? ProposedFloorForRooms(g.RoomIds, proposedFloorByRoom) : JValue.CreateNull(),
                        ["pathIndex"] = pathIdx.HasValue ? (JToken)pathIdx.Value : JValue.CreateNull(),
                        ["empty"] = groupPropertiesEmpty,
                        ["matched"] = matched,
                        ["unmatched"] = unmatchedMatch,
                        ["cx"] = g.X,
                        ["cy"] = g.Y,
                        ["roomIds"] = new JArray(g.RoomIds ?? new List<int>()),
                        ["contour"] = geometryClosed["contour"],
                        ["contours"] = geometryClosed["contours"],
                        ["holes"] = geometryClosed["holes"]
                    });
                }
            }

            // Each JObject row gets proposedGroupNumber and, when floors are enabled,
            // proposedFloorNumber for its id. Rows that are not objects, and ids that are missing
            // or not positive, are left untouched. The same objects are returned under "rooms".
            if (RoomRows != null)
            {
                foreach (var t in RoomRows)
                {
                    if (t is not JObject jo) continue;
                    var id = jo["id"]?.Value<int>() ?? 0;
                    if (id > 0 && assignmentByRoom.TryGetValue(id, out var n))
                        jo["proposedGroupNumber"] = n;
                    if (id > 0 && floorEnabled && proposedFloorByRoom.TryGetValue(id, out var flr))
                        jo["proposedFloorNumber"] = flr;
                }
            }

            // For example, 5 matches with 3 matched give 3 matched and 2 unmatched. Without
            // matches, the unmatched count is the number of empty Groups.
            var matchedCount = Matches?.Count(m => m.Matched) ?? 0;
            var unmatchedCount = Matches == null
                ? Groups?.Count(g => g.Empty) ?? 0
                : Matches.Count(m => !m.Matched);

            // Levels are collected from the room rows. Ids that are not positive are dropped. Rows
            // are grouped by id, keeping the first row's name and elevation, and sorted by rising
            // elevation. Rows for level 7 at 3.0 and level 4 at 0.0 give level 4 first.
            var discoveredLevels = (RoomRows ?? new JArray())
                .OfType<JObject>()
                .Select(r => new
                {
                    id = r["levelId"]?.Value<int>() ?? 0,
                    name = r["levelName"]?.ToString() ?? string.Empty,
                    elev = r["levelElevation"]?.Value<double>() ?? 0
                })
                .Where(x => x.id > 0)
                .GroupBy(x => x.id)
                .Select(g => new JObject
                {
                    ["levelId"] = g.Key,
                    ["levelName"] = g.First().name,
                    ["levelElevation"] = g.First().elev
                })
                .OrderBy(v => v["levelElevation"]?.Value<double>() ?? double.MaxValue);

            // Plan mode defaults to "auto" and view mode to "floor". A blank active section key
            // becomes null. planHeavy is set once there are more than 400 room rows. The inferred
            // and stored path flags are true only for non-empty lists.
            return new JObject
            {
                ["requestPlanMode"] = Request?.PlanMode ?? "auto",
                ["planViewMode"] = Request?.PlanViewMode ?? "floor",
                ["activeSectionKey"] = string.IsNullOrWhiteSpace(Request?.ActiveSectionKey)
                    ? JValue.CreateNull()
                    : new JValue(Request.ActiveSectionKey),
                ["sectionKeys"] = new JArray(SectionKeys ?? new List<string>()),
                ["startNumber"] = ScopeStartNumber(Request),
                ["levelId"] = LevelId,
                ["levelName"] = LevelName ?? string.Empty,
                ["floorNumberEnabled"] = floorEnabled,
                ["matchedCount"] = matchedCount,
                ["unmatchedCount"] = unmatchedCount,
                ["planHeavy"] = (RoomRows?.Count ?? 0) > 400,
                ["skippedLevels"] = new JArray(SkippedLevels ?? new List<string>()),
                ["levels"] = new JArray(discoveredLevels),
                ["path"] = new JObject
                {
                    ["points"] = PointsToJson(PathPoints),
                    ["inferred"] = InferredPath != null && InferredPath.Count > 0,
                    ["stored"] = StoredPath != null && StoredPath.Count > 0,
                    ["isReference"] = StoredIsReference
                },
                ["rooms"] = RoomRows ?? new JArray(),
                ["groups"] = groupsArray
            };
        }
    }
}
