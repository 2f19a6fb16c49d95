/*
 * Whether a discount value is a sum, the zero default, or a percentage.
 */
namespace MineLia.Models.ShopifyOrders;

public enum DiscountValueType
{
    Sum = 0,
    Percentage = 1
}
