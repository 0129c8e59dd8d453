/*
 * Builds the level-plan payload for the SFG plan view. BuildLevelPlanPayload gets the open project
 * and hands off to CollectLevelPlanContext. That method parses the request, scans rooms and
 * levels, resolves an anchor level, collects scoped matches and packs everything into a
 * LevelPlanContext. The collection runs between BeginLevelPlanRequestMemo and
 * ResetLevelPlanRequestMemo, so per-request memo state lasts only for one call. The static helpers
 * choose the numbering path for a level (inferred, stored, or taken from the nearest lower level)
 * and match rooms or groups to that path's points. They also apply user group edits and rebuild or
 * strip room numbering data.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Renga;

namespace RenteVo.TepManager
{
    /// <summary>Обработчик сообщений SFG.* для TepManager.</summary>
    internal partial class SimpleFlatographyHandler : TepManagerHandlerBase, ITepMessageHandler
    {
        /// <summary>
        /// Edit keys are room ids written as strings. An edit is kept only if its key parses as a
        /// positive invariant integer naming a room with a positive Id. For example, edits {"12":3,
        /// "x":1, "99":null} with rooms 12 and 40 give {"12":3}. Null or empty edits are returned
        /// as the same instance, and null rooms yield an empty result.
        /// </summary>
        internal static IReadOnlyDictionary<string, int?> FilterGroupEditsToRooms(
            IReadOnlyDictionary<string, int?> edits,
            IReadOnlyList<RoomPlanPoint> rooms)
        {
            if (edits == null || edits.Count == 0)
                return edits;

            var roomIds = new HashSet<int>();
            if (rooms != null)
            {
                foreach (var r in rooms)
                {
                    if (r != null && r.Id > 0) roomIds.Add(r.Id);
                }
            }

            var filtered = new Dictionary<string, int?>();
            foreach (var kv in edits)
            {
                int rid;
                if (!int.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out rid) || rid <= 0)
                    continue;
                if (!roomIds.Contains(rid)) continue;
                filtered[kv.Key] = kv.Value;
            }
            return filtered;
        }

        /// <summary>Дополняет список совпадений пустыми позициями до наибольшего индекса из правок.</summary>
        internal static void PadPathMatchesForEdits(
            List<GroupPathMatch> matches,
            IReadOnlyDictionary<string, int?> edits,
            int lastBelow)
        {
            // Edit values are zero-based path indices. The list grows so that the highest
            // non-negative index has a slot, and null or negative values are ignored.
            if (matches == null || edits == null || edits.Count == 0) return;

            int minCount = matches.Count;
            foreach (var kv in edits)
            {
                if (!kv.Value.HasValue) continue;
                if (kv.Value.Value >= 0)
                    minCount = Math.Max(minCount, kv.Value.Value + 1);
            }

            // For example, with 2 matches, an edit value of 4 and lastBelow 3, slots 2, 3 and 4
            // are added with ProposedNumber 6, 7 and 8. All of them are unmatched and have no
            // rooms.
            while (matches.Count < minCount)
            {
                int idx = matches.Count;
                matches.Add(new GroupPathMatch
                {
                    PathIndex = idx,
                    ProposedNumber = lastBelow + idx + 1,
                    Matched = false,
                    RoomIds = new List<int>()
                });
            }
        }

        private static int ScopeStartNumber(CalculateRequest request)
        {
            // A null request, a missing StartNumber or any value below 1 (0, -5) all give 1.
            int start = request?.StartNumber ?? 1;
            return start >= 1 ? start : 1;
        }

        private static bool IsBuildingView(CalculateRequest request) =>
            string.Equals(request?.PlanViewMode?.Trim(), "building", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Путь уровня: по его пронумерованным группам (или выбранным вручную), иначе путь
        /// ближайшего нижнего уровня, затем сохранённый путь самого уровня.
        /// </summary>
        private ResolvedPath ResolveLevelPath(
            IModelObjectCollection objects,
            int levelId,
            List<RoomExtract> allRooms,
            Dictionary<int, List<RoomExtract>> roomsByLevel,
            Dictionary<int, double> elevMap,
            IReadOnlyList<GroupCentroid> groups,
            CalculateRequest request,
            IReadOnlyList<GroupPathMatch> manualMatches = null,
            IReadOnlyDictionary<int, IModelObject> roomById = null,
            bool preferLowerPath = false,
            IReadOnlyList<RoomPlanPoint> knownPlanRooms = null)
        {
            // Manual matches drive the path only in manual plan mode and only when at least one of
            // them is marked Matched.
            bool manualWithSelection = IsManualPlan(request) && manualMatches != null
                && manualMatches.Any(m => m.Matched);
            List<(double X, double Y)> inferred;
            // In the manual case, each matched entry becomes a centroid at its target point,
            // numbered by ProposedFloorNumber when positive, else by ProposedNumber. Otherwise the
            // path is inferred from non-empty groups with positive numbers. Null groups give an
            // empty path.
            inferred = GroupPathMatching.InferPath(manualWithSelection
                ? manualMatches.Where(m => m.Matched)
                    .Select(m => new GroupCentroid
                    {
                        Number = m.ProposedFloorNumber > 0 ? m.ProposedFloorNumber : m.ProposedNumber,
                        X = m.TargetX,
                        Y = m.TargetY
                    }).ToList()
                : (groups ?? Array.Empty<GroupCentroid>()).Where(g => !g.Empty && g.Number > 0).ToList());

            var result = new ResolvedPath { Inferred = inferred };
            string stored = ReadLevelPathBlob(objects, levelId);
            int sourceId = 0;
            // Reading the level's own stored document also fills Stored and Templates on the
            // result. The branches below may overwrite those fields.
            bool hadOwnStored = TryTakeDocument(stored, result);

            // The path inferred on this level wins unless the caller asks for the lower path. Its
            // templates come from the groups argument, replacing any stored templates, even when
            // the path came from manual matches.
            if (!preferLowerPath && inferred.Count > 0)
            {
                result.Points = inferred;
                result.Templates = TemplatesFromNumberedGroups(groups);
            }
            else
            {
                // Taking the lower level's document replaces Stored, HasStored and Templates with
                // that level's values. From there on, result.Stored holds the lower level's path
                // rather than this level's own.
                sourceId = PickNearestLowerPathSourceLevel(allRooms, roomsByLevel, elevMap, levelId, objects);
                if (sourceId > 0)
                {
                    if (TryTakeDocument(ReadLevelPathBlob(objects, sourceId), result))
                    {
                        result.Points = result.Stored;
                    }
                    else
                    {
                        // When the lower level has no stored document, its path and templates are
                        // inferred from its rooms.
                        InferPathAndTemplatesFromLevelRooms(allRooms, roomsByLevel, objects, sourceId, result, roomById,
                            request?.ActiveSectionKey, knownPlanRooms);
                    }
                }

                if (result.Points == null || result.Points.Count == 0)
                {
                    if (inferred.Count > 0)
                        result.Points = inferred;
                }
                // The level's own stored path is the last fallback. It only matters when neither
                // the lower level nor inference produced points, so Stored has not been replaced
                // by then.
                if ((result.Points == null || result.Points.Count == 0) && hadOwnStored)
                    result.Points = result.Stored;
            }

            // Templates are topped up whenever the final points are not the inferred list itself,
            // checked by reference. sourceId may still be 0 here, in which case
            // FillTemplatesFromNumberedSource picks the lower level itself.
            if ((inferred.Count == 0 || preferLowerPath) && !ReferenceEquals(result.Points, inferred))
            {
                FillTemplatesFromNumberedSource(result, allRooms, roomsByLevel, objects, elevMap, levelId, sourceId,
                    roomById, request?.ActiveSectionKey, knownPlanRooms);
            }

            return result;
        }

        /// <summary>
        /// Если у результата нет контурных шаблонов, берёт их с ближайшего нижнего уровня.
        /// </summary>
        private void FillTemplatesFromNumberedSource(
            ResolvedPath result,
            List<RoomExtract> allRooms,
            Dictionary<int, List<RoomExtract>> roomsByLevel,
            IModelObjectCollection objects,
            Dictionary<int, double> elevMap,
            int levelId,
            int sourceId,
            IReadOnlyDictionary<int, IModelObject> roomById = null,
            string activeSectionKey = null,
            IReadOnlyList<RoomPlanPoint> knownPlanRooms = null)
        {
            if (result == null) return;
            // A template counts only if its contour has at least 3 points. One such template is
            // enough to leave the result unchanged.
            if (result.Templates != null && result.Templates.Any(t => t?.Contour != null && t.Contour.Count >= 3))
                return;

            if (sourceId <= 0)
                sourceId = PickNearestLowerPathSourceLevel(allRooms, roomsByLevel, elevMap, levelId, objects);
            if (sourceId <= 0) return;

            var fromSource = new ResolvedPath();
            // Inference goes into a scratch ResolvedPath, so only its templates reach the result.
            // Its points are discarded, and templates are replaced only when the source produced
            // at least one.
            InferPathAndTemplatesFromLevelRooms(allRooms, roomsByLevel, objects, sourceId, fromSource, roomById,
                activeSectionKey, knownPlanRooms);
            if (fromSource.Templates != null && fromSource.Templates.Count > 0)
                result.Templates = fromSource.Templates;
        }

        private static bool TryTakeDocument(string blob, ResolvedPath result)
        {
            // A blank blob, a failed decode or a document without points returns false and leaves
            // the result untouched.
            if (string.IsNullOrWhiteSpace(blob) ||
                !GroupPathCodec.TryDecodeDocument(blob, out var doc) ||
                doc.Points == null || doc.Points.Count == 0)
                return false;

            result.HasStored = true;
            result.Stored = doc.Points;
            result.StoredIsReference = doc.IsReference;
            // On success the stored points, the reference flag and the templates all overwrite the
            // result's fields. Missing groups become an empty list.
            result.Templates = doc.Groups ?? new List<GroupContourTemplate>();
            return true;
        }

        private static List<GroupPathMatch> ResolvePlanMatches(
            List<GroupCentroid> groups,
            List<RoomPlanPoint> planRooms,
            List<(double X, double Y)> pathPoints,
            IReadOnlyList<GroupContourTemplate> templates,
            int lastBelow,
            CalculateRequest request)
        {
            // Without path points there is nothing to match, so edits are not applied either.
            if (pathPoints == null || pathPoints.Count == 0)
                return new List<GroupPathMatch>();

            List<GroupPathMatch> matches;
            // Strategies are tried in order: numbered groups first, then contour templates with at
            // least 3 points, then plain path points.
            if (groups != null && groups.Count(g => !g.Empty && g.Number > 0) >= 1)
            {
                matches = GroupPathMatching.MatchGroups(pathPoints, groups, lastBelow, 2500d);
            }
            else if (templates != null && templates.Any(t => t?.Contour != null && t.Contour.Count >= 3))
            {
                // нет пронумерованных групп: комнаты распределяются по контурам шаблонов
                matches = GroupPathMatching.AssignRoomsToContours(templates, planRooms, pathPoints, lastBelow);
            }
            else
            {
                // нет ни групп, ни шаблонов: комнаты распределяются по точкам пути
                matches = GroupPathMatching.AssignRoomsToPath(pathPoints, planRooms, lastBelow, 2500d);
            }

            // Edits are filtered to the plan's rooms, then padded so that an edit pointing past
            // the current matches has a slot. Only then are they applied. Local numbers are
            // assigned last, so they see the edited matches.
            var planEdits = FilterGroupEditsToRooms(request?.GroupEdits, planRooms);
            PadPathMatchesForEdits(matches, planEdits, lastBelow);
            GroupPathMatching.ApplyGroupEdits(matches, planEdits, planRooms);
            GroupPathMatching.AssignLocalNumbers(matches, lastBelow);
            return matches;
        }

        private static List<GroupContourTemplate> TemplatesFromNumberedGroups(IEnumerable<GroupCentroid> groups)
        {
            return GroupPathMatching.OrderForPath(groups)
                .Select(ToContourTemplate)
                .ToList();
        }

        private static GroupContourTemplate ToContourTemplate(GroupCentroid g)
        {
            if (g == null) return null;
            // The single Contour is preferred when it has at least 3 points. Otherwise the first
            // entry of Contours with at least 3 points is used.
            List<(double X, double Y)> contour = g.Contour?.Count >= 3
                ? g.Contour
                : g.Contours?.FirstOrDefault(c => c != null && c.Count >= 3);
            if (contour == null || contour.Count < 3) return null;
            return new GroupContourTemplate
            {
                Number = g.Number,
                FamilyKey = g.FamilyKey ?? string.Empty,
                SectionKey = g.SectionKey,
                Contour = contour.ToList(),
                X = g.X,
                Y = g.Y
            };
        }

        private JObject BuildLevelPlanPayload(JToken data, bool getDrawRooms)
        {
            var project = Handling.Import?.GetProject();
            // Without an open model, an error is sent and null is returned.
            if (project?.Model == null)
            {
                SendError("Проект не открыт");
                return null;
            }

            var context = CollectLevelPlanContext(data, project, getDrawRooms);
            // A null context means a message has already been sent, either the no-level payload or
            // an error.
            return context?.ToPayload();
        }

        private LevelPlanContext CollectLevelPlanContext(JToken data, IProject project, bool includeProposed)
        {
            // The finally block resets the memo even when collection throws, so no state carries
            // over to the next request.
            BeginLevelPlanRequestMemo();
            try
            {
                var request = ParseLevelPlanRequest(data);
                // Forcing "floor" makes IsBuildingView false. Together with requireSelection
                // (which is !includeProposed), this stops the building-view fallback for the
                // anchor level.
                if (!includeProposed)
                    request.PlanViewMode = "floor";

                var objects = project.Model.GetObjects();
                var (preservedRooms, elevMap) = ScanRoomsAndLevels(objects, SelectedIdsIfNeeded(request));
                var allRooms = ExtractRoomsForPlan(project, request, objects, preservedRooms, out var roomById);

                // When no anchor level resolves, the client still gets an SFG.LevelPlan message
                // with the no-level payload.
                if (!TryResolveAnchorLevel(objects, request, allRooms, elevMap, !includeProposed, out int levelId, out string levelName))
                {
                    TepManagerWeb.SendMessage("SFG.LevelPlan", CreateNoLevelPlanPayload(request));
                    return null;
                }

                _logger.Debug(
                    "SimpleFlatography: GetLevelPlan mode={Mode} view={View} section={Section} edits={Edits} live levelId={LevelId} '{LevelName}'",
                    request.PlanMode, request.PlanViewMode, request.ActiveSectionKey, request.GroupEdits?.Count ?? 0, levelId, levelName);

                var matches = CollectScopedMatches(request, project, objects, allRooms, elevMap, levelId, includeProposed,
                    out var proposalGroups, out var planRoomPoints, out var roomRows, out var path, out var skippedLevels,
                    roomById);

                // Calculation rooms are the plan rooms whose extracted room passed the filter,
                // matched by Id.
                var passedIds = new HashSet<int>();
                if (allRooms != null)
                {
                    foreach (var r in allRooms)
                    {
                        if (r != null && r.PassedFilter) passedIds.Add(r.Id);
                    }
                }
                var calculationRooms = planRoomPoints.Where(r => passedIds.Contains(r.Id)).ToList();

                // StoredPath is the stored path when one was taken. Otherwise, when nothing was
                // inferred but points exist (for example, inferred from the lower level's rooms),
                // those points are used. Else it is null.
                return new LevelPlanContext
                {
                    Request = request,
                    LevelId = levelId,
                    LevelName = levelName,
                    Groups = proposalGroups,
                    PlanRooms = planRoomPoints,
                    CalculationRooms = calculationRooms,
                    RoomRows = roomRows,
                    SectionKeys = CollectSectionKeys(allRooms),
                    InferredPath = path.Inferred,
                    StoredPath = path.HasStored
                        ? path.Stored
                        : path.Inferred.Count == 0 && path.Points.Count > 0
                            ? path.Points
                            : (List<(double X, double Y)>)null,
                    StoredIsReference = path.StoredIsReference,
                    PathPoints = path.Points,
                    Matches = matches,
                    SkippedLevels = skippedLevels
                };
            }
            finally
            {
                ResetLevelPlanRequestMemo();
            }
        }

        private bool TryResolveAnchorLevel(
            IModelObjectCollection objects,
            CalculateRequest request,
            List<RoomExtract> allRooms,
            Dictionary<int, double> elevMap,
            bool requireSelection,
            out int levelId,
            out string levelName)
        {
            // The level found by TryResolvePlanLevel always wins. The fallback below applies only
            // in building view and when a selection is not required.
            if (TryResolvePlanLevel(objects, out levelId, out levelName))
                return true;

            if (requireSelection || !IsBuildingView(request))
                return false;

            // The fallback picks the lowest level, by sort elevation, among rooms with a positive
            // LevelId. If there are none, FirstOrDefault gives 0 and the method fails.
            levelId = (allRooms ?? new List<RoomExtract>())
                .Where(r => r != null && r.LevelId > 0)
                .Select(r => r.LevelId)
                .Distinct()
                .OrderBy(id => GetLevelSortElevation(id, elevMap))
                .FirstOrDefault();
            if (levelId <= 0)
                return false;

            levelName = LevelDisplayName(objects, levelId, allRooms);
            return true;
        }

        private static string LevelDisplayName(IModelObjectCollection objects, int levelId, IEnumerable<RoomExtract> rooms)
        {
            // The name is taken from the first room on the level that has one, then from the model
            // object's name. Last comes the fixed prefix plus the invariant id, e.g. prefix + "7".
            var fromRoom = rooms?.FirstOrDefault(r => r != null && r.LevelId == levelId && !string.IsNullOrWhiteSpace(r.LevelName));
            if (fromRoom != null)
                return fromRoom.LevelName;

            var level = objects?.GetById(levelId);
            if (level != null && !string.IsNullOrWhiteSpace(level.Name))
                return level.Name;

            return "Уровень " + levelId.ToString(CultureInfo.InvariantCulture);
        }

        private List<RoomExtract> ExtractRoomsForPlan(
            IProject project,
            CalculateRequest request,
            IModelObjectCollection objects,
            IReadOnlyList<IModelObject> rooms,
            out Dictionary<int, IModelObject> roomById)
        {
            // When no preserved rooms are passed in, the rooms are read from the project, honoring
            // UseSelectedOnly.
            if (rooms == null)
                rooms = GetRooms(project, request.UseSelectedOnly, objects);

            // Null entries are skipped. If ids repeat, the last object wins.
            roomById = new Dictionary<int, IModelObject>(rooms.Count);
            foreach (var r in rooms)
            {
                if (r != null) roomById[r.Id] = r;
            }
            return ExtractRooms(project, request, true, objects, rooms);
        }

        private static List<string> CollectSectionKeys(List<RoomExtract> rooms)
        {
            var list = new List<string>();
            // Keys are deduplicated case-insensitively, keeping the first spelling, then sorted.
            // For example, "B", "a", "A" give "a", "B". Null and empty keys are skipped.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (rooms == null) return list;
            foreach (var r in rooms)
            {
                var key = r?.SectionKey;
                if (string.IsNullOrEmpty(key) || !seen.Add(key)) continue;
                list.Add(key);
            }
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>Группировка комнат по уровням за один проход.</summary>
        private static Dictionary<int, List<RoomExtract>> IndexRoomsByLevel(List<RoomExtract> allRooms)
        {
            // Rooms keep their input order within each level. Rooms with LevelId 0 are grouped
            // under key 0 like any other.
            var map = new Dictionary<int, List<RoomExtract>>();
            if (allRooms == null) return map;
            foreach (var r in allRooms)
            {
                if (r == null) continue;
                if (!map.TryGetValue(r.LevelId, out var list))
                {
                    list = new List<RoomExtract>();
                    map[r.LevelId] = list;
                }
                list.Add(r);
            }
            return map;
        }

        private static IModelObject ResolvePlanRoomObject(IModelObjectCollection objects,
            IReadOnlyDictionary<int, IModelObject> roomById, int roomId)
        {
            // The cache is used first. A missing or null entry falls back to looking the object up
            // in the model.
            if (roomById != null && roomById.TryGetValue(roomId, out var cached) && cached != null)
                return cached;
            return objects?.GetById(roomId);
        }

        private static List<GroupCentroid> GroupsCutByMatches(
            IReadOnlyList<GroupPathMatch> matches,
            IReadOnlyList<RoomPlanPoint> rooms)
        {
            // Each room maps to PathIndex + 1 of a matched match that lists it. If a room appears
            // in several matches, the last one wins. For example, a room in the match with
            // PathIndex 2 gets floor number 3.
            var propByRoom = new Dictionary<int, int>();
            if (matches != null)
            {
                foreach (var m in matches)
                {
                    if (m?.RoomIds == null || !m.Matched) continue;
                    foreach (var id in m.RoomIds)
                        propByRoom[id] = m.PathIndex + 1;
                }
            }

            var cutRooms = new List<RoomPlanPoint>(rooms?.Count ?? 0);
            if (rooms != null)
            {
                foreach (var r in rooms)
                {
                    if (r == null) continue;
                    // Copies start with both group and floor properties marked empty, so the
                    // rebuilt groups depend only on the match numbering. The source rooms are not
                    // modified.
                    var copy = new RoomPlanPoint
                    {
                        Id = r.Id,
                        X = r.X,
                        Y = r.Y,
                        Outline = r.Outline,
                        FamilyKey = r.FamilyKey,
                        SectionKey = r.SectionKey,
                        GroupPropertyEmpty = true,
                        FloorPropertyEmpty = true
                    };
                    if (propByRoom.TryGetValue(r.Id, out int num) && num > 0)
                    {
                        copy.FloorNumber = num;
                        copy.FloorPropertyEmpty = false;
                    }
                    cutRooms.Add(copy);
                }
            }

            var groups = GroupPathMatching.BuildGroupsFromRooms(cutRooms, true);
            foreach (var g in groups)
            {
                // Group keys are cleared on non-empty groups.
                if (g != null && !g.Empty) g.GroupKey = string.Empty;
            }
            return groups;
        }

        /// <summary>
        /// Комнаты уровней выше опорного теряют номер этажа: остаются только идентификатор, уровень и секция.
        /// </summary>
        private static List<RoomPlanPoint> IgnoreFloorDigitsAboveAnchor(
            List<RoomPlanPoint> rooms,
            int anchorLevelId,
            double anchorZ)
        {
            if (rooms == null || rooms.Count == 0) return rooms;
            var result = new List<RoomPlanPoint>(rooms.Count);
            foreach (var r in rooms)
            {
                // Only rooms on another level that sits strictly higher than anchorZ are stripped.
                // Their coordinates, outline and family key are dropped as well. Rooms at equal
                // elevation on other levels and null entries pass through unchanged.
                if (r != null && r.LevelId != anchorLevelId && r.LevelElevation > anchorZ)
                {
                    result.Add(new RoomPlanPoint
                    {
                        Id = r.Id,
                        LevelId = r.LevelId,
                        LevelElevation = r.LevelElevation,
                        SectionKey = r.SectionKey,
                        FloorPropertyEmpty = true
                    });
                }
                else
                    result.Add(r);
            }
            return result;
        }

    }
}
