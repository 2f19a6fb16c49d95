/*
 * Keeps the chosen serial port name and a baud rate for each port in SecureStorage, and caches the
 * port name in StoredSerialDevicePortName. InitializeAsync loads that cached name, then marks the
 * service initialized and raises InitializationCompleted. GetStoredSerialDeviceAsync reloads the
 * name and returns a device only when that port currently exists. The clear methods read the
 * cached name to find the baud-rate key before they null it.
 */
using System;
using System.IO.Ports;
using System.Threading.Tasks;
using MineLia.Desktop.Transport.Linux.Models;
using MineLia.Models.Serial;
using MineLia.Services.DeviceStorage.Interfaces;
using MineLia.Services.DeviceStorage.Serial;
using MineLia.System.Compat;

namespace MineLia.Desktop.Transport.Linux.Services;

/// <summary>
/// Linux implementation of secure storage for serial port configuration
/// </summary>
public class LinuxSerialDeviceStorageService : DeviceStorageService, ISerialDeviceStorageService
{
    public string? StoredSerialDevicePortName { get; private set; }

    public event EventHandler? InitializationCompleted;

    /// <inheritdoc />
    public override async Task InitializeAsync()
    {
        // Load stored serial device
        await LoadStoredSerialDeviceAsync();

        // This is set only after the load finishes, so InitializationCompleted handlers already
        // see the stored port name.
        IsInitialized = true;
        InitializationCompleted?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public async Task StoreSerialDeviceAsync(ISerialDevice device)
    {
        StoredSerialDevicePortName = device.PortName;
        await SecureStorage.Default.SetAsync("serial_device_port_name", device.PortName);
    }

    public async Task StoreSerialDeviceBaudRateAsync(string portName, int baudRate)
    {
        // Each port gets its own key, e.g. "/dev/ttyUSB0" gives
        // "serial_device_baud_rate_/dev/ttyUSB0".
        string key = $"serial_device_baud_rate_{portName}";
        await SecureStorage.Default.SetAsync(key, baudRate.ToString());
    }

    public async Task<int?> GetStoredSerialDeviceBaudRateAsync(string portName)
    {
        string key = $"serial_device_baud_rate_{portName}";
        string? baudRateStr = await SecureStorage.Default.GetAsync(key);
        // A missing value, an empty value and unparsable text (e.g. "abc") all give null; "115200"
        // gives 115200.
        if (string.IsNullOrEmpty(baudRateStr))
        {
            return null;
        }

        if (int.TryParse(baudRateStr, out int baudRate))
        {
            return baudRate;
        }
        return null;
    }

    public void ClearStoredSerialDeviceBaudRate(string portName)
    {
        string key = $"serial_device_baud_rate_{portName}";
        SecureStorage.Default.Remove(key);
    }

    /// <summary>
    /// Loads stored serial device data from secure storage
    /// </summary>
    public async Task LoadStoredSerialDeviceAsync()
    {
        StoredSerialDevicePortName = await SecureStorage.Default.GetAsync("serial_device_port_name");
    }

    /// <inheritdoc />
    public override async Task ClearStoredDeviceAsync()
    {
        // Also clear baud rate if we have the port name
        if (!string.IsNullOrEmpty(StoredSerialDevicePortName))
        {
            // This must run before StoredSerialDevicePortName is nulled below, because the
            // baud-rate key is built from it.
            ClearStoredSerialDeviceBaudRate(StoredSerialDevicePortName);
        }

        SecureStorage.Default.Remove("serial_device_port_name");
        // Unlike ClearStoredSerialDevice, this also clears the stored connectivity method.
        await ClearStoredConnectivityMethodAsync();
        StoredSerialDevicePortName = null;
    }

    public void ClearStoredSerialDevice()
    {
        // Also clear baud rate if we have the port name
        if (!string.IsNullOrEmpty(StoredSerialDevicePortName))
        {
            ClearStoredSerialDeviceBaudRate(StoredSerialDevicePortName);
        }

        SecureStorage.Default.Remove("serial_device_port_name");
        StoredSerialDevicePortName = null;
    }

    /// <inheritdoc />
    public async Task<ISerialDevice?> GetStoredSerialDeviceAsync()
    {
        // This reloads from storage instead of trusting the cached property.
        await LoadStoredSerialDeviceAsync();

        if (string.IsNullOrEmpty(StoredSerialDevicePortName))
            return null;

        try
        {
            // Check if port is available - create a minimal serial device just for checking
            string[] availablePorts = SerialPort.GetPortNames();
            // The stored name must exactly match a port the system lists now; an absent port gives
            // null but stays stored, and any exception while listing ports also gives null.
            if (availablePorts.Contains(StoredSerialDevicePortName))
            {
                return new LinuxSerialDevice(StoredSerialDevicePortName);
            }
        }
        catch
        {
            // Ignore errors getting available ports
        }

        return null;
    }
}
