/*
 * JSON model of one payment transaction: the gateway name, its kind as a raw string, and its
 * amount as a price set.
 */
using Newtonsoft.Json;

namespace MineLia.Models.ShopifyOrders;

public class ShopifyTransaction
{
    [JsonProperty("gateway")]
    public required string Gateway { get; set; }

    [JsonProperty("amountSet")]
    public required ShopifyPriceSet AmountSet { get; set; }

    [JsonProperty("kind")]
    public required string Kind { get; set; }
}
