/*
 * Sells a stored item chosen by PLU number, with optional quantity and discount and a void flag
 * defaulting to false.
 */
using MineLia.Models.Discounts;
using System.Text.Json.Serialization;

namespace MineLia.DTOs.App.Requests;

public class RegisterPluSaleRequest
{
    public required int PluNumber { get; set; }
    public bool Void { get; set; } = false;
    public decimal? Quantity { get; set; }
    public DiscountType? DiscountType { get; set; }
    public decimal? DiscountValue { get; set; }
}
