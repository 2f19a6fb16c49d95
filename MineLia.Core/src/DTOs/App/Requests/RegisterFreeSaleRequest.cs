/*
 * Describes one ad-hoc sale line. Name, tax code, price, department and unit are required;
 * quantity and discount are optional.
 */
using MineLia.Models.Discounts;
using MineLia.Models.Sales;
using System.Text.Json.Serialization;

namespace MineLia.DTOs.App.Requests;

public class RegisterFreeSaleRequest
{
    public required string ProductName { get; set; }
    public required SaleTaxCode TaxCode { get; set; }
    /// <summary>
    /// Stays false when incoming JSON omits the field, because the initializer runs before
    /// deserialization sets any properties.
    /// </summary>
    public bool Void { get; set; } = false;
    public required decimal Price { get; set; }
    public decimal? Quantity { get; set; }
    public DiscountType? DiscountType { get; set; }
    public decimal? DiscountValue { get; set; }
    public required int Department { get; set; }
    public required string Unit { get; set; }
}
