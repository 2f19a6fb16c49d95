/*
 * Checks for a PLU sale's number, void flag, quantity and discount, the discount taken as a
 * nullable pair.
 */
using MineLia.Models.Discounts;

namespace MineLia.Models.Sales.Validation;

public interface IPluSaleValidator
{
    void ValidatePluNumber(int pluNumber);
    void ValidateVoid(bool @void);
    void ValidateQuantity(decimal quantity);
    void ValidateDiscount(DiscountType? discountType, decimal? discountValue);
}
