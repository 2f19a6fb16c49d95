/*
 * Bluetooth provider for platforms without a hardware transport: it reports no selected or
 * connected device and no paired devices, and connect, retry and test all return false.
 * InitializeAsync still completes and raises InitializationCompleted, so code waiting on
 * initialisation carries on. Sending a command is the one call that fails loudly, with
 * PlatformNotSupportedException carrying the Unavailable message.
 */
using MineLia.Models.Bluetooth;
using MineLia.Providers.Connection.Bluetooth;
using MineLia.System.Constants.Enums;

namespace MineLia.Abstractions.Null;

public sealed class NullBluetoothConnectionProvider : IBluetoothConnectionProvider
{
    private const string Unavailable = "Hardware transport is not yet implemented on this platform.";

    public event EventHandler<string>? DataReceived;
    public event EventHandler<string>? ConnectionStatusChanged;
    public event EventHandler<string>? ErrorOccurred;

    public event EventHandler<IBluetoothDevice>? DeviceSelected;
    public event EventHandler? InitializationCompleted;

    public IBluetoothDevice? SelectedDevice => null;
    public IBluetoothDevice? ConnectedDevice => null;

    public bool IsInitialized { get; private set; }

    /// <summary>
    /// Raises InitializationCompleted synchronously before returning, so a handler attached after
    /// the call misses it; IsInitialized is already true when the handler runs.
    /// </summary>
    public Task InitializeAsync()
    {
        IsInitialized = true;
        InitializationCompleted?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
    public Task<bool> TryRetryStoredConnectionAsync() => Task.FromResult(false);
    public Task ClearBluetoothProviderAsync() => Task.CompletedTask;

    public Task<bool> TestDeviceConnectionAsync() => Task.FromResult(false);

    public Task<List<IBluetoothDevice>> GetPairedBluetoothDevicesAsync() =>
        Task.FromResult(new List<IBluetoothDevice>());

    // The events exist only to satisfy the interface; the compiler warns CS0067 on
    // a signature that cannot be changed without breaking every caller.
    public void SelectDevice(IBluetoothDevice device)
    {
        _ = DataReceived;
        _ = ConnectionStatusChanged;
        _ = ErrorOccurred;
        _ = DeviceSelected;
    }

    public Task<bool> ConnectAsync(CashRegisterType? manualCashRegisterType = null) => Task.FromResult(false);
    public Task DisconnectAsync() => Task.CompletedTask;

    public void StopListening() { }

    /// <summary>
    /// This is not an async method, so the exception is thrown at the call itself rather than
    /// stored in the returned task; even a caller that only keeps the task without awaiting it gets
    /// the exception at once.
    /// </summary>
    public Task<string> ExecuteCommandWithResponseAsync(string hexCommand, int timeoutSeconds = 3) =>
        throw new PlatformNotSupportedException(Unavailable);
}
