/*
 * Line kinds on a receipt: free or PLU sales, text, barcode and separator.
 */
namespace MineLia.Models.Receipts;

public enum ReceiptItemType
{
    FreeSale = 0,
    PluSale = 1,
    Text = 2,
    BarCode = 3,
    SeparatingLine = 4
}
