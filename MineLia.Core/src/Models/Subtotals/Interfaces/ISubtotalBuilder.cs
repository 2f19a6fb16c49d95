/*
 * Fluent builder for a Subtotal: print and display flags plus a discount, set individually or from
 * a SubtotalRequest, then Build.
 */
using MineLia.DTOs.App.Requests;

namespace MineLia.Models.Subtotals.Interfaces;

public interface ISubtotalBuilder
{
    Subtotal Build();

    ISubtotalBuilder Print(bool print);

    ISubtotalBuilder Display(bool display);

    ISubtotalBuilder DiscountType(Discounts.DiscountType discountType);

    ISubtotalBuilder DiscountValue(decimal discountValue);

    ISubtotalBuilder FromDTO(SubtotalRequest request);
}
