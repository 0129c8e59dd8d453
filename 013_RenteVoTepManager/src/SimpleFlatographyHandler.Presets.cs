/*
 * Handles web UI messages about flat-layout presets. Local presets are read and written through
 * _presetProvider, and cloud presets go through _cloudSync. Each handler pulls fields out of the
 * incoming JToken, calls the provider or sync service, and answers with a named SFG.* message
 * through TepManagerWeb.SendMessage. Failures are logged and reported with SendError, and most
 * handlers send SendMessageJobDone from a finally block. Save and delete hand the scopes
 * "personal", "org" and "community" to fire-and-forget async work and treat any other scope as
 * local. The apply paths clone the settings, fill in defaults, record the session pointer and
 * share one payload builder. Creating properties runs registration and assignment in an undoable
 * Renga operation, then assigns expressions in a second operation.
 */
using Velveren.Common;
using Velveren.Import.Renga;
using Velveren.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Renga;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RenteVo.TepManager
{
    internal partial class SimpleFlatographyHandler : TepManagerHandlerBase, ITepMessageHandler
    {
        /// <summary>
        /// Refreshes the organization list only when the session is logged in, then pushes the
        /// session state to the UI. ConfigureAwait(true) resumes on the captured synchronization
        /// context, so the push runs where the call began.
        /// </summary>
        internal async Task PushZigguratSessionToUiAsync()
        {
            try
            {
                if (ZigguratDesktopSession.Instance.IsLoggedIn)
                    await ZigguratDesktopSession.Instance.RefreshOrganizationsFromApiAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // A refresh failure is only logged at debug level and is not rethrown, so the
                // session push below still runs with the session as it stands.
                _logger.Debug(ex, "SimpleFlatography: organizations refresh before session push");
            }

            PushZigguratSessionToUi();
        }

        private async Task HandleListCloudPresetsAsync(JToken data)
        {
            try
            {
                // A missing or JSON-null scope falls back to "personal", so a bare request lists
                // the user's own cloud presets.
                var scope = data?["scope"]?.ToString() ?? "personal";
                var presets = await _cloudSync.ListCloudAsync(scope).ConfigureAwait(true);
                // The reply echoes the scope used, so the UI can match the list to the tab that
                // asked for it.
                TepManagerWeb.SendMessage("SFG.CloudPresetsList", new JObject
                {
                    ["scope"] = scope,
                    ["presets"] = presets
                });
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "SimpleFlatography: list cloud presets failed");
                // FormatCloudSyncError receives the exception together with a fallback text for
                // the error shown to the user.
                SendError(FormatCloudSyncError(ex, "Не удалось загрузить облачные шаблоны"));
            }
            finally
            {
                // Job-done is sent from finally, so the UI is released on success, on failure and
                // on the early returns alike.
                SendMessageJobDone();
            }
        }

        private async Task HandlePullCloudPresetAsync(JToken data)
        {
            try
            {
                var profileId = data?["profileId"]?.ToString();
                var scope = data?["scope"]?.ToString() ?? "personal";
                // Comparing the nullable value with true makes a missing, null or false token all
                // mean "keep the cloud copy".
                var removeFromCloud = data?["removeFromCloud"]?.Value<bool?>() == true;
                // No cancellation token is passed, so the pull runs to completion or until it
                // fails.
                var result = await _cloudSync.PullAsync(profileId, scope, CancellationToken.None, removeFromCloud).ConfigureAwait(true);
                TepManagerWeb.SendMessage("SFG.CloudPresetPulled", result);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "SimpleFlatography: pull cloud preset failed");
                SendError(FormatCloudSyncError(ex, "Не удалось скачать шаблон"));
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        private async Task HandlePushPresetToCloudAsync(JToken data)
        {
            try
            {
                var presetId = data?["presetId"]?.ToString();
                var scope = data?["scope"]?.ToString() ?? "personal";
                var result = await _cloudSync.PushLocalAsync(presetId, scope).ConfigureAwait(true);
                // The result object from PushLocalAsync is forwarded unchanged as the message
                // body.
                TepManagerWeb.SendMessage("SFG.CloudPresetPushed", result);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "SimpleFlatography: push preset to cloud failed");
                SendError(FormatCloudSyncError(ex, "Не удалось сохранить шаблон в облако"));
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        private async Task HandlePromoteCloudPresetAsync(JToken data)
        {
            try
            {
                var profileId = data?["profileId"]?.ToString();
                // The target is looked up as "target", then "scope", then defaults to "org", so
                // older callers that send only a scope still work.
                var target = data?["target"]?.ToString() ?? data?["scope"]?.ToString() ?? "org";
                JObject result;
                // Only "community" (in any letter case) goes to PromoteToCommunityAsync. Every
                // other value, including "personal" or an unknown string, goes to PromoteAsync.
                if (string.Equals(target, "community", StringComparison.OrdinalIgnoreCase))
                    result = await _cloudSync.PromoteToCommunityAsync(profileId).ConfigureAwait(true);
                else
                    result = await _cloudSync.PromoteAsync(profileId).ConfigureAwait(true);
                TepManagerWeb.SendMessage("SFG.CloudPresetPromoted", result);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "SimpleFlatography: promote cloud preset failed");
                SendError(FormatCloudSyncError(ex, "Не удалось переместить шаблон"));
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Saves a preset, either locally through _presetProvider or to the cloud when a cloud
        /// scope is given. Locally it covers three cases: create, rename only, and full update with
        /// freshly built property definitions.
        /// </summary>
        private void HandleSavePreset(JToken data)
        {
            // "presetScope" is read only when "scope" is absent, so callers may use either key.
            var scope = data?["scope"]?.ToString()
                ?? data?["presetScope"]?.ToString();
            // The scope names are matched case-insensitively. Any other value, or no scope at all,
            // falls through to a local save.
            if (string.Equals(scope, "personal", StringComparison.OrdinalIgnoreCase)
                || string.Equals(scope, "org", StringComparison.OrdinalIgnoreCase)
                || string.Equals(scope, "community", StringComparison.OrdinalIgnoreCase))
            {
                // The task is discarded on purpose and the method returns before its try block.
                // SaveCloudPresetAsync therefore owns error reporting for the cloud save, and this
                // method sends no job-done on that path.
                _ = SaveCloudPresetAsync(data, scope);
                return;
            }

            try
            {
                // The whole message is deserialized as a CalculateRequest. A null message yields
                // an empty request, which ApplyFilterRequestDefaults then fills in before the
                // request is mapped to settings.
                var request = data?.ToObject<CalculateRequest>() ?? new CalculateRequest();
                ApplyFilterRequestDefaults(request);
                var settings = SimpleFlatographySettingsMapper.FromCalculateRequest(request);
                var updateExistingId = data?["presetId"]?.ToString();
                var name = data?["name"]?.ToString();
                var renameOnly = data?["renameOnly"]?.Value<bool?>() == true;
                List<JObject> propertyDefinitions = null;
                SimpleFlatographyPreset preset;

                // The project may be null when there is no import context. The property-definition
                // snapshot and the health check below are still called with it.
                var project = Handling.Import?.GetProject();
                // An empty presetId means create, presetId plus renameOnly means rename, and
                // presetId alone means overwrite settings and definitions.
                if (string.IsNullOrWhiteSpace(updateExistingId))
                {
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        SendError("Укажите имя шаблона");
                        return;
                    }

                    // A new preset has no earlier definitions, so null is passed as the base for
                    // the snapshot.
                    var snapshot = SimpleFlatographyPropertyProvision.BuildDefinitionsSnapshot(project, settings, null);
                    propertyDefinitions = SimpleFlatographyPropertyProvision.ParseDefinitions(snapshot);

                    preset = _presetProvider.Add(name, settings, propertyDefinitions);
                }
                else if (renameOnly)
                {
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        SendError("Укажите имя шаблона");
                        return;
                    }

                    // Rename checks that the stored preset and its settings exist before updating.
                    // A missing preset or null settings gives "not found".
                    var existing = _presetProvider.GetById(updateExistingId);
                    if (existing?.Settings == null)
                    {
                        SendError("Шаблон не найден");
                        return;
                    }

                    // Rename changes only the display name — keep the preset body from disk.
                    preset = _presetProvider.Update(updateExistingId, name, existing.Settings, existing.PropertyDefinitions);
                    // Update can still return null, for example if the preset disappears between
                    // the lookup and the update.
                    if (preset == null)
                    {
                        SendError("Шаблон не найден");
                        return;
                    }
                }
                else
                {
                    var existing = _presetProvider.GetById(updateExistingId);
                    // The stored definitions, or null when the id is unknown, are given to the
                    // snapshot as a base. An unknown id is then caught by Update returning null.
                    var snapshot = SimpleFlatographyPropertyProvision.BuildDefinitionsSnapshot(project, settings, existing?.PropertyDefinitions);
                    propertyDefinitions = SimpleFlatographyPropertyProvision.ParseDefinitions(snapshot);

                    preset = _presetProvider.Update(updateExistingId, name, settings, propertyDefinitions);
                    if (preset == null)
                    {
                        SendError("Шаблон не найден");
                        return;
                    }
                }

                // After any local save the session pointer moves to this preset with scope
                // "local".
                PersistSessionPointer(preset?.Id, "local");
                // Health is evaluated from the stored preset's settings and definitions, not from
                // the request. In the rename case these are the unchanged originals.
                var health = SimpleFlatographyPropertyProvision.Evaluate(project?.PropertyManager, preset.Settings, preset.PropertyDefinitions);
                TepManagerWeb.SendMessage("SFG.PresetSaved", new JObject
                {
                    ["preset"] = JObject.FromObject(preset),
                    ["propertyHealth"] = SimpleFlatographyPropertyProvision.ToHealthPayload(health),
                    ["scope"] = "local"
                });
                // The success text uses the saved name, which for a rename is the new name.
                SendSuccess($"Шаблон «{preset.Name}» сохранён");
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "SimpleFlatography: save preset failed");
                SendError("Не удалось сохранить шаблон");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Applies a stored local preset. The UI receives the defaulted settings along with
        /// property health and cube-style status for the current project.
        /// </summary>
        private void HandleApplyPreset(JToken data)
        {
            try
            {
                var presetId = data?["presetId"]?.ToString();
                if (string.IsNullOrWhiteSpace(presetId))
                {
                    SendError("Шаблон не выбран");
                    return;
                }

                // Both a missing preset and one without settings are reported as "not found".
                var preset = _presetProvider.GetById(presetId);
                if (preset?.Settings == null)
                {
                    SendError("Шаблон не найден");
                    return;
                }

                // Defaults are applied to the result of CloneSettings rather than directly to the
                // preset object returned by the provider.
                var expanded = SimpleFlatographySettingsMapper.CloneSettings(preset.Settings);
                SimpleFlatographySettings.ApplyMissingDefaults(expanded);
                // The scope is taken from "scope", then "presetScope", then "PresetScope". It
                // stays null if none is present, and null is passed on as is.
                var selected = data?["scope"]?.ToString()
                    ?? data?["presetScope"]?.ToString()
                    ?? data?["PresetScope"]?.ToString();
                // The selected id may differ from the applied preset's id. When the message
                // carries none, the applied preset's own id is used.
                var selectedId = data?["selectedPresetId"]?.ToString()
                    ?? data?["SelectedPresetId"]?.ToString()
                    ?? preset.Id;

                // The pointer is stored before the payload is built, so it is recorded even if
                // building the payload throws.
                PersistSessionPointer(selectedId, selected);

                var payload = BuildPresetAppliedPayload(preset.Id, preset.Name, selectedId, selected, expanded, preset.PropertyDefinitions);
                TepManagerWeb.SendMessage("SFG.PresetApplied", payload);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "SimpleFlatography: apply preset failed");
                SendError("Не удалось применить шаблон");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Applies a cloud preset by loading it through _cloudSync and sending the same
        /// SFG.PresetApplied message as the local path. It also includes the cloud etag and update
        /// time when present.
        /// </summary>
        private async Task HandleApplyCloudPresetAsync(JToken data)
        {
            try
            {
                // "profileId" wins over "presetId". The scope is resolved before the empty-id
                // check, but it is only used once an id is present.
                var id = data?["profileId"]?.ToString() ?? data?["presetId"]?.ToString();
                var scope = data?["scope"]?.ToString() ?? data?["presetScope"]?.ToString() ?? "personal";
                if (string.IsNullOrWhiteSpace(id))
                {
                    SendError("Шаблон не выбран");
                    return;
                }

                // LoadCloudForApplyAsync returns a tuple, and its scope and profile id are used
                // below in place of the request values.
                var (settings, propertyDefinitions, name, profileId, scopeOut, etag, updatedAt) =
                    await _cloudSync.LoadCloudForApplyAsync(id, scope).ConfigureAwait(true);

                SimpleFlatographySettings expanded = SimpleFlatographySettingsMapper.CloneSettings(settings);
                SimpleFlatographySettings.ApplyMissingDefaults(expanded);

                // The pointer records the scope that LoadCloudForApplyAsync returns, which need
                // not equal the requested one.
                PersistSessionPointer(profileId, scopeOut);

                // The profile id serves as both presetId and selectedPresetId, because a cloud
                // apply has no separate selection id.
                var payload = BuildPresetAppliedPayload(profileId, name, profileId, scopeOut, expanded, propertyDefinitions, etag, updatedAt);
                TepManagerWeb.SendMessage("SFG.PresetApplied", payload);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "SimpleFlatography: apply cloud preset failed");
                SendError(FormatCloudSyncError(ex, "Не удалось применить облачный шаблон"));
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Builds the body of SFG.PresetApplied. It evaluates property health against the open
        /// project, probes the cube element style and counts floor host objects. Optional keys are
        /// added only when they have values.
        /// </summary>
        private JObject BuildPresetAppliedPayload(
            string presetId,
            string presetName,
            string sessionPresetId,
            string scope,
            SimpleFlatographySettings settings,
            IList<JObject> propertyDefinitions,
            string etag = null,
            DateTimeOffset? updatedAt = null)
        {
            var project = Handling.Import?.GetProject();
            var health = SimpleFlatographyPropertyProvision.Evaluate(project?.PropertyManager, settings, propertyDefinitions);
            var cubeType = settings.CubeObjectType;
            var cubeStyle = settings.CubeStyleName;
            // The style probe result supplies the cubeStyleExists, cubeStyleCreated and optional
            // cubeStyleError fields below.
            var styleProbe = ProbeCubeElementStyle(project, cubeType, cubeStyle);
            // With no project or no model the host count is 0 rather than a failed lookup.
            var floorHosts = project?.Model != null
                ? CountFloorHostObjects(project, cubeType, cubeStyle)
                : 0;

            var result = new JObject
            {
                ["presetId"] = presetId,
                ["presetName"] = presetName,
                ["selectedPresetId"] = sessionPresetId,
                ["presetScope"] = SimpleFlatographySession.NormalizeScope(scope),
                ["settings"] = JObject.FromObject(settings),
                ["missingPropertyCount"] = health.MissingCount,
                ["propertyHealth"] = SimpleFlatographyPropertyProvision.ToHealthPayload(health),
                ["floorHostCount"] = floorHosts,
                ["cubeStyleExists"] = styleProbe.Exists,
                ["cubeStyleCreated"] = styleProbe.Created
            };

            // etag and updatedAt are given only by the cloud apply path, so local applies carry
            // neither key.
            if (!string.IsNullOrWhiteSpace(etag))
                result["etag"] = etag;
            if (updatedAt.HasValue)
                result["updatedAt"] = updatedAt.Value;
            // The error key appears only when the probe reports an error text.
            if (!string.IsNullOrWhiteSpace(styleProbe.Error))
                result["cubeStyleError"] = styleProbe.Error;

            return result;
        }

        /// <summary>
        /// Deletes a preset, routing cloud scopes to HandleDeleteCloudPresetAsync and deleting
        /// everything else through the local provider.
        /// </summary>
        private void HandleDeletePreset(JToken data)
        {
            var presetId = data?["presetId"]?.ToString();
            var scope = data?["scope"]?.ToString();
            // This check runs before the try block, so it sends job-done itself before returning.
            if (string.IsNullOrWhiteSpace(presetId))
            {
                SendError("Шаблон не найден");
                SendMessageJobDone();
                return;
            }

            // Cloud scopes are matched case-insensitively as in HandleSavePreset. The async delete
            // sends its own job-done in its finally block, so this branch returns without one.
            if (string.Equals(scope, "personal", StringComparison.OrdinalIgnoreCase)
                || string.Equals(scope, "org", StringComparison.OrdinalIgnoreCase)
                || string.Equals(scope, "community", StringComparison.OrdinalIgnoreCase))
            {
                _ = HandleDeleteCloudPresetAsync(presetId, scope);
                return;
            }

            try
            {
                // Delete returning false means the id was unknown. The finally block still sends
                // job-done after the error.
                if (!_presetProvider.Delete(presetId))
                {
                    SendError("Шаблон не найден");
                    return;
                }

                TepManagerWeb.SendMessage("SFG.PresetDeleted", new JObject
                {
                    ["presetId"] = presetId
                });
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "SimpleFlatography: delete preset failed");
                SendError("Не удалось удалить шаблон");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        private async Task HandleDeleteCloudPresetAsync(string profileId, string scope)
        {
            try
            {
                await _cloudSync.DeleteCloudAsync(profileId, scope).ConfigureAwait(true);
                // Unlike the local reply, the cloud reply includes the scope, so the UI can tell
                // which list to update.
                TepManagerWeb.SendMessage("SFG.PresetDeleted", new JObject
                {
                    ["presetId"] = profileId,
                    ["scope"] = scope
                });
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "SimpleFlatography: delete cloud preset failed");
                SendError(FormatCloudSyncError(ex, "Не удалось удалить шаблон из облака"));
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Exports a local preset as JSON text together with a suggested file name for the UI to
        /// save.
        /// </summary>
        private void HandleExportPreset(JToken data)
        {
            try
            {
                var presetId = data?["presetId"]?.ToString();
                if (string.IsNullOrWhiteSpace(presetId))
                {
                    SendError("Шаблон не выбран");
                    return;
                }

                // Both the preset lookup and the exported JSON are required. If either is missing
                // the result is "not found".
                var preset = _presetProvider.GetById(presetId);
                var json = _presetProvider.ExportPreset(presetId);
                if (string.IsNullOrEmpty(json) || preset == null)
                {
                    SendError("Шаблон не найден");
                    return;
                }

                // The file name is "sfg-preset-" plus the slug plus ".json", so a slug s gives
                // sfg-preset-s.json.
                var slug = MakePresetFileSlug(preset.Name);
                TepManagerWeb.SendMessage("SFG.PresetExported", new JObject
                {
                    ["presetId"] = presetId,
                    ["fileName"] = "sfg-preset-" + slug + ".json",
                    ["json"] = json
                });
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "SimpleFlatography: export preset failed");
                SendError("Не удалось экспортировать шаблон");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Imports a preset from JSON text sent by the UI and reports its property health against
        /// the open project.
        /// </summary>
        private void HandleImportPreset(JToken data)
        {
            try
            {
                var json = data?["json"]?.ToString();
                // The JSON text goes straight to ImportPreset, and a null result is reported as a
                // wrong file format.
                var imported = _presetProvider.ImportPreset(json);
                if (imported == null)
                {
                    SendError("Не удалось импортировать шаблон: неверный формат файла");
                    return;
                }

                var project = Handling.Import?.GetProject();
                // An imported preset becomes the current local selection, the same way a local
                // save does.
                PersistSessionPointer(imported.Id, "local");
                var health = SimpleFlatographyPropertyProvision.Evaluate(project?.PropertyManager,
                    imported.Settings, imported.PropertyDefinitions);

                TepManagerWeb.SendMessage("SFG.PresetImported", new JObject
                {
                    ["preset"] = JObject.FromObject(imported),
                    ["missingPropertyCount"] = health.MissingCount,
                    ["propertyHealth"] = SimpleFlatographyPropertyProvision.ToHealthPayload(health)
                });
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "SimpleFlatography: import preset failed");
                SendError("Не удалось импортировать шаблон");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Reports property health for the settings and definitions carried in the message. It
        /// requires an open project and changes nothing.
        /// </summary>
        private void HandleValidatePresetProperties(JToken data)
        {
            try
            {
                var project = Handling.Import?.GetProject();
                if (project == null)
                {
                    SendError("Проект не открыт");
                    return;
                }

                var settings = ResolveSettingsForHealth(data);
                var definitions = ResolveDefinitionsForHealth(data);
                var report = SimpleFlatographyPropertyProvision.Evaluate(project.PropertyManager, settings, definitions);
                TepManagerWeb.SendMessage("SFG.PresetPropertyHealth", SimpleFlatographyPropertyProvision.ToHealthPayload(report));
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "SimpleFlatography: validate preset properties failed");
                SendError("Не удалось проверить свойства шаблона");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Creates or assigns the Renga properties a preset needs. It registers and assigns them in
        /// an undoable operation, then sets expressions in a second operation. The new definitions
        /// are merged into the stored preset, or into the request's own list, and the UI gets
        /// refreshed property lists and health.
        /// </summary>
        private void HandleCreateMissingPresetProperties(JToken data)
        {
            try
            {
                var project = Handling.Import?.GetProject();
                // Unlike validation, this also requires a property manager, because properties are
                // written to it below.
                if (project?.PropertyManager == null)
                {
                    SendError("Проект не открыт");
                    return;
                }

                // Writing to a closed project model is refused before any operation starts.
                if (RengaComLifecycleGuard.ProjectModelClosed)
                {
                    SendError("Модель проекта закрыта");
                    return;
                }

                var settings = ResolveSettingsForHealth(data);
                var definitions = ResolveDefinitionsForHealth(data);
                var report = SimpleFlatographyPropertyProvision.Evaluate(project.PropertyManager, settings, definitions);
                // When nothing can be created, the report's LegacyHint is shown if it has one,
                // otherwise a generic message.
                if (!report.CanCreateAny)
                {
                    SendError(string.IsNullOrWhiteSpace(report.LegacyHint)
                        ? "Нет свойств, которые можно создать автоматически"
                        : report.LegacyHint);
                    return;
                }

                // toCreate starts as the definitions the report allows to be created. Assign-only
                // entries are appended below, and the final count of this list is what the reply
                // reports.
                var toCreate = SimpleFlatographyPropertyProvision.FilterDefinitionsForCreate(definitions, report.Items);
                // replaceNames defaults to true and changes only when "replaceNames" or
                // "ReplaceNames" is present and not JSON null.
                var replaceNames = true;
                var replaceToken = data?["replaceNames"] ?? data?["ReplaceNames"];
                if (replaceToken != null && replaceToken.Type != JTokenType.Null)
                    replaceNames = replaceToken.Value<bool>();

                // The loop adds an assign-only definition for each creatable item with status
                // "missingAssignment" whose id parses as a Guid. An item is skipped if its guid is
                // already in toCreate.
                foreach (var entry in report.Items)
                {
                    if (entry == null || !entry.CanCreate || entry.Status != "missingAssignment")
                        continue;
                    if (!Guid.TryParse(entry.Id, out var missingGuid))
                        continue;
                    // Entries in toCreate without a parsable "guid" never count as a match, so
                    // they cannot block an assign-only entry.
                    var alreadyInCreateList = toCreate.Any(d =>
                    {
                        if (!Guid.TryParse(d?["guid"]?.ToString(), out var g))
                            return false;
                        return g == missingGuid;
                    });
                    if (alreadyInCreateList)
                        continue;

                    // A null result, when no assign-only definition can be built for that guid, is
                    // skipped.
                    var assignOnly = SimpleFlatographyPropertyProvision.BuildAssignOnlyDefinition(
                        project.PropertyManager, missingGuid, entry.AssignTarget);
                    if (assignOnly != null)
                        toCreate.Add(assignOnly);
                }

                // An empty list after both passes means the preset has no usable metadata, and the
                // user is asked to re-save it in the source project.
                if (toCreate.Count == 0)
                {
                    SendError(string.IsNullOrWhiteSpace(report.LegacyHint)
                        ? "Нет метаданных для создания свойств. Пересохраните шаблон в проекте-источнике."
                        : report.LegacyHint);
                    return;
                }

                // Each definition with a parsable guid and at least one assign target has its
                // categories aligned to those targets. The JObjects are changed in place, so
                // toCreate itself is updated.
                var assignTargetsByGuid = SimpleFlatographyPropertyProvision.CollectCanCreateAssignTargets(report.Items);
                foreach (var token in toCreate)
                {
                    if (!(token is JObject defJson) || defJson["guid"] == null
                        || !Guid.TryParse(defJson["guid"].ToString(), out var g))
                    {
                        continue;
                    }

                    if (!assignTargetsByGuid.TryGetValue(g, out var targets) || targets.Count == 0)
                        continue;

                    SimpleFlatographyPropertyProvision.AlignDefinitionCategoriesToAssignTargets(defJson, targets);
                }

                // The types map is built from the preset's single cube object type only.
                var typesMap = RengaProjectPropertiesImporter.CreateTypesMap(new[] { settings.CubeObjectType });

                // The operation must be started before the importer changes the model. Apply
                // commits registration and assignment as one undo step.
                var operation = project.CreateOperationWithUndo(project.Model.Id);
                operation.Start();
                try
                {
                    var ok = RengaProjectPropertiesImporter.ApplyRegisterAndAssign(project.PropertyManager, toCreate, typesMap, replaceNames);
                    if (!ok)
                        throw new InvalidOperationException("Регистрация свойств не выполнена");
                    operation.Apply();
                }
                catch (Exception)
                {
                    // Any failure, including ok being false, rolls the operation back. A rollback
                    // error is swallowed so the original exception reaches the outer catch.
                    try { operation.Rollback(); }
                    catch { }
                    throw;
                }

                // Expressions run in a separate operation, and only after registration has been
                // applied. If this step fails, only its own changes are rolled back and the
                // registered properties remain.
                var expressionOperation = project.CreateOperation();
                expressionOperation.Start();
                try
                {
                    var exprOk = RengaProjectPropertiesImporter.ApplyExpressions(project.PropertyManager, toCreate, typesMap);
                    if (!exprOk)
                        throw new InvalidOperationException("Назначение формул свойств не выполнено");
                    expressionOperation.Apply();
                }
                catch (Exception)
                {
                    try { expressionOperation.Rollback(); }
                    catch { }
                    throw;
                }

                // With a presetId the new definitions are merged into the stored preset and saved
                // through Update. Without one, the merge stays in memory and is used only for the
                // health report.
                var presetId = data?["presetId"]?.ToString();
                if (!string.IsNullOrWhiteSpace(presetId))
                {
                    // An unknown presetId skips the merge entirely, so definitions keeps its
                    // earlier value.
                    var preset = _presetProvider.GetById(presetId);
                    if (preset != null)
                    {
                        var merged = SimpleFlatographyPropertyProvision.CloneDefinitions(preset.PropertyDefinitions);
                        foreach (var token in toCreate)
                        {
                            // A definition is added only when its guid parses and is not already
                            // present, so repeated runs add nothing twice. If the stored guids are
                            // A and B and toCreate holds A and C, merged ends as A, B, C.
                            if (token?["guid"] is { } g
                                && Guid.TryParse(g.ToString(), out var guid)
                                && !merged.Any(d =>
                                {
                                    if (!Guid.TryParse(d?["guid"]?.ToString(), out var i))
                                        return false;
                                    return i == guid;
                                }))
                            {
                                merged.Add((JObject)token.DeepClone());
                            }
                        }

                        // The return value of Update is not checked.
                        _presetProvider.Update(preset.Id, preset.Name, preset.Settings, merged);
                        definitions = merged;
                    }
                }
                else
                {
                    // The merge starts from a clone of the request's definitions, so the list
                    // passed to the importer is not changed.
                    var merged = SimpleFlatographyPropertyProvision.CloneDefinitions(definitions);
                    foreach (var token in toCreate)
                    {
                        if (token?["guid"] is { } g
                            && Guid.TryParse(g.ToString(), out var guid)
                            && !merged.Any(d =>
                            {
                                if (!Guid.TryParse(d?["guid"]?.ToString(), out var i))
                                    return false;
                                return i == guid;
                            }))
                        {
                            merged.Add((JObject)token.DeepClone());
                        }
                    }

                    definitions = merged;
                }

                // Refresh property lists and caches so the new properties are visible in the same session.
                var roomPropertiesNew = new List<SimpleFlatographyPropertyInfo>();
                // The lists start empty so the reply can still be built if the refresh below
                // throws. A list assigned before the throw keeps its new contents.
                var roomFieldsNew = new List<SimpleFlatographyPropertyInfo>();
                var objectPropertiesNew = new List<SimpleFlatographyPropertyInfo>();
                try
                {
                    var rooms = GetRooms(project, false, null);
                    roomPropertiesNew = GetRoomProperties(project);
                    roomFieldsNew = GetParametersFromFirstRoom(rooms);
                    objectPropertiesNew = GetObjectPropertiesForFloorHosts(
                        project, settings.CubeObjectType, settings.CubeStyleName);
                    // The id cache is rebuilt from the fresh lists, and the enumeration label
                    // cache is cleared, so later lookups see the new properties.
                    RefreshAvailablePropertyIdCache(roomPropertiesNew, roomFieldsNew, objectPropertiesNew);
                    _enumerationLabelsCache.Clear();
                }
                catch (Exception ex)
                {
                    // A refresh failure is only logged, because the properties were already
                    // created and committed.
                    _logger.Warn(ex, "SimpleFlatography: post-create property list refresh failed");
                }

                // Health is evaluated again with the merged definitions, so the reply shows the
                // state after creation.
                report = SimpleFlatographyPropertyProvision.Evaluate(project.PropertyManager, settings, definitions);
                // availableProperties joins the room and object lists, and cubeProperties repeats
                // the object property list under a second key.
                TepManagerWeb.SendMessage("SFG.PropertiesProvisioned", new JObject
                {
                    ["createdCount"] = toCreate.Count,
                    ["propertyHealth"] = SimpleFlatographyPropertyProvision.ToHealthPayload(report),
                    ["availableProperties"] = JArray.FromObject(MergePropertyLists(roomPropertiesNew, objectPropertiesNew)),
                    ["availableFields"] = JArray.FromObject(MergeRoomFieldsList(roomPropertiesNew, roomFieldsNew)),
                    ["roomProperties"] = JArray.FromObject(roomPropertiesNew),
                    ["roomParameters"] = JArray.FromObject(roomFieldsNew),
                    ["objectProperties"] = JArray.FromObject(objectPropertiesNew),
                    ["cubeProperties"] = JArray.FromObject(objectPropertiesNew)
                });
                // The count is the number of definitions submitted, including assign-only entries,
                // not a count checked back against the project.
                SendSuccess($"Создано/назначено свойств: {toCreate.Count}");
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "SimpleFlatography: create missing properties failed");
                SendError("Не удалось создать недостающие свойства");
            }
            finally
            {
                SendMessageJobDone();
            }
        }
    }
}
