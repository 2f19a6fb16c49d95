/*
 * Describes one cash-in or cash-out movement with an amount and optional operator credentials; the
 * builder from CreateBuilder enforces the value ranges.
 */
using MineLia.Models.Cash.Interfaces;

namespace MineLia.Models.Cash
{
    public class CashInOut
    {
        public required CashInOutType Type { get; set; }

        public required decimal Amount { get; set; }

        public int? OperatorCode { get; set; }

        public string? OperatorPassword { get; set; }

        public static ICashInOutBuilder CreateBuilder()
        {
            return new CashInOutBuilder();
        }
    }
}
