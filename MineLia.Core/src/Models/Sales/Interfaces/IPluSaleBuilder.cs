/*
 * Fluent builder for a PluSale, identified by PLU number rather than name and price, with
 * quantity, void flag and discount; FromDTO fills it from a RegisterPluSaleRequest.
 */
using System;
using MineLia.DTOs.App.Requests;
using MineLia.Models.Discounts;

namespace MineLia.Models.Sales.Interfaces;

public interface IPluSaleBuilder
{
    PluSale Build();

    IPluSaleBuilder PluNumber(int pluNumber);

    IPluSaleBuilder Void(bool void_);

    IPluSaleBuilder Quantity(decimal quantity);

    IPluSaleBuilder DiscountType(DiscountType discountType);

    IPluSaleBuilder DiscountValue(decimal discountValue);

    IPluSaleBuilder FromDTO(RegisterPluSaleRequest request);
}
