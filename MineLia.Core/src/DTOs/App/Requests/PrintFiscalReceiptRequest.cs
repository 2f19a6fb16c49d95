using System.Text.Json.Serialization;
using MineLia.Models.Receipts;

namespace MineLia.DTOs.App.Requests;

/// <summary>
/// Only the member matching Type is read; the others may be null.
/// </summary>
public class ReceiptItemRequest
{
    public required ReceiptItemType Type { get; set; }

    // Free sale (maps to device sub-operation 0x31)
    public RegisterFreeSaleRequest FreeSale { get; set; }

    // PLU sale (maps to device sub-operation 0x30)
    public RegisterPluSaleRequest PluSale { get; set; }

    // Print text (maps to device sub-operation 0x32)
    public PrintTextRequest Text { get; set; }

    // v3.1 B.30 – Print bar code or QR code inside a fiscal receipt
    public BarCodeRequest BarCode { get; set; }

    // Separating line type: 1–8. Used when Type == Separating.
    public int? SeparatingLineType { get; set; }
}

public class PrintFiscalReceiptRequest
{
    /// <summary>
    /// Items are printed in list order, after the receipt is opened.
    /// </summary>
    public OpenFiscalReceiptRequest OpenFiscalReceipt { get; set; }
    public required List<ReceiptItemRequest> ReceiptItems { get; set; }
    /// <summary>
    /// Subtotal and payments are optional and may be null.
    /// </summary>
    public SubtotalRequest Subtotal { get; set; }
    public List<RegisterPaymentRequest> Payments { get; set; }
}
