/*
 * JSON model of one tax on a line, with its rate, title and tax amount.
 */
using Newtonsoft.Json;

namespace MineLia.Models.ShopifyOrders;

public class ShopifyTaxLine
{
    [JsonProperty("rate")]
    public required decimal Rate { get; set; }

    [JsonProperty("ratePercentage")]
    public decimal? RatePercentage { get; set; }

    [JsonProperty("title")]
    public required string Title { get; set; }

    [JsonProperty("priceSet")]
    public required ShopifyPriceSet PriceSet { get; set; }

    /// <summary>
    /// Uses ratePercentage when present, otherwise rate times 100, rounded to two places with
    /// midpoints away from zero. For example, a rate of 0.07125 gives 7.125, which rounds to 7.13.
    /// </summary>
    [JsonIgnore]
    public decimal RatePercent =>
        Math.Round(RatePercentage ?? Rate * 100, 2, MidpointRounding.AwayFromZero);
}
