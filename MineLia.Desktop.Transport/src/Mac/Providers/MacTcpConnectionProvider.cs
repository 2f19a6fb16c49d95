/*
 * Connects the app to LAN cash registers through a socket service and finds which register
 * protocol answers. Every connect path runs through ConnectInternalAsync. That method sets
 * _manualCashRegisterType, opens the socket, starts listening and calls TestDeviceConnectionAsync,
 * which reads the same field to pick communication services, so the field must be set first. A
 * passing probe leads to persisting the device and loading its cloud pairing status; a failing one
 * closes the socket. A loop started in the constructor polls connection health, and the command
 * methods send hex commands while a temporary DataReceived handler captures the reply.
 */
using System;
using System.Threading.Tasks;
using MineLia.Cloud.Services;
using MineLia.Desktop.Transport.Mac.Models;
using MineLia.Desktop.Transport.Mac.Services;
using MineLia.Models;
using MineLia.Models.Network;
using MineLia.Providers.Connection.Interfaces;
using MineLia.Providers.Connection.Network;
using MineLia.Providers.i18n;
using MineLia.Services.DeviceStorage.Network;
using MineLia.Services.Network;
using MineLia.Services.SerialCommunication.Interfaces;
using MineLia.States.Devices;
using MineLia.System.Constants;
using MineLia.System.Constants.Enums;
using MineLia.System.Helpers;
using MineLia.System.Locators;
using MineLia.System.Exceptions;

namespace MineLia.Desktop.Transport.Mac.Providers;

/// <summary>
/// macOS TCP connection provider for network-attached (LAN/WiFi) cash registers.
/// </summary>
public class MacTcpConnectionProvider : ConnectionProvider, INetworkConnectionProvider
{
    private readonly INetworkSocketService _socketService;
    private readonly INetworkDeviceStorageService _deviceStorageService;
    private readonly CloudPairingService _cloudService;
    private readonly DeviceStateService _deviceStateService;
    /// <summary>
    /// Set while the monitor runs its own DisconnectAsync, so later ticks skip their check until it
    /// returns. The loop's catch also clears it, so a throwing disconnect does not stop monitoring.
    /// </summary>
    private bool _isDisconnectingFromMonitor = false;

    /// <summary>
    /// Caller-forced register type for the current connect attempt; null triggers
    /// candidate iteration via <c>CommunicationServices.GetAll</c>. Overwritten on
    /// every <c>ConnectInternalAsync</c> call.
    /// </summary>
    private CashRegisterType? _manualCashRegisterType = null;

    // Default ports per register family. Only used when a caller overrides
    // the register type but does not specify a port.
    private const int DatecsLanPort = 3999;
    private const int TremolLanPort = 4444;

    /// <summary>
    /// (register, port) candidates tried in order when a caller invokes
    /// ConnectAsync with only an IP address. First success short-circuits.
    /// </summary>
    private static readonly (CashRegisterType Type, int Port)[] AutoLanCandidates =
    {
        (CashRegisterType.Datecs, DatecsLanPort),
        (CashRegisterType.Tremol, TremolLanPort),
    };

    public event EventHandler<string>? DataReceived;
    public event EventHandler<string>? ConnectionStatusChanged;
    public event EventHandler<string>? ErrorOccurred;
    public event EventHandler<INetworkDevice>? DeviceSelected;
    public event EventHandler? InitializationCompleted;
    public event EventHandler<PortScanProgress>? PortScanProgressChanged;

    /// <summary>
    /// Holds the device being tried or last picked, which is not necessarily the connected one.
    /// ConnectAutomaticAsync replaces it for each candidate, and DisconnectAsync sets it to null.
    /// ConnectedDevice comes from the socket service instead.
    /// </summary>
    public INetworkDevice? SelectedDevice { get; private set; }
    public INetworkDevice? ConnectedDevice => _socketService.ConnectedDevice;
    /// <summary>
    /// Means initialization has finished, not that a device is connected. InitializeAsync sets it
    /// in its finally block whatever the outcome, and ClearNetworkProviderAsync resets it.
    /// </summary>
    public bool IsInitialized { get; private set; } = false;

    public MacTcpConnectionProvider(
        INetworkSocketService socketService,
        INetworkDeviceStorageService deviceStorageService,
        CloudPairingService cloudService,
        DeviceStateService deviceStateService)
    {
        _socketService = socketService;
        _deviceStorageService = deviceStorageService;
        _cloudService = cloudService;
        _deviceStateService = deviceStateService;

        // Set connectivity method for network connections
        ConnectivityMethod = ConnectivityMethod.LAN;

        // Subscribe to service events and forward them
        SetupServiceEvents();

        // Started once per instance. The loop has no exit condition, so it keeps polling every two
        // seconds for as long as the process runs.
        StartConnectionStateMonitor();
    }

    /// <summary>
    /// Setup event forwarding from the network socket service to provider events
    /// </summary>
    private void SetupServiceEvents()
    {
        // Each lambda re-raises with this provider as sender, so subscribers never see the socket
        // service. These forwards stay attached, unlike the temporary handlers that the command
        // methods add and remove.
        _socketService.DataReceived += (sender, data) => DataReceived?.Invoke(this, data);
        _socketService.ConnectionStatusChanged += (sender, status) => ConnectionStatusChanged?.Invoke(this, status);
        _socketService.ErrorOccurred += (sender, error) => ErrorOccurred?.Invoke(this, error);

        _ = PortScanProgressChanged;
    }

    /// <summary>
    /// Monitors connection state and triggers disconnection logic if socket is closed physically
    /// </summary>
    private void StartConnectionStateMonitor()
    {
        _ = Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(2000);
                if (_isDisconnectingFromMonitor) continue;

                try
                {
                    // Both values are read once per tick. The health check runs only while the
                    // socket service still reports a connection and a device, so an already closed
                    // link is left alone.
                    var isConnected = _socketService.IsConnected;
                    var currentDevice = _socketService.ConnectedDevice;

                    // Only check physical connection if we previously considered ourselves connected
                    if (isConnected && currentDevice != null)
                    {
                        // The connected flag alone lags reality; ask the concrete
                        // socket service whether the connection is still healthy.
                        var macService = _socketService as MacNetworkSocketService;
                        // The cast yields null for any socket service other than
                        // MacNetworkSocketService. In that case no health check runs and the
                        // monitor never disconnects.
                        if (macService is not null && !macService.IsConnectionHealthy())
                        {
                            _isDisconnectingFromMonitor = true;

                            // Execute disconnect logic
                            await DisconnectAsync();

                            // Cleared before the UI notice so the next tick resumes polling. The
                            // notice is raised only after DisconnectAsync has reset device state.
                            _isDisconnectingFromMonitor = false;

                            // Notify UI
                            ErrorOccurred?.Invoke(this, i18nProvider.GetMessage("DEVICE_DISCONNECTED_PHYSICALLY"));
                        }
                    }
                }
                catch
                {
                    // A failure anywhere in a tick, including in DisconnectAsync, is swallowed and
                    // the flag is reset so the loop keeps running. The disconnect notice is then
                    // not raised.
                    _isDisconnectingFromMonitor = false;
                }
            }
        });
    }

    /// <summary>
    /// Reconnects to a stored device at startup without a register type, so every communication
    /// service is probed. Errors are swallowed. The finally block always marks initialization done
    /// and raises InitializationCompleted, whether or not a device connected.
    /// </summary>
    public override async Task InitializeAsync()
    {
        try
        {
            var storedDevice = await _deviceStorageService.GetStoredNetworkDeviceAsync();

            if (storedDevice != null)
            {
                SelectDevice(storedDevice);

                // Retry of a previously stored address — no register type known; candidates will be iterated. Storage is the source of truth, so persist is redundant.
                if (await ConnectInternalAsync(storedDevice, null, persistDevice: false))
                {
                    try
                    {
                        // Runs the protocol probe a second time on the open connection, since
                        // ConnectInternalAsync has already probed once. An exception from this run
                        // is ignored.
                        if (await TestDeviceConnectionAsync())
                        {
                            IsInitialized = true;
                        }
                    }
                    catch { }
                }
            }
            else
            {
                IsInitialized = true;
            }
        }
        catch (Exception)
        { }
        finally
        {
            IsInitialized = true;
            InitializationCompleted?.Invoke(this, EventArgs.Empty);

            // IsInitialized was just set true, so registration with ServiceLocator depends only on
            // the socket being connected.
            if (IsInitialized && _socketService.IsConnected)
            {
                ServiceLocator.RegisterConnectionProvider(this);
            }
        }
    }

    /// <summary>
    /// Returns false when nothing is stored or the connect fails. An exception from
    /// ConnectInternalAsync is not caught here and reaches the caller.
    /// </summary>
    public async Task<bool> TryRetryStoredConnectionAsync()
    {
        var storedDevice = await _deviceStorageService.GetStoredNetworkDeviceAsync();

        if (storedDevice == null)
        {
            return false;
        }

        SelectDevice(storedDevice);

        // Retry-stored-device path of a previously committed device — persist would be a no-op.
        if (!await ConnectInternalAsync(storedDevice, null, persistDevice: false))
        {
            return false;
        }

        try
        {
            if (await TestDeviceConnectionAsync())
            {
                IsInitialized = true;

                if (_socketService.IsConnected)
                {
                    ServiceLocator.RegisterConnectionProvider(this);
                }

                return true;
            }
        }
        catch { }

        // Reached when the second probe fails or throws. DisconnectAsync also forgets the stored
        // device if the device state reports a user-initiated disconnect.
        await DisconnectAsync();
        return false;
    }

    /// <summary>
    /// Forgets the stored device, the selection and the published communication service. The socket
    /// itself is not closed here.
    /// </summary>
    public async Task ClearNetworkProviderAsync()
    {
        await _deviceStorageService.ClearStoredDeviceAsync();
        SelectedDevice = null;
        IsInitialized = false;
        ClearCommunicationService();
    }

    /// <summary>
    /// Tries each candidate communication service in order, stops at the first success, and returns
    /// false when none answers. For example, after ConnectAsync(ip, null, Tremol) the field holds
    /// Tremol and only GetByType's services are tried. After a plain ConnectAsync() it is null and
    /// GetAll's list is walked.
    /// </summary>
    public override async Task<bool> TestDeviceConnectionAsync()
    {
        // NEVER CALL HERE DEFAULT GETTERS! Otherwise, infinite loop will be caused with the test methods!
        var communicationServices = _manualCashRegisterType.HasValue
            ? CommunicationServices.GetByType(this, _manualCashRegisterType.Value)
            : CommunicationServices.GetAll(this);

        foreach (var communicationService in communicationServices)
        {
            var result = await ConnectionProvider.TryConnectWithCommunicationServiceAsync(
                communicationService,
                async (deviceSerialNumber) =>
                {
                    // Runs only for the service that connected. The service is published first,
                    // then the register type is resolved and the device state records serial
                    // number, name and type. ConnectInternalAsync later reads the serial number
                    // back from that state.
                    PublishCommunicationService(communicationService);
                    var registerType = CashRegisterTypeResolver.Resolve();
                    var deviceName = ConnectedDevice?.Name ?? "Unknown Device";
                    await _deviceStateService.SetConnectedDevice(deviceSerialNumber, deviceName, registerType);
                }
            );

            if (result.Success)
            {
                // A connection that needed recovery still counts as success. The recovery is only
                // reported through ErrorOccurred.
                if (result.RecoveryApplied)
                {
                    ErrorOccurred?.Invoke(this, i18nProvider.GetMessage("RECOVERY_APPLIED_DURING_CONNECTION"));
                }
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Raises DeviceSelected on every call, so during automatic connection subscribers see each
    /// candidate in turn.
    /// </summary>
    public void SelectDevice(INetworkDevice device)
    {
        SelectedDevice = device;
        DeviceSelected?.Invoke(this, device);
    }

    /// <summary>
    /// Connects to the selected device with no forced register type and persists it on success.
    /// Without a selection it returns false and leaves the socket untouched.
    /// </summary>
    public override Task<bool> ConnectAsync()
    {
        if (SelectedDevice != null)
        {
            return ConnectInternalAsync(SelectedDevice, null, persistDevice: true);
        }

        return Task.FromResult(false);
    }

    /// <summary>
    /// Tremol maps to TremolLanPort. Every other value, including null, falls back to
    /// DatecsLanPort.
    /// </summary>
    private static int DefaultPortForType(CashRegisterType? type)
    {
        return type switch
        {
            CashRegisterType.Tremol => TremolLanPort,
            _ => DatecsLanPort,
        };
    }

    public Task<bool> ConnectAsync(string ipAddress, int? port = null, CashRegisterType? manualCashRegisterType = null)
    {
        // Three branches:
        //   1. register forced                  →  single device at the given port or the register's family default
        //   2. port explicit + register omitted →  single device, all register types probed
        //   3. both omitted                     →  walk AutoLanCandidates in declaration order,
        //                                          first to succeed short-circuits.
        if (manualCashRegisterType.HasValue)
        {
            // For example, a forced Tremol with no port builds a device on TremolLanPort. An
            // explicit port always wins over the family default.
            var device = new MacNetworkDevice(ipAddress, port ?? DefaultPortForType(manualCashRegisterType));
            SelectDevice(device);
            return ConnectInternalAsync(device, manualCashRegisterType, persistDevice: true);
        }

        if (port.HasValue)
        {
            var device = new MacNetworkDevice(ipAddress, port.Value);
            SelectDevice(device);
            return ConnectInternalAsync(device, null, persistDevice: true);
        }

        return ConnectAutomaticAsync(ipAddress);
    }

    /// <summary>
    /// Walks AutoLanCandidates in declaration order, returning on the first success. Exceptions from a single candidate are swallowed so a failure on one probe falls through to the next.
    /// </summary>
    private async Task<bool> ConnectAutomaticAsync(string ipAddress)
    {
        // Each candidate gets a fresh device and forces its own register type, so only that
        // family's services are probed on that port. A false result has already closed the socket
        // inside ConnectInternalAsync. If every candidate fails, SelectedDevice is left on the
        // last one tried.
        foreach (var (candidateType, candidatePort) in AutoLanCandidates)
        {
            var device = new MacNetworkDevice(ipAddress, candidatePort);
            SelectDevice(device);

            try
            {
                if (await ConnectInternalAsync(device, candidateType, persistDevice: true))
                {
                    return true;
                }
            }
            catch
            {
                // Continue to next candidate
            }
        }

        return false;
    }

    /// <summary>
    /// Shared by every connect path, and the order of steps matters. The override is stored, the
    /// socket opened, the listener started and the probe run; persistence and the cloud lookup
    /// follow only a passing probe. Returns false on a clean failure and throws
    /// InvalidOperationException when any step throws.
    /// </summary>
    private async Task<bool> ConnectInternalAsync(
        INetworkDevice device,
        CashRegisterType? manualCashRegisterType,
        bool persistDevice)
    {
        // Publish the override before testing; null resets a prior manual override.
        _manualCashRegisterType = manualCashRegisterType;

        try
        {
            var success = await _socketService.ConnectAsync(device);

            if (success)
            {
                // Start listening first
                _ = Task.Run(_socketService.StartListeningAsync);
                // The listener task is not awaited, so an exception inside it is never observed by
                // this method.
                await Task.Delay(100); // allow listener to be ready

                // A socket that opens but fails the probe is treated like a failed connect.
                success = await TestDeviceConnectionAsync();
            }

            // Don't persist partial state on test failure.
            if (success)
            {
                if (persistDevice)
                {
                    // Only ConnectAsync and ConnectAutomaticAsync ask for storing. The startup and
                    // retry paths pass false because their device came from storage.
                    await _deviceStorageService.StoreNetworkDeviceAsync(device);
                }

                // The serial number comes from the device state that the probe's callback just
                // set. When it is null or empty, the cloud lookup is skipped.
                var serialNumber = _deviceStateService.DeviceState.DeviceData?.DeviceSerialNumber;

                if (!string.IsNullOrEmpty(serialNumber))
                {
                    try
                    {
                        // A cloud failure is swallowed and does not change the connect result.
                        await _cloudService.LoadDevicePairedStatusAsync(serialNumber);
                    }
                    catch { }
                }
            }
            else
            {
                // Close the socket so the next candidate's connect starts clean.
                await _socketService.DisconnectAsync();
                ClearCommunicationService();
            }

            return success;
        }
        catch (Exception ex)
        {
            // Any exception from connecting, probing or storing clears the published service. It
            // is then rethrown with the message prefixed by "Failed to connect: " and the original
            // kept as InnerException.
            ClearCommunicationService();
            throw new InvalidOperationException("Failed to connect: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Closes the connection and resets provider and device state. The stored device is forgotten
    /// only when the disconnect is flagged as user-initiated; otherwise
    /// TryRetryStoredConnectionAsync can still find it.
    /// </summary>
    public override async Task DisconnectAsync()
    {
        if (_deviceStateService.IsDisconnectUserInitiated)
        {
            _deviceStorageService.ClearStoredNetworkDevice();
        }

        await _socketService.DisconnectAsync();
        SelectedDevice = null;

        // Clear service locator reference
        ClearCommunicationService();

        // Device state is reset before DeviceSelected fires with null, so subscribers reacting to
        // the null selection already see the disconnected state.
        _deviceStateService.SetDisconnectedDevice();

        // Notify UI that device was deselected (null indicates disconnection)
        DeviceSelected?.Invoke(this, null!);
    }

    public override void StopListening()
    {
        _socketService.StopListening();
    }

    /// <summary>
    /// Sends one hex command and returns the first data chunk received after it. Both command
    /// methods wait on the inherited _commandSemaphore and hold it until a reply, a timeout or an
    /// error.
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

            var responseReceived = new TaskCompletionSource<string?>();
            bool deviceResponseReceived = false;

            // Only the first DataReceived event of the call counts. Once the flag is set, every
            // later chunk is ignored, even if the first one was null.
            EventHandler<string>? dataHandler = (sender, data) =>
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

            // Subscribed before sending, so a reply that arrives while SendHexCommandAsync is
            // still running is not missed.
            _socketService.DataReceived += dataHandler;

            try
            {
                // A null command is sent as an empty string. A false return becomes an exception
                // that the last catch rethrows as a plain Exception with the same message.
                var sent = await _socketService.SendHexCommandAsync(hexCommand ?? "");

                if (!sent)
                {
                    throw new Exception("Command send failed");
                }

                // With the default of 3, if no chunk arrives within three seconds the token fires.
                // TrySetCanceled then makes the await throw TaskCanceledException, an
                // OperationCanceledException, which the catch below turns into a
                // DeviceConnectionException with the timeout message.
                using (var cts = new global::System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
                {
                    cts.Token.Register(() =>
                    {
                        responseReceived.TrySetCanceled();
                    });

                    var response = await responseReceived.Task;
                    return response ?? "";
                }
            }
            finally
            {
                // Removed on every path so this finished call's handler receives no later replies.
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
            // Rethrown as a new DeviceException built from the message and response code.
            throw new DeviceException(ex.Message, ex.ResponseCode);
        }
        catch (OperationCanceledException)
        {
            throw new DeviceConnectionException(i18nProvider.GetMessage("DEVICE_RESPONSE_TIMEOUT"));
        }
        catch (Exception ex)
        {
            // Any other error, including a failed send, surfaces as a plain Exception carrying
            // only the message, not the original type.
            throw new Exception(ex.Message);
        }
        finally
        {
            // Released on every path, including the not-connected check, so a failing call does
            // not block the next command.
            _commandSemaphore.Release();
        }
    }

    /// <summary>
    /// Collects every non-empty chunk until isComplete accepts the joined text or the timeout
    /// expires, then returns that text. The exception mapping matches
    /// ExecuteCommandWithResponseAsync.
    /// </summary>
    public override async Task<string> ExecuteCommandWithBufferedResponseAsync(string hexCommand, Func<string, bool> isComplete, int timeoutSeconds = 5)
    {
        await _commandSemaphore.WaitAsync();

        try
        {
            if (!_socketService.IsConnected)
            {
                DeviceConnectionException.ShowDeviceConnectionErrorAlert();
                throw new DeviceConnectionException(i18nProvider.GetMessage("DEVICE_NOT_CONNECTED"));
            }

            var buffer = new global::System.Text.StringBuilder(); // <--- Buffer Start
            var responseReceived = new TaskCompletionSource<string?>();
            var firstDataReceived = new TaskCompletionSource<bool>();

            EventHandler<string>? dataHandler = (sender, data) =>
            {
                if (string.IsNullOrEmpty(data))
                {
                    return;
                }

                // Signal that we received data
                firstDataReceived.TrySetResult(true);

                // Buffer the data
                if (buffer.Length > 0) buffer.Append(" ");
                // Chunks are joined with one space, so "AA BB" followed by "CC" gives "AA BB CC".
                // isComplete is asked about the whole text after each chunk, not just the newest
                // one.
                buffer.Append(data);

                string currentFullResponse = buffer.ToString();

                // Check if the *buffered* response is complete
                if (isComplete(currentFullResponse))
                {
                    // After completion, later chunks still append to the buffer, but the result
                    // already set is kept.
                    if (!responseReceived.Task.IsCompleted)
                    {
                        responseReceived.TrySetResult(currentFullResponse);
                    }
                }
            };

            _socketService.DataReceived += dataHandler;

            try
            {
                // An empty command only listens for incoming data.
                if (!string.IsNullOrEmpty(hexCommand))
                {
                    var sent = await _socketService.SendHexCommandAsync(hexCommand);
                    if (!sent) throw new Exception("Command send failed");
                }

                // The default is five seconds. A reply that never satisfies isComplete ends in the
                // same timeout exception, and the partial buffer is discarded.
                using (var cts = new global::System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
                {
                    cts.Token.Register(() =>
                    {
                        responseReceived.TrySetCanceled();
                    });

                    var response = await responseReceived.Task;
                    return response ?? "";
                }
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
