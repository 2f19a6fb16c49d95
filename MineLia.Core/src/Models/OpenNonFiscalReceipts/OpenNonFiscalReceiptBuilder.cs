/*
 * Builds an OpenNonFiscalReceipt whose operator code and password are optional, except that Build
 * demands both when CashRegisterTypeResolver reports a Tremol register. This is the reverse of the
 * fiscal builder's rule. Values are validated as they are set, directly or from an
 * OpenNonFiscalReceiptRequest, and Build returns the builder's own instance.
 */
using MineLia.DTOs.App.Requests;
using MineLia.Models.OpenNonFiscalReceipts.Interfaces;
using MineLia.System.Constants.Enums;
using MineLia.System.Exceptions;
using MineLia.System.Helpers;

namespace MineLia.Models.OpenNonFiscalReceipts
{
    public class OpenNonFiscalReceiptBuilder : IOpenNonFiscalReceiptBuilder
    {
        private readonly OpenNonFiscalReceipt _openNonFiscalReceipt;

        public OpenNonFiscalReceiptBuilder()
        {
            // Both fields start as null, meaning unset, and stay null in the result for non-Tremol
            // registers if no setter is called.
            _openNonFiscalReceipt = new OpenNonFiscalReceipt
            {
                OperatorCode = null,
                OperatorPassword = null
            };
        }

        public IOpenNonFiscalReceiptBuilder OperatorCode(int operatorCode)
        {
            if (operatorCode < 1 || operatorCode > 30)
            {
                throw new InvalidValueException("Operator code must be between 1 and 30.");
            }
            _openNonFiscalReceipt.OperatorCode = operatorCode;
            return this;
        }

        public IOpenNonFiscalReceiptBuilder OperatorPassword(string operatorPassword)
        {
            int operatorPasswordLength = operatorPassword.Length;
            if (operatorPasswordLength < 1 || operatorPasswordLength > 8)
            {
                throw new InvalidValueException("Operator password must be between 1 and 8 characters long.");
            }
            if (!operatorPassword.All(char.IsDigit))
            {
                throw new InvalidValueException("Operator password must contain only digits.");
            }
            _openNonFiscalReceipt.OperatorPassword = operatorPassword;
            return this;
        }

        public IOpenNonFiscalReceiptBuilder FromDTO(OpenNonFiscalReceiptRequest request)
        {
            // Unlike the fiscal builder, a request code of 0 or below is not skipped here and
            // makes OperatorCode throw.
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

        public OpenNonFiscalReceipt Build()
        {
            if (CashRegisterTypeResolver.Resolve() == CashRegisterType.Tremol)
            {
                if (!_openNonFiscalReceipt.OperatorCode.HasValue)
                    throw new InvalidValueException("Operator code is required for Tremol cash registers.");
                // This uses IsNullOrEmpty where the fiscal builder uses IsNullOrWhiteSpace.
                // Whitespace cannot be stored anyway, because the setter accepts digits only.
                if (string.IsNullOrEmpty(_openNonFiscalReceipt.OperatorPassword))
                    throw new InvalidValueException("Operator password is required for Tremol cash registers.");
            }
            return _openNonFiscalReceipt;
        }
    }
}
