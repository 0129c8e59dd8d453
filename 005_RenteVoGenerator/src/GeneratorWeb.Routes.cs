/*
 * Engineering-routes tool logic: a WinForms timer debounces selection changes, then a connector
 * setup is built, reduced to a signature string and sent as a message only when that signature
 * changes. Selections larger than a threshold are held back until the page confirms analysis,
 * tracked by a prompted key and an accepted key. Selections made only of rooms take a separate
 * path with their own signature. Helper methods pick the beam nearest a point, resolve a beam or
 * floor host, name system categories, look up a system style's category and scan a chain for
 * control-line or DALI ports.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Velveren.Common;
using RenteVo.Generator.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renga;

namespace RenteVo.Generator
{
    public partial class GeneratorWeb
    {
        /// <summary>Finds the beam whose baseline is nearest to a point, preferring the device's level.</summary>
        private int FindNearestBeamToPoint(IModelObjectCollection objects, IModelObject device,
            double x, double y, double z, double maxDistMm)
        {
            // Id 0 means "no beam" throughout this method, so a missing collection simply yields
            // no result.
            if (objects == null) return 0;
            // Level id 0 stands for an unknown level; it stays 0 if the device has no level or
            // reading it throws, and then no level penalty is applied.
            int deviceLevelId = 0;
            try
            {
                if (device is Renga.ILevelObject lo) deviceLevelId = lo.LevelId;
            }
            catch { /* best effort */ }
            // A non-finite z (NaN or infinity) turns the search into a 2D one: every Z coordinate,
            // the point's included, is treated as 0.
            bool hasZ = double.IsFinite(z);
            int best = 0;
            // This holds the best score, not a pure distance, because beams on another level carry
            // a penalty.
            double bestDistMm = double.MaxValue;
            int scanned = 0;
            // Collects a short trace of the first 30 scanned beams for the single log line written
            // after the loop.
            var diag = new System.Text.StringBuilder();
            for (int i = 0; i < objects.Count; i++)
            {
                IModelObject o;
                try { o = objects.GetByIndex(i); } catch { continue; }
                if (o == null || o.ObjectType != EntityTypes.Beam) continue;
                // A direct cast is tried first, then the object is asked for the interface by
                // name; beams without a baseline are skipped.
                IBaseline3DObject baseline = o as IBaseline3DObject;
                if (baseline == null)
                {
                    try { baseline = o.GetInterfaceByName("IBaseline3DObject") as IBaseline3DObject; }
                    catch { /* ignore */ }
                }
                if (baseline == null) continue;

                double dist;
                try
                {
                    // The baseline is taken in global coordinates so it can be compared with the
                    // point.
                    ICurve3D curve = RengaPlacementHelper.GetBaseline3DInGlobalCS(baseline);
                    if (curve == null) continue;

                    Point3D a = curve.GetBeginPoint();
                    Point3D b = curve.GetEndPoint();
                    double ax = a.X, ay = a.Y, az = hasZ ? a.Z : 0;
                    double bx = b.X, by = b.Y, bz = hasZ ? b.Z : 0;
                    double pz = hasZ ? z : 0;
                    // The point is projected onto the segment: t is the position of the nearest
                    // point along it, clamped to [0,1] so it stays between the ends. Example:
                    // segment (0,0,0)–(1000,0,0) and point (1500,200,0) give t = 1.5, clamped to
                    // 1, so the distance is √(500² + 200²) ≈ 538.5.
                    double vx = bx - ax, vy = by - ay, vz = bz - az;
                    double len2 = vx*vx + vy*vy + vz*vz;
                    // A zero-length baseline gives t = 0, so the distance is measured to its begin
                    // point.
                    double t = len2 > 0 ? ((x - ax)*vx + (y - ay)*vy + (pz - az)*vz) / len2 : 0;
                    if (t < 0) t = 0;
                    if (t > 1) t = 1;
                    double dx = ax + t*vx - x, dy = ay + t*vy - y, dz = az + t*vz - pz;
                    dist = Math.Sqrt(dx*dx + dy*dy + dz*dz);
                }
                catch { continue; }

                int beamLevel = 0;
                try { if (o is Renga.ILevelObject bl) beamLevel = bl.LevelId; } catch { /* ignore */ }

                // Counts every beam with usable geometry, including those later rejected as too
                // far.
                scanned++;
                if (scanned <= 30) diag.AppendFormat("{0}(lvl={1},d={2:F0}) ", o.Id, beamLevel, dist);

                // A beam beyond maxDistMm can never be picked, whatever its level.
                if (dist > maxDistMm) continue;
                // A 10000 mm penalty applies only when both levels are known and differ. Example:
                // a same-level beam at 500 (score 500) beats an other-level beam at 50 (score
                // 10050).
                double score = dist + (deviceLevelId > 0 && beamLevel > 0 && beamLevel != deviceLevelId
                    ? 10000 : 0);
                // On equal scores the beam found first is kept.
                if (score >= bestDistMm) continue;
                bestDistMm = score;
                best = o.Id;
            }

            _logger.Info("EngineeringRouteConnector.RouteBranch splice beam candidates point=({0:F1},{1:F1},{2:F1}) deviceLevel={3} beams={4} max={5:F0} picked={6} [{7}]",
                x, y, z, deviceLevelId, scanned, maxDistMm, best, diag.ToString().TrimEnd());
            // Returns 0 when no beam lies within maxDistMm.
            return best;
        }

        /// <summary>Resolves the host of an object, preferring a beam over a floor.</summary>
        private static int FindSpliceHostBeamOrFloor(IModelObjectCollection objects, int objectId, out string hostType)
        {
            // hostType stays "none" when nothing hosts the object.
            hostType = "none";
            // Non-positive ids cannot be hosted, so they return 0 at once.
            if (objects == null || objectId <= 0) return 0;
            int firstFloorHostId = 0;
            for (int i = 0; i < objects.Count; i++)
            {
                IModelObject o;
                try { o = objects.GetByIndex(i); } catch { continue; }
                if (o == null) continue;
                Guid type = o.ObjectType;
                bool isBeam = type == EntityTypes.Beam;
                bool isFloor = type == EntityTypes.Floor;
                if (!isBeam && !isFloor) continue;
                // Once a floor host is recorded, later floors are skipped without querying them,
                // but beams are still checked so that a beam anywhere in the collection wins.
                if (!isBeam && firstFloorHostId > 0) continue;

                IHostObject host = o as IHostObject;
                if (host == null)
                {
                    // Falls back to asking for IHostObject by name; objects that expose neither
                    // are skipped.
                    try { host = o.GetInterfaceByName("IHostObject") as IHostObject; }
                    catch { /* ignore */ }
                }
                if (host == null) continue;
                object dependentIds;
                // A host whose dependent-id query throws is skipped rather than failing the whole
                // search.
                try { dependentIds = host.GetDependentObjectIds(); }
                catch { continue; }
                // Only hosts whose dependent ids pass DependentIdsContain for objectId count.
                if (!DependentIdsContain(dependentIds, objectId)) continue;
                if (isBeam)
                {
                    hostType = "Beam";
                    // A beam host returns immediately, so it takes priority over any floor already
                    // found.
                    return o.Id;
                }
                // Only the first matching floor is kept; the line above makes later floors
                // irrelevant.
                firstFloorHostId = o.Id;
            }

            if (firstFloorHostId > 0)
            {
                hostType = "Floor";
            }

            // Returns the floor id, or 0 with hostType "none".
            return firstFloorHostId;
        }

        private static string EntityTypeName(Guid type)
        {
            // Known types map to short names, Guid.Empty maps to "none", and any other type
            // returns its GUID text.
            if (type == EntityTypes.Beam) return "Beam";
            if (type == EntityTypes.Floor) return "Floor";
            if (type == EntityTypes.Wall) return "Wall";
            if (type == EntityTypes.Column) return "Column";
            if (type == Guid.Empty) return "none";
            return type.ToString();
        }

        private bool IsEngineeringRoutesToolMode()
        {
            // Both UI fields must match "engineering" and "routes", ignoring case; the feature
            // check currently always returns true.
            return IsEngineeringRoutesFeatureEnabled()
                && string.Equals(_uiSurfacesType, "engineering", StringComparison.OrdinalIgnoreCase)
                && string.Equals(_uiEngineeringSubType, "routes", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsEngineeringRoutesFeatureEnabled() => true;

        private void ScheduleEngineeringRouteConnectorSetupFromSelection()
        {
            if (!IsEngineeringRoutesToolMode()) return;
            // The timer and later UI work need a live form, so nothing is scheduled while the form
            // is disposed or has no handle.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            // The timer is created once and its Tick handler is attached once, so repeated
            // scheduling never stacks handlers.
            if (_engineeringRouteConnectorSelectionTimer == null)
            {
                _engineeringRouteConnectorSelectionTimer = new System.Windows.Forms.Timer
                {
                    Interval = EngineeringRouteSelectionDebounceMs
                };
                _engineeringRouteConnectorSelectionTimer.Tick += EngineeringRouteConnectorSelectionTimer_Tick;
            }

            // Stopping and restarting resets the interval, so a burst of selection changes
            // produces a single push once EngineeringRouteSelectionDebounceMs passes without a new
            // change.
            _engineeringRouteConnectorSelectionTimer.Stop();
            _engineeringRouteConnectorSelectionTimer.Start();
        }

        private void AcceptEngineeringRouteAnalysis()
        {
            // Acceptance means something only while a confirmation prompt is outstanding, that is,
            // while the prompted key is non-empty.
            if (!IsEngineeringRoutesToolMode() || _routeAnalysisPromptedKey.Length == 0)
            {
                return;
            }

            // Copying the prompted key into the accepted key lets the next push go past the
            // threshold check for this same selection.
            _routeAnalysisAcceptedKey = _routeAnalysisPromptedKey;
            // Pushes at once, skipping the debounce timer.
            PushEngineeringRouteConnectorSetupFromSelection();
        }

        private static string EngineeringRouteSelectionKey(System.Collections.Generic.List<int> selectedIds)
        {
            // Sorts a copy so that selection order does not matter: [7,3,5] and [5,7,3] both give
            // "3,5,7"; the caller's list is not reordered.
            var ids = selectedIds.ToArray();
            Array.Sort(ids);
            return string.Join(",", ids);
        }

        /// <summary>Schedules a route connector push on the UI thread after a journal create.</summary>
        internal void ScheduleRoutesPushAfterJournalCreate()
        {
            // Checks the mode-active flag here; the full tool-mode check runs later, inside the
            // scheduled call.
            if (!_engineeringRoutesModeActive)
            {
                return;
            }

            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            try
            {
                // BeginInvoke queues the call on the UI thread without waiting, since the WinForms
                // timer has to be started from that thread.
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        ScheduleEngineeringRouteConnectorSetupFromSelection();
                    }
                    catch (Exception ex)
                    {
                        // Failures inside the queued call are logged as warnings and not rethrown
                        // on the UI thread.
                        _logger.Warn(ex, "Push route connector after journal create failed");
                    }
                }));
            }
            catch (Exception ex)
            {
                // A failure to queue the call is only logged at debug level.
                _logger.Debug(ex, "ScheduleRoutesPushAfterJournalCreate invoke failed");
            }
        }

        private void EngineeringRouteConnectorSelectionTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes each scheduling fire the push only once.
            _engineeringRouteConnectorSelectionTimer?.Stop();
            try
            {
                PushEngineeringRouteConnectorSetupFromSelection();
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Push route connector on selection failed");
            }
        }

        private void PushEngineeringRouteConnectorSetupFromSelection()
        {
            // Nothing is pushed outside the routes tool or while no web view is active.
            if (!IsEngineeringRoutesToolMode()) return;
            if (ActiveCoreWebView2 == null) return;

            try
            {
                // A null result from the selection helper is treated as an empty selection.
                var selectedIds = SelectionHelper.GetSelectedObjectIds(_rengaApp) ?? new System.Collections.Generic.List<int>();
                if (selectedIds.Count == 0)
                {
                    // WebView blur and settings dialogs often clear Renga selection. Settings belong to the
                    // active tool/session — keep the docker list until the tool is canceled or a new selection arrives.
                    _logger.Info("EngineeringRouteConnectorSetup.Push empty selection; keep sticky setup ids=[{0}] signature='{1}'",
                        string.Join(",", _lastEngineeringRouteSelectionIds), _lastRouteSetupSignature);
                    // Returns without touching the stored ids or signature, so the last setup
                    // stays in place.
                    return;
                }

                // Above the threshold, a selection is analysed only after it has been accepted. An
                // unaccepted selection sends one confirmation request and returns; a repeat push
                // of the same selection returns quietly without asking again.
                if (selectedIds.Count > EngineeringRouteAnalysisConfirmThreshold)
                {
                    string analysisKey = EngineeringRouteSelectionKey(selectedIds);
                    if (!string.Equals(analysisKey, _routeAnalysisAcceptedKey, StringComparison.Ordinal))
                    {
                        if (!string.Equals(analysisKey, _routeAnalysisPromptedKey, StringComparison.Ordinal))
                        {
                            _routeAnalysisPromptedKey = analysisKey;
                            _logger.Info("EngineeringRouteConnectorSetup.Push defer analysis count={0}", selectedIds.Count);
                            SendMessage("EngineeringRouteAnalysisConfirm", new { count = selectedIds.Count });
                        }
                        return;
                    }
                }
                else if (_routeAnalysisPromptedKey.Length > 0 || _routeAnalysisAcceptedKey.Length > 0)
                {
                    _routeAnalysisPromptedKey = string.Empty;
                    _routeAnalysisAcceptedKey = string.Empty;
                }

                _logger.Info("EngineeringRouteConnectorSetup.Push start count={0} sticky={1} lastSignature='{2}'",
                    selectedIds.Count, _lastEngineeringRouteSelectionIds.Length, _lastRouteSetupSignature);

                // A selection made only of rooms takes its own path and never reaches the
                // connector signature below.
                if (IsRoomOnlyEngineeringSelection(selectedIds, out var selectedRoomIds))
                {
                    // Room ids arrive sorted, so the signature does not depend on selection order;
                    // the prefix keeps it distinct from connector signatures.
                    var roomSignature = "roomTopology|" + string.Join(",", selectedRoomIds);
                    if (string.Equals(roomSignature, _lastRouteSetupSignature, StringComparison.Ordinal))
                    {
                        _logger.Info("EngineeringRouteConnectorSetup.Push skip unchanged room topology rooms=[{0}]",
                            string.Join(",", selectedRoomIds));
                        return;
                    }

                    // This comparison is order-sensitive, unlike the sorted analysis key and room
                    // signature.
                    bool selectionChanged = !Enumerable.SequenceEqual(selectedIds, _lastEngineeringRouteSelectionIds);
                    // The signature and selection state are stored before the setup is built and
                    // sent.
                    _lastRouteSetupSignature = roomSignature;
                    _lastEngineeringRouteSelectionIds = selectedIds.ToArray();
                    _lastSelectedRoomIds = selectedRoomIds;
                    var roomSetup = BuildEngineeringRouteConnectorSetup(false);
                    // The JSON form is used for caching and for counting style lists in the log;
                    // the original object is the one sent.
                    var roomJson = JObject.FromObject(roomSetup);
                    CacheEngineeringRouteConnectorOptions(roomJson);
                    _logger.Info("EngineeringRouteConnectorSetup.Push room topology rooms=[{0}] spliceStyles={1} systemStyles={2}",
                        string.Join(",", selectedRoomIds),
                        (roomJson["spliceStyles"] as JArray)?.Count ?? 0,
                        (roomJson["systemStyles"] as JArray)?.Count ?? 0);
                    SendMessage("EngineeringRouteConnectorSetup", new
                    {
                        roomTopologyOnly = true,
                        selectedRoomIds,
                        selectedObjectIds = selectedIds,
                        selectionChanged,
                        setup = roomSetup,
                        preserveUiSelections = true
                    });
                    return;
                }

                // Compared in order with the previous ids, so the same objects selected in another
                // order count as a change.
                bool connectorSelectionChanged = !Enumerable.SequenceEqual(selectedIds, _lastEngineeringRouteSelectionIds);
                // The stored ids change before the signature check, so they update even when the
                // send is skipped as unchanged.
                _lastEngineeringRouteSelectionIds = selectedIds.ToArray();

                var setupObj = BuildEngineeringRouteConnectorSetup(false);
                var setupJson = JObject.FromObject(setupObj);
                CacheEngineeringRouteConnectorOptions(setupJson);
                // Entries with a missing or null id become 0 and are filtered out.
                var objIds = (setupJson["objects"] as JArray)?.Select(x =>
                    x?["id"] != null ? x["id"]!.Value<int>() : 0).Where(x => x > 0).ToArray() ?? Array.Empty<int>();
                var routeIds = (setupJson["routes"] as JArray)?.Select(x =>
                    x?["id"] != null ? x["id"]!.Value<int>() : 0).Where(x => x > 0).ToArray() ?? Array.Empty<int>();
                var chainIds = (setupJson["chainObjectIds"] as JArray)?.Select(x =>
                    x != null ? x.Value<int>() : 0).Where(x => x > 0).ToArray() ?? Array.Empty<int>();
                // Fields are joined in a fixed order with "|"; missing numbers become 0 (port
                // indices become -1) and missing strings become empty. Example: objects [10,12]
                // with nothing else set give "10,12|||False|0|0|-1|-1||0|0|".
                var signature = string.Join(",", objIds) + "|" + string.Join(",", routeIds) + "|" + string.Join(",", chainIds)
                    + "|" + (setupJson["chainReverse"]?.Value<bool>() ?? false)
                    + "|" + (setupJson["sourceObjectId"]?.Value<int>() ?? 0)
                    + "|" + (setupJson["targetObjectId"]?.Value<int>() ?? 0)
                    + "|" + (setupJson["sourcePortIndex"]?.Value<int>() ?? -1)
                    + "|" + (setupJson["targetPortIndex"]?.Value<int>() ?? -1)
                    + "|" + (setupJson["targetMode"]?.Value<string>())
                    + "|" + (setupJson["targetRouteId"]?.Value<int>() ?? 0)
                    + "|" + (setupJson["spliceStyleId"]?.Value<int>() ?? 0)
                    + "|" + (setupJson["chainMode"]?.Value<string>());
                // Style lists and oneClickSelection are not part of the signature, so a change to
                // them alone does not trigger a send.
                if (string.Equals(signature, _lastRouteSetupSignature, StringComparison.Ordinal))
                {
                    _logger.Info("EngineeringRouteConnectorSetup.Push skip unchanged signature='{0}' objects=[{1}] routes=[{2}]",
                        signature, string.Join(",", objIds), string.Join(",", routeIds));
                    return;
                }

                _lastRouteSetupSignature = signature;
                _logger.Info("EngineeringRouteConnectorSetup.Push send signature='{0}' objects=[{1}] routes=[{2}] spliceStyles={3} source={4} sourcePort={5} targetMode={6} targetRoute={7} spliceStyle={8} oneClick={9}",
                    signature,
                    string.Join(",", objIds),
                    string.Join(",", routeIds),
                    (setupJson["spliceStyles"] as JArray)?.Count ?? 0,
                    setupJson["sourceObjectId"]?.Value<int>() ?? 0,
                    setupJson["sourcePortIndex"]?.Value<int>() ?? -1,
                    setupJson["targetMode"]?.Value<string>() ?? "",
                    setupJson["targetRouteId"]?.Value<int>() ?? 0,
                    setupJson["spliceStyleId"]?.Value<int>() ?? 0,
                    setupJson["oneClickSelection"]?.Value<bool>() ?? false);
                // Sends the setup object itself, not its JSON copy.
                SendMessage("EngineeringRouteConnectorSetup", new
                {
                    setup = setupObj,
                    selectedObjectIds = selectedIds,
                    selectionChanged = connectorSelectionChanged,
                    // Keep docker lists in sync without replacing unsaved stock/style selections.
                    preserveUiSelections = true
                });
            }
            catch (Exception ex)
            {
                // Any failure is only logged, so state stored earlier in this method stays
                // updated.
                _logger.Warn(ex, "PushEngineeringRouteConnectorSetupFromSelection failed");
            }
        }

        private bool IsRoomOnlyEngineeringSelection(System.Collections.Generic.List<int> selectedIds, out int[] selectedRoomIds)
        {
            selectedRoomIds = Array.Empty<int>();
            // An empty or null selection is never room-only.
            if (selectedIds == null || selectedIds.Count == 0)
            {
                return false;
            }

            try
            {
                var project = _rengaApp?.Project;
                var modelObjects = project?.Model?.GetObjects();
                if (modelObjects == null)
                {
                    return false;
                }

                var roomIds = new System.Collections.Generic.List<int>();
                foreach (var id in selectedIds)
                {
                    // The first id that is missing or not a room ends the check with false.
                    var modelObject = modelObjects.GetById(id);
                    if (modelObject == null || modelObject.ObjectType != EntityTypes.Room)
                    {
                        return false;
                    }

                    roomIds.Add(id);
                }

                // Sorting makes the room list, and the signature built from it, independent of
                // selection order.
                roomIds.Sort();
                selectedRoomIds = roomIds.ToArray();
                return selectedRoomIds.Length > 0;
            }
            catch
            {
                // Any exception while reading the model counts as not room-only and leaves an
                // empty array.
                selectedRoomIds = Array.Empty<int>();
                return false;
            }
        }

        /// <summary>
        /// Known categories map to Russian display names; any other value falls back to its enum
        /// name.
        /// </summary>
        private static string GetEngineeringRouteSystemCategoryName(Renga.SystemCategory category)
            => category switch
            {
                Renga.SystemCategory.HydroColdDomestic => "Холодное водоснабжение (бытовое)",
                Renga.SystemCategory.HydroHotDomestic => "Горячее водоснабжение (бытовое)",
                Renga.SystemCategory.HydroSewerageDomestic => "Канализация (бытовая)",
                Renga.SystemCategory.HydroGasDomestic => "Газоснабжение (бытовое)",
                Renga.SystemCategory.FireFightingSprinkler => "Водяное пожаротушение",
                Renga.SystemCategory.HydroHeating => "Водяное отопление",
                Renga.SystemCategory.FireFightingGas => "Газовое пожаротушение",
                Renga.SystemCategory.HydroStormSewerage => "Ливневая канализация",
                Renga.SystemCategory.HydroColdIndustrial => "Холодное водоснабжение (промышленное)",
                Renga.SystemCategory.HydroHotIndustrial => "Горячее водоснабжение (промышленное)",
                Renga.SystemCategory.HydroSewerageIndustrial => "Канализация (промышленная)",
                Renga.SystemCategory.HydroOtherPipelineSystem => "Прочая трубопроводная система",
                Renga.SystemCategory.AirVentilation => "Вентиляция",
                Renga.SystemCategory.AirExhaust => "Вытяжка",
                Renga.SystemCategory.AirSupply => "Подпор",
                Renga.SystemCategory.AirSmokeRemoval => "Дымоудаление",
                Renga.SystemCategory.AirVaccum => "Вакуум",
                Renga.SystemCategory.AirOtherDuct => "Прочая система воздуховодов",
                Renga.SystemCategory.ElectricLight => "Осветительная цепь",
                Renga.SystemCategory.ElectricPower => "Силовая цепь",
                Renga.SystemCategory.ElectricOther => "Прочая электрическая система",
                _ => category.ToString()
            };

        /// <summary>
        /// Only the three Electric categories count as electrical.
        /// </summary>
        private static bool IsElectricalRouteSystemCategory(Renga.SystemCategory category)
            => category == Renga.SystemCategory.ElectricLight
               || category == Renga.SystemCategory.ElectricPower
               || category == Renga.SystemCategory.ElectricOther;

        private static System.Collections.Generic.List<object> BuildEngineeringRouteSystemCategories()
        {
            var categories = new System.Collections.Generic.List<object>();
            // Adds one entry per enum value except Undefined; id is the numeric enum value, and
            // the connection group is resolved from the category.
            foreach (Renga.SystemCategory category in Enum.GetValues(typeof(Renga.SystemCategory)))
            {
                if (category == Renga.SystemCategory.Undefined)
                {
                    continue;
                }

                categories.Add(new
                {
                    id = (int)category,
                    name = GetEngineeringRouteSystemCategoryName(category),
                    isElectrical = IsElectricalRouteSystemCategory(category),
                    connectionGroup = ConnectionGroupKey(ResolveConnectionGroup(category))
                });
            }

            return categories;
        }

        private static bool TryGetSystemStyleCategory(IProject project, int systemStyleId,
            out Renga.SystemCategory category)
        {
            // On failure, category is left at ElectricLight, so callers must check the return
            // value before using it.
            category = Renga.SystemCategory.ElectricLight;
            // A null project or a non-positive id fails at once.
            if (project == null || systemStyleId <= 0) return false;

            try
            {
                // The style manager is tried first; if it lacks the id, returns null or throws,
                // the search falls through to scanning the project's style entries.
                var manager = project.SystemStyleManager;
                if (manager != null && manager.Contains(systemStyleId))
                {
                    var style = manager.GetSystemStyle(systemStyleId);
                    if (style != null)
                    {
                        category = style.SystemCategory;
                        return true;
                    }
                }
            }
            catch
            {
                // fall through
            }

            try
            {
                var entries = project.SystemStyles;
                if (entries == null) return false;
                for (int i = 0; i < entries.Count; i++)
                {
                    // Entries that TryReadSystemStyle cannot read are skipped, and the first entry
                    // with a matching id decides the category.
                    if (!TryReadSystemStyle(entries.GetByIndex(i), out var id, out _, out var entryCategory)) continue;
                    if (id != systemStyleId) continue;
                    category = entryCategory;
                    return true;
                }
            }
            catch
            {
                // ignore
            }

            return false;
        }

        private static bool ChainHasDaliControlLinePort(IModelObjectCollection modelObjects,
            System.Collections.Generic.IReadOnlyList<int> routeChainObjectIds)
        {
            // A missing collection or an empty chain has no such port.
            if (modelObjects == null || routeChainObjectIds == null || routeChainObjectIds.Count == 0) return false;
            foreach (var objectId in routeChainObjectIds)
            {
                if (objectId <= 0) continue;
                // Non-positive ids and objects without ports are skipped.
                var device = modelObjects.GetById(objectId) as IEntityWithPorts;
                if (device == null) continue;
                for (int i = 0; i < device.Count; i++)
                {
                    var port = device.GetByIndex(i);
                    if (port == null) continue;
                    // The first port that has a control-line name or passes either DALI check
                    // returns true; a null port name is checked as an empty string.
                    if (Velveren.Common.EngineeringRouteConnectorSelection.IsControlLinePortName(port.Name ?? string.Empty) ||
                        IsDaliIncomingPort(port) ||
                        IsDaliOutgoingPort(port))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

    }
}
