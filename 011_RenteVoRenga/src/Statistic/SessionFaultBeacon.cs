/*
 * Detects sessions that ended without a clean stop by keeping a JSON marker file in the temp
 * folder. NoteStart reports any marker left by an earlier process as a SessionFault record, then
 * writes a new marker for the current process. NoteCleanStop deletes the marker, so only a run
 * that skipped that call leaves one behind. Each step swallows its own errors.
 */
using Velveren.Interface;

namespace RenteVo.Renga.Statistic;

/// <summary>
/// Маркер сессии во временной папке: если при старте остался маркер прошлого запуска,
/// отправляется событие о некорректном завершении.
/// </summary>
internal static class SessionFaultBeacon
{
    private const string FileName = "session.marker";

    public static void NoteStart(DataAccumulator accumulator, Guid instance, string hostVersion, string rengaVersion)
    {
        try
        {
            var path = MarkerPath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // Reporting must come before the marker is overwritten, because the report reads the
            // previous run's data from it.
            if (File.Exists(path))
                TryReport(accumulator, instance, path);

            WriteMarker(path, hostVersion, rengaVersion);
        }
        catch { }
    }

    public static void NoteCleanStop()
    {
        try
        {
            var path = MarkerPath();
            if (File.Exists(path))
                File.Delete(path);
        }
        catch { }
    }

    private static void TryReport(DataAccumulator accumulator, Guid instance, string path)
    {
        if (accumulator is null || instance == Guid.Empty) return;

        string started = "", host = "", renga = "";
        int pid = 0;
        try
        {
            var raw = File.ReadAllText(path);
            var marker = System.Text.Json.JsonSerializer.Deserialize<Marker>(raw);
            if (marker is not null)
            {
                if (marker.Pid == Environment.ProcessId) return; // мы сами были до этого — маяк от нас же
                started = marker.StartedUtc ?? "";
                host = marker.HostVersion ?? "";
                renga = marker.RengaVersion ?? "";
                pid = marker.Pid;
            }
        }
        catch { }

        // An unreadable or malformed marker still produces a report, with empty versions and a
        // previous process id of 0.
        accumulator.Add(instance, "Host", "SessionFault", new
        {
            v = 1,
            muted = "session_unclean",
            startedUtc = started,
            hostVersion = host,
            rengaVersion = renga,
            prevPid = pid
        });
    }

    private static void WriteMarker(string path, string hostVersion, string rengaVersion)
    {
        var payload = new Marker
        {
            StartedUtc = DateTime.UtcNow.ToString("o"),
            HostVersion = hostVersion ?? "",
            RengaVersion = rengaVersion ?? "",
            Pid = Environment.ProcessId
        };
        var raw = System.Text.Json.JsonSerializer.Serialize(payload);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, raw);
        // The content is written to a side file and then moved over the marker, so the marker is
        // replaced by one rename instead of being rewritten in place.
        File.Move(tmp, path, overwrite: true);
    }

    private static string MarkerPath()
    {
        var tmp = Path.GetTempPath();
        return Path.Combine(tmp, "Obtador", FileName);
    }

    /// <summary>
    /// The shape that WriteMarker serializes; StartedUtc holds a round-trip ISO 8601 timestamp
    /// string.
    /// </summary>
    private sealed class Marker
    {
        public string StartedUtc { get; set; }
        public string HostVersion { get; set; }
        public string RengaVersion { get; set; }
        public int Pid { get; set; }
    }
}
