using System.Text.Json.Serialization;
using MineLia.Models.Receipts;

namespace MineLia.DTOs.App.Requests;

/// <summary>
/// Only the member matching Type is read; the others may be null.
/// </summary>
public class NonFiscalReceiptItemRequest
{
    public required NonFiscalReceiptItemType Type { get; set; }

    // Text line (NonFiscalReceiptItemType.Text)
    public PrintTextRequest Text { get; set; }

    // v3.1 B.30 – Print bar code or QR code inside a non-fiscal receipt
    public BarCodeRequest BarCode { get; set; }

    // Separating line type: 1–8. Used when Type == Separating.
    public int? SeparatingLineType { get; set; }
}

public class PrintNonFiscalReceiptRequest
{
    public OpenNonFiscalReceiptRequest OpenNonFiscalReceipt { get; set; }
    /// <summary>
    /// Items are printed in list order.
    /// </summary>
    public required List<NonFiscalReceiptItemRequest> ReceiptItems { get; set; }
}
