/*
 * Computes per-level room data and proposed group-path matches for a plan request in Renga, and
 * reads, registers and writes the string property that stores a level's group path.
 * CollectScopedMatches walks levels from lowest to highest sort elevation. For each level it turns
 * room outlines into centroid points, emits JSON rows, builds groups from filtered rooms, resolves
 * a path and matches groups against it, carrying path points and templates up to later levels.
 * Level path blobs and the path property id are memoized in fields that BeginLevelPlanRequestMemo
 * and ResetLevelPlanRequestMemo clear. The static helpers serialize points and geometry to JSON
 * and pick floor numbers for a set of room ids.
 */
using Velveren.Import.Renga;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renga;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace RenteVo.TepManager
{
    internal partial class SimpleFlatographyHandler : TepManagerHandlerBase, ITepMessageHandler
    {
        /// <summary>
        /// Returns the proposed matches for the request's scope and fills the out collections along
        /// the way; roomById is an optional lookup handed to ResolvePlanRoomObject when fetching
        /// room objects.
        /// </summary>
        private List<GroupPathMatch> CollectScopedMatches(
            CalculateRequest request,
            IProject project,
            IModelObjectCollection objects,
            List<RoomExtract> allRooms,
            Dictionary<int, double> elevMap,
            int anchorLevelId,
            bool includeProposed,
            out List<GroupCentroid> allGroups,
            out List<RoomPlanPoint> allPlanRooms,
            out JArray roomRows,
            out ResolvedPath anchorPath,
            out List<string> skippedLevels,
            IReadOnlyDictionary<int, IModelObject> roomById = null)
        {
            // Every out parameter gets a fresh empty value first, so callers receive non-null
            // collections and a default ResolvedPath even when no level yields anything.
            allGroups = new List<GroupCentroid>();
            allPlanRooms = new List<RoomPlanPoint>();
            roomRows = new JArray();
            anchorPath = new ResolvedPath();
            skippedLevels = new List<string>();
            var matches = new List<GroupPathMatch>();
            // Точки пути и шаблоны, полученные на нижнем уровне скоупа, переносятся на верхние этажи.
            List<ValueTuple<double, double>> scopePoints = null;
            // Both stay null until a level produces matches from a non-empty point list;
            // scopeTemplates is only ever replaced from levels that are not upper carrier levels.
            List<GroupContourTemplate> scopeTemplates = null;

            var scope = NumberingScope.FromRequest(request, anchorLevelId);
            var roomsByLevel = IndexRoomsByLevel(allRooms);
            // buildingScope is the negation of scope.BuildingView; when true, only the anchor
            // level outputs rows and groups, and lower levels only feed path points and numbering.
            var buildingScope = !scope.BuildingView;
            double anchorZ = GetLevelSortElevation(anchorLevelId, elevMap);
            // Levels with non-positive ids are dropped and the rest sorted ascending by sort
            // elevation, so lower levels run first and can hand their path to the levels above.
            var levelOrder = roomsByLevel.Keys
                .Where(id => id > 0)
                .OrderBy(id => GetLevelSortElevation(id, elevMap))
                .ToList();
            if (buildingScope)
            {
                // Only the anchor and levels strictly below its elevation remain; another level at
                // exactly the anchor's elevation is dropped.
                levelOrder = levelOrder
                    .Where(id => id == anchorLevelId || GetLevelSortElevation(id, elevMap) < anchorZ)
                    .ToList();
                // The anchor is appended when it had no indexed rooms, so it is still processed
                // with an empty room list and anchorPath is still resolved; in buildingScope the
                // anchor is therefore always processed last.
                if (!levelOrder.Contains(anchorLevelId))
                {
                    levelOrder.Add(anchorLevelId);
                }
            }

            foreach (var lid in levelOrder)
            {
                {
                    double levelElevation = GetLevelSortElevation(lid, elevMap);
                    string levelName = LevelDisplayName(objects, lid, allRooms);
                    // Without buildingScope every processed level outputs rows and groups; with it
                    // only the anchor does.
                    bool outputRequested = !buildingScope || lid == anchorLevelId;

                    roomsByLevel.TryGetValue(lid, out var rooms);
                    // A level with no indexed rooms gets an empty list, so the loops below simply
                    // do nothing for it.
                    rooms = rooms ?? new List<RoomExtract>();

                    foreach (var r in rooms)
                    {
                        // Rooms outside the scope's sections are left out of everything, including
                        // plan points and output rows.
                        if (!scope.IncludesSection(r.SectionKey))
                        {
                            continue;
                        }

                        // Контур строится по всем помещениям скоупа, независимо от фильтра.
                        IModelObject roomObject = ResolvePlanRoomObject(objects, roomById, r.Id);
                        // A centroid is computed only for outlines of at least three points; a
                        // room without one gets no plan point but still gets a row marked
                        // outline-failed with null cx and cy.
                        var outline = _roomPlanOutlines.GetOutline(roomObject);
                        (double, double)? centroid = outline != null && outline.Count >= 3
                            ? GroupPathMatching.Centroid(outline)
                            : null;

                        if (centroid != null)
                        {
                            // allPlanRooms accumulates points from every processed level;
                            // planRoomsForLevel below selects this level's entries back out by
                            // LevelId.
                            allPlanRooms.Add(new RoomPlanPoint
                            {
                                Id = r.Id,
                                GroupKey = r.GroupKey,
                                FamilyKey = r.FilterValue,
                                SectionKey = r.SectionKey,
                                GroupPropertyEmpty = r.GroupPropertyEmpty,
                                FloorNumber = r.FloorNumber,
                                FloorPropertyEmpty = r.FloorPropertyEmpty,
                                LevelId = lid,
                                LevelName = levelName,
                                LevelElevation = levelElevation,
                                X = centroid.Value.Item1,
                                Y = centroid.Value.Item2,
                                Outline = outline
                            });
                        }

                        // Строки вывода — по всем помещениям скоупа (без фильтра).
                        if (outputRequested)
                        {
                            // Name falls back from RoomName to Name; groupKey is blank when the
                            // group property is empty; floorNumber is null unless the floor
                            // property is set and positive, so FloorNumber 0 yields null.
                            roomRows.Add(new JObject
                            {
                                ["id"] = r.Id,
                                ["number"] = r.RoomNumber ?? string.Empty,
                                ["name"] = !string.IsNullOrEmpty(r.RoomName) ? r.RoomName : (r.Name ?? string.Empty),
                                ["groupKey"] = r.GroupPropertyEmpty ? string.Empty : (r.GroupKey ?? string.Empty),
                                ["floorNumber"] = !r.FloorPropertyEmpty && r.FloorNumber > 0
                                    ? (JToken)r.FloorNumber
                                    : JValue.CreateNull(),
                                ["familyKey"] = r.FilterValue ?? string.Empty,
                                ["sectionKey"] = r.SectionKey != null ? new JValue(r.SectionKey) : JValue.CreateNull(),
                                ["levelId"] = lid,
                                ["levelName"] = levelName,
                                ["levelElevation"] = levelElevation,
                                ["passedFilter"] = r.PassedFilter,
                                ["cx"] = centroid != null ? (JToken)centroid.Value.Item1 : JValue.CreateNull(),
                                ["cy"] = centroid != null ? (JToken)centroid.Value.Item2 : JValue.CreateNull(),
                                ["geometryStatus"] = centroid != null
                                    ? (JToken)"outline-ok"
                                    : "outline-failed",
                                ["geometryError"] = centroid != null
                                    ? JValue.CreateNull()
                                    : (JToken)"Контур помещения не получен; подробности в bim-lab.log",
                                ["outline"] = PointsToJson(outline)
                            });
                        }
                    }

                    // Группы уровня считаются по помещениям, прошедшим фильтр.
                    var filteredRoomIds = new HashSet<int>(
                        rooms.Where(r => r.PassedFilter).Select(r => r.Id));
                    // Only rooms that both passed the filter and got a centroid take part in
                    // grouping and matching.
                    var planRoomsForLevel = allPlanRooms
                        .Where(r => r.LevelId == lid && filteredRoomIds.Contains(r.Id))
                        .ToList();
                    var useFloorAxis = GroupPathMatching.PreferFloorNumbers(planRoomsForLevel);
                    // Floor digits are preferred on every level in buildingScope, and elsewhere
                    // only when PreferFloorNumbers reports that this level's rooms favor the floor
                    // axis.
                    var preferFloorDigits = buildingScope || useFloorAxis;
                    var levelGroups = GroupPathMatching.BuildGroupsFromRooms(planRoomsForLevel, preferFloorDigits);
                    var pathGroups = GroupPathMatching.GroupsForPath(planRoomsForLevel);
                    List<GroupPathMatch> manualMatches = null;
                    // Manual matches come from the request's group edits, limited to this level's
                    // rooms, and apply only to the anchor in buildingScope with proposals
                    // requested and a manual plan; the start number is passed minus one, so start
                    // 1 gives 0.
                    if (includeProposed && IsManualPlan(request) && buildingScope && lid == anchorLevelId)
                    {
                        manualMatches = GroupPathMatching.MatchesFromGroupEdits(
                            FilterGroupEditsToRooms(request.GroupEdits, planRoomsForLevel),
                            planRoomsForLevel,
                            ScopeStartNumber(request) - 1);
                    }
                    // The path is treated as single-floor outside buildingScope, and inside it
                    // when the floor axis is not used.
                    bool pathSingleFloor = !buildingScope || !useFloorAxis;
                    var resolved = ResolveLevelPath(
                        objects, lid, allRooms, roomsByLevel, elevMap, pathGroups, request, manualMatches,
                        roomById, pathSingleFloor, allPlanRooms);
                    // Once a lower level has produced matches from path points, a single-floor
                    // level takes those points instead of its own, and the kept templates too when
                    // there are any; otherwise its own resolved templates stay.
                    if (pathSingleFloor && scopePoints != null && scopePoints.Count > 0)
                    {
                        resolved.Points = scopePoints;
                        if (scopeTemplates != null && scopeTemplates.Count > 0)
                        {
                            resolved.Templates = scopeTemplates;
                        }
                    }
                    // anchorPath keeps the anchor's resolved path, including any points inherited
                    // from below.
                    if (lid == anchorLevelId) anchorPath = resolved;

                    // An upper carrier level lies above the anchor outside buildingScope; when its
                    // path has a template whose contour has three or more points, its groups come
                    // from its matches instead of levelGroups.
                    bool upperCarrierLevel = !buildingScope
                        && lid != anchorLevelId
                        && levelElevation > anchorZ;
                    bool upperHasTemplates = upperCarrierLevel
                        && resolved.Templates != null
                        && resolved.Templates.Any(t => t?.Contour != null && t.Contour.Count >= 3);
                    if (outputRequested && !upperHasTemplates)
                    {
                        allGroups.AddRange(levelGroups);
                    }

                    // Without proposals, levels still contribute rows, plan points and groups but
                    // no matches, and scopePoints is never set.
                    if (!includeProposed)
                    {
                        continue;
                    }

                    var levelMatches = manualMatches;
                    if (levelMatches == null)
                    {
                        if (resolved.Points != null && resolved.Points.Count > 0)
                        {
                            // For an upper carrier level with usable templates an empty group list
                            // is passed, so matching is driven by the templates and room points
                            // alone.
                            levelMatches = ResolvePlanMatches(
                                upperHasTemplates ? new List<GroupCentroid>() : levelGroups,
                                planRoomsForLevel,
                                resolved.Points,
                                resolved.Templates,
                                ScopeStartNumber(request) - 1,
                                request);
                        }
                        else if (planRoomsForLevel.Count > 0)
                        {
                            // A level with filtered rooms but no path is listed in skippedLevels
                            // only when its output was requested, so lower levels in buildingScope
                            // are skipped silently; a level with neither rooms nor path reaches
                            // the null check below and is skipped there.
                            if (!outputRequested)
                            {
                                continue;
                            }

                            skippedLevels.Add(levelName);
                            continue;
                        }
                    }

                    if (levelMatches == null || levelMatches.Count == 0)
                    {
                        continue;
                    }

                    // Matches are stamped with the level id and elevation so that the
                    // buildingScope trim below can tell levels apart.
                    GroupPathMatching.StampMatchLevel(levelMatches, lid, levelElevation);
                    matches.AddRange(levelMatches);

                    if (upperHasTemplates && outputRequested)
                    {
                        // Groups of an upper carrier level are derived here from its matches; if
                        // it produced none, the level adds no groups at all.
                        allGroups.AddRange(GroupsCutByMatches(levelMatches, planRoomsForLevel));
                    }

                    // Only a level that produced matches passes on its points; templates for later
                    // levels come from numbered path groups when any exist, else from the resolved
                    // templates, and upper carrier levels never replace them.
                    if (resolved.Points != null && resolved.Points.Count > 0)
                    {
                        scopePoints = resolved.Points;
                        if (!upperCarrierLevel)
                        {
                            var numberedTemplates = TemplatesFromNumberedGroups(pathGroups);
                            scopeTemplates = numberedTemplates.Count > 0
                                ? numberedTemplates
                                : resolved.Templates;
                        }
                    }

                }
            }

            // Numbering runs once over the matches of every processed level, starting at
            // ScopeStartNumber; in buildingScope the lower levels' matches are still present here
            // and are removed only afterwards.
            if (includeProposed && matches.Count > 0)
            {
                // Outside buildingScope the rooms go through IgnoreFloorDigitsAboveAnchor before
                // numbering, using the anchor id and elevation; in buildingScope all plan rooms
                // are passed unchanged.
                var displayFloorByRoom = buildingScope
                    ? allPlanRooms
                    : IgnoreFloorDigitsAboveAnchor(allPlanRooms, anchorLevelId, anchorZ);
                GroupPathMatching.AssignScopedNumbers(
                    matches,
                    ScopeStartNumber(request),
                    scope.ActiveSectionKey,
                    displayFloorByRoom);
            }

            // В представлении здания остаются только помещения и матчи уровня anchorLevelId.
            if (buildingScope)
            {
                // roomRows and allGroups need no trim here, since they were filled only for the
                // anchor level.
                allPlanRooms.RemoveAll(r => r.LevelId != anchorLevelId);
                matches.RemoveAll(m => m.LevelId != anchorLevelId);
                if (IsManualPlan(request))
                {
                    // Manual paint floor numbers are assigned after the trim, so they see only the
                    // anchor's matches.
                    GroupPathMatching.AssignManualPaintFloorNumbers(matches);
                }
            }

            // The levels count includes every processed level, including the lower ones used only
            // for paths in buildingScope.
            _logger.Debug(
                "SimpleFlatography: scoped matches view={View} section={Section} levels={Levels} matches={Matches} skipped={Skipped}",
                request?.PlanViewMode,
                request?.ActiveSectionKey,
                levelOrder.Count,
                matches.Count,
                skippedLevels.Count);

            return matches;
        }

        /// <summary>
        /// Payload for a plan request when no level can be resolved: levelId 0 and the plan mode,
        /// defaulting to auto when the request or its mode is null.
        /// </summary>
        private static JObject CreateNoLevelPlanPayload(CalculateRequest request)
        {
            return new JObject
            {
                ["requestPlanMode"] = request?.PlanMode ?? "auto",
                ["levelId"] = 0,
                ["hint"] = "Выделите уровень (или помещение уровня) в модели Renga"
            };
        }

        /// <summary>
        /// Resolves the plan level from the current selection: a selected level object wins at
        /// once, otherwise the first selected object whose level resolves to a positive id is used;
        /// returns false with levelId 0 and a null name when nothing qualifies.
        /// </summary>
        private bool TryResolvePlanLevel(IModelObjectCollection objects, out int levelId, out string levelName)
        {
            levelId = 0;
            levelName = null;
            var selectedIds = TepManagerSelectionHelper.GetSelectedObjectIds(Handling);
            if (selectedIds == null || selectedIds.Count == 0)
            {
                return false;
            }

            int fallbackLevelId = 0;
            string fallbackName = null;
            foreach (var id in selectedIds)
            {
                // Selected ids that no longer map to an object are skipped.
                var obj = objects.GetById(id);
                if (obj == null)
                {
                    continue;
                }

                if (!TryResolveLevel(obj, objects, out int candidateId, out var candidateName))
                {
                    continue;
                }

                if (candidateId <= 0)
                {
                    continue;
                }

                // A selected level overrides an earlier fallback, even when a room was selected
                // before it.
                if (obj is ILevel)
                {
                    levelId = candidateId;
                    levelName = candidateName;
                    return true;
                }

                // Only the first non-level candidate is kept; later ones do not replace it.
                if (fallbackLevelId == 0)
                {
                    fallbackLevelId = candidateId;
                    fallbackName = candidateName;
                }
            }

            if (fallbackLevelId <= 0)
            {
                return false;
            }

            levelId = fallbackLevelId;
            levelName = fallbackName;
            return true;
        }

        /// <summary>
        /// Per-level cache of the path blob; null results are cached too, so a level without the
        /// property is read once until the memo is reset.
        /// </summary>
        private string ReadLevelPathBlob(IModelObjectCollection objects, int levelId)
        {
            if (_levelPathBlobMemo.TryGetValue(levelId, out var memo))
            {
                return memo;
            }

            var blob = ReadLevelPathBlobCore(objects, levelId);
            _levelPathBlobMemo[levelId] = blob;
            return blob;
        }

        /// <summary>
        /// Returns null when the level or its container is missing, the id is not a GUID, the
        /// property is absent or not a string, the value is blank, or any call throws; non-blank
        /// values are trimmed.
        /// </summary>
        private string ReadLevelPathBlobCore(IModelObjectCollection objects, int levelId)
        {
            try
            {
                var container = objects.GetById(levelId)?.GetProperties();
                var propId = ResolveGroupPathPropertyId();
                if (container == null || !Guid.TryParse(propId, out var guid) || !container.Contains(guid))
                {
                    return null;
                }

                var p = container.GetS(propId);
                if (p == null || p.Type != PropertyType.PropertyType_String)
                {
                    return null;
                }

                var raw = p.GetStringValue();
                return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the selected object ids only when the request asks for selected-only; null
        /// otherwise, meaning no selection filter applies.
        /// </summary>
        private HashSet<int> SelectedIdsIfNeeded(CalculateRequest request)
        {
            return request != null && request.UseSelectedOnly
                ? new HashSet<int>(TepManagerSelectionHelper.GetSelectedObjectIds(Handling))
                : null;
        }

        /// <summary>
        /// Builds one candidate per level in elevMap, marking it as numbered when the level has a
        /// non-blank path blob or numbered rooms, and lets PickNearestLowerSourceLevel choose
        /// relative to currentLevelId; returns 0 when elevMap is null or empty.
        /// </summary>
        private int PickNearestLowerPathSourceLevel(
            List<RoomExtract> allRooms,
            Dictionary<int, List<RoomExtract>> roomsByLevel,
            Dictionary<int, double> elevMap,
            int currentLevelId,
            IModelObjectCollection objects)
        {
            if (elevMap == null || elevMap.Count == 0)
            {
                return 0;
            }

            if (roomsByLevel == null)
            {
                // roomsByLevel is optional and is rebuilt from allRooms when not supplied.
                roomsByLevel = IndexRoomsByLevel(allRooms);
            }

            var levelsWithRooms = new HashSet<int>();
            foreach (var kv in roomsByLevel)
            {
                if (LevelHasNumberedRooms(kv.Value))
                {
                    levelsWithRooms.Add(kv.Key);
                }
            }

            var candidates = new List<(int LevelId, double Elevation, bool HasNumbering)>(elevMap.Count);
            foreach (var kv in elevMap)
            {
                // This reads the blob of every level in elevMap; each read goes through the
                // per-level memo.
                var pathBlob = ReadLevelPathBlob(objects, kv.Key);
                bool hasNumbering = !string.IsNullOrWhiteSpace(pathBlob) || levelsWithRooms.Contains(kv.Key);
                candidates.Add((kv.Key, kv.Value, hasNumbering));
            }

            return GroupPathMatching.PickNearestLowerSourceLevel(candidates, currentLevelId);
        }

        /// <summary>
        /// A level counts as numbered when any filtered room has a set positive floor number;
        /// otherwise the group keys of the filtered rooms are checked with
        /// GroupPathCodec.LastNumber and a positive result counts. Null or empty lists, or lists
        /// with no filtered room, give false.
        /// </summary>
        private static bool LevelHasNumberedRooms(List<RoomExtract> rooms)
        {
            if (rooms == null || rooms.Count == 0)
            {
                return false;
            }

            List<string> groupKeys = null;
            for (int i = 0; i < rooms.Count; i++)
            {
                var r = rooms[i];
                if (r == null || !r.PassedFilter)
                {
                    continue;
                }

                if (!r.FloorPropertyEmpty && r.FloorNumber > 0)
                {
                    return true;
                }

                if (groupKeys == null)
                {
                    groupKeys = new List<string>(rooms.Count);
                }
                groupKeys.Add(r.GroupKey);
            }

            return groupKeys != null && GroupPathCodec.LastNumber(groupKeys) > 0;
        }

        /// <summary>
        /// Infers a path for sourceLevelId from its own rooms: filtered rooms in the active section
        /// become plan points, groups with a positive number are ordered for the path, and
        /// result.Points and result.Templates are overwritten with their centroids and contour
        /// templates.
        /// </summary>
        private void InferPathAndTemplatesFromLevelRooms(
            List<RoomExtract> allRooms,
            Dictionary<int, List<RoomExtract>> roomsByLevel,
            IModelObjectCollection objects,
            int sourceLevelId,
            ResolvedPath result,
            IReadOnlyDictionary<int, IModelObject> roomById = null,
            string activeSectionKey = null,
            IReadOnlyList<RoomPlanPoint> knownPlanRooms = null)
        {
            // Returns without touching result when inputs are missing; the same happens below when
            // no room list can be found.
            if (result == null || objects == null || sourceLevelId <= 0)
            {
                return;
            }

            IList<RoomExtract> roomsForPath = null;
            if (roomsByLevel != null && roomsByLevel.TryGetValue(sourceLevelId, out var levelRooms))
            {
                roomsForPath = levelRooms;
            }
            else if (allRooms != null)
            {
                // When roomsByLevel has no entry for the level, allRooms is used instead and
                // filtered by LevelId in the loop.
                roomsForPath = allRooms;
            }

            if (roomsForPath == null)
            {
                return;
            }

            // Контуры из knownPlanRooms используются повторно, без нового чтения геометрии.
            Dictionary<int, RoomPlanPoint> knownByRoomId = null;
            if (knownPlanRooms != null && knownPlanRooms.Count > 0)
            {
                knownByRoomId = new Dictionary<int, RoomPlanPoint>(knownPlanRooms.Count);
                for (int i = 0; i < knownPlanRooms.Count; i++)
                {
                    var p = knownPlanRooms[i];
                    if (p != null && p.Outline != null && p.Outline.Count >= 3)
                    {
                        knownByRoomId[p.Id] = p;
                    }
                }
            }

            var planRooms = new List<RoomPlanPoint>();
            // True exactly when the fallback to allRooms was taken, so rooms of other levels must
            // be dropped.
            bool roomsFromThisLevelOnly = ReferenceEquals(roomsForPath, allRooms);
            for (int ri = 0; ri < roomsForPath.Count; ri++)
            {
                var r = roomsForPath[ri];
                if (r == null || !r.PassedFilter)
                {
                    continue;
                }

                if (roomsFromThisLevelOnly && r.LevelId != sourceLevelId)
                {
                    continue;
                }

                if (!GroupPathMatching.ScopeIncludesSection(r.SectionKey, activeSectionKey))
                {
                    continue;
                }

                List<ValueTuple<double, double>> outline = null;
                double x = 0d;
                double y = 0d;
                // Reused plan points skip outline reading; any other room without a three-point
                // outline is logged and left out of the path.
                if (knownByRoomId != null && knownByRoomId.TryGetValue(r.Id, out var known))
                {
                    outline = known.Outline;
                    x = known.X;
                    y = known.Y;
                }
                else
                {
                    var roomObject = ResolvePlanRoomObject(objects, roomById, r.Id);
                    outline = _roomPlanOutlines.GetOutline(roomObject);
                    if (outline == null || outline.Count < 3)
                    {
                        _logger.Warn(
                            "SimpleFlatography: skipping roomId={RoomId} from inferred path because outline is unavailable",
                            r.Id);
                        continue;
                    }

                    var center = GroupPathMatching.Centroid(outline);
                    x = center.Item1;
                    y = center.Item2;
                }

                planRooms.Add(new RoomPlanPoint
                {
                    Id = r.Id,
                    GroupKey = r.GroupKey,
                    FamilyKey = r.FilterValue,
                    SectionKey = r.SectionKey,
                    GroupPropertyEmpty = r.GroupPropertyEmpty,
                    FloorNumber = r.FloorNumber,
                    FloorPropertyEmpty = r.FloorPropertyEmpty,
                    X = x,
                    Y = y,
                    Outline = outline
                });
            }

            // Empty groups and groups numbered zero or below do not shape the path; if none
            // remain, Points and Templates become empty lists rather than staying unchanged.
            var inferredGroups = GroupPathMatching
                .OrderForPath(GroupPathMatching.GroupsForPath(planRooms)
                    .Where(g => !g.Empty && g.Number > 0)
                    .ToList())
                .ToList();

            result.Points = inferredGroups.Select(g => (g.X, g.Y)).ToList();
            result.Templates = inferredGroups.Select(ToContourTemplate).ToList();
        }

        /// <summary>
        /// Returns the configured id from the active pattern's settings, trimmed, when it is
        /// non-blank, otherwise the built-in fallback id; exceptions while reading settings are
        /// swallowed, and the result, fallback included, is memoized until reset.
        /// </summary>
        private string ResolveGroupPathPropertyId()
        {
            if (_groupPathPropertyIdMemo != null)
            {
                return _groupPathPropertyIdMemo;
            }

            const string fallback = "7d2a1c8e-4b59-4f6e-a3c1-9e8b7d5f2a14";
            string resolved = fallback;
            try
            {
                var configured = ResolveActivePattern().Settings?.GroupPathPropertyId;
                if (!string.IsNullOrWhiteSpace(configured))
                {
                    resolved = configured.Trim();
                }
            }
            catch
            {
            }

            _groupPathPropertyIdMemo = resolved;
            return resolved;
        }

        /// <summary>
        /// Starts a plan request with cleared caches and marks the memo active.
        /// </summary>
        private void BeginLevelPlanRequestMemo()
        {
            ResetLevelPlanRequestMemo();
            _planRequestMemoActive = true;
        }

        /// <summary>
        /// Clears the property id, path blob and active pattern caches and marks the memo inactive.
        /// </summary>
        private void ResetLevelPlanRequestMemo()
        {
            _groupPathPropertyIdMemo = null;
            _levelPathBlobMemo.Clear();
            _activePatternMemo = null;
            _planRequestMemoActive = false;
        }

        /// <summary>
        /// Registers the property as a string named for room group paths when the property manager
        /// has no description for it, then assigns it to the Level type, inside one Renga
        /// operation. A failed description lookup counts as absent; on any exception the operation
        /// is rolled back, rollback errors are ignored and the original exception is rethrown.
        /// </summary>
        private void EnsureGroupPathPropertyOnLevel(IProject project, string propertyId)
        {
            if (project?.PropertyManager == null || !Guid.TryParse(propertyId, out var guid))
            {
                return;
            }

            IPropertyManager pm = project.PropertyManager;
            bool exists = false;
            try
            {
                exists = pm.GetPropertyDescription2(guid) != null;
            }
            catch
            {
                exists = false;
            }

            IOperation op = project.CreateOperation();
            op.Start();
            Guid levelType = default;
            string levelTypeName = default;
            try
            {
                if (!exists)
                {
                    pm.RegisterPropertyS(guid.ToString(), "Путь групп помещений", PropertyType.PropertyType_String);
                }

                // If the Level type does not resolve, the operation still applies with the
                // registration alone.
                if (RengaProjectPropertiesImporter.TryResolveObjectType("Level", out levelTypeName, out levelType))
                {
                    pm.AssignPropertyToTypeS(guid.ToString(), levelType.ToString());
                }

                op.Apply();
            }
            catch
            {
                try
                {
                    op.Rollback();
                }
                catch
                {
                }

                throw;
            }
        }

        /// <summary>
        /// Записывает строковое значение свойства, если контейнер содержит это свойство
        /// и его тип — строка. Ошибки записи не пробрасываются.
        /// </summary>
        private static bool TryWriteStringValueAllowingAny(IPropertyContainer container, string propertyId, string value)
        {
            if (container == null || string.IsNullOrWhiteSpace(propertyId) || value == null)
            {
                return false;
            }

            if (!Guid.TryParse(propertyId, out var guid) || !container.Contains(guid))
            {
                return false;
            }

            var p = container.GetS(propertyId);
            if (p == null)
            {
                return false;
            }

            try
            {
                // The type check sits inside the try, so an exception while reading Type also
                // yields false.
                if (p.Type != PropertyType.PropertyType_String)
                {
                    return false;
                }

                p.SetStringValue(value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Назначает свойство группы помещения на тип Room.
        /// </summary>
        private bool TryAssignGroupPropertyToRoomType(IProject project, Guid guid)
        {
            if (project?.PropertyManager == null)
            {
                return false;
            }

            Guid roomType = default;
            string roomTypeName = default;
            // Returns false without touching the project when the Room type does not resolve.
            if (!RengaProjectPropertiesImporter.TryResolveObjectType("Room", out roomTypeName, out roomType))
            {
                return false;
            }

            try
            {
                project.PropertyManager.AssignPropertyToTypeS(guid.ToString(), roomType.ToString());
                _logger.Info("SimpleFlatography: WriteGroupNumbers assigned {Guid} to Room type", guid);
                return true;
            }
            catch (Exception ex)
            {
                // Assignment failures are logged with the exception and reported as false instead
                // of thrown.
                _logger.Warn(ex, "SimpleFlatography: WriteGroupNumbers AssignPropertyToType failed {Guid}", guid);
                return false;
            }
        }

        /// <summary>
        /// Outer contours come from contours when non-empty, else from contour alone when it has at
        /// least two points, else none. The primary contour is contour when it has two or more
        /// points, else the first outer one; a one-point contour with no contours gives a one-point
        /// contour and an empty contours array. Null holes give an empty array.
        /// </summary>
        private static JObject GroupGeometryJson(
            IReadOnlyList<ValueTuple<double, double>> contour,
            IReadOnlyList<List<ValueTuple<double, double>>> holes,
            IReadOnlyList<List<ValueTuple<double, double>>> contours = null)
        {
            var outer = contours != null && contours.Count > 0
                ? contours
                : contour != null && contour.Count >= 2
                    ? new[] { contour.ToList() }
                    : Array.Empty<List<ValueTuple<double, double>>>();
            var primaryContour = contour != null && contour.Count >= 2
                ? contour
                : outer.Count > 0 ? outer[0] : contour;
            return new JObject
            {
                ["contour"] = PointsToJson(primaryContour),
                ["contours"] = new JArray(outer.Select(c => PointsToJson(c))),
                ["holes"] = new JArray(
                    (holes ?? new List<List<ValueTuple<double, double>>>()).Select(h => PointsToJson(h)))
            };
        }

        /// <summary>
        /// Null gives an empty array; each point becomes an object with x and y in list order.
        /// </summary>
        private static JArray PointsToJson(IReadOnlyList<ValueTuple<double, double>> points)
        {
            var arr = new JArray();
            if (points == null)
            {
                return arr;
            }

            foreach (var p in points)
            {
                arr.Add(new JObject { ["x"] = p.Item1, ["y"] = p.Item2 });
            }

            return arr;
        }

        /// <summary>
        /// Returns the proposed floor of the first room id, in roomIds order, that has a positive
        /// entry; null when none does or an input is null. Ids [4, 7] with floors {4: 0, 7: 3} give
        /// 3.
        /// </summary>
        private static JToken ProposedFloorForRooms(IReadOnlyList<int> roomIds, IReadOnlyDictionary<int, int> proposedFloorByRoom)
        {
            if (roomIds == null || proposedFloorByRoom == null)
            {
                return JValue.CreateNull();
            }

            foreach (var id in roomIds)
            {
                if (proposedFloorByRoom.TryGetValue(id, out var floor) && floor > 0)
                {
                    return floor;
                }
            }

            return JValue.CreateNull();
        }

        /// <summary>
        /// Returns the floor shared by all listed rooms that have a set positive floor, ignoring
        /// rooms not found or without one; floors 5, unset, 5 give 5, while 5 and 6 give null, and
        /// no usable room also gives null.
        /// </summary>
        private static int? ExistingFloorNumber(IReadOnlyList<int> roomIds, IEnumerable<RoomPlanPoint> rooms)
        {
            if (roomIds == null || roomIds.Count == 0 || rooms == null)
            {
                return null;
            }

            // Null entries are dropped and duplicate room ids keep their first occurrence.
            var byId = rooms
                .Where(r => r != null)
                .GroupBy(r => r.Id)
                .ToDictionary(g => g.Key, g => g.First());

            int? found = null;
            foreach (var id in roomIds)
            {
                if (!byId.TryGetValue(id, out var room))
                {
                    continue;
                }

                if (room.FloorPropertyEmpty || room.FloorNumber <= 0)
                {
                    continue;
                }

                if (found == null)
                {
                    found = room.FloorNumber;
                }
                else if (found.Value != room.FloorNumber)
                {
                    return null;
                }
            }

            return found;
        }
    }
}
