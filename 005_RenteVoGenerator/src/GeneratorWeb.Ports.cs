/*
 * Decides which ports of model objects a generated route chain may attach to, sorts objects into
 * kinds by type and name, finds their points in plan, and loads the route links between them. Port
 * pickers scan ports by index and skip indexes in a caller-owned used set and ports that already
 * carry a route. They then test direction, control-line naming and system category.
 * MarkUsedPortIndex records each pick in a per-object dictionary, so later picks for the same
 * object move on to another port. Point lookups try the spatial index in _services first and fall
 * back to the placement origin; the preload methods register hop objects with that index before
 * lookups. Route links loaded per object give each object's upstream neighbour, which the
 * trunk-cabinet walk follows until it reaches a cabinet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velveren.Common;
using RenteVo.Generator.Features;
using RenteVo.Generator.Infrastructure;
using Newtonsoft.Json.Linq;
using Renga;

namespace RenteVo.Generator
{
    /// <summary>
    /// Ports and routes of engineering objects: which ports a chain may use, what an object is
    /// (cabinet, light, sensor, splice, splitter), where it stands in plan, and the links the page's
    /// route options rest on.
    /// </summary>
    public partial class GeneratorWeb : WebForm
    {
        #region Port direction and kind

        /// <summary>
        /// A two-way (InletAndOutlet) port counts as incoming here and also as outgoing in
        /// IsDirectionOut, so one such port can serve either end of a link.
        /// </summary>
        private static bool IsDirectionIn(IPort port) =>
            port != null && (port.FlowDirection == FlowDirectionType.FlowDirectionType_Inlet || port.FlowDirection == FlowDirectionType.FlowDirectionType_InletAndOutlet);

        private static bool IsDirectionOut(IPort port) =>
            port != null && (port.FlowDirection == FlowDirectionType.FlowDirectionType_Outlet || port.FlowDirection == FlowDirectionType.FlowDirectionType_InletAndOutlet);

        /// <summary>
        /// A null port name is tested as an empty string, so the name check never sees null.
        /// </summary>
        private static bool IsDaliIncomingPort(IPort port) =>
            port != null && EngineeringRouteConnectorSelection.IsControlLinePortName(port.Name ?? string.Empty) && IsDirectionIn(port);

        private static bool IsDaliOutgoingPort(IPort port) =>
            port != null && EngineeringRouteConnectorSelection.IsControlLinePortName(port.Name ?? string.Empty) && IsDirectionOut(port);

        /// <summary>Splices, splitters and cabinets take a route on any port, whatever its name.</summary>
        private static bool IsUniversalRoutePoint(IModelObject obj)
        {
            if (obj == null) return false;
            // The kind comes from both the type GUID and the name, so an object whose name
            // contains a cabinet word counts as a universal point whatever its type.
            var kind = ClassifyEngineeringPreviewCategory(obj.ObjectType.ToString(), obj.Name);
            return kind == "splice" || kind == "splitter" || kind == "cabinet";
        }

        private static bool IsUniversalRoutePoint(IModelObjectCollection modelObjects, int objectId) =>
            IsUniversalRoutePoint(modelObjects?.GetById(objectId));

        /// <summary>
        /// A port fits a chain link when its direction matches (or direction is relaxed), it is a
        /// control-line port where those are required (universal points excepted) and it accepts the
        /// system category (when it names any).
        /// </summary>
        private static bool IsCompatibleChainPort(IPort port, bool needIncoming, bool requireDaliPorts, bool universal, bool relaxDirection, int category)
        {
            if (port == null) return false;
            // Relaxed direction skips the direction test entirely. Otherwise the port must face
            // the way the link needs, with two-way ports passing either test.
            bool direction = relaxDirection || (needIncoming ? IsDirectionIn(port) : IsDirectionOut(port));
            if (!direction) return false;
            // Universal points (splices, splitters, cabinets) are exempt from the control-line
            // name rule even when it is required.
            if (requireDaliPorts && !universal && !EngineeringRouteConnectorSelection.IsControlLinePortName(port.Name ?? string.Empty)) return false;
            // Category 0 or below, or a number that is not a SystemCategory member, means no
            // category filter, so the port is accepted. Only a defined category is passed on to
            // the port check.
            return category <= 0 || !Enum.IsDefined(typeof(SystemCategory), category)
                || EngineeringRouteTwoPortHelper.PortAcceptsCategory(port, (SystemCategory)category);
        }

        private static bool IsPortOccupied(IPort port)
        {
            // Any exception from the route query makes the port count as free rather than failing
            // the whole pick.
            try { return port != null && port.HasConnectionWithRoute(); } catch { return false; }
        }

        /// <summary>
        /// Returns the index of the first port that is not in the used set, not occupied and passes
        /// IsCompatibleChainPort, or -1. A null ports object also gives -1.
        /// </summary>
        private static int PickPreferredChainPort(IEntityWithPorts ports, bool needIncoming, HashSet<int> used, bool requireDaliPorts, bool universal, bool relaxDirection, int category)
        {
            for (int i = 0; ports != null && i < ports.Count; i++)
            {
                if (used != null && used.Contains(i)) continue;
                var port = ports.GetByIndex(i);
                if (IsPortOccupied(port)) continue;
                if (IsCompatibleChainPort(port, needIncoming, requireDaliPorts, universal, relaxDirection, category)) return i;
            }
            return -1;
        }

        /// <summary>The first free port in the direction (a two-way port counts for both), else any free port.</summary>
        private static int PickAnyFreeChainPort(IEntityWithPorts ports, bool needIncoming, HashSet<int> used)
        {
            // Holds the first free port of any direction as a fallback. Example: ports 0 Outlet
            // free, 1 Inlet busy, 2 Inlet free, needIncoming true: index 0 is stored in any, index
            // 1 is skipped as busy, and 2 is returned. If 2 were busy, 0 would be returned
            // instead.
            int any = -1;
            for (int i = 0; ports != null && i < ports.Count; i++)
            {
                if (used != null && used.Contains(i)) continue;
                var port = ports.GetByIndex(i);
                if (IsPortOccupied(port)) continue;
                if (needIncoming ? IsDirectionIn(port) : IsDirectionOut(port)) return i;
                if (any < 0) any = i;
            }
            // -1 only when every port is used, occupied or absent.
            return any;
        }

        private static int PickDirectEndpointPort(IEntityWithPorts ports, bool needIncoming, HashSet<int> used) =>
            PickAnyFreeChainPort(ports, needIncoming, used);

        /// <summary>
        /// Uses no direction relaxation and no category filter. Control-line names are required
        /// exactly when the object is not universal. The objectId argument does not take part in
        /// the check.
        /// </summary>
        private static bool HasFreeRoutePort(int objectId, IEntityWithPorts ports, bool needIncoming, bool universal) =>
            PickPreferredChainPort(ports, needIncoming, null, !universal, universal, false, 0) >= 0;

        /// <summary>
        /// The dictionary must not be null. A missing entry is created empty and stored, so indexes
        /// added to the returned set persist for that object.
        /// </summary>
        private static HashSet<int> GetUsedPortsForObject(int objectId, Dictionary<int, HashSet<int>> usedPortsByObject)
        {
            if (!usedPortsByObject.TryGetValue(objectId, out var used))
            {
                used = new HashSet<int>();
                usedPortsByObject[objectId] = used;
            }
            return used;
        }

        private static void MarkUsedPortIndex(int objectId, int portIndex, Dictionary<int, HashSet<int>> usedPortsByObject)
        {
            // Ignores -1 results from the pickers and non-positive ids, so a failed pick can be
            // passed straight through without a check.
            if (objectId <= 0 || portIndex < 0) return;
            GetUsedPortsForObject(objectId, usedPortsByObject).Add(portIndex);
        }

        private static string DescribePorts(IEntityWithPorts ports)
        {
            if (ports == null) return "[]";
            var parts = new List<string>();
            for (int i = 0; i < ports.Count; i++)
            {
                var p = ports.GetByIndex(i);
                // Each entry reads index:name:direction:busy|free. A null port prints empty name
                // and direction and reports free, because IsPortOccupied returns false for null.
                parts.Add($"{i}:{p?.Name}:{p?.FlowDirection}:{(IsPortOccupied(p) ? "busy" : "free")}");
            }
            return "[" + string.Join(", ", parts) + "]";
        }

        private static string DescribeEngineeringPorts(IEntityWithPorts ports) => DescribePorts(ports);

        /// <summary>Control-line ports are required for control (DALI) categories unless the page turns them off.</summary>
        private bool ResolveRequireControlLinePorts(SystemCategory category, JToken data) =>
            ResolveRequireControlLinePorts((int)category, data);

        private bool ResolveRequireControlLinePorts(int category, JToken data)
        {
            // An explicit boolean from the page always wins, whatever the category.
            var explicitValue = data?["requireControlLinePorts"]?.Value<bool?>();
            if (explicitValue.HasValue) return explicitValue.Value;
            // Without a page value, control-line ports are required only for
            // DataMediaSystemCategory or the category value 20.
            return category == DataMediaSystemCategory || category == 20;
        }

        /// <summary>
        /// The page value comes first. When it is absent, the configuration setting is used, with
        /// false as its default.
        /// </summary>
        private bool ResolveRelaxPortDirection(JToken data) =>
            data?["relaxPortDirection"]?.Value<bool?>() ?? GetConfigValue("Parameters.Engineering.Routes.RelaxPortDirection", false);

        #endregion

        #region Object kind and points

        /// <summary>cabinet, lighting, sensor, splice, splitter, electrical or other, from the object type and name.</summary>
        private static string ClassifyEngineeringPreviewCategory(string objectType, string name)
        {
            // The name is lowercased once so the substring tests ignore case. The type is compared
            // to each GUID's string form, also ignoring case.
            var n = (name ?? string.Empty).ToLowerInvariant();
            bool Is(Guid type) => string.Equals(objectType, type.ToString(), StringComparison.OrdinalIgnoreCase);
            // The order of checks decides ties. Example: a name "Sensor splitter" lowercases to
            // "sensor splitter", matches the splitter test before the sensor test, and returns
            // "splitter". A distribution-board type or a cabinet word in the name beats every
            // other kind.
            if (Is(EntityTypes.ElectricDistributionBoard) || n.Contains("щит") || n.Contains("шкаф") || n.Contains("cabinet")) return "cabinet";
            if (n.Contains("сплиттер") || n.Contains("splitter")) return "splitter";
            if (n.Contains("распа") || n.Contains("splice") || n.Contains("коробк")) return "splice";
            if (n.Contains("датчик") || n.Contains("sensor")) return "sensor";
            // Lighting, electrical and other are decided by type alone, and only when no name word
            // matched earlier.
            if (Is(EntityTypes.LightingFixture)) return "lighting";
            if (Is(EntityTypes.WiringAccessory) || Is(EntityTypes.Equipment)) return "electrical";
            return "other";
        }

        private static string ClassifyEngineeringPreviewCategory(IModelObjectCollection modelObjects, int objectId)
        {
            var obj = modelObjects?.GetById(objectId);
            // An id that is not in the collection, or a null collection, is treated as "other".
            return obj == null ? "other" : ClassifyEngineeringPreviewCategory(obj.ObjectType.ToString(), obj.Name);
        }

        private static bool IsEngineeringCabinetObject(IModelObjectCollection modelObjects, int objectId) =>
            ClassifyEngineeringPreviewCategory(modelObjects, objectId) == "cabinet";

        /// <summary>
        /// Unnamed or whitespace-named objects are labelled "#" followed by their id.
        /// </summary>
        private static string GetEngineeringPreviewObjectLabel(IModelObject obj) =>
            obj == null ? string.Empty : (string.IsNullOrWhiteSpace(obj.Name) ? "#" + obj.Id : obj.Name);

        /// <summary>The object's world placement origin in plan.</summary>
        private bool TryResolveEngineeringPlacementPoint(object obj, out (double X, double Y) point)
        {
            var o = RengaPlacementHelper.TryResolveWorldPlacementOrigin(obj);
            // The point is assigned even when a coordinate is NaN or infinite, so callers must
            // trust the return value, not the point.
            point = (o.x, o.y);
            return double.IsFinite(o.x) && double.IsFinite(o.y);
        }

        /// <summary>The object's centre (spatial index, else its placement origin).</summary>
        private bool TryResolveEngineeringObjectPoint(object obj, out (double X, double Y) point)
        {
            point = default;
            // Only IModelObject instances can use the spatial index, because the lookup is by Id.
            // Other objects, or an index miss, fall through to the placement origin.
            if (obj is IModelObject mo && _services?.SpatialIndex != null && _services.SpatialIndex.TryGetObjectCenter(mo.Id, out var x, out var y))
            {
                point = (x, y);
                return true;
            }
            return TryResolveEngineeringPlacementPoint(obj, out point);
        }

        private bool TryResolveEngineeringPreviewObjectPoint(IModelObjectCollection modelObjects, int objectId, out (double X, double Y) point)
        {
            point = default;
            var obj = modelObjects?.GetById(objectId);
            return obj != null && TryResolveEngineeringObjectPoint(obj, out point);
        }

        private bool TryGetObjectEngineeringCenter(int objectId, out double x, out double y)
        {
            x = y = 0;
            // A missing application, project or model leaves a null collection, which gives false
            // and x = y = 0.
            if (!TryResolveEngineeringPreviewObjectPoint(_rengaApp?.Project?.Model?.GetObjects(), objectId, out var p)) return false;
            x = p.X;
            y = p.Y;
            return true;
        }

        private bool TryResolveChainPointForObject(int objectId, IModelObject obj, out (double x, double y) point)
        {
            point = default;
            // A caller that already holds the object skips the model lookup. Otherwise it is
            // fetched by id.
            obj ??= _rengaApp?.Project?.Model?.GetObjects()?.GetById(objectId);
            if (obj == null || !TryResolveEngineeringObjectPoint(obj, out var p)) return false;
            point = (p.X, p.Y);
            return true;
        }

        private bool TryResolveLoadedChainPoint(int objectId, IModelObject obj, out (double x, double y) point) =>
            TryResolveChainPointForObject(objectId, obj, out point);

        /// <summary>The feed's point, else the point of the route's other end.</summary>
        private bool TryResolveFeedPoint(int feedObjectId, int otherObjectId, out (double x, double y) point)
        {
            point = default;
            // Short-circuit order means the feed's point is used when it resolves, and the other
            // end is tried only after that fails. Non-positive ids are skipped without a lookup.
            return (feedObjectId > 0 && TryResolveChainPointForObject(feedObjectId, null, out point))
                || (otherObjectId > 0 && TryResolveChainPointForObject(otherObjectId, null, out point));
        }

        /// <summary>The centre of the object's exported geometry (the exporter's boxes), in plan.</summary>
        private static bool TryResolveExportedGeometryCenter(IProject project, int objectId, out (double X, double Y) point, IExportedObject3DCollection exported = null)
        {
            point = default;
            // The centre is the (cx, cy) of the resolved bounds, so it is only as good as those
            // bounds.
            var bounds = TryResolveExportedGeometryBounds(project, objectId, exported);
            if (!bounds.ok) return false;
            point = (bounds.cx, bounds.cy);
            return true;
        }

        private bool TryResolvePortPoint(object owner, IPort port, out (double X, double Y) point, string role = null)
        {
            point = default;
            // The role argument does not affect the result; only the helper's x and y are used.
            if (!RengaPlacementHelper.TryResolvePortPointXy(owner, port, out var x, out var y)) return false;
            point = (x, y);
            return true;
        }

        /// <summary>Objects of the hops are indexed once, so later point lookups find them.</summary>
        private void PreloadEngineeringObjectsForHops(IEnumerable<(int, double, double)> points)
        {
            // Only distinct positive ids are registered, in one call, and nothing is registered
            // when none remain.
            var ids = points?.Select(p => p.Item1).Where(id => id > 0).Distinct().ToList();
            if (ids != null && ids.Count > 0) _services?.SpatialIndex?.TryRegisterObjects(ids);
        }

        private void PreloadEngineeringObjectForHop(int objectId)
        {
            if (objectId > 0) _services?.SpatialIndex?.TryRegisterObjects(new[] { objectId });
        }

        private void PreloadPendingLegacyGeometry()
        {
            // The argument false is passed through to the index build unchanged.
            _services?.SpatialIndex?.EnsureSpatialIndex(false);
        }

        #endregion

        #region Routes between objects

        /// <summary>
        /// A link qualifies when it has a real route and either carries no category or a category
        /// whose connection group is Electrical.
        /// </summary>
        private static bool IsDataMediaRouteSetup((int routeId, int portIndex, int otherObjectId, int otherPortIndex, SystemCategory? systemCategory, bool isSource) link) =>
            link.routeId > 0 && (!link.systemCategory.HasValue || Features.EngineeringRouteTwoPortHelper.ResolveGroup(link.systemCategory.Value) == EngineeringRouteTwoPortHelper.ConnectionGroup.Electrical);

        /// <summary>Occupied ports, connected object pairs and route links of the objects (each object once).</summary>
        private void TryLoadPortRouteDataForEngineeringRouteSetup(
            IModelObjectCollection modelObjects,
            IEnumerable<int> objectIds,
            Dictionary<int, HashSet<int>> occupiedPortIndexesByObject,
            HashSet<(int, int)> connectedRoutePairs,
            Dictionary<int, List<(int routeId, int portIndex, int otherObjectId, int otherPortIndex, SystemCategory? systemCategory, bool isSource)>> routeLinksByObject,
            HashSet<int> processedObjectIds,
            PortRouteQueryResult stats)
        {
            var project = _rengaApp?.Project;
            // The callback runs once per route link reported for an object and appends it to that
            // object's list, creating the list on first use.
            var result = RengaPortRouteHelper.MergePortRouteDataForObjects(
                modelObjects, objectIds, processedObjectIds, occupiedPortIndexesByObject, null, connectedRoutePairs,
                (routeId, objectId, portIndex, otherObjectId, route, isSource) =>
                {
                    if (!routeLinksByObject.TryGetValue(objectId, out var links))
                        routeLinksByObject[objectId] = links = new List<(int, int, int, int, SystemCategory?, bool)>();
                    // The other port is taken from the route's opposite end: the target port when
                    // this object is the source, otherwise the source port. It is -1 when the
                    // route is null.
                    int otherPort = route == null ? -1 : isSource ? route.TargetPortIndex : route.SourcePortIndex;
                    SystemCategory? category = null;
                    // The category stays null when there is no route, no project or no system
                    // style category for the route.
                    if (route != null && project != null && EngineeringRouteTwoPortHelper.TryGetSystemStyleCategory(project, route.SystemStyleId, out var c))
                        category = c;
                    links.Add((routeId, portIndex, otherObjectId, otherPort, category, isSource));
                });
            // Counts add up across calls, and the fallback flag is sticky: once any call used the
            // legacy path, it stays true.
            if (stats != null)
            {
                stats.ObjectCount += result.ObjectCount;
                stats.PortCount += result.PortCount;
                stats.LinkCount += result.LinkCount;
                stats.UsedLegacyFallback |= result.UsedLegacyFallback;
            }
        }

        /// <summary>
        /// Each set is copied into a new HashSet, so callers can add used ports without changing
        /// the snapshot.
        /// </summary>
        private static Dictionary<int, HashSet<int>> CloneOccupiedRoutePorts(Dictionary<int, HashSet<int>> source) =>
            source == null ? new Dictionary<int, HashSet<int>>() : source.ToDictionary(kv => kv.Key, kv => new HashSet<int>(kv.Value));

        /// <summary>Occupied ports of the chain objects (from the snapshot when the model has not changed).</summary>
        private Dictionary<int, HashSet<int>> GetOccupiedRoutePortsForPreview(IModelObjectCollection modelObjects, IEnumerable<int> objectIds)
        {
            // The snapshot is reused only when it exists and the model's object count equals the
            // count saved with it. In that case the requested objectIds are not consulted and the
            // whole snapshot is cloned.
            if (_hasEngineeringRouteOccupiedPortsSnapshot && modelObjects != null && modelObjects.Count == _engineeringRouteOccupiedPortsSnapshotObjectCount)
                return CloneOccupiedRoutePorts(_engineeringRouteOccupiedPortsSnapshot);
            // Otherwise occupied ports are collected fresh for just the requested objects.
            return RengaPortRouteHelper.CollectOccupiedPortsForObjects(modelObjects, objectIds);
        }

        /// <summary>Chain members: existing objects other than the feed and cabinets.</summary>
        private static List<int> FilterRouteChainObjectIds(List<int> ids, IModelObjectCollection modelObjects, int feedObjectId) =>
            (ids ?? new List<int>()).Where(id => id > 0 && id != feedObjectId && modelObjects?.GetById(id) != null
                && ClassifyEngineeringPreviewCategory(modelObjects, id) != "cabinet").Distinct().ToList();

        /// <summary>
        /// Returns false for a null id list.
        /// </summary>
        private static bool ChainContainsSplitterHub(IModelObjectCollection modelObjects, IEnumerable<int> ids) =>
            ids?.Any(id => ClassifyEngineeringPreviewCategory(modelObjects, id) == "splitter") == true;

        private static List<(int Id, double X, double Y, string Category)> CategorizeEngineeringChainPoints(
            IModelObjectCollection modelObjects, IEnumerable<(int Id, double X, double Y)> points) =>
            (points ?? Enumerable.Empty<(int Id, double X, double Y)>())
                .Select(p => (p.Id, p.X, p.Y, ClassifyEngineeringPreviewCategory(modelObjects, p.Id))).ToList();

        /// <summary>The page's reverse applies to a free chain only: a continued route or a fixed anchor or feed sets the direction.</summary>
        private static bool ShouldApplyClientChainReverse(bool reverse, int continuationRouteId, bool manual, int anchorId, int feedId) =>
            reverse && (manual || (continuationRouteId <= 0 && anchorId <= 0 && feedId <= 0));

        /// <summary>
        /// Priority is feed, then anchor, then chain start, then first chain member. Example: feed
        /// 0, anchor 0, chain start 12 gives 12.
        /// </summary>
        private static int ResolveTrunkCabinetSearchStartId(int feedId, int anchorId, int chainStartId, int firstChainId) =>
            feedId > 0 ? feedId : anchorId > 0 ? anchorId : chainStartId > 0 ? chainStartId : firstChainId;

        /// <summary>Route links of the chain, its anchor and feed (each object's incoming link gives its upstream object).</summary>
        private Dictionary<int, List<(int routeId, int portIndex, int otherObjectId, int otherPortIndex, SystemCategory? systemCategory, bool isSource)>> BuildPreviewRouteLinksForTrunkCabinet(
            IModelObjectCollection modelObjects, int continuationRouteId, int anchorId, int feedId, List<int> chainIds, out Dictionary<int, int> upstreamById)
        {
            var links = new Dictionary<int, List<(int routeId, int portIndex, int otherObjectId, int otherPortIndex, SystemCategory? systemCategory, bool isSource)>>();
            var ids = new List<int>(chainIds ?? new List<int>()) { anchorId, feedId };
            // The occupied ports, pairs and processed sets are throwaway, and stats is null; only
            // the links dictionary is kept. Anchor and feed are loaded too, and ids of 0 are
            // dropped.
            TryLoadPortRouteDataForEngineeringRouteSetup(modelObjects, ids.Where(i => i > 0).Distinct(), new Dictionary<int, HashSet<int>>(),
                new HashSet<(int, int)>(), links, new HashSet<int>(), null);
            upstreamById = new Dictionary<int, int>();
            foreach (var kv in links)
            {
                // The upstream object is the other end of the first link where this object is not
                // the source. When none exists, FirstOrDefault yields a default tuple whose
                // routeId is 0, which the next line filters out. Example: links [(route 4, source,
                // other 10), (route 6, target, other 3)] give upstream 3.
                var incoming = kv.Value.FirstOrDefault(l => !l.isSource && l.otherObjectId > 0);
                if (incoming.routeId > 0) upstreamById[kv.Key] = incoming.otherObjectId;
            }
            return links;
        }

        /// <summary>The cabinet reached from the start object by walking its incoming routes upstream (0 when none).</summary>
        private int TryResolveTrunkCabinetObjectId(IModelObjectCollection modelObjects,
            Dictionary<int, List<(int routeId, int portIndex, int otherObjectId, int otherPortIndex, SystemCategory? systemCategory, bool isSource)>> links,
            int continuationRouteId, int anchorId, int startId, List<int> chainIds, Dictionary<int, int> upstreamById)
        {
            var seen = new HashSet<int>();
            int current = startId;
            // The seen set stops the walk on a loop. Example: 9 → 3 → 9 ends with 0, while 9 → 3 →
            // 1, where 1 is a cabinet, returns 1.
            while (current > 0 && seen.Add(current))
            {
                if (IsEngineeringCabinetObject(modelObjects, current)) return current;
                // The precomputed upstream map takes precedence over scanning links for the same
                // object.
                if (upstreamById != null && upstreamById.TryGetValue(current, out var up)) { current = up; continue; }
                if (links != null && links.TryGetValue(current, out var objectLinks))
                {
                    // With no incoming link, the default tuple gives otherObjectId 0, which ends
                    // the loop and returns 0.
                    var incoming = objectLinks.FirstOrDefault(l => !l.isSource && l.otherObjectId > 0);
                    current = incoming.otherObjectId;
                    continue;
                }
                break;
            }
            return 0;
        }

        private int TryResolveTrunkCabinetObjectId(IModelObjectCollection modelObjects,
            Dictionary<int, List<(int routeId, int portIndex, int otherObjectId, int otherPortIndex, SystemCategory? systemCategory, bool isSource)>> links,
            int continuationRouteId, int anchorId, int startId, List<int> chainIds, Action<int> preload)
        {
            // Only the start object is preloaded. The null upstream map makes the walk rely on
            // links alone.
            preload?.Invoke(startId);
            return TryResolveTrunkCabinetObjectId(modelObjects, links, continuationRouteId, anchorId, startId, chainIds, (Dictionary<int, int>)null);
        }

        /// <summary>The cabinet's connection point: its free outgoing port, else its centre.</summary>
        private bool TryResolveCabinetConnectionPoint(IModelObjectCollection modelObjects, int cabinetId,
            Dictionary<int, List<(int routeId, int portIndex, int otherObjectId, int otherPortIndex, SystemCategory? systemCategory, bool isSource)>> links,
            Dictionary<int, int> upstreamById, int anchorId, int nearId, out (double X, double Y) point)
        {
            point = default;
            var obj = modelObjects?.GetById(cabinetId);
            if (obj is IEntityWithPorts ports)
            {
                // Passing false asks for an outgoing port first; with none free, any free port is
                // taken.
                int port = PickAnyFreeChainPort(ports, false, null);
                if (port >= 0 && TryResolvePortPoint(obj, ports.GetByIndex(port), out point, "cabinet")) return true;
            }
            // When there are no ports, no free port or the port point fails, the cabinet's centre
            // is used. TryResolveEngineeringObjectPoint replaces whatever point the failed port
            // lookup left.
            return obj != null && TryResolveEngineeringObjectPoint(obj, out point);
        }

        #endregion
    }
}
