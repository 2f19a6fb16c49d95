/*
 * Validates and assembles a Payment step by step. PaymentMode and Amount each check their input
 * and throw InvalidValueException when it is out of range, and FromDTO applies both setters to a
 * request. Build throws unless both setters have run. The builder mutates one Payment instance, so
 * repeated Build calls return the same object.
 */
using MineLia.DTOs.App.Requests;
using MineLia.Models.Payments.Interfaces;
using MineLia.System.Exceptions;

namespace MineLia.Models.Payments;

public class PaymentBuilder : IPaymentBuilder
{
    /// <summary>
    /// -1 marks a field as unset. Neither setter can store -1, so Build can use it to detect a
    /// missing call.
    /// </summary>
    private readonly Payment _payment = new() { PaymentMode = -1, Amount = -1 };

    public IPaymentBuilder PaymentMode(int paymentMode)
    {
        if (paymentMode < 0 || paymentMode > 99)
        {
            throw new InvalidValueException("Payment mode must be between 0 and 99.");
        }

        _payment.PaymentMode = paymentMode;

        return this;
    }

    public IPaymentBuilder Amount(decimal amount)
    {
        if (amount < 0.01m || amount > 9999999.99m)
        {
            throw new InvalidValueException("Amount must be between 0.01 and 9999999.99.");
        }
        // Byte 2 of the decimal's flags word is its scale, meaning the count of stored digits
        // after the point. 12.345m has scale 3 and is rejected, 12.50m has scale 2 and passes, and
        // 1.000m is rejected even though its value is whole.
        if(BitConverter.GetBytes(decimal.GetBits(amount)[3])[2] > 2)
        {
            throw new InvalidValueException("Amount cannot have more than 2 decimal places.");
        }
        _payment.Amount = amount;

        return this;
    }
    
    public IPaymentBuilder FromDTO(RegisterPaymentRequest request)
    {

        PaymentMode(request.PaymentMode);
        Amount(request.Amount);

        return this;
    }
    

    public Payment Build()
    {
        if (_payment.PaymentMode == -1)
        {
            throw new InvalidValueException("Payment mode is not set.");
        }

        if (_payment.Amount == -1)
        {
            throw new InvalidValueException("Amount is not set.");
        }

        return _payment;
    }
}
