using MineLia.Providers.Connection.Interfaces;
using MineLia.Models;
using MineLia.Providers.Connection.Serial;
using MineLia.Services.Serial;
using MineLia.System.Locators;
using MineLia.Models.Serial;
using MineLia.Services.DeviceStorage.Serial;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MineLia.Services.SerialCommunication.Interfaces;
using MineLia.Cloud.Services;
using MineLia.States.Devices;
using MineLia.System.Constants;
using MineLia.System.Constants.Enums;
using MineLia.System.Exceptions;
using MineLia.Providers.i18n;
using MineLia.System.Helpers;

namespace MineLia.Desktop.Transport.Mac.Providers;

/// <summary>
/// Mac serial connection provider
/// </summary>
public class MacSerialConnectionProvider : ConnectionProvider, ISerialConnectionProvider
{
    private readonly ISerialService _serialService;
    private readonly ISerialDeviceStorageService _deviceStorageService;
    private readonly CloudPairingService _cloudService;
    private readonly DeviceStateService _deviceStateService;
    private bool _isDisconnectingFromMonitor = false;

    // Manually selected CR type for the real-time connection to tax network, or null for auto-detect.
    // Stored here so it can be passed down to the SerialCommunicationService factory.
    private CashRegisterType? _manualCashRegisterType = null;

    public event EventHandler<string>? DataReceived;
    public event EventHandler<string>? ConnectionStatusChanged;
    public event EventHandler<string>? ErrorOccurred;
    public event EventHandler<ISerialDevice?>? DeviceSelected;
    /// <summary>Raised once after the initialization attempt (success or failure) to signal the UI to finish initializing.</summary>
    public event EventHandler? InitializationCompleted;

    public ISerialDevice? SelectedDevice { get; private set; }
    public ISerialDevice? ConnectedDevice => _serialService.ConnectedDevice;
    public bool IsInitialized { get; private set; } = false;

    public MacSerialConnectionProvider(ISerialService serialService, ISerialDeviceStorageService deviceStorageService,
        CloudPairingService cloudService, DeviceStateService deviceStateService)
    {
        _serialService = serialService;
        _deviceStorageService = deviceStorageService; 
        _cloudService = cloudService;
        _deviceStateService = deviceStateService;
        ConnectivityMethod = ConnectivityMethod.Serial;
        SetupServiceEvents();
        // The monitor loop starts in the constructor and runs for the life of the process. It has
        // no stop condition.
        StartConnectionStateMonitor();
    }

    private void SetupServiceEvents()
    {
        // Service events are re-raised with this provider as the sender, so subscribers never
        // depend on the service instance.
        _serialService.DataReceived += (sender, data) => DataReceived?.Invoke(this, data);
        _serialService.ConnectionStatusChanged += (sender, status) => ConnectionStatusChanged?.Invoke(this, status);
        _serialService.ErrorOccurred += (sender, error) => ErrorOccurred?.Invoke(this, error);
    }

    private void StartConnectionStateMonitor()
    {
        // Monitor connection state periodically
        Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    await Task.Delay(2000); // Check every 2 seconds
                    
                    if (_isDisconnectingFromMonitor)
                        continue;

                    var connectedDevice = _serialService.ConnectedDevice;
                    
                    // Only check if we think we're connected
                    if (_serialService.IsConnected && connectedDevice != null)
                    {
                        // First, ask the serial service whether the open port is still healthy.
                        if (_serialService is Services.MacSerialService macSerialService && !macSerialService.IsConnectionHealthy())
                        {
                            // The flag makes later ticks skip their checks while this disconnect
                            // runs, so a slow disconnect is never started twice. It is cleared
                            // again afterwards, and also in the catch block, so a throwing
                            // DisconnectAsync cannot leave the monitor paused for good.
                            _isDisconnectingFromMonitor = true;
                            await DisconnectAsync();
                            _isDisconnectingFromMonitor = false;

                            ErrorOccurred?.Invoke(this, i18nProvider.GetMessage("DEVICE_DISCONNECTED_PHYSICALLY"));
                            continue;
                        }

                        // Then check if the port is still available in the PHYSICAL port list.
                        // This check is fast (O(n) over a small port list).
                        bool portStillExists = await IsPortStillAvailableAsync(connectedDevice.PortName);
                        
                        // This second check catches an unplugged USB device whose port name
                        // vanished from the system list while the open handle still looked
                        // healthy.
                        if (!portStillExists)
                        {
                            _isDisconnectingFromMonitor = true;
                            await DisconnectAsync();
                            _isDisconnectingFromMonitor = false;
                            
                            ErrorOccurred?.Invoke(this, i18nProvider.GetMessage("DEVICE_DISCONNECTED_PHYSICALLY"));
                        }
                        // NOTE: We intentionally do NOT call TestDeviceConnectionAsync() here.
                        // That test acquires _commandSemaphore and would race with any in-progress
                        // financial operation (fiscal invoice printing, PIN pad payment), causing
                        // a spurious "not connected" failure that aborts the operation.
                    }
                }
                catch
                {
                    // Ignore monitoring errors
                    _isDisconnectingFromMonitor = false;
                }
            }
        });
    }

    /// <summary>
    /// Checks if a specific port is still available in the system's serial port list
    /// </summary>
    private Task<bool> IsPortStillAvailableAsync(string connectedPortName)
    {
        try
        {
            // Port names are compared without regard to case against the name saved at connect
            // time.
            string[] availablePorts = SerialPort.GetPortNames();
            
            // Check if the connected port is still in the available ports list
            bool portExists = availablePorts.Any(p => 
                string.Equals(p, connectedPortName, StringComparison.OrdinalIgnoreCase));
            
            return Task.FromResult(portExists);
        }
        catch
        {
            // If we can't check, assume the port is still there
            return Task.FromResult(true);
        }
    }

    // Connection lifecycle implementation
    public override async Task InitializeAsync()
    {
        try
        {
            var savedDevice = await _deviceStorageService.GetStoredSerialDeviceAsync();
            
            if (savedDevice != null)
            {
                SelectDevice(savedDevice);
                
                // Startup connects at 9600 baud with auto-detection and does not write the device
                // again, since it came from storage.
                if (await ConnectInternalAsync(9600, null, persistDevice: false))
                {
                    try
                    {
                        // A second detection pass runs after ConnectInternalAsync has already
                        // tested the device. Its failure is swallowed and left to
                        // TryRetryStoredConnectionAsync.
                        if (await TestDeviceConnectionAsync())
                        {
                            IsInitialized = true;
                        }
                    }
                    catch
                    {
                        // Any remaining failure is left to the startup retry.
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
            // Error during initialization - ignore silently
        }
        finally
        {
            // IsInitialized is always true once this finally runs, so whether the provider is
            // registered depends only on whether the port is open.
            IsInitialized = true;

            // InitializationCompleted is raised exactly once per call, whether or not the stored
            // device connected.
            InitializationCompleted?.Invoke(this, EventArgs.Empty);
            if (IsInitialized)
            {
                if(_serialService.IsConnected)
                    ServiceLocator.RegisterConnectionProvider(this);
            }
        }
    }

    public async Task<bool> TryRetryStoredConnectionAsync()
    {
        var device = await _deviceStorageService.GetStoredSerialDeviceAsync();
        if (device == null)
            return false;
        SelectDevice(device);
        try
        {
            if (!await ConnectInternalAsync(9600, null, persistDevice: false))
                return false;
        }
        catch
        {
            // The port was already closed before the throw.
            return false;
        }
        try
        {
            if (await TestDeviceConnectionAsync())
            {
                IsInitialized = true;
                if (_serialService.IsConnected)
                    ServiceLocator.RegisterConnectionProvider(this);
                return true;
            }
        }
        catch
        {
            // Test failed — fall through to disconnect.
        }
        // A connected port whose device fails detection is closed again, so a retry never leaves a
        // port open with no service.
        await DisconnectAsync();
        return false;
    }

    public async Task ClearSerialProviderAsync()
    {
        await _deviceStorageService.ClearStoredDeviceAsync();
        SelectedDevice = null;
        IsInitialized = false;
        // Clearing the shared service means no command path keeps using the register this provider
        // has forgotten.
        ClearCommunicationService();
    }

    // IConnectionProvider implementation
    public override async Task<bool> TestDeviceConnectionAsync()
    {
        // If a CR type was manually chosen, only try that specific service.
        // Otherwise try ALL registered communication services (autodetect).
        ISerialCommunicationService[] communicationServices = _manualCashRegisterType != null
            ? CommunicationServices.GetByType(this, _manualCashRegisterType.Value)
            : CommunicationServices.GetAll(this);

        // Services are tried in array order, and the first that succeeds wins. Its callback
        // installs it as the global service and records the device state.
        foreach (var communicationService in communicationServices)
        {
            var (success, recovered) = await TryConnectWithCommunicationServiceAsync(
                communicationService,
                async (deviceSerialNumber) =>
                {
                    // Set communication service with the detected provider
                    PublishCommunicationService(communicationService);
                    
                    // Resolve the cash register type
                    CashRegisterType cashRegisterType = CashRegisterTypeResolver.Resolve();


                    // The device name falls back to "Unknown Device" when no device name is
                    // connected.
                    string? deviceName = ConnectedDevice?.Name ?? "Unknown Device";
                    await _deviceStateService.SetConnectedDevice(deviceSerialNumber, deviceName, cashRegisterType);
                }
            );

            if (success)
            {
                // A success that needed recovery still counts as connected. The recovery is only
                // reported through ErrorOccurred.
                if (recovered)
                    ErrorOccurred?.Invoke(this, i18nProvider.GetMessage("RECOVERY_APPLIED_DURING_CONNECTION"));
                return true;
            }
        }

        return false;
    }

    public Task<List<ISerialDevice>> GetAvailableSerialDevicesAsync()
    {
        var devices = new List<ISerialDevice>();

        try
        {
            var availablePorts = SerialPort.GetPortNames();
            var cuMap = MacCuClassifier.BuildCuTransportMap();
            foreach (var portName in availablePorts)
            {
                try
                {
                    var fileName = Path.GetFileName(portName);
                    // Only /dev/cu.* call-out devices are listed. The "cu." prefix is stripped to
                    // form the display name, so "cu.usbserial-1" becomes "usbserial-1".
                    if (!fileName.StartsWith("cu.", StringComparison.Ordinal))
                        continue;
                    var shortName = fileName.Substring(3);

                    // Classify cu.* devices via the transport map. Unknown or other
                    // transports count as USB when the name contains "usb";
                    // everything that is not USB is skipped.
                    var transport = cuMap.GetValueOrDefault(portName, "unknown");
                    // A port whose transport is unknown, or not in the map, counts as USB only
                    // when its name contains "usb". Every port not classed as USB is left out.
                    var looksLikeUsb = transport == "unknown" || transport == "other";
                    if (looksLikeUsb && shortName.Contains("usb", StringComparison.OrdinalIgnoreCase))
                        transport = "usb";
                    if (transport != "usb")
                        continue;

                    devices.Add(new Models.MacSerialDevice(portName, shortName));
                }
                catch (Exception)
                {
                    // Ignore devices we can't access
                }
            }
        }
        catch (Exception e)
        {
            // Only a failure to enumerate ports or build the transport map reaches here. It is
            // wrapped so callers see InvalidOperationException.
            throw new InvalidOperationException($"Error getting serial devices: {e.Message}", e);
        }

        return Task.FromResult(devices);
    }

    public void SelectDevice(ISerialDevice device)
    {
        SelectedDevice = device;
        DeviceSelected?.Invoke(this, device);
    }

    public override Task<bool> ConnectAsync() => ConnectAsync(9600, null);

    /// <param name="manualCashRegisterType">
    /// If non-null, ONLY the matching communication service
    /// will be tried during TestDeviceConnectionAsync.
    /// Pass null (the default) to let all services race and auto-detect.
    /// </param>
    public async Task<bool> ConnectAsync(int baudRate = 9600, CashRegisterType? manualCashRegisterType = null)
        => await ConnectInternalAsync(baudRate, manualCashRegisterType, persistDevice: true);

    /// <param name="persistDevice">
    /// True for interactive connections: the device is written to the
    /// persistent store on success.
    /// False during startup retries: the device is already persisted from the user's
    /// initial connection and no write is needed.
    /// </param>
    private async Task<bool> ConnectInternalAsync(int baudRate, CashRegisterType? manualCashRegisterType, bool persistDevice)
    {
        if (SelectedDevice == null)
            throw new InvalidOperationException("No device selected");

        // The override is stored before connecting so that TestDeviceConnectionAsync, called from
        // here or later, limits detection to this one type. Passing null restores auto-detection.
        _manualCashRegisterType = manualCashRegisterType;

        try
        {
            bool success = false;
            
            // Check if port is already connected with the same baud rate
            if (_serialService.IsConnected && 
                _serialService is Services.MacSerialService macSerialServiceCheck &&
                macSerialServiceCheck.CurrentBaudRate == baudRate &&
                string.Equals(_serialService.ConnectedDevice?.PortName, SelectedDevice.PortName, StringComparison.OrdinalIgnoreCase))
            {
                // Same port already connected with correct baud rate - reuse it, but detect the device again
                success = await TestDeviceConnectionAsync();
            }
            else
            {
                // Port not connected or baud rate mismatch - need to connect
                if (_serialService is Services.MacSerialService macSerialService)
                {
                    success = await macSerialService.ConnectAsync(SelectedDevice, baudRate);
                }
                else
                {
                    // Fallback to base interface
                    success = await _serialService.ConnectAsync(SelectedDevice);
                }
                
                if (success)
                {
                    // The listener is started without awaiting and given 100 ms to attach before
                    // detection sends its first command. Without this, the first reply could
                    // arrive before anything reads the port.
                    _ = Task.Run(_serialService.StartListeningAsync);
                    await Task.Delay(100);
                    // A port that opens is not enough: success also requires a communication
                    // service to recognise the device. On failure the port is closed below.
                    success = await TestDeviceConnectionAsync();
                }
            }

            if (success)
            {
                if (persistDevice)
                    await _deviceStorageService.StoreSerialDeviceAsync(SelectedDevice);

                string? serialNumber = _deviceStateService.DeviceState.DeviceData?.DeviceSerialNumber;
                if (!string.IsNullOrEmpty(serialNumber))
                {
                    // A failure to load the cloud pairing status never turns a successful
                    // connection into a failure.
                    try { await _cloudService.LoadDevicePairedStatusAsync(serialNumber); }
                    catch { /* Cloud status load is optional — don't fail the connection */ }
                }
            }
            else
            {
                // A failed connection closes the port and clears the shared communication service,
                // so no half-detected service is left in use.
                await _serialService.DisconnectAsync();
                ClearCommunicationService();
            }

            return success;
        }
        catch (Exception e)
        {
            // The shared communication service is cleared before rethrowing, so an exception never
            // leaves a stale service registered.
            ClearCommunicationService();
            throw new InvalidOperationException($"Failed to connect: {e.Message}", e);
        }
    }

    public override async Task DisconnectAsync()
    {
        // The stored device is forgotten only on a user-initiated disconnect. Monitor-driven
        // disconnects keep it, so the startup retry can reconnect it.
        if(_deviceStateService.IsDisconnectUserInitiated)
            _deviceStorageService.ClearStoredSerialDevice();
        await _serialService.DisconnectAsync();
        SelectedDevice = null;
        ClearCommunicationService();

        // Clear device state
        _deviceStateService.SetDisconnectedDevice();
        // Listeners receive null to show that no device is selected any more.
        DeviceSelected?.Invoke(this, null);
    }

    public override void StopListening()
    {
        _serialService.StopListening();
    }

    public override async Task<string> ExecuteCommandWithResponseAsync(string hexCommand, int timeoutSeconds = 3)
    {
        // Acquire semaphore to serialize command execution (one command at a time)
        await _commandSemaphore.WaitAsync();
        try
        {
            // Check if connected before starting
            if (!_serialService.IsConnected)
            {
                DeviceConnectionException.ShowDeviceConnectionErrorAlert();
                throw new DeviceConnectionException(i18nProvider.GetMessage("DEVICE_NOT_CONNECTED"));
            }

            // Send command and wait for response using TaskCompletionSource to avoid blocking UI thread
            var responseReceived = new TaskCompletionSource<string>();
            bool deviceResponseReceived = false; // Track if the device has responded

            // Only the first DataReceived event counts as the reply to this command. Later chunks
            // are dropped, and a null first chunk still sets the flag, so the caller then waits
            // for the timeout.
            EventHandler<string>? dataHandler = (sender, data) =>
            {
                // Complete with the first response received
                if (!deviceResponseReceived)
                {
                    deviceResponseReceived = true;

                    if (!responseReceived.Task.IsCompleted && data != null)
                    {
                        responseReceived.TrySetResult(data);
                    }
                }
            };

            _serialService.DataReceived += dataHandler;

            try
            {
                // Send command
                var commandSent = await _serialService.SendHexCommandAsync(hexCommand ?? "");
                if (!commandSent)
                {
                    throw new Exception("Command send failed");
                }

                // Wait for response asynchronously without blocking UI thread
                // Use CancellationTokenSource with timeout to avoid UI freezing
                using var cts = new global::System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                
                // Register cancellation to complete the task if timeout occurs
                cts.Token.Register(() => responseReceived.TrySetCanceled());
                
                // Now wait for the command response
                var response = await responseReceived.Task;
                
                return response ?? ""; // Return the raw response string
            }
            finally
            {
                // The handler is detached in every path. If it stayed subscribed, a later
                // command's reply would also reach this finished request.
                if (dataHandler != null)
                    _serialService.DataReceived -= dataHandler;
            }
        }
        catch (DeviceConnectionException)
        {
            throw;
        }
        catch (DeviceException de)
        {
            // Re-wrap to preserve ResponseCode
            throw new DeviceException(de.Message, de.ResponseCode);
        }
        catch (OperationCanceledException)
        {
            throw new DeviceConnectionException(i18nProvider.GetMessage("DEVICE_RESPONSE_TIMEOUT"));
        }
        catch (Exception e)
        {
            // Other failures are rethrown as a plain Exception that keeps only the message.
            throw new Exception($"{e.Message}");
        }
        finally
        {
            // The release matches the WaitAsync above. Every exit path, including the
            // not-connected throw, must free the semaphore, or all later commands block.
            _commandSemaphore.Release();
        }
    }

    public override async Task<string> ExecuteCommandWithBufferedResponseAsync(string hexCommand, Func<string, bool> isComplete, int timeoutSeconds = 5)
    {
        await _commandSemaphore.WaitAsync();
        try
        {
            if (!_serialService.IsConnected)
            {
                DeviceConnectionException.ShowDeviceConnectionErrorAlert();
                throw new DeviceConnectionException(i18nProvider.GetMessage("DEVICE_NOT_CONNECTED"));
            }

            var buffer = new StringBuilder();
            var responseReceived = new TaskCompletionSource<string>();
            var firstDataReceived = new TaskCompletionSource<bool>();

            // Each non-empty chunk is appended with a single space between chunks. The whole
            // string is offered to isComplete after every append. For example, chunks "AA 01" and
            // "02 BB" are tested as "AA 01", then "AA 01 02 BB".
            EventHandler<string>? dataHandler = (sender, data) =>
            {
                if (string.IsNullOrEmpty(data)) return;

                firstDataReceived.TrySetResult(true);
                if (buffer.Length > 0) buffer.Append(' ');
                buffer.Append(data);

                var accumulated = buffer.ToString();
                // The predicate decides when a reply is finished. If it never returns true, the
                // only way out is the timeout in timeoutCts.
                if (isComplete(accumulated) && !responseReceived.Task.IsCompleted)
                {
                    responseReceived.TrySetResult(accumulated);
                }
            };

            _serialService.DataReceived += dataHandler;

            try
            {
                // Empty/null hexCommand means the command was already sent via a separate path.
                if (!string.IsNullOrEmpty(hexCommand))
                {
                    var sent = await _serialService.SendHexCommandAsync(hexCommand);
                    if (!sent) throw new Exception("Command send failed");
                }

                using var timeoutCts = new global::System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                timeoutCts.Token.Register(() =>
                {
                    responseReceived.TrySetCanceled();
                });

                var finalResponse = await responseReceived.Task;
                return finalResponse ?? "";
            }
            finally
            {
                if (dataHandler != null)
                    _serialService.DataReceived -= dataHandler;
            }
        }
        catch (DeviceConnectionException)
        {
            throw;
        }
        catch (DeviceException de)
        {
            throw new DeviceException(de.Message, de.ResponseCode);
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
