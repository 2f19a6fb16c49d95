/*
 * Holds the print, display and discount options of a subtotal and assembles them through a fluent
 * builder that fills a single Subtotal instance, either step by step or from a SubtotalRequest
 * through FromDTO. DiscountValue has to come after DiscountType, because the value is checked
 * against the type already set. Build refuses a discount type other than None that has no value.
 */
using MineLia.DTOs.App.Requests;
using MineLia.Models.Discounts;
using MineLia.Models.Subtotals.Interfaces;
using MineLia.System.Exceptions;

namespace MineLia.Models.Subtotals;

public class Subtotal
{
    public bool? Print { get; set; }
    public bool? Display { get; set; }

    public DiscountType? DiscountType { get; set; }
    public decimal? DiscountValue { get; set; }

    public static ISubtotalBuilder CreateBuilder() => new SubtotalBuilder();
}


public class SubtotalBuilder : ISubtotalBuilder
{
    /// <summary>
    /// Build returns this very instance, so any builder call made after Build changes the Subtotal
    /// that was already returned.
    /// </summary>
    private readonly Subtotal _subtotal;

    public SubtotalBuilder()
    {
        _subtotal = new Subtotal();
    }

    public ISubtotalBuilder Print(bool print)
    {
        _subtotal.Print = print;
        
        return this;
    }
    
    public ISubtotalBuilder Display(bool display)
    {
        _subtotal.Display = display;
        
        return this;
    }
    
    public ISubtotalBuilder DiscountType(DiscountType discountType)
    {
        _subtotal.DiscountType = discountType;
        
        return this;
    }
    
    /// <summary>
    /// With no type set there is nothing to check against, so this throws; the value is stored only
    /// after ValidateDiscountValue returns.
    /// </summary>
    public ISubtotalBuilder DiscountValue(decimal discountValue)
    {
        if (_subtotal.DiscountType == null)
        {
            throw new InvalidValueException("Discount type is not set.");
        }

        DiscountTypeExtensions.ValidateDiscountValue(_subtotal.DiscountType.Value, discountValue);
        
        _subtotal.DiscountValue = discountValue;

        return this;
    }

    public ISubtotalBuilder FromDTO(SubtotalRequest request)
    {
        Print(request.Print ?? false);
        Display(request.Display ?? false);

        if (request.DiscountType is { } discountType)
        {
            DiscountType(discountType);

            // A None discount gets no value; any other type with a missing request value gets 0,
            // which still goes through the type's validation.
            if (discountType != Discounts.DiscountType.None)
            {
                DiscountValue(request.DiscountValue ?? 0M);
            }
        }

        return this;
    }

    public Subtotal Build()
    {
        // Returns unless a type other than None is set while the value is null; a type of None
        // with no value, or no type at all, passes.
        if (_subtotal is not { DiscountType: not (null or Discounts.DiscountType.None), DiscountValue: null })
            return _subtotal;
        
        throw new InvalidValueException("Discount value must be set if there is a discount type.");
    }
}
