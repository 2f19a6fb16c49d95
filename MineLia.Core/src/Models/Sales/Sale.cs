/*
 * Fields shared by FreeSale and PluSale; a null quantity or discount field means it was never set.
 */
using MineLia.Models.Discounts;

namespace MineLia.Models.Sales;

public abstract class Sale
{
    public bool Void { get; set; }
    public decimal? Quantity { get; set; }
    public DiscountType? DiscountType { get; set; }
    public decimal? DiscountValue { get; set; }
}
