namespace MineLia.Models.Serial;

/// <summary>
/// Represents a discovered serial device.
/// </summary>
public interface ISerialDevice
{
    /// <summary>
    /// PortName is the serial port; Address is kept alongside it.
    /// </summary>
    string Name { get; }
    string Address { get; }
    bool IsConnected { get; }
    string PortName { get; }
}
