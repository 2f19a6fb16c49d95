/*
 * Holds a sale identified by PLU number, with void, quantity and discount fields inherited from
 * Sale. CreateBuilderFromSale replays an existing sale through a new builder, using a quantity of
 * 1 when none is set and copying discount fields only when present.
 */
using MineLia.Models.Sales.Interfaces;

namespace MineLia.Models.Sales;

public class PluSale : Sale
{
    public required int PluNumber { get; set; }

    public static IPluSaleBuilder CreateBuilder()
        => new PluSaleBuilder();

    public static IPluSaleBuilder CreateBuilderFromSale(PluSale sale)
    {
        var builder = CreateBuilder()
            .PluNumber(sale.PluNumber)
            .Void(sale.Void)
            .Quantity(sale.Quantity ?? 1);

        if (sale.DiscountType is not null)
            builder.DiscountType(sale.DiscountType.Value);

        if (sale.DiscountValue is not null)
            builder.DiscountValue(sale.DiscountValue.Value);

        return builder;
    }
}
