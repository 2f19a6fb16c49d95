/*
 * Checks free-sale fields against the limits used for Tremol registers and throws
 * InvalidValueException when a value is out of range or has too many decimal places. The rules
 * match the Datecs validator except that price may reach 99999999.99 and quantity 99999999.999.
 * Name and unit lengths are measured after diacritic conversion, and tax code and void pass
 * unchecked.
 */
using MineLia.Models.Discounts;
using MineLia.System.Exceptions;
using MineLia.System.Helpers;

namespace MineLia.Models.Sales.Validation.Tremol;

public class TremolFreeSaleValidator : IFreeSaleValidator
{
    private const int ProductNameMaxLength = 72;

    public void ValidateProductName(string productName)
    {
        string normalized = DeviceTextFormatter.ConvertDiacriticsToLatin(productName);
        if (normalized.Length > ProductNameMaxLength)
            throw new InvalidValueException($"Product name cannot be longer than {ProductNameMaxLength} characters.");
    }

    public void ValidateTaxCode(SaleTaxCode taxCode)
    {
    }

    public void ValidateVoid(bool @void) { }

    public void ValidatePrice(decimal price)
    {
        if (price < 0)
            throw new InvalidValueException("Price must be non-negative.");

        if (price > 99999999.99m)
            throw new InvalidValueException("Price must be between 0 and 99999999.99.");

        ValidateDecimalPlaces(price, 2, "Price");
    }

    public void ValidateQuantity(decimal quantity)
    {
        // The lower bound of 0.01 rejects zero and negative quantities, and the upper bound allows
        // eight integer digits.
        if (quantity < 0.01m || quantity > 99999999.999m)
            throw new InvalidValueException("Quantity must be between 0.01 and 99999999.999.");

        ValidateDecimalPlaces(quantity, 3, "Quantity");
    }

    public void ValidateDiscount(DiscountType? discountType, decimal? discountValue)
    {
        // The check is skipped when the type or value is absent, or when the type is None.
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
    /// The scale byte counts stored fractional digits, trailing zeros included. For example, 2.50m
    /// has scale 2 and passes for price, while 2.500m has scale 3 and fails.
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
