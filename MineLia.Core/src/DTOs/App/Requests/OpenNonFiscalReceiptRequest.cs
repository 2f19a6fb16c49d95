/*
 * Carries the optional operator code and password for opening a non-fiscal receipt.
 */
using System.Text.Json.Serialization;
using MineLia.Models.Sales;

namespace MineLia.DTOs.App.Requests;

public class OpenNonFiscalReceiptRequest
{
    public int? OperatorCode { get; set; }
    public string? OperatorPassword { get; set; }
}
