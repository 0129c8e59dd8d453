/*
 * Saves a simple flatography template to cloud storage under a scope, either creating a new one or
 * updating an existing one, and reports the outcome through web messages. Unless only renaming,
 * settings come from the request's filter fields and a property definitions snapshot is built from
 * the current project. After saving, a property health report goes out with the saved preset, and
 * a job-done message follows in every outcome. Two plain data carriers for property info and cube
 * objects are declared alongside.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Velveren.Import;
using Velveren.Import.Renga;
using Newtonsoft.Json.Linq;
using Renga;

namespace RenteVo.TepManager
{
    internal partial class SimpleFlatographyHandler : TepManagerHandlerBase, ITepMessageHandler
    {
        private async Task SaveCloudPresetAsync(JToken data, string scope)
        {
            try
            {
                // Each value has a fallback key: presetId falls back to profileId, and etag falls
                // back to remoteEtag.
                string presetId = data?["presetId"]?.ToString() ?? data?["profileId"]?.ToString();
                string name = data?["name"]?.ToString();
                // A missing or null renameOnly flag counts as false.
                bool renameOnly = (data?["renameOnly"]?.Value<bool>()).GetValueOrDefault();
                string etag = data?["etag"]?.ToString() ?? data?["remoteEtag"]?.ToString();

                if (string.IsNullOrWhiteSpace(name))
                {
                    SendError("Укажите имя шаблона");
                    return;
                }

                SimpleFlatographySettings settings = null;
                List<JObject> definitions = null;
                IProject project = Handling.Import?.GetProject();
                // For a rename-only save, settings and definitions stay null, so the cloud call
                // receives no template content.
                if (!renameOnly)
                {
                    CalculateRequest request = data?.ToObject<CalculateRequest>() ?? new CalculateRequest();
                    ApplyFilterRequestDefaults(request);
                    settings = SimpleFlatographySettingsMapper.FromCalculateRequest(request);
                    definitions = SimpleFlatographyPropertyProvision.ParseDefinitions(SimpleFlatographyPropertyProvision.BuildDefinitionsSnapshot(project, settings, null));
                }

                JObject result;
                if (string.IsNullOrWhiteSpace(presetId))
                {
                    // A rename needs an existing preset, so a request without an id is rejected
                    // here.
                    if (renameOnly)
                    {
                        SendError("Шаблон не выбран");
                        return;
                    }

                    result = await _cloudSync.CreateCloudAsync(scope, name, settings, definitions, default(CancellationToken));
                    // Only newly created presets update the session pointer, using the id from the
                    // returned preset.
                    PersistSessionPointer(result["preset"]?["id"]?.ToString(), scope);
                }
                else
                {
                    result = await _cloudSync.UpdateCloudAsync(presetId, scope, name, settings, definitions, etag, default(CancellationToken), renameOnly);
                }

                // A rename-only save has no settings, so defaults are used here so that the
                // evaluation still gets a settings object.
                SimpleFlatographyPropertyHealthReport health = SimpleFlatographyPropertyProvision.Evaluate(project?.PropertyManager, settings ?? new SimpleFlatographySettings(), definitions);
                TepManagerWeb.SendMessage(
                    "SFG.PresetSaved",
                    new JObject
                    {
                        ["preset"] = result["preset"],
                        ["propertyHealth"] = SimpleFlatographyPropertyProvision.ToHealthPayload(health),
                        ["scope"] = scope
                    },
                    null);
                // Uses the requested name when the response carries no preset name.
                SendSuccess($"Шаблон «{result["preset"]?["name"] ?? (JToken)name}» сохранён в облаке");
            }
            catch (Exception e)
            {
                _logger.Warn(e, "SimpleFlatography: save cloud preset failed");
                SendError(FormatCloudSyncError(e, "Не удалось сохранить шаблон в облаке"));
            }
            finally
            {
                // Runs after early returns and errors too, so the job-done message is always sent.
                SendMessageJobDone();
            }
        }
    }

    internal class SimpleFlatographyPropertyInfo
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string CodeName { get; set; }

        public string TypeName { get; set; }

        /// <summary>
        /// Defaults describe a plain room property unless set otherwise.
        /// </summary>
        public string Kind { get; set; } = "property";

        public string Source { get; set; } = "room";

    }

    internal class CubeObjectDto
    {
        public int ObjectId { get; set; }

        public string ObjectName { get; set; }

        public string StyleName { get; set; }

        public int LevelId { get; set; }

        public string LevelName { get; set; }

        public string SectionKey { get; set; }

        /// <summary>
        /// Nullable, so an absent value stays distinct from zero.
        /// </summary>
        public double? WrittenLevelLivingArea { get; set; }
        public double? WrittenLevelFullArea { get; set; }
        public double? WrittenLevelTotalArea { get; set; }
    }
}
