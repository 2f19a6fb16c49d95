using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MineLia.Services;

/// <summary>
/// Reports the ports and addresses the bridge listens on and the LAN address mobile clients should
/// use to reach it.
/// </summary>
public class NetworkService
{
    public static int SecurePort { get; private set; } = 65401;

    public static int LocalPort { get; private set; } = 65400;

    public static string GetLocalIpAddress()
    {
        try
        {
            string? foundIpAddress = null;
            // Track the best candidate by priority: higher scores are better
            var bestScore = int.MinValue;

            // Ties keep the first candidate seen, since only a strictly higher score replaces the
            // current best.
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Skip interfaces that are down, loopback, or tunnel
                if (networkInterface.OperationalStatus != OperationalStatus.Up
                    || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                {
                    continue;
                }

                // Skip known virtual/propagation interfaces (mDNS peer-to-peer, VPN tunnels)
                var lower = networkInterface.Name.ToLowerInvariant();
                if (lower.StartsWith("awdl")       // Apple Wireless Direct Link (mDNS peer)
                    || lower.StartsWith("llw")      // Apple Low Latency WLAN (mDNS peer)
                    || lower.StartsWith("utun")     // macOS VPN tunnels (iCloud Private Relay, etc.)
                    || lower.StartsWith("pdp_ip"))  // Cellular PDP tunnels
                {
                    continue;
                }

                foreach (UnicastIPAddressInformation address in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 is considered; the byte checks below assume a four-byte address.
                    if (address.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    var bytes = address.Address.GetAddressBytes();

                    // Skip link-local (169.254.x.x)
                    if (bytes[0] == 169 && bytes[1] == 254)
                        continue;

                    // Score this candidate: prefer private LAN addresses on real interfaces
                    var score = 0;

                    // Private LAN ranges get a high base score
                    if ((bytes[0] == 192 && bytes[1] == 168) // 192.168.x.x
                        || (bytes[0] == 10)                   // 10.x.x.x
                        || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)) // 172.16-31.x.x
                    {
                        // A private address always outranks a public one: the interface bonuses
                        // add at most 25, so a public Wi-Fi en0 address scores 25 against at least
                        // 100.
                        score += 100;
                    }

                    // WLAN > Ethernet > other: prefer WiFi when multiple LAN IPs exist
                    // (e.g. Ethernet with no gateway and WiFi with a working DHCP lease)
                    if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    {
                        score += 20;
                    }
                    else if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    {
                        score += 10;
                    }

                    // en0 is the canonical macOS primary interface (WiFi or Ethernet)
                    if (lower == "en0")
                    {
                        // Example: a 192.168.x.x address on Wi-Fi named en0 scores 100 + 20 + 5 =
                        // 125, beating a 10.x.x.x Ethernet address at 110.
                        score += 5;
                    }

                    if (score > bestScore)
                    {
                        bestScore = score;
                        foundIpAddress = address.Address.ToString();
                    }
                }
            }

            if (foundIpAddress is not null)
            {
                return foundIpAddress;
            }
        }
        catch (Exception)
        {
        }

        return "127.0.0.1";
    }

    public static string GetSecureAddress()
    {
        // Fixed HTTPS host name; only the port varies.
        return "https://localhost.receipt-bridge.example:" + SecurePort;
    }

    public static string GetLocalAddress()
    {
        var ipAddress = GetLocalIpAddress();
        // When using binding "*" or "+", we need to specify the actual IP address for mobile clients
        return $"http://{ipAddress}:" + LocalPort;
    }

    /// <summary>
    /// The "+" wildcard cannot be dialled by a client, which is why GetLocalAddress resolves a
    /// concrete IP instead.
    /// </summary>
    public static string GetLocalBindAddress()
    {
        // Bind to all interfaces (*) instead of specific IP to allow connections to any IP address
        return $"http://+:" + LocalPort;
    }
}
