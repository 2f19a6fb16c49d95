/*
 * Carries one payment's mode and amount, and CreateBuilder returns a new PaymentBuilder that
 * range-checks both before Build.
 */
using MineLia.Models.Payments.Interfaces;

namespace MineLia.Models.Payments;

public class Payment
{
    public required int PaymentMode { get; set; }
    public required decimal Amount { get; set; }

    public static IPaymentBuilder CreateBuilder()
    {
        return new PaymentBuilder();
    }
}
