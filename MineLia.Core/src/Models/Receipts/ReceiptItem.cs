/*
 * Describes one fiscal receipt line, and Type selects whether Sale, Text, BarCode or
 * SeparatingLineType holds its content, as Receipt.HasValidItem enforces.
 */
using MineLia.Models.BarCodes;
using MineLia.Models.Sales;
using MineLia.Models.Texts;

namespace MineLia.Models.Receipts;

public class ReceiptItem
{
    public required ReceiptItemType Type { get; set; }
    public Sale? Sale { get; set; }
    public Text? Text { get; set; }
    public BarCode? BarCode { get; set; }
    public int? SeparatingLineType { get; set; }
}
