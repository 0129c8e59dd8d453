/*
 * Buffers statistics records in a concurrent queue and sends them in batches as one signed JSON
 * POST, either on a periodic timer or once the buffer reaches its size limit. Each flush drains
 * the whole queue. A batch that fails to send is appended as one JSON line to a backup file, and
 * RestoreFromBackupAsync returns those batches to the caller and deletes the file. A flag plus a
 * semaphore keep at most one flush running at a time, and disposal stops the timer before one
 * final flush.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using NLog;

namespace RenteVo.Renga.Statistic;

/// <summary>
/// One statistics record; AdditionalData carries a JSON string, and DateTime defaults to the UTC
/// time of construction.
/// </summary>
public class PluginData
{
    public required Guid Instance { get; set; }
    public DateTime DateTime { get; set; } = DateTime.UtcNow;
    public string PluginName { get; set; } = string.Empty;
    public string PluginAction { get; set; } = string.Empty;
    public string AdditionalData { get; set; } = string.Empty;
}

public sealed class DataAccumulator : IAsyncDisposable
{
    private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    private readonly HttpClient _httpClient;
    private readonly ConcurrentQueue<PluginData> _dataBuffer = new();
    private readonly string _apiEndpoint;
    private readonly string _backupFilePath;
    private readonly TimeSpan _flushInterval;
    private readonly int _maxBufferSize;
    private readonly SemaphoreSlim _flushLock = new(1, 1);
    private readonly System.Threading.Timer _flushTimer;
    /// <summary>
    /// Set only after the final flush in DisposeAsync, so that flush still passes its own disposed
    /// check.
    /// </summary>
    private volatile bool _isDisposed;
    /// <summary>
    /// 0 when idle and 1 while a flush runs; it is swapped atomically so overlapping triggers
    /// return at once instead of waiting.
    /// </summary>
    private int _flushInProgress;

    public DataAccumulator(HttpClient httpClient, string apiEndpoint, string backupDirectory,
        TimeSpan flushInterval, int maxBufferSize = 1000)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _apiEndpoint = apiEndpoint ?? throw new ArgumentNullException(nameof(apiEndpoint));
        _flushInterval = flushInterval;
        _maxBufferSize = maxBufferSize;

        Directory.CreateDirectory(backupDirectory);
        _backupFilePath = Path.Combine(backupDirectory, "stat_backup.jsonl");

        // The first tick comes after one interval and then every interval; callbacks run on pool
        // threads.
        _flushTimer = new System.Threading.Timer(FlushCallback, null, flushInterval, flushInterval);
    }

    public void AddData(PluginData data)
    {
        if (_isDisposed)
            throw new ObjectDisposedException(nameof(DataAccumulator));

        if (data == null)
            throw new ArgumentNullException(nameof(data));

        _dataBuffer.Enqueue(data);

        // Reaching the limit starts a background flush that is not awaited; if a flush is already
        // running, the request returns and the queue keeps growing until the next trigger.
        if (_dataBuffer.Count >= _maxBufferSize)
        {
            _ = Task.Run(() => TryFlushAsync());
        }
    }

    /// <summary>
    /// Cross-plugin accumulator hook.
    /// </summary>
    public void Add(Guid instance, string pluginName, string pluginAction, object additionalData)
    {
        // The object is serialized to JSON text here, so AddData and the backup file only ever see
        // strings.
        var data = new PluginData
        {
            Instance = instance,
            DateTime = DateTime.UtcNow,
            PluginName = pluginName,
            PluginAction = pluginAction,
            AdditionalData = JsonSerializer.Serialize(additionalData)
        };

        AddData(data);
    }

    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        if (_isDisposed)
            throw new ObjectDisposedException(nameof(DataAccumulator));

        // Any concurrent caller returns immediately, including a direct FlushAsync call, without
        // waiting for the running flush to finish.
        if (Interlocked.CompareExchange(ref _flushInProgress, 1, 0) != 0)
            return;

        try
        {
            await _flushLock.WaitAsync(cancellationToken);

            var dataToSend = new List<PluginData>();
            // Takes whatever is queued at this moment; items added during the send wait for the
            // next flush.
            while (_dataBuffer.TryDequeue(out var item))
            {
                dataToSend.Add(item);
            }

            if (dataToSend.Count == 0)
                return;

            var success = await SendToServiceAsync(dataToSend, cancellationToken);
            if (!success)
            {
                // A failed batch goes to disk, not back into the queue; it returns to the queue
                // only if the file write also fails.
                await SaveToFileAsync(dataToSend, cancellationToken);
            }
        }
        finally
        {
            Interlocked.Exchange(ref _flushInProgress, 0);
            _flushLock.Release();
        }
    }

    private void FlushCallback(object? state)
    {
        if (_isDisposed) return;

        _ = Task.Run(() => TryFlushAsync());
    }

    private async Task TryFlushAsync()
    {
        try
        {
            // Each background flush gets 30 seconds; the timeout and any other exception are
            // logged and swallowed.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await FlushAsync(cts.Token);
        }
        catch (Exception ex)
        {
            await LogErrorAsync($"Flush failed: {ex.Message}");
        }
    }

    private async Task<bool> SendToServiceAsync(List<PluginData> data, CancellationToken cancellationToken)
    {
        try
        {
            var body = JsonSerializer.Serialize(data);
            var content = new StringContent(body, Encoding.UTF8, "application/json");

            var signer = new ApiSigner("YOUR_API_KEY");
            var headers = signer.GenerateHeaders("post", _apiEndpoint, body);

            _httpClient.DefaultRequestHeaders.Clear();
            foreach (var header in headers)
            {
                _httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
            }

            var response = await _httpClient.PostAsync(_apiEndpoint, content, cancellationToken);
            // Any non-success status counts as failure and sends the batch to the backup file.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            await LogErrorAsync($"HTTP send failed: {ex.Message}");
            return false;
        }
    }

    private async Task SaveToFileAsync(List<PluginData> data, CancellationToken cancellationToken)
    {
        try
        {
            // JSON Lines: one batch per line
            var line = JsonSerializer.Serialize(data);
            await File.AppendAllTextAsync(_backupFilePath, line + Environment.NewLine,
                cancellationToken);
        }
        catch (Exception ex)
        {
            await LogErrorAsync($"File save failed: {ex.Message}");
            // Re-queuing on a failed write keeps the records in memory for the next flush.
            foreach (var item in data)
                _dataBuffer.Enqueue(item);
        }
    }

    /// <summary>
    /// Reads each backup line as one batch, skips blank or unparsable lines and returns the records
    /// in file order, then deletes the file. The records are not put back into the buffer; the
    /// caller decides what to do with them.
    /// </summary>
    public async Task<List<PluginData>> RestoreFromBackupAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_backupFilePath))
            return new List<PluginData>();

        try
        {
            var lines = await File.ReadAllLinesAsync(_backupFilePath, cancellationToken);
            var result = new List<PluginData>();

            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                try
                {
                    var items = JsonSerializer.Deserialize<List<PluginData>>(line);
                    if (items != null)
                        result.AddRange(items);
                }
                catch
                {
                }
            }

            File.Delete(_backupFilePath);
            return result;
        }
        catch (Exception ex)
        {
            await LogErrorAsync($"Restore failed: {ex.Message}");
            return new List<PluginData>();
        }
    }

    private async Task LogErrorAsync(string message)
    {
        logger.Error(message);
        await Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        if (_isDisposed) return;

        // The timer is stopped first so it fires no further flushes; the last flush then gets five
        // seconds, and any error is ignored.
        await _flushTimer.DisposeAsync();

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await FlushAsync(cts.Token);
        }
        catch
        {
        }

        _isDisposed = true;

        _flushLock.Dispose();
    }
}
