using System.Globalization;
using MineLia.Models.Reports;
using MineLia.Models.Sales;
using MineLia.Models.ShopifyOrders;
using MineLia.System.Constants;

namespace MineLia.Services.VatRates;

/// <summary>
/// Maps Shopify tax rates onto the register's VAT groups. It carries no validation of its own,
/// so each caller decides when to verify and how to report a mismatch.
/// </summary>
public static class ShopifyVatRates
{
    private static readonly (string Letter, SaleTaxCode TaxCode)[] Groups =
    [
        ("A", SaleTaxCode.VatA),
        ("B", SaleTaxCode.VatB),
        ("C", SaleTaxCode.VatC),
        ("D", SaleTaxCode.VatD),
        ("E", SaleTaxCode.VatE),
        ("F", SaleTaxCode.VatF),
        ("G", SaleTaxCode.VatG),
        ("H", SaleTaxCode.VatH),
    ];

    /// <summary>
    /// The tax code used when a line's rate has no matching group.
    /// </summary>
    public const SaleTaxCode DefaultTaxCode = SaleTaxCode.VatA;

    /// <summary>
    /// The register's enabled groups at an allowed rate, keyed by the rate rounded to two decimals.
    /// </summary>
    public static Dictionary<decimal, SaleTaxCode> BuildRateMap(VatRatesSummary rates)
    {
        // Groups are walked A to H, so when two groups share a rate TryAdd keeps the earlier
        // letter.
        var map = new Dictionary<decimal, SaleTaxCode>();

        foreach (var (letter, taxCode) in Groups)
        {
            // Groups missing from the summary, disabled, unparseable or at a disallowed rate are
            // skipped.
            if (!rates.Groups.TryGetValue(letter, out var percent) || rates.DisabledGroups.Contains(letter))
            {
                continue;
            }

            if (!decimal.TryParse(percent, NumberStyles.Number, CultureInfo.InvariantCulture, out var rate))
            {
                continue;
            }

            // Only the fiscal rates an integration may request (AllowedVatRates) can be applied.
            if (!AllowedVatRates.Contains(rate))
            {
                continue;
            }

            // Keys are rounded to two decimals, so lookups by an order's RatePercent match only
            // when that value has the same two-decimal value.
            map.TryAdd(decimal.Round(rate, 2, MidpointRounding.AwayFromZero), taxCode);
        }

        return map;
    }

    /// <summary>
    /// Every TVA percentage the order carries (line items and shipping), de-duplicated.
    /// </summary>
    public static List<decimal> OrderRates(ShopifyOrder order)
    {
        // A rate shared by several lines or shipping is counted once.
        var rates = new HashSet<decimal>();

        foreach (var edge in order.LineItems.Edges)
        {
            foreach (var taxLine in edge.Node.TaxLines)
            {
                rates.Add(taxLine.RatePercent);
            }
        }

        foreach (var shippingEdge in order.ShippingLines.Edges)
        {
            foreach (var taxLine in shippingEdge.Node.TaxLines)
            {
                rates.Add(taxLine.RatePercent);
            }
        }

        return rates.ToList();
    }

    /// <summary>
    /// Checks the order's rate(s) against the register's enabled groups,
    /// returning the rates the register could not apply.
    /// </summary>
    public static bool Verify(ShopifyOrder order, VatRatesSummary rates, out IReadOnlyList<decimal> unmatched)
    {
        var map = BuildRateMap(rates);
        var found = OrderRates(order);
        // Rates are looked up unrounded; a value like 19.004 would not match the 19.00 key.
        unmatched = found.Where(rate => !map.ContainsKey(rate)).ToList();
        return unmatched.Count == 0;
    }

    /// <summary>
    /// Only the first tax line decides the code; no tax lines or an unmatched rate fall back to
    /// group A.
    /// </summary>
    public static SaleTaxCode ResolveTaxCode(ShopifyTaxLine[] taxLines, IReadOnlyDictionary<decimal, SaleTaxCode> rateMap) =>
        taxLines.Length > 0 && rateMap.TryGetValue(taxLines[0].RatePercent, out var taxCode)
            ? taxCode
            : DefaultTaxCode;
}
