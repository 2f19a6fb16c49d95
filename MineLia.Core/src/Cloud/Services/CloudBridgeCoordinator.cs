/*
 * Drives the cloud phase of the connected register by reacting to three events: device connection
 * changes, pairing status changes and device revocation from the connection service. On each event
 * it picks a CloudPhase from the locally stored tokens and the cloud's paired status. Every phase
 * change goes through SetPhase, which copies the phase into the shared device state, raises
 * PhaseChanged and, on Connecting, starts the hub session. In the handover flow,
 * RequestHandoverAsync moves to HandoverPending, and repeated PollHandoverAsync calls either save
 * tokens and connect or return to consent.
 */
using MineLia.Cloud.DTOs.Responses;
using MineLia.Cloud.Models.PointOfSaleRegisters;
using MineLia.States.Devices;
using MineLia.System.Exceptions;
using Microsoft.Extensions.Logging;
using System.Net;

namespace MineLia.Cloud.Services;

public sealed class CloudBridgeCoordinator : IDisposable
{
    private readonly CloudTokenStore _tokenStore;
    private readonly CloudPairingService _pairing;
    private readonly CloudPairingApiService _api;
    private readonly CloudConnectionService _connection;
    private readonly DeviceStateService _deviceState;
    private readonly ILogger<CloudBridgeCoordinator> _logger;

    public CloudBridgeCoordinator(
        CloudTokenStore tokenStore,
        CloudPairingService pairing,
        CloudPairingApiService api,
        CloudConnectionService connection,
        DeviceStateService deviceState,
        ILogger<CloudBridgeCoordinator> logger)
    {
        _tokenStore = tokenStore;
        _pairing = pairing;
        _api = api;
        _connection = connection;
        _deviceState = deviceState;
        _logger = logger;

        // These handlers are removed only in Dispose; until then the three services' events keep
        // this coordinator referenced.
        _connection.DeviceRevoked += OnDeviceRevoked;
        _deviceState.DeviceState.PropertyChanged += OnDeviceConnectionChanged;
        _pairing.PairingStatusChanged += OnPairingStatusChanged;
    }

    /// <summary>
    /// Only SetPhase changes this, so every change also reaches CloudState and PhaseChanged.
    /// </summary>
    public CloudPhase Phase { get; private set; } = CloudPhase.Idle;

    /// <summary>
    /// Set on revocation and cleared only by a handover that returns tokens; Reset leaves it as it
    /// is.
    /// </summary>
    public DeviceRevokedReason? LastRevokedReason { get; private set; }

    /// <summary>
    /// Set by a successful handover request and cleared by Reset, by revocation and by every
    /// approved, consumed, rejected or expired poll result.
    /// </summary>
    public BridgeHandoverResponse? ActiveHandover { get; private set; }

    public event EventHandler<CloudPhase>? PhaseChanged;

    /// <summary>
    /// Used when the register disconnects or has no serial number, so no stale handover survives
    /// into the next evaluation.
    /// </summary>
    public void Reset()
    {
        ActiveHandover = null;
        SetPhase(CloudPhase.Idle);
    }

    /// <summary>
    /// Decides in this order: a blank serial gives Idle; unexpired local tokens give Connecting;
    /// otherwise the cloud status gives NeedsHandoverConsent if paired, Hidden if hidden, or
    /// NeedsPairingCode. Any failure except cancellation also ends in NeedsPairingCode.
    /// </summary>
    public async Task EvaluateAsync(string serialNumber, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(serialNumber))
        {
            _logger.LogWarning("Cloud evaluate skipped: no serial number");
            SetPhase(CloudPhase.Idle);
            return;
        }

        _logger.LogInformation("Cloud evaluate started for {Serial}", serialNumber);
        // Checking is set first, so listeners can see that an evaluation is running before the
        // awaits.
        SetPhase(CloudPhase.Checking);

        try
        {
            var tokens = await _tokenStore.LoadAsync(serialNumber);
            _logger.LogInformation("Cloud evaluate {Serial}: local tokens {TokenState}",
                serialNumber, tokens is null ? "absent" : "present");

            if (tokens is not null)
            {
                // An expiry equal to the current time counts as expired; the tokens are wiped and
                // the code falls through to the cloud-status path, as if no tokens existed.
                if (tokens.RefreshTokenExpiresAtUtc <= DateTime.UtcNow)
                {
                    _logger.LogInformation("Refresh token expired for {Serial}; wiping and re-deciding.", serialNumber);
                    await _tokenStore.WipeAsync(serialNumber);
                }
                else
                {
                    // The paired status is refreshed before Connecting, because that phase change
                    // starts the session at once.
                    await _pairing.LoadDevicePairedStatusAsync(serialNumber);
                    SetPhase(CloudPhase.Connecting);
                    return;
                }
            }

            await _pairing.LoadDevicePairedStatusAsync(serialNumber);
            // Hidden is only consulted when the cloud reports the device as not paired.
            var phase = _pairing.IsDevicePaired
                ? CloudPhase.NeedsHandoverConsent
                : _pairing.IsDeviceHidden ? CloudPhase.Hidden : CloudPhase.NeedsPairingCode;
            _logger.LogInformation(
                "Cloud evaluate {Serial}: cloud isPaired={IsPaired} → {Phase}. " +
                "(If the status call failed it was logged as a warning above and isPaired is false → falls back to first-time pairing.)",
                serialNumber, _pairing.IsDevicePaired, phase);
            SetPhase(phase);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it is not turned into the NeedsPairingCode fallback
            // below.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cloud evaluate failed for {Serial}", serialNumber);
            SetPhase(CloudPhase.NeedsPairingCode);
        }
    }

    /// <summary>
    /// Returns early only for a paired device that is not hidden; otherwise it forces
    /// NeedsPairingCode and stops the connection. A failure to stop is only logged, so the phase
    /// stays NeedsPairingCode.
    /// </summary>
    public async Task RevealPairingForDeepLinkAsync()
    {
        if (_pairing.IsDevicePaired && !_pairing.IsDeviceHidden)
        {
            return;
        }

        SetPhase(CloudPhase.NeedsPairingCode);

        try
        {
            await _connection.StopAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to stop hidden cloud connection before pairing");
        }
    }

    /// <summary>
    /// On success the response is kept as ActiveHandover and the phase becomes HandoverPending. A
    /// 404 switches to NeedsPairingCode and throws HandoverFallbackToPairingException; any other
    /// error propagates with the phase unchanged.
    /// </summary>
    public async Task<BridgeHandoverResponse> RequestHandoverAsync(string serialNumber, string name, string? deviceLabel, CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await _api.RequestBridgeHandoverAsync(new DTOs.Requests.BridgeHandoverRequest
            {
                SerialNumber = serialNumber,
                Name = name,
                DeviceLabel = deviceLabel
            }, cancellationToken);

            ActiveHandover = response;
            SetPhase(CloudPhase.HandoverPending);
            return response;
        }
        catch (CloudHttpException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.LogInformation("Bridge-handover 404 for {Serial}; falling back to first-time pairing.", serialNumber);
            SetPhase(CloudPhase.NeedsPairingCode);
            throw new HandoverFallbackToPairingException();
        }
    }

    /// <summary>
    /// The status is returned unchanged, so the caller can see whether to keep polling.
    /// </summary>
    public async Task<BridgeHandoverStatusResponse> PollHandoverAsync(string requestId, string serialNumber, CancellationToken cancellationToken = default)
    {
        var status = await _api.GetBridgeHandoverStatusAsync(requestId, cancellationToken);

        // Approved and Consumed are treated alike: tokens mean success. Without tokens the user
        // is sent back to consent. Statuses not listed leave the phase as it is, so polling
        // continues.
        switch (status.ParsedStatus)
        {
            case BridgeHandoverStatus.Approved:
            case BridgeHandoverStatus.Consumed:
                if (status.Authentication is not null)
                {
                    // Tokens are stored before Connecting is set, because that phase change starts
                    // the session right away.
                    await _tokenStore.SaveAsync(serialNumber, status.Authentication);
                    await _pairing.LoadDevicePairedStatusAsync(serialNumber);
                    LastRevokedReason = null;
                    ActiveHandover = null;
                    SetPhase(CloudPhase.Connecting);
                }
                else
                {
                    ActiveHandover = null;
                    SetPhase(CloudPhase.NeedsHandoverConsent);
                }
                break;

            case BridgeHandoverStatus.Rejected:
            case BridgeHandoverStatus.Expired:
                ActiveHandover = null;
                SetPhase(CloudPhase.NeedsHandoverConsent);
                break;
        }

        return status;
    }

    /// <summary>
    /// This is an async void handler, so failures of the re-evaluation are caught here rather than
    /// left to escape. The serial number comes from the revocation event, not from the device
    /// state.
    /// </summary>
    private async void OnDeviceRevoked(object? sender, DeviceRevokedEventArgs e)
    {
        _logger.LogWarning("Device revoked ({Reason}); returning to connect screen for {Serial}.", e.Reason, e.SerialNumber);
        LastRevokedReason = e.Reason;
        ActiveHandover = null;
        _pairing.ClearPairingState();

        try
        {
            await EvaluateAsync(e.SerialNumber);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Re-evaluate after revoke failed");
        }
    }

    /// <summary>
    /// Each register that connects has its cloud phase evaluated.
    /// </summary>
    private void OnDeviceConnectionChanged(object? sender, global::System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only IsConnected changes matter; other property changes on the device state are ignored.
        if (e.PropertyName != nameof(DeviceState.IsConnected))
            return;

        // A connected register with a non-empty serial is evaluated without awaiting; a
        // disconnect, a missing serial or an empty serial resets to Idle.
        if (_deviceState.DeviceState.IsConnected && _deviceState.DeviceState.DeviceData is { DeviceSerialNumber: { Length: > 0 } serial })
            _ = EvaluateAsync(serial);
        else
            Reset();
    }

    /// <summary>
    /// A pairing by code stores a session while the phase still asks for a code; evaluating again
    /// moves on to it.
    /// </summary>
    private void OnPairingStatusChanged(object? sender, EventArgs e)
    {
        // This is limited to NeedsPairingCode and Hidden. A status change raised while an
        // evaluation runs therefore finds the phase at Checking and starts no second evaluation.
        if (_pairing.IsDevicePaired
            && Phase is CloudPhase.NeedsPairingCode or CloudPhase.Hidden
            && _deviceState.DeviceState.DeviceData is { DeviceSerialNumber: { Length: > 0 } serial })
        {
            _ = EvaluateAsync(serial);
        }
    }

    /// <summary>
    /// Starts the hub session of the connected register; the phase is Connected once it is up.
    /// </summary>
    private async Task StartSessionAsync()
    {
        // Without a serial nothing is started, and the phase stays at Connecting.
        if (_deviceState.DeviceState.DeviceData is not { DeviceSerialNumber: { Length: > 0 } serial })
            return;

        try
        {
            await _connection.StartAsync(serial);
            // The phase is checked again after the await, because a disconnect or revocation may
            // have changed it meanwhile. A start failure is only logged and leaves the phase at
            // Connecting.
            if (Phase == CloudPhase.Connecting && _connection.IsConnected)
                SetPhase(CloudPhase.Connected);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cloud session start failed for {Serial}", serial);
        }
    }

    private void SetPhase(CloudPhase phase)
    {
        // Skipping the unchanged phase avoids duplicate events, and it also means that entering
        // Connecting twice in a row starts only one session.
        if (Phase == phase)
        {
            return;
        }

        Phase = phase;
        _deviceState.CloudState.Phase = phase;
        PhaseChanged?.Invoke(this, phase);

        // The session start is not awaited; StartSessionAsync catches its own failures.
        if (phase == CloudPhase.Connecting)
            _ = StartSessionAsync();
    }

    public void Dispose()
    {
        _connection.DeviceRevoked -= OnDeviceRevoked;
        _deviceState.DeviceState.PropertyChanged -= OnDeviceConnectionChanged;
        _pairing.PairingStatusChanged -= OnPairingStatusChanged;
        GC.SuppressFinalize(this);
    }
}
