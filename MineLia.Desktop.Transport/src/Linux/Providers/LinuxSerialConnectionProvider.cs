/*
 * Drives a serial cash-register connection on Linux. It finds candidate ports, opens the selected
 * one, and probes it with each known communication service until one answers. Hex commands are
 * sent and replies awaited one at a time. A background loop started in the constructor checks the
 * live connection every two seconds and disconnects when the port stops responding or disappears.
 * Connection state is shared with the serial service, device storage, device state and cloud
 * pairing services. A device must be selected before any connect call. Initialization or a
 * successful connect registers the provider with the service locator.
 */
using MineLia.Cloud.Services;
using MineLia.Desktop.Transport.Linux.Models;
using MineLia.Desktop.Transport.Linux.Services;
using MineLia.Models;
using MineLia.Models.Serial;
using MineLia.Providers.Connection.Interfaces;
using MineLia.Providers.Connection.Serial;
using MineLia.Providers.i18n;
using MineLia.Services.DeviceStorage.Serial;
using MineLia.Services.Serial;
using MineLia.Services.SerialCommunication.Interfaces;
using MineLia.States.Devices;
using MineLia.System.Constants;
using MineLia.System.Constants.Enums;
using MineLia.System.Exceptions;
using MineLia.System.Helpers;
using Microsoft.Extensions.Logging;

namespace MineLia.Desktop.Transport.Linux.Providers;

public class LinuxSerialConnectionProvider : ConnectionProvider, ISerialConnectionProvider
{
    private readonly ISerialService _serialService;
    private readonly ISerialDeviceStorageService _deviceStorageService;
    private readonly CloudPairingService _cloudService;
    private readonly DeviceStateService _deviceStateService;
    private readonly ILogger<LinuxSerialConnectionProvider> _logger;
    /// <summary>
    /// Set while the monitor loop runs its own DisconnectAsync, so later ticks skip their checks
    /// until that disconnect finishes.
    /// </summary>
    private bool _isDisconnectingFromMonitor = false;
    /// <summary>
    /// Remembered by ConnectInternalAsync and read by TestDeviceConnectionAsync. When set, only
    /// services for that register type are probed. When null, every registered service is tried.
    /// </summary>
    private CashRegisterType? _manualCashRegisterType = null;

    public ISerialDevice? SelectedDevice { get; private set; }

    /// <summary>
    /// Read straight from the serial service, so it reflects the open port rather than
    /// SelectedDevice, which can differ before a connect.
    /// </summary>
    public ISerialDevice? ConnectedDevice => _serialService.ConnectedDevice;
    public bool IsInitialized { get; private set; } = false;

    /// <summary>
    /// The first three events re-raise the serial service's events with this provider as sender;
    /// see SetupServiceEvents.
    /// </summary>
    public event EventHandler<string>? DataReceived;
    public event EventHandler<string>? ConnectionStatusChanged;
    public event EventHandler<string>? ErrorOccurred;
    /// <summary>
    /// Raised with the device on selection and with null after DisconnectAsync.
    /// </summary>
    public event EventHandler<ISerialDevice?>? DeviceSelected;

    public event EventHandler? InitializationCompleted;

    public LinuxSerialConnectionProvider(
        ISerialService serialService,
        ISerialDeviceStorageService deviceStorageService,
        CloudPairingService cloudService,
        DeviceStateService deviceStateService,
        ILogger<LinuxSerialConnectionProvider> logger)
    {
        _serialService = serialService;
        _deviceStorageService = deviceStorageService;
        _cloudService = cloudService;
        _deviceStateService = deviceStateService;
        _logger = logger;

        // Tells the ConnectionProvider base which transport this instance serves.
        ConnectivityMethod = ConnectivityMethod.Serial;
        SetupServiceEvents();
        // The monitor loop never exits and has no cancellation token, so it lives as long as the
        // provider instance.
        StartConnectionStateMonitor();
    }

    private void SetupServiceEvents()
    {
        _serialService.DataReceived += (sender, data) => DataReceived?.Invoke(this, data);
        _serialService.ConnectionStatusChanged += (sender, status) => ConnectionStatusChanged?.Invoke(this, status);
        _serialService.ErrorOccurred += (sender, error) => ErrorOccurred?.Invoke(this, error);
    }

    private void StartConnectionStateMonitor()
    {
        // Fire-and-forget. Any exception inside a tick is swallowed by the catch below and the
        // loop carries on with the next delay.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    await Task.Delay(2000);

                    // Prevents a second disconnect from starting while one triggered by an earlier
                    // tick is still awaiting.
                    if (_isDisconnectingFromMonitor) continue;

                    var connectedDevice = _serialService.ConnectedDevice;

                    if (_serialService.IsConnected && connectedDevice != null)
                    {
                        // The health check exists only on LinuxSerialService; with any other
                        // ISerialService implementation only the port-presence check below runs.
                        if (_serialService is LinuxSerialService linuxSerialService && !linuxSerialService.IsConnectionHealthy())
                        {
                            _isDisconnectingFromMonitor = true;
                            await DisconnectAsync();
                            _isDisconnectingFromMonitor = false;
                            // The error is raised after the disconnect completes, so handlers
                            // already see a cleared device.
                            ErrorOccurred?.Invoke(this, i18nProvider.GetMessage("DEVICE_DISCONNECTED_PHYSICALLY"));
                            continue;
                        }

                        // Re-enumerates all serial devices each tick and compares port names
                        // case-insensitively.
                        bool portAvailable = await IsPortStillAvailableAsync(connectedDevice.PortName);

                        if (!portAvailable)
                        {
                            _isDisconnectingFromMonitor = true;
                            await DisconnectAsync();
                            _isDisconnectingFromMonitor = false;
                            ErrorOccurred?.Invoke(this, i18nProvider.GetMessage("DEVICE_DISCONNECTED_PHYSICALLY"));
                        }
                    }

                }
                catch
                {
                    // Resets the flag if DisconnectAsync threw partway, so monitoring is not left
                    // blocked.
                    _isDisconnectingFromMonitor = false;
                }
            }
        });
    }

    /// <summary>
    /// A failure to enumerate is treated as "still present". This avoids tearing down a working
    /// connection over a listing error.
    /// </summary>
    private async Task<bool> IsPortStillAvailableAsync(string connectedPortName)
    {
        try
        {
            var availableDevices = await GetAvailableSerialDevicesAsync();
            return availableDevices.Any(device =>
                string.Equals(device.PortName, connectedPortName, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Auto-connects the stored device at 9600 baud without re-saving it, then runs the self-test.
    /// With no stored device there is nothing to connect, so initialization simply completes.
    /// </summary>
    public override async Task InitializeAsync()
    {
        try
        {
            var storedDevice = await _deviceStorageService.GetStoredSerialDeviceAsync();

            if (storedDevice is not null)
            {
                _logger.LogInformation("Serial init: auto-connecting stored device {Port}", storedDevice.PortName);
                SelectDevice(storedDevice);
                // persistDevice is false because the device was just read from storage.
                if (await ConnectInternalAsync(9600, null, persistDevice: false))
                {
                    try
                    {
                        if (await TestDeviceConnectionAsync())
                        {
                            IsInitialized = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Serial init: self-test threw for {Port}", storedDevice.PortName);
                    }
                }
            }
            else
            {
                IsInitialized = true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Serial init failed");
            return;
        }
        finally
        {
            // The finally block also runs after the catch's return. So on every path IsInitialized
            // ends true and InitializationCompleted fires. Locator registration then depends only
            // on whether the port is open.
            IsInitialized = true;
            InitializationCompleted?.Invoke(this, EventArgs.Empty);
            if (IsInitialized && _serialService.IsConnected)
            {
                System.Locators.ServiceLocator.RegisterConnectionProvider(this);
            }
        }
    }

    /// <summary>
    /// Repeats the stored-device connect on demand and returns true only when both the connect and
    /// the self-test succeed. Otherwise any open port is torn down and false is returned.
    /// </summary>
    public async Task<bool> TryRetryStoredConnectionAsync()
    {
        var storedDevice = await _deviceStorageService.GetStoredSerialDeviceAsync();
        if (storedDevice is null) return false;

        SelectDevice(storedDevice);

        try
        {
            if (!await ConnectInternalAsync(9600, null, persistDevice: false)) return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Serial retry: connect threw for {Port}", storedDevice.PortName);
            return false;
        }

        try
        {
            if (await TestDeviceConnectionAsync())
            {
                IsInitialized = true;
                if (_serialService.IsConnected) System.Locators.ServiceLocator.RegisterConnectionProvider(this);
                return true;
            }
        }
        catch
        {
        }

        // DisconnectAsync also clears SelectedDevice. It clears the stored device too if the state
        // service marks the disconnect as user-initiated.
        await DisconnectAsync();
        return false;
    }

    /// <summary>
    /// Forgets the stored device and the chosen communication service. It does not close the serial
    /// port.
    /// </summary>
    public async Task ClearSerialProviderAsync()
    {
        await _deviceStorageService.ClearStoredDeviceAsync();
        SelectedDevice = null;
        IsInitialized = false;
        ClearCommunicationService();
    }

    /// <summary>
    /// Returns on the first service that succeeds, so the enumeration order decides priority. False
    /// means no service recognized the device.
    /// </summary>
    public override async Task<bool> TestDeviceConnectionAsync()
    {
        var communicationServices = _manualCashRegisterType.HasValue
            ? CommunicationServices.GetByType(this, _manualCashRegisterType.Value)
            : CommunicationServices.GetAll(this);

        foreach (var communicationService in communicationServices)
        {
            // The callback runs only when a service succeeds. It publishes that service and
            // records the serial number, model name and resolved register type in device state.
            var (success, recovered) = await TryConnectWithCommunicationServiceAsync(communicationService,
                async deviceSerialNumber =>
                {
                    PublishCommunicationService(communicationService);

                    var cashRegisterType = CashRegisterTypeResolver.Resolve();
                    // Uses the open port's display name as the model, so a port listed without a
                    // by-id name shows whatever name LinuxSerialDevice gives it.
                    var deviceModel = ConnectedDevice?.Name ?? "Unknown Device";

                    await _deviceStateService.SetConnectedDevice(deviceSerialNumber, deviceModel, cashRegisterType);
                });
            if (success)
            {
                if (recovered)
                {
                    // A successful connection that needed recovery is still reported through
                    // ErrorOccurred, as an informational message.
                    ErrorOccurred?.Invoke(this, i18nProvider.GetMessage("RECOVERY_APPLIED_DURING_CONNECTION"));
                }
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Runs synchronously and wraps the result in a completed task. Stable /dev/serial/by-id links
    /// come first, so their friendlier names win. Both passes dedupe on the resolved real device
    /// path. A by-id link and the ttyUSB0 it points to therefore produce one entry.
    /// </summary>
    public Task<List<ISerialDevice>> GetAvailableSerialDevicesAsync()
    {
        var devices = new List<ISerialDevice>();
        var seenPaths = new HashSet<string>(StringComparer.Ordinal);

        try
        {
            if (Directory.Exists("/dev/serial/by-id"))
            {
                foreach (var entry in Directory.EnumerateFileSystemEntries("/dev/serial/by-id"))
                {
                    try
                    {
                        // By-id entries are stored under their resolved target path, not the link
                        // path, so PortName matches the kernel device node.
                        var resolved = ResolvePath(entry);
                        if (!seenPaths.Add(resolved))
                            continue;

                        devices.Add(new LinuxSerialDevice(resolved, PrettifyByIdName(Path.GetFileName(entry))));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        try
        {
            var portNames = global::System.IO.Ports.SerialPort.GetPortNames();

            foreach (string portName in portNames)
            {
                try
                {
                    string fileName = Path.GetFileName(portName);

                    // Keeps USB, ACM and Bluetooth RFCOMM ports. Plain ttyS ports are kept only
                    // when sysfs exposes a device directory for them.
                    bool isUsbSerial = fileName.StartsWith("ttyUSB", StringComparison.Ordinal)
                        || fileName.StartsWith("ttyACM", StringComparison.Ordinal)
                        || fileName.StartsWith("rfcomm", StringComparison.Ordinal)
                        || (fileName.StartsWith("ttyS", StringComparison.Ordinal)
                            && Directory.Exists($"/sys/class/tty/{fileName}/device"));

                    if (!isUsbSerial)
                        continue;

                    var resolved = ResolvePath(portName);
                    // A port already added through a by-id link resolves to the same path here and
                    // is skipped.
                    if (!seenPaths.Add(resolved))
                        continue;

                    // Ports found only this way keep the name from GetPortNames and get no display
                    // name.
                    devices.Add(new LinuxSerialDevice(portName, null));
                }
                catch (Exception)
                {
                }
            }
        }
        catch (Exception ex)
        {
            // Unlike the by-id pass, a failure listing ports is surfaced to the caller.
            throw new InvalidOperationException($"Error getting serial devices: {ex.Message}", ex);
        }

        return Task.FromResult(devices);
    }

    /// <summary>
    /// File.ResolveLinkTarget returns null for a path that is not a link, so regular device nodes
    /// come back unchanged, as does any path whose resolution throws.
    /// </summary>
    private static string ResolvePath(string path)
    {
        try
        {
            return File.ResolveLinkTarget(path, returnFinalTarget: true)?.FullName ?? path;
        }
        catch
        {
            return path;
        }
    }

    /// <summary>
    /// Example: "usb-Foo_Bar_01-if00" loses the "usb-" prefix and becomes "Foo Bar 01-if00".
    /// </summary>
    private static string PrettifyByIdName(string fileName)
    {
        var cleaned = fileName;
        if (cleaned.StartsWith("usb-", StringComparison.OrdinalIgnoreCase))
            cleaned = cleaned.Substring(4);
        return cleaned.Replace('_', ' ').Trim();
    }

    /// <summary>
    /// Only records the choice and notifies listeners; nothing is opened until a connect call.
    /// </summary>
    public void SelectDevice(ISerialDevice device)
    {
        SelectedDevice = device;
        DeviceSelected?.Invoke(this, device);
    }

    public override Task<bool> ConnectAsync()
    {
        return ConnectAsync(9600, null);
    }

    /// <summary>
    /// The public path persists the device after a successful connect, unlike the stored-device
    /// paths above.
    /// </summary>
    public Task<bool> ConnectAsync(int baudRate = 9600, CashRegisterType? manualCashRegisterType = null)
    {
        return ConnectInternalAsync(baudRate, manualCashRegisterType, persistDevice: true);
    }


    private async Task<bool> ConnectInternalAsync(int baudRate, CashRegisterType? manualCashRegisterType,
        bool persistDevice)
    {
        // Every later step logs and uses SelectedDevice, so a connect without a selection fails
        // immediately.
        if (SelectedDevice == null)
            throw new InvalidOperationException("No device selected");

        _manualCashRegisterType = manualCashRegisterType;

        try
        {
            bool success;

            // The open port is reused only if all of these hold: same port, same baud rate, and a
            // communication service already chosen. Otherwise it is reopened. Either way it is
            // tested again.
            bool alreadyConnectedAtBaud = _serialService.IsConnected
                && _serialService is LinuxSerialService alreadyLinuxService
                && alreadyLinuxService.CurrentBaudRate == baudRate
                && MauiProgram.SerialCommunicationService is not null
                && string.Equals(_serialService.ConnectedDevice?.PortName, SelectedDevice.PortName, StringComparison.OrdinalIgnoreCase);

            if (alreadyConnectedAtBaud)
            {
                _logger.LogInformation("Serial connect: already connected to {Port} @ {Baud}, reusing", SelectedDevice.PortName, baudRate);
                // Reusing the port skips reopening and restarting the listener but still re-probes
                // the device.
                success = await TestDeviceConnectionAsync();
            }
            else
            {
                if (_serialService is LinuxSerialService linuxSerialService)
                {
                    // Only LinuxSerialService accepts a baud rate; the generic ConnectAsync uses
                    // whatever rate the service defaults to.
                    success = await linuxSerialService.ConnectAsync(SelectedDevice, baudRate);
                }
                else
                {
                    success = await _serialService.ConnectAsync(SelectedDevice);
                }

                if (success)
                {
                    // The listener runs in the background because StartListeningAsync is not
                    // awaited.
                    _ = Task.Run(_serialService.StartListeningAsync);
                    // A short pause before the probe gives the listener time to start, so the
                    // self-test's reply can arrive through DataReceived.
                    await Task.Delay(100);
                    success = await TestDeviceConnectionAsync();
                    _logger.LogInformation("Serial connect: self-test for {Port} => {Result}", SelectedDevice.PortName, success);
                }
            }

            if (success)
            {
                if (persistDevice)
                {
                    await _deviceStorageService.StoreSerialDeviceAsync(SelectedDevice);
                }

                // Reads the serial number the self-test just stored in device state. When present,
                // the cloud pairing status is refreshed; a failure there is only logged and does
                // not fail the connect.
                var freshDeviceSerialNumber = _deviceStateService.DeviceState.DeviceData?.DeviceSerialNumber;
                if (!string.IsNullOrEmpty(freshDeviceSerialNumber))
                {
                    try
                    {
                        await _cloudService.LoadDevicePairedStatusAsync(freshDeviceSerialNumber);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Cloud status check failed for {Serial}", freshDeviceSerialNumber);
                    }
                }
            }
            else
            {
                _logger.LogWarning("Serial connect/test returned false for {Port}", SelectedDevice.PortName);
                // A port that opened but failed the probe is closed again, and the chosen service
                // is dropped, so no half-connected state remains.
                await _serialService.DisconnectAsync();
                ClearCommunicationService();
            }

            return success;
        }
        catch (Exception ex)
        {
            ClearCommunicationService();

            try
            {
                await _serialService.DisconnectAsync();
            }
            catch (Exception cleanupEx)
            {
                _logger.LogWarning(cleanupEx, "Serial cleanup after failed connect threw for {Port}", SelectedDevice.PortName);
            }
            _logger.LogError(ex, "Serial connect threw for {Port}", SelectedDevice.PortName);
            // Every exception, including a self-test exception, reaches the caller wrapped in
            // InvalidOperationException after cleanup.
            throw new InvalidOperationException($"Failed to connect: {ex.Message}", ex);
        }
    }

    public override async Task DisconnectAsync()
    {
        _logger.LogInformation("Serial provider disconnect (userInitiated={User})", _deviceStateService.IsDisconnectUserInitiated);

        // The stored device is removed only for user-initiated disconnects. A disconnect from the
        // monitor or a failed retry keeps it, so the next startup can reconnect.
        if (_deviceStateService.IsDisconnectUserInitiated)
        {
            _deviceStorageService.ClearStoredSerialDevice();
        }

        await _serialService.DisconnectAsync();

        SelectedDevice = null;
        ClearCommunicationService();
        _deviceStateService.SetDisconnectedDevice();

        // Tells listeners that no device is selected any more.
        DeviceSelected?.Invoke(this, null);
    }

    public override void StopListening()
    {
        _serialService.StopListening();
    }

    /// <summary>
    /// Shared by both command methods, so only one command is in flight on the port at a time.
    /// Replies cannot be matched to the wrong request.
    /// </summary>
    private readonly SemaphoreSlim _commandSemaphore = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Sends one hex command and returns the first data chunk that arrives. Replies split over
    /// several chunks need the buffered variant. A missing reply within timeoutSeconds becomes a
    /// DeviceConnectionException carrying the timeout message.
    /// </summary>
    public override async Task<string> ExecuteCommandWithResponseAsync(string hexCommand, int timeoutSeconds = 3)
    {
        await _commandSemaphore.WaitAsync();
        try
        {
            if (!_serialService.IsConnected)
            {
                // The alert is shown before throwing, so callers get both a user-visible prompt
                // and the exception.
                DeviceConnectionException.ShowDeviceConnectionErrorAlert();

                throw new DeviceConnectionException(i18nProvider.GetMessage("DEVICE_NOT_CONNECTED"));
            }

            var responseReceived = new TaskCompletionSource<string>();
            bool deviceResponseReceived = false;

            // Only the first event after subscribing is considered; any later chunks are ignored.
            EventHandler<string> dataHandler = (sender, data) =>
            {
                if (!deviceResponseReceived)
                {
                    deviceResponseReceived = true;
                    if (!responseReceived.Task.IsCompleted && data != null)
                    {
                        responseReceived.TrySetResult(data);
                    }
                }
            };

            // Subscribed before sending, so a fast reply cannot arrive before the handler is in
            // place.
            _serialService.DataReceived += dataHandler;

            try
            {
                bool commandSent = await _serialService.SendHexCommandAsync(hexCommand ?? "");

                if (!commandSent)
                    throw new Exception("Command send failed");

                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                // When the timer fires it cancels the completion source. Awaiting it then throws
                // OperationCanceledException, which the catch below turns into the timeout error.
                cts.Token.Register(() => responseReceived.TrySetCanceled());

                var result = await responseReceived.Task;
                return result ?? "";
            }
            finally
            {
                if (dataHandler != null)
                {
                    // Always unsubscribed, so handlers from earlier commands never receive data
                    // meant for later ones.
                    _serialService.DataReceived -= dataHandler;
                }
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
            // Any other failure, such as a failed send, is rethrown as a plain Exception carrying
            // only the message.
            throw new Exception(ex.Message);
        }
        finally
        {
            _commandSemaphore.Release();
        }
    }

    /// <summary>
    /// Collects every chunk until isComplete accepts the joined text or the timeout fires. With an
    /// empty or null hexCommand nothing is sent, and it only waits for incoming data.
    /// </summary>
    public override async Task<string> ExecuteCommandWithBufferedResponseAsync(
        string hexCommand,
        Func<string, bool> isComplete,
        int timeoutSeconds = 5)
    {
        await _commandSemaphore.WaitAsync();
        try
        {
            if (!_serialService.IsConnected)
            {
                DeviceConnectionException.ShowDeviceConnectionErrorAlert();
                throw new DeviceConnectionException(i18nProvider.GetMessage("DEVICE_NOT_CONNECTED"));
            }

            var buffer = new global::System.Text.StringBuilder();
            var responseReceived = new TaskCompletionSource<string>();
            var firstDataReceived = new TaskCompletionSource<bool>();

            EventHandler<string> dataHandler = (sender, data) =>
            {
                if (string.IsNullOrEmpty(data))
                    return;

                firstDataReceived.TrySetResult(true);

                // Chunks are joined with a single space. Chunks "AA 01" then "02 BB" give "AA 01
                // 02 BB", which is what isComplete sees.
                if (buffer.Length > 0)
                    buffer.Append(' ');
                buffer.Append(data);

                string current = buffer.ToString();
                // isComplete runs on the whole buffer after every chunk, so it must accept a
                // prefix-free test of the full reply. Once the result is set, later chunks are
                // still appended but no longer matter.
                if (isComplete(current) && !responseReceived.Task.IsCompleted)
                {
                    responseReceived.TrySetResult(current);
                }
            };

            _serialService.DataReceived += dataHandler;

            try
            {
                if (!string.IsNullOrEmpty(hexCommand))
                {
                    bool commandSent = await _serialService.SendHexCommandAsync(hexCommand);
                    if (!commandSent)
                        throw new Exception("Command send failed");
                }

                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                // Timeout counts from after the send, not from the first chunk, so a reply that is
                // still streaming can still be cut off.
                cts.Token.Register(() => responseReceived.TrySetCanceled());

                var result = await responseReceived.Task;
                return result ?? "";
            }
            finally
            {
                if (dataHandler != null)
                {
                    _serialService.DataReceived -= dataHandler;
                }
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
            // As in the single-reply method, a timeout is reported as a device connection error.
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
