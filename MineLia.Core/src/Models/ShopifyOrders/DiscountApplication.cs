/*
 * JSON model of one discount applied to an order, with its index, its allocation and target
 * settings as raw strings, and its amount or percentage in Value.
 */
using Newtonsoft.Json;

namespace MineLia.Models.ShopifyOrders;

public class DiscountApplication
{
    [JsonProperty("index")]
    public required int Index { get; set; }

    [JsonProperty("allocationMethod")]
    public required string AllocationMethod { get; set; }

    [JsonProperty("targetSelection")]
    public required string TargetSelection { get; set; }

    [JsonProperty("targetType")]
    public required string TargetType { get; set; }

    [JsonProperty("value")]
    public required DiscountValue Value { get; set; }
}
