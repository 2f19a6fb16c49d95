/*
 * Keeps command execution reports in a list saved as a JSON file and sends them to the cloud one
 * at a time, oldest first. Enqueue adds and saves an entry under _gate, then starts DrainAsync.
 * StartAsync loads the saved list before it subscribes to connection changes and enables draining,
 * and each reconnection starts a drain again. DrainAsync sends the head entry, removes it only
 * after a true result, saves, and repeats while connected, with _drainLock keeping a single drain
 * running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MineLia.System.Compat;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace MineLia.Cloud.Services;

/// <summary>
/// Reports successfully executed commands back to the cloud, durably.
///
/// Each executed command is enqueued, persisted, and drained the moment there is a
/// live hub connection. Reports therefore retry across app restarts, cloud restarts
/// and connection blips until the cloud acknowledges them; an entry is never dropped
/// until it has been delivered.
/// </summary>
public sealed class ReceiptReportingService : IHostedService
{
    private readonly CloudConnectionService _connection;
    private readonly ILogger<ReceiptReportingService> _logger;
    private readonly string _queuePath;
    /// <summary>
    /// Guards _queue and the file write; it is held only while the list changes or is saved, never
    /// across an await.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Used as a try-lock rather than a wait: a second drain that finds it taken returns at once.
    /// </summary>
    private readonly SemaphoreSlim _drainLock = new(1, 1);
    private List<ReportEntry> _queue = [];
    /// <summary>
    /// False until StartAsync has loaded the queue; DrainAsync does nothing before then, so entries
    /// stay queued.
    /// </summary>
    private volatile bool _started;

    public ReceiptReportingService(
        CloudConnectionService connection,
        ILogger<ReceiptReportingService> logger)
    {
        _connection = connection;
        _logger = logger;
        _queuePath = Path.Combine(FileSystem.AppDataDirectory, "receipt-report-queue.json");
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Loading replaces _queue, so it runs before draining is enabled below.
        LoadQueue();
        _connection.ConnectionStateChanged += OnConnectionStateChanged;
        _started = true;
        _ = DrainAsync();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _connection.ConnectionStateChanged -= OnConnectionStateChanged;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Enqueues a successful (200) execution report for the given command.
    /// </summary>
    public void ReportSucceeded(string commandType, object? request, object? result)
    {
        Enqueue(
            commandType,
            request is null ? null : JsonConvert.SerializeObject(request),
            statusCode: 200,
            contentType: "application/json",
            bodyJson: result is null ? null : JsonConvert.SerializeObject(result));
    }

    private void Enqueue(
        string commandType,
        string? payloadJson,
        int statusCode,
        string? contentType,
        string? bodyJson)
    {
        // A new id for each entry lets DrainAsync remove exactly the entry it sent.
        var entry = new ReportEntry(
            Guid.NewGuid().ToString(),
            commandType,
            payloadJson,
            statusCode,
            contentType,
            bodyJson);
        lock (_gate)
        {
            _queue.Add(entry);
            PersistLocked();
        }

        _ = DrainAsync();
    }

    private void OnConnectionStateChanged(object? sender, HubConnectionState state)
    {
        if (state == HubConnectionState.Connected)
        {
            _ = DrainAsync();
        }
    }

    private async Task DrainAsync()
    {
        // WaitAsync(0) returns false at once if another drain already holds the lock.
        if (!_started || !await _drainLock.WaitAsync(0))
        {
            return;
        }

        try
        {
            while (_connection.IsConnected)
            {
                ReportEntry? head;
                // The head is read under the lock but sent outside it, because a lock cannot span
                // an await.
                lock (_gate)
                {
                    head = _queue.Count > 0 ? _queue[0] : null;
                }

                if (head is null)
                {
                    return;
                }

                var delivered = await _connection.ReportExecutedCommandAsync(
                    head.ClientCommandId,
                    head.CommandType,
                    head.PayloadJson,
                    head.StatusCode,
                    head.ContentType,
                    head.BodyJson);

                // A false result leaves the entry at the head, and the next reconnection or
                // enqueue tries it again.
                if (!delivered)
                {
                    return;
                }

                lock (_gate)
                {
                    // Removal goes by id rather than by index 0, so it matches the entry that was
                    // just sent.
                    _queue.RemoveAll(e => e.ClientCommandId == head.ClientCommandId);
                    PersistLocked();
                }
            }
        }
        catch (Exception exception)
        {
            // An exception ends this drain with the entry still queued, and the next trigger
            // starts again from the head.
            _logger.LogWarning(exception, "Receipt report drain failed; will retry");
        }
        finally
        {
            _drainLock.Release();
        }
    }

    private void LoadQueue()
    {
        try
        {
            if (!File.Exists(_queuePath))
            {
                return;
            }

            var loaded = JsonConvert.DeserializeObject<List<ReportEntry>>(File.ReadAllText(_queuePath));
            lock (_gate)
            {
                _queue = loaded ?? [];
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Failed to load receipt report queue; starting empty");
        }
    }

    /// <summary>
    /// Callers must hold _gate because this serializes _queue; both callers here do.
    /// </summary>
    private void PersistLocked()
    {
        try
        {
            var temporaryPath = _queuePath + ".tmp";
            // The new content goes to a temporary file first, and the move replaces the real file
            // only after that write has finished.
            File.WriteAllText(temporaryPath, JsonConvert.SerializeObject(_queue));
            File.Move(temporaryPath, _queuePath, overwrite: true);
        }
        catch (Exception exception)
        {
            // A failed save is only logged, and the entries stay in the in-memory queue.
            _logger.LogWarning(exception, "Failed to persist receipt report queue");
        }
    }

    private sealed record ReportEntry(
        string ClientCommandId,
        string CommandType,
        string? PayloadJson,
        int StatusCode,
        string? ContentType,
        string? BodyJson);
}
