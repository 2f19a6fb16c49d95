/*
 * Holds a daily report summary: tax group and payment amounts as string-to-string maps, the
 * Zeroing flag, the report number and a message.
 */
using MineLia.Models.Payments;

namespace MineLia.Models.Reports;

public class DailyReportSummary
{
    public Dictionary<string, string> TaxGroups { get; set; } = new();

    public Dictionary<string, string> Payments { get; set; } = new();

    public bool Zeroing { get; set; }

    public string ReportNumber { get; set; }

    public string Message { get; set; }
}
