/*
 * Builds the object the web preview draws for a planned engineering route, reading request fields
 * from a JSON token and geometry from the live Renga model. It takes one of two paths. When at
 * least two chain objects remain and the mode is device, splice-chain or route-branch, it places
 * each chain object as a 2D point, works out the feeding cabinet, splice slots and planned links
 * between neighbours, and returns a chain preview. Otherwise it resolves one source port and
 * either a target port or a splice point on a target route. Both paths pass an anonymous object,
 * the level elevation and name maps, and a per-route cache of 3D segments filled along the way to
 * EngineeringRoutePreviewGeometry.FinalizeEngineeringRoutePreview; the method returns null when
 * the model, enough chain points or the needed ports can't be resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Renga;
using Velveren.Common;
using RenteVo.Generator.Infrastructure;

namespace RenteVo.Generator
{
 public partial class GeneratorWeb : WebForm
 {
 /// <summary>
 /// Returns null when no project model is open, when fewer than two chain points can be placed, or
 /// when a source port, target port or route splice point can't be found. A null or empty data
 /// token yields the defaults below: the chain id list is empty, so the method takes the port path
 /// and then returns null because sourceObjectId is 0.
 /// </summary>
 private object BuildEngineeringRoutePreviewData(JToken data)
 {
 var model = _rengaApp?.Project?.Model;
 var modelObjects = model?.GetObjects();
 if (modelObjects == null)
 return null;
 // Both level maps are built once from all model objects and reused by the finalizer.
 // routeSegments3DById starts empty and is filled by the CacheRouteSegments3D calls and by the
 // occupied-segment collection before it is handed on.
 var levelElevations = EngineeringRoutePreviewGeometry.BuildLevelElevationMap(modelObjects);
 var levelNames = EngineeringRoutePreviewGeometry.BuildLevelNameMap(modelObjects);
 var routeSegments3DById = new Dictionary<int, List<EngineeringRouteConnectorSelection.RouteSegment3D>>();
 // Set in a field rather than passed as an argument, so it must be assigned here before any helper
 // that builds link polylines runs; each call replaces the previous request's value.
 _orthogonalElbowFlips = ReadOrthogonalElbowFlips(data);

 int sourceObjectId = data?["sourceObjectId"]?.Value<int>() ?? 0;
 // Trimmed and lower-cased, with device as the default, so the mode comparisons below see
 // normalized text.
 string targetMode = data?["targetMode"]?.Value<string>()?.Trim().ToLowerInvariant() ?? "device";
 int targetRouteId = data?["targetRouteId"]?.Value<int>() ?? 0;
 int targetObjectId = data?["targetObjectId"]?.Value<int>() ?? 0;
 // -1 means no port was chosen; on the port path it becomes index 0 when the object has at least
 // one port.
 int selectedSourcePortIndex = data?["sourcePortIndex"]?.Value<int>() ?? -1;
 int selectedTargetPortIndex = data?["targetPortIndex"]?.Value<int>() ?? -1;
 // When the request omits spliceRequired, it is true only for the route target mode.
 bool spliceRequired = data?["spliceRequired"]?.Value<bool>() ?? string.Equals(targetMode, "route", StringComparison.OrdinalIgnoreCase);
 int spliceStyleId = data?["spliceStyleId"]?.Value<int>() ?? 0;
 int continuationRouteId = data?["continuationRouteId"]?.Value<int>() ?? 0;
 // Null items become 0 and are dropped along with every non-positive id, and Distinct keeps first
 // occurrences, so [5, null, 5, 7, -1] gives [5, 7].
 List<int> routeChainObjectIds = (data?["routeChainObjectIds"] as JArray)?.Select(x => x != null && x.Type != JTokenType.Null ? x.Value<int>() : 0).Where(x => x > 0).Distinct().ToList() ?? new List<int>();
 bool routeChainReverse = data?["routeChainReverse"]?.Value<bool>() ?? false;
 int feedObjectId = data?["feedObjectId"]?.Value<int>() ?? 0;
 // Filtering runs before any count check, so the two-object thresholds below apply to the filtered
 // list.
 routeChainObjectIds = FilterRouteChainObjectIds(routeChainObjectIds, modelObjects, feedObjectId);
 int continuationAnchorObjectId = data?["continuationAnchorObjectId"]?.Value<int>() ?? 0;
 int chainStartObjectId = data?["chainStartObjectId"]?.Value<int>() ?? 0;
 // By default a chain start must be picked only when neither a feed nor a continuation anchor is
 // known and the chain has at least two objects.
 bool chainStartPickRequired = data?["chainStartPickRequired"]?.Value<bool>() ?? (feedObjectId <= 0 && continuationAnchorObjectId <= 0 && routeChainObjectIds.Count >= 2);
 bool chainReverseManual = data?["chainReverseManual"]?.Value<bool>() ?? false;
 bool createEndSplice = data?["createEndSplice"]?.Value<bool>() ?? false;
 // 20 is the default category handed to ResolveRequireControlLinePorts when the request gives
 // none.
 int systemCategory = data?["systemCategory"]?.Value<int>() ?? 20;
 string chainMode = data?["chainMode"]?.Value<string>()?.Trim().ToLowerInvariant() ?? string.Empty;
 JToken branchJunction = data?["branchJunction"];
 JToken routeBranch = data?["routeBranch"];
 // A route-branch preview needs all five conditions: route-branch chain mode, route target mode, a
 // non-null routeBranch token and a positive target route id.
 bool routeBranchPreview =
 string.Equals(chainMode, "route-branch", StringComparison.OrdinalIgnoreCase) &&
 string.Equals(targetMode, "route", StringComparison.OrdinalIgnoreCase) &&
 routeBranch != null &&
 routeBranch.Type != JTokenType.Null &&
 targetRouteId > 0;

 // Route-branch previews join the chain path even though their target mode is route; a plain route
 // target or any other mode falls through to the port path.
 bool devicePreview = routeChainObjectIds.Count >= 2 &&
 (string.Equals(targetMode, "device", StringComparison.OrdinalIgnoreCase) ||
 string.Equals(targetMode, "splice-chain", StringComparison.OrdinalIgnoreCase) ||
 routeBranchPreview);
 // Hub handling applies only to plain device mode and only when ChainContainsSplitterHub finds a
 // splitter in the chain; with it on, both the client reversal and the chain-start reordering
 // below are skipped.
 bool hubPreview = devicePreview &&
 !string.Equals(targetMode, "splice-chain", StringComparison.OrdinalIgnoreCase) &&
 !routeBranchPreview &&
 ChainContainsSplitterHub(modelObjects, routeChainObjectIds);
 // The same flag is passed later to hub hop building, so it matters even when the list is not
 // reversed here.
 bool clientChainReverse = ShouldApplyClientChainReverse(
 routeChainReverse, continuationRouteId, chainReverseManual,
 continuationAnchorObjectId, feedObjectId);
 if (devicePreview)
 {
 // Reversal runs before the chain-start reordering, so a picked start still decides the final
 // order.
 if (!hubPreview && clientChainReverse)
 routeChainObjectIds.Reverse();
 // Reordering from the picked start is done only when the start is in the chain and the anchor and
 // continuation route are not both set.
 if (!hubPreview && chainStartObjectId > 0 && routeChainObjectIds.Contains(chainStartObjectId) &&
 (continuationAnchorObjectId <= 0 || continuationRouteId <= 0))
 {
 var startPts = new List<(int Id, double X, double Y)>();
 foreach (int objectId in routeChainObjectIds)
 {
 // Objects whose point can't be resolved, or whose lookup throws, are not passed to the
 // nearest-neighbour ordering.
 try
 {
 if (TryResolveEngineeringPreviewObjectPoint(modelObjects, objectId, out var pt))
 startPts.Add((objectId, pt.X, pt.Y));
 }
 catch
 {
 }
 }
 // FirstOrDefault yields a zeroed tuple on a miss; because chainStartObjectId is positive here,
 // comparing Ids tells a real match from that default.
 var startPin = startPts.FirstOrDefault(p => p.Id == chainStartObjectId);
 if (startPin.Id == chainStartObjectId)
 {
 var startRest = startPts.Where(p => p.Id != chainStartObjectId);
 routeChainObjectIds = EngineeringRouteConnectorSelection.OrderChainByNearestNeighbor(startPin, startRest);
 }
 }

 // objects maps each chain id found by GetById to its live model object; label and link building
 // below read it, so ids missing here get no entry in chainObjects.
 var objects = new Dictionary<int, object>();
 var placementPoints = new Dictionary<int, (double X, double Y)>();
 var spatialProbeIds = new Dictionary<int, Guid>();
 foreach (int routeChainObjectId in routeChainObjectIds)
 {
 try
 {
 var obj = modelObjects.GetById(routeChainObjectId);
 if (obj == null) continue;
 objects[routeChainObjectId] = obj;
 // Point priority is placement point, then general object point; objects with neither are queued
 // by their object type for the spatial index probe.
 if (TryResolveEngineeringPlacementPoint(obj, out var placementCandidate))
 placementPoints[routeChainObjectId] = placementCandidate;
 else if (TryResolveEngineeringObjectPoint(obj, out var candidate))
 placementPoints[routeChainObjectId] = candidate;
 else if (obj is IModelObject mo)
 spatialProbeIds[routeChainObjectId] = mo.ObjectType;
 }
 catch
 {
 }
 }
 // One batch call asks the spatial index to cache centres from exported geometry so
 // TryGetObjectCenter below can find them.
 if (spatialProbeIds.Count > 0)
 _services?.SpatialIndex?.CacheObjectCentersFromExportedGeometry(spatialProbeIds, true);

 // Keeps the order of routeChainObjectIds but drops ids with neither a placement point nor a
 // cached centre, so indices used below refer to this list and not to the id list.
 var lightChainPoints = new List<(int Id, double X, double Y)>();
 foreach (int routeChainObjectId in routeChainObjectIds)
 {
 if (placementPoints.TryGetValue(routeChainObjectId, out var placement))
 {
 lightChainPoints.Add((routeChainObjectId, placement.X, placement.Y));
 continue;
 }

 if (_services?.SpatialIndex != null &&
     _services.SpatialIndex.TryGetObjectCenter(routeChainObjectId, out var lightX, out var lightY))
 {
 lightChainPoints.Add((routeChainObjectId, lightX, lightY));
 }
 }

 // With fewer than two placed points there is nothing to link, so the whole preview is abandoned.
 if (lightChainPoints.Count < 2)
 return null;

 // The links and the upstream map filled here are shared by every cabinet lookup and cabinet
 // connection point below.
 var previewRouteLinks = BuildPreviewRouteLinksForTrunkCabinet(
 modelObjects, continuationRouteId, continuationAnchorObjectId, feedObjectId,
 routeChainObjectIds, out var cabinetUpstreamById);
 // The search start comes from the feed, the anchor, the picked start and the first placed point,
 // as chosen by ResolveTrunkCabinetSearchStartId.
 int cabinetSearchStart = ResolveTrunkCabinetSearchStartId(
 feedObjectId, continuationAnchorObjectId, chainStartObjectId, lightChainPoints[0].Id);
 int cabinetObjectId = TryResolveTrunkCabinetObjectId(
 modelObjects, previewRouteLinks, continuationRouteId, continuationAnchorObjectId,
 cabinetSearchStart, routeChainObjectIds, cabinetUpstreamById);
 // A miss is only logged; the preview continues without a cabinet.
 if (cabinetObjectId <= 0 && cabinetSearchStart > 0)
 {
 _logger.Debug(
 "EngineeringRoutePreview.CabinetResolve miss start={0} feed={1} anchor={2} chainStart={3} continuationRoute={4}",
 cabinetSearchStart, feedObjectId, continuationAnchorObjectId, chainStartObjectId, continuationRouteId);
 }
 // The found id is kept only if it really is a cabinet object; otherwise 0 turns off every
 // cabinet-dependent step below.
 int cabinetPreviewObjectId = cabinetObjectId > 0 && IsEngineeringCabinetObject(modelObjects, cabinetObjectId)
 ? cabinetObjectId
 : 0;
 // cabinetPoint stays (0, 0) unless resolution succeeds, which is why each later use checks
 // cabinetPointResolved first.
 var cabinetPoint = default((double X, double Y));
 var cabinetPointResolved = cabinetPreviewObjectId > 0 &&
     TryResolveCabinetConnectionPoint(
         modelObjects, cabinetPreviewObjectId, previewRouteLinks, cabinetUpstreamById,
         continuationAnchorObjectId, lightChainPoints[0].Id, out cabinetPoint);
 List<(int Src, int Tgt)> splitterHubs = null;
 int splitterNearestHubId = 0;
 // Existing routes among the chain objects are collected only in hub mode and passed to hop
 // building.
 var chainOccupied = hubPreview
     ? RenteVo.Generator.Infrastructure.RengaPortRouteHelper.CollectExistingRoutesAmongObjects(
         modelObjects, routeChainObjectIds)
     : null;
 if (hubPreview)
 {
 var catPts = CategorizeEngineeringChainPoints(modelObjects, lightChainPoints);
 List<(int Src, int Tgt)> hubHops = null;
 // The cabinet point goes in as a nullable so hops can be built without one; the continuation
 // anchor, or else the picked start, seeds the hops, and splitterNearestHubId is set through ref.
 if (EngineeringRouteConnectorSelection.TryBuildSplitterHubHops(
 catPts, cabinetPointResolved ? cabinetPoint : ((double X, double Y)?)null, 0, clientChainReverse,
 ref hubHops, ref splitterNearestHubId,
 continuationAnchorObjectId > 0 ? continuationAnchorObjectId : chainStartObjectId,
 chainOccupied) &&
 hubHops != null && hubHops.Count > 0)
 {
 splitterHubs = hubHops;
 // With a nearest hub known, the cabinet connection point is recomputed toward that hub instead of
 // the first chain point and replaces the earlier one.
 if (cabinetPreviewObjectId > 0 && splitterNearestHubId > 0 &&
 TryResolveCabinetConnectionPoint(modelObjects, cabinetPreviewObjectId,
 previewRouteLinks, cabinetUpstreamById,
 continuationAnchorObjectId, splitterNearestHubId, out var havenPt))
 {
 cabinetPoint = havenPt;
 cabinetPointResolved = true;
 }
 _logger.Info(
 "EngineeringRoutePreview.SplitterHub nearest={0} cabinet={1} hops=[{2}]",
 splitterNearestHubId, cabinetPreviewObjectId,
 string.Join(",", splitterHubs.Select(h => h.Src + "->" + h.Tgt)));
 }
 }
 // Returns indices into lightChainPoints in row order; rowPoints below turns them into the ordered
 // row of ids and coordinates.
 var linearRowIndexOrder = EngineeringRouteConnectorSelection.GetOrderedRowLightIndices(
     lightChainPoints.Select(p => (p.X, p.Y)).ToList(),
     400d);
 // Item1 lists the chain indices linked before the row and Item2 those linked after it; both drive
 // the splice-chain link building.
 var offRowInfo = EngineeringRouteConnectorSelection.GetOffRowChainIndices(
     lightChainPoints.Count, linearRowIndexOrder);
 var pipelinePreCrossIdx = offRowInfo.Item1;
 var pipelinePostCrossIdx = offRowInfo.Item2;
 var rowPoints = linearRowIndexOrder
     .Select(i => (Id: lightChainPoints[i].Id, X: lightChainPoints[i].X, Y: lightChainPoints[i].Y))
     .ToList();
 // This unit vector sets the offset direction for every linear splice slot below.
 var rowDir = EngineeringRouteConnectorSelection.ComputeRowDirectionUnitVector(
     rowPoints.Select(p => (p.X, p.Y)).ToList());

 // The first positive of feed, cabinet, source, anchor and first chain id; for example feed 0 and
 // cabinet 812 give 812, which then takes the resolved cabinet point.
 int routeAwayId = feedObjectId > 0
     ? feedObjectId
     : (cabinetPreviewObjectId > 0
         ? cabinetPreviewObjectId
         : (sourceObjectId > 0
             ? sourceObjectId
             : (continuationAnchorObjectId > 0
                 ? continuationAnchorObjectId
                 : (routeChainObjectIds.Count > 0
                     ? routeChainObjectIds[0]
                     : 0))));
 // A miss gives Id 0, so the Id comparison below tells whether the object has a placed point.
 var routeAwayPoint = lightChainPoints.FirstOrDefault(p => p.Id == routeAwayId);
 double referenceX;
 double referenceY;
 // Reference point order: cabinet connection point, placed chain point, cabinet or object point
 // from the model, then the first chain point.
 if (cabinetPointResolved && routeAwayId == cabinetPreviewObjectId)
 {
 referenceX = cabinetPoint.X;
 referenceY = cabinetPoint.Y;
 }
 else if (routeAwayPoint.Id == routeAwayId)
 {
 referenceX = routeAwayPoint.X;
 referenceY = routeAwayPoint.Y;
 }
 else if (routeAwayId > 0)
 {
 // Any exception while probing falls back to the first chain point, so a reference is always set.
 try
 {
 if (IsEngineeringCabinetObject(modelObjects, routeAwayId) &&
     TryResolveCabinetConnectionPoint(modelObjects, routeAwayId, previewRouteLinks,
         cabinetUpstreamById, continuationAnchorObjectId, lightChainPoints[0].Id, out var cabPt))
 {
 referenceX = cabPt.X;
 referenceY = cabPt.Y;
 }
 else if (TryResolveEngineeringPreviewObjectPoint(modelObjects, routeAwayId, out var fallbackReferencePoint))
 {
 referenceX = fallbackReferencePoint.X;
 referenceY = fallbackReferencePoint.Y;
 }
 else
 {
 referenceX = lightChainPoints[0].X;
 referenceY = lightChainPoints[0].Y;
 }
 }
 catch
 {
 referenceX = lightChainPoints[0].X;
 referenceY = lightChainPoints[0].Y;
 }
 }
 else
 {
 referenceX = lightChainPoints[0].X;
 referenceY = lightChainPoints[0].Y;
 }
 // Splice nodes from every branch below, including manual splices in chain mode, collect in this
 // one list.
 var spliceNodes = new List<object>();
 var spliceSlotDevicePoints = new List<(double X, double Y)>();
 // Slot index i pairs with splice device i:
 //   branch-junction: S1 ↔ junction
 //   linear            : S_i ↔ device_i
 var spliceDevicePoints = new List<(double X, double Y)>();
 var isSpliceChain = string.Equals(targetMode, "splice-chain", StringComparison.OrdinalIgnoreCase);
 // Always implies isSpliceChain; the extra check in the next condition only makes that explicit.
 var isBranchJunctionGeom =
     isSpliceChain &&
     string.Equals(chainMode, "branch-junction", StringComparison.OrdinalIgnoreCase) &&
     branchJunction != null &&
     branchJunction.Type != JTokenType.Null;
 if (isSpliceChain && isBranchJunctionGeom)
 {
 int junctionId = branchJunction["junctionObjectId"]?.Value<int>() ?? 0;
 int upstreamId = branchJunction["upstreamObjectId"]?.Value<int>() ?? 0;
 int downstreamId = branchJunction["downstreamObjectId"]?.Value<int>() ?? 0;
 var branchIds = (branchJunction["branchObjectIds"] as JArray)
     ?.Select(x => x != null && x.Type != JTokenType.Null ? x.Value<int>() : 0).Where(x => x > 0).ToList() ?? new List<int>();
 var junctionPt = lightChainPoints.FirstOrDefault(p => p.Id == junctionId);
 if (junctionPt.Id == junctionId)
 {
 // The splice side faces the first branch device when it has a placed point, otherwise the
 // junction itself.
 var firstBranchPt = branchIds.Count > 0
     ? lightChainPoints.FirstOrDefault(p => p.Id == branchIds[0])
     : default((int Id, double X, double Y));
 double junctionTargetX = firstBranchPt.Id > 0 ? firstBranchPt.X : junctionPt.X;
 double junctionTargetY = firstBranchPt.Id > 0 ? firstBranchPt.Y : junctionPt.Y;
 // Upstream and downstream centres are optional; the flags tell ComputeTrunkDirectionUnitVector
 // which of them to use.
 bool uHas = TryGetObjectEngineeringCenter(upstreamId, out double uCx, out double uCy);
 bool dHas = TryGetObjectEngineeringCenter(downstreamId, out double dCx, out double dCy);
 var trunkDir = EngineeringRouteConnectorSelection.ComputeTrunkDirectionUnitVector(
     junctionPt.X, junctionPt.Y,
     uHas, uCx, uCy,
     dHas, dCx, dCy);
 double sideSign = EngineeringRouteConnectorSelection.ResolveBranchJunctionSpliceSideSign(
     junctionPt.X, junctionPt.Y,
     trunkDir.X, trunkDir.Y,
     junctionTargetX, junctionTargetY);
 // Half the junction's bounds measured across the trunk, or 300 when the spatial index has no
 // bounds; 150 and 80 are the fixed distances passed to the placement helper.
 double halfExtent = _services?.SpatialIndex != null &&
     _services.SpatialIndex.TryGetObjectBounds(junctionId,
         out double bMinX, out double bMinY, out double bMinZ,
         out double bMaxX, out double bMaxY, out double bMaxZ)
     ? EngineeringRouteConnectorSelection.ComputePerpendicularHalfExtent(
         bMinX, bMinY, bMinZ, bMaxX, bMaxY, bMaxZ, trunkDir.X, trunkDir.Y)
     : 300d;
 var spliceS1 = EngineeringRouteConnectorSelection.ChooseSplicePlacementAtRowEdge(
     junctionPt.X, junctionPt.Y,
     trunkDir.X, trunkDir.Y, sideSign,
     junctionPt.X, junctionPt.Y,
     halfExtent, 150d, 80d);
 spliceSlotDevicePoints.Add(spliceS1);
 spliceDevicePoints.Add((junctionPt.X, junctionPt.Y));
 // The single junction slot always carries S 0 and label S1.
 spliceNodes.Add(new
 {
 X = spliceS1.X,
 Y = spliceS1.Y,
 SourceObjectId = junctionId,
 S = 0,
 Label = "S1"
 });
 }
 }
 else if (isSpliceChain)
 {
 // The first row point anchors the side choice, and the side faces the reference point chosen
 // above.
 var trunkLightPt = rowPoints[0];
 double junctionTargetX = referenceX;
 double junctionTargetY = referenceY;
 double sideSign = EngineeringRouteConnectorSelection.ResolveRowEdgeSideSign(
     trunkLightPt.X, trunkLightPt.Y,
     rowDir.X, rowDir.Y,
     junctionTargetX, junctionTargetY);
 // The loop indexes rowPoints directly, so it relies on the returned count not exceeding
 // rowPoints.Count.
 int slotCount = EngineeringRouteConnectorSelection.ResolveSpliceChainSlotCount(
     rowPoints.Count, createEndSplice);
 for (int rowIndex = 0; rowIndex < slotCount; rowIndex++)
 {
 var rowPoint = rowPoints[rowIndex];
 // Each slot uses its own device's bounds across the row direction, with 300 when no bounds are
 // known.
 double halfExtent = _services?.SpatialIndex != null &&
     _services.SpatialIndex.TryGetObjectBounds(rowPoint.Id,
         out double bMinX, out double bMinY, out double bMinZ,
         out double bMaxX, out double bMaxY, out double bMaxZ)
     ? EngineeringRouteConnectorSelection.ComputePerpendicularHalfExtent(
         bMinX, bMinY, bMinZ, bMaxX, bMaxY, bMaxZ, rowDir.X, rowDir.Y)
     : 300d;
 var spliceCenter = EngineeringRouteConnectorSelection.ChooseSplicePlacementAtRowEdge(
     rowPoint.X, rowPoint.Y,
     rowDir.X, rowDir.Y, sideSign,
     trunkLightPt.X, trunkLightPt.Y,
     halfExtent, 150d, 80d);
 spliceSlotDevicePoints.Add(spliceCenter);
 spliceDevicePoints.Add((rowPoint.X, rowPoint.Y));
 // S is zero-based and the label one-based: row index 2 gives S 2 and label S3.
 spliceNodes.Add(new
 {
 X = spliceCenter.X,
 Y = spliceCenter.Y,
 SourceObjectId = rowPoint.Id,
 S = rowIndex,
 Label = $"S{rowIndex + 1}"
 });
 }
 }

 // Only placed points with a live model object are listed, in chain order.
 var chainObjects = new List<object>();
 foreach (var chainPoint in lightChainPoints)
 {
 try
 {
 if (!objects.TryGetValue(chainPoint.Id, out var chainObj))
 continue;
 var chainModelObject = chainObj as IModelObject;
 string chainCategory = ClassifyEngineeringPreviewCategory(chainModelObject?.ObjectType.ToString(), chainModelObject?.Name);
 chainObjects.Add(new
 {
 X = chainPoint.X,
 Y = chainPoint.Y,
 ObjectId = chainPoint.Id,
 Category = chainCategory,
 ObjectType = chainModelObject?.ObjectType.ToString() ?? string.Empty,
 Label = GetEngineeringPreviewObjectLabel(chainModelObject)
 });
 }
 catch
 {
 }
 }

 // Every branch below adds the drawn links to this one list, which also becomes ChainLinks in the
 // result.
 var spliceChainSegments = new List<object>();
 if (routeBranchPreview)
 {
 // If the target is not a route, no branch geometry is added, but a chain preview is still
 // returned.
 var routeLiveForBranch = modelObjects.GetById(targetRouteId) as IRouteParams;
 if (routeLiveForBranch != null)
 {
 var branchRouteSegments = BuildRouteSegments(routeLiveForBranch);
 branchRouteSegments = OrientRouteSegmentsForPreview(_rengaApp?.Project, modelObjects, routeLiveForBranch, branchRouteSegments);

 // A missing coordinate becomes NaN, which sends the reference to the route midpoint and, if that
 // is not finite either, to the centroid of all placed chain points.
 JToken spliceReferenceXToken = routeBranch["spliceReferenceX"];
 double spliceReferenceX = spliceReferenceXToken != null
     ? spliceReferenceXToken.Value<double>()
     : double.NaN;
 JToken spliceReferenceYToken = routeBranch["spliceReferenceY"];
 double spliceReferenceY = spliceReferenceYToken != null
     ? spliceReferenceYToken.Value<double>()
     : double.NaN;
 if (!double.IsFinite(spliceReferenceX) || !double.IsFinite(spliceReferenceY))
 {
 var routeMidFallback = EngineeringRouteConnectorSelection.ComputeRouteMidpoint(branchRouteSegments);
 spliceReferenceX = routeMidFallback.X;
 spliceReferenceY = routeMidFallback.Y;
 if (!double.IsFinite(spliceReferenceX) || !double.IsFinite(spliceReferenceY))
 {
 var chainCentroid = EngineeringRouteConnectorSelection.ComputePointsCentroid(lightChainPoints.Select(p => (p.X, p.Y)).ToList());
 spliceReferenceX = chainCentroid.X;
 spliceReferenceY = chainCentroid.Y;
 }
 }

 var splicePointCandidate = EngineeringRouteConnectorSelection.ChooseBestSplicePoint(
     spliceReferenceX,
     spliceReferenceY,
     branchRouteSegments,
     20d);

 // Without a splice point no branch links or splitter node are added.
 if (splicePointCandidate.HasValue)
 {
 var splicePoint = splicePointCandidate.Value;
 spliceSlotDevicePoints.Add((splicePoint.X, splicePoint.Y));

 spliceNodes.Add(new
 {
 X = splicePoint.X,
 Y = splicePoint.Y,
 Label = "splitter",
 Category = "Разветвитель"
 });

 // Route ends come from the request when given, otherwise from the live route.
 int originalRouteId = routeBranch["routeSourceObjectId"]?.Value<int>() ?? routeLiveForBranch.SourceModelObjectId;
 int terminalRouteId = routeBranch["routeTargetObjectId"]?.Value<int>() ?? routeLiveForBranch.TargetModelObjectId;

 // Each end is linked to the splice only if it has a resolvable point.
 if (originalRouteId > 0 && TryResolveEngineeringPreviewObjectPoint(modelObjects, originalRouteId, out var originPoint))
 spliceChainSegments.Add(new
 {
 Sax = originPoint.X,
 Say = originPoint.Y,
 Sbx = splicePoint.X,
 Sby = splicePoint.Y
 });

 if (terminalRouteId > 0 && TryResolveEngineeringPreviewObjectPoint(modelObjects, terminalRouteId, out var terminalPoint))
 spliceChainSegments.Add(new
 {
 Sax = splicePoint.X,
 Say = splicePoint.Y,
 Sbx = terminalPoint.X,
 Sby = terminalPoint.Y
 });

 // When the request has no branch id array, the full chain id list is used as the branch order.
 JArray branchArray = routeBranch["branchObjectIds"] as JArray;
 var branchPreviewIds = branchArray?.Select(x => x != null && x.Type != JTokenType.Null ? x.Value<int>() : 0).Where(x => x > 0).ToList() ??
 routeChainObjectIds;

 if (branchPreviewIds.Count > 0)
 {
 var firstBranchPoint = lightChainPoints.FirstOrDefault(p => p.Id == branchPreviewIds[0]);
 if (firstBranchPoint.Id > 0)
 spliceChainSegments.Add(new
 {
 Sax = splicePoint.X,
 Say = splicePoint.Y,
 Sbx = firstBranchPoint.X,
 Sby = firstBranchPoint.Y
 });

 // Consecutive branch devices are linked pairwise; a pair is skipped when either id has no placed
 // point.
 for (int i = 0; i + 1 < branchPreviewIds.Count; i++)
 {
 var fromPoint = lightChainPoints.FirstOrDefault(p => p.Id == branchPreviewIds[i]);
 var toPoint = lightChainPoints.FirstOrDefault(p => p.Id == branchPreviewIds[i + 1]);
 if (fromPoint.Id > 0 && toPoint.Id > 0)
 spliceChainSegments.Add(new
 {
 Sax = fromPoint.X,
 Say = fromPoint.Y,
 Sbx = toPoint.X,
 Sby = toPoint.Y
 });
 }
 }
 }
 }
 }
 else if (isSpliceChain && isBranchJunctionGeom)
 {
 // Links run upstream to slot S1, S1 to the junction, junction to downstream, and S1 to the first
 // branch device.
 int junctionId = branchJunction["junctionObjectId"]?.Value<int>() ?? 0;
 int upstreamId = branchJunction["upstreamObjectId"]?.Value<int>() ?? 0;
 int downstreamId = branchJunction["downstreamObjectId"]?.Value<int>() ?? 0;
 var branchIds = (branchJunction["branchObjectIds"] as JArray)
     ?.Select(x => x != null && x.Type != JTokenType.Null ? x.Value<int>() : 0).Where(x => x > 0).ToList() ?? new List<int>();
 if (spliceSlotDevicePoints.Count > 0)
 {
 var sPt = spliceSlotDevicePoints[0];
 if (upstreamId > 0 && TryResolveEngineeringPreviewObjectPoint(modelObjects, upstreamId, out var upPt))
 spliceChainSegments.Add(new { Sax = upPt.X, Say = upPt.Y, Sbx = sPt.X, Sby = sPt.Y });

 var junctionPt = lightChainPoints.FirstOrDefault(p => p.Id == junctionId);
 if (junctionPt.Id == junctionId)
 {
 spliceChainSegments.Add(new { Sax = sPt.X, Say = sPt.Y, Sbx = junctionPt.X, Sby = junctionPt.Y });

 if (downstreamId > 0 && TryResolveEngineeringPreviewObjectPoint(modelObjects, downstreamId, out var dnPt))
 spliceChainSegments.Add(new { Sax = junctionPt.X, Say = junctionPt.Y, Sbx = dnPt.X, Sby = dnPt.Y });
 }

 if (branchIds.Count > 0)
 {
 var firstBranchLight = lightChainPoints.FirstOrDefault(p => p.Id == branchIds[0]);
 if (firstBranchLight.Id > 0)
 spliceChainSegments.Add(new
 {
 Sax = sPt.X,
 Say = sPt.Y,
 Sbx = firstBranchLight.X,
 Sby = firstBranchLight.Y
 });
 }
 }

 // Branch-to-branch links are added even when no splice slot was placed.
 for (int i = 0; i + 1 < branchIds.Count; i++)
 {
 var a = lightChainPoints.FirstOrDefault(p => p.Id == branchIds[i]);
 var b = lightChainPoints.FirstOrDefault(p => p.Id == branchIds[i + 1]);
 if (a.Id > 0 && b.Id > 0)
 spliceChainSegments.Add(new
 {
 Sax = a.X,
 Say = a.Y,
 Sbx = b.X,
 Sby = b.Y
 });
 }
 }
 else if (isSpliceChain)
 {
 // Port requirement, direction relaxation and occupied ports are resolved once and shared by every
 // planned link in this mode.
 var trunkEndpointPreview = ResolveRequireControlLinePorts(systemCategory, data);
 bool relaxPreviewPortCheck = ResolveRelaxPortDirection(data);
 var chainOccupiedForSlots = GetOccupiedRoutePortsForPreview(
 modelObjects, routeChainObjectIds);
 var hubTargetPt = default((double X, double Y)?);
 // The hub target is set only when the feed, or the source when there is no feed, classifies as a
 // cabinet, and then it is the reference point from above.
 int feedForHub = feedObjectId > 0 ? feedObjectId : sourceObjectId;
 if (feedForHub > 0)
 {
 try
 {
 var feedObj = modelObjects.GetById(feedForHub);
 if (feedObj is IModelObject fmo &&
     ClassifyEngineeringPreviewCategory(fmo.ObjectType.ToString(), fmo.Name) == "cabinet")
 hubTargetPt = (referenceX, referenceY);
 }
 catch
 {
 }
 }
 // Consecutive pre-row indices are linked; [0, 1, 2] gives 0 to 1 and 1 to 2.
 for (int plannedChainIndex = 0; plannedChainIndex + 1 < pipelinePreCrossIdx.Count; plannedChainIndex++)
 {
 var from = lightChainPoints[pipelinePreCrossIdx[plannedChainIndex]];
 var to = lightChainPoints[pipelinePreCrossIdx[plannedChainIndex + 1]];
 AddPlannedChainLinkSegment(
 spliceChainSegments,
 modelObjects,
 objects,
 from.Id,
 to.Id,
 from.X,
 from.Y,
 to.X,
 to.Y,
 chainOccupiedForSlots, trunkEndpointPreview, relaxPreviewPortCheck);
 }

 // Last pre-cross trunk device → first device of the slot row.
 if (pipelinePreCrossIdx.Count > 0 && linearRowIndexOrder.Count > 0)
 {
 var preTrunkTail = lightChainPoints[pipelinePreCrossIdx[pipelinePreCrossIdx.Count - 1]];
 var postTrunkHead = lightChainPoints[linearRowIndexOrder[0]];
 AddPlannedChainLinkSegment(
 spliceChainSegments,
 modelObjects,
 objects,
 preTrunkTail.Id,
 postTrunkHead.Id,
 preTrunkTail.X,
 preTrunkTail.Y,
 postTrunkHead.X,
 postTrunkHead.Y,
 chainOccupiedForSlots, trunkEndpointPreview, relaxPreviewPortCheck);
 }

 // Decided before links are added: true only when no end splice is requested, no points follow the
 // row and at least two points exist.
 bool spliceChainCreateEndSpliceUi =
 !createEndSplice &&
 pipelinePostCrossIdx.Count == 0 &&
 lightChainPoints.Count >= 2;

 // The helper pairs slot i with device i and may add a link to the hub target; each returned tuple
 // is start X, start Y, end X, end Y.
 foreach (var seg in EngineeringRouteConnectorSelection.BuildSpliceChainPreviewSegments(
 spliceSlotDevicePoints,
 spliceDevicePoints,
 hubTargetPt))
 {
 spliceChainSegments.Add(new
 {
 Sax = seg.Item1,
 Say = seg.Item2,
 Sbx = seg.Item3,
 Sby = seg.Item4
 });
 }

 // The last slot links to the last device in row order.
 if (spliceSlotDevicePoints.Count > 0 && linearRowIndexOrder.Count > 0)
 {
 var lastSpliceAnchor = spliceSlotDevicePoints[spliceSlotDevicePoints.Count - 1];
 var postRowHead = lightChainPoints[linearRowIndexOrder[linearRowIndexOrder.Count - 1]];
 spliceChainSegments.Add(new
 {
 Sax = lastSpliceAnchor.X,
 Say = lastSpliceAnchor.Y,
 Sbx = postRowHead.X,
 Sby = postRowHead.Y
 });
 }

 // Each post-row index links from the point just before it in lightChainPoints, not in row order;
 // index 0 has no predecessor, and Distinct with ordering adds each tail link once.
 foreach (int tailIdx in pipelinePostCrossIdx.Distinct().OrderBy(i => i))
 {
 if (tailIdx <= 0) continue;
 var prevTail = lightChainPoints[tailIdx - 1];
 var curTail = lightChainPoints[tailIdx];
 AddPlannedChainLinkSegment(
 spliceChainSegments,
 modelObjects,
 objects,
 prevTail.Id,
 curTail.Id,
 prevTail.X,
 prevTail.Y,
 curTail.X,
 curTail.Y,
 chainOccupiedForSlots, trunkEndpointPreview, relaxPreviewPortCheck);
 }

 // Links the last two placed points when no end splice was requested.
 if (spliceChainCreateEndSpliceUi)
 {
 var lastRowDevice = lightChainPoints[lightChainPoints.Count - 2];
 var thirdStackDevice = lightChainPoints[lightChainPoints.Count - 1];
 AddPlannedChainLinkSegment(
 spliceChainSegments,
 modelObjects,
 objects,
 lastRowDevice.Id,
 thirdStackDevice.Id,
 lastRowDevice.X,
 lastRowDevice.Y,
 thirdStackDevice.X,
 thirdStackDevice.Y,
 chainOccupiedForSlots, trunkEndpointPreview, relaxPreviewPortCheck);
 }
 }
 else
 {
 // Plain chain and hub mode: links follow hub hops or consecutive points, split at any manual
 // splices.
 var chainEndpointPreview = ResolveRequireControlLinePorts(systemCategory, data);
 bool relaxPreviewPortCheck = ResolveRelaxPortDirection(data);
 var occupiedRoutePorts = GetOccupiedRoutePortsForPreview(modelObjects, routeChainObjectIds);
 // Hub hops win when present; otherwise points A, B, C give hops A to B and B to C.
 var linkHops = splitterHubs;
 if (linkHops == null || linkHops.Count == 0)
 {
 linkHops = new List<(int Src, int Tgt)>(lightChainPoints.Count - 1);
 for (int i = 0; i < lightChainPoints.Count - 1; i++)
 linkHops.Add((lightChainPoints[i].Id, lightChainPoints[i + 1].Id));
 }
 var lightChainById = lightChainPoints.ToDictionary(p => p.Id, p => p);
 var manualSplicesList = ReadManualSpliceNodes(data);
 int manualSpliceCount = 0;
 if (manualSplicesList.Count > 0 && linkHops.Count > 0)
 {
 // A deep copy, so polyline probing works on its own map and occupiedRoutePorts reaches the final
 // link building unchanged by it.
 var chainOccupiedWork = new Dictionary<int, HashSet<int>>(occupiedRoutePorts.Count);
 foreach (var kvp in occupiedRoutePorts)
 chainOccupiedWork[kvp.Key] = new HashSet<int>(kvp.Value);
 var hopGeoms = new (double X, double Y)[linkHops.Count][];
 for (int h = 0; h < linkHops.Count; h++)
 {
 var hop = linkHops[h];
 // An id with no placed point gives coordinate 0.
 double sax = lightChainById.TryGetValue(hop.Src, out var ht) ? ht.X : 0;
 double say = lightChainById.TryGetValue(hop.Src, out ht) ? ht.Y : 0;
 double sbx = lightChainById.TryGetValue(hop.Tgt, out var ht2) ? ht2.X : 0;
 double sby = lightChainById.TryGetValue(hop.Tgt, out ht2) ? ht2.Y : 0;
 // Only the hop polyline is kept; the other outputs are discarded.
 TryBuildChainLinkPolyline(modelObjects, objects, hop.Src, hop.Tgt,
 sax, say, sbx, sby, chainOccupiedWork, chainEndpointPreview, relaxPreviewPortCheck,
 out _, out _, out _, out _, out _,
 out var hopGeom);
 hopGeoms[h] = hopGeom;
 }
 List<(int Id, double X, double Y)> virtualNodes = null;
 // Returns the new hop list and fills virtualNodes through ref; each node is added to
 // lightChainById so the hop loop below can find its coordinates.
 linkHops = EngineeringRouteConnectorSelection.SplitHopsAtManualSplices(
     linkHops, hopGeoms, manualSplicesList, ref virtualNodes,
     50d);
 manualSpliceCount = virtualNodes.Count;
 foreach (var vn in virtualNodes)
 {
 lightChainById[vn.Id] = vn;
 spliceNodes.Add(new
 {
 X = vn.X,
 Y = vn.Y,
 Label = "splitter",
 Category = "Распайка",
 SourceObjectId = vn.Id
 });
 }
 }
 // Logged every time, with the input count, the virtual nodes created and the final hop list.
 _logger.Info(
 "EngineeringRoutePreview.ManualSplices in={0} virtual={1} hops=[{2}]",
 manualSplicesList.Count, manualSpliceCount,
 string.Join(",", linkHops.Select(h => h.Src + "->" + h.Tgt)));
 foreach (var linkHop in linkHops)
 {
 // A hop whose end has no known point, placed or virtual, is skipped.
 if (!lightChainById.TryGetValue(linkHop.Src, out var from) ||
 !lightChainById.TryGetValue(linkHop.Tgt, out var to))
 continue;
 AddPlannedChainLinkSegment(
 spliceChainSegments,
 modelObjects,
 objects,
 from.Id,
 to.Id,
 from.X,
 from.Y,
 to.X,
 to.Y,
 occupiedRoutePorts,
 chainEndpointPreview, relaxPreviewPortCheck);
 }
 }

 // In splice-chain mode the preview links join consecutive splices S1…SN.
 var previewChainLinks = spliceChainSegments;
 // Branch-junction previews get a copy of the chain links; linear splice chains with two or more
 // slots link consecutive slots only, so S1, S2, S3 give S1 to S2 and S2 to S3; any other case
 // shares the ChainLinks list itself.
 if (isBranchJunctionGeom && spliceSlotDevicePoints.Count > 0)
 previewChainLinks = new List<object>(spliceChainSegments);
 else if (isSpliceChain && spliceSlotDevicePoints.Count >= 2)
 {
 previewChainLinks = new List<object>();
 for (int i = 0; i < spliceSlotDevicePoints.Count - 1; i++)
 {
 var a = spliceSlotDevicePoints[i];
 var b = spliceSlotDevicePoints[i + 1];
 previewChainLinks.Add(new
 {
 Sax = a.X,
 Say = a.Y,
 Sbx = b.X,
 Sby = b.Y
 });
 }
 }

 // Start and end are the first and last placed points, after any reversal or reordering.
 var chainStart = lightChainPoints[0];
 var chainEnd = lightChainPoints[lightChainPoints.Count - 1];
 object startJunction = null;
 // The trunk end defaults to the first placed point and moves to the nearest splitter hub when one
 // was found.
 var trunkSplicePoints = lightChainPoints[0];
 if (splitterNearestHubId > 0)
 {
 var hub = lightChainPoints.FirstOrDefault(p => p.Id == splitterNearestHubId);
 if (hub.Id == splitterNearestHubId)
 trunkSplicePoints = hub;
 }
 var trunkSpliceLight = (X: trunkSplicePoints.X, Y: trunkSplicePoints.Y);
 var trunkLinks = new List<object>();
 // One link from the cabinet point to the trunk end; the same list is returned as both TrunkLinks
 // and GreenTrunkLinks.
 if (cabinetPreviewObjectId > 0 && cabinetPointResolved)
 {
 try
 {
 var cabinetPt = cabinetPoint;
 var cabinetObj = modelObjects.GetById(cabinetPreviewObjectId);
 string cabinetLabel = GetEngineeringPreviewObjectLabel(cabinetObj);
 double trunkEndpointX = trunkSpliceLight.X;
 double trunkEndpointY = trunkSpliceLight.Y;
 trunkLinks.Add(new
 {
 Sax = cabinetPt.X,
 Say = cabinetPt.Y,
 Sbx = trunkEndpointX,
 Sby = trunkEndpointY,
 SourceObjectId = cabinetPreviewObjectId,
 TargetObjectId = trunkSplicePoints.Id,
 Route = false
 });
 startJunction = new
 {
 X = cabinetPt.X,
 Y = cabinetPt.Y,
 ObjectId = cabinetPreviewObjectId,
 Kind = "cabinet",
 Label = cabinetLabel,
 Route = false
 };
 }
 catch
 {
 }
 }
 else if (feedObjectId > 0 && feedObjectId != continuationAnchorObjectId && !routeChainObjectIds.Contains(feedObjectId) &&
 !IsEngineeringCabinetObject(modelObjects, feedObjectId))
 {
 // An external feed that is not a cabinet gets no trunk link; it is only logged.
 _logger.Debug(
 "EngineeringRoutePreview skip non-cabinet external feed green trunk feed={0} chainStart={1}",
 feedObjectId, chainStart.Id);
 }

 var cabinetFeedSpliceFeed = new List<object>();
 // Needs a resolved cabinet, a different continuation anchor with a point; the stub runs from
 // anchor to cabinet, limited by ExistingRoutePreviewStubMaxMm, and its endpoints are then
 // reversed.
 if (cabinetPreviewObjectId > 0 && cabinetPointResolved &&
 continuationAnchorObjectId > 0 && cabinetPreviewObjectId != continuationAnchorObjectId &&
 TryResolveEngineeringPreviewObjectPoint(modelObjects, continuationAnchorObjectId, out var anchorConnectorPt))
 {
 var cabinetConnectorPt = cabinetPoint;
 cabinetFeedSpliceFeed.AddRange(ReverseRoutePreviewStubEndpoints(
 BuildRoutePreviewLinkStub(
 anchorConnectorPt,
 cabinetConnectorPt,
 ExistingRoutePreviewStubMaxMm,
 cabinetPreviewObjectId,
 continuationAnchorObjectId,
 false)));
 }

 // A copy, so the cabinet can be added without changing routeChainObjectIds, which is returned as
 // ObjectIds.
 var occupiedPortsRouteIds = new List<int>(routeChainObjectIds);
 if (cabinetPreviewObjectId > 0 && !occupiedPortsRouteIds.Contains(cabinetPreviewObjectId))
 occupiedPortsRouteIds.Add(cabinetPreviewObjectId);
 // The continuation route's existing segments are shown only when a cabinet is part of the
 // preview.
 int previewContinuationRouteId = cabinetPreviewObjectId > 0 ? continuationRouteId : 0;
 var occupiedRouteSegments = CollectExistingRouteSegmentsForPreview(_rengaApp?.Project, modelObjects, occupiedPortsRouteIds, previewContinuationRouteId, levelElevations, routeSegments3DById);

 // A missing id leaves the object null, and the label helper then receives null.
 objects.TryGetValue(chainStart.Id, out var chainStartObj);
 objects.TryGetValue(chainEnd.Id, out var chainEndObj);
 string chainStartLabel = GetEngineeringPreviewObjectLabel(chainStartObj as IModelObject);
 string chainEndLabel = GetEngineeringPreviewObjectLabel(chainEndObj as IModelObject);

 // The 3D segment cache must be filled before finalizing, since the finalizer receives the same
 // dictionary.
 CacheRouteSegments3D(routeSegments3DById, modelObjects, model, levelElevations, continuationRouteId);
 if (cabinetPreviewObjectId > 0)
 TryCacheRouteSegments3DForObjectRoutes(
 routeSegments3DById, modelObjects, model, levelElevations, cabinetPreviewObjectId, continuationRouteId);

 // Chain results always send SpliceRequired and both trunk-geometry flags as false, whatever the
 // request held.
 return EngineeringRoutePreviewGeometry.FinalizeEngineeringRoutePreview(new
 {
 Start = new { X = chainStart.X, Y = chainStart.Y, ObjectId = chainStart.Id, Label = chainStartLabel },
 End = new { X = chainEnd.X, Y = chainEnd.Y, ObjectId = chainEnd.Id, Label = chainEndLabel },
 Objects = chainObjects,
 PreviewMode = routeBranchPreview ? "route" : (isSpliceChain ? "splice-chain" : "chain"),
 ChainMode = chainMode,
 BranchJunction = isBranchJunctionGeom ? branchJunction : null,
 RouteBranch = routeBranchPreview ? routeBranch : null,
 RouteId = routeBranchPreview ? targetRouteId : 0,
 TrunkLinks = trunkLinks,
 GreenTrunkLinks = trunkLinks,
 CabinetFeedSpliceFeed = cabinetFeedSpliceFeed,
 UsesTrunkRouteGeometry = false,
 OccupiedRouteSegments = occupiedRouteSegments,
 StartJunction = startJunction,
 TargetJunction = default(object),
 CabinetJunction = default(object),
 SplicePoint = default(object),
 FeedObjectId = feedObjectId,
 ContinuationAnchorObjectId = continuationAnchorObjectId,
 ChainStartObjectId = chainStartObjectId,
 ChainStartPickRequired = chainStartPickRequired,
 ChainLinks = spliceChainSegments,
 PreviewChainLinks = previewChainLinks,
 SpliceNodes = spliceNodes,
 ObjectIds = routeChainObjectIds,
 ChainReverse = routeChainReverse,
 SpliceRequired = false,
 SpliceStyleId = spliceStyleId,
 UseTrunkGeometry = false
 }, modelObjects, model, levelElevations, levelNames, routeSegments3DById);
 }

 // Port path: needs a source object with ports.
 if (sourceObjectId <= 0)
 return null;

 var sourceObject = modelObjects.GetById(sourceObjectId);
 var sourcePortsPre = sourceObject as IEntityWithPorts;
 if (sourcePortsPre == null)
 return null;

 // With no port chosen, the first port is used; an object with no ports gives -1 and returns null.
 if (selectedSourcePortIndex < 0)
 selectedSourcePortIndex = sourcePortsPre.Count > 0 ? 0 : -1;

 if (selectedSourcePortIndex < 0 || selectedSourcePortIndex >= sourcePortsPre.Count)
 return null;

 var sourcePort = sourcePortsPre.GetByIndex(selectedSourcePortIndex);
 if (sourcePort == null)
 return null;

 // The last argument labels this end for TryResolvePortPoint.
 if (!TryResolvePortPoint(sourceObject, sourcePort, out var sourcePoint, "source"))
 return null;

 (double X, double Y) targetPoint;
 object splicePointData = null;
 int splicePointSegmentIndex = -1;
 List<EngineeringRouteConnectorSelection.RouteSegment2D> routeSegments = null;
 if (string.Equals(targetMode, "route", StringComparison.OrdinalIgnoreCase))
 {
 // Route mode needs a positive route id that resolves to a route.
 if (targetRouteId <= 0)
 return null;

 var targetRoute = modelObjects.GetById(targetRouteId) as IRouteParams;
 if (targetRoute == null)
 return null;

 routeSegments = BuildRouteSegments(targetRoute);
 routeSegments = OrientRouteSegmentsForPreview(_rengaApp?.Project, modelObjects, targetRoute, routeSegments);
 // Caches the target route's 3D segments before the splice point is chosen.
 CacheRouteSegments3D(routeSegments3DById, modelObjects, model, levelElevations, targetRouteId);
 // Projection onto the route contour is preferred; otherwise the best splice point on the oriented
 // segments is chosen, and contour segments, when returned, replace the segments sent to the
 // client.
 var splicePointCandidate = TryProjectPointOnRouteContour(targetRoute, sourcePoint.X, sourcePoint.Y, routeSegments, out var contourProjection, out var contourRouteSegments, out var contourProjectionDistance)
 ? contourProjection
 : EngineeringRouteConnectorSelection.ChooseBestSplicePoint(sourcePoint.X, sourcePoint.Y, routeSegments, 20d);
 if (contourRouteSegments != null && contourRouteSegments.Count > 0)
 routeSegments = contourRouteSegments;
 if (!splicePointCandidate.HasValue)
 return null;

 targetPoint = (splicePointCandidate.Value.X, splicePointCandidate.Value.Y);
 // The segment index travels with the splice point and the splitter node so both refer to the same
 // segment.
 splicePointSegmentIndex = splicePointCandidate.Value.SegmentIndex;
 splicePointData = new { splicePointCandidate.Value.X, splicePointCandidate.Value.Y, SegmentIndex = splicePointSegmentIndex };
 }
 else
 {
 // A missing target or a link from an object to itself is rejected.
 if (targetObjectId <= 0 || sourceObjectId == targetObjectId)
 return null;

 var targetObject = modelObjects.GetById(targetObjectId);
 if (!(targetObject is IEntityWithPorts targetPorts))
 return null;

 // Same first-port default and bounds check as the source.
 if (selectedTargetPortIndex < 0)
 selectedTargetPortIndex = targetPorts.Count > 0 ? 0 : -1;

 if (selectedTargetPortIndex < 0 || selectedTargetPortIndex >= targetPorts.Count)
 return null;

 var targetPort = targetPorts.GetByIndex(selectedTargetPortIndex);
 if (targetPort == null || !TryResolvePortPoint(targetObject, targetPort, out targetPoint, "target"))
 return null;
 }

 // Lists the objects currently selected in Renga, not chain objects; items without a point or
 // throwing are skipped.
 var selectedObjects = new List<object>();
 foreach (int selectedObjectId in SelectionHelper.GetSelectedObjectIds(_rengaApp) ?? new List<int>())
 {
 try
 {
 var objectInfo = modelObjects.GetById(selectedObjectId);
 if (objectInfo == null)
 continue;
 if (!TryResolveEngineeringPreviewObjectPoint(modelObjects, selectedObjectId, out var objectPoint))
 continue;
 string category = ClassifyEngineeringPreviewCategory(objectInfo.ObjectType.ToString(), objectInfo.Name);
 selectedObjects.Add(new
 {
 X = objectPoint.X,
 Y = objectPoint.Y,
 ObjectId = selectedObjectId,
 Category = category,
 ObjectType = objectInfo.ObjectType.ToString(),
 Label = GetEngineeringPreviewObjectLabel(objectInfo)
 });
 }
 catch
 {
 }
 }

 var previewChainLinksDevice = new List<object>();
 var previewSpliceNodesDevice = new List<object>();
 var previewSegmentsDevice = new List<object>();
 // Only route mode gets a link and a splitter node; device-to-device previews send empty lists.
 if (string.Equals(targetMode, "route", StringComparison.OrdinalIgnoreCase))
 {
 var routeLink = new
 {
 Sax = sourcePoint.X,
 Say = sourcePoint.Y,
 Sbx = targetPoint.X,
 Sby = targetPoint.Y,
 SourceObjectId = sourceObjectId
 };
 previewChainLinksDevice.Add(routeLink);
 previewSegmentsDevice.Add(routeLink);
 previewSpliceNodesDevice.Add(new
 {
 X = targetPoint.X,
 Y = targetPoint.Y,
 Label = "splitter",
 SourceObjectId = 0,
 Category = "Разветвитель",
 SegmentIndex = splicePointSegmentIndex
 });
 }

 // Port labels read object id and port index, such as 42:0; UseTrunkGeometry is true only for
 // route mode without a splice style.
 return EngineeringRoutePreviewGeometry.FinalizeEngineeringRoutePreview(new
 {
 Start = new { X = sourcePoint.X, Y = sourcePoint.Y, ObjectId = sourceObjectId, Label = $"{sourceObjectId}:{selectedSourcePortIndex}" },
 End = new
 {
 X = targetPoint.X,
 Y = targetPoint.Y,
 ObjectId = string.Equals(targetMode, "route", StringComparison.OrdinalIgnoreCase) ? 0 : targetObjectId,
 Label = string.Equals(targetMode, "route", StringComparison.OrdinalIgnoreCase) ? $"route:{targetRouteId}" : $"{targetObjectId}:{selectedTargetPortIndex}"
 },
 Objects = selectedObjects,
 TargetMode = targetMode,
 TargetRouteId = targetRouteId,
 RouteSegments = routeSegments?.Select(s => new { s.X1, s.Y1, s.X2, s.Y2, SegmentIndex = s.SegmentIndex }).ToList(),
 ChainLinks = previewChainLinksDevice,
 PreviewChainLinks = previewSegmentsDevice,
 SpliceNodes = previewSpliceNodesDevice,
 SpliceRequired = spliceRequired,
 SpliceStyleId = spliceStyleId,
 UseTrunkGeometry = string.Equals(targetMode, "route", StringComparison.OrdinalIgnoreCase) && spliceStyleId <= 0,
 SplicePoint = splicePointData
 }, modelObjects, model, levelElevations, levelNames, routeSegments3DById);
 }
 }
}
