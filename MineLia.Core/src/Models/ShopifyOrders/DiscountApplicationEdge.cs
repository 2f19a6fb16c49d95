/*
 * Holds one discount application under the JSON node key.
 */
using Newtonsoft.Json;

namespace MineLia.Models.ShopifyOrders;

public class DiscountApplicationEdge
{
    [JsonProperty("node")]
    public required DiscountApplication Node { get; set; }
}
