/*
 * Returns a new free-sale or PLU-sale validator on each call, chosen by the cash register type
 * that CashRegisterTypeResolver reports. Each of the three known types maps to its own validator
 * class. Both builders call these methods from their constructors, so a register type with no case
 * here makes creating either builder throw InvalidOperationException.
 */
using MineLia.Models.Sales.Validation.Datecs;
using MineLia.Models.Sales.Validation.Daisy;
using MineLia.Models.Sales.Validation.Tremol;
using MineLia.System.Constants.Enums;
using MineLia.System.Helpers;

namespace MineLia.Models.Sales.Validation;

public static class SaleValidatorFactory
{
    public static IFreeSaleValidator GetFreeSaleValidator()
    {
        return CashRegisterTypeResolver.Resolve() switch
        {
            CashRegisterType.Datecs => new DatecsFreeSaleValidator(),
            CashRegisterType.Daisy => new DaisyFreeSaleValidator(),
            CashRegisterType.Tremol => new TremolFreeSaleValidator(),
            _ => throw new InvalidOperationException("Unknown cash register type for FreeSale validator.")
        };
    }

    public static IPluSaleValidator GetPluSaleValidator()
    {
        return CashRegisterTypeResolver.Resolve() switch
        {
            CashRegisterType.Datecs => new DatecsPluSaleValidator(),
            CashRegisterType.Daisy => new DaisyPluSaleValidator(),
            CashRegisterType.Tremol => new TremolPluSaleValidator(),
            _ => throw new InvalidOperationException("Unknown cash register type for PluSale validator.")
        };
    }
}
