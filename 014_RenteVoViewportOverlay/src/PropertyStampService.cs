/*
 * Keeps a queue of element-and-property stamp jobs fed by journal deltas and drains it in batches
 * through the import App. OnJournalRawDelta drops removed elements from the queue, enqueues each
 * created element once per active slot, and then asks the host to run a flush through the
 * scheduleFlush callback. FlushPending later snapshots the queue, groups entries by property and
 * value, and applies each group in one batch call. Only entries that were not ready or that failed
 * stay queued. Every access to the pending dictionary goes through _pendingLock, but the batch
 * calls run outside it.
 */
using System.Diagnostics;
using Velveren.Common;
using Velveren.Import.Renga;
using Velveren.Interface;
using NLog;
using Newtonsoft.Json.Linq;

namespace RenteVo.ViewportOverlay;

/// <summary>
/// Application: очередь и планирование проставления (push дельт журнала, валидация настроек).
/// Импорт Renga — через <see cref="App"/>; HTTP RPC не используется. После создания элементов
/// проставление запускается немедленно; точки входа переобращения — только WakePending / catalog edit.
/// </summary>
internal sealed partial class PropertyStampService : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Age is measured from CreatedAtUtc, not from the attempt count. PruneExpiredPending drops
    /// older entries at the start of each flush, however few attempts they have had.
    /// </summary>
    private static readonly TimeSpan PendingExpiry = TimeSpan.FromMinutes(10);

    private readonly Configuration<HostSharedSettings> _cfg;
    /// <summary>
    /// Host callback that arranges a later FlushPending call. It is required, so null throws in the
    /// constructor, and every invocation happens outside _pendingLock.
    /// </summary>
    private readonly Action _scheduleFlush;
    private readonly Action? _onPropertyCatalogEdited;
    private readonly object _pendingLock = new();
    /// <summary>
    /// Keyed by MakePendingKey, so an element holds at most one entry per property. Keys compare
    /// case-insensitively, so ids that differ only in letter case count as the same job.
    /// </summary>
    private readonly Dictionary<string, PendingStampItem> _pending = new(StringComparer.OrdinalIgnoreCase);

    public PropertyStampService(App? import, Configuration<HostSharedSettings> cfg, Action scheduleFlush, Action? onPropertyCatalogEdited = null)
    {
        // _import may be null. In that case creations are ignored and FlushPending returns false
        // without touching the queue.
        _import = import;
        _cfg = cfg;
        _scheduleFlush = scheduleFlush ?? throw new ArgumentNullException(nameof(scheduleFlush));
        _onPropertyCatalogEdited = onPropertyCatalogEdited;
    }

    public void OnJournalRawDelta(Message message)
    {
        try
        {
            // A null payload parses as an empty object, and any missing key yields an empty list.
            // With nothing listed, the method returns early below.
            var payload = JObject.Parse(message.Payload ?? "{}");
            var created = payload["createdUniqueIds"]?.ToObject<List<string>>() ?? new List<string>();
            var removed = payload["removedUniqueIds"]?.ToObject<List<string>>() ?? new List<string>();
            var edited = payload["editedUniqueIds"]?.ToObject<List<string>>() ?? new List<string>();
            var editedPropertyIds = payload["editedPropertyIds"]?.ToObject<List<string>>() ?? new List<string>();
            // Catalog edits are handled before the early return, so a delta that carries only
            // property edits still drops the enum caches.
            if (editedPropertyIds.Count > 0)
            {
                NotePropertyCatalogEdits(editedPropertyIds);
            }

            if (created.Count == 0 && removed.Count == 0 && edited.Count == 0)
            {
                return;
            }

            Logger.Debug(
                "[PropertyStamp] journal delta created={CreatedCount} removed={RemovedCount} edited={EditedCount}",
                created.Count,
                removed.Count,
                edited.Count);

            // Removals run before creations, so an id listed in both ends up queued again instead
            // of dropped.
            if (removed.Count > 0)
            {
                RemoveUniqueIds(removed, "journal");
            }

            if (created.Count > 0)
            {
                var slots = TryReadActiveStampSlots();
                // This check comes after the removals, so removed ids are still dequeued when
                // stamping is off or no import is available.
                if (_import == null || slots.Count == 0)
                {
                    Logger.Debug("[PropertyStamp] creation ignored: stamp settings empty or import unavailable");
                    return;
                }

                // Each created id is queued once per slot. For example, three ids and two slots
                // give six entries, keyed by id and property.
                foreach (var slot in slots)
                {
                    EnqueueCreatedUniqueIds(created, slot.PropertyId, slot.SelectedValue, "journal");
                }
            }
        }
        catch (Exception ex)
        {
            // Any parse or enqueue error is logged as a warning and swallowed, so the journal
            // caller never receives an exception.
            Logger.Warn(ex, "PropertyStampService.OnJournalRawDelta failed");
        }
    }

    private void NotePropertyCatalogEdits(IReadOnlyList<string> editedPropertyIds)
    {
        if (_import == null || editedPropertyIds.Count == 0)
            return;

        // The tracked set holds the configured slot properties plus the built-in workset property.
        // The workset property is added even when no slot names it.
        var tracked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var slot in PropertyStampSettingsHelper.GetNormalizedSlots(_cfg.ConfigObject?.Experimental))
        {
            var pid = slot.PropertyId?.Trim();
            if (!string.IsNullOrWhiteSpace(pid))
                tracked.Add(pid);
        }

        tracked.Add(App.BuiltInWorksetPropertyId);

        var catalogTouched = false;
        foreach (var raw in editedPropertyIds)
        {
            var pid = raw?.Trim();
            if (string.IsNullOrWhiteSpace(pid) || !tracked.Contains(pid))
                continue;

            // A tracked id that is not a GUID is skipped silently, because the cache is dropped by
            // Guid.
            if (!Guid.TryParse(pid, out var propertyId))
                continue;

            _import.InvalidateStampEnumLabelsCache(propertyId);
            catalogTouched = true;
            Logger.Debug("[PropertyStamp] enum cache dropped for property {PropertyId}", pid);
        }

        // The callback fires at most once per call, however many property caches were dropped.
        if (catalogTouched)
            _onPropertyCatalogEdited?.Invoke();
    }

    private List<PropertyStampSlotSettings> TryReadActiveStampSlots()
    {
        var ex = _cfg.ConfigObject?.Experimental;
        // Returns an empty list when the toolbar flag is off or missing, which callers treat as
        // "nothing to stamp".
        if (ex?.ViewportToolbarEnabled != true)
            return new List<PropertyStampSlotSettings>();

        var slots = PropertyStampSettingsHelper.GetNormalizedSlots(ex);
        // Fallback for when no slots are configured. If a project is open and the built-in workset
        // property is registered, one workset slot is added using PropertyStampSelectedValue.
        // Errors from this probe are only debug-logged and leave the list empty.
        if (slots.Count == 0 && _import != null)
        {
            try
            {
                if (_import.HasProject() && App.IsBuiltInWorksetPropertyRegistered(_import.GetProject()?.PropertyManager))
                {
                    slots.Add(new PropertyStampSlotSettings
                    {
                        PropertyId = App.BuiltInWorksetPropertyId,
                        SelectedValue = ex.PropertyStampSelectedValue ?? string.Empty,
                    });
                }
            }
            catch (Exception ex2)
            {
                Logger.Debug(ex2, "[PropertyStamp] TryReadActiveStampSlots auto-detect built-in workset");
            }
        }

        var result = new List<PropertyStampSlotSettings>();
        foreach (var slot in slots)
        {
            var propertyId = slot.PropertyId?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(propertyId))
                continue;

            var selectedValue = slot.SelectedValue ?? string.Empty;
            // Workset labels get their own normalisation before the general stamp-value
            // normalisation. A slot whose value ends up blank is dropped, so an empty selection
            // never queues anything.
            if (App.IsBuiltInWorksetPropertyId(propertyId))
                selectedValue = App.NormalizeBuiltInWorksetLabel(selectedValue);
            selectedValue = App.NormalizeStampValue(selectedValue);
            if (string.IsNullOrWhiteSpace(selectedValue))
                continue;

            result.Add(new PropertyStampSlotSettings
            {
                PropertyId = propertyId,
                SelectedValue = selectedValue,
            });
        }

        return result;
    }

    private static string MakePendingKey(string uniqueId, string propertyId)
        => $"{Velveren.Import.Renga.App.NormalizeUniqueIdKey(uniqueId)}\0{(propertyId ?? string.Empty).Trim()}";

    private bool IsStampEnabled()
        => _cfg.ConfigObject?.Experimental?.ViewportToolbarEnabled ?? false;

    private void RemoveUniqueIds(IReadOnlyList<string> uniqueIds, string source)
    {
        lock (_pendingLock)
        {
            foreach (var uniqueId in uniqueIds)
            {
                var normalized = Velveren.Import.Renga.App.NormalizeUniqueIdKey(uniqueId);
                if (string.IsNullOrEmpty(normalized))
                    continue;

                // Matches either a bare normalised id or any "<id>\0<property>" key, so every
                // property queued for that element is removed. ToList copies the matches first,
                // because removing from a Dictionary while enumerating its keys would throw. Each
                // id scans the whole queue.
                foreach (var key in _pending.Keys
                    .Where(k => string.Equals(k, normalized, StringComparison.OrdinalIgnoreCase)
                        || k.StartsWith(normalized + "\0", StringComparison.OrdinalIgnoreCase))
                    .ToList())
                {
                    if (_pending.Remove(key))
                    {
                        Logger.Debug("[PropertyStamp] dequeue removed uniqueId={UniqueId}, source={Source}", key, source);
                    }
                }
            }
        }
    }

    private void EnqueueCreatedUniqueIds(IReadOnlyList<string> createdUniqueIds, string propertyId, string value, string source)
    {
        var added = 0;
        var duplicate = 0;
        // One timestamp is shared by the whole call, so items from one delta expire together.
        var createdAtUtc = DateTime.UtcNow;
        var trimmedProperty = propertyId.Trim();
        lock (_pendingLock)
        {
            foreach (var rawUniqueId in createdUniqueIds)
            {
                if (string.IsNullOrWhiteSpace(rawUniqueId))
                    continue;

                var key = MakePendingKey(rawUniqueId, trimmedProperty);
                var normalized = Velveren.Import.Renga.App.NormalizeUniqueIdKey(rawUniqueId);
                if (string.IsNullOrEmpty(normalized))
                    continue;

                // An existing key wins: its value, timestamp and attempt count stay as they were,
                // and the duplicate is only counted. A second creation of an already queued
                // element therefore does not extend its expiry.
                if (_pending.TryGetValue(key, out var existing))
                {
                    duplicate++;
                    Logger.Debug(
                        "[PropertyStamp] enqueue duplicate key={Key}, source={Source}, snapshotPropertyId={PropertyId}, snapshotValue='{Value}', attempts={Attempts}",
                        key,
                        source,
                        existing.PropertyId,
                        existing.Value,
                        existing.Attempts);
                    continue;
                }

                _pending[key] = new PendingStampItem
                {
                    UniqueId = normalized,
                    PropertyId = trimmedProperty,
                    Value = value,
                    Source = source,
                    CreatedAtUtc = createdAtUtc,
                };
                added++;
                Logger.Debug(
                    "[PropertyStamp] enqueue ready key={Key}, source={Source}, snapshotPropertyId={PropertyId}, snapshotValue='{Value}'",
                    key,
                    source,
                    trimmedProperty,
                    value);
            }
        }

        // A flush is scheduled only when something new was queued, and only after the lock is
        // released.
        if (added > 0)
        {
            Logger.Debug(
                "[PropertyStamp] enqueue summary source={Source}, added={Added}, duplicate={Duplicate}, pending total={Total}, ready on creation",
                source,
                added,
                duplicate,
                GetPendingCount());
            _scheduleFlush();
        }
    }

    /// <summary>
    /// Reads the count under the lock. The answer can change as soon as the lock is released.
    /// </summary>
    public bool HasPending => GetPendingCount() > 0;

    /// <summary>Сигнал разбудить очередь после внешнего изменения.</summary>
    public void OnStampValueChanged(string? propertyId = null)
    {
        WakePending("valueChanged", propertyId);
    }

    public void WakePending(string source, string? propertyId = null)
    {
        // With an empty queue nothing is scheduled. propertyId appears only in the log line, so
        // every pending item is woken, not just those for that property.
        if (GetPendingCount() == 0)
            return;

        Logger.Debug("[PropertyStamp] wake pending source={Source}, propertyId={PropertyId}, pending total={Total}",
            source,
            propertyId ?? "*",
            GetPendingCount());
        _scheduleFlush();
    }

    public bool FlushPending()
    {
        var threadId = Thread.CurrentThread.ManagedThreadId;
        var requestRetry = false;
        var flushTotalSw = PropertyStampPerf.Start();
        var batchMs = 0L;
        try
        {
            // The return value means "call again later". It is false when there is no import,
            // stamping is off, or nothing is queued. It is true when any item was not ready or
            // failed, or when an exception escaped.
            if (_import == null)
                return false;

            var activeSlots = TryReadActiveStampSlots();
            // Turning the toolbar off discards all queued work instead of keeping it for later.
            if (!IsStampEnabled())
            {
                Logger.Debug("[PropertyStamp] flush skipped: stamp disabled, clear pending, thread={ThreadId}", threadId);
                ClearPending();
                return false;
            }

            PruneExpiredPending();

            List<PendingStampItem> snapshot;
            // The snapshot is taken under the lock and each item's Attempts is bumped here, once
            // per flush. The batch calls below run without the lock, so journal deltas can add or
            // remove items while they run.
            lock (_pendingLock)
            {
                if (_pending.Count == 0)
                    return false;

                snapshot = new List<PendingStampItem>(_pending.Count);
                foreach (var item in _pending.Values)
                {
                    item.Attempts++;
                    snapshot.Add(item);
                }
            }

            if (Logger.IsDebugEnabled)
                Logger.Debug("[PropertyStamp] flush start thread={ThreadId}, pending={Count}, activeSlots={SlotCount}",
                    threadId,
                    snapshot.Count,
                    activeSlots.Count);

            // Maps pending keys to items. It is used only to report attempt numbers in trace
            // lines.
            var lookupByUniqueId = new Dictionary<string, PendingStampItem>(snapshot.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var item in snapshot)
            {
                lookupByUniqueId[MakePendingKey(item.UniqueId, item.PropertyId)] = item;
            }

            var applied = 0;
            var skipped = 0;
            var notReady = 0;
            var failed = 0;
            // Items group when they share the property (case-insensitive) and the value
            // (case-sensitive). For example, A and B with p1/"X" plus C with p1/"Y" give two batch
            // calls: [A, B] and [C].
            foreach (var group in snapshot.GroupBy(item => new StampGroupKey(item.PropertyId, item.Value)))
            {
                var groupUniqueIds = new List<string>(group.Count());
                var attemptMax = 0;
                foreach (var item in group)
                {
                    groupUniqueIds.Add(item.UniqueId);
                    if (item.Attempts > attemptMax)
                        attemptMax = item.Attempts;
                }

                if (Logger.IsDebugEnabled)
                    Logger.Debug(
                        "[PropertyStamp] flush group count={Count}, snapshotPropertyId={PropertyId}, snapshotValue='{Value}', attemptMax={AttemptMax}",
                        groupUniqueIds.Count,
                        group.Key.PropertyId,
                        group.Key.Value,
                        attemptMax);

                var batchSw = Stopwatch.StartNew();
                var batchResult = _import.ApplyPropertyStampBatch(groupUniqueIds, group.Key.PropertyId, group.Key.Value, true);
                // ElapsedMilliseconds is read while the stopwatch is still running, so batchMs
                // sums only the time spent inside the batch calls.
                batchMs += batchSw.ElapsedMilliseconds;
                applied += batchResult.AppliedUniqueIds.Count;
                skipped += batchResult.SkippedUniqueIds.Count;
                notReady += batchResult.PendingUniqueIds.Count;
                failed += batchResult.FailedUniqueIds.Count;

                // Applied and skipped ids are removed from the queue. Failed and not-ready ids
                // stay there for the next flush until they expire.
                foreach (var uniqueId in batchResult.AppliedUniqueIds)
                {
                    RemovePending(uniqueId, group.Key.PropertyId);
                    if (Logger.IsTraceEnabled)
                    {
                        var key = MakePendingKey(uniqueId, group.Key.PropertyId);
                        lookupByUniqueId.TryGetValue(key, out var item);
                        Logger.Trace("[PropertyStamp] applied uniqueId={UniqueId}, attempt={Attempt}", uniqueId, item?.Attempts ?? 0);
                    }
                }

                foreach (var uniqueId in batchResult.SkippedUniqueIds)
                {
                    RemovePending(uniqueId, group.Key.PropertyId);
                    if (Logger.IsTraceEnabled)
                        Logger.Trace("[PropertyStamp] skipped uniqueId={UniqueId}", uniqueId);
                }

                // Failed ids are only traced here. They remain queued and make the method return
                // true.
                foreach (var uniqueId in batchResult.FailedUniqueIds)
                {
                    if (Logger.IsTraceEnabled)
                    {
                        var key = MakePendingKey(uniqueId, group.Key.PropertyId);
                        lookupByUniqueId.TryGetValue(key, out var item);
                        Logger.Trace("[PropertyStamp] failed keep pending uniqueId={UniqueId}, attempt={Attempt}", uniqueId, item?.Attempts ?? 0);
                    }
                }

                foreach (var uniqueId in batchResult.PendingUniqueIds)
                {
                    if (Logger.IsTraceEnabled)
                    {
                        var key = MakePendingKey(uniqueId, group.Key.PropertyId);
                        lookupByUniqueId.TryGetValue(key, out var item);
                        Logger.Trace("[PropertyStamp] not ready uniqueId={UniqueId}, attempt={Attempt}", uniqueId, item?.Attempts ?? 0);
                    }
                    requestRetry = true;
                }
            }

            // This count is read after the batches, so it can include items that were enqueued
            // during this flush.
            var queueLeft = GetPendingCount();
            Logger.Debug(
                "[PropertyStamp] flush end applied={Applied}, skipped={Skipped}, pending={Pending}, failed={Failed}, queue left={QueueLeft}",
                applied,
                skipped,
                notReady,
                failed,
                queueLeft);

            PropertyStampPerf.Log(
                "flush",
                flushTotalSw,
                $"pending={snapshot.Count} applied={applied} skipped={skipped} retry={notReady + failed} batchMs={batchMs} queueLeft={queueLeft}");

            return requestRetry || notReady > 0 || failed > 0;
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "[PropertyStamp] FlushPending failed, thread={ThreadId}", threadId);
            // An exception returns true so the caller tries again. Attempts already incremented in
            // this flush stay incremented.
            return true;
        }
    }

    private void PruneExpiredPending()
    {
        var now = DateTime.UtcNow;
        // For example, an entry created at 12:00 UTC is pruned by the first flush after 12:10.
        var expiredBefore = now - PendingExpiry;
        lock (_pendingLock)
        {
            var expired = new List<string>();
            foreach (var pair in _pending)
            {
                if (pair.Value.CreatedAtUtc < expiredBefore)
                    expired.Add(pair.Key);
            }

            // Removal happens in a second pass because a Dictionary cannot be modified while it is
            // being enumerated.
            foreach (var uniqueId in expired)
            {
                _pending.Remove(uniqueId);
                Logger.Debug("Property stamp expired pending key={Key}", uniqueId);
            }
        }
    }

    private int GetPendingCount()
    {
        lock (_pendingLock)
        {
            return _pending.Count;
        }
    }

    private void RemovePending(string uniqueId, string propertyId)
    {
        lock (_pendingLock)
        {
            _pending.Remove(MakePendingKey(uniqueId, propertyId));
        }
    }

    private void ClearPending()
    {
        lock (_pendingLock)
        {
            _pending.Clear();
        }
    }

    public void Dispose()
    {
        // Only the queue is cleared; the callbacks and _import are left as they are.
        ClearPending();
    }

    private readonly struct StampGroupKey : IEquatable<StampGroupKey>
    {
        public StampGroupKey(string propertyId, string value)
        {
            // Nulls become empty strings, so grouping and hashing never see null.
            PropertyId = propertyId ?? string.Empty;
            Value = value ?? string.Empty;
        }

        public string PropertyId { get; }
        public string Value { get; }

        public bool Equals(StampGroupKey other)
        {
            return string.Equals(PropertyId, other.PropertyId, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(Value, other.Value, StringComparison.Ordinal);
        }

        public override bool Equals(object? obj) => obj is StampGroupKey key && Equals(key);

        /// <summary>
        /// The hash uses the same comparers as Equals, so keys that are equal by that rule always
        /// hash alike.
        /// </summary>
        public override int GetHashCode()
            => StringComparer.OrdinalIgnoreCase.GetHashCode(PropertyId) ^ StringComparer.Ordinal.GetHashCode(Value);
    }

    private sealed class PendingStampItem
    {
        public string UniqueId { get; init; } = string.Empty;
        public string PropertyId { get; init; } = string.Empty;
        public string Value { get; init; } = string.Empty;
        public string Source { get; init; } = string.Empty;
        public DateTime CreatedAtUtc { get; init; }
        /// <summary>
        /// Incremented under _pendingLock in each FlushPending snapshot. In this class it is read
        /// only for logging.
        /// </summary>
        public int Attempts { get; set; }
    }
}
