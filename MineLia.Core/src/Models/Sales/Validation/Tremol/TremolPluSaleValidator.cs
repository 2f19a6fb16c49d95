/*
 * Checks PLU-sale fields for Tremol registers. The PLU number must be positive. Quantity must lie
 * between 0.01 and 999999.999 with at most three stored decimal places. A discount is checked only
 * when both a type other than None and a value are given, and void is always accepted.
 */
using MineLia.Models.Discounts;
using MineLia.System.Exceptions;

namespace MineLia.Models.Sales.Validation.Tremol;

public class TremolPluSaleValidator : IPluSaleValidator
{
    public void ValidatePluNumber(int pluNumber)
    {
        if (pluNumber <= 0)
            throw new InvalidValueException("PLU number must be greater than 0.");
    }

    public void ValidateVoid(bool @void) { }

    public void ValidateQuantity(decimal quantity)
    {
        if (quantity < 0.01m || quantity > 999999.999m)
            throw new InvalidValueException("Quantity must be between 0.01 and 999999.999.");

        // This is the same scale check the free-sale validators use, written inline with a fixed
        // limit of 3.
        decimal absValue = Math.Abs(quantity);
        int[] bits = decimal.GetBits(absValue);
        byte[] scaleBytes = BitConverter.GetBytes(bits[3]);
        if (scaleBytes[2] > 3)
            throw new InvalidValueException("Quantity cannot have more than 3 decimal places.");
    }

    public void ValidateDiscount(DiscountType? discountType, decimal? discountValue)
    {
        if (discountType is null || discountValue is null || discountType is DiscountType.None)
            return;

        discountType.Value.ValidateDiscountValue(discountValue.Value);
    }
}
