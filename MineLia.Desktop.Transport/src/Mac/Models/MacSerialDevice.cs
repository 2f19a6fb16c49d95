/*
 * Wraps a serial port as a device. PortName and Address both hold the port name. Name is the
 * description, or the port name when the description is null or empty. The connected flag changes
 * only through SetIsConnected.
 */
using MineLia.Models.Serial;

namespace MineLia.Desktop.Transport.Mac.Models;

/// <summary>
/// Represents a Serial/COM device that can be connected to on macOS
/// </summary>
public class MacSerialDevice : ISerialDevice
{
    private bool _isConnected = false;

    public MacSerialDevice(string portName, string? description = null)
    {
        PortName = portName;
        Name = !string.IsNullOrEmpty(description) ? description : portName;
        Address = portName;
        _isConnected = false;
    }

    public string PortName { get; }
    public string Name { get; }
    public string Address { get; }
    public bool IsConnected => _isConnected;

    public void SetIsConnected(bool isConnected)
    {
        _isConnected = isConnected;
    }
}
