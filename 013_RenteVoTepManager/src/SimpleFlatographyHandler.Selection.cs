/*
 * Handles the selection-driven part of the flat summary panel, which talks to a web UI through
 * TepManagerWeb messages. It resolves settings and property definitions for a health check, in
 * this order: a live payload, then a stored preset, then the active pattern. It keeps the UI's
 * view of the current Renga selection up to date through a debounced subscription that survives
 * project close and reopen. It writes floor area totals into one chosen model object inside a
 * Renga operation, which is applied or rolled back as a unit. Every UI-triggered handler ends with
 * SendMessageJobDone in a finally block, so the UI is released whether the handler succeeds,
 * returns early or fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velveren.Common;
using Velveren.Import.Renga;
using Helper = Velveren.Import.Renga.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using NLog;
using Renga;
using RenProperty = Renga.IProperty;

namespace RenteVo.TepManager
{
    /// <summary>
    /// Простая флатография — сводка по выделенным помещениям.
    /// </summary>
    internal partial class SimpleFlatographyHandler : TepManagerHandlerBase, ITepMessageHandler
    {
        /// <summary>
        /// Picks settings by priority: live settings in the request win; otherwise the preset named
        /// by presetId; otherwise the active pattern. A presetId whose preset is missing or has
        /// null Settings falls through to the active pattern instead of failing.
        /// </summary>
        private SimpleFlatographySettings ResolveSettingsForHealth(JToken data)
        {
            // A request that carries any property-id key is treated as unsaved form state and
            // mapped directly, even if it also names a preset.
            if (HasLiveSettingsPayload(data))
            {
                // A JSON null deserializes to null, so an empty CalculateRequest is used instead
                // and the mapper always receives an object.
                var saveData = data.ToObject<CalculateRequest>() ?? new CalculateRequest();
                // Filter-related fields left empty in the payload are filled before mapping, so
                // the resulting settings match what a real calculation request would use.
                ApplyFilterRequestDefaults(saveData);
                return SimpleFlatographySettingsMapper.FromCalculateRequest(saveData);
            }

            var presetId = data?["presetId"]?.ToString();
            if (!string.IsNullOrWhiteSpace(presetId))
            {
                // An unknown id yields null here, which is why the Settings check below uses the
                // null-conditional operator.
                var fromStore = _presetProvider.GetById(presetId);
                if (fromStore?.Settings != null)
                {
                    // Missing defaults are applied to the object returned by CloneSettings rather
                    // than to fromStore.Settings directly.
                    var cloned = SimpleFlatographySettingsMapper.CloneSettings(fromStore.Settings);
                    SimpleFlatographySettings.ApplyMissingDefaults(cloned);
                    return cloned;
                }
            }

            return ResolveActivePattern().Settings;
        }

        /// <summary>
        /// Returns true when the token is a JSON object holding at least one of the four
        /// property-id keys, in camelCase or PascalCase. For example, {"presetId":"a"} gives false
        /// and {"GroupPropertyId":"x"} gives true.
        /// </summary>
        private static bool HasLiveSettingsPayload(JToken data)
        {
            // Null, arrays and primitive tokens never count as live settings, so only an object
            // reaches the key checks.
            if (data == null || data.Type != JTokenType.Object)
                return false;
            // Indexing a JObject with a missing key returns null, so any present key counts, even
            // one whose value is JSON null or an empty string.
            return data["filterPropertyId"] != null
                   || data["FilterPropertyId"] != null
                   || data["groupPropertyId"] != null
                   || data["GroupPropertyId"] != null
                   || data["floorNumberPropertyId"] != null
                   || data["FloorNumberPropertyId"] != null
                   || data["sectionPropertyId"] != null
                   || data["SectionPropertyId"] != null;
        }

        /// <summary>
        /// Same fallback as the settings lookup, without the live-payload branch: a preset is used
        /// only when it has at least one definition; otherwise the active pattern's definitions are
        /// returned.
        /// </summary>
        private List<JObject> ResolveDefinitionsForHealth(JToken data)
        {
            var presetId = data?["presetId"]?.ToString();
            if (!string.IsNullOrWhiteSpace(presetId))
            {
                // A preset that exists but has an empty definitions list is skipped in favour of
                // the active pattern, not returned as an empty result.
                var fromStore = _presetProvider.GetById(presetId);
                if (fromStore?.PropertyDefinitions != null && fromStore.PropertyDefinitions.Count > 0)
                    return SimpleFlatographyPropertyProvision.CloneDefinitions(fromStore.PropertyDefinitions);
            }

            return ResolveActivePattern().Definitions;
        }

        /// <summary>
        /// Rebuilds the set of known property ids from the room properties, the room parameters,
        /// the object properties and the merged room field list. Ids are trimmed, and blank ids and
        /// null items are skipped.
        /// </summary>
        private void RefreshAvailablePropertyIdCache(
            List<SimpleFlatographyPropertyInfo> roomProperties,
            List<SimpleFlatographyPropertyInfo> roomParameters,
            List<SimpleFlatographyPropertyInfo> objectProperties)
        {
            // A null list is ignored, so any of the three inputs may be null.
            void AddIds(IEnumerable<SimpleFlatographyPropertyInfo> items)
            {
                if (items == null) return;
                foreach (var item in items)
                {
                    if (string.IsNullOrWhiteSpace(item?.Id)) continue;
                    _availablePropertyIdCache.Add(item.Id.Trim());
                }
            }

            // The cache is emptied first, so ids from a previous model or call do not remain.
            _availablePropertyIdCache.Clear();
            AddIds(roomProperties);
            AddIds(roomParameters);
            AddIds(objectProperties);
            // The merged list may expose ids that are not among the raw inputs, so its ids are
            // added as well.
            foreach (var field in MergeRoomFieldsList(roomProperties, roomParameters))
            {
                if (string.IsNullOrWhiteSpace(field?.Id)) continue;
                _availablePropertyIdCache.Add(field.Id.Trim());
            }

            // The ready flag is true only when at least one id was collected. With all inputs null
            // or blank, the cache stays empty and is marked not ready.
            _availablePropertyIdCacheReady = _availablePropertyIdCache.Count > 0;
        }

        /// <summary>
        /// Builds a lowercase file-name slug from a preset name. Each character that is not a
        /// letter or digit becomes '-', runs of dashes collapse to one, edge dashes are trimmed and
        /// the length is capped at 48. For example, "  Мой Шаблон!! " becomes "мой-шаблон", and a
        /// name made only of punctuation becomes "template".
        /// </summary>
        private static string MakePresetFileSlug(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "template";
            // char.IsLetterOrDigit accepts Cyrillic and other Unicode letters, so non-Latin names
            // keep their letters.
            var s = new string(name.Trim().ToLowerInvariant().Select(ch =>
                char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');
            // Repeated passes are needed because one Replace over "---" leaves "--".
            while (s.Contains("--", StringComparison.Ordinal))
                s = s.Replace("--", "-", StringComparison.Ordinal);
            // After punctuation is stripped, nothing may be left, so the fallback name is applied
            // again.
            if (string.IsNullOrWhiteSpace(s))
                s = "template";
            // The cut can end on a dash, so the edge dashes are trimmed again after truncation.
            if (s.Length > 48)
                s = s.Substring(0, 48).Trim('-');
            return s;
        }

        /// <summary>
        /// Turns selection watching on, replaces any existing subscription and immediately pushes
        /// the current selection to the UI.
        /// </summary>
        private void HandleStartSelectionWatch()
        {
            try
            {
                // The flag is set before subscribing, so a failed subscribe still leaves watching
                // marked active. A later project reopen will then try to subscribe again.
                _selectionWatchActive = true;
                // The old subscription is disposed first, so repeated start requests do not stack
                // several handlers on the selection event.
                _selectionSubscription?.Dispose();
                _selectionSubscription = null;
                _selectionSubscription = Handling.Import?.SubscribeModelSelectionChanged(OnModelSelectionChanged);
                // An immediate push lets the UI show the current selection without waiting for the
                // next selection change.
                PushSelectionContext();
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "SimpleFlatography: StartSelectionWatch failed");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// There is no catch here: an exception from Dispose propagates to the caller after the
        /// job-done message has been sent.
        /// </summary>
        private void HandleStopSelectionWatch()
        {
            try
            {
                // Clearing the flag stops TryReloadAfterProjectOpened from resubscribing after a
                // later project open.
                _selectionWatchActive = false;
                _selectionSubscription?.Dispose();
                _selectionSubscription = null;
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>Сброс кэшей и подписок при закрытии / смене проекта.</summary>
        internal void ResetForProjectChange()
        {
            // Dispose is guarded on its own, so a failure there cannot skip the timer cancellation
            // and cache clearing below.
            try
            {
                _selectionSubscription?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "SimpleFlatography: dispose selection subscription on project change failed");
            }

            _selectionSubscription = null;
            // Pending debounced pushes and project-open retries are cancelled, so they do not fire
            // against the closed or replaced project.
            _selectionDebounce?.Cancel();
            _projectOpenRetry?.Cancel();
            _enumerationLabelsCache.Clear();
            _enumExtendNotified.Clear();
            _availablePropertyIdCache.Clear();
            // _selectionWatchActive is deliberately left unchanged, so an active watch is restored
            // by TryReloadAfterProjectOpened once the new model is available.
            _availablePropertyIdCacheReady = false;
            _roomPlanOutlines.Clear();
        }

        /// <summary>Проект закрыт — обновить UI вкладки без автозагрузки модели.</summary>
        internal void NotifyProjectClosed()
        {
            try
            {
                // Send failures are only logged, so closing a project never fails because of the
                // UI bridge.
                TepManagerWeb.SendMessage("SFG.ProjectClosed", new JObject { ["hint"] = "Проект не открыт" });
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "SimpleFlatography: notify project closed failed");
            }
        }

        /// <summary>Новый/открытый проект — сбросить кэши и обновить данные в UI.</summary>
        internal void ReloadAfterProjectOpened()
        {
            // Resetting first drops caches and subscriptions tied to the previous project before
            // the retry loop starts.
            ResetForProjectChange();
            // The attempt counter restarts for each open, so earlier failed retries do not shorten
            // the retry budget for the new project.
            _projectOpenAttempts = 0;

            try
            {
                TepManagerWeb.SendMessage("SFG.ProjectOpening", new JObject());
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "SimpleFlatography: notify project opening failed");
            }

            TryReloadAfterProjectOpened();
        }

        /// <summary>
        /// Waits for the model to become queryable by re-arming itself through a delay helper; once
        /// it is, loads the initial data, restores the selection subscription if watching was
        /// active, and pushes the selection context.
        /// </summary>
        private void TryReloadAfterProjectOpened()
        {
            if (!CanQueryRengaModel())
            {
                // The counter is incremented before the comparison, so with a limit of N, N
                // retries are scheduled and the check that fails for the (N+1)-th time gives up.
                if (++_projectOpenAttempts > ProjectOpenMaxAttempts)
                {
                    _logger.Warn("SimpleFlatography: project model still unavailable after open, reload skipped");
                    try
                    {
                        TepManagerWeb.SendMessage(
                            "SFG.Error",
                            new JObject { ["message"] = "Не удалось загрузить данные проекта. Повторите «Обновить данные»." });
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug(ex, "SimpleFlatography: notify project open give-up failed");
                    }

                    return;
                }

                // The retry helper is created lazily and reused for later retries, and
                // ResetForProjectChange can cancel it.
                _projectOpenRetry ??= new RengaSelectionDebounce();
                _projectOpenRetry.Arm(ProjectOpenRetryDelayMs, TryReloadAfterProjectOpened, TepManagerWeb);
                return;
            }

            // A null argument asks for initial data without any request payload.
            HandleGetInitialData(null);
            if (_selectionWatchActive)
            {
                try
                {
                    // ResetForProjectChange already disposed and cleared the old subscription, so
                    // this assignment does not replace a live subscription.
                    _selectionSubscription = Handling.Import?.SubscribeModelSelectionChanged(OnModelSelectionChanged);
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "SimpleFlatography: resubscribe selection after project opened failed");
                }
            }

            // The push happens whether or not watching is active, so the panel always shows the
            // selection state of the newly opened project.
            PushSelectionContext();
        }

        /// <summary>
        /// Does not push directly; it hands PushSelectionContext to a lazily created delay helper
        /// with SelectionContextDebounceMs on every selection event.
        /// </summary>
        private void OnModelSelectionChanged(object sender, EventArgs e)
        {
            _selectionDebounce ??= new RengaSelectionDebounce();
            _selectionDebounce.Arm(
                SelectionContextDebounceMs,
                PushSelectionContext,
                TepManagerWeb);
        }

        /// <summary>
        /// Sends one SFG.SelectionContext message describing the current selection. It carries a
        /// hint when there is no project, no selection, more than one selected object or an unknown
        /// id. With exactly one object, it carries object info, its level, its available
        /// properties, the floor totals already written to it and its section key. Any exception is
        /// turned into a zero-count message with a hint, so the UI always gets an answer.
        /// </summary>
        private void PushSelectionContext()
        {
            try
            {
                var project = Handling.Import?.GetProject();
                if (project?.Model == null)
                {
                    TepManagerWeb.SendMessage(
                        "SFG.SelectionContext",
                        new JObject
                        {
                            ["selectionCount"] = 0,
                            ["hint"] = "Проект не открыт"
                        });
                    return;
                }

                var ids = TepManagerSelectionHelper.GetSelectedObjectIds(Handling);
                // A null id list is treated the same as an empty selection.
                var n = ids?.Count ?? 0;

                if (n == 0)
                {
                    TepManagerWeb.SendMessage(
                        "SFG.SelectionContext",
                        new JObject
                        {
                            ["selectionCount"] = 0,
                            ["hint"] = "Выделите один объект в модели Renga для записи данных этажа"
                        });
                    return;
                }

                // For a multi-selection, the real count is reported, so the UI can show how many
                // objects are selected while still refusing to write.
                if (n > 1)
                {
                    TepManagerWeb.SendMessage(
                        "SFG.SelectionContext",
                        new JObject
                        {
                            ["selectionCount"] = n,
                            ["hint"] = "Выделите ровно один объект"
                        });
                    return;
                }

                var objects = project.Model.GetObjects();
                var id = ids[0];
                var obj = objects.GetById(id);
                if (obj == null)
                {
                    TepManagerWeb.SendMessage(
                        "SFG.SelectionContext",
                        new JObject
                        {
                            ["selectionCount"] = 0,
                            ["hint"] = "Объект не найден в модели"
                        });
                    return;
                }

                // An unknown type becomes an empty string rather than null.
                var objectType = Helper.GetTypeOfModelObject(obj, "en") ?? string.Empty;
                // Unnamed objects get a display name built from their id, for example "Объект 42".
                var objectName = string.IsNullOrWhiteSpace(obj.Name)
                    ? $"Объект {id}"
                    : obj.Name.Trim();

                // A level id of zero or less means no level was found; the UI then receives
                // levelResolved false and the placeholder level name.
                TryResolveLevel(obj, objects, out var levelId, out var levelName);
                var levelResolved = levelId > 0;

                // Properties are listed for the room kind, and the active pattern supplies the
                // property ids for the written-totals and section lookups.
                var availableProperties = GetPropertiesFromModelObject(obj, "room");
                var pattern = ResolveActivePattern();
                var settings = pattern.Settings;

                // Each total stays null when its property id is unset or the property is absent,
                // and is sent to the UI as JSON null rather than zero.
                double? levelLivingArea = null;
                double? levelFullArea = null;
                double? levelTotalArea = null;
                string sectionKey = null;
                // The section key has three states: null when no section property is configured;
                // "__none__" when it is configured but missing, blank, or the object has no
                // property container; otherwise the trimmed display value.
                var sectionConfigured = !string.IsNullOrWhiteSpace(settings.SectionPropertyId);
                var container = obj.GetProperties();
                if (container != null)
                {
                    levelLivingArea = TryReadNumericIfPropertyPresent(container, settings.WriteLevelLivingAreaPropertyId);
                    levelFullArea = TryReadNumericIfPropertyPresent(container, settings.WriteLevelFullAreaPropertyId);
                    levelTotalArea = TryReadNumericIfPropertyPresent(container, settings.WriteLevelTotalAreaPropertyId);

                    // The section is read by field id, which can refer to a property or a
                    // parameter; that is why the object is passed instead of the property
                    // container.
                    if (sectionConfigured && SimpleFlatographyFieldAccess.IsFieldPresentOnObject(obj, settings.SectionPropertyId))
                    {
                        var raw = SimpleFlatographyFieldAccess.ReadDisplayValue(obj, settings.SectionPropertyId);
                        sectionKey = string.IsNullOrWhiteSpace(raw) ? "__none__" : raw.Trim();
                    }
                    else if (sectionConfigured)
                    {
                        sectionKey = "__none__";
                    }
                }
                else if (sectionConfigured)
                {
                    sectionKey = "__none__";
                }

                TepManagerWeb.SendMessage(
                    "SFG.SelectionContext",
                    new JObject
                    {
                        ["selectionCount"] = 1,
                        ["objectId"] = id,
                        ["objectName"] = objectName,
                        ["objectType"] = objectType,
                        ["levelId"] = levelId,
                        ["levelName"] = levelName ?? "Без уровня",
                        ["levelResolved"] = levelResolved,
                        ["availableProperties"] = JArray.FromObject(availableProperties),
                        ["writtenLevelLivingArea"] = levelLivingArea.HasValue
                            ? new JValue(levelLivingArea.Value)
                            : null,
                        ["writtenLevelFullArea"] = levelFullArea.HasValue
                            ? new JValue(levelFullArea.Value)
                            : null,
                        ["writtenLevelTotalArea"] = levelTotalArea.HasValue
                            ? new JValue(levelTotalArea.Value)
                            : null,
                        ["sectionPropertyConfigured"] = sectionConfigured,
                        ["sectionKey"] = sectionKey != null ? new JValue(sectionKey) : null
                    });
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "SimpleFlatography: PushSelectionContext failed");
                TepManagerWeb.SendMessage(
                    "SFG.SelectionContext",
                    new JObject
                    {
                        ["selectionCount"] = 0,
                        ["hint"] = "Не удалось получить контекст выделения"
                    });
            }
        }

        /// <summary>
        /// Writes the floor totals sent by the UI into the currently selected object. The request
        /// target must still be the single selected object, and all three target property ids must
        /// be set. The write counts as successful if at least one of the three values is stored.
        /// Validation failures are thrown and end as an error message in the UI.
        /// </summary>
        private void HandleWriteLevelTotalsToSelection(JToken data)
        {
            try
            {
                // A missing payload becomes an empty request, which then fails the target-id check
                // with a readable message.
                var request = data?.ToObject<WriteLevelTotalsRequest>() ?? new WriteLevelTotalsRequest();
                if (request.TargetObjectId <= 0)
                    throw new Exception("Не указан объект для записи. Обновите выделение на панели модуля.");
                if (string.IsNullOrWhiteSpace(request.WriteLevelLivingAreaPropertyId) ||
                    string.IsNullOrWhiteSpace(request.WriteLevelFullAreaPropertyId) ||
                    string.IsNullOrWhiteSpace(request.WriteLevelTotalAreaPropertyId))
                    throw new Exception("Настройте три свойства записи итогов по этажу (жилая, полная, общая площадь).");

                // The live selection is checked again here, so totals are never written to a
                // different object after the user changed the selection in Renga.
                var selectedIds = TepManagerSelectionHelper.GetSelectedObjectIds(Handling);
                if (selectedIds == null || selectedIds.Count == 0)
                    throw new Exception("Выделите в модели один объект, в который записать итоги по этажу.");
                if (selectedIds.Count > 1)
                    throw new Exception("Выделите ровно один объект (сейчас выделено несколько).");
                if (selectedIds[0] != request.TargetObjectId)
                    throw new Exception("Выделение изменилось: выделите тот же объект и повторите запись.");

                var project = Handling.Import?.GetProject();
                if (project?.Model == null)
                {
                    // A closed project is reported without throwing, so it is not logged as an
                    // error; the finally block still sends job done.
                    SendError("Проект не открыт");
                    return;
                }

                var model = project.Model;
                var objects = model.GetObjects();
                var obj = objects.GetById(request.TargetObjectId);
                if (obj == null)
                    throw new Exception($"Объект {request.TargetObjectId} не найден в модели.");

                var container = obj.GetProperties();
                if (container == null)
                    throw new Exception("У выделенного объекта нет доступного контейнера свойств.");

                // All three writes run in one operation, so they are applied or rolled back
                // together.
                var operation = project.CreateOperation();
                operation.Start();

                var successCount = 0;
                var failedCount = 0;
                var errors = new List<string>();

                try
                {
                    var wroteAny = false;
                    // The compound |= always evaluates its right side, so all three writes are
                    // attempted even after one succeeds. For example, if only the full-area write
                    // succeeds, wroteAny is true and that single value is applied.
                    wroteAny |= TryWriteNumeric(container, request.WriteLevelLivingAreaPropertyId, request.SumLivingArea);
                    wroteAny |= TryWriteNumeric(container, request.WriteLevelFullAreaPropertyId, request.SumFullArea);
                    wroteAny |= TryWriteNumeric(container, request.WriteLevelTotalAreaPropertyId, request.SumTotalArea);
                    // Partial success counts as full success: successCount is 1 and failedCount is
                    // 0, so the success message is shown even if two of the three writes failed.
                    if (wroteAny)
                    {
                        successCount = 1;
                        operation.Apply();
                    }
                    else
                    {
                        failedCount = 1;
                        errors.Add("Не удалось записать ни одно значение. Проверьте, что выбранные свойства есть на объекте и поддерживают число/площадь.");
                        operation.Rollback();
                    }
                }
                catch
                {
                    // Any exception during the writes rolls back the operation before rethrowing,
                    // so the model keeps no half-applied change; the outer catch reports the
                    // message.
                    operation.Rollback();
                    throw;
                }

                var response = new JObject
                {
                    ["successCount"] = successCount,
                    ["failedCount"] = failedCount,
                    ["errors"] = JArray.FromObject(errors.Take(30).ToList())
                };
                TepManagerWeb.SendMessage("SFG.WriteResult", response);

                // Re-pushing the selection context lets the panel show the newly written totals
                // read back from the object.
                if (successCount > 0)
                    PushSelectionContext();

                if (successCount > 0 && failedCount == 0)
                    SendSuccess("Итоги по этажу записаны в выделенный объект.");
                else if (failedCount > 0)
                    TepManagerWeb.SendMessageToast("Менеджер ТЭП", "warning", errors.Count > 0 ? errors : new List<string> { "Запись не выполнена." }, true);

                return;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SimpleFlatography: write level totals to selection failed");
                SendError(ex.Message);
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Works like the floor-totals write, but the three values are summed from the groups the
        /// user ticked in the UI table. At least one group is required, so the sums are never taken
        /// over an empty list.
        /// </summary>
        private void HandleWriteSelectedGroupsToSelection(JToken data)
        {
            try
            {
                var request = data?.ToObject<WriteSelectedGroupsRequest>() ?? new WriteSelectedGroupsRequest();
                if (request.TargetObjectId <= 0)
                    throw new Exception("Не указан объект для записи. Обновите выделение на панели модуля.");
                if (request.SelectedGroups == null || request.SelectedGroups.Count == 0)
                    throw new Exception("Не выбрано ни одной группы для записи. Отметьте строки в таблице.");
                if (string.IsNullOrWhiteSpace(request.WriteLevelLivingAreaPropertyId) ||
                    string.IsNullOrWhiteSpace(request.WriteLevelFullAreaPropertyId) ||
                    string.IsNullOrWhiteSpace(request.WriteLevelTotalAreaPropertyId))
                    throw new Exception("Настройте три свойства записи итогов в куб (жилая, полная, общая площадь).");

                // The same selection check as for floor totals protects against writing group sums
                // to an object that is no longer selected.
                var selectedIds = TepManagerSelectionHelper.GetSelectedObjectIds(Handling);
                if (selectedIds == null || selectedIds.Count == 0)
                    throw new Exception("Выделите в модели один объект для записи.");
                if (selectedIds.Count > 1)
                    throw new Exception("Выделите ровно один объект (сейчас выделено несколько).");
                if (selectedIds[0] != request.TargetObjectId)
                    throw new Exception("Выделение изменилось: выделите тот же объект и повторите запись.");

                var project = Handling.Import?.GetProject();
                if (project?.Model == null)
                {
                    SendError("Проект не открыт");
                    return;
                }

                var model = project.Model;
                var objects = model.GetObjects();
                var obj = objects.GetById(request.TargetObjectId);
                if (obj == null)
                    throw new Exception($"Объект {request.TargetObjectId} не найден в модели.");

                var container = obj.GetProperties();
                if (container == null)
                    throw new Exception("У выделенного объекта нет доступного контейнера свойств.");

                // Each area is summed separately over the chosen groups; for example, groups with
                // living areas 50.5 and 30 give 80.5.
                var sumLiving = request.SelectedGroups.Sum(g => g.SumLivingArea);
                var sumFull = request.SelectedGroups.Sum(g => g.SumFullArea);
                var sumTotal = request.SelectedGroups.Sum(g => g.SumTotalArea);

                var operation = project.CreateOperation();
                operation.Start();

                var successCount = 0;
                var failedCount = 0;
                var errors = new List<string>();
                try
                {
                    var wroteAny = false;
                    // As in the floor-totals write, |= attempts all three writes, and any one
                    // success applies the operation.
                    wroteAny |= TryWriteNumeric(container, request.WriteLevelLivingAreaPropertyId, sumLiving);
                    wroteAny |= TryWriteNumeric(container, request.WriteLevelFullAreaPropertyId, sumFull);
                    wroteAny |= TryWriteNumeric(container, request.WriteLevelTotalAreaPropertyId, sumTotal);
                    if (wroteAny)
                    {
                        successCount = 1;
                        operation.Apply();
                    }
                    else
                    {
                        failedCount = 1;
                        errors.Add("Не удалось записать ни одно значение. Проверьте, что выбранные свойства есть на объекте и поддерживают число/площадь.");
                        operation.Rollback();
                    }
                }
                catch
                {
                    operation.Rollback();
                    throw;
                }

                var response = new JObject
                {
                    ["successCount"] = successCount,
                    ["failedCount"] = failedCount,
                    ["errors"] = JArray.FromObject(errors.Take(30).ToList())
                };
                TepManagerWeb.SendMessage("SFG.WriteResult", response);

                if (successCount > 0)
                    PushSelectionContext();

                // The success message reports how many groups were summed, not how many properties
                // were written.
                if (successCount > 0 && failedCount == 0)
                    SendSuccess($"Записано выделенных групп: {request.SelectedGroups.Count}.");
                else if (failedCount > 0)
                    TepManagerWeb.SendMessageToast("Менеджер ТЭП", "warning", errors.Count > 0 ? errors : new List<string> { "Запись не выполнена." }, true);

                return;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SimpleFlatography: write selected groups to selection failed");
                SendError(ex.Message);
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        // ------------------------------------------------------------------
        // Куб этажа (Direct Shape): запомнить / выделить / записать итоги
        // ------------------------------------------------------------------

        /// <summary>
        /// Запомнить выделенный объект как куб этажа: передать в UI его тип/стиль и перечень свойств.
        /// Автовыделение не выполняется — объект остаётся выделенным в Renga.
        /// </summary>
        private void HandleRememberCubeStyle()
        {
            try
            {
                // Only the current Renga selection is used; no id comes from the UI, and exactly
                // one object must be selected.
                var selectedIds = TepManagerSelectionHelper.GetSelectedObjectIds(Handling);
                if (selectedIds == null || selectedIds.Count == 0)
                    throw new Exception("Выделите объект в модели, который будет использоваться как куб этажа.");
                if (selectedIds.Count > 1)
                    throw new Exception("Выделите ровно один объект.");

                var project = Handling.Import?.GetProject();
                if (project?.Model == null)
                    throw new Exception("Проект не открыт.");

                var obj = project.Model.GetObjects().GetById(selectedIds[0]);
                if (obj == null)
                    throw new Exception("Объект не найден в модели.");

                // An empty type is replaced by "element" before it is logged, sent and used to
                // count floor hosts, so the UI and the count see the same type value.
                var type = Helper.GetTypeOfModelObject(obj, "en") ?? string.Empty;
                var style = TryGetElementStyleName(obj) ?? string.Empty;
                var normalizedType = string.IsNullOrWhiteSpace(type) ? "element" : type;
                _logger.Debug("SimpleFlatography: RememberCubeStyle — тип='{Type}', стиль='{Style}', объект [{Id}] (форма/dirty, без записи body)",
                    normalizedType, style, obj.Id);
                // The cube's properties are listed for the object kind, unlike the room kind used
                // for the selection context.
                var cubeProperties = GetPropertiesFromModelObject(obj, "object");

                // The number of model objects matching this type and style is reported, so the UI
                // can show how many floor hosts share the remembered style.
                var floorHostCount = CountFloorHostObjects(project, normalizedType, style);

                TepManagerWeb.SendMessage("SFG.CubeStyleRemembered", new JObject
                {
                    ["cubeObjectType"] = normalizedType,
                    ["cubeStyleName"] = style,
                    ["objectProperties"] = JArray.FromObject(cubeProperties),
                    ["cubeProperties"] = JArray.FromObject(cubeProperties),
                    ["floorHostCount"] = floorHostCount
                });
                return;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SimpleFlatography: RememberCubeStyle failed");
                SendError(ex.Message);
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>Выделить объект-куб этажа в модели Renga.</summary>
        private void HandleSelectCube(JToken data)
        {
            try
            {
                // A missing or null objectId becomes 0. It is only logged, without an error
                // message to the UI, and the finally block still sends job done.
                var objectId = data?["objectId"]?.ToObject<int>() ?? 0;
                if (objectId <= 0)
                {
                    _logger.Debug("SimpleFlatography: SelectCube — objectId not provided");
                    return;
                }
                // A null Import makes the comparison false, which is reported as a selection
                // failure.
                var selected = Handling.Import?.SelectObject(new List<int> { objectId }, true) == true;
                if (!selected)
                    throw new Exception("Не удалось выделить объект в модели");
                return;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SimpleFlatography: select cube failed");
                SendError(ex.Message);
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>Записать итоги по выбранному этажу в объект-куб.</summary>
        private void HandleWriteCubeLevelTotals(JToken data)
        {
            // Writes floor totals into the cube object by id without checking the current
            // selection, so the cube does not need to be selected in Renga.
            try
            {
                var request = data?.ToObject<WriteCubeLevelTotalsRequest>() ?? new WriteCubeLevelTotalsRequest();
                if (request.CubeObjectId <= 0)
                    throw new Exception("Не указан объект-куб для записи.");
                // All three property ids are required up front, even though a single successful
                // write is enough to apply the operation.
                if (string.IsNullOrWhiteSpace(request.WriteLevelLivingAreaPropertyId) ||
                    string.IsNullOrWhiteSpace(request.WriteLevelFullAreaPropertyId) ||
                    string.IsNullOrWhiteSpace(request.WriteLevelTotalAreaPropertyId))
                    throw new Exception("Настройте три свойства записи итогов по этажу (жилая, полная, общая площадь).");

                var project = Handling.Import?.GetProject();
                if (project?.Model == null)
                {
                    SendError("Проект не открыт");
                    return;
                }

                var model = project.Model;
                var objects = model.GetObjects();
                var obj = objects.GetById(request.CubeObjectId);
                if (obj == null)
                    throw new Exception($"Объект-куб {request.CubeObjectId} не найден в модели.");

                var container = obj.GetProperties();
                if (container == null)
                    throw new Exception("У объекта-куба нет доступного контейнера свойств.");

                // The same one-operation pattern applies: the writes are applied together if any
                // succeeds, and rolled back on no success or on an exception.
                var operation = project.CreateOperation();
                operation.Start();

                var successCount = 0;
                var failedCount = 0;
                var errors = new List<string>();

                try
                {
                    var wroteAny = false;
                    // |= runs every write regardless of earlier results.
                    wroteAny |= TryWriteNumeric(container, request.WriteLevelLivingAreaPropertyId, request.SumLivingArea);
                    wroteAny |= TryWriteNumeric(container, request.WriteLevelFullAreaPropertyId, request.SumFullArea);
                    wroteAny |= TryWriteNumeric(container, request.WriteLevelTotalAreaPropertyId, request.SumTotalArea);
                    if (wroteAny)
                    {
                        successCount = 1;
                        operation.Apply();
                    }
                    else
                    {
                        failedCount = 1;
                        errors.Add("Не удалось записать ни одно значение. Проверьте, что выбранные свойства есть на объекте и поддерживают число/площадь.");
                        operation.Rollback();
                    }
                }
                catch
                {
                    operation.Rollback();
                    throw;
                }

                var response = new JObject
                {
                    ["successCount"] = successCount,
                    ["failedCount"] = failedCount,
                    ["errors"] = JArray.FromObject(errors.Take(30).ToList())
                };
                TepManagerWeb.SendMessage("SFG.WriteResult", response);

                // Unlike the selection-based writes, the selection context is not pushed here,
                // because the cube may not be the selected object.
                if (successCount > 0 && failedCount == 0)
                    SendSuccess("Итоги по этажу записаны в куб.");
                else if (failedCount > 0)
                    TepManagerWeb.SendMessageToast("Менеджер ТЭП", "warning", errors.Count > 0 ? errors : new List<string> { "Запись не выполнена." }, true);

                return;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SimpleFlatography: write cube level totals failed");
                SendError(ex.Message);
            }
            finally
            {
                SendMessageJobDone();
            }
        }
    }

}
