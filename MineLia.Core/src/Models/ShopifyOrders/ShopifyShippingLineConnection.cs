using Newtonsoft.Json;

namespace MineLia.Models.ShopifyOrders;

/// <summary>
/// Edges array of the paged shipping line list.
/// </summary>
public class ShopifyShippingLineConnection
{
    [JsonProperty("edges")]
    public required ShopifyShippingLineEdge[] Edges { get; set; }
}
