using MineLia.Models.Reports;

namespace MineLia.Models.VatRates;

/// <summary>
/// Response payload after programming VAT rates.
/// </summary>
public class VatRatesProgrammingSummary
{
    /// <summary>Cash register brand name.</summary>
    public string? Brand { get; set; }

    /// <summary>
    /// Whether the device acknowledged the new rates.
    /// </summary>
    public bool Confirmed { get; set; }

    public int? RemainingChanges { get; set; }

    /// <summary>Rates after programming.</summary>
    public VatRatesSummary? Rates { get; set; }

    /// <summary>User-facing status message.</summary>
    public string? Message { get; set; }

    /// <summary>
    /// Set when the object is created, not when the device confirms.
    /// </summary>
    public DateTime ProgrammedAtUtc { get; set; } = DateTime.UtcNow;
}
