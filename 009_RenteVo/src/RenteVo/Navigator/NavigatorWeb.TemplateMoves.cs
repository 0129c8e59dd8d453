/*
 * Handles web view messages that pick the grouping template source and move templates between the
 * local config store and the cloud scopes. Each handler reads its fields from the message,
 * validates them, calls the cloud sync service, and updates the persisted settings for source
 * scope, active cloud template id and local templates. It then clears the cached active cloud
 * template and replies to the page. The move and pull handlers report failures as
 * GroupingTemplateError with the exception message instead of throwing. Both finish by switching
 * the source to the target scope.
 */
using RenteVo.Modules;
using Velveren.Common;
using Velveren.Geometry;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Serialization;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenteVo.Navigator
{
    public partial class NavigatorWeb : WebForm
    {
        private async Task HandleSetGroupingTemplateSourceAsync(JObject messageData)
        {
            // When the message has no isDrawingMode flag, the mode follows the view that is active
            // right now, so one message can target either the drawing or the normal template set.
            bool isDrawingMode = messageData?["isDrawingMode"]?.Value<bool>() ?? IsActiveDrawingView();
            string scope = messageData?["scope"]?.Value<string>();
            if (!string.IsNullOrWhiteSpace(scope))
            {
                // A blank or missing scope leaves the stored source unchanged, but the list is
                // still refreshed from whatever source was persisted before. Exceptions here are
                // not caught and reach the caller.
                PersistGroupingTemplateSource(scope);
            }

            await RefreshCloudTemplateListAsync(isDrawingMode).ConfigureAwait(true);
        }

        private async Task HandleMoveCloudGroupingTemplateAsync(JObject messageData)
        {
            try
            {
                string fromScope = NavigatorCloudSettingsHelper.NormalizeSource(messageData?["fromScope"]?.Value<string>());
                string toScope = NavigatorCloudSettingsHelper.NormalizeSource(messageData?["toScope"]?.Value<string>());
                string id = messageData?["id"]?.Value<string>()?.Trim();
                bool isDrawingMode = messageData?["isDrawingMode"]?.Value<bool>() ?? IsActiveDrawingView();

                // Scopes are compared after normalization, and only personal to org or personal to
                // community passes. For example, org to community, or personal to personal, gets
                // the error reply.
                if (string.IsNullOrWhiteSpace(id) || fromScope != "personal" || (toScope != "org" && toScope != "community"))
                {
                    SendMessageToWebView("GroupingTemplateError", new { message = "Перемещение доступно из личного в организацию или сообщество" });
                    return;
                }

                // Because of the check above, any toScope other than "org" here is "community".
                JObject result = toScope == "org"
                    ? await _cloudSync.PromoteToOrgAsync(id, CancellationToken.None).ConfigureAwait(true)
                    : await _cloudSync.PromoteToCommunityAsync(id, CancellationToken.None).ConfigureAwait(true);

                // The new scope and the id returned by the promote call are persisted together, so
                // the moved template stays selected under its new scope. If the result has no id,
                // the active cloud id is saved as null.
                PersistGroupingTemplateSource(toScope);
                string movedId = result["id"]?.ToString();
                PersistActiveCloudTemplateId(isDrawingMode, movedId);
                // The cached body belonged to the template before the move and is dropped so it is
                // not reused under the new scope.
                _activeCloudTemplateBody = null;
                SendMessageToWebView("CloudGroupingTemplateMoved", result);
                await RefreshCloudTemplateListAsync(isDrawingMode).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // The operation name is logged with the exception, and the page gets only the
                // message text.
                _logger.Error(ex, "MoveCloudGroupingTemplate");
                SendMessageToWebView("GroupingTemplateError", new { message = ex.Message });
            }
        }

        private async Task HandleMoveLocalGroupingTemplateToCloudAsync(JObject messageData)
        {
            try
            {
                string id = messageData?["id"]?.Value<string>()?.Trim();
                string toScope = NavigatorCloudSettingsHelper.NormalizeSource(messageData?["toScope"]?.Value<string>());
                bool isDrawingMode = messageData?["isDrawingMode"]?.Value<bool>() ?? IsActiveDrawingView();

                // Unlike the cloud handlers, a local id must pass IsValidTemplateId, and the
                // target must be a cloud source.
                if (!IsValidTemplateId(id) || !NavigatorCloudSettingsHelper.IsCloudSource(toScope))
                {
                    SendMessageToWebView("GroupingTemplateError", new { message = "Некорректный шаблон или источник" });
                    return;
                }

                JObject templates = GetTemplatesJObject(isDrawingMode);
                // The pattern match rejects both a missing key and an entry that is not a JSON
                // object.
                if (!(templates[id] is JObject template))
                {
                    SendMessageToWebView("GroupingTemplateError", new { message = "Локальный шаблон не найден" });
                    return;
                }

                // A template without a displayName is uploaded under its local id.
                string displayName = template["displayName"]?.Value<string>() ?? id;
                var result = await _cloudSync.CreateCloudAsync(toScope, isDrawingMode, displayName, template, CancellationToken.None).ConfigureAwait(true);

                // The local copy is removed only after CreateCloudAsync returns. If the upload
                // throws, the catch block runs with local storage untouched.
                templates.Remove(id);
                _config?.SetValue(GetTemplatesConfigPath(isDrawingMode), templates);
                _logger.Debug($"Moved local grouping template {id} to {toScope}");

                // The active local id setting has not been changed yet, so this detects whether
                // the template just removed was the active one.
                bool wasActive = string.Equals(NavigatorGroupingConfigLoader.GetActiveTemplateId(_config, isDrawingMode, null), id, StringComparison.OrdinalIgnoreCase);
                string createdId = result["id"]?.ToString();
                string firstLocalId = templates.Properties().FirstOrDefault()?.Name;
                // The first remaining template in the JObject's property order becomes active. If
                // no local templates remain, the active setting is left as it was.
                if (wasActive && !string.IsNullOrWhiteSpace(firstLocalId))
                {
                    string activePath = NavigatorGroupingConfigLoader.GetActiveTemplateSettingsPath(isDrawingMode);
                    _config?.SetValue(activePath, firstLocalId);
                }

                PersistGroupingTemplateSource(toScope);
                PersistActiveCloudTemplateId(isDrawingMode, createdId);
                _activeCloudTemplateBody = null;
                _activeCloudTemplateEtag = null;
                // The cloud result is annotated so the page can tell a move apart from a plain
                // create and drop the local entry it names.
                result["fromScope"] = "local";
                result["targetScope"] = toScope;
                result["moved"] = true;
                result["removedLocalId"] = id;
                SendMessageToWebView("GroupingTemplateMoved", result);
                // Routing through the source handler persists the scope a second time, answers
                // GroupingTemplateSourceChanged and then reloads the cloud list for the new scope.
                await SetGroupingTemplateSource(new JObject { ["scope"] = toScope, ["isDrawingMode"] = isDrawingMode }).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "MoveLocalGroupingTemplateToCloud");
                SendMessageToWebView("GroupingTemplateError", new { message = ex.Message });
            }
        }

        private async Task HandlePullCloudGroupingTemplateToLocalAsync(JObject messageData)
        {
            try
            {
                string id = messageData?["id"]?.Value<string>()?.Trim();
                string fromScope = NavigatorCloudSettingsHelper.NormalizeSource(messageData?["fromScope"]?.Value<string>());
                bool isDrawingMode = messageData?["isDrawingMode"]?.Value<bool>() ?? IsActiveDrawingView();

                if (string.IsNullOrWhiteSpace(id) || !NavigatorCloudSettingsHelper.IsCloudSource(fromScope))
                {
                    SendMessageToWebView("GroupingTemplateError", new { message = "Некорректный шаблон или источник" });
                    return;
                }

                var map = await _cloudSync.GetCloudAsync(id, fromScope, CancellationToken.None).ConfigureAwait(true);
                JObject templates = GetTemplatesJObject(isDrawingMode);
                // The cloud id may clash with an existing local key, so a free id is chosen. A
                // null result aborts before anything is written or deleted.
                string localId = MakeUniqueLocalTemplateId(id, templates);
                if (localId == null)
                {
                    SendMessageToWebView("GroupingTemplateError", new { message = "Не удалось подобрать id локального шаблона" });
                    return;
                }

                // Item1 is the template body and Item2 its display name. The deep clone keeps the
                // stored local copy independent of the response object.
                var templateCopy = (JObject)map.Item1.DeepClone();
                templateCopy["displayName"] = map.Item2;
                templates[localId] = templateCopy;
                _config?.SetValue(GetTemplatesConfigPath(isDrawingMode), templates);

                // The cloud copy is deleted only after the local copy has been saved. If the
                // delete throws, the template exists in both places and the error is still
                // reported.
                await _cloudSync.DeleteCloudAsync(id, fromScope, CancellationToken.None).ConfigureAwait(true);

                // This is read before the source switches, so it tells whether the new local id
                // was already the active local one.
                string currentActive = NavigatorGroupingConfigLoader.GetActiveTemplateId(_config, isDrawingMode, null);
                bool removedActive = string.Equals(GetActiveCloudTemplateId(isDrawingMode), id, StringComparison.OrdinalIgnoreCase);
                // The active cloud selection is cleared only when it pointed at the template that
                // was just deleted.
                if (removedActive)
                {
                    PersistActiveCloudTemplateId(isDrawingMode, null);
                    _activeCloudTemplateBody = null;
                    _activeCloudTemplateEtag = null;
                }

                PersistGroupingTemplateSource("local");
                _logger.Debug($"Pulled grouping template {id} from {fromScope} to local {localId}");

                SendMessageToWebView("GroupingTemplateMoved", new
                {
                    id = localId,
                    displayName = map.Item2,
                    fromScope = fromScope,
                    targetScope = "local",
                    isDrawingMode = isDrawingMode,
                    moved = true,
                    activated = removedActive || string.Equals(currentActive, localId, StringComparison.OrdinalIgnoreCase)
                });
                // As in the local-to-cloud move, the source is switched through the source handler
                // so the page receives the scope change and a reloaded list.
                await SetGroupingTemplateSource(new JObject { ["scope"] = "local", ["isDrawingMode"] = isDrawingMode }).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "PullCloudGroupingTemplateToLocal");
                SendMessageToWebView("GroupingTemplateError", new { message = ex.Message });
            }
        }
    }
}
