/*
 * Pairs a Shopify order with the customer's fiscal code, serialized as JSON under the names
 * "order" and "customerFiscalCode".
 */
using Newtonsoft.Json;

using MineLia.Models.ShopifyOrders;

namespace MineLia.ShopifyGateway;

public sealed class PrintShopifyOrderWithFiscalCodePayload
{
    [JsonProperty("order")]
    public required ShopifyOrder Order { get; set; }

    [JsonProperty("customerFiscalCode")]
    public required string CustomerFiscalCode { get; set; }
}
