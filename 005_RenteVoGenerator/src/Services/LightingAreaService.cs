/*
 * Turns floor objects tagged with a control type into lighting-area sources and creates new floors
 * from them in undoable model operations. Sources are collected per room or from an id list
 * through caches of floor ids, per-floor metadata and built sources, keyed by model id and synonym
 * list, with a per-room preview memo on top. Each source holds the sampled contour, an oriented
 * box outline, an optional sharp contour, its centroid and CAB/LIN/DEV addressing. Creation clips
 * outlines to a room inset and around columns, resolves addressing, creates floors, writes control
 * type and addressing, applies the operation, then adds openings, material and offsets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using RenteVo.Generator.BIM;
using RenteVo.Generator.Features;
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Infrastructure;
using RenteVo.Generator.Materials;
using RenteVo.Generator.Models;
using NLog;
using Renga;

namespace RenteVo.Generator.Services
{
    /// <summary>
    /// Caches are dropped from outside through InvalidateFloorObjectCache, ForgetFloorSources and
    /// RegisterCreatedFloorObjects; internally they are rebuilt only on a model id change or a
    /// different control-type synonym list.
    /// </summary>
    public sealed class LightingAreaService
    {
        private readonly Renga.IApplication _app;
        private readonly SpatialIndexService _spatialIndex;
        private readonly MaterialResolver _materials;
        private readonly FloorObjectFactory _floorFactory;
        private readonly PolygonContourProcessor _contourProcessor;
        private readonly ColumnAvoidanceEngine _columnEngine;
        private readonly string[] _cabSynonyms;
        private readonly string[] _linSynonyms;
        private readonly string[] _devSynonyms;
        /// <summary>
        /// Model id the floor id list was built for; null means unknown, which
        /// GetOrBuildFloorObjectIdCache treats as a miss, rescanning on each call.
        /// </summary>
        private Guid? _floorObjectCacheModelId;
        /// <summary>
        /// Ids of every Floor object in collection order; RegisterCreatedFloorObjects appends to it
        /// and ForgetFloorSources can remove from it.
        /// </summary>
        private List<int> _cachedFloorObjectIds;
        /// <summary>
        /// Level per floor id, built with the id list; 0 when the object is not a level object.
        /// CollectSourcesInRoom uses it to skip floors of other levels without fetching them.
        /// </summary>
        private Dictionary<int, int> _cachedFloorLevelIds;
        /// <summary>
        /// Control type and level per floor id, valid only for the synonym list recorded beside it;
        /// entries are written only for floors that passed the level check when first read.
        /// </summary>
        private Dictionary<int, FloorMeta> _cachedFloorMeta;
        /// <summary>
        /// Pipe-joined synonyms the meta cache was filled with; a call with a different list starts
        /// the dictionary empty.
        /// </summary>
        private string _cachedFloorMetaSynonymsKey;
        /// <summary>
        /// Built sources per floor id, keyed by synonym list the same way; a hit skips contour
        /// sampling and box fitting.
        /// </summary>
        private Dictionary<int, LightingAreaSource> _cachedFloorSources;
        private string _cachedFloorSourcesSynonymsKey;

        /// <summary>
        /// Besides the invalidation methods, this is the only way to drop memoised per-room
        /// results, which otherwise persist across calls.
        /// </summary>
        public void BeginPreviewScope()
        {
            _previewSourcesCache.Clear();
        }

        /// <summary>
        /// Everything is dropped, so the next collection rescans the model by index and rereads
        /// each floor's properties and contour.
        /// </summary>
        public void InvalidateFloorObjectCache()
        {
            _floorObjectCacheModelId = null;
            _cachedFloorObjectIds = null;
            _cachedFloorLevelIds = null;
            _cachedFloorMeta = null;
            _cachedFloorMetaSynonymsKey = null;
            _cachedFloorSources = null;
            _cachedFloorSourcesSynonymsKey = null;
            _previewSourcesCache.Clear();
        }

        /// <summary>
        /// Удаляет пиксели этажей из кэша предпросмотра (после Undo с известными objectId).
        /// </summary>
        public void ForgetFloorSources(IEnumerable<int> objectIds, bool removeFromIdList = false)
        {
            if (objectIds == null)
            {
                return;
            }

            var ids = objectIds.Where(i => i > 0).Distinct().ToList();
            if (ids.Count == 0)
            {
                return;
            }

            var metaRemoved = 0;
            var sourceRemoved = 0;
            var idRemoved = 0;
            foreach (var id in ids)
            {
                // Each store is checked for null separately; the level map is always pruned, the
                // id list only with removeFromIdList, so an edited floor stays listed and is
                // rebuilt on next use while a removed one disappears.
                if (_cachedFloorMeta != null && _cachedFloorMeta.Remove(id))
                {
                    metaRemoved++;
                }

                if (_cachedFloorSources != null && _cachedFloorSources.Remove(id))
                {
                    sourceRemoved++;
                }

                if (_cachedFloorLevelIds != null)
                {
                    _cachedFloorLevelIds.Remove(id);
                }

                if (removeFromIdList && _cachedFloorObjectIds != null && _cachedFloorObjectIds.Remove(id))
                {
                    idRemoved++;
                }
            }

            // The memo holds whole result lists that may contain the forgotten sources, so it is
            // cleared in full even when nothing else was removed.
            _previewSourcesCache.Clear();
            _logger.Debug(
                "ForgetFloorSources input={0} meta={1} sources={2} idList={3}",
                ids.Count,
                metaRemoved,
                sourceRemoved,
                idRemoved);
        }

        /// <summary>
        /// После CreateFloorFromCurve: объект есть в модели, но ещё не в кэше idList — без append
        /// CollectSourcesInRoom видит только старые этажи («2-й квадрат» не попадает в контес/прицелы).
        /// </summary>
        public void RegisterCreatedFloorObjects(IEnumerable<int> floorIds, string[] contypeSynonyms)
        {
            // Non-positive and duplicate ids are dropped; an empty result returns before the
            // stopwatch starts and before any logging.
            var ids = floorIds?.Where(id => id > 0).Distinct().ToList();
            if (ids == null || ids.Count == 0)
            {
                return;
            }

            var sw = Stopwatch.StartNew();
            var addedToIdCache = 0;
            var metaUpdated = 0;
            var sourcesRefreshed = 0;
            try
            {
                var model = _app?.Project?.Model;
                var objects = model?.GetObjects();
                if (model == null || objects == null)
                {
                    return;
                }

                Guid? modelId = null;
                try
                {
                    modelId = model.Id;
                }
                catch
                {
                    // ignore
                }

                // A known model id that differs from the cached one drops every cache before
                // anything is appended.
                if (modelId.HasValue && _floorObjectCacheModelId.HasValue && _floorObjectCacheModelId != modelId)
                {
                    InvalidateFloorObjectCache();
                }

                // Ids are appended only to an existing list; with none, the next
                // GetOrBuildFloorObjectIdCache scans the model and finds the new floors itself. An
                // unknown id on either side still allows the append.
                if (_cachedFloorObjectIds != null
                    && (!modelId.HasValue
                        || !_floorObjectCacheModelId.HasValue
                        || _floorObjectCacheModelId == modelId))
                {
                    // The set prevents duplicates: a list [4, 9] with input [9, 12] gains only 12.
                    var known = new HashSet<int>(_cachedFloorObjectIds);
                    foreach (var id in ids)
                    {
                        if (known.Add(id))
                        {
                            _cachedFloorObjectIds.Add(id);
                            addedToIdCache++;
                        }
                    }

                    // The model id is adopted when known, so a list built under an unknown id
                    // becomes a hit for later calls.
                    if (modelId.HasValue)
                    {
                        _floorObjectCacheModelId = modelId;
                    }
                }

                var synonymsKey = BuildSynonymsKey(contypeSynonyms);
                // Meta and source caches are updated only when they were built with the same
                // synonym key; otherwise they are left for CollectSourcesInRoom to rebuild under
                // the new key.
                var hasMetaCache = _cachedFloorMeta != null
                                   && string.Equals(_cachedFloorMetaSynonymsKey, synonymsKey, StringComparison.Ordinal);
                var hasSourceCache = _cachedFloorSources != null
                                     && string.Equals(
                                         _cachedFloorSourcesSynonymsKey,
                                         synonymsKey,
                                         StringComparison.Ordinal);

                // Objects are fetched only when at least one per-floor cache exists to receive
                // what is read.
                if ((_cachedFloorLevelIds != null || hasMetaCache || hasSourceCache) && ids.Count > 0)
                {
                    foreach (var id in ids)
                    {
                        try
                        {
                            var obj = objects.GetById(id);
                            // Ids that do not resolve to a Floor are skipped without a warning.
                            if (obj == null || obj.ObjectType != EntityTypes.Floor)
                            {
                                continue;
                            }

                            var levelId = (obj as ILevelObject)?.LevelId ?? 0;
                            if (_cachedFloorLevelIds != null)
                            {
                                _cachedFloorLevelIds[id] = levelId;
                            }

                            string contypeRaw = null;
                            // Properties are read only when the meta or source cache will store
                            // the control type.
                            if (hasMetaCache || hasSourceCache)
                            {
                                var props = obj.GetProperties();
                                contypeRaw = props != null
                                    ? RengaPropertyHelper.TryGetPropertyValueBySynonymNames(props, contypeSynonyms)
                                    : null;
                            }

                            if (hasMetaCache)
                            {
                                _cachedFloorMeta[id] = new FloorMeta { Contype = contypeRaw, LevelId = levelId };
                                metaUpdated++;
                            }

                            // TryGetCachedFloorSource stores a newly built source itself; an id
                            // already present is a hit and is not counted as refreshed, though its
                            // addressing may still be updated inside.
                            if (hasSourceCache
                                && TryGetCachedFloorSource(
                                    id,
                                    objects,
                                    obj,
                                    contypeRaw,
                                    levelId,
                                    out _,
                                    out var cacheHit)
                                && !cacheHit)
                            {
                                sourcesRefreshed++;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one id is logged and the loop continues with the rest.
                            _logger.Warn(ex, "RegisterCreatedFloorObjects failed for floor object id {FloorObjectId}", id);
                        }
                    }
                }

                // The memo is cleared so the next preview sees the new floors.
                _previewSourcesCache.Clear();
            }
            finally
            {
                // The finally block also runs after the early return when the model is missing, so
                // the debug line then reports zero counts.
                sw.Stop();
                _logger.Debug(
                    "RegisterCreatedFloorObjects: input={0} addedToIdCache={1} metaUpdated={2} sourcesUpdated={3} elapsed={4}ms",
                    ids.Count,
                    addedToIdCache,
                    metaUpdated,
                    sourcesRefreshed,
                    sw.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// The key is order-sensitive: [a, b] and [b, a] differ and rebuild the caches. Null and
        /// empty arrays both give the empty string and share one key.
        /// </summary>
        private static string BuildSynonymsKey(string[] synonyms)
        {
            if (synonyms == null || synonyms.Length == 0)
            {
                return string.Empty;
            }

            return string.Join("|", synonyms);
        }

        /// <summary>
        /// Returns the cached list itself, not a copy, so later appends and removals through the
        /// other methods show through to whoever holds it.
        /// </summary>
        private IReadOnlyList<int> GetOrBuildFloorObjectIdCache(IModel model, IModelObjectCollection objects)
        {
            if (model == null || objects == null)
            {
                return Array.Empty<int>();
            }

            Guid? modelId = null;
            try
            {
                modelId = model.Id;
            }
            catch
            {
                // ignore; treat as unknown model id
            }

            // A hit needs a known model id equal to the cached one; an unknown id always rescans.
            if (_cachedFloorObjectIds != null && modelId.HasValue && _floorObjectCacheModelId == modelId)
            {
                return _cachedFloorObjectIds;
            }

            // Different model instance: drop cached per-floor data (IDs can be reused across models).
            if (modelId.HasValue && _floorObjectCacheModelId.HasValue && _floorObjectCacheModelId != modelId)
            {
                _cachedFloorMeta = null;
                _cachedFloorMetaSynonymsKey = null;
                _cachedFloorSources = null;
                _cachedFloorSourcesSynonymsKey = null;
                _cachedFloorLevelIds = null;
                _previewSourcesCache.Clear();
            }

            // Full scan by index; each object has its own try, so one unreadable object is skipped
            // with a warning and the rest are kept.
            var floorIds = new List<int>();
            var floorLevels = new Dictionary<int, int>();
            var total = objects.Count;
            for (var i = 0; i < total; i++)
            {
                try
                {
                    var obj = objects.GetByIndex(i);
                    if (obj == null || obj.ObjectType != EntityTypes.Floor)
                    {
                        continue;
                    }

                    floorIds.Add(obj.Id);
                    floorLevels[obj.Id] = (obj as ILevelObject)?.LevelId ?? 0;
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "GetOrBuildFloorObjectIdCache: skip object at index {Index}", i);
                }
            }

            // An unknown model id is stored as null, so the next call scans again.
            _floorObjectCacheModelId = modelId;
            _cachedFloorObjectIds = floorIds;
            _cachedFloorLevelIds = floorLevels;
            return floorIds;
        }

        // Preview optimization: avoid rescanning/rebuilding the same floor ID set while the mouse moves.
        // Key: (roomId, requiredToken plus a marker when the room polygon filter applies).
        private readonly Dictionary<(int RoomId, string Token), List<LightingAreaSource>> _previewSourcesCache = new();

        /// <summary>
        /// Null synonym arrays become empty arrays, so the three fields are never null; when all
        /// three are empty, BuildAddressingResolverForRoom and ApplyAddressingToCreated do nothing.
        /// </summary>
        public LightingAreaService(
            Renga.IApplication app,
            SpatialIndexService spatialIndex,
            MaterialResolver materials,
            FloorObjectFactory floorFactory,
            PolygonContourProcessor contourProcessor,
            ColumnAvoidanceEngine columnEngine,
            string[] cabSynonyms = null,
            string[] linSynonyms = null,
            string[] devSynonyms = null)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            _spatialIndex = spatialIndex ?? throw new ArgumentNullException(nameof(spatialIndex));
            _materials = materials ?? throw new ArgumentNullException(nameof(materials));
            _floorFactory = floorFactory ?? throw new ArgumentNullException(nameof(floorFactory));
            _contourProcessor = contourProcessor ?? throw new ArgumentNullException(nameof(contourProcessor));
            _columnEngine = columnEngine ?? throw new ArgumentNullException(nameof(columnEngine));
            _cabSynonyms = cabSynonyms ?? Array.Empty<string>();
            _linSynonyms = linSynonyms ?? Array.Empty<string>();
            _devSynonyms = devSynonyms ?? Array.Empty<string>();
        }

        /// <summary>
        /// Expose the normalised arrays, never null.
        /// </summary>
        public string[] CabSynonyms => _cabSynonyms;
        public string[] LinSynonyms => _linSynonyms;
        public string[] DevSynonyms => _devSynonyms;

        /// <summary>
        /// With no room polygon the memo key carries no room marker, so this shares results with
        /// every other unfiltered call for the same room and token.
        /// </summary>
        public List<LightingAreaSource> CollectSourcesInRoom(
            RoomPerimeterData room,
            string[] contypeSynonyms,
            string requiredToken)
        {
            return CollectSourcesInRoom(room, null, contypeSynonyms, requiredToken);
        }

        /// <summary>
        /// Резолвер адресации по MS-источникам помещения. Null, если синонимы адресации не заданы
        /// или в помещении нет MS-источников.
        /// </summary>
        public LaAddressingResolver BuildAddressingResolverForRoom(
            RoomPerimeterData room,
            string[] contypeSynonyms)
        {
            if (room == null)
            {
                return null;
            }

            // With no addressing synonyms no source can carry CAB/LIN/DEV, so no resolver is
            // built.
            if ((_cabSynonyms == null || _cabSynonyms.Length == 0)
                && (_linSynonyms == null || _linSynonyms.Length == 0)
                && (_devSynonyms == null || _devSynonyms.Length == 0))
            {
                return null;
            }

            try
            {
                // This goes through the preview memo keyed by room id and "MS" without the room
                // filter. Results match whatever an earlier such call in the same preview scope
                // returned.
                var msSources = CollectSourcesInRoom(room, contypeSynonyms, "MS");
                if (msSources == null || msSources.Count == 0)
                {
                    return null;
                }

                return new LaAddressingResolver
                {
                    MsSources = msSources,
                    CabSynonyms = _cabSynonyms,
                    LinSynonyms = _linSynonyms,
                    DevSynonyms = _devSynonyms,
                };
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "BuildAddressingResolverForRoom failed for room {RoomId}", room.ObjectId);
                return null;
            }
        }

        /// <summary>
        /// Эвристическая привязка ПС к помещению по XY-координатам контура (готовимся к PNZ).
        /// Сначала PointInPolygon контура помещения, иначе — ближайший по центроиду.
        /// Возвращает пустые строки, если нет источников с заполненной адресацией.
        /// </summary>
        public static (string Cab, string Lin, string Dev) ResolveAddressingForOutline(
            LaAddressingResolver resolver,
            List<(double X, double Y)> outline)
        {
            // Needs at least three points for a centroid; a two-point or null outline gives three
            // empty strings.
            if (resolver == null || !resolver.HasSources || outline == null || outline.Count < 3)
            {
                return (string.Empty, string.Empty, string.Empty);
            }

            // The outline is reduced to its centroid and resolved as a single point.
            var c = PolygonOperations.PolygonCentroid(outline);
            return ResolveAddressingForPoint(resolver, c.X, c.Y);
        }

        public static (string Cab, string Lin, string Dev) ResolveAddressingForPoint(
            LaAddressingResolver resolver,
            double x,
            double y)
        {
            if (resolver == null || !resolver.HasSources)
            {
                return (string.Empty, string.Empty, string.Empty);
            }

            LightingAreaSource best = null;
            // First pass: the first MS source, in list order, whose box outline contains the point
            // wins, so overlapping outlines resolve to the earlier source.
            foreach (var s in resolver.MsSources)
            {
                if (s?.Outline == null || s.Outline.Count < 3)
                {
                    continue;
                }

                if (PolygonOperations.PointInPolygon(s.Outline, x, y))
                {
                    best = s;
                    break;
                }
            }

            if (best == null)
            {
                // Second pass: nearest centre by squared distance. For point (1, 1) and centres
                // (0, 0) and (3, 4) the values are 2 and 13, so the first wins. Sources with short
                // outlines, skipped above, take part here.
                var bestDist = double.MaxValue;
                foreach (var s in resolver.MsSources)
                {
                    if (s == null)
                    {
                        continue;
                    }

                    var cx = s.Center.X - x;
                    var cy = s.Center.Y - y;
                    var d = cx * cx + cy * cy;
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = s;
                    }
                }
            }

            if (best == null)
            {
                return (string.Empty, string.Empty, string.Empty);
            }

            // The chosen source's values are returned as they are, even if all three are empty;
            // the nearest source is not passed over for lacking addressing.
            return (best.Cab ?? string.Empty, best.Lin ?? string.Empty, best.Dev ?? string.Empty);
        }

        /// <summary>
        /// Привязка одного источника: XY центр → любой источник в объединении → свойства исходника.
        /// </summary>
        public static (string Cab, string Lin, string Dev) ResolveAddressingForSource(
            LightingAreaSource source,
            LaAddressingResolver resolver)
        {
            if (source == null)
            {
                return (string.Empty, string.Empty, string.Empty);
            }

            // The resolver is asked at the source centre first; the source's own values are used
            // only when all three resolved parts are blank.
            var resolved = ResolveAddressingForPoint(resolver, source.Center.X, source.Center.Y);
            if (!string.IsNullOrWhiteSpace(resolved.Cab) ||
                !string.IsNullOrWhiteSpace(resolved.Lin) ||
                !string.IsNullOrWhiteSpace(resolved.Dev))
            {
                return resolved;
            }

            return (source.Cab ?? string.Empty, source.Lin ?? string.Empty, source.Dev ?? string.Empty);
        }

        public static (string Cab, string Lin, string Dev) ResolveAddressingForSources(
            IEnumerable<LightingAreaSource> sources,
            LaAddressingResolver resolver,
            double fallbackX,
            double fallbackY)
        {
            // The resolver is asked at the given point first, then the first source in order with
            // any non-blank part; otherwise three empty strings.
            var resolved = ResolveAddressingForPoint(resolver, fallbackX, fallbackY);
            if (!string.IsNullOrWhiteSpace(resolved.Cab) ||
                !string.IsNullOrWhiteSpace(resolved.Lin) ||
                !string.IsNullOrWhiteSpace(resolved.Dev))
            {
                return resolved;
            }

            if (sources != null)
            {
                foreach (var src in sources)
                {
                    if (src == null)
                    {
                        continue;
                    }

                    var cab = src.Cab ?? string.Empty;
                    var lin = src.Lin ?? string.Empty;
                    var dev = src.Dev ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(cab) ||
                        !string.IsNullOrWhiteSpace(lin) ||
                        !string.IsNullOrWhiteSpace(dev))
                    {
                        return (cab, lin, dev);
                    }
                }
            }

            return (string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Источники для ПС из комнаты. Есть MS — только MS; иначе верхние L.
        /// </summary>
        public List<LightingAreaSource> CollectZonesSourcesInRoom(
            RoomPerimeterData room,
            List<(double X, double Y)> roomPoly,
            string[] contypeSynonyms,
            bool forceMs)
        {
            // forceMs returns MS sources only, even when there are none.
            if (forceMs)
            {
                return CollectSourcesInRoom(room, roomPoly, contypeSynonyms, "MS")
                    ?? new List<LightingAreaSource>();
            }

            // Without forceMs, L sources are collected only when the room has no MS source; each
            // token fills its own memo entry.
            var ms = CollectSourcesInRoom(room, roomPoly, contypeSynonyms, "MS");
            if (ms != null && ms.Count > 0)
            {
                return ms;
            }

            return CollectSourcesInRoom(room, roomPoly, contypeSynonyms, "L")
                   ?? new List<LightingAreaSource>();
        }

        /// <summary>
        /// Источники ПС для режима «выделение плиток» (без комнаты). Выделение MS → только MS; иначе L.
        /// </summary>
        public List<LightingAreaSource> CollectZonesSourcesFromSelection(
            IEnumerable<int> selectedIds,
            string[] contypeSynonyms,
            bool forceMs)
        {
            if (forceMs)
            {
                return CollectSourcesFromSelection(selectedIds, contypeSynonyms, "MS")
                    ?? new List<LightingAreaSource>();
            }

            var ms = CollectSourcesFromSelection(selectedIds, contypeSynonyms, "MS");
            if (ms != null && ms.Count > 0)
            {
                return ms;
            }

            return CollectSourcesFromSelection(selectedIds, contypeSynonyms, "L")
                   ?? new List<LightingAreaSource>();
        }

        /// <summary>
        /// Единая метка в TileMs (Cab/Lin/Dev) из ПС для адресации зон.
        /// Формат: непустые адреса через точку (например, "1.2.3", "1.3", "1").
        /// </summary>
        public static string FormatAddressingLabel(string cab, string lin, string dev)
        {
            var cabValue = (cab ?? string.Empty).Trim();
            var linValue = (lin ?? string.Empty).Trim();
            var devValue = (dev ?? string.Empty).Trim();

            // Zeros suppress the label only when all three parts are zero or blank; otherwise a
            // zero is kept: ("0", "", "3") gives "0.3" while ("0", " ", "0.0") gives an empty
            // string.
            if (IsEmptyOrZeroAddressPart(cabValue)
                && IsEmptyOrZeroAddressPart(linValue)
                && IsEmptyOrZeroAddressPart(devValue))
            {
                return string.Empty;
            }

            var builder = new List<string>(3);

            if (!string.IsNullOrWhiteSpace(cabValue))
            {
                builder.Add(cabValue);
            }

            if (!string.IsNullOrWhiteSpace(linValue))
            {
                builder.Add(linValue);
            }

            if (!string.IsNullOrWhiteSpace(devValue))
            {
                builder.Add(devValue);
            }

            return builder.Count > 0
                ? string.Join(".", builder)
                : string.Empty;
        }

        private static bool IsEmptyOrZeroAddressPart(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            // A comma is read as a decimal point with invariant culture, so "0,0" counts as zero;
            // text that does not parse, such as "A", never counts as zero.
            return double.TryParse(
                       value.Trim().Replace(',', '.'),
                       System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture,
                       out var numeric)
                   && numeric == 0.0;
        }

        /// <summary>
        /// Разбор строки адресации из платы/слоя: Cab.Lin.Dev или варианты с разделителями.
        /// </summary>
        public static (string Cab, string Lin, string Dev) ParseAddressingLabel(string label)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return (string.Empty, string.Empty, string.Empty);
            }

            // Any of the five separators splits the label; empty and blank pieces are dropped
            // before counting.
            var parts = label
                .Split(new[] { '.', ';', ',', '|', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p?.Trim() ?? string.Empty)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToList();

            if (parts.Count <= 0)
            {
                return (string.Empty, string.Empty, string.Empty);
            }

            // One part is the device, two are cab and device, three or more are cab, line and the
            // rest rejoined with dots: "7" gives ("", "", "7"), "1.5" gives ("1", "", "5"),
            // "1;2;3/4" gives ("1", "2", "3.4").
            if (parts.Count == 1)
            {
                return (string.Empty, string.Empty, parts[0]);
            }

            if (parts.Count == 2)
            {
                return (parts[0], string.Empty, parts[1]);
            }

            return (
                parts[0],
                parts[1],
                string.Join(".", parts.Skip(2)));
        }

        /// <summary>
        /// Собрать источники ПС: тип управления в OnSynonyms + центр XY внутри контура комнаты.
        /// </summary>
        public List<LightingAreaSource> CollectSourcesInRoom(
            RoomPerimeterData room,
            List<(double X, double Y)> roomPolygon,
            string[] contypeSynonyms,
            string requiredToken)
        {
            var sw = Stopwatch.StartNew();
            var list = new List<LightingAreaSource>();
            if (room == null)
            {
                return list;
            }

            // Per-preview memo: same room + same type token → reuse prior result.
            var roomFilterApplies = roomPolygon != null && roomPolygon.Count >= 4;
            // The room filter applies only with four or more points. Keys look like (12,
            // "MS|room") with the filter and (12, "MS") without; a null token gives "" or "|room".
            var cacheKey = (room.ObjectId, (requiredToken ?? string.Empty) + (roomFilterApplies ? "|room" : string.Empty));
            if (_previewSourcesCache.TryGetValue(cacheKey, out var cached))
            {
                sw.Stop();
                _logger.Debug(
                    "CollectSourcesInRoom cacheHit: room={0} token={1} resultCount={2} elapsed={3}ms",
                    room.ObjectId,
                    requiredToken ?? string.Empty,
                    cached.Count,
                    sw.ElapsedMilliseconds);
                return cached;
            }

            var scanned = 0;
            var levelSkipped = 0;
            var contypeMatched = 0;
            var levelMatched = 0;
            var insidePoly = 0;
            var builtOk = 0;
            var sourceCacheHits = 0;
            var outlinesBuilt = 0;

            var model = _app?.Project?.Model;
            var objects = model?.GetObjects();
            if (objects == null)
            {
                return list;
            }

            // Compact floor-only id cache: avoids rescanning all object types per zone search.
            var floorIds = GetOrBuildFloorObjectIdCache(model, objects);
            var synonymsKey = BuildSynonymsKey(contypeSynonyms);
            // A different synonym list starts both per-floor dictionaries empty, because values
            // read under one list do not hold for another.
            if (_cachedFloorMeta == null
                || !string.Equals(_cachedFloorMetaSynonymsKey, synonymsKey, StringComparison.Ordinal))
            {
                _cachedFloorMeta = new Dictionary<int, FloorMeta>(floorIds?.Count ?? 0);
                _cachedFloorMetaSynonymsKey = synonymsKey;
            }

            if (_cachedFloorSources == null
                || !string.Equals(_cachedFloorSourcesSynonymsKey, synonymsKey, StringComparison.Ordinal))
            {
                _cachedFloorSources = new Dictionary<int, LightingAreaSource>(floorIds?.Count ?? 0);
                _cachedFloorSourcesSynonymsKey = synonymsKey;
            }

            foreach (var id in floorIds)
            {
                try
                {
                    scanned++;

                    string contypeRaw;
                    int levelId;
                    IModelObject obj = null;
                    // A meta hit uses stored control type and level with no model read at all.
                    if (_cachedFloorMeta.TryGetValue(id, out var meta))
                    {
                        contypeRaw = meta.Contype;
                        levelId = meta.LevelId;
                    }
                    else
                    {
                        contypeRaw = null;
                        levelId = 0;
                        // A cached level counts only when non-zero; a cached 0 falls through to
                        // reading the object.
                        var hasCachedLevel = _cachedFloorLevelIds != null
                                             && _cachedFloorLevelIds.TryGetValue(id, out levelId)
                                             && levelId != 0;
                        // Level 0 on either side means unknown and never filters: with room level
                        // 5, a floor on level 7 is skipped and a floor on level 0 passes.
                        if (hasCachedLevel && room.LevelId != 0 && levelId != room.LevelId)
                        {
                            levelSkipped++;
                            continue;
                        }

                        // The object is fetched once here and passed on, so
                        // TryGetCachedFloorSource does not fetch it again.
                        obj = objects.GetById(id);
                        if (obj == null || obj.ObjectType != EntityTypes.Floor)
                        {
                            continue;
                        }

                        levelId = hasCachedLevel ? levelId : (obj as ILevelObject)?.LevelId ?? 0;
                        if (room.LevelId != 0 && levelId != 0 && levelId != room.LevelId)
                        {
                            // The mismatching level is remembered so later calls skip this floor
                            // without fetching it; no meta entry is written for it.
                            if (_cachedFloorLevelIds != null)
                            {
                                _cachedFloorLevelIds[id] = levelId;
                            }

                            levelSkipped++;
                            continue;
                        }

                        var props = obj.GetProperties();
                        contypeRaw = props != null
                            ? RengaPropertyHelper.TryGetPropertyValueBySynonymNames(props, contypeSynonyms)
                            : null;
                        // Meta is stored only for floors on the room's level or an unknown one,
                        // with the control type read through the given synonyms.
                        _cachedFloorMeta[id] = new FloorMeta { Contype = contypeRaw, LevelId = levelId };
                    }

                    if (!ControlTypeMatches(contypeRaw, requiredToken))
                    {
                        continue;
                    }

                    contypeMatched++;
                    // This check matters for meta hits, whose level was not compared above.
                    if (room.LevelId != 0 && levelId != 0 && levelId != room.LevelId)
                    {
                        continue;
                    }

                    levelMatched++;

                    // Gets a cached source, with addressing refreshed from live properties, or
                    // builds one from the floor contour and caches it.
                    if (!TryGetCachedFloorSource(
                            id,
                            objects,
                            obj,
                            contypeRaw,
                            levelId,
                            out var source,
                            out var cacheHit))
                    {
                        continue;
                    }

                    if (cacheHit)
                    {
                        sourceCacheHits++;
                    }
                    else
                    {
                        outlinesBuilt++;
                    }

                    // Only the centroid is tested, so a floor straddling the room edge is kept or
                    // dropped whole according to where its centroid falls.
                    if (roomPolygon != null && roomPolygon.Count >= 4
                                            && !PolygonOperations.PointInPolygon(
                                                roomPolygon,
                                                source.Center.X,
                                                source.Center.Y))
                    {
                        continue;
                    }

                    insidePoly++;
                    list.Add(source);
                    builtOk++;
                }
                catch (Exception ex)
                {
                    // A failing floor is logged and skipped, and the remaining results are still
                    // memoised.
                    _logger.Warn(ex, "CollectSourcesInRoom failed for floor object id {FloorObjectId}", id);
                }
            }

            sw.Stop();
            _logger.Debug(
                "CollectSourcesInRoom: scanned={0} levelSkipped={1} contypeMatched={2} levelMatched={3} insidePoly={4} builtOk={5} resultCount={6} sourceCacheHits={7} outlinesBuilt={8} elapsed={9}ms",
                scanned,
                levelSkipped,
                contypeMatched,
                levelMatched,
                insidePoly,
                builtOk,
                list.Count,
                sourceCacheHits,
                outlinesBuilt,
                sw.ElapsedMilliseconds);

            // The memo key is room id plus token and whether the room filter applied. The polygon
            // itself is not part of it, so within one preview scope the first filtered (or
            // unfiltered) call for a room and token decides what later such calls get.
            // The same List instance is returned each time.
            _previewSourcesCache[cacheKey] = list;
            return list;
        }

        /// <summary>
        /// Источники ПС по выделенным ObjectId (панель Velveren.Ds), только этажи с подходящим типом и контуром.
        /// </summary>
        public List<LightingAreaSource> CollectSourcesFromSelection(
            IEnumerable<int> objectIds,
            string[] contypeSynonyms,
            string requiredToken)
        {
            return CollectSourcesFromObjectIds(objectIds, contypeSynonyms, requiredToken);
        }

        public List<LightingAreaSource> CollectSourcesFromObjectIds(
            IEnumerable<int> objectIds,
            string[] contypeSynonyms,
            string requiredToken)
        {
            var sw = Stopwatch.StartNew();
            var list = new List<LightingAreaSource>();

            var ids = objectIds?.Where(id => id > 0).Distinct().ToList() ?? new List<int>();
            if (ids.Count == 0)
            {
                _logger.Debug(
                    "CollectSourcesFromObjectIds: input=0 distinct=0 result=0 cacheHits=0 built=0 elapsed={0}ms",
                    sw.ElapsedMilliseconds);
                return list;
            }

            var objects = _app?.Project?.Model?.GetObjects();
            if (objects == null)
            {
                _logger.Debug(
                    "CollectSourcesFromObjectIds: input={0} distinct={1} result=0 cacheHits=0 built=0 objectsNull=True elapsed={2}ms",
                    ids.Count,
                    ids.Count,
                    sw.ElapsedMilliseconds);
                return list;
            }

            var synonymsKey = BuildSynonymsKey(contypeSynonyms);
            // Unlike CollectSourcesInRoom, this path never creates the source cache; it uses one
            // only if it already exists for the same synonym key.
            var hasSourceCache = _cachedFloorSources != null
                                 && string.Equals(
                                     _cachedFloorSourcesSynonymsKey,
                                     synonymsKey,
                                     StringComparison.Ordinal);
            var cacheHits = 0;
            var built = 0;
            var failed = 0;
            foreach (var id in ids)
            {
                try
                {
                    // A cached source is used only if its stored control type still matches; on
                    // this path its addressing is not reread from the model.
                    if (hasSourceCache
                        && _cachedFloorSources.TryGetValue(id, out var cachedSource)
                        && cachedSource != null
                        && ControlTypeMatches(cachedSource.ControlTypeRaw, requiredToken))
                    {
                        cacheHits++;
                        list.Add(cachedSource);
                        continue;
                    }

                    var obj = objects.GetById(id);
                    // BuildSource rereads control type, contour and addressing; a type mismatch or
                    // bad contour gives null and counts as failed.
                    var source = BuildSource(obj, contypeSynonyms, requiredToken);
                    if (source == null)
                    {
                        failed++;
                        continue;
                    }

                    built++;
                    list.Add(source);
                    if (hasSourceCache)
                    {
                        _cachedFloorSources[id] = source;
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    _logger.Warn(ex, "CollectSourcesFromObjectIds failed for floor object id {FloorObjectId}", id);
                }
            }

            sw.Stop();
            _logger.Debug(
                "CollectSourcesFromObjectIds: input={0} distinct={1} result={2} cacheHits={3} built={4} failed={5} sourceCacheAvailable={6} elapsed={7}ms",
                ids.Count,
                ids.Count,
                list.Count,
                cacheHits,
                built,
                failed,
                hasSourceCache,
                sw.ElapsedMilliseconds);

            return list;
        }

        public int CreateAreasFromSources(
            IReadOnlyCollection<LightingAreaSource> sources,
            LightingAreaCreateOptions options,
            string[] contypeSynonyms,
            LightingAreaClipContext clip,
            out List<int> createdIds,
            LaAddressingResolver addressingResolver = null)
        {
            // createdIds is set first, so callers always get a non-null list even when nothing is
            // created.
            createdIds = new List<int>();
            if (sources == null || sources.Count == 0)
            {
                return 0;
            }

            var polygons = new List<(List<(double X, double Y)> Outline, IReadOnlyList<List<(double X, double Y)>> ColumnHoles, int? ForceLevelId, (string Cab, string Lin, string Dev) ResolvedAddressing)>();
            foreach (var source in sources)
            {
                // ZoneOutline is the sharp contour when it has at least four points, otherwise the
                // box outline.
                var o = source?.ZoneOutline;
                if (o == null || o.Count < 3)
                {
                    continue;
                }

                // A closed copy needs at least four points; a closed triangle has exactly four.
                var ring = PolygonOperations.EnsureClosedCopy(o);
                if (ring == null || ring.Count < 4)
                {
                    continue;
                }

                // Addressing is resolved from the unclipped source centre, before any clipping.
                var addr = ResolveAddressingForSource(source, addressingResolver);
                if (clip != null)
                {
                    // With a clip context, a source whose clip fails is dropped rather than
                    // created unclipped.
                    if (TryClipOutline(ring, source.Center, clip, out var clipped, out var clipHoles))
                    {
                        polygons.Add((clipped, clipHoles, source.LevelId, addr));
                    }

                    continue;
                }

                polygons.Add((ring, null, source.LevelId, addr));
            }

            // Every surviving polygon is created inside one undo operation by
            // CreateAreasFromPolygons.
            return CreateAreasFromPolygons(polygons, options, contypeSynonyms, out createdIds);
        }

        /// <summary>
        /// These three merge settings are passed as-is to MergePolygonsToSingleOuterContour by both
        /// merge methods.
        /// </summary>
        private const double MergeMicroCloseMaxMm = 400.0;

        private const double MergeBridgePaddingMm = 2.0;

        private const int MergeMaxBridgeIterations = 32;

        /// <summary>
        /// Merges the zone outlines of all sources into one closed outer ring; sources without a
        /// usable outline are skipped and only counted in the log.
        /// </summary>
        public bool TryBuildMergedOutline(
            IEnumerable<LightingAreaSource> sources,
            out List<(double X, double Y)> mergedOutline)
        {
            var sw = Stopwatch.StartNew();
            mergedOutline = null;
            var outlines = new List<List<(double X, double Y)>>();
            var sourceCount = 0;
            var inputPoints = 0;
            if (sources != null)
            {
                foreach (var src in sources)
                {
                    sourceCount++;
                    var o = src?.ZoneOutline;
                    if (o == null || o.Count < 3)
                    {
                        continue;
                    }

                    var ring = PolygonOperations.EnsureClosedCopy(o);
                    if (ring == null || ring.Count < 4)
                    {
                        continue;
                    }

                    outlines.Add(ring);
                    inputPoints += ring.Count;
                }
            }

            if (outlines.Count == 0)
            {
                sw.Stop();
                _logger.Debug(
                    "TryBuildMergedOutline: sources={0} outlines=0 inputPoints={1} mergedPoints=0 success=False elapsed={2}ms",
                    sourceCount,
                    inputPoints,
                    sw.ElapsedMilliseconds);
                return false;
            }

            // The merge frame angle comes from all rings together; the spread is only logged.
            var axis = PolygonOperations.ResolveMergeFrameAngle(outlines, out var spread);
            mergedOutline = PolygonOperations.MergePolygonsToSingleOuterContour(
                outlines,
                MergeMicroCloseMaxMm,
                MergeBridgePaddingMm,
                MergeMaxBridgeIterations,
                axis,
                msg => _logger.Debug("TryBuildMergedOutline merge: {0}", msg));
            // Closed again after merging; success needs a closed ring of at least four points.
            mergedOutline = PolygonOperations.EnsureClosedCopy(mergedOutline);

            var success = mergedOutline != null && mergedOutline.Count >= 4;
            sw.Stop();
            _logger.Debug(
                "TryBuildMergedOutline: sources={0} outlines={1} inputPoints={2} mergedPoints={3} success={4} axisDeg={5:F2} spreadDeg={6:F2} mixedAxes={7} elapsed={8}ms",
                sourceCount,
                outlines.Count,
                inputPoints,
                mergedOutline?.Count ?? 0,
                success,
                axis * 180.0 / Math.PI,
                spread * 180.0 / Math.PI,
                spread > 0.008726646259971648,
                sw.ElapsedMilliseconds);
            return success;
        }

        /// <summary>
        /// Объединённый контур «истинных» соседних плиток (без изменения типа ПС).
        /// Использует <see cref="LightingAreaSource.Contour"/> с фоллбеком на <see cref="LightingAreaSource.Outline"/>.
        /// </summary>
        public bool TryBuildMergedContour(
            IEnumerable<LightingAreaSource> sources,
            out List<(double X, double Y)> mergedContour)
        {
            // Same merge as TryBuildMergedOutline, but each ring is the full Contour or, failing
            // that, the Outline; SharpContour is never used here.
            var sw = Stopwatch.StartNew();
            mergedContour = null;
            var contours = new List<List<(double X, double Y)>>();
            var sourceCount = 0;
            var inputPoints = 0;
            if (sources != null)
            {
                foreach (var src in sources)
                {
                    sourceCount++;
                    var c = ResolveSourceContourPolygon(src);
                    if (c == null || c.Count < 4)
                    {
                        continue;
                    }

                    contours.Add(c);
                    inputPoints += c.Count;
                }
            }

            if (contours.Count == 0)
            {
                sw.Stop();
                _logger.Debug(
                    "TryBuildMergedContour: sources={0} contours=0 inputPoints={1} mergedPoints=0 success=False elapsed={2}ms",
                    sourceCount,
                    inputPoints,
                    sw.ElapsedMilliseconds);
                return false;
            }

            var axis = PolygonOperations.ResolveMergeFrameAngle(contours, out var spread);
            mergedContour = PolygonOperations.MergePolygonsToSingleOuterContour(
                contours,
                MergeMicroCloseMaxMm,
                MergeBridgePaddingMm,
                MergeMaxBridgeIterations,
                axis,
                msg => _logger.Debug("TryBuildMergedContour merge: {0}", msg));
            mergedContour = PolygonOperations.EnsureClosedCopy(mergedContour);

            var success = mergedContour != null && mergedContour.Count >= 4;
            sw.Stop();
            _logger.Debug(
                "TryBuildMergedContour: sources={0} contours={1} inputPoints={2} mergedPoints={3} success={4} axisDeg={5:F2} spreadDeg={6:F2} mixedAxes={7} elapsed={8}ms",
                sourceCount,
                contours.Count,
                inputPoints,
                mergedContour?.Count ?? 0,
                success,
                axis * 180.0 / Math.PI,
                spread * 180.0 / Math.PI,
                spread > 0.008726646259971648,
                sw.ElapsedMilliseconds);
            return success;
        }

        /// <summary>
        /// Prefers the full Contour and falls back to Outline, each needing three points; the
        /// result is a closed copy.
        /// </summary>
        private static List<(double X, double Y)> ResolveSourceContourPolygon(LightingAreaSource source)
        {
            if (source == null)
            {
                return null;
            }

            if (source.Contour != null && source.Contour.Count >= 3)
            {
                return PolygonOperations.EnsureClosedCopy(source.Contour);
            }

            if (source.Outline != null && source.Outline.Count >= 3)
            {
                return PolygonOperations.EnsureClosedCopy(source.Outline);
            }

            return null;
        }

        /// <summary>
        /// Одна ПС из всех выбранных плиток: плавный/выпуклый <see cref="TryBuildMergedOutline"/>,
        /// один пол; адрес из нескольких — берём с диагностикой в вызывающем.
        /// </summary>
        public int CreateSingleAreaFromMergedSources(
            IReadOnlyCollection<LightingAreaSource> sources,
            LightingAreaCreateOptions options,
            string[] contypeSynonyms,
            LightingAreaClipContext clip,
            out List<int> createdIds,
            LaAddressingResolver addressingResolver = null)
        {
            createdIds = new List<int>();
            if (sources == null || sources.Count == 0)
            {
                return 0;
            }

            // Without a merged outline nothing is created and createdIds stays empty.
            if (!TryBuildMergedOutline(sources, out var merged))
            {
                return 0;
            }

            int? levelId = null;
            // The area goes on the most frequent positive level among the sources; when none is
            // known, null is passed on as the level.
            var mostFrequent = GetMostFrequentLevelId(sources);
            if (mostFrequent > 0)
            {
                levelId = mostFrequent;
            }

            IReadOnlyList<List<(double X, double Y)>> holes = null;
            var workMerged = merged;
            // The centroid of the unclipped merged ring is the reference point both for picking a
            // clipped part and for addressing.
            var merged0 = PolygonOperations.PolygonCentroid(merged);
            if (clip != null)
            {
                if (!TryClipOutline(merged, merged0, clip, out var clipped, out var clipHoles))
                {
                    return 0;
                }

                workMerged = clipped;
                holes = clipHoles;
            }

            var addr = ResolveAddressingForSources(
                sources,
                addressingResolver,
                merged0.X,
                merged0.Y);

            var polygons = new List<(List<(double X, double Y)> Outline, IReadOnlyList<List<(double X, double Y)>> ColumnHoles, int? ForceLevelId, (string Cab, string Lin, string Dev) ResolvedAddressing)>
            {
                (workMerged, holes, levelId, addr),
            };
            return CreateAreasFromPolygons(polygons, options, contypeSynonyms, out createdIds);
        }

        /// <summary>
        /// Создаёт LA-полы по контурам MS-плиток внутри уже открытой операции; адресация берётся с исходных плиток.
        /// </summary>
        public int AppendLaFloorsFromMsTileIdsInOperation(
            IModel model,
            IReadOnlyList<int> msFloorIds,
            string[] contypeSynonyms,
            FloorGridParameters laGridZonesResolved,
            Dictionary<int, int> batchMaterialOverrides,
            string templateControlType = "LA",
            IDictionary<int, double> laFloorVerticalOffsetOverridesMm = null,
            LightingAreaClipContext clip = null)
        {
            // Works inside an operation the caller already started: it never starts, applies or
            // rolls back one, and material and offset are only recorded into the caller's
            // dictionaries.
            if (model == null || msFloorIds == null || msFloorIds.Count == 0)
            {
                return 0;
            }

            var objects = model.GetObjects();
            if (objects == null)
            {
                return 0;
            }

            var createdIds = new List<int>();
            var addressingByFloorId = new Dictionary<int, (string Cab, string Lin, string Dev)>();
            var createdCount = 0;
            // One vertical offset from the grid parameters applies to every floor created here.
            var verticalOffset = laGridZonesResolved?.VerticalOffset ?? 0.0;
            foreach (var sourceId in msFloorIds)
            {
                try
                {
                    var obj = objects.GetById(sourceId);
                    if (obj == null)
                    {
                        continue;
                    }

                    // The source's own contour curve is passed on unchanged, so arcs and shape
                    // carry over without rebuilding.
                    if (!TryGetObjectContourCurve(obj, out var curve) || curve == null)
                    {
                        continue;
                    }

                    var sourceLevelId = (obj as ILevelObject)?.LevelId;
                    int? levelId = sourceLevelId.HasValue && sourceLevelId.Value > 0 ? sourceLevelId : null;
                    // The batch count before creation lets the new id be found: if the list grew,
                    // its last entry is taken as this floor's id.
                    var beforeCount = _floorFactory.BatchCreatedFloorIds.Count;
                    // Addressing is read from the source tile before creation and later copied to
                    // the new floor.
                    var addr = ReadAddressing(obj);
                    if (_floorFactory.CreateFloorFromCurve(model, curve, levelId, laGridZonesResolved, null, true) <= 0)
                    {
                        continue;
                    }

                    // Counts every successful creation, including any whose id did not appear in
                    // the batch list and so receives no control type or addressing.
                    createdCount++;
                    if (_floorFactory.BatchCreatedFloorIds.Count > beforeCount)
                    {
                        var batch = _floorFactory.BatchCreatedFloorIds;
                        var newId = batch[batch.Count - 1];
                        createdIds.Add(newId);
                        // A material override is recorded only for a positive material id.
                        if (laGridZonesResolved.MaterialId > 0)
                        {
                            batchMaterialOverrides[newId] = laGridZonesResolved.MaterialId;
                        }

                        if (laFloorVerticalOffsetOverridesMm != null)
                        {
                            laFloorVerticalOffsetOverridesMm[newId] = verticalOffset;
                        }

                        if (!string.IsNullOrWhiteSpace(addr.Cab) || !string.IsNullOrWhiteSpace(addr.Lin)
                            || !string.IsNullOrWhiteSpace(addr.Dev))
                        {
                            addressingByFloorId[newId] = addr;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "AppendLaFloorsFromMsTileIdsInOperation failed for source floor id {SourceFloorId}", sourceId);
                }
            }

            // Control type is written before addressing, and only for floors whose ids were found.
            if (createdIds.Count > 0)
            {
                ApplyControlType(
                    createdIds,
                    contypeSynonyms,
                    string.IsNullOrWhiteSpace(templateControlType) ? "LA" : templateControlType.Trim());
                ApplyAddressingToCreated(createdIds, addressingByFloorId);
            }

            return createdCount;
        }

        /// <summary>
        /// Создаёт полы по исходным кривым подходящих по типу источников (без перестроения контура).
        /// </summary>
        public int CreateAreasFromSourceCurves(
            IEnumerable<int> sourceObjectIds,
            string[] contypeSynonyms,
            string requiredToken,
            LightingAreaCreateOptions options,
            out List<int> createdIds)
        {
            createdIds = new List<int>();
            // Ids are deduplicated and non-positive ones dropped; none left means nothing is
            // created.
            var ids = sourceObjectIds?.Distinct().Where(id => id > 0).ToList() ?? new List<int>();
            if (ids.Count == 0)
            {
                return 0;
            }

            // ResolveMaterialParameters takes the grid by ref and may change it; a false result
            // stops before any operation is opened.
            var grid = BuildGridFromOptions(options);
            if (!_materials.ResolveMaterialParameters(ref grid, out _))
            {
                return 0;
            }

            var model = _app?.Project?.Model;
            var objects = model?.GetObjects();
            if (model == null || objects == null)
            {
                return 0;
            }

            var beforeCount = _floorFactory.BatchCreatedFloorIds.Count;
            // This method opens and owns its own undo operation.
            var op = _app.Project.CreateOperationWithUndo(model.Id);
            op.Start();
            var createdTotal = 0;
            try
            {
                foreach (var id in ids)
                {
                    var obj = objects.GetById(id);
                    if (obj == null || obj.ObjectType != EntityTypes.Floor)
                    {
                        continue;
                    }

                    // A blank required token accepts every floor; a floor without a readable
                    // contour curve is skipped.
                    var contypeRaw = RengaPropertyHelper.TryGetPropertyValueBySynonymNames(obj.GetProperties(), contypeSynonyms);
                    if (!ControlTypeMatches(contypeRaw, requiredToken) || !TryGetObjectContourCurve(obj, out var curve))
                    {
                        continue;
                    }

                    int? sourceLevelId = (obj as ILevelObject)?.LevelId;
                    // Only a positive level is passed; otherwise null.
                    int? levelId = sourceLevelId > 0 ? sourceLevelId : null;
                    var created = _floorFactory.CreateFloorFromCurve(model, curve, levelId, grid, null, true);
                    if (created > 0)
                    {
                        createdTotal += created;
                    }
                }

                // When nothing was created the operation is rolled back and 0 is returned.
                if (createdTotal <= 0)
                {
                    op.Rollback();
                    return 0;
                }

                // New ids are the batch entries appended after beforeCount; the control type
                // template falls back to LA when options give none.
                var after = _floorFactory.BatchCreatedFloorIds;
                if (after.Count > beforeCount)
                {
                    createdIds = after.Skip(beforeCount).ToList();
                    var template = string.IsNullOrWhiteSpace(options?.TemplateControlType)
                        ? "LA"
                        : options.TemplateControlType.Trim();
                    ApplyControlType(createdIds, contypeSynonyms, template);
                }

                op.Apply();
            }
            catch (Exception exOp)
            {
                _logger.Error(exOp, "CreateAreasFromSourceCurves failed before Apply (model op)");
                try
                {
                    op.Rollback();
                }
                catch (Exception exRb)
                {
                    _logger.Warn(exRb, "CreateAreasFromSourceCurves Rollback failed");
                }

                return 0;
            }

            // Material and vertical offset are applied in a separate call after the creating
            // operation has been applied.
            if (createdIds.Count > 0)
            {
                var postOverrides = new Dictionary<int, int>();
                _floorFactory.ApplyMaterialAndOffsetsInOneOperation(
                    model,
                    createdIds,
                    new List<int>(),
                    grid.VerticalOffset,
                    grid.MaterialId,
                    postOverrides);

                // The factory is left with this material as pending and an empty override map.
                _floorFactory.PendingMaterialId = grid.MaterialId;
                _floorFactory.PendingMaterialOverrides = new Dictionary<int, int>();
            }

            return createdIds.Count;
        }

        /// <summary>
        /// Создаёт ПС по готовым ячейкам (контур + отверстия). Явные метки адресации имеют приоритет над резолвером.
        /// </summary>
        public int CreateAreasFromCells(
            IReadOnlyCollection<(List<(double X, double Y)> Outline, List<List<(double X, double Y)>> Holes)> cells,
            LightingAreaCreateOptions options,
            int? fallbackLevelId,
            string[] contypeSynonyms,
            LightingAreaClipContext clip,
            out List<int> createdIds,
            LaAddressingResolver addressingResolver = null,
            IReadOnlyList<string> explicitAddressLabels = null)
        {
            createdIds = new List<int>();
            if (cells == null || cells.Count == 0)
            {
                return 0;
            }

            var polygons = new List<(List<(double X, double Y)> Outline, IReadOnlyList<List<(double X, double Y)>> ColumnHoles, int? ForceLevelId, (string Cab, string Lin, string Dev) ResolvedAddressing)>();
            // An incoming IList is used directly; any other collection is copied once so cells can
            // be indexed.
            var cellList = cells as IList<(List<(double X, double Y)> Outline, List<List<(double X, double Y)>> Holes)>
                           ?? cells.ToList();
            for (var i = 0; i < cellList.Count; i++)
            {
                var cell = cellList[i];
                if (cell.Outline == null || cell.Outline.Count < 3)
                {
                    continue;
                }

                var ring = PolygonOperations.EnsureClosedCopy(cell.Outline);
                if (ring == null || ring.Count < 4)
                {
                    continue;
                }

                var explicitAddr = (Cab: string.Empty, Lin: string.Empty, Dev: string.Empty);
                // Labels pair with cells by index; cells beyond a short label list, or all cells
                // when there is none, fall back to the resolver.
                if (explicitAddressLabels != null && i < explicitAddressLabels.Count)
                {
                    explicitAddr = ParseAddressingLabel(explicitAddressLabels[i]);
                }

                // An explicit label wins when any of its three parts is non-blank.
                var hasExplicit = !string.IsNullOrWhiteSpace(explicitAddr.Cab) ||
                                  !string.IsNullOrWhiteSpace(explicitAddr.Lin) ||
                                  !string.IsNullOrWhiteSpace(explicitAddr.Dev);

                if (clip != null)
                {
                    // The centroid of the unclipped ring is the reference for clipping and for
                    // resolver addressing.
                    var c = PolygonOperations.PolygonCentroid(ring);
                    if (!TryClipOutline(ring, c, clip, out var clipped, out var clipHoles))
                    {
                        continue;
                    }

                    // The cell's own holes and any column holes from clipping are combined into
                    // one list.
                    var mergedHoles = MergeHoleLists(cell.Holes, clipHoles);
                    var resolvedForClipped = hasExplicit
                        ? explicitAddr
                        : ResolveAddressingForPoint(addressingResolver, c.X, c.Y);

                    polygons.Add((clipped, mergedHoles, fallbackLevelId, resolvedForClipped));
                    continue;
                }

                var cr = PolygonOperations.PolygonCentroid(ring);
                var resolvedForRaw = hasExplicit
                    ? explicitAddr
                    : ResolveAddressingForPoint(addressingResolver, cr.X, cr.Y);

                // Without a clip context the ring and the cell's holes are used as given.
                polygons.Add((ring, cell.Holes, fallbackLevelId, resolvedForRaw));
            }

            return CreateAreasFromPolygons(polygons, options, contypeSynonyms, out createdIds);
        }

        private static List<List<(double X, double Y)>> MergeHoleLists(
            List<List<(double X, double Y)>> a,
            List<List<(double X, double Y)>> b)
        {
            // Returns null rather than an empty list when neither side has rings, so a null check
            // downstream means no holes; the inner rings are not copied.
            if ((a == null || a.Count == 0)
                && (b == null || b.Count == 0))
            {
                return null;
            }

            var merged = new List<List<(double X, double Y)>>();
            if (a != null)
            {
                merged.AddRange(a);
            }

            if (b != null)
            {
                merged.AddRange(b);
            }

            return merged.Count > 0 ? merged : null;
        }

        private int CreateAreasFromPolygons(
            IReadOnlyCollection<(List<(double X, double Y)> Outline, IReadOnlyList<List<(double X, double Y)>> ColumnHoles, int? ForceLevelId, (string Cab, string Lin, string Dev) ResolvedAddressing)> polygons,
            LightingAreaCreateOptions options,
            string[] contypeSynonyms,
            out List<int> createdIds)
        {
            createdIds = new List<int>();
            if (polygons == null || polygons.Count == 0)
            {
                return 0;
            }

            var grid = BuildGridFromOptions(options);
            if (!_materials.ResolveMaterialParameters(ref grid, out _))
            {
                return 0;
            }

            var model = _app?.Project?.Model;
            if (model == null)
            {
                return 0;
            }

            // The opening batch is cleared here because the post-pass receives the factory's whole
            // opening list; floor ids are bounded by beforeCount instead.
            _floorFactory.BatchCreatedOpeningIds.Clear();
            var beforeCount = _floorFactory.BatchCreatedFloorIds.Count;

            var op = _app.Project.CreateOperationWithUndo(model.Id);
            op.Start();
            var createdCount = 0;
            var openingsNeedingPost = new List<(int floorId, List<OpeningSpec> specs)>();
            var addressingByFloorId = new Dictionary<int, (string Cab, string Lin, string Dev)>();
            // Opening thickness comes from the material; otherwise it is grid thickness plus 4 and
            // at least 4, so thickness 0 gives 4 and 10 gives 14.
            var openingThickness = _materials.TryGetMaterialThickness(grid.MaterialId);
            if (openingThickness <= 0)
            {
                openingThickness = Math.Max(4.0, Math.Max(0.0, grid.Thickness) + 4.0);
            }

            var openingRounding = grid.RoundingRadius;
            try
            {
                foreach (var (outline, columnHoles, forceLevelId, resolvedAddressing) in polygons)
                {
                    if (outline == null || outline.Count < 3)
                    {
                        continue;
                    }

                    if (columnHoles != null && columnHoles.Count > 0)
                    {
                        // An area is skipped entirely when PolygonContainsPolygonApprox(hole,
                        // outline) is true for any hole of four or more points.
                        var skipEntireAreaBecauseHoleWouldBeLost = false;
                        foreach (var holeCandidate in columnHoles)
                        {
                            if (holeCandidate == null || holeCandidate.Count < 4)
                            {
                                continue;
                            }

                            if (!PolygonOperations.PolygonContainsPolygonApprox(holeCandidate, outline))
                            {
                                continue;
                            }

                            skipEntireAreaBecauseHoleWouldBeLost = true;
                            break;
                        }

                        if (skipEntireAreaBecauseHoleWouldBeLost)
                        {
                            continue;
                        }
                    }

                    // Each outline becomes floor data with the shared grid parameters and no extra
                    // offset.
                    var data = _contourProcessor.PolygonToFloor(outline, grid, 0.0);
                    if (data == null)
                    {
                        continue;
                    }

                    // When the baseline already contains any arc segment and rounding is set, the
                    // factory receives rounding 0.
                    if (data.BaselineCurve?.Segments?.Any(
                            s => string.Equals(s.Type, "arc", StringComparison.OrdinalIgnoreCase)) == true
                        && data.FloorParameters != null
                        && data.FloorParameters.RoundingRadius > 0.0)
                    {
                        data.FloorParameters.RoundingRadius = 0.0;
                    }

                    int? levelId = forceLevelId != null && forceLevelId > 0 ? forceLevelId : null;
                    var createdId = _floorFactory.CreateFloorObjectInternal(
                        model,
                        data,
                        levelId,
                        out _,
                        true);
                    if (createdId <= 0)
                    {
                        continue;
                    }

                    createdCount++;
                    // The new id is appended to the shared batch list because the ids that get
                    // control type and addressing are read back from that list after beforeCount.
                    _floorFactory.BatchCreatedFloorIds.Add(createdId);
                    var rav = resolvedAddressing;
                    if (!string.IsNullOrWhiteSpace(rav.Cab) || !string.IsNullOrWhiteSpace(rav.Lin)
                        || !string.IsNullOrWhiteSpace(rav.Dev))
                    {
                        addressingByFloorId[createdId] = rav;
                    }

                    if (columnHoles != null && columnHoles.Count > 0)
                    {
                        var specList = new List<OpeningSpec>();
                        foreach (var holePoly in columnHoles)
                        {
                            var closed = PolygonOperations.EnsureClosedCopy(holePoly);
                            if (closed == null || closed.Count < 3)
                            {
                                continue;
                            }

                            // Plan and preview outlines are separate copies, so either can change
                            // without touching the other or the source ring.
                            var planOutline = CopyRing(closed);
                            var previewOutline = CopyRing(closed);
                            specList.Add(new OpeningSpec
                            {
                                Outline = planOutline,
                                PreviewOutline = previewOutline,
                                VerticalOffset = grid.VerticalOffset,
                                Thickness = openingThickness,
                                RoundingRadius = openingRounding,
                            });
                        }

                        if (specList.Count > 0)
                        {
                            openingsNeedingPost.Add((createdId, specList));
                        }
                    }
                }

                // No floor created means the operation is rolled back and 0 returned, with no
                // post-pass.
                if (createdCount <= 0)
                {
                    op.Rollback();
                    return 0;
                }

                var after = _floorFactory.BatchCreatedFloorIds;
                if (after.Count > beforeCount)
                {
                    createdIds = after.Skip(beforeCount).ToList();
                    var template = string.IsNullOrWhiteSpace(options?.TemplateControlType)
                        ? "LA"
                        : options.TemplateControlType.Trim();
                    ApplyControlType(
                        createdIds,
                        contypeSynonyms,
                        template);
                    ApplyAddressingToCreated(createdIds, addressingByFloorId);
                }

                op.Apply();
            }
            catch (Exception exOp)
            {
                _logger.Error(exOp, "CreateAreasFromPolygons failed before Apply (model op)");
                try
                {
                    op.Rollback();
                }
                catch (Exception exRb)
                {
                    _logger.Warn(exRb, "CreateAreasFromPolygons Rollback failed");
                }

                return 0;
            }

            if (createdIds.Count > 0)
            {
                var postOverrides = new Dictionary<int, int>();
                // Openings for column holes, material and vertical offset are applied in one call
                // after the creating operation has been applied.
                _floorFactory.ApplyOpeningsMaterialAndOffsetsInOneOperation(
                    model,
                    openingsNeedingPost,
                    _contourProcessor.PolygonToFloor,
                    createdIds,
                    _floorFactory.BatchCreatedOpeningIds,
                    grid.VerticalOffset,
                    grid.MaterialId,
                    postOverrides);

                _floorFactory.PendingMaterialId = grid.MaterialId;
                _floorFactory.PendingMaterialOverrides = new Dictionary<int, int>();
            }

            return createdIds.Count;
        }

        public int GetMostFrequentLevelId(IEnumerable<LightingAreaSource> sources)
        {
            // Ties go to the level seen first, because GroupBy keeps first-appearance order and
            // OrderByDescending is stable: levels [3, 5, 5, 3, 7] give 3 and 5 twice each, so 3.
            var mostFrequent = sources != null
                ? sources
                    .Where(s => s != null && s.LevelId > 0)
                    .GroupBy(s => s.LevelId)
                    .OrderByDescending(g => g.Count())
                    .Select(g => g.Key)
                    .FirstOrDefault()
                : 0;

            return mostFrequent > 0 ? mostFrequent : 0;
        }

        /// <summary>
        /// Источник из кэша по floorId (с обновлением CAB/LIN/DEV из свойств модели) либо построенный
        /// по контуру пола и добавленный в кэш.
        /// </summary>
        private bool TryGetCachedFloorSource(
            int floorId,
            IModelObjectCollection allObjects,
            IModelObject obj,
            string contypeRaw,
            int levelId,
            out LightingAreaSource source,
            out bool cacheHit)
        {
            source = null;
            cacheHit = false;

            // On a hit the geometry is never rebuilt, even if the floor contour has changed; that
            // takes ForgetFloorSources or a cache reset.
            if (_cachedFloorSources != null
                && _cachedFloorSources.TryGetValue(floorId, out source))
            {
                cacheHit = true;
                if (source != null)
                {
                    try
                    {
                        var target = obj;
                        if (target == null && allObjects != null)
                        {
                            target = allObjects.GetById(floorId);
                        }

                        if (target != null && target.ObjectType == EntityTypes.Floor)
                        {
                            var live = ReadAddressing(target);
                            // Cached addressing is compared ordinally with live values; any
                            // difference replaces the entry with a copy carrying the new values
                            // and unchanged geometry, while control type and level are not
                            // refreshed.
                            if (!string.Equals(source.Cab ?? string.Empty, live.Cab ?? string.Empty, StringComparison.Ordinal) ||
                                !string.Equals(source.Lin ?? string.Empty, live.Lin ?? string.Empty, StringComparison.Ordinal) ||
                                !string.Equals(source.Dev ?? string.Empty, live.Dev ?? string.Empty, StringComparison.Ordinal))
                            {
                                source = new LightingAreaSource
                                {
                                    ObjectId = source.ObjectId,
                                    LevelId = source.LevelId,
                                    ObjectName = source.ObjectName,
                                    ControlTypeRaw = source.ControlTypeRaw,
                                    Outline = source.Outline,
                                    Contour = source.Contour,
                                    SharpContour = source.SharpContour,
                                    SharpContourInfo = source.SharpContourInfo,
                                    AxisAngleRad = source.AxisAngleRad,
                                    Center = source.Center,
                                    Cab = live.Cab ?? string.Empty,
                                    Lin = live.Lin ?? string.Empty,
                                    Dev = live.Dev ?? string.Empty,
                                };
                                _cachedFloorSources[floorId] = source;
                            }
                        }
                    }
                    catch
                    {
                        // Прочитаем следующим проходом.
                    }
                }

                return source != null;
            }

            if (obj == null)
            {
                if (allObjects == null)
                {
                    return false;
                }

                obj = allObjects.GetById(floorId);
            }

            if (obj == null || obj.ObjectType != EntityTypes.Floor)
            {
                return false;
            }

            if (!TryGetObjectContourPolygon(obj, out var contour, out var edgeIsArc))
            {
                return false;
            }

            if (!TryOrientedOutlineFromContour(contour, out var outline, out var axisAngleRad))
            {
                return false;
            }

            // A failed sharp-contour recovery still yields a result whose polygon may be null, in
            // which case ZoneOutline falls back to the box outline.
            var sharp = BuildSharpContour(obj.Id, contour, edgeIsArc);

            var center = PolygonOperations.PolygonCentroid(contour);

            var addr = ReadAddressing(obj);

            source = new LightingAreaSource
            {
                ObjectId = obj.Id,
                LevelId = levelId,
                ObjectName = obj.Name,
                ControlTypeRaw = contypeRaw ?? string.Empty,
                Outline = outline,
                Contour = contour,
                SharpContour = sharp.Polygon,
                SharpContourInfo = sharp,
                AxisAngleRad = axisAngleRad,
                Center = center,
                Cab = addr.Cab,
                Lin = addr.Lin,
                Dev = addr.Dev,
            };
            // The new source is cached only when a source cache exists; otherwise it is returned
            // without being stored.
            if (_cachedFloorSources != null)
            {
                _cachedFloorSources[floorId] = source;
            }

            return true;
        }

        /// <summary>
        /// Построить LightingAreaSource из одного пола. Возвращает null, если не подошёл по типу
        /// или контур невалидный.
        /// </summary>
        private LightingAreaSource BuildSource(
            IModelObject obj,
            string[] contypeSynonyms,
            string requiredToken)
        {
            // Same construction as the miss path of TryGetCachedFloorSource, but it checks the
            // control type itself and reads the level from the object.
            if (obj == null)
            {
                return null;
            }

            if (obj.ObjectType != EntityTypes.Floor)
            {
                return null;
            }

            var contypeRaw = RengaPropertyHelper.TryGetPropertyValueBySynonymNames(obj.GetProperties(), contypeSynonyms);

            if (!ControlTypeMatches(contypeRaw, requiredToken))
            {
                return null;
            }

            if (!TryGetObjectContourPolygon(obj, out var contour, out var edgeIsArc))
            {
                return null;
            }

            if (!TryOrientedOutlineFromContour(contour, out var outline, out var axisAngleRad))
            {
                return null;
            }

            var sharp = BuildSharpContour(obj.Id, contour, edgeIsArc);

            var levelObj = obj as ILevelObject;
            var levelId = levelObj?.LevelId ?? 0;

            var center = PolygonOperations.PolygonCentroid(contour);

            var addr = ReadAddressing(obj);

            return new LightingAreaSource
            {
                ObjectId = obj.Id,
                LevelId = levelId,
                ObjectName = obj.Name,
                ControlTypeRaw = contypeRaw ?? string.Empty,
                Outline = outline,
                Contour = contour,
                SharpContour = sharp.Polygon,
                SharpContourInfo = sharp,
                AxisAngleRad = axisAngleRad,
                Center = center,
                Cab = addr.Cab,
                Lin = addr.Lin,
                Dev = addr.Dev,
            };
        }

        /// <summary>
        /// Читает CAB/LIN/DEV пол лайт-плоскости по синонимам, заданным в конструкторе сервиса. Ev-зоны
        /// (пустые синонимы) сразу отдают пустые строки — в CreateAreasFromSources они получают адреса
        /// из ПС через resolver, но здесь собираем «сырой» факт.
        /// </summary>
        private (string Cab, string Lin, string Dev) ReadAddressing(IModelObject obj)
        {
            if (obj == null)
            {
                return (string.Empty, string.Empty, string.Empty);
            }

            string cab = string.Empty;
            string lin = string.Empty;
            string dev = string.Empty;
            try
            {
                var props = obj.GetProperties();
                if (props != null)
                {
                    // Each part is read only when its synonym list is non-empty; an exception
                    // leaves the parts read so far and empty strings for the rest.
                    if (_cabSynonyms != null && _cabSynonyms.Length > 0)
                    {
                        cab = RengaPropertyHelper.TryGetPropertyValueBySynonymNames(props, _cabSynonyms) ?? string.Empty;
                    }

                    if (_linSynonyms != null && _linSynonyms.Length > 0)
                    {
                        lin = RengaPropertyHelper.TryGetPropertyValueBySynonymNames(props, _linSynonyms) ?? string.Empty;
                    }

                    if (_devSynonyms != null && _devSynonyms.Length > 0)
                    {
                        dev = RengaPropertyHelper.TryGetPropertyValueBySynonymNames(props, _devSynonyms) ?? string.Empty;
                    }
                }
            }
            catch
            {
                // Site-specific синонимы — игнорим ошибки получения, иначе пол вообще потеряется.
            }

            return (cab, lin, dev);
        }

        private static bool TryGetObjectContourPolygon(IModelObject obj, out List<(double X, double Y)> contour)
        {
            return TryGetObjectContourPolygon(obj, out contour, out _);
        }

        /// <summary>
        /// Контур пола в полигональном виде + признак «ребро до этого сегмента — дуга»
        /// (false для замыкающего ребра). Используется для реставрации sharp-контура.
        /// </summary>
        private static bool TryGetObjectContourPolygon(
            IModelObject obj,
            out List<(double X, double Y)> contour,
            out List<bool> edgeIsArc)
        {
            contour = null;
            edgeIsArc = null;
            try
            {
                ICurve2D curve = null;

                // A baseline in global coordinates is preferred; the floor contour is used only
                // for objects without one.
                if (obj is IBaseline2DObject baselineObj)
                {
                    curve = RengaPlacementHelper.GetBaseline2DInGlobalCS(baselineObj);
                }
                else if (obj is IFloorParams floorParams)
                {
                    curve = floorParams.GetContour();
                }

                if (curve == null)
                {
                    return false;
                }

                var polygon = CurveToPolygonWithEdgeKinds(curve, SourceOutlineArcSamples, out var kinds);
                if (polygon == null || polygon.Count < 3)
                {
                    return false;
                }

                // Contours whose bounding box is 1e-6 or thinner in X or Y, such as one collapsed
                // onto a line, are rejected.
                var bounds = PolygonOperations.ComputeBounds(polygon);
                if (bounds.MaxX - bounds.MinX <= 1e-6
                    || bounds.MaxY - bounds.MinY <= 1e-6)
                {
                    return false;
                }

                contour = polygon;
                edgeIsArc = kinds;
                return true;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "TryGetObjectContourPolygon failed for object id {ObjectId}", obj?.Id ?? 0);
                return false;
            }
        }

        /// <summary>
        /// Контур пола в виде полигона + признак «ребро до этого сегмента — дуга»
        /// (false для замыкающего ребра от последней точки к первой).
        /// </summary>
        private static List<(double X, double Y)> CurveToPolygonWithEdgeKinds(
            ICurve2D curve,
            int samplesPerSegment,
            out List<bool> edgeIsArc)
        {
            var pts = new List<(double X, double Y)>();
            var kinds = new List<bool>();

            void Sample(ICurve2D seg)
            {
                var min = seg.MinParameter;
                var max = seg.MaxParameter;
                // Arcs are sampled with samplesPerSegment steps (64 for sources, so 65 parameter
                // values), other segments with 2 steps, giving start, midpoint and end.
                var isArc = seg.Curve2DType == Curve2DType.Curve2DType_Arc;
                var steps = isArc ? samplesPerSegment : 2;
                for (var s = 0; s <= steps; s++)
                {
                    var param = min + (double)s / steps * (max - min);
                    try
                    {
                        var p = seg.GetPointOn(param);
                        // A point within 1e-6 of the previous one in both axes is skipped, so a
                        // segment start matching the previous end is not duplicated and gets no
                        // edge flag.
                        if (pts.Count > 0
                            && Math.Abs(pts[pts.Count - 1].X - p.X) <= 1e-6
                            && Math.Abs(pts[pts.Count - 1].Y - p.Y) <= 1e-6)
                        {
                            continue;
                        }

                        // One flag is added per new edge, taken from the segment the new point
                        // belongs to, so the flag count stays one less than the point count.
                        if (pts.Count > 0)
                        {
                            kinds.Add(isArc);
                        }

                        pts.Add((p.X, p.Y));
                    }
                    catch
                    {
                        // A failing point evaluation ends sampling of this segment only; later
                        // segments are still sampled.
                        break;
                    }
                }
            }

            edgeIsArc = kinds;
            if (curve == null)
            {
                return pts;
            }

            if (curve is IPolyCurve2D poly)
            {
                var segCount = poly.GetSegmentCount();
                for (var i = 0; i < segCount; i++)
                {
                    var seg = poly.GetSegment(i);
                    if (seg != null)
                    {
                        Sample(seg);
                    }
                }
            }
            else
            {
                Sample(curve);
            }

            // The ring is closed only when first and last points are more than 1 apart; a curve
            // that already returns to its start gets no extra point or flag.
            if (pts.Count >= 2)
            {
                var first = pts[0];
                var last = pts[pts.Count - 1];
                if (Math.Sqrt(Math.Pow(first.X - last.X, 2) + Math.Pow(first.Y - last.Y, 2)) > 1.0)
                {
                    // The closing edge is flagged false, marking it as not an arc.
                    kinds.Add(false);
                    pts.Add(first);
                }
            }

            return pts;
        }

        private static PolygonOperations.SharpContourResult BuildSharpContour(
            int objectId,
            List<(double X, double Y)> contour,
            List<bool> edgeIsArc)
        {
            // An exception is turned into a failed result carrying the exception type name, so
            // callers always get a result object.
            PolygonOperations.SharpContourResult sharp;
            try
            {
                sharp = PolygonOperations.RecoverSharpContour(contour, edgeIsArc);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "RecoverSharpContour failed for object id {ObjectId}", objectId);
                sharp = new PolygonOperations.SharpContourResult
                {
                    FailureReason = "exception: " + ex.GetType().Name,
                };
            }

            // A failed recovery is only logged; the caller still stores the result and ZoneOutline
            // falls back to the box outline.
            if (!sharp.Success)
            {
                _logger.Debug(
                    "SharpContour fallback to Outline: id={0} reason={1} contourPts={2}",
                    objectId, sharp.FailureReason, contour?.Count ?? 0);
            }

            return sharp;
        }

        private static bool TryAabbFromPolygon(
            List<(double X, double Y)> polygon,
            out List<(double X, double Y)> aabb)
        {
            aabb = null;
            if (polygon == null || polygon.Count < 3)
            {
                return false;
            }

            var bounds = PolygonOperations.ComputeBounds(polygon);
            if (bounds.MaxX - bounds.MinX <= 1e-6
                || bounds.MaxY - bounds.MinY <= 1e-6)
            {
                return false;
            }

            // Returns a closed five-point box: bounds (0, 0) to (2, 1) give (0, 0), (2, 0), (2,
            // 1), (0, 1), (0, 0).
            aabb = new List<(double X, double Y)>
            {
                (bounds.MinX, bounds.MinY),
                (bounds.MaxX, bounds.MinY),
                (bounds.MaxX, bounds.MaxY),
                (bounds.MinX, bounds.MaxY),
                (bounds.MinX, bounds.MinY),
            };
            return true;
        }

        private static bool TryGetObjectOutline(IModelObject obj, out List<(double X, double Y)> outline)
        {
            outline = null;
            if (!TryGetObjectContourPolygon(obj, out var contour))
            {
                return false;
            }

            return TryOrientedOutlineFromContour(contour, out outline, out _);
        }

        private static bool TryOrientedOutlineFromContour(
            List<(double X, double Y)> contour,
            out List<(double X, double Y)> outline,
            out double axisAngleRad)
        {
            outline = null;
            axisAngleRad = 0.0;
            if (contour == null || contour.Count < 3)
            {
                return false;
            }

            // An angle of exactly 0 gives an axis-aligned bounding box; any other angle gives a
            // box fitted at that angle.
            axisAngleRad = PolygonOperations.DominantAxisAngle(
                contour,
                50.0);

            if (axisAngleRad == 0.0)
            {
                return TryAabbFromPolygon(contour, out outline);
            }

            return PolygonOperations.TryOrientedBoxFromPolygon(
                contour,
                axisAngleRad,
                out outline);
        }

        private static bool TryGetObjectContourCurve(IModelObject obj, out ICurve2D contour)
        {
            contour = null;
            try
            {
                // Same preference as the polygon reader: a baseline first, then the floor contour,
                // and null counts as failure.
                if (obj is IBaseline2DObject baselineObj)
                {
                    contour = RengaPlacementHelper.GetBaseline2DInGlobalCS(baselineObj);
                    return contour != null;
                }

                if (obj is IFloorParams floorParams)
                {
                    contour = floorParams.GetContour();
                    return contour != null;
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "TryGetObjectContourCurve failed for object id {ObjectId}", obj?.Id ?? 0);
                contour = null;
                return false;
            }
        }

        private static bool ControlTypeMatches(string raw, string requiredToken)
        {
            // A blank token matches anything, including a blank value; a blank value never matches
            // a non-blank token.
            if (string.IsNullOrWhiteSpace(requiredToken))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            var target = requiredToken.Trim().ToUpperInvariant();
            // The value is split on whitespace and the five punctuation separators, and any piece
            // equal to the token ignoring case matches: "MS, L" matches "l", while "LA" does not
            // match "L".
            var tokens = raw
                .Split(new[] { ' ', '\t', '\r', '\n', ',', ';', '|', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim().ToUpperInvariant())
                .ToList();

            if (tokens.Count == 0)
            {
                // Строка из одних разделителей — сравниваем как полную строку, case-insensitive.
                return string.Equals(raw.Trim(), target, StringComparison.OrdinalIgnoreCase);
            }

            return tokens.Any(t => string.Equals(t, target, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// CAB/LIN/DEV для созданных лайт-плоскостей. Объекты без непустой адресации пропускаются.
        /// </summary>
        private void ApplyAddressingToCreated(
            IReadOnlyCollection<int> objectIds,
            IReadOnlyDictionary<int, (string Cab, string Lin, string Dev)> addressingByFloorId)
        {
            if (objectIds == null || objectIds.Count == 0)
            {
                return;
            }

            if (addressingByFloorId == null || addressingByFloorId.Count == 0)
            {
                return;
            }

            // Without any addressing synonyms there is nowhere to write, so the method returns
            // before reading the model.
            if ((_cabSynonyms == null || _cabSynonyms.Length == 0)
                && (_linSynonyms == null || _linSynonyms.Length == 0)
                && (_devSynonyms == null || _devSynonyms.Length == 0))
            {
                return;
            }

            var model = _app?.Project?.Model;
            var objects = model?.GetObjects();
            if (objects == null)
            {
                return;
            }

            foreach (var id in objectIds)
            {
                if (!addressingByFloorId.TryGetValue(id, out var items))
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(items.Cab)
                    && string.IsNullOrWhiteSpace(items.Lin)
                    && string.IsNullOrWhiteSpace(items.Dev))
                {
                    continue;
                }

                try
                {
                    var obj = objects.GetById(id);
                    if (obj == null)
                    {
                        continue;
                    }

                    // Values are written through the same synonym lists used for reading, so a
                    // later ReadAddressing finds them.
                    AddressingTransferHelper.ApplyAddressingToControl(
                        obj, items.Cab, items.Lin, items.Dev,
                        _cabSynonyms, _linSynonyms, _devSynonyms);
                }
                catch (Exception exItem)
                {
                    _logger.Warn(
                        exItem,
                        "ApplyAddressingToCreated failed for object id {ObjectId}",
                        id);
                }
            }
        }

        private void ApplyControlType(
            IReadOnlyCollection<int> objectIds,
            string[] contypeSynonyms,
            string value)
        {
            if (objectIds == null || objectIds.Count == 0 || contypeSynonyms == null || contypeSynonyms.Length == 0 || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            var model = _app?.Project?.Model;
            var objects = model?.GetObjects();
            if (objects == null)
            {
                return;
            }

            foreach (var id in objectIds)
            {
                try
                {
                    var obj = objects.GetById(id);
                    if (obj == null)
                    {
                        continue;
                    }

                    // The value goes into the properties and, for parameter containers, into the
                    // parameters too; a failure on one object is logged and the rest continue.
                    RengaPropertyHelper.ApplyValueBySynonymsToProperties(obj.GetProperties(), contypeSynonyms, value);
                    if (obj is IParameterContainer pc)
                    {
                        RengaPropertyHelper.ApplyValueBySynonymsToParameters(pc, contypeSynonyms, value);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "ApplyControlType failed for object id {ObjectId}", id);
                }
            }
        }

        /// <summary>
        /// Превью (preview stage) строит клип через общий код с Apply.
        /// </summary>
        public bool TryClipSourceForPreview(
            LightingAreaSource source,
            LightingAreaClipContext clip,
            out List<(double X, double Y)> clipped,
            out List<List<(double X, double Y)>> holes)
        {
            clipped = null;
            holes = null;
            if (source == null || clip == null)
            {
                return false;
            }

            // The full Contour is used when it has three or more points, otherwise the box
            // Outline.
            var poly = source.Contour != null && source.Contour.Count >= 3
                ? source.Contour
                : source.Outline;
            if (poly == null || poly.Count < 3)
            {
                return false;
            }

            return TryClipOutline(poly, source.Center, clip, out clipped, out holes);
        }

        /// <summary>
        /// Снимок клипа плоскости: лежит ли она в контуре комнаты и какие части ЭВ пересекают контур.
        /// Если плоскость не в комнате — <paramref name="clipped"/>=null, <paramref name="holes"/>=null.
        /// </summary>
        public bool TryClipOutline(
            List<(double X, double Y)> outline,
            (double X, double Y) centroid,
            LightingAreaClipContext clip,
            out List<(double X, double Y)> clipped,
            out List<List<(double X, double Y)>> holes)
        {
            clipped = null;
            holes = null;
            if (outline == null || outline.Count < 4)
            {
                return false;
            }

            var work = outline;

            // Room clipping: the intersection part containing the reference point wins, else the
            // largest part, so an outline cut in two by a room edge keeps the piece holding its
            // centroid.
            if (clip.RoomPolygonInset != null && clip.RoomPolygonInset.Count >= 4)
            {
                var parts = PolygonOperations.IntersectPolygonWithPolygon(work, clip.RoomPolygonInset);
                if (parts == null || parts.Count == 0)
                {
                    return false;
                }

                work = SelectPartContainingPoint(parts, centroid)
                       ?? PolygonOperations.SelectLargestPolygon(parts);

                work = PolygonOperations.EnsureClosedCopy(work);
                if (work == null || work.Count < 4)
                {
                    return false;
                }
            }

            if (clip.Columns != null && clip.Columns.Count > 0)
            {
                // Column avoidance uses an opening thickness of at least 4 and a rounding of at
                // least 0, whatever the context holds.
                var tiles = _columnEngine.ApplyColumnAvoidanceToPolygon(
                    work,
                    clip.Columns,
                    0.0,
                    Math.Max(4.0, clip.OpeningThicknessMm),
                    0.0,
                    Math.Max(0.0, clip.OpeningRoundingMm));

                TilePolygon bestTile = null;
                if (tiles != null)
                {
                    foreach (var tile in tiles)
                    {
                        if (tile?.Outline == null || tile.Outline.Count < 4)
                        {
                            continue;
                        }

                        if (PolygonOperations.PointInPolygon(tile.Outline, centroid.X, centroid.Y))
                        {
                            bestTile = tile;
                            break;
                        }
                    }

                    // No tile contains the reference point, so the tile with the largest absolute
                    // area is kept.
                    if (bestTile == null)
                    {
                        double bestArea = -1.0;
                        foreach (var tile in tiles)
                        {
                            if (tile?.Outline == null || tile.Outline.Count < 4)
                            {
                                continue;
                            }

                            var a = Math.Abs(PolygonOperations.PolygonArea(tile.Outline));
                            if (a > bestArea)
                            {
                                bestArea = a;
                                bestTile = tile;
                            }
                        }
                    }
                }

                if (bestTile?.Outline == null || bestTile.Outline.Count < 4)
                {
                    return false;
                }

                work = PolygonOperations.EnsureClosedCopy(bestTile.Outline);
                if (work == null || work.Count < 4)
                {
                    return false;
                }

                // The chosen tile's opening outlines become holes; holes stays null when there are
                // none.
                if (bestTile.OpeningSpecs != null && bestTile.OpeningSpecs.Count > 0)
                {
                    var holeList = new List<List<(double X, double Y)>>();
                    foreach (var spec in bestTile.OpeningSpecs)
                    {
                        var o = spec?.Outline;
                        if (o == null || o.Count < 4)
                        {
                            continue;
                        }

                        var closed = PolygonOperations.EnsureClosedCopy(o);
                        if (closed == null || closed.Count < 4)
                        {
                            continue;
                        }

                        holeList.Add(closed);
                    }

                    if (holeList.Count > 0)
                    {
                        holes = holeList;
                    }
                }
            }

            // With no room inset and no columns, the input outline instance itself is returned
            // unchanged.
            clipped = work;
            return true;
        }

        private static List<(double X, double Y)> SelectPartContainingPoint(
            IEnumerable<List<(double X, double Y)>> parts,
            (double X, double Y) point)
        {
            // Returns the first part of four or more points that contains the point, or null so
            // the caller can fall back to the largest part.
            if (parts == null)
            {
                return null;
            }

            var px = point.X;
            var py = point.Y;
            foreach (var part in parts)
            {
                if (part == null || part.Count < 4)
                {
                    continue;
                }

                if (PolygonOperations.PointInPolygon(part, px, py))
                {
                    return part;
                }
            }

            return null;
        }

        private static FloorGridParameters BuildGridFromOptions(LightingAreaCreateOptions options)
        {
            // Thickness and rotation are fixed at 0 and the control type is fixed; negative
            // rounding becomes 0, and null options give all defaults.
            return new FloorGridParameters
            {
                VerticalOffset = options?.VerticalOffsetMm ?? 0.0,
                MaterialId = options?.MaterialId ?? 0,
                Thickness = 0.0,
                RoundingRadius = Math.Max(0.0, options?.RoundingRadiusMm ?? 0.0),
                RotationDegrees = 0.0,
                ControlType = "zones",
            };
        }

        private static List<(double X, double Y)> CopyRing(
            List<(double X, double Y)> ring)
        {
            if (ring == null)
            {
                return null;
            }

            // A new list of value tuples, so changing the copy never alters the original ring.
            return new List<(double X, double Y)>(ring);
        }

        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Sampling steps per arc segment when converting floor contours to polygons.
        /// </summary>
        private const int SourceOutlineArcSamples = 64;

        private struct FloorMeta
        {
            /// <summary>
            /// Null when the floor has no property under any control-type synonym; such floors then
            /// match only a blank token.
            /// </summary>
            public string Contype;
            public int LevelId;
        }
    }
}
