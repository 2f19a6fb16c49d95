/*
 * Holds the two VAT rates the client accepts, and checks rates against them or lists them as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MineLia.System.Constants;

/// <summary>
/// Vat rates this fiscal client supports.
/// </summary>
public static class AllowedVatRates
{
    public const decimal StandardRate = 21.00m;
    public const decimal ReducedRate = 11.00m;

    public static readonly IReadOnlyList<decimal> All = [StandardRate, ReducedRate];

    /// <summary>
    /// The rate is rounded to two places, midpoint away from zero, before matching. So 20.995
    /// becomes 21.00 and passes, while 21.005 becomes 21.01 and fails.
    /// </summary>
    public static bool Contains(decimal rate) => All.Contains(decimal.Round(rate, 2, MidpointRounding.AwayFromZero));

    public static string Describe() => string.Join(", ", Enumerable.Select(All, rate => $"{rate:0.##}%"));
}
