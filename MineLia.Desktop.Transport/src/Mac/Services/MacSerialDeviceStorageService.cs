/*
 * Keeps the chosen serial port name and a baud rate for each port in SecureStorage, caching the
 * port name in StoredSerialDevicePortName. InitializeAsync loads the name, then marks the service
 * initialized and raises InitializationCompleted. Baud rates live under keys built from the port
 * name, so clearing reads the cached name first to remove the matching rate.
 * GetStoredSerialDeviceAsync reloads the name and returns a device only if the OS still lists that
 * port.
 */
using MineLia.Desktop.Transport.Mac.Models;
using MineLia.Models.Serial;
using MineLia.Services.DeviceStorage.Interfaces;
using MineLia.Services.DeviceStorage.Serial;
using MineLia.System.Compat;

namespace MineLia.Desktop.Transport.Mac.Services;

/// <summary>
/// Desktop serial device storage implementation.
/// Stores the serial port name and per-port baud rate in secure storage.
/// </summary>
public class MacSerialDeviceStorageService : DeviceStorageService, ISerialDeviceStorageService
{
    public string? StoredSerialDevicePortName { get; private set; }
    public event EventHandler? InitializationCompleted;

    public override async Task InitializeAsync()
    {
        await LoadStoredSerialDeviceAsync();
        // Set only after the load finishes, so InitializationCompleted handlers see the loaded
        // port name.
        IsInitialized = true;
        InitializationCompleted?.Invoke(this, EventArgs.Empty);
    }

    public async Task StoreSerialDeviceAsync(ISerialDevice device)
    {
        StoredSerialDevicePortName = device.PortName;
        await SecureStorage.Default.SetAsync("serial_device_port_name", device.PortName);
    }

    public async Task StoreSerialDeviceBaudRateAsync(string portName, int baudRate)
    {
        // Each port has its own key, so rates saved for two ports don't overwrite each other.
        var baudRateKey = "serial_device_baud_rate_" + portName;
        await SecureStorage.Default.SetAsync(baudRateKey, baudRate.ToString());
    }

    public async Task<int?> GetStoredSerialDeviceBaudRateAsync(string portName)
    {
        var baudRateKey = "serial_device_baud_rate_" + portName;
        var baudRateString = await SecureStorage.Default.GetAsync(baudRateKey);
        // A missing, empty or non-numeric value gives null; "9600" gives 9600 and "abc" gives
        // null.
        return string.IsNullOrEmpty(baudRateString) ? null :
            int.TryParse(baudRateString, out var baudRate) ? baudRate : null;
    }

    public void ClearStoredSerialDeviceBaudRate(string portName)
    {
        var baudRateKey = "serial_device_baud_rate_" + portName;
        SecureStorage.Default.Remove(baudRateKey);
    }

    public async Task LoadStoredSerialDeviceAsync()
    {
        StoredSerialDevicePortName = await SecureStorage.Default.GetAsync("serial_device_port_name");
    }

    public override async Task ClearStoredDeviceAsync()
    {
        // The rate is removed while the name is still known, because its key is built from that
        // name.
        if (!string.IsNullOrEmpty(StoredSerialDevicePortName))
        {
            ClearStoredSerialDeviceBaudRate(StoredSerialDevicePortName);
        }
        SecureStorage.Default.Remove("serial_device_port_name");
        // This also clears the stored connectivity method, which ClearStoredSerialDevice leaves in
        // place.
        await ClearStoredConnectivityMethodAsync();
        StoredSerialDevicePortName = null;
    }

    public void ClearStoredSerialDevice()
    {
        if (!string.IsNullOrEmpty(StoredSerialDevicePortName))
        {
            ClearStoredSerialDeviceBaudRate(StoredSerialDevicePortName);
        }
        SecureStorage.Default.Remove("serial_device_port_name");
        StoredSerialDevicePortName = null;
    }

    public async Task<ISerialDevice?> GetStoredSerialDeviceAsync()
    {
        // Reads storage again instead of trusting the cached name.
        await LoadStoredSerialDeviceAsync();

        if (string.IsNullOrEmpty(StoredSerialDevicePortName))
            return null;

        // Check if device still available
        try
        {
            var availablePortNames = global::System.IO.Ports.SerialPort.GetPortNames();
            if (availablePortNames.Contains(StoredSerialDevicePortName))
            {
                return new MacSerialDevice(StoredSerialDevicePortName, null);
            }
        }
        catch
        {
            // Port enumeration failed, return null
        }

        // Reached both when the port is no longer listed and when enumeration throws.
        return null;
    }
}
