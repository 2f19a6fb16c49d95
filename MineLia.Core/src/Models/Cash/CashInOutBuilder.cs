/*
 * Builds a CashInOut step by step, checking each value as it is set, either through the fluent
 * setters or by copying a CashInOutRequest in FromDTO. The builder owns a single instance, and
 * Build returns that same object, so setter calls made after Build still change the returned
 * receipt data.
 */
using MineLia.DTOs.App.Requests;
using MineLia.Models.Cash.Interfaces;
using MineLia.System.Exceptions;

namespace MineLia.Models.Cash
{
    public class CashInOutBuilder : ICashInOutBuilder
    {
        private readonly CashInOut _cashInOut;

        public CashInOutBuilder()
        {
            // Starts as a cash-in with amount 0. Build treats zero as "not set", which works
            // because Amount rejects anything below 0.01.
            _cashInOut = new CashInOut
            {
                Type = CashInOutType.In,
                Amount = 0m
            };
        }

        public ICashInOutBuilder Type(CashInOutType type)
        {
            _cashInOut.Type = type;
            return this;
        }

        public ICashInOutBuilder Amount(decimal amount)
        {
            if (amount < 0.01m || amount > 9999999.99m)
            {
                throw new InvalidValueException("Amount must be between 0.01 and 9999999.99.");
            }
            _cashInOut.Amount = amount;
            return this;
        }

        public ICashInOutBuilder OperatorCode(int operatorCode)
        {
            if (operatorCode < 1 || operatorCode > 20)
            {
                throw new InvalidValueException("Operator code must be between 1 and 20.");
            }
            _cashInOut.OperatorCode = operatorCode;
            return this;
        }

        public ICashInOutBuilder OperatorPassword(string operatorPassword)
        {
            _cashInOut.OperatorPassword = operatorPassword;
            return this;
        }

        public CashInOut Build()
        {
            // An amount of 0 can only remain if Amount was never called, since the setter rejects
            // 0.
            if (_cashInOut.Amount == 0.0m)
            {
                throw new InvalidValueException("Amount is not set.");
            }
            return _cashInOut;
        }

        public ICashInOutBuilder FromDTO(CashInOutRequest request)
        {
            // Amount is always applied, so a request with amount 0 throws here rather than in
            // Build. Operator fields are applied only when present and otherwise stay null.
            Type(request.Type);
            Amount(request.Amount);
            if (request.OperatorCode.HasValue)
            {
                OperatorCode(request.OperatorCode.Value);
            }
            if (!string.IsNullOrEmpty(request.OperatorPassword))
            {
                OperatorPassword(request.OperatorPassword);
            }
            return this;
        }
    }
}
