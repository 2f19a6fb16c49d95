namespace MineLia.System.Configuration;

/// <summary>
/// The MineLia Shopify API gateway. Bound from the "Shopify" configuration section.
/// </summary>
public sealed class ShopifyOptions
{
    public const string SectionName = "Shopify";

    /// <summary>API origin with no trailing slash.</summary>
    public string GatewayUrl { get; set; } = "";

    /// <summary>
    /// Relies on GatewayUrl having no trailing slash, which Required ensures.
    /// </summary>
    public string HubUrl => $"{GatewayUrl}/hubs/device-link";
}
