/*
 * Connects to a cash register over LAN through an INetworkSocketService, finds a communication
 * service that the device answers, and then sends commands and collects responses over that
 * socket. Every connect path goes through ConnectInternalAsync: it opens the socket, starts
 * listening in the background, and probes the candidate communication services. On success it
 * stores the device and refreshes its cloud pairing status. Commands share the base class's
 * _commandSemaphore, so only one request waits on DataReceived at a time. Each request attaches a
 * temporary handler that completes a TaskCompletionSource. A loop started in the constructor
 * checks socket health every two seconds and disconnects when the Linux socket reports the
 * connection unhealthy.
 */
using MineLia.Cloud.Services;
using MineLia.Desktop.Transport.Linux.Services;
using MineLia.Desktop.Transport.Linux.Models;
using MineLia.Models;
using MineLia.Models.Network;
using MineLia.Providers.Connection.Interfaces;
using MineLia.Providers.Connection.Network;
using MineLia.Providers.i18n;
using MineLia.Services.DeviceStorage.Network;
using MineLia.Services.Network;
using MineLia.States.Devices;
using MineLia.System.Constants;
using MineLia.System.Constants.Enums;
using MineLia.System.Exceptions;
using MineLia.System.Helpers;
using MineLia.System.Locators;

namespace MineLia.Desktop.Transport.Linux.Providers;

/// <summary>
/// Linux TCP connection provider. Reuses <see cref="LinuxNetworkSocketService"/> (no Android
/// gateway). Auto LAN candidates: Datecs 3999 then Tremol 4444.
/// </summary>
public class LinuxTcpConnectionProvider : ConnectionProvider, INetworkConnectionProvider
{
    private readonly INetworkSocketService _socketService;
    private readonly INetworkDeviceStorageService _deviceStorageService;
    private readonly CloudPairingService _cloudService;
    private readonly DeviceStateService _deviceStateService;

    /// <summary>
    /// Set while the monitor's own DisconnectAsync call runs. The catch resets it, so an exception
    /// does not leave later ticks skipping forever.
    /// </summary>
    private bool _isDisconnectingFromMonitor;
    /// <summary>
    /// Holds the type from the last ConnectInternalAsync call. When it has a value,
    /// TestDeviceConnectionAsync probes only that type's services; otherwise it probes all of them.
    /// </summary>
    private CashRegisterType? _manualCashRegisterType;

    private const int DatecsLanPort = 3999;
    private const int TremolLanPort = 4444;

    /// <summary>
    /// Order matters: ConnectAutomaticAsync tries the entries first to last and stops at the first
    /// one that passes the protocol test.
    /// </summary>
    private static readonly (CashRegisterType Type, int Port)[] AutoLanCandidates =
    [
        (CashRegisterType.Datecs, DatecsLanPort),
        (CashRegisterType.Tremol, TremolLanPort)
    ];

    /// <summary>
    /// Declared with new, so these hide the base class events. Handlers attached through a
    /// ConnectionProvider-typed reference are not raised by this class.
    /// </summary>
    public new event EventHandler<string>? DataReceived;
    public new event EventHandler<string>? ConnectionStatusChanged;
    public new event EventHandler<string>? ErrorOccurred;
    public new event EventHandler<INetworkDevice?>? DeviceSelected;
    public event EventHandler? InitializationCompleted;
    public event EventHandler<PortScanProgress>? PortScanProgressChanged;

    public INetworkDevice? SelectedDevice { get; private set; }
    /// <summary>
    /// Read live from the socket service, not stored here. SelectedDevice is only the last
    /// candidate chosen and can differ from this value.
    /// </summary>
    public INetworkDevice? ConnectedDevice => _socketService.ConnectedDevice;
    public bool IsInitialized { get; private set; }

    public LinuxTcpConnectionProvider(
        INetworkSocketService socketService,
        INetworkDeviceStorageService deviceStorageService,
        CloudPairingService cloudService,
        DeviceStateService deviceStateService)
    {
        _socketService = socketService;
        _deviceStorageService = deviceStorageService;
        _cloudService = cloudService;
        _deviceStateService = deviceStateService;
        ConnectivityMethod = ConnectivityMethod.LAN;

        // Forwarding is wired before the monitor starts. Both happen once per instance.
        SetupServiceEvents();
        StartConnectionStateMonitor();
    }

    private void SetupServiceEvents()
    {
        // Re-raises the socket events with this provider as the sender. The command methods
        // subscribe to the socket's own DataReceived, not to these forwarded copies.
        _socketService.DataReceived += (_, data) => DataReceived?.Invoke(this, data);
        _socketService.ConnectionStatusChanged += (_, status) => ConnectionStatusChanged?.Invoke(this, status);
        _socketService.ErrorOccurred += (_, error) => ErrorOccurred?.Invoke(this, error);
        // Port scan unavailable on this Linux build; event kept for interface compatibility.
        _ = PortScanProgressChanged;
    }

    /// <summary>Background poll: if socket says connected but not healthy, tear down.</summary>
    private void StartConnectionStateMonitor()
    {
        // A fire-and-forget loop with no cancellation. It catches every exception, so one failed
        // check never ends it.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    await Task.Delay(2000);
                    if (_isDisconnectingFromMonitor)
                        continue;
                    // Only a connected socket with a device is checked. IsConnectionHealthy exists
                    // only on LinuxNetworkSocketService, so no other socket implementation is ever
                    // torn down here.
                    if (!_socketService.IsConnected || _socketService.ConnectedDevice == null)
                        continue;

                    if (_socketService is LinuxNetworkSocketService linuxSocketService && !linuxSocketService.IsConnectionHealthy())
                    {
                        // The disconnected message is raised only after DisconnectAsync finishes.
                        // If DisconnectAsync throws, the message is skipped and the catch just
                        // resets the flag.
                        _isDisconnectingFromMonitor = true;
                        await DisconnectAsync();
                        _isDisconnectingFromMonitor = false;
                        ErrorOccurred?.Invoke(this, i18nProvider.GetMessage("DEVICE_DISCONNECTED_PHYSICALLY"));
                    }
                }
                catch
                {
                    _isDisconnectingFromMonitor = false;
                }
            }
        });
    }

    /// <summary>
    /// Reconnects to the stored device without storing it again. Whatever happens, including
    /// exceptions, the finally block sets IsInitialized and raises InitializationCompleted. It
    /// registers with the ServiceLocator only when the socket is still connected.
    /// </summary>
    public override async Task InitializeAsync()
    {
        try
        {
            var stored = await _deviceStorageService.GetStoredNetworkDeviceAsync();
            if (stored != null)
            {
                SelectDevice(stored);
                // A successful ConnectInternalAsync has already passed one probe. The probe then
                // runs again here.
                if (await ConnectInternalAsync(stored, null, persistDevice: false))
                {
                    try
                    {
                        var ok = await TestDeviceConnectionAsync();
                        if (ok)
                            IsInitialized = true;
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                IsInitialized = true;
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            IsInitialized = true;
            InitializationCompleted?.Invoke(this, EventArgs.Empty);

            if (IsInitialized && _socketService.IsConnected)
                ServiceLocator.RegisterConnectionProvider(this);
        }
    }

    /// <summary>Stored IP LAN connect + protocol test.</summary>
    public async Task<bool> TryRetryStoredConnectionAsync()
    {
        // Unlike InitializeAsync, a failed probe here disconnects and returns false. An exception
        // from ConnectInternalAsync propagates to the caller.
        var stored = await _deviceStorageService.GetStoredNetworkDeviceAsync();
        if (stored == null)
            return false;

        SelectDevice(stored);
        if (!await ConnectInternalAsync(stored, null, persistDevice: false))
            return false;

        try
        {
            var ok = await TestDeviceConnectionAsync();
            if (ok)
            {
                IsInitialized = true;
                if (_socketService.IsConnected)
                    ServiceLocator.RegisterConnectionProvider(this);
                return true;
            }
        }
        catch
        {
        }

        // DisconnectAsync keeps the stored device unless the disconnect is flagged as
        // user-initiated, so a later retry can use the same address.
        await DisconnectAsync();
        return false;
    }

    /// <summary>
    /// Forgets the stored device, the selection and the communication service, and sets
    /// IsInitialized back to false. The socket itself is not closed here.
    /// </summary>
    public async Task ClearNetworkProviderAsync()
    {
        await _deviceStorageService.ClearStoredDeviceAsync();
        SelectedDevice = null;
        IsInitialized = false;
        ClearCommunicationService();
    }

    public override async Task<bool> TestDeviceConnectionAsync()
    {
        // A manual type narrows probing to that type's services. Otherwise every service from
        // GetAll is tried in order, and the first to answer wins.
        var communicationServices = _manualCashRegisterType is {} t
            ? CommunicationServices.GetByType(this, t)
            : CommunicationServices.GetAll(this);

        foreach (var communicationService in communicationServices)
        {
            // On success the callback receives the device's serial number. It publishes the
            // winning service, resolves the register type, and records serial number, name and
            // type in the device state.
            var (connected, recovered) = await TryConnectWithCommunicationServiceAsync(
                communicationService,
                async deviceSerialNumber =>
                {
                    PublishCommunicationService(communicationService);
                    var type = CashRegisterTypeResolver.Resolve();
                    var name = ConnectedDevice?.Name ?? "Unknown Device";
                    await _deviceStateService.SetConnectedDevice(deviceSerialNumber, name, type);
                });

            if (connected)
            {
                // A connection that needed recovery still counts as success. The user only gets a
                // notice through ErrorOccurred.
                if (recovered)
                    ErrorOccurred?.Invoke(this, i18nProvider.GetMessage("RECOVERY_APPLIED_DURING_CONNECTION"));
                return true;
            }
        }

        return false;
    }

    public void SelectDevice(INetworkDevice device)
    {
        SelectedDevice = device;
        DeviceSelected?.Invoke(this, device);
    }

    /// <summary>
    /// Connects to the selected device and stores it on success. The null type clears any earlier
    /// manual type. With nothing selected, it returns false without touching the socket.
    /// </summary>
    public override Task<bool> ConnectAsync()
    {
        return SelectedDevice == null
            ? Task.FromResult(false)
            : ConnectInternalAsync(SelectedDevice, null, persistDevice: true);
    }

    /// <summary>
    /// Tremol gets 4444. Every other value, including null, gets 3999.
    /// </summary>
    private static int DefaultPortForType(CashRegisterType? type) =>
        type == CashRegisterType.Tremol ? TremolLanPort : DatecsLanPort;

    /// <summary>
    /// Precedence: a manual type wins and uses the given port or its default, so Tremol with no
    /// port connects on 4444. A port alone connects there and probes all services. With neither,
    /// automatic detection runs.
    /// </summary>
    public Task<bool> ConnectAsync(string ipAddress, int? port = null, CashRegisterType? manualCashRegisterType = null)
    {
        if (manualCashRegisterType is { } t)
        {
            var device = new LinuxNetworkDevice(ipAddress, port ?? DefaultPortForType(manualCashRegisterType));
            SelectDevice(device);
            return ConnectInternalAsync(device, manualCashRegisterType, persistDevice: true);
        }

        if (port is { } p)
        {
            var device = new LinuxNetworkDevice(ipAddress, p);
            SelectDevice(device);
            return ConnectInternalAsync(device, null, persistDevice: true);
        }

        return ConnectAutomaticAsync(ipAddress);
    }

    private async Task<bool> ConnectAutomaticAsync(string ipAddress)
    {
        // Each candidate fixes both port and type, so a device on 3999 is probed only as Datecs.
        // Candidate exceptions are swallowed so the next one runs. After total failure,
        // SelectedDevice is left on the last candidate.
        foreach (var (type, port) in AutoLanCandidates)
        {
            var device = new LinuxNetworkDevice(ipAddress, port);
            SelectDevice(device);
            try
            {
                if (await ConnectInternalAsync(device, type, persistDevice: true))
                    return true;
            }
            catch
            {
                // try next candidate
            }
        }

        return false;
    }

    private async Task<bool> ConnectInternalAsync(
        INetworkDevice device,
        CashRegisterType? manualCashRegisterType,
        bool persistDevice)
    {
        // Set before connecting, so the probe below and any later TestDeviceConnectionAsync calls
        // use this attempt's type. A null argument clears an earlier manual choice.
        _manualCashRegisterType = manualCashRegisterType;
        try
        {
            var success = await _socketService.ConnectAsync(device);
            if (success)
            {
                // Listening runs in the background so replies reach DataReceived. The short delay
                // gives it a moment to start before the probe sends commands.
                _ = Task.Run(_socketService.StartListeningAsync);
                await Task.Delay(100);
                success = await TestDeviceConnectionAsync();
            }

            if (success)
            {
                // Storing and the cloud lookup happen only after the protocol test passes. The
                // serial number comes from the device state set by the probe callback, and a cloud
                // failure does not fail the connect.
                if (persistDevice)
                    await _deviceStorageService.StoreNetworkDeviceAsync(device);

                var sn = _deviceStateService.DeviceState.DeviceData?.DeviceSerialNumber;
                if (!string.IsNullOrEmpty(sn))
                {
                    try { await _cloudService.LoadDevicePairedStatusAsync(sn); }
                    catch { /* offline */ }
                }
            }
            else
            {
                // A failed open or a failed probe closes the socket and drops the communication
                // service. SelectedDevice and stored data stay as they were.
                await _socketService.DisconnectAsync();
                ClearCommunicationService();
            }

            return success;
        }
        catch (Exception ex)
        {
            ClearCommunicationService();
            // Any exception from the socket or the probe comes out as InvalidOperationException,
            // with the original as the inner exception.
            throw new InvalidOperationException($"Failed to connect: {ex.Message}", ex);
        }
    }

    public override async Task DisconnectAsync()
    {
        // Only a disconnect marked user-initiated forgets the stored device. Monitor-driven
        // disconnects and failed retries keep it for a later reconnect.
        if (_deviceStateService.IsDisconnectUserInitiated)
        {
            _deviceStorageService.ClearStoredNetworkDevice();
        }

        await _socketService.DisconnectAsync();
        SelectedDevice = null;
        ClearCommunicationService();
        _deviceStateService.SetDisconnectedDevice();
        // Subscribers get null, meaning no device is selected.
        DeviceSelected?.Invoke(this, null);
    }

    public override void StopListening()
    {
        _socketService.StopListening();
    }

    /// <summary>
    /// Holds the shared semaphore for the whole exchange, so a second command waits until this one
    /// returns, times out or fails.
    /// </summary>
    public override async Task<string> ExecuteCommandWithResponseAsync(string hexCommand, int timeoutSeconds = 3)
    {
        await _commandSemaphore.WaitAsync();
        try
        {
            if (!_socketService.IsConnected)
            {
                DeviceConnectionException.ShowDeviceConnectionErrorAlert();
                throw new DeviceConnectionException(i18nProvider.GetMessage("DEVICE_NOT_CONNECTED"));
            }

            var responseReceived = new TaskCompletionSource<string>();
            bool deviceResponseReceived = false;

            // Only the first chunk after subscribing is taken as the response; later chunks are
            // ignored. A null first chunk still uses up that slot, so the call then waits for the
            // timeout.
            EventHandler<string>? dataHandler = null;
            dataHandler = (_, data) =>
            {
                if (deviceResponseReceived)
                    return;

                deviceResponseReceived = true;
                if (!responseReceived.Task.IsCompleted && data is not null)
                    responseReceived.TrySetResult(data);
            };

            _socketService.DataReceived += dataHandler;
            try
            {
                // A null command is sent as an empty string. A failed send becomes a plain
                // Exception, which the outer catch rewraps.
                if (!await _socketService.SendHexCommandAsync(hexCommand ?? ""))
                    throw new Exception("Command send failed");

                // The timeout starts only after a successful send. Cancelling the source makes the
                // await throw TaskCanceledException, which the OperationCanceledException catch
                // turns into a timeout DeviceConnectionException.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                cts.Token.Register(() => responseReceived.TrySetCanceled());
                return await responseReceived.Task ?? "";
            }
            finally
            {
                // Unsubscribing in finally stops a late reply from reaching this finished request
                // and keeps handlers from piling up.
                if (dataHandler != null)
                    _socketService.DataReceived -= dataHandler;
            }
        }
        catch (DeviceConnectionException)
        {
            throw;
        }
        catch (DeviceException ex)
        {
            // A DeviceException is thrown again as a new instance with the same message and
            // response code. The last catch keeps only the message of other exceptions.
            throw new DeviceException(ex.Message, ex.ResponseCode);
        }
        catch (OperationCanceledException)
        {
            throw new DeviceConnectionException(i18nProvider.GetMessage("DEVICE_RESPONSE_TIMEOUT"));
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message);
        }
        finally
        {
            _commandSemaphore.Release();
        }
    }

    /// <summary>
    /// Collects chunks until isComplete accepts the whole buffer. The default timeout is five
    /// seconds.
    /// </summary>
    public override async Task<string> ExecuteCommandWithBufferedResponseAsync(
        string hexCommand,
        Func<string, bool> isComplete,
        int timeoutSeconds = 5)
    {
        await _commandSemaphore.WaitAsync();
        try
        {
            if (!_socketService.IsConnected)
            {
                DeviceConnectionException.ShowDeviceConnectionErrorAlert();
                throw new DeviceConnectionException(i18nProvider.GetMessage("DEVICE_NOT_CONNECTED"));
            }

            var buffer = new global::System.Text.StringBuilder();
            var responseReceived = new TaskCompletionSource<string>();
            var firstDataReceived = new TaskCompletionSource<bool>();

            // Chunks are joined with single spaces, so "AA BB" then "CC" gives "AA BB CC", and
            // isComplete sees the full text after every chunk. Null or empty chunks are skipped.
            EventHandler<string>? dataHandler = (_, data) =>
            {
                if (string.IsNullOrEmpty(data))
                    return;

                firstDataReceived.TrySetResult(true);
                if (buffer.Length > 0)
                    buffer.Append(' ');
                buffer.Append(data);

                var current = buffer.ToString();
                if (isComplete(current) && !responseReceived.Task.IsCompleted)
                    responseReceived.TrySetResult(current);
            };

            _socketService.DataReceived += dataHandler;
            try
            {
                // An empty command sends nothing and only listens, collecting whatever the device
                // sends within the timeout.
                if (!string.IsNullOrEmpty(hexCommand))
                {
                    if (!await _socketService.SendHexCommandAsync(hexCommand))
                        throw new Exception("Command send failed");
                }

                // The timeout counts from after the send in total, not per chunk. A slow stream
                // that never satisfies isComplete fails after timeoutSeconds.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                cts.Token.Register(() => responseReceived.TrySetCanceled());
                return await responseReceived.Task ?? "";
            }
            finally
            {
                if (dataHandler != null)
                    _socketService.DataReceived -= dataHandler;
            }
        }
        catch (DeviceConnectionException)
        {
            throw;
        }
        catch (DeviceException ex)
        {
            throw new DeviceException(ex.Message, ex.ResponseCode);
        }
        catch (OperationCanceledException)
        {
            throw new DeviceConnectionException(i18nProvider.GetMessage("DEVICE_RESPONSE_TIMEOUT"));
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message);
        }
        finally
        {
            _commandSemaphore.Release();
        }
    }
}
