/*
 * Eight VAT groups, A to H, numbered 1 to 8; zero names none.
 */
namespace MineLia.Models.Sales;

public enum SaleTaxCode
{
    VatA = 1,
    VatB = 2,
    VatC = 3,
    VatD = 4,
    VatE = 5,
    VatF = 6,
    VatG = 7,
    VatH = 8
}
