/*
 * Persists a LAN printer's IP address and port in SecureStorage under two keys and mirrors them in
 * StoredIpAddress and StoredPort. InitializeAsync loads both values, then sets IsInitialized and
 * raises InitializationCompleted, in that order. ClearStoredDeviceAsync also clears the stored
 * connectivity method through the base class, while ClearStoredNetworkDevice removes only the two
 * keys.
 */
using System;
using System.Threading.Tasks;
using MineLia.Desktop.Transport.Linux.Models;
using MineLia.Models.Network;
using MineLia.Services.DeviceStorage.Interfaces;
using MineLia.Services.DeviceStorage.Network;
using MineLia.System.Compat;

namespace MineLia.Desktop.Transport.Linux.Services;

public class LinuxNetworkDeviceStorageService : DeviceStorageService, INetworkDeviceStorageService
{
    public string? StoredIpAddress { get; private set; }
    public int? StoredPort { get; private set; }

    public event EventHandler? InitializationCompleted;

    public override async Task InitializeAsync()
    {
        await LoadStoredNetworkDeviceAsync();
        IsInitialized = true;
        InitializationCompleted?.Invoke(this, EventArgs.Empty);
    }

    public async Task StoreNetworkDeviceAsync(INetworkDevice device)
    {
        StoredIpAddress = device.IpAddress;
        StoredPort = device.Port;

        await SecureStorage.Default.SetAsync("lan_device_ip", device.IpAddress);
        // The port is stored as decimal text and parsed back with int.TryParse on load.
        await SecureStorage.Default.SetAsync("lan_device_port", device.Port.ToString());
    }

    private async Task LoadStoredNetworkDeviceAsync()
    {
        StoredIpAddress = await SecureStorage.Default.GetAsync("lan_device_ip");
        var portString = await SecureStorage.Default.GetAsync("lan_device_port");

        // A missing or non-numeric port, such as "abc", leaves StoredPort null.
        StoredPort = int.TryParse(portString, out var port)
            ? port
            : (int?)null;
    }

    public override async Task ClearStoredDeviceAsync()
    {
        SecureStorage.Default.Remove("lan_device_ip");
        SecureStorage.Default.Remove("lan_device_port");

        await ClearStoredConnectivityMethodAsync();

        StoredIpAddress = null;
        StoredPort = null;
    }

    public void ClearStoredNetworkDevice()
    {
        SecureStorage.Default.Remove("lan_device_ip");
        SecureStorage.Default.Remove("lan_device_port");

        StoredIpAddress = null;
        StoredPort = null;
    }

    public async Task<INetworkDevice?> GetStoredNetworkDeviceAsync()
    {
        // Reloads from storage on every call and overwrites the cached properties. Returns null
        // unless both a non-empty IP and a parseable port are present.
        await LoadStoredNetworkDeviceAsync();

        if (string.IsNullOrEmpty(StoredIpAddress) || !StoredPort.HasValue)
        {
            return null;
        }

        return new LinuxNetworkDevice(StoredIpAddress, StoredPort.Value, null);
    }
}
