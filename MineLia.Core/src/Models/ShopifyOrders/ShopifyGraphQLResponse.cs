/*
 * The data object of a GraphQL reply, holding the queried order.
 */
using Newtonsoft.Json;

namespace MineLia.Models.ShopifyOrders;

public class ShopifyGraphQLResponse
{
    [JsonProperty("order")]
    public required ShopifyOrder Order { get; set; }
}
