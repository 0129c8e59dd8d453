/*
 * Answers two UI messages and turns Renga model rooms into grouped apartment results.
 * HandleCreateCubeElementStyle fills a missing cube type or style from the active pattern and
 * ensures the element style exists. It then counts matching objects and reports back through
 * TepManagerWeb, while HandleResetUserConfig reseeds user settings and resends initial data.
 * ExtractRooms walks the rooms into RoomExtract records, resolving each level through
 * TryGetRoomLevel with a memo kept for that call. BuildGroups groups those records by level,
 * section, filter partition and grouping key, orders them by elevation and natural ordering, and
 * sums each group into a GroupResultDto.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Velveren.Import.Renga;
using Helper = Velveren.Import.Renga.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Renga;
using Velveren.Common;

namespace RenteVo.TepManager
{
    internal partial class SimpleFlatographyHandler : TepManagerHandlerBase, ITepMessageHandler
    {
        /// <summary>
        /// Reads cubeObjectType and cubeStyleName from the message, trying the camelCase key first
        /// and the PascalCase key when that one is absent. Only the element type is accepted. Any
        /// other type, an empty style name or an Ensure error ends in SendError. On success it
        /// sends SFG.CubeElementStyleCreated with the existence and creation flags and the host
        /// count, then a success text that depends on whether the style was newly created.
        /// </summary>
        private void HandleCreateCubeElementStyle(JToken data)
        {
            try
            {
                // With no open project nothing can be ensured, so it returns early; the finally
                // block still sends job-done on this and every other early return.
                var project = Handling.Import?.GetProject();
                if (project == null)
                {
                    SendError("Проект не открыт");
                    return;
                }

                var cubeObjectType = data?["cubeObjectType"]?.ToString() ?? data?["CubeObjectType"]?.ToString();
                var cubeStyleName = data?["cubeStyleName"]?.ToString() ?? data?["CubeStyleName"]?.ToString();
                if (string.IsNullOrWhiteSpace(cubeObjectType) || string.IsNullOrWhiteSpace(cubeStyleName))
                {
                    // ResolveActivePattern is called only when at least one value is missing, and
                    // only the blank values are replaced, so a value sent in the message takes
                    // precedence over the pattern.
                    var pat = ResolveActivePattern().Settings;
                    if (string.IsNullOrWhiteSpace(cubeObjectType))
                        cubeObjectType = pat.CubeObjectType;
                    if (string.IsNullOrWhiteSpace(cubeStyleName))
                        cubeStyleName = pat.CubeStyleName;
                }

                // A type that is still null defaults to element, and the comparison ignores case,
                // so Element and ELEMENT both pass. Example: pattern style ' Куб ' with no type
                // gives ctype 'element' and sname 'Куб'.
                var ctype = (cubeObjectType ?? "element").Trim();
                var sname = cubeStyleName?.Trim();
                if (!string.Equals(ctype, "element", StringComparison.OrdinalIgnoreCase))
                {
                    SendError("Создание стиля доступно только для типа Element");
                    return;
                }

                if (string.IsNullOrWhiteSpace(sname))
                {
                    SendError("Укажите имя стиля элемента");
                    return;
                }

                // Ensure receives the project, the trimmed name, the executing assembly and the
                // logger. Its result carries Error, Exists and Created, and a non-blank Error
                // stops the flow before anything is counted or sent.
                var result = TepElementStyleEnsure.Ensure(
                    project,
                    sname,
                    System.Reflection.Assembly.GetExecutingAssembly(),
                    _logger);
                if (!string.IsNullOrWhiteSpace(result.Error))
                {
                    SendError(result.Error);
                    return;
                }

                // Counting runs after Ensure, so a style created just now is already in the
                // project; it counts model objects of type ctype whose element style name equals
                // sname.
                var hostCount = CountFloorHostObjects(project, ctype, sname);

                TepManagerWeb.SendMessage("SFG.CubeElementStyleCreated", new JObject
                {
                    ["cubeStyleExists"] = result.Exists,
                    ["cubeStyleCreated"] = result.Created,
                    ["cubeStyleName"] = sname,
                    ["floorHostCount"] = hostCount
                });

                if (result.Created)
                    SendSuccess($"Создан стиль элемента «{sname}». Он в каталоге стилей элементов Renga — разместите объект этого стиля на этаже.");
                else
                    SendSuccess($"Стиль элемента «{sname}» уже есть в проекте.");
            }
            catch (Exception ex)
            {
                // Exceptions are logged as warnings and shown to the user as a generic error, and
                // the finally block still signals job completion.
                _logger.Warn(ex, "SimpleFlatography: create cube element style failed");
                SendError("Не удалось создать стиль элемента");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Resets the TepManager user configuration from its seed with force set and reports the
        /// boolean outcome as SFG.UserConfigReset. Only when the reset succeeded does it rerun
        /// HandleGetInitialData with null data, so initial data is resent from the reset settings.
        /// </summary>
        private void HandleResetUserConfig()
        {
            try
            {
                var ok = ToolPackageConventions.ResetUserConfigFromSeed("TepManager", force: true);
                TepManagerWeb.SendMessage("SFG.UserConfigReset", new JObject { ["ok"] = ok });
                if (ok)
                    HandleGetInitialData(null);
            }
            catch (Exception ex)
            {
                // Errors go through HandleError with the operation tag and a user-facing message;
                // SendMessageJobDone follows in finally either way.
                HandleError("ResetUserConfig", ex, "Не удалось сбросить настройки");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Counts model objects whose English type name matches cubeObjectType (default element).
        /// When a style name is given, the object's element style name must match it as well; both
        /// comparisons ignore case. Returns 0 when there is no model. Example: three elements, two
        /// with style 'Куб'; filter ('element', 'Куб') gives 2, and a blank style counts all three.
        /// </summary>
        private int CountFloorHostObjects(IProject project, string cubeObjectType, string cubeStyleName)
        {
            if (project?.Model == null)
                return 0;

            var typeFilter = string.IsNullOrWhiteSpace(cubeObjectType) ? "element" : cubeObjectType.Trim();
            var styleFilter = string.IsNullOrWhiteSpace(cubeStyleName) ? null : cubeStyleName.Trim();

            var count = 0;
            var objects = project.Model.GetObjects();
            // Indexed loop over the collection. A failure on one object is logged at debug level
            // and that object is skipped, so it is left out of the count and the loop goes on.
            for (var i = 0; i < objects.Count; i++)
            {
                try
                {
                    var obj = objects.GetByIndex(i);
                    if (obj == null)
                        continue;

                    if (!string.Equals(Helper.GetTypeOfModelObject(obj, "en"), typeFilter, StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (styleFilter != null)
                    {
                        var elementStyle = TryGetElementStyleName(obj);
                        if (!string.Equals(elementStyle, styleFilter, StringComparison.OrdinalIgnoreCase))
                            continue;
                    }

                    count++;
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex, "SimpleFlatography: CountFloorHostObjects — ошибка объекта [{Index}]", i);
                }
            }

            return count;
        }

        /// <summary>
        /// Combines two property lists, keeping every primary entry and adding secondary entries
        /// whose Id is not yet present, with Ids compared case-insensitively. When either list is
        /// null or empty, the other is returned unsorted (or a new empty list). Only an actual
        /// merge is sorted by Name. Example: primary [A(id1), C(id3)] and secondary [B(id2),
        /// X(ID1)] give A, B, C.
        /// </summary>
        private static List<SimpleFlatographyPropertyInfo> MergePropertyLists(
            List<SimpleFlatographyPropertyInfo> primary,
            List<SimpleFlatographyPropertyInfo> secondary)
        {
            if (secondary == null || secondary.Count == 0)
                return primary ?? new List<SimpleFlatographyPropertyInfo>();
            if (primary == null || primary.Count == 0)
                return secondary;

            // The seen set grows as items are added, so duplicates inside secondary are dropped as
            // well, not just those already in primary.
            var seen = new HashSet<string>(primary.Select(p => p.Id), StringComparer.OrdinalIgnoreCase);
            var merged = new List<SimpleFlatographyPropertyInfo>(primary);
            foreach (var item in secondary)
            {
                if (seen.Add(item.Id))
                    merged.Add(item);
            }

            return merged.OrderBy(x => x.Name).ToList();
        }

        /// <summary>
        /// Finds the level of an object in three steps and reports the first hit. First the object
        /// itself, when it is a level. Then TryGetRoomLevel through ILevelObject. Then the level
        /// parameter found by its GUID. Returns false, with id 0 and the no-level label, when all
        /// three fail or when obj or objects is null.
        /// </summary>
        private static bool TryResolveLevel(
            IModelObject obj,
            IModelObjectCollection objects,
            out int levelId,
            out string levelName)
        {
            // The outputs are preset so every false return leaves id 0 and the default no-level
            // name.
            levelId = 0;
            levelName = "Без уровня";
            if (obj == null || objects == null)
                return false;

            // Сначала пробуем напрямую получить уровень объекта
            try
            {
                if (obj is ILevel levelObj)
                {
                    levelId = obj.Id;
                    // A level without a name gets a generated label, for example id 42 becomes
                    // 'Уровень 42'; this fallback is shared by all three steps.
                    levelName = string.IsNullOrWhiteSpace(levelObj.LevelName)
                        ? $"Уровень {obj.Id}"
                        : levelObj.LevelName.Trim();
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Debug(ex, "SimpleFlatography: TryResolveLevel (level object) failed for {Id}", obj.Id);
            }

            // Вариант 1: ILevelObject.LevelId
            var (roomLevelId, roomLevelName) = TryGetRoomLevel(objects, obj);
            // TryGetRoomLevel returns id 0 on any failure, so only a positive id counts as found;
            // no memo is passed on this path.
            if (roomLevelId > 0)
            {
                levelId = roomLevelId;
                levelName = roomLevelName;
                return true;
            }

            // Вариант 2: параметр «Уровень» (по GUID параметра)
            const string levelParamGuidStr = "8cdf2e5b-03f7-4101-9b43-93b9da18f411";
            try
            {
                // The constant is parsed on every call; if parsing ever failed the method would
                // return false without trying the parameter.
                if (!Guid.TryParse(levelParamGuidStr, out var levelParamGuid))
                    return false;
                var paramsCollection = new ParameterCollection(obj.GetParameters());
                var levelParam = paramsCollection.Parameters?.FirstOrDefault(p => p.Guid == levelParamGuid);
                // The parameter value is parsed as an integer level id. A missing parameter, an
                // unparsable value or an id of zero or below falls through to the final false.
                if (levelParam?.Value != null && int.TryParse(levelParam.Value.ToString(), out var levelIdFromParam) && levelIdFromParam > 0)
                {
                    // When the id leads to a level object, its name is used. Otherwise the id is
                    // still returned with a generated label, so this step reports true even if no
                    // level with that id is found.
                    var levelObject = objects.GetById(levelIdFromParam);
                    if (levelObject is ILevel l)
                    {
                        levelId = levelIdFromParam;
                        levelName = string.IsNullOrWhiteSpace(l.LevelName)
                            ? $"Уровень {levelIdFromParam}"
                            : l.LevelName.Trim();
                        return true;
                    }
                    levelId = levelIdFromParam;
                    levelName = $"Уровень {levelIdFromParam}";
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Debug(ex, "SimpleFlatography: TryResolveLevel (LevelId parameter) failed for {Id}", obj?.Id ?? 0);
            }

            return false;
        }

        /// <summary>
        /// Turns rooms into RoomExtract records. objects and rooms can be passed in to reuse
        /// collections already fetched; otherwise they are loaded, with rooms coming from GetRooms
        /// under UseSelectedOnly. With planFieldsOnly set, area, usage and export reads are
        /// skipped, so those fields stay zero or empty, and rooms without a property container are
        /// kept. Without planFieldsOnly such rooms are dropped. Every kept room gives exactly one
        /// record, including rooms that fail the filter, which are marked through PassedFilter.
        /// </summary>
        private List<RoomExtract> ExtractRooms(
            IProject project,
            CalculateRequest request,
            bool planFieldsOnly = false,
            IModelObjectCollection objects = null,
            IReadOnlyList<IModelObject> rooms = null)
        {
            if (objects == null)
                objects = project.Model.GetObjects();

            if (rooms == null)
                rooms = GetRooms(project, request.UseSelectedOnly, objects);

            var result = new List<RoomExtract>();
            // Memo from level id to the resolved (id, name), shared by all rooms in this call so
            // each level object is looked up once.
            var levelMemo = new Dictionary<int, (int id, string name)>();
            foreach (var room in rooms)
            {
                var container = room.GetProperties();
                if (container == null)
                {
                    LogManager.GetCurrentClassLogger().Warn("SimpleFlatography: roomId={RoomId} has no property container; keeping it for level-plan extraction", room.Id);
                    // Outside plan-fields mode the room is skipped here. In plan mode the null
                    // container is never touched afterwards, because the only read through it sits
                    // inside the !planFieldsOnly block.
                    if (!planFieldsOnly)
                        continue;
                }

                var (levelId, levelName) = TryGetRoomLevel(objects, room, levelMemo);

                // The filter value is read for every room in every mode; a blank value counts as
                // empty and any other value is trimmed.
                var filterRaw = SimpleFlatographyFieldAccess.ReadDisplayValue(room, request.FilterPropertyId);
                var filterEmpty = string.IsNullOrWhiteSpace(filterRaw);
                var filterValue = filterEmpty ? null : filterRaw.Trim();

                string groupLabel;
                string key = null;
                bool isEmptyGroup;
                // In group-by-filter-value mode the filter value also drives the group. For
                // example, filter '12 ' gives label '12' and key '__value__:12', and a blank gives
                // key '__empty__'. Otherwise the group property is read here, and the key is
                // chosen further down once the floor number is known.
                if (UsesGroupByFilterValue(request))
                {
                    isEmptyGroup = filterEmpty;
                    groupLabel = filterEmpty ? "Без номера группы" : filterValue;
                    key = filterEmpty ? "__empty__" : "__value__:" + filterValue;
                }
                else
                {
                    var groupValue = SimpleFlatographyFieldAccess.ReadDisplayValue(room, request.GroupPropertyId);
                    isEmptyGroup = string.IsNullOrWhiteSpace(groupValue);
                    groupLabel = isEmptyGroup ? "Без номера группы" : groupValue.Trim();
                }

                string sectionKey = null;
                bool sectionPropertyEmpty = false;
                // Sections are optional. With no section property configured, sectionKey stays
                // null and sectionPropertyEmpty stays false; a configured but blank value maps to
                // '__none__'.
                if (!string.IsNullOrWhiteSpace(request.SectionPropertyId))
                {
                    var sectionValue = SimpleFlatographyFieldAccess.ReadDisplayValue(room, request.SectionPropertyId);
                    sectionPropertyEmpty = string.IsNullOrWhiteSpace(sectionValue);
                    sectionKey = sectionPropertyEmpty ? "__none__" : sectionValue.Trim();
                }

                var floorNumber = 0;
                // Starts as true so it stays true when no floor property is configured. Only a
                // positive parsed floorNumber affects the grouping key below.
                var floorPropertyEmpty = true;
                if (!string.IsNullOrWhiteSpace(request.FloorNumberPropertyId))
                {
                    var floorValue = SimpleFlatographyFieldAccess.ReadDisplayValue(room, request.FloorNumberPropertyId);
                    floorPropertyEmpty = string.IsNullOrWhiteSpace(floorValue);
                    if (!floorPropertyEmpty)
                        GroupPathCodec.TryParseGroupNumber(floorValue.Trim(), out floorNumber);
                }

                // Key precedence outside filter-value grouping is a positive floor number first,
                // then the empty group, then the group label. Example: floor '3' with group 'A'
                // gives '__floor__:3', so all rooms of floor 3 share one group whatever their
                // group value; floor 0 with group 'A' gives '__value__:A'. The invariant culture
                // keeps the number free of culture-specific formatting.
                if (!UsesGroupByFilterValue(request))
                {
                    key = floorNumber > 0
                        ? "__floor__:" + floorNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : isEmptyGroup
                            ? "__empty__"
                            : "__value__:" + groupLabel;
                }

                // These defaults are what plan-fields mode records, since none of the reads below
                // run there.
                var livingArea = 0d;
                var fullArea = 0d;
                var totalArea = 0d;
                var summerArea = 0d;
                var summerAreaWithCoeff = 0d;
                var isSummerRoom = false;
                string calculatedUsageKind = string.Empty;
                string writtenUsageKind = string.Empty;
                Dictionary<string, string> exportPropertyValues = null;
                Dictionary<string, double?> exportPropertyNumericValues = null;
                var roomData = room as IRoom;

                if (!planFieldsOnly)
                {
                    livingArea = SimpleFlatographyFieldAccess.ReadNumericValue(room, request.ReadLivingAreaPropertyId);
                    fullArea = SimpleFlatographyFieldAccess.ReadNumericValue(room, request.ReadFullAreaPropertyId);
                    totalArea = SimpleFlatographyFieldAccess.ReadNumericValue(room, request.ReadTotalAreaPropertyId);
                    isSummerRoom = IsSummerRoomName(room, roomData, request.SummerRoomNameTokens);
                    // Summer areas are read only for rooms whose names match a summer token; other
                    // rooms keep 0 even when those properties hold values.
                    summerArea = isSummerRoom
                        ? SimpleFlatographyFieldAccess.ReadNumericValue(room, request.ReadSummerAreaPropertyId)
                        : 0;
                    summerAreaWithCoeff = isSummerRoom
                        ? SimpleFlatographyFieldAccess.ReadNumericValue(room, request.ReadSummerAreaWithCoeffPropertyId)
                        : 0;
                    calculatedUsageKind = ClassifyRoomUsage(room, roomData, isSummerRoom, request);
                    // The written usage kind is read through the property container only when the
                    // write target is not a parameter field; for parameter fields it stays empty.
                    writtenUsageKind = SimpleFlatographyFieldRef.IsParameterField(request.WriteRoomUsagePropertyId)
                        ? string.Empty
                        : ReadPropertyDisplayValue(container, project, request.WriteRoomUsagePropertyId, "usage-extract", room.Id);
                    exportPropertyValues = SimpleFlatographyFieldAccess.ReadExportFieldValues(room, request.ExportPropertyIds, objects);
                    exportPropertyNumericValues = SimpleFlatographyFieldAccess.ReadExportNumericValues(room, request.ExportPropertyIds);
                }

                string filterPartitionKey = null;
                string filterPartitionGroupingKey = null;
                bool passed;
                // In filter group-by-value mode, every room with a value passes, and a room
                // without one passes unless SkipRoomsWithoutFilterValue is set. Each room also
                // gets a partition label and key, with 'Без значения' and '__filter_empty__' for
                // blanks. In any other mode, MatchesAnyFilterValue decides, and no partition is
                // set here.
                if (IsFilterGroupByValueMode(request))
                {
                    passed = !filterEmpty || !request.SkipRoomsWithoutFilterValue;
                    filterPartitionKey = filterEmpty ? "Без значения" : filterValue;
                    filterPartitionGroupingKey = filterEmpty
                        ? "__filter_empty__"
                        : "__filter_value__:" + filterValue;
                }
                else
                {
                    passed = MatchesAnyFilterValue(filterValue, request.FilterValue, request.FilterMatch);
                }

                // Outside plan mode, an identity issue is flagged when a room lacks its RoomName,
                // its RoomNumber or its object name; objects that are not IRoom are checked on the
                // name alone.
                var roomIdentityIssue = !planFieldsOnly &&
                    (roomData != null
                        ? string.IsNullOrWhiteSpace(roomData.RoomName) || string.IsNullOrWhiteSpace(roomData.RoomNumber) || string.IsNullOrWhiteSpace(room.Name)
                        : string.IsNullOrWhiteSpace(room.Name));
                // A missing name falls back to 'Помещение' plus the id, and RoomNumber and
                // RoomName become empty strings for objects that are not IRoom.
                // IsResidentialForCount compares the calculated usage with the residential label,
                // ignoring case, and is always false in plan mode.
                result.Add(new RoomExtract
                {
                    Id = room.Id,
                    Name = string.IsNullOrWhiteSpace(room.Name) ? $"Помещение {room.Id}" : room.Name,
                    RoomNumber = roomData?.RoomNumber ?? string.Empty,
                    RoomName = roomData?.RoomName ?? string.Empty,
                    GroupingKey = key,
                    GroupKey = groupLabel,
                    GroupPropertyEmpty = isEmptyGroup,
                    RoomIdentityIssue = roomIdentityIssue,
                    FilterValue = filterValue,
                    FilterPropertyEmpty = filterEmpty,
                    FilterPartitionKey = filterPartitionKey,
                    FilterPartitionGroupingKey = filterPartitionGroupingKey,
                    LivingArea = livingArea,
                    FullArea = fullArea,
                    TotalArea = totalArea,
                    SummerArea = summerArea,
                    SummerAreaWithCoeff = summerAreaWithCoeff,
                    IsSummerRoom = isSummerRoom,
                    CalculatedUsageKind = calculatedUsageKind,
                    WrittenUsageKind = writtenUsageKind,
                    IsResidentialForCount = !planFieldsOnly &&
                        string.Equals(calculatedUsageKind, GetResidentialUsageLabel(request), StringComparison.OrdinalIgnoreCase),
                    PassedFilter = passed,
                    LevelId = levelId,
                    LevelName = levelName,
                    SectionKey = sectionKey,
                    SectionPropertyEmpty = sectionPropertyEmpty,
                    FloorNumber = floorNumber,
                    FloorPropertyEmpty = floorPropertyEmpty,
                    ExportPropertyValues = exportPropertyValues,
                    ExportPropertyNumericValues = exportPropertyNumericValues
                });
            }

            return result;
        }

        /// <summary>
        /// Returns true when the object name or the room name contains any normalized token,
        /// ignoring case. Blank names are skipped, and an empty token list gives false. Example:
        /// token 'балкон' and name 'Балкон 1' give true.
        /// </summary>
        private static bool IsSummerRoomName(IModelObject room, IRoom roomData, IEnumerable<string> tokens)
        {
            var normalizedTokens = NormalizeSummerRoomNameTokens(tokens);
            if (normalizedTokens.Count == 0)
                return false;

            var names = new[] { room?.Name, roomData?.RoomName }
                .Where(n => !string.IsNullOrWhiteSpace(n));
            return names.Any(name => normalizedTokens.Any(token =>
                name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>
        /// Reads the level through ILevelObject.LevelId and returns (id, name). It returns (0, 'Без
        /// уровня') when the object is not an ILevelObject, when LevelId is not positive, or when
        /// an exception occurs; the first two cases are logged as warnings. With a memo, a level id
        /// seen before comes from the cache, and every resolved level is stored.
        /// </summary>
        private static (int levelId, string levelName) TryGetRoomLevel(
            IModelObjectCollection objects,
            IModelObject room,
            Dictionary<int, (int id, string name)> levelMemo = null)
        {
            try
            {
                if (!(room is ILevelObject levelObject))
                {
                    LogManager.GetCurrentClassLogger().Warn("SimpleFlatography: room level mismatch roomId={RoomId}: object is not ILevelObject", room?.Id ?? 0);
                    return (0, "Без уровня");
                }

                if (levelObject.LevelId > 0)
                {
                    if (levelMemo != null &&
                        levelMemo.TryGetValue(levelObject.LevelId, out var cached))
                        return cached;

                    (int id, string name) resolved;
                    // When the id does not lead to an ILevel, the id is still returned with a
                    // generated 'Уровень N' label, and that pair is memoized too.
                    var levelObj = objects.GetById(levelObject.LevelId);
                    if (levelObj is ILevel lvl)
                    {
                        var name = string.IsNullOrWhiteSpace(lvl.LevelName)
                            ? $"Уровень {levelObject.LevelId}"
                            : lvl.LevelName.Trim();
                        resolved = (levelObject.LevelId, name);
                    }
                    else
                    {
                        resolved = (levelObject.LevelId, $"Уровень {levelObject.LevelId}");
                    }

                    if (levelMemo != null)
                        levelMemo[levelObject.LevelId] = resolved;
                    return resolved;
                }

                LogManager.GetCurrentClassLogger().Warn("SimpleFlatography: room level mismatch roomId={RoomId}: ILevelObject.LevelId={LevelId}", room?.Id ?? 0, levelObject.LevelId);
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Debug(ex, "SimpleFlatography: не удалось прочитать уровень помещения {RoomId}", room?.Id ?? 0);
            }

            return (0, "Без уровня");
        }

        /// <summary>
        /// Maps each level object's id to its Elevation by scanning all model objects. A level
        /// whose Elevation throws is mapped to 0. A failure of the whole scan returns whatever was
        /// collected so far, possibly an empty map.
        /// </summary>
        private static Dictionary<int, double> BuildLevelElevationMap(IProject project, IModelObjectCollection objects = null)
        {
            var map = new Dictionary<int, double>();
            try
            {
                if (objects == null)
                    objects = project.Model.GetObjects();
                for (var i = 0; i < objects.Count; i++)
                {
                    var obj = objects.GetByIndex(i);
                    if (obj is not ILevel lvl)
                        continue;
                    try
                    {
                        map[obj.Id] = lvl.Elevation;
                    }
                    catch
                    {
                        map[obj.Id] = 0d;
                    }
                }
            }
            catch
            {
                /* ignore */
            }

            return map;
        }

        /// <summary>
        /// Sort key for levels: an id of zero or below, or a level missing from the map, gets
        /// double.MaxValue. Example: levels at 0.0 and 3.0 plus an unlevelled group order as 0.0,
        /// 3.0, then the unlevelled group.
        /// </summary>
        private static double GetLevelSortElevation(int levelId, Dictionary<int, double> elevationByLevelId)
        {
            if (levelId <= 0)
                return double.MaxValue;
            if (!elevationByLevelId.TryGetValue(levelId, out var z))
                return double.MaxValue;
            return z;
        }

        /// <summary>
        /// Builds one GroupResultDto per distinct combination of level, section, filter partition
        /// (only in group-by-value mode) and grouping key. Groups are ordered by section rank,
        /// section key, level elevation, level name and partition label. Groups with any
        /// empty-group room come next in the order, then group label, and finally the grouping key
        /// compared ordinally. Every sort key is taken from the first room of its group.
        /// </summary>
        private static List<GroupResultDto> BuildGroups(List<RoomExtract> rooms, IProject project, CalculateRequest request)
        {
            // Called without a collection, so the map is built from a fresh read of the model
            // objects.
            var elevMap = BuildLevelElevationMap(project);
            var exportIds = NormalizePropertyIds(request.ExportPropertyIds);
            var aggregation = NormalizeExportColumnAggregation(request.ExportColumnAggregation);
            var groupByValueMode = IsFilterGroupByValueMode(request);

            return rooms
                .GroupBy(x => new
                {
                    x.LevelId,
                    Section = x.SectionKey ?? string.Empty,
                    FilterPartition = groupByValueMode
                        ? (x.FilterPartitionGroupingKey ?? string.Empty)
                        : string.Empty,
                    x.GroupingKey
                })
                .OrderBy(g => SectionSortRank(g.First().SectionKey))
                .ThenBy(g => g.First().SectionKey ?? string.Empty, NaturalStringComparer.Instance)
                .ThenBy(g => GetLevelSortElevation(g.First().LevelId, elevMap))
                .ThenBy(g => g.First().LevelName, NaturalStringComparer.Instance)
                .ThenBy(g => groupByValueMode
                    ? (g.First().FilterPartitionKey ?? string.Empty)
                    : string.Empty, NaturalStringComparer.Instance)
                .ThenByDescending(g => g.Any(x => x.GroupPropertyEmpty))
                .ThenBy(g => g.First().GroupKey, NaturalStringComparer.Instance)
                .ThenBy(g => g.First().GroupingKey, StringComparer.Ordinal)
                .Select(g =>
                {
                    // Rooms inside a group are ordered by name, case-insensitively in the current
                    // culture. The summed total area and the residential room count feed
                    // ApartmentTypeCalculator.Calculate together with the studio limits and
                    // overflow fallback from the request.
                    var grouped = g.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                    var totalArea = grouped.Sum(x => x.TotalArea);
                    var residentialRoomCount = ApartmentTypeCalculator.CountResidentialRooms(grouped);
                    var ambiguous = false;
                    var calculatedApartmentType = ApartmentTypeCalculator.Calculate(
                        residentialRoomCount,
                        totalArea,
                        request.ApartmentTypeStudioMaxResidentialRooms,
                        request.ApartmentTypeStudioMaxTotalAreaM2,
                        request.ApartmentTypeOverflowFallback,
                        out ambiguous);

                    // Level and section come from the first room, and they are shared by the whole
                    // group because they are part of the group key. GroupKey is the first room's
                    // label, which can differ from other rooms' labels when the key came from the
                    // floor number. IsEmptyGroup needs every room to be empty, whereas the sort
                    // above moves a group up when any room is empty.
                    return new GroupResultDto
                    {
                        LevelId = grouped[0].LevelId,
                        LevelName = grouped[0].LevelName ?? "Без уровня",
                        SectionKey = grouped[0].SectionKey,
                        GroupKey = grouped[0].GroupKey,
                        FilterPartitionKey = groupByValueMode
                            ? grouped[0].FilterPartitionKey
                            : BuildFilterModePartitionLabel(grouped),
                        SumLivingArea = grouped.Sum(x => x.LivingArea),
                        SumFullArea = grouped.Sum(x => x.FullArea),
                        SumTotalArea = totalArea,
                        SumSummerArea = grouped.Sum(x => x.SummerArea),
                        SumSummerAreaWithCoeff = grouped.Sum(x => x.SummerAreaWithCoeff),
                        ResidentialRoomCount = residentialRoomCount,
                        IsEmptyGroup = grouped.All(x => x.GroupPropertyEmpty),
                        HasRoomIdentityIssues = grouped.Any(x => x.RoomIdentityIssue),
                        RoomIds = grouped.Select(r => r.Id).ToList(),
                        ExportValues = BuildExportValues(grouped, exportIds, aggregation),
                        CalculatedApartmentType = calculatedApartmentType,
                        ApartmentTypeAmbiguous = ambiguous,
                        Rooms = grouped.Select(r => new RoomClassificationDto
                        {
                            RoomId = r.Id,
                            Name = r.Name,
                            LivingArea = r.LivingArea,
                            FullArea = r.FullArea,
                            TotalArea = r.TotalArea,
                            SummerArea = r.SummerArea,
                            SummerAreaWithCoeff = r.SummerAreaWithCoeff,
                            IsSummerRoom = r.IsSummerRoom,
                            CalculatedUsageKind = r.CalculatedUsageKind,
                            WrittenUsageKind = r.WrittenUsageKind,
                            UsageStale = UsageKindsDiffer(r.CalculatedUsageKind, r.WrittenUsageKind),
                            CalculatedApartmentType = calculatedApartmentType
                        }).ToList()
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Thin wrapper that hands id normalization to
        /// SimpleFlatographyFieldAccess.NormalizeFieldIds.
        /// </summary>
        private static List<string> NormalizePropertyIds(IEnumerable<string> propertyIds) =>
            SimpleFlatographyFieldAccess.NormalizeFieldIds(propertyIds);
    }
}
