/*
 * Describes a Bluetooth device by normalized address, display name and a connection flag that
 * callers change through SetIsConnected. A blank or whitespace-only name falls back to the
 * normalized address.
 */
using MineLia.Models.Bluetooth;

namespace MineLia.Desktop.Transport.Linux.Models;

public class LinuxBluetoothDevice : IBluetoothDevice
{
    private bool _isConnected;

    public LinuxBluetoothDevice(string address, string name, bool isConnected = false)
    {
        Address = NormalizeAddress(address);
        Name = string.IsNullOrWhiteSpace(name) ? Address : name;
        _isConnected = isConnected;
    }

    public string Name { get; }
    public string Address { get; }
    public bool IsConnected => _isConnected;

    public void SetIsConnected(bool isConnected) => _isConnected = isConnected;

    /// <summary>
    /// Null becomes empty, and " aa:bb " becomes "AA:BB".
    /// </summary>
    public static string NormalizeAddress(string address) =>
        (address ?? string.Empty).Trim().ToUpperInvariant();
}
