/*
 * Checks a discount or surcharge value against the range its DiscountType allows and rejects
 * values with more than two decimal places. It throws on failure rather than returning a result.
 */
using System;

namespace MineLia.Models.Discounts
{
    /// <summary>
    /// Extension methods to validate DiscountType values.
    /// </summary>
    public static class DiscountTypeExtensions
    {
        public static void ValidateDiscountValue(this DiscountType discountType, decimal discountValue)
        {
            if( discountType == DiscountType.None)
            {
                throw new InvalidOperationException("Can't set discount value for discount type \"None\".");
            }

            // The two percentage types accept 0.01 to 100.00; every other type except None is
            // treated as a money amount.
            if (discountType == DiscountType.SurchargeByPercentage
                || discountType == DiscountType.DiscountByPercentage) // Percentage
            {
                    if (discountValue < 0.01m || discountValue > 100.00m)
                        throw new ArgumentOutOfRangeException(nameof(discountValue), "Discount value must be between 0.01 and 100.00.");
            }
            else // Money
            {
                if (discountValue < 0.01m || discountValue > 9999999.99m) // 999 999 999 cents (7 digits + 2 decimals)
                    throw new ArgumentOutOfRangeException(nameof(discountValue), "Discount value must be between 0.01 and 9999999.99.");
            }

            // Check decimals: max 2
            int decimals = BitConverter.GetBytes(decimal.GetBits(discountValue)[3])[2];
            // Byte 2 of decimal.GetBits element 3 holds the scale. So 12.345m gives 3 and is
            // rejected, while 12.30m gives 2 and passes. Trailing zeros count: 5.100m has scale 3
            // and fails.
            if (decimals > 2)
                throw new ArgumentException("Discount value cannot have more than 2 decimal places.", nameof(discountValue));
        }
    }
}
