/*
 * Checks free-sale fields against Daisy limits and throws InvalidValueException with a
 * field-specific message on the first violation. Product name and unit lengths are measured after
 * diacritics are converted to Latin. Price and quantity are checked for both range and stored
 * decimal places, and discounts are delegated to the discount type's own validation. Tax code and
 * void are accepted without checks.
 */
using MineLia.Models.Discounts;
using MineLia.System.Exceptions;
using MineLia.System.Helpers;

namespace MineLia.Models.Sales.Validation.Daisy;

public class DaisyFreeSaleValidator : IFreeSaleValidator
{
    private const int DefaultProductNameMaxLength = 72;

    public void ValidateProductName(string productName)
    {
        if (DeviceTextFormatter.ConvertDiacriticsToLatin(productName).Length > DefaultProductNameMaxLength)
            throw new InvalidValueException($"Product name cannot be longer than {DefaultProductNameMaxLength} characters.");
    }

    public void ValidateTaxCode(SaleTaxCode taxCode)
    {
        return;
    }

    public void ValidateVoid(bool @void)
    {
        return;
    }

    public void ValidatePrice(decimal price)
    {
        // Zero is a valid price, whereas quantity's lower bound is 0.01.
        if (price < 0) throw new InvalidValueException("Price must be non-negative.");
        if (price > 99999999.99m) throw new InvalidValueException("Price must be between 0 and 99999999.99.");
        ValidateDecimalPlaces(price, 2, "Price");
    }

    public void ValidateQuantity(decimal quantity)
    {
        if (quantity < 0.01m || quantity > 99999999.999m)
            throw new InvalidValueException("Quantity must be between 0.01 and 99999999.999.");
        ValidateDecimalPlaces(quantity, 3, "Quantity");
    }

    public void ValidateDiscount(DiscountType? discountType, decimal? discountValue)
    {
        // A missing discount type or value, or DiscountType.None, skips discount validation
        // entirely.
        if (!discountType.HasValue || !discountValue.HasValue || discountType == DiscountType.None) return;
        discountType.Value.ValidateDiscountValue(discountValue.Value);
    }

    public void ValidateDepartment(int department)
    {
        // Department 0 is accepted, which gives 100 valid values.
        if (department < 0 || department > 99) throw new InvalidValueException("Department must be between 0 and 99.");
    }

    public void ValidateUnit(string unit)
    {
        if (DeviceTextFormatter.ConvertDiacriticsToLatin(unit).Length > 6)
            throw new InvalidValueException("Unit cannot be longer than 6 characters.");
    }

    private static void ValidateDecimalPlaces(decimal value, int maxPlaces, string fieldName)
    {
        // Byte 2 of the flags word is the decimal's scale and includes trailing zeros. 1.2345m has
        // scale 4 and fails a limit of 3, while 2.500m has scale 3 and passes.
        if (BitConverter.GetBytes(decimal.GetBits(Math.Abs(value))[3])[2] > maxPlaces)
            throw new InvalidValueException($"{fieldName} cannot have more than {maxPlaces} decimal places.");
    }
}
