using System.Text.Json.Serialization;
using MineLia.Models.Cash;

namespace MineLia.DTOs.App.Requests;

// v3.1 B.24 CashInOut(X99) and v3.0 B.13 CashInOut(X86).
public class CashInOutRequest
{
    public required CashInOutType Type { get; set; }
    public required decimal Amount { get; set; }
    /// <summary>
    /// 1–30; null leaves the choice to the caller of this request.
    /// </summary>
    public int? OperatorCode { get; set; }               // 1–30
    /// <summary>
    /// Four characters, sent with the operator code.
    /// </summary>
    public string? OperatorPassword { get; set; }        // 4 chars
}
