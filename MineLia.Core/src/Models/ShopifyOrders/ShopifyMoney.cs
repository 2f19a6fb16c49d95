/*
 * A money amount with its currency code, as read from JSON.
 */
using Newtonsoft.Json;

namespace MineLia.Models.ShopifyOrders;

public class ShopifyMoney
{
    [JsonProperty("amount")]
    public required decimal Amount { get; set; }

    [JsonProperty("currencyCode")]
    public required string CurrencyCode { get; set; }
}
