/*
 * Builds a FreeSale in steps. The constructor picks a validator for the current cash register
 * type. Each setter runs that validator's check, writes the value onto one FreeSale and returns
 * the builder so calls can be chained. FromDTO fills every field from a request. Build checks that
 * no required field is still at its constructor placeholder, then returns that same object, so a
 * setter called after Build changes the sale already returned.
 */
using MineLia.DTOs.App.Requests;
using MineLia.Models.Discounts;
using MineLia.Models.Sales.Interfaces;
using MineLia.Models.Sales.Validation;
using MineLia.System.Exceptions;
using MineLia.System.Helpers;

namespace MineLia.Models.Sales;

public class FreeSaleBuilder : IFreeSaleBuilder
{
    private readonly FreeSale _sale;
    private readonly IFreeSaleValidator _validator;

    public FreeSaleBuilder()
    {
        _validator = SaleValidatorFactory.GetFreeSaleValidator();
        // The placeholders satisfy the required members. Build treats -1 for price or department,
        // and a blank name or unit, as unset. TaxCode has no such check, so VatA stays if TaxCode
        // is never called.
        _sale = new FreeSale
        {
            ProductName = "",
            TaxCode = SaleTaxCode.VatA,
            Void = false,
            Price = -1,
            Department = -1,
            Unit = ""
        };
    }

    public IFreeSaleBuilder ProductName(string productName)
    {
        _validator.ValidateProductName(productName);
        // The stored name is the Latin-converted form, not the text as passed in.
        _sale.ProductName = DeviceTextFormatter.ConvertDiacriticsToLatin(productName);

        return this;
    }
    public IFreeSaleBuilder TaxCode(SaleTaxCode taxCode)
    {
        _validator.ValidateTaxCode(taxCode);
        _sale.TaxCode = taxCode;

        return this;
    }

    public IFreeSaleBuilder Void(bool void_)
    {
        _validator.ValidateVoid(void_);
        _sale.Void = void_;

        return this;
    }

    public IFreeSaleBuilder Price(decimal price)
    {
        _validator.ValidatePrice(price);
        _sale.Price = price;

        return this;
    }

    public IFreeSaleBuilder Quantity(decimal quantity)
    {
        _validator.ValidateQuantity(quantity);
        _sale.Quantity = quantity;

        return this;
    }

    /// <summary>
    /// No check here. DiscountValue validates against whatever type is stored at that moment, so
    /// the type must be set first for the value to be checked against it.
    /// </summary>
    public IFreeSaleBuilder DiscountType(DiscountType discountType)
    {
        _sale.DiscountType = discountType;

        return this;
    }

    public IFreeSaleBuilder DiscountValue(decimal discountValue)
    {
        _validator.ValidateDiscount(_sale.DiscountType, discountValue);

        _sale.DiscountValue = discountValue;

        return this;
    }

    public IFreeSaleBuilder Department(int department)
    {
        _validator.ValidateDepartment(department);

        _sale.Department = department;

        return this;
    }

    public IFreeSaleBuilder Unit(string unit)
    {
        _validator.ValidateUnit(unit);
        _sale.Unit = DeviceTextFormatter.ConvertDiacriticsToLatin(unit);

        return this;
    }

    public IFreeSaleBuilder FromDTO(RegisterFreeSaleRequest request)
    {
        // Quantity falls back to 1 when the request omits it.
        ProductName(request.ProductName)
            .TaxCode(request.TaxCode)
            .Void(request.Void)
            .Price(request.Price)
            .Quantity(request.Quantity ?? 1);

        if (request.DiscountType is not null)
        {
            DiscountType(request.DiscountType.Value);

            // A value is stored only for a type other than None. A missing value becomes 0, which
            // still goes through the discount check.
            if (request.DiscountType != Discounts.DiscountType.None)
                DiscountValue(request.DiscountValue ?? 0);
        }
        Department(request.Department)
        .Unit(request.Unit);

        return this;
    }

    public FreeSale Build()
    {
        // This catches a builder whose discount type was set but whose DiscountValue was never
        // called.
        if (_sale.DiscountType.HasValue
            && _sale.DiscountType is not Discounts.DiscountType.None
            && _sale.DiscountValue is null)
        {
            throw new InvalidValueException("Discount value must be set if there is a discount type.");
        }

        if (string.IsNullOrWhiteSpace(_sale.ProductName))
            throw new InvalidValueException("Product name is empty or invalid.");

        // Only the -1 placeholder counts as unset, so a price of 0 passes.
        if (_sale.Price == -1)
            throw new InvalidValueException("Price is not set.");

        if (_sale.Department == -1)
            throw new InvalidValueException("Department is not set.");

        if (string.IsNullOrWhiteSpace(_sale.Unit))
            throw new InvalidValueException("Unit is empty or invalid.");

        return _sale;
    }
}
