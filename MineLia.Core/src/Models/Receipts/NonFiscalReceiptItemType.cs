/*
 * Line kinds allowed on a non-fiscal receipt; unlike ReceiptItemType, it has no sales.
 */
namespace MineLia.Models.Receipts;

public enum NonFiscalReceiptItemType
{
    Text = 0,
    BarCode = 1,
    SeparatingLine = 2
}
