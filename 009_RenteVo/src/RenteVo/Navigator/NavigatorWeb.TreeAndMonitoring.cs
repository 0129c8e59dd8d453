/*
 * Builds the Navigator tree payload for the embedded WebView2 page, maps tree node ids back to
 * model object ids, and keeps the form's broker and model subscriptions in step with its lifetime.
 * BuildTreeFromModel resolves the grouping config and serves a full tree from _treeCache when its
 * key matches. On a miss it fetches NavigatorData, resolves grouping and passes the result to
 * BuildTreePayloadFromResolvedData, which also rebuilds the level, group and category id maps.
 * HandleSetMultiplePinned reads those maps to turn node ids from the page into object ids for a
 * pin or unpin request, and broker responses come back to the page as Status messages. Show,
 * visibility and close events start, resume or stop selection and visibility monitoring.
 */
using System.Windows.Forms;
using NLog;
using Velveren.Common;
using Velveren.Interface;
using RenteVo.Modules;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenteVo.Navigator;

public partial class NavigatorWeb : WebForm
{
    /// <summary>
    /// Turns a page request naming tree nodes into one pin or unpin call. Node ids are looked up in
    /// the maps filled by the last tree build. For example, levelIds ["level-5"] mapping to [1,2]
    /// plus groupIds ["grp-a"] mapping to [2,3] gives {1,2,3}; with pinned=true that pins three
    /// objects and the label is "Pin 3 object(s)".
    /// </summary>
    private void HandleSetMultiplePinned(JObject? messageData)
    {
        try
        {
            // Any of the three id arrays may be absent. A value of the wrong JSON type makes
            // ToObject throw, and the catch below logs it.
            var levelIds = messageData?["levelIds"]?.ToObject<string[]>();
            var groupIds = messageData?["groupIds"]?.ToObject<string[]>();
            var categoryIds = messageData?["categoryIds"]?.ToObject<string[]>();
            var pinned = messageData?["pinned"]?.Value<bool>();

            // A null message or a missing "pinned" flag ends here, because the direction of the
            // change is unknown.
            if (pinned == null)
            {
                _logger.Warn("Invalid SetMultiplePinned message data");
                return;
            }

            // A HashSet removes duplicates, since one object is usually reached through its level,
            // its group and its category node at once.
            var modelIds = new HashSet<int>();

            if (levelIds != null)
            {
                foreach (var lvlId in levelIds)
                {
                    // Ids that are not in the map are skipped without a warning. This covers nodes
                    // from an older tree, or maps that were reset to empty.
                    if (_levelToObjectIds.TryGetValue(lvlId, out var objs) && objs != null)
                        foreach (var id in objs)
                            modelIds.Add(id);
                }
            }

            if (groupIds != null)
            {
                foreach (var grpId in groupIds)
                {
                    if (_groupToObjectIds.TryGetValue(grpId, out var objs) && objs != null)
                        foreach (var id in objs)
                            modelIds.Add(id);
                }
            }

            if (categoryIds != null)
            {
                foreach (var catId in categoryIds)
                {
                    if (_categoryToObjectIds.TryGetValue(catId, out var objs) && objs != null)
                        foreach (var id in objs)
                            modelIds.Add(id);
                }
            }

            // Tells the page when nothing matched, instead of sending an empty request.
            if (modelIds.Count == 0)
            {
                SendMessageToWebView("Status", new { message = "No objects to change pinned", messageType = "warning" });
                return;
            }

            // Only one of the two lists is ever filled; the other is sent empty.
            var idsToPin = pinned.Value ? modelIds.ToList() : new List<int>();
            var idsToUnpin = pinned.Value ? new List<int>() : modelIds.ToList();

            var idsToPinFinal = idsToPin;
            var idsToUnpinFinal = idsToUnpin;
            RunSetObjectsPinnedAsync(idsToPinFinal, idsToUnpinFinal, $"{(pinned == true ? "Pin" : "Unpin")} {modelIds.Count} object(s)");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error handling SetMultiplePinned");
        }
    }

    /// <summary>
    /// Passes the resolved data to _handling.TransformNavigatorData to get the tree and replaces
    /// the three node-id maps with fresh dictionaries. Cached entries that hold the old map
    /// instances are therefore never changed by a rebuild. It returns the tree together with the
    /// assembly and drawing view flags.
    /// </summary>
    private object BuildTreePayloadFromResolvedData(
        Dictionary<int, (string Name, string Level, double Z, string Category, bool IsPinned, bool Hidden, string GroupKey, (string GroupNamePath, string[] PathComponents) GroupPath)> resolvedData,
        NavigatorGroupingConfig groupingConfig,
        bool groupByLevel,
        bool groupByCategory)
    {
        // A level id comes from the hash code of the level name, so equal names share one node id.
        // A null or empty level becomes "level-none". These ids have to match the ones the tree
        // nodes carry, or lookups in HandleSetMultiplePinned will find nothing.
        string LevelIdFor(string? levelKey)
        {
            var lk = string.IsNullOrEmpty(levelKey) ? "" : levelKey!;
            if (!string.IsNullOrEmpty(lk))
                return $"level-{lk.GetHashCode()}";
            return "level-none";
        }
        var isAssemblyView = _handling?.Import?.LastIsAssemblyView ?? false;
        var isDrawingView = _handling?.Import?.LastIsDrawingView ?? false;

        string? initialSelectedName = null;
        // An assembly name wins over a drawing name when both flags are set. That name is passed
        // on as the node to select first.
        if (isAssemblyView && !string.IsNullOrEmpty(_handling?.Import?.LastAssemblyName))
            initialSelectedName = _handling.Import.LastAssemblyName;
        else if (isDrawingView && !string.IsNullOrEmpty(_handling?.Import?.LastDrawingName))
            initialSelectedName = _handling.Import.LastDrawingName;

        var treePayloadObj = _handling.TransformNavigatorData(resolvedData, groupingConfig, initialSelectedName);

        // Level metrics are stamped onto the tree before it is returned.
        StampLevelMetrics(treePayloadObj);

        _levelToObjectIds = new Dictionary<string, List<int>>();
        _categoryToObjectIds = new Dictionary<string, List<int>>();
        _groupToObjectIds = new Dictionary<string, List<int>>();

        // When levels are not grouped, a single "level-all" anchor holds every object, so a
        // request on that anchor covers the whole tree.
        if (!groupByLevel)
        {
            var allModelIdsForLevelAnchor = resolvedData.Keys.ToList();
            _levelToObjectIds["level-all"] = allModelIdsForLevelAnchor;
        }

        foreach (var kvp in resolvedData)
        {
            var modelId = kvp.Key;
            var data = kvp.Value;
            var lkRaw = data.Level ?? "";
            var lvlKey = groupByLevel ? LevelIdFor(lkRaw) : "level-all";

            if (groupByLevel)
            {
                if (!_levelToObjectIds.TryGetValue(lvlKey, out var lvlData))
                {
                    lvlData = new List<int>();
                    _levelToObjectIds[lvlKey] = lvlData;
                }
                lvlData.Add(modelId);
            }

            // Objects with no group key fall into a fixed default group name. Spaces become dashes
            // in the id; for example, level "L1" and group "Outer Walls" give "grp-level-<hash of
            // L1>-Outer-Walls".
            var groupName = data.GroupKey ?? "Общая Геометрия";
            var groupKey = groupByLevel
                ? $"grp-{lvlKey}-{groupName.Replace(" ", "-")}"
                : $"grp-{groupName.Replace(" ", "-")}";
            if (!_groupToObjectIds.TryGetValue(groupKey, out var groupData))
            {
                groupData = new List<int>();
                _groupToObjectIds[groupKey] = groupData;
            }
            groupData.Add(modelId);

            // Map intermediate prefix levels for granular Set Visibility on nested folders
            var activeGroupIdForModelBuild = groupKey;
            // Each nested folder gets its own entry, so a request on an inner folder covers only
            // its objects. Component 0 is not appended; the walk starts at the second component.
            // For path ["A","B","C"] it adds groupKey-B, then groupKey-B-C, with each part
            // sanitized. At most nine components are appended.
            if (data.GroupPath.PathComponents != null && data.GroupPath.PathComponents.Length > 1)
            {
                var pathSoFar = groupKey;
                for (int j = 1; j < data.GroupPath.PathComponents.Length && j < 10; j++)
                {
                    var sanitizedComp = NavigatorTreeBuilder.SanitizeTreeNodeIdPart(data.GroupPath.PathComponents[j]);
                    pathSoFar = $"{pathSoFar}-{sanitizedComp}";
                    if (!_groupToObjectIds.TryGetValue(pathSoFar, out var compData))
                    {
                        compData = new List<int>();
                        _groupToObjectIds[pathSoFar] = compData;
                    }
                    compData.Add(modelId);
                    // After the loop this holds the deepest folder id, so the category node is
                    // keyed under the folder the object actually sits in.
                    activeGroupIdForModelBuild = pathSoFar;
                }
            }

            if (groupByCategory)
            {
                // A null category gives an empty suffix, for example "cat-grp-x-" with nothing
                // after the last dash.
                var catKey = $"cat-{activeGroupIdForModelBuild}-{(data.Category ?? string.Empty).Replace(" ", "-")}";
                if (!_categoryToObjectIds.TryGetValue(catKey, out var catData))
                {
                    catData = new List<int>();
                    _categoryToObjectIds[catKey] = catData;
                }
                catData.Add(modelId);
            }
        }

        return new
        {
            isAssemblyView,
            isDrawingView,
            treeData = treePayloadObj
        };
    }

    /// <summary>
    /// Returns the tree payload, an empty-tree payload when the selection is empty, or null on
    /// failure or when there is no data. Full trees are cached per view and settings key. Subtrees
    /// for the selection are never put in _treeCache; where possible they reuse the cached resolved
    /// snapshot.
    /// </summary>
    private object? BuildTreeFromModel(
        bool mergeLevels = true,
        bool skipModelLines = true,
        bool showOnlySelected = false,
        string? groupingTemplateId = null)
    {
        try
        {
            if (_handling?.Import == null) { _logger.Warn("Import is null, cannot build tree"); return null; }
            if (!_handling.Import.HasProject()) { _logger.Warn("Проект не открыт"); return null; }

            NavigatorGroupingConfig? groupingConfig = null;
            string? resolvedId = null;
            // Whether the drawing view is active selects the grouping template and is part of the
            // cache key.
            var drawingView = IsActiveDrawingView();

            try
            {
                var (tid, cfg) = ResolveActiveGroupingConfig(drawingView, groupingTemplateId);
                resolvedId = tid;
                groupingConfig = cfg;
            }
            catch (Exception ex)
            {
                // A config that fails to load leaves groupingConfig null. The defaults below then
                // group by level and not by category.
                _logger.Warn(ex, "Failed to load Grouping config, using defaults");
            }

            var groupByLevel = groupingConfig?.GroupByLevel ?? true;
            var groupByCategory = groupingConfig?.GroupByCategory ?? false;

            // Check cache (invalidates when view/settings/grouping template/config source changes)
            var viewKey = _handling.Import.GetActiveViewStateKey() ?? "";
            // With no resolved template id, the key falls back to the active cloud or local
            // template id, so switching templates still changes the key.
            var templateIdForKey = resolvedId ?? (IsCloudGroupingSource() ? GetActiveCloudTemplateId(drawingView) : NavigatorGroupingConfigLoader.GetActiveTemplateId(_config, drawingView, groupingTemplateId));
            var groupSource = _groupingTemplateSource ?? "local";
            // Any change to view state, merge or skip flags, grouping flags, source or template
            // gives a different key. Each key maps to its own tree.
            var cacheKey = $"{viewKey}|{mergeLevels}|{skipModelLines}|{groupByLevel}|{groupByCategory}|{groupSource}|{templateIdForKey}";

            HashSet<int>? selectedSet = null;
            if (showOnlySelected)
            {
                var selectedList = _handling.Import.GetSelectedObjects();
                if (selectedList == null || selectedList.Count == 0)
                {
                    // The maps are cleared so that later pin requests cannot act on nodes from a
                    // tree the page no longer shows.
                    _levelToObjectIds = new Dictionary<string, List<int>>();
                    _categoryToObjectIds = new Dictionary<string, List<int>>();
                    _groupToObjectIds = new Dictionary<string, List<int>>();
                    _logger.Info("showOnlySelected: no selection, returning empty tree");
                    return new
                    {
                        isAssemblyView = _handling?.Import?.LastIsAssemblyView ?? false,
                        isDrawingView = _handling?.Import?.LastIsDrawingView ?? false,
                        treeData = new object[] { }
                    };
                }
                selectedSet = new HashSet<int>(selectedList);
            }

            // A cache hit puts back the id maps, resolved snapshot and level metrics stored under
            // that key, so later lookups match the tree being returned.
            if (!showOnlySelected && _treeCache.TryGetValue(cacheKey, out var cached))
            {
                _logger.Debug($"Tree cache hit for view key: {viewKey}");
                _levelToObjectIds = cached.LevelToObjectIds;
                _categoryToObjectIds = cached.CategoryToObjectIds;
                _groupToObjectIds = cached.GroupToObjectIds;
                if (cached.ResolvedNavigatorData != null && cached.ResolvedNavigatorData.Count > 0)
                    _resolvedNavigatorByCacheKey[cacheKey] = new Dictionary<int, (string Name, string Level, double Z, string Category, bool IsPinned, bool Hidden, string GroupKey, (string GroupNamePath, string[] PathComponents) GroupPath)>(cached.ResolvedNavigatorData);
                if (_levelMetricsByCacheKey.TryGetValue(cacheKey, out var lmRestore))
                    _levelMetrics = lmRestore;
                return cached.TreePayload;
            }

            // If user requested subtree (showOnlySelected) and we have a cached resolved snapshot for this
            // cache key, build a filtered tree from memory without calling NavigatorData().
            if (showOnlySelected && selectedSet != null &&
                _resolvedNavigatorByCacheKey.TryGetValue(cacheKey, out var resolvedSnap) &&
                resolvedSnap.Count > 0)
            {
                // The level metrics stored with the snapshot are restored so they match the data
                // used for this subtree.
                if (_levelMetricsByCacheKey.TryGetValue(cacheKey, out var lmPartial))
                    _levelMetrics = lmPartial;

                _logger.Info("showOnlySelected: using in-memory resolved snapshot (skipping NavigatorData)");
                // Only objects that are selected and also in the snapshot remain; selected ids
                // with no navigator entry are dropped.
                var partial = resolvedSnap
                    .Where(kv => selectedSet.Contains(kv.Key))
                    .ToDictionary(kv => kv.Key, kv => kv.Value);
                if (partial.Count == 0)
                {
                    _levelToObjectIds = new Dictionary<string, List<int>>();
                    _categoryToObjectIds = new Dictionary<string, List<int>>();
                    _groupToObjectIds = new Dictionary<string, List<int>>();
                    _logger.Info("showOnlySelected: no selected objects appear in cached navigator data");
                    return new
                    {
                        isAssemblyView = _handling?.Import?.LastIsAssemblyView ?? false,
                        isDrawingView = _handling?.Import?.LastIsDrawingView ?? false,
                        treeData = new object[] { }
                    };
                }
                return BuildTreePayloadFromResolvedData(partial, groupingConfig!, groupByLevel, groupByCategory);
            }

            // Clear object cache before new build
            _modelObjectCache!.Clear();

            var logMessage = $"Calling NavigatorData with mergeLevels={mergeLevels}, skipModelLines={skipModelLines}...";
            _logger.Info(logMessage);

            var data = _handling.Import.NavigatorData("", mergeLevels, skipModelLines, groupingConfig, _modelObjectCache!);
            // Metrics are read from the raw keys and stored under the cache key before the empty
            // check, so they are recorded even when no objects come back.
            _levelMetrics = ReadLevelMetrics(data?.Keys);
            _levelMetricsByCacheKey[cacheKey] = _levelMetrics;

            if (data == null || data.Count == 0) { _logger.Warn("No objects found in the model"); return null; }

            // Reuse one ResolveNavigatorGrouping walk per full-graph snapshot (cached + forwarded into TransformNavigatorData).
            var resolvedData = _handling.ResolveNavigatorGrouping(data, groupingConfig);
            _resolvedNavigatorByCacheKey[cacheKey] = new Dictionary<int, (string Name, string Level, double Z, string Category, bool IsPinned, bool Hidden, string GroupKey, (string GroupNamePath, string[] PathComponents) GroupPath)>(resolvedData);

            // A tree filtered to the selection depends on the current selection, which is not part
            // of the key, so it is not stored in _treeCache.
            bool cacheableSnapshot = !(showOnlySelected && selectedSet != null);
            if (showOnlySelected && selectedSet != null)
            {
                resolvedData = resolvedData
                    .Where(kv => selectedSet.Contains(kv.Key))
                    .ToDictionary(kv => kv.Key, kv => kv.Value);
                if (resolvedData.Count == 0)
                {
                    _levelToObjectIds = new Dictionary<string, List<int>>();
                    _categoryToObjectIds = new Dictionary<string, List<int>>();
                    _groupToObjectIds = new Dictionary<string, List<int>>();
                    _logger.Info("showOnlySelected: no selected objects appear in navigator data");
                    return new
                    {
                        isAssemblyView = _handling?.Import?.LastIsAssemblyView ?? false,
                        isDrawingView = _handling?.Import?.LastIsDrawingView ?? false,
                        treeData = new object[] { }
                    };
                }
            }

            var payload = BuildTreePayloadFromResolvedData(resolvedData, groupingConfig!, groupByLevel, groupByCategory);

            if (cacheableSnapshot)
            {
                // The cache entry stores a separate copy of the resolved snapshot, apart from the
                // one in _resolvedNavigatorByCacheKey.
                var resolvedForTreeCache = _resolvedNavigatorByCacheKey.TryGetValue(cacheKey, out var rslCopy) && rslCopy != null
                    ? new Dictionary<int, (string Name, string Level, double Z, string Category, bool IsPinned, bool Hidden, string GroupKey, (string GroupNamePath, string[] PathComponents) GroupPath)>(rslCopy)
                    : null;
                var cacheData = new CachedTreeData
                {
                    TreePayload = payload,
                    LevelToObjectIds = _levelToObjectIds,
                    CategoryToObjectIds = _categoryToObjectIds,
                    GroupToObjectIds = _groupToObjectIds,
                    ResolvedNavigatorData = resolvedForTreeCache
                };
                _treeCache[cacheKey] = cacheData;
                // Eviction goes by insertion order. When the queue grows past MaxCacheEntries, the
                // oldest key is removed from the tree cache, the snapshots and the metrics
                // together.
                _cacheKeyOrder.Enqueue(cacheKey);
                while (_cacheKeyOrder.Count > MaxCacheEntries)
                {
                    var oldest = _cacheKeyOrder.Dequeue();
                    _treeCache.Remove(oldest);
                    _resolvedNavigatorByCacheKey.Remove(oldest);
                    _levelMetricsByCacheKey.Remove(oldest);
                }
            }

            return payload;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error building tree from model");
            return null;
        }
    }

    /// <summary>
    /// Wraps the payload as {messageType, messageData} and posts it as JSON. A null payload is sent
    /// as an empty object. Nothing is sent before WebView2 is ready, and send errors are logged
    /// rather than thrown.
    /// </summary>
    private void SendMessageToWebView(string messageType, object? messageData)
    {
        try
        {
            if (ActiveCoreWebView2 == null)
            {
                _logger.Warn("WebView2 is not ready, cannot send message");
                return;
            }

            var message = new JObject
            {
                ["messageType"] = messageType,
                ["messageData"] = JToken.FromObject(messageData ?? new { })
            };
            ActiveCoreWebView2.PostWebMessageAsJson(message.ToString());
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error sending message to WebView2");
        }
    }

    private void NavigatorWeb_FormClosing(object sender, FormClosingEventArgs e)
    {
        // When the user closes the window and HideWindowOnCloseKeepWebView is set, the window is
        // only hidden. Subscriptions then stay in place, and ResumeUiAfterShow picks them up again
        // on the next show.
        bool hideOnly = HideWindowOnCloseKeepWebView && e.CloseReason == CloseReason.UserClosing;

        if (!hideOnly)
        {
            // Window really closes (not just hidden) — release subscriptions
            StopSelectionMonitoring();
            StopVisibilityMonitoring();
            // A handler field is cleared only after a successful unsubscribe. The Ensure methods
            // then attach a new handler on the next show.
            if (_setPinnedResponseHandler != null)
            {
                if (_handling?.Broker != null)
                {
                    _handling.Broker.Unsubscribe("renga/response/navigator/setPinned", _setPinnedResponseHandler);
                    _setPinnedResponseHandler = null;
                }
            }
            if (_setVisibilityResponseHandler != null)
            {
                if (_handling?.Broker != null)
                {
                    _handling.Broker.Unsubscribe("renga/response/navigator/setVisibility", _setVisibilityResponseHandler);
                    _setVisibilityResponseHandler = null;
                }
            }
        }
        // The base close handling runs in both the hide and the real-close cases.
        WebForm_FormClosing(sender, e);
    }

    private void NavigatorWeb_Shown(object? sender, EventArgs e)
    {
        // Subscribing on show means pin and visibility responses reach the page from the first
        // request onward.
        EnsureSetPinnedResponseSubscription();
        EnsureSetVisibilityResponseSubscription();
    }

    private void NavigatorWeb_VisibleChanged(object? sender, EventArgs e)
    {
        // Hiding the window does not stop monitoring; only becoming visible starts the resume.
        if (!Visible || IsDisposed) return;

        // Do not resume monitoring before the page has been loaded.
        if (!_pageLoadedHandled) return;

        ResumeUiAfterShow();
    }

    /// <summary>
    /// Does nothing if a handler already exists or there is no broker. The message handler may run
    /// on another thread, so the WebView call is posted through synchronizationContext. The
    /// disposed check is repeated because the form can close before the post runs.
    /// </summary>
    private void EnsureSetPinnedResponseSubscription()
    {
        if (_setPinnedResponseHandler != null || _handling?.Broker == null) return;
        _setPinnedResponseHandler = msg =>
        {
            try
            {
                if (IsDisposed || ActiveCoreWebView2 == null) return;
                var json = JObject.Parse(msg.Payload ?? "{}");
                // A missing message becomes empty text and a missing severity becomes "info".
                // Severity is passed to the page as the Status messageType.
                var text = json["message"]?.Value<string>() ?? "";
                var severity = json["severity"]?.Value<string>() ?? "info";
                synchronizationContext?.Post(_ =>
                {
                    if (IsDisposed || ActiveCoreWebView2 == null) return;
                    SendMessageToWebView("Status", new { message = text, messageType = severity });
                }, null);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "setPinned response handler");
            }
        };
        _handling.Broker.Subscribe("renga/response/navigator/setPinned", _setPinnedResponseHandler);
    }

    /// <summary>
    /// Ensures the response subscription before publishing so the reply is not missed. The call
    /// returns once the request is published; the outcome reaches the page later as a Status
    /// message. Null id lists are sent as empty arrays.
    /// </summary>
    private void RunSetObjectsVisibilityAsync(List<int> visibleIds, List<int> hiddenIds, string statusMessage)
    {
        EnsureSetVisibilityResponseSubscription();

        var requestData = new JObject
        {
            ["visibleIds"] = JToken.FromObject(visibleIds ?? new List<int>()),
            ["hiddenIds"] = JToken.FromObject(hiddenIds ?? new List<int>()),
            ["statusMessage"] = statusMessage ?? "Visibility updated"
        };
        _handling.Broker?.Publish(
            new Message("renga/request/navigator/setVisibility", requestData.ToString()));
    }

    /// <summary>
    /// Mirrors EnsureSetPinnedResponseSubscription for the setVisibility response topic, with the
    /// same once-only guard and the same relay to the page.
    /// </summary>
    private void EnsureSetVisibilityResponseSubscription()
    {
        if (_setVisibilityResponseHandler != null || _handling?.Broker == null) return;
        _setVisibilityResponseHandler = msg =>
        {
            try
            {
                if (IsDisposed || ActiveCoreWebView2 == null) return;
                var json = JObject.Parse(msg.Payload ?? "{}");
                var text = json["message"]?.Value<string>() ?? "";
                var severity = json["severity"]?.Value<string>() ?? "info";
                synchronizationContext?.Post(_ =>
                {
                    if (IsDisposed || ActiveCoreWebView2 == null) return;
                    SendMessageToWebView("Status", new { message = text, messageType = severity });
                }, null);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "setVisibility response handler");
            }
        };
        _handling.Broker.Subscribe("renga/response/navigator/setVisibility", _setVisibilityResponseHandler);
    }

    // Selection monitoring
    private void InitializeSelectionMonitoring()
    {
        try
        {
            if (_handling?.Import == null)
            {
                _logger.Warn("Cannot start selection monitoring - Import is null");
                return;
            }

            // Guard against double subscription
            StopSelectionMonitoring();

            _selectionSubscription = _handling.Import.SubscribeModelSelectionChanged(OnRengaSelectionChanged);
            // This flag, together with the subscription, is what ResumeUiAfterShow checks to
            // decide whether to subscribe again.
            _selectionMonitoringInitialized = true;

            _logger.Info("Selection monitoring started - Navigator will update automatically on Renga selection");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to start selection monitoring");
        }
    }

    private void StopSelectionMonitoring()
    {
        try
        {
            // Returns early when nothing is active, so calling it repeatedly from close and
            // suspend paths is harmless.
            if (!_selectionMonitoringInitialized && _selectionSubscription == null)
                return;

            _selectionSubscription?.Dispose();
            _selectionSubscription = null;
            _selectionMonitoringInitialized = false;

            _logger.Info("Selection monitoring stopped");
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "Failed to stop selection monitoring");
        }
    }

    /// <summary>Call on main thread before CloseProject to release Renga COM subscriptions.</summary>
    internal void SuspendForProjectClose()
    {
        StopSelectionMonitoring();
        StopVisibilityMonitoring();
    }

    /// <summary>Call on main thread after OpenProject when window is already visible (no VisibleChanged).</summary>
    internal void ResumeMonitoringAfterProjectOpen() => ResumeUiAfterShow();

    /// <summary>
    /// Restarts only the subscriptions that are missing, then syncs the current selection, because
    /// selection changes made while monitoring was stopped were not received. It returns early if
    /// the form is disposed or there is no Import.
    /// </summary>
    private void ResumeUiAfterShow()
    {
        try
        {
            if (IsDisposed || _handling?.Import == null) return;

            if (!_selectionMonitoringInitialized)
                InitializeSelectionMonitoring();
            if (_visibilitySubscription == null)
                InitializeVisibilityMonitoring();

            EnsureSetPinnedResponseSubscription();
            EnsureSetVisibilityResponseSubscription();

            SyncCurrentRengaSelection();

            _logger.Info("Navigator monitoring resumed after show");
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "Failed to resume Navigator monitoring after show");
        }
    }

    private void InitializeVisibilityMonitoring()
    {
        try
        {
            if (_handling?.Import == null)
            {
                _logger.Warn("[NAV-VIS] Cannot start visibility monitoring - Import is null");
                return;
            }

            // Stopping first also removes the view-changed handler when a broker is present, so
            // the registration below can attach it again.
            StopVisibilityMonitoring();

            // In-process COM IModelView subscription (mirror of the selection monitoring).
            _visibilitySubscription = _handling.Import.SubscribeModelViewVisibilityChanged(
                OnRengaVisibilityChanged,
                projectClosedCallback: null,
                resubscribeCallback: null);

            // Refresh the COM hook whenever the active model view changes.
            if (_viewChangedForVisibilityHandler == null && _handling.Broker != null)
            {
                _viewChangedForVisibilityHandler = _ =>
                {
                    try
                    {
                        if (IsDisposed) return;
                        _logger.Debug("[NAV-VIS] Active view changed — refreshing COM hook (was viewId={0}, attached={1})", _visibilitySubscription?.ViewId ?? -1, _visibilitySubscription?.IsHookAttached ?? false);
                        _visibilitySubscription?.Refresh();
                        _logger.Debug("[NAV-VIS] After view-changed refresh: viewId={0}, attached={1}", _visibilitySubscription?.ViewId ?? -1, _visibilitySubscription?.IsHookAttached ?? false);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn(ex, "[NAV-VIS] Visibility monitoring view-changed refresh failed");
                    }
                };
                _handling.Broker.Subscribe("renga/event/view/changed", _viewChangedForVisibilityHandler);
            }

            _logger.Info("[NAV-VIS] Visibility monitoring started (hookAttached={0}, viewId={1})", _visibilitySubscription?.IsHookAttached ?? false, _visibilitySubscription?.ViewId ?? -1);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[NAV-VIS] Failed to start visibility monitoring");
        }
    }

    private void StopVisibilityMonitoring()
    {
        try
        {
            // The view-changed handler is removed before the subscription is disposed, so a late
            // view event cannot refresh a disposed hook.
            if (_viewChangedForVisibilityHandler != null)
            {
                if (_handling?.Broker != null)
                {
                    _handling.Broker.Unsubscribe("renga/event/view/changed", _viewChangedForVisibilityHandler);
                    _viewChangedForVisibilityHandler = null;
                }
            }
            if (_visibilitySubscription != null)
            {
                _visibilitySubscription.Dispose();
                _visibilitySubscription = null;
            }
            _logger.Debug("[NAV-VIS] Visibility monitoring stopped");
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "Failed to stop visibility monitoring");
        }
    }
}
