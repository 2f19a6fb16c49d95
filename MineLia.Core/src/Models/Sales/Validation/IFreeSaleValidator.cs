/*
 * Per-field checks for a free sale, one method per builder value, each returning void. Discount
 * type and value are checked together, and both may be null.
 */
using MineLia.Models.Discounts;

namespace MineLia.Models.Sales.Validation;

public interface IFreeSaleValidator
{
    void ValidateProductName(string productName);
    void ValidateTaxCode(SaleTaxCode taxCode);
    void ValidateVoid(bool @void);
    void ValidatePrice(decimal price);
    void ValidateQuantity(decimal quantity);
    void ValidateDiscount(DiscountType? discountType, decimal? discountValue);
    void ValidateDepartment(int department);
    void ValidateUnit(string unit);
}
