using System.Text.Json.Serialization;
using MineLia.Models.Sales;

namespace MineLia.DTOs.App.Requests;

public class OpenFiscalReceiptRequest
{
    public int? OperatorCode { get; set; }
    public string? OperatorPassword { get; set; }
    //1..10 nomber of point of sale 
    public required int PointOfSaleNumber {  get; set; }
    //true - document; false - tax receipt
    public required bool Invoice { get; set; }
}
