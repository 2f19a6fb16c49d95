using System.Globalization;
using MineLia.Models.Texts;
using MineLia.Models.Sales;
using MineLia.Models.Discounts;
using MineLia.Models.Payments;
using MineLia.Models.OpenFiscalReceipts;
using MineLia.Models.OpenNonFiscalReceipts;
using MineLia.Models.Subtotals;
using MineLia.Models.BarCodes;

namespace MineLia.System.Helpers.CommandGenerators.Tremol
{
    public static class TremolCommandDataGenerator
    {
        private const string Sep = "3B"; // Tremol data group separator (';')

        /// <summary>
        /// Generates the data part for Open Fiscal Receipt command (0x30)
        /// </summary>
        public static string GenerateOpenFiscalReceiptData(OpenFiscalReceipt openFiscalReceipt)
        {
            var data = "";
            data += HexConverter.ConvertTextToHex($"{openFiscalReceipt.OperatorCode}");
            data += " 3B "; // Separator
            // Password is forced to exactly 4 chars: "12" becomes "1200", "123456" becomes "1234".
            var pwd = openFiscalReceipt.OperatorPassword.PadRight(4, '0');
            if (pwd.Length > 4) pwd = pwd.Substring(0, 4);
            data += HexConverter.ConvertTextToHex(pwd);
            data += " 3B "; // Separator
            // Flags are sent as ASCII '1' (0x31) or '0' (0x30), not as raw bytes.
            data += openFiscalReceipt.DetailedReceipt ? "31" : "30";
            data += " 3B "; // Separator
            data += openFiscalReceipt.PrintVAT ? "31" : "30";
            data += " 3B "; // Separator
            data += HexConverter.ConvertTextToHex($"{openFiscalReceipt.FiscalRcpPrintType}");

            return data;
        }

        /// <summary>
        /// Generates the data part for Open Non-Fiscal Receipt command (0x26)
        /// Data: OperatorCode;OperatorPassword (ASCII decimal/text)
        /// </summary>
        public static string? GenerateOpenNonFiscalReceiptData(OpenNonFiscalReceipt openNonFiscalReceipt)
        {
            // Null here signals the caller that operator credentials are missing; no partial data
            // is built.
            if (!openNonFiscalReceipt.OperatorCode.HasValue ||
                string.IsNullOrWhiteSpace(openNonFiscalReceipt.OperatorPassword))
            {
                return null;
            }

            var data = "";
            data += HexConverter.ConvertTextToHex($"{openNonFiscalReceipt.OperatorCode}");
            data += " 3B "; // Separator
            var pwd = openNonFiscalReceipt.OperatorPassword.PadRight(4, '0');
            if (pwd.Length > 4) pwd = pwd.Substring(0, 4);
            data += HexConverter.ConvertTextToHex(pwd);

            return data;
        }

        /// <summary>
        /// Generates the data part for Text command (0x36)
        /// </summary>
        public static string GenerateTextData(Text text)
        {
            // Text is cut to 33 characters, the same width used for separator lines below.
            return HexConverter.ConvertTextToHex(text.Message.Length > 33 ? text.Message.Substring(0, 33) : text.Message);
        }

        /// <summary>
        /// Generates the data part for Free Sale command (0x31)
        /// </summary>
        public static string GenerateFreeSaleData(FreeSale freeSale)
        {
            var data = "";
            // ProductNameLength = 36 fixed
            var nameHex = freeSale.ProductName.PadRight(36).Substring(0, 36);
            data += HexConverter.ConvertTextToHex(nameHex);
            data += " 3B "; // Separator
            data += GetTremolVatClass(freeSale.TaxCode);
            data += " 3B "; // Separator

            // A voided line is encoded by negating the price, e.g. 5 becomes "-5.00".
            decimal priceValue = freeSale.Void ? -freeSale.Price : freeSale.Price;
            data += HexConverter.ConvertTextToHex(FormattableString.Invariant($"{priceValue:0.00}"));

            // Optional Quantity
            if (freeSale.Quantity.HasValue && freeSale.Quantity.Value != 1)
            {
                data += " " + HexConverter.ConvertTextToHex("*");
                data += " " + HexConverter.ConvertTextToHex(FormattableString.Invariant($"{freeSale.Quantity.Value:0.000}"));
            }
            return data;
        }

        /// <summary>
        /// Generates the data part for Subtotal command (0x33)
        /// </summary>
        public static string GenerateSubtotalData(Subtotal subtotal)
        {
            // A null flag counts as true: only an explicit false sends '0'.
            string printFlag = (subtotal.Print == false) ? "30" : "31";
            string displayFlag = (subtotal.Display == false) ? "30" : "31";
            string data = "";
            data += printFlag + " 3B " + displayFlag;
            // discount/surcharge if type and value are provided
            if (subtotal.DiscountType.HasValue && subtotal.DiscountValue.HasValue)
            {
                // Discounts get a leading minus and surcharges none; "," marks a percentage and
                // ":" a sum, e.g. 10% discount gives ",-10.00".
                string sign = (subtotal.DiscountType == DiscountType.DiscountByPercentage || subtotal.DiscountType == DiscountType.DiscountBySum) ? "-" : "";
                string sep = (subtotal.DiscountType == DiscountType.DiscountByPercentage || subtotal.DiscountType == DiscountType.SurchargeByPercentage) ? "," : ":";
                var val = FormattableString.Invariant($"{sign}{subtotal.DiscountValue.Value:0.00}");
                data += " " + HexConverter.ConvertTextToHex(sep);
                data += " " + HexConverter.ConvertTextToHex(val);
            }
            return data;
        }

        /// <summary>
        /// Generates the data part for Payment command (0x35)
        /// </summary>
        public static string GeneratePaymentData(Payment payment)
        {
            string tremolPaymentMode = $"{payment.PaymentMode}";
            // Fixed '0' (ASCII) followed by the fixed byte 0x22
            return HexConverter.ConvertTextToHex(tremolPaymentMode) + " 3B " + HexConverter.ConvertTextToHex("0") + " 3B " + "22";
        }

        /// <summary>
        /// Generates the data part for PLU Sale command (0x2B)
        /// </summary>
        public static string GeneratePluSaleData(PluSale pluSale)
        {
            string data = "";
            // Prefix is "+" (0x2B) for sales, automatically switches to "-" (0x2D) if Void is true
            data += pluSale.Void ? "2D" : "2B";
            // PLU number is zero-padded to five digits, e.g. 42 becomes "00042".
            data += " " + HexConverter.ConvertTextToHex(pluSale.PluNumber.ToString("D5"));

            // Optional Quantity
            if (pluSale.Quantity.HasValue && pluSale.Quantity.Value != 1)
            {
                data += " " + HexConverter.ConvertTextToHex("*");
                data += " " + HexConverter.ConvertTextToHex(FormattableString.Invariant($"{pluSale.Quantity.Value:0.000}"));
            }


            if (pluSale.DiscountType.HasValue && pluSale.DiscountValue.HasValue)
            {
                var sign = (pluSale.DiscountType == DiscountType.DiscountByPercentage || pluSale.DiscountType == DiscountType.DiscountBySum) ? "-" : "";
                var sep = (pluSale.DiscountType == DiscountType.DiscountByPercentage || pluSale.DiscountType == DiscountType.SurchargeByPercentage) ? "," : ":";
                var val = FormattableString.Invariant($"{sign}{pluSale.DiscountValue.Value:0.00}");
                data += " " + HexConverter.ConvertTextToHex(sep);
                data += " " + HexConverter.ConvertTextToHex(val);
            }

            return data;
        }

        /// <summary>
        /// Generates the data part for Barcode print command (0x5F)
        /// </summary>
        public static string GenerateBarCodeData(BarCode barCode)
        {
            string data = "";
            data += HexConverter.ConvertTextToHex("P");
            data += " 3B ";
            data += HexConverter.ConvertTextToHex(barCode.GetTypeForTremol());
            data += " 3B ";

            // Length is a raw hex byte, not ASCII text, and counts characters of Data; it only
            // fits one byte for lengths up to 255.
            var lengthHex = barCode.Data.Length.ToString("X2");
            data += lengthHex + " 3B ";

            data += HexConverter.ConvertTextToHex(barCode.Data);

            return data;
        }


        /// <summary>
        /// Generates the data part for Cash In/Out command (0x46)
        /// </summary>
        public static string GenerateCashInOutData(MineLia.Models.Cash.CashInOut cashInOut)
        {
            string data = "";
            
            // OperatorCode;OperatorPassword
            data += HexConverter.ConvertTextToHex($"{cashInOut.OperatorCode}");
            data += " 3B "; // Separator
            
            // OperatorPassword - pad to 4 characters with zeros
            string paddedPassword = (cashInOut.OperatorPassword ?? "0000").PadRight(4, '0').Substring(0, 4);
            data += HexConverter.ConvertTextToHex(paddedPassword);
            data += " 3B "; // Separator
            
            // CashInOutType: 
            // - Out/ForeignOut = '11' (out)
            // - In = '0' (in)
            string tremolCashInOutType = (cashInOut.Type == Models.Cash.CashInOutType.Out || 
                                          cashInOut.Type == Models.Cash.CashInOutType.ForeignOut) ? "11" : "0";
            data += HexConverter.ConvertTextToHex(tremolCashInOutType);
            data += " 3B "; // Separator
            
            // Sum - negative for cash out
            decimal sumValue = (cashInOut.Type == Models.Cash.CashInOutType.Out ||
                                cashInOut.Type == Models.Cash.CashInOutType.ForeignOut) ? -cashInOut.Amount : cashInOut.Amount;
            // Outgoing cash is negated, so 50 out is sent as "-50.00" together with the out type.
            data += HexConverter.ConvertTextToHex(FormattableString.Invariant($"{sumValue:0.00}"));
            
            return data;
        }

        /// <summary>
        /// Generates the data part for Full Z Report by ID command (0x63)
        /// Data: ';' + number (4 digits)
        /// </summary>
        public static string GenerateZReportByIdData(int number)
        {
            // Data starts with the separator, so the number field is the second group, e.g. 7
            // gives "; 0007".
            string data = " 3B ";
            
            data += HexConverter.ConvertTextToHex(number.ToString("D4"));
            
            return data;
        }

        /// <summary>
        /// Generates the data part for Separating Line command (0x7E)
        /// Options: "1" (-), "2" (=), "3" (*), "4" (- -)
        /// </summary>
        public static string GenerateSeparatingLineData(string type)
        {
            // Generate the text for the separator line (33 characters)
            string separatorText = type switch
            {
                "1" => "---------------------------------", // Normal dash
                "2" => "=================================", // Double line
                "3" => "*********************************", // Star line
                "4" => "- - - - - - - - - - - - - - - - -", // Dashed
                _ => "---------------------------------"
            };
            
            // For Tremol 0x7E, we send the text of the line itself
            return HexConverter.ConvertTextToHex(separatorText);
        }

        /// <summary>
        /// Generates the data part for Programming VAT rates (0x22) for Tremol:
        /// OperatorPassword:    ascii decimal ("0000")
        /// Rates:               number format "00.00" per TremolGroups
        /// EndProgramming:      ascii "00.00"
        /// </summary>
        public static string GenerateProgramVatRatesData(Models.VatRates.VatRatesProgramming programming)
        {
            // A null password sends an empty field, not "0000".
            var data = HexConverter.ConvertTextToHex(programming.OperatorPassword ?? "");

            foreach (var group in Models.VatRates.VatRatesProgramming.TremolGroups)
            {
                // A group with no rate is sent as 0, e.g. "00.00"; each rate is two integer and
                // two decimal digits.
                var rate = programming.RateFor(group) ?? 0m;
                data += " 3B ";
                data += HexConverter.ConvertTextToHex(rate.ToString("00.00", CultureInfo.InvariantCulture));
            }

            // The terminating "00.00" field follows all groups in TremolGroups order.
            data += " 3B " + HexConverter.ConvertTextToHex("00.00"); // EndProgramming

            return data;
        }

        private static string GetTremolVatClass(SaleTaxCode taxCode)
        {
            return taxCode switch
            {
                SaleTaxCode.VatA => "41",      // Cotă RateA (Invariant char 'A' = 0x41)
                SaleTaxCode.VatB => "42",      // Cotă RateB (Invariant char 'B' = 0x42)
                SaleTaxCode.VatC => "43",      // Cotă RateC (Invariant char 'C' = 0x43)
                SaleTaxCode.VatD => "44",      // Cotă RateD (Invariant char 'D' = 0x44)
                SaleTaxCode.VatE => "45",      // Cotă RateE (Invariant char 'E' = 0x45)
                SaleTaxCode.VatF => "46",      // Cotă RateF (Invariant char 'F' = 0x46)
                SaleTaxCode.VatG => "47",      // Cotă RateG (Invariant char 'G' = 0x47)
                SaleTaxCode.VatH => "48",      // Cotă RateH (Invariant char 'H' = 0x48)
                _ => throw new ArgumentOutOfRangeException(nameof(taxCode), $"Unsupported tax code: {taxCode}")
            };
        }
    }
}
