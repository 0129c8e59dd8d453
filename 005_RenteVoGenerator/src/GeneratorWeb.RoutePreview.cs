/*
 * Builds the data the page draws as the route preview. Planned links get a port at each end
 * through PickLinkPort and are laid out as straight or single-elbow orthogonal polylines, with the
 * elbow flipped for hops the page lists. Ports taken are added to the caller's occupied sets where
 * an object already has one. Existing routes at the chosen objects are gathered as plan segments,
 * and their 3D segments are stored in a shared cache keyed by route id. Room topology pairs each
 * room outline with the devices found inside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velveren.Common;
using RenteVo.Generator.Infrastructure;
using Newtonsoft.Json.Linq;
using Renga;

namespace RenteVo.Generator
{
    /// <summary>
    /// Geometry of the route preview: the planned links (orthogonal polylines port to port), the
    /// existing routes next to the chain, their 3D segments and the rooms' device topology.
    /// </summary>
    public partial class GeneratorWeb : WebForm
    {
        /// <summary>Hops (source, target) whose elbow the page flipped.</summary>
        private static HashSet<(int, int)> ReadOrthogonalElbowFlips(JToken data)
        {
            // Either the short keys or the long ones are read, and entries with a zero id are
            // dropped. The pairs are ordered, so a flip stored for (3, 8) does not apply to the
            // hop 8 → 3.
            var result = new HashSet<(int, int)>();
            foreach (var t in (data?["orthogonalElbowFlips"] as JArray) ?? new JArray())
            {
                int src = t?["src"]?.Value<int?>() ?? t?["sourceObjectId"]?.Value<int?>() ?? 0;
                int tgt = t?["tgt"]?.Value<int?>() ?? t?["targetObjectId"]?.Value<int?>() ?? 0;
                if (src != 0 && tgt != 0) result.Add((src, tgt));
            }
            return result;
        }

        /// <summary>Splice points the user placed on the preview.</summary>
        private static List<(double X, double Y)> ReadManualSpliceNodes(JToken data)
        {
            var result = new List<(double X, double Y)>();
            foreach (var t in (data?["manualSplices"] as JArray) ?? new JArray())
            {
                double? x = t?["x"]?.Value<double?>(), y = t?["y"]?.Value<double?>();
                // An entry missing either coordinate or holding NaN or infinity is skipped rather
                // than failing the whole list.
                if (x.HasValue && y.HasValue && double.IsFinite(x.Value) && double.IsFinite(y.Value)) result.Add((x.Value, y.Value));
            }
            return result;
        }

        /// <summary>
        /// The planned link of a hop: from a free outgoing port of the source to a free incoming
        /// port of the target (the objects' points where no port fits), with one orthogonal elbow.
        /// </summary>
        private bool TryBuildChainLinkPolyline(IModelObjectCollection modelObjects, Dictionary<int, object> objects, int sourceId, int targetId,
            double sax, double say, double sbx, double sby, Dictionary<int, HashSet<int>> occupied, bool requireControlLine, bool relax,
            out int sourcePort, out int targetPort, out (double X, double Y) start, out (double X, double Y) end, out string reason,
            out (double X, double Y)[] geometry)
        {
            start = (sax, say);
            end = (sbx, sby);
            reason = null;
            // The source end is picked before the target end. Each pick moves its point onto the
            // port when the port's position resolves; otherwise the object's point stays.
            sourcePort = PickLinkPort(modelObjects, sourceId, false, occupied, requireControlLine, relax, ref start);
            targetPort = PickLinkPort(modelObjects, targetId, true, occupied, requireControlLine, relax, ref end);
            // When both ends fail, the reason names the source.
            if (sourcePort < 0 || targetPort < 0) reason = sourcePort < 0 ? "no-source-port" : "no-target-port";
            // The default elbow runs horizontally first and the flipped one vertically first. For
            // start (0, 0) and end (3, 4) the elbow is (3, 0), or (0, 4) when flipped.
            var elbow = _orthogonalElbowFlips.Contains((sourceId, targetId)) ? (start.X, end.Y) : (end.X, start.Y);
            // Ends aligned on either axis within 1e-6 need no elbow. Geometry is built even when a
            // port is missing, so the caller can still draw the failed link.
            geometry = Math.Abs(start.X - end.X) < 1e-6 || Math.Abs(start.Y - end.Y) < 1e-6
                ? new[] { start, end }
                : new[] { start, elbow, end };
            return reason == null;
        }

        private int PickLinkPort(IModelObjectCollection modelObjects, int objectId, bool incoming, Dictionary<int, HashSet<int>> occupied,
            bool requireControlLine, bool relax, ref (double X, double Y) point)
        {
            var obj = modelObjects?.GetById(objectId);
            if (!(obj is IEntityWithPorts ports)) return -1;
            HashSet<int> used = null;
            occupied?.TryGetValue(objectId, out used);
            // Category 0 is passed for the pick, and used stays null when the object has no entry
            // or there is no dictionary.
            int port = PickPreferredChainPort(ports, incoming, used, requireControlLine, IsUniversalRoutePoint(obj), relax, 0);
            if (port >= 0)
            {
                // The port is recorded only when the object already has a set in the dictionary;
                // no new set is created here.
                occupied?.GetValueOrDefault(objectId)?.Add(port);
                if (TryResolvePortPoint(obj, ports.GetByIndex(port), out var p)) point = p;
            }
            return port;
        }

        /// <summary>Adds the hop's planned polyline to the preview, edge by edge.</summary>
        private void AddPlannedChainLinkSegment(List<object> segments, IModelObjectCollection modelObjects, Dictionary<int, object> objects,
            int sourceId, int targetId, double ax, double ay, double bx, double by, Dictionary<int, HashSet<int>> occupied, bool requireControlLine, bool relax)
        {
            bool ok = TryBuildChainLinkPolyline(modelObjects, objects, sourceId, targetId, ax, ay, bx, by, occupied, requireControlLine, relax,
                out _, out _, out _, out _, out var reason, out var geometry);
            // Geometry has at least two points, so every hop adds one or two segments, each
            // carrying the same ok flag and reason.
            for (int i = 0; i + 1 < geometry.Length; i++)
                segments.Add(new { Sax = geometry[i].X, Say = geometry[i].Y, Sbx = geometry[i + 1].X, Sby = geometry[i + 1].Y, SourceObjectId = sourceId, TargetObjectId = targetId, PortsOk = ok, Reason = reason });
        }

        /// <summary>A short stub from a towards b (at most maxLength), as one preview segment.</summary>
        private static List<object> BuildRoutePreviewLinkStub((double X, double Y) a, (double X, double Y) b, double maxLength, int fromObjectId, int toObjectId, bool dashed)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-6) return new List<object>();
            // k scales the vector down to maxLength and never stretches it. For a (0, 0), b (6, 8)
            // and maxLength 2, len is 10, k is 0.2 and the stub ends at (1.2, 1.6); a maxLength of
            // 10 or more gives the whole line.
            double k = Math.Min(1, maxLength / len);
            return new List<object> { new { Sax = a.X, Say = a.Y, Sbx = a.X + dx * k, Sby = a.Y + dy * k, SourceObjectId = fromObjectId, TargetObjectId = toObjectId, Dashed = dashed } };
        }

        /// <summary>The stubs read from their other end.</summary>
        private static List<object> ReverseRoutePreviewStubEndpoints(List<object> stubs) =>
            (stubs ?? new List<object>()).Select(s =>
            {
                // The anonymous stubs are read through JObject to swap the ends and the object
                // ids; a missing field becomes 0 or false.
                var j = JObject.FromObject(s);
                return (object)new
                {
                    Sax = j["Sbx"]?.Value<double>() ?? 0,
                    Say = j["Sby"]?.Value<double>() ?? 0,
                    Sbx = j["Sax"]?.Value<double>() ?? 0,
                    Sby = j["Say"]?.Value<double>() ?? 0,
                    SourceObjectId = j["TargetObjectId"]?.Value<int>() ?? 0,
                    TargetObjectId = j["SourceObjectId"]?.Value<int>() ?? 0,
                    Dashed = j["Dashed"]?.Value<bool>() ?? false
                };
            }).ToList();

        /// <summary>The route's segments in 3D (its contour, else its ends), kept by route id.</summary>
        private void CacheRouteSegments3D(Dictionary<int, List<EngineeringRouteConnectorSelection.RouteSegment3D>> cache, IModelObjectCollection modelObjects,
            IModel model, IReadOnlyDictionary<int, double> levelElevations, int routeId)
        {
            // A route already cached is not read again, and an id that is not a route is left out
            // of the cache.
            if (routeId <= 0 || cache == null || cache.ContainsKey(routeId)) return;
            if (!(modelObjects?.GetById(routeId) is IRouteParams route)) return;
            var result = new List<EngineeringRouteConnectorSelection.RouteSegment3D>();
            try
            {
                // Only the contour's begin and end points are taken, as one segment with index 0.
                var contour = route.GetContour();
                if (contour != null)
                {
                    var a = contour.GetBeginPoint();
                    var b = contour.GetEndPoint();
                    result.Add(new EngineeringRouteConnectorSelection.RouteSegment3D(a.X, a.Y, a.Z, b.X, b.Y, b.Z, 0));
                }
            }
            catch
            {
            }
            // The entry is stored even when reading failed and the list is empty, so a failing
            // route is not retried on later calls.
            cache[routeId] = result;
        }

        /// <summary>3D segments of every route at the object's ports (the continued route is cached as well).</summary>
        private void TryCacheRouteSegments3DForObjectRoutes(Dictionary<int, List<EngineeringRouteConnectorSelection.RouteSegment3D>> cache,
            IModelObjectCollection modelObjects, IModel model, IReadOnlyDictionary<int, double> levelElevations, int objectId, int continuationRouteId)
        {
            // The continued route is cached first, since it may sit at none of the object's ports.
            CacheRouteSegments3D(cache, modelObjects, model, levelElevations, continuationRouteId);
            if (!(modelObjects?.GetById(objectId) is IEntityWithPorts ports)) return;
            for (int i = 0; i < ports.Count; i++)
            {
                var port = ports.GetByIndex(i);
                if (IsPortOccupied(port)) CacheRouteSegments3D(cache, modelObjects, model, levelElevations, port.ConnectedRouteId());
            }
        }

        /// <summary>Plan segments of the routes already at the objects' ports (and of the continued route), for the preview.</summary>
        private List<object> CollectExistingRouteSegmentsForPreview(IProject project, IModelObjectCollection modelObjects, IEnumerable<int> objectIds,
            int continuationRouteId, IReadOnlyDictionary<int, double> levelElevations, Dictionary<int, List<EngineeringRouteConnectorSelection.RouteSegment3D>> cache)
        {
            // A set merges routes shared by several objects, and sorting by id keeps the output
            // order stable between calls.
            var routeIds = new HashSet<int>();
            if (continuationRouteId > 0) routeIds.Add(continuationRouteId);
            foreach (var id in objectIds ?? Enumerable.Empty<int>())
            {
                if (!(modelObjects?.GetById(id) is IEntityWithPorts ports)) continue;
                for (int i = 0; i < ports.Count; i++)
                {
                    var port = ports.GetByIndex(i);
                    if (IsPortOccupied(port)) routeIds.Add(port.ConnectedRouteId());
                }
            }
            var result = new List<object>();
            foreach (var routeId in routeIds.OrderBy(r => r))
            {
                if (!(modelObjects?.GetById(routeId) is IRouteParams route)) continue;
                // Caching the 3D segments here is a side effect; the preview itself uses the plan
                // segments from BuildRouteSegments.
                CacheRouteSegments3D(cache, modelObjects, project?.Model, levelElevations, routeId);
                foreach (var s in BuildRouteSegments(route))
                    result.Add(new { RouteId = routeId, Sax = s.X1, Say = s.Y1, Sbx = s.X2, Sby = s.Y2, s.SegmentIndex });
            }
            return result;
        }

        /// <summary>The selected rooms with their outline and the engineering devices inside, by kind.</summary>
        private object BuildRoomTopologyPreviewData(JToken param)
        {
            // Ids of zero or below are dropped and duplicates merged. Only a missing roomIds array
            // falls back to the effective rooms; an empty array gives no rooms.
            var ids = (param?["roomIds"] as JArray)?.Select(t => t?.Value<int?>() ?? 0).Where(i => i > 0).Distinct().ToArray() ?? GetEffectiveRoomIds();
            var rooms = _services.GeometryExtractor.ExtractRoomPerimetersByIds(ids);
            return rooms.Select(room => new
            {
                roomId = room.ObjectId,
                name = room.ObjectName,
                outline = _services.GeometryExtractor.GetRoomPolygon(room)?.Select(p => new { x = p.X, y = p.Y }).ToList(),
                devices = _services.SpatialIndex.CollectRouteDevicesInsideRoom(room)
                    .Select(d => new { id = d.obj.Id, name = d.obj.Name, x = d.x, y = d.y, category = ClassifyEngineeringPreviewCategory(d.obj.ObjectType.ToString(), d.obj.Name) })
                    .ToList()
            }).ToList();
        }
    }
}
