/*
 * Subtotal options for a receipt: optional print and display flags, plus an optional discount type
 * and value.
 */
using System.Text.Json.Serialization;
using MineLia.Models.Discounts;

namespace MineLia.DTOs.App.Requests;

public class SubtotalRequest
{
    public bool? Print { get; set; }
    public bool? Display { get; set; }
    public DiscountType? DiscountType { get; set; }
    public decimal? DiscountValue { get; set; }
}
