using System;
using System.Threading.Tasks;
using MineLia.Desktop.Transport.Linux.Models;
using MineLia.Desktop.Transport.Linux.Providers;
using MineLia.Models.Bluetooth;
using MineLia.Services.DeviceStorage.Bluetooth;
using MineLia.Services.DeviceStorage.Interfaces;
using MineLia.System.Compat;

namespace MineLia.Desktop.Transport.Linux.Services;

/// <summary>
/// Remembered-pairing persistence for the Linux Bluetooth transport.
///
/// <para>The remote Bluetooth address of the last stored device is kept under the
/// <c>bluetooth_device_address</c> secure-storage key.</para>
/// </summary>
public class LinuxBluetoothDeviceStorageService : DeviceStorageService, IBluetoothDeviceStorageService
{
    public event EventHandler? InitializationCompleted;

    /// <summary>
    /// The remote Bluetooth device address last stored, or <c>null</c> when none.
    /// </summary>
    public string? StoredBluetoothDeviceAddress { get; private set; }

    public override async Task InitializeAsync()
    {
        // Read the persisted address so StoredBluetoothDeviceAddress reflects the remembered device.
        await LoadStoredBluetoothDeviceAsync();
        // The flag and event are set only after the stored address is loaded, so listeners always
        // see the remembered device.
        IsInitialized = true;
        InitializationCompleted?.Invoke(this, EventArgs.Empty);
    }

    public async Task StoreBluetoothDeviceAsync(IBluetoothDevice device)
    {
        StoredBluetoothDeviceAddress = device.Address;
        // A null address is stored as an empty string; GetStoredBluetoothDeviceAsync treats empty
        // or whitespace as no device.
        await SecureStorage.Default.SetAsync("bluetooth_device_address", device.Address ?? string.Empty);
    }

    public async Task LoadStoredBluetoothDeviceAsync()
    {
        StoredBluetoothDeviceAddress = await SecureStorage.Default.GetAsync("bluetooth_device_address");
    }

    public override async Task ClearStoredDeviceAsync()
    {
        SecureStorage.Default.Remove("bluetooth_device_address");
        // Unlike ClearStoredBluetoothDevice, this also clears the stored connectivity method.
        await DeviceStorageService.ClearStoredConnectivityMethodAsync();
        StoredBluetoothDeviceAddress = null;
    }

    public void ClearStoredBluetoothDevice()
    {
        SecureStorage.Default.Remove("bluetooth_device_address");
        StoredBluetoothDeviceAddress = null;
    }

    public async Task<IBluetoothDevice?> GetStoredBluetoothDeviceAsync()
    {
        // Reloads from storage on every call, so a value changed elsewhere is picked up rather
        // than relying on the cached property.
        await LoadStoredBluetoothDeviceAsync();
        return string.IsNullOrWhiteSpace(StoredBluetoothDeviceAddress)
            ? null
            : new LinuxBluetoothDevice(StoredBluetoothDeviceAddress!, null, false);
    }
}
