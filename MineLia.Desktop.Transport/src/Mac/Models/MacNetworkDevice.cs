/*
 * Holds a TCP endpoint (IP and port) plus a connected flag that only SetIsConnected changes. A
 * null or empty name becomes "ip:port", so ("host", 4444) is named "host:4444". A whitespace-only
 * name is kept.
 */
using MineLia.Models.Network;

namespace MineLia.Desktop.Transport.Mac.Models;

/// <summary>
/// Represents a Network/TCP device that can be connected to on macOS
/// </summary>
public class MacNetworkDevice : INetworkDevice
{
    private bool _isConnected = false;

    public MacNetworkDevice(string ipAddress, int port, string? name = null)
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

    public void SetIsConnected(bool isConnected)
    {
        _isConnected = isConnected;
    }
}
