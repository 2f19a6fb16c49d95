namespace MineLia.Models.Bluetooth;

/// <summary>
/// Represents a discovered Bluetooth device.
/// </summary>
public interface IBluetoothDevice
{
    /// <summary>
    /// Address identifies the device; Name is for display.
    /// </summary>
    string Name { get; }
    string Address { get; }
    bool IsConnected { get; }
}
