/*
 * Turns NLog events of level Error and above into statistics records. ErrorStatTarget passes each
 * event to ErrorStatSink, which sanitizes and truncates the text, drops repeats of the same
 * logger, message and exception type within 15 minutes, and caps sends at 20 per hourly window,
 * emitting one cap notice when the limit is hit. Records produced before Attach supplies the
 * accumulator, instance GUID and payload merger wait in a small queue and are sent once Attach
 * runs. Failures are swallowed so logging itself is not interrupted.
 */
using Velveren.Interface;
using NLog;
using NLog.Targets;

namespace RenteVo.Renga.Statistic;

/// <summary>
/// Streams NLog "Error" entries (and above) through the shared DataAccumulator as PluginData rows.
/// </summary>
[Target("ErrorStat")]
internal sealed class ErrorStatTarget : Target
{
    public ErrorStatTarget() { Name = "errorStat"; }

    protected override void Write(LogEventInfo logEvent)
    {
        ErrorStatSink.Enqueue(logEvent);
    }
}

internal static class ErrorStatSink
{
    /// <summary>
    /// Before Attach, Pending keeps at most this many records, and the oldest are dropped first.
    /// </summary>
    private const int MaxPending = 20;
    private const int MaxPerHour = 20;
    private static readonly TimeSpan DedupWindow = TimeSpan.FromMinutes(15);
    private static readonly object Gate = new();
    private static readonly System.Collections.Concurrent.ConcurrentQueue<PluginData> Pending = new();
    /// <summary>
    /// Maps each dedup key to its last accepted time; it is guarded by Gate like the window fields
    /// below.
    /// </summary>
    private static readonly Dictionary<string, DateTime> LastSentUtc = new(StringComparer.Ordinal);

    private static DataAccumulator? Accumulator;
    private static Guid Instance;
    private static Func<string, string>? MergePayload;
    private static DateTime WindowStartUtc = DateTime.UtcNow;
    private static int WindowCount;
    private static bool SentCap;

    public static void Attach(DataAccumulator accumulator, Guid instance, Func<string, string> mergePayload)
    {
        lock (Gate)
        {
            Accumulator = accumulator;
            Instance = instance;
            MergePayload = mergePayload;
        }

        while (Pending.TryDequeue(out var data))
            TrySend(data);
    }

    public static void Enqueue(LogEventInfo logEvent)
    {
        try
        {
            if (logEvent is null || logEvent.Level < LogLevel.Error) return;

            var logger = logEvent.LoggerName ?? "";
            // Events from the accumulator or from this sink are skipped, so errors logged while
            // sending statistics do not produce more statistics.
            if (ShouldSkip(logger)) return;

            var message = LogErrorSanitize.Truncate(LogErrorSanitize.Text(logEvent.FormattedMessage), 400);
            var exType = logEvent.Exception?.GetType().Name;
            var exMessage = logEvent.Exception is null ? "" : LogErrorSanitize.Truncate(LogErrorSanitize.Text(logEvent.Exception.ToString()), 1500);

            // The key leaves out the exception text and stack, so the same message and exception
            // type with different traces counts as a repeat.
            var key = logger + "\n" + message + "\n" + exType;
            var now = DateTime.UtcNow;

            string payload;
            lock (Gate)
            {
                // The window is fixed, not sliding: if it starts at minute 0 and 20 events are
                // accepted by minute 20, every later event is muted until one arrives at minute 60
                // or later and resets the count and the cap flag.
                if (now - WindowStartUtc >= TimeSpan.FromHours(1))
                {
                    WindowStartUtc = now;
                    WindowCount = 0;
                    SentCap = false;
                }

                // A duplicate inside the dedup window is dropped without counting toward the
                // hourly cap.
                if (LastSentUtc.TryGetValue(key, out var last) && now - last < DedupWindow)
                    return;

                if (WindowCount >= MaxPerHour)
                {
                    // SentCap limits the notice to one per window, and the notice is not counted
                    // toward the cap.
                    if (!SentCap)
                    {
                        SentCap = true;
                        TrySend(BuildData("Host", "LogErrorCap",
                            System.Text.Json.JsonSerializer.Serialize(new { v = 1, muted = "log_error_cap", cap = MaxPerHour })));
                    }
                    return;
                }

                WindowCount++;
                LastSentUtc[key] = now;
                // Pruning starts only above 200 keys and removes only keys older than the dedup
                // window, so the map can stay above 200.
                if (LastSentUtc.Count > 200) PruneOld(now);
            }

            payload = System.Text.Json.JsonSerializer.Serialize(new
            {
                v = 1,
                kind = "log_error",
                level = logEvent.Level.Name,
                logger,
                message,
                exType,
                ex = exMessage
            });

            TrySend(BuildData(PluginFromLogger(logger), "LogError", payload));
        }
        catch
        {
            // never disturb the logging host
        }
    }

    private static bool ShouldSkip(string loggerName)
    {
        return loggerName.Contains("DataAccumulator", StringComparison.Ordinal)
               || loggerName.Contains("ErrorStat", StringComparison.Ordinal);
    }

    /// <summary>
    /// For example, "RenteVo.Foo.Bar" maps to "Foo"; loggers under RenteVo.Renga and unknown
    /// prefixes map to "Host".
    /// </summary>
    private static string PluginFromLogger(string loggerName)
    {
        // This check must come before the broader prefix below, which also matches these names.
        if (loggerName.StartsWith("RenteVo.Renga", StringComparison.Ordinal))
            return "Host";
        if (loggerName.StartsWith("RenteVo.", StringComparison.Ordinal))
        {
            // Because of dot > 0, a remainder that starts with a dot or has no dot is returned
            // whole, and an empty remainder gives an empty name.
            var rest = loggerName["RenteVo.".Length..];
            var dot = rest.IndexOf('.');
            return dot > 0 ? rest[..dot] : rest;
        }
        if (loggerName.StartsWith("Velveren.Import", StringComparison.Ordinal))
            return "Import";
        if (loggerName.StartsWith("Velveren.Common", StringComparison.Ordinal))
            return "Common";
        return "Host";
    }

    private static PluginData BuildData(string plugin, string action, string payload)
    {
        return new PluginData
        {
            Instance = Instance,
            DateTime = DateTime.UtcNow,
            PluginName = plugin,
            PluginAction = action,
            AdditionalData = payload
        };
    }

    /// <summary>
    /// Copies the attached values under Gate and works outside the lock. Before Attach the record
    /// is parked in Pending; after it, the attached instance replaces the record's own, the merger
    /// rewrites the payload and the accumulator receives the record. Errors such as a disposed
    /// accumulator are swallowed.
    /// </summary>
    private static void TrySend(PluginData data)
    {
        DataAccumulator? accumulator;
        Func<string, string>? merge;
        Guid instance;
        lock (Gate)
        {
            accumulator = Accumulator;
            merge = MergePayload;
            instance = Instance;
        }

        if (accumulator is null)
        {
            // Drops the oldest records until there is room, so the count stays at MaxPending after
            // the enqueue.
            while (Pending.Count >= MaxPending && Pending.TryDequeue(out _)) { }
            Pending.Enqueue(data);
            return;
        }

        try
        {
            data.Instance = instance;
            if (merge is not null)
                data.AdditionalData = merge(data.AdditionalData);
            accumulator.AddData(data);
        }
        catch
        {
            // swallow
        }
    }

    private static void PruneOld(DateTime now)
    {
        var cutoff = now - DedupWindow;
        var dropped = new List<string>();
        foreach (var kv in LastSentUtc)
        {
            if (kv.Value < cutoff) dropped.Add(kv.Key);
        }
        foreach (var k in dropped)
            LastSentUtc.Remove(k);
    }
}
