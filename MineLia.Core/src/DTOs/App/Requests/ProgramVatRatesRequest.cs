namespace MineLia.DTOs.App.Requests;

// v3.0d B.40 ProgramVATRates(X100).
public class ProgramVatRatesRequest
{
    // Group letter (e.g. "A") → rate percentage; null rate means the group is not used.
    public Dictionary<string, decimal?>? Groups { get; set; }
    public string? OperatorPassword { get; set; }
    /// <summary>
    /// Number of decimal places.
    /// </summary>
    public int? DecimalPoint { get; set; }
}
