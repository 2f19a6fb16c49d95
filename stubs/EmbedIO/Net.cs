// Stand-in for the EmbedIO web-server library (not served here), built on ASP.NET Core's Kestrel; only the members MineLia calls.
namespace EmbedIO.Net;

public static class EndPointManager
{
    /// <summary>When false, wildcard and host-name prefixes bind IPv4 addresses only.</summary>
    public static bool UseIpv6 { get; set; } = true;
}
