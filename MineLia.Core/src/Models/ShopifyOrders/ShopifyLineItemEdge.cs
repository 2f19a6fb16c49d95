/*
 * Holds one line item under the JSON node key.
 */
using Newtonsoft.Json;

namespace MineLia.Models.ShopifyOrders;

public class ShopifyLineItemEdge
{
    [JsonProperty("node")]
    public required ShopifyLineItem Node { get; set; }
}
