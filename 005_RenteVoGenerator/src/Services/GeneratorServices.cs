/*
 * Builds the generator's services around one Renga application and keeps their caches in step with
 * the open model. The constructor loads synonym lists, creates each service in dependency order,
 * passes the same instances (and lambdas over them) into the composite builders, then subscribes
 * to project events. Cache freshness rests on a stored snapshot of project path, model id and
 * object count: HasModelChanged compares against it, RevalidateCaches and the known-mutation path
 * refresh it, and the close handlers reset it without reading the model. ApplyJournalRawDelta does
 * finer per-object invalidation from journal unique ids, and Stop clears everything and detaches
 * the event handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velveren.Interface;
using RenteVo.Generator.BIM;
using RenteVo.Generator.Extraction;
using RenteVo.Generator.Features;
using RenteVo.Generator.Infrastructure;
using RenteVo.Generator.Materials;
using RenteVo.Generator.Models;
using RenteVo.Generator.Tessellation;

namespace RenteVo.Generator.Services
{
    /// <summary>
    /// One instance owns every service below; each service receives its collaborators from here, so
    /// two services that share a collaborator share the very same object and its caches.
    /// </summary>
    public class GeneratorServices
    {
        /// <summary>
        /// Concrete application object cast from the IApplication passed in; every service created
        /// below receives this same instance.
        /// </summary>
        public Renga.Application Application { get; }

        public RoomGeometryExtractor GeometryExtractor { get; }
        public SpatialIndexService SpatialIndex { get; }
        // Use RenteVo.Generator.Materials.MaterialResolver explicitly to avoid ambiguous reference errors
        public Materials.MaterialResolver Materials { get; }
        public FloorObjectFactory FloorFactory { get; }
        public ColumnAvoidanceEngine ColumnEngine { get; }
        public PolygonContourProcessor ContourProcessor { get; }
        public TessellationEngine Tessellator { get; }
        public SensorControlBuilder SensorBuilder { get; }
        public Line3DGeometryExtractor Line3DExtractor { get; }
        public EngineeringHostedPlacementFactory HostedPlacementFactory { get; }
        public EngineeringSensorFactory EngineeringSensorFactory { get; }
        public LightingAreaService LightingAreas { get; }
        public ControlGenerationOrchestrator ControlOrchestrator { get; }

        // Centralized synonyms configuration for infrastructure matching
        public string[] AddrSynonyms { get; }
        public string[] CabSynonyms { get; }
        public string[] LinSynonyms { get; }
        public string[] DevSynonyms { get; }
        public string[] ContypeSynonyms { get; }

        /// <summary>
        /// Stays null until SetBroker is called; nothing in the constructor assigns it.
        /// </summary>
        public IMessageBroker Broker { get; private set; }

        public void SetBroker(IMessageBroker broker)
        {
            this.Broker = broker;
        }

        /// <summary>
        /// Order of construction matters because each service takes the ones built before it:
        /// GeometryExtractor before SpatialIndex, Materials before FloorFactory, and Tessellator,
        /// LightingAreas, SensorBuilder and ControlOrchestrator last because they consume most of
        /// the others.
        /// </summary>
        public GeneratorServices(Renga.IApplication app, Renga.IUI ui)
        {
            this.Application = (Renga.Application)app;
            // Label and group synonyms stay local: they go straight to SpatialIndex and
            // SensorBuilder and are not exposed as properties like the other five lists.
            string[] labelSyn = null;
            string[] gSyn = null;
            string[] addrSyn = null;
            string[] cabSyn = null;
            string[] linSyn = null;
            string[] devSyn = null;
            string[] contypeSyn = null;

            try
            {
                // If any lookup in this block throws, the empty catch ends it: the lists assigned
                // before the failing lookup keep their values and the later ones stay null, and a
                // null similary leaves all seven null.
                var syn = new Velveren.Config.Sinonim("");
                if (syn.similary != null)
                {
                    labelSyn = syn.similary["label"];
                    gSyn = syn.similary["grp"];
                    addrSyn = syn.similary["addr"];
                    cabSyn = syn.similary["cab"];
                    linSyn = syn.similary["lin"];
                    devSyn = syn.similary["dev"];
                    contypeSyn = syn.similary["contype"];
                }
            }
            catch { }
            // The properties are set before any service is created because the Tessellator lambdas
            // and several constructors below read them.
            this.AddrSynonyms = addrSyn;
            this.CabSynonyms = cabSyn;
            this.LinSynonyms = linSyn;
            this.DevSynonyms = devSyn;
            this.ContypeSynonyms = contypeSyn;

            this.GeometryExtractor = new RoomGeometryExtractor(this.Application);
            // The room-polygon reader is passed as a method group, so SpatialIndex gets its
            // polygons through the same extractor instance, and the same caches, as the rest of
            // the pipeline.
            this.SpatialIndex = new SpatialIndexService(this.Application, this.GeometryExtractor.GetRoomPolygon, labelSyn, gSyn);
            this.Materials = new Materials.MaterialResolver(this.Application);
            this.FloorFactory = new FloorObjectFactory(this.Application, this.Materials);

            this.ColumnEngine = new ColumnAvoidanceEngine(this.Application, this.GeometryExtractor, this.SpatialIndex);
            this.ContourProcessor = new PolygonContourProcessor();
            // The lambdas capture this and read SpatialIndex, GeometryExtractor and the synonym
            // properties each time they run, not at construction; all of them are assigned above,
            // so the values seen are the ones set in this constructor.
            this.Tessellator = new TessellationEngine(
                this.Application,
                this.GeometryExtractor,
                this.Materials,
                this.FloorFactory,
                this.ColumnEngine,
                this.ContourProcessor.PolygonToFloor,
                this.ContourProcessor.PolygonWithCircleCutoutToFloor,
                room => this.SpatialIndex.DetectLightingFixturesInsideRoom(room),
                room => this.SpatialIndex.DetectLightingFixturesInsideRoomWithAddressing(
                    room, this.CabSynonyms, this.LinSynonyms, this.DevSynonyms),
                room => this.GeometryExtractor.GetRoomPolygon(room),
                this.CabSynonyms, this.LinSynonyms, this.DevSynonyms
            );
            this.Line3DExtractor = new Line3DGeometryExtractor();
            // One instance is both stored in HostedPlacementFactory and handed to the
            // orchestrator, so both refer to the same object.
            var hostedPlacementFactory = new EngineeringHostedPlacementFactory(
                this.Application, this.FloorFactory, this.ContourProcessor);
            HostedPlacementFactory = hostedPlacementFactory;
            this.EngineeringSensorFactory = new EngineeringSensorFactory(this.Application, this.FloorFactory, this.ContourProcessor);
            // LightingAreas gets the address synonyms here; control-type synonyms are passed per
            // call instead, as RegisterCreatedFloorObjects below does with ContypeSynonyms.
            this.LightingAreas = new LightingAreaService(this.Application, this.SpatialIndex, this.Materials, this.FloorFactory, this.ContourProcessor, this.ColumnEngine, this.CabSynonyms, this.LinSynonyms, this.DevSynonyms);
            // The raw locals passed here hold the same arrays as the matching properties; labelSyn
            // and gSyn exist only as locals.
            this.SensorBuilder = new SensorControlBuilder(
                this.Application,
                this.GeometryExtractor,
                this.Materials,
                this.FloorFactory,
                this.ColumnEngine,
                this.SpatialIndex,
                this.ContourProcessor,
                this.Tessellator,
                this.LightingAreas,
                contypeSyn,
                labelSyn,
                gSyn,
                addrSyn,
                this.CabSynonyms,
                this.LinSynonyms,
                this.DevSynonyms
            );

            // The orchestrator is built last because it takes the Tessellator, SensorBuilder and
            // both engineering factories created above.
            this.ControlOrchestrator = new ControlGenerationOrchestrator(
                this.Application,
                this.Materials,
                this.FloorFactory,
                this.Tessellator,
                this.SensorBuilder,
                this.GeometryExtractor,
                this.ColumnEngine,
                this.Line3DExtractor,
                hostedPlacementFactory,
                this.EngineeringSensorFactory,
                this.SpatialIndex
            );

            // Subscribe to ApplicationEventSource where supported to invalidate caches on project events
            try
            {
                // If creating the event source or any of the first three subscriptions throws, the
                // outer catch ends setup silently; cache refresh then depends on HasModelChanged
                // and the explicit calls below.
                _appEvents = new Renga.ApplicationEventSource((Renga.IApplication)this.Application);
                _appEvents.ProjectClosed += OnProjectClosed;
                _appEvents.BeforeProjectClose += OnBeforeProjectClose;
                _appEvents.ProjectCreated += OnProjectCreated;
                // ProjectOpened / ProjectSaved are optional events on ApplicationEventSource
                try { _appEvents.ProjectOpened += OnProjectOpened; } catch { }
                try { _appEvents.ProjectSaved += OnProjectSaved; } catch { }
            }
            catch { }
        }

        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        // Synchronous cache cleanup for shutdown/project close events
        public void Stop()
        {
            // Clears the same set of caches as RevalidateCaches, but with no throttle, no model
            // read and no change to the snapshot fields, so the next HasModelChanged still
            // compares against the last stored baseline.
            this.SpatialIndex.InvalidateCaches();
            this.GeometryExtractor.InvalidateCaches();
            this.ContourProcessor.ResetCache();
            this.Materials.ResetAutoContext();
            this.LightingAreas.InvalidateFloorObjectCache();
            this.FloorFactory.BatchCreatedFloorIds.Clear();
            this.FloorFactory.BatchCreatedOpeningIds.Clear();

            // Unsubscribe event source to avoid lingering handlers on closed projects
            try
            {
                // Each handler is detached in its own try so one failure does not leave the others
                // attached; setting the field to null makes a second Stop skip this block.
                if (_appEvents != null)
                {
                    try { _appEvents.ProjectClosed -= OnProjectClosed; } catch { }
                    try { _appEvents.BeforeProjectClose -= OnBeforeProjectClose; } catch { }
                    try { _appEvents.ProjectCreated -= OnProjectCreated; } catch { }
                    try { _appEvents.ProjectOpened -= OnProjectOpened; } catch { }
                    try { _appEvents.ProjectSaved -= OnProjectSaved; } catch { }
                    try { _appEvents.Dispose(); } catch { }
                    _appEvents = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Kept in a field so the handlers stay attached for the service's lifetime and can be
        /// detached in Stop.
        /// </summary>
        private Renga.ApplicationEventSource _appEvents;

        // Cached model identity — used by HasModelChanged to detect project switches
        private Guid? _cachedModelId;
        /// <summary>
        /// Starts null, while ReadCurrentModelSnapshot never yields null (empty at worst), so the
        /// very first HasModelChanged always sees a path change.
        /// </summary>
        private string _cachedProjectPath;

        // Throttle RevalidateCaches to max once per interval
        private DateTime _lastRevalidate = DateTime.MinValue;
        /// <summary>
        /// Revalidation requests arriving within one second of the last are deferred to the next
        /// HasModelChanged call, including ones from project events.
        /// </summary>
        private readonly TimeSpan _minRevalidateInterval = TimeSpan.FromSeconds(1);

        // Model obj.Count at last revalidation snapshot.
        private int _cachedObjectCount = -1;

        // Set when a revalidation was skipped by the throttle; cleared once one runs.
        private bool _revalidatePending;

        /// <summary>
        /// Detects project/model/object-count switch since last revalidation.
        /// Compares: project file path, model guid, object count.
        /// </summary>
        public bool HasModelChanged()
        {
            // Worked case: the first call after construction compares a read path against null and
            // a count of at least 0 against -1, so it always reports a change and runs a
            // revalidation.
            try
            {
                ReadCurrentModelSnapshot(out string currentProjectPath, out Guid? currentModelId, out int currentObjectCount);

                // Paths compare case-insensitively, so reopening the same file under a different
                // letter case is not a switch.
                bool projectChanged = !string.Equals(currentProjectPath, _cachedProjectPath, StringComparison.OrdinalIgnoreCase);
                bool modelChanged = currentModelId != _cachedModelId;
                // The count catches additions and deletions between calls, but not edits that keep
                // the total, nor a deletion plus a creation in the same interval.
                bool objectCountChanged = currentObjectCount != _cachedObjectCount;

                // _revalidatePending makes a call with an unchanged model still return true and
                // retry a revalidation that the throttle skipped earlier.
                if (projectChanged || modelChanged || objectCountChanged || _revalidatePending)
                {
                    StoreModelSnapshot(currentProjectPath, currentModelId, currentObjectCount);
                    // The snapshot is stored before RevalidateCaches, which also stores it; if
                    // that call is throttled, the new baseline is still kept and the skipped
                    // revalidation runs on a later call.
                    RevalidateCaches("HasModelChanged");
                    // True is returned whether RevalidateCaches ran or was deferred by the
                    // throttle.
                    return true;
                }

                return false;
            }
            catch
            {
                // Exceptions report no change.
                return false;
            }
        }

        /// <summary>
        /// Lets the plugin announce objects it created itself, so the resulting growth in object
        /// count is accepted as expected rather than triggering a full revalidation on the next
        /// HasModelChanged.
        /// </summary>
        public void RegisterCreatedFloorObjects(IEnumerable<int> floorIds, IEnumerable<int> openingIds, string reason = null)
        {
            // Non-positive ids are dropped and duplicates removed: [5, 5, 0, -1, 7] becomes [5,
            // 7]; null input gives an empty list.
            var floors = floorIds?.Where(id => id > 0).Distinct().ToList() ?? new List<int>();
            var openings = openingIds?.Where(id => id > 0).Distinct().ToList() ?? new List<int>();
            if (floors.Count == 0 && openings.Count == 0) return;

            try
            {
                // Only floors go to LightingAreas; openings count only toward the expected object
                // delta.
                if (floors.Count > 0)
                    LightingAreas.RegisterCreatedFloorObjects(floors, ContypeSynonyms);
                // The expected count is floors plus openings after filtering, so 2 floors and 1
                // opening give 3.
                AcceptKnownModelMutation(floors.Count + openings.Count, reason ?? "Create");
            }
            catch (Exception ex)
            {
                // On failure the snapshot is not updated, so the next HasModelChanged sees the
                // changed object count and revalidates everything.
                _logger.Warn(ex, "RegisterCreatedFloorObjects failed ({Reason})", reason ?? string.Empty);
            }
        }

        /// <summary>
        /// Accept known plugin-created mutations without triggering a full revalidation storm.
        /// </summary>
        private void AcceptKnownModelMutation(int knownCreatedObjectCount, string reason)
        {
            // Reads a fresh snapshot to compare with the stored baseline before deciding whether
            // the change matches what was announced.
            ReadCurrentModelSnapshot(
                out string currentProjectPath,
                out Guid? currentModelId,
                out int currentObjectCount);

            // A path change counts only when a path was stored before; a stored empty string from
            // the close reset is not null, so after a close any non-empty path counts as a change.
            bool projectOrModelChanged =
                _cachedProjectPath != null &&
                !string.Equals(currentProjectPath, _cachedProjectPath, StringComparison.OrdinalIgnoreCase);

            // Likewise, a model id mismatch counts only when an id was stored before.
            if (_cachedModelId.HasValue && currentModelId != _cachedModelId)
                projectOrModelChanged = true;

            // After a project or model switch the announced count says nothing about the new
            // model, so the caches are rebuilt in full.
            if (projectOrModelChanged)
            {
                StoreModelSnapshot(currentProjectPath, currentModelId, currentObjectCount);
                RevalidateCaches("KnownMutationProjectOrModelChanged:" + reason);
                return;
            }

            int observedBefore = _cachedObjectCount;
            // With a baseline the delta is measured; with no baseline (-1, before the first
            // HasModelChanged or after a close reset) the announced count is assumed. Example:
            // baseline 100, now 103, announced 3 gives delta 3.
            int actualDelta = observedBefore >= 0
                ? currentObjectCount - observedBefore
                : knownCreatedObjectCount;

            // Suspicious when objects vanished or more appeared than were announced: baseline 100,
            // now 105, announced 3 gives 5 > 3. Fewer than announced, such as 102, is accepted;
            // with no baseline it is never suspicious.
            bool suspicious =
                observedBefore >= 0 &&
                (actualDelta < 0 ||
                 (knownCreatedObjectCount > 0 && actualDelta > knownCreatedObjectCount));

            // Stored before any revalidation so that, even if RevalidateCaches is throttled, later
            // comparisons use this count and only the pending flag forces the retry.
            StoreModelSnapshot(currentProjectPath, currentModelId, currentObjectCount);

            if (suspicious)
            {
                RevalidateCaches("KnownMutationUnexpectedDelta:" + reason);
            }
            else
            {
                _logger.Debug(
                    "Accepted known model mutation: reason={0} knownCreated={1} " +
                    "actualDelta={2} objectCount={3}",
                    reason ?? string.Empty,
                    knownCreatedObjectCount,
                    actualDelta,
                    currentObjectCount);
            }
        }

        /// <summary>
        /// Each value is read in its own try so one failing call does not lose the others; failures
        /// give an empty path, a null id and a count of 0, and 0 still differs from the -1 reset
        /// marker.
        /// </summary>
        private void ReadCurrentModelSnapshot(
            out string projectPath,
            out Guid? modelId,
            out int objectCount)
        {
            try
            {
                projectPath = this.Application?.Project?.FilePath ?? string.Empty;
            }
            catch
            {
                projectPath = string.Empty;
            }

            try
            {
                modelId = this.Application?.Project?.Model?.Id;
            }
            catch
            {
                modelId = null;
            }

            try
            {
                // Counts all model objects of every type, not only floors.
                objectCount = this.Application?.Project?.Model?.GetObjects()?.Count ?? 0;
            }
            catch
            {
                objectCount = 0;
            }
        }

        private void StoreModelSnapshot(string projectPath, Guid? modelId, int objectCount)
        {
            _cachedProjectPath = projectPath;
            _cachedModelId = modelId;
            _cachedObjectCount = objectCount;
        }

        private void RevalidateCaches(string reason = null)
        {
            try
            {
                var now = DateTime.UtcNow;
                // Throttled calls return before the snapshot refresh and mark the revalidation as
                // pending for the next HasModelChanged call.
                if (now - _lastRevalidate < _minRevalidateInterval) { _revalidatePending = true; return; }
                // _lastRevalidate is set before the clearing steps, so a clearing step that throws
                // still counts as a run, and the catch below leaves the pending flag false.
                _lastRevalidate = now;
                _revalidatePending = false;

                // Same clearing set as Stop and InvalidateCachesNoModelRead; keep the three in
                // step when adding a cache.
                this.SpatialIndex.InvalidateCaches();
                this.GeometryExtractor.InvalidateCaches();
                this.ContourProcessor.ResetCache();
                this.Materials.ResetAutoContext();
                this.LightingAreas.InvalidateFloorObjectCache();
                // LightingAreaService reads these lists' counts before creating floors and takes
                // the ids appended after that index, so they are cleared only here and in the
                // other full resets.
                this.FloorFactory.BatchCreatedFloorIds.Clear();
                this.FloorFactory.BatchCreatedOpeningIds.Clear();

                // Refresh snapshot so future HasModelChanged calls compare against the new baseline.
                ReadCurrentModelSnapshot(out string p, out Guid? m, out int c);
                StoreModelSnapshot(p, m, c);
                _logger.Debug("Revalidated generator caches: reason={0}", reason ?? string.Empty);
            }
            catch { }
        }

        // Lighter cleanup used in BeforeProjectClose / ProjectClosed callbacks.
        // Does NOT touch _app.Project (which may already be invalid) and does NOT throttle.
        private void InvalidateCachesNoModelRead(string reason)
        {
            // Sets no pending flag and leaves _lastRevalidate alone, so a revalidation right after
            // a close is not throttled by this call.
            try
            {
                this.SpatialIndex.InvalidateCaches();
                this.GeometryExtractor.InvalidateCaches();
                this.ContourProcessor.ResetCache();
                this.Materials.ResetAutoContext();
                this.LightingAreas.InvalidateFloorObjectCache();
                this.FloorFactory.BatchCreatedFloorIds.Clear();
                this.FloorFactory.BatchCreatedOpeningIds.Clear();

                // Reset snapshot — null/empty markers force the next HasModelChanged call
                // to detect a fresh model and trigger revalidate at that point.
                StoreModelSnapshot(string.Empty, null, -1);
                _logger.Debug("Generator caches cleared (no COM model read): {0}", reason ?? string.Empty);
            }
            catch { }
        }

        private void OnProjectClosed()
        {
            // Both close events run the same reset; running it twice is harmless because it only
            // clears caches and writes the same markers.
            InvalidateCachesNoModelRead("ProjectClosed");
        }

        private void OnBeforeProjectClose(Renga.ProjectCloseEventArgs e)
        {
            InvalidateCachesNoModelRead("BeforeProjectClose");
        }

        private void OnProjectCreated()
        {
            // These handlers go through the throttle, so an open or create shortly after another
            // revalidation is deferred until the next HasModelChanged call.
            RevalidateCaches("ProjectCreated");
        }

        private void OnProjectOpened(string filePath)
        {
            RevalidateCaches("ProjectOpened:" + filePath);
        }

        private void OnProjectSaved(string filePath)
        {
            RevalidateCaches("ProjectSaved:" + filePath);
        }

        /// <summary>
        /// Turns journal unique ids into model ids and drops only the affected cache entries when
        /// every removed id resolves; otherwise whole caches are cleared. The snapshot fields are
        /// never touched here, so HasModelChanged still reacts to any count change later.
        /// </summary>
        public void ApplyJournalRawDelta(
            IReadOnlyList<string> createdUniqueIds,
            IReadOnlyList<string> removedUniqueIds,
            IReadOnlyList<string> editedUniqueIds)
        {
            try
            {
                // The lifecycle gate is checked before any access to Project, and a closed gate
                // skips the whole delta.
                if (!Velveren.Import.Renga.RengaComLifecycleGuard.CanQueryRengaApplication(this.Application))
                {
                    _logger.Debug("ApplyJournalRawDelta skipped: COM lifecycle gate");
                    return;
                }

                var model = this.Application?.Project?.Model;
                if (model == null) return;

                var createdIds = ResolveUniqueIds(model, createdUniqueIds);
                // Only removed ids are deduplicated, case-insensitively and ignoring blanks, so
                // the count check below measures distinct raw removals.
                var removedGlobalIds = removedUniqueIds?
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList() ?? new List<string>();
                var removedIds = ResolveUniqueIds(model, removedGlobalIds);
                var editedIds = ResolveUniqueIds(model, editedUniqueIds);

                // When nothing resolves, only unresolved removals matter; unresolved creations and
                // edits are ignored.
                if (createdIds.Count == 0 && removedIds.Count == 0 && editedIds.Count == 0)
                {
                    if (removedGlobalIds.Count > 0)
                    {
                        InvalidateCachesForUnresolvedRemoval();
                        _logger.Debug(
                            "ApplyJournalRawDelta: removed ids unresolved; invalidated all model caches " +
                            "rawRemoved={0}",
                            removedGlobalIds.Count);
                    }

                    return;
                }

                // Example: 3 distinct removed ids of which 2 resolve gives 2 < 3, so whole caches
                // are dropped instead of per-object removal; two raw ids resolving to one model id
                // also come up short.
                if (removedGlobalIds.Count > 0 &&
                    removedIds.Distinct().Count() < removedGlobalIds.Count)
                {
                    InvalidateCachesForUnresolvedRemoval();
                    _logger.Debug(
                        "ApplyJournalRawDelta: removed ids partially unresolved; invalidated all model caches " +
                        "rawRemoved={0} resolvedRemoved={1}",
                        removedGlobalIds.Count,
                        removedIds.Distinct().Count());
                }
                else
                {
                    // Edited objects stay in the type index while removed ones leave it;
                    // invalidation runs before registration of created ids.
                    if (editedIds.Count > 0)
                        SpatialIndex.InvalidateCachedObjects(editedIds, removeFromTypeIndex: false);

                    if (removedIds.Count > 0)
                        SpatialIndex.InvalidateCachedObjects(removedIds, removeFromTypeIndex: true);

                    if (createdIds.Count > 0)
                        SpatialIndex.TryRegisterObjects(createdIds);
                }

                // LightingAreas forgets per-floor entries in both branches; removed ids also leave
                // its floor id list, edited ones stay listed and are rebuilt on next use.
                if (removedIds.Count > 0)
                    LightingAreas.ForgetFloorSources(removedIds, removeFromIdList: true);
                if (editedIds.Count > 0)
                    LightingAreas.ForgetFloorSources(editedIds, removeFromIdList: false);

                // The geometry extractor is cleared in full whenever at least one id resolved.
                GeometryExtractor.InvalidateCaches();

                _logger.Debug("ApplyJournalRawDelta created={0} removed={1} edited={2}",
                    createdIds.Count, removedIds.Count, editedIds.Count);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "ApplyJournalRawDelta failed");
            }
        }

        /// <summary>
        /// Narrower than RevalidateCaches: contour, material and batch state stay, no throttle
        /// applies and the snapshot is not touched.
        /// </summary>
        private void InvalidateCachesForUnresolvedRemoval()
        {
            SpatialIndex.InvalidateCaches();
            GeometryExtractor.InvalidateCaches();
            LightingAreas.InvalidateFloorObjectCache();
        }

        /// <summary>
        /// Blank ids, ids whose lookup throws and ids mapping to a non-positive value are skipped,
        /// so the result can be shorter than the input; duplicate results are kept.
        /// </summary>
        private static List<int> ResolveUniqueIds(Renga.IModel model, IReadOnlyList<string> uniqueIds)
        {
            var ids = new List<int>();
            if (model == null || uniqueIds == null || uniqueIds.Count == 0) return ids;

            foreach (var uniqueId in uniqueIds)
            {
                if (string.IsNullOrWhiteSpace(uniqueId)) continue;
                try
                {
                    // IModel.GetIdFromUniqueIdS — обратный IModelObject.UniqueIdS.
                    var id = model.GetIdFromUniqueIdS(uniqueId);
                    if (id > 0) ids.Add(id);
                }
                catch
                {
                }
            }

            return ids;
        }
    }
}
