/*
 * Newtonsoft.Json model of one discount share, linking the allocated amount to the discount
 * application it belongs to.
 */
using Newtonsoft.Json;

namespace MineLia.Models.ShopifyOrders;

public class DiscountAllocation
{
    [JsonProperty("allocatedAmountSet")]
    public ShopifyPriceSet? AllocatedAmountSet { get; set; }

    [JsonProperty("discountApplication")]
    public required DiscountApplication DiscountApplication { get; set; }
}
