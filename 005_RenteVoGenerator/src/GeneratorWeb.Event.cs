/*
 * Builds a draft of the engineering route connector setup from the current Renga selection and
 * returns it as one anonymous object. Style catalogs (electrical, pipe and duct line styles,
 * splice and system styles) come first and are memoized in _routeStyleSnapshot under a key built
 * from the model id, a cache generation and the collection sizes. The selection is then split into
 * objects with ports and routes, and port-route occupancy is loaded and kept in the shared
 * occupied-ports snapshot fields. A series of cases fills the chain order, source, target and
 * their ports from per-object first-free-port maps. An exception there is logged, and the partial
 * values still go through chain filtering, category and style adjustment and port preference.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json.Linq;
using Renga;

namespace RenteVo.Generator
{
    /// <summary>
    /// Сборка черновика setup по выделению: объекты, порты, трассы, стили.
    /// </summary>
    public partial class GeneratorWeb
    {
        /// <summary>
        /// Returns an anonymous object in which object ids use 0 for none and port indexes use -1
        /// for none. When assignDefaultPairFromSelection is true, the selection order gives a
        /// default source and target. When it is false, a source is kept only if a later case set
        /// it: complete pair, single route, continuation anchor, feed cabinet or route branch.
        /// Otherwise the source is cleared just before the result is logged.
        /// </summary>
        private object BuildEngineeringRouteConnectorSetup(bool assignDefaultPairFromSelection = true)
        {
            // Category used when configuration gives none. Every branch that reads a route whose
            // SystemStyleId is not positive switches to dataMediaSystemCategory instead. That
            // value also turns off the any-direction port pick in the final source and target
            // checks.
            const int defaultSystemCategory = 20;
            const int dataMediaSystemCategory = 22;

            // These lists are filled with anonymous objects. If the project or its object
            // collection is missing, they go back empty through the early exit.
            List<object> objects = new List<object>();
            List<object> sources = new List<object>();
            List<object> targets = new List<object>();
            // Keys are object ids as decimal strings. The source and target lookups near the end
            // convert the chosen id with ToString the same way, so both sides must keep the same
            // format.
            Dictionary<string, List<object>> portsByObject = new Dictionary<string, List<object>>();
            // Order matters here. Several steps below reorder or replace this list. The two-device
            // cases take chain[1] as source and chain[0] as target, and the continuation logic
            // treats the last element as the terminal object.
            List<int> chainObjectIds = new List<int>();
            // Read from configuration, but forced to false after the main block whenever a
            // continuation route was found.
            bool chainReverse = GetConfigValue<bool>("Parameters.Engineering.Routes.ChainReverse", false);
            List<object> routes = new List<object>();
            List<object> electricalLineStyles = new List<object>();
            List<object> spliceStyles = new List<object>();
            List<object> systemStyles = new List<object>();
            List<object> systemCategories = BuildEngineeringRouteSystemCategories();
            // 0 means no object chosen. The port fields use -1 for no port, because port index 0
            // is a real first port.
            int selectedSource = 0;
            int selectedTarget = 0;
            int selectedSourcePort = -1;
            int selectedTargetPort = -1;
            // Pair mode values set below are "device", "route" and "splice-chain". The early
            // return and the final result both report whichever value the deciding case left.
            string selectedPairMode = "device";
            int selectedRoute = 0;
            // Configured ids also seed the working ids. lineStyleId, spliceStyleId and
            // systemCategory may later be replaced by auto-selection or by the style cache.
            int systemCategory = GetConfigValue<int>("Parameters.Engineering.Routes.SystemCategory", defaultSystemCategory);
            int systemStyleId = GetConfigValue<int>("Parameters.Engineering.Routes.SystemStyleId", 0);
            int lineStyleId = GetConfigValue<int>("Parameters.Engineering.Routes.LineStyleId", 0);
            int spliceStyleId = GetConfigValue<int>("Parameters.Engineering.Routes.SpliceStyleId", 0);
            // Height, offset and the enclosing-structure flag pass through to the result
            // unchanged. The defaults come from EngineeringRouteTwoPortHelper when configuration
            // has no value.
            double heightMm = GetConfigValue<double>("Parameters.Engineering.Routes.HeightMm", Features.EngineeringRouteTwoPortHelper.DefaultHeightMm);
            double offsetMm = GetConfigValue<double>("Parameters.Engineering.Routes.OffsetMm", Features.EngineeringRouteTwoPortHelper.DefaultOffsetMm);
            bool respectEnclosing = GetConfigValue<bool>("Parameters.Engineering.Routes.ConsiderEnclosingStructures", false);
            bool createSplice = GetConfigValue<bool>("Parameters.Engineering.Routes.SpliceRequired", true);
            // spliceStyleAutoMatched is true only when name scoring chose the splice style. The
            // three selection flags are set by whichever case decides the pair;
            // selectionSingleRouteOnly is also forced on whenever a chain terminal is chosen.
            bool spliceStyleAutoMatched = false;
            bool selectionCompletePair = false;
            bool selectionSingleRouteOnly = false;
            bool selectionSpliceChain = false;
            // feedObjectId is the cabinet-side object the chain is ordered away from. The
            // continuation fields describe an existing data-media route attached to a selected
            // object whose free port the new chain continues from.
            int feedObjectId = 0;
            int continuationRouteId = 0;
            int continuationAnchorObjectId = 0;
            int continuationOtherObjectId = 0;
            bool continuationOtherSelected = false;
            // Direction of the anchor's port on the continuation route. Universal route points use
            // the generic direction checks; other objects use the DALI port checks. Both flags can
            // be true for one port.
            bool anchorDaliIn = false;
            bool anchorDaliOut = false;
            bool anchorIsRouteSource = false;
            bool anchorIsRouteTarget = false;
            int continuationEndObjectId = 0;
            string continuationEndMode = string.Empty;
            // Copies of the configured ids taken before any auto-pick. A value of 0 or less means
            // not configured, and only then may the matching style be chosen automatically.
            int configuredSystemStyleId = systemStyleId;
            int configuredLineStyleId = lineStyleId;
            int configuredSpliceStyleId = spliceStyleId;
            // Counters span every non-null port of every selected ported object. Only the total
            // and occupied counters include occupied ports; the in, out and DALI counters count
            // free ports only.
            int selectedTotalPorts = 0;
            int selectedOccupiedPorts = 0;
            int selectedFreeIn = 0;
            int selectedFreeOut = 0;
            int selectedDaliIn = 0;
            int selectedDaliOut = 0;
            // Stays "direct" unless the route-branch planner or the branch-junction planner
            // succeeds.
            string selectedAlgorithm = "direct";
            object branchPlanLog = null;
            object routeBranchPlanLog = null;
            // Per-object port snapshots for the chain planners and the final category and port
            // adjustment. Filled for each selected ported object, then rebuilt for chain members
            // after more port-route data is loaded.
            Dictionary<int, List<Velveren.Common.EngineeringRouteConnectorSelection.ChainPortSnapshot>> chainPortSnapshotByObject =
                new Dictionary<int, List<Velveren.Common.EngineeringRouteConnectorSelection.ChainPortSnapshot>>();

            // Builds a new read-only view over the same list instances on each call, so each
            // planner sees the snapshots as they are at the moment it runs.
            Dictionary<int, IReadOnlyList<Velveren.Common.EngineeringRouteConnectorSelection.ChainPortSnapshot>> BuildChainPortSnapshotByObjectId()
            {
                return chainPortSnapshotByObject.ToDictionary(
                    kv => kv.Key,
                    kv => (IReadOnlyList<Velveren.Common.EngineeringRouteConnectorSelection.ChainPortSnapshot>)kv.Value);
            }

            // Any exception from here on is caught at the end and logged. The method still runs
            // the final filtering and adjustment on the partial state.
            try
            {
                // Each link is read with null-conditional access, so a missing application,
                // project or model leaves the rest null rather than throwing.
                IProject project = _rengaApp?.Project;
                IModel model = project?.Model;
                IModelObjectCollection modelObjects = model?.GetObjects();
                _logger.Info("EngineeringRouteConnectorSetup.Build start assignDefaultPair={0} project={1} model={2} objectsCollection={3}",
                    assignDefaultPairFromSelection, project != null, model != null, modelObjects != null);
                // Without a project or object collection nothing can be inspected, so the defaults
                // return at once with spliceStyleMissing forced to true. The category, style and
                // port post-processing does not run on this path.
                if (project == null || modelObjects == null)
                {
                    _logger.Warn("EngineeringRouteConnectorSetup.Build abort project/modelObjects missing project={0} model={1} objectsCollection={2}",
                        project != null, model != null, modelObjects != null);
                    return new
                    {
                        objects,
                        sources,
                        targets,
                        portsByObject,
                        chainObjectIds,
                        chainReverse,
                        routes,
                        electricalLineStyles,
                        spliceStyles,
                        systemStyles,
                        systemCategories,
                        selectedSource,
                        selectedTarget,
                        selectedSourcePort,
                        selectedTargetPort,
                        selectedPairMode,
                        selectedRoute,
                        systemCategory,
                        systemStyleId,
                        lineStyleId,
                        spliceStyleId,
                        createSplice,
                        spliceStyleAutoMatched,
                        spliceStyleMissing = true,
                        selectionCompletePair,
                        selectionSingleRouteOnly,
                        selectionSpliceChain,
                        feedObjectId,
                        continuationRouteId,
                        continuationAnchorObjectId,
                        counts = new
                        {
                            modelObjects = objects.Count,
                            routes = routes.Count,
                            ports = selectedTotalPorts,
                            occupiedPorts = selectedOccupiedPorts,
                            freeInPorts = selectedFreeIn,
                            freeOutPorts = selectedFreeOut,
                            daliInPorts = selectedDaliIn,
                            daliOutPorts = selectedDaliOut,
                            chainObjects = chainObjectIds.Count,
                            source = selectedSource,
                            sourcePort = selectedSourcePort,
                            target = selectedTarget,
                            targetPort = selectedTargetPort
                        },
                        heightMm,
                        offsetMm,
                        respectEnclosing
                    };
                }

                // The model id feeds only the style cache key. If reading it throws, the id stays
                // null and the key is built without it.
                Guid? modelIdForCache = null;
                try
                {
                    modelIdForCache = model?.Id;
                }
                catch
                {
                }

                // The electrical collection is read through the typed interface. Pipe and duct
                // collections are read through dynamic, and if either property throws that
                // collection stays null, adds no styles and counts as 0 in the key.
                IEntityCollection electricalLineStylesCollection = project.ElectricalCircuitLineStyles;
                dynamic projectForStyles = project;
                object pipeStylesCollection = null;
                object ductStylesCollection = null;
                try
                {
                    pipeStylesCollection = projectForStyles.PipeStyles;
                }
                catch
                {
                }
                try
                {
                    ductStylesCollection = projectForStyles.DuctStyles;
                }
                catch
                {
                }
                // Read once and used twice: for the cache key, and on a cache miss as the source
                // of splice styles.
                IEntityCollection wiringStylesForKey = TryGetWiringAccessoryStyles(project);
                // The key changes when the model, the cache generation field, the size of any of
                // the four style collections or any configured id changes. Example: one added pipe
                // style raises that count by one, the key differs, and the catalogs are rebuilt on
                // this call.
                string routeStyleCacheKey = BuildRouteStyleCacheKey(
                    modelIdForCache,
                    _engineeringSetupCatalogCacheGeneration,
                    electricalLineStylesCollection != null ? TryGetStyleCollectionCount(() => electricalLineStylesCollection.Count) : 0,
                    pipeStylesCollection != null ? TryGetStyleCollectionCount(() => ((dynamic)pipeStylesCollection).Count) : 0,
                    ductStylesCollection != null ? TryGetStyleCollectionCount(() => ((dynamic)ductStylesCollection).Count) : 0,
                    wiringStylesForKey != null ? TryGetStyleCollectionCount(() => wiringStylesForKey.Count) : 0,
                    configuredLineStyleId,
                    configuredSpliceStyleId,
                    configuredSystemStyleId);
                // The field is read once into a local, so the key comparison and the copy below
                // use the same snapshot object.
                RouteStyleSnapshot cachedStyles = _routeStyleSnapshot;
                // Ordinal comparison of the whole key. A null key never matches, so a build
                // without a key always rebuilds and never stores a snapshot.
                bool useCachedRouteStyles =
                    routeStyleCacheKey != null &&
                    cachedStyles != null &&
                    string.Equals(cachedStyles.Key, routeStyleCacheKey, StringComparison.Ordinal);

                if (useCachedRouteStyles)
                {
                    // On a hit, the auto-picked ids, the auto-match flag and the category also
                    // come from the snapshot, so a hit gives the same style result as the build
                    // that stored it.
                    electricalLineStyles = cachedStyles.LineStyles;
                    spliceStyles = cachedStyles.SpliceStyles;
                    systemStyles = cachedStyles.SystemStyles;
                    lineStyleId = cachedStyles.LineStyleId;
                    spliceStyleId = cachedStyles.SpliceStyleId;
                    spliceStyleAutoMatched = cachedStyles.SpliceStyleAutoMatched;
                    systemCategory = cachedStyles.SystemCategory;
                }
                else
                {
                    // AddLineStyles appends into the list instance given here: electrical first,
                    // then pipe, then duct. That order decides which entry the first-entry default
                    // below picks.
                    var lineStyleSetup = new ConnectorSetupState { electricalLineStyles = electricalLineStyles, owner = this };
                    lineStyleSetup.AddLineStyles(electricalLineStylesCollection, "electrical");
                    lineStyleSetup.AddLineStyles(pipeStylesCollection, "pipe");
                    lineStyleSetup.AddLineStyles(ductStylesCollection, "duct");

                    // Runs only when no line style is configured. lineStyleId starts equal to
                    // configuredLineStyleId, so both conditions together mean the configured id is
                    // exactly 0. The id is read through JObject because entries are anonymous; a
                    // missing "id" gives 0.
                    if (configuredLineStyleId <= 0 && lineStyleId == 0 && electricalLineStyles.Count > 0)
                    {
                        lineStyleId = JObject.FromObject(electricalLineStyles[0])["id"]?.Value<int>() ?? 0;
                    }

                    // The log lists only positive ids. Entries whose "id" is missing or not
                    // positive are still kept in the list.
                    systemStyles = BuildEngineeringRouteSystemStyles(project);
                    _logger.Info("EngineeringRouteConnectorSetup.Build systemStyles count={0} ids=[{1}]",
                        systemStyles.Count,
                        string.Join(",", systemStyles.Select(s => JObject.FromObject(s)["id"]?.Value<int>() ?? 0).Where(id => id > 0)));
                    // A configured system style sets the category to its own when
                    // TryGetSystemStyleCategory resolves it. Otherwise the configured or default
                    // category stays.
                    if (configuredSystemStyleId > 0 && TryGetSystemStyleCategory(project, configuredSystemStyleId, out SystemCategory configuredSystemCategory))
                    {
                        systemCategory = (int)configuredSystemCategory;
                    }

                    // Starting at int.MinValue lets the first scored name always win. Because the
                    // comparison is strict, a later style with an equal score never replaces an
                    // earlier one.
                    int bestSpliceScore = int.MinValue;
                    try
                    {
                        IEntityCollection apiStyles = wiringStylesForKey;
                        if (apiStyles != null)
                        {
                            // Errors from Count or GetByIndex fall to the catch below, which keeps
                            // the styles added so far and the best choice so far.
                            _logger.Debug("EngineeringRouteConnectorSetup.Build wiringAccessoryStyles apiCount={0}", apiStyles.Count);
                            for (int i = 0; i < apiStyles.Count; i++)
                            {
                                IEntity apiStyle = apiStyles.GetByIndex(i);
                                // Null entries are skipped and logged; they add nothing to the
                                // list and cannot be chosen.
                                if (apiStyle == null)
                                {
                                    _logger.Debug("EngineeringRouteConnectorSetup.Build wiringAccessoryStyle index={0} null", i);
                                    continue;
                                }
                                // A null name becomes "Стиль" followed by the id, and that label
                                // is also what gets scored.
                                string name = apiStyle.Name ?? "Стиль " + apiStyle.Id.ToString();
                                spliceStyles.Add(new { id = apiStyle.Id, name = name });
                                // Scoring happens only when no splice style is configured. Names
                                // rejected by TryScoreSpliceStyleName are listed but never chosen.
                                // Example: scores 3, 5, 5 for ids 10, 11, 12 select id 11.
                                if (configuredSpliceStyleId <= 0 && TryScoreSpliceStyleName(name, out int score))
                                {
                                    if (score > bestSpliceScore)
                                    {
                                        bestSpliceScore = score;
                                        spliceStyleId = apiStyle.Id;
                                    }
                                }
                            }
                        }
                        else
                        {
                            _logger.Warn("EngineeringRouteConnectorSetup.Build WiringAccessoryStyles is null");
                        }
                    }
                    catch (Exception exSpliceStyles)
                    {
                        _logger.Warn(exSpliceStyles, "EngineeringRouteConnectorSetup.Build WiringAccessoryStyles iteration failed");
                    }

                    // With no configured style, spliceStyleId started at a value of 0 or less and
                    // turns positive only through scoring. So this is true exactly when a scored
                    // style was chosen.
                    spliceStyleAutoMatched = configuredSpliceStyleId <= 0 && spliceStyleId > 0;
                    // The logged best score shows 0 when no name was scored, instead of
                    // int.MinValue.
                    _logger.Debug("EngineeringRouteConnectorSetup.Build spliceStyles result count={0} autoMatched={1} spliceStyleId={2} bestScore={3}",
                        spliceStyles.Count, spliceStyleAutoMatched, spliceStyleId, bestSpliceScore == int.MinValue ? 0 : bestSpliceScore);

                    // The snapshot holds the same list instances that this call returns. It is
                    // stored only when a key exists.
                    if (routeStyleCacheKey != null)
                    {
                        _routeStyleSnapshot = new RouteStyleSnapshot
                        {
                            Key = routeStyleCacheKey,
                            LineStyles = electricalLineStyles,
                            SpliceStyles = spliceStyles,
                            SystemStyles = systemStyles,
                            LineStyleId = lineStyleId,
                            SpliceStyleId = spliceStyleId,
                            SpliceStyleAutoMatched = spliceStyleAutoMatched,
                            SystemCategory = systemCategory
                        };
                    }
                }

                // A null result from SelectionHelper is treated as an empty selection. An empty
                // selection leaves every list below empty and no case sets a pair.
                List<int> selectedIds = RenteVo.Generator.Infrastructure.SelectionHelper.GetSelectedObjectIds(_rengaApp) ?? new List<int>();
                // The full id list is logged only for 32 ids or fewer; larger selections log just
                // the count.
                if (selectedIds.Count <= 32)
                {
                    _logger.Info("EngineeringRouteConnectorSetup.Build selectedIds=[{0}]", string.Join(",", selectedIds));
                }
                else
                {
                    _logger.Info("EngineeringRouteConnectorSetup.Build selectedIds count={0} (truncated log)", selectedIds.Count);
                }
                // Selected objects go into two lists: objects with at least one port, and objects
                // exposing IRouteParams. One object can land in both.
                List<(int id, IModelObject obj, IEntityWithPorts ports)> portedSelected = new List<(int, IModelObject, IEntityWithPorts)>();
                List<(int id, IModelObject obj, IRouteParams route)> routeSelected = new List<(int, IModelObject, IRouteParams)>();
                // Filled by the port-route loader. For each object it holds occupied port indexes,
                // connected route pairs and the attached routes. Each route entry carries this
                // object's port, the far object and port, the route's category, and whether this
                // object is the route source.
                Dictionary<int, HashSet<int>> occupiedPortIndexesByObject = new Dictionary<int, HashSet<int>>();
                HashSet<(int, int)> connectedRoutePairs = new HashSet<(int, int)>();
                Dictionary<int, List<(int routeId, int portIndex, int otherObjectId, int otherPortIndex, SystemCategory? systemCategory, bool isSource)>> routeLinksByObject =
                    new Dictionary<int, List<(int routeId, int portIndex, int otherObjectId, int otherPortIndex, SystemCategory? systemCategory, bool isSource)>>();
                // First free port index per object, one map per direction. The DALI maps accept
                // generic directions for universal route points. The lowest index wins because an
                // entry is written only once.
                Dictionary<int, int> firstIncomingPortIndexByObject = new Dictionary<int, int>();
                Dictionary<int, int> firstOutgoingPortIndexByObject = new Dictionary<int, int>();
                Dictionary<int, int> firstDaliIncomingPortIndexByObject = new Dictionary<int, int>();
                Dictionary<int, int> firstDaliOutgoingPortIndexByObject = new Dictionary<int, int>();
                chainPortSnapshotByObject.Clear();
                // Passed to every loader call in this method along with the result collections, so
                // later calls add to what the first call gathered.
                HashSet<int> portRouteProcessedObjectIds = new HashSet<int>();
                bool portRouteDataValid = false;

                // Each selected id is inspected on its own. A failure for one id is logged, and
                // the rest of the selection is still classified.
                foreach (int selectedId in selectedIds)
                {
                    try
                    {
                        // An id the collection cannot resolve is logged and skipped. It appears in
                        // no list but stays in selectedIds for the loader call.
                        IModelObject selectedObject = modelObjects.GetById(selectedId);
                        if (selectedObject == null)
                        {
                            _logger.Warn("EngineeringRouteConnectorSetup.Build selected id={0} GetById returned null", selectedId);
                            continue;
                        }

                        IModelObject obj = selectedObject;
                        IEntityWithPorts ports = obj as IEntityWithPorts;
                        IRouteParams route = obj as IRouteParams;
                        int portCount = 0;
                        // A port count that throws counts as 0, which keeps the object out of the
                        // ported list.
                        try { portCount = ports != null ? ports.Count : 0; } catch { }
                        _logger.Debug("EngineeringRouteConnectorSetup.Build selected id={0} name='{1}' objectType='{2}' objectTypeS='{3}' isIModelObject={4} isPorts={5} portCount={6} isRoute={7}",
                            selectedId,
                            obj?.Name ?? "",
                            obj?.ObjectType.ToString() ?? "",
                            obj?.ObjectTypeS.ToString() ?? "",
                            obj != null,
                            ports != null,
                            portCount,
                            route != null);

                        // Objects with zero ports are not treated as ported, even when they
                        // implement the ports interface.
                        if (ports != null && portCount > 0 && obj != null)
                        {
                            portedSelected.Add((selectedId, obj, ports));
                        }

                        if (route != null && obj != null)
                        {
                            routeSelected.Add((selectedId, obj, route));
                        }
                    }
                    catch (Exception exObj)
                    {
                        _logger.Warn(exObj, "EngineeringRouteConnectorSetup.Build selected id={0} inspection failed", selectedId);
                    }
                }

                _logger.Info("EngineeringRouteConnectorSetup.Build selected classified ported={0} routes={1}", portedSelected.Count, routeSelected.Count);

                // One stats object is shared by every loader call in this method; only the first
                // call's figures are logged.
                RenteVo.Generator.Infrastructure.PortRouteQueryResult portRouteStats = new RenteVo.Generator.Infrastructure.PortRouteQueryResult();
                Stopwatch portRouteSw = Stopwatch.StartNew();
                try
                {
                    // Loads occupancy and links for the selected ids. portRouteDataValid is set
                    // only if the call returns without throwing.
                    TryLoadPortRouteDataForEngineeringRouteSetup(modelObjects, selectedIds, occupiedPortIndexesByObject, connectedRoutePairs, routeLinksByObject, portRouteProcessedObjectIds, portRouteStats);
                    portRouteDataValid = true;
                    portRouteSw.Stop();
                    _logger.Info(
                        "EngineeringRouteConnectorSetup.Build portRouteQuery objects={0} ports={1} links={2} elapsedMs={3} legacy={4} occupiedObjects={5}",
                        portRouteStats.ObjectCount,
                        portRouteStats.PortCount,
                        routeLinksByObject.Values.Sum(links => links.Count),
                        portRouteSw.ElapsedMilliseconds,
                        portRouteStats.UsedLegacyFallback || RenteVo.Generator.Infrastructure.RengaPortRouteHelper.IsLegacyPortRouteRuntime,
                        occupiedPortIndexesByObject.Count);
                }
                catch (Exception exPortRoutes)
                {
                    portRouteSw.Stop();
                    _logger.Warn(exPortRoutes, "EngineeringRouteConnectorSetup.Build port route query failed elapsedMs={0}", portRouteSw.ElapsedMilliseconds);
                }

                if (portRouteDataValid)
                {
                    // On success, occupancy is stored through CloneOccupiedRoutePorts, the
                    // connected pairs set is assigned directly, and the snapshot is tagged with
                    // the current model object count.
                    _engineeringRouteOccupiedPortsSnapshot = CloneOccupiedRoutePorts(occupiedPortIndexesByObject);
                    _engineeringRouteConnectedPairsSnapshot = connectedRoutePairs;
                    _engineeringRouteOccupiedPortsSnapshotObjectCount = modelObjects.Count;
                    _hasEngineeringRouteOccupiedPortsSnapshot = true;
                }
                else
                {
                    // On failure the snapshot is marked absent, with count -1.
                    _hasEngineeringRouteOccupiedPortsSnapshot = false;
                    _engineeringRouteOccupiedPortsSnapshotObjectCount = -1;
                }

                // Continuation detection and geometric chain ordering run only when no route is
                // selected.
                if (routeSelected.Count == 0)
                {
                    // Chain candidates are selected ported objects that are not cabinets and whose
                    // point resolves, kept in selection order. A failure for one object just drops
                    // it.
                    List<(int objectId, double x, double y)> orderedChainPoints = new List<(int, double, double)>();
                    foreach (var p in portedSelected)
                    {
                        try
                        {
                            // Cabinets are classified from the object type name and object name
                            // through ClassifyEngineeringPreviewCategory, here and in every later
                            // cabinet test.
                            if (ClassifyEngineeringPreviewCategory(p.obj.ObjectType.ToString(), p.obj.Name) == "cabinet")
                            {
                                continue;
                            }

                            if (!TryResolveChainPointForObject(p.id, p.obj, out (double x, double y) pt))
                            {
                                continue;
                            }

                            orderedChainPoints.Add((p.id, pt.x, pt.y));
                        }
                        catch
                        {
                        }
                    }

                    // Objects for the collected points are preloaded before the continuation and
                    // ordering steps resolve more points.
                    PreloadEngineeringObjectsForHops(orderedChainPoints);

                    // The set is used only for membership tests on the far end of each existing
                    // route.
                    HashSet<int> selectedIdSet = new HashSet<int>(selectedIds);
                    (int objectId, int routeId, int portIndex, int otherObjectId) continuationAnchor = (0, 0, -1, 0);
                    // Anchor tuple layout is (object, route, port index, far object). Object 0
                    // means no anchor; port -1 means no port.
                    bool anchorOtherSelected = false;
                    bool freeContinuationPort = false;
                    List<(int objectId, int routeId, int portIndex, int otherObjectId, bool isSource, bool outDirection, bool inDirection, bool otherSelected, bool freePort)> continuationCandidates =
                        new List<(int, int, int, int, bool, bool, bool, bool, bool)>();
                    // Collects each existing data-media link of a selected ported object. The port
                    // index must be in range and the port must have a usable direction. Each entry
                    // records whether the far object is selected and whether this object still has
                    // a free route port.
                    foreach (var p in portedSelected)
                    {
                        bool universal = IsUniversalRoutePoint(p.obj);
                        if (!routeLinksByObject.TryGetValue(p.id, out var existingLinks))
                        {
                            continue;
                        }

                        foreach (var existing in existingLinks)
                        {
                            if (!IsDataMediaRouteSetup(existing))
                            {
                                continue;
                            }
                            if (existing.portIndex < 0 || existing.portIndex >= p.ports.Count)
                            {
                                continue;
                            }

                            IPort port = p.ports.GetByIndex(existing.portIndex);
                            // Universal route points use the generic direction checks; other
                            // objects count only DALI ports. So a non-DALI port on a regular
                            // device never becomes an anchor.
                            bool outDirection = universal ? IsDirectionOut(port) : IsDaliOutgoingPort(port);
                            bool inDirection = universal ? IsDirectionIn(port) : IsDaliIncomingPort(port);
                            if (port == null || (!inDirection && !outDirection))
                            {
                                continue;
                            }

                            // The free-port flag comes from HasFreeRoutePort for the whole object,
                            // not for this link's port.
                            bool otherSelected = selectedIdSet.Contains(existing.otherObjectId);
                            bool freePort = HasFreeRoutePort(p.id, p.ports, false, universal);
                            continuationCandidates.Add((p.id, existing.routeId, existing.portIndex, existing.otherObjectId, existing.isSource, outDirection, inDirection, otherSelected, freePort));
                        }
                    }

                    // Ranking: far end not selected first, then links where the object is the
                    // route target, then objects with a free port. Example: A (unselected, source,
                    // free) and B (unselected, target, free) put B first. With no candidates,
                    // FirstOrDefault returns a tuple with objectId 0.
                    var chosenContinuation = continuationCandidates
                        .OrderBy(c => c.otherSelected ? 1 : 0)
                        .ThenBy(c => c.isSource ? 1 : 0)
                        .ThenBy(c => !c.freePort ? 1 : 0)
                        .FirstOrDefault();
                    // Only the top-ranked candidate is looked at. If it has no free port, the
                    // anchor stays unset and a warning is logged, even when a lower-ranked
                    // candidate has one.
                    if (chosenContinuation.objectId > 0 && chosenContinuation.freePort)
                    {
                        continuationAnchor = (chosenContinuation.objectId, chosenContinuation.routeId, chosenContinuation.portIndex, chosenContinuation.otherObjectId);
                        anchorIsRouteSource = chosenContinuation.isSource;
                        anchorIsRouteTarget = !chosenContinuation.isSource;
                        anchorDaliOut = chosenContinuation.outDirection;
                        anchorDaliIn = chosenContinuation.inDirection;
                        anchorOtherSelected = chosenContinuation.otherSelected;
                        freeContinuationPort = chosenContinuation.freePort;
                        continuationOtherObjectId = chosenContinuation.otherObjectId;
                        continuationOtherSelected = chosenContinuation.otherSelected;
                    }
                    else if (chosenContinuation.objectId > 0)
                    {
                        _logger.Warn("EngineeringRouteConnectorSetup.Build continuation skipped no free DALI continuation port candidates={0} firstRoute={1} firstObject={2} firstPort={3} firstOther={4} firstOtherSelected={5}",
                            continuationCandidates.Count,
                            chosenContinuation.routeId,
                            chosenContinuation.objectId,
                            chosenContinuation.portIndex,
                            chosenContinuation.otherObjectId,
                            chosenContinuation.otherSelected);
                    }
                    // Ordering around the anchor needs the anchor plus at least one other chain
                    // point. The route and anchor ids are published before the geometry checks.
                    if (continuationAnchor.objectId > 0 && orderedChainPoints.Count >= 2)
                    {
                        continuationAnchorObjectId = continuationAnchor.objectId;
                        continuationRouteId = continuationAnchor.routeId;

                        (int objectId, double x, double y) anchorPoint = orderedChainPoints.FirstOrDefault(p => p.objectId == continuationAnchor.objectId);
                        // The anchor lookup gives objectId 0 when the anchor is a cabinet or its
                        // point did not resolve. That skips the direction work and the ordering
                        // below.
                        double anchorDx = 0;
                        double anchorDy = 0;
                        // Direction runs from the far end of the existing route to the anchor. If
                        // the far end's point is not loaded, pending legacy geometry is preloaded
                        // and the lookup is retried.
                        if (anchorPoint.objectId > 0 && continuationAnchor.otherObjectId > 0)
                        {
                            int lowerEndId = continuationAnchor.otherObjectId;
                            bool lowerResolved = TryResolveChainPointForObject(lowerEndId, null, out (double x, double y) lowerPt);
                            if (!lowerResolved)
                            {
                                PreloadPendingLegacyGeometry();
                                lowerResolved = TryResolveLoadedChainPoint(lowerEndId, null, out lowerPt);
                            }
                            if (lowerResolved)
                            {
                                anchorDx = anchorPoint.x - lowerPt.x;
                                anchorDy = anchorPoint.y - lowerPt.y;
                            }
                        }
                        // When the far end gives no direction (unresolved, or at the anchor's
                        // position), the selected point farthest from the anchor is used. Example:
                        // anchor (0,0), others (3,4) and (1,0); (3,4) is farthest, giving (3,4).
                        if (anchorPoint.objectId > 0 && Math.Sqrt(anchorDx * anchorDx + anchorDy * anchorDy) < 1e-6)
                        {
                            (int objectId, double x, double y) siblingPoint = orderedChainPoints
                                .Where(p => p.objectId != anchorPoint.objectId)
                                .OrderByDescending(p => Math.Pow(p.x - anchorPoint.x, 2) + Math.Pow(p.y - anchorPoint.y, 2))
                                .FirstOrDefault();
                            if (siblingPoint.objectId > 0)
                            {
                                anchorDx = siblingPoint.x - anchorPoint.x;
                                anchorDy = siblingPoint.y - anchorPoint.y;
                            }
                        }

                        // The chain is ordered only when a nonzero direction exists. The vector is
                        // scaled to unit length; for example (3,4) becomes (0.6,0.8).
                        double anchorLen = Math.Sqrt(anchorDx * anchorDx + anchorDy * anchorDy);
                        if (anchorPoint.objectId > 0 && anchorLen > 1e-6)
                        {
                            anchorDx /= anchorLen;
                            anchorDy /= anchorLen;
                            (double x, double y)? axisFrom = null;
                            // feedObjectId is still 0 here, so the feed point comes only from the
                            // route's far end. Without a point, ordering gets a null axis origin.
                            if (TryResolveFeedPoint(feedObjectId, continuationOtherObjectId, out (double x, double y) feedPt))
                            {
                                axisFrom = feedPt;
                            }
                            // Orders the chain from the anchor along the row, away from the feed
                            // point. Ids that GetSkippedFeedSideChainIds reports on the feed side
                            // are only logged.
                            chainObjectIds = Velveren.Common.EngineeringRouteConnectorSelection.OrderChainFromAnchorAlongRowAwayFromFeed(
                                anchorPoint,
                                orderedChainPoints,
                                axisFrom);
                            List<int> skippedFeedSide = Velveren.Common.EngineeringRouteConnectorSelection.GetSkippedFeedSideChainIds(
                                anchorPoint,
                                orderedChainPoints,
                                axisFrom,
                                chainObjectIds);
                            // Points are logged with at most one decimal place. The two false and
                            // true values in the next log are fixed and do not reflect
                            // chainReverse.
                            string chainPointsLog = string.Join(" ", orderedChainPoints.Select(p => $"{p.objectId}=({p.x:0.#},{p.y:0.#})"));
                            _logger.Info("EngineeringRouteConnectorSetup.Build chainPoints [{0}] skippedFeedSide=[{1}]",
                                chainPointsLog,
                                string.Join(",", skippedFeedSide));
                            string anchorRole = anchorIsRouteSource ? "source" : anchorIsRouteTarget ? "target" : "unknown";
                            _logger.Info("EngineeringRouteConnectorSetup.Build continuation anchor route={0} object={1} port={2} role={3} daliOut={4} daliIn={5} other={6} otherSelected={7} freeContinuationPort={8} chain=[{9}] chainReverse={10} chainAutoDirected={11} category={12} systemStyle={13}",
                                continuationRouteId,
                                continuationAnchorObjectId,
                                continuationAnchor.portIndex,
                                anchorRole,
                                anchorDaliOut,
                                anchorDaliIn,
                                continuationAnchor.otherObjectId,
                                anchorOtherSelected,
                                freeContinuationPort,
                                string.Join(",", chainObjectIds),
                                false,
                                true,
                                systemCategory,
                                systemStyleId);
                        }
                    }
                    // When the continuation route leads to an unselected object, more objects are
                    // loaded so the trunk cabinet can be resolved as the feed: the anchor, the far
                    // end and both route ends.
                    if (continuationOtherObjectId > 0 && !continuationOtherSelected && continuationRouteId > 0)
                    {
                        List<int> orientCabinetHints = new List<int> { continuationAnchorObjectId, continuationOtherObjectId };
                        IRouteParams orientRoute = modelObjects.GetById(continuationRouteId) as IRouteParams;
                        if (orientRoute != null)
                        {
                            if (orientRoute.SourceModelObjectId > 0)
                            {
                                orientCabinetHints.Add(orientRoute.SourceModelObjectId);
                            }
                            if (orientRoute.TargetModelObjectId > 0)
                            {
                                orientCabinetHints.Add(orientRoute.TargetModelObjectId);
                            }
                        }
                        // This second loader call adds to the same occupancy and link collections,
                        // but the first-free-port maps were built from the occupancy as loaded at
                        // that point.
                        TryLoadPortRouteDataForEngineeringRouteSetup(modelObjects, orientCabinetHints, occupiedPortIndexesByObject, connectedRoutePairs, routeLinksByObject, portRouteProcessedObjectIds, portRouteStats);
                        int orientedFeed = TryResolveTrunkCabinetObjectId(
                            modelObjects,
                            routeLinksByObject,
                            continuationRouteId,
                            continuationAnchorObjectId,
                            continuationOtherObjectId,
                            chainObjectIds,
                            PreloadEngineeringObjectForHop);
                        // The far end becomes the feed only when the resolver found nothing and
                        // that object is a cabinet.
                        if (orientedFeed > 0)
                        {
                            feedObjectId = orientedFeed;
                        }
                        else if (feedObjectId <= 0 && IsEngineeringCabinetObject(modelObjects, continuationOtherObjectId))
                        {
                            feedObjectId = continuationOtherObjectId;
                        }

                        // The chain is reordered again, now away from the feed cabinet, or from
                        // the far end when there is no feed. This replaces the order built from
                        // the route direction.
                        int skipCabinetId = feedObjectId > 0 ? feedObjectId : continuationOtherObjectId;
                        if (skipCabinetId > 0 && continuationAnchorObjectId > 0 && chainObjectIds.Count >= 2 && orderedChainPoints.Count >= 2)
                        {
                            (int objectId, double x, double y) anchorPoint = orderedChainPoints.FirstOrDefault(p => p.objectId == continuationAnchorObjectId);
                            // Reordering needs the anchor's own point and a resolved point for the
                            // cabinet; otherwise the earlier order stays.
                            if (anchorPoint.objectId > 0 && TryResolveFeedPoint(skipCabinetId, continuationOtherObjectId, out (double x, double y) awayPt))
                            {
                                chainObjectIds = Velveren.Common.EngineeringRouteConnectorSelection.OrderChainFromAnchorAlongRowAwayFromFeed(
                                    anchorPoint,
                                    orderedChainPoints,
                                    awayPt);
                                List<int> skippedAway = Velveren.Common.EngineeringRouteConnectorSelection.GetSkippedFeedSideChainIds(
                                    anchorPoint,
                                    orderedChainPoints,
                                    awayPt,
                                    chainObjectIds);
                                _logger.Debug("EngineeringRouteConnectorSetup.Build cabinet-reorder feed={0} away={1} chain=[{2}] skippedFeedSide=[{3}]",
                                    feedObjectId,
                                    skipCabinetId,
                                    string.Join(",", chainObjectIds),
                                    string.Join(",", skippedAway));
                            }
                        }
                    }
                    // Geometric fallback when nothing ordered the chain and at least three points
                    // exist. Points are sorted by their projection onto the main axis of their
                    // spread, taken from the covariance sums.
                    if (chainObjectIds.Count == 0 && orderedChainPoints.Count >= 3)
                    {
                        double cx = orderedChainPoints.Average(p => p.x);
                        double cy = orderedChainPoints.Average(p => p.y);
                        double sxx = 0;
                        double syy = 0;
                        double sxy = 0;
                        foreach ((int objectId, double x, double y) pt in orderedChainPoints)
                        {
                            double dx = pt.x - cx;
                            double dy = pt.y - cy;
                            sxx += dx * dx;
                            syy += dy * dy;
                            sxy += dx * dy;
                        }
                        // theta is the angle of the major axis: half of atan2(2*sxy, sxx - syy).
                        // Example: (0,0),(2,0),(4,0) give sxx 8, syy 0, sxy 0, so theta is 0 and
                        // the axis is (1,0). Vertical points (0,0),(0,2),(0,4) give atan2(0,-8) =
                        // pi, so theta is pi/2 and the axis is (0,1).
                        double theta = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
                        double vx = Math.Cos(theta);
                        double vy = Math.Sin(theta);
                        // The axis sign is flipped so its larger component is positive. The order
                        // then runs toward +x for mostly horizontal rows and toward +y for mostly
                        // vertical ones.
                        if (Math.Abs(vx) >= Math.Abs(vy) ? vx < 0 : vy < 0)
                        {
                            vx = -vx;
                            vy = -vy;
                        }
                        // Each point is projected onto the axis relative to the centroid. For the
                        // horizontal example the values are -2, 0 and 2, so the order follows x.
                        chainObjectIds = orderedChainPoints
                            .OrderBy(p => (p.x - cx) * vx + (p.y - cy) * vy)
                            .Select(p => p.objectId)
                            .ToList();
                    }
                }

                // The default pair comes from ported ids in selection order. Any later case may
                // overwrite it.
                if (assignDefaultPairFromSelection && portedSelected.Count > 0)
                {
                    List<int> orderedPortedIds = new List<int>(portedSelected.Count);
                    foreach (var ported in portedSelected)
                    {
                        orderedPortedIds.Add(ported.id);
                    }
                    (int sourceDefault, int targetDefault) = Velveren.Common.EngineeringRouteConnectorSelection.DefaultPairFromOrderedPortedIds(orderedPortedIds);
                    // Only the two object ids are set here; their ports are chosen later, or stay
                    // -1.
                    selectedSource = sourceDefault;
                    selectedTarget = targetDefault;
                }

                // One pass over the selected ported objects builds the object list, per-object
                // port lists and planner snapshots. The same pass fills the port counters and the
                // first-free-port maps.
                foreach ((int id, IModelObject obj, IEntityWithPorts ports) in portedSelected)
                {
                    // A blank name becomes "Объект" followed by the id.
                    objects.Add(new { id = id, name = string.IsNullOrWhiteSpace(obj.Name) ? "Объект " + id.ToString() : obj.Name, objectType = obj.ObjectType.ToString() });
                    bool universal = IsUniversalRoutePoint(obj);
                    List<object> objectPorts = new List<object>();
                    List<Velveren.Common.EngineeringRouteConnectorSelection.ChainPortSnapshot> chainPorts = new List<Velveren.Common.EngineeringRouteConnectorSelection.ChainPortSnapshot>();
                    for (int i = 0; i < ports.Count; i++)
                    {
                        IPort port = ports.GetByIndex(i);
                        if (port == null) continue;
                        // Occupancy comes only from the loader results. An object with no entry
                        // has all ports treated as free.
                        bool occupied = occupiedPortIndexesByObject.TryGetValue(id, out HashSet<int> occupiedPorts) && occupiedPorts.Contains(i);
                        selectedTotalPorts++;
                        if (occupied)
                        {
                            selectedOccupiedPorts++;
                        }
                        // Direction tests are case-insensitive substring checks on the enum name.
                        // One free port can count as both free-in and free-out.
                        string direction = port.FlowDirection.ToString();
                        if (!occupied)
                        {
                            if (direction.IndexOf("In", StringComparison.OrdinalIgnoreCase) >= 0
                                || direction.IndexOf("Bidirectional", StringComparison.OrdinalIgnoreCase) >= 0
                                || direction.IndexOf("Both", StringComparison.OrdinalIgnoreCase) >= 0
                                || direction.IndexOf("InletAndOutlet", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                selectedFreeIn++;
                            }
                        }
                        if (!occupied)
                        {
                            if (direction.IndexOf("Out", StringComparison.OrdinalIgnoreCase) >= 0
                                || direction.IndexOf("Bidirectional", StringComparison.OrdinalIgnoreCase) >= 0
                                || direction.IndexOf("Both", StringComparison.OrdinalIgnoreCase) >= 0
                                || direction.IndexOf("InletAndOutlet", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                selectedFreeOut++;
                            }
                        }
                        if (!occupied)
                        {
                            // The DALI counters include free ports of universal route points in
                            // the generic direction, plus free DALI ports of any object.
                            if ((universal && IsDirectionIn(port)) || IsDaliIncomingPort(port))
                            {
                                selectedDaliIn++;
                            }
                        }
                        if (!occupied)
                        {
                            if ((universal && IsDirectionOut(port)) || IsDaliOutgoingPort(port))
                            {
                                selectedDaliOut++;
                            }
                        }
                        // Only the first matching free port per object is recorded. Every later
                        // source and target port choice reads these maps, so an occupied port is
                        // never proposed through them.
                        if (!occupied && !firstIncomingPortIndexByObject.ContainsKey(id))
                        {
                            if (direction.IndexOf("In", StringComparison.OrdinalIgnoreCase) >= 0
                                || direction.IndexOf("Bidirectional", StringComparison.OrdinalIgnoreCase) >= 0
                                || direction.IndexOf("Both", StringComparison.OrdinalIgnoreCase) >= 0
                                || direction.IndexOf("InletAndOutlet", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                firstIncomingPortIndexByObject[id] = i;
                            }
                        }
                        if (!occupied && !firstOutgoingPortIndexByObject.ContainsKey(id))
                        {
                            if (direction.IndexOf("Out", StringComparison.OrdinalIgnoreCase) >= 0
                                || direction.IndexOf("Bidirectional", StringComparison.OrdinalIgnoreCase) >= 0
                                || direction.IndexOf("Both", StringComparison.OrdinalIgnoreCase) >= 0
                                || direction.IndexOf("InletAndOutlet", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                firstOutgoingPortIndexByObject[id] = i;
                            }
                        }
                        // These maps feed the DALI-first choices: DALI in for targets and chain
                        // heads, DALI out for cabinets and chain tails.
                        if (!occupied && !firstDaliIncomingPortIndexByObject.ContainsKey(id))
                        {
                            if ((universal && IsDirectionIn(port)) || IsDaliIncomingPort(port))
                            {
                                firstDaliIncomingPortIndexByObject[id] = i;
                            }
                        }
                        if (!occupied && !firstDaliOutgoingPortIndexByObject.ContainsKey(id))
                        {
                            if ((universal && IsDirectionOut(port)) || IsDaliOutgoingPort(port))
                            {
                                firstDaliOutgoingPortIndexByObject[id] = i;
                            }
                        }
                        // The available categories are read once and shared by the port entry and
                        // the planner snapshot.
                        int[] portAvailableSystems = Features.EngineeringRouteTwoPortHelper.ReadPortAvailableSystemCategories(port);
                        objectPorts.Add(new
                        {
                            index = i,
                            name = string.IsNullOrWhiteSpace(port.Name) ? "Порт " + i.ToString() : port.Name,
                            direction = port.FlowDirection.ToString(),
                            directionLabel = Features.EngineeringRouteTwoPortHelper.ToPortDirectionLabel(port.FlowDirection),
                            occupied = occupied,
                            occupiedLabel = occupied ? "занят" : string.Empty,
                            routeable = universal || Velveren.Common.EngineeringRouteConnectorSelection.IsControlLinePortName(port.Name ?? string.Empty),
                            systemCategoryIds = portAvailableSystems
                        });
                        // The snapshot mirrors the port entry for the planners: index, name,
                        // direction text, occupancy, universal flag and categories.
                        chainPorts.Add(new Velveren.Common.EngineeringRouteConnectorSelection.ChainPortSnapshot(
                            i,
                            port.Name ?? string.Empty,
                            port.FlowDirection.ToString(),
                            occupied,
                            universal,
                            portAvailableSystems));
                    }
                    chainPortSnapshotByObject[id] = chainPorts;
                    // Port lists are keyed by the string id, which the source and target lookups
                    // at the end rely on.
                    portsByObject[id.ToString()] = objectPorts;
                }

                // Selected routes are listed in selection order, and the first becomes the
                // selected route. A blank name becomes "Трасса" followed by the id.
                foreach ((int id, IModelObject obj, IRouteParams route) in routeSelected)
                {
                    routes.Add(new { id = id, name = string.IsNullOrWhiteSpace(obj.Name) ? "Трасса " + id.ToString() : obj.Name });
                    if (selectedRoute <= 0)
                    {
                        selectedRoute = id;
                    }
                    _logger.Info("EngineeringRouteConnectorSetup.Build route added id={0} name='{1}' source={2} sourcePort={3} target={4} targetPort={5}",
                        id, obj.Name ?? "", route.SourceModelObjectId, route.SourcePortIndex, route.TargetModelObjectId, route.TargetPortIndex);
                }

                // Seeded with the selected route ids. Each existing data-media route attached to a
                // selected ported object is then added at most once and never repeats a selected
                // route.
                HashSet<int> linkedRouteIds = new HashSet<int>(routeSelected.Select(r => r.id));
                foreach ((int id, IModelObject obj, IEntityWithPorts ports) in portedSelected)
                {
                    if (!routeLinksByObject.TryGetValue(id, out var links))
                    {
                        continue;
                    }

                    foreach (var link in links)
                    {
                        if (!IsDataMediaRouteSetup(link) || linkedRouteIds.Contains(link.routeId))
                        {
                            continue;
                        }

                        // A link is skipped when its route object cannot be found or is not a
                        // route.
                        IModelObject linkedObject = modelObjects.GetById(link.routeId);
                        if (linkedObject == null || !(linkedObject is IRouteParams))
                        {
                            continue;
                        }

                        linkedRouteIds.Add(link.routeId);
                        routes.Add(new { id = link.routeId, name = string.IsNullOrWhiteSpace(linkedObject.Name) ? "Трасса " + link.routeId.ToString() : linkedObject.Name });
                        // An attached route fills the selected route only when no route was
                        // selected directly.
                        if (selectedRoute <= 0)
                        {
                            selectedRoute = link.routeId;
                        }
                        _logger.Info("EngineeringRouteConnectorSetup.Build linked route added id={0} via object={1}", link.routeId, id);
                    }
                }

                // One object plus one route: the object becomes the source of a branch to that
                // route. A cabinet takes its first free DALI outgoing port, then any outgoing.
                // Other objects take DALI incoming first, and any incoming only for route points
                // or when the category is not data-media.
                if (portedSelected.Count == 1 && routeSelected.Count == 1)
                {
                    selectionCompletePair = true;
                    selectedSource = portedSelected[0].id;
                    selectedPairMode = "route";
                    selectedRoute = routeSelected[0].id;
                    // The route's system style wins when set; a route without one forces the
                    // data-media category. Example: a plain device with only a generic In port, on
                    // an unstyled route, keeps source port -1.
                    if (routeSelected[0].route.SystemStyleId > 0)
                    {
                        systemStyleId = routeSelected[0].route.SystemStyleId;
                        if (TryGetSystemStyleCategory(project, systemStyleId, out SystemCategory singleRouteCategory))
                        {
                            systemCategory = (int)singleRouteCategory;
                        }
                    }
                    else
                    {
                        systemCategory = dataMediaSystemCategory;
                    }
                    string singlePortKind = ClassifyEngineeringPreviewCategory(portedSelected[0].obj.ObjectType.ToString(), portedSelected[0].obj.Name);
                    if (singlePortKind == "cabinet")
                    {
                        if (firstDaliOutgoingPortIndexByObject.TryGetValue(selectedSource, out int outPort))
                        {
                            selectedSourcePort = outPort;
                        }
                        else if (firstOutgoingPortIndexByObject.TryGetValue(selectedSource, out int anyOutPort))
                        {
                            selectedSourcePort = anyOutPort;
                        }
                    }
                    else
                    {
                        if (firstDaliIncomingPortIndexByObject.TryGetValue(selectedSource, out int inPort))
                        {
                            selectedSourcePort = inPort;
                        }
                        else if ((singlePortKind == "route-point" || systemCategory != dataMediaSystemCategory) && firstIncomingPortIndexByObject.TryGetValue(selectedSource, out int anyInPort))
                        {
                            selectedSourcePort = anyInPort;
                        }
                    }
                }
                else if (routeSelected.Count == 1 && portedSelected.Count >= 2)
                {
                    (int id, IModelObject obj, IRouteParams route) routeSelection = routeSelected[0];
                    List<(int id, double x, double y)> orderedPoints = new List<(int, double, double)>();
                    foreach ((int id, IModelObject obj, IEntityWithPorts ports) p in portedSelected)
                    {
                        string pk = ClassifyEngineeringPreviewCategory(p.obj.ObjectType.ToString(), p.obj.Name);
                        if (pk == "cabinet")
                        {
                            continue;
                        }
                        if (!TryResolveChainPointForObject(p.id, p.obj, out (double x, double y) pt2))
                        {
                            continue;
                        }
                        orderedPoints.Add((p.id, pt2.x, pt2.y));
                    }
                    // The plan points are preloaded before the snapshots are taken and the planner
                    // runs.
                    PreloadEngineeringObjectsForHops(orderedPoints);

                    // Computed from the category as it stands before the route's own style can
                    // change it further below.
                    bool requireControlPortsForPlan = ResolveRequireControlLinePorts(systemCategory, null);
                    if (systemStyleId <= 0 && configuredSystemStyleId <= 0 && systemCategory == dataMediaSystemCategory)
                    {
                        systemCategory = dataMediaSystemCategory;
                    }
                    Dictionary<int, IReadOnlyList<Velveren.Common.EngineeringRouteConnectorSelection.ChainPortSnapshot>> routeChainPortSnapshots =
                        BuildChainPortSnapshotByObjectId();

                    // The splice reference starts at the route midpoint. If ChooseBestSplicePoint
                    // finds a better splice point nearby, that point is used. A route without
                    // segments leaves NaN, which triggers the centroid fallback.
                    List<Velveren.Common.EngineeringRouteConnectorSelection.RouteSegment2D> segs = BuildRouteSegments(routeSelection.route);
                    double refX = double.NaN;
                    double refY = double.NaN;
                    if (segs.Count > 0)
                    {
                        (double x, double y) mid = Velveren.Common.EngineeringRouteConnectorSelection.ComputeRouteMidpoint(segs);
                        refX = mid.x;
                        refY = mid.y;
                        Velveren.Common.EngineeringRouteConnectorSelection.SplicePointCandidate? splice = Velveren.Common.EngineeringRouteConnectorSelection.ChooseBestSplicePoint(refX, refY, segs, 20);
                        if (splice.HasValue)
                        {
                            refX = splice.Value.X;
                            refY = splice.Value.Y;
                        }
                    }
                    if (!double.IsFinite(refX) || !double.IsFinite(refY))
                    {
                        // Если трасса без сегментов — берём центроид сборок как fallback
                        // (не первый/последний, чтобы не сместить позицию к одному концу кольца).
                        IReadOnlyList<(double x, double y)> fallbackPts = orderedPoints.Select(p => (p.x, p.y)).ToList();
                        (double x, double y) cent = Velveren.Common.EngineeringRouteConnectorSelection.ComputePointsCentroid(fallbackPts);
                        refX = cent.x;
                        refY = cent.y;
                    }

                    // If planning fails, nothing here changes and the defaults from selection
                    // order remain.
                    if (Velveren.Common.EngineeringRouteConnectorSelection.TryPlanRouteBranchFromSelection(
                        routeSelection.id,
                        routeSelection.route.SourceModelObjectId,
                        routeSelection.route.TargetModelObjectId,
                        orderedPoints,
                        routeChainPortSnapshots,
                        requireControlPortsForPlan,
                        refX,
                        refY,
                        out Velveren.Common.EngineeringRouteConnectorSelection.RouteBranchFromSelectionPlan routePlan))
                    {
                        // A successful plan forces splice creation. The chain comes from the
                        // plan's branch ids, the head becomes the source, and the head gets its
                        // first free incoming port, DALI first.
                        selectedAlgorithm = "route-branch";
                        selectedPairMode = "route";
                        selectedRoute = routeSelection.id;
                        chainObjectIds = routePlan.BranchObjectIds.ToList();
                        selectedSource = routePlan.BranchHeadObjectId;
                        createSplice = true;

                        if (routeSelection.route.SystemStyleId > 0)
                        {
                            systemStyleId = routeSelection.route.SystemStyleId;
                            if (TryGetSystemStyleCategory(project, systemStyleId, out SystemCategory selCat))
                            {
                                systemCategory = (int)selCat;
                            }
                        }
                        else
                        {
                            systemCategory = dataMediaSystemCategory;
                        }

                        if (firstDaliIncomingPortIndexByObject.TryGetValue(selectedSource, out int bpInH))
                        {
                            selectedSourcePort = bpInH;
                        }
                        else if (firstIncomingPortIndexByObject.TryGetValue(selectedSource, out int bpInAnyH))
                        {
                            selectedSourcePort = bpInAnyH;
                        }

                        // Logged plan for the caller: route ends, branch head, branch chain and
                        // splice reference point as the planner returned them.
                        routeBranchPlanLog = new
                        {
                            existingRouteId = routePlan.RouteId,
                            existingSource = routePlan.RouteSourceObjectId,
                            existingTarget = routePlan.RouteTargetObjectId,
                            newHeadObjectId = routePlan.BranchHeadObjectId,
                            newChainObjectIds = routePlan.BranchObjectIds,
                            spliceReferenceX = routePlan.SpliceReferenceX,
                            spliceReferenceY = routePlan.SpliceReferenceY
                        };
                        _logger.Info(
                            "EngineeringRouteConnectorSetup.Build route-branch plan route={0} source={1} target={2} head={3} branch=[{4}] spliceRef=({5:F1},{6:F1})",
                            routePlan.RouteId,
                            routePlan.RouteSourceObjectId,
                            routePlan.RouteTargetObjectId,
                            routePlan.BranchHeadObjectId,
                            string.Join(",", routePlan.BranchObjectIds),
                            routePlan.SpliceReferenceX,
                            routePlan.SpliceReferenceY);
                    }
                }
                else
                {
                    // Cabinet to route: exactly one selected or attached route, and no selected
                    // non-cabinet object. With no ported objects, Any is false but the cabinet
                    // lookup gives id 0, so nothing is set.
                    if (linkedRouteIds.Count == 1 && !portedSelected.Any(p =>
                            ClassifyEngineeringPreviewCategory(p.obj.ObjectType.ToString(), p.obj.Name) != "cabinet"))
                    {
                        (int id, IModelObject obj, IEntityWithPorts ports) cabinetSelection = portedSelected
                            .FirstOrDefault(x => ClassifyEngineeringPreviewCategory(x.obj.ObjectType.ToString(), x.obj.Name) == "cabinet");
                        // The route is used only if it still resolves as a route; otherwise no
                        // pair is set.
                        IRouteParams linkedRoute = cabinetSelection.id > 0
                            ? modelObjects.GetById(linkedRouteIds.First()) as IRouteParams
                            : null;
                        if (linkedRoute != null)
                        {
                            selectedPairMode = "route";
                            selectedRoute = linkedRouteIds.First();
                            selectedSource = cabinetSelection.id;
                            selectionCompletePair = portedSelected.Count == 1 && routeSelected.Count == 1;

                            if (linkedRoute.SystemStyleId > 0)
                            {
                                systemStyleId = linkedRoute.SystemStyleId;
                                if (TryGetSystemStyleCategory(project, systemStyleId, out SystemCategory linkedRouteCategory))
                                {
                                    systemCategory = (int)linkedRouteCategory;
                                }
                            }
                            else
                            {
                                systemCategory = dataMediaSystemCategory;
                            }

                            // The cabinet feeds the route from its first free outgoing port, DALI
                            // first.
                            if (firstDaliOutgoingPortIndexByObject.TryGetValue(selectedSource, out int cabRouteDaliOut))
                            {
                                selectedSourcePort = cabRouteDaliOut;
                            }
                            else if (firstOutgoingPortIndexByObject.TryGetValue(selectedSource, out int cabRouteOut))
                            {
                                selectedSourcePort = cabRouteOut;
                            }
                            _logger.Info("EngineeringRouteConnectorSetup.Build cabinet→route source={0} sourcePort={1} targetRoute={2} oneClick={3} ported={4} routeSelected={5}",
                                selectedSource, selectedSourcePort, selectedRoute, selectionCompletePair, portedSelected.Count, routeSelected.Count);
                        }
                    }
                    else if (portedSelected.Count >= 2 && routeSelected.Count == 0)
                    {
                        foreach ((int id, IModelObject obj, IEntityWithPorts ports) ported in portedSelected)
                        {
                            if (ClassifyEngineeringPreviewCategory(ported.obj.ObjectType.ToString(), ported.obj.Name) == "cabinet" && feedObjectId <= 0)
                            {
                                feedObjectId = ported.id;
                            }
                        }
                        // If ordering gave fewer than two ids, the chain becomes the non-cabinet
                        // objects in selection order.
                        if (chainObjectIds.Count < 2)
                        {
                            chainObjectIds = portedSelected
                                .Where(x => ClassifyEngineeringPreviewCategory(x.obj.ObjectType.ToString(), x.obj.Name) != "cabinet")
                                .Select(x => x.id)
                                .ToList();
                        }

                        // A splice chain is considered only when AutoSpliceChain is on in
                        // configuration, and then only if ShouldUseSpliceChainForAuto accepts the
                        // chain and its snapshots.
                        bool autoSpliceChain = GetConfigValue<bool>("Parameters.Engineering.Routes.AutoSpliceChain", false);
                        bool requireControlPortsPreview = ResolveRequireControlLinePorts(systemCategory, null);
                        bool relaxPortDirectionPreview = ResolveRelaxPortDirection(null);
                        if (systemStyleId <= 0 && configuredSystemStyleId <= 0 && systemCategory == dataMediaSystemCategory)
                        {
                            systemCategory = dataMediaSystemCategory;
                        }
                        Dictionary<int, IReadOnlyList<Velveren.Common.EngineeringRouteConnectorSelection.ChainPortSnapshot>> chainPortSnapshotDict = BuildChainPortSnapshotByObjectId();

                        bool spliceChainSelected = autoSpliceChain && Velveren.Common.EngineeringRouteConnectorSelection.ShouldUseSpliceChainForAuto(
                            chainObjectIds,
                            chainPortSnapshotDict,
                            requireControlPortsPreview,
                            routeSelected.Count,
                            relaxPortDirectionPreview);
                        // Diagnostics only: logs the first hop a direct chain cannot serve. The
                        // decision is not changed here.
                        int failHop = 0;
                        int failSource = 0;
                        int failTarget = 0;
                        string failReason = null;
                        if (spliceChainSelected && Velveren.Common.EngineeringRouteConnectorSelection.TryGetDirectChainFailHop(
                                chainObjectIds,
                                chainPortSnapshotDict,
                                requireControlPortsPreview,
                                out failHop,
                                out failSource,
                                out failTarget,
                                out failReason,
                                relaxPortDirectionPreview))
                        {
                            _logger.Debug("EngineeringRouteConnectorSetup.Build splice-chain gate failHop={0} source={1} target={2} reason={3} chain=[{4}]",
                                failHop, failSource, failTarget, failReason, string.Join(",", chainObjectIds));
                        }
                        // Splice chain: the feed cabinet, if any, becomes the source with its
                        // first free outgoing port, DALI first. The target keeps its earlier
                        // value.
                        if (spliceChainSelected)
                        {
                            selectionSpliceChain = true;
                            selectedPairMode = "splice-chain";
                            if (feedObjectId > 0)
                            {
                                selectedSource = feedObjectId;
                                if (firstDaliOutgoingPortIndexByObject.TryGetValue(feedObjectId, out int cabDaliOut))
                                {
                                    selectedSourcePort = cabDaliOut;
                                }
                                else if (firstOutgoingPortIndexByObject.TryGetValue(feedObjectId, out int cabOut))
                                {
                                    selectedSourcePort = cabOut;
                                }
                            }
                        }
                        else if (autoSpliceChain)
                        {
                            selectedPairMode = "device";
                            selectionSingleRouteOnly = chainObjectIds.Count == 2;
                            if (chainObjectIds.Count == 2)
                            {
                                int headDevice = chainObjectIds[1];
                                int tailDevice = chainObjectIds[0];
                                selectedSource = headDevice;
                                selectedTarget = tailDevice;
                                if (firstDaliIncomingPortIndexByObject.TryGetValue(selectedSource, out int cpIn))
                                {
                                    selectedSourcePort = cpIn;
                                }
                                else if (!requireControlPortsPreview && firstIncomingPortIndexByObject.TryGetValue(selectedSource, out int cpInAny))
                                {
                                    selectedSourcePort = cpInAny;
                                }
                                if (firstDaliOutgoingPortIndexByObject.TryGetValue(selectedTarget, out int dp))
                                {
                                    selectedTargetPort = dp;
                                }
                                else if (!requireControlPortsPreview && firstOutgoingPortIndexByObject.TryGetValue(selectedTarget, out int daliOut))
                                {
                                    selectedTargetPort = daliOut;
                                }
                            }
                        }
                        else
                        {
                            selectionSingleRouteOnly = true;
                            selectedPairMode = "device";
                            if (systemStyleId <= 0 && configuredSystemStyleId <= 0)
                            {
                                systemCategory = dataMediaSystemCategory;
                            }
                            bool dev2RequireDali = ResolveRequireControlLinePorts(systemCategory, null);

                            (int id, IModelObject obj, IEntityWithPorts ports) cabinetPair = portedSelected
                                .FirstOrDefault(x => ClassifyEngineeringPreviewCategory(x.obj.ObjectType.ToString(), x.obj.Name) == "cabinet");
                            (int id, IModelObject obj, IEntityWithPorts ports) devicePair = cabinetPair.id > 0
                                ? portedSelected.FirstOrDefault(x => x.id != cabinetPair.id)
                                : default((int id, IModelObject obj, IEntityWithPorts ports));

                            // Pairs the first selected cabinet with the first other selected
                            // object. The cabinet's outgoing port feeds the device's incoming
                            // port, DALI first. The cabinet becomes the feed, and any route taken
                            // from attached links is cleared.
                            if (cabinetPair.id > 0 && devicePair.id > 0)
                            {
                                selectedSource = cabinetPair.id;
                                selectedTarget = devicePair.id;
                                feedObjectId = cabinetPair.id;
                                if (firstDaliOutgoingPortIndexByObject.TryGetValue(selectedSource, out int cabDaliOut))
                                {
                                    selectedSourcePort = cabDaliOut;
                                }
                                else if (firstOutgoingPortIndexByObject.TryGetValue(selectedSource, out int cabOut))
                                {
                                    selectedSourcePort = cabOut;
                                }

                                if (firstDaliIncomingPortIndexByObject.TryGetValue(selectedTarget, out int devIn))
                                {
                                    selectedTargetPort = devIn;
                                }
                                else if (firstIncomingPortIndexByObject.TryGetValue(selectedTarget, out int devInAny))
                                {
                                    selectedTargetPort = devInAny;
                                }

                                selectedRoute = 0;
                                _logger.Info("EngineeringRouteConnectorSetup.Build cabinet→device source={0} sourcePort={1} target={2} targetPort={3}",
                                    selectedSource, selectedSourcePort, selectedTarget, selectedTargetPort);
                            }
                            else
                            {
                                // Ветка chain-or-device: два не-кабинетных устройства без явной трассы (single-click).
                                // DALI first: in control/CDD режиме контрольный контакт прибора обычно только входной,
                                // поэтому «порт In» не всегда есть, а свободный DALI In найдётся на каждом диммере.
                                int srcObj = chainObjectIds.Count >= 2 ? chainObjectIds[1] : portedSelected[0].id;
                                int tgtObj = chainObjectIds.Count >= 2 ? chainObjectIds[0] : portedSelected[1].id;
                                selectedSource = srcObj;
                                selectedTarget = tgtObj;
                                // Same chain[1] to chain[0] convention as above. With fewer than
                                // two chain ids, the first two selected objects are used in
                                // selection order.
                                if (firstDaliIncomingPortIndexByObject.TryGetValue(selectedSource, out int devIn))
                                {
                                    selectedSourcePort = devIn;
                                }
                                else if (!dev2RequireDali && firstIncomingPortIndexByObject.TryGetValue(selectedSource, out int devInAny))
                                {
                                    selectedSourcePort = devInAny;
                                }
                                if (firstDaliOutgoingPortIndexByObject.TryGetValue(selectedTarget, out int devOut))
                                {
                                    selectedTargetPort = devOut;
                                }
                                else if (!dev2RequireDali && firstOutgoingPortIndexByObject.TryGetValue(selectedTarget, out int devOutAny))
                                {
                                    selectedTargetPort = devOutAny;
                                }
                                // For exactly two objects and no chain, the chain is written as
                                // [target, source], so chain[1] stays the source.
                                if (portedSelected.Count == 2 && chainObjectIds.Count < 2 && selectedSource > 0 && selectedTarget > 0 && selectedSource != selectedTarget)
                                {
                                    chainObjectIds = new List<int> { selectedTarget, selectedSource };
                                }
                            }
                        }

                        // With two or more chain ids, a terminal object becomes the target. The
                        // chain tail is used when the continuation route leads to an unselected
                        // object. Otherwise it is the last element that is neither the feed nor a
                        // selected cabinet, or the tail when every element is excluded.
                        if (chainObjectIds.Count >= 2)
                        {
                            bool requireControlPortsChainSetup = ResolveRequireControlLinePorts(systemCategory, null);
                            if (continuationOtherObjectId > 0 && !continuationOtherSelected && !chainObjectIds.Contains(continuationOtherObjectId))
                            {
                                // An unselected far end outside the chain becomes the feed if it
                                // is a cabinet and no feed exists yet.
                                if (feedObjectId <= 0 && IsEngineeringCabinetObject(modelObjects, continuationOtherObjectId))
                                {
                                    feedObjectId = continuationOtherObjectId;
                                }

                                continuationEndObjectId = chainObjectIds[chainObjectIds.Count - 1];
                                continuationEndMode = "chain-end";
                            }
                            else if (continuationOtherObjectId > 0 && !continuationOtherSelected)
                            {
                                continuationEndObjectId = chainObjectIds[chainObjectIds.Count - 1];
                                continuationEndMode = "chain-end";
                            }
                            else
                            {
                                // Scans from the tail. The cabinet test applies only to members
                                // found in the ported selection; unknown ids count as non-cabinet.
                                for (int i = chainObjectIds.Count - 1; i >= 0; i--)
                                {
                                    int oid = chainObjectIds[i];
                                    if (oid == feedObjectId)
                                    {
                                        continue;
                                    }
                                    (int id, IModelObject obj, IEntityWithPorts ports) hop = portedSelected.FirstOrDefault(x => x.id == oid);
                                    if (hop.obj != null)
                                    {
                                        if (ClassifyEngineeringPreviewCategory(hop.obj.ObjectType.ToString(), hop.obj.Name) == "cabinet")
                                        {
                                            continue;
                                        }
                                    }
                                    continuationEndObjectId = oid;
                                    continuationEndMode = "chain-end";
                                    break;
                                }
                                if (continuationEndObjectId <= 0)
                                {
                                    continuationEndObjectId = chainObjectIds[chainObjectIds.Count - 1];
                                    continuationEndMode = "chain-end";
                                }
                            }

                            // The terminal becomes the target and the setup is limited to one
                            // route. Its port is the first free DALI incoming port. Failing that,
                            // a DALI incoming port is looked up straight from the model when
                            // control-line ports are required; otherwise any free incoming port is
                            // used.
                            if (continuationEndObjectId > 0)
                            {
                                PreloadEngineeringObjectForHop(continuationEndObjectId);
                                selectedTarget = continuationEndObjectId;
                                selectionSingleRouteOnly = true;

                                if (firstDaliIncomingPortIndexByObject.TryGetValue(continuationEndObjectId, out int endPort))
                                {
                                    selectedTargetPort = endPort;
                                }
                                else if (requireControlPortsChainSetup)
                                {
                                    try
                                    {
                                        // The direct scan reads ports from the model and does not
                                        // check occupancy. It exists for ids that have no entry in
                                        // the first-free-port maps.
                                        IEntityWithPorts endPorts = model?.GetObjects()?.GetById(continuationEndObjectId) as IEntityWithPorts;
                                        if (endPorts != null)
                                        {
                                            for (int i = 0; i < endPorts.Count; i++)
                                            {
                                                if (IsDaliIncomingPort(endPorts.GetByIndex(i)))
                                                {
                                                    selectedTargetPort = i;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                else if (firstIncomingPortIndexByObject.TryGetValue(continuationEndObjectId, out int endPortAny))
                                {
                                    selectedTargetPort = endPortAny;
                                }

                                // The chain head becomes the source when it differs from the
                                // terminal. A cabinet head takes an outgoing port, DALI first.
                                // Another object takes a free DALI outgoing port, then a model
                                // scan when control ports are required, otherwise any free
                                // outgoing port.
                                int sourceRouterId = chainObjectIds.Count > 0 ? chainObjectIds[0]
                                    : (continuationAnchorObjectId > 0 ? continuationAnchorObjectId
                                        : (feedObjectId > 0 && chainObjectIds.Contains(feedObjectId) ? feedObjectId : 0));
                                if (sourceRouterId > 0 && sourceRouterId != continuationEndObjectId)
                                {
                                    selectedSource = sourceRouterId;
                                    PreloadEngineeringObjectForHop(sourceRouterId);
                                    // The head may be outside the selection, so its kind is
                                    // classified from a fresh model lookup rather than the ported
                                    // list.
                                    IModelObject sourceRouterObj = model?.GetObjects()?.GetById(sourceRouterId);
                                    string sourceKind = ClassifyEngineeringPreviewCategory(
                                        sourceRouterObj?.ObjectType.ToString() ?? string.Empty,
                                        sourceRouterObj?.Name ?? string.Empty);
                                    if (sourceKind == "cabinet")
                                    {
                                        if (firstDaliOutgoingPortIndexByObject.TryGetValue(sourceRouterId, out int cabinetSrcOut))
                                        {
                                            selectedSourcePort = cabinetSrcOut;
                                        }
                                        else if (firstOutgoingPortIndexByObject.TryGetValue(sourceRouterId, out int cabinetSrcOutAny))
                                        {
                                            selectedSourcePort = cabinetSrcOutAny;
                                        }
                                    }
                                    else if (firstDaliOutgoingPortIndexByObject.TryGetValue(sourceRouterId, out int srcOut))
                                    {
                                        selectedSourcePort = srcOut;
                                    }
                                    else if (requireControlPortsChainSetup)
                                    {
                                        try
                                        {
                                            IEntityWithPorts srcPorts = model?.GetObjects()?.GetById(sourceRouterId) as IEntityWithPorts;
                                            if (srcPorts != null)
                                            {
                                                for (int i = 0; i < srcPorts.Count; i++)
                                                {
                                                    if (IsDaliOutgoingPort(srcPorts.GetByIndex(i)))
                                                    {
                                                        selectedSourcePort = i;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    else if (firstOutgoingPortIndexByObject.TryGetValue(sourceRouterId, out int srcOutAny))
                                    {
                                        selectedSourcePort = srcOutAny;
                                    }
                                }

                                _logger.Info("EngineeringRouteConnectorSetup.Build terminal object={0} source={1} chain=[{2}] targetPort={3}",
                                    continuationEndObjectId, continuationEndMode, string.Join(",", chainObjectIds), selectedTargetPort);
                            }
                        }
                    }
                }

                // Once a chain exists, port data is loaded for its members and the continuation
                // far end. Snapshots of selected chain members are then rebuilt so planners see
                // occupancy from the later loads.
                if (chainObjectIds.Count > 0)
                {
                    List<int> chainLoadIds = new List<int>(chainObjectIds);
                    if (continuationOtherObjectId > 0 && !chainLoadIds.Contains(continuationOtherObjectId))
                    {
                        chainLoadIds.Add(continuationOtherObjectId);
                    }
                    TryLoadPortRouteDataForEngineeringRouteSetup(modelObjects, chainLoadIds, occupiedPortIndexesByObject, connectedRoutePairs, routeLinksByObject, portRouteProcessedObjectIds, portRouteStats);

                    foreach (int chainId in chainObjectIds.ToList())
                    {
                        // Only chain members that are selected ported objects are refreshed. A
                        // failure for one member leaves its earlier snapshot.
                        if (chainId <= 0 || !portedSelected.Any(x => x.id == chainId))
                        {
                            continue;
                        }

                        try
                        {
                            IModelObject chainObject = modelObjects.GetById(chainId);
                            IEntityWithPorts chainObjectPorts = chainObject as IEntityWithPorts;
                            if (chainObjectPorts == null)
                            {
                                continue;
                            }
                            bool universal = IsUniversalRoutePoint(chainObject);
                            List<Velveren.Common.EngineeringRouteConnectorSelection.ChainPortSnapshot> refreshedPorts = new List<Velveren.Common.EngineeringRouteConnectorSelection.ChainPortSnapshot>();
                            for (int i = 0; i < chainObjectPorts.Count; i++)
                            {
                                IPort port = chainObjectPorts.GetByIndex(i);
                                if (port == null)
                                {
                                    continue;
                                }
                                // Occupancy here reflects every loader call so far, while the
                                // first-free-port maps still reflect the first call.
                                bool occupied = occupiedPortIndexesByObject.TryGetValue(chainId, out HashSet<int> occupiedPorts) && occupiedPorts.Contains(i);
                                refreshedPorts.Add(new Velveren.Common.EngineeringRouteConnectorSelection.ChainPortSnapshot(
                                    i,
                                    port.Name ?? string.Empty,
                                    port.FlowDirection.ToString(),
                                    occupied,
                                    universal,
                                    Features.EngineeringRouteTwoPortHelper.ReadPortAvailableSystemCategories(port)));
                            }
                            chainPortSnapshotByObject[chainId] = refreshedPorts;
                        }
                        catch
                        {
                        }
                    }

                    // With a continuation anchor, OptimizeChainOrderForDirectPorts rebuilds the
                    // order. It uses fresh points, the feed reference and the refreshed snapshots,
                    // and runs only if the anchor has a resolved point.
                    if (continuationAnchorObjectId > 0 && chainObjectIds.Count >= 2)
                    {
                        List<(int objectId, double x, double y)> optimizePoints = new List<(int, double, double)>();
                        foreach (var p in portedSelected)
                        {
                            try
                            {
                                if (ClassifyEngineeringPreviewCategory(p.obj.ObjectType.ToString(), p.obj.Name) == "cabinet")
                                {
                                    continue;
                                }
                                if (!TryResolveChainPointForObject(p.id, p.obj, out (double x, double y) optimizePt))
                                {
                                    continue;
                                }
                                optimizePoints.Add((p.id, optimizePt.x, optimizePt.y));
                            }
                            catch
                            {
                            }
                        }
                        PreloadEngineeringObjectsForHops(optimizePoints);

                        (int objectId, double x, double y) anchorChainPoint = optimizePoints.FirstOrDefault(p => p.objectId == continuationAnchorObjectId);
                        // When no feed point resolves, a null reference goes to the optimizer.
                        if (anchorChainPoint.objectId > 0 && chainPortSnapshotByObject.Count > 0)
                        {
                            (double x, double y)? feedReference = null;
                            if (TryResolveFeedPoint(feedObjectId, continuationOtherObjectId, out (double x, double y) feedReferencePt))
                            {
                                feedReference = feedReferencePt;
                            }
                            Dictionary<int, IReadOnlyList<Velveren.Common.EngineeringRouteConnectorSelection.ChainPortSnapshot>> optimizeSnapshots = BuildChainPortSnapshotByObjectId();
                            bool requireControlPortsOptimize = ResolveRequireControlLinePorts(systemCategory, null);
                            chainObjectIds = Velveren.Common.EngineeringRouteConnectorSelection.OptimizeChainOrderForDirectPorts(
                                anchorChainPoint,
                                optimizePoints,
                                feedReference,
                                optimizeSnapshots,
                                requireControlPortsOptimize,
                                ResolveRelaxPortDirection(null));
                        }
                    }

                    // Checks whether direct port planning works for the current chain and logs the
                    // failing hop if it does not. Selection values do not change here.
                    if (chainObjectIds.Count >= 2 && chainPortSnapshotByObject.Count > 0)
                    {
                        bool requireControlPortsDirect = ResolveRequireControlLinePorts(systemCategory, null);
                        bool relaxPortDirectionDirect = ResolveRelaxPortDirection(null);
                        Dictionary<int, IReadOnlyList<Velveren.Common.EngineeringRouteConnectorSelection.ChainPortSnapshot>> directSnapshots = BuildChainPortSnapshotByObjectId();
                        if (!Velveren.Common.EngineeringRouteConnectorSelection.TryPlanDirectChainPorts(
                                chainObjectIds,
                                directSnapshots,
                                requireControlPortsDirect,
                                out List<(int, int)> directPortPlan,
                                relaxPortDirectionDirect,
                                0)
                            && Velveren.Common.EngineeringRouteConnectorSelection.TryGetDirectChainFailHop(
                                chainObjectIds,
                                directSnapshots,
                                requireControlPortsDirect,
                                out int pendingHop,
                                out int pendingSource,
                                out int pendingTarget,
                                out string pendingReason,
                                relaxPortDirectionDirect))
                        {
                            _logger.Info("EngineeringRouteConnectorSetup.Build chain direct plan pending hop={0} source={1} target={2} reason={3} chain=[{4}] anchor={5}",
                                pendingHop, pendingSource, pendingTarget, pendingReason, string.Join(",", chainObjectIds), continuationAnchorObjectId);
                        }
                    }
                }

                // For chains of three or more, data-media links from chain members to objects
                // outside the current selection are collected.
                // TryResolveBranchFromOccupiedJunction may then replace the pair with a branch
                // from an occupied junction.
                if (chainObjectIds.Count >= 3 && chainPortSnapshotByObject.Count > 0)
                {
                    // The selection is read again from the application here, instead of reusing
                    // the earlier list.
                    HashSet<int> currentSelectionIds = new HashSet<int>(RenteVo.Generator.Infrastructure.SelectionHelper.GetSelectedObjectIds(_rengaApp) ?? new List<int>());
                    Dictionary<int, List<Velveren.Common.EngineeringRouteConnectorSelection.ExternalDaliRouteLink>> externalLinksByObject =
                        new Dictionary<int, List<Velveren.Common.EngineeringRouteConnectorSelection.ExternalDaliRouteLink>>();
                    foreach (int chainObjectId in chainObjectIds)
                    {
                        if (!routeLinksByObject.TryGetValue(chainObjectId, out var chainLinks))
                        {
                            continue;
                        }

                        foreach (var chainLink in chainLinks)
                        {
                            // Links to selected objects, and links that are not data-media routes,
                            // are not external and are skipped.
                            if (currentSelectionIds.Contains(chainLink.otherObjectId) || !IsDataMediaRouteSetup(chainLink))
                            {
                                continue;
                            }

                            IModelObject chainObject = modelObjects.GetById(chainObjectId);
                            IEntityWithPorts chainObjectPorts = chainObject as IEntityWithPorts;
                            if (chainObjectPorts == null || chainLink.portIndex < 0 || chainLink.portIndex >= chainObjectPorts.Count)
                            {
                                continue;
                            }

                            IPort port = chainObjectPorts.GetByIndex(chainLink.portIndex);
                            bool universal = IsUniversalRoutePoint(chainObject);
                            // Same direction rule as for continuation candidates: generic checks
                            // for universal route points, DALI checks otherwise.
                            bool inDirection = universal ? IsDirectionIn(port) : IsDaliIncomingPort(port);
                            bool outDirection = universal ? IsDirectionOut(port) : IsDaliOutgoingPort(port);
                            if (port == null || (!inDirection && !outDirection))
                            {
                                continue;
                            }

                            // The far port index comes from the route. When the chain object is
                            // the route source, the far end is the target port, and the other way
                            // round. It stays -1 if the route cannot be read.
                            int otherPortIndex = -1;
                            IRouteParams linkRoute = modelObjects.GetById(chainLink.routeId) as IRouteParams;
                            if (linkRoute != null)
                            {
                                otherPortIndex = chainLink.isSource ? linkRoute.TargetPortIndex : linkRoute.SourcePortIndex;
                            }
                            if (!externalLinksByObject.TryGetValue(chainObjectId, out var externalLinks))
                            {
                                externalLinks = new List<Velveren.Common.EngineeringRouteConnectorSelection.ExternalDaliRouteLink>();
                                externalLinksByObject[chainObjectId] = externalLinks;
                            }
                            externalLinks.Add(new Velveren.Common.EngineeringRouteConnectorSelection.ExternalDaliRouteLink(
                                chainLink.routeId,
                                chainLink.portIndex,
                                chainLink.otherObjectId,
                                otherPortIndex,
                                chainLink.isSource));
                        }
                    }

                    Dictionary<int, IReadOnlyList<Velveren.Common.EngineeringRouteConnectorSelection.ChainPortSnapshot>> junctionSnapshots = BuildChainPortSnapshotByObjectId();
                    bool requireControlPortsJunction = ResolveRequireControlLinePorts(systemCategory, null);
                    if (Velveren.Common.EngineeringRouteConnectorSelection.TryResolveBranchFromOccupiedJunction(
                        chainObjectIds,
                        junctionSnapshots,
                        externalLinksByObject.ToDictionary(
                            kv => kv.Key,
                            kv => (IReadOnlyList<Velveren.Common.EngineeringRouteConnectorSelection.ExternalDaliRouteLink>)kv.Value),
                        requireControlPortsJunction,
                        out Velveren.Common.EngineeringRouteConnectorSelection.BranchFromOccupiedJunctionPlan junctionPlan))
                    {
                        selectedAlgorithm = "branch-junction";
                        selectedPairMode = "splice-chain";
                        selectionSpliceChain = true;
                        selectionSingleRouteOnly = true;
                        // A junction plan overrides earlier choices. The last branch object
                        // becomes the source with an outgoing port, DALI first, and the junction
                        // becomes the target at the plan's port.
                        selectedSource = junctionPlan.BranchObjectIds[junctionPlan.BranchObjectIds.Count - 1];
                        selectedTarget = junctionPlan.JunctionObjectId;
                        selectedTargetPort = junctionPlan.JunctionPortIndex;
                        if (firstDaliOutgoingPortIndexByObject.TryGetValue(selectedSource, out int branchDaliOut))
                        {
                            selectedSourcePort = branchDaliOut;
                        }
                        else if (firstOutgoingPortIndexByObject.TryGetValue(selectedSource, out int branchOut))
                        {
                            selectedSourcePort = branchOut;
                        }

                        branchPlanLog = new
                        {
                            junctionObjectId = junctionPlan.JunctionObjectId,
                            upstreamObjectId = junctionPlan.UpstreamObjectId,
                            junctionPortIndex = junctionPlan.JunctionInPortIndex,
                            junctionInPortIndex = junctionPlan.JunctionInPortIndex,
                            junctionOutPortIndex = junctionPlan.JunctionOutPortIndex,
                            upstreamPortIndex = junctionPlan.UpstreamPortIndex,
                            downstreamObjectId = junctionPlan.DownstreamObjectId,
                            downstreamPortIndex = junctionPlan.DownstreamPortIndex,
                            routeIdsToReplace = junctionPlan.RouteIdsToReplace,
                            branchObjectIds = junctionPlan.BranchObjectIds
                        };
                        _logger.Info("EngineeringRouteConnectorSetup.Build branch-junction plan junction={0} upstream={1} inPort={2} outPort={3} downstream={4}:{5} branch=[{6}] routes=[{7}]",
                            junctionPlan.JunctionObjectId,
                            junctionPlan.UpstreamObjectId,
                            junctionPlan.JunctionInPortIndex,
                            junctionPlan.JunctionOutPortIndex,
                            junctionPlan.DownstreamObjectId,
                            junctionPlan.DownstreamPortIndex,
                            string.Join(",", junctionPlan.BranchObjectIds),
                            string.Join(",", junctionPlan.RouteIdsToReplace));
                    }
                }

                // The source and target port lists are those of the chosen objects. They stay
                // empty when the chosen object is not a selected ported object.
                if (selectedSource > 0 && portsByObject.TryGetValue(selectedSource.ToString(), out List<object> selectedSourceObjects))
                {
                    sources = selectedSourceObjects;
                    IModelObject selectedSourceObject = model?.GetObjects()?.GetById(selectedSource);
                    string sourceKind = ClassifyEngineeringPreviewCategory(
                        selectedSourceObject?.ObjectType.ToString() ?? string.Empty,
                        selectedSourceObject?.Name ?? string.Empty);
                    // A non-cabinet source with no port gets any free incoming port, but only
                    // outside the data-media category.
                    if (selectedSourcePort < 0 && sourceKind != "cabinet" && systemCategory != dataMediaSystemCategory)
                    {
                        if (firstIncomingPortIndexByObject.TryGetValue(selectedSource, out int anyIn))
                        {
                            selectedSourcePort = anyIn;
                        }
                    }
                }

                // A target with no port likewise gets any free outgoing port outside the
                // data-media category.
                if (selectedTarget > 0 && portsByObject.TryGetValue(selectedTarget.ToString(), out List<object> selectedTargetObjects))
                {
                    targets = selectedTargetObjects;
                    if (selectedTargetPort < 0 && systemCategory != dataMediaSystemCategory)
                    {
                        if (firstOutgoingPortIndexByObject.TryGetValue(selectedTarget, out int anyOut))
                        {
                            selectedTargetPort = anyOut;
                        }
                    }
                }

                // Without default pairing, the source survives only when a case above set it. The
                // target is not cleared here.
                if (!assignDefaultPairFromSelection
                    && !selectionCompletePair
                    && !selectionSingleRouteOnly
                    && continuationAnchorObjectId <= 0
                    && feedObjectId <= 0
                    && !string.Equals(selectedAlgorithm, "route-branch", StringComparison.OrdinalIgnoreCase))
                {
                    selectedSource = 0;
                    selectedSourcePort = -1;
                }

                _logger.Info("EngineeringRouteConnectorSetup.Build result objects={0} routes={1} totalPorts={2} occupiedPorts={3} freeIn={4} freeOut={5} daliIn={6} daliOut={7} spliceStyles={8} source={9} sourcePort={10} target={11} targetPort={12} targetMode={13} targetRoute={14} spliceStyle={15} oneClick={16} chainMode={17} autoSplice={18}",
                    objects.Count,
                    routes.Count,
                    selectedTotalPorts,
                    selectedOccupiedPorts,
                    selectedFreeIn,
                    selectedFreeOut,
                    selectedDaliIn,
                    selectedDaliOut,
                    spliceStyles.Count,
                    selectedSource,
                    selectedSourcePort,
                    selectedTarget,
                    selectedTargetPort,
                    selectedPairMode,
                    selectedRoute,
                    spliceStyleId,
                    selectionCompletePair,
                    selectedAlgorithm,
                    selectionSpliceChain);

                // Final orientation for a continuation. The anchor moves to the front of the
                // chain. The tail may be turned away from the feed point, and the chain may be
                // reversed based on the anchor's port direction and whether the far end is
                // selected.
                if (continuationAnchorObjectId > 0 && chainObjectIds.Count >= 2)
                {
                    chainObjectIds = Velveren.Common.EngineeringRouteConnectorSelection.PinAnchorFirst(
                        chainObjectIds,
                        continuationAnchorObjectId);
                    // Tail orientation needs loaded points for the anchor and the feed. Chain
                    // members without a loaded point are left out of the map passed to the
                    // orienter.
                    if (continuationRouteId <= 0 && TryResolveLoadedChainPoint(continuationAnchorObjectId, null, out (double x, double y) anchorForOrient)
                        && TryResolveFeedPoint(feedObjectId, continuationOtherObjectId, out (double x, double y) feedForOrient))
                    {
                        Dictionary<int, (double x, double y)> chainPointByObject = new Dictionary<int, (double x, double y)>();
                        foreach (int chainId in chainObjectIds)
                        {
                            if (TryResolveLoadedChainPoint(chainId, null, out (double x, double y) chainPt))
                            {
                                chainPointByObject[chainId] = chainPt;
                            }
                        }
                        Velveren.Common.EngineeringRouteConnectorSelection.OrientChainTailAwayFromPoint(
                            chainObjectIds,
                            anchorForOrient,
                            feedForOrient,
                            chainPointByObject);
                    }
                    if (continuationOtherObjectId > 0)
                    {
                        Velveren.Common.EngineeringRouteConnectorSelection.MaybeReverseChainForRouteTerminalContinuation(
                            chainObjectIds,
                            continuationAnchorObjectId,
                            anchorDaliIn,
                            anchorDaliOut,
                            continuationOtherSelected);
                    }
                    // Reordering can change the tail. In chain-end mode the target moves to the
                    // new last element and gets its first free incoming port, DALI first.
                    if (continuationRouteId > 0 && string.Equals(continuationEndMode, "chain-end", StringComparison.Ordinal) && chainObjectIds.Count >= 2)
                    {
                        int lastChainId = chainObjectIds[chainObjectIds.Count - 1];
                        if (lastChainId > 0)
                        {
                            continuationEndObjectId = lastChainId;
                            selectedTarget = lastChainId;
                            if (firstDaliIncomingPortIndexByObject.TryGetValue(lastChainId, out int lastIn))
                            {
                                selectedTargetPort = lastIn;
                            }
                            else if (firstIncomingPortIndexByObject.TryGetValue(lastChainId, out int lastAny))
                            {
                                selectedTargetPort = lastAny;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged. The partial state continues to the filtering and
                // adjustment below.
                _logger.Warn(ex, "BuildEngineeringRouteConnectorSetup failed");
            }

            // Runs even after a failure above, with a fresh object collection (null if
            // unavailable) and the current feed id.
            chainObjectIds = FilterRouteChainObjectIds(chainObjectIds, _rengaApp?.Project?.Model?.GetObjects(), feedObjectId);
            if (continuationRouteId > 0)
            {
                chainReverse = false;
            }

            // TryApplyContinuationRouteSystemCategory may change the category and system style.
            // When it reports a warning, a named DALI system style is picked if none is set. The
            // line style is switched to a DALI-looking one unless it already looks so.
            string categorySetupWarning = null;
            IProject projectForSetupCategory = _rengaApp?.Project;
            IModelObjectCollection modelObjectsForSetupCategory = projectForSetupCategory?.Model?.GetObjects();
            if (projectForSetupCategory != null && modelObjectsForSetupCategory != null)
            {
                TryApplyContinuationRouteSystemCategory(
                    projectForSetupCategory,
                    modelObjectsForSetupCategory,
                    continuationRouteId,
                    anchorDaliIn,
                    anchorDaliOut,
                    chainObjectIds,
                    ref systemCategory,
                    ref systemStyleId,
                    out categorySetupWarning);
                if (!string.IsNullOrEmpty(categorySetupWarning))
                {
                    int dataMediaSetupCategory = dataMediaSystemCategory;
                    if (systemStyleId <= 0)
                    {
                        int snapped = TryPickNamedDaliStyleId(systemStyles, dataMediaSetupCategory, true);
                        if (snapped > 0)
                        {
                            systemStyleId = snapped;
                        }
                    }

                    if (!StyleListEntryLooksDali(electricalLineStyles, lineStyleId))
                    {
                        int snappedLine = TryPickNamedDaliStyleId(electricalLineStyles, 0, false);
                        if (snappedLine > 0)
                        {
                            lineStyleId = snappedLine;
                        }
                    }

                    _logger.Info("EngineeringRouteConnectorSetup.Build category auto-adjusted warning category={0} systemStyle={1} lineStyle={2}",
                        systemCategory,
                        systemStyleId,
                        lineStyleId);
                }

                // Only defined enum values are cast. The line style is then matched to the
                // category's connection group.
                if (Enum.IsDefined(typeof(SystemCategory), systemCategory))
                {
                    lineStyleId = EnsureLineStyleMatchesConnectionGroup(electricalLineStyles, lineStyleId, (SystemCategory)systemCategory);
                }
            }

            _logger.Debug("EngineeringRouteConnectorSetup.Build chain-directed feed={0} continuationRoute={1} anchor={2} chain=[{3}] targetMode={4} chainMode={5} chainReverse={6} autoSplice={7}",
                feedObjectId,
                continuationRouteId,
                continuationAnchorObjectId,
                string.Join(",", chainObjectIds),
                selectedPairMode,
                selectedAlgorithm,
                chainReverse,
                selectionSpliceChain);

            // Final flags start from configuration. ApplyPortCategoryDefaults receives the values
            // ApplyDaliSelectionDefaults left, and PreferSetupPortsMatchingCategory runs last on
            // the final category and flags.
            bool finalRequireControlLinePorts = GetConfigValue<bool>("Parameters.Engineering.Routes.RequireControlLinePorts", true);
            bool finalRelaxPortDirection = GetConfigValue<bool>("Parameters.Engineering.Routes.RelaxPortDirection", false);

            // These calls run even when the project is unavailable, and then receive a null
            // project.
            ApplyDaliSelectionDefaults(
                projectForSetupCategory,
                systemStyles,
                electricalLineStyles,
                selectedDaliIn,
                selectedDaliOut,
                ref systemCategory,
                ref systemStyleId,
                ref lineStyleId,
                ref finalRequireControlLinePorts,
                ref finalRelaxPortDirection,
                ref categorySetupWarning,
                out bool dataMediaSelectionApplied);

            ApplyPortCategoryDefaults(
                projectForSetupCategory,
                systemStyles,
                electricalLineStyles,
                selectedDaliIn,
                selectedDaliOut,
                chainPortSnapshotByObject,
                ref systemCategory,
                ref systemStyleId,
                ref lineStyleId,
                ref finalRequireControlLinePorts,
                ref categorySetupWarning,
                out bool portTopologyApplied);

            // May move the source or target and their ports to ports matching the final category,
            // using the chain and snapshots as they now stand.
            PreferSetupPortsMatchingCategory(
                chainPortSnapshotByObject,
                systemCategory,
                finalRequireControlLinePorts,
                finalRelaxPortDirection,
                chainObjectIds,
                ref selectedSource,
                ref selectedSourcePort,
                ref selectedTarget,
                ref selectedTargetPort);

            // spliceStyleMissing is set when no positive splice style exists. chainAutoDirected is
            // set when neither a feed nor an anchor directed a chain of two or more.
            // createEndSplice is read from configuration here, and electricalLineStylesSource
            // repeats the line style list.
            return new
            {
                objects,
                sources,
                targets,
                portsByObject,
                chainObjectIds,
                chainReverse,
                hasContinuationRoute = continuationRouteId > 0,
                routes,
                electricalLineStyles,
                electricalLineStylesSource = electricalLineStyles,
                spliceStyles,
                systemStyles,
                systemCategories,
                selectedSource,
                selectedTarget,
                selectedSourcePort,
                selectedTargetPort,
                selectedPairMode,
                selectedRoute,
                systemCategory,
                systemStyleId,
                lineStyleId,
                spliceStyleId,
                createSplice,
                spliceStyleAutoMatched,
                spliceStyleMissing = spliceStyleId <= 0,
                selectionCompletePair,
                selectionSingleRouteOnly,
                selectionSpliceChain,
                createEndSplice = GetConfigValue<bool>("Parameters.Engineering.Routes.CreateEndSplice", false),
                requireControlLinePorts = finalRequireControlLinePorts,
                relaxPortDirection = finalRelaxPortDirection,
                categorySetupWarning,
                dataMediaSelectionApplied,
                portTopologyApplied,
                selectedAlgorithm,
                branchPlanLog,
                routeBranchPlanLog,
                feedObjectId = feedObjectId,
                chainAutoDirected = feedObjectId <= 0
                    && continuationAnchorObjectId <= 0
                    && chainObjectIds.Count >= 2,
                continuationRouteId,
                continuationAnchorObjectId,
                continuationOtherSelected,
                anchorDaliIn,
                anchorDaliOut,
                counts = new
                {
                    modelObjects = objects.Count,
                    routes = routes.Count,
                    ports = selectedTotalPorts,
                    occupiedPorts = selectedOccupiedPorts,
                    freeInPorts = selectedFreeIn,
                    freeOutPorts = selectedFreeOut,
                    daliInPorts = selectedDaliIn,
                    daliOutPorts = selectedDaliOut,
                    chainObjects = chainObjectIds.Count,
                    source = selectedSource,
                    sourcePort = selectedSourcePort,
                    target = selectedTarget,
                    targetPort = selectedTargetPort
                },
                heightMm = heightMm,
                offsetMm = offsetMm,
                respectEnclosing
            };
        }
    }
}
