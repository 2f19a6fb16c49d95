using MineLia.Models.Serial;
using MineLia.Providers.Connection.Serial;
using MineLia.System.Constants.Enums;

namespace MineLia.Abstractions.Null;

// Honours the provider contract the host already abstracts, so the app shows the disabled
// transport as unavailable rather than failing on a missing implementation. No method does
// real work.
public sealed class NullSerialConnectionProvider : ISerialConnectionProvider
{
    /// <summary>
    /// Message carried by the exception when a command is attempted.
    /// </summary>
    private const string Unavailable = "Hardware transport is not yet implemented on this platform.";

    public event EventHandler<string>? DataReceived;
    public event EventHandler<string>? ConnectionStatusChanged;
    public event EventHandler<string>? ErrorOccurred;

    public event EventHandler<ISerialDevice>? DeviceSelected;
    public event EventHandler? InitializationCompleted;

    /// <summary>
    /// Both devices are always null.
    /// </summary>
    public ISerialDevice? SelectedDevice => null;
    public ISerialDevice? ConnectedDevice => null;

    public bool IsInitialized { get; private set; }

    // There is nothing to open here, but anything awaiting initialisation must complete.
    public Task InitializeAsync()
    {
        IsInitialized = true;
        InitializationCompleted?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Always false, since there is no stored port to reopen.
    /// </summary>
    public Task<bool> TryRetryStoredConnectionAsync() => Task.FromResult(false);

    public Task ClearSerialProviderAsync() => Task.CompletedTask;

    public Task<bool> TestDeviceConnectionAsync() => Task.FromResult(false);

    /// <summary>
    /// A fresh empty list each call, so enumeration is always safe.
    /// </summary>
    public Task<List<ISerialDevice>> GetAvailableSerialDevicesAsync() =>
        Task.FromResult(new List<ISerialDevice>());

    // The events exist only to satisfy the interface; the compiler warns CS0067 on
    // a signature that cannot be changed without breaking every caller.
    public void SelectDevice(ISerialDevice device)
    {
        _ = DataReceived;
        _ = ConnectionStatusChanged;
        _ = ErrorOccurred;
        _ = DeviceSelected;
    }

    /// <summary>
    /// Never connects, whatever the baud rate or register type.
    /// </summary>
    public Task<bool> ConnectAsync(int baudRate = 9600, CashRegisterType? manualCashRegisterType = null) =>
        Task.FromResult(false);

    public Task DisconnectAsync() => Task.CompletedTask;

    public void StopListening() { }

    /// <summary>
    /// Any command attempt throws PlatformNotSupportedException.
    /// </summary>
    public Task<string> ExecuteCommandWithResponseAsync(string hexCommand, int timeoutSeconds = 3) =>
        throw new PlatformNotSupportedException(Unavailable);
}
