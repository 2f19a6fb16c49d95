/*
 * Legacy operation kinds, from receipts and reports to cash, drawer and POS, numbered 0 to 10.
 */
namespace MineLia.Models.Legacy
{
    public enum LegacyFiscalReceiptType
    {
        Fiscal = 0,
        NonFiscal = 1,
        ReportZ = 2,
        ReportX = 3,
        Display = 4,
        CopyOfLastFiscalReceipt = 5,
        CashIn = 6,
        CashOut = 7,
        OpenDrawer = 8,
        CancelLastSale = 9,
        POS = 10
    }
}
