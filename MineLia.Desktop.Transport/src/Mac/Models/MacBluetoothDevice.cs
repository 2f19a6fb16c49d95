using MineLia.Models.Bluetooth;

namespace MineLia.Desktop.Transport.Mac.Models;

/// <summary>
/// Represents a Bluetooth device paired with the macOS host.
/// The address is used as the name when the device reports none.
/// </summary>
public class MacBluetoothDevice : IBluetoothDevice
{
    private bool _isConnected;

    public MacBluetoothDevice(string address, string? name)
    {
        Address = address;
        // Empty or whitespace-only names are replaced by the address, so Name is never blank
        // unless the address is.
        Name = string.IsNullOrWhiteSpace(name) ? address : name!;
        _isConnected = false;
    }

    public string Name { get; }
    public string Address { get; }
    public bool IsConnected => _isConnected;

    public void SetIsConnected(bool isConnected)
    {
        _isConnected = isConnected;
    }
}
