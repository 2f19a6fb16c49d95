/*
 * Builds the data part of Datecs fiscal commands as space-separated hex tokens. Every field, even
 * an empty one, ends with a 09 token, so each field's position is fixed and an unset optional
 * field is sent as a bare 09. Numbers and decimals are formatted with the invariant culture. The
 * result is passed as data to DatecsCommandGenerator.GenerateCommand, which frames it.
 */
using MineLia.Models.BarCodes;
using MineLia.Models.Cash;
using MineLia.Models.OpenFiscalReceipts;
using MineLia.Models.Payments;
using MineLia.Models.Sales;
using MineLia.Models.Subtotals;
using MineLia.Models.Texts;
using MineLia.Models.VatRates;
using MineLia.Services;
using MineLia.System.Constants;
using System;
using System.Globalization;

namespace MineLia.System.Helpers.CommandGenerators.Datecs
{
    public class DatecsCommandDataGenerator
    {
        #region SET commands

        public static string GenerateOpenFiscalReceiptData(OpenFiscalReceipt openFiscalReceipt)
        {
            string commandData = "";
            commandData += $"{HexConverter.ConvertTextToHex($"{openFiscalReceipt.OperatorCode}")} 09";
            commandData += $" {HexConverter.ConvertTextToHex(openFiscalReceipt.OperatorPassword)} 09";
            commandData += $" {HexConverter.ConvertTextToHex($"{openFiscalReceipt.PointOfSaleNumber}")} 09";
            // This field is always sent empty. After it comes the invoice field, which holds 49
            // only when Invoice is true.
            commandData += $" 09";
            commandData += openFiscalReceipt.Invoice ? $" 49 09" : $" 09";

            return commandData;
        }

        public static string GenerateFreeSaleData(FreeSale freeSale)
        {
            // A voided sale sends the price negated, so a price of 5.50 becomes "-5.50".
            var price = freeSale.Void ? -freeSale.Price : freeSale.Price;

            string commandData = "";
            commandData += $"{HexConverter.ConvertTextToHex(freeSale.ProductName)} 09";
            // The tax code and discount type are sent as their enum integer values, not their
            // names.
            commandData += $" {HexConverter.ConvertTextToHex($"{(int)freeSale.TaxCode}")} 09";
            commandData += $" {HexConverter.ConvertTextToHex(FormattableString.Invariant($"{price}"))} 09";
            // Quantity, discount type, discount value and unit are each optional on their own.
            // When one is null, a bare 09 keeps the fields after it in place.
            commandData += freeSale.Quantity == null
                ? $" 09"
                : $" {HexConverter.ConvertTextToHex(FormattableString.Invariant($"{freeSale.Quantity}"))} 09";
            commandData += freeSale.DiscountType == null
                ? $" 09"
                : $" {HexConverter.ConvertTextToHex($"{(int)freeSale.DiscountType!.Value}")} 09";
            commandData += freeSale.DiscountValue == null
                ? $" 09"
                : $" {HexConverter.ConvertTextToHex(FormattableString.Invariant($"{freeSale.DiscountValue}"))} 09";
            commandData += $" {HexConverter.ConvertTextToHex($"{freeSale.Department}")} 09";
            commandData += freeSale.Unit == null
                ? $" 09"
                : $" {HexConverter.ConvertTextToHex(freeSale.Unit)} 09";

            return commandData;
        }

        public static string GenerateSubtotalData(Subtotal subtotal)
        {
            string commandData = "";
            // Unlike Daisy, the discount type and value are separate optional fields. Either one
            // can be sent without the other.
            commandData += $"{(subtotal.Print is null or false ? "09" : "31 09")}";
            commandData += $"{(subtotal.Display is null or false ? " 09" : " 31 09")}";
            commandData += $"{(subtotal.DiscountType == null ? " 09" : $" {HexConverter.ConvertTextToHex($"{(int)subtotal.DiscountType!.Value}")} 09")}";
            commandData += $"{(subtotal.DiscountValue == null ? " 09" : $" {HexConverter.ConvertTextToHex(FormattableString.Invariant($"{subtotal.DiscountValue}"))} 09")}";

            return commandData;
        }

        public static string GenerateTextData(Text text)
        {
            string commandData = "";
            commandData += $"{HexConverter.ConvertTextToHex(text.Message)} 09";
            // Bold, italic and underline send 31 only when true. Height and alignment send enum
            // integers, and a null leaves the field empty.
            commandData += $"{(text.Bold is null or false ? " 09" : " 31 09")}";
            commandData += $"{(text.Italic is null or false ? " 09" : " 31 09")}";
            commandData += $"{(text.Height == null ? " 09" : $" {HexConverter.ConvertTextToHex($"{(int)text.Height!.Value}")} 09")}";
            commandData += $"{(text.Underline is null or false ? " 09" : " 31 09")}";
            commandData += $"{(text.Alignment == null ? " 09" : $" {HexConverter.ConvertTextToHex($"{(int)text.Alignment!.Value}")} 09")}";

            return commandData;
        }

        #endregion

        #region PRINT commands

        public static string GeneratePaymentData(Payment payment)
        {
            string commandData = "";
            commandData += $"{HexConverter.ConvertTextToHex($"{payment.PaymentMode}")} 09";
            commandData += $" {HexConverter.ConvertTextToHex(FormattableString.Invariant($"{payment.Amount}"))} 09";

            return commandData;
        }

        public static string GenerateBarCodeData(BarCode barCode)
        {
            string commandData = "";

            commandData +=
                $"{HexConverter.ConvertTextToHex($"{barCode.GetTypeForDatecs()}")} 09";
            commandData += $" {HexConverter.ConvertTextToHex(barCode.Data)} 09";
            
            // QrSize is appended only when set, with no empty placeholder. So this command's field
            // count changes, while the other builders keep fixed positions.
            if (barCode.QrSize != null)
            {
                commandData +=
                    $" {HexConverter.ConvertTextToHex($"{barCode.QrSize}")} 09";
            }

            return commandData;
        }

        public static string GenerateSeparatingLineData(string type)
        {
            string commandData = "";
            // The type code itself is sent, and no line text is built here, unlike the Daisy
            // separating line.
            commandData += $"{HexConverter.ConvertTextToHex(type)} 09";

            return commandData;
        }

        public static string GenerateDisplayTextData(string text)
        {
            string commandData = "";
            commandData += $"{HexConverter.ConvertTextToHex(text)} 09";

            return commandData;
        }

        #endregion

        #region AMOUNTS commands

        public static string GenerateCashInOutData(CashInOut cashInOut)
        {
            string commandData = "";
            commandData += $"{HexConverter.ConvertTextToHex($"{(int)cashInOut.Type}")} 09";
            commandData += $" {HexConverter.ConvertTextToHex(FormattableString.Invariant($"{cashInOut.Amount}"))} 09";

            return commandData;
        }

        #endregion

        #region OTHER commands

        public static string GenerateZReportStructuredInformationData(int number)
        {
            string commandData = "";
            // The first field is always the fixed token 30, followed by the number field.
            commandData += $"30 09";
            commandData += $" {HexConverter.ConvertTextToHex($"{number}")} 09";

            return commandData;
        }

        #endregion

        #region PROGRAM commands

        public static string GenerateProgramVatRatesData(VatRatesProgramming programming)
        {
            string data = "";

            // Rates are written in DatecsGroups order, each with two decimals and a trailing 09. A
            // group with no rate is sent as 100.00.
            foreach (var group in VatRatesProgramming.DatecsGroups)
            {
                var rate = programming.RateFor(group) ?? 100.00m;
                data += (data.Length == 0 ? "" : " ") + HexConverter.ConvertTextToHex(rate.ToString("0.00", CultureInfo.InvariantCulture)) + " 09";
            }

            // The decimal-point setting follows the rate fields as one last field.
            data += " " + HexConverter.ConvertTextToHex(programming.DecimalPoint.ToString(CultureInfo.InvariantCulture)) + " 09";

            return data;
        }

        public static string GenerateProgramItemReadData(int pluNumber)
        {
            // The fixed text "R" comes first, followed by the PLU number.
            return $"{HexConverter.ConvertTextToHex("R")} 09 {HexConverter.ConvertTextToHex(pluNumber.ToString())} 09";
        }

        #endregion
    }
}
