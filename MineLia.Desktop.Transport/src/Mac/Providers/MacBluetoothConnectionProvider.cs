/*
 * Adapts the app's connection-provider contract to a Bluetooth service on macOS. The constructor
 * forwards the service's events and starts a background monitor that checks link health every two
 * seconds and disconnects a dead link, unless a connect or a monitor disconnect is already
 * running. Connecting opens the link, starts listening, then probes communication services until
 * one answers; on success it stores the device and asks the cloud for its paired status. Both
 * command methods share the base class's semaphore, attach a temporary DataReceived handler, send
 * hex and wait for a reply or a timeout.
 */
using MineLia.Cloud.Services;
using MineLia.Models;
using MineLia.Models.Bluetooth;
using MineLia.Providers.Connection.Bluetooth;
using MineLia.Providers.Connection.Interfaces;
using MineLia.Providers.i18n;
using MineLia.Services.Bluetooth;
using MineLia.Services.DeviceStorage.Bluetooth;
using MineLia.Services.SerialCommunication.Interfaces;
using MineLia.States.Devices;
using MineLia.System;
using MineLia.System.Constants;
using MineLia.System.Constants.Enums;
using MineLia.System.Exceptions;
using MineLia.System.Locators;
using MineLia.Desktop.Transport.Mac.Native;
using MineLia.Desktop.Transport.Mac.Models;
using Microsoft.Extensions.Logging;
using System.Text;

namespace MineLia.Desktop.Transport.Mac.Providers;

public class MacBluetoothConnectionProvider : ConnectionProvider, IBluetoothConnectionProvider
{
    private readonly IBluetoothService _bluetoothService;
    private readonly IBluetoothDeviceStorageService _deviceStorageService;
    private readonly CloudPairingService _cloudService;
    private readonly DeviceStateService _deviceStateService;
    private readonly ILogger<MacBluetoothConnectionProvider> _logger;

    /// <summary>
    /// Guards against reentry: while set, the monitor starts no second disconnect. It is cleared in
    /// DisconnectFromMonitorAsync's finally and again in the monitor's catch.
    /// </summary>
    private bool _isDisconnectingFromMonitor;
    /// <summary>
    /// Volatile because ConnectAsync writes it on the caller's thread while the monitor loop reads
    /// it on a thread-pool thread; while it is true the monitor skips its checks.
    /// </summary>
    private volatile bool _isConnecting;
    /// <summary>
    /// Set on every ConnectAsync call. A value limits TestDeviceConnectionAsync to one service type
    /// and null tries them all; it persists until the next ConnectAsync, so later tests reuse it.
    /// </summary>
    private CashRegisterType? _manualCashRegisterType;

    /// <summary>
    /// These first three events re-raise the service's events with this provider as sender, and the
    /// provider raises ErrorOccurred itself as well.
    /// </summary>
    public event EventHandler<string>? DataReceived;
    public event EventHandler<string>? ConnectionStatusChanged;
    public event EventHandler<string>? ErrorOccurred;
    /// <summary>
    /// Raised with the device by SelectDevice and with null at the end of DisconnectAsync.
    /// </summary>
    public event EventHandler<IBluetoothDevice?>? DeviceSelected;
    public event EventHandler? InitializationCompleted;

    public IBluetoothDevice? SelectedDevice { get; private set; }

    /// <summary>Reads from the bluetooth service (source of truth) — no stale copy.</summary>
    public IBluetoothDevice? ConnectedDevice => _bluetoothService.ConnectedDevice;

    /// <summary>
    /// Set to true at the end of every InitializeAsync path, so it records that startup finished,
    /// not that a device is connected.
    /// </summary>
    public bool IsInitialized { get; private set; }

    public MacBluetoothConnectionProvider(
        IBluetoothService bluetoothService,
        IBluetoothDeviceStorageService deviceStorageService,
        CloudPairingService cloudService,
        DeviceStateService deviceStateService,
        ILogger<MacBluetoothConnectionProvider> logger)
    {
        _bluetoothService = bluetoothService;
        _deviceStorageService = deviceStorageService;
        _cloudService = cloudService;
        _deviceStateService = deviceStateService;
        _logger = logger;
        ConnectivityMethod = ConnectivityMethod.Bluetooth;
        // Events are wired before the monitor starts, and the monitor loop never exits for the
        // lifetime of the object.
        SetupServiceEvents();
        StartConnectionStateMonitor();
    }

    private async Task DisconnectFromMonitorAsync()
    {
        // Skips the call when a monitor-driven disconnect is already in progress.
        if (_isDisconnectingFromMonitor) return;
        _isDisconnectingFromMonitor = true;
        try
        {
            await DisconnectAsync();

            // Shown only if the service has not already reported the drop, so one loss of link
            // does not produce two messages.
            if (!_bluetoothService.HasRaisedDisconnectError)
                ErrorOccurred?.Invoke(this, i18nProvider.GetMessage("DEVICE_DISCONNECTED_PHYSICALLY"));
        }
        finally
        {
            // Cleared in finally so that a throwing DisconnectAsync does not block every later
            // monitor disconnect.
            _isDisconnectingFromMonitor = false;
        }
    }

    private void StartConnectionStateMonitor()
    {
        Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // The delay comes first, so the first check runs two seconds after
                    // construction; each pass takes two seconds plus the health probe.
                    await Task.Delay(2000);
                    if (_isDisconnectingFromMonitor || _isConnecting) continue;
                    // With no open link and device there is nothing to probe.
                    if (!_bluetoothService.IsConnected || _bluetoothService.ConnectedDevice == null) continue;

                    var healthy = await _bluetoothService.IsConnectionHealthyAsync();
                    if (!healthy)
                    {
                        // Re-check: a user-initiated disconnect/reconnect may have won the
                        // race during the probe; don't tear down a connection under a flip.
                        if (_isConnecting) continue;
                        _logger.LogWarning("BT health monitor: connection unhealthy → disconnecting");
                        await DisconnectFromMonitorAsync();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is logged and the loop keeps running; clearing the flag keeps
                    // later passes from being skipped.
                    _logger.LogWarning(ex, "BT connection-state monitor iteration failed");
                    _isDisconnectingFromMonitor = false;
                }
            }
        });
    }

    private void SetupServiceEvents()
    {
        // Each lambda drops the service as sender and passes this provider instead.
        _bluetoothService.DataReceived += (_, data) => DataReceived?.Invoke(this, data);
        _bluetoothService.ConnectionStatusChanged += (_, status) => ConnectionStatusChanged?.Invoke(this, status);
        _bluetoothService.ErrorOccurred += (_, error) => ErrorOccurred?.Invoke(this, error);
    }

    public override async Task InitializeAsync()
    {
        _logger.LogInformation("BT provider InitializeAsync (auto-reconnect stored device)");
        try
        {
            // Outcomes: with no stored device, init ends at once; a stored device whose connect
            // and test both pass ends connected; a false connect or test just falls through to
            // finally.
            var storedDevice = await _deviceStorageService.GetStoredBluetoothDeviceAsync();
            if (storedDevice is not null)
            {
                SelectDevice(storedDevice);
                // Android-parity: ALWAYS try to reconnect a stored device.
                var connected = await ConnectAsync();
                if (connected)
                {
                    try
                    {
                        if (await TestDeviceConnectionAsync())
                        {
                            IsInitialized = true;
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A throwing self-test leaves the stored device in storage, because
                        // DisconnectAsync is not called on this path.
                        _logger.LogWarning(ex, "BT init self-test failed; keeping stored device");
                        return;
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
            // Exceptions from storage or from ConnectAsync, which wraps its errors, are swallowed
            // here; finally still runs.
            return;
        }
        finally
        {
            // Because this runs on every path, listeners of InitializationCompleted always see
            // IsInitialized as true.
            IsInitialized = true;
            InitializationCompleted?.Invoke(this, EventArgs.Empty);

            // Register as the active provider only if we actually have a live link —
            // never advertise a connection that doesn't exist.
            if (IsInitialized && _bluetoothService.IsConnected)
            {
                ServiceLocator.RegisterConnectionProvider(this);
            }

            // The device's cloud verification status is sampled at init so the
            // paired-status gate has a real answer. Gated on the live link because
            // the connection test is what populates DeviceState.DeviceData.DeviceSerialNumber.
            // Runs detached and swallows errors: this must never delay InitializeAsync.
            if (IsInitialized && _bluetoothService.IsConnected)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The serial comes from the callback in TestDeviceConnectionAsync; when it
                        // is null or empty the cloud call is skipped.
                        var serial = _deviceStateService.DeviceState.DeviceData?.DeviceSerialNumber;
                        if (!string.IsNullOrEmpty(serial))
                            await _cloudService.LoadDevicePairedStatusAsync(serial);
                    }
                    catch (Exception)
                    {
                        /* best-effort */
                    }
                });
            }
        }
    }

    /// <summary>
    /// Android-parity: on startup, try a quick silent connect + self-test against
    /// the stored device — IN-MEMORY, never persisted. On a single-process desktop
    /// app the survival is a QUERY against the live link, so the retry re-validates
    /// it: alive → adopt it; dead → disconnect and leave the device disconnected.
    /// Returns true if a live connection was re-validated and registered.
    /// </summary>
    public async Task<bool> TryRetryStoredConnectionAsync()
    {
        _logger.LogInformation("BT provider TryRetryStoredConnectionAsync");
        var storedDevice = await _deviceStorageService.GetStoredBluetoothDeviceAsync();
        // Returns false before SelectedDevice or the link is touched.
        if (storedDevice is null)
            return false;

        SelectDevice(storedDevice);

        // ConnectAsync re-establishes the serial stack against the live service and
        // already runs TestDeviceConnectionAsync internally.
        var connected = await ConnectAsync();
        // A false ConnectAsync has already closed the link and cleared the serial stack. An
        // exception from ConnectAsync is not caught here and reaches the caller.
        if (!connected)
            return false;

        try
        {
            if (await TestDeviceConnectionAsync())
            {
                IsInitialized = true;
                // Mirror InitializeAsync's registration: only a LIVE link earns its
                // place as the active provider.
                if (_bluetoothService.IsConnected)
                {
                    ServiceLocator.RegisterConnectionProvider(this);
                }
                return true;
            }
        }
        catch (Exception ex)
        {
            // A thrown test falls through to the disconnect below.
            _logger.LogWarning(ex, "Stored-connection retry failed; disconnecting");
        }

        // Survival hint didn't survive a real round-trip — clean up, stay disconnected.
        await DisconnectAsync();
        // Unless the disconnect was user-initiated, DisconnectAsync keeps the stored device, so a
        // later retry can try it again.
        return false;
    }

    /// <summary>
    /// Explicit user "Forget device": clears the stored device state and drops the
    /// serial stack of this provider. Other providers (USB / TCP / Wi-Fi) are untouched.
    /// </summary>
    public async Task ClearBluetoothProviderAsync()
    {
        // Cleanup is scoped to BLUETOOTH state only (stored device via the
        // storage service, plus the serial stack below).
        await _deviceStorageService.ClearStoredDeviceAsync();

        // ConnectedDevice reads the service, so it can still report a device after this until the
        // link itself is closed.
        SelectedDevice = null;
        IsInitialized = false;

        // Do NOT disconnect here. Nulling the serial stack makes the next
        // connection check read as disconnected.
        ClearCommunicationService();
    }

    public override async Task<bool> TestDeviceConnectionAsync()
    {
        // Example: with a manual type set, only the services for that type are tried; otherwise
        // every registered service is.
        var communicationServices = _manualCashRegisterType.HasValue
            ? CommunicationServices.GetByType(this, _manualCashRegisterType.Value)
            : CommunicationServices.GetAll(this);
        foreach (var communicationService in communicationServices)
        {
            // The callback publishes the service and records the device in state under the serial
            // it receives, so the serial is known before this method returns.
            var (connected, wasRecovery) = await TryConnectWithCommunicationServiceAsync(communicationService, async deviceSerialNumber =>
            {
                PublishCommunicationService(communicationService);
                var cashRegisterType = MineLia.System.Helpers.CashRegisterTypeResolver.Resolve();
                // Falls back to a fixed name when the service reports no connected device or no
                // name.
                var connectedDeviceName = ConnectedDevice?.Name ?? "Unknown Device";
                await _deviceStateService.SetConnectedDevice(deviceSerialNumber, connectedDeviceName, cashRegisterType);
            });

            if (connected)
            {
                if (wasRecovery)
                {
                    // A connection that needed recovery still counts as success, and the notice
                    // goes out through ErrorOccurred.
                    ErrorOccurred?.Invoke(this, i18nProvider.GetMessage("RECOVERY_APPLIED_DURING_CONNECTION"));
                }
                // The first service that connects wins and the rest are not tried.
                return true;
            }
        }
        // Also false when the candidate list is empty.
        return false;
    }

    public Task<List<IBluetoothDevice>> GetPairedBluetoothDevicesAsync()
    {
        var devices = new List<IBluetoothDevice>();
        try
        {
            // Asks for at most 32 paired devices; entries with a blank address are dropped.
            foreach (var (address, name) in MineLiaBt.ListPairedDevices(32))
            {
                // Entries with a blank address are dropped rather than added without one.
                if (!string.IsNullOrWhiteSpace(address))
                    devices.Add(new MacBluetoothDevice(address, name));
            }
        }
        catch (Exception ex)
        {
            // Any failure is wrapped in InvalidOperationException, with the inner message in its
            // text.
            throw new InvalidOperationException($"Error getting Bluetooth devices: {ex.Message}", ex);
        }
        // All the work runs synchronously; the task is already completed when returned.
        return Task.FromResult(devices);
    }

    public void SelectDevice(IBluetoothDevice device)
    {
        // Only records the choice and raises the event; no connection is made and the device is
        // not stored.
        SelectedDevice = device;
        DeviceSelected?.Invoke(this, device);
    }

    /// <summary>
    /// Passing null clears any earlier manual type, so all communication services are tried.
    /// </summary>
    public override Task<bool> ConnectAsync() => ConnectAsync(null);

    public async Task<bool> ConnectAsync(CashRegisterType? manualCashRegisterType)
    {
        // Throws before _isConnecting is set, so the monitor is unaffected.
        if (SelectedDevice is null) throw new InvalidOperationException("No device selected");
        // Stored for the connection test below.
        _manualCashRegisterType = manualCashRegisterType;
        _logger.LogInformation("BT connect requested: {Device}", SelectedDevice.Name ?? SelectedDevice.Address);
        // Set before the link opens so the monitor does not probe a half-built connection; finally
        // clears it on every path.
        _isConnecting = true;
        try
        {
            var success = await _bluetoothService.ConnectAsync(SelectedDevice);
            _logger.LogInformation("BT link open for {Device}: {LinkUp}", SelectedDevice.Name ?? SelectedDevice.Address, success);
            if (success)
            {
                // The listener runs detached, so its errors are not seen here.
                _ = Task.Run(_bluetoothService!.StartListeningAsync);
                // Listener needs a moment to spin up before the first round trip.
                await Task.Delay(100);
                success = await TestDeviceConnectionAsync();
                _logger.LogInformation("BT device self-test for {Device}: {Tested}", SelectedDevice.Name ?? SelectedDevice.Address, success);
            }

            if (success)
            {
                // The device is stored only after the self-test passes, so a link that fails its
                // test is never saved.
                await _deviceStorageService.StoreBluetoothDeviceAsync(SelectedDevice);

                // After a verified connect, confirm with the cloud that this device is paired.
                var serial = _deviceStateService.DeviceState.DeviceData?.DeviceSerialNumber;
                if (!string.IsNullOrEmpty(serial))
                {
                    try
                    {
                        await _cloudService.LoadDevicePairedStatusAsync(serial);
                    }
                    catch (Exception ex)
                    {
                        // A cloud failure is logged but does not fail the connect.
                        _logger.LogWarning(ex, "Cloud status check failed during BT connect for {Serial}", serial);
                    }
                }
            }
            else
            {
                _logger.LogWarning("BT connect/test returned false for {Device}", SelectedDevice.Name ?? SelectedDevice.Address);
                // Closing the link and clearing the serial stack makes later connection checks
                // read as disconnected; SelectedDevice stays set.
                await _bluetoothService.DisconnectAsync();
                ClearCommunicationService();
            }
            _logger.LogInformation("BT connect result for {Device}: {Success}", SelectedDevice.Name ?? SelectedDevice.Address, success);
            return success;
        }
        catch (Exception ex)
        {
            ClearCommunicationService();
            _logger.LogError(ex, "BT connect threw for {Device}", SelectedDevice.Name ?? SelectedDevice.Address);
            // Every exception reaches the caller as InvalidOperationException with the original as
            // inner.
            throw new InvalidOperationException("Failed to connect: " + ex.Message, ex);
        }
        finally
        {
            _isConnecting = false;
        }
    }

    public override async Task DisconnectAsync()
    {
        // Logs the caller's stack at warning level on every call.
        _logger.LogWarning("BT provider DisconnectAsync called; caller stack:\n{Stack}", Environment.StackTrace);
        // Wipe the stored device ONLY on the user's explicit disconnect.
        if (_deviceStateService.IsDisconnectUserInitiated)
            _deviceStorageService.ClearStoredBluetoothDevice();

        // Release the native BT port & serial stack BEFORE dropping the device
        // references.
        await _bluetoothService.DisconnectAsync();

        SelectedDevice = null;
        // The app-level device state is cleared and listeners get a null device.
        _deviceStateService.SetDisconnectedDevice();
        DeviceSelected?.Invoke(this, null);
    }

    public override void StopListening() => _bluetoothService.StopListening();

    public override async Task<string> ExecuteCommandWithResponseAsync(string hexCommand, int timeoutSeconds = 3)
    {
        // The base class semaphore lets only one command run at a time across both execute
        // methods; finally releases it.
        await _commandSemaphore.WaitAsync();
        try
        {
            if (!_bluetoothService.IsConnected)
            {
                DeviceConnectionException.ShowDeviceConnectionErrorAlert();
                // The alert is shown before the exception is thrown.
                throw new DeviceConnectionException(i18nProvider.GetMessage("DEVICE_NOT_CONNECTED"));
            }

            var responseReceived = new TaskCompletionSource<string>();
            // Only the first chunk after subscribing becomes the response; later chunks are
            // ignored.
            bool deviceResponseReceived = false;
            EventHandler<string> dataHandler = (_, data) =>
            {
                if (!deviceResponseReceived)
                {
                    deviceResponseReceived = true;
                    if (!responseReceived.Task.IsCompleted)
                        responseReceived.TrySetResult(data);
                }
            };
            // The handler is attached before sending so that a fast reply is not missed.
            _bluetoothService.DataReceived += dataHandler;

            try
            {
                var sent = await _bluetoothService.SendHexCommandAsync(hexCommand);
                if (!sent)
                {
                    // This generic exception ends up in the last catch and is rethrown as a plain
                    // Exception.
                    throw new Exception("Command send failed");
                }

                // The timeout starts after the send. When it fires, the awaited task is cancelled
                // and its TaskCanceledException is handled as OperationCanceledException below.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                cts.Token.Register(() => responseReceived.TrySetCanceled());
                return await responseReceived.Task;
            }
            finally
            {
                if (dataHandler != null)
                {
                    // Removed on every path so a stale handler cannot capture the next command's
                    // data.
                    _bluetoothService.DataReceived -= dataHandler;
                }
            }
        }
        catch (DeviceConnectionException)
        {
            throw;
        }
        catch (DeviceException ex)
        {
            // Rethrown as a new instance that keeps the message and response code.
            throw new DeviceException(ex.Message, ex.ResponseCode);
        }
        catch (OperationCanceledException)
        {
            // A health probe decides the message: a healthy link means the device did not answer
            // in time, otherwise it reports not connected.
            if (await _bluetoothService.IsConnectionHealthyAsync())
            {
                throw new DeviceConnectionException(i18nProvider.GetMessage("DEVICE_RESPONSE_TIMEOUT"));
            }
            else
            {
                throw new DeviceConnectionException(i18nProvider.GetMessage("DEVICE_NOT_CONNECTED"));
            }
        }
        catch (Exception ex)
        {
            // Other failures become a plain Exception carrying only the message; the original is
            // not attached.
            throw new Exception(ex.Message);
        }
        finally
        {
            _commandSemaphore.Release();
        }
    }

    public override async Task<string> ExecuteCommandWithBufferedResponseAsync(string hexCommand, Func<string, bool> isComplete, int timeoutSeconds = 5)
    {
        await _commandSemaphore.WaitAsync();
        try
        {
            if (!_bluetoothService.IsConnected)
            {
                DeviceConnectionException.ShowDeviceConnectionErrorAlert();
                throw new DeviceConnectionException(i18nProvider.GetMessage("DEVICE_NOT_CONNECTED"));
            }

            var buffer = new StringBuilder();
            var responseReceived = new TaskCompletionSource<string>();
            // Empty chunks are skipped; others are joined with one space, so "AA" then "BB" gives
            // "AA BB". isComplete sees the whole accumulated text each time.
            EventHandler<string> dataHandler = (_, data) =>
            {
                if (string.IsNullOrEmpty(data)) return;
                if (buffer.Length > 0) buffer.Append(' ');
                buffer.Append(data);
                var accumulated = buffer.ToString();
                if (isComplete(accumulated) && !responseReceived.Task.IsCompleted)
                    responseReceived.TrySetResult(accumulated);
            };
            _bluetoothService.DataReceived += dataHandler;

            try
            {
                // Empty command = RX-only mode: just wait for subsequent inbound frames.
                if (!string.IsNullOrEmpty(hexCommand))
                {
                    var sent = await _bluetoothService.SendHexCommandAsync(hexCommand);
                    if (!sent)
                        throw new Exception("Command send failed");
                }

                // The default window is five seconds, measured from after the send, or from
                // subscription when nothing is sent.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                cts.Token.Register(() => responseReceived.TrySetCanceled());
                return await responseReceived.Task;
            }
            finally
            {
                if (dataHandler != null)
                    _bluetoothService.DataReceived -= dataHandler;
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
            // Same mapping as the single-response method: timeout on a healthy link, not connected
            // otherwise.
            if (await _bluetoothService.IsConnectionHealthyAsync())
                throw new DeviceConnectionException(i18nProvider.GetMessage("DEVICE_RESPONSE_TIMEOUT"));
            throw new DeviceConnectionException(i18nProvider.GetMessage("DEVICE_NOT_CONNECTED"));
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
