/*
 * A discount amount or percentage read from JSON.
 */
using Newtonsoft.Json;

namespace MineLia.Models.ShopifyOrders;

public class DiscountValue
{
    [JsonProperty("amount")]
    public decimal? Amount { get; set; }

    [JsonProperty("percentage")]
    public decimal? Percentage { get; set; }

    /// <summary>
    /// Any amount, even zero, makes this Sum. With no amount it is Percentage, even if the
    /// percentage is null too.
    /// </summary>
    [JsonIgnore]
    public DiscountValueType DiscountType => Amount.HasValue
        ? DiscountValueType.Sum
        : DiscountValueType.Percentage;
}
