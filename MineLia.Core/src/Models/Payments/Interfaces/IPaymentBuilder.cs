/*
 * Fluent builder for a Payment from a payment mode and amount, or from a RegisterPaymentRequest.
 */
using MineLia.DTOs.App.Requests;

namespace MineLia.Models.Payments.Interfaces;

public interface IPaymentBuilder
{
    Payment Build();

    IPaymentBuilder PaymentMode(int paymentMode);

    IPaymentBuilder Amount(decimal amount);

    IPaymentBuilder FromDTO(RegisterPaymentRequest request);
}
