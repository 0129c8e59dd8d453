/*
 * Builds a branch off an engineering node that is already wired into a trunk, plus port-picking
 * and hop helpers for chain routing and a small host-candidate filter. TryCreateBranchJunction
 * reads the branchJunction JSON block and deletes the routes it names in one undoable operation.
 * It then places a wiring splice beside the node in a second operation and makes every connection
 * in a third: upstream to splice, splice to node, node to downstream, splice to branch head, and
 * along the branch. The local functions share the refreshed object collection, a per-object set of
 * used ports, and the list of connected pairs. Selection monitoring is paused for the whole run
 * and resumed in the outer finally.
 */
using Velveren.Common;
using RenteVo.Generator.Infrastructure;
using Newtonsoft.Json.Linq;
using Renga;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenteVo.Generator
{
    public partial class GeneratorWeb : Velveren.Common.WebForm
    {
        private sealed partial class BranchJunctionRequest
        {
            /// <summary>
            /// Returns false with an empty result tuple when chainMode is not branch-junction, so
            /// the caller can try other modes. When that mode is requested, any failure throws
            /// instead. On success the tuple holds the flag, the mode name, the route ids found
            /// after connecting, the splice id, the ids this call created, and the warnings.
            /// </summary>
            internal bool TryCreateBranchJunction(out (bool, string, List<int>, int, List<int>, List<string>) result)
            {
                // The default result carries the shared warnings list itself. The success path
                // later replaces it with a copy.
                result = (false, "branch-junction", new List<int>(), 0, new List<int>(), warnings);
                // The mode is trimmed and lower-cased here, and a missing value becomes empty, so
                // the comparison below fails for it and the method returns false.
                var chainModeRaw = data?["chainMode"]?.Value<string>()?.Trim().ToLowerInvariant() ?? string.Empty;
                if (!string.Equals(chainModeRaw, "branch-junction", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                var branch = data?["branchJunction"];
                if (branch == null || branch.Type == JTokenType.Null)
                {
                    throw new InvalidOperationException("Не переданы параметры ветки от занятого узла.");
                }

                // Non-positive object ids and negative port indices act as "not given" throughout.
                // The later code either rejects them or picks a port itself.
                var junctionObjectId = JsonValueInt(branch, "junctionObjectId", 0);
                var upstreamObjectId = JsonValueInt(branch, "upstreamObjectId", 0);
                // An explicit junctionInPortIndex wins. Without it, the older key
                // junctionPortIndex is used, and -1 when both are absent.
                var junctionInPortIndex = JsonValueInt(branch, "junctionInPortIndex", JsonValueInt(branch, "junctionPortIndex", -1));
                var junctionOutPortIndex = JsonValueInt(branch, "junctionOutPortIndex", -1);
                var upstreamPortIndex = JsonValueInt(branch, "upstreamPortIndex", -1);
                var downstreamObjectId = JsonValueInt(branch, "downstreamObjectId", 0);
                var downstreamPortIndex = JsonValueInt(branch, "downstreamPortIndex", -1);
                // Null and non-positive entries are dropped and duplicates removed, so each route
                // is deleted at most once.
                var replaceRouteIds = (branch["routeIdsToReplace"] as JArray)?
                    .Select(x => x == null || x.Type == JTokenType.Null ? 0 : x.Value<int>())
                    .Where(x => x > 0)
                    .Distinct()
                    .ToList() ?? new List<int>();
                // Order is kept and duplicates are not removed: consecutive entries become
                // consecutive branch hops, and the first entry is the branch head.
                var branchObjectIds = (branch["branchObjectIds"] as JArray)?
                    .Select(x => x == null || x.Type == JTokenType.Null ? 0 : x.Value<int>())
                    .Where(x => x > 0)
                    .ToList() ?? new List<int>();

                // A branch needs at least two objects. With only one there would be no inner hop,
                // although the head connection is still made from branchObjectIds[0].
                if (junctionObjectId <= 0 || upstreamObjectId <= 0 || junctionInPortIndex < 0 || branchObjectIds.Count < 2)
                {
                    throw new InvalidOperationException("Некорректные параметры ветки от занятого узла.");
                }

                _logger.Info("EngineeringRouteConnector.BranchJunction start junction={0} in={1} out={2} upstream={3}:{4} downstream={5}:{6} branch=[{7}] routes=[{8}]",
                    junctionObjectId, junctionInPortIndex, junctionOutPortIndex, upstreamObjectId, upstreamPortIndex, downstreamObjectId, downstreamPortIndex,
                    string.Join(",", branchObjectIds), string.Join(",", replaceRouteIds));

                // An unrecognised category value is replaced in the shared field itself, so later
                // code in this request also sees the data-media category.
                if (!Enum.IsDefined(typeof(SystemCategory), categoryValue))
                {
                    categoryValue = DataMediaSystemCategory;
                }
                var branchCategory = (SystemCategory)categoryValue;
                EnsureElectricalSpliceSupported(branchCategory, "Ветка от занятого узла");

                // Both flags are resolved once here and captured by PickBranchInPort and
                // PickBranchOutPort below.
                var requireDaliBranchPorts = owner.ResolveRequireControlLinePorts(branchCategory, data);
                var relaxPortDirectionBranch = owner.ResolveRelaxPortDirection(data);

                // A style id of zero or less means none was chosen. An automatic lookup is tried,
                // and the request throws only if that also yields none.
                if (spliceStyleId <= 0)
                {
                    spliceStyleId = AutoResolveSpliceStyle(project);
                }

                if (spliceStyleId <= 0)
                {
                    throw new InvalidOperationException("Не найден стиль распайки. Выберите стиль распайки вручную и повторите команду.");
                }

                dynamic branchConnector = Features.EngineeringRouteTwoPortHelper.GetEngineeringObjectConnector(project);
                var branchParameters = CreateEngineeringConnectionParameters(owner, branchConnector, branchCategory, heightMm, offsetMm, considerEnclosingStructures, lineStyleId);
                // A copy, so warnings added by this branch do not change the request's own list.
                var branchWarnings = new List<string>(warnings);

                var createdRouteIds = new List<int>();

                // Everything from here on runs inside the outer try, whose finally always resumes
                // monitoring, including when an exception is thrown.
                owner.StopSelectionMonitoring();
                try
                {
                try
                {
                    // Clearing the selection is best effort. A failure here is ignored and does
                    // not stop the branch.
                    owner._rengaApp?.Selection?.SetSelectedObjects(Array.Empty<int>());
                }
                catch
                {
                }

                // The old node routes are removed in their own undoable step, before any geometry
                // is read, so that the node's input port can be freed for reconnection.
                if (replaceRouteIds.Count > 0)
                {
                    // LastError is cleared first so that only errors raised by these deletions are
                    // reported below.
                    owner._rengaApp.LastError = string.Empty;
                    var deleteOperation = project.CreateOperationWithUndo(model.Id);
                    if (deleteOperation == null)
                    {
                        throw new InvalidOperationException("Не удалось создать операцию с откатом для удаления существующих трасс.");
                    }

                    deleteOperation.Start();
                    var deleteOk = false;
                    try
                    {
                        // Ids that no longer resolve to an object are skipped rather than treated
                        // as errors.
                        foreach (var routeId in replaceRouteIds)
                        {
                            var routeObject = modelObjects.GetById(routeId);
                            if (routeObject != null)
                            {
                                model.DeleteObjectById(routeId);
                            }
                        }

                        // Apply marks success. Any exception before it leaves deleteOk false, and
                        // the finally rolls the deletion back, ignoring any error from the
                        // rollback.
                        deleteOperation.Apply();
                        deleteOk = true;
                    }
                    finally
                    {
                        if (!deleteOk)
                        {
                            try
                            {
                                deleteOperation.Rollback();
                            }
                            catch
                            {
                            }
                        }
                    }

                    var deleteError = owner._rengaApp?.LastError ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(deleteError))
                    {
                        throw new InvalidOperationException("Не удалось удалить существующие трассы узла: " + deleteError);
                    }

                    // The collection is re-read so that later lookups and port seeding do not see
                    // the deleted routes.
                    modelObjects = model.GetObjects();
                }

                IExportedObject3DCollection branchExportedObjects = null;
                try
                {
                    // The 3D export is optional. When it throws, null is passed to the geometry
                    // helpers, and each point lookup then also has the engineering object's own
                    // point to fall back on.
                    branchExportedObjects = project?.DataExporter?.GetObjects3D();
                }
                catch
                {
                    branchExportedObjects = null;
                }

                var junctionObject = modelObjects.GetById(junctionObjectId);
                if (junctionObject == null)
                {
                    throw new InvalidOperationException($"Узел {junctionObjectId} не найден.");
                }

                // The exported geometry centre is tried first and the object's own point second.
                // Only when both fail does the request throw.
                if (!TryResolveExportedGeometryCenter(project, junctionObjectId, out (double X, double Y) junctionPoint, branchExportedObjects) &&
                    !owner.TryResolveEngineeringObjectPoint(junctionObject, out junctionPoint))
                {
                    throw new InvalidOperationException($"Не удалось определить координаты узла {junctionObjectId}.");
                }

                var firstBranchObjectId = branchObjectIds[0];
                var firstBranchObject = modelObjects.GetById(firstBranchObjectId);
                if (firstBranchObject == null)
                {
                    throw new InvalidOperationException($"Головной объект ветки {firstBranchObjectId} не найден.");
                }

                if (!TryResolveExportedGeometryCenter(project, firstBranchObjectId, out (double X, double Y) firstBranchPoint, branchExportedObjects) &&
                    !owner.TryResolveEngineeringObjectPoint(firstBranchObject, out firstBranchPoint))
                {
                    throw new InvalidOperationException($"Не удалось определить координаты головного объекта {firstBranchObjectId}.");
                }

                // Upstream and downstream points are optional. A missing downstream (id 0) gives
                // false, and the trunk direction is computed from whatever points exist.
                var hasUpstream = TryResolveLocalPoint(upstreamObjectId, out var upstreamPoint);
                var hasDownstream = TryResolveLocalPoint(downstreamObjectId, out var downstreamPoint);
                (double dx, double dy) trunkDir = EngineeringRouteConnectorSelection.ComputeTrunkDirectionUnitVector(
                    junctionPoint.X, junctionPoint.Y,
                    hasUpstream, upstreamPoint.X, upstreamPoint.Y,
                    hasDownstream, downstreamPoint.X, downstreamPoint.Y);

                // The sign selects the side of the trunk line on which the branch head lies, so
                // the splice is put on the branch side.
                var trunkSpliceSideSign = EngineeringRouteConnectorSelection.ResolveBranchJunctionSpliceSideSign(
                    junctionPoint.X, junctionPoint.Y,
                    trunkDir.dx, trunkDir.dy,
                    firstBranchPoint.X, firstBranchPoint.Y);

                // With bounds, the node's half width across the trunk is measured from its
                // footprint. Without bounds, a fixed 300 in the same units as spliceAlongMm is
                // assumed.
                var branchJunctionBounds = TryResolveExportedGeometryBounds(project, junctionObjectId, branchExportedObjects);
                var branchEntityHalf = branchJunctionBounds.ok
                    ? EngineeringRouteConnectorSelection.ComputePerpendicularHalfExtent(branchJunctionBounds.minX, branchJunctionBounds.minY, 0, branchJunctionBounds.maxX, branchJunctionBounds.maxY, 0, trunkDir.dx, trunkDir.dy)
                    : 300d;

                (double X, double Y) trunkSidePt = EngineeringRouteConnectorSelection.ChooseSplicePlacementAtRowEdge(
                    junctionPoint.X, junctionPoint.Y,
                    trunkDir.dx, trunkDir.dy,
                    trunkSpliceSideSign,
                    junctionPoint.X, junctionPoint.Y,
                    branchEntityHalf,
                    spliceAlongMm: 150d,
                    spliceMarginMm: 80d);

                (int hostId, string hostReason) branchSplice = ResolveSplicePlacementForAccessoryPoint(model, modelObjects, junctionObject, trunkSidePt, false, false);
                // A host id of zero or less means no host was found for the splice point, and
                // nothing has been created yet at this stage.
                if (branchSplice.hostId <= 0)
                {
                    throw new InvalidOperationException($"Не удалось определить хост распайки у узла {junctionObjectId}.");
                }

                var branchSplicePlacement = BuildSplicePlacementAtPoint(modelObjects, branchSplice.hostId, trunkSidePt.X, trunkSidePt.Y);
                // Route ids at the node and the branch head are captured before any connection, so
                // that new routes can be told apart afterwards.
                var linkedRoutesBefore = CaptureRouteIdsIfLegacy(modelObjects, new[] { junctionObjectId, firstBranchObjectId });

                // The splice gets its own undoable operation. Once applied, it stays even if the
                // connection operation below fails and is rolled back.
                var spliceOperation = project.CreateOperationWithUndo(model.Id);
                if (spliceOperation == null)
                {
                    throw new InvalidOperationException("Не удалось создать операцию с откатом для распайки узла.");
                }

                int branchSpliceId;
                spliceOperation.Start();
                var spliceOk = false;
                try
                {
                    var branchSpliceArgs = model.CreateNewEntityArgs();
                    branchSpliceArgs.TypeId = EntityTypes.WiringAccessory;
                    branchSpliceArgs.HostObjectId = branchSplice.hostId;
                    branchSpliceArgs.StyleId = spliceStyleId;
                    branchSpliceArgs.Placement3D = branchSplicePlacement;

                    var branchSplicePlacementNow = model.CreateObject(branchSpliceArgs);
                    if (branchSplicePlacementNow == null)
                    {
                        throw new InvalidOperationException($"Не удалось создать распайку у узла {junctionObjectId}.");
                    }

                    ApplySpliceResolvedScale(branchSplicePlacementNow);
                    branchSpliceId = branchSplicePlacementNow.Id;
                    // Although the list is named for routes, it receives the splice id and is
                    // returned as the fifth element of the result.
                    createdRouteIds.Add(branchSpliceId);
                    spliceOperation.Apply();
                    spliceOk = true;
                    // The collection is re-read so that the new splice can be found by id when the
                    // connections are made.
                    modelObjects = model.GetObjects();
                }
                finally
                {
                    if (!spliceOk)
                    {
                        try
                        {
                            spliceOperation.Rollback();
                        }
                        catch
                        {
                        }
                    }
                }

                // State shared by the local functions: ports already taken per object, object
                // pairs already connected in this operation, and the from-side port of each
                // connection, later used to find the new routes.
                var usedPortsByObject = new Dictionary<int, HashSet<int>>();
                var connectedPairsInOperation = new HashSet<(int, int)>();
                var connectedPortProbes = new List<(int objectId, int portIndex)>();

                // Existing connections on every involved object are marked as used, so the port
                // pickers will not choose an occupied port.
                var linkedSeedObjects = new List<int> { junctionObjectId, upstreamObjectId, branchSpliceId };
                if (downstreamObjectId > 0)
                {
                    linkedSeedObjects.Add(downstreamObjectId);
                }

                linkedSeedObjects.AddRange(branchObjectIds);
                RengaPortRouteHelper.SeedUsedPortsFromObjects(modelObjects, linkedSeedObjects, usedPortsByObject);

                var chainOperation = project.CreateOperationWithUndo(model.Id);
                if (chainOperation == null)
                {
                    throw new InvalidOperationException("Не удалось создать операцию с откатом для соединений ветки.");
                }

                chainOperation.Start();
                var chainOk = false;
                try
                {
                    var junctionSpliceObj = modelObjects.GetById(branchSpliceId) as Renga.IEntityWithPorts;
                    if (junctionSpliceObj == null)
                    {
                        throw new InvalidOperationException($"Распайка {branchSpliceId} недоступна.");
                    }

                    // The splice needs one input and two distinct outputs. Adding each pick to
                    // this local set makes the next pick skip it.
                    var junctionSpliceUsed = new HashSet<int>();
                    var spliceIn = PickDirectEndpointPort(junctionSpliceObj, true, junctionSpliceUsed);
                    if (spliceIn < 0)
                    {
                        throw new InvalidOperationException($"Не найден входящий порт распайки {branchSpliceId}: {DescribeEngineeringPorts(junctionSpliceObj)}");
                    }

                    junctionSpliceUsed.Add(spliceIn);
                    var spliceOutToUpstream = PickDirectEndpointPort(junctionSpliceObj, false, junctionSpliceUsed);
                    if (spliceOutToUpstream < 0)
                    {
                        throw new InvalidOperationException($"Не найден исходящий порт распайки {branchSpliceId}: {DescribeEngineeringPorts(junctionSpliceObj)}");
                    }

                    junctionSpliceUsed.Add(spliceOutToUpstream);
                    var spliceOutToBranch = PickDirectEndpointPort(junctionSpliceObj, false, junctionSpliceUsed);
                    if (spliceOutToBranch < 0)
                    {
                        throw new InvalidOperationException($"У распайки {branchSpliceId} нет второго исходящего порта: {DescribeEngineeringPorts(junctionSpliceObj)}");
                    }

                    var upstreamObj = modelObjects.GetById(upstreamObjectId) as Renga.IEntityWithPorts;
                    if (upstreamObj == null)
                    {
                        throw new InvalidOperationException($"Upstream-объект {upstreamObjectId} не содержит портов.");
                    }

                    // The requested upstream port is kept only if it is in range and free. For
                    // example, index 2 on an object with Count 2 is out of range, so a port is
                    // picked instead.
                    var upstreamPort = upstreamPortIndex >= 0 && upstreamPortIndex < upstreamObj.Count && !GetUsedPortsForObject(upstreamObjectId, usedPortsByObject).Contains(upstreamPortIndex)
                        ? upstreamPortIndex
                        : PickBranchOutPort(upstreamObj, upstreamObjectId);
                    ConnectBranchEngineeringObjects(upstreamObjectId, upstreamPort, branchSpliceId, spliceIn, "upstream→распайка");

                    var junctionObj = modelObjects.GetById(junctionObjectId) as Renga.IEntityWithPorts;
                    if (junctionObj == null)
                    {
                        throw new InvalidOperationException($"Узел {junctionObjectId} не содержит портов.");
                    }

                    // The junction input port is never substituted. It must be in range and not
                    // still occupied after the old routes were deleted, or the request throws.
                    if (junctionInPortIndex < 0 || junctionInPortIndex >= junctionObj.Count ||
                        GetUsedPortsForObject(junctionObjectId, usedPortsByObject).Contains(junctionInPortIndex))
                    {
                        throw new InvalidOperationException($"Не удалось освободить входной порт {junctionInPortIndex} узла {junctionObjectId} для переподключения.");
                    }

                    ConnectBranchEngineeringObjects(branchSpliceId, spliceOutToUpstream, junctionObjectId, junctionInPortIndex, "распайка→узел");

                    // The trunk continuation is rewired only when a downstream object was given.
                    // Without one, the node ends the trunk.
                    if (downstreamObjectId > 0)
                    {
                        var junctionOutPort = junctionOutPortIndex >= 0 && junctionOutPortIndex < junctionObj.Count && !GetUsedPortsForObject(junctionObjectId, usedPortsByObject).Contains(junctionOutPortIndex)
                            ? junctionOutPortIndex
                            : PickBranchOutPort(junctionObj, junctionObjectId);
                        var downstreamObj = modelObjects.GetById(downstreamObjectId) as Renga.IEntityWithPorts;
                        if (downstreamObj == null)
                        {
                            throw new InvalidOperationException($"Продолжение магистрали {downstreamObjectId} не содержит портов.");
                        }

                        var downstreamPort = downstreamPortIndex >= 0 && downstreamPortIndex < downstreamObj.Count && !GetUsedPortsForObject(downstreamObjectId, usedPortsByObject).Contains(downstreamPortIndex)
                            ? downstreamPortIndex
                            : PickBranchInPort(downstreamObj, downstreamObjectId);
                        ConnectBranchEngineeringObjects(junctionObjectId, junctionOutPort, downstreamObjectId, downstreamPort, "узел→продолжение");
                    }

                    var firstBranchObj = modelObjects.GetById(firstBranchObjectId) as Renga.IEntityWithPorts;
                    if (firstBranchObj == null)
                    {
                        throw new InvalidOperationException($"Головной объект ветки {firstBranchObjectId} не содержит портов.");
                    }

                    // The branch head always gets a picked input port, fed from the splice's
                    // second output.
                    var firstBranchPort = PickBranchInPort(firstBranchObj, firstBranchObjectId);
                    ConnectBranchEngineeringObjects(branchSpliceId, spliceOutToBranch, firstBranchObjectId, firstBranchPort, "распайка→ветка");
                    // Each adjacent pair becomes one hop. For example, [10, 11, 12] gives 10→11
                    // and then 11→12.
                    for (var i = 0; i + 1 < branchObjectIds.Count; i++)
                    {
                        var fromId = branchObjectIds[i];
                        var toId = branchObjectIds[i + 1];
                        var fromObj = modelObjects.GetById(fromId) as Renga.IEntityWithPorts;
                        if (fromObj == null)
                        {
                            throw new InvalidOperationException($"Объект {fromId} не содержит портов.");
                        }

                        var toObj = modelObjects.GetById(toId) as Renga.IEntityWithPorts;
                        if (toObj == null)
                        {
                            throw new InvalidOperationException($"Объект {toId} не содержит портов.");
                        }

                        var fromPort = PickBranchOutPort(fromObj, fromId);
                        var toPort = PickBranchInPort(toObj, toId);
                        ConnectBranchEngineeringObjects(fromId, fromPort, toId, toPort, $"ветка {fromId}→{toId}");
                    }

                    // All connections commit together. Any exception before this leaves chainOk
                    // false, and the finally rolls back every connection.
                    chainOperation.Apply();
                    chainOk = true;
                }
                finally
                {
                    if (!chainOk)
                    {
                        try
                        {
                            chainOperation.Rollback();
                        }
                        catch
                        {
                        }
                    }
                }

                // New routes are found by comparing the ids captured earlier with the routes at
                // the recorded from-side ports.
                var createdAfter = owner.ResolveCreatedRouteIdsAtPorts(model, linkedRoutesBefore, connectedPortProbes);

                var systemStyleApplied = owner.AssignSystemStyleToCreatedRoutes(project, model, createdAfter, systemStyleId);
                // The warning appears only when a system style was requested and fewer routes than
                // were created received it, as in 2/3.
                if (systemStyleId > 0 && systemStyleApplied < createdAfter.Count)
                {
                    branchWarnings.Add($"Стиль системы назначен не всем трассам: {systemStyleApplied}/{createdAfter.Count}.");
                }
                branchWarnings.Add(downstreamObjectId > 0
                    ? $"Создана ветка от узла {junctionObjectId}: 1 распайка, продолжение → {downstreamObjectId}, {createdAfter.Count} трасс."
                    : $"Создана ветка от узла {junctionObjectId}: 1 распайка, {createdAfter.Count} трасс.");
                result = (true, "branch-junction", createdAfter, branchSpliceId, createdRouteIds, branchWarnings);
                return true;

                // Returns false with a default point for a non-positive id or an id with no model
                // object. Otherwise it tries the export centre first and the object's own point
                // second.
                bool TryResolveLocalPoint(int objectId, out (double X, double Y) point)
                {
                    point = default;
                    if (objectId <= 0)
                    {
                        return false;
                    }

                    var modelObject = modelObjects.GetById(objectId);
                    if (modelObject == null)
                    {
                        return false;
                    }

                    if (TryResolveExportedGeometryCenter(project, objectId, out point, branchExportedObjects))
                    {
                        return true;
                    }

                    return owner.TryResolveEngineeringObjectPoint(modelObject, out point);
                }

                // The preferred chain rules are tried first. When requireDaliBranchPorts is set
                // there is no fallback, and -1 is returned. That later makes
                // ConnectBranchEngineeringObjects throw.
                int PickBranchInPort(Renga.IEntityWithPorts ports, int objectId)
                {
                    var port = PickPreferredChainPort(ports, true, GetUsedPortsForObject(objectId, usedPortsByObject), requireDaliBranchPorts, IsUniversalRoutePoint(modelObjects, objectId), relaxPortDirectionBranch, (int)branchCategory);
                    if (port >= 0)
                    {
                        return port;
                    }

                    if (requireDaliBranchPorts)
                    {
                        return -1;
                    }

                    return PickDirectEndpointPort(ports, true, GetUsedPortsForObject(objectId, usedPortsByObject));
                }

                // Mirrors PickBranchInPort for output ports, with the same strict mode that
                // disables the fallback.
                int PickBranchOutPort(Renga.IEntityWithPorts ports, int objectId)
                {
                    var port = PickPreferredChainPort(ports, false, GetUsedPortsForObject(objectId, usedPortsByObject), requireDaliBranchPorts, IsUniversalRoutePoint(modelObjects, objectId), relaxPortDirectionBranch, (int)branchCategory);
                    if (port >= 0)
                    {
                        return port;
                    }

                    if (requireDaliBranchPorts)
                    {
                        return -1;
                    }

                    return PickDirectEndpointPort(ports, false, GetUsedPortsForObject(objectId, usedPortsByObject));
                }

                // Connects two objects once per operation. The pair check comes before the port
                // check, so a repeated pair returns silently even with negative ports.
                void ConnectBranchEngineeringObjects(int fromId, int fromPort, int toId, int toPort, string stepLabel)
                {
                    if (!connectedPairsInOperation.Add(RengaPortRouteHelper.NormalizeObjectPair(fromId, toId)))
                    {
                        return;
                    }

                    if (fromPort < 0 || toPort < 0)
                    {
                        throw new InvalidOperationException("Не найдены порты для шага: " + stepLabel + ".");
                    }

                    // The connection call may return a different category. It is written back into
                    // branchCategory, which later port picks then use.
                    branchCategory = InvokeEngineeringSystemConnection(owner, branchConnector, branchParameters, branchCategory, fromId, fromPort, toId, toPort, branchWarnings);

                    // Any non-empty LastError after the call counts as a rejection, and the
                    // message lists the ports of both objects.
                    var lastApiError = owner._rengaApp?.LastError ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(lastApiError))
                    {
                        var fromObj = modelObjects.GetById(fromId) as Renga.IEntityWithPorts;
                        var toObj = modelObjects.GetById(toId) as Renga.IEntityWithPorts;
                        throw new InvalidOperationException($"Renga отвергла соединение ({stepLabel}) {fromId}:{fromPort} → {toId}:{toPort}: {lastApiError}. From={DescribeEngineeringPorts(fromObj)} To={DescribeEngineeringPorts(toObj)}");
                    }

                    // Both ends are marked used, so later picks on the same objects skip these
                    // ports. Only the from side is recorded for route detection.
                    MarkUsedPortIndex(fromId, fromPort, usedPortsByObject);
                    MarkUsedPortIndex(toId, toPort, usedPortsByObject);
                    connectedPortProbes.Add((fromId, fromPort));
                }
                }
                finally
                {
                    owner.TryResumeSelectionMonitoringAfterProjectChange();
                }
            }

            /// <summary>
            /// Same preferred-then-fallback rule as PickBranchOutPort, but the caller supplies the
            /// used-port set and the flags. When requireDaliDirect is set, a miss gives -1.
            /// </summary>
            internal int PickDirectOutPort(Renga.IEntityWithPorts ports, int objectId, HashSet<int> usedDirect, bool requireDaliDirect, bool relaxPortDirectionDirect, SystemCategory directCategory)
            {
                var port = PickPreferredChainPort(ports, false, usedDirect, requireDaliDirect, IsUniversalRoutePoint(modelObjects, objectId), relaxPortDirectionDirect, (int)directCategory);
                if (port >= 0)
                {
                    return port;
                }

                if (requireDaliDirect)
                {
                    return -1;
                }

                return PickDirectEndpointPort(ports, false, usedDirect);
            }

            /// <summary>
            /// Input-port counterpart of PickDirectOutPort. The fallback is skipped when
            /// requireDaliDirect is set.
            /// </summary>
            internal int PickDirectInPort(Renga.IEntityWithPorts ports, int objectId, HashSet<int> usedDirect, bool requireDaliDirect, bool relaxPortDirectionDirect, SystemCategory directCategory)
            {
                var port = PickPreferredChainPort(ports, true, usedDirect, requireDaliDirect, IsUniversalRoutePoint(modelObjects, objectId), relaxPortDirectionDirect, (int)directCategory);
                if (port >= 0)
                {
                    return port;
                }

                if (requireDaliDirect)
                {
                    return -1;
                }

                return PickDirectEndpointPort(ports, true, usedDirect);
            }

            /// <summary>
            /// A null or empty list is returned as the same instance. Otherwise a new list is
            /// built, and each hop is kept unless both ids are positive and a route already joins
            /// the two objects.
            /// </summary>
            internal List<(int, int)> SkipExistingHops(List<(int, int)> hops)
            {
                if (hops == null || hops.Count == 0)
                {
                    return hops;
                }

                var pendingHops = new List<(int, int)>(hops.Count);
                foreach (var hop in hops)
                {
                    // A hop with a non-positive id is never checked against the model and always
                    // stays pending.
                    if (hop.Item1 > 0 && hop.Item2 > 0 && RengaPortRouteHelper.TryFindRouteBetweenObjects(modelObjects, hop.Item1, hop.Item2, out int existingRouteId))
                    {
                        _logger.Info("EngineeringRouteConnector.Chain skip existing hop {0}->{1} route={2}", hop.Item1, hop.Item2, existingRouteId);
                    }
                    else
                    {
                        pendingHops.Add(hop);
                    }
                }

                return pendingHops;
            }

            /// <summary>
            /// Lower values mean a stronger anchor: sensor-like categories, lighting, electrical
            /// and splitter give 0; cabinet and route-point give 2; anything else gives 1. Only the
            /// sensor test is a case-insensitive prefix match. The others must match exactly.
            /// </summary>
            internal int ResolveAnchorPriority(int objectId)
            {
                var previewCategory = ClassifyEngineeringPreviewCategory(modelObjects, objectId);
                if (previewCategory.StartsWith("sensor", StringComparison.OrdinalIgnoreCase) || previewCategory == "lighting" || previewCategory == "electrical" || previewCategory == "splitter")
                {
                    return 0;
                }

                if (previewCategory == "cabinet" || previewCategory == "route-point")
                {
                    return 2;
                }

                return 1;
            }

            /// <summary>
            /// Non-positive ids are ignored, so the list only gets real objects, each with its
            /// priority worked out at insert time.
            /// </summary>
            internal void AddAnchor(int objectId, double x, double y, List<(int objectId, double x, double y, int priority)> anchors)
            {
                if (objectId <= 0)
                {
                    return;
                }

                anchors.Add((objectId, x, y, ResolveAnchorPriority(objectId)));
            }

            /// <summary>
            /// The caller's dictionary is cleared and rebuilt from the current model for the
            /// distinct hop ends. For example, hops (1,2) and (2,3) give [1, 2, 3]. The snapshots
            /// returned are built from that rebuilt state.
            /// </summary>
            internal dynamic RefreshHopPortSnapshots(List<(int, int)> plannedHops, Dictionary<int, HashSet<int>> usedPortsByObject, out List<int> hopObjectIds)
            {
                hopObjectIds = plannedHops.SelectMany(hop => new[] { hop.Item1, hop.Item2 }).Distinct().ToList();
                usedPortsByObject.Clear();
                RengaPortRouteHelper.SeedUsedPortsFromObjects(modelObjects, hopObjectIds, usedPortsByObject);
                return BuildDirectChainPortSnapshots(modelObjects, hopObjectIds, usedPortsByObject);
            }
        }

        /// <summary>
        /// Holds an object collection and a chosen floor id, and answers whether an object can host
        /// a placement and whether a candidate is that chosen floor.
        /// </summary>
        private sealed class FloorHostCandidates
        {
            /// <summary>
            /// Must be set before IsPlacementHost is called, since every lookup goes through it.
            /// </summary>
            public IModelObjectCollection objects;
            public int bestFloorId;

            /// <summary>
            /// Levels are rejected and floors, walls, columns and beams are accepted. Any other
            /// object qualifies only if it is a level object with a placement. A non-positive id, a
            /// missing object, or an exception in the lookup gives false.
            /// </summary>
            internal bool IsPlacementHost(int objectId)
            {
                if (objectId <= 0)
                {
                    return false;
                }

                try
                {
                    var modelObject = objects.GetById(objectId);
                    if (modelObject == null)
                    {
                        return false;
                    }

                    if (modelObject.ObjectType == EntityTypes.Level)
                    {
                        return false;
                    }

                    if (modelObject.ObjectType == EntityTypes.Floor || modelObject.ObjectType == EntityTypes.Wall || modelObject.ObjectType == EntityTypes.Column || modelObject.ObjectType == EntityTypes.Beam)
                    {
                        return true;
                    }

                    var levelObject = modelObject as ILevelObject;
                    return levelObject != null && levelObject.GetPlacement() != null;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Only the first tuple element is compared. The two coordinates play no part in the
            /// match.
            /// </summary>
            internal bool IsBestFloor((int floorId, double, double) candidate)
            {
                return candidate.floorId == bestFloorId;
            }
        }
    }
}
