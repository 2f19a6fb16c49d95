/*
 * Wraps the edges array in which the JSON nests an order's line items.
 */
using Newtonsoft.Json;

namespace MineLia.Models.ShopifyOrders;

public class ShopifyLineItemConnection
{
    [JsonProperty("edges")]
    public required ShopifyLineItemEdge[] Edges { get; set; }
}
