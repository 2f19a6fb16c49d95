/*
 * Defines the JSON shape of the result returned after a fiscal receipt is printed, using
 * Newtonsoft.Json property names. ResolvedPluItem describes each PLU line in that result. Only
 * Message is required, while the receipt number, totals, payment flag, string-keyed VAT breakdown,
 * PLU items and debug fields are nullable.
 */
using Newtonsoft.Json;

namespace MineLia.Models.Receipts;

public class PrintFiscalReceiptResult
{
    [JsonProperty("message")]
    public required string Message { get; set; }
    [JsonProperty("receiptNumber")]
    public string? ReceiptNumber { get; set; }
    [JsonProperty("subtotal")]
    public decimal? Subtotal { get; set; }
    [JsonProperty("total")]
    public decimal? Total { get; set; }
    [JsonProperty("paymentFinalized")]
    public bool? PaymentFinalized { get; set; }
    [JsonProperty("vatBreakdown")]
    public IReadOnlyDictionary<string, decimal>? VatBreakdown { get; set; }
    [JsonProperty("pluItems")]
    public IReadOnlyList<ResolvedPluItem>? PluItems { get; set; }
    /// <summary>
    /// PrintedAt is a non-nullable DateTime, unlike the optional fields around it, so it holds
    /// default(DateTime) rather than null when never assigned.
    /// </summary>
    [JsonProperty("printedAt")]
    public DateTime PrintedAt { get; set; }
    [JsonProperty("debugCloseFields")]
    public string[]? DebugCloseFields { get; set; }
}

public class ResolvedPluItem
{
    [JsonProperty("pluNumber")]
    public int PluNumber { get; set; }
    [JsonProperty("productName")]
    public string ProductName { get; set; } = null!;
    [JsonProperty("price")]
    public decimal Price { get; set; }
    [JsonProperty("taxCode")]
    public int TaxCode { get; set; }
    [JsonProperty("quantity")]
    public decimal Quantity { get; set; }
    [JsonProperty("unit")]
    public string Unit { get; set; } = null!;
}
