/*
 * Wraps the edges array in which the JSON nests an order's discount applications.
 */
using Newtonsoft.Json;

namespace MineLia.Models.ShopifyOrders;

public class DiscountApplicationConnection
{
    [JsonProperty("edges")]
    public required DiscountApplicationEdge[] Edges { get; set; }
}
