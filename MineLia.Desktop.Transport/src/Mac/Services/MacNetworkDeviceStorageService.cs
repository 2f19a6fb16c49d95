/*
 * Keeps one LAN device as two SecureStorage strings, lan_device_ip and lan_device_port, and
 * mirrors them in StoredIpAddress and StoredPort. InitializeAsync loads both keys before setting
 * IsInitialized and raising the InitializationCompleted declared here. GetStoredNetworkDeviceAsync
 * reloads both keys on each call and builds a device only when both an address and a valid port
 * are present.
 */
using MineLia.Models.Network;
using MineLia.Services.DeviceStorage.Interfaces;
using MineLia.Services.DeviceStorage.Network;
using MineLia.System.Compat;

namespace MineLia.Desktop.Transport.Mac.Services;

public class MacNetworkDeviceStorageService : DeviceStorageService, INetworkDeviceStorageService
{
    /// <summary>
    /// The event of INetworkDeviceStorageService; DeviceStorageService declares none, so new hides
    /// nothing.
    /// </summary>
    public new event EventHandler? InitializationCompleted;

    public string? StoredIpAddress { get; private set; }
    public int? StoredPort { get; private set; }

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
        // The port is written as its decimal text and parsed back by LoadStoredNetworkDeviceAsync.
        await SecureStorage.Default.SetAsync("lan_device_port", device.Port.ToString());
    }

    private async Task LoadStoredNetworkDeviceAsync()
    {
        StoredIpAddress = await SecureStorage.Default.GetAsync("lan_device_ip");
        var portString = await SecureStorage.Default.GetAsync("lan_device_port");
        // A stored "1234" gives 1234, while a missing key or text such as "abc" gives null, which
        // makes GetStoredNetworkDeviceAsync return null even when an IP is stored.
        StoredPort = int.TryParse(portString, out var port) ? port : null;
    }

    public override async Task ClearStoredDeviceAsync()
    {
        SecureStorage.Default.Remove("lan_device_ip");
        SecureStorage.Default.Remove("lan_device_port");
        await ClearStoredConnectivityMethodAsync();
        StoredIpAddress = null;
        StoredPort = null;
    }

    /// <summary>
    /// Unlike ClearStoredDeviceAsync, this keeps the stored connectivity method.
    /// </summary>
    public void ClearStoredNetworkDevice()
    {
        SecureStorage.Default.Remove("lan_device_ip");
        SecureStorage.Default.Remove("lan_device_port");
        StoredIpAddress = null;
        StoredPort = null;
    }

    public async Task<INetworkDevice?> GetStoredNetworkDeviceAsync()
    {
        await LoadStoredNetworkDeviceAsync();
        if (string.IsNullOrEmpty(StoredIpAddress) || StoredPort == null)
            return null;

        return new Models.MacNetworkDevice(StoredIpAddress, StoredPort.Value, null);
    }
}
