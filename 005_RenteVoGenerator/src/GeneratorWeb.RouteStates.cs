/*
 * Nested helper classes of GeneratorWeb that carry captured state into predicates and into the
 * step-by-step port wiring of engineering routes. The small match classes each hold one value and
 * compare it against an id or ordinal field of a tuple or record. ChainSpliceState tracks which
 * ports of each object a chain operation has already used, chooses input and output ports from
 * that record, and connects pairs through the owning form, marking ports used only after Renga
 * accepts the link. VirtualIdMapping turns negative virtual ids into real ones.
 * ConnectorSetupState collects line styles and filters route links, and ConnectorSetupRouteState
 * accumulates route links, occupied ports and statistics across repeated port-route merges and
 * resolves object positions.
 */
using System;
using System.Collections.Generic;
using Renga;
using NLog;
using Velveren.Common;
using RenteVo.Generator.Infrastructure;

namespace RenteVo.Generator
{
    /// <summary> Класс для создания инженерных систем </summary>
    public partial class GeneratorWeb : WebForm
    {
        /// <summary>
        /// Matches only on the first tuple item; for example a step (7, 2, placement) matches (7,
        /// 0.5, 1.0, 3) but not (8, 0.5, 1.0, 3), and the other items are ignored.
        /// </summary>
        private sealed class StepObjectMatch
        {
            public (int, int, Placement3D) step;

            internal bool IsStepObject((int, double, double, int) p)
            {
                return p.Item1 == step.Item1;
            }
        }

        /// <summary>
        /// bestPoint must hold a value before IsBestPointSegment is called, because reading Value
        /// of an empty nullable throws InvalidOperationException.
        /// </summary>
        private sealed class BestPointSegmentMatch
        {
            public EngineeringRouteConnectorSelection.SplicePointCandidate? bestPoint;

            internal bool IsBestPointSegment(EngineeringRouteConnectorSelection.RouteSegment2D s)
            {
                return s.SegmentIndex == bestPoint.Value.SegmentIndex;
            }
        }

        /// <summary>
        /// Selects topology rows belonging to one splice by comparing the row's SpliceOrdinal with
        /// the splice's Ordinal.
        /// </summary>
        private sealed class TopologySpliceMatch
        {
            public RoomTopologyPlanner.Splice spTopo;

            internal bool IsSpliceRow(RoomTopologyPlanner.Row r)
            {
                return r.SpliceOrdinal == spTopo.Ordinal;
            }
        }

        /// <summary>
        /// Mutable state for one chain-splicing operation: the used-port sets and connected pairs
        /// fill up as steps run, and spliceCategory can change after each connection.
        /// </summary>
        private sealed class ChainSpliceState
        {
            public int resolvedFeedId;
            public List<int> lightIds;
            public List<(int, double, double)> lightPoints;
            public Dictionary<int, HashSet<int>> usedPortsByObject;
            public bool requireDaliPorts;
            public bool relaxPortDirectionSplice;
            public SystemCategory spliceCategory;
            public HashSet<(int, int)> connectedPairsInOperation;
            public dynamic spliceConnector;
            public dynamic spliceParameters;
            public List<(int, int)> connectedPortProbes;
            public ChainConnectionContext context;

            /// <summary>
            /// Rejects non-positive ids, the feed object (both the context one and the resolved
            /// one), ids with no model object, and objects classified as "cabinet".
            /// </summary>
            internal bool IsChainCandidate(int id)
            {
                if (id <= 0 || id == context.feedObjectId || id == resolvedFeedId)
                {
                    return false;
                }

                IModelObject modelObject = context.modelObjects.GetById(id);
                if (modelObject == null)
                {
                    return false;
                }

                return ClassifyEngineeringPreviewCategory(modelObject.ObjectType.ToString(), modelObject.Name) != "cabinet";
            }

            /// <summary>
            /// Returns the light id at position i; an index outside lightIds throws
            /// ArgumentOutOfRangeException, as do the two identical accessors below.
            /// </summary>
            internal int GetLightId(int i)
            {
                return lightIds[i];
            }

            internal int GetLightIdForOrder(int i)
            {
                return lightIds[i];
            }

            internal int GetLightIdForLookup(int i)
            {
                return lightIds[i];
            }

            /// <summary>
            /// Drops the id in the first tuple item and returns only the two coordinates.
            /// </summary>
            internal (double, double) GetLightPoint(int i)
            {
                return (lightPoints[i].Item2, lightPoints[i].Item3);
            }

            /// <summary>
            /// Creates and stores an empty set on first access, so adding to the returned set
            /// updates usedPortsByObject directly.
            /// </summary>
            internal HashSet<int> GetUsedPorts(int objectId)
            {
                if (!usedPortsByObject.TryGetValue(objectId, out var used))
                {
                    used = new HashSet<int>();
                    usedPortsByObject[objectId] = used;
                }

                return used;
            }

            /// <summary>
            /// Ignores non-positive object ids and negative port indexes, so a -1 "no port" result
            /// can be passed in without being recorded.
            /// </summary>
            internal void MarkPortUsed(int objectId, int portIndex)
            {
                if (objectId <= 0 || portIndex < 0)
                {
                    return;
                }

                GetUsedPorts(objectId).Add(portIndex);
            }

            /// <summary>
            /// Tries a preferred compatible input port first; when DALI ports are required there is
            /// no fallback and -1 is returned, otherwise any free input port is taken.
            /// </summary>
            internal int PickInputPort(IEntityWithPorts ports, int objectId)
            {
                int preferred = PickPreferredChainPort(
                    ports,
                    true,
                    GetUsedPorts(objectId),
                    requireDaliPorts,
                    IsUniversalRoutePoint(context.modelObjects, objectId),
                    relaxPortDirectionSplice,
                    (int)spliceCategory);
                if (preferred >= 0)
                {
                    return preferred;
                }

                if (requireDaliPorts)
                {
                    return -1;
                }

                return PickAnyFreeChainPort(ports, true, GetUsedPorts(objectId));
            }

            /// <summary>
            /// Uses the context's requested port only for the target object, when the index lies in
            /// [0, Count), is not yet used and is compatible; for example target port 2 on an
            /// object with 3 ports is returned unless 2 is already used, in which case
            /// PickInputPort decides.
            /// </summary>
            internal int PickTargetInputPort(IEntityWithPorts ports, int objectId)
            {
                if (objectId == context.targetObjectId
                    && context.targetPortIndex >= 0
                    && context.targetPortIndex < ports.Count
                    && !GetUsedPorts(objectId).Contains(context.targetPortIndex)
                    && IsCompatibleChainPort(
                        ports.GetByIndex(context.targetPortIndex),
                        true,
                        requireDaliPorts,
                        IsUniversalRoutePoint(context.modelObjects, objectId),
                        relaxPortDirectionSplice,
                        (int)spliceCategory))
                {
                    return context.targetPortIndex;
                }

                return PickInputPort(ports, objectId);
            }

            /// <summary>
            /// Same selection as PickInputPort with the direction flag set to false for outgoing
            /// ports.
            /// </summary>
            internal int PickOutputPort(IEntityWithPorts ports, int objectId)
            {
                int preferred = PickPreferredChainPort(
                    ports,
                    false,
                    GetUsedPorts(objectId),
                    requireDaliPorts,
                    IsUniversalRoutePoint(context.modelObjects, objectId),
                    relaxPortDirectionSplice,
                    (int)spliceCategory);
                if (preferred >= 0)
                {
                    return preferred;
                }

                if (requireDaliPorts)
                {
                    return -1;
                }

                return PickAnyFreeChainPort(ports, false, GetUsedPorts(objectId));
            }

            /// <summary>
            /// A pair already present in connectedPairsInOperation returns without connecting, so
            /// repeating a step for the same two objects adds no second link.
            /// </summary>
            internal void ConnectStep(int fromId, int fromPort, int toId, int toPort, string stepLabel)
            {
                if (!connectedPairsInOperation.Add(RengaPortRouteHelper.NormalizeObjectPair(fromId, toId)))
                {
                    return;
                }

                // Checked after the pair is recorded; a negative index from the port pickers stops
                // the whole operation with the step label in the message.
                if (fromPort < 0 || toPort < 0)
                {
                    throw new InvalidOperationException("Не найдены порты для шага: " + stepLabel + ".");
                }

                // The category returned by the connection call replaces spliceCategory and is
                // copied to context.categoryValue, so later port compatibility checks use the
                // updated category.
                spliceCategory = context.owner.InvokeEngineeringSystemConnection(
                    spliceConnector,
                    spliceParameters,
                    spliceCategory,
                    fromId,
                    fromPort,
                    toId,
                    toPort,
                    context.warnings);
                context.categoryValue = (int)spliceCategory;
                // Any non-blank LastError from the Renga application counts as a rejected
                // connection; the exception lists the ports of both objects to help see which side
                // lacked a fitting port.
                string lastError = context.owner._rengaApp?.LastError ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(lastError))
                {
                    var fromPorts = context.modelObjects.GetById(fromId) as IEntityWithPorts;
                    var toPorts = context.modelObjects.GetById(toId) as IEntityWithPorts;
                    throw new InvalidOperationException(
                        $"Renga отвергла соединение ({stepLabel}) {fromId}:{fromPort} → {toId}:{toPort}: {lastError}. From={DescribePorts(fromPorts)} To={DescribePorts(toPorts)}");
                }

                // Ports are marked used only after a successful connection, so later Pick calls
                // skip them; only the source endpoint is added to the probe list.
                MarkPortUsed(fromId, fromPort);
                MarkPortUsed(toId, toPort);
                connectedPortProbes.Add((fromId, fromPort));
            }
        }

        /// <summary>
        /// Matches point tuples whose first item is the stored object id; the coordinates are
        /// ignored.
        /// </summary>
        private sealed class AwayPointMatch
        {
            public int awayId;

            internal bool IsAwayPoint((int, double, double) p)
            {
                return p.Item1 == awayId;
            }
        }

        /// <summary>
        /// Negative ids are looked up in virtualToReal; non-negative ids and unmapped negatives
        /// pass through unchanged. With {-3 → 41}: -3 gives 41, -5 gives -5, 12 gives 12.
        /// </summary>
        private sealed class VirtualIdMapping
        {
            public Dictionary<int, int> virtualToReal;

            internal int ResolveId(int id)
            {
                if (id >= 0 || !virtualToReal.TryGetValue(id, out var realId))
                {
                    return id;
                }

                return realId;
            }

            /// <summary>
            /// Resolves both ends of a pair independently with ResolveId.
            /// </summary>
            internal (int, int) ResolvePair((int, int) pair)
            {
                return (ResolveId(pair.Item1), ResolveId(pair.Item2));
            }
        }

        /// <summary>
        /// Shared inputs and outputs of connector setup: styles are appended to
        /// electricalLineStyles, and the system id, category and anchor id drive the predicates
        /// below.
        /// </summary>
        private sealed class ConnectorSetupState
        {
            public List<object> electricalLineStyles;
            public int systemStyleId;
            public int systemCategory;
            public GeneratorWeb owner;
            public int continuationAnchorObjectId;
            public Dictionary<string, List<object>> portsByObject;
            public List<object> objects;

            /// <summary>
            /// A null collection is skipped silently; styles whose Id cannot be read are skipped, a
            /// missing or unreadable name becomes "Стиль {id}", and if the collection itself fails
            /// the warning is logged while styles already added stay in the list.
            /// </summary>
            internal void AddLineStyles(object collection, string group)
            {
                if (collection == null)
                {
                    return;
                }

                try
                {
                    dynamic styles = collection;
                    int count = styles.Count;
                    _logger.Debug("EngineeringRouteConnectorSetup.Build lineStyles group={0} apiCount={1}", group, count);
                    for (int i = 0; i < count; i++)
                    {
                        dynamic style = styles.GetByIndex(i);
                        if (style == null)
                        {
                            continue;
                        }

                        int id;
                        try
                        {
                            id = (int)style.Id;
                        }
                        catch
                        {
                            continue;
                        }

                        string name;
                        try
                        {
                            name = (string)(style.Name ?? $"Стиль {id}");
                        }
                        catch
                        {
                            name = $"Стиль {id}";
                        }

                        electricalLineStyles.Add(new { Id = id, Name = name, Group = group });
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "EngineeringRouteConnectorSetup.Build lineStyles group={0} failed", group);
                }
            }

            /// <summary>
            /// Item4 is the link's system style id and Item5 its category; a style match counts
            /// only when systemStyleId is positive, otherwise the category must be known and equal.
            /// For example, with systemStyleId 0 a link whose category equals systemCategory
            /// matches.
            /// </summary>
            internal bool MatchesSystem((int, int, int, int, SystemCategory?, bool) link)
            {
                if (systemStyleId > 0 && link.Item4 == systemStyleId)
                {
                    return true;
                }

                return link.Item5.HasValue && (int)link.Item5.Value == systemCategory;
            }

            /// <summary>
            /// Both anchor predicates compare only the first tuple item with
            /// continuationAnchorObjectId.
            /// </summary>
            internal bool IsContinuationAnchor((int, double, double) p)
            {
                return p.Item1 == continuationAnchorObjectId;
            }

            internal bool IsContinuationAnchorPoint((int, double, double) p)
            {
                return p.Item1 == continuationAnchorObjectId;
            }
        }

        private sealed partial class ConnectorSetupRouteState
        {
            /// <summary>
            /// Accumulated state for connector setup across calls: route links, occupied ports and
            /// processed ids grow with each MergePortRoutes call and are not reset here.
            /// </summary>
            public IEntityCollection electricalLineStylesCollection;
            public dynamic pipeStylesCollection;
            public dynamic ductStylesCollection;
            public IEntityCollection wiringStylesForKey;
            public Dictionary<int, List<(int, int, int, int, SystemCategory?, bool)>> routeLinksByObject;
            public IProject project;
            public Dictionary<int, HashSet<int>> occupiedPortIndexesByObject;
            public IModelObjectCollection modelObjects;
            public HashSet<int> portRouteProcessedObjectIds;
            public HashSet<(int, int)> connectedRoutePairs;
            public PortRouteQueryResult portRouteQueryStats;
            public Dictionary<int, Guid> legacyGeometryPending;
            public IModel model;
            public Dictionary<int, int> firstDaliIncomingPortIndexByObject;
            public Dictionary<int, int> firstDaliOutgoingPortIndexByObject;
            public Dictionary<int, int> firstIncomingPortIndexByObject;
            public Dictionary<int, int> firstOutgoingPortIndexByObject;
            public ConnectorSetupState setup;

            internal int GetElectricalLineStyleCount()
            {
                return electricalLineStylesCollection.Count;
            }

            /// <summary>
            /// The pipe and duct collections are dynamic, so their Count is resolved at run time.
            /// </summary>
            internal int GetPipeStyleCount()
            {
                return pipeStylesCollection.Count;
            }

            internal int GetDuctStyleCount()
            {
                return ductStylesCollection.Count;
            }

            internal int GetWiringStyleCount()
            {
                return wiringStylesForKey.Count;
            }

            /// <summary>
            /// Links with a non-positive object, a negative port or no route parameters are
            /// dropped; the list for an object is created on first use, and the category stays null
            /// when the system style's category cannot be resolved from the project.
            /// </summary>
            internal void RecordRouteLink(int routeId, int objectId, int portIndex, int otherObjectId, IRouteParams routeParams, bool isSourceEndpoint)
            {
                if (objectId <= 0 || portIndex < 0 || routeParams == null)
                {
                    return;
                }

                if (!routeLinksByObject.TryGetValue(objectId, out var links))
                {
                    links = new List<(int, int, int, int, SystemCategory?, bool)>();
                    routeLinksByObject[objectId] = links;
                }

                SystemCategory? category = null;
                if (TryGetSystemStyleCategory(project, routeParams.SystemStyleId, out SystemCategory resolvedCategory))
                {
                    category = resolvedCategory;
                }

                // Tuple layout: route id, port index, other object id, system style id, category,
                // and whether this end is the route source.
                links.Add((routeId, portIndex, otherObjectId, routeParams.SystemStyleId, category, isSourceEndpoint));
            }

            /// <summary>
            /// Ports already listed in occupiedPortIndexesByObject are skipped; an object with no
            /// entry has all ports treated as free. acceptsAnySystem selects a plain direction
            /// check, otherwise only DALI-specific incoming or outgoing ports count.
            /// </summary>
            internal bool HasFreeDirectionalPort(int objectId, IEntityWithPorts ports, bool needIncoming, bool acceptsAnySystem)
            {
                if (ports == null || ports.Count <= 0)
                {
                    return false;
                }

                occupiedPortIndexesByObject.TryGetValue(objectId, out var occupied);
                for (int i = 0; i < ports.Count; i++)
                {
                    if (occupied != null && occupied.Contains(i))
                    {
                        continue;
                    }

                    IPort port = ports.GetByIndex(i);
                    if (port == null)
                    {
                        continue;
                    }

                    bool matches = acceptsAnySystem
                        ? (needIncoming ? IsDirectionIn(port) : IsDirectionOut(port))
                        : (needIncoming ? IsDaliIncomingPort(port) : IsDaliOutgoingPort(port));
                    if (matches)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Merges route data for the given objects into the shared sets, with each link passed
            /// back through RecordRouteLink; a null sequence does nothing.
            /// </summary>
            internal void MergePortRoutes(IEnumerable<int> objectIds)
            {
                if (objectIds == null)
                {
                    return;
                }

                PortRouteQueryResult result = RengaPortRouteHelper.MergePortRouteDataForObjects(
                    modelObjects,
                    objectIds,
                    portRouteProcessedObjectIds,
                    occupiedPortIndexesByObject,
                    null,
                    connectedRoutePairs,
                    (routeId, objectId, portIndex, otherObjectId, routeParams, isSourceEndpoint) =>
                        RecordRouteLink(routeId, objectId, portIndex, otherObjectId, routeParams, isSourceEndpoint),
                    true);
                // ObjectCount is assigned from the cumulative processed set while port and link
                // counts are added per call, and the legacy-fallback flag stays true once any
                // merge used it.
                portRouteQueryStats.ObjectCount = portRouteProcessedObjectIds.Count;
                portRouteQueryStats.PortCount += result.PortCount;
                portRouteQueryStats.LinkCount += result.LinkCount;
                portRouteQueryStats.UsedLegacyFallback |= result.UsedLegacyFallback;
            }

            /// <summary>
            /// The pending map is cleared on every path that has entries, so geometry is cached at
            /// most once and discarded when the runtime does not use legacy port placement.
            /// </summary>
            internal void FlushLegacyGeometry()
            {
                if (legacyGeometryPending.Count == 0)
                {
                    return;
                }

                if (!RengaPlacementHelper.IsLegacyPortPlacementRuntime)
                {
                    legacyGeometryPending.Clear();
                    return;
                }

                setup.owner._services?.SpatialIndex?.CacheObjectCentersFromExportedGeometry(legacyGeometryPending, true);
                legacyGeometryPending.Clear();
            }

            /// <summary>
            /// Resolution order: the given or looked-up model object through
            /// TryResolveEngineeringObjectPoint, then the spatial index's cached object center;
            /// failure returns false with a default point.
            /// </summary>
            internal bool TryGetObjectPoint(int objectId, IModelObject modelObject, out (double, double) point)
            {
                if (modelObject == null)
                {
                    modelObject = modelObjects.GetById(objectId);
                }

                object resolved = modelObject ?? modelObjects.GetById(objectId);
                if (resolved != null && setup.owner.TryResolveEngineeringObjectPoint(resolved, out point))
                {
                    return true;
                }

                if (setup.owner._services?.SpatialIndex != null
                    && setup.owner._services.SpatialIndex.TryGetObjectCenter(objectId, out double x, out double y))
                {
                    point = (x, y);
                    return true;
                }

                point = default;
                return false;
            }

            /// <summary>
            /// Prefers the feed object's position and falls back to the continuation's other
            /// object; only positive ids are tried, and awayFrom is default when neither resolves.
            /// </summary>
            internal bool TryGetAwayFromPoint(int awayFeedObjectId, int awayContinuationOtherId, out (double, double) awayFrom)
            {
                awayFrom = default;
                if (awayFeedObjectId > 0 && TryGetObjectPoint(awayFeedObjectId, null, out awayFrom))
                {
                    return true;
                }

                if (awayContinuationOtherId > 0 && TryGetObjectPoint(awayContinuationOtherId, null, out awayFrom))
                {
                    return true;
                }

                return false;
            }
        }
    }
}
