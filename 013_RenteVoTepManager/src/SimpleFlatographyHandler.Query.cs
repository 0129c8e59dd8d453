/*
 * Finds the host objects ("cubes") for each level, and optionally each section, and writes summed
 * area totals from grouped results onto them. It also handles room-selection requests from the web
 * side and builds the lists of room and object fields offered for configuration. FindCubes feeds
 * HandleAutoWriteLevelTotalsToCubes through a shared key format from BuildCubeKey, so both sides
 * must build keys the same way. All model writes in the totals path run inside a single project
 * operation. The field-list helpers read either the project PropertyManager or a single model
 * object, and the merge helpers combine their results with de-duplication by Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velveren.Import.Renga;
using NLog;

namespace RenteVo.TepManager {
    internal partial class SimpleFlatographyHandler : TepManagerHandlerBase, ITepMessageHandler {
        /// <summary>
        /// Writes living, full and total area sums per level (or section and level) into three
        /// configured properties on each matching cube. Cubes are matched to groups by key. Every
        /// write runs in one operation, and the user gets one summary toast at the end.
        /// </summary>
        private void HandleAutoWriteLevelTotalsToCubes(Renga.IProject project, List<GroupResultDto> groups, SimpleFlatographySettings settings) {
            // All three target property ids are required. If any is blank, nothing is written and
            // the user sees no message; only a debug line is logged.
            if (string.IsNullOrWhiteSpace(settings.WriteLevelLivingAreaPropertyId)
                || string.IsNullOrWhiteSpace(settings.WriteLevelFullAreaPropertyId)
                || string.IsNullOrWhiteSpace(settings.WriteLevelTotalAreaPropertyId)) {
                _logger.Debug("SimpleFlatography: AutoWriteLevelTotals skipped — level write properties not configured");
                return;
            }

            var sectionsEnabled = !string.IsNullOrWhiteSpace(settings.SectionPropertyId);
            // The three write-property ids are passed as null so FindCubes does not read the
            // values already on the cubes; only each cube's key and identity are needed here.
            var cubes = FindCubes(project, settings.CubeObjectType, settings.CubeStyleName,
                settings.SectionPropertyId, sectionsEnabled,
                null,
                null,
                null);
            // With no cubes, nothing is written and no toast is sent.
            if (cubes.Count == 0) {
                _logger.Debug("SimpleFlatography: AutoWriteLevelTotals — no cubes found");
                return;
            }

            // Two accumulators: one keyed by section and level, one by level only. Example: groups
            // (level 5, section "A", living 40) and (level 5, section "B", living 30) give "A::5"
            // → 40, "B::5" → 30 and "5" → 70.
            var groupBySectionLevel = new Dictionary<string, (double living, double full, double total)>(StringComparer.Ordinal);
            var groupByLevel = new Dictionary<string, (double living, double full, double total)>(StringComparer.Ordinal);
            // A null group list is treated as empty, so every cube is then skipped silently.
            foreach (var g in groups ?? Enumerable.Empty<GroupResultDto>()) {
                var skSection = BuildCubeKey(g.LevelId, g.SectionKey);
                // When the key is missing, TryGetValue leaves acc as (0,0,0), so the first group
                // for a key starts the sum from zero.
                groupBySectionLevel.TryGetValue(skSection, out var acc);
                groupBySectionLevel[skSection] = (acc.living + g.SumLivingArea, acc.full + g.SumFullArea, acc.total + g.SumTotalArea);

                var skLevel = BuildCubeKey(g.LevelId, null);
                groupByLevel.TryGetValue(skLevel, out var accL);
                groupByLevel[skLevel] = (accL.living + g.SumLivingArea, accL.full + g.SumFullArea, accL.total + g.SumTotalArea);
            }

            var objCollection = project.Model.GetObjects();
            // One operation wraps every property write so they are applied or rolled back
            // together. Writes made before Start would not be covered by it.
            var operation = project.CreateOperation();
            operation.Start();
            var writtenCount = 0;
            var skippedCount = 0;
            var errors = new List<string>();
            try {
                foreach (var kv in cubes) {
                    var cube = kv.Value;
                    // The section dictionary is checked first. For a level-only cube key such as
                    // "5", it holds an entry only if some group had a null SectionKey, and then
                    // only those groups' sums are used. Otherwise the level-wide sum applies.
                    // Sectioned keys like "A::5" never match the level dictionary, so an unmatched
                    // sectioned cube is skipped without counting as an error.
                    if (!groupBySectionLevel.TryGetValue(kv.Key, out var totals)
                        && !groupByLevel.TryGetValue(kv.Key, out totals)) {
                        continue;
                    }

                    // GetById may return null for a stale id, so the null-conditional turns that
                    // into the "no property container" error path below.
                    var modelObj = objCollection.GetById(cube.ObjectId);
                    var props = modelObj?.GetProperties();
                    if (props == null) {
                        skippedCount++;
                        errors.Add($"Куб {cube.ObjectName}: контейнер свойств недоступен");
                        continue;
                    }

                    // A cube counts as written if at least one of the three properties was
                    // written. It counts as skipped only when none could be written.
                    var wrote = 0;
                    if (TryWriteNumeric(props, settings.WriteLevelLivingAreaPropertyId, totals.living)) {
                        wrote++;
                    }
                    if (TryWriteNumeric(props, settings.WriteLevelFullAreaPropertyId, totals.full)) {
                        wrote++;
                    }
                    if (TryWriteNumeric(props, settings.WriteLevelTotalAreaPropertyId, totals.total)) {
                        wrote++;
                    }

                    if (wrote > 0) {
                        writtenCount++;
                    }
                    else {
                        skippedCount++;
                        errors.Add($"Куб {cube.ObjectName}: свойства записи не найдены на объекте");
                    }
                }

                // The operation is applied only if something was written. Otherwise it is rolled
                // back so an empty operation is not committed.
                if (writtenCount > 0) {
                    operation.Apply();
                }
                else {
                    operation.Rollback();
                }
            }
            catch {
                operation.Rollback();
                throw;
            }

            // Mixed results give a warning with counts. Only failures give up to the first 10
            // error lines. If no cube matched any group, both counters stay 0 and no message is
            // sent.
            if (writtenCount > 0 && skippedCount == 0) {
                SendSuccess($"Итоги по этажам записаны в элементы: {writtenCount}.");
            }
            else if (writtenCount > 0 && skippedCount > 0) {
                TepManagerWeb.SendMessageToast("Менеджер ТЭП", "warning",
                    new List<string> { $"Итоги по этажам: записано {writtenCount}, ошибок {skippedCount}." });
            }
            else if (skippedCount > 0) {
                TepManagerWeb.SendMessageToast("Менеджер ТЭП", "warning",
                    errors.Count > 0 ? errors.Take(10).ToList() : new List<string> { "Не удалось записать итоги в кубы." });
            }
        }

        /// <summary>
        /// Builds the shared cube/group key. Level 5 with section "A" gives "A::5", and a null
        /// section gives "5". An empty string is not null and would give "::5"; FindCubes avoids
        /// that by using "__none__" for blank sections.
        /// </summary>
        private static string BuildCubeKey(int levelId, string sectionKey) {
            return sectionKey == null ? $"{levelId}" : $"{sectionKey}::{levelId}";
        }

        /// <summary>
        /// Scans every model object and keeps those with the target type, the optional style, a
        /// resolved level (id &gt; 0) and a section key. Only the first object per key is kept, in
        /// collection order. It optionally reads the values already written to the three
        /// properties. Errors on one object are logged and that object is skipped, so the scan
        /// always completes.
        /// </summary>
        private Dictionary<string, CubeObjectDto> FindCubes(Renga.IProject project, string cubeObjectType, string cubeStyleName, string sectionPropertyId, bool sectionsEnabled,
            string writeLevelLivingAreaPropertyId, string writeLevelFullAreaPropertyId, string writeLevelTotalAreaPropertyId) {
            var result = new Dictionary<string, CubeObjectDto>(StringComparer.Ordinal);
            if (project?.Model == null) {
                _logger.Debug("SimpleFlatography: FindCubes — модель недоступна");
                return result;
            }

            var objCollection = project.Model.GetObjects();
            // A blank type setting falls back to "element". The value is compared
            // case-insensitively against the English type name of each object.
            var targetType = string.IsNullOrWhiteSpace(cubeObjectType) ? "element" : cubeObjectType.Trim();
            _logger.Debug("SimpleFlatography: FindCubes начат. Всего объектов: {Count}, ищем тип: '{Type}', стиль: '{Style}', sectionsEnabled: {Sections}, sectionPropertyId: '{SecProp}'",
                objCollection.Count, targetType, cubeStyleName ?? "(любой)", sectionsEnabled, sectionPropertyId ?? "(null)");

            int scanned = 0, matchedType = 0, matchedNoLevel = 0, matchedNoSec = 0, matchedDup = 0;
            var debugTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (var i = 0; i < objCollection.Count; i++) {
                try {
                    var obj = objCollection.GetByIndex(i);
                    if (obj == null) continue;
                    scanned++;

                    var objType = Helper.GetTypeOfModelObject(obj, "en");
                    // At most 20 distinct type names are collected, and they are logged only when
                    // no cube is found, to show which types the model contains.
                    if (debugTypes.Count < 20) debugTypes.Add(objType);

                    if (!string.Equals(objType, targetType, StringComparison.OrdinalIgnoreCase)) continue;
                    matchedType++;

                    _logger.Debug("SimpleFlatography: FindCubes — объект [{Id}] '{Name}' тип='{Type}' подходит по типу",
                        obj.Id, obj.Name ?? "(no name)", objType);

                    // The style filter applies only when a style name is set. Objects whose style
                    // cannot be read (null) then never match.
                    if (!string.IsNullOrWhiteSpace(cubeStyleName)) {
                        var objStyle = TryGetElementStyleName(obj);
                        if (!string.Equals(objStyle, cubeStyleName, StringComparison.OrdinalIgnoreCase)) {
                            _logger.Debug("SimpleFlatography: FindCubes — объект [{Id}] пропущен: стиль '{ObjStyle}' ≠ '{Expected}'",
                                obj.Id, objStyle ?? "(нет стиля)", cubeStyleName);
                            continue;
                        }
                    }

                    TryResolveLevel(obj, objCollection, out var levelId, out var levelName);
                    // A level id of zero or below is treated as unresolved, and such objects can
                    // never be cubes.
                    if (levelId <= 0) {
                        matchedNoLevel++;
                        _logger.Debug("SimpleFlatography: FindCubes — объект [{Id}] пропущен: уровень не определён", obj.Id);
                        continue;
                    }

                    string sectionKey = null;
                    // Section handling: if the section property exists on the object, a blank
                    // value becomes "__none__". This keeps blank-section cubes on a key separate
                    // from level-wide cubes. If the property is absent, sectionKey stays null and
                    // the cube covers the whole level.
                    if (sectionsEnabled && !string.IsNullOrWhiteSpace(sectionPropertyId)) {
                        if (SimpleFlatographyFieldAccess.IsFieldPresentOnObject(obj, sectionPropertyId)) {
                            var sv = SimpleFlatographyFieldAccess.ReadDisplayValue(obj, sectionPropertyId);
                            sectionKey = string.IsNullOrWhiteSpace(sv) ? "__none__" : sv.Trim();
                            _logger.Debug("SimpleFlatography: FindCubes — объект [{Id}] '{Name}' секция='{Section}'",
                                obj.Id, obj.Name ?? "(no name)", sectionKey);
                        }
                        else {
                            _logger.Debug("SimpleFlatography: FindCubes — объект [{Id}] '{Name}' секция не задана → куб уровня целиком", obj.Id, obj.Name ?? "(no name)");
                        }
                    }

                    var cubeKey = BuildCubeKey(levelId, sectionKey);
                    // The first cube found for a key wins. Later ones are only counted and logged,
                    // so the order of the model collection decides which object receives totals.
                    if (result.ContainsKey(cubeKey)) {
                        matchedDup++;
                        _logger.Debug("SimpleFlatography: FindCubes — объект [{Id}] пропущен: для ключа '{Key}' куб уже найден (id={ExistingId})",
                            obj.Id, cubeKey, result[cubeKey].ObjectId);
                        continue;
                    }

                    var styleName = TryGetElementStyleName(obj);
                    double? writtenLevelLivingArea = null;
                    double? writtenLevelFullArea = null;
                    double? writtenLevelTotalArea = null;
                    // Current values are read only when at least one write-property id is given.
                    // Otherwise the Written* fields stay null.
                    if (!string.IsNullOrWhiteSpace(writeLevelLivingAreaPropertyId)
                        || !string.IsNullOrWhiteSpace(writeLevelFullAreaPropertyId)
                        || !string.IsNullOrWhiteSpace(writeLevelTotalAreaPropertyId)) {
                        var props = obj.GetProperties();
                        if (props != null) {
                            writtenLevelLivingArea = TryReadNumericIfPropertyPresent(props, writeLevelLivingAreaPropertyId);
                            writtenLevelFullArea = TryReadNumericIfPropertyPresent(props, writeLevelFullAreaPropertyId);
                            writtenLevelTotalArea = TryReadNumericIfPropertyPresent(props, writeLevelTotalAreaPropertyId);
                        }
                    }

                    // A blank object name falls back to a label built from the object id. A
                    // missing level name gets a fixed placeholder, so both fields are never null.
                    result[cubeKey] = new CubeObjectDto {
                        ObjectId = obj.Id,
                        ObjectName = string.IsNullOrWhiteSpace(obj.Name) ? $"Объект {obj.Id}" : obj.Name.Trim(),
                        StyleName = styleName,
                        LevelId = levelId,
                        LevelName = levelName ?? "Без уровня",
                        SectionKey = sectionKey,
                        WrittenLevelLivingArea = writtenLevelLivingArea,
                        WrittenLevelFullArea = writtenLevelFullArea,
                        WrittenLevelTotalArea = writtenLevelTotalArea
                    };
                    _logger.Debug("SimpleFlatography: FindCubes — ДОБАВЛЕН куб [{Id}] '{Name}' стиль='{Style}' этаж='{Level}' ({LevelId}) ключ='{Key}'",
                        obj.Id, result[cubeKey].ObjectName, styleName ?? "(нет стиля)", levelName, levelId, cubeKey);

                } catch (Exception ex) {
                    // Errors are logged at debug level only, so a failing object disappears from
                    // the results without any visible warning.
                    _logger.Debug(ex, "SimpleFlatography: FindCubes — ошибка обработки объекта [{Index}]", i);
                }
            }

            _logger.Debug("SimpleFlatography: FindCubes завершён. Просмотрено: {Scanned}, совпали по типу: {TypeMatch}, без уровня: {NoLevel}, без секции: {NoSec}, дубли: {Dup}, итого кубов: {Found}",
                scanned, matchedType, matchedNoLevel, matchedNoSec, matchedDup, result.Count);

            if (result.Count == 0 && debugTypes.Count > 0) {
                _logger.Debug("SimpleFlatography: FindCubes — кубы не найдены. Типы объектов в модели (первые {N}): [{Types}]",
                    debugTypes.Count, string.Join(", ", debugTypes.OrderBy(t => t)));
            }

            return result;
        }
        /// <summary>
        /// Finds the parameter whose Guid equals the hard-coded value and reads its value as an
        /// integer style id. It then looks that id up among "ElementStyles" and returns the trimmed
        /// style name. It returns null if the parameter is missing, the id is non-numeric or not
        /// positive, the entity or name is missing, or anything throws.
        /// </summary>
        private string TryGetElementStyleName(Renga.IModelObject obj) {
            try {
                if (!Guid.TryParse("3b962fce-2ad8-4c53-a077-c84439463ffd", out var styleParamGuid)) return null;
                var paramCollection = new ParameterCollection(obj.GetParameters());
                var styleParam = paramCollection.Parameters?.FirstOrDefault(p => p.Guid == styleParamGuid);
                if (styleParam?.Value == null) return null;

                var styleId = styleParam.Value.ToString();
                // Ids of zero or below are rejected before the lookup, as they cannot refer to a
                // stored style.
                if (!int.TryParse(styleId, out var id) || id <= 0) return null;

                var styleEntity = Handling.Import?.GetStyleEntity("ElementStyles", id);
                return string.IsNullOrWhiteSpace(styleEntity?.Name) ? null : styleEntity.Name.Trim();
            } catch (Exception ex) {
                _logger.Debug(ex, "SimpleFlatography: TryGetElementStyleName failed for object {Id}", obj?.Id ?? 0);
                return null;
            }
        }
        /// <summary>
        /// Replaces the model selection with the room ids from the request. Failures are reported
        /// to the web side with SendError. The finally block sends job-done on every path,
        /// including the early return for an empty list.
        /// </summary>
        private void HandleSelectGroupRooms(Newtonsoft.Json.Linq.JToken data) {
            try {
                var roomIds = data?["roomIds"]?.ToObject<List<int>>() ?? new List<int>();
                if (roomIds.Count == 0) {
                    _logger.Debug("SimpleFlatography: select group skipped (empty ids)");
                    return;
                }

                // The comparison with true treats a missing Import as a failed selection, which
                // leads to the error message.
                var selected = Handling.Import?.SelectObject(roomIds, true) == true;
                if (!selected) throw new Exception("Не удалось выделить помещения в модели");
            } catch (Exception ex) {
                _logger.Error(ex, "SimpleFlatography: select group rooms failed");
                SendError(ex.Message);
            } finally {
                SendMessageJobDone();
            }
        }
        /// <summary>
        /// Toggles a single room in the current selection. Example: selection [3, 7] with roomId 7
        /// becomes [3], and with roomId 9 it becomes [3, 7, 9]. The object must be an IRoom, or an
        /// error is sent. Job-done is always sent.
        /// </summary>
        private void HandleSelectRoom(Newtonsoft.Json.Linq.JToken data) {
            try {
                // A missing or null roomId reads as 0 and is skipped quietly, though job-done is
                // still sent.
                var roomId = data?["roomId"]?.ToObject<int>() ?? 0;
                if (roomId <= 0) {
                    _logger.Debug("SimpleFlatography: select room skipped (roomId not provided)");
                    return;
                }

                var room = Handling.Import?.GetProject()?.Model?.GetObjects()?.GetById(roomId);
                if (!(room is Renga.IRoom)) throw new Exception("Помещение не найдено в модели");

                var currentSelection = TepManagerSelectionHelper.GetSelectedObjectIds(Handling);
                if (currentSelection.Contains(roomId)) {
                    // RemoveAll drops every copy of the id, so a duplicated entry cannot keep the
                    // room selected.
                    currentSelection.RemoveAll(id => id == roomId);
                } else {
                    currentSelection.Add(roomId);
                }
                var selected = Handling.Import?.SelectObject(currentSelection, true) == true;
                if (!selected) throw new Exception("Не удалось выделить помещение в модели");
            } catch (Exception ex) {
                _logger.Error(ex, "SimpleFlatography: select room failed");
                SendError(ex.Message);
            } finally {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Uses the given collection if there is one, or fetches the model's objects. When
        /// useSelectedOnly is set, only rooms in the current selection are returned. The level
        /// elevations from the scan are not used here.
        /// </summary>
        private List<Renga.IModelObject> GetRooms(Renga.IProject project, bool useSelectedOnly, Renga.IModelObjectCollection objects = null) {
            if (objects == null) {
                objects = project.Model.GetObjects();
            }

            HashSet<int> selected = null;
            if (useSelectedOnly) {
                selected = new HashSet<int>(TepManagerSelectionHelper.GetSelectedObjectIds(Handling));
            }

            return ScanRoomsAndLevels(objects, selected).rooms;
        }
        /// <summary>
        /// Makes one pass over the collection, collecting rooms (matched by ObjectType Guid) and
        /// the elevation of every level. A null selection set means all rooms. Errors on one object
        /// are logged and skipped, and a null collection gives two empty results.
        /// </summary>
        private (List<Renga.IModelObject> rooms, Dictionary<int, double> levelElevations) ScanRoomsAndLevels(Renga.IModelObjectCollection objects, HashSet<int> selected = null) {
            var rooms = new List<Renga.IModelObject>();
            var levelElevations = new Dictionary<int, double>();
            if (objects == null) {
                return (rooms, levelElevations);
            }

            var roomTypeId = Velveren.Import.Renga.RengaProjectPropertiesImporter.ObjectTypeRoom;
            for (var i = 0; i < objects.Count; i++) {
                try {
                    var obj = objects.GetByIndex(i);
                    if (obj == null) continue;

                    // Levels are recorded before the room and selection filters, so elevations are
                    // complete even when rooms are limited to the selection. A level whose
                    // Elevation throws is stored as 0.
                    if (obj is Renga.ILevel level) {
                        try { levelElevations[obj.Id] = level.Elevation; } catch { levelElevations[obj.Id] = 0; }
                    }

                    if (obj.ObjectType != roomTypeId) continue;
                    if (selected != null && !selected.Contains(obj.Id)) continue;

                    rooms.Add(obj);
                } catch (Exception ex) {
                    _logger.Debug(ex, "SimpleFlatography: ScanRoomsAndLevels — ошибка объекта [{Index}]", i);
                }
            }
            return (rooms, levelElevations);
        }

        /// <summary>
        /// Parameters come from the first room only. An empty or null room list gives an empty
        /// list.
        /// </summary>
        private List<SimpleFlatographyPropertyInfo> GetParametersFromFirstRoom(List<Renga.IModelObject> rooms) {
            if (rooms == null || rooms.Count == 0) {
                return new List<SimpleFlatographyPropertyInfo>();
            }

            return GetParametersFromModelObject(rooms[0]);
        }
        /// <summary>
        /// Lists an object's parameters as field descriptors. The display name prefers the
        /// definition text, then the helper's code name, then the raw id. Parameters that fail to
        /// load are skipped. Any other failure returns an empty list instead of throwing.
        /// </summary>
        private static List<SimpleFlatographyPropertyInfo> GetParametersFromModelObject(Renga.IModelObject obj) {
            if (obj == null) {
                return new List<SimpleFlatographyPropertyInfo>();
            }

            try {
                var parameterContainer = obj.GetParameters();
                if (parameterContainer == null) {
                    return new List<SimpleFlatographyPropertyInfo>();
                }

                var ids = parameterContainer.GetIds();
                if (ids == null) {
                    return new List<SimpleFlatographyPropertyInfo>();
                }

                var list = new List<SimpleFlatographyPropertyInfo>();
                for (var i = 0; i < ids.Count; i++) {
                    var id = ids.Get(i);
                    Renga.IParameter parameter = null;
                    try {
                        parameter = parameterContainer.GetS(id.ToString());
                    } catch {
                        continue;
                    }
                    if (parameter != null) {
                        var codeName = Velveren.Import.Renga.Helper.GetParameterName(id) ?? id.ToString();
                        var name = codeName;
                        try {
                            var definition = parameter.Definition;
                            if (!string.IsNullOrWhiteSpace(definition?.Text)) {
                                name = definition.Text.Trim();
                            }
                        } catch {
                            // ignore and keep code/id fallback
                        }
                        // Strips the enum prefix, so a value named ParameterValueType_X is
                        // reported as "X".
                        var typeName = parameter.ValueType.ToString()
                            .Replace("ParameterValueType_", "");
                        list.Add(new SimpleFlatographyPropertyInfo {
                            Id = SimpleFlatographyFieldRef.ToParameterStorageId(id),
                            Name = name,
                            CodeName = codeName,
                            TypeName = typeName,
                            Kind = "parameter",
                            Source = "room"
                        });
                    }
                }
                return list.OrderBy(x => x.Name).ToList();
            } catch (Exception ex) {
                _logger.Debug(ex, "SimpleFlatography: GetParametersFromModelObject failed");
                return new List<SimpleFlatographyPropertyInfo>();
            }
        }
        /// <summary>
        /// Copies the properties, then appends only parameters whose Id is not already present. Ids
        /// are compared case-insensitively, so a duplicate within the parameters is also dropped.
        /// The input lists are not modified, and the result is sorted by Name.
        /// </summary>
        private static List<SimpleFlatographyPropertyInfo> MergeRoomFieldsList(
            List<SimpleFlatographyPropertyInfo> roomProperties,
            List<SimpleFlatographyPropertyInfo> roomParameters) {
            var list = roomProperties != null
                ? new List<SimpleFlatographyPropertyInfo>(roomProperties)
                : new List<SimpleFlatographyPropertyInfo>();

            if (roomParameters == null || roomParameters.Count == 0) {
                return list.OrderBy(x => x.Name).ToList();
            }

            var existingIds = new HashSet<string>(list.Select(p => p.Id), StringComparer.OrdinalIgnoreCase);
            foreach (var p in roomParameters) {
                if (existingIds.Add(p.Id)) {
                    list.Add(p);
                }
            }

            return list.OrderBy(x => x.Name).ToList();
        }

        /// <summary>
        /// Merges room and cube properties through MergePropertyLists, then appends new room
        /// parameters by the same case-insensitive Id rule. When there are no parameters, the
        /// merged list is returned without re-sorting here.
        /// </summary>
        private static List<SimpleFlatographyPropertyInfo> MergeFieldLists(
            List<SimpleFlatographyPropertyInfo> roomProperties,
            List<SimpleFlatographyPropertyInfo> roomParameters,
            List<SimpleFlatographyPropertyInfo> cubeProperties) {
            var list = MergePropertyLists(roomProperties, cubeProperties);
            if (roomParameters == null || roomParameters.Count == 0) {
                return list;
            }

            var existingIds = new HashSet<string>(list.Select(p => p.Id), StringComparer.OrdinalIgnoreCase);
            foreach (var p in roomParameters) {
                if (existingIds.Add(p.Id)) {
                    list.Add(p);
                }
            }

            return list.OrderBy(x => x.Name).ToList();
        }
        private List<SimpleFlatographyPropertyInfo> GetRoomProperties(Renga.IProject project) {
            return GetPropertiesAssignedToType(project?.PropertyManager,
                Velveren.Import.Renga.RengaProjectPropertiesImporter.ObjectTypeRoom, "room");
        }

        /// <summary>
        /// Lists every PropertyManager property assigned to the given object type. Ids that are
        /// blank or not a Guid are skipped. If PropertyCount fails, or the manager or type is
        /// missing, the result is an empty list. Errors on one index are logged and skipped.
        /// </summary>
        private List<SimpleFlatographyPropertyInfo> GetPropertiesAssignedToType(Renga.IPropertyManager pm, Guid objectType, string source) {
            var list = new List<SimpleFlatographyPropertyInfo>();
            if (pm == null || objectType == Guid.Empty) return list;

            var src = string.IsNullOrWhiteSpace(source) ? "room" : source.Trim();
            var objTypeStr = objectType.ToString();
            int count;
            try {
                count = pm.PropertyCount;
            }
            catch (Exception ex) {
                _logger.Debug(ex, "SimpleFlatography: PropertyManager.PropertyCount failed");
                return list;
            }

            for (var i = 0; i < count; i++) {
                try {
                    var idStr = pm.GetPropertyIdS(i);
                    if (string.IsNullOrWhiteSpace(idStr) || !Guid.TryParse(idStr, out var id)) continue;
                    // The assignment check uses the parsed Guid's standard string form, while name
                    // and type lookups use the id string as returned. A null name becomes an empty
                    // string.
                    if (!pm.IsPropertyAssignedToTypeS(id.ToString(), objTypeStr)) continue;

                    var name = pm.GetPropertyNameS(idStr) ?? string.Empty;
                    var typeName = pm.GetPropertyTypeS(idStr)
                        .ToString()
                        .Replace("PropertyType_", "");
                    list.Add(new SimpleFlatographyPropertyInfo {
                        Id = id.ToString(),
                        Name = name,
                        TypeName = typeName,
                        Kind = "property",
                        Source = src
                    });
                } catch (Exception ex) { _logger.Debug(ex, "SimpleFlatography: GetPropertiesAssignedToType skip index {Index}", i); }
            }

            return list.OrderBy(x => x.Name).ToList();
        }
        /// <summary>
        /// Lists the properties actually on one object's container, with source defaulting to
        /// "room". Unlike the neighbouring helpers there is no try/catch, so exceptions from the
        /// container reach the caller.
        /// </summary>
        private static List<SimpleFlatographyPropertyInfo> GetPropertiesFromModelObject(Renga.IModelObject obj, string source = "room") {
            if (obj == null) return new List<SimpleFlatographyPropertyInfo>();
            var pc = obj.GetProperties();
            if (pc == null) return new List<SimpleFlatographyPropertyInfo>();
            var ids = pc.GetIds();
            if (ids == null) return new List<SimpleFlatographyPropertyInfo>();
            var src = string.IsNullOrWhiteSpace(source) ? "room" : source.Trim();
            var list = new List<SimpleFlatographyPropertyInfo>();
            for (var i = 0; i < ids.Count; i++) {
                var id = ids.Get(i);
                var prop = pc.GetS(id.ToString());
                if (prop != null) {
                    list.Add(new SimpleFlatographyPropertyInfo {
                        Id = id.ToString(),
                        Name = prop.Name,
                        TypeName = prop.Type.ToString().Replace("PropertyType_", ""),
                        Kind = "property",
                        Source = src
                    });
                }
            }
            return list.OrderBy(x => x.Name).ToList();
        }

        /// <summary>
        /// Resolves the configured type name to a type Guid. If resolving fails or gives
        /// Guid.Empty, it falls back to the element type. It then lists the properties assigned to
        /// that type, marked with source "object".
        /// </summary>
        private List<SimpleFlatographyPropertyInfo> GetObjectPropertiesForFloorHosts(Renga.IProject project, string cubeObjectType, string cubeStyleName) {
            var targetType = string.IsNullOrWhiteSpace(cubeObjectType) ? "element" : cubeObjectType.Trim();
            var typeGuid = Velveren.Import.Renga.RengaProjectPropertiesImporter.ObjectTypeElement;
            var resolvedType = Guid.Empty;
            string resolvedName = null;
            if (Velveren.Import.Renga.RengaProjectPropertiesImporter.TryResolveObjectType(targetType, out resolvedName, out resolvedType) && resolvedType != Guid.Empty) {
                typeGuid = resolvedType;
            }

            return GetPropertiesAssignedToType(project?.PropertyManager, typeGuid, "object");
        }
        /// <summary>
        /// Probes the cube style only when the type is "element" (case-insensitive) and a style
        /// name is set. In every other case it returns a default Result without touching the
        /// project.
        /// </summary>
        private TepElementStyleEnsure.Result ProbeCubeElementStyle(Renga.IProject project, string cubeObjectType, string cubeStyleName) {
            var targetType = string.IsNullOrWhiteSpace(cubeObjectType) ? "element" : cubeObjectType.Trim();
            if (!string.Equals(targetType, "element", StringComparison.OrdinalIgnoreCase)) {
                return new TepElementStyleEnsure.Result();
            }

            if (string.IsNullOrWhiteSpace(cubeStyleName)) {
                return new TepElementStyleEnsure.Result();
            }

            return TepElementStyleEnsure.Probe(project, cubeStyleName, _logger);
        }
    }
}
