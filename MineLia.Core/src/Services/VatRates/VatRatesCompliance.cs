using System.Globalization;
using MineLia.Models.Reports;
using MineLia.Models.Sales;
using MineLia.System.Constants;

namespace MineLia.Services.VatRates;

/// <summary>
/// Turns the register's reported VAT groups into a form print services can act on, and the
/// arithmetic for detecting declared VAT rates the register cannot apply, so those checks are not
/// reimplemented in every print path.
/// </summary>
public static class VatRatesCompliance
{
    /// <summary>
    /// The register's groups usable for tax computation: enabled groups whose rate is one of the
    /// allowed fiscal rates (<see cref="AllowedVatRates"/>), keyed by group letter.
    /// </summary>
    public static IReadOnlyDictionary<string, decimal> UsableGroups(VatRatesSummary rates)
    {
        // Case-insensitive keys so "a" and "A" name the same group; trimmed letters may overwrite
        // one another.
        var usable = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var (letter, percent) in rates.Groups)
        {
            // The disabled check uses the untrimmed letter as the summary reports it.
            if (rates.DisabledGroups.Contains(letter))
            {
                continue;
            }

            if (decimal.TryParse(percent, NumberStyles.Number, CultureInfo.InvariantCulture, out var rate)
                && AllowedVatRates.Contains(rate))
            {
                usable[letter.Trim()] = decimal.Round(rate, 2, MidpointRounding.AwayFromZero);
            }
        }

        return usable;
    }

    /// <summary>
    /// Whether fiscal receipts can be issued at all: the register has at least one enabled group
    /// programmed to one of the allowed fiscal rates (<see cref="AllowedVatRates"/>).
    /// </summary>
    public static bool CanIssueFiscalReceipts(VatRatesSummary rates) =>
        UsableGroups(rates).Count > 0;

    /// <summary>
    /// Which of the declared rates the register has no usable group for.
    /// </summary>
    public static IReadOnlyList<decimal> MissingDeclaredRates(
        VatRatesSummary rates,
        IEnumerable<decimal> declaredRates)
    {
        var programmed = new HashSet<decimal>();
        foreach (var rate in UsableGroups(rates).Values)
        {
            programmed.Add(rate);
        }

        var missing = new List<decimal>();
        // Declared rates are rounded and de-duplicated the same way as the programmed ones, e.g. 9
        // and 9.00 both compare as 9.00.
        missing.AddRange(
            declaredRates
                .Select(rate => decimal.Round(rate, 2, MidpointRounding.AwayFromZero))
                .Distinct()
                .Where(rate => !programmed.Contains(rate)));
        return missing;
    }

    /// <summary>
    /// The VAT group letter, in A..H, for a sale tax code.
    /// </summary>
    public static string GroupLetter(SaleTaxCode taxCode)
    {
        var index = (int)taxCode;
        // Maps 1..8 to A..H, e.g. code 3 gives "C"; values outside that range give an empty
        // string.
        return index is < 1 or > 8 ? string.Empty : ((char)('A' + index - 1)).ToString();
    }

    /// <summary>
    /// A printable summary of the register's groups, e.g. <c>A=19.00, B=9.00, C=5.00, F=disabled</c>.
    /// </summary>
    public static string Describe(VatRatesSummary rates) =>
        string.Join(", ",
            rates.Groups
                .OrderBy(group => group.Key, StringComparer.Ordinal)
                .Select(group => rates.DisabledGroups.Contains(group.Key)
                    ? $"{group.Key}=disabled"
                    : $"{group.Key}={group.Value}"));
}
