/*
 * Fluent builder for a FreeSale, each setter returning the builder for chaining, or filled from a
 * RegisterFreeSaleRequest, before Build.
 */
using System;
using MineLia.DTOs.App.Requests;
using MineLia.Models.Discounts;

namespace MineLia.Models.Sales.Interfaces;

public interface IFreeSaleBuilder
{
    FreeSale Build();

    IFreeSaleBuilder ProductName(string productName);

    IFreeSaleBuilder TaxCode(SaleTaxCode taxCode);

    /// <summary>
    /// The parameter is void_ with an underscore because void is a reserved C# keyword.
    /// </summary>
    IFreeSaleBuilder Void(bool void_);

    IFreeSaleBuilder Price(decimal price);

    IFreeSaleBuilder Quantity(decimal quantity);

    IFreeSaleBuilder DiscountType(DiscountType discountType);

    IFreeSaleBuilder DiscountValue(decimal discountValue);

    IFreeSaleBuilder Department(int department);

    IFreeSaleBuilder Unit(string unit);

    IFreeSaleBuilder FromDTO(RegisterFreeSaleRequest request);
}
