/*
 * Checks free-sale fields against the limits used for Datecs registers and throws
 * InvalidValueException on the first value out of range. Name and unit lengths are measured after
 * diacritics are converted to Latin, which is the form the builder stores. Tax code and void are
 * accepted without checks.
 */
using MineLia.Models.Discounts;
using MineLia.System.Exceptions;
using MineLia.System.Helpers;

namespace MineLia.Models.Sales.Validation.Datecs;

public class DatecsFreeSaleValidator : IFreeSaleValidator
{
    public void ValidateProductName(string productName)
    {
        string normalized = DeviceTextFormatter.ConvertDiacriticsToLatin(productName);
        if (normalized.Length > 72)
            throw new InvalidValueException("Product name cannot be longer than 72 characters.");
    }

    public void ValidateTaxCode(SaleTaxCode taxCode) { }
    public void ValidateVoid(bool @void) { }

    public void ValidatePrice(decimal price)
    {
        if (price < 0)
            throw new InvalidValueException("Price must be non-negative.");

        if (price > 9999999.99m)
            throw new InvalidValueException("Price must be between 0 and 9999999.99.");

        ValidateDecimalPlaces(price, 2, "Price");
    }

    public void ValidateQuantity(decimal quantity)
    {
        if (quantity < 0.01m || quantity > 999999.999m)
            throw new InvalidValueException("Quantity must be between 0.01 and 999999.999.");

        ValidateDecimalPlaces(quantity, 3, "Quantity");
    }

    public void ValidateDiscount(DiscountType? discountType, decimal? discountValue)
    {
        // There is nothing to check without both a type and a value, or when the type is None.
        // Otherwise the type's ValidateDiscountValue extension decides.
        if (discountType is null || discountValue is null || discountType is DiscountType.None)
            return;

        discountType.Value.ValidateDiscountValue(discountValue.Value);
    }

    public void ValidateDepartment(int department)
    {
        if (department < 0 || department > 99)
            throw new InvalidValueException("Department must be between 0 and 99.");
    }

    public void ValidateUnit(string unit)
    {
        string normalized = DeviceTextFormatter.ConvertDiacriticsToLatin(unit);
        if (normalized.Length > 6)
            throw new InvalidValueException("Unit cannot be longer than 6 characters.");
    }

    /// <summary>
    /// scaleBytes[2] is the decimal's scale, meaning the number of stored fractional digits,
    /// trailing zeros included. For example, 1.5m has scale 1 and passes a two-place limit, while
    /// 1.500m has scale 3 and fails it.
    /// </summary>
    private static void ValidateDecimalPlaces(decimal value, int maxPlaces, string fieldName)
    {
        decimal absValue = Math.Abs(value);
        int[] bits = decimal.GetBits(absValue);
        byte[] scaleBytes = BitConverter.GetBytes(bits[3]);
        if (scaleBytes[2] > maxPlaces)
            throw new InvalidValueException($"{fieldName} cannot have more than {maxPlaces} decimal places.");
    }
}
