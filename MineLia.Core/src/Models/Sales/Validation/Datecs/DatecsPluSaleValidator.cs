/*
 * Applies Datecs limits to PLU sale fields and throws InvalidValueException on the first
 * violation. The PLU number must be positive, and quantity must lie between 0.01 and 999999.999
 * with at most three stored decimal places. Void is accepted without checks, and discounts are
 * validated by their type only when both type and value are given and the type isn't None.
 */
using MineLia.Models.Discounts;
using MineLia.System.Exceptions;

namespace MineLia.Models.Sales.Validation.Datecs;

public class DatecsPluSaleValidator : IPluSaleValidator
{
    public void ValidatePluNumber(int pluNumber)
    {
        if (pluNumber <= 0) throw new InvalidValueException("PLU number must be greater than 0.");
    }

    public void ValidateVoid(bool @void)
    {
        return;
    }

    public void ValidateQuantity(decimal quantity)
    {
        // At the upper bound, 999999.999 passes and 1000000 fails.
        if (quantity < 0.01m || quantity > 999999.999m)
            throw new InvalidValueException("Quantity must be between 0.01 and 999999.999.");
        if (BitConverter.GetBytes(decimal.GetBits(Math.Abs(quantity))[3])[2] > 3)
            throw new InvalidValueException("Quantity cannot have more than 3 decimal places.");
    }

    public void ValidateDiscount(DiscountType? discountType, decimal? discountValue)
    {
        if (!discountType.HasValue || !discountValue.HasValue || discountType == DiscountType.None) return;
        discountType.Value.ValidateDiscountValue(discountValue.Value);
    }
}
