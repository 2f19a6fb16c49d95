/*
 * Holds a sale entered with its own name, tax code, price, department and unit, on top of the
 * fields every Sale carries. CreateBuilderFromSale copies an existing sale into a new builder, so
 * each value goes through that builder's validation and text conversion again.
 */
using MineLia.Models.Sales.Interfaces;

namespace MineLia.Models.Sales;

public class FreeSale : Sale
{
    public required string ProductName { get; set; }
    public required SaleTaxCode TaxCode { get; set; }
    public required decimal Price { get; set; }
    public required int Department { get; set; }
    public required string Unit { get; set; }

    public static IFreeSaleBuilder CreateBuilder()
        => new FreeSaleBuilder();

    public static IFreeSaleBuilder CreateBuilderFromSale(FreeSale sale)
    {
        var builder = CreateBuilder()
            .ProductName(sale.ProductName)
            .TaxCode(sale.TaxCode)
            .Void(sale.Void)
            .Price(sale.Price)
            .Department(sale.Department)
            .Unit(sale.Unit);

        // Nullable fields are passed on only when set, because the builder's setters take non-null
        // values.
        if (sale.Quantity is not null)
            builder.Quantity(sale.Quantity.Value);

        if (sale.DiscountType is not null)
            builder.DiscountType(sale.DiscountType.Value);

        if (sale.DiscountValue is not null)
            builder.DiscountValue(sale.DiscountValue.Value);

        return builder;
    }
}
