/*
 * Describes a serial port device whose Address is the port name itself. Name uses the description
 * when one is given, otherwise the port name, and the connection flag starts false until
 * SetIsConnected changes it.
 */
using MineLia.Models.Serial;

namespace MineLia.Desktop.Transport.Linux.Models;

public class LinuxSerialDevice : ISerialDevice
{
    private bool _isConnected;

    public LinuxSerialDevice(string portName, string? description = null)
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
    public void SetIsConnected(bool isConnected) => _isConnected = isConnected;
}
