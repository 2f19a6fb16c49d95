/*
 * Top-level JSON reply in which the data object and the error list are both nullable, so either
 * may be missing.
 */
using Newtonsoft.Json;

namespace MineLia.Models.ShopifyOrders;

public class ShopifyOrderGatewayResponse
{
    [JsonProperty("data")]
    public ShopifyGraphQLResponse? Data { get; set; }

    [JsonProperty("errors")]
    public ShopifyGraphQLError[]? Errors { get; set; }
}

public class ShopifyGraphQLError
{
    [JsonProperty("message")]
    public string? Message { get; set; }
}
