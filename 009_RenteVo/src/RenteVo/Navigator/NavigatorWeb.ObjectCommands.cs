/*
 * Handles messages from the embedded web navigator that act on model objects: rebuilding the tree,
 * selecting, isolating, deleting, and changing visibility or pinned state. Each handler reads
 * fields from the message's JObject and checks them. It then calls into _handling or publishes on
 * the broker, and reports back through SendMessageToWebView, mostly as "Status" messages. Level,
 * category and group commands resolve their object ids through the shared id-to-object-id
 * dictionaries. One keyed helper serves visibility and another serves pinning. Selection commands
 * raise _updatingFromNavigator around the host call and lower it after 350 ms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Velveren.Common;
using Velveren.Interface;
using Velveren.Geometry;
using Assembly = System.Reflection.Assembly;
using System.Net.Http;

namespace RenteVo.Navigator
{
    public partial class NavigatorWeb : WebForm
    {
        /// <summary>
        /// Rebuilds the tree and, if a payload comes back, sends "TreeUpdated", then
        /// "NavigatorSettings", then a success status in that order. A null payload instead sends a
        /// cleared-tree state. Exceptions become an error status carrying the exception message.
        /// </summary>
        private void HandleReload(JObject messageData)
        {
            _logger.Info("HandleReload called - rebuilding tree");

            try
            {
                // Missing flags fall back to defaults, including when messageData itself is null:
                // mergeLevels and skipModelLines default to true, showOnlySelected and
                // preserveTreeCache to false, and groupingTemplateId to null.
                var mergeLevels = messageData?["mergeLevels"]?.Value<bool>() ?? true;
                var skipModelLines = messageData?["skipModelLines"]?.Value<bool>() ?? true;
                var showOnlySelected = messageData?["showOnlySelected"]?.Value<bool>() ?? false;
                var preserveTreeCache = messageData?["preserveTreeCache"]?.Value<bool>() ?? false;
                var groupingTemplateId = messageData?["groupingTemplateId"]?.Value<string>();

                _logger.Info($"HandleReload: mergeLevels={mergeLevels}, skipModelLines={skipModelLines}, showOnlySelected={showOnlySelected}, preserveTreeCache={preserveTreeCache}, groupingTemplateId={groupingTemplateId}");

                // The cache is cleared only when none of the three keep-conditions holds. For
                // example, a reload with showOnlySelected=true keeps the cached tree even if the
                // one-shot flag is false.
                if (!_maintainCacheOnNextReload && !showOnlySelected && !preserveTreeCache)
                {
                    ClearTreeCache();
                }
                // The one-shot flag is reset on every reload, whether or not it prevented
                // clearing, so it affects only the next reload after it was set.
                _maintainCacheOnNextReload = false;

                var payload = BuildTreeFromModel(
                    mergeLevels: mergeLevels,
                    skipModelLines: skipModelLines,
                    showOnlySelected: showOnlySelected,
                    groupingTemplateId: groupingTemplateId);

                if (payload != null)
                {
                    SendMessageToWebView("TreeUpdated", payload);

                    // The drawing-view check is evaluated once and shared by both settings
                    // payloads, so the grouping settings and navigator settings describe the same
                    // view.
                    var isDrawingViewForSettings = IsActiveDrawingView();
                    var groupingSettings =
                        BuildGroupingSettingsPayload(groupingTemplateId, isDrawingViewForSettings);

                    SendMessageToWebView("NavigatorSettings", BuildNavigatorSettingsPayload(
                        groupingSettings, isDrawingViewForSettings));

                    // The cloud template list is refreshed only when grouping comes from the cloud
                    // source, and only after a successful rebuild.
                    if (IsCloudGroupingSource())
                    {
                        RefreshCloudTemplateListAsync(isDrawingViewForSettings);
                    }

                    SendMessageToWebView("Status", new { message = "Tree reloaded successfully", messageType = "success" });
                }
                else
                {
                    // hasProject is false when _handling or its Import is null. It picks which of
                    // two cleared-state texts is shown: one for an open project with nothing to
                    // display, another for no open project.
                    var hasProject = _handling?.Import?.HasProject() ?? false;
                    var status = hasProject ? "Нет данных для отображения" : "Проект не открыт";
                    _logger.Warn($"Tree data is null after reload, clearing tree. hasProject={hasProject}");
                    SendTreeClearedState(status, "info");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error handling Reload");
                SendMessageToWebView("Status", new { message = $"Error reloading: {ex.Message}", messageType = "error" });
            }
        }

        /// <summary>
        /// Ignores messageData and answers with an empty "JobDone" message. The only failure
        /// handled is a send error, which is logged.
        /// </summary>
        private void HandleExpandNode(JObject messageData)
        {
            try
            {
                SendMessageToWebView("JobDone", new { });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error handling ExpandNode");
            }
        }

        /// <summary>
        /// Only reports how many ids arrived as an info status; the host model's selection is not
        /// changed here. A null or empty list returns after a debug log, with no status sent.
        /// </summary>
        private void HandleSelectObjects(JObject messageData)
        {
            try
            {
                // ToObject throws if an element cannot be converted to int; the catch below logs
                // it without any status to the web view.
                var objectIds = messageData?["objectIds"]?.ToObject<List<int>>();
                if (objectIds == null || objectIds.Count == 0)
                {
                    _logger.Debug("No objects to select");
                    return;
                }

                SendMessageToWebView("Status", new { message = $"Selected {objectIds.Count} object(s)", messageType = "info" });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error handling SelectObjects");
            }
        }

        /// <summary>
        /// Selects the given objects in the host model through _handling and reports the count. An
        /// empty or missing list sends a warning instead and leaves the flag untouched.
        /// </summary>
        private void HandleSelectInRenga(JObject messageData)
        {
            try
            {
                var objectIds = messageData?["objectIds"]?.ToObject<List<int>>();
                if (objectIds == null || objectIds.Count == 0)
                {
                    _logger.Debug("No objects to select in Renga");
                    SendMessageToWebView("Status", new { message = "No objects selected", messageType = "warning" });
                    return;
                }

                // The flag is raised before SelectObjects and lowered 350 ms later, so it covers
                // both the selection call and a short window after it.
                _updatingFromNavigator = true;

                _logger.Info($"Selecting {objectIds.Count} object(s) in Renga");
                _handling.SelectObjects(objectIds);

                SendMessageToWebView("Status", new { message = $"Selected {objectIds.Count} object(s) in Renga", messageType = "success" });

                // The delay is not awaited: the handler returns immediately and the reset runs as
                // a continuation on the thread pool, not on the UI thread.
                Task.Delay(350).ContinueWith(_ => {
                    _updatingFromNavigator = false;
                    _logger.Debug("Reset _updatingFromNavigator flag after SelectInRenga");
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error handling SelectInRenga");
                SendMessageToWebView("Status", new { message = "Error selecting in Renga: " + ex.Message, messageType = "error" });
                // On failure the flag is lowered at once, because the delayed reset may never have
                // been scheduled.
                _updatingFromNavigator = false;
            }
        }

        /// <summary>
        /// Clears the host selection by passing an empty id list, using the same 350 ms flag window
        /// as HandleSelectInRenga.
        /// </summary>
        private void HandleSelectionCleared()
        {
            try
            {
                _logger.Debug("Handling SelectionCleared - clearing Renga selection");
                _updatingFromNavigator = true;
                _handling.SelectObjects(new List<int>());
                Task.Delay(350).ContinueWith(_ => {
                    _updatingFromNavigator = false;
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error handling SelectionCleared");
                _updatingFromNavigator = false;
            }
        }

        /// <summary>
        /// Isolates the objects through _handling, then publishes a statistics message whose body
        /// is just the count. For example, three ids give {"count":3}. If Broker is null the
        /// publish is skipped but the success status is still sent.
        /// </summary>
        private void HandleIsolateObjects(JObject messageData)
        {
            try
            {
                var objectIds = messageData?["objectIds"]?.ToObject<List<int>>();
                if (objectIds == null || objectIds.Count == 0)
                {
                    _logger.Debug("No objects to isolate");
                    SendMessageToWebView("Status", new { message = "Нет объектов для изоляции", messageType = "warning" });
                    return;
                }

                _logger.Info($"Isolating {objectIds.Count} object(s)");
                _handling.IsolateObjects(objectIds);
                _handling.Broker?.Publish(new Velveren.Interface.Message(
                    "renga/stat/Navigator/Isolate/",
                    JsonConvert.SerializeObject(new { count = objectIds.Count })
                ));
                SendMessageToWebView("Status", new { message = $"Изолировано {objectIds.Count} объект(ов)", messageType = "success" });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error handling IsolateObjects");
                SendMessageToWebView("Status", new { message = "Ошибка изоляции: " + ex.Message, messageType = "error" });
            }
        }

        /// <summary>
        /// Deletes through _handling and updates the tree from the ids the call reports as deleted,
        /// not from the ids requested. For example, if 5 are requested and 3 come back, the delta
        /// and the status both use those 3.
        /// </summary>
        private void HandleDeleteObjects(JObject messageData)
        {
            try
            {
                var objectIds = messageData?["objectIds"]?.ToObject<List<int>>();
                if (objectIds == null || objectIds.Count == 0)
                {
                    _logger.Debug("No objects to delete");
                    SendMessageToWebView("Status", new { message = "Нет объектов для удаления", messageType = "warning" });
                    return;
                }

                // Uses NLog's positional placeholder, so the count is formatted into {0}.
                _logger.Info("Deleting {0} object(s) in Renga", objectIds.Count);
                var deleted = _handling.DeleteObjects(objectIds);
                // A null or empty result counts as failure: an error status is sent and the tree
                // is left unchanged.
                if (deleted == null || deleted.Count == 0)
                {
                    SendMessageToWebView("Status", new { message = "Не удалось удалить объекты", messageType = "error" });
                    return;
                }
                // The first argument is an empty array and the second holds the deleted ids, so
                // the tree update carries only removals.
                ApplyJournalDelta(Array.Empty<int>(), deleted);
                SendMessageToWebView("Status", new { message = $"Удалено {deleted.Count} объект(ов) в Renga", messageType = "success" });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error handling DeleteObjects");
                SendMessageToWebView("Status", new { message = "Ошибка удаления: " + ex.Message, messageType = "error" });
            }
        }

        /// <summary>
        /// Sets one object's visibility. Both fields are required; if either is missing the call
        /// returns after a warning, without any status to the web view.
        /// </summary>
        private void HandleSetObjectVisibility(JObject messageData)
        {
            try
            {
                // Value<int>() throws on a non-numeric token; the catch below logs that.
                var objectId = messageData?["objectId"]?.Value<int>();
                var visible = messageData?["visible"]?.Value<bool>();

                if (objectId == null || visible == null)
                {
                    _logger.Warn("Invalid SetObjectVisibility message data");
                    return;
                }

                // Exactly one of the two lists holds the id. For example, objectId 42 with
                // visible=false gives show [] and hide [42].
                var showIds = visible == true ? new List<int> { objectId.Value } : new List<int>();
                var hideIds = visible != true ? new List<int> { objectId.Value } : new List<int>();
                RunSetObjectsVisibilityAsync(showIds, hideIds, $"Object {objectId} visibility set to {visible}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error handling SetObjectVisibility");
            }
        }

        /// <summary>
        /// Same as the single-object version but for a list. The received list itself is passed on
        /// as the show or hide list, with the other list empty.
        /// </summary>
        private void HandleSetObjectsVisibility(JObject messageData)
        {
            try
            {
                var objectIds = messageData?["objectIds"]?.ToObject<List<int>>();
                var visible = messageData?["visible"]?.Value<bool>();
                if (objectIds == null || objectIds.Count == 0 || visible == null)
                {
                    _logger.Warn("Invalid SetObjectsVisibility message data");
                    return;
                }
                var showIds = visible == true ? objectIds : new List<int>();
                var hideIds = visible == true ? new List<int>() : objectIds;
                RunSetObjectsVisibilityAsync(showIds, hideIds, $"Objects: {(visible == true ? "show" : "hide")} {objectIds.Count} object(s)");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error handling SetObjectsVisibility");
            }
        }

        /// <summary>
        /// Shared by the level, category and group visibility commands. The id is read as a string
        /// under idKey and looked up in the given map. An unknown id, a null list and an empty list
        /// all give the same warning status.
        /// </summary>
        private void HandleSetVisibilityByKey(JObject messageData, string idKey, Dictionary<string, List<int>> idToObjectIds, string invalidMessage, string emptyMessage, string entityName)
        {
            try
            {
                var id = messageData?[idKey]?.Value<string>();
                var visible = messageData?["visible"]?.Value<bool>();
                if (string.IsNullOrEmpty(id) || visible == null)
                {
                    _logger.Warn(invalidMessage);
                    return;
                }
                if (!idToObjectIds.TryGetValue(id, out var objectIds) || objectIds == null || objectIds.Count == 0)
                {
                    SendMessageToWebView("Status", new { message = emptyMessage, messageType = "warning" });
                    return;
                }
                // The map's own list instance is passed on, not a copy.
                var showIds = visible == true ? objectIds : new List<int>();
                var hideIds = visible == true ? new List<int>() : objectIds;
                RunSetObjectsVisibilityAsync(showIds, hideIds, $"{entityName}: {(visible == true ? "show" : "hide")} {objectIds.Count} object(s)");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in HandleSetVisibilityByKey");
            }
        }

        /// <summary>
        /// Each wrapper only supplies the message key, the map to search and the texts used for
        /// logging and status.
        /// </summary>
        private void HandleSetLevelVisibility(JObject messageData)
        {
            HandleSetVisibilityByKey(messageData, "levelId", _levelToObjectIds, "Invalid SetLevelVisibility message data", "Level has no objects", "Level");
        }

        private void HandleSetCategoryVisibility(JObject messageData)
        {
            HandleSetVisibilityByKey(messageData, "categoryId", _categoryToObjectIds, "Invalid SetCategoryVisibility message data", "Category has no objects", "Category");
        }

        private void HandleSetGroupVisibility(JObject messageData)
        {
            HandleSetVisibilityByKey(messageData, "groupId", _groupToObjectIds, "Invalid SetGroupVisibility message data", "Group has no objects", "Group");
        }

        /// <summary>
        /// Builds the union of every level's object ids, so an object listed under more than one
        /// level appears once. Null lists are skipped. Objects absent from all level lists are not
        /// included.
        /// </summary>
        private HashSet<int> GetAllObjectIdsFromLevels()
        {
            var set = new HashSet<int>();
            foreach (var kv in _levelToObjectIds)
            {
                if (kv.Value != null)
                {
                    foreach (var id in kv.Value)
                    {
                        set.Add(id);
                    }
                }
            }
            return set;
        }

        /// <summary>
        /// "All objects" here means the union of the level lists. An empty union sends a warning
        /// instead of a request.
        /// </summary>
        private void HandleSetAllVisibility(JObject messageData)
        {
            try
            {
                var visible = messageData?["visible"]?.Value<bool>();
                if (visible == null)
                {
                    _logger.Warn("Invalid SetAllVisibility message data");
                    return;
                }
                var idSet = GetAllObjectIdsFromLevels();
                if (idSet.Count == 0)
                {
                    SendMessageToWebView("Status", new { message = "No objects to change visibility", messageType = "warning" });
                    return;
                }
                // ToList copies the set into a new list, so the request does not share the
                // HashSet.
                var showIds = visible == true ? idSet.ToList() : new List<int>();
                var hideIds = visible == true ? new List<int>() : idSet.ToList();
                RunSetObjectsVisibilityAsync(showIds, hideIds, $"All objects: {(visible == true ? "show" : "hide")} {idSet.Count} object(s)");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error handling SetAllVisibility");
            }
        }

        /// <summary>
        /// Does not pin anything directly. It makes sure the response subscription exists, then
        /// publishes a request on the broker with a JSON body. For example:
        /// {"pinnedIds":[7],"unpinnedIds":[],"statusMessage":"..."}. Null lists are sent as empty
        /// arrays, and a null status text becomes "Pin updated". If Broker is null the request is
        /// not sent.
        /// </summary>
        private void RunSetObjectsPinnedAsync(List<int> pinnedIds, List<int> unpinnedIds, string statusMessage)
        {
            // Called before publishing, so the subscription is already in place when the request
            // goes out.
            EnsureSetPinnedResponseSubscription();

            var payload = new JObject
            {
                ["pinnedIds"] = JToken.FromObject(pinnedIds ?? new List<int>()),
                ["unpinnedIds"] = JToken.FromObject(unpinnedIds ?? new List<int>()),
                ["statusMessage"] = statusMessage ?? "Pin updated"
            };
            _handling.Broker?.Publish(new Velveren.Interface.Message("renga/request/navigator/setPinned", payload.ToString()));
        }

        /// <summary>
        /// Mirrors HandleSetObjectVisibility for pinning. Exactly one of the two lists receives
        /// objectId, chosen by the pinned flag.
        /// </summary>
        private void HandleSetObjectPinned(JObject messageData)
        {
            try
            {
                var objectId = messageData?["objectId"]?.Value<int>();
                var pinned = messageData?["pinned"]?.Value<bool>();
                if (objectId == null || pinned == null)
                {
                    _logger.Warn("Invalid SetObjectPinned message data");
                    return;
                }
                var pinnedIds = pinned == true ? new List<int> { objectId.Value } : new List<int>();
                var unpinnedIds = pinned != true ? new List<int> { objectId.Value } : new List<int>();
                RunSetObjectsPinnedAsync(pinnedIds, unpinnedIds, $"Object {objectId} pinned set to {pinned}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error handling SetObjectPinned");
            }
        }

        /// <summary>
        /// Keyed counterpart of HandleSetVisibilityByKey for pinning, with the same validation,
        /// warning on a missing or empty mapping, and use of the map's own list.
        /// </summary>
        private void HandleSetPinnedByKey(JObject messageData, string idKey, Dictionary<string, List<int>> idToObjectIds, string invalidMessage, string emptyMessage, string entityName)
        {
            try
            {
                var id = messageData?[idKey]?.Value<string>();
                var pinned = messageData?["pinned"]?.Value<bool>();
                if (string.IsNullOrEmpty(id) || pinned == null)
                {
                    _logger.Warn(invalidMessage);
                    return;
                }
                if (!idToObjectIds.TryGetValue(id, out var objectIds) || objectIds == null || objectIds.Count == 0)
                {
                    SendMessageToWebView("Status", new { message = emptyMessage, messageType = "warning" });
                    return;
                }
                var pinnedIds = pinned == true ? objectIds : new List<int>();
                var unpinnedIds = pinned == true ? new List<int>() : objectIds;
                RunSetObjectsPinnedAsync(pinnedIds, unpinnedIds, $"{entityName}: {(pinned == true ? "pin" : "unpin")} {objectIds.Count} object(s)");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in HandleSetPinnedByKey");
            }
        }

        /// <summary>
        /// Each wrapper only supplies the message key, the map to search and the texts used for
        /// logging and status.
        /// </summary>
        private void HandleSetLevelPinned(JObject messageData)
        {
            HandleSetPinnedByKey(messageData, "levelId", _levelToObjectIds, "Invalid SetLevelPinned message data", "Level has no objects", "Level");
        }

        private void HandleSetCategoryPinned(JObject messageData)
        {
            HandleSetPinnedByKey(messageData, "categoryId", _categoryToObjectIds, "Invalid SetCategoryPinned message data", "Category has no objects", "Category");
        }

        private void HandleSetGroupPinned(JObject messageData)
        {
            HandleSetPinnedByKey(messageData, "groupId", _groupToObjectIds, "Invalid SetGroupPinned message data", "Group has no objects", "Group");
        }

        /// <summary>
        /// Pins or unpins every object found through GetAllObjectIdsFromLevels. An empty union
        /// gives a warning status and no broker request.
        /// </summary>
        private void HandleSetAllPinned(JObject messageData)
        {
            try
            {
                var pinned = messageData?["pinned"]?.Value<bool>();
                if (pinned == null)
                {
                    _logger.Warn("Invalid SetAllPinned message data");
                    return;
                }
                var idSet = GetAllObjectIdsFromLevels();
                if (idSet.Count == 0)
                {
                    SendMessageToWebView("Status", new { message = "No objects to change pinned", messageType = "warning" });
                    return;
                }
                var pinnedIds = pinned == true ? idSet.ToList() : new List<int>();
                var unpinnedIds = pinned == true ? new List<int>() : idSet.ToList();
                RunSetObjectsPinnedAsync(pinnedIds, unpinnedIds, $"All objects: {(pinned == true ? "pin" : "unpin")} {idSet.Count} object(s)");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error handling SetAllPinned");
            }
        }
    }
}
