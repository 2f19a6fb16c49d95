/*
 * Wraps the shopMoney amount and currency that every price in these models uses.
 */
using Newtonsoft.Json;

namespace MineLia.Models.ShopifyOrders;

public class ShopifyPriceSet
{
    [JsonProperty("shopMoney")]
    public required ShopifyMoney ShopMoney { get; set; }
}
