/*
 * Routes named messages from the web panel to handlers that read rooms and floor-host objects from
 * the open Renga project, group and total them, write the results back into room properties, and
 * manage presets and session settings. Handle picks a handler by the message's Name and passes its
 * Data token. Each handler below sends its results through TepManagerWeb.SendMessage and sends
 * SendMessageJobDone in a finally block, so the signal goes out on an early return or a failure
 * too. The caches, memo fields and log budget are instance state shared by all handlers of one
 * handler object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velveren.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Renga;

namespace RenteVo.TepManager
{
    internal partial class SimpleFlatographyHandler : TepManagerHandlerBase, ITepMessageHandler
    {
        /// <summary>
        /// Outline cache that HandleGetInitialData clears on every full load and keeps across soft
        /// refreshes.
        /// </summary>
        private readonly RoomPlanOutlineExtractor _roomPlanOutlines = new RoomPlanOutlineExtractor();

        private readonly SimpleFlatographySettingsStorage _settingsStorage;
        private readonly ISimpleFlatographyPresetProvider _presetProvider;
        /// <summary>
        /// Built on the same preset provider that HandleGetPresets reads, so mirrors purged through
        /// the sync object are already gone from the following GetAll call.
        /// </summary>
        private readonly SimpleFlatographyCloudSync _cloudSync;
        private System.IDisposable _selectionSubscription;
        /// <summary>
        /// Reset to ClassificationReadLogLimit (40) at the start of every HandleCalculateGroups
        /// run, so each calculation starts with the same budget.
        /// </summary>
        private int _classificationReadLogBudget;
        private const int ClassificationReadLogLimit = 40;

        private const int SelectionContextDebounceMs = 150;
        private RengaSelectionDebounce _selectionDebounce;
        /// <summary>
        /// The dictionary and both sets compare keys with OrdinalIgnoreCase, so ids that differ
        /// only in letter case share one entry.
        /// </summary>
        private readonly Dictionary<string, List<string>> _enumerationLabelsCache = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _enumExtendNotified = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled by RefreshAvailablePropertyIdCache from the room, room-field and object property
        /// lists that HandleGetInitialData sends to the panel.
        /// </summary>
        private readonly HashSet<string> _availablePropertyIdCache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _availablePropertyIdCacheReady;
        private bool _selectionWatchActive;
        private RengaSelectionDebounce _projectOpenRetry;
        private int _projectOpenAttempts;
        private const int ProjectOpenRetryDelayMs = 500;
        private const int ProjectOpenMaxAttempts = 20;
        private const double WrittenAreasStaleEpsilonM2 = 0.01;

        private string _groupPathPropertyIdMemo;
        private ActivePattern? _activePatternMemo;

        private readonly Dictionary<int, string> _levelPathBlobMemo = new Dictionary<int, string>();
        private bool _planRequestMemoActive;

        /// <summary>
        /// One static NLog logger for the class, shared by all instances.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The storage and preset provider are local implementations, and the cloud sync gets the
        /// same provider plus null as its second argument.
        /// </summary>
        public SimpleFlatographyHandler(TepManagerWeb tepManagerWeb, Handling handling)
            : base(tepManagerWeb, handling)
        {
            _settingsStorage = new SimpleFlatographySettingsStorage();
            _presetProvider = new LocalSimpleFlatographyPresetProvider();
            _cloudSync = new SimpleFlatographyCloudSync(_presetProvider, null);
        }

        /// <summary>
        /// Plain case-sensitive string equality, so the name must match exactly. Every name
        /// accepted here has its own case in Handle's switch; a name added here without a matching
        /// case there would fall to the switch default, which only sends job done.
        /// </summary>
        public bool CanHandle(string messageName)
        {
            return messageName == "SFG.GetInitialData"
                || messageName == "SFG.CalculateGroups"
                || messageName == "SFG.WriteGroupSums"
                || messageName == "SFG.SelectGroupRooms"
                || messageName == "SFG.SelectRoom"
                || messageName == "SFG.SaveSettings"
                || messageName == "SFG.GetPresets"
                || messageName == "SFG.SavePreset"
                || messageName == "SFG.ApplyPreset"
                || messageName == "SFG.ApplyCloudPreset"
                || messageName == "SFG.DeletePreset"
                || messageName == "SFG.ExportPreset"
                || messageName == "SFG.ImportPreset"
                || messageName == "SFG.GetZigguratSession"
                || messageName == "SFG.ListCloudPresets"
                || messageName == "SFG.PullCloudPreset"
                || messageName == "SFG.PushPresetToCloud"
                || messageName == "SFG.PromoteCloudPreset"
                || messageName == "SFG.WriteLevelTotalsToSelection"
                || messageName == "SFG.WriteSelectedGroupsToSelection"
                || messageName == "SFG.StartSelectionWatch"
                || messageName == "SFG.StopSelectionWatch"
                || messageName == "SFG.SelectCube"
                || messageName == "SFG.RememberCubeStyle"
                || messageName == "SFG.WriteCubeLevelTotals"
                || messageName == "SFG.CreateMissingPresetProperties"
                || messageName == "SFG.ValidatePresetProperties"
                || messageName == "SFG.CreateCubeElementStyle"
                || messageName == "SFG.ResetUserConfig"
                || messageName == "SFG.GetLevelPlan"
                || messageName == "SFG.PlanProfile"
                || messageName == "SFG.RememberGroupPath"
                || messageName == "SFG.PreviewGroupNumbers"
                || messageName == "SFG.WriteGroupNumbers"
                || messageName == "SFG.StampFilterValue";
        }

        /// <summary>
        /// Name and Data are read with an indexer and null-conditional ToString, so a missing Name
        /// becomes null and lands in the default branch, and a missing Data reaches the handler as
        /// null. Most handlers shown catch their own exceptions; this outer catch reports whatever
        /// escapes dispatch or a handler.
        /// </summary>
        public void Handle(JObject messageData)
        {
            try
            {
                string name = messageData["Name"]?.ToString();
                JToken data = messageData["Data"];
                switch (name)
                {
                    case "SFG.GetInitialData": HandleGetInitialData(data); break;
                    case "SFG.CalculateGroups": HandleCalculateGroups(data); break;
                    case "SFG.WriteGroupSums": HandleWriteGroupSums(data); break;
                    case "SFG.SelectGroupRooms": HandleSelectGroupRooms(data); break;
                    case "SFG.SelectRoom": HandleSelectRoom(data); break;
                    case "SFG.SaveSettings": HandleSaveSettings(data); break;
                    case "SFG.GetPresets": HandleGetPresets(); break;
                    case "SFG.SavePreset": HandleSavePreset(data); break;
                    case "SFG.ApplyPreset": HandleApplyPreset(data); break;
                    case "SFG.ApplyCloudPreset": HandleApplyCloudPresetAsync(data); break;
                    case "SFG.DeletePreset": HandleDeletePreset(data); break;
                    case "SFG.ExportPreset": HandleExportPreset(data); break;
                    case "SFG.ImportPreset": HandleImportPreset(data); break;
                    // The returned Task is discarded, so Handle returns before the session status
                    // arrives; failures after the first await are handled only by the method's own
                    // catch, not by the catch below.
                    case "SFG.GetZigguratSession": HandleGetZigguratSessionAsync(); break;
                    case "SFG.ListCloudPresets": HandleListCloudPresetsAsync(data); break;
                    case "SFG.PullCloudPreset": HandlePullCloudPresetAsync(data); break;
                    case "SFG.PushPresetToCloud": HandlePushPresetToCloudAsync(data); break;
                    case "SFG.PromoteCloudPreset": HandlePromoteCloudPresetAsync(data); break;
                    case "SFG.WriteLevelTotalsToSelection": HandleWriteLevelTotalsToSelection(data); break;
                    case "SFG.WriteSelectedGroupsToSelection": HandleWriteSelectedGroupsToSelection(data); break;
                    case "SFG.StartSelectionWatch": HandleStartSelectionWatch(); break;
                    case "SFG.StopSelectionWatch": HandleStopSelectionWatch(); break;
                    case "SFG.SelectCube": HandleSelectCube(data); break;
                    case "SFG.RememberCubeStyle": HandleRememberCubeStyle(); break;
                    case "SFG.WriteCubeLevelTotals": HandleWriteCubeLevelTotals(data); break;
                    case "SFG.CreateMissingPresetProperties": HandleCreateMissingPresetProperties(data); break;
                    case "SFG.ValidatePresetProperties": HandleValidatePresetProperties(data); break;
                    case "SFG.CreateCubeElementStyle": HandleCreateCubeElementStyle(data); break;
                    case "SFG.ResetUserConfig": HandleResetUserConfig(); break;
                    case "SFG.GetLevelPlan": HandleGetLevelPlan(data); break;
                    case "SFG.PlanProfile": HandlePlanProfile(data); break;
                    case "SFG.RememberGroupPath": HandleRememberGroupPath(data); break;
                    case "SFG.PreviewGroupNumbers": HandlePreviewGroupNumbers(data); break;
                    case "SFG.WriteGroupNumbers": HandleWriteGroupNumbers(data); break;
                    case "SFG.StampFilterValue": HandleStampFilterValue(data); break;
                    // Unknown names still send the job-done signal, which keeps the panel's
                    // request cycle closed.
                    default: SendMessageJobDone(); break;
                }
            }
            catch (System.Exception ex)
            {
                HandleError("SimpleFlatographyHandler", ex, "Ошибка менеджера ТЭП");
            }
        }

        // ================================================================
        // Handlers
        // ================================================================

        private void HandleGetInitialData(JToken data)
        {
            // The return after "Проект не открыт" still runs the finally block, so job done goes
            // out without an InitialData message.
            try
            {
                Renga.IProject project = Handling.Import?.GetProject();
                if (project?.Model == null)
                {
                    SendError("Проект не открыт");
                    return;
                }
                // The flag is looked up in camelCase and then in PascalCase; when both keys are
                // absent it is false and the request is a full load.
                var softRefresh = data?["softRefresh"]?.Value<bool>() ?? data?["SoftRefresh"]?.Value<bool>() ?? false;
                if (!softRefresh)
                {
                    // A full load drops cached outlines so they are rebuilt from the current
                    // model; a soft refresh reuses them.
                    _roomPlanOutlines.Clear();
                }

                // The room list feeds both the roomsCount value and GetParametersFromFirstRoom,
                // which derives the room parameter list from these objects.
                var objs = GetRooms(project, false);
                var roomProps = GetRoomProperties(project);
                var roomFields = GetParametersFromFirstRoom(objs);

                // One resolution supplies the settings, the property definitions and the session
                // pointer, so all three in the payload come from the same active pattern.
                var resolved = ResolveActivePattern();
                var settings = resolved.Settings;
                var defs = resolved.Definitions;
                var session = resolved.Session;

                var cubeObjectType = settings.CubeObjectType;
                var cubeStyleName = settings.CubeStyleName;
                // On a soft refresh the panel's current cube choice overrides the saved one. A
                // blank object type keeps the saved type, but a style name key that is present
                // replaces the saved name even when it trims to an empty string.
                if (softRefresh)
                {
                    var requestedObjectType = data?["cubeObjectType"]?.ToString() ?? data?["CubeObjectType"]?.ToString();
                    var requestedStyleName = data?["cubeStyleName"]?.ToString() ?? data?["CubeStyleName"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(requestedObjectType))
                    {
                        cubeObjectType = requestedObjectType.Trim();
                    }

                    if (requestedStyleName != null)
                    {
                        cubeStyleName = requestedStyleName.Trim();
                    }
                }

                // The probe, host count and object properties all take the possibly overridden
                // type and style, so the counts match what the panel currently shows.
                var styleProbe = ProbeCubeElementStyle(project, cubeObjectType, cubeStyleName);
                var floorHostCount = CountFloorHostObjects(project, cubeObjectType, cubeStyleName);
                var objectProps = GetObjectPropertiesForFloorHosts(project, cubeObjectType, cubeStyleName);
                var availableProps = MergePropertyLists(roomProps, objectProps);
                var availableFields = MergeRoomFieldsList(roomProps, roomFields);

                // Must run after the three lists are built, because it is fed exactly the lists
                // sent to the panel.
                RefreshAvailablePropertyIdCache(roomProps, roomFields, objectProps);

                JObject healthPayload;
                // A failure in property health evaluation is only logged and replaced by the
                // payload of an empty report, so the rest of the initial data is still sent.
                try
                {
                    healthPayload = SimpleFlatographyPropertyProvision.ToHealthPayload(
                        SimpleFlatographyPropertyProvision.Evaluate(project?.PropertyManager, settings, defs));
                }
                catch (Exception healthEx)
                {
                    _logger.Warn(healthEx, "SimpleFlatography: property health evaluate failed on initial data");
                    healthPayload = SimpleFlatographyPropertyProvision.ToHealthPayload(new SimpleFlatographyPropertyHealthReport());
                }

                // objectProperties and cubeProperties carry the same list; a null preset id is
                // sent as an empty string and a null scope as "local".
                var payload = new JObject
                {
                    ["availableProperties"] = JArray.FromObject(availableProps),
                    ["availableFields"] = JArray.FromObject(availableFields),
                    ["roomProperties"] = JArray.FromObject(roomProps),
                    ["roomParameters"] = JArray.FromObject(roomFields),
                    ["objectProperties"] = JArray.FromObject(objectProps),
                    ["cubeProperties"] = JArray.FromObject(objectProps),
                    ["settings"] = JObject.FromObject(settings),
                    ["roomsCount"] = objs.Count,
                    ["floorHostCount"] = floorHostCount,
                    ["cubeStyleExists"] = styleProbe.Exists,
                    ["cubeStyleCreated"] = styleProbe.Created,
                    ["projectName"] = GetProjectDisplayName(),
                    ["propertyHealth"] = healthPayload,
                    ["softRefresh"] = softRefresh,
                    ["selectedPresetId"] = session.SelectedPresetId ?? string.Empty,
                    ["presetScope"] = session.PresetScope ?? "local"
                };
                // The error key is added only when the probe reported a non-blank error, so its
                // absence means no error.
                if (!string.IsNullOrWhiteSpace(styleProbe.Error))
                {
                    payload["cubeStyleError"] = styleProbe.Error;
                }

                TepManagerWeb.SendMessage("SFG.InitialData", payload);
            }
            catch (System.Exception ex)
            {
                // Any failure above sends one generic error text; the details go only to the log.
                _logger.Error(ex, "SimpleFlatography: initial data load failed");
                SendError("Ошибка получения данных по помещениям");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Order matters: defaults are filled in before validation, and validation runs before the
        /// project is opened. A request that fails validation throws into the catch below, which
        /// sends the exception message to the panel.
        /// </summary>
        private void HandleCalculateGroups(JToken data)
        {
            try
            {
                // A null Data token gives an empty request, which then goes through the same
                // defaults and validation.
                var req = data?.ToObject<CalculateRequest>() ?? new CalculateRequest();
                ApplyFilterRequestDefaults(req);
                ValidateRequiredSelections(req, writeValidation: false);
                WarnIfParameterUsedForClassification(req);

                Renga.IProject project = Handling.Import?.GetProject();
                if (project?.Model == null)
                {
                    SendError("Проект не открыт");
                    return;
                }

                // The budget is reset before ExtractRooms runs, so classification reads in this
                // run start from the full limit of 40.
                _classificationReadLogBudget = ClassificationReadLogLimit;
                _logger.Debug(
                    "SFG classification read: start. UsagePropertyId={UsageId}, ApartmentTypePropertyId={AptId}",
                    req.WriteRoomUsagePropertyId,
                    req.WriteApartmentTypePropertyId);

                var rooms = ExtractRooms(project, req);
                // Grouping uses only rooms that passed the filter, while rooms.Count still reports
                // the unfiltered total.
                var filteredRooms = rooms.Where(r => r.PassedFilter).ToList();
                bool groupByFilterValue = UsesGroupByFilterValue(req);
                var groups = BuildGroups(filteredRooms, project, req);

                // Used only for the log line: at most 12 distinct keys, compared without case,
                // with null keys shown as empty.
                var groupKeysPreview = groups.Select(g => g.GroupKey ?? string.Empty).Distinct(StringComparer.OrdinalIgnoreCase).Take(12).ToList();

                _logger.Info(
                    "SFG calculate: mode={Mode} match={Match} groupByFilterValue={Gbfv} needle={Needle} rooms={Rooms}/{Filtered} groups={Groups} sampleKeys=[{Keys}]",
                    NormalizeFilterMode(req.FilterMode),
                    NormalizeFilterMatch(req.FilterMatch),
                    groupByFilterValue,
                    req.FilterValue ?? string.Empty,
                    rooms.Count,
                    filteredRooms.Count,
                    groups.Count,
                    string.Join(" | ", groupKeysPreview));

                // The model's object collection is read once and shared by both annotation passes.
                var roomObjs = project.Model.GetObjects();

                // The annotation passes change the group objects in place before they are
                // serialized into the response.
                AnnotateWrittenAreasStale(groups, roomObjs, req);
                AnnotateWrittenClassificationStale(groups, roomObjs, project, req);

                // Sectioned cube lookup is enabled only when a section property id is given;
                // without an object type, "element" is used.
                bool bySection = !string.IsNullOrWhiteSpace(req.SectionPropertyId);
                string cubeObjectType = string.IsNullOrWhiteSpace(req.CubeObjectType) ? "element" : req.CubeObjectType;
                var cubes = FindCubes(
                    project,
                    cubeObjectType,
                    req.CubeStyleName,
                    req.SectionPropertyId,
                    bySection,
                    req.WriteLevelLivingAreaPropertyId,
                    req.WriteLevelFullAreaPropertyId,
                    req.WriteLevelTotalAreaPropertyId);

                // filterPartitionCount counts distinct partition keys with ordinal
                // (case-sensitive) comparison, with null counted as empty. For keys "A", "a" and
                // null the count is 3, and outside group-by-value mode it is always 0.
                var resp = new JObject
                {
                    ["groups"] = JArray.FromObject(groups),
                    ["sourceRoomsCount"] = rooms.Count,
                    ["filteredRoomsCount"] = filteredRooms.Count,
                    ["filterMode"] = NormalizeFilterMode(req.FilterMode),
                    ["filterMatch"] = NormalizeFilterMatch(req.FilterMatch),
                    ["groupByFilterValue"] = groupByFilterValue,
                    ["filterPartitionCount"] = IsFilterGroupByValueMode(req)
                        ? filteredRooms.Select(r => r.FilterPartitionGroupingKey ?? string.Empty).Distinct(StringComparer.Ordinal).Count()
                        : 0,
                    ["cubes"] = JArray.FromObject(cubes.Values.ToList()),
                    ["floorHostCount"] = cubes.Count,
                    ["projectName"] = GetProjectDisplayName()
                };

                TepManagerWeb.SendMessage("SFG.GroupsResult", resp);

                // Group-by-value mode takes precedence; only outside it does groupByFilterValue
                // choose between the other two texts.
                var resultMessage = IsFilterGroupByValueMode(req)
                    ? $"Таблица сформирована: {groups.Count} групп, {filteredRooms.Count} помещений (группировка по значениям)."
                    : (groupByFilterValue
                        ? $"Таблица сформирована: {groups.Count} групп по значениям фильтра, {filteredRooms.Count} помещений."
                        : $"Таблица сформирована: {groups.Count} групп, {filteredRooms.Count} помещений по фильтру.");
                SendSuccess(resultMessage);
                // Telemetry is published only on this success path; the catch below sends none.
                Velveren.Interface.Telemetry.Publish(Handling.Broker, "TepManager", "Calculate", "{\"success\":true}");
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex, "SimpleFlatography: calculate groups failed");
                SendError(ex.Message);
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Returns the file name without directory or extension, for example "folder/House.rnp"
        /// gives "House". A blank path, a blank result or any exception falls back to "Проект".
        /// </summary>
        private string GetProjectDisplayName()
        {
            string path = Handling.Import?.GetProjectName();
            if (string.IsNullOrWhiteSpace(path))
            {
                return "Проект";
            }
            try
            {
                string fileName = System.IO.Path.GetFileNameWithoutExtension(path.Trim());
                return string.IsNullOrWhiteSpace(fileName) ? "Проект" : fileName;
            }
            catch (System.Exception ex)
            {
                _logger.Debug(ex, "SimpleFlatography: failed to resolve project file name");
                return "Проект";
            }
        }

        /// <summary>
        /// Request validation runs before the project is checked, so an invalid request fails even
        /// when no project is open.
        /// </summary>
        private void HandleWriteGroupSums(JToken data)
        {
            try
            {
                var req = data?.ToObject<WriteRequest>() ?? new WriteRequest();
                ValidateWriteRequest(req);

                Renga.IProject project = Handling.Import?.GetProject();
                if (project?.Model == null)
                {
                    SendError("Проект не открыт");
                    return;
                }

                var roomObjs = project.Model.GetObjects();
                // All room writes share one operation: it is applied only when at least one room
                // succeeded, rolled back when none did, and rolled back and rethrown on any
                // exception escaping the loops.
                var operation = project.CreateOperation();
                operation.Start();

                int success = 0;
                int failed = 0;
                var errors = new List<string>();

                try
                {
                    // First pass: collect each room's usage kind from all groups, because the
                    // second pass only has room ids. If a room appears in several groups, the last
                    // non-blank kind read wins.
                    var roomKinds = new Dictionary<int, string>();
                    foreach (var g in req.Groups ?? Enumerable.Empty<GroupResultDto>())
                    {
                        if (g.Rooms == null)
                        {
                            continue;
                        }

                        foreach (var r in g.Rooms)
                        {
                            if (!string.IsNullOrWhiteSpace(r?.CalculatedUsageKind))
                            {
                                roomKinds[r.RoomId] = r.CalculatedUsageKind;
                            }
                        }
                    }

                    // Second pass over groups. success and failed count rooms, not fields, and a
                    // room listed in two groups is counted twice.
                    foreach (var group in req.Groups ?? Enumerable.Empty<GroupResultDto>())
                    {
                        var roomIds = group.RoomIds;
                        // A group without room ids counts as one failure, even though no room was
                        // touched.
                        if (roomIds == null || roomIds.Count == 0)
                        {
                            failed++;
                            errors.Add($"Группа {group.GroupKey}: нет помещений для записи");
                            continue;
                        }

                        foreach (var roomId in roomIds)
                        {
                            try
                            {
                                var roomObj = roomObjs.GetById(roomId);
                                if (roomObj == null)
                                {
                                    failed++;
                                    errors.Add($"Группа {group.GroupKey}: помещение {roomId} не найдено");
                                    continue;
                                }

                                IPropertyContainer propsContainer = roomObj.GetProperties();
                                if (propsContainer == null)
                                {
                                    failed++;
                                    errors.Add($"Группа {group.GroupKey}, помещение {roomId}: контейнер свойств недоступен");
                                    continue;
                                }

                                // A room counts as a success when at least one of its writes
                                // succeeded, even if others did not.
                                var writtenInRoom = 0;
                                // Classification-only mode skips the five area sums and the
                                // apartment type, but the usage kind below is still written.
                                if (!req.WriteClassificationOnly)
                                {
                                    // Every room of the group gets the group's sums, not its own
                                    // area: a group whose living areas are 20 and 15 writes 35
                                    // into each of its rooms.
                                    if (SimpleFlatographyFieldAccess.TryWriteNumeric(roomObj, req.WriteLivingAreaPropertyId, group.SumLivingArea)) writtenInRoom++;
                                    if (SimpleFlatographyFieldAccess.TryWriteNumeric(roomObj, req.WriteFullAreaPropertyId, group.SumFullArea)) writtenInRoom++;
                                    if (SimpleFlatographyFieldAccess.TryWriteNumeric(roomObj, req.WriteTotalAreaPropertyId, group.SumTotalArea)) writtenInRoom++;
                                    if (SimpleFlatographyFieldAccess.TryWriteNumeric(roomObj, req.WriteSummerAreaPropertyId, group.SumSummerArea)) writtenInRoom++;
                                    if (SimpleFlatographyFieldAccess.TryWriteNumeric(roomObj, req.WriteSummerAreaWithCoeffPropertyId, group.SumSummerAreaWithCoeff)) writtenInRoom++;
                                }
                                // Rooms without a usage kind in the request skip this write, and a
                                // blank property id is left to TryWriteStringValue to reject.
                                if (roomKinds.TryGetValue(roomId, out var usageKind) && !string.IsNullOrWhiteSpace(usageKind))
                                {
                                    if (TryWriteStringValue(propsContainer, req.WriteRoomUsagePropertyId, usageKind))
                                    {
                                        writtenInRoom++;
                                    }
                                }

                                if (!req.WriteClassificationOnly && !string.IsNullOrWhiteSpace(group.CalculatedApartmentType))
                                {
                                    if (TryWriteApartmentTypeValue(project, propsContainer, req.WriteApartmentTypePropertyId, group.CalculatedApartmentType, req))
                                    {
                                        writtenInRoom++;
                                    }
                                }

                                if (writtenInRoom > 0)
                                {
                                    success++;
                                }
                                else
                                {
                                    failed++;
                                    errors.Add($"Группа {group.GroupKey}, помещение {roomId}: не удалось записать значения");
                                }
                            }
                            catch (System.Exception ex)
                            {
                                failed++;
                                errors.Add($"Группа {group.GroupKey}, помещение {roomId}: {ex.Message}");
                            }
                        }
                    }

                    if (success > 0)
                    {
                        operation.Apply();
                    }
                    else
                    {
                        operation.Rollback();
                    }
                }
                catch
                {
                    operation.Rollback();
                    throw;
                }

                // Runs only after the operation above has been applied, so cube totals are written
                // in a separate step outside that operation.
                if (success > 0 && req.AutoWriteLevelTotalsEnabled)
                {
                    HandleAutoWriteLevelTotalsToCubes(project, req.Groups, ToCubeWriteSettings(req));
                }

                var resp = new JObject
                {
                    ["successCount"] = success,
                    ["failedCount"] = failed,
                    ["errors"] = JArray.FromObject(errors.Take(30).ToList())
                };

                TepManagerWeb.SendMessage("SFG.WriteResult", resp);
                // Four outcomes: full success, partial success, all failed, and nothing to write,
                // the last reached when there are no groups at all.
                if (success > 0 && failed == 0)
                {
                    SendSuccess($"Запись выполнена. Помещений: {success}.");
                }
                else if (success > 0 && failed > 0)
                {
                    TepManagerWeb.SendMessageToast(
                        "Менеджер ТЭП",
                        "warning",
                        new List<string> { $"Запись завершена частично. Успешно: {success}, с ошибками: {failed}." });
                }
                else if (failed > 0)
                {
                    TepManagerWeb.SendMessageToast(
                        "Менеджер ТЭП",
                        "warning",
                        new List<string> { $"Запись не выполнена. Ошибок: {failed}." });
                }
                else
                {
                    TepManagerWeb.SendMessageToast(
                        "Менеджер ТЭП",
                        "warning",
                        new List<string> { "Нет помещений для записи." });
                }
                // Unlike calculate, the telemetry payload reports whether any room was written.
                Velveren.Interface.Telemetry.Publish(Handling.Broker, "TepManager", "Write", JsonConvert.SerializeObject(new { success = success > 0 }));
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex, "SimpleFlatography: write groups failed");
                SendError(ex.Message);
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// A key that was sent, even with an empty or null value, is told apart from one that was
        /// not sent, so a missing id is never turned into a cleared one.
        /// </summary>
        private void HandleSaveSettings(JToken data)
        {
            try
            {
                // Persist only the panel session pointer (last UI selection).
                bool hasPresetKey = data is JObject jSave && (
                    jSave["selectedPresetId"] != null
                    || jSave["SelectedPresetId"] != null
                    || jSave["presetId"] != null);
                // Lookup order is selectedPresetId, then SelectedPresetId, then presetId; scope
                // follows the same pattern with presetScope, PresetScope and scope.
                string presetId = data?["selectedPresetId"]?.ToString()
                    ?? data?["SelectedPresetId"]?.ToString()
                    ?? data?["presetId"]?.ToString();
                string scope = data?["presetScope"]?.ToString()
                    ?? data?["PresetScope"]?.ToString()
                    ?? data?["scope"]?.ToString();

                // Nothing is written when the request has no preset key and no non-blank scope.
                // The id argument is null when no key was sent and a string (possibly empty) when
                // one was.
                if (hasPresetKey || !string.IsNullOrWhiteSpace(scope))
                {
                    PersistSessionPointer(hasPresetKey ? (presetId ?? string.Empty) : null, scope);
                }
            }
            catch (System.Exception ex)
            {
                // A save failure is only logged and no error is sent to the panel.
                _logger.Warn(ex, "SimpleFlatography: save session failed");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Local cloud mirrors are purged first, and the list then also skips any preset that has a
        /// CloudProfileId, so only local presets are sent.
        /// </summary>
        private void HandleGetPresets()
        {
            try
            {
                var purged = _cloudSync.PurgeLocalCloudMirrors();
                if (purged > 0)
                {
                    _logger.Info("SimpleFlatography: purged {0} local cloud-mirror preset(s)", purged);
                }

                // Null entries are dropped before sorting by name with NaturalStringComparer.
                var list = _presetProvider.GetAll()
                    .Where(p => p != null && string.IsNullOrWhiteSpace(p.CloudProfileId))
                    .OrderBy(p => p.Name, NaturalStringComparer.Instance)
                    .Select(p => new JObject
                    {
                        ["id"] = p.Id,
                        ["name"] = p.Name,
                        ["source"] = p.Source,
                        ["cloudProfileId"] = p.CloudProfileId,
                        ["remoteEtag"] = p.RemoteEtag,
                        ["remoteUpdatedAt"] = p.RemoteUpdatedAt,
                        ["createdAt"] = p.CreatedAt,
                        ["modifiedAt"] = p.ModifiedAt
                    })
                    .ToList();
                TepManagerWeb.SendMessage("SFG.PresetsList",
                    new JObject { ["presets"] = JArray.FromObject(list) });
            }
            catch (System.Exception ex)
            {
                _logger.Warn(ex, "SimpleFlatography: get presets failed");
                SendError("Не удалось загрузить список шаблонов");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// ConfigureAwait(true) resumes on the captured context, so the messages after the await
        /// are sent on the same context the call started on.
        /// </summary>
        private async Task HandleGetZigguratSessionAsync()
        {
            try
            {
                await PushZigguratSessionToUiAsync().ConfigureAwait(true);
            }
            catch (System.Exception ex)
            {
                _logger.Warn(ex, "SimpleFlatography: ziggurat session status failed");
                SendError("Не удалось получить статус входа");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Sends the session status immediately and sends no job-done signal, so it can be called
        /// outside a request, for example from the async handler above.
        /// </summary>
        internal void PushZigguratSessionToUi()
        {
            TepManagerWeb.SendMessage("SFG.ZigguratSession", _cloudSync.GetSessionStatus());
        }
    }
}
