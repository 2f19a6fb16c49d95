/*
 * Keeps a trimmed amount shaped like "-12.50", and anything else, including "12" or blank text,
 * becomes "0.00".
 */
using System.Text.RegularExpressions;

namespace MineLia.Models.Reports;

public static class ReportAmount
{
    public static string Normalize(string raw) =>
        !string.IsNullOrWhiteSpace(raw) && Regex.IsMatch(raw.Trim(), @"^-?\d+\.\d+$")
            ? raw.Trim()
            : "0.00";
}
