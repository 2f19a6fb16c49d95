/*
 * Describes one non-fiscal receipt line, and Type says which of Text, BarCode or
 * SeparatingLineType carries its content.
 */
using MineLia.Models.BarCodes;
using MineLia.Models.Texts;

namespace MineLia.Models.Receipts;

public class NonFiscalReceiptItem
{
    public required NonFiscalReceiptItemType Type { get; set; }
    public Text? Text { get; set; }
    public BarCode? BarCode { get; set; }
    public int? SeparatingLineType { get; set; }
}
