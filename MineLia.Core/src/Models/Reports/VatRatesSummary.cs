/*
 * Holds VAT rate groups and normalizes rate strings. VatRateValue.Normalize trims surrounding
 * spaces and one trailing percent sign, accepts only a plain number, and reformats it to two
 * decimals, so " 20% " becomes "20.00". IsDisabled flags normalized rates that fall outside the
 * range from 0 up to but excluding 100.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace MineLia.Models.Reports;

public class VatRatesSummary
{
    public Dictionary<string, string> Groups { get; set; } = new();

    public List<string> DisabledGroups { get; set; } = new();

    public string ZReportNumber { get; set; }
    public string EndDate { get; set; }
    public string Brand { get; set; }
    public string Message { get; set; }
    /// <summary>
    /// Defaults to the UTC time at which the object is constructed.
    /// </summary>
    public DateTime ReadAtUtc { get; set; } = DateTime.UtcNow;
}

public static class VatRateValue
{
    public static string Normalize(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var trimmed = raw.Trim().TrimEnd('%').Trim();
        // Only plain numbers pass this check, so "7,5" or "abc" yield null instead of a parse
        // exception.
        if (!Regex.IsMatch(trimmed, @"^-?\d+(\.\d+)?$")) return null;
        return decimal.Parse(trimmed, CultureInfo.InvariantCulture).ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A rate of 100 or more, or any negative rate, counts as disabled. Unparsable input, including
    /// null, returns false.
    /// </summary>
    public static bool IsDisabled(string normalized) =>
        decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
        && (v >= 100m || v < 0m);
}
