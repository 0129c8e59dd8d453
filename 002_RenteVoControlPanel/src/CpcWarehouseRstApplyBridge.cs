/*
 * Sends one apply request per call over a message broker and turns the asynchronous reply into an
 * awaited result. ApplyAsync registers a Pending entry under a fresh correlation id, writes the
 * request file and publishes, then waits in two phases. OnResponse is attached once per broker
 * through EnsureSubscribed; it finds the entry by that id and completes its tasks. PendingRequests
 * is the only state shared between the awaiting caller and the response handler, and ApplyAsync's
 * finally block removes the entry and deletes the file however the try block ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Velveren.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace RenteVo.ControlPanel;

/// <summary>
/// Публикует запрос вставки RST в плагин «Склад» по шине Renga (Извлечение → apply).
/// Тяжёлый JSON+RST не кладётся в Payload: во временный файл, в сообщении только путь.
/// </summary>
internal static class CpcWarehouseRstApplyBridge
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public const string RequestTopic = "renga/request/warehouse/rst-apply";
    public const string ResponseTopic = "renga/response/warehouse/rst-apply";

    /// <summary>
    /// An entry lives only for the duration of one ApplyAsync call, so OnResponse drops replies for
    /// unknown ids or replies that arrive after a timeout.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Pending> PendingRequests =
        new(StringComparer.Ordinal);

    private static readonly object SubscribeLock = new();
    /// <summary>
    /// Broker that currently holds the OnResponse subscription; read and written only under
    /// SubscribeLock.
    /// </summary>
    private static IMessageBroker? _subscribedBroker;

    /// <summary>
    /// When built by OnResponse or Error, Status is exactly one of "success", "cancelled" or
    /// "error".
    /// </summary>
    public sealed class ApplyOutcome
    {
        public string Status { get; set; } = "error";
        public string Message { get; set; }
        public int StyleId { get; set; }
        public string? StyleName { get; set; }
        public bool IsCategoryUpdate { get; set; }
        public bool IsCategoryFork { get; set; }
        public List<string> Warnings { get; set; } = new();
    }

    /// <summary>
    /// All requests share this folder; the correlation id in each file name keeps concurrent calls
    /// apart.
    /// </summary>
    public static string RequestDirectory =>
        Path.Combine(Path.GetTempPath(), "Ziqqurat", "cpc-insert");

    /// <summary>
    /// Отправляет запрос в «Склад». Ждёт ack, затем завершения в пределах общего таймаута.
    /// </summary>
    public static async Task<ApplyOutcome> ApplyAsync(
        IMessageBroker? broker,
        int packageId,
        int variantId,
        string? payloadJson,
        byte[]? rstBytes,
        TimeSpan acceptTimeout,
        TimeSpan totalTimeout)
    {
        if (broker == null)
            return Error("Шина плагинов недоступна. Перезапустите Renga.");
        if (string.IsNullOrWhiteSpace(payloadJson) || rstBytes is null or { Length: 0 })
            return Error("Нет данных варианта для вставки.");

        // Subscribing before publishing means a fast reply cannot arrive before the handler
        // exists.
        EnsureSubscribed(broker);

        var startedUtc = DateTime.UtcNow;
        var correlationId = Guid.NewGuid().ToString("N");
        var pending = new Pending();
        // The entry is registered before the publish for the same reason: OnResponse ignores ids
        // it cannot find.
        PendingRequests[correlationId] = pending;

        string? requestFile = null;
        try
        {
            requestFile = WriteRequestFile(correlationId, packageId, variantId, payloadJson, rstBytes);
            var packet = new JObject
            {
                ["correlationId"] = correlationId,
                ["requestFile"] = requestFile,
                ["packageId"] = packageId,
                ["variantId"] = variantId,
            };
            Logger.Info(
                "CpcInsert bridge publish {Topic} correlationId={CorrelationId} packageId={PackageId} variantId={VariantId}",
                RequestTopic, correlationId, packageId, variantId);
            broker.Publish(new Message(RequestTopic, packet.ToString(Formatting.None)));

            // Done is raced here as well, because a final reply also completes Accepted, and the
            // plugin may skip the separate "accepted" stage.
            var ackTimeout = Task.Delay(acceptTimeout);
            var finished = await Task.WhenAny(pending.Accepted.Task, pending.Done.Task, ackTimeout)
                .ConfigureAwait(true);
            // The IsCompleted checks still count an ack that completed at the same moment the
            // delay won the race.
            if (finished != pending.Accepted.Task && finished != pending.Done.Task
                && !pending.Accepted.Task.IsCompleted && !pending.Done.Task.IsCompleted)
            {
                Logger.Warn(
                    "CpcInsert bridge: no Warehouse ack in {Seconds}s correlationId={CorrelationId}",
                    (int)acceptTimeout.TotalSeconds, correlationId);
                return Error("Плагин «Склад» не ответил. Убедитесь, что он загружен в Renga, и повторите.");
            }

            // For example, with a 60 s total and an ack after 5 s, 55 s remain. Clamping to zero
            // avoids passing a negative delay to Task.Delay, which throws, and still lets an
            // already finished Done win.
            var remaining = totalTimeout - (DateTime.UtcNow - startedUtc);
            if (remaining < TimeSpan.Zero)
                remaining = TimeSpan.Zero;

            var winner = await Task.WhenAny(pending.Done.Task, Task.Delay(remaining)).ConfigureAwait(true);
            if (winner != pending.Done.Task && !pending.Done.Task.IsCompleted)
            {
                Logger.Warn(
                    "CpcInsert bridge: Warehouse did not finish in time correlationId={CorrelationId}",
                    correlationId);
                return Error("Вставка в Renga не завершилась вовремя. Проверьте Renga: стиль мог быть создан позже.");
            }

            return await pending.Done.Task.ConfigureAwait(true);
        }
        finally
        {
            // After removal, late replies for this id are ignored.
            PendingRequests.TryRemove(correlationId, out _);
            TryDeleteFile(requestFile);
        }
    }

    private static ApplyOutcome Error(string message) => new()
    {
        Status = "error",
        Message = message,
    };

    private static void EnsureSubscribed(IMessageBroker broker)
    {
        // Calls with the same broker return immediately. A new broker replaces the old
        // subscription, and a failed unsubscribe is only logged so the new subscription still goes
        // ahead.
        lock (SubscribeLock)
        {
            if (ReferenceEquals(_subscribedBroker, broker))
                return;
            try
            {
                _subscribedBroker?.Unsubscribe(ResponseTopic, OnResponse);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "CpcInsert bridge: unsubscribe from previous broker failed");
            }
            broker.Subscribe(ResponseTopic, OnResponse);
            _subscribedBroker = broker;
        }
    }

    private static void OnResponse(Message message)
    {
        try
        {
            // A null or blank payload becomes an empty object, which has no correlation id and is
            // ignored. Malformed JSON lands in the catch below, and the waiting caller then runs
            // into its timeout.
            var json = JObject.Parse(string.IsNullOrWhiteSpace(message?.Payload) ? "{}" : message!.Payload!);
            var correlationId = json.Value<string>("correlationId");
            if (string.IsNullOrEmpty(correlationId))
                return;
            if (!PendingRequests.TryGetValue(correlationId, out var pending))
                return;

            // A reply with no stage is treated as the final one.
            var stage = json.Value<string>("stage") ?? "done";
            if (string.Equals(stage, "accepted", StringComparison.OrdinalIgnoreCase))
            {
                // TrySetResult makes duplicate acks harmless.
                pending.Accepted.TrySetResult(true);
                return;
            }

            var status = json.Value<string>("status");
            // Matching is case-insensitive, so "Success" maps to "success"; a missing or unknown
            // status maps to "error".
            var outcome = new ApplyOutcome
            {
                Status = string.Equals(status, "success", StringComparison.OrdinalIgnoreCase)
                    ? "success"
                    : string.Equals(status, "cancelled", StringComparison.OrdinalIgnoreCase)
                        ? "cancelled"
                        : "error",
                Message = json.Value<string>("message") ?? "",
                StyleId = json.Value<int?>("styleId") ?? 0,
                StyleName = json.Value<string>("styleName"),
                IsCategoryUpdate = json.Value<bool?>("isCategoryUpdate") ?? false,
                IsCategoryFork = json.Value<bool?>("isCategoryFork") ?? false,
            };
            // A warnings value that is not an array is ignored, and blank entries are skipped.
            if (json["warnings"] is JArray warn)
            {
                foreach (var tok in warn)
                {
                    var s = tok?.ToString();
                    if (!string.IsNullOrWhiteSpace(s))
                        outcome.Warnings.Add(s);
                }
            }

            // Completing Accepted too lets a caller still in the ack phase move on.
            pending.Accepted.TrySetResult(true);
            pending.Done.TrySetResult(outcome);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "CpcInsert bridge: invalid Warehouse response");
        }
    }

    private static string WriteRequestFile(
        string correlationId,
        int packageId,
        int variantId,
        string payloadJson,
        byte[] rstBytes)
    {
        var dir = RequestDirectory;
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, correlationId + ".json");
        // The payload is parsed so it is embedded as a JSON object rather than a string. Invalid
        // JSON throws here, and the exception leaves ApplyAsync after cleanup. The RST bytes
        // travel as Base64.
        var doc = new JObject
        {
            ["PackageId"] = packageId,
            ["VariantId"] = variantId,
            ["Payload"] = JObject.Parse(payloadJson),
            ["RstBinBase64"] = Convert.ToBase64String(rstBytes),
        };
        // The file is written as UTF-8 without a byte order mark.
        File.WriteAllText(path, doc.ToString(Formatting.None), new UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// Cleanup problems are logged at debug level only and never reach the caller.
    /// </summary>
    private static void TryDeleteFile(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return;
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "CpcInsert bridge: temp file cleanup failed {Path}", path);
        }
    }

    private sealed class Pending
    {
        /// <summary>
        /// RunContinuationsAsynchronously stops the awaiting ApplyAsync continuation from running
        /// inline on the broker thread that calls TrySetResult.
        /// </summary>
        public readonly TaskCompletionSource<bool> Accepted =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public readonly TaskCompletionSource<ApplyOutcome> Done =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
