/*
 * Newtonsoft.Json model of an order with its totals, note, line items, transactions, discount
 * applications and shipping lines. Line items, discount applications and shipping lines are
 * reached through Edges arrays, where each edge's Node holds the item. Transactions arrive as a
 * plain array. Note is the only member not marked required.
 */
using Newtonsoft.Json;

namespace MineLia.Models.ShopifyOrders;

public class ShopifyOrder
{
    [JsonProperty("id")]
    public required string Id { get; set; }

    [JsonProperty("legacyResourceId")]
    public required string LegacyResourceId { get; set; }

    [JsonProperty("name")]
    public required string Name { get; set; }

    [JsonProperty("totalPriceSet")]
    public required ShopifyPriceSet TotalPriceSet { get; set; }

    [JsonProperty("totalDiscountsSet")]
    public required ShopifyPriceSet TotalDiscountsSet { get; set; }

    [JsonProperty("note")]
    public string? Note { get; set; }

    [JsonProperty("lineItems")]
    public required ShopifyLineItemConnection LineItems { get; set; }

    [JsonProperty("transactions")]
    public required ShopifyTransaction[] Transactions { get; set; }

    [JsonProperty("discountApplications")]
    public required DiscountApplicationConnection DiscountApplications { get; set; }

    [JsonProperty("shippingLines")]
    public required ShopifyShippingLineConnection ShippingLines { get; set; }
}
