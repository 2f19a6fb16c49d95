/*
 * Fluent builder for an OpenNonFiscalReceipt from operator code and password, set individually or
 * from a request DTO; Build comes last.
 */
using MineLia.DTOs.App.Requests;
using MineLia.Models.OpenNonFiscalReceipts;

namespace MineLia.Models.OpenNonFiscalReceipts.Interfaces;

public interface IOpenNonFiscalReceiptBuilder
{
    IOpenNonFiscalReceiptBuilder OperatorCode(int operatorCode);

    IOpenNonFiscalReceiptBuilder OperatorPassword(string operatorPassword);

    IOpenNonFiscalReceiptBuilder FromDTO(OpenNonFiscalReceiptRequest request);

    OpenNonFiscalReceipt Build();
}
