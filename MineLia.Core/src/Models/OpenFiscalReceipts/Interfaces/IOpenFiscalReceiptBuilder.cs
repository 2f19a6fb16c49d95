/*
 * Fluent builder for an OpenFiscalReceipt: operator code and password, point-of-sale number and an
 * invoice flag, set individually or from an OpenFiscalReceiptRequest, then Build.
 */
using MineLia.DTOs.App.Requests;

namespace MineLia.Models.OpenFiscalReceipts.Interfaces;

public interface IOpenFiscalReceiptBuilder
{
    OpenFiscalReceipt Build();

    IOpenFiscalReceiptBuilder OperatorCode(int operatorCode);

    IOpenFiscalReceiptBuilder OperatorPassword(string operatorPassword);

    IOpenFiscalReceiptBuilder PointOfSaleNumber(int pointOfSaleNumber);

    IOpenFiscalReceiptBuilder Invoice(bool invoice);

    IOpenFiscalReceiptBuilder FromDTO(OpenFiscalReceiptRequest request);
}
