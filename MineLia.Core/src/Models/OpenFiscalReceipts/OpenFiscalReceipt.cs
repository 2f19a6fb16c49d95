/*
 * Settings for opening a fiscal receipt: operator, point of sale, invoice flag, and print options
 * with defaults. The builder from CreateBuilder validates and fills the required fields.
 */
using MineLia.Models.OpenFiscalReceipts.Interfaces;

namespace MineLia.Models.OpenFiscalReceipts
{
    public class OpenFiscalReceipt
    {
        public int? OperatorCode { get; set; }

        public required string OperatorPassword { get; set; }

        public required int PointOfSaleNumber { get; set; }

        public required bool Invoice { get; set; }

        public bool DetailedReceipt { get; set; } = true;

        public bool PrintVAT { get; set; } = true;

        public char FiscalRcpPrintType { get; set; } = '0';

        public static IOpenFiscalReceiptBuilder CreateBuilder()
        {
            return new OpenFiscalReceiptBuilder();
        }
    }
}
