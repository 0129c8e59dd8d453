/*
 * Rebuilds route connections and carries property data over after model objects have been replaced
 * by new ones. CollectEdges and CollectEdgeForRoute turn existing routes into GraphEdge records
 * (endpoints, ports, system style, line style, category), with a shared key set so that each route
 * is recorded once. ReconnectEdges then moves each edge onto the new objects: ids through idMap,
 * and ports through an explicit PortMap or else through AutoMatchPorts over old and new port
 * layouts. Each edge is checked before a route is created. CopyCarriedData writes snapshot
 * properties to the new objects and their styles inside one undoable operation, which is rolled
 * back unless it was applied. Port layouts come either from live objects (ReadPorts) or from style
 * metadata (ReadPortsFromStyle).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renga;
using RenteVo.Generator.Infrastructure;

namespace RenteVo.Generator.Features
{
    internal static partial class ObjectReplaceService
    {
        /// <summary>
        /// Writes the style id into the type's style parameter on a freshly created object. It does
        /// nothing when the object is null, the style id is zero or negative, the type has no known
        /// style parameter, or the object lacks that parameter. A failure from the parameter API is
        /// logged as a warning and not rethrown, so the caller's replacement goes on.
        /// </summary>
        private static void ApplyStyleParameter(IModelObject created, Guid typeId, int styleId)
        {
            if (created == null || styleId <= 0)
            {
                return;
            }

            Guid styleParameterId;
            if (!TryGetStyleParameterId(typeId, out styleParameterId))
            {
                return;
            }

            try
            {
                var parameters = created.GetParameters();
                if (parameters != null && parameters.Contains(styleParameterId))
                {
                    parameters.Get(styleParameterId).SetIntValue(styleId);
                }
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, "Object replace SetIntValue style failed type={0} style={1}", typeId, styleId);
            }
        }
        

        /// <summary>
        /// Reads LastError through dynamic late binding. A null value, a missing member, a binder
        /// error or a failed cast all give an empty string, so callers can append the result
        /// without checks.
        /// </summary>
        private static string ReadLastError(IApplication app)
        {
            try
            {
                dynamic dynamicApp = app;
                return (string)dynamicApp.LastError ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Copies per-object and per-style properties from the snapshots onto the replacement
        /// objects and target styles. All writes share one undoable operation, so they are either
        /// applied together or rolled back. Partial failures become warnings rather than
        /// exceptions.
        /// </summary>
        private static void CopyCarriedData(IProject project, IModel model, List<ObjectSnapshot> snapshots, Dictionary<int, int> idMap, List<string> warnings)
        {
            // Returns before touching the project when no snapshot carries anything, so no empty
            // undo step is created.
            var hasAnyCarriedData = snapshots.Any(s => (s.Properties != null && s.Properties.Count > 0) || (s.StyleProperties != null && s.StyleProperties.Count > 0));
            if (!hasAnyCarriedData)
            {
                return;
            }

            // A new operation is not opened while another one is still active; the properties are
            // skipped with a warning instead.
            if (project.HasActiveOperation())
            {
                warnings.Add("Свойства не перенесены: в проекте ещё есть операция.");
                return;
            }

            var operation = project.CreateOperationWithUndo(model.Id);
            if (operation == null)
            {
                warnings.Add("Свойства не перенесены: не удалось открыть операцию.");
                return;
            }

            // Once the operation is started it must end in Apply or Rollback. The committed flag
            // lets the finally block roll back on every path that did not reach Apply.
            operation.Start();
            var committed = false;
            var objectApplied = 0;
            var styleApplied = 0;

            try
            {
                var objects = model.GetObjects();
                var manager = project.PropertyManager;
                // Keys of the form "type|styleId" ensure each target style is written once, even
                // when several replaced objects share it. Example: two snapshots targeting style 7
                // of the same type both build the same key, so Add returns false for the second
                // and it is skipped.
                var copiedStyleIds = new HashSet<string>(StringComparer.Ordinal);

                foreach (var snapshot in snapshots)
                {
                    // Object properties are copied only when the old object id has a replacement
                    // in idMap. Snapshots without a mapping contribute only their style
                    // properties.
                    if (snapshot.Properties != null && snapshot.Properties.Count > 0 && idMap.TryGetValue(snapshot.ObjectId, out var newObjectId))
                    {
                        var target = objects != null ? objects.GetById(newObjectId) : null;
                        if (target != null)
                        {
                            // A failure on one object is logged and turned into a warning, and the
                            // loop moves on to the remaining snapshots.
                            try
                            {
                                objectApplied += ApplyOwnedProperties(target, snapshot.Properties, manager);
                            }
                            catch (Exception exception)
                            {
                                Logger.Warn(exception, "Property copy failed {0} → {1}", snapshot.ObjectId, newObjectId);
                                warnings.Add("Не все свойства объекта " + snapshot.ObjectId + " перенесены.");
                            }
                        }
                    }

                    if (snapshot.StyleProperties != null && snapshot.StyleProperties.Count > 0 && snapshot.TargetStyleId > 0)
                    {
                        // When neither the style nor the type changed, the target style already
                        // holds these properties, so nothing is copied. The continue comes after
                        // the object-property step, so that step has already run for this
                        // snapshot.
                        if (snapshot.StyleId == snapshot.TargetStyleId && snapshot.ObjectType == snapshot.TargetType)
                        {
                            continue;
                        }

                        var styleKey = snapshot.TargetType + "|" + snapshot.TargetStyleId;
                        if (!copiedStyleIds.Add(styleKey))
                        {
                            continue;
                        }

                        try
                        {
                            // Resolves the property container of the target style. A null
                            // container means the style could not be found for that type.
                            var container = StylePropertyContainer(project, snapshot.TargetType, snapshot.TargetStyleId);
                            if (container == null)
                            {
                                warnings.Add("Свойства стиля " + snapshot.TargetStyleId + " не перенесены.");
                                continue;
                            }

                            // Style properties are applied without a property manager and with an
                            // empty type id, unlike object properties, which go through
                            // ApplyOwnedProperties.
                            styleApplied += RengaPropertyHelper.ApplyPropertySnapshot(container, snapshot.StyleProperties, null, Guid.Empty);
                        }
                        catch (Exception exception)
                        {
                            Logger.Warn(exception, "Style property copy failed style={0}", snapshot.TargetStyleId);
                            warnings.Add("Не все свойства стиля " + snapshot.TargetStyleId + " перенесены.");
                        }
                    }
                }

                // Apply commits everything written so far, including partial results from objects
                // or styles that produced warnings.
                operation.Apply();
                committed = true;
                Logger.Info("Object replace carried objectProperties={0} styleProperties={1}", objectApplied, styleApplied);
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, "Property copy operation failed");
                warnings.Add("Свойства не перенесены.");
            }
            finally
            {
                // Rollback errors are swallowed, so the warning already recorded stays the only
                // visible result.
                if (!committed)
                {
                    try
                    {
                        operation.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Makes sure each snapshot property exists on the object's type, then writes the values
        /// and returns the count reported by ApplyPropertySnapshot. Properties are not assigned
        /// when their id is empty, when they are defined by a formula for this type, or when the
        /// object already exposes them. An assignment failure is logged at debug level, and the
        /// write step still runs.
        /// </summary>
        private static int ApplyOwnedProperties(IModelObject target, IReadOnlyList<(Guid, string)> snapshot, IPropertyManager manager)
        {
            var container = target != null ? target.GetProperties() : null;
            if (container == null || snapshot == null || snapshot.Count == 0)
            {
                return 0;
            }

            // Assignment needs both a manager and a known object type. Without them only the
            // values already present on the object can be written.
            var objectType = target.ObjectType;
            if (manager != null && objectType != Guid.Empty)
            {
                foreach (var property in snapshot)
                {
                    var propertyId = property.Item1;
                    if (propertyId == Guid.Empty
                        || RengaPropertyHelper.HasPropertyFormulaExpression(manager, propertyId, objectType)
                        || FindProperty(container, propertyId) != null)
                    {
                        continue;
                    }

                    try
                    {
                        manager.AssignPropertyToTypeS(propertyId.ToString(), objectType.ToString());
                    }
                    catch (Exception exception)
                    {
                        Logger.Debug(exception, "Assign property {0} to type {1} failed", propertyId, objectType);
                    }
                }
            }

            return RengaPropertyHelper.ApplyPropertySnapshot(container, snapshot, manager, objectType);
        }

        /// <summary>
        /// Looks a property up by Guid first and, if that call throws, by its string form. A null
        /// from the first call is returned as is, without trying the second. An exception from the
        /// second call gives null.
        /// </summary>
        private static IProperty FindProperty(IPropertyContainer container, Guid propertyId)
        {
            try
            {
                return container.Get(propertyId);
            }
            catch
            {
            }

            try
            {
                return container.GetS(propertyId.ToString());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Recreates each recorded edge between the new objects and returns how many routes were
        /// created. For each edge it maps the endpoints, rejects unusable mappings, chooses a style
        /// and category, checks both ports, then builds the route. Every skip or failure adds a
        /// warning and goes on to the next edge. When createdRouteIds is given, the ids of the new
        /// routes are appended to it.
        /// </summary>
        private static int ReconnectEdges(
            IApplication app,
            IProject project,
            IModel model,
            IModelObjectCollection objects,
            List<GraphEdge> edges,
            Dictionary<int, ObjectReplaceItem> itemById,
            Dictionary<int, int> routeStyleMap,
            Dictionary<int, int> idMap,
            Dictionary<int, List<PortInfo>> oldPortLayouts,
            List<string> warnings,
            ObjectReplaceItem routeOptions,
            List<int> createdRouteIds = null)
        {
            var created = 0;
            Logger.Debug("Object replace reconnect start edges={0} routeMap={1} mappedObjects={2}", edges?.Count ?? 0, routeStyleMap?.Count ?? 0, idMap?.Count ?? 0);
            // The edges list is enumerated directly, so it must be non-null even though the log
            // line above tolerates null.
            foreach (var edge in edges)
            {
                // MapId keeps the old id for objects that were not replaced, so an edge to an
                // untouched neighbour still points at that neighbour.
                var fromId = MapId(edge.FromId, idMap);
                var toId = MapId(edge.ToId, idMap);
                var fromPort = MapPort(edge.FromId, edge.FromPort, itemById, objects, fromId, oldPortLayouts);
                var toPort = MapPort(edge.ToId, edge.ToPort, itemById, objects, toId, oldPortLayouts);

                Logger.Debug("Object replace reconnect edge route={0} {1}:{2}->{3}:{4} mapped={5}:{6}->{7}:{8}", edge.RouteId, edge.FromId, edge.FromPort, edge.ToId, edge.ToPort, fromId, fromPort, toId, toPort);
                // Rejects non-positive ids, edges that collapse onto one object after mapping, and
                // ports that MapPort could not match (-1).
                if (fromId <= 0 || toId <= 0 || fromId == toId || fromPort < 0 || toPort < 0)
                {
                    Logger.Debug("Object replace reconnect skipped route={0}: invalid endpoint mapping", edge.RouteId);
                    warnings.Add("Трасса " + edge.FromId + ":" + edge.FromPort + " → " + edge.ToId + ":" + edge.ToPort + " пропущена (нет сопоставления портов).");
                    continue;
                }

                var styleId = edge.SystemStyleId;
                var category = edge.Category;
                // A positive entry in routeStyleMap for this route overrides the captured system
                // style, and the category is then looked up again from the new style.
                if (routeStyleMap != null && routeStyleMap.TryGetValue(edge.RouteId, out var mapped) && mapped > 0)
                {
                    styleId = mapped;
                    EngineeringRouteTwoPortHelper.TryGetSystemStyleCategory(project, mapped, out category);
                }
                string preflightReason;
                // PreflightHop checks that both ports can take the chosen category before any
                // creation is attempted. Its reason text, when given, becomes the warning.
                if (!PreflightHop(objects, fromId, fromPort, toId, toPort, category, out preflightReason))
                {
                    Logger.Debug("Object replace reconnect skipped route={0}: {1}", edge.RouteId, preflightReason ?? "preflight failed");
                    warnings.Add(preflightReason ?? "Трасса пропущена: порты не принимают категорию системы.");
                    continue;
                }

                // Height, offset, enclosing and line style come from routeOptions, or else from
                // the first item in itemById. Defaults from EngineeringRouteTwoPortHelper are used
                // when neither exists.
                var options = routeOptions ?? itemById.Values.FirstOrDefault();
                var heightMm = options != null ? options.HeightMm : EngineeringRouteTwoPortHelper.DefaultHeightMm;
                var offsetMm = options != null ? options.OffsetMm : EngineeringRouteTwoPortHelper.DefaultOffsetMm;
                var considerEnclosing = options != null && options.ConsiderEnclosing;
                // A positive line style in the options wins over the one captured from the old
                // route.
                var lineStyleId = options != null && options.LineStyleId > 0 ? options.LineStyleId : edge.LineStyleId;
                if (!EngineeringRouteTwoPortHelper.TryCreate(app, project, model, fromId, fromPort, toId, toPort, styleId, category, heightMm, offsetMm, warnings, considerEnclosing, lineStyleId))
                {
                    Logger.Debug("Object replace reconnect failed route={0} mapped={1}:{2}->{3}:{4}", edge.RouteId, fromId, fromPort, toId, toPort);
                    warnings.Add("Не удалось воссоздать трассу " + fromId + ":" + fromPort + " → " + toId + ":" + toPort + ".");
                    continue;
                }

                created++;
                Logger.Debug("Object replace reconnect created route={0} mapped={1}:{2}->{3}:{4}", edge.RouteId, fromId, fromPort, toId, toPort);
                int createdRouteId;
                // The new route's id is found by asking which route now sits on the from-port. A
                // fresh object collection is used so that the just-created route is visible.
                if (createdRouteIds != null && RengaPortRouteHelper.TryGetRouteIdAtPort(model.GetObjects(), fromId, fromPort, out createdRouteId) && createdRouteId > 0)
                {
                    createdRouteIds.Add(createdRouteId);
                }
            }

            Logger.Debug("Object replace reconnect done edges={0} created={1} warnings={2}", edges?.Count ?? 0, created, warnings?.Count ?? 0);
            return created;
        }

        /// <summary>
        /// Returns the replacement id when one is mapped, and otherwise the id unchanged.
        /// </summary>
        private static int MapId(int oldId, Dictionary<int, int> idMap)
        {
            int result;
            return idMap.TryGetValue(oldId, out result) ? result : oldId;
        }

        /// <summary>
        /// Translates a port index from an old object to its replacement. The steps are: an object
        /// that was not replaced keeps its port; an explicit PortMap entry wins; otherwise the
        /// ports are auto-matched. Auto-matching compares the old layout (one captured in
        /// oldPortLayouts is preferred, with a fallback to reading the old object) against the new
        /// object's live ports. Example: old port 2 named "Inlet" and a new object whose port 0 is
        /// "Inlet" gives 0. A port with no match gives -1.
        /// </summary>
        private static int MapPort(
            int oldObjectId,
            int oldPort,
            Dictionary<int, ObjectReplaceItem> itemById,
            IModelObjectCollection objects,
            int newObjectId,
            Dictionary<int, List<PortInfo>> oldPortLayouts = null)
        {
            ObjectReplaceItem item;
            if (!itemById.TryGetValue(oldObjectId, out item))
            {
                return oldPort;
            }
            int mapped;
            if (item.PortMap != null && item.PortMap.TryGetValue(oldPort, out mapped))
            {
                return mapped;
            }

            List<PortInfo> source = null;
            // With a null dictionary the null-conditional call is skipped and source stays null,
            // so the old object is read instead.
            oldPortLayouts?.TryGetValue(oldObjectId, out source);
            if (source == null)
            {
                source = ReadPorts(objects, oldObjectId, null);
            }

            var target = ReadPorts(objects, newObjectId, null);
            // When the old layout is unknown, the old index is passed through unchanged instead of
            // failing.
            if (source.Count == 0)
            {
                return oldPort;
            }

            var autoMatch = AutoMatchPorts(source, target);
            return autoMatch.TryGetValue(oldPort, out mapped) ? mapped : -1;
        }

        /// <summary>
        /// Walks every port of one object and records an edge for each connected route whose other
        /// endpoint can be resolved. Edges are always stored from the route's source to its target,
        /// whichever end was scanned. The seen set is shared with the caller, so one route reached
        /// from both of its objects is recorded once.
        /// </summary>
        private static void CollectEdges(IModelObjectCollection objects, int objectId, List<GraphEdge> edges, HashSet<string> seen, IProject project)
        {
            var entity = objects != null ? objects.GetById(objectId) as IEntityWithPorts : null;
            if (entity == null)
            {
                return;
            }

            for (var portIndex = 0; portIndex < entity.Count; portIndex++)
            {
                Renga.IPort port = null;
                try
                {
                    port = entity.GetByIndex(portIndex);
                }
                catch
                {
                }

                // Ports that cannot be read, are not connected, or report no positive route id are
                // skipped.
                if (port == null || !RengaPortRouteHelper.TryIsPortConnectedToRoute(port, out var routeId) || routeId <= 0)
                {
                    continue;
                }

                var route = objects.GetById(routeId) as IRouteParams;
                if (route == null)
                {
                    continue;
                }

                // First tries an exact match on object and scanned port index. If that fails, it
                // falls back to matching the object id alone. In the fallback the local port index
                // is taken from the route's own source or target index, not from the scanned port.
                var endpointFound = RengaPortRouteHelper.TryGetRouteEndpoint(route, objectId, portIndex, out var otherObjectId, out var otherPortIndex, out var objectIsSource);
                if (!endpointFound && !TryGetRouteEndpointForObject(route, objectId, out otherObjectId, out otherPortIndex, out objectIsSource))
                {
                    Logger.Debug("Object replace route edge skipped route={0}: object={1} scannedPort={2} is not an endpoint", routeId, objectId, portIndex);
                    continue;
                }

                if (!endpointFound)
                {
                    Logger.Debug("Object replace route endpoint fallback route={0}: object={1} scannedPort={2} routePort={3}", routeId, objectId, portIndex, objectIsSource ? route.SourcePortIndex : route.TargetPortIndex);
                }

                if (otherObjectId <= 0 || otherPortIndex < 0)
                {
                    continue;
                }

                // Example: object 10 reached by fallback as the target, with TargetPortIndex 3 and
                // other end 5:1, gives the edge 5:1 -> 10:3.
                var localPortIndex = endpointFound ? portIndex : (objectIsSource ? route.SourcePortIndex : route.TargetPortIndex);
                var edgeFromId = objectIsSource ? objectId : otherObjectId;
                var edgeFromPort = objectIsSource ? localPortIndex : otherPortIndex;
                var edgeToId = objectIsSource ? otherObjectId : objectId;
                var edgeToPort = objectIsSource ? otherPortIndex : localPortIndex;
                // The key combines the route id with both normalized endpoints. It uses the same
                // format as CollectEdgeForRoute, so both collectors can share one seen set.
                var key = routeId + ":" + edgeFromId + ":" + edgeFromPort + "-" + edgeToId + ":" + edgeToPort;
                if (!seen.Add(key))
                {
                    continue;
                }

                int styleId = 0;
                // A failing SystemStyleId read leaves 0, and the fixed default category below is
                // then kept.
                try { styleId = route.SystemStyleId; } catch { }
                var category = (SystemCategory)20;
                if (styleId > 0)
                {
                    EngineeringRouteTwoPortHelper.TryGetSystemStyleCategory(project, styleId, out category);
                }

                edges.Add(new GraphEdge
                {
                    RouteId = routeId,
                    FromId = edgeFromId,
                    FromPort = edgeFromPort,
                    ToId = edgeToId,
                    ToPort = edgeToPort,
                    SystemStyleId = styleId,
                    LineStyleId = ReadRouteLineStyleId(objects, route),
                    Category = category
                });
            }
        }

        /// <summary>
        /// Resolves the far end of a route by object id only, ignoring ports. The source side is
        /// checked first, so a route with both ends on the same object reports that object as the
        /// source. The method returns false when the far id is not positive, but the out values are
        /// still filled.
        /// </summary>
        private static bool TryGetRouteEndpointForObject(IRouteParams route, int objectId, out int otherObjectId, out int otherPortIndex, out bool objectIsSource)
        {
            otherObjectId = 0;
            otherPortIndex = -1;
            objectIsSource = false;
            if (route == null || objectId <= 0)
            {
                return false;
            }

            if (route.SourceModelObjectId == objectId)
            {
                objectIsSource = true;
                otherObjectId = route.TargetModelObjectId;
                otherPortIndex = route.TargetPortIndex;
                return otherObjectId > 0;
            }

            if (route.TargetModelObjectId == objectId)
            {
                otherObjectId = route.SourceModelObjectId;
                otherPortIndex = route.SourcePortIndex;
                return otherObjectId > 0;
            }

            return false;
        }

        /// <summary>
        /// Builds one edge straight from a route's own source and target fields, without scanning
        /// any object's ports. Routes with a missing endpoint or a negative port index are ignored.
        /// </summary>
        private static void CollectEdgeForRoute(IModelObjectCollection objects, int routeId, List<GraphEdge> edges, HashSet<string> seen, IProject project)
        {
            var scanned = objects != null ? objects.GetById(routeId) as IRouteParams : null;
            if (scanned == null)
            {
                return;
            }

            var fromId = scanned.SourceModelObjectId;
            var fromPort = scanned.SourcePortIndex;
            var toId = scanned.TargetModelObjectId;
            var toPort = scanned.TargetPortIndex;
            if (fromId <= 0 || toId <= 0 || fromPort < 0 || toPort < 0)
            {
                return;
            }

            int styleId = 0;
            try { styleId = scanned.SystemStyleId; } catch { }
            var category = (SystemCategory)20;
            if (styleId > 0)
            {
                EngineeringRouteTwoPortHelper.TryGetSystemStyleCategory(project, styleId, out category);
            }

            var key = routeId + ":" + fromId + ":" + fromPort + "-" + toId + ":" + toPort;
            if (!seen.Add(key))
            {
                return;
            }

            edges.Add(new GraphEdge
            {
                RouteId = routeId,
                FromId = fromId,
                FromPort = fromPort,
                ToId = toId,
                ToPort = toPort,
                SystemStyleId = styleId,
                LineStyleId = ReadRouteLineStyleId(objects, scanned),
                Category = category
            });
        }

        /// <summary>
        /// Finds a line style for a route in two ways. First it goes through the flow segment
        /// placements in order; if none yields a positive style, it goes through the objects that
        /// depend on the route as a host. The first positive style found is returned, and 0 if
        /// none. Exceptions are swallowed at each level, so one unreadable segment does not stop
        /// the search.
        /// </summary>
        private static int ReadRouteLineStyleId(IModelObjectCollection objects, IRouteParams route)
        {
            if (objects == null || route == null)
            {
                return 0;
            }

            try
            {
                var count = route.GetFlowSegmentCount();
                for (var i = 0; i < count; i++)
                {
                    IFlowSegmentPlacement placement = null;
                    try
                    {
                        placement = route.GetFlowSegmentPlacement(i);
                    }
                    catch
                    {
                    }

                    var segment = placement != null ? objects.GetById(placement.Id) : null;
                    if (segment != null)
                    {
                        var styleId = ReadFlowSegmentStyleId(segment);
                        if (styleId > 0)
                        {
                            return styleId;
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                var modelObject = route as IModelObject;
                if (modelObject != null)
                {
                    var host = modelObject as IHostObject;
                    if (host == null)
                    {
                        try
                        {
                            // Some objects do not expose IHostObject through a cast, so the
                            // interface is also requested by name.
                            host = modelObject.GetInterfaceByName("IHostObject") as IHostObject;
                        }
                        catch
                        {
                        }
                    }

                    if (host != null)
                    {
                        object dependentIdsRaw = null;
                        try
                        {
                            dependentIdsRaw = host.GetDependentObjectIds();
                        }
                        catch
                        {
                        }

                        // Only an int[] is accepted as the dependent-id list. Any other shape, or
                        // null, skips this step.
                        var ids = dependentIdsRaw as int[];
                        if (ids != null)
                        {
                            for (var i = 0; i < ids.Length; i++)
                            {
                                var segment = objects.GetById(ids[i]);
                                if (segment != null)
                                {
                                    var styleId = ReadFlowSegmentStyleId(segment);
                                    if (styleId > 0)
                                    {
                                        return styleId;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Reads a flow segment's style id. Electrical circuit lines, pipes and ducts are read
        /// through their own style parameter. Any segment is then tried through a late-bound
        /// StyleId member. The result is 0 when neither gives a positive value.
        /// </summary>
        private static int ReadFlowSegmentStyleId(IModelObject segment)
        {
            if (segment == null)
            {
                return 0;
            }

            var parameterId = Guid.Empty;
            var type = segment.ObjectType;
            if (type == EntityTypes.ElectricalCircuitLine)
            {
                parameterId = Parameters.ElectricalCircuitLineStyleId;
            }
            else if (type == EntityTypes.Pipe)
            {
                parameterId = Parameters.PipeStyleId;
            }
            else if (type == EntityTypes.Duct)
            {
                parameterId = Parameters.DuctStyleId;
            }

            if (parameterId != Guid.Empty)
            {
                var styleId = RengaPropertyHelper.TryGetStyleId(segment, parameterId);
                if (styleId.HasValue && styleId.Value > 0)
                {
                    return styleId.Value;
                }
            }

            try
            {
                // Covers segment types with no known parameter and parameters that returned
                // nothing. A binder or conversion failure is caught and gives 0.
                dynamic dynamicSegment = segment;
                int styleId = dynamicSegment.StyleId;
                if (styleId > 0)
                {
                    return styleId;
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Lists the live ports of an object with their name, flow direction and connection state.
        /// Ports that cannot be read are left out, so Index keeps the real port index and the list
        /// may have gaps. With a null project the category lookup is skipped, which is how MapPort
        /// calls it.
        /// </summary>
        private static List<PortInfo> ReadPorts(IModelObjectCollection objects, int objectId, IProject project)
        {
            var ports = new List<PortInfo>();
            if (objects == null || objectId <= 0)
            {
                return ports;
            }

            var entity = objects.GetById(objectId) as IEntityWithPorts;
            if (entity == null)
            {
                return ports;
            }

            for (var index = 0; index < entity.Count; index++)
            {
                Renga.IPort port = null;
                try
                {
                    port = entity.GetByIndex(index);
                }
                catch
                {
                }

                if (port == null)
                {
                    continue;
                }

                // A port without a name gets a numbered fallback name, so name matching in
                // AutoMatchPorts always has a string.
                var item = new PortInfo
                {
                    Index = index,
                    Name = port.Name ?? ("Порт " + index),
                    Direction = default(FlowDirectionType)
                };
                try
                {
                    item.Direction = port.FlowDirection;
                }
                catch
                {
                }

                int routeId;
                if (RengaPortRouteHelper.TryIsPortConnectedToRoute(port, out routeId) && routeId > 0)
                {
                    item.Occupied = true;
                    item.RouteId = routeId;
                    var route = objects.GetById(routeId) as IRouteParams;
                    int otherId;
                    int otherPort;
                    bool objectIsSource;
                    // The far endpoint and the style are filled in only on an exact
                    // object-and-port match. Otherwise the port is marked occupied with just its
                    // route id.
                    if (route != null && RengaPortRouteHelper.TryGetRouteEndpoint(route, objectId, index, out otherId, out otherPort, out objectIsSource))
                    {
                        item.OtherObjectId = otherId;
                        item.OtherPortIndex = otherPort;
                        try { item.SystemStyleId = route.SystemStyleId; } catch { }
                        if (item.SystemStyleId > 0 && project != null)
                        {
                            EngineeringRouteTwoPortHelper.TryGetSystemStyleCategory(project, item.SystemStyleId, out item.Category);
                        }
                    }
                }

                ports.Add(item);
            }

            return ports;
        }

        /// <summary>
        /// Lists the ports defined by a style's metadata entity for the given object type: index,
        /// name and direction, with no occupancy data. Any failure, or a missing collection, style
        /// or port interface, gives an empty list.
        /// </summary>
        private static List<PortInfo> ReadPortsFromStyle(IProject project, Guid objectType, int styleId)
        {
            var ports = new List<PortInfo>();
            IEntityCollection metaCollection;
            if (!TryGetStyleCollection(project, objectType, out metaCollection) || metaCollection == null || styleId <= 0)
            {
                return ports;
            }

            try
            {
                var styleEntity = metaCollection.GetById(styleId);
                if (styleEntity == null)
                {
                    return ports;
                }

                var withPorts = styleEntity as IEntityWithPorts;
                if (withPorts == null)
                {
                    try
                    {
                        withPorts = styleEntity.GetInterfaceByName("IEntityWithPorts") as IEntityWithPorts;
                    }
                    catch
                    {
                    }
                }

                if (withPorts == null || withPorts.Count <= 0)
                {
                    return ports;
                }

                for (var index = 0; index < withPorts.Count; index++)
                {
                    Renga.IPort meta = null;
                    try
                    {
                        meta = withPorts.GetByIndex(index);
                    }
                    catch
                    {
                    }

                    if (meta == null)
                    {
                        continue;
                    }

                    var item = new PortInfo
                    {
                        Index = index,
                        Name = meta.Name ?? ("Порт " + index)
                    };
                    try
                    {
                        item.Direction = meta.FlowDirection;
                    }
                    catch
                    {
                    }

                    ports.Add(item);
                }
            }
            catch
            {
            }

            return ports;
        }

        /// <summary>
        /// Copies only Index, Name and Direction. Occupancy, route and category fields are dropped,
        /// so a clone describes the layout and not the connections. Null input gives an empty list.
        /// </summary>
        private static List<PortInfo> ClonePortLayout(List<PortInfo> source)
        {
            var clone = new List<PortInfo>();
            if (source == null)
            {
                return clone;
            }

            foreach (var item in source)
            {
                clone.Add(new PortInfo
                {
                    Index = item.Index,
                    Name = item.Name,
                    Direction = item.Direction
                });
            }

            return clone;
        }

        /// <summary>
        /// Maps source port indices to target port indices so that each target is used at most
        /// once. Sources are handled occupied first, then by index, so connected ports get the best
        /// targets. The first pass matches names without regard to case. The second pass gives each
        /// unmatched source a free target of the same direction, else any free target, else -1.
        /// Example: sources 0 "A" (occupied) and 1 "B", targets 0 "B" and 1 "C": pass one maps
        /// 1-&gt;0, pass two maps 0-&gt;1.
        /// </summary>
        private static Dictionary<int, int> AutoMatchPorts(List<PortInfo> source, List<PortInfo> target)
        {
            var result = new Dictionary<int, int>();
            // An empty target list gives an empty map, so MapPort returns -1 for every port of
            // that object.
            if (source == null || target == null || target.Count == 0)
            {
                return result;
            }

            var sources = source.OrderByDescending(p => p.Occupied).ThenBy(p => p.Index).ToList();
            var used = new HashSet<int>();
            foreach (var src in sources)
            {
                var byName = target.Find(t => !used.Contains(t.Index)
                    && string.Equals(t.Name, src.Name, StringComparison.OrdinalIgnoreCase));
                if (byName != null)
                {
                    result[src.Index] = byName.Index;
                    used.Add(byName.Index);
                }
            }

            foreach (var src in sources)
            {
                if (result.ContainsKey(src.Index))
                {
                    continue;
                }

                var byDirection = target.Find(t => !used.Contains(t.Index) && t.Direction.Equals(src.Direction));
                if (byDirection != null)
                {
                    result[src.Index] = byDirection.Index;
                    used.Add(byDirection.Index);
                    continue;
                }

                var any = target.Find(t => !used.Contains(t.Index));
                if (any != null)
                {
                    result[src.Index] = any.Index;
                    used.Add(any.Index);
                }
                else
                {
                    result[src.Index] = -1;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the system category of the replacement style chosen for the port's route in
        /// routeTargets. It returns null when the port is null or not connected, when no positive
        /// style is mapped, or when the category lookup fails.
        /// </summary>
        private static SystemCategory? ResolveRouteCategory(IProject project, PortInfo port, IReadOnlyDictionary<int, int> routeTargets)
        {
            if (port == null)
            {
                return null;
            }

            int styleId;
            SystemCategory category;
            if (routeTargets != null && port.RouteId > 0 && routeTargets.TryGetValue(port.RouteId, out styleId) && styleId > 0
                && EngineeringRouteTwoPortHelper.TryGetSystemStyleCategory(project, styleId, out category))
            {
                return category;
            }

            return null;
        }
    }
}
