/*
 * Finds model objects of a given type that lie inside a room outline. It keeps a per-type id
 * index, a 2D index of small point boxes, and caches of centers, bounds and filter results.
 * EnsureObjectTypeIndex scans the model for ids of a type. EnsureSpatialIndex then finds an XY
 * center for each id, trying in turn placement, a host object, ports, offset parameters, a floor
 * on the same level and finally the exported 3D meshes. It stores the entries under a "type:level"
 * scope key and merges every scope into one SpatialIndex. Room queries take the outline's bounding
 * box, query that index and keep the centers that pass a point-in-polygon test, with per-room
 * results cached only between BeginPreviewScope and EndPreviewScope.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Models;
using NLog;
using Renga;

namespace RenteVo.Generator.Infrastructure;

/// <summary>
/// Обёртка над SpatialIndex: кэширование, синхронизация, работа с моделью.
/// Координаты в 3D Local → извлекаем X,Y для пространственного индекса.
/// </summary>
public class SpatialIndexService
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Half-width, in export positions, of each probe run in
    /// CacheObjectCentersFromExportedGeometry. With four shift windows the probe centers fall at
    /// the guess, +50, -50, +100 and -100, so a guessed position is searched roughly 150 places
    /// either way before any full scan.
    /// </summary>
    private const int ExportIndexProbeRadius = 50;
    /// <summary>
    /// Number of shifted windows tried after the window centered on the guess; window 0 is the
    /// guess itself, so five windows run in all.
    /// </summary>
    private const int ExportIndexMaxShiftWindows = 4;

    private readonly Application _app;
    /// <summary>
    /// Supplies a room's outline as XY points; CollectModelObjectsInsideRoom needs at least four of
    /// them and uses the same list for the bounding box and the point-in-polygon test.
    /// </summary>
    private readonly Func<RoomPerimeterData, List<(double, double)>> _getRoomPolygon;
    /// <summary>
    /// Decides whether a LightingFixture or WiringAccessory counts as DALI; it is built once from
    /// the synonym lists given to the constructor and shared by indexing and every room query.
    /// </summary>
    private readonly AwPropertyFilter _awFilter;

    // Кэши
    private readonly Dictionary<int, (double, double, int)> _objectCenterCache = new();
    /// <summary>
    /// Full XY extent of an object's exported mesh plus the center chosen for it; only the
    /// exported-mesh path writes it, so objects placed by any other path have no bounds.
    /// </summary>
    private readonly Dictionary<int, (double minX, double minY, double maxX, double maxY, double centerX, double centerY)> _objectBoundsCache = new();
    /// <summary>
    /// Types whose objects were added to _objectTypeIndex since the last reset;
    /// EnsureObjectTypeIndex returns early only for a type listed here.
    /// </summary>
    private readonly HashSet<Guid> _objectTypeIndexTypes = new();
    /// <summary>
    /// Scope keys whose entry lists are complete and usable for a cache hit; after every successful
    /// build it is refilled from the keys of _spatialIndexEntriesByScope.
    /// </summary>
    private readonly HashSet<string> _spatialIndexScopes = new(StringComparer.Ordinal);
    /// <summary>
    /// Entry lists per "type:level" scope key. The SpatialIndex is built from the union of all
    /// these lists in every build path, so removing a key and rebuilding takes those objects out of
    /// queries.
    /// </summary>
    private readonly Dictionary<string, List<SpatialIndexEntry>> _spatialIndexEntriesByScope = new(StringComparer.Ordinal);
    /// <summary>
    /// Room query results keyed by room id and type, read and written only while a preview scope is
    /// active.
    /// </summary>
    private readonly Dictionary<(int objectId, Guid objectType), List<(IModelObject obj, double x, double y)>> _previewObjectQueryCache = new();
    /// <summary>
    /// DALI-filtered lighting fixtures per room id, used only inside a preview scope.
    /// </summary>
    private readonly Dictionary<int, List<(IModelObject obj, double x, double y)>> _previewDaliLightingCache = new();
    /// <summary>
    /// Fixture coordinates with addresses per room id and joined synonym list, used only inside a
    /// preview scope.
    /// </summary>
    private readonly Dictionary<(int objectId, string synonymsKey), List<(double x, double y, string addr)>> _previewLightingAddrCache = new();
    /// <summary>
    /// Result of the DALI check per object id and type, so property reads run once per object until
    /// the id is invalidated or the caches are reset.
    /// </summary>
    private readonly Dictionary<(int objectId, Guid objectType), bool> _awControlFilterCache = new();
    /// <summary>
    /// Object id to type for every type scanned so far; null until the first scan or registration
    /// creates it.
    /// </summary>
    private Dictionary<int, Guid>? _objectTypeIndex;
    private SpatialIndex? _spatialIndex;
    /// <summary>
    /// True until a type scan succeeds; InvalidateCaches and scan failures set it again.
    /// </summary>
    private bool _objectTypeIndexDirty = true;
    /// <summary>
    /// Set by anything that changes the ids or scopes behind the spatial index; while true
    /// EnsureSpatialIndex never reports a cache hit.
    /// </summary>
    private bool _spatialIndexDirty = true;
    /// <summary>
    /// Model id the spatial index was last built for, compared separately from _cachedModelId,
    /// which follows the type index.
    /// </summary>
    private Guid? _spatialIndexModelId;
    private Guid? _cachedModelId;
    /// <summary>
    /// Project path from the last scan or reset; compared ignoring case.
    /// </summary>
    private string _cachedProjectPath = string.Empty;
    /// <summary>
    /// Turns the preview caches on; set and cleared only by BeginPreviewScope and EndPreviewScope.
    /// </summary>
    private bool _previewScopeActive;

    public SpatialIndexService(
        Application app,
        Func<RoomPerimeterData, List<(double, double)>> getRoomPolygon,
        string[]? labelSynonyms = null,
        string[]? grpSynonyms = null)
    {
        _app = app ?? throw new ArgumentNullException(nameof(app));
        _getRoomPolygon = getRoomPolygon ?? throw new ArgumentNullException(nameof(getRoomPolygon));
        // The synonym arrays are passed to the filter as given, null included.
        _awFilter = new AwPropertyFilter(app, labelSynonyms, grpSynonyms);
    }

    /// <summary>
    /// Reads the open project's file path and model id, turning a null link or an exception into an
    /// empty path and a null id, so callers can compare the values without guarding for a missing
    /// project or model.
    /// </summary>
    private void GetCurrentProjectModelState(out string projectPath, out Guid? modelId)
    {
        projectPath = string.Empty;
        modelId = null;

        try
        {
            projectPath = _app?.Project?.FilePath ?? string.Empty;
        }
        catch
        {
            projectPath = string.Empty;
        }

        try
        {
            modelId = _app?.Project?.Model?.Id;
        }
        catch
        {
            modelId = null;
        }
    }

    /// <summary>
    /// Short type name for log lines; any type other than the three listed prints as its GUID in D
    /// format.
    /// </summary>
    private static string ObjectTypeLabel(Guid objectType)
    {
        if (objectType == EntityTypes.LightingFixture)
        {
            return "LightingFixture";
        }

        if (objectType == EntityTypes.WiringAccessory)
        {
            return "WiringAccessory";
        }

        if (objectType == EntityTypes.Column)
        {
            return "Column";
        }

        return objectType.ToString("D");
    }

    /// <summary>
    /// Builds a cache key from a synonym list by trimming each entry and joining with "|"; null
    /// entries become empty strings and a null or empty list gives an empty key. Order matters:
    /// {"A","B"} gives "A|B" while {"B","A"} gives "B|A".
    /// </summary>
    private static string BuildSynonymsKey(string[]? synonyms)
    {
        if (synonyms == null || synonyms.Length == 0)
        {
            return string.Empty;
        }

        return string.Join("|", synonyms.Select(s => (s ?? string.Empty).Trim()));
    }

    /// <summary>
    /// Folds every non-positive level id into 0, the all-levels scope.
    /// </summary>
    private static int NormalizeLevelScope(int targetLevelId) => targetLevelId > 0 ? targetLevelId : 0;

    /// <summary>
    /// The type is written in D format followed by the normalized level: level 7 gives
    /// "&lt;type&gt;:7", while level 0 or -2 both give "&lt;type&gt;:0".
    /// </summary>
    private static string BuildSpatialIndexScopeKey(Guid targetType, int targetLevelId)
    {
        return $"{targetType:D}:{NormalizeLevelScope(targetLevelId)}";
    }

    /// <summary>
    /// Only these two types are checked against the DALI filter before indexing; every other type
    /// is indexed without a check.
    /// </summary>
    private static bool RequiresAwControlPrefilter(Guid objectType)
    {
        return objectType == EntityTypes.LightingFixture || objectType == EntityTypes.WiringAccessory;
    }

    /// <summary>
    /// Returns the cached answer when there is one. Otherwise it fetches the object if the caller
    /// did not pass it, runs the check that matches the type and caches the result. A missing
    /// object or an exception is cached as false, and that answer holds until the cache entry is
    /// removed.
    /// </summary>
    private bool ShouldIndexAwControlObject(IModelObjectCollection? modelObjects, int objectId, Guid objectType, IModelObject? modelObject = null)
    {
        if (!RequiresAwControlPrefilter(objectType))
        {
            return true;
        }

        var filterCacheKey = (objectId, objectType);
        if (_awControlFilterCache.TryGetValue(filterCacheKey, out var cached))
        {
            return cached;
        }

        var accepted = false;
        try
        {
            // Callers that already hold the object pass it in to avoid a second GetById.
            modelObject ??= modelObjects?.GetById(objectId);
            if (modelObject != null)
            {
                accepted = objectType == EntityTypes.LightingFixture
                    ? _awFilter.IsDaliLightingFixture(modelObject)
                    : _awFilter.IsDaliWiringAccessory(modelObject);
            }
        }
        catch
        {
            accepted = false;
        }

        // Rejections are cached as well as acceptances.
        _awControlFilterCache[filterCacheKey] = accepted;
        return accepted;
    }

    /// <summary>
    /// Возвращает внутренний SpatialIndex (для модулей адресации и ширины проводки).
    /// </summary>
    public SpatialIndex? GetSpatialIndex() => _spatialIndex;

    /// <summary>
    /// Включает scope предпросмотра — тесты объектов кэшируются на время нумерации.
    /// </summary>
    public void BeginPreviewScope()
    {
        // Starting a scope clears the three preview caches, so results from an earlier scope are
        // never reused.
        _previewScopeActive = true;
        _previewObjectQueryCache.Clear();
        _previewDaliLightingCache.Clear();
        _previewLightingAddrCache.Clear();
    }

    /// <summary>
    /// Выключает scope предпросмотра.
    /// </summary>
    public void EndPreviewScope()
    {
        // Ending also clears them; outside a scope the query methods neither read nor write these
        // caches.
        _previewScopeActive = false;
        _previewObjectQueryCache.Clear();
        _previewDaliLightingCache.Clear();
        _previewLightingAddrCache.Clear();
    }

    /// <summary>
    /// Сбрасывает кэши принудительно.
    /// </summary>
    public void InvalidateCaches()
    {
        // Marks both indexes dirty and empties every cache, but keeps the SpatialIndex object and
        // the stored model ids. The next EnsureSpatialIndex therefore rebuilds its scope into the
        // same index object, and CollectModelObjectsInsideRoom rescans the type index first
        // because that index is dirty.
        try
        {
            _objectTypeIndexDirty = true;
            _spatialIndexDirty = true;
            _objectTypeIndex?.Clear();
            _objectCenterCache.Clear();
            _objectBoundsCache.Clear();
            _objectTypeIndexTypes.Clear();
            _spatialIndexScopes.Clear();
            _spatialIndexEntriesByScope.Clear();
            _previewObjectQueryCache.Clear();
            _previewDaliLightingCache.Clear();
            _previewLightingAddrCache.Clear();
            _awControlFilterCache.Clear();
        }
        catch { }
    }

    /// <summary>
    /// Точечно обновляет spatial-кэши для изменённых объектов без полного rebuild.
    /// Полный rebuild оставлен для смены модели и сомнительных случаев.
    /// </summary>
    public void InvalidateCachedObjects(IEnumerable<int>? objectIds, bool removeFromTypeIndex = false)
    {
        // A null or empty id list, or one with no positive ids, leaves every cache untouched.
        if (objectIds == null)
        {
            return;
        }

        // Ids of zero or less are ignored and duplicates collapse; for example {5, 5, 0, 9}
        // becomes {5, 9}.
        var ids = objectIds.Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0)
        {
            return;
        }

        var idSet = new HashSet<int>(ids);
        var affectedTypes = new HashSet<Guid>();

        foreach (var id in ids)
        {
            // Types are looked up before any removal, so the scopes of those types can be dropped
            // below even when removeFromTypeIndex takes the id out.
            if (_objectTypeIndex != null && _objectTypeIndex.TryGetValue(id, out var objectType))
            {
                affectedTypes.Add(objectType);
            }

            // Center and bounds are dropped in every case, so the next build reads fresh geometry
            // for these ids.
            _objectCenterCache.Remove(id);
            _objectBoundsCache.Remove(id);

            // With removeFromTypeIndex the id also leaves the type index and later builds no
            // longer visit it; without it the id stays and is resolved again on the next build.
            if (removeFromTypeIndex)
            {
                _objectTypeIndex?.Remove(id);
            }
        }

        // Filter answers for these ids are removed for every type they were cached under.
        if (_awControlFilterCache.Count > 0)
        {
            foreach (var filterKey in _awControlFilterCache.Keys.Where(k => idSet.Contains(k.objectId)).ToList())
            {
                _awControlFilterCache.Remove(filterKey);
            }
        }

        // Any scope that held one of these ids is dropped whole rather than patched, so its type
        // and level are rescanned on the next EnsureSpatialIndex.
        if (_spatialIndexEntriesByScope.Count > 0)
        {
            var affectedScopes = new List<string>();
            foreach (var pair in _spatialIndexEntriesByScope)
            {
                var entries = pair.Value;
                if (entries == null || entries.Count == 0)
                {
                    continue;
                }

                var removed = entries.RemoveAll(e => idSet.Contains(e.ObjectId));
                if (removed > 0)
                {
                    affectedScopes.Add(pair.Key);
                }
            }

            foreach (var scope in affectedScopes)
            {
                _spatialIndexScopes.Remove(scope);
                _spatialIndexEntriesByScope.Remove(scope);
            }

            if (affectedScopes.Count > 0)
            {
                _spatialIndexDirty = true;
            }
        }

        // Scopes of the ids' known types are dropped too, which also covers ids that had no entry
        // in any scope.
        DropSpatialScopesForTypes(affectedTypes);

        // The index is rebuilt from the scopes that remain, so queries made before the next
        // EnsureSpatialIndex no longer return these objects. The preview caches are cleared
        // because their stored results may list them.
        RebuildSpatialIndexFromScopedEntries();
        _previewObjectQueryCache.Clear();
        _previewDaliLightingCache.Clear();
        _previewLightingAddrCache.Clear();
        _logger.Debug("InvalidateCachedObjects count={0} removeFromTypeIndex={1} affectedTypes={2}", ids.Count, removeFromTypeIndex, affectedTypes.Count);
    }

    /// <summary>
    /// Добавляет новые объекты в существующий type index без полного перечтения модели.
    /// </summary>
    public int TryRegisterObjects(IEnumerable<int>? objectIds)
    {
        // Adds ids to the type index without a full model scan and returns how many were found in
        // the model. An id already present counts again and has its type overwritten.
        if (objectIds == null)
        {
            return 0;
        }

        var ids = objectIds.Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0)
        {
            return 0;
        }

        // Without a model nothing is registered and no cache is touched.
        var modelObjects = _app?.Project?.Model?.GetObjects();
        if (modelObjects == null)
        {
            return 0;
        }

        // Creates the type index if no scan has run yet, so registration works before the first
        // EnsureObjectTypeIndex.
        _objectTypeIndex ??= new Dictionary<int, Guid>();

        var affectedTypes = new HashSet<Guid>();
        var added = 0;
        foreach (var id in ids)
        {
            try
            {
                var modelObject = modelObjects.GetById(id);
                if (modelObject == null)
                {
                    continue;
                }

                var objectType = modelObject.ObjectType;
                _objectTypeIndex[id] = objectType;
                // Listing the type here makes EnsureObjectTypeIndex report a cache hit for it from
                // now on, even if only these ids of that type are in the index.
                _objectTypeIndexTypes.Add(objectType);
                affectedTypes.Add(objectType);
                added++;
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "TryRegisterObjects failed for id={0}", id);
            }
        }

        // Dropping the scopes of the touched types makes the next EnsureSpatialIndex rescan them,
        // so the new objects get positions.
        if (affectedTypes.Count > 0)
        {
            DropSpatialScopesForTypes(affectedTypes);
        }

        _previewObjectQueryCache.Clear();
        _previewDaliLightingCache.Clear();
        _previewLightingAddrCache.Clear();
        _logger.Debug("TryRegisterObjects input={0} added={1} types={2}", ids.Count, added, affectedTypes.Count);
        return added;
    }

    /// <summary>
    /// Removes every scope whose key starts with "&lt;type&gt;:" for one of the given types,
    /// searching both the ready set and the entry map, and marks the index dirty when anything was
    /// removed. The index object is not rebuilt here.
    /// </summary>
    private void DropSpatialScopesForTypes(HashSet<Guid> types)
    {
        if (types == null || types.Count == 0)
        {
            return;
        }

        // The trailing colon limits each match to a whole type GUID rather than any key that
        // merely begins with the same characters.
        var typePrefixes = types.Select(type => type.ToString("D") + ":").ToArray();
        var scopesToDrop = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var scope in _spatialIndexScopes.Concat(_spatialIndexEntriesByScope.Keys))
        {
            if (typePrefixes.Any(prefix => scope.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                scopesToDrop.Add(scope);
            }
        }

        foreach (var scope in scopesToDrop)
        {
            _spatialIndexScopes.Remove(scope);
            _spatialIndexEntriesByScope.Remove(scope);
        }

        if (scopesToDrop.Count > 0)
        {
            _spatialIndexDirty = true;
        }
    }

    private bool HasSpatialScopeBackingData(string scopeKey, Guid targetType, int levelScope)
    {
        return IsSpatialScopeBackingDataValid(scopeKey, targetType, levelScope, _spatialIndexScopes, _spatialIndexEntriesByScope);
    }

    /// <summary>
    /// A scope counts as ready when its key equals, ignoring case, the key rebuilt from type and
    /// level, the ready set holds it, and its entry list is not null. For example "&lt;type&gt;:3"
    /// passes for level 3 only when both collections hold it; an empty list still passes.
    /// </summary>
    internal static bool IsSpatialScopeBackingDataValid(
        string scopeKey,
        Guid targetType,
        int levelScope,
        ISet<string> scopes,
        IReadOnlyDictionary<string, List<SpatialIndexEntry>> entriesByScope)
    {
        if (string.IsNullOrWhiteSpace(scopeKey) ||
            !string.Equals(scopeKey, BuildSpatialIndexScopeKey(targetType, levelScope), StringComparison.OrdinalIgnoreCase) ||
            scopes == null ||
            !scopes.Contains(scopeKey) ||
            entriesByScope == null ||
            !entriesByScope.TryGetValue(scopeKey, out var entries) ||
            entries == null)
        {
            return false;
        }

        // Пустой ready-scope — валидный результат: объекты типа просто отсутствуют в модели.
        return true;
    }

    /// <summary>
    /// Rebuilds the existing index from the union of all stored scopes; before the first
    /// EnsureSpatialIndex there is no index object, so nothing happens.
    /// </summary>
    private void RebuildSpatialIndexFromScopedEntries()
    {
        if (_spatialIndex == null)
        {
            return;
        }

        try
        {
            var mergedEntries = _spatialIndexEntriesByScope.Values
                .SelectMany(x => x)
                .ToList();
            _spatialIndex.Build(mergedEntries);
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "RebuildSpatialIndexFromScopedEntries failed");
            // After a failed rebuild the dirty flag prevents a cache hit, so the next
            // EnsureSpatialIndex rebuilds its scope.
            _spatialIndexDirty = true;
        }
    }

    /// <summary>
    /// Проверяет, изменилась ли модель, и инвалидирует кэши при необходимости.
    /// </summary>
    /// <returns>true, если модель изменилась</returns>
    public bool CheckAndHandleModelChange()
    {
        // Reports a change when the path differs ignoring case, or when the model id differs from
        // either the type-index id or the spatial-index id.
        GetCurrentProjectModelState(out var modelProjectPath, out var modelId);

        bool pathChanged = !string.Equals(modelProjectPath, _cachedProjectPath, StringComparison.OrdinalIgnoreCase);
        bool idChanged = modelId != _cachedModelId || modelId != _spatialIndexModelId;

        if (pathChanged || idChanged)
        {
            // Модель изменилась — сбрасываем все кэши
            InvalidateCaches();
            // All three stored values take the current state, so an immediate second call returns
            // false.
            _cachedModelId = modelId;
            _cachedProjectPath = modelProjectPath;
            _spatialIndexModelId = modelId;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Обеспечивает актуальность индекса типов объектов для заданного типа.
    /// </summary>
    public void EnsureObjectTypeIndex(Guid targetType, bool forceRebuild = false)
    {
        var swIndex = Stopwatch.StartNew();
        var cacheHit = false;
        var scannedObjects = 0;
        var indexedObjects = 0;

        GetCurrentProjectModelState(out var modelProjectPath, out var modelId);

        bool modelPathChanged = !string.Equals(modelProjectPath, _cachedProjectPath, StringComparison.OrdinalIgnoreCase);
        // Only the type-index model id is compared here; EnsureSpatialIndex checks the
        // spatial-index id itself.
        bool modelIdChanged = modelId != _cachedModelId;

        // A type scanned since the last reset returns at once. A new type on a clean index falls
        // through and is scanned without clearing, which lets several types share one index.
        if (!forceRebuild && !modelPathChanged && !modelIdChanged &&
            !_objectTypeIndexDirty && _objectTypeIndex != null)
        {
            if (_objectTypeIndexTypes.Contains(targetType))
            {
                cacheHit = true;
                swIndex.Stop();
                _logger.Debug("ObjectTypeIndex target={0} cacheHit=True elapsed={1}ms", ObjectTypeLabel(targetType), swIndex.ElapsedMilliseconds);
                return;
            }
        }

        // Перестраиваем индекс
        if (forceRebuild || modelPathChanged || modelIdChanged || _objectTypeIndex == null || _objectTypeIndexDirty)
        {
            // A reset clears everything derived from the type index, including every spatial scope
            // and the center, bounds and filter caches, because they were built from ids of the
            // earlier scan.
            _objectTypeIndex ??= new Dictionary<int, Guid>();
            _objectTypeIndex.Clear();
            _objectTypeIndexTypes.Clear();
            _objectCenterCache.Clear();
            _objectBoundsCache.Clear();
            _spatialIndexDirty = true; // Также перестраиваем пространственный индекс
            _spatialIndexScopes.Clear();
            _spatialIndexEntriesByScope.Clear();
            _awControlFilterCache.Clear();
        }

        try
        {
            var model = _app?.Project?.Model;
            // Without a model the type is not recorded and the dirty flag keeps its value, so the
            // next call scans again.
            if (model == null) return;

            var allObjects = model.GetObjects();
            if (allObjects == null) return;

            var total = allObjects.Count;
            // The whole model is read one object at a time and only objects of the target type are
            // kept.
            for (int i = 0; i < total; i++)
            {
                scannedObjects++;
                var modelObject = allObjects.GetByIndex(i);
                if (modelObject == null) continue;

                var objType = modelObject.ObjectType;
                // Включаем в индекс только объекты целевого типа
                if (objType == targetType)
                {
                    _objectTypeIndex[modelObject.Id] = objType;
                    indexedObjects++;
                }
            }

            // On success the type and model state are recorded and the type index is marked clean.
            // The spatial index is marked dirty on every scan, so the next EnsureSpatialIndex
            // rebuilds its scope.
            _objectTypeIndexTypes.Add(targetType);
            _cachedModelId = modelId;
            _cachedProjectPath = modelProjectPath;
            _objectTypeIndexDirty = false;
            _spatialIndexDirty = true; // Также инвалидируем пространственный индекс
        }
        catch
        {
            // On failure the index and scanned set are emptied and left dirty, so the next call
            // starts over.
            _objectTypeIndex?.Clear();
            _objectTypeIndexTypes.Clear();
            _objectTypeIndexDirty = true;
        }
        finally
        {
            swIndex.Stop();
            // The cache-hit branch already logged its own line, so only scans are logged here.
            if (!cacheHit)
            {
                _logger.Debug(
                    "ObjectTypeIndex target={0} scanned={1} added={2} elapsed={3}ms",
                    ObjectTypeLabel(targetType),
                    scannedObjects,
                    indexedObjects,
                    swIndex.ElapsedMilliseconds);
            }
        }
    }

    /// <summary>
    /// Scans lighting fixtures with the given force flag, then wiring accessories without forcing.
    /// A forced reset therefore clears the index once, and both types end up in it.
    /// </summary>
    public void EnsureObjectTypeIndex(bool forceRebuild = false)
    {
        EnsureObjectTypeIndex(EntityTypes.LightingFixture, forceRebuild);
        EnsureObjectTypeIndex(EntityTypes.WiringAccessory, forceRebuild: false);
    }

    /// <summary>
    /// Обеспечивает актуальность пространственного индекса.
    /// Primary placement path: IPlacement3D + ILevelObject.LevelId.
    /// Heavy 3D path: каждый ожидаемый объект добирается отдельной bounded-попыткой; missed objects не ронят availability остальных.
    /// </summary>
    public void EnsureSpatialIndex(Guid targetType, bool forceRebuild = false)
    {
        // Level 0 builds the all-levels scope for the type.
        EnsureSpatialIndex(targetType, 0, forceRebuild);
    }

    /// <summary>
    /// Обеспечивает актуальность пространственного индекса с фильтрацией по уровню заранее.
    /// </summary>
    public void EnsureSpatialIndex(Guid targetType, int targetLevelId, bool forceRebuild = false)
    {
        var log = LogManager.GetCurrentClassLogger();
        var sw = Stopwatch.StartNew();
        var objectTypeLabel = ObjectTypeLabel(targetType);
        // A positive level gets its own scope key, for example level 5 gives "<type>:5". The
        // all-levels key "<type>:0" is also built so a ready all-levels scope can serve a level
        // request.
        var normalizedLevelScope = NormalizeLevelScope(targetLevelId);
        var scopeKey = BuildSpatialIndexScopeKey(targetType, normalizedLevelScope);
        var allLevelsScopeKey = BuildSpatialIndexScopeKey(targetType, 0);
        var cacheHit = false;
        var entriesCount = 0;
        var totalEntriesCount = 0;
        var hostedPlacementFallbackCount = 0;
        var hostedFallbackCount = 0;
        var hostedUnresolvedCount = 0;
        long hostedFallbackCallMs = 0;
        long getObjects3DCallMs = 0;
        long hostedFallbackScanMs = 0;
        var objects3DCount = 0;
        var hostedProcessedCount = 0;
        var opportunisticProcessedCount = 0;
        var opportunisticAddedCount = 0;
        var hostedAwPrefilteredCount = 0;
        var fallbackPointSamples = 0;

        try
        {
            // Проверка изменения модели
            GetCurrentProjectModelState(out var modelProjectPath, out var modelId);
            bool modelPathChanged = !string.Equals(modelProjectPath, _cachedProjectPath, StringComparison.OrdinalIgnoreCase);
            // The spatial side compares the current model id with the id recorded at its own last
            // build.
            bool modelIdChanged = modelId != _spatialIndexModelId;
            // A level request is also met by a ready all-levels scope, because that scope already
            // holds the level's objects; a level scope never serves an all-levels request.
            var hasScopeBackingData = HasSpatialScopeBackingData(scopeKey, targetType, normalizedLevelScope) ||
                                      (normalizedLevelScope > 0 && HasSpatialScopeBackingData(allLevelsScopeKey, targetType, 0));

            // A cache hit needs no force, no model change, a clean dirty flag, an index object and
            // ready backing data; any type scan or invalidation since the last build rules it out.
            if (!forceRebuild && !modelPathChanged && !modelIdChanged &&
                !_spatialIndexDirty && _spatialIndex != null && hasScopeBackingData)
            {
                cacheHit = true;
                // The hit is logged with the entry count of whichever scope supplied it.
                var scopedBackingKey = HasSpatialScopeBackingData(scopeKey, targetType, normalizedLevelScope)
                    ? scopeKey
                    : allLevelsScopeKey;
                var scopedEntriesCount = _spatialIndexEntriesByScope.TryGetValue(scopedBackingKey, out var scopedEntries) ? scopedEntries?.Count ?? 0 : 0;
                log.Debug("EnsureSpatialIndex target={0} level={1} cacheHit=True entries={2} targetEntries={3}", objectTypeLabel, normalizedLevelScope, _spatialIndex.Count, scopedEntriesCount);
                return;
            }

            // Перестраиваем индекс
            if (forceRebuild || modelPathChanged || modelIdChanged || _spatialIndex == null)
            {
                // A new index with no scopes is started on force, on a model change, or on first
                // use; otherwise the existing index is reused, and scopes of other types and
                // levels survive the rebuild.
                _spatialIndex = new SpatialIndex();
                _spatialIndexModelId = null;
                _spatialIndexScopes.Clear();
                _spatialIndexEntriesByScope.Clear();
            }

            if (_objectTypeIndex == null)
            {
                // Without a type index the requested scope is stored as ready and empty. Later
                // calls then report a cache hit with no entries until something marks the index
                // dirty.
                _spatialIndexEntriesByScope[scopeKey] = new List<SpatialIndexEntry>();
                _spatialIndex.Build(_spatialIndexEntriesByScope.Values.SelectMany(x => x).ToList());
                _spatialIndexModelId = modelId;
                _spatialIndexDirty = false;
                _spatialIndexScopes.Add(scopeKey);
                return;
            }

            var model = _app?.Project?.Model;
            if (model == null) return;

            var modelObjects = model.GetObjects();
            var entries = new List<SpatialIndexEntry>();

            // Parameter identifiers read below: a label compared with other objects' unique ids,
            // the level id, and horizontal and vertical offset pairs for lighting fixtures, wiring
            // accessories and a general element pair.
            var labelParamGuid = new Guid("0d915b9f-2c28-4c3a-9d9f-4055fb7de95a");
            // levelIdParamGuid — общий int-параметр уровня объекта.
            var levelIdParamGuid = new Guid("8cdf2e5b-03f7-4101-9b43-93b9da18f411");
            var lfHorizGuid = new Guid("ee3b7748-a98a-4067-bd09-ae60ab509406");
            var lfVertGuid  = new Guid("07d761a1-d8f6-4746-9dc3-a977d91c3abb");
            var waHorizGuid = new Guid("d58bb345-5434-4243-bfbd-39b5ed5c78fc");
            var waVertGuid  = new Guid("64d04b41-4ba2-459a-8b92-e62b568ad25d");
            var elemHorizGuid = new Guid("04d46219-9902-4028-8960-8223cab3156c");
            var elemVertGuid  = new Guid("3441dffb-0038-48df-a1ea-0c75c2c0548b");

            // Объекты, для которых placement не дал координат.
            var hostedObjectsNeedingFallback = new List<(int objectId, Guid objectType, int knownLevelId)>();

            // Every id of the target type in the type index is visited; ids of other types from
            // earlier scans are skipped, and Column objects never get entries.
            foreach (var kv in _objectTypeIndex)
            {
                var objectId = kv.Key;
                var objType = kv.Value;

                if (objType != targetType) continue;

                // Column не индексируем
                if (objType == EntityTypes.Column) continue;

                // Проверка кэша
                if (_objectCenterCache.TryGetValue(objectId, out var cached))
                {
                    // A cached center is reused without touching geometry. It is kept when the
                    // request covers all levels, when the cached level is 0 or less, or when the
                    // levels match exactly. The point gets a 0.1 by 0.1 box: center (10, 20) gives
                    // (9.95, 19.95) to (10.05, 20.05).
                    if (normalizedLevelScope <= 0 || cached.Item3 <= 0 || cached.Item3 == normalizedLevelScope)
                    {
                        if (!ShouldIndexAwControlObject(modelObjects, objectId, objType))
                        {
                            hostedAwPrefilteredCount++;
                            continue;
                        }

                        entries.Add(new SpatialIndexEntry
                        {
                            ObjectId = objectId,
                            LevelId = cached.Item3,
                            ObjectType = objType,
                            MinX = cached.Item1 - 0.05,
                            MinY = cached.Item2 - 0.05,
                            MaxX = cached.Item1 + 0.05,
                            MaxY = cached.Item2 + 0.05,
                            CenterX = cached.Item1,
                            CenterY = cached.Item2
                        });
                    }
                    // A cached object outside the requested level is skipped without any new
                    // lookup.
                    continue;
                }

                // Ids that no longer resolve in the model are skipped silently.
                var modelObject = modelObjects.GetById(objectId);
                if (modelObject == null) continue;

                // Уровень объекта.
                // Step 1: canonical ILevelObject.LevelId.
                // Step 2: fallback на общий int-параметр уровня.
                var levelObj = modelObject as ILevelObject;
                // A LevelId of 0, or an object without the level interface, falls back to the
                // level parameter; if that parameter is missing or unreadable, the level stays 0.
                var levelId = levelObj?.LevelId ?? 0;
                if (levelId == 0)
                {
                    try
                    {
                        var params_ = modelObject.GetParameters();
                        if (params_ != null)
                        {
                            var p = params_.Get(levelIdParamGuid);
                            if (p != null) levelId = p.GetIntValue();
                        }
                    }
                    catch { }
                }

                // An object is skipped only when both the request and the object have a positive
                // level and those levels differ; an object with an unknown level stays in every
                // level scope.
                if (normalizedLevelScope > 0 && levelId > 0 && levelId != normalizedLevelScope)
                    continue;

                // Объекты, не прошедшие AW-фильтр, отбрасываем до поиска координат.
                if (!ShouldIndexAwControlObject(modelObjects, objectId, objType, modelObject))
                {
                    // Rejected objects never reach the costlier position lookups below, and are
                    // counted for the summary log.
                    hostedAwPrefilteredCount++;
                    continue;
                }

                // Если у объекта есть placement — берём его origin.
                if (levelObj != null)
                {
                    // The placement origin's X and Y become the center, and the object's own
                    // LevelId wins over the level taken from the parameter.
                    var placement = levelObj.GetPlacement();
                    if (placement != null)
                    {
                        var origin = placement.Origin;
                        var cx = origin.X;
                        var cy = origin.Y;
                        var resolvedLevelId = levelObj.LevelId != 0 ? levelObj.LevelId : levelId;
                        const double objHalf = 0.05;

                        entries.Add(new SpatialIndexEntry
                        {
                            ObjectId = objectId,
                            LevelId = resolvedLevelId,
                            ObjectType = objType,
                            MinX = cx - objHalf,
                            MinY = cy - objHalf,
                            MaxX = cx + objHalf,
                            MaxY = cy + objHalf,
                            CenterX = cx,
                            CenterY = cy
                        });

                        // Caching the center lets later builds and TryGetObjectCenter skip the
                        // placement call.
                        _objectCenterCache[objectId] = (cx, cy, resolvedLevelId);
                        continue;
                    }
                }

                // Objects without the level interface or without a placement wait for the fallback
                // chain, carrying the level found so far.
                hostedObjectsNeedingFallback.Add((objectId, objType, levelId));
            }

            hostedPlacementFallbackCount = hostedObjectsNeedingFallback.Count;

            // Для объектов без placement-координат: сначала параметры и хост-объект,
            // и только для непрочитанных объектов идём в GetObjects3D.
            if (hostedObjectsNeedingFallback.Count > 0)
            {
                // fallbackToGetObjects3D collects objects that every cheaper source fails for.
                // Objects with a label parameter are held back, so all their hosts can be found in
                // a single pass over the model.
                var fallbackToGetObjects3D = new HashSet<int>();
                var paramCandidates = new List<(int objectId, Guid objectType, int levelId, IParameterContainer container, string label)>();
                var neededLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var (objectId, objType, knownLevelId) in hostedObjectsNeedingFallback)
                {
                    try
                    {
                        var obj = modelObjects.GetById(objectId);
                        var pars = obj?.GetParameters();
                        if (pars == null)
                        {
                            continue;
                        }

                        // The level is read again from this container only when the earlier lookup
                        // found none.
                        var levelId = knownLevelId;
                        if (levelId == 0)
                        {
                            try { levelId = pars.Get(levelIdParamGuid)?.GetIntValue() ?? 0; } catch { }
                        }
                        // The same level rule as above: skip only when both levels are positive
                        // and differ.
                        if (normalizedLevelScope > 0 && levelId > 0 && levelId != normalizedLevelScope)
                        {
                            continue;
                        }

                        // An unreadable label counts as missing and sends the object down the
                        // label-less path.
                        string? parameterLabel = null;
                        try
                        {
                            var labelParameter = pars.Get(labelParamGuid);
                            if (labelParameter != null)
                            {
                                parameterLabel = RengaPropertyHelper.TryGetParameterAsString(labelParameter);
                            }
                        }
                        catch { }

                        // Without a label the sources are tried in a fixed order: ports, global
                        // offset parameters, then a floor on the level, except for lighting
                        // fixtures and wiring accessories. Each success adds the entry and caches
                        // the center itself; only when all fail does the object wait for the 3D
                        // export.
                        if (string.IsNullOrEmpty(parameterLabel))
                        {
                            // At most five parameter dumps per build are written, and only when
                            // debug logging is on.
                            if (_logger.IsDebugEnabled && fallbackPointSamples < 5)
                            {
                                LogHostedFallbackParameterSample(obj!, pars, objectId, objType);
                                fallbackPointSamples++;
                            }

                            // Сначала позиция по портам.
                            if (TryGetPositionFromPorts(obj, pars, objectId, objType, entries, levelIdParamGuid))
                            {
                                continue;
                            }

                            // Затем глобальные offset-параметры.
                            if (TryGetPositionFromGlobalOffsetParameters(pars, objectId, objType, levelId, entries, levelIdParamGuid, lfHorizGuid, lfVertGuid, waHorizGuid, waVertGuid, elemHorizGuid, elemVertGuid))
                            {
                                continue;
                            }

                            // Затем от перекрытия на уровне объекта (кроме светильников и проводки).
                            if (objType != EntityTypes.LightingFixture && objType != EntityTypes.WiringAccessory &&
                                TryGetPositionFromLevelFloor(modelObjects, pars, objectId, objType, entries, levelIdParamGuid,
                                                             lfHorizGuid, lfVertGuid, waHorizGuid, waVertGuid))
                            {
                                continue;
                            }

                            fallbackToGetObjects3D.Add(objectId);
                            continue;
                        }

                        // Candidates keep their parameter container, so offsets and level can be
                        // read again after the host search.
                        paramCandidates.Add((objectId, objType, levelId, pars, parameterLabel!));
                        neededLabels.Add(parameterLabel!);
                    }
                    catch (Exception ex)
                    {
                        // Any exception while reading parameters sends the object to the 3D export
                        // rather than dropping it.
                        _logger.Warn(ex, $"Placement-based position failed for hosted object {objectId}, fallback to GetObjects3D");
                        fallbackToGetObjects3D.Add(objectId);
                    }
                }

                if (paramCandidates.Count > 0)
                {
                    var labelToObjectId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    var modelObjectCount = modelObjects.Count;
                    // The model is walked once, matching each object's UniqueId string against the
                    // needed labels while ignoring case. The walk stops as soon as every needed
                    // label has been found.
                    for (int i = 0; i < modelObjectCount && labelToObjectId.Count < neededLabels.Count; i++)
                    {
                        var obj = modelObjects.GetByIndex(i);
                        if (obj == null)
                        {
                            continue;
                        }

                        var modelObject = obj;
                        var uniqueId = modelObject.UniqueId.ToString();
                        if (!string.IsNullOrEmpty(uniqueId) && neededLabels.Contains(uniqueId))
                        {
                            labelToObjectId[uniqueId] = obj.Id;
                        }
                    }

                    foreach (var candidate in paramCandidates)
                    {
                        int objectId = candidate.objectId;
                        Guid objType = candidate.objectType;
                        var pars = candidate.container;
                        try
                        {
                            // A label that matched no object's unique id sends the object to the
                            // 3D export.
                            if (!labelToObjectId.TryGetValue(candidate.label, out var hostId))
                            {
                                fallbackToGetObjects3D.Add(objectId);
                                continue;
                            }

                            // The host must expose a placement; a host without one also sends the
                            // object to the 3D export.
                            var host = modelObjects.GetById(hostId);
                            var hostLevel = host as ILevelObject;
                            var hostPos = hostLevel?.GetPlacement();
                            if (hostPos == null)
                            {
                                fallbackToGetObjects3D.Add(objectId);
                                continue;
                            }

                            var origin = hostPos.Origin;
                            var axisX = hostPos.AxisX;
                            var axisY = hostPos.AxisY;

                            // Offsets are read for the object's own type; any other type keeps
                            // both offsets at zero and lands on the host origin.
                            double offHoriz = 0.0, offVert = 0.0;
                            if (objType == EntityTypes.LightingFixture)
                            {
                                try { var hh = pars.Get(lfHorizGuid); if (hh != null) offHoriz = hh.GetDoubleValue(); } catch { }
                                try { var vv = pars.Get(lfVertGuid);  if (vv != null) offVert  = vv.GetDoubleValue(); } catch { }
                            }
                            else if (objType == EntityTypes.WiringAccessory)
                            {
                                try { var hh = pars.Get(waHorizGuid); if (hh != null) offHoriz = hh.GetDoubleValue(); } catch { }
                                try { var vv = pars.Get(waVertGuid);  if (vv != null) offVert  = vv.GetDoubleValue(); } catch { }
                            }

                            // The host origin is moved along the host's X and Y axes. Example:
                            // origin (1000, 2000), axisX (0, 1), axisY (-1, 0), horizontal 300 and
                            // vertical 100 give cx = 1000 + 0 - 100 = 900 and cy = 2000 + 300 + 0
                            // = 2300.
                            var cx = origin.X + offHoriz * axisX.X + offVert * axisY.X;
                            var cy = origin.Y + offHoriz * axisX.Y + offVert * axisY.Y;

                            // The level comes from the candidate, then from the level parameter,
                            // then from the host's own LevelId.
                            var levelIdCurrent = candidate.levelId;
                            if (levelIdCurrent == 0)
                            {
                                try { var lp = pars.Get(levelIdParamGuid); if (lp != null) levelIdCurrent = lp.GetIntValue(); } catch { }
                            }
                            if (levelIdCurrent == 0 && hostLevel != null)
                            {
                                levelIdCurrent = hostLevel.LevelId;
                            }

                            const double objHalf = 0.05;
                            entries.Add(new SpatialIndexEntry
                            {
                                ObjectId = objectId,
                                LevelId = levelIdCurrent,
                                ObjectType = objType,
                                MinX = cx - objHalf,
                                MinY = cy - objHalf,
                                MaxX = cx + objHalf,
                                MaxY = cy + objHalf,
                                CenterX = cx,
                                CenterY = cy
                            });

                            _objectCenterCache[objectId] = (cx, cy, levelIdCurrent);
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn(ex, $"Placement-based position failed for hosted object {objectId}, fallback to GetObjects3D");
                            fallbackToGetObjects3D.Add(objectId);
                        }
                    }
                }

                // GetObjects3D — только для объектов, координаты которых не нашлись выше.
                if (fallbackToGetObjects3D.Count > 0)
                {
                    // Records how many objects needed the export, for the summary log.
                    hostedFallbackCount = fallbackToGetObjects3D.Count;
                    var hostedFallbackCallSw = Stopwatch.StartNew();

                    // Maps each fallback object to its type so exported meshes are handled per
                    // type; the ids are distinct because they come from the type index keys.
                    var fallbackTypeMap = hostedObjectsNeedingFallback.ToDictionary(x => x.objectId, x => x.objectType);
                    var awControlTypes = new[] { EntityTypes.LightingFixture, EntityTypes.WiringAccessory };

                    try
                    {
                        // Both DALI-filtered types are made sure to be in the type index, so the
                        // export scan below can recognize their ids for opportunistic caching.
                        foreach (var awControlType in awControlTypes)
                        {
                            EnsureObjectTypeIndex(awControlType, forceRebuild: false);
                        }

                        var dataExporter = _app?.Project?.DataExporter;
                        if (dataExporter != null)
                        {
                            var getObjects3DSw = Stopwatch.StartNew();
                            // GetObjects3D exports meshes for the whole model; its duration is
                            // logged apart from the scan.
                            var objects3DCollection = dataExporter.GetObjects3D();
                            getObjects3DSw.Stop();
                            getObjects3DCallMs += getObjects3DSw.ElapsedMilliseconds;

                            // An empty or missing export leaves every waiting object unresolved.
                            if (objects3DCollection != null && objects3DCollection.Count > 0)
                            {
                                objects3DCount = objects3DCollection.Count;
                                if (fallbackToGetObjects3D.Count > 0)
                                {
                                    var hostedFallbackScanSw = Stopwatch.StartNew();
                                    var collectionCount = objects3DCollection.Count;

                                    for (int i = 0; i < collectionCount; i++)
                                    {
                                        try
                                        {
                                            var obj3D = objects3DCollection.Get(i);
                                            if (obj3D == null) continue;

                                            var exportedId = obj3D.ModelObjectId;
                                            // A waiting object is processed and leaves the set
                                            // whether or not its mesh had vertices. Whatever
                                            // remains afterwards is the ids that were absent from
                                            // the export or threw.
                                            if (fallbackToGetObjects3D.Contains(exportedId))
                                            {
                                                hostedProcessedCount++;
                                                TryProcessExportedObject3D(obj3D, modelObjects, levelIdParamGuid, fallbackTypeMap, entries, fallbackToGetObjects3D);
                                                continue;
                                            }

                                            // Попутно кэшируем центры остальных AW-объектов из того же экспорта.
                                            if (_objectTypeIndex == null || !_objectTypeIndex.TryGetValue(exportedId, out var exportedType))
                                            {
                                                continue;
                                            }

                                            if (exportedType != EntityTypes.LightingFixture && exportedType != EntityTypes.WiringAccessory)
                                            {
                                                continue;
                                            }

                                            // Other exported objects are cached only if they are
                                            // lighting fixtures or wiring accessories known to the
                                            // type index, not yet centered, and passing the DALI
                                            // filter. Building the entry writes their center and
                                            // bounds caches even when the entry is not added
                                            // below.
                                            if (_objectCenterCache.ContainsKey(exportedId) ||
                                                !ShouldIndexAwControlObject(modelObjects, exportedId, exportedType) ||
                                                !TryCreateEntryFromExportedObject3D(obj3D, modelObjects, levelIdParamGuid, exportedType, out var opportunisticEntry))
                                            {
                                                continue;
                                            }

                                            opportunisticProcessedCount++;
                                            // The entry joins this build only for the target type
                                            // and a fitting level; entries of the other type live
                                            // on in the center cache and are picked up by that
                                            // type's next build. The added counter counts level
                                            // matches of both types.
                                            if (normalizedLevelScope == 0 || opportunisticEntry.LevelId == 0 || opportunisticEntry.LevelId == normalizedLevelScope)
                                            {
                                                opportunisticAddedCount++;
                                                if (exportedType == targetType)
                                                {
                                                    entries.Add(opportunisticEntry);
                                                }
                                            }
                                        }
                                        catch { }
                                    }

                                    hostedFallbackScanSw.Stop();
                                    hostedFallbackScanMs += hostedFallbackScanSw.ElapsedMilliseconds;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Warn(ex, "GetObjects3D fallback failed");
                    }
                    finally
                    {
                        hostedFallbackCallSw.Stop();
                        hostedFallbackCallMs += hostedFallbackCallSw.ElapsedMilliseconds;
                        // Objects still in the set at this point get no entry in this build and no
                        // cached center.
                        hostedUnresolvedCount = fallbackToGetObjects3D.Count;
                    }
                }
            }

            // An all-levels scan replaces every earlier level scope of this type, and a level scan
            // replaces the type's all-levels scope, so no object is merged into the index twice. A
            // level scan leaves the other level scopes of the type in place.
            if (normalizedLevelScope <= 0)
            {
                // Скан по всем уровням заменяет прежние scope этого типа.
                var staleAwEntryKeys = _spatialIndexEntriesByScope.Keys
                    .Where(k => k.StartsWith(targetType.ToString("D") + ":", StringComparison.Ordinal))
                    .ToList();
                foreach (var key in staleAwEntryKeys)
                {
                    _spatialIndexEntriesByScope.Remove(key);
                }
            }
            else
            {
                // Скан одного уровня заменяет scope всех уровней этого типа.
                _spatialIndexEntriesByScope.Remove(allLevelsScopeKey);
            }

            // The new entries replace this scope. The index is then built from the union of all
            // scopes, so scopes of other types and levels stay queryable.
            _spatialIndexEntriesByScope[scopeKey] = entries;
            var mergedEntries = _spatialIndexEntriesByScope.Values.SelectMany(x => x).ToList();
            _spatialIndex.Build(mergedEntries);
            entriesCount = entries.Count;
            totalEntriesCount = mergedEntries.Count;
            _spatialIndexModelId = modelId;
            _spatialIndexDirty = false;
            // After a successful build the ready set mirrors the entry map key for key.
            _spatialIndexScopes.Clear();
            foreach (var key in _spatialIndexEntriesByScope.Keys) _spatialIndexScopes.Add(key);

            log.Debug("Spatial index built target={0}, level={1}, targetEntries={2}, totalEntries={3}", objectTypeLabel, normalizedLevelScope, entries.Count, mergedEntries.Count);
        }
        catch (Exception ex)
        {
            // Any failure discards the index and every scope, so the next call starts from a new
            // index.
            log.Warn(ex, "EnsureSpatialIndex failed");
            _spatialIndex = null;
            _spatialIndexModelId = null;
            _spatialIndexDirty = true;
            _spatialIndexScopes.Clear();
            _spatialIndexEntriesByScope.Clear();
        }
        finally
        {
            sw.Stop();
            // The fallback summary is logged only when at least one object needed the export.
            if (hostedFallbackCount > 0)
            {
                log.Debug(
                    "GetObjects3D fallback target={0} requested={1} processed={2} opportunisticProcessed={3} opportunisticAdded={4} unresolved={5} objects3D={6} callElapsed={7}ms scanElapsed={8}ms elapsed={9}ms",
                    objectTypeLabel,
                    hostedFallbackCount,
                    hostedProcessedCount,
                    opportunisticProcessedCount,
                    opportunisticAddedCount,
                    hostedUnresolvedCount,
                    objects3DCount,
                    getObjects3DCallMs,
                    hostedFallbackScanMs,
                    hostedFallbackCallMs);
            }
            if (cacheHit)
            {
                log.Debug("EnsureSpatialIndex target={0} level={1} cacheHit=True entries={2} elapsed={3}ms", objectTypeLabel, normalizedLevelScope, _spatialIndex?.Count ?? 0, sw.ElapsedMilliseconds);
            }
            else
            {
                log.Debug(
                    "EnsureSpatialIndex target={0} level={1} entries={2} totalEntries={3} placementFallback={4} fallback3D={5} unresolved3D={6} awPrefiltered={7} elapsed={8}ms cacheHit=False",
                    objectTypeLabel,
                    normalizedLevelScope,
                    entriesCount,
                    totalEntriesCount,
                    hostedPlacementFallbackCount,
                    hostedFallbackCount,
                    hostedUnresolvedCount,
                    hostedAwPrefilteredCount,
                    sw.ElapsedMilliseconds);
            }
        }
    }

    /// <summary>
    /// Defaults to lighting fixtures on all levels.
    /// </summary>
    public void EnsureSpatialIndex(bool forceRebuild = false)
    {
        EnsureSpatialIndex(EntityTypes.LightingFixture, forceRebuild);
    }

    /// <summary>
    /// Получает позицию объекта от placement перекрытия на его уровне
    /// плюс смещения объекта по осям этого placement.
    /// </summary>
    private bool TryGetPositionFromLevelFloor(
        IModelObjectCollection modelObjects,
        IParameterContainer pars,
        int objId,
        Guid objType,
        List<SpatialIndexEntry> entries,
        Guid levelIdParamGuid,
        Guid lfHorizGuid,
        Guid lfVertGuid,
        Guid waHorizGuid,
        Guid waVertGuid)
    {
        try
        {
            // Step 1: Get level ID from the level parameter
            var levelId = 0;
            try
            {
                var p = pars?.Get(levelIdParamGuid);
                if (p != null) levelId = p.GetIntValue();
            }
            catch { }

            // The level comes only from the level parameter; without a positive value no floor can
            // be chosen.
            if (levelId <= 0) return false;

            // Step 2: Get source floor (any Floor object on the target level)
            IPlacement3D? sourcePlacement = null;
            // Walks the whole model for the first Floor on that level that has a placement; floors
            // without one are passed over.
            for (int i = 0; i < modelObjects.Count; i++)
            {
                var obj = modelObjects.GetByIndex(i);
                if (obj?.ObjectType != EntityTypes.Floor) continue;

                var levelFloorObject = obj as ILevelObject;
                if (levelFloorObject == null || levelFloorObject.LevelId != levelId) continue;

                sourcePlacement = levelFloorObject.GetPlacement();
                if (sourcePlacement != null) break;
            }

            if (sourcePlacement == null) return false;

            // Step 3: Read locking offset from object parameters
            double offHoriz = 0.0, offVert = 0.0;
            if (objType == EntityTypes.LightingFixture)
            {
                try { var p = pars.Get(lfHorizGuid); if (p != null) offHoriz = p.GetDoubleValue(); } catch { }
                try { var p = pars.Get(lfVertGuid);  if (p != null) offVert   = p.GetDoubleValue(); } catch { }
            }
            else if (objType == EntityTypes.WiringAccessory)
            {
                try { var p = pars.Get(waHorizGuid); if (p != null) offHoriz = p.GetDoubleValue(); } catch { }
                try { var p = pars.Get(waVertGuid);  if (p != null) offVert   = p.GetDoubleValue(); } catch { }
            }

            // The point is the floor origin moved along the floor's X and Y axes by the object's
            // offsets. Example: origin (0, 0), axes (1, 0) and (0, 1), offsets 200 and 50 give
            // (200, 50).
            var sourceOrigin = sourcePlacement.Origin;
            var axisX = sourcePlacement.AxisX;
            var axisY = sourcePlacement.AxisY;

            // Step 4: Compute mark position
            var cx = sourceOrigin.X + offHoriz * axisX.X + offVert * axisY.X;
            var cy = sourceOrigin.Y + offHoriz * axisX.Y + offVert * axisY.Y;

            const double objHalf = 0.05;
            entries.Add(new SpatialIndexEntry
            {
                ObjectId = objId,
                LevelId = levelId,
                ObjectType = objType,
                MinX = cx - objHalf,
                MinY = cy - objHalf,
                MaxX = cx + objHalf,
                MaxY = cy + objHalf,
                CenterX = cx,
                CenterY = cy
            });

            // The parameter level is cached with the center so later level filters can use it.
            _objectCenterCache[objId] = (cx, cy, levelId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, $"TryGetPositionFromLevelFloor failed for object {objId}");
            return false;
        }
    }

    /// <summary>
    /// Hosted fallback через глобальные offset-параметры: первая пара значений,
    /// похожая на глобальную точку модели, принимается как позиция объекта.
    /// </summary>
    private bool TryGetPositionFromGlobalOffsetParameters(
        IParameterContainer pars,
        int objId,
        Guid objType,
        int knownLevelId,
        List<SpatialIndexEntry> entries,
        Guid levelIdParamGuid,
        Guid lfHorizGuid,
        Guid lfVertGuid,
        Guid waHorizGuid,
        Guid waVertGuid,
        Guid elemHorizGuid,
        Guid elemVertGuid)
    {
        // Missing or unreadable parameters read as 0, which the checks below treat as absent.
        double ReadDouble(Guid guid)
        {
            try
            {
                var p = pars.Get(guid);
                return p != null ? p.GetDoubleValue() : 0.0;
            }
            catch
            {
                return 0.0;
            }
        }

        try
        {
            if (pars == null)
            {
                return false;
            }

            // Candidates are tried in order: the general element pair first, then the pair for the
            // object's own type. A pair with both values within 1e-9 of zero is not a candidate.
            var candidates = new List<(double x, double y, string label)>();

            var elemX = ReadDouble(elemHorizGuid);
            var elemY = ReadDouble(elemVertGuid);
            if (Math.Abs(elemX) > 1e-9 || Math.Abs(elemY) > 1e-9)
            {
                candidates.Add((elemX, elemY, "ElementOffset"));
            }

            if (objType == EntityTypes.LightingFixture)
            {
                var x = ReadDouble(lfHorizGuid);
                var y = ReadDouble(lfVertGuid);
                if (Math.Abs(x) > 1e-9 || Math.Abs(y) > 1e-9)
                {
                    candidates.Add((x, y, "LightingFixtureOffset"));
                }
            }
            else if (objType == EntityTypes.WiringAccessory)
            {
                var x = ReadDouble(waHorizGuid);
                var y = ReadDouble(waVertGuid);
                if (Math.Abs(x) > 1e-9 || Math.Abs(y) > 1e-9)
                {
                    candidates.Add((x, y, "WiringAccessoryOffset"));
                }
            }

            // The first candidate that looks like a global point wins and the rest are ignored.
            foreach (var candidate in candidates)
            {
                if (!LooksLikeGlobalModelPoint(candidate.x, candidate.y))
                {
                    continue;
                }

                // The level falls back to the level parameter when the caller had none.
                var levelId = knownLevelId;
                if (levelId == 0)
                {
                    try
                    {
                        var lp = pars.Get(levelIdParamGuid);
                        if (lp != null) levelId = lp.GetIntValue();
                    }
                    catch { }
                }

                const double objHalf = 0.05;
                entries.Add(new SpatialIndexEntry
                {
                    ObjectId = objId,
                    LevelId = levelId,
                    ObjectType = objType,
                    MinX = candidate.x - objHalf,
                    MinY = candidate.y - objHalf,
                    MaxX = candidate.x + objHalf,
                    MaxY = candidate.y + objHalf,
                    CenterX = candidate.x,
                    CenterY = candidate.y
                });

                _objectCenterCache[objId] = (candidate.x, candidate.y, levelId);
                _logger.Debug(
                    "PositionFromGlobalOffset object={0} type={1} source={2} x={3:F3} y={4:F3} level={5}",
                    objId,
                    ObjectTypeLabel(objType),
                    candidate.label,
                    candidate.x,
                    candidate.y,
                    levelId);
                return true;
            }
        }
        catch
        {
        }

        // Any exception, or no acceptable candidate, returns false so the caller moves on to the
        // next source.
        return false;
    }

    /// <summary>
    /// Rejects NaN, infinities and the origin; otherwise one coordinate must reach the threshold in
    /// absolute value. Example: (12000, 5) is accepted and (500, 300) is not.
    /// </summary>
    private static bool LooksLikeGlobalModelPoint(double x, double y)
    {
        if (double.IsNaN(x) || double.IsNaN(y) || double.IsInfinity(x) || double.IsInfinity(y))
        {
            return false;
        }

        if (Math.Abs(x) < 1e-9 && Math.Abs(y) < 1e-9)
        {
            return false;
        }

        // Принимаем только точки, удалённые от начала координат хотя бы по одной оси на 10000 и более.
        return Math.Abs(x) >= 10000.0 || Math.Abs(y) >= 10000.0;
    }

    /// <summary>
    /// Writes one debug line listing up to 80 non-empty parameter values as "guid:ValueType=text",
    /// joined by " || ", to show which parameters a label-less object carries. Every failure is
    /// swallowed.
    /// </summary>
    private void LogHostedFallbackParameterSample(IModelObject obj, IParameterContainer pars, int objId, Guid objType)
    {
        try
        {
            if (pars == null)
            {
                return;
            }

            var ids = pars.GetIds();
            if (ids == null)
            {
                return;
            }

            var sampleValues = new List<string>();
            for (int i = 0; i < ids.Count && sampleValues.Count < 80; i++)
            {
                try
                {
                    var guid = ids.Get(i);
                    var p = pars.Get(guid);
                    if (p == null) continue;

                    string? text = null;
                    // Value types are recognized by a substring of the enum name; doubles and ints
                    // equal to zero are left out of the sample.
                    var valueType = p.ValueType.ToString();
                    try
                    {
                        if (valueType.IndexOf("Double", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            var d = p.GetDoubleValue();
                            if (Math.Abs(d) > 1e-9)
                                text = d.ToString("F3", CultureInfo.InvariantCulture);
                        }
                        else if (valueType.IndexOf("Int", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            var n = p.GetIntValue();
                            if (n != 0)
                                text = n.ToString(CultureInfo.InvariantCulture);
                        }
                        else if (valueType.IndexOf("String", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            text = RengaPropertyHelper.TryGetParameterAsString(p);
                        }
                        else
                        {
                            text = RengaPropertyHelper.TryGetParameterAsString(p);
                        }
                    }
                    catch
                    {
                        // When a typed read throws, the value is read as a string instead.
                        text = RengaPropertyHelper.TryGetParameterAsString(p);
                    }

                    if (string.IsNullOrWhiteSpace(text))
                    {
                        continue;
                    }

                    sampleValues.Add($"{guid:D}:{valueType}={text}");
                }
                catch
                {
                }
            }

            _logger.Debug(
                "HostedFallbackParamsSample object={0} type={1} name={2} params={3}",
                objId,
                ObjectTypeLabel(objType),
                obj?.Name ?? string.Empty,
                string.Join(" || ", sampleValues));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Определяет позицию объекта как среднее XY-координат его портов.
    /// Returns false on any failure (caller will fall back to GetObjects3D).
    /// </summary>
    private bool TryGetPositionFromPorts(
        object? rawModelObject,
        IParameterContainer pars,
        int objId,
        Guid objType,
        List<SpatialIndexEntry> entries,
        Guid levelIdParamGuid)
    {
        // On the legacy port placement runtime ports are not read at all, and the caller goes on
        // to the next source.
        if (RengaPlacementHelper.IsLegacyPortPlacementRuntime)
        {
            return false;
        }

        try
        {
            // 1. Get list of ports
            var ports = rawModelObject as IEntityWithPorts;
            // Only objects that expose ports, and have at least one, qualify.
            if (ports == null || ports.Count == 0)
            {
                return false;
            }

            double sumX = 0.0, sumY = 0.0;
            int count = 0;
            for (int i = 0; i < ports.Count; i++)
            {
                var port = ports.GetByIndex(i);
                if (port == null) continue;

                // A port whose point can't be resolved is skipped; if the runtime reports legacy
                // placement at that moment, the loop stops and only the ports read so far count.
                if (!RengaPlacementHelper.TryResolvePortPointXy(rawModelObject, port, out var px, out var py))
                {
                    if (!RengaPlacementHelper.IsLegacyPortPlacementRuntime)
                    {
                        continue;
                    }

                    break;
                }

                sumX += px;
                sumY += py;
                count++;
            }

            if (count == 0)
            {
                return false;
            }

            // The center is the mean of the resolved port points: ports at (0, 0) and (10, 4) give
            // (5, 2).
            var cx = sumX / count;
            var cy = sumY / count;

            // The level comes only from the level parameter and stays 0 when it is missing.
            var levelId = 0;
            try
            {
                var p = pars?.Get(levelIdParamGuid);
                if (p != null) levelId = p.GetIntValue();
            }
            catch { }

            const double objHalf = 0.05;
            entries.Add(new SpatialIndexEntry
            {
                ObjectId = objId,
                LevelId = levelId,
                ObjectType = objType,
                MinX = cx - objHalf,
                MinY = cy - objHalf,
                MaxX = cx + objHalf,
                MaxY = cy + objHalf,
                CenterX = cx,
                CenterY = cy
            });

            _objectCenterCache[objId] = (cx, cy, levelId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, $"TryGetPositionFromPorts failed for object {objId}");
            return false;
        }
    }

    /// <summary>
    /// Turns one exported mesh into an entry for an object waiting in fallbackToGetObjects3D and
    /// removes the id from the set in both outcomes. Ids not waiting return false without any
    /// change.
    /// </summary>
    private bool TryProcessExportedObject3D(IExportedObject3D obj3D, IModelObjectCollection modelObjects,
        Guid levelIdParamGuid, Dictionary<int, Guid> fallbackTypeMap, List<SpatialIndexEntry> entries,
        HashSet<int> fallbackToGetObjects3D)
    {
        if (obj3D == null) return false;

        var exportedId = obj3D.ModelObjectId;
        if (!fallbackToGetObjects3D.Contains(exportedId))
        {
            return false;
        }

        // An id missing from the type map gets Guid.Empty, which selects the centroid rule below.
        var objType = Guid.Empty;
        if (!fallbackTypeMap.TryGetValue(exportedId, out objType))
        {
            objType = Guid.Empty;
        }

        if (!TryCreateEntryFromExportedObject3D(obj3D, modelObjects, levelIdParamGuid, objType, out var entry))
        {
            fallbackToGetObjects3D.Remove(exportedId);
            return false;
        }

        entries.Add(entry);
        fallbackToGetObjects3D.Remove(exportedId);
        return true;
    }

    /// <summary>
    /// Visits every vertex of every grid of every mesh. Bounds use all vertices, the centroid uses
    /// only the first 500, and wiring accessories take the first vertex instead of the centroid.
    /// Example: vertices (0,0), (2,0), (2,2), (0,2) give centroid (1, 1) and bounds 0..2, while a
    /// wiring accessory with the same mesh gets (0, 0).
    /// </summary>
    private bool TryCreateEntryFromExportedObject3D(IExportedObject3D obj3D, IModelObjectCollection modelObjects,
        Guid levelIdParamGuid, Guid objectType, out SpatialIndexEntry entry)
    {
        entry = null!;

        if (obj3D == null) return false;

        var id = obj3D.ModelObjectId;
        double sumX = 0.0, sumY = 0.0;
        double minLocalX = double.PositiveInfinity, minLocalY = double.PositiveInfinity;
        double maxLocalX = double.NegativeInfinity, maxLocalY = double.NegativeInfinity;
        bool hasFirstVertex = false;
        double firstVertexX = 0.0, firstVertexY = 0.0;
        int collectedVertexCount = 0, samples = 0;

        // Caps the work of summing on dense meshes; vertices past the cap still widen the bounds.
        const int MaxSamples = 500;
        for (int mi = 0; mi < obj3D.MeshCount; mi++)
        {
            var mesh = obj3D.GetMesh(mi);
            if (mesh == null) continue;

            for (int gi = 0; gi < mesh.GridCount; gi++)
            {
                var grid = mesh.GetGrid(gi);
                if (grid == null) continue;

                for (int vi = 0; vi < grid.VertexCount; vi++)
                {
                    var p = grid.GetVertex(vi);
                    if (!hasFirstVertex)
                    {
                        firstVertexX = p.X;
                        firstVertexY = p.Y;
                        hasFirstVertex = true;
                    }

                    collectedVertexCount++;
                    if (samples < MaxSamples)
                    {
                        sumX += p.X;
                        sumY += p.Y;
                        samples++;
                    }

                    minLocalX = Math.Min(minLocalX, p.X);
                    minLocalY = Math.Min(minLocalY, p.Y);
                    maxLocalX = Math.Max(maxLocalX, p.X);
                    maxLocalY = Math.Max(maxLocalY, p.Y);
                }
            }
        }

        // A mesh with no vertices yields no entry and writes no cache.
        if (collectedVertexCount == 0)
        {
            return false;
        }

        double cx;
        double cy;
        if (objectType == EntityTypes.WiringAccessory && hasFirstVertex)
        {
            cx = firstVertexX;
            cy = firstVertexY;
        }
        else
        {
            cx = sumX / samples;
            cy = sumY / samples;
        }

        // The level comes from the model object's level parameter, then from its LevelId; any
        // failure leaves 0.
        var lvl = 0;
        try
        {
            var host = modelObjects.GetById(id);
            if (host?.GetParameters() is { } hostPars)
            {
                try
                {
                    var p = hostPars.Get(levelIdParamGuid);
                    if (p != null) lvl = p.GetIntValue();
                }
                catch { }
            }

            if (lvl == 0 && host is ILevelObject levelObject)
            {
                lvl = levelObject.LevelId;
            }
        }
        catch { }

        var halfSize = 0.05;
        entry = new SpatialIndexEntry
        {
            ObjectId = id,
            LevelId = lvl,
            ObjectType = objectType,
            MinX = cx - halfSize,
            MinY = cy - halfSize,
            MaxX = cx + halfSize,
            MaxY = cy + halfSize,
            CenterX = cx,
            CenterY = cy
        };
        // Both caches are written here, so a call meant only to build an entry still warms center
        // and bounds.
        _objectCenterCache[id] = (cx, cy, lvl);
        _objectBoundsCache[id] = (minLocalX, minLocalY, maxLocalX, maxLocalY, cx, cy);
        return true;
    }

    /// <summary>
    /// Получает координаты объекта по ID (с кэшированием).
    /// </summary>
    public bool TryGetObjectCenter(int objectId, out double x, out double y)
    {
        // A cached center wins, whichever path produced it; otherwise only the placement origin is
        // tried, and a found origin is cached with the object's level.
        if (_objectCenterCache.TryGetValue(objectId, out var cached))
        {
            x = cached.Item1;
            y = cached.Item2;
            return true;
        }

        // Outputs are 0 whenever the method returns false.
        x = y = 0;

        try
        {
            var model = _app?.Project?.Model;
            if (model == null) return false;

            var modelObjects = model.GetObjects();
            var modelObject = modelObjects.GetById(objectId);
            if (modelObject == null) return false;

            var levelObject = modelObject as ILevelObject;
            if (levelObject == null) return false;

            var placement = levelObject.GetPlacement();
            if (placement == null) return false;

            var origin = placement.Origin;
            x = origin.X;
            y = origin.Y;
            var lvl = levelObject.LevelId;

            _objectCenterCache[objectId] = (x, y, lvl);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Answers from the bounds cache alone, which only the exported-mesh path fills. Objects placed
    /// any other way return false with all outputs 0 until CacheObjectCentersFromExportedGeometry
    /// covers them.
    /// </summary>
    public bool TryGetObjectBounds(int objectId, out double minX, out double minY, out double maxX, out double maxY, out double centerX, out double centerY)
    {
        if (_objectBoundsCache.TryGetValue(objectId, out var cached))
        {
            minX = cached.minX;
            minY = cached.minY;
            maxX = cached.maxX;
            maxY = cached.maxY;
            centerX = cached.centerX;
            centerY = cached.centerY;
            return true;
        }

        minX = minY = maxX = maxY = centerX = centerY = 0;
        return false;
    }

    /// <summary>
    /// Прогревает exported-mesh center и bounds только для requested object IDs.
    /// </summary>
    public int CacheObjectCentersFromExportedGeometry(IReadOnlyDictionary<int, Guid> requestedObjects, bool scanWholeExportOnCorridorMiss = true)
    {
        try
        {
            // Caches left from another model are dropped before any cached value is trusted.
            CheckAndHandleModelChange();

            if (requestedObjects == null || requestedObjects.Count == 0)
            {
                return 0;
            }

            // An id stays pending unless both its center and its bounds are cached; a center from
            // placement alone is not enough.
            var pending = requestedObjects
                .Where(pair => !_objectCenterCache.ContainsKey(pair.Key) || !_objectBoundsCache.ContainsKey(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value);
            if (pending.Count == 0)
            {
                return 0;
            }

            var modelObjects = _app?.Project?.Model?.GetObjects();
            var objects3D = _app?.Project?.DataExporter?.GetObjects3D();
            if (modelObjects == null || objects3D == null)
            {
                return 0;
            }

            var exportCount = objects3D.Count;
            if (exportCount == 0)
            {
                return 0;
            }

            // The same level parameter identifier that EnsureSpatialIndex uses.
            var levelIdParameter = new Guid("8cdf2e5b-03f7-4101-9b43-93b9da18f411");
            var cached = 0;

            // Индексы экспорта обычно идут в порядке id объектов модели:
            // сначала пробуем окрестности предполагаемого индекса.
            var checkedIndices = new HashSet<int>();
            var firstModelObjectId = 0;
            var indexBias = 0;

            // Reads each export position at most once and returns true only when the object there
            // was pending. In that case it updates indexBias from the observed position and
            // removes the id from pending even if no entry could be built.
            bool TryProcessAtIndex(int index)
            {
                if (index < 0 || index >= exportCount || !checkedIndices.Add(index))
                {
                    return false;
                }

                IExportedObject3D? obj3D;
                try
                {
                    obj3D = objects3D.Get(index);
                }
                catch
                {
                    return false;
                }

                if (obj3D == null || !pending.TryGetValue(obj3D.ModelObjectId, out var objType))
                {
                    return false;
                }

                if (firstModelObjectId > 0)
                {
                    // The bias is the gap between the observed position and the plain id
                    // difference. Example: anchor id 100 and id 150 found at position 47 give 47 -
                    // 50 = -3.
                    indexBias = index - (obj3D.ModelObjectId - firstModelObjectId);
                }

                if (TryCreateEntryFromExportedObject3D(obj3D, modelObjects, levelIdParameter, objType, out _))
                {
                    cached++;
                }

                pending.Remove(obj3D.ModelObjectId);
                return true;
            }

            try
            {
                // The first exported object's model id anchors the guesses; if it can't be read,
                // the corridor search is skipped and only the full scan remains.
                var firstObj3D = objects3D.Get(0);
                if (firstObj3D != null)
                {
                    firstModelObjectId = firstObj3D.ModelObjectId;
                }
            }
            catch
            {
            }

            if (firstModelObjectId > 0 && pending.Count > 0)
            {
                foreach (var modelObjectId in pending.Keys.ToArray())
                {
                    if (!pending.ContainsKey(modelObjectId))
                    {
                        continue;
                    }

                    // The guess is the model id minus the anchor id plus the latest bias, clamped
                    // to the export range. Example: anchor 100, bias -3, id 250 gives position
                    // 147.
                    var guessedIndex = modelObjectId - firstModelObjectId + indexBias;
                    if (guessedIndex < 0) guessedIndex = 0;
                    else if (guessedIndex >= exportCount) guessedIndex = exportCount - 1;

                    // Window shifts follow ((window + 1) / 2) * 50 with the sign alternating:
                    // window 1 gives +50, 2 gives -50, 3 gives +100 and 4 gives -100.
                    for (var window = 0; window <= ExportIndexMaxShiftWindows && pending.ContainsKey(modelObjectId); window++)
                    {
                        var shift = window == 0
                            ? 0
                            : ((window + 1) / 2) * ExportIndexProbeRadius * (window % 2 == 1 ? 1 : -1);
                        var center = guessedIndex + shift;

                        // Around each probe center the positions tried are center, then center-1,
                        // center+1 and so on out to 50 on either side, stopping once the object is
                        // found; positions already read are skipped.
                        for (var offset = 0; offset <= ExportIndexProbeRadius && pending.ContainsKey(modelObjectId); offset++)
                        {
                            if (offset == 0)
                            {
                                TryProcessAtIndex(center);
                                continue;
                            }

                            TryProcessAtIndex(center - offset);
                            // Stops early once the last pending object has been found.
                            if (pending.Count == 0)
                            {
                                break;
                            }

                            TryProcessAtIndex(center + offset);
                        }
                    }

                    if (pending.Count == 0)
                    {
                        break;
                    }
                }
            }

            // With the full scan turned off, objects missed by the corridor stay uncached and the
            // count so far is returned.
            if (!scanWholeExportOnCorridorMiss)
            {
                return cached;
            }

            // Полный скан дозаполняет оставшиеся center/bounds.
            for (var i = 0; i < exportCount && pending.Count > 0; i++)
            {
                // The full scan skips positions the corridor already read and stops once nothing
                // is pending.
                if (!checkedIndices.Contains(i))
                {
                    TryProcessAtIndex(i);
                }
            }

            // Counts entries actually built, which can be fewer than the objects removed from
            // pending.
            return cached;
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Targeted exported-center cache failed");
            return 0;
        }
    }

    /// <summary>
    /// Collects objects inside the room:
    /// polygon AABB -> spatial candidates -> PointInPolygon.
    /// </summary>
    public List<(IModelObject obj, double x, double y)> CollectModelObjectsInsideRoom(RoomPerimeterData room, Guid targetType)
    {
        var result = new List<(IModelObject obj, double x, double y)>();
        if (room == null)
        {
            return result;
        }

        // Within a preview scope the same room and type return the stored list object itself, not
        // a copy.
        var queryKey = (room.ObjectId, targetType);
        if (_previewScopeActive && _previewObjectQueryCache.TryGetValue(queryKey, out var cachedPreview))
        {
            return cachedPreview;
        }

        try
        {
            var model = _app?.Project?.Model;
            if (model == null) return result;

            var polygon = _getRoomPolygon(room);
            // Fewer than four outline points give an empty result, and nothing is cached for it.
            if (polygon == null || polygon.Count < 4)
            {
                return result;
            }

            var roomLevelId = room.LevelId;
            // Both indexes are brought up to date for the room's level before the query; the
            // spatial scope covers only that level unless a ready all-levels scope already exists.
            EnsureObjectTypeIndex(targetType, forceRebuild: false);
            EnsureSpatialIndex(targetType, roomLevelId, forceRebuild: false);

            // Axis-aligned bounding box of the outline, used to narrow candidates before the exact
            // polygon test.
            var roomMinX = polygon[0].Item1;
            var roomMaxX = polygon[0].Item1;
            var roomMinY = polygon[0].Item2;
            var roomMaxY = polygon[0].Item2;
            for (int i = 1; i < polygon.Count; i++)
            {
                var p = polygon[i];
                if (p.Item1 < roomMinX) roomMinX = p.Item1;
                if (p.Item1 > roomMaxX) roomMaxX = p.Item1;
                if (p.Item2 < roomMinY) roomMinY = p.Item2;
                if (p.Item2 > roomMaxY) roomMaxY = p.Item2;
            }

            List<SpatialIndexEntry> candidateEntries;
            // A non-empty index is queried by box, type and the room's level. A missing or empty
            // index falls back to the center cache, and that path keeps only entries whose level
            // equals the room level exactly.
            if (_spatialIndex != null && _spatialIndex.Count > 0)
            {
                candidateEntries = _spatialIndex.Query(roomMinX, roomMinY, roomMaxX, roomMaxY, targetType, roomLevelId);
            }
            else
            {
                candidateEntries = BuildCandidatesFromExportIndex(roomMinX, roomMinY, roomMaxX, roomMaxY, targetType);
                candidateEntries = candidateEntries.Where(c => c.LevelId == roomLevelId).ToList();
            }

            var modelObjects = model.GetObjects();
            foreach (var entry in candidateEntries)
            {
                var x = entry.CenterX;
                var y = entry.CenterY;
                // Only the center point is tested against the outline, so an object counts as
                // inside when its center is; ids that no longer resolve in the model are dropped.
                if (PolygonOperations.PointInPolygon(polygon, x, y))
                {
                    var modelObject = modelObjects?.GetById(entry.ObjectId);
                    if (modelObject != null)
                    {
                        result.Add((modelObject, x, y));
                    }
                }
            }

            if (_previewScopeActive)
            {
                // Only a completed query is cached; after an exception the partial result is
                // returned without being cached.
                _previewObjectQueryCache[queryKey] = result;
            }
        }
        catch
        {
        }

        return result;
    }

    /// <summary>
    /// Строит кандидатов из кэша центров объектов (ObjectTypeIndex + ObjectCenterCache).
    /// Используется, когда SpatialIndex отсутствует или пуст.
    /// </summary>
    private List<SpatialIndexEntry> BuildCandidatesFromExportIndex(double minX, double minY, double maxX, double maxY, Guid targetType)
    {
        // Scans the type index for ids of the type whose cached center lies in the box widened by
        // 1e-6, and returns zero-size entries at those centers. Ids without a cached center are
        // not found by this path.
        var result = new List<SpatialIndexEntry>();

        if (_objectTypeIndex == null || _objectTypeIndex.Count == 0)
        {
            return result;
        }

        foreach (var kv in _objectTypeIndex)
        {
            if (kv.Value != targetType)
            {
                continue;
            }

            if (!_objectCenterCache.TryGetValue(kv.Key, out var center))
            {
                continue;
            }

            var cx = center.Item1;
            var cy = center.Item2;
            var lvl = center.Item3;

            // Попадает ли центр объекта в AABB полигона комнаты.
            if (cx < minX - 1e-6 || cx > maxX + 1e-6 || cy < minY - 1e-6 || cy > maxY + 1e-6)
            {
                continue;
            }

            result.Add(new SpatialIndexEntry
            {
                ObjectId = kv.Key,
                LevelId = lvl,
                ObjectType = targetType,
                CenterX = cx,
                CenterY = cy,
                MinX = cx,
                MaxX = cx,
                MinY = cy,
                MaxY = cy
            });
        }

        return result;
    }

    /// <summary>
    /// Детектирует DALI-светильники внутри помещения.
    /// Возвращает их координаты (x, y).
    /// </summary>
    public List<(double x, double y)> DetectLightingFixturesInsideRoom(RoomPerimeterData room)
    {
        // Keeps only the coordinates of the DALI-filtered fixtures.
        var daliObjs = CollectDaliLightingFixturesInsideRoom(room);
        var points = new List<(double x, double y)>(daliObjs.Count);
        foreach (var o in daliObjs)
        {
            points.Add((o.x, o.y));
        }
        return points;
    }

    private List<(IModelObject obj, double x, double y)> CollectDaliLightingFixturesInsideRoom(RoomPerimeterData? room)
    {
        var sw = Stopwatch.StartNew();
        var roomId = room?.ObjectId ?? 0;
        // Keyed by room id alone, because the type is fixed to lighting fixtures.
        if (_previewScopeActive && room != null && _previewDaliLightingCache.TryGetValue(room.ObjectId, out var cached))
        {
            sw.Stop();
            _logger.Debug("LightDetect room={0} count={1} elapsed={2}ms cacheHit=True", roomId, cached.Count, sw.ElapsedMilliseconds);
            return cached;
        }
        var raw = CollectModelObjectsInsideRoom(room, EntityTypes.LightingFixture);
        var daliObjs = new List<(IModelObject obj, double x, double y)>(raw.Count);
        foreach (var o in raw)
        {
            try
            {
                // A fixture whose check returns false or throws is left out.
                if (!_awFilter.IsDaliLightingFixture(o.obj))
                {
                    continue;
                }
            }
            catch
            {
                continue;
            }
            daliObjs.Add(o);
        }

        if (_previewScopeActive && room != null)
        {
            _previewDaliLightingCache[room.ObjectId] = daliObjs;
        }
        sw.Stop();
        _logger.Debug("LightDetect room={0} count={1} elapsed={2}ms cacheHit=False", roomId, daliObjs.Count, sw.ElapsedMilliseconds);
        return daliObjs;
    }

    public List<(double x, double y, string addr)> DetectLightingFixturesInsideRoomWithAddr(
        RoomPerimeterData room,
        string[]? addrSynonyms)
    {
        var sw = Stopwatch.StartNew();
        var roomId = room?.ObjectId ?? 0;
        // The key pairs the room id with the joined synonym list, so one room asked with different
        // synonyms is cached separately.
        var synonymsKey = BuildSynonymsKey(addrSynonyms);
        var cacheKey = (roomId, synonymsKey);
        if (_previewScopeActive && room != null && _previewLightingAddrCache.TryGetValue(cacheKey, out var cached))
        {
            sw.Stop();
            _logger.Debug("LightDetect room={0} count={1} withAddr=True elapsed={2}ms cacheHit=True", roomId, cached.Count, sw.ElapsedMilliseconds);
            return cached;
        }

        var daliObjs = CollectDaliLightingFixturesInsideRoom(room);
        var result = new List<(double x, double y, string addr)>(daliObjs.Count);
        foreach (var o in daliObjs)
        {
            string? addrRaw = null;
            // Without synonyms, or when the lookup fails or finds nothing, the address is an empty
            // string.
            if (addrSynonyms != null && addrSynonyms.Length > 0)
            {
                try
                {
                    addrRaw = RengaPropertyHelper.TryGetPropertyValueBySynonymNames(o.obj?.GetProperties(), addrSynonyms);
                }
                catch
                {
                }
            }
            result.Add((o.x, o.y, addrRaw ?? ""));
        }

        if (_previewScopeActive && room != null)
        {
            _previewLightingAddrCache[cacheKey] = result;
        }
        sw.Stop();
        _logger.Debug("LightDetect room={0} count={1} withAddr=True elapsed={2}ms cacheHit=False", roomId, result.Count, sw.ElapsedMilliseconds);

        return result;
    }

    /// <summary>
    /// Детектирует DALI-светильники внутри помещения с адресацией.
    /// Возвращает (x, y, Cab, Lin, Dev) для группировки.
    /// </summary>
    public List<(double x, double y, string cab, string lin, string dev)> DetectLightingFixturesInsideRoomWithAddressing(
        RoomPerimeterData room,
        string[]? cabSynonyms,
        string[]? linSynonyms,
        string[]? devSynonyms)
    {
        // Each of the three values is looked up by its own synonym list. A failure keeps the
        // values read before it and leaves the rest empty, and these results are not cached here.
        var daliObjs = CollectDaliLightingFixturesInsideRoom(room);
        var result = new List<(double x, double y, string cab, string lin, string dev)>();

        foreach (var o in daliObjs)
        {
            string cab = "", lin = "", dev = "";
            try
            {
                var props = o.obj?.GetProperties();
                if (props != null)
                {
                    cab = RengaPropertyHelper.TryGetPropertyValueBySynonymNames(props, cabSynonyms) ?? "";
                    lin = RengaPropertyHelper.TryGetPropertyValueBySynonymNames(props, linSynonyms) ?? "";
                    dev = RengaPropertyHelper.TryGetPropertyValueBySynonymNames(props, devSynonyms) ?? "";
                }
            }
            catch { }

            result.Add((o.x, o.y, cab, lin, dev));
        }

        return result;
    }

    /// <summary>
    /// Детектирует ТОЛЬКО DALI-клеммные коробки (wiring accessories с IsDaliWiringAccessory).
    /// Возвращает (x, y, Cab, Lin, Dev) для группировки.
    /// </summary>
    public List<(double x, double y, string cab, string lin, string dev)> DetectWiringAccessoriesInsideRoomWithAddressing(
        RoomPerimeterData room,
        string[]? cabSynonyms,
        string[]? linSynonyms,
        string[]? devSynonyms)
    {
        // The DALI check runs here on the room query result; this method keeps no preview cache of
        // its own, though the room query beneath it is cached within a preview scope.
        var raw = CollectModelObjectsInsideRoom(room, EntityTypes.WiringAccessory);
        var result = new List<(double x, double y, string cab, string lin, string dev)>();

        foreach (var o in raw)
        {
            // Фильтр: DALI-коробка
            try
            {
                if (!_awFilter.IsDaliWiringAccessory(o.obj)) continue;
            }
            catch { continue; }

            string cab = "", lin = "", dev = "";
            try
            {
                var props = o.obj?.GetProperties();
                if (props != null)
                {
                    cab = RengaPropertyHelper.TryGetPropertyValueBySynonymNames(props, cabSynonyms) ?? "";
                    lin = RengaPropertyHelper.TryGetPropertyValueBySynonymNames(props, linSynonyms) ?? "";
                    dev = RengaPropertyHelper.TryGetPropertyValueBySynonymNames(props, devSynonyms) ?? "";
                }
            }
            catch { }

            result.Add((o.x, o.y, cab, lin, dev));
        }

        return result;
    }

    /// <summary>
    /// Детектирует клеммные коробки (wiring accessories) внутри помещения.
    /// Возвращает их координаты (x, y).
    /// </summary>
    public List<(double x, double y)> DetectWiringAccessoriesInsideRoom(RoomPerimeterData room)
    {
        // No DALI check is made here beyond whatever filtering the spatial index applied when it
        // was built.
        var detected = CollectModelObjectsInsideRoom(room, EntityTypes.WiringAccessory);
        var points = new List<(double x, double y)>(detected.Count);
        for (int i = 0; i < detected.Count; i++)
        {
            points.Add((detected[i].x, detected[i].y));
        }
        return points;
    }

    /// <summary>
    /// Проверяет, является ли объект DALI-устройством среди LightingFixture и WiringAccessory.
    /// </summary>
    public bool IsDaliDevice(IModelObject? obj)
    {
        // Types other than the two DALI-checked types are never DALI devices.
        if (obj == null) return false;

        if (obj.ObjectType == EntityTypes.LightingFixture)
        {
            return _awFilter.IsDaliLightingFixture(obj);
        }

        return obj.ObjectType == EntityTypes.WiringAccessory && _awFilter.IsDaliWiringAccessory(obj);
    }

    /// <summary>
    /// Собирает DALI-объекты (светильники + клеммные коробки) внутри помещения.
    /// </summary>
    public List<(IModelObject obj, double x, double y)> CollectRouteDevicesInsideRoom(RoomPerimeterData? room)
    {
        // Runs two room queries, fixtures first and then wiring accessories, keeping objects that
        // pass IsDaliDevice; a check that throws skips only that object.
        var result = new List<(IModelObject obj, double x, double y)>();
        if (room == null) return result;

        // Светильники
        foreach (var o in CollectModelObjectsInsideRoom(room, EntityTypes.LightingFixture))
        {
            try { if (IsDaliDevice(o.obj)) result.Add(o); } catch { }
        }

        // Клеммные коробки (wiring accessories)
        foreach (var o in CollectModelObjectsInsideRoom(room, EntityTypes.WiringAccessory))
        {
            try { if (IsDaliDevice(o.obj)) result.Add(o); } catch { }
        }

        return result;
    }

    /// <summary>
    /// Собирает все DALI-устройства с координатами и флагом: LightingFixture = false, WiringAccessory = true.
    /// </summary>
    public List<(IModelObject obj, double x, double y, bool isWiringAccessory)> CollectDaliDevicesInsideRoom(RoomPerimeterData? room)
    {
        // Fixtures come from the DALI fixture list, which a preview scope may have cached, and are
        // flagged false; wiring accessories are checked one by one and flagged true.
        var result = new List<(IModelObject obj, double x, double y, bool isWiringAccessory)>();
        if (room == null) return result;

        // Светильники — проверяем через IsDaliLightingFixture
        foreach (var o in CollectDaliLightingFixturesInsideRoom(room))
        {
            result.Add((o.obj, o.x, o.y, false));
        }

        // Клеммные коробки — проверяем через IsDaliWiringAccessory
        foreach (var o in CollectModelObjectsInsideRoom(room, EntityTypes.WiringAccessory))
        {
            try
            {
                if (_awFilter.IsDaliWiringAccessory(o.obj))
                {
                    result.Add((o.obj, o.x, o.y, true));
                }
            }
            catch { }
        }

        return result;
    }
}
