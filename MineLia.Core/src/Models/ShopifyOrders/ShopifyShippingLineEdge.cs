using Newtonsoft.Json;

namespace MineLia.Models.ShopifyOrders;

/// <summary>
/// Single edge wrapping one shipping line.
/// </summary>
public class ShopifyShippingLineEdge
{
    [JsonProperty("node")]
    public required ShopifyShippingLine Node { get; set; }
}
