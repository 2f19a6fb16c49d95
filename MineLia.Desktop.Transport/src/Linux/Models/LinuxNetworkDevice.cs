/*
 * Describes a TCP endpoint by IP address and port, with a connection flag that starts false and is
 * set from outside. A null or empty name becomes the address and port joined by a colon.
 */
using MineLia.Models.Network;

namespace MineLia.Desktop.Transport.Linux.Models;

public class LinuxNetworkDevice : INetworkDevice
{
    private bool _isConnected;

    public LinuxNetworkDevice(string ipAddress, int port, string? name = null)
    {
        IpAddress = ipAddress;
        Port = port;
        Name = string.IsNullOrEmpty(name) ? $"{ipAddress}:{port}" : name;
        _isConnected = false;
    }

    public string IpAddress { get; }
    public int Port { get; }
    public string Name { get; }
    public bool IsConnected => _isConnected;
    public void SetIsConnected(bool isConnected) => _isConnected = isConnected;
}
