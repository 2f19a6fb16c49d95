/*
 * Keeps a single Bluetooth device address in SecureStorage under the key bluetooth_device_address
 * and mirrors it in StoredBluetoothDeviceAddress. InitializeAsync loads the key, sets
 * IsInitialized and only then raises InitializationCompleted, so handlers see the loaded address.
 * GetStoredBluetoothDeviceAsync reloads from storage on every call instead of relying on the
 * cached property.
 */
using MineLia.Models.Bluetooth;
using MineLia.Services.DeviceStorage.Bluetooth;
using MineLia.Services.DeviceStorage.Interfaces;
using MineLia.System.Compat;

namespace MineLia.Desktop.Transport.Mac.Services;

/// <summary>
/// Stores the paired Bluetooth device's address in SecureStorage so it can be reconnected later.
/// </summary>
public class MacBluetoothDeviceStorageService : DeviceStorageService, IBluetoothDeviceStorageService
{
    public event EventHandler? InitializationCompleted;

    public string? StoredBluetoothDeviceAddress { get; private set; }

    public override async Task InitializeAsync()
    {
        await LoadStoredBluetoothDeviceAsync();
        IsInitialized = true;
        InitializationCompleted?.Invoke(this, EventArgs.Empty);
    }

    public async Task StoreBluetoothDeviceAsync(IBluetoothDevice device)
    {
        // Only the address is stored.
        StoredBluetoothDeviceAddress = device.Address;
        // A null address is saved as an empty string while the property stays null; on reload,
        // GetStoredBluetoothDeviceAsync treats empty or whitespace as no device.
        await SecureStorage.Default.SetAsync("bluetooth_device_address", device.Address ?? string.Empty);
    }

    public async Task LoadStoredBluetoothDeviceAsync()
    {
        StoredBluetoothDeviceAddress = await SecureStorage.Default.GetAsync("bluetooth_device_address");
    }

    public override async Task ClearStoredDeviceAsync()
    {
        SecureStorage.Default.Remove("bluetooth_device_address");
        await ClearStoredConnectivityMethodAsync();
        StoredBluetoothDeviceAddress = null;
    }

    /// <summary>
    /// Unlike ClearStoredDeviceAsync, this leaves the stored connectivity method in place.
    /// </summary>
    public void ClearStoredBluetoothDevice()
    {
        SecureStorage.Default.Remove("bluetooth_device_address");
        StoredBluetoothDeviceAddress = null;
    }

    public async Task<IBluetoothDevice?> GetStoredBluetoothDeviceAsync()
    {
        await LoadStoredBluetoothDeviceAsync();
        if (string.IsNullOrWhiteSpace(StoredBluetoothDeviceAddress))
            return null;
        return new Models.MacBluetoothDevice(StoredBluetoothDeviceAddress, null);
    }
}
