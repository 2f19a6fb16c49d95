using MineLia.Models.Bluetooth;
using MineLia.System.Constants.Enums;

namespace MineLia.Providers.Connection.Bluetooth;

/// <summary>
/// Bluetooth transport contract. Register events before InitializeAsync, since initialisation may
/// connect and raise events.
/// </summary>
public interface IBluetoothConnectionProvider
{
    /// <summary>
    /// Raised when data is received from the device
    /// </summary>
    event EventHandler<string>? DataReceived;

    /// <summary>
    /// Raised when connection status changes
    /// </summary>
    event EventHandler<string>? ConnectionStatusChanged;

    /// <summary>
    /// Raised when an error occurs
    /// </summary>
    event EventHandler<string>? ErrorOccurred;

    /// <summary>
    /// Raised when a device is manually selected by user
    /// </summary>
    event EventHandler<IBluetoothDevice>? DeviceSelected;

    /// <summary>
    /// Raised when initialization is finished
    /// </summary>
    event EventHandler? InitializationCompleted;

    /// <summary>
    /// The device selected for connection. It might change during runtime when priority devices are found.
    /// </summary>
    IBluetoothDevice? SelectedDevice { get; }

    /// <summary>
    /// The device that is currently connected. It might differ from SelectedDevice
    /// in either automatic mode, when a priority device is found, or in manual mode, when the user specified an incorrect device mode.
    /// </summary>
    IBluetoothDevice? ConnectedDevice { get; }

    /// <summary>
    /// Whether the provider has been explicitly initialized via InitializeAsync.
    /// </summary>
    bool IsInitialized { get; }

    /// <summary>
    /// Must be called after all event handlers have been registered to ensure no events are missed during initialization.
    /// This method initializes the internal state of the provider and connects to the last device if the stored configuration specifies automatic mode.
    /// </summary>
    Task InitializeAsync();

    /// <summary>
    /// Re-attempts connection to the last known device using cached settings.
    /// </summary>
    Task<bool> TryRetryStoredConnectionAsync();

    /// <summary>
    /// Clears any cached provider state and connection data.
    /// </summary>
    Task ClearBluetoothProviderAsync();

    /// <summary>
    /// Verifies that the currently selected device is reachable.
    /// Returns true if the device is available, false otherwise.
    /// </summary>
    Task<bool> TestDeviceConnectionAsync();

    /// <summary>
    /// Gets paired Bluetooth devices only.
    /// This method attempts to connect to each paired device and handshake to verify it's a fiscal device.
    /// </summary>
    Task<List<IBluetoothDevice>> GetPairedBluetoothDevicesAsync();

    /// <summary>
    /// Selects a device manually and overrides automatic priority detection.
    /// Subsequent automatic matches will call DeviceSelected but will not interrupt reading.
    /// </summary>
    void SelectDevice(IBluetoothDevice device);

    /// <summary>
    /// Establishes connection to the device and starts listening for data.
    /// If manualCashRegisterType is provided, it will be used in Manual mode instead of the default.
    /// </summary>
    Task<bool> ConnectAsync(CashRegisterType? manualCashRegisterType = null);

    /// <summary>
    /// Disconnects from the device and stops listening.
    /// </summary>
    Task DisconnectAsync();

    /// <summary>
    /// Stops listening for data from the device.
    /// </summary>
    void StopListening();

    /// <summary>
    /// Executes a command and waits for response.
    /// </summary>
    /// <param name="hexCommand">Hex command string</param>
    /// <param name="timeoutSeconds">Timeout in seconds (default 3)</param>
    /// <returns>Hex response string</returns>
    Task<string> ExecuteCommandWithResponseAsync(string hexCommand, int timeoutSeconds = 3);
}
