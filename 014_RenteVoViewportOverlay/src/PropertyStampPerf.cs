/*
 * Times the property-stamp phases with Stopwatch and writes each result as one NLog Debug line
 * under a shared "[PropertyStamp:perf]" prefix. Callers get a running stopwatch from Start, and
 * Log stops it and logs the milliseconds. LogMs logs a duration measured elsewhere.
 * BuildAccumulator collects per-phase totals and counts over a build and emits them together as a
 * single "build" line.
 */
using System.Diagnostics;
using NLog;

namespace RenteVo.ViewportOverlay;

/// <summary>
/// Диагностика производительности проставления свойств (только NLog Debug). Тяжёлые фазы:
/// flush.batchMs, build.navScanMs в логе — ищите в файле по префиксам ниже.
/// </summary>
internal static class PropertyStampPerf
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public static Stopwatch Start() => Stopwatch.StartNew();

    public static void Log(string phase, Stopwatch sw, string detail)
    {
        // Log stops the stopwatch itself, so callers need not stop it first. Later reads of the
        // same stopwatch keep the logged value until it is restarted.
        sw.Stop();
        Logger.Debug("[PropertyStamp:perf] {Phase} {ElapsedMs}ms {Detail}", phase, sw.ElapsedMilliseconds, detail);
    }

    public static void LogMs(string phase, long elapsedMs, string detail) =>
        Logger.Debug("[PropertyStamp:perf] {Phase} {ElapsedMs}ms {Detail}", phase, elapsedMs, detail);

    internal sealed class BuildAccumulator
    {
        public long DescriptorMs;
        public long SelectionMs;
        public long NavScanMs;
        public int NavScanCalls;
        public int SlotCount;
        /// <summary>
        /// These start at -1 rather than 0, so a build line shows -1 for a count that nothing
        /// assigned.
        /// </summary>
        public int PropertyCount = -1;
        public int ObjectCount = -1;

        public void LogTotal(Stopwatch totalSw)
        {
            // The total stopwatch is stopped here, so the "build" line's milliseconds cover
            // everything up to this call.
            totalSw.Stop();
            LogMs(
                "build",
                totalSw.ElapsedMilliseconds,
                $"slots={SlotCount} descriptorMs={DescriptorMs} selectionMs={SelectionMs} navScanMs={NavScanMs} navCalls={NavScanCalls} propertyCount={PropertyCount} objectCount={ObjectCount}");
        }
    }
}
