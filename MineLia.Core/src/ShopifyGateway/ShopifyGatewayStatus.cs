namespace MineLia.ShopifyGateway;

/// <summary>
/// Connection state of the Shopify gateway client. Distinguishes a credential
/// problem (<see cref="NotConfigured"/> — no relay credentials stored yet) from a
/// reachability problem (<see cref="Offline"/> — credentials exist but the connection
/// is not established).
/// </summary>
public enum ShopifyGatewayStatus
{
    /// <summary>No relay credentials are stored. The client is inert and has not attempted a connection.</summary>
    NotConfigured,

    /// <summary>Credentials are stored but the connection is not currently established.</summary>
    Offline,

    /// <summary>The connection is established.</summary>
    Online
}
