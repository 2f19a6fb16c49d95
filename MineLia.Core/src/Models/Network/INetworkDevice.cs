using MineLia.Providers.Connection;

namespace MineLia.Models.Network;

/// <summary>
/// Represents a discovered network device.
/// </summary>
public interface INetworkDevice
{
    /// <summary>
    /// A device is addressed by IpAddress plus Port.
    /// </summary>
    string Name { get; }
    string IpAddress { get; }
    int Port { get; }
    bool IsConnected { get; }
}
