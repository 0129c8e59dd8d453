/*
 * Serves the web window's group-numbering messages for room plans in the Renga model. Incoming
 * JSON becomes a CalculateRequest through ParseLevelPlanRequest, which fills missing fields from
 * the active pattern and fixed defaults. The handlers then preview the level plan, stamp a filter
 * value on one room, store an encoded group path on a level, or write group and floor numbers to
 * rooms. Each model change runs inside one operation that is applied on success and rolled back on
 * failure or exception. After a write the plan payload is rebuilt and sent as SFG.LevelPlan, and
 * each handler ends by calling SendMessageJobDone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Renga;

namespace RenteVo.TepManager;

internal partial class SimpleFlatographyHandler : TepManagerHandlerBase, ITepMessageHandler
{
    /// <summary>
    /// Нормализует режим и совпадение фильтра; в режиме группировки по значению сбрасывает GroupByFilterValue.
    /// Значение фильтра по умолчанию — Квартира.
    /// </summary>
    private static void ApplyFilterRequestDefaults(CalculateRequest? request)
    {
        // A null request is left as is. ParseLevelPlanRequest never passes null, because it
        // substitutes a new CalculateRequest first.
        if (request == null)
            return;

        // Mode and match are normalized first, so the group-by-value checks below see the
        // normalized mode.
        request.FilterMode = NormalizeFilterMode(request.FilterMode);
        request.FilterMatch = NormalizeFilterMatch(request.FilterMatch);

        // In group-by-value mode the GroupByFilterValue flag is forced off, whatever the client
        // sent.
        if (IsFilterGroupByValueMode(request))
            request.GroupByFilterValue = false;

        // Whitespace counts as missing, so a FilterValue of "  " is replaced by the default when
        // not in group-by-value mode.
        if (!IsFilterGroupByValueMode(request) && string.IsNullOrWhiteSpace(request.FilterValue))
            request.FilterValue = "Квартира";
    }

    /// <summary>
    /// Throws on the first missing selection, in this order: filter property, group property, read
    /// area properties, then write area properties. The group property is only required when the
    /// request does not group by filter value. Write properties are checked only when
    /// writeValidation is true.
    /// </summary>
    private static void ValidateRequiredSelections(CalculateRequest request, bool writeValidation)
    {
        if (string.IsNullOrWhiteSpace(request.FilterPropertyId))
            throw new Exception("Не выбрано свойство фильтра");

        if (!UsesGroupByFilterValue(request) && string.IsNullOrWhiteSpace(request.GroupPropertyId))
            throw new Exception("Не выбрано свойство номера группы");

        if (string.IsNullOrWhiteSpace(request.ReadLivingAreaPropertyId) ||
            string.IsNullOrWhiteSpace(request.ReadFullAreaPropertyId) ||
            string.IsNullOrWhiteSpace(request.ReadTotalAreaPropertyId))
            throw new Exception("Выберите все свойства чтения площадей");

        if (writeValidation &&
            (string.IsNullOrWhiteSpace(request.WriteLivingAreaPropertyId) ||
             string.IsNullOrWhiteSpace(request.WriteFullAreaPropertyId) ||
             string.IsNullOrWhiteSpace(request.WriteTotalAreaPropertyId)))
            throw new Exception("Выберите все свойства записи площадей");
    }

    /// <summary>
    /// Requires at least one group and all three write area properties. It stops at the first group
    /// with no room ids and names its GroupKey in the message.
    /// </summary>
    private static void ValidateWriteRequest(WriteRequest request)
    {
        if (request.Groups == null || request.Groups.Count == 0)
            throw new Exception("Нет данных для записи. Сначала выполните расчет.");

        if (string.IsNullOrWhiteSpace(request.WriteLivingAreaPropertyId) ||
            string.IsNullOrWhiteSpace(request.WriteFullAreaPropertyId) ||
            string.IsNullOrWhiteSpace(request.WriteTotalAreaPropertyId))
            throw new Exception("Выберите все свойства записи площадей");

        foreach (var g in request.Groups)
        {
            if (g.RoomIds == null || g.RoomIds.Count == 0)
                throw new Exception($"Группа «{g.GroupKey}»: нет помещений для записи. Выполните расчёт заново.");
        }
    }

    /// <summary>Короткое сообщение для UI — без StorageException / stack trace.</summary>
    private static string FormatCloudSyncError(Exception ex, string fallback)
    {
        // A null exception gives an empty message, which passes every check below and ends in the
        // fallback.
        var msg = ex?.Message ?? "";
        // The order of checks matters: the specific markers are tested before the generic HTTP
        // codes, so a message containing both yields the specific text.
        if (msg.IndexOf("org_admin_required", StringComparison.OrdinalIgnoreCase) >= 0 ||
            msg.IndexOf("Нужны права админа организации", StringComparison.OrdinalIgnoreCase) >= 0)
            return "Нужны права администратора организации";
        if (msg.IndexOf("Not logged in", StringComparison.OrdinalIgnoreCase) >= 0)
            return "Войдите в Зиккурат в Настройках Renga";
        // Status codes match only as a space-delimited token or at the very end. "failed 401" and
        // "code 401 returned" match, but "4010" does not.
        if (msg.IndexOf(" 401 ", StringComparison.Ordinal) >= 0 || msg.EndsWith(" 401", StringComparison.Ordinal))
            return "Сессия Зиккурат истекла — войдите снова в Настройках Renga";
        if (msg.IndexOf(" 403 ", StringComparison.Ordinal) >= 0 || msg.EndsWith(" 403", StringComparison.Ordinal))
            return "Нет прав для этой операции с облачными шаблонами";
        if (msg.IndexOf(" 404 ", StringComparison.Ordinal) >= 0 || msg.EndsWith(" 404", StringComparison.Ordinal))
            return "Облачный шаблон не найден";
        if (msg.IndexOf(" 409 ", StringComparison.Ordinal) >= 0 || msg.EndsWith(" 409", StringComparison.Ordinal))
            return "Шаблон изменили в другом месте — обновите список и повторите";
        // Besides " 500", the text "failed: 500" is matched case-insensitively, because a colon
        // instead of a space would miss the token check.
        if (msg.IndexOf(" 500 ", StringComparison.Ordinal) >= 0 ||
            msg.EndsWith(" 500", StringComparison.Ordinal) ||
            msg.IndexOf("failed: 500", StringComparison.OrdinalIgnoreCase) >= 0)
            return "Облако шаблонов временно недоступно на сервере (ошибка БД). Сообщите администратору.";
        // Any other non-empty message is shown as is, unless it contains one of the two internal
        // markers. In that case, or when the message is empty, the caller's fallback is returned.
        if (!string.IsNullOrWhiteSpace(msg) &&
            msg.IndexOf("Plugin settings", StringComparison.OrdinalIgnoreCase) < 0 &&
            msg.IndexOf("InvalidOperationException", StringComparison.OrdinalIgnoreCase) < 0)
            return msg;
        return fallback;
    }

    private void SendError(string message)
    {
        // Each error is both logged as a warning and pushed to the web window as SFG.Error with a
        // single "message" field.
        _logger.Warn("SimpleFlatography: {Message}", message);
        TepManagerWeb.SendMessage("SFG.Error", new JObject { ["message"] = message });
    }

    private void HandleStampFilterValue(JToken? data)
    {
        try
        {
            // A missing roomId becomes 0 and is skipped below. A non-numeric roomId throws and is
            // reported by the outer catch.
            var roomId = data?["roomId"]?.ToObject<int>() ?? 0;
            // The value is accepted under "value" or "Value" and trimmed, so an all-space value
            // counts as empty.
            var value = (data?["value"] ?? data?["Value"])?.ToString()?.Trim() ?? string.Empty;
            // Свойство фильтра берётся из запроса, дополненного настройками паттерна.
            var stampRequest = ParseLevelPlanRequest(data);
            _logger.Info("SimpleFlatography: stamp filter value roomId={RoomId} value={Value} FilterPropertyId={FilterPropertyId}", roomId, value, stampRequest.FilterPropertyId);
            // Early returns inside the try still reach the finally block, so the job-done signal
            // is sent even when nothing happens.
            if (roomId <= 0 || string.IsNullOrWhiteSpace(value))
            {
                _logger.Debug("SimpleFlatography: stamp skipped empty roomId/value");
                return;
            }

            var filterPropertyId = stampRequest.FilterPropertyId;
            if (string.IsNullOrWhiteSpace(filterPropertyId))
            {
                SendError("Не выбрано свойство группы");
                return;
            }

            // A missing import, project or model, or an id that is not a room, all end in the same
            // "not found" exception.
            var project = Handling.Import?.GetProject();
            var modelObject = project?.Model?.GetObjects()?.GetById(roomId);
            if (modelObject is not IRoom)
                throw new Exception("Помещение не найдено в модели");

            // Values are compared after trimming and ignoring case. A room holding "a" is not
            // rewritten to "A", and no operation is opened.
            var currentValue = SimpleFlatographyFieldAccess.ReadDisplayValue(modelObject, filterPropertyId)?.Trim() ?? string.Empty;
            if (string.Equals(currentValue, value, StringComparison.OrdinalIgnoreCase))
            {
                _logger.Debug("SimpleFlatography: stamp skipped same value roomId={RoomId} value={Value}", roomId, value);
                return;
            }

            // The project is non-null here, because modelObject could only be a room if the
            // project and model were found.
            var operation = project!.CreateOperation();
            operation.Start();
            try
            {
                // A failed write is rolled back and reported here and returns directly. The catch
                // below is reached only by exceptions.
                if (!SimpleFlatographyFieldAccess.TryWriteText(modelObject, filterPropertyId, value))
                {
                    // Rollback errors are swallowed so that the user still gets the write-failure
                    // message.
                    try { operation.Rollback(); } catch { }
                    _logger.Warn("SimpleFlatography: stamp write failed roomId={RoomId} FilterPropertyId={FilterPropertyId}", roomId, filterPropertyId);
                    SendError("Не удалось записать значение группы");
                    return;
                }
                operation.Apply();
            }
            catch
            {
                // On any exception the operation is undone and the exception rethrown to the outer
                // catch, which logs it and sends SFG.Error.
                try { operation.Rollback(); } catch { }
                throw;
            }

            // The plan is rebuilt after Apply so the web view shows the stamped value. A null
            // payload sends nothing.
            var payload = BuildLevelPlanPayload(data, getDrawRooms: true);
            if (payload != null)
                TepManagerWeb.SendMessage("SFG.LevelPlan", payload);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "SimpleFlatography: stamp filter value failed");
            SendError(ex.Message);
        }
        finally
        {
            SendMessageJobDone();
        }
    }

    private void HandlePlanProfile(JToken? data)
    {
        // Телеметрия отрисовки плана, замеренная на стороне веб-окна.
        _logger.Debug(
            "SFG plan frame view={View} frames={Frames} windowMs={Window} totalAvg={TotalAvg} totalMax={TotalMax} " +
            "payload={Payload} paths={Paths} roomsDraw={RoomsDraw} groupsDraw={GroupsDraw} labels={Labels} " +
            "lagAvg={LagAvg} lagMax={LagMax} rooms={Rooms} groups={Groups} contourPts={Pts}",
            data?["view"], data?["frames"], data?["ms"],
            data?["totalAvg"], data?["totalMax"], data?["payloadAvg"],
            data?["pathsAvg"], data?["roomsAvg"], data?["groupsAvg"], data?["labelsAvg"],
            data?["lagAvg"], data?["lagMax"],
            data?["roomCount"], data?["groupCount"], data?["contourPts"]);
        // Only logs frame timings sent by the web window. Missing fields are logged as null, and
        // the job is still acknowledged.
        SendMessageJobDone();
    }

    private void HandleGetLevelPlan(JToken? data)
    {
        // The stopwatch covers only payload building, and its time appears only in the debug log.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var payload = BuildLevelPlanPayload(data, getDrawRooms: true);
            _logger.Debug("SimpleFlatography: GetLevelPlan {Ms} ms view={View}",
                sw.ElapsedMilliseconds, data?["planViewMode"] ?? data?["PlanViewMode"]);
            // A null payload returns without any message to the window. The finally block still
            // signals job done.
            if (payload == null)
                return;
            TepManagerWeb.SendMessage("SFG.LevelPlan", payload);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "SimpleFlatography: GetLevelPlan failed");
            SendError(ex.Message);
        }
        finally
        {
            SendMessageJobDone();
        }
    }

    private void HandlePreviewGroupNumbers(JToken? data)
    {
        try
        {
            var payload = BuildLevelPlanPayload(data, getDrawRooms: true);
            if (payload == null)
                return;

            TepManagerWeb.SendMessage("SFG.LevelPlan", payload);

            // The counts come from the built payload and default to 0 when absent. With 5 matched
            // and 2 unmatched, the longer message with both numbers is sent. Nothing is written to
            // the model.
            var matched = payload["matchedCount"]?.Value<int>() ?? 0;
            var unmatched = payload["unmatchedCount"]?.Value<int>() ?? 0;
            SendSuccess(unmatched > 0
                ? $"Предпросмотр: {matched} групп получат номер, {unmatched} без пары."
                : $"Предпросмотр: {matched} групп получат номер.");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "SimpleFlatography: PreviewGroupNumbers failed");
            SendError(ex.Message);
        }
        finally
        {
            SendMessageJobDone();
        }
    }

    private void HandleRememberGroupPath(JToken? data)
    {
        try
        {
            var project = Handling.Import?.GetProject();
            if (project?.Model == null)
            {
                SendError("Проект не открыт");
                return;
            }

            // A null context ends the handler without a message of its own.
            var context = CollectLevelPlanContext(data, project, false);
            if (context == null)
                return;

            // Only non-empty groups that already have a positive number take part, and at least
            // two are required. One numbered group on the level gives the error below.
            var withNumbers = context.Groups.Where(g => !g.Empty && g.Number > 0).ToList();
            if (withNumbers.Count < 2)
            {
                SendError("На уровне нужны уже заполненные номера групп, чтобы запомнить путь.");
                return;
            }

            // Points and contours are both taken from this ordered list, so their order matches
            // the path order.
            var ordered = GroupPathMatching.OrderForPath(withNumbers).ToList();
            var points = ordered.Select(g => (g.X, g.Y)).ToList();
            // The largest existing number on the level is passed to the encoder alongside the
            // points.
            var maxNumber = withNumbers.Max(g => g.Number);
            // Groups whose contour template comes back null are dropped, so the contour list can
            // be shorter than the point list.
            var contours = ordered
                .Select(ToContourTemplate)
                .Where(t => t != null)
                .Cast<GroupContourTemplate>()
                .ToList();
            // Blank encoder output stops the handler before any property or operation is touched.
            var encoded = GroupPathCodec.EncodeV2(points, contours, maxGroupNumber: maxNumber);
            if (string.IsNullOrWhiteSpace(encoded))
            {
                SendError("Не удалось закодировать путь групп.");
                return;
            }

            // Путь хранится в свойстве уровня.
            var groupPathPropertyId = ResolveGroupPathPropertyId();
            // The property is ensured on the level before the level is looked up and before the
            // write operation starts.
            EnsureGroupPathPropertyOnLevel(project, groupPathPropertyId);
            var levelObject = project.Model.GetObjects().GetById(context.LevelId);
            if (levelObject == null)
            {
                SendError("Уровень не найден в модели.");
                return;
            }

            var operation = project.CreateOperation();
            operation.Start();
            try
            {
                // If writing the encoded string fails, the operation is rolled back. An exception
                // from that Rollback call falls into the catch below, which tries the rollback
                // again and rethrows.
                if (!TryWriteStringValueAllowingAny(levelObject.GetProperties(), groupPathPropertyId, encoded))
                {
                    operation.Rollback();
                    SendError("Не удалось записать путь в свойство уровня. Проверьте, что свойство назначено типу «Уровень».");
                    return;
                }
                operation.Apply();
            }
            catch
            {
                try { operation.Rollback(); } catch { }
                throw;
            }

            // The plan is refreshed after Apply. The success text reports the number of stored
            // path points.
            var payload = BuildLevelPlanPayload(data, getDrawRooms: true);
            if (payload != null)
                TepManagerWeb.SendMessage("SFG.LevelPlan", payload);
            SendSuccess($"Путь групп запомнен ({points.Count} точек).");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "SimpleFlatography: RememberGroupPath failed");
            SendError(ex.Message);
        }
        finally
        {
            SendMessageJobDone();
        }
    }

    private void HandleWriteGroupNumbers(JToken? data)
    {
        // One stopwatch runs through the whole write. Its time is logged after collection and
        // again at the end.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            _logger.Info("SimpleFlatography: WriteGroupNumbers received");
            var project = Handling.Import?.GetProject();
            if (project?.Model == null)
            {
                SendError("Проект не открыт");
                return;
            }

            var objects = project.Model.GetObjects();
            // A false result means no anchor level could be resolved, which is why the message
            // asks for a level or room to be selected.
            if (!TryCollectWriteMatches(data, project, objects, out var request, out var matches, out var matched, out var unmatched))
            {
                SendError("Выделите уровень (или помещение уровня) в модели Renga");
                return;
            }

            // With no matched entries the message depends on the plan mode: manual mode asks for
            // rooms to be merged, any other mode asks for a remembered path.
            if (matches == null || !matches.Any(m => m.Matched))
            {
                SendError(IsManualPlan(request)
                    ? "Нет групп для заполнения. Объедините помещения на плане."
                    : "Нет запомненного пути групп. Сначала запомните путь на эталонном уровне.");
                return;
            }
            _logger.Info("SimpleFlatography: WriteGroupNumbers fieldId={FieldId} view={View}",
                request.GroupPropertyId, request.PlanViewMode);

            // This call decides which fields are written and whether the group field is written at
            // all. On failure it supplies the error text shown to the user.
            if (!GroupNumberWritePlan.TryValidateWriteFields(request.PlanViewMode, request.GroupPropertyId, request.FloorNumberPropertyId,
                    out var groupField, out var floorField, out var writeGroup, out var fieldError))
            {
                SendError(fieldError);
                return;
            }

            // When writeGroup is false, the group pass is skipped and only floor numbers are
            // written.
            var groupWrites = writeGroup ? GroupNumberWritePlan.CollectRoomValues(matches) : new List<(int RoomId, int Number, string Text)>();
            var floorWrites = GroupNumberWritePlan.CollectFloorRoomValues(matches);
            _logger.Info(
                "SimpleFlatography: WriteGroupNumbers field={Field} kind={Kind} writeGroup={WriteGroup} matched={Matched} unmatched={Unmatched} planned={Planned} floorPlanned={FloorPlanned} collectMs={Ms}",
                writeGroup ? groupField.StorageId : floorField.StorageId,
                writeGroup ? groupField.Kind : floorField.Kind,
                writeGroup, matched, unmatched, groupWrites.Count, floorWrites.Count, sw.ElapsedMilliseconds);
            if (writeGroup && groupWrites.Count == 0)
            {
                SendError("Нет групп с предложенным номером для заполнения.");
                return;
            }

            // Floor values are required even when group numbers are being written. Both checks run
            // before any operation is opened.
            if (floorWrites.Count == 0)
            {
                SendError("Нет помещений с предложенным номером на этаже для заполнения.");
                return;
            }

            // A single operation covers both passes, so a rollback after the floor pass also
            // undoes the group numbers.
            var operation = project.CreateOperation();
            operation.Start();
            var written = 0;
            var skipped = 0;
            // The sets count distinct numbers, while the counters count rooms. Three rooms given
            // number 4 give written 3 and writtenGroups 1.
            var writtenGroups = new HashSet<int>();
            var writtenFloorGroups = new HashSet<int>();
            var floorWritten = 0;
            // Assigning a property to the room type is tried at most once per field per call.
            // Later failures just count as skipped.
            var groupFieldRetryDone = false;
            var floorFieldRetryDone = false;
            try
            {
                if (writeGroup)
                {
                    foreach (var w in groupWrites)
                    {
                        var roomObject = objects.GetById(w.RoomId);
                        // A room id no longer found in the model counts as skipped.
                        if (roomObject == null)
                        {
                            skipped++;
                            continue;
                        }

                        if (SimpleFlatographyFieldAccess.TryWriteIntegerOrText(roomObject, groupField.StorageId, w.Number, w.Text))
                        {
                            written++;
                            writtenGroups.Add(w.Number);
                            continue;
                        }

                        // Only fields of kind Property get the assignment retry. Failures on other
                        // kinds go straight to skipped.
                        if (!groupFieldRetryDone && groupField.Kind == SimpleFlatographyFieldKind.Property)
                        {
                            groupFieldRetryDone = true;
                            // After a successful assignment, the same room is written again. Later
                            // rooms then go through the normal first attempt.
                            if (TryAssignGroupPropertyToRoomType(project, groupField.Guid) &&
                                SimpleFlatographyFieldAccess.TryWriteIntegerOrText(roomObject, groupField.StorageId, w.Number, w.Text))
                            {
                                written++;
                                writtenGroups.Add(w.Number);
                                continue;
                            }
                        }

                        skipped++;
                        _logger.Debug("SimpleFlatography: WriteGroupNumbers skip room {RoomId} field={Field} kind={Kind}",
                            w.RoomId, groupField!.StorageId, groupField.Kind);
                    }

                    // If no group value could be written at all, everything is rolled back and the
                    // floor pass never runs.
                    if (written == 0)
                    {
                        try { operation.Rollback(); } catch { }
                        _logger.Info("SimpleFlatography: WriteGroupNumbers wrote 0/{Planned} field={Field} kind={Kind} skipped={Skipped} ms={Ms}",
                            groupWrites.Count, groupField!.StorageId, groupField.Kind, skipped, sw.ElapsedMilliseconds);
                        SendError("Не удалось заполнить поле номера группы. Проверьте свойство или параметр в шаблоне «Номер (группы)».");
                        return;
                    }
                }

                // Unlike the group pass, missing rooms and failed floor writes are not counted
                // anywhere. They only lower floorWritten.
                foreach (var q in floorWrites)
                {
                    var roomObject = objects.GetById(q.RoomId);
                    if (roomObject == null) continue;
                    if (SimpleFlatographyFieldAccess.TryWriteIntegerOrText(roomObject, floorField.StorageId, q.Number, q.Text))
                    {
                        floorWritten++;
                        writtenFloorGroups.Add(q.Number);
                        continue;
                    }

                    if (!floorFieldRetryDone && floorField.Kind == SimpleFlatographyFieldKind.Property)
                    {
                        floorFieldRetryDone = true;
                        if (TryAssignGroupPropertyToRoomType(project, floorField.Guid) &&
                            SimpleFlatographyFieldAccess.TryWriteIntegerOrText(roomObject, floorField.StorageId, q.Number, q.Text))
                        {
                            floorWritten++;
                            writtenFloorGroups.Add(q.Number);
                        }
                    }
                }

                // A floor pass with zero writes rolls back the whole operation, including group
                // numbers written above.
                if (floorWritten == 0)
                {
                    try { operation.Rollback(); } catch { }
                    SendError("Не удалось заполнить свойство «Номер на этаже». Проверьте свойство в настройках.");
                    return;
                }

                // Apply commits both passes together.
                operation.Apply();
            }
            catch
            {
                try { operation.Rollback(); } catch { }
                throw;
            }

            // The edits are removed from the request data, so the payload built next from the same
            // data no longer carries the edits that were just written.
            if (data is JObject editsObj)
                editsObj.Remove("groupEdits");

            _logger.Info(
                "SimpleFlatography: WriteGroupNumbers field={Field} kind={Kind} written={Written} skipped={Skipped} groups={Groups} floorWritten={FloorWritten} floorGroups={FloorGroups} ms={Ms}",
                writeGroup ? groupField.StorageId : floorField.StorageId,
                writeGroup ? groupField.Kind : floorField.Kind,
                written, skipped, writtenGroups.Count,
                floorWritten, writtenFloorGroups.Count, sw.ElapsedMilliseconds);

            var payload = BuildLevelPlanPayload(data, getDrawRooms: true);
            if (payload != null)
                TepManagerWeb.SendMessage("SFG.LevelPlan", payload);

            // Level names come from the payload's skippedLevels, and blank entries are dropped.
            // ["L1", "", "L3"] gives the suffix listing L1 and L3. A null payload gives no suffix.
            var skippedLevels = payload?["skippedLevels"] as JArray;
            var skippedSuffix = skippedLevels != null && skippedLevels.Count > 0
                ? $" Без пути: {string.Join(", ", skippedLevels.Select(t => t?.ToString()).Where(s => !string.IsNullOrWhiteSpace(s)))}."
                : string.Empty;
            // The group variant reports groups, rooms and floor values. The floor-only variant
            // reports just the floor values and rooms.
            SendSuccess(writeGroup
                ? $"Заполнены номера групп: {writtenGroups.Count} групп, {written} помещений; номер на этаже: {writtenFloorGroups.Count} значений, {floorWritten} помещений.{skippedSuffix}"
                : $"Заполнен номер на этаже: {writtenFloorGroups.Count} значений, {floorWritten} помещений.{skippedSuffix}");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "SimpleFlatography: WriteGroupNumbers failed");
            SendError(ex.Message);
        }
        finally
        {
            SendMessageJobDone();
        }
    }

    private bool TryCollectWriteMatches(
        JToken? data,
        IProject project,
        IModelObjectCollection objects,
        out CalculateRequest request,
        out List<GroupPathMatch>? matches,
        out int matched,
        out int unmatched)
    {
        // The out values are set up front so each exit has defined results. Request is replaced at
        // the parse below, before any false return.
        request = null!;
        matches = null;
        matched = 0;
        unmatched = 0;

        // Один кэш запроса: ParseLevelPlanRequest → ResolveActivePattern читает свойства плагинов.
        BeginLevelPlanRequestMemo();
        try
        {
            request = ParseLevelPlanRequest(data);
            // Rooms and level elevations are scanned once and shared by plan extraction, level
            // resolution and matching.
            var (scannedRooms, levelElevations) = ScanRoomsAndLevels(objects, SelectedIdsIfNeeded(request));
            var allRooms = ExtractRoomsForPlan(project, request, objects, scannedRooms, out var roomsById);
            // Failing to resolve the anchor level is the only path that returns false.
            if (!TryResolveAnchorLevel(objects, request, allRooms, levelElevations, false, out var levelId, out var levelNm))
                return false;
            _logger.Debug("SimpleFlatography: WriteGroupNumbers live levelId={LevelId} '{LevelName}' view={View}",
                levelId, levelNm, request.PlanViewMode);

            matches = CollectScopedMatches(request, project, objects, allRooms, levelElevations, levelId, true,
                out _, out _, out _, out _, out _, roomsById);
            // Matched counts only matches with a positive proposed number, while unmatched counts
            // every non-matched entry. A match with proposed number 0 falls into neither count.
            matched = matches.Count(m => m.Matched && m.ProposedNumber > 0);
            unmatched = matches.Count(m => !m.Matched);
            return true;
        }
        finally
        {
            ResetLevelPlanRequestMemo();
        }
    }

    private CalculateRequest ParseLevelPlanRequest(JToken? data)
    {
        // Null data yields a fresh default request, which then receives every default below.
        var request = data?.ToObject<CalculateRequest>() ?? new CalculateRequest();
        ApplyFilterRequestDefaults(request);
        // UseSelectedOnly is always forced off, whatever the client sent.
        request.UseSelectedOnly = false;

        // Если GroupPropertyId не задан, он берётся из активного паттерна.
        if (string.IsNullOrWhiteSpace(request.GroupPropertyId))
        {
            // Any failure while resolving the pattern is swallowed, leaving GroupPropertyId blank.
            try
            {
                var patternGroupId = ResolveActivePattern().Settings?.GroupPropertyId;
                if (!string.IsNullOrWhiteSpace(patternGroupId))
                    request.GroupPropertyId = patternGroupId.Trim();
            }
            catch { }
        }

        // Only null triggers the lookup, so an empty string sent by the client is kept. After this
        // block the property is never null, because a failure sets it to empty.
        if (request.FloorNumberPropertyId == null)
        {
            try
            {
                request.FloorNumberPropertyId = ResolveActivePattern().Settings?.FloorNumberPropertyId ?? string.Empty;
            }
            catch
            {
                request.FloorNumberPropertyId = string.Empty;
            }
        }

        // This fallback runs when deserialization produced no edits. It reads the camel or Pascal
        // key and keeps null and integer values only: {"A":3,"B":null,"C":"x"} gives A=3, B=null,
        // and no entry for C.
        if (request.GroupEdits == null || request.GroupEdits.Count == 0)
        {
            if (data is JObject editsObj)
            {
                var editsToken = editsObj["groupEdits"] ?? editsObj["GroupEdits"];
                if (editsToken is JObject editsJson)
                {
                    request.GroupEdits = new Dictionary<string, int?>();
                    foreach (var prop in editsJson.Properties())
                    {
                        if (prop.Value == null || prop.Value.Type == JTokenType.Null)
                            request.GroupEdits[prop.Name] = null;
                        else if (prop.Value.Type == JTokenType.Integer)
                            request.GroupEdits[prop.Name] = prop.Value.Value<int>();
                    }
                }
            }
        }

        // When deserialization left PlanMode blank, it is read from the raw JSON under either
        // casing. Otherwise it defaults to "auto".
        if (string.IsNullOrWhiteSpace(request.PlanMode) && data is JObject modeObj)
        {
            var modeToken = modeObj["planMode"] ?? modeObj["PlanMode"];
            if (modeToken != null && modeToken.Type != JTokenType.Null)
                request.PlanMode = modeToken.ToString();
        }

        if (string.IsNullOrWhiteSpace(request.PlanMode))
            request.PlanMode = "auto";

        // PlanViewMode follows the same rule with a default of "floor".
        if (string.IsNullOrWhiteSpace(request.PlanViewMode) && data is JObject viewObj)
        {
            var viewToken = viewObj["planViewMode"] ?? viewObj["PlanViewMode"];
            if (viewToken != null && viewToken.Type != JTokenType.Null)
                request.PlanViewMode = viewToken.ToString();
        }

        if (string.IsNullOrWhiteSpace(request.PlanViewMode))
            request.PlanViewMode = "floor";

        if (string.IsNullOrWhiteSpace(request.ActiveSectionKey) && data is JObject sectionObj)
        {
            var sectionToken = sectionObj["activeSectionKey"] ?? sectionObj["ActiveSectionKey"];
            if (sectionToken != null && sectionToken.Type != JTokenType.Null)
                request.ActiveSectionKey = sectionToken.ToString();
        }

        // A blank section key becomes null, so later code only sees null or a real key.
        if (string.IsNullOrWhiteSpace(request.ActiveSectionKey))
            request.ActiveSectionKey = null;

        // The start number is parsed with invariant culture as a plain integer and kept only if it
        // is 1 or more. "0", "abc" and "2.5" all leave it unset.
        if (!request.StartNumber.HasValue && data is JObject startObj)
        {
            var tok = startObj["startNumber"] ?? startObj["StartNumber"];
            if (tok != null && tok.Type != JTokenType.Null
                && int.TryParse(tok.ToString(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var sn) && sn >= 1)
                request.StartNumber = sn;
        }

        return request;
    }

    /// <summary>
    /// Matches "manual" after trimming and ignoring case, so " Manual " counts. A null request or
    /// mode returns false.
    /// </summary>
    private static bool IsManualPlan(CalculateRequest? request)
        => string.Equals(request?.PlanMode?.Trim(), "manual", StringComparison.OrdinalIgnoreCase);
}
