/*
 * Builds a PluSale through chained setters. Each setter validates its value with the validator
 * chosen for the current cash register type and writes it onto one PluSale. FromDTO applies a
 * request's fields in order. Build rejects a sale whose PLU number is still at the 0 placeholder,
 * or whose discount type has no value.
 */
using MineLia.DTOs.App.Requests;
using MineLia.Models.Discounts;
using MineLia.Models.Sales.Interfaces;
using MineLia.Models.Sales.Validation;
using MineLia.System.Exceptions;

namespace MineLia.Models.Sales;

public class PluSaleBuilder : IPluSaleBuilder
{
    private readonly PluSale _sale;
    private readonly IPluSaleValidator _validator;

    public PluSaleBuilder()
    {
        _validator = SaleValidatorFactory.GetPluSaleValidator();
        // PLU number 0 is the unset marker that Build rejects. Quantity starts at 1, so a sale
        // with no explicit quantity counts as one unit.
        _sale = new PluSale
        {
            PluNumber = 0,
            Void = false,
            Quantity = 1
        };
    }

    public IPluSaleBuilder PluNumber(int pluNumber)
    {
        _validator.ValidatePluNumber(pluNumber);
        _sale.PluNumber = pluNumber;

        return this;
    }

    public IPluSaleBuilder Void(bool void_)
    {
        _validator.ValidateVoid(void_);
        _sale.Void = void_;

        return this;
    }

    public IPluSaleBuilder Quantity(decimal quantity)
    {
        _validator.ValidateQuantity(quantity);
        _sale.Quantity = quantity;

        return this;
    }

    public IPluSaleBuilder DiscountType(DiscountType discountType)
    {
        _sale.DiscountType = discountType;

        return this;
    }

    public IPluSaleBuilder DiscountValue(decimal discountValue)
    {
        // This checks against the type stored now, so DiscountType must be called first.
        _validator.ValidateDiscount(_sale.DiscountType, discountValue);
        _sale.DiscountValue = discountValue;

        return this;
    }

    public IPluSaleBuilder FromDTO(RegisterPluSaleRequest request)
    {
        PluNumber(request.PluNumber)
            .Void(request.Void)
            .Quantity(request.Quantity ?? 1);

        if (request.DiscountType is not null)
        {
            DiscountType(request.DiscountType.Value);

            // Only a type other than None gets a value, and that value is 0 when the request omits
            // it.
            if (request.DiscountType is not Discounts.DiscountType.None)
                DiscountValue(request.DiscountValue ?? 0);
        }
        return this;
    }

    public PluSale Build()
    {
        if (_sale.DiscountType.HasValue
            && _sale.DiscountType is not Discounts.DiscountType.None
            && _sale.DiscountValue is null)
        {
            throw new InvalidValueException("Discount value must be set if there is a discount type.");
        }

        if (_sale.PluNumber <= 0)
            throw new InvalidValueException("PLU number must be greater than 0.");

        return _sale;
    }
}
