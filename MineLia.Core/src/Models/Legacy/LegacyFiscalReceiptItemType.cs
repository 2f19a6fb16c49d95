/*
 * Kinds of line within a legacy fiscal receipt, numbered from 0.
 */
namespace MineLia.Models.Legacy
{
    public enum LegacyFiscalReceiptItemType
    {
        Sale = 0,
        Text = 1,
        Barcode = 2,
        Subtotal = 3,
        Payment = 4,
        SeparatingLine = 5
    }
}
