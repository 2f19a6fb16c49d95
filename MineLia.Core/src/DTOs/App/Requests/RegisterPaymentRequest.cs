/*
 * One payment on a receipt: a required numeric payment mode and an amount.
 */
using System.Text.Json.Serialization;
using MineLia.Models.Payments;

namespace MineLia.DTOs.App.Requests;

public class RegisterPaymentRequest
{
    public required int PaymentMode { get; set; }
    public required decimal Amount { get; set; }
}
