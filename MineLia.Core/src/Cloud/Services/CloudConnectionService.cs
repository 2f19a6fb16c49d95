/*
 * Keeps one SignalR hub connection open for a device serial and supplies it with an access token
 * from the token store, refreshing the token shortly before it expires. Server pushes become
 * events and background command dispatch. The first StartAsync builds the hub and wires its
 * handlers once, and later starts reuse it. Each received command is acknowledged, tracked in
 * _inFlight so CommandCancelled can reach it, dispatched on the thread pool, then completed over
 * the hub. Three counters reaching four (immediate cold-connect failures, immediate drops,
 * auth-like reconnect retries) call HandleRevokeAsync, which wipes stored tokens, raises
 * DeviceRevoked and stops the hub.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using MineLia.Cloud.Commands;
using MineLia.Cloud.Models.PointOfSaleRegisters;
using MineLia.System.Configuration;
using MineLia.System.Exceptions;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MineLia.Cloud.Services;

/// <summary>
/// Owns the SignalR cloud connection. The access token is supplied through the
/// AccessTokenProvider and refreshed when it is near expiry.
/// Connection lifecycle states exported: <see cref="HubConnectionState"/> = Connected | Disconnected | Reconnecting.
/// </summary>
public partial class CloudConnectionService : IAsyncDisposable
{
    /// <summary>SignalR retry windows for agent connections: 3, 5, 10, 15, 30 seconds.</summary>
    private static readonly int[] RetryScheduleSeconds = [3, 5, 10, 15, 30];

    /// <summary>Refresh the access token when it is this close to expiry.</summary>
    private static readonly TimeSpan AccessTokenRefreshSkew = TimeSpan.FromMinutes(2);

    /// <summary>Bound on the out-of-band refresh POST so the message loop is never held long.</summary>
    private static readonly TimeSpan RefreshHttpTimeout = TimeSpan.FromSeconds(10);

    private readonly CloudPairingApiService _cloudPairingApiService;
    private readonly CloudTokenStore _tokenStore;
    private readonly CommandDispatcher _commandDispatcher;
    private readonly ILogger<CloudConnectionService> _logger;
    private readonly CloudOptions _cloud;
    /// <summary>
    /// Held by RefreshSessionAsync so only one refresh request runs at a time; later callers wait
    /// and then reuse the tokens it saved.
    /// </summary>
    private readonly SemaphoreSlim _refreshSemaphore = new(1, 1);
    /// <summary>
    /// Command id to the cancellation source of its running dispatch. HandleCommandReceivedAsync
    /// adds the entry, RunDispatchAsync removes and disposes it, and HandleCommandCancelled only
    /// reads it.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _inFlight = new();
    private HubConnection? _hubConnection;
    /// <summary>
    /// Becomes true once the hub is built, so any accessTokenProvider passed to a later StartAsync
    /// is ignored.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Serial from the latest StartAsync call; the token provider, RefreshSessionAsync and
    /// EnsureConnectedAsync all read it.
    /// </summary>
    private string? _currentDeviceSerialNumber;
    /// <summary>
    /// True after any successful start or reconnect. It stops StartAsync from counting cold-connect
    /// failures and lets HandleConnectionClosed count drops.
    /// </summary>
    private bool _everConnected;

    /// <summary>Crash/poison detector: consecutive immediate cold-connect failures.</summary>
    private const int HandshakeAbortThreshold = 4;

    /// <summary>
    /// Connect duration below which a failure or close counts as "immediate"
    /// (revocation/poison).
    /// </summary>
    private static readonly TimeSpan ImmediateFailureThreshold = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Failed starts that ended within five seconds before any connection had succeeded; a
    /// successful start resets it.
    /// </summary>
    private int _consecutiveImmediateFailures;
    /// <summary>
    /// Reconnect retries whose reason looks like an auth rejection. A non-auth retry, a successful
    /// start or Reconnected resets it.
    /// </summary>
    private int _consecutiveRevocationReconnects;
    /// <summary>
    /// Closes that came less than five seconds after the last connect; a close after a longer
    /// connection resets it, as does a start that clears revocation.
    /// </summary>
    private int _consecutiveImmediateDrops;
    private DateTime _connectedAtUtc = DateTime.MinValue;
    /// <summary>
    /// Set by StopAsync so the close it causes is not counted as a drop; only StartAsync clears it.
    /// </summary>
    private bool _intentionalStop;
    /// <summary>
    /// Set once by HandleRevokeAsync. Later revoke calls and closes are then ignored until a
    /// StartAsync finds persisted tokens again.
    /// </summary>
    private bool _revoked;

    public CloudConnectionService(
        CloudPairingApiService cloudPairingApiService,
        CloudTokenStore tokenStore,
        CommandDispatcher commandDispatcher,
        ILogger<CloudConnectionService> logger,
        IOptions<CloudOptions> cloudOptions)
    {
        _cloudPairingApiService = cloudPairingApiService;
        _tokenStore = tokenStore;
        _commandDispatcher = commandDispatcher;
        _logger = logger;
        _cloud = cloudOptions.Value;
    }

    /// <summary>
    /// False while the hub has not been built yet.
    /// </summary>
    public bool IsConnected => _hubConnection?.State == HubConnectionState.Connected;

    /// <summary>Raised when the server sends a Pong response.</summary>
    public event EventHandler<string>? PongReceived;

    /// <summary>Raised when the hub connection state changes (Connected, Disconnected, Reconnecting).</summary>
    public event EventHandler<HubConnectionState>? ConnectionStateChanged;

    /// <summary>
    /// Raised once per automatic-reconnect backoff window scheduled by the
    /// retry policy.
    /// </summary>
    public event EventHandler<int>? RetryDelayScheduled;

    /// <summary>Raised when the device is treated as revoked.</summary>
    public event EventHandler<DeviceRevokedEventArgs>? DeviceRevoked;

    /// <summary>Raised when a command is pushed from the server.</summary>
    public event EventHandler<global::MineLia.Cloud.DTOs.CommandReceivedDto>? CommandReceived;

    /// <summary>
    /// Connects through the SignalR hub using the persisted session.
    /// </summary>
    public async Task StartAsync(
        string deviceSerialNumber,
        Func<Task<string?>>? accessTokenProvider = null,
        CancellationToken cancellationToken = default)
    {
        // Stored first because the token provider called during the hub handshake loads tokens by
        // this serial.
        _currentDeviceSerialNumber = deviceSerialNumber;

        _logger.LogInformation(
            "CloudConnectionService: start requested for {Serial}",
            deviceSerialNumber);

        if (_revoked)
        {
            // A revoked/poisoned-then-repaired device must drop its aborted-session state
            // or the first legitimate start would refuse.
            var persisted = await _tokenStore.LoadAsync(deviceSerialNumber);
            // HandleRevokeAsync wiped this serial's tokens, so only a session saved since then (a
            // re-pair) lets the device start again; otherwise the caller gets a 401.
            if (persisted is null)
            {
                throw new CloudHttpException(
                    "Device session revoked. Re-pair required.",
                    global::System.Net.HttpStatusCode.Unauthorized);
            }

            _revoked = false;
            _everConnected = false;
            _consecutiveImmediateFailures = 0;
            _consecutiveRevocationReconnects = 0;
            _consecutiveImmediateDrops = 0;
        }

        _intentionalStop = false;
        // Builds the hub on the first call only; the provider argument has effect only then.
        EnsureConnectionInitialized(accessTokenProvider);

        // Any state other than Disconnected, including Reconnecting, returns at once, so the
        // caller may return before the hub is connected.
        if (_hubConnection!.State != HubConnectionState.Disconnected)
        {
            _logger.LogDebug(
                "CloudConnectionService: start skipped, state is {State}",
                _hubConnection.State);
            return;
        }

        // Times the handshake so that a quick rejection can be told apart from a slow failure.
        var stopwatch = global::System.Diagnostics.Stopwatch.StartNew();
        try
        {
            await _hubConnection.StartAsync(cancellationToken);
            stopwatch.Stop();
            _everConnected = true;
            _connectedAtUtc = DateTime.UtcNow;
            // Success clears the cold-connect and revocation counters; the immediate-drop counter
            // is left for HandleConnectionClosed to judge.
            _consecutiveImmediateFailures = 0;
            _consecutiveRevocationReconnects = 0;

            _logger.LogInformation(
                "CloudConnectionService: hub connected for {Serial}",
                deviceSerialNumber);
            // The first connect raises no Reconnected, so listeners such as the receipt reporting
            // are told here.
            ConnectionStateChanged?.Invoke(this, HubConnectionState.Connected);
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation is rethrown before any counting, so it never counts toward
            // revocation.
            throw;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();

            // Cold-connect: an immediate rejection counts toward the poison counter.
            if (stopwatch.Elapsed < ImmediateFailureThreshold && !_everConnected)
            {
                // Example: four starts on a never-connected device each fail in under five
                // seconds, the count runs 1 to 4 and the fourth revokes. A failure after five
                // seconds, or after any earlier connect, is rethrown without changing the count.
                _consecutiveImmediateFailures++;

                _logger.LogWarning(
                    ex,
                    "CloudConnectionService: immediate cold-connect failure {Count}/{Threshold} for {Serial}",
                    _consecutiveImmediateFailures,
                    HandshakeAbortThreshold,
                    deviceSerialNumber);

                if (_consecutiveImmediateFailures >= HandshakeAbortThreshold)
                {
                    // The start then returns normally instead of throwing; callers learn of it
                    // only through DeviceRevoked.
                    await HandleRevokeAsync(DeviceRevokedReason.HandshakeAbort);
                    return;
                }
            }

            throw;
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Set before stopping so the Closed handler skips drop counting for this close.
        _intentionalStop = true;

        if (_hubConnection is not null && _hubConnection.State != HubConnectionState.Disconnected)
        {
            _logger.LogDebug("CloudConnectionService: stopping hub connection");
            await _hubConnection.StopAsync(cancellationToken);
        }
    }

    public async Task<string> PingAsync(CancellationToken cancellationToken = default)
    {
        // Starts the connection from the stored serial if needed, and throws
        // InvalidOperationException if StartAsync was never called.
        await EnsureConnectedAsync(cancellationToken);
        return await _hubConnection!.InvokeAsync<string>("Ping", cancellationToken);
    }

    public async Task PingWithMessageAsync(string message, CancellationToken cancellationToken = default)
    {
        await EnsureConnectedAsync(cancellationToken);
        await _hubConnection!.InvokeAsync("PingWithMessage", message, cancellationToken);
    }

    /// <summary>
    /// Persists an executed command's exact response on the server before it is
    /// completed. Failures are logged, never thrown.
    /// </summary>
    public async Task<bool> ReportExecutedCommandAsync(
        string clientCommandId,
        string commandType,
        string? payloadJson,
        int statusCode,
        string? contentType,
        string? bodyJson)
    {
        // Unlike PingAsync, this never tries to connect; without a live connection it returns
        // false straight away.
        if (_hubConnection is null || _hubConnection.State != HubConnectionState.Connected)
        {
            return false;
        }

        try
        {
            // Sent without a cancellation token, so the call waits for the hub's own completion or
            // failure.
            await _hubConnection.InvokeAsync(
                "ReportExecutedCommand",
                clientCommandId,
                commandType,
                payloadJson,
                statusCode,
                contentType,
                bodyJson);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "CloudConnectionService: ReportExecutedCommand failed for {CommandType}",
                commandType);

            return false;
        }
    }

    /// <summary>
    /// Runs inside the hub's CommandReceived handler, in this order: raise the event, answer a
    /// Ping, acknowledge, register, then dispatch in the background.
    /// </summary>
    private async Task HandleCommandReceivedAsync(string commandId, string commandType, string payloadJson)
    {
        _logger.LogInformation(
            "CloudConnectionService: CommandReceived {CommandId} type {CommandType}",
            commandId, commandType);

        var command = new global::MineLia.Cloud.DTOs.CommandReceivedDto(commandId, commandType, payloadJson);

        // Consumers observe the raw signal.
        CommandReceived?.Invoke(this, command);

        // A Ping command also raises PongReceived, with the payload, or "pong" when the payload is
        // null or empty.
        if (string.Equals(commandType, "Ping", StringComparison.OrdinalIgnoreCase))
        {
            PongReceived?.Invoke(this, string.IsNullOrEmpty(payloadJson) ? "pong" : payloadJson);
        }

        // Acknowledge receipt, then dispatch in the background.
        await AcknowledgeAsync(commandId);

        var cts = new CancellationTokenSource();

        // A repeated id is only refused while its first dispatch is still registered, and by then
        // it has already been raised and acknowledged again. Once the first dispatch has finished,
        // the same id dispatches anew.
        if (!_inFlight.TryAdd(commandId, cts))
        {
            _logger.LogWarning(
                "CloudConnectionService: duplicate CommandReceived for {CommandId}, ignoring",
                commandId);
            cts.Dispose();
            return;
        }

        // Not awaited, so the hub handler returns as soon as the command is acknowledged;
        // RunDispatchAsync handles dispatcher exceptions itself.
        _ = Task.Run(() => RunDispatchAsync(command, cts));
    }

    private async Task AcknowledgeAsync(string commandId)
    {
        try
        {
            // Acknowledgement is skipped and logged when not connected, and errors are only
            // logged, so dispatch goes ahead either way.
            if (_hubConnection?.State == HubConnectionState.Connected)
            {
                await _hubConnection.InvokeAsync("AcknowledgeCommand", commandId);
            }
            else
            {
                _logger.LogWarning(
                    "CloudConnectionService: cannot ack {CommandId}, hub not connected",
                    commandId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CloudConnectionService: failed to ack {CommandId}", commandId);
        }
    }

    private async Task RunDispatchAsync(global::MineLia.Cloud.DTOs.CommandReceivedDto command, CancellationTokenSource cts)
    {
        var stopwatch = global::System.Diagnostics.Stopwatch.StartNew();
        CommandResult result;

        try
        {
            result = await _commandDispatcher.DispatchAsync(command, cts.Token);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "CloudConnectionService: dispatcher threw for {CommandId} {CommandType}",
                command.CommandId,
                command.CommandType);

            // A throwing dispatcher still produces a result, so the server always gets a
            // completion attempt.
            result = CommandResult.InternalError();
        }
        finally
        {
            // The entry is removed before CompleteAsync, so a CommandCancelled arriving after this
            // point takes the unknown-id branch.
            if (_inFlight.TryRemove(command.CommandId, out var removed))
            {
                removed.Dispose();
            }
        }

        stopwatch.Stop();

        _logger.LogInformation(
            "CloudConnectionService: dispatch complete {CommandId} type {CommandType} → {Status} in {Ms}ms",
            command.CommandId,
            command.CommandType,
            result.StatusCode,
            stopwatch.ElapsedMilliseconds);

        // Runs after the dispatch finishes, however long that took, so the hub may have dropped by
        // then.
        await CompleteAsync(command.CommandId, result);
    }

    private async Task CompleteAsync(string commandId, CommandResult result)
    {
        try
        {
            // With no live connection the result is logged and dropped; nothing holds it for a
            // later send.
            if (_hubConnection?.State == HubConnectionState.Connected)
            {
                await _hubConnection.InvokeAsync(
                    "CompleteCommand",
                    commandId,
                    result.StatusCode,
                    result.ContentType,
                    result.BodyJson);
            }
            else
            {
                _logger.LogWarning(
                    "CloudConnectionService: cannot complete {CommandId}, hub not connected (status {Status})",
                    commandId,
                    result.StatusCode);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CloudConnectionService: failed to complete {CommandId}", commandId);
        }
    }

    /// <summary>
    /// The server asked for an in-flight command to be cancelled. Best-effort
    /// signal: cancels the dispatch token so the handler can stop early.
    /// </summary>
    private void HandleCommandCancelled(string commandId)
    {
        // Only commands whose dispatch is still registered can be cancelled; the dispatcher
        // decides whether to honour the token.
        if (_inFlight.TryGetValue(commandId, out var cts))
        {
            _logger.LogInformation(
                "CloudConnectionService: CommandCancelled for in-flight {CommandId}",
                commandId);

            try
            {
                // RunDispatchAsync may dispose this source between the lookup and this call, which
                // is why the disposed case is caught.
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Command finished concurrently; nothing to cancel.
            }
        }
        else
        {
            _logger.LogDebug(
                "CloudConnectionService: CommandCancelled for unknown {CommandId} (already completed?)",
                commandId);
        }
    }

    private async Task EnsureConnectedAsync(CancellationToken cancellationToken)
    {
        if (IsConnected)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_currentDeviceSerialNumber))
        {
            throw new InvalidOperationException("CloudConnectionService cannot connect without a device serial number.");
        }

        // Passes no provider; the token provider chosen when the hub was first built stays in use.
        await StartAsync(_currentDeviceSerialNumber, cancellationToken: cancellationToken);
    }

    private void EnsureConnectionInitialized(Func<Task<string?>>? accessTokenProvider)
    {
        if (_isInitialized)
        {
            return;
        }

        // Built once per service instance from the configured HubUrl; a revocation stops the hub
        // but does not rebuild it.
        _hubConnection = new HubConnectionBuilder()
            .WithUrl(_cloud.HubUrl, options =>
            {
                // A caller-supplied provider takes precedence; otherwise the client asks
                // EnsureFreshAccessTokenAsync whenever it needs a token.
                options.AccessTokenProvider = accessTokenProvider ?? EnsureFreshAccessTokenAsync;
            })
            // Bounded reconnect windows (3,5,10,15,30s) with boundary
            // countdown events and a revocation short-circuit.
            .WithAutomaticReconnect(new DelegatingRetryPolicy(NextReconnectDelay))
            .Build();

        _hubConnection.On<string>("Pong", message =>
        {
            PongReceived?.Invoke(this, message);
        });

        // The handler returns the task, so the hub waits for receipt, acknowledgement and
        // registration, but not for the dispatch itself.
        _hubConnection.On<string, string, string?>("CommandReceived", (commandId, commandType, payloadJson) =>
        {
            return HandleCommandReceivedAsync(commandId, commandType, payloadJson);
        });

        _hubConnection.On<string>("DeviceRevoked", async reason =>
        {
            // The server's reason text is mapped to an enum value and also passed on raw for
            // logging and subscribers.
            await HandleRevokeAsync(DeviceRevokedEventArgs.ParseServerReason(reason), reason);
        });

        _hubConnection.On<string>("CommandCancelled", commandId =>
        {
            HandleCommandCancelled(commandId);
        });

        _hubConnection.Reconnecting += _ =>
        {
            ConnectionStateChanged?.Invoke(this, HubConnectionState.Reconnecting);
            return Task.CompletedTask;
        };

        _hubConnection.Reconnected += _ =>
        {
            // Restarts the immediate-drop clock and clears the revocation counter, since the
            // session was accepted again.
            _everConnected = true;
            _connectedAtUtc = DateTime.UtcNow;
            _consecutiveRevocationReconnects = 0;
            ConnectionStateChanged?.Invoke(this, HubConnectionState.Connected);
            return Task.CompletedTask;
        };

        _hubConnection.Closed += _ =>
        {
            // Subscribers see Disconnected before close counting possibly triggers revocation.
            ConnectionStateChanged?.Invoke(this, HubConnectionState.Disconnected);
            HandleConnectionClosed();
            return Task.CompletedTask;
        };

        _isInitialized = true;
    }

    /// <summary>
    /// Public token provider for consumers that create their own hub connection
    /// against the cloud hub endpoint: returns a fresh access token from the
    /// token store, refreshing out-of-band when it is near expiry.
    /// </summary>
    public Task<string?> GetFreshAccessTokenAsync() => EnsureFreshAccessTokenAsync();

    /// <summary>Access token provider used by the SignalR client: reads the
    /// persisted token, refreshing out-of-band when it is near expiry.</summary>
    private async Task<string?> EnsureFreshAccessTokenAsync()
    {
        if (string.IsNullOrWhiteSpace(_currentDeviceSerialNumber))
        {
            // With no serial, or no stored tokens, the provider yields null and the hub connects
            // without a token.
            return null;
        }

        var tokens = await _tokenStore.LoadAsync(_currentDeviceSerialNumber);
        if (tokens is null)
        {
            return null;
        }

        // Example: a token expiring at 12:00 is refreshed from 11:58:00 on, because the skew is
        // two minutes.
        if (DateTime.UtcNow >= tokens.AccessTokenExpiresAtUtc - AccessTokenRefreshSkew)
        {
            // No caller token is available here, so only the ten-second bound in
            // RefreshSessionAsync limits the call.
            var refreshed = await RefreshSessionAsync(CancellationToken.None);
            if (!refreshed)
            {
                return null;
            }

            // Reloaded so that the token just saved by the refresh is the one returned.
            tokens = await _tokenStore.LoadAsync(_currentDeviceSerialNumber);
        }

        return tokens?.AccessToken;
    }

    /// <summary>
    /// Exchanges the stored refresh token for a new session and persists it. One refresh runs at a
    /// time, bounded by RefreshHttpTimeout; true when new tokens were saved.
    /// </summary>
    private async Task<bool> RefreshSessionAsync(CancellationToken cancellationToken)
    {
        // The serial is read once so the whole refresh uses one value even if StartAsync changes
        // it meanwhile.
        var serial = _currentDeviceSerialNumber;
        if (string.IsNullOrWhiteSpace(serial))
        {
            return false;
        }

        // A cancellation here throws before the try, so it reaches the caller and no release
        // happens for a slot never taken.
        await _refreshSemaphore.WaitAsync(cancellationToken);
        try
        {
            var tokens = await _tokenStore.LoadAsync(serial);
            if (tokens is null)
            {
                return false;
            }

            // A caller that waited on the semaphore finds the session another caller refreshed.
            if (DateTime.UtcNow < tokens.AccessTokenExpiresAtUtc - AccessTokenRefreshSkew)
            {
                return true;
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source cancels when either the caller cancels or ten seconds pass.
            timeout.CancelAfter(RefreshHttpTimeout);
            var authentication = await _cloudPairingApiService.RefreshPointOfSaleRegisterSessionAsync(tokens.RefreshToken, timeout.Token);
            // New tokens are persisted before returning true, and EnsureFreshAccessTokenAsync
            // reloads them from the store.
            await _tokenStore.SaveAsync(serial, authentication);
            return true;
        }
        catch (Exception ex)
        {
            // Every failure, including the timeout, becomes false, so the token provider returns
            // null.
            _logger.LogWarning(ex, "CloudConnectionService: session refresh failed for {Serial}", serial);
            return false;
        }
        finally
        {
            _refreshSemaphore.Release();
        }
    }

    /// <summary>
    /// Hub closed. Remote close after a sustained connection just wakes the
    /// reconnect policy. Consecutive immediate closes (under <see cref="ImmediateFailureThreshold"/>)
    /// count as a crash/poison signal and converge on effective revoke.
    /// </summary>
    private void HandleConnectionClosed()
    {
        // Ignores closes from StopAsync, after revocation, and before any successful connect; cold
        // failures are counted in StartAsync instead.
        if (_intentionalStop || _revoked || !_everConnected)
        {
            return;
        }

        var connectionDuration = DateTime.UtcNow - _connectedAtUtc;

        // Example: connected at 10:00:00 and closed at 10:00:03 is three seconds, under five, so
        // it counts; a close after five seconds or more resets the count.
        if (connectionDuration >= ImmediateFailureThreshold)
        {
            _consecutiveImmediateDrops = 0;
            return;
        }

        _consecutiveImmediateDrops++;

        _logger.LogWarning(
            "CloudConnectionService: dropped {Ms}ms after connect (immediate drop {Count}/{Threshold}) for {Serial}",
            (int)connectionDuration.TotalMilliseconds,
            _consecutiveImmediateDrops,
            HandshakeAbortThreshold,
            _currentDeviceSerialNumber);

        if (_consecutiveImmediateDrops >= HandshakeAbortThreshold)
        {
            // Not awaited, because the Closed handler runs synchronously; the fourth consecutive
            // quick drop revokes.
            _ = HandleRevokeAsync(DeviceRevokedReason.HandshakeAbort);
        }
    }

    /// <summary>
    /// Definitive revocation: wipe secrets, stop reconnecting, notify subscribers.
    /// </summary>
    private async Task HandleRevokeAsync(DeviceRevokedReason reason, string? rawReason = null)
    {
        if (_revoked)
        {
            return;
        }

        // Set before the first await, so a call that starts after this point returns early and
        // does not wipe or notify again.
        _revoked = true;

        // With no serial the wipe is skipped and subscribers receive an empty serial.
        var serial = _currentDeviceSerialNumber ?? string.Empty;

        _logger.LogWarning(
            "CloudConnectionService: device revoked ({Reason}/{Raw}) for {Serial}",
            reason,
            rawReason,
            serial);

        if (!string.IsNullOrWhiteSpace(serial))
        {
            await _tokenStore.WipeAsync(serial);
        }

        // Raised after the wipe, so handlers find no stored session for the serial.
        DeviceRevoked?.Invoke(this, new DeviceRevokedEventArgs(reason, serial, rawReason));

        var hub = _hubConnection;
        if (hub is not null)
        {
            // The stop runs on the thread pool unawaited, so HandleRevokeAsync returns without
            // waiting for the hub to close.
            _ = Task.Run(async () =>
            {
                try
                {
                    if (hub.State != HubConnectionState.Disconnected)
                    {
                        await hub.StopAsync();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "CloudConnectionService: error stopping hub on revoke");
                }
            });
        }
    }

    /// <summary>
    /// Example: PreviousRetryCount 0 gives 3 s (3000 ms), 4 gives 30 s, and 7 stays at 30 s, the
    /// last entry. Returning null tells SignalR to stop reconnecting.
    /// </summary>
    private int? NextReconnectDelay(RetryContext retryContext)
    {
        // A rejected session must not cycle silently: after threshold retries
        // that look like auth rejection, promote to effective revoke.
        if (IsLikelyRevocation(retryContext.RetryReason))
        {
            _consecutiveRevocationReconnects++;
            // Four retries in a row that look like auth rejection revoke the device and end
            // reconnection.
            if (_consecutiveRevocationReconnects >= HandshakeAbortThreshold)
            {
                _ = HandleRevokeAsync(DeviceRevokedReason.HandshakeAbort);
                return null;
            }
        }
        else
        {
            _consecutiveRevocationReconnects = 0;
        }

        var attemptIndex = (int)retryContext.PreviousRetryCount;
        var seconds = attemptIndex < RetryScheduleSeconds.Length
            ? RetryScheduleSeconds[attemptIndex]
            : RetryScheduleSeconds[^1];

        // Raised with the delay in seconds for every scheduled retry, but not when null ends
        // reconnection.
        RetryDelayScheduled?.Invoke(this, seconds);

        return (int)TimeSpan.FromSeconds(seconds).TotalMilliseconds;
    }

    private static bool IsLikelyRevocation(Exception? exception)
    {
        // An HTTP 401 or 403 status, any HubException, or a message containing one of the listed
        // markers counts as revocation; a null exception leaves an empty message and returns
        // false.
        if (exception is HttpRequestException httpRequestException
            && httpRequestException.StatusCode is global::System.Net.HttpStatusCode.Unauthorized
                or global::System.Net.HttpStatusCode.Forbidden)
        {
            return true;
        }

        if (exception is Microsoft.AspNetCore.SignalR.HubException)
        {
            return true;
        }

        var message = exception?.Message ?? string.Empty;

        // The digit markers are matched case-sensitively and the words case-insensitively,
        // anywhere in the message.
        return message.Contains("401", StringComparison.Ordinal)
            || message.Contains("403", StringComparison.Ordinal)
            || message.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Forbidden", StringComparison.OrdinalIgnoreCase)
            || message.Contains("handshake", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Adapts the delegate to the SignalR retry policy contract.</summary>
    private sealed class DelegatingRetryPolicy : IRetryPolicy
    {
        private readonly Func<RetryContext, int?> _next;

        public DelegatingRetryPolicy(Func<RetryContext, int?> next)
        {
            _next = next;
        }

        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            var delayMilliseconds = _next(retryContext);

            // Milliseconds become a TimeSpan, and null passes through so the reconnect loop stops.
            return delayMilliseconds.HasValue
                ? TimeSpan.FromMilliseconds(delayMilliseconds.Value)
                : null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The hub exists only if StartAsync ran at least once; the semaphore is disposed either
        // way.
        if (_hubConnection is not null)
        {
            await _hubConnection.DisposeAsync();
        }

        _refreshSemaphore.Dispose();
        GC.SuppressFinalize(this);
    }
}
