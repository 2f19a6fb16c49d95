/*
 * Checks PLU sale fields against Daisy limits and throws InvalidValueException on the first
 * violation. The PLU number must be positive, and quantity must lie between 0.01 and 99999999.999
 * with at most three stored decimal places. Discounts are validated by their type unless absent or
 * None.
 */
using MineLia.Models.Discounts;
using MineLia.System.Exceptions;

namespace MineLia.Models.Sales.Validation.Daisy;

public class DaisyPluSaleValidator : IPluSaleValidator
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
        if (quantity < 0.01m || quantity > 99999999.999m)
            throw new InvalidValueException("Quantity must be between 0.01 and 99999999.999.");
        // This reads the decimal's stored scale, so 1.0000m fails even though its value has no
        // fraction.
        if (BitConverter.GetBytes(decimal.GetBits(Math.Abs(quantity))[3])[2] > 3)
            throw new InvalidValueException("Quantity cannot have more than 3 decimal places.");
    }

    public void ValidateDiscount(DiscountType? discountType, decimal? discountValue)
    {
        if (!discountType.HasValue || !discountValue.HasValue || discountType == DiscountType.None) return;
        discountType.Value.ValidateDiscountValue(discountValue.Value);
    }
}
