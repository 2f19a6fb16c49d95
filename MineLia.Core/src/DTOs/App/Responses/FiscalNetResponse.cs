/*
 * Result record with receipt status, receipt number, error code and error info, all required
 * strings.
 */
using System.Text.Json.Serialization;

namespace MineLia.DTOs.App.Responses;

public class FiscalNetResponse
{
    public required string ReceiptStatus { get; set; }
    public required string ReceiptNumber { get; set; }
    public required string ErrorCode { get; set; }
    public required string ErrorInfo { get; set; }
}
