/*
 * Fluent builder for a CashInOut, setting type, amount and operator credentials one call at a time
 * or from a CashInOutRequest, then Build.
 */
using MineLia.DTOs.App.Requests;

namespace MineLia.Models.Cash.Interfaces;

public interface ICashInOutBuilder
{
    CashInOut Build();

    ICashInOutBuilder Type(CashInOutType type);

    ICashInOutBuilder Amount(decimal amount);

    ICashInOutBuilder OperatorCode(int operatorCode);

    ICashInOutBuilder OperatorPassword(string operatorPassword);

    ICashInOutBuilder FromDTO(CashInOutRequest request);
}
