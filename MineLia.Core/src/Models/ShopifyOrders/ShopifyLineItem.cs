/*
 * JSON model of one order line: its id, title, whole-unit quantity, and unit price before and
 * after discount, together with its tax lines and the discount allocations applied to it. Each
 * price is a ShopifyPriceSet whose shop money gives the amount and currency.
 */
using Newtonsoft.Json;

namespace MineLia.Models.ShopifyOrders;

public class ShopifyLineItem
{
    [JsonProperty("id")]
    public required string Id { get; set; }

    [JsonProperty("title")]
    public required string Title { get; set; }

    [JsonProperty("quantity")]
    public required int Quantity { get; set; }

    [JsonProperty("originalUnitPriceSet")]
    public required ShopifyPriceSet OriginalUnitPriceSet { get; set; }

    [JsonProperty("discountedUnitPriceSet")]
    public required ShopifyPriceSet DiscountedUnitPriceSet { get; set; }

    [JsonProperty("taxLines")]
    public required ShopifyTaxLine[] TaxLines { get; set; }

    [JsonProperty("discountAllocations")]
    public required DiscountAllocation[] DiscountAllocations { get; set; }
}
