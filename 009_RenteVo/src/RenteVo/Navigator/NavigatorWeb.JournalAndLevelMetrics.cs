/*
 * Keeps the Navigator's cached tree data and per-object level metrics in step with model changes,
 * and pushes small incremental messages to the WebView instead of a full tree rebuild. Visibility
 * events patch the Hidden flag in the resolved dictionaries and forward the ids. Journal deltas
 * remove ids from every cache, then re-read, regroup and merge the added ids and send a partial
 * tree built from just those ids. Edits that keep the same ids either refresh level metrics or are
 * routed through the delta path as a remove plus re-add. Level metrics (level offset and local Z)
 * are read from the live model, cached per grouping cache key in _levelMetricsByCacheKey, exposed
 * through _levelMetrics, stamped onto leaf nodes of cached payloads and folded into selection
 * totals. Calls that arrive off the UI thread re-post themselves with BeginInvoke before touching
 * these shared dictionaries.
 */
using Velveren.Common;
using Velveren.Import.Renga;
using RenteVo.Modules.ResetZ;
using Renga;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using R = Renga;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices.ComTypes;

namespace RenteVo.Navigator
{
    public partial class NavigatorWeb : WebForm
    {
        /// <summary>
        /// Handles a visibility event from the model. Null arrays are normalised and an empty
        /// payload is ignored. On the UI thread the cached Hidden flags are patched first, and the
        /// ids are then forwarded to the WebView when it is ready. Exceptions are logged as
        /// warnings and not rethrown.
        /// </summary>
        private void OnRengaVisibilityChanged(int[] showedIds, int[] hiddenIds)
        {
            try
            {
                // After this, the Length checks, the re-posted closure and the message payload can
                // all rely on non-null arrays.
                showedIds = showedIds ?? Array.Empty<int>();
                hiddenIds = hiddenIds ?? Array.Empty<int>();
                if (showedIds.Length == 0 && hiddenIds.Length == 0)
                {
                    _logger.Trace("[NAV-VIS] OnRengaVisibilityChanged: empty payload, skip");
                    return;
                }

                _logger.Debug("[NAV-VIS] OnRengaVisibilityChanged showed={0} hidden={1}", showedIds.Length, hiddenIds.Length);

                // When the call is off the UI thread, it re-posts itself with the normalised
                // arrays. The debug line above is therefore written again when the posted call
                // runs.
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() => OnRengaVisibilityChanged(showedIds, hiddenIds)));
                    return;
                }

                // The cache is patched before the readiness check, so a later render from the
                // cache shows the new visibility even when the message below cannot be delivered.
                PatchTreeCacheVisibility(showedIds, hiddenIds);

                // If the WebView is not ready, only the cache change survives. The UI picks it up
                // the next time the tree is rendered from the cache.
                if (IsDisposed || !IsHandleCreated || ActiveCoreWebView2 == null)
                {
                    _logger.Warn("[NAV-VIS] WebView not ready — cache patched only (disposed={0}, handle={1}, webView={2})",
                        IsDisposed, IsHandleCreated, ActiveCoreWebView2 != null);
                    return;
                }

                SendMessageToWebView("RengaVisibilityChanged", new
                {
                    showedIds,
                    hiddenIds
                });
                _logger.Debug("[NAV-VIS] Sent RengaVisibilityChanged to WebView showed={0} hidden={1}", showedIds.Length, hiddenIds.Length);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "[NAV-VIS] OnRengaVisibilityChanged failed");
            }
        }

        /// <summary>
        /// Applies the Hidden patch to the resolved dictionaries held by tree cache entries and to
        /// those in the per-key map. If both places share a dictionary, the second pass changes
        /// nothing, because each patch sets Hidden to a fixed value.
        /// </summary>
        private void PatchTreeCacheVisibility(IReadOnlyList<int> showedIds, IReadOnlyList<int> hiddenIds)
        {
            if ((showedIds == null || showedIds.Count == 0) &&
                (hiddenIds == null || hiddenIds.Count == 0))
            {
                return;
            }

            foreach (var entry in _treeCache.Values)
            {
                PatchResolvedNavigatorVisibility(entry.ResolvedNavigatorData, showedIds, hiddenIds);
            }

            // Iterates over a snapshot of the keys. TryGetValue skips any key that is no longer
            // present.
            foreach (var cacheKey in _resolvedNavigatorByCacheKey.Keys.ToList())
            {
                if (_resolvedNavigatorByCacheKey.TryGetValue(cacheKey, out var data))
                {
                    PatchResolvedNavigatorVisibility(data, showedIds, hiddenIds);
                }
            }
        }

        /// <summary>
        /// Value tuples are immutable, so each hit is replaced by a whole new tuple with only
        /// Hidden changed. Ids that are not in the dictionary are ignored.
        /// </summary>
        private static void PatchResolvedNavigatorVisibility(
            Dictionary<int, (string Name, string Level, double Z, string Category, bool IsPinned, bool Hidden, string GroupKey, (string GroupNamePath, string[] PathComponents) GroupPath)> resolved,
            IReadOnlyList<int> showedIds,
            IReadOnlyList<int> hiddenIds)
        {
            // A null or empty dictionary is left untouched.
            if (resolved == null || resolved.Count == 0)
            {
                return;
            }

            // Shown ids are applied before hidden ids, so an id in both lists ends with Hidden =
            // true. For example, id 7 in both lists is first set to false and then to true.
            if (showedIds != null)
            {
                foreach (var id in showedIds)
                {
                    if (resolved.TryGetValue(id, out var item))
                    {
                        resolved[id] = (item.Name, item.Level, item.Z, item.Category, item.IsPinned, false, item.GroupKey, item.GroupPath);
                    }
                }
            }

            if (hiddenIds != null)
            {
                foreach (var id in hiddenIds)
                {
                    if (resolved.TryGetValue(id, out var item))
                    {
                        resolved[id] = (item.Name, item.Level, item.Z, item.Category, item.IsPinned, true, item.GroupKey, item.GroupPath);
                    }
                }
            }
        }

        /// <summary>
        /// Applies a journal delta to the caches and the WebView. Removals run before additions, so
        /// an id in both lists is dropped and then re-read and re-added. ApplyJournalEdits uses
        /// exactly this to move an id to a new branch. Per-phase timings are collected only for the
        /// debug log.
        /// </summary>
        internal void ApplyJournalDelta(IReadOnlyList<int> addedIds, IReadOnlyList<int> removedIds)
        {
            // Stopwatches exist only when debug logging is on. Otherwise they are null and the ?.
            // chains below record 0 ms.
            var sw = _logger.IsDebugEnabled ? System.Diagnostics.Stopwatch.StartNew() : null;
            long removeMs = 0, dataMs = 0, groupMs = 0, payloadMs = 0, webMs = 0;
            try
            {
                addedIds = addedIds ?? Array.Empty<int>();
                removedIds = removedIds ?? Array.Empty<int>();
                if (addedIds.Count == 0 && removedIds.Count == 0)
                {
                    return;
                }

                _logger.Debug("[NAV-JOURNAL] ApplyJournalDelta added={0} removed={1}", addedIds.Count, removedIds.Count);

                // An unready WebView does not stop the update. The caches are still changed, and
                // each send below is guarded separately by the ActiveCoreWebView2 check.
                if (IsDisposed || !IsHandleCreated || ActiveCoreWebView2 == null)
                {
                    _logger.Debug("[NAV-JOURNAL] WebView not ready — cache only");
                }

                if (InvokeRequired)
                {
                    // WebView2.PostWebMessageAsString is main-thread only and we mutate the
                    // resolved-data dict; do it all on the form's UI thread.
                    BeginInvoke(new Action(() => ApplyJournalDelta(addedIds, removedIds)));
                    return;
                }

                // The grouping context is resolved once, so the removal invalidation and the
                // addition merge both target the same cache key.
                var groupingContext = TryGetCurrentGroupingContext();
                var cacheKey = groupingContext.CacheKey;

                if (removedIds.Count > 0)
                {
                    var sw2 = _logger.IsDebugEnabled ? System.Diagnostics.Stopwatch.StartNew() : null;
                    // Removal clears the resolved caches, the level/category/group id maps and the
                    // model object cache. It then invalidates the tree cache entry for the current
                    // key, so the next full render rebuilds it.
                    RemoveIdsFromResolvedCaches(removedIds);
                    RemoveIdsFromMappingDicts(removedIds);
                    foreach (var id in removedIds)
                    {
                        // Dropping the cached model object makes any later read for this id go
                        // back to the model instead of reusing the removed object.
                        _modelObjectCache.Remove(id);
                    }
                    InvalidateTreeCacheEntry(cacheKey);
                    sw2?.Stop();
                    removeMs = sw2?.ElapsedMilliseconds ?? 0;

                    if (ActiveCoreWebView2 != null)
                    {
                        var sw3 = _logger.IsDebugEnabled ? System.Diagnostics.Stopwatch.StartNew() : null;
                        SendMessageToWebView("TreeObjectsRemoved", new { removedIds = removedIds.ToList() });
                        sw3?.Stop();
                        webMs += sw3?.ElapsedMilliseconds ?? 0;
                    }
                }

                if (addedIds.Count > 0)
                {
                    var sw4 = _logger.IsDebugEnabled ? System.Diagnostics.Stopwatch.StartNew() : null;
                    // Reads navigator data for the added ids, hidden ones included, with the
                    // current grouping config. It shares the model object cache so objects fetched
                    // here can be reused by the metric read below.
                    var addedData = _handling.Import.NavigatorDataForIds(addedIds, includeHidden: true, includeDisplayProperties: true, config: groupingContext.Config, modelObjectCache: _modelObjectCache);
                    sw4?.Stop();
                    dataMs = sw4?.ElapsedMilliseconds ?? 0;

                    // With no data, the method returns early. The tree entry is not invalidated
                    // for the additions, no TreeObjectsAdded message is sent, and the timing line
                    // below is skipped.
                    if (addedData == null || addedData.Count == 0)
                    {
                        _logger.Debug("[NAV-JOURNAL] NavigatorDataForIds returned empty for {0} id(s): [{1}]",
                            addedIds.Count, string.Join(", ", addedIds));
                        return;
                    }

                    var sw5 = _logger.IsDebugEnabled ? System.Diagnostics.Stopwatch.StartNew() : null;
                    // Groups only the added objects. The result is merged into this key's resolved
                    // cache, their level metrics are read into this key's metric cache, and their
                    // ids are appended to the level/category/group maps.
                    var addedResolved = _handling.ResolveNavigatorGrouping(addedData, groupingContext.Config);
                    MergeIntoResolvedCaches(cacheKey, addedResolved);
                    MergeLevelMetrics(cacheKey, addedResolved.Keys);
                    AppendIdsToMappingDicts(addedResolved, groupingContext.GroupByLevel, groupingContext.GroupByCategory);
                    sw5?.Stop();
                    groupMs = sw5?.ElapsedMilliseconds ?? 0;

                    InvalidateTreeCacheEntry(cacheKey);

                    var sw6 = _logger.IsDebugEnabled ? System.Diagnostics.Stopwatch.StartNew() : null;
                    // The payload is built from the added subset only. Saving and restoring the
                    // three map fields throws away anything the build assigns to them, so the
                    // fields keep the full maps updated above. Restoring references does not undo
                    // changes made inside the same map objects.
                    var saveLevel = _levelToObjectIds;
                    var saveCategory = _categoryToObjectIds;
                    var saveGroup = _groupToObjectIds;
                    object treePayload = BuildTreePayloadFromResolvedData(addedResolved, groupingContext.Config, groupingContext.GroupByLevel, groupingContext.GroupByCategory);
                    _levelToObjectIds = saveLevel;
                    _categoryToObjectIds = saveCategory;
                    _groupToObjectIds = saveGroup;
                    sw6?.Stop();
                    payloadMs = sw6?.ElapsedMilliseconds ?? 0;

                    if (ActiveCoreWebView2 != null)
                    {
                        var sw7 = _logger.IsDebugEnabled ? System.Diagnostics.Stopwatch.StartNew() : null;
                        // The payload is read dynamically for its treeData. If the payload or its
                        // treeData is null, an empty array is sent as the tree. affectedIds
                        // carries the requested ids, not only those that returned data.
                        SendMessageToWebView("TreeObjectsAdded", new { tree = (object)((dynamic)treePayload)?.treeData ?? Array.Empty<object>(), affectedIds = addedIds.ToList() });
                        sw7?.Stop();
                        webMs += sw7?.ElapsedMilliseconds ?? 0;
                    }
                }

                // One timing line per applied delta. It is not written when the method returned
                // early because the added data was empty.
                if (sw != null)
                {
                    sw.Stop();
                    _logger.Debug("[NAV-JOURNAL-TIMING] ApplyJournalDelta ms={0} removeMs={1} dataMs={2} groupMs={3} payloadMs={4} webMs={5} added={6} removed={7}",
                        sw.ElapsedMilliseconds, removeMs, dataMs, groupMs, payloadMs, webMs,
                        addedIds.Count, removedIds.Count);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "[NAV-JOURNAL] ApplyJournalDelta failed");
            }
        }

        /// <summary>
        /// Updates the tree after geometry/parameter edits that keep the same ids. An id
        /// is re-grouped only when its grouping keys actually changed — a plain geometry
        /// edit leaves them untouched and only refreshes level metrics, while a level/category
        /// change moves the id to its new branch.
        /// </summary>
        internal void ApplyJournalEdits(IReadOnlyList<int> editedIds)
        {
            // Null or empty edit lists are ignored.
            if (editedIds == null || editedIds.Count == 0)
            {
                return;
            }

            if (InvokeRequired)
            {
                // A List<int> is passed through as is. Any other list is materialised with ToList
                // before the call is posted to the UI thread.
                var copy = editedIds as List<int> ?? editedIds.ToList();
                BeginInvoke(new Action(() => ApplyJournalEdits(copy)));
                return;
            }

            try
            {
                var groupingContext = TryGetCurrentGroupingContext();
                var cacheKey = groupingContext.CacheKey;
                // Without a resolved cache for the current key there is nothing to compare
                // placements against, so the edits are dropped.
                if (!_resolvedNavigatorByCacheKey.TryGetValue(cacheKey, out var cachedResolved) ||
                    cachedResolved == null ||
                    cachedResolved.Count == 0)
                {
                    _logger.Debug("[NAV-JOURNAL] regroup skip: tree cache empty, edited={0}", editedIds.Count);
                    return;
                }

                // Only pieces already in the tree can change branch.
                var inTree = new List<int>();
                foreach (var id in editedIds)
                {
                    // Non-positive ids and ids missing from this key's resolved cache are filtered
                    // out.
                    if (id > 0 && cachedResolved.ContainsKey(id))
                    {
                        inTree.Add(id);
                    }
                }
                if (inTree.Count == 0)
                {
                    _logger.Debug("[NAV-JOURNAL] regroup skip: none of {0} ids are in the tree", editedIds.Count);
                    return;
                }

                // Re-reads and regroups only the in-tree ids, with the same config the cache was
                // built with, so old and new placements can be compared.
                var fresh = _handling.Import.NavigatorDataForIds(inTree, includeHidden: true, includeDisplayProperties: true,
                    config: groupingContext.Config, modelObjectCache: _modelObjectCache);
                if (fresh == null || fresh.Count == 0)
                {
                    return;
                }

                var resolved = _handling.ResolveNavigatorGrouping(fresh, groupingContext.Config);
                var regrouped = new List<int>();
                foreach (var id in inTree)
                {
                    // An id counts as regrouped only when it has both an old and a new entry whose
                    // placement differs. Ids missing from the new result stay in the
                    // metric-refresh set.
                    if (cachedResolved.TryGetValue(id, out var current) &&
                        resolved.TryGetValue(id, out var next) &&
                        !SameTreePlacement(current, next, groupingContext.GroupByLevel, groupingContext.GroupByCategory))
                    {
                        regrouped.Add(id);
                    }
                }

                if (regrouped.Count == 0)
                {
                    _logger.Debug("[NAV-JOURNAL] regroup unchanged inTree={0}", inTree.Count);
                    // No placement changed, so only the level metrics of all in-tree ids are
                    // re-read and published.
                    PublishLevelMetricChanges(cacheKey, inTree);
                    return;
                }

                // Example with GroupByLevel on: edits to ids 5, 6 and 7 where only 6 changed
                // level. Ids 5 and 7 get a metric refresh, and 6 is passed as both removed and
                // added to ApplyJournalDelta.
                _logger.Debug("[NAV-JOURNAL] regroup count={0}", regrouped.Count);
                // Ids that kept their placement may still have changed geometry.
                PublishLevelMetricChanges(cacheKey, inTree.Except(regrouped).ToList());
                // Remove from the old branches and re-add into the new ones.
                ApplyJournalDelta(regrouped, regrouped);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "[NAV-JOURNAL] ApplyJournalEdits failed");
            }
        }

        /// <summary>
        /// Level is compared only when grouping by level, and category only when grouping by
        /// category. The group path components are always compared. Null strings count as empty,
        /// and comparisons are ordinal.
        /// </summary>
        private static bool SameTreePlacement(
            (string Name, string Level, double Z, string Category, bool IsPinned, bool Hidden, string GroupKey, (string GroupNamePath, string[] PathComponents) GroupPath) current,
            (string Name, string Level, double Z, string Category, bool IsPinned, bool Hidden, string GroupKey, (string GroupNamePath, string[] PathComponents) GroupPath) next,
            bool groupByLevel, bool groupByCategory)
        {
            if (groupByLevel && !string.Equals(current.Level ?? "", next.Level ?? "", StringComparison.Ordinal))
            {
                return false;
            }
            if (groupByCategory && !string.Equals(current.Category ?? "", next.Category ?? "", StringComparison.Ordinal))
            {
                return false;
            }
            return GroupPathEquals(current.GroupPath.PathComponents, next.GroupPath.PathComponents);
        }

        /// <summary>
        /// A null array counts as length 0, so null and an empty array are equal. Otherwise the
        /// arrays must match element by element, with null elements treated as "".
        /// </summary>
        private static bool GroupPathEquals(string[] current, string[] next)
        {
            var currentCount = current?.Length ?? 0;
            var nextCount = next?.Length ?? 0;
            if (currentCount != nextCount)
            {
                return false;
            }
            for (var i = 0; i < currentCount; i++)
            {
                if (!string.Equals(current[i] ?? "", next[i] ?? "", StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the grouping config, the two grouping flags and the cache key that indexes the
        /// resolved, tree and metric caches. A failure to load the config is logged, and the
        /// defaults below are used instead.
        /// </summary>
        private (NavigatorGroupingConfig Config, bool GroupByLevel, bool GroupByCategory, string CacheKey) TryGetCurrentGroupingContext()
        {
            NavigatorGroupingConfig config = null;
            string activeTemplateId = null;
            var isDrawingView = IsActiveDrawingView();
            try
            {
                (activeTemplateId, config) = ResolveActiveGroupingConfig(isDrawingView);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "[NAV-JOURNAL] Failed to load grouping config");
            }

            // Without a config, objects are grouped by level and not by category.
            var groupByLevel = config?.GroupByLevel ?? true;
            var groupByCategory = config?.GroupByCategory ?? false;
            var activeViewStateKey = _handling?.Import?.GetActiveViewStateKey() ?? string.Empty;
            // A template id from the config lookup wins. Otherwise it comes from the cloud or
            // local source, whichever is active, and the key gets an empty segment if that is also
            // null.
            var cloudTemplateId = activeTemplateId ??
                (IsCloudGroupingSource()
                    ? GetActiveCloudTemplateId(isDrawingView)
                    : NavigatorGroupingConfigLoader.GetActiveTemplateId(_config, isDrawingView, null));
            var source = _groupingTemplateSource ?? "local";
            // Example: view key "v1", level on, category off, no source and no template give
            // "v1|True|True|True|False|local|".
            var cacheKey = $"{activeViewStateKey}|{true}|{true}|{groupByLevel}|{groupByCategory}|{source}|{cloudTemplateId}";
            return (config, groupByLevel, groupByCategory, cacheKey);
        }

        /// <summary>
        /// Folds the selection's Navigator level metrics into a two-part total, preferring the
        /// cached metrics. <c>mixed</c> means the objects have differing values; a null value
        /// means no value could be read for the selection.
        /// </summary>
        private object AggregateSelectionLevelMetrics(IReadOnlyList<int> ids)
        {
            // Returns null for an empty selection, not a payload of null values.
            if (ids == null || ids.Count == 0)
            {
                return null;
            }

            // One fold each for level offset and local Z. The seen set skips duplicate ids, and
            // ids at or below zero are ignored.
            var level = new SelectionMetricFold();
            var localZ = new SelectionMetricFold();
            var seen = new HashSet<int>();
            IModelObjectCollection objects = null;
            Dictionary<int, double> globalZCache = null;
            var modelUnavailable = false;
            var unresolved = false;
            foreach (var id in ids)
            {
                if (id <= 0 || !seen.Add(id))
                {
                    continue;
                }
                // Once both folds are mixed, no further id can change the result, so the loop
                // stops early.
                if (level.Mixed && localZ.Mixed)
                {
                    break;
                }

                LevelMetrics metrics;
                // Cached metrics are folded in without touching the model.
                if (_levelMetrics != null && _levelMetrics.TryGetValue(id, out metrics))
                {
                    if (!level.Mixed)
                    {
                        NoteSelectionMetric(ref level, metrics.LevelOffsetMm);
                    }
                    if (!localZ.Mixed)
                    {
                        NoteSelectionMetric(ref localZ, metrics.LocalZMm);
                    }
                    continue;
                }

                // Not cached: read directly from the model and remember the result.
                if (modelUnavailable || !TrySelectionModelObjects(ref objects))
                {
                    modelUnavailable = true;
                    unresolved = true;
                    continue;
                }

                IModelObject modelObject = null;
                // The shared model object cache is preferred. A failed GetById skips the id
                // without affecting either fold.
                if (_modelObjectCache != null && _modelObjectCache.TryGetValue(id, out var cached) && cached is IModelObject cachedObject)
                {
                    modelObject = cachedObject;
                }
                else
                {
                    try { modelObject = objects.GetById(id); }
                    catch { modelObject = null; }
                }
                if (modelObject == null)
                {
                    continue;
                }

                // Only metrics whose fold is not yet mixed are read, which saves model reads once
                // one side already disagrees.
                var wantLevel = !level.Mixed;
                var wantLocalZ = !localZ.Mixed;
                double? levelOffset = null;
                double? zValue = null;
                if (wantLevel)
                {
                    levelOffset = LevelMetricsService.ReadVerticalOffset(modelObject);
                }
                if (wantLocalZ)
                {
                    // The global-Z cache is created on first use and shared by all ids in this
                    // selection.
                    globalZCache ??= new Dictionary<int, double>();
                    zValue = LevelMetricsService.ReadLocalZ(modelObject, objects, globalZCache);
                }
                if (wantLevel)
                {
                    NoteSelectionMetric(ref level, levelOffset);
                }
                if (wantLocalZ)
                {
                    NoteSelectionMetric(ref localZ, zValue);
                }
                // Only an entry with both values read is written back into the current metric
                // cache, so a half-read entry is never cached.
                if (wantLevel && wantLocalZ && _levelMetrics != null)
                {
                    _levelMetrics[id] = new LevelMetrics { LevelOffsetMm = levelOffset, LocalZMm = zValue };
                }
            }

            // Example: ids 1 and 2 with level offsets 0 and 0.005 agree within 0.01, so level
            // reports value 0, the first value seen.
            return new
            {
                level = SelectionMetricPayload(level, unresolved),
                localZ = SelectionMetricPayload(localZ, unresolved),
            };
        }

        /// <summary>
        /// Resolves the model collection for the click-time selection aggregate without
        /// touching the tree cache. Returns false when no project/model is readable.
        /// </summary>
        private bool TrySelectionModelObjects(ref IModelObjectCollection objects)
        {
            // The collection is passed by ref, so the first successful lookup is reused by the
            // caller for the rest of the loop.
            if (objects != null)
            {
                return true;
            }
            var import = _handling?.Import;
            if (import == null || !import.HasProject())
            {
                return false;
            }
            // A missing guard counts as permission to query. A guard that refuses makes this
            // return false.
            if (import.ComGuard != null && !import.ComGuard.CanQueryModel())
            {
                return false;
            }
            try
            {
                objects = import.GetProject()?.Model?.GetObjects();
            }
            catch
            {
                return false;
            }
            return objects != null;
        }

        /// <summary>
        /// The first value seeds the fold, even when it is null. Every later value must match it
        /// per SameMetric. For example, null followed by 5 marks the fold mixed.
        /// </summary>
        private static void NoteSelectionMetric(ref SelectionMetricFold fold, double? value)
        {
            if (fold.Mixed)
            {
                return;
            }
            if (!fold.Started)
            {
                fold.Started = true;
                fold.Value = value;
                return;
            }
            if (!SameMetric(fold.Value, value))
            {
                fold.Mixed = true;
            }
        }

        /// <summary>
        /// Precedence: mixed first, then unknown (no value seen, or some id unread), then the
        /// agreed value.
        /// </summary>
        private static object SelectionMetricPayload(SelectionMetricFold fold, bool unread)
        {
            if (fold.Mixed)
            {
                // A disagreeing total is an aggregation outcome, not an unknown value.
                return new { mixed = true, value = (double?)null };
            }
            if (!fold.Started || unread)
            {
                return new { mixed = false, value = (double?)null };
            }
            return new { mixed = false, value = fold.Value };
        }

        /// <summary>Reads level offset + local Z for the given object ids off a live model.</summary>
        private Dictionary<int, LevelMetrics> ReadLevelMetrics(IEnumerable<int> ids)
        {
            // Returns an empty dictionary when there are no ids or project, the guard refuses, or
            // the object collection cannot be obtained. Otherwise each distinct positive id gets
            // an entry, even when its object could not be found; a null object is passed to
            // LevelMetricsService.Read.
            var result = new Dictionary<int, LevelMetrics>();
            if (ids == null)
            {
                return result;
            }

            var import = _handling?.Import;
            if (import == null || !import.HasProject())
            {
                return result;
            }
            if (import.ComGuard != null && !import.ComGuard.CanQueryModel())
            {
                return result;
            }

            IModelObjectCollection objects = null;
            try { objects = import.GetProject()?.Model?.GetObjects(); }
            catch { return result; }
            if (objects == null)
            {
                return result;
            }

            // One global-Z cache for the whole batch: spans sharing hosts and nested
            // children resolve their chains once instead of per id.
            var globalZCache = new Dictionary<int, double>();
            foreach (var id in ids)
            {
                if (id <= 0 || result.ContainsKey(id))
                {
                    continue;
                }
                IModelObject modelObject = null;
                // Reuses an already fetched model object when the shared cache holds one.
                // Otherwise it asks the collection, and a failed lookup leaves the object null.
                if (_modelObjectCache != null && _modelObjectCache.TryGetValue(id, out var cachedObj) && cachedObj is IModelObject importModelObject)
                {
                    modelObject = importModelObject;
                }
                else
                {
                    try { modelObject = objects.GetById(id); }
                    catch { /* gone / no access */ }
                }
                result[id] = LevelMetricsService.Read(modelObject, objects, globalZCache);
            }

            return result;
        }

        /// <summary>Reads metrics for the given ids and merges them into the per-view cache.</summary>
        private void MergeLevelMetrics(string cacheKey, IEnumerable<int> ids)
        {
            // Creates this key's metric dictionary on demand and overwrites entries with fresh
            // reads. It then points _levelMetrics at this key's dictionary, so stamping and
            // selection totals use the current view's metrics.
            if (!_levelMetricsByCacheKey.TryGetValue(cacheKey, out var metrics))
            {
                metrics = new Dictionary<int, LevelMetrics>();
                _levelMetricsByCacheKey[cacheKey] = metrics;
            }
            foreach (var kv in ReadLevelMetrics(ids))
            {
                metrics[kv.Key] = kv.Value;
            }
            _levelMetrics = metrics;
        }

        /// <summary>
        /// Re-reads metrics for the given ids and, when any value changed, restamps the
        /// cached tree payload and pushes a TreeLevelMetrics patch. Idempotent.
        /// </summary>
        private void PublishLevelMetricChanges(string cacheKey, IReadOnlyList<int> ids)
        {
            if (ids == null || ids.Count == 0)
            {
                return;
            }
            // Compares fresh reads with this key's cached metrics. An id missing from either
            // dictionary is compared using the default value that TryGetValue leaves in the out
            // variable.
            if (!_levelMetricsByCacheKey.TryGetValue(cacheKey, out var cached))
            {
                cached = new Dictionary<int, LevelMetrics>();
                _levelMetricsByCacheKey[cacheKey] = cached;
            }
            var fresh = ReadLevelMetrics(ids);
            // Only ids whose metrics changed ride along.
            var changes = new List<object>();
            foreach (var id in ids)
            {
                cached.TryGetValue(id, out var before);
                fresh.TryGetValue(id, out var after);
                // An id is a change when either metric differs by more than the 0.01 tolerance.
                // Only changed ids are written back and included in the patch, so a repeated call
                // with unchanged values sends nothing.
                if (!SameMetric(before.LevelOffsetMm, after.LevelOffsetMm) ||
                    !SameMetric(before.LocalZMm, after.LocalZMm))
                {
                    cached[id] = after;
                    changes.Add(new { id, levelOffsetMm = after.LevelOffsetMm, localZMm = after.LocalZMm });
                }
            }
            if (changes.Count == 0)
            {
                return;
            }
            // _levelMetrics is repointed, and the cached payload restamped, only when something
            // changed.
            _levelMetrics = cached;
            RestampPayload(cacheKey);
            if (ActiveCoreWebView2 != null)
            {
                SendMessageToWebView("TreeLevelMetrics", new { changes });
            }
        }

        /// <summary>
        /// Two nulls are equal, and a null against a value is not. Two values are equal within 0.01
        /// absolute, so 100.004 and 100.012 (difference 0.008) count as the same.
        /// </summary>
        private static bool SameMetric(double? a, double? b)
        {
            if (!a.HasValue && !b.HasValue)
            {
                return true;
            }
            if (!a.HasValue || !b.HasValue)
            {
                return false;
            }
            return Math.Abs(a.Value - b.Value) <= 0.01;
        }

        /// <summary>Walks the payload's tree and stamps each leaf with metrics from the cache; group nodes stay untouched.</summary>
        private void StampLevelMetrics(object treeData)
        {
            // Only tree data that is a List<NavigatorTreeNode> is stamped. Any other shape is
            // ignored.
            if (treeData is List<NavigatorTreeNode> nodes)
            {
                StampLevelMetrics(nodes);
            }
        }

        /// <summary>
        /// Stamps cached metrics onto every leaf node, recursively. Group nodes keep
        /// their values untouched.
        /// </summary>
        private void StampLevelMetrics(List<NavigatorTreeNode> nodes)
        {
            if (nodes == null || _levelMetrics == null)
            {
                return;
            }
            // An explicit stack walks the tree depth first without recursion. Nodes with children
            // are only expanded, and leaves are stamped.
            var stack = new Stack<NavigatorTreeNode>(nodes);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node == null)
                {
                    continue;
                }
                var children = node.Children;
                var hasChildren = children != null && children.Count > 0;
                if (hasChildren)
                {
                    foreach (var child in children)
                    {
                        stack.Push(child);
                    }
                }
                if (hasChildren)
                {
                    // Group node: only leaves carry metrics.
                    continue;
                }
                // Leaf ids must parse as int. Leaves with non-numeric ids or no cached metrics
                // keep their existing values.
                if (int.TryParse(node.Id, out var id) && _levelMetrics.TryGetValue(id, out var metrics))
                {
                    node.LevelOffsetMm = metrics.LevelOffsetMm;
                    node.LocalZMm = metrics.LocalZMm;
                }
            }
        }

        /// <summary>Restamps the cached tree payload for a view after its metrics changed.</summary>
        private void RestampPayload(string cacheKey)
        {
            // Nothing happens when the key is empty or no tree payload is cached for it.
            if (string.IsNullOrEmpty(cacheKey) || !_treeCache.TryGetValue(cacheKey, out var cached))
            {
                return;
            }
            StampPayload(cached.TreePayload);
        }

        private void StampPayload(object payload)
        {
            if (payload == null)
            {
                return;
            }
            try
            {
                // Reads treeData by reflection because the payload's type is not known here.
                // Failures are logged at debug level and not rethrown.
                var tree = payload.GetType().GetProperty("treeData")?.GetValue(payload);
                StampLevelMetrics(tree);
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "Navigator level metrics stamp failed");
            }
        }

        /// <summary>
        /// ResetLevelMetric: zeroes the selected objects' level offset (default) or their
        /// local Z, announced via LevelMetricReset. Resolves the active grouping context
        /// so the pushed metrics land in the displayed payload.
        /// </summary>
        private void HandleResetLevelMetric(JObject data)
        {
            // Fails fast with a reply when there is no project or the model guard refuses.
            // Otherwise it resets the chosen metric, re-reads and restamps metrics for the ids,
            // and replies with the service result plus the new values.
            try
            {
                var import = _handling?.Import;
                if (import == null || !import.HasProject())
                {
                    SendMessageToWebView("LevelMetricReset", new { success = false, error = "Проект не открыт" });
                    return;
                }
                if (import.ComGuard != null && !import.ComGuard.CanQueryModel())
                {
                    SendMessageToWebView("LevelMetricReset", new { success = false, error = "Модель ещё не готова" });
                    return;
                }

                // Only a mode of "z", in any case, resets local Z. A missing or different mode
                // resets the level offset.
                var byZ = string.Equals(data?["mode"]?.Value<string>(), "z", StringComparison.OrdinalIgnoreCase);
                // A missing objectIds field becomes an empty list and is still passed to the reset
                // service.
                var ids = data?["objectIds"]?.ToObject<List<int>>() ?? new List<int>();
                var project = import.GetProject();
                var result = byZ
                    ? LevelMetricsService.ResetLocalZ(project, ids)
                    : LevelMetricsService.ResetLevelOffset(project, ids);

                // Echo the new metrics so the UI updates without waiting on the journal.
                var group = TryGetCurrentGroupingContext();
                // Metrics are re-read after the reset so the reply and the cached payload carry
                // the values the model now holds.
                MergeLevelMetrics(group.CacheKey, ids);
                RestampPayload(group.CacheKey);
                var changes = new List<object>();
                // Distinct ids avoid duplicate entries in the reply. Ids with no metric entry are
                // left out of changes.
                foreach (var id in ids.Distinct())
                {
                    if (_levelMetrics != null && _levelMetrics.TryGetValue(id, out var metrics))
                    {
                        changes.Add(new { id, levelOffsetMm = metrics.LevelOffsetMm, localZMm = metrics.LocalZMm });
                    }
                }

                // The reply is sent regardless of result.Success and carries the service counts
                // together with the re-read metrics.
                SendMessageToWebView("LevelMetricReset", new
                {
                    success = result.Success,
                    error = result.Error,
                    moved = result.Moved,
                    alreadyZero = result.AlreadyZero,
                    skipped = result.Skipped,
                    mode = byZ ? "z" : "level",
                    changes
                });
            }
            catch (Exception ex)
            {
                // Any exception is logged and answered with a failure reply that carries the
                // exception message.
                _logger.Error(ex, "ResetLevelMetric failed");
                SendMessageToWebView("LevelMetricReset", new { success = false, error = ex.Message });
            }
        }

        /// <summary>Drops removed ids from the resolved mirrors, including the cached tree snapshots.</summary>
        private void RemoveIdsFromResolvedCaches(IReadOnlyList<int> removedIds)
        {
            // Removed ids are dropped from every per-key resolved dictionary, every tree snapshot
            // and every metric cache, not only those for the current key. Ids that are not present
            // are simply skipped.
            foreach (var dict in _resolvedNavigatorByCacheKey.Values)
            {
                foreach (var id in removedIds)
                {
                    dict.Remove(id);
                }
            }
            foreach (var cached in _treeCache.Values)
            {
                if (cached.ResolvedNavigatorData != null)
                {
                    foreach (var id in removedIds)
                    {
                        cached.ResolvedNavigatorData.Remove(id);
                    }
                }
            }
            foreach (var dict in _levelMetricsByCacheKey.Values)
            {
                foreach (var id in removedIds)
                {
                    dict.Remove(id);
                }
            }
        }
    }
}
