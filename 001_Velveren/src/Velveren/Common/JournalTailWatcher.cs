/*
 * Polls a journal file on a timer, reads only the bytes appended since the last read, and turns
 * complete lines into batches of created, removed and edited ids handed to a callback. Start
 * records the current end of the file; each timer tick runs Poll under a lock, and Dispose stops
 * the timer under the same lock.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Velveren.Common
{
    /// <summary>
    /// Изменения из журнала проекта за один проход
    /// </summary>
    public class JournalDeltaBatch
    {
        public List<string> CreatedUniqueIds { get; } = new List<string>();
        public List<string> RemovedUniqueIds { get; } = new List<string>();
        public List<string> EditedUniqueIds { get; } = new List<string>();
        public List<string> EditedPropertyIds { get; } = new List<string>();
    }

    /// <summary>
    /// Читает строки, дописанные в журнал проекта, и отдает их пачками. Строка журнала:
    /// "Created|Removed|Edited Object &lt;uniqueId&gt;" или "Edited Property &lt;propertyId&gt;".
    /// </summary>
    public sealed class JournalTailWatcher : IDisposable
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Captures the verb, the kind and a 36-character hex-and-dash id with optional braces; the
        /// match may sit anywhere in the line, so a prefix or a trailing '\r' does not stop it.
        /// </summary>
        private static readonly Regex Line = new Regex(@"\b(Created|Removed|Edited)\s+(Object|Property)\s+\{?([0-9A-Fa-f-]{36})\}?");

        private readonly Action<JournalDeltaBatch> _onDeltaReady;
        private readonly int _debounceMs;
        private readonly int _maxLinesPerBuffer;
        private readonly object _sync = new object();
        private System.Threading.Timer _timer;
        private string _path;
        private long _offset;
        /// <summary>
        /// Text after the last newline, prepended to the next read so a line split across writes is
        /// parsed whole.
        /// </summary>
        private string _partial = "";

        public JournalTailWatcher(Action<JournalDeltaBatch> onDeltaReady, int debounceMs, int maxLinesPerBuffer)
        {
            _onDeltaReady = onDeltaReady;
            // Values below 10 ms or 1 line are raised to those minimums; the debounce is also the
            // polling period.
            _debounceMs = Math.Max(debounceMs, 10);
            _maxLinesPerBuffer = Math.Max(maxLinesPerBuffer, 1);
        }

        /// <summary>
        /// Начинает с конца файла: читаются только новые строки
        /// </summary>
        public void Start(string journalPath)
        {
            _path = journalPath;
            // Existing content is skipped; a missing file starts at 0, so everything it later
            // receives is read.
            _offset = File.Exists(journalPath) ? new FileInfo(journalPath).Length : 0;
            _timer = new System.Threading.Timer(_ => Poll(), null, _debounceMs, _debounceMs);
        }

        private void Poll()
        {
            // Serializes overlapping timer callbacks and Dispose around the offset and partial
            // line.
            lock (_sync)
            {
                try
                {
                    // A tick already waiting when Dispose ran sees the null timer and stops.
                    if (_timer == null || !File.Exists(_path)) return;
                    var length = new FileInfo(_path).Length;
                    // A file shorter than the offset is read again from the start.
                    if (length < _offset) _offset = 0;
                    if (length == _offset) return;
                    string text;
                    using (var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        stream.Seek(_offset, SeekOrigin.Begin);
                        var bytes = new byte[length - _offset];
                        var read = stream.Read(bytes, 0, bytes.Length);
                        // The offset moves by the bytes actually read, which may be fewer than
                        // requested.
                        _offset += read;
                        text = _partial + Encoding.UTF8.GetString(bytes, 0, read);
                    }
                    var lines = text.Split('\n');
                    _partial = lines[lines.Length - 1];
                    // Complete lines go out in groups of _maxLinesPerBuffer: 250 lines with a
                    // limit of 100 give three callbacks of 100, 100 and 50 lines. A batch may be
                    // empty if no line matched.
                    foreach (var chunk in lines.Take(lines.Length - 1).Select((l, i) => (l, i)).GroupBy(x => x.i / _maxLinesPerBuffer))
                    {
                        var batch = new JournalDeltaBatch();
                        foreach (var (line, _) in chunk) Add(batch, line);
                        _onDeltaReady?.Invoke(batch);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged and swallowed; the next tick tries again from the
                    // current offset.
                    logger.Debug(ex, "[NAV-JOURNAL] read failed");
                }
            }
        }

        private static void Add(JournalDeltaBatch batch, string line)
        {
            var m = Line.Match(line);
            if (!m.Success) return;
            var id = m.Groups[3].Value;
            // Any Property line goes to EditedPropertyIds whatever its verb; Object lines are
            // sorted by verb.
            var list = m.Groups[2].Value == "Property" ? batch.EditedPropertyIds
                : m.Groups[1].Value == "Created" ? batch.CreatedUniqueIds
                : m.Groups[1].Value == "Removed" ? batch.RemovedUniqueIds
                : batch.EditedUniqueIds;
            // Repeats within one batch are dropped; the comparison is case-sensitive.
            if (!list.Contains(id)) list.Add(id);
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }
    }
}
