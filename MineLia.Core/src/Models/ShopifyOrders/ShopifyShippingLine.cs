/*
 * JSON model of one shipping line with its title, price before and after discount, discount
 * allocations and tax lines.
 */
using Newtonsoft.Json;

namespace MineLia.Models.ShopifyOrders;

public class ShopifyShippingLine
{
    [JsonProperty("id")]
    public required string Id { get; set; }

    [JsonProperty("title")]
    public required string Title { get; set; }

    [JsonProperty("discountAllocations")]
    public required DiscountAllocation[] DiscountAllocations { get; set; }

    [JsonProperty("originalPriceSet")]
    public required ShopifyPriceSet OriginalPriceSet { get; set; }

    [JsonProperty("discountedPriceSet")]
    public required ShopifyPriceSet DiscountedPriceSet { get; set; }

    /// <summary>
    /// Defaults to an empty array, so a reply without taxLines leaves an empty list here.
    /// </summary>
    [JsonProperty("taxLines")]
    public ShopifyTaxLine[] TaxLines { get; set; } = [];
}
