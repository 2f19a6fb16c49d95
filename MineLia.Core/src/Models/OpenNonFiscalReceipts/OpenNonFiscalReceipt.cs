/*
 * Holds the operator code and password for opening a non-fiscal receipt, and CreateBuilder returns
 * a new OpenNonFiscalReceiptBuilder through its builder interface.
 */
using MineLia.Models.OpenNonFiscalReceipts.Interfaces;

namespace MineLia.Models.OpenNonFiscalReceipts;

public class OpenNonFiscalReceipt
{
    public required int? OperatorCode { get; set; }
    public required string OperatorPassword { get; set; }

    public static IOpenNonFiscalReceiptBuilder CreateBuilder()
    {
        return new OpenNonFiscalReceiptBuilder();
    }
}
