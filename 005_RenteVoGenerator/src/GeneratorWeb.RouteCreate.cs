/*
 * Creates engineering routes for the route command. CreateEngineeringRouteFromParams reads the
 * page's JSON into a BranchJunctionRequest and lets the branch-junction path claim the request
 * first. Otherwise it turns the feed, chain or source/target choice into a list of hops and routes
 * them one after another through EngineeringRouteTwoPortHelper. A per-object set of used port
 * indexes is seeded from the model, updated after each hop and passed to every automatic port
 * pick. Selection monitoring is paused around the edits and resumed afterwards; the remaining
 * helpers pick splice styles and hosts, tell new routes from old ones and give routes a system
 * style.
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
    /// The route command: links the chosen devices (or the chain) with routes through the host's
    /// engineering object connector, or, in branch-junction mode, hangs a branch from an occupied
    /// node through a new splice.
    /// </summary>
    public partial class GeneratorWeb : WebForm
    {
        /// <summary>The request the branch-junction command works on (its closure state).</summary>
        private sealed partial class BranchJunctionRequest
        {
            public GeneratorWeb owner;
            public JToken data;
            public List<string> warnings;
            public IProject project;
            public IModel model;
            public IModelObjectCollection modelObjects;
            /// <summary>
            /// Raw category integer; it may hold a value outside SystemCategory until
            /// CreateEngineeringRouteFromParams replaces it.
            /// </summary>
            public int categoryValue;
            /// <summary>
            /// Style ids are 0 when the page sends none.
            /// </summary>
            public int spliceStyleId;
            public int systemStyleId;
            public int lineStyleId;
            public double heightMm;
            public double offsetMm;
            public bool considerEnclosingStructures;
        }

        /// <summary>
        /// The ok flag is true only when at least one route id was read back from a source port.
        /// The same list of those ids fills both id slots and its count fills the point count,
        /// while warnings collect messages from every hop.
        /// </summary>
        private (bool ok, string supplyLines, List<int> createdConnectorIds, int createdPointCount, List<int> chainConnectorIds, List<string> consumedPortWarnings)
            CreateEngineeringRouteFromParams(JToken data)
        {
            // Reset on every run so a suppressed completion message from an earlier command does
            // not carry into this one.
            _suppressCompletionToast = false;
            var project = _rengaApp?.Project;
            var model = project?.Model;
            if (project == null || model == null)
                throw new InvalidOperationException("Проект не открыт.");
            // Each option falls back when its key is missing or data is null: the category to the
            // configuration value read with default 20, style ids to 0, height and offset to the
            // helper's defaults, enclosing structures to false.
            var request = new BranchJunctionRequest
            {
                owner = this,
                data = data,
                warnings = new List<string>(),
                project = project,
                model = model,
                modelObjects = model.GetObjects(),
                categoryValue = data?["systemCategory"]?.Value<int?>() ?? GetConfigValue("Parameters.Engineering.Routes.SystemCategory", 20),
                spliceStyleId = data?["spliceStyleId"]?.Value<int?>() ?? 0,
                systemStyleId = data?["systemStyleId"]?.Value<int?>() ?? 0,
                lineStyleId = data?["lineStyleId"]?.Value<int?>() ?? 0,
                heightMm = data?["heightMm"]?.Value<double?>() ?? EngineeringRouteTwoPortHelper.DefaultHeightMm,
                offsetMm = data?["offsetMm"]?.Value<double?>() ?? EngineeringRouteTwoPortHelper.DefaultOffsetMm,
                considerEnclosingStructures = data?["considerEnclosingStructures"]?.Value<bool?>() ?? false,
            };
            // Branch-junction mode is tried first; when it reports true its result is returned as
            // is and none of the hop logic below runs.
            if (request.TryCreateBranchJunction(out var branch))
                return branch;

            // An integer that names no SystemCategory member, whether from the page or the
            // configuration, is replaced by the data-media category before the cast.
            if (!Enum.IsDefined(typeof(SystemCategory), request.categoryValue))
                request.categoryValue = DataMediaSystemCategory;
            var category = (SystemCategory)request.categoryValue;
            bool requireControlLine = ResolveRequireControlLinePorts(category, data);
            bool relax = ResolveRelaxPortDirection(data);

            // The hops: the feed (or source) and the chain one after another, else source → target.
            int sourceId = data?["sourceObjectId"]?.Value<int?>() ?? 0;
            // Chain ids that are missing or not integers become 0 before filtering. Filtering also
            // receives the feed id, and reversal happens afterwards, so the hop order follows the
            // reversed, filtered chain.
            int feedId = data?["feedObjectId"]?.Value<int?>() ?? 0;
            var chain = FilterRouteChainObjectIds(
                (data?["routeChainObjectIds"] as JArray)?.Select(t => t?.Value<int?>() ?? 0).ToList() ?? new List<int>(), request.modelObjects, feedId);
            if (data?["routeChainReverse"]?.Value<bool?>() == true) chain.Reverse();
            var hops = new List<(int From, int FromPort, int To, int ToPort)>();
            // Chain mode needs at least one link: a feed plus one chain object, or two chain
            // objects. For feed 10 and chain [4, 7] the ids are [10, 4, 7] and the hops are 10 → 4
            // and 4 → 7; port -1 asks for an automatic pick.
            if (chain.Count >= 1 && (feedId > 0 || chain.Count >= 2))
            {
                var ids = new List<int>();
                if (feedId > 0) ids.Add(feedId);
                ids.AddRange(chain);
                for (int i = 0; i + 1 < ids.Count; i++) hops.Add((ids[i], -1, ids[i + 1], -1));
            }
            else
            {
                int targetId = data?["targetObjectId"]?.Value<int?>() ?? 0;
                // Otherwise a single source → target hop is built, which needs two positive,
                // different ids. The page's port indexes are kept, and -1 again means pick.
                if (sourceId <= 0 || targetId <= 0 || sourceId == targetId)
                    throw new InvalidOperationException("Выберите источник и приёмник трассы.");
                hops.Add((sourceId, data?["sourcePortIndex"]?.Value<int?>() ?? -1, targetId, data?["targetPortIndex"]?.Value<int?>() ?? -1));
            }

            // Ports already carrying routes on the hop objects are gathered into the used-port
            // sets before routing, and those sets are passed to each automatic pick.
            var usedPortsByObject = new Dictionary<int, HashSet<int>>();
            RengaPortRouteHelper.SeedUsedPortsFromObjects(request.modelObjects, hops.SelectMany(h => new[] { h.From, h.To }).Distinct(), usedPortsByObject);
            var created = new List<int>();
            // Selection tracking is off while routes are created; the finally block resumes it
            // even when a hop throws.
            StopSelectionMonitoring();
            try
            {
                foreach (var hop in hops)
                {
                    // The collection is read again for each hop because the previous hop changed
                    // the model.
                    var objects = model.GetObjects();
                    var from = objects.GetById(hop.From) as IEntityWithPorts;
                    var to = objects.GetById(hop.To) as IEntityWithPorts;
                    // An explicit index wins. Otherwise the source end asks for a preferred
                    // outgoing port (incoming false) and the target end for an incoming one, each
                    // given its object's used ports.
                    int fromPort = hop.FromPort >= 0 ? hop.FromPort
                        : PickPreferredChainPort(from, false, GetUsedPortsForObject(hop.From, usedPortsByObject), requireControlLine, IsUniversalRoutePoint(objects, hop.From), relax, (int)category);
                    int toPort = hop.ToPort >= 0 ? hop.ToPort
                        : PickPreferredChainPort(to, true, GetUsedPortsForObject(hop.To, usedPortsByObject), requireControlLine, IsUniversalRoutePoint(objects, hop.To), relax, (int)category);
                    // A hop without both objects and both ports stops the command with an
                    // exception, so later hops are not attempted.
                    if (from == null || to == null || fromPort < 0 || toPort < 0)
                        throw new InvalidOperationException($"Не найдены свободные порты для соединения {hop.From} → {hop.To}.");
                    // When the helper fails, its last warning becomes the exception message, with
                    // a generic text when it left none.
                    if (!EngineeringRouteTwoPortHelper.TryCreate(_rengaApp, project, model, hop.From, fromPort, hop.To, toPort, request.systemStyleId, category,
                            request.heightMm, request.offsetMm, request.warnings, request.considerEnclosingStructures, request.lineStyleId))
                        throw new InvalidOperationException(request.warnings.LastOrDefault() ?? $"Renga не создала трассу {hop.From} → {hop.To}.");
                    // Both ports are recorded at once, so the used set passed for hop 4 → 7
                    // already holds the port of object 4 taken by hop 10 → 4.
                    MarkUsedPortIndex(hop.From, fromPort, usedPortsByObject);
                    MarkUsedPortIndex(hop.To, toPort, usedPortsByObject);
                    // The new route id is read back from the source port; a hop whose port shows
                    // no route adds nothing to the result.
                    var port = (model.GetObjects().GetById(hop.From) as IEntityWithPorts)?.GetByIndex(fromPort);
                    if (port != null && port.HasConnectionWithRoute()) created.Add(port.ConnectedRouteId());
                }
            }
            finally
            {
                TryResumeSelectionMonitoringAfterProjectChange();
            }
            return (created.Count > 0, $"Создано трасс: {created.Count}.", created, created.Count, created, request.warnings);
        }

        private SystemCategory InvokeEngineeringSystemConnection(dynamic connector, dynamic parameters, SystemCategory category,
            int fromId, int fromPort, int toId, int toPort, List<string> warnings) =>
            EngineeringRouteTwoPortHelper.InvokeConnection(_rengaApp, connector, parameters, category, fromId, fromPort, toId, toPort, warnings);

        /// <summary>
        /// Static overload for callers without an instance: it forwards to the owner's instance
        /// method, which passes the application object to the helper.
        /// </summary>
        private static SystemCategory InvokeEngineeringSystemConnection(GeneratorWeb owner, dynamic connector, dynamic parameters, SystemCategory category,
            int fromId, int fromPort, int toId, int toPort, List<string> warnings) =>
            owner.InvokeEngineeringSystemConnection(connector, parameters, category, fromId, fromPort, toId, toPort, warnings);

        private static dynamic CreateEngineeringConnectionParameters(GeneratorWeb owner, dynamic connector, SystemCategory category,
            double heightMm, double offsetMm, bool considerEnclosing, int lineStyleId) =>
            EngineeringRouteTwoPortHelper.CreateConnectionParameters(connector, category, heightMm, offsetMm, considerEnclosing, lineStyleId);

        /// <summary>Splices join electrical circuits only.</summary>
        private static void EnsureElectricalSpliceSupported(SystemCategory category, string what)
        {
            // The what text prefixes the message so the caller names the operation that was
            // refused.
            if (EngineeringRouteTwoPortHelper.ResolveGroup(category) != EngineeringRouteTwoPortHelper.ConnectionGroup.Electrical)
                throw new InvalidOperationException($"{what}: распайка возможна только в электрических системах.");
        }

        /// <summary>The wiring accessory style whose name best names a splice box (0 when none).</summary>
        private static int AutoResolveSpliceStyle(IProject project)
        {
            var styles = project?.WiringAccessoryStyles;
            // Only a strictly higher score replaces the pick, so among equal scores the first
            // style in collection order wins. Names that score nothing never count, leaving 0.
            int best = 0, bestScore = int.MinValue;
            for (int i = 0; styles != null && i < styles.Count; i++)
            {
                var s = styles.GetByIndex(i);
                if (s != null && TryScoreSpliceStyleName(s.Name, out int score) && score > bestScore)
                {
                    bestScore = score;
                    best = s.Id;
                }
            }
            return best;
        }

        private static int JsonValueInt(JToken token, string name, int fallback)
        {
            // A value that can't convert to an integer returns the fallback, just like a missing
            // key.
            try { return token?[name]?.Value<int?>() ?? fallback; } catch { return fallback; }
        }

        /// <summary>The splice's host: the beam or floor hosting the node.</summary>
        private static (int hostId, string reason) ResolveSplicePlacementForAccessoryPoint(IModel model, IModelObjectCollection modelObjects,
            IModelObject node, (double X, double Y) point, bool preferBeam, bool strict)
        {
            if (node == null) return (0, "no-node");
            // The host is searched by the node's id. The type found is returned as the second
            // item, or a reason tag when there is no node or no host.
            int host = FindSpliceHostBeamOrFloor(modelObjects, node.Id, out var hostType);
            return host > 0 ? (host, hostType) : (0, "no-host");
        }

        /// <summary>The splice's placement: at the point in plan, at the height of the host's placement.</summary>
        private static Placement3D BuildSplicePlacementAtPoint(IModelObjectCollection modelObjects, int hostId, double x, double y)
        {
            var host = modelObjects?.GetById(hostId);
            double z = 0;
            // The height comes from the host's world origin when it is finite, else 0; the fixed X
            // and Z axes leave the splice unrotated.
            var origin = RengaPlacementHelper.TryResolveWorldPlacementOrigin(host);
            if (double.IsFinite(origin.z)) z = origin.z;
            return new Placement3D
            {
                Origin = new Point3D { X = x, Y = y, Z = z },
                xAxis = new Vector3D { X = 1 },
                zAxis = new Vector3D { Z = 1 },
            };
        }

        /// <summary>Routes already at the objects' ports, so the new ones can be told apart.</summary>
        private static HashSet<int> CaptureRouteIdsIfLegacy(IModelObjectCollection modelObjects, IEnumerable<int> objectIds)
        {
            // The set serves as the before snapshot for ResolveCreatedRouteIdsAtPorts; objects
            // without ports add nothing.
            var result = new HashSet<int>();
            foreach (var id in objectIds ?? Enumerable.Empty<int>())
            {
                if (!(modelObjects?.GetById(id) is IEntityWithPorts ports)) continue;
                for (int i = 0; i < ports.Count; i++)
                {
                    var port = ports.GetByIndex(i);
                    if (IsPortOccupied(port)) result.Add(port.ConnectedRouteId());
                }
            }
            return result;
        }

        /// <summary>Routes now at the probed ports that were not there before.</summary>
        private List<int> ResolveCreatedRouteIdsAtPorts(IModel model, HashSet<int> before, List<(int, int)> probes)
        {
            var objects = model?.GetObjects();
            var result = new List<int>();
            foreach (var (objectId, portIndex) in probes ?? new List<(int, int)>())
            {
                var port = (objects?.GetById(objectId) as IEntityWithPorts)?.GetByIndex(portIndex);
                if (!IsPortOccupied(port)) continue;
                int routeId = port.ConnectedRouteId();
                // A route counts when its id is positive, was not in before (a null before treats
                // every route as new) and was not already added. With before {5} and probes
                // landing on routes 5, 9 and 9, the result is [9].
                if (routeId > 0 && (before == null || !before.Contains(routeId)) && !result.Contains(routeId)) result.Add(routeId);
            }
            return result;
        }

        /// <summary>Gives the routes the system style (each in its own operation); returns how many now have it.</summary>
        private int AssignSystemStyleToCreatedRoutes(IProject project, IModel model, List<int> routeIds, int systemStyleId)
        {
            // Nothing is assigned for a style id of 0 or below. Each route is read back after the
            // assignment, so the count reflects what the model holds rather than the number of
            // calls.
            if (systemStyleId <= 0 || routeIds == null) return 0;
            int applied = 0;
            foreach (var id in routeIds)
            {
                EngineeringRouteTwoPortHelper.AssignSystemStyle(project, model, id, systemStyleId);
                if ((model.GetObjects().GetById(id) as IRouteParams)?.SystemStyleId == systemStyleId) applied++;
            }
            return applied;
        }

        /// <summary>Selection is followed again once the command has changed the project (while the window is shown).</summary>
        private void TryResumeSelectionMonitoringAfterProjectChange()
        {
            // Resuming only while the form exists and is shown keeps monitoring from restarting
            // for a closed or hidden window.
            if (!IsDisposed && Visible) StartSelectionMonitoring();
        }

        /// <summary>A new splice keeps its style's size: nothing to rescale in the host.</summary>
        private static void ApplySpliceResolvedScale(IModelObject splice)
        {
        }
    }
}
