/*
 * LAN provider for platforms without a network transport, following the Bluetooth pattern: no
 * selected or connected device, false from connect, retry and test, and nothing to clear or stop.
 * ConnectAsync ignores the address, port and register type it is given. Initialisation completes
 * and raises InitializationCompleted, while PortScanProgressChanged and the data events are never
 * raised.
 */
using MineLia.Models.Network;
using MineLia.Providers.Connection.Network;
using MineLia.System.Constants.Enums;

namespace MineLia.Abstractions.Null;

public sealed class NullNetworkConnectionProvider : INetworkConnectionProvider
{
    private const string Unavailable = "Network (LAN) transport is not yet implemented on this platform.";

    public event EventHandler<string>? DataReceived;
    public event EventHandler<string>? ConnectionStatusChanged;
    public event EventHandler<string>? ErrorOccurred;

    public event EventHandler<INetworkDevice>? DeviceSelected;
    public event EventHandler? InitializationCompleted;
    public event EventHandler<PortScanProgress>? PortScanProgressChanged;

    public INetworkDevice? SelectedDevice => null;
    public INetworkDevice? ConnectedDevice => null;

    public bool IsInitialized { get; private set; }

    /// <summary>
    /// Raises InitializationCompleted before returning, so only handlers registered beforehand hear
    /// it.
    /// </summary>
    public Task InitializeAsync()
    {
        IsInitialized = true;
        InitializationCompleted?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<bool> TryRetryStoredConnectionAsync() => Task.FromResult(false);
    public Task ClearNetworkProviderAsync() => Task.CompletedTask;

    public Task<bool> TestDeviceConnectionAsync() => Task.FromResult(false);

    // The events exist only to satisfy the interface; the compiler warns CS0067 on
    // a signature that cannot be changed without breaking every caller.
    public void SelectDevice(INetworkDevice device)
    {
        _ = DataReceived;
        _ = ConnectionStatusChanged;
        _ = ErrorOccurred;
        _ = DeviceSelected;
        _ = PortScanProgressChanged;
    }

    public Task<bool> ConnectAsync(string ipAddress, int? port = null, CashRegisterType? manualCashRegisterType = null) =>
        Task.FromResult(false);

    public Task DisconnectAsync() => Task.CompletedTask;

    public void StopListening() { }

    /// <summary>
    /// Throws at the call rather than through the returned task, because the method is not async;
    /// the message is the Unavailable constant.
    /// </summary>
    public Task<string> ExecuteCommandWithResponseAsync(string hexCommand, int timeoutSeconds = 3) =>
        throw new PlatformNotSupportedException(Unavailable);
}
