/*
 * Builds an OpenFiscalReceipt with a validated operator code, digit-only password, point-of-sale
 * number and invoice flag, from setters or an OpenFiscalReceiptRequest. Build consults
 * CashRegisterTypeResolver: operator code and password are mandatory unless the resolved register
 * is Tremol, while the point-of-sale number is always required. The print options keep the model's
 * defaults because this builder has no setters for them.
 */
using MineLia.DTOs.App.Requests;
using MineLia.Models.OpenFiscalReceipts.Interfaces;
using MineLia.System.Constants.Enums;
using MineLia.System.Exceptions;
using MineLia.System.Helpers;

namespace MineLia.Models.OpenFiscalReceipts
{
    public class OpenFiscalReceiptBuilder : IOpenFiscalReceiptBuilder
    {
        private readonly OpenFiscalReceipt _openFiscalReceipt;

        public OpenFiscalReceiptBuilder()
        {
            // A PointOfSaleNumber of -1 and an empty password act as "not set" markers for Build.
            // The setters can never store them, since they reject values below 1 and passwords
            // shorter than one character.
            _openFiscalReceipt = new OpenFiscalReceipt
            {
                OperatorCode = null,
                OperatorPassword = "",
                PointOfSaleNumber = -1,
                Invoice = false
            };
        }

        public IOpenFiscalReceiptBuilder OperatorCode(int operatorCode)
        {
            if (operatorCode < 1 || operatorCode > 30)
            {
                throw new InvalidValueException("Operator code must be between 1 and 30.");
            }
            _openFiscalReceipt.OperatorCode = operatorCode;
            return this;
        }

        public IOpenFiscalReceiptBuilder OperatorPassword(string operatorPassword)
        {
            int operatorPasswordLength = operatorPassword.Length;
            if (operatorPasswordLength < 1 || operatorPasswordLength > 8)
            {
                throw new InvalidValueException("Operator password must be between 1 and 8 characters long.");
            }
            // char.IsDigit accepts any Unicode decimal digit, not only ASCII 0 to 9.
            if (!operatorPassword.All(char.IsDigit))
            {
                throw new InvalidValueException("Operator password must contain only digits.");
            }
            _openFiscalReceipt.OperatorPassword = operatorPassword;
            return this;
        }

        public IOpenFiscalReceiptBuilder PointOfSaleNumber(int pointOfSaleNumber)
        {
            if (pointOfSaleNumber < 1 || pointOfSaleNumber > 99999)
            {
                throw new InvalidValueException("Point of sale number must be between 1 and 99999.");
            }
            _openFiscalReceipt.PointOfSaleNumber = pointOfSaleNumber;
            return this;
        }

        public IOpenFiscalReceiptBuilder Invoice(bool invoice)
        {
            _openFiscalReceipt.Invoice = invoice;
            return this;
        }

        public IOpenFiscalReceiptBuilder FromDTO(OpenFiscalReceiptRequest request)
        {
            // A request code of 0 or less is treated as absent and left unset rather than
            // rejected, while a code above 30 still throws.
            if (request.OperatorCode.HasValue)
            {
                if (request.OperatorCode.Value > 0)
                {
                    OperatorCode(request.OperatorCode.Value);
                }
            }
            if (!string.IsNullOrEmpty(request.OperatorPassword))
            {
                OperatorPassword(request.OperatorPassword);
            }
            // Point of sale and invoice are applied unconditionally, so a request point-of-sale
            // number outside 1 to 99999 throws here instead of in Build.
            PointOfSaleNumber(request.PointOfSaleNumber);
            Invoice(request.Invoice);
            return this;
        }

        public OpenFiscalReceipt Build()
        {
            // The register type is resolved on each Build call, so the same settings can pass or
            // fail depending on which register is resolved at that moment.
            if (CashRegisterTypeResolver.Resolve() != CashRegisterType.Tremol)
            {
                if (!_openFiscalReceipt.OperatorCode.HasValue)
                {
                    throw new InvalidValueException("Operator code is not set.");
                }
                if (string.IsNullOrWhiteSpace(_openFiscalReceipt.OperatorPassword))
                {
                    throw new InvalidValueException("Operator password is not set.");
                }
            }
            if (_openFiscalReceipt.PointOfSaleNumber == -1)
            {
                throw new InvalidValueException("Point of sale number is not set.");
            }
            return _openFiscalReceipt;
        }
    }
}
