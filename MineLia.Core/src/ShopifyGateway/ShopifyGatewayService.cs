using MineLia.Cloud.Services;
using MineLia.States.Devices;
using MineLia.System.Configuration;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MineLia.ShopifyGateway;

public sealed class ShopifyGatewayService : IAsyncDisposable
{
    private readonly ShopifyGatewayConfigStore _configStore;
    private readonly ShopifyGatewayCommandDispatcher _dispatcher;
    private readonly DeviceStateService _deviceState;
    private readonly CloudConnectionService _cloudConnection;
    private readonly ILogger<ShopifyGatewayService> _logger;
    private readonly ShopifyOptions _shopify;
    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;
    private HubConnection? _hub;
    private bool _suspended;
    private ShopifyGatewayConfig? _config;
    private bool _registered;
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);

    public ShopifyGatewayService(
        ShopifyGatewayConfigStore configStore,
        ShopifyGatewayCommandDispatcher dispatcher,
        DeviceStateService deviceState,
        CloudConnectionService cloudConnection,
        ILogger<ShopifyGatewayService> logger,
        IOptions<ShopifyOptions> shopifyOptions)
    {
        _configStore = configStore;
        _dispatcher = dispatcher;
        _deviceState = deviceState;
        _cloudConnection = cloudConnection;
        _logger = logger;
        _shopify = shopifyOptions.Value;
    }

    public event EventHandler<ShopifyGatewayStatus>? StatusChanged;
    public event EventHandler<StorePairingRequest>? StorePairingConfirmationRequested;
    public event EventHandler<int>? PendingPairingsReplayed;
    public event EventHandler<IReadOnlyList<BlockedStoreDevice>>? BlockedDevicesChanged;
    public event EventHandler<IReadOnlyList<ApprovedStorePairing>>? ApprovedDevicesChanged;

    /// <summary>Reflects the machine read from the POS event, not the persisted config — a config
    /// saved before the cash register is read still belongs to no machine.</summary>
    public ShopifyGatewayStatus Status
    {
        get
        {
            if (_config is null || string.IsNullOrWhiteSpace(_config.SerialNumber))
                return ShopifyGatewayStatus.NotConfigured;

            return _hub?.State == HubConnectionState.Connected && _registered
                ? ShopifyGatewayStatus.Online
                : ShopifyGatewayStatus.Offline;
        }
    }

    public string? Code => _config?.Code;
    public bool IsOperatorConfigured => _config?.IsOperatorConfigured ?? false;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycleGate.WaitAsync(cancellationToken);
        try
        {
            _suspended = false;

            var serial = CurrentSerial();
            if (serial is null)
            {
                // No cash register asked → no Shopify link. The module stays idle until the POS
                // hands us a serial number; it becomes a store connector from that point on.
                _logger.LogInformation("ShopifyGateway: no cash register connected, staying idle");
                await StopLoopAsync();
                _config = null;
                RaiseStatus();
                return;
            }

            // A different serial means a different cash register: the old loop and hub are torn
            // down and the config dropped so nothing registered for the previous machine carries
            // over.
            if (_config is not null && !string.Equals(_config.SerialNumber, serial, StringComparison.Ordinal))
            {
                await StopLoopAsync();
                _config = null;
            }

            // Keeps an in-memory config for the same serial across a stop and start, so a
            // credentials update made while stopped is not lost to a reload.
            _config ??= await _configStore.LoadForSerialAsync(serial);

            // A running loop, or a finished one whose hub is still up, is left alone, which makes
            // repeated StartAsync calls for the same serial harmless.
            if (_loopTask is not null && (!_loopTask.IsCompleted || _hub?.State != HubConnectionState.Disconnected)) return;
            if (_loopTask is not null) await StopLoopAsync();
            StartLoop();
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycleGate.WaitAsync(cancellationToken);
        try
        {
            // RestartAsync checks this flag under the same gate, so a restart queued behind this
            // stop will not start the loop again.
            _suspended = true;   // a power-up may still be in flight; don't let it bring us back up
            await StopLoopAsync();
            RaiseStatus();
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Stores the operator shopper the gateway should log in. Provisioned once, in the POS — the
    /// device agent never asks the shopper to create an account. Persisted locally (this is what
    /// lets a revoked device re-register without the shopper redoing anything) and, if the gateway
    /// is online, applied to the live registration at once.
    /// </summary>
    public async Task<bool> SetOperatorCredentialsAsync(string operatorId, string operatorPassword,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(operatorId) || string.IsNullOrWhiteSpace(operatorPassword))
            return false;

        await _lifecycleGate.WaitAsync(cancellationToken);
        try
        {
            var config = _config;
            if (config is null) return false;

            // Trimmed only after the blank check, so a value of spaces alone is refused rather
            // than saved empty.
            operatorId = operatorId.Trim();
            operatorPassword = operatorPassword.Trim();

            // Saved to disk before the in-memory copy changes; if the save throws, the running
            // config keeps the old credentials.
            await _configStore.SaveOperatorCredentialsAsync(config.SerialNumber, operatorId, operatorPassword);
            _config = config with { OperatorId = operatorId, OperatorPassword = operatorPassword };

            // Keeps the code the gateway already knows as OUR code (so a later restart re-claims
            // the same identity) — it doesn't re-claim the code. By the time this runs, the
            // gateway is serving web traffic, so the shopper can sign in right away.
            var acknowledged = false;
            var hubConnection = _hub;
            if (hubConnection is not null && hubConnection.State == HubConnectionState.Connected)
            {
                try
                {
                    // The result is true only when the hub is connected and the gateway
                    // acknowledges; credentials saved while offline still return false and take
                    // effect at the next Register.
                    acknowledged = await hubConnection.InvokeAsync<bool>(
                        "UpdateOperatorCredentials", operatorId, operatorPassword, cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "ShopifyGateway: UpdateOperatorCredentials failed");
                }
            }

            RaiseStatus();
            return acknowledged;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public async Task RespondStorePairingAsync(string shopifyDeviceId, bool approved, CancellationToken cancellationToken = default)
    {
        var hub = _hub;
        if (hub is null || hub.State != HubConnectionState.Connected)
        {
            _logger.LogWarning("ShopifyGateway: cannot answer pairing — not connected");
            return;
        }

        try
        {
            await hub.InvokeAsync("RespondStorePairing", shopifyDeviceId, approved, cancellationToken);
            // The approved list is refreshed for both answers, since a refusal or revocation
            // removes an entry just as an approval adds one.
            await FetchApprovedPairingsAsync(hub, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ShopifyGateway: RespondStorePairing failed");
        }
    }

    /// <summary>Revokes a previously confirmed device: it can no longer open its binding and must
    /// renew. Already-bound devices keep working.</summary>
    public Task RevokeStoreDeviceAsync(string shopifyDeviceId, CancellationToken cancellationToken = default) =>
        RespondStorePairingAsync(shopifyDeviceId, false, cancellationToken);

    /// <summary>Authorizes a pairing while <b>blocking</b> the device: besides issuing the pairing
    /// (as <see cref="RespondStorePairingAsync"/> does) the gateway marks it Blocked, so it can
    /// be unblocked later without redoing the pairing.</summary>
    public async Task BlockStorePairingAsync(string shopifyDeviceId, CancellationToken cancellationToken = default)
    {
        var hub = _hub;
        if (hub is null || hub.State != HubConnectionState.Connected)
        {
            _logger.LogWarning("ShopifyGateway: cannot block — not connected");
            return;
        }

        try
        {
            await hub.InvokeAsync("BlockStorePairing", shopifyDeviceId, cancellationToken);
            await FetchBlockedDevicesAsync(hub, cancellationToken);
            await FetchApprovedPairingsAsync(hub, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ShopifyGateway: BlockStorePairing failed");
        }
    }

    public async Task UnblockStoreDeviceAsync(string shopifyDeviceId, CancellationToken cancellationToken = default)
    {
        var hub = _hub;
        if (hub is null || hub.State != HubConnectionState.Connected)
        {
            _logger.LogWarning("ShopifyGateway: cannot unblock — not connected");
            return;
        }

        try
        {
            // The bool reply is discarded; the refreshed blocked list is what the POS shows.
            await hub.InvokeAsync<bool>("UnblockStoreDevice", shopifyDeviceId, cancellationToken);
            await FetchBlockedDevicesAsync(hub, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ShopifyGateway: UnblockStoreDevice failed");
        }
    }

    private async Task FetchBlockedDevicesAsync(HubConnection hub, CancellationToken ct)
    {
        try
        {
            // Failures are only logged, so the POS keeps its last list instead of seeing an empty
            // one.
            var blocked = await hub.InvokeAsync<IReadOnlyList<BlockedStoreDevice>>("GetBlockedDevices", ct);
            BlockedDevicesChanged?.Invoke(this, blocked);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ShopifyGateway: GetBlockedDevices failed");
        }
    }

    /// <summary>Loads the device agent's approved-pairings list from the gateway (which keeps
    /// it across store redeployments): the POS shows confirmed devices, so the list is the
    /// gateway's record, not the agent's config file.</summary>
    private async Task FetchApprovedPairingsAsync(HubConnection hub, CancellationToken ct)
    {
        try
        {
            var approved = await hub.InvokeAsync<IReadOnlyList<ApprovedStorePairing>>("GetApprovedStorePairings", ct);
            ApprovedDevicesChanged?.Invoke(this, approved);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ShopifyGateway: GetApprovedStorePairings failed");
        }
    }

    /// <summary>Runs on the Admin command service so it survives the POS client closing.</summary>
    public async Task ResetAsync(bool keepOperatorCredentials, CancellationToken cancellationToken = default)
    {
        await _lifecycleGate.WaitAsync(cancellationToken);
        try
        {
            // Captured before StopLoopAsync, because the serial decides which stored config is
            // cleared afterwards.
            var serial = _config?.SerialNumber;

            var hubConnection = _hub;
            if (hubConnection is not null && hubConnection.State == HubConnectionState.Connected)
            {
                try
                {
                    // Linked to the caller's token and capped at ResetTimeout, so a hung gateway
                    // delays the local reset by at most 3 seconds.
                    using var resetCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    resetCts.CancelAfter(ResetTimeout);
                    await hubConnection.InvokeAsync("Reset", resetCts.Token);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "ShopifyGateway: reset invoke failed");
                }
            }

            // Runs whether or not the remote reset succeeded; the local sign-out must not depend
            // on the gateway.
            await StopLoopAsync();

            if (serial is not null)
            {
                // Keeping operator credentials clears only the device Id and Secret, so the next
                // registration can reuse the operator account.
                if (keepOperatorCredentials)
                    await _configStore.ClearCredentialsAsync(serial);
                else
                    await _configStore.ClearAsync(serial);
            }

            _config = null;
            // Set again here, though StopLoopAsync already does it, so the status raised below is
            // Offline or NotConfigured and never Online.
            _registered = false;
            RaiseStatus();
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public async Task ClearPairingsAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycleGate.WaitAsync(cancellationToken);
        try
        {
            var hubConnection = _hub;
            if (hubConnection is not null && hubConnection.State == HubConnectionState.Connected)
            {
                try
                {
                    using var clearCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    clearCts.CancelAfter(ResetTimeout);
                    await hubConnection.InvokeAsync("ClearPairings", clearCts.Token);
                    // Uses the same 3-second token, so the refetch counts against the one timeout
                    // budget.
                    await FetchApprovedPairingsAsync(hubConnection, clearCts.Token);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "ShopifyGateway: clear pairings invoke failed");
                }
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// The machine whose cash register the POS client is talking to. Requested here on its own,
    /// independent of the fiscal cloud connection — the gateway works with just the fiscal-core
    /// running, and it must not read the register until the *fiscal* connector says to (the
    /// device-state poller only runs with the fiscal connector, so we never start it).
    /// </summary>
    private string? CurrentSerial()
    {
        var serial = _deviceState.DeviceState.DeviceData?.DeviceSerialNumber;
        // Whitespace or null becomes null, which StartAsync treats as no cash register.
        return !string.IsNullOrWhiteSpace(serial) ? serial.Trim() : null;
    }

    private Task<string?> EnsureFreshAccessTokenAsync() => _cloudConnection.GetFreshAccessTokenAsync();

    private void StartLoop()
    {
        _loopCts = new CancellationTokenSource();
        // The token is captured when the lambda runs, yet StopLoopAsync nulls the field; all
        // callers hold the lifecycle gate, so the field is set before StartLoop returns.
        _loopTask = Task.Run(() => RunConnectLoopAsync(_loopCts.Token));
    }

    private async Task StopLoopAsync()
    {
        var cts = _loopCts;
        var loopTask = _loopTask;
        // The fields are cleared before any await, so StartAsync can start a new loop as soon as
        // this returns without racing on the old task.
        _loopCts = null;
        _loopTask = null;

        if (cts is not null)
        {
            try { await cts.CancelAsync(); }
            catch (ObjectDisposedException) { }
        }

        // The hub is stopped before the loop task is awaited so a StartAsync or Register blocked
        // in the loop ends promptly.
        await SafeStopHubAsync();

        if (loopTask is not null)
        {
            try { await loopTask; }
            catch (Exception ex) { _logger.LogDebug(ex, "ShopifyGateway: connect loop ended with exception"); }
        }

        cts?.Dispose();
        // Cleared last, after the loop can no longer set it back to true from a late
        // RegisterAsync.
        _registered = false;
    }

    private async Task RunConnectLoopAsync(CancellationToken ct)
    {
        var attempt = 0;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                EnsureHubBuilt();
                // The loop quits after the first success; later drops are handled by automatic
                // reconnect and the Reconnected handler, not by this loop.
                await _hub!.StartAsync(ct);
                await RegisterAsync(ct);
                _logger.LogInformation("ShopifyGateway: connected to {Url}, code={Code}", _shopify.HubUrl, _config?.Code);
                break;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (HubException ex)
            {
                _logger.LogWarning(ex, "ShopifyGateway: registration rejected, clearing credentials");
                await ClearCredentialsLocallyAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ShopifyGateway: connection attempt failed");
            }

            _registered = false;
            RaiseStatus();
            // The hub is stopped before retrying because a started but unregistered connection
            // would look Connected while _registered is false.
            await SafeStopHubAsync();

            if (ct.IsCancellationRequested) break;
            // Delays go 1, 2, 4, 8, 16, then 30 seconds from the sixth retry on; Math.Pow keeps
            // growing but Math.Min caps it.
            try { await Task.Delay(NextConnectDelay(attempt++), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>A transient failure (an unreachable hub, a bad handshake) backs off exponentially,
    /// capped at <see cref="MaxConnectDelay"/> — a tight reconnect loop buys nothing and churns servers.</summary>
    private static TimeSpan NextConnectDelay(int attempt) =>
        TimeSpan.FromSeconds(Math.Min(MaxConnectDelay.TotalSeconds, Math.Pow(2, attempt)));

    private void EnsureHubBuilt()
    {
        if (_hub is not null) return;

        _hub = new HubConnectionBuilder()
            .WithUrl(_shopify.HubUrl, options =>
            {
                // The token is fetched on every connect and reconnect, so an expired cloud token
                // is replaced without rebuilding the hub.
                options.AccessTokenProvider = EnsureFreshAccessTokenAsync;
            })
            .WithAutomaticReconnect(new DelegatingRetryPolicy(NextReconnectDelay))
            .Build();

        _hub.KeepAliveInterval = ClientKeepAlive;
        _hub.ServerTimeout = ServerTimeout;

        _hub.On<string, string, string>("CommandReceived", (correlationId, command, payloadJson) =>
            HandleCommandReceived(correlationId, command, payloadJson));

        _hub.On<string>("ResetAck", deviceId =>
            _logger.LogInformation("ShopifyGateway: reset acknowledged for {DeviceId}", deviceId));

        // The live event marks the request true, while replayed pending pairings mark it false; a
        // blank device name becomes null.
        _hub.On<string, string, string?>("ConfirmStorePairing", (shopifyDeviceId, storeUrl, deviceName) =>
            StorePairingConfirmationRequested?.Invoke(this, new StorePairingRequest(shopifyDeviceId, storeUrl, true, string.IsNullOrWhiteSpace(deviceName) ? null : deviceName)));

        _hub.Reconnecting += _ =>
        {
            _registered = false;
            RaiseStatus();
            return Task.CompletedTask;
        };

        _hub.Reconnected += async connectionId =>
        {
            try { await RegisterAsync(CancellationToken.None); }
            catch (HubException ex)
            {
                _logger.LogWarning(ex, "ShopifyGateway: re-registration rejected, restarting fresh");
                await ClearCredentialsLocallyAsync();
                // Started on its own task because RestartAsync stops this hub and takes the
                // lifecycle gate; awaiting it inside the handler could block on the gate or on the
                // connection's own stop.
                _ = Task.Run(RestartAsync);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ShopifyGateway: re-registration failed");
                _registered = false;
                RaiseStatus();
            }
        };

        _hub.Closed += _ =>
        {
            _registered = false;
            RaiseStatus();
            return Task.CompletedTask;
        };
    }

    private async Task RegisterAsync(CancellationToken ct)
    {
        var config = _config;
        var hub = _hub;
        if (config is null || hub is null) return;

        var request = new DeviceRegistrationRequest(
            config.SerialNumber,
            config.Id,
            config.Secret,
            config.OperatorId,
            config.OperatorPassword);

        // A returned Secret means the gateway issued new credentials; null means the stored Secret
        // is still valid.
        var result = await hub.InvokeAsync<DeviceRegistrationResult>("Register", request, ct);

        var secret = result.Secret ?? config.Secret;
        if (!string.IsNullOrWhiteSpace(secret))
            await _configStore.SaveCredentialsAsync(config.SerialNumber, result.Id, secret);

        // The gateway's persisted account is the fallback: if the local credentials file was
        // lost (or the provisioning save failed), what the gateway already holds must win —
        // otherwise the POS shows "signed in" while the shopper can't log in.
        var operatorId = config.OperatorId;
        var operatorPassword = config.OperatorPassword;
        // Locally held operator credentials always take precedence; the gateway's copy only fills
        // a gap and only when both values are present.
        if (!config.IsOperatorConfigured && !string.IsNullOrWhiteSpace(result.OperatorId) && !string.IsNullOrWhiteSpace(result.OperatorPassword))
        {
            operatorId = result.OperatorId.Trim();
            operatorPassword = result.OperatorPassword.Trim();
            await _configStore.SaveOperatorCredentialsAsync(config.SerialNumber, operatorId, operatorPassword);
            _logger.LogInformation("ShopifyGateway: recovered operator credentials from the gateway for {Serial}", config.SerialNumber);
        }

        _config = config with { Id = result.Id, Secret = secret, OperatorId = operatorId, OperatorPassword = operatorPassword };
        _registered = true;
        _logger.LogInformation("ShopifyGateway: registered, code={Code} fresh={Fresh}", _config.Code, result.Secret is not null);
        RaiseStatus();

        // Fetched after _registered is set and status raised, so the POS shows Online even if
        // these lookups fail; each one logs and swallows its own errors.
        await FetchPendingPairingsAsync(hub, ct);
        await FetchBlockedDevicesAsync(hub, ct);
        await FetchApprovedPairingsAsync(hub, ct);
    }

    /// <summary>Re-offers any store link the Shopify side started while this agent was away.</summary>
    private async Task FetchPendingPairingsAsync(HubConnection hub, CancellationToken ct)
    {
        try
        {
            var pending = await hub.InvokeAsync<IReadOnlyList<PendingStorePairing>>("GetPendingStorePairings", ct);
            foreach (var request in pending)
            {
                StorePairingConfirmationRequested?.Invoke(
                    this,
                    new StorePairingRequest(request.ShopifyDeviceId, request.StoreUrl, false, request.DeviceName));
            }

            PendingPairingsReplayed?.Invoke(this, pending.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ShopifyGateway: GetPendingStorePairings failed");
        }
    }

    private void HandleCommandReceived(string correlationId, string command, string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(correlationId))
        {
            _logger.LogWarning("ShopifyGateway: command missing correlationId");
            return;
        }

        // Dispatch runs off the SignalR callback so a long command does not hold up other hub
        // messages.
        _ = Task.Run(async () =>
        {
            (int StatusCode, string Body) outcome;
            try
            {
                // Not tied to the loop token: a command already received still runs to completion
                // even if the gateway is stopping.
                outcome = await _dispatcher.DispatchAsync(command ?? string.Empty, payloadJson, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Sentry.SentrySdk.CaptureException(ex);
                _logger.LogError(ex, "ShopifyGateway: dispatch threw for {Command}", command);
                // Every correlation id gets a reply, a generic 500 when dispatch throws, so the
                // gateway is not left waiting.
                outcome = (500, "{\"error\":\"internal_error\"}");
            }

            try
            {
                var hubConnection = _hub;
                if (hubConnection is not null && hubConnection.State == HubConnectionState.Connected)
                    await hubConnection.InvokeAsync("CompleteCommand", correlationId, outcome.StatusCode, outcome.Body);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ShopifyGateway: failed to send result for {Cid}", correlationId);
            }
        });
    }

    private async Task ClearCredentialsLocallyAsync()
    {
        var config = _config;
        if (config is not null)
        {
            await _configStore.ClearCredentialsAsync(config.SerialNumber);
            // The operator credentials stay, so the next Register can still claim the account.
            _config = config with { Id = null, Secret = null };
        }

        _registered = false;
        RaiseStatus();
    }

    private async Task RestartAsync()
    {
        await _lifecycleGate.WaitAsync();
        try
        {
            await StopLoopAsync();
            // No restart after a reset or a StopAsync, which leave the config null or the service
            // suspended.
            if (_config is not null && !_suspended) StartLoop();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "ShopifyGateway: restart failed");
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    private async Task SafeStopHubAsync()
    {
        var hub = _hub;
        if (hub is null) return;

        try { await hub.StopAsync(); }
        catch (Exception ex) { _logger.LogDebug(ex, "ShopifyGateway: stopping hub failed"); }
    }

    private TimeSpan? NextReconnectDelay(RetryContext retryContext)
    {
        // With [3, 5, 10, 15, 30], retries wait 3, 5, 10, 15 and then 30 seconds for every retry
        // after that; never returning null means automatic reconnect never stops.
        var index = (int)retryContext.PreviousRetryCount;
        var seconds = index < ReconnectScheduleSeconds.Length
            ? ReconnectScheduleSeconds[index]
            : ReconnectScheduleSeconds[^1];
        return TimeSpan.FromSeconds(seconds);
    }

    private void RaiseStatus() => StatusChanged?.Invoke(this, Status);

    public async ValueTask DisposeAsync()
    {
        // The loop is stopped before the hub is disposed so the loop cannot touch a disposed
        // connection.
        await StopLoopAsync();
        if (_hub is not null)
        {
            await _hub.DisposeAsync();
            _hub = null;
        }
        _lifecycleGate.Dispose();
        GC.SuppressFinalize(this);
    }

    private static readonly TimeSpan MaxConnectDelay = TimeSpan.FromSeconds(30);

    /// <summary>Reconnect back-off: quick first tries (a redeploy is short), then progressively
    /// calmer. Never gives up — the window where the agent is offline must be self-healing.</summary>
    private static readonly int[] ReconnectScheduleSeconds = [3, 5, 10, 15, 30];

    /// <summary>Pings every 8s and gives up on a silent server after 20s, so the gateway's
    /// "Online" badge follows reality within seconds.</summary>
    private static readonly TimeSpan ClientKeepAlive = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan ServerTimeout = TimeSpan.FromSeconds(20);

    /// <summary>A POS reset must stay quick even if the gateway link is broken — the local
    /// sign-out is the part the operator is waiting for.</summary>
    private static readonly TimeSpan ResetTimeout = TimeSpan.FromSeconds(3);

    private sealed class DelegatingRetryPolicy : Microsoft.AspNetCore.SignalR.Client.IRetryPolicy
    {
        private Func<RetryContext, TimeSpan?> _next;

        public DelegatingRetryPolicy(Func<RetryContext, TimeSpan?> next)
        {
            _next = next;
        }

        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            return _next(retryContext);
        }
    }
}
