namespace MineLia.Models.Discounts;

public enum DiscountType
{
    /// <summary>
    /// None is 0, so a default value applies no discount.
    /// </summary>
    None = 0,

    // % surcharge
    SurchargeByPercentage = 1,

    // % discount
    DiscountByPercentage = 2,

    // fixed added amount
    SurchargeBySum = 3,

    // fixed discounted amount
    DiscountBySum = 4
}
