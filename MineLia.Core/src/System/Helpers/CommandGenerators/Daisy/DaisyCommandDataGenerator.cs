/*
 * Builds the data part of Daisy fiscal commands as space-separated hex tokens. Text values go
 * through HexConverter, and numbers are formatted with the invariant culture, so decimals use a
 * point whatever the machine's culture is. Fields are joined with fixed separator tokens. The
 * result is meant to be passed as the data argument of DaisyCommandGenerator.GenerateCommand,
 * which adds the length, sequence, checksum and framing.
 */
using MineLia.Models.BarCodes;
using MineLia.Models.Cash;
using MineLia.Models.Discounts;
using MineLia.Models.OpenFiscalReceipts;
using MineLia.Models.Payments;
using MineLia.Models.Sales;
using MineLia.Models.Subtotals;
using MineLia.Models.Texts;
using MineLia.Models.VatRates;
using MineLia.System.Constants;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MineLia.System.Helpers.CommandGenerators.Daisy;

public static class DaisyCommandDataGenerator
{
    #region SET commands

    public static string GenerateOpenFiscalReceiptData(OpenFiscalReceipt openFiscalReceipt)
    {
        string commandData = "";
        commandData += $"{HexConverter.ConvertTextToHex($"{openFiscalReceipt.OperatorCode}")}";
        commandData += $" 2C";
        // A null password is sent as an empty field, so the 2C separators and the point-of-sale
        // field keep their positions.
        commandData += $" {HexConverter.ConvertTextToHex(openFiscalReceipt.OperatorPassword ?? "")}";
        commandData += $" 2C";
        commandData += $" {HexConverter.ConvertTextToHex($"{openFiscalReceipt.PointOfSaleNumber}")}";

       return commandData;
    }

    public static string GenerateSubtotalData(Subtotal subtotal)
    {
        string commandData = "";
        // The print flag is 31 only when Print is true. Null and false both give 30, and the
        // display flag follows the same rule.
        commandData += $"{(subtotal.Print is null or false ? "30" : "31")}";
        commandData += $"{(subtotal.Display is null or false ? " 30" : " 31")}";

        // The discount block is written only when both the type and the value are present. If
        // either is missing, only the two flag tokens are sent.
        if (subtotal.DiscountType.HasValue && subtotal.DiscountValue != null)
        {
            // Percentage adjustments use the 2C prefix and sum adjustments use 24. A discount adds
            // 2D after the prefix, while a surcharge does not.
            switch (subtotal.DiscountType.Value)
            {
                case DiscountType.DiscountByPercentage:
                    commandData += $" 2C 2D";
                    break;
                case DiscountType.DiscountBySum:
                    commandData += $" 24 2D";
                    break;
                case DiscountType.SurchargeByPercentage:
                    commandData += $" 2C";
                    break;
                case DiscountType.SurchargeBySum:
                    commandData += $" 24";
                    break;
            }
            commandData += $" {HexConverter.ConvertTextToHex(FormattableString.Invariant($"{subtotal.DiscountValue}"))}";
        }

        return commandData;
    }

    public static string GeneratePluSaleData(PluSale pluSale)
    {
        string commandData = "";

        // A voided sale is marked by a leading 2D token, placed before the PLU number.
        if (pluSale.Void)
        {
            commandData += "2D ";
        }

        commandData += HexConverter.ConvertTextToHex($"{pluSale.PluNumber}");
        // The quantity follows a 2A token and is formatted invariantly, so 1.5 is sent as "1.5"
        // even under a comma-decimal culture.
        commandData += $" 2A {HexConverter.ConvertTextToHex(FormattableString.Invariant($"{pluSale.Quantity}"))}";
        if (pluSale.DiscountType.HasValue && pluSale.DiscountValue != null)
        {
            switch (pluSale.DiscountType.Value)
            {
                case DiscountType.DiscountByPercentage:
                    commandData += $" 2C 2D";
                    break;
                case DiscountType.DiscountBySum:
                    commandData += $" 24 2D";
                    break;
                case DiscountType.SurchargeByPercentage:
                    commandData += $" 2C";
                    break;
                case DiscountType.SurchargeBySum:
                    commandData += $" 24";
                    break;
            }
            commandData += $" {HexConverter.ConvertTextToHex(FormattableString.Invariant($"{pluSale.DiscountValue}"))}";
        }

        return commandData;
    }

    public static string GenerateTotalSumData(Payment payment)
    {
        string commandData = "";
        // The payment block starts with a 09 token, followed by the mode, a 2C separator and the
        // amount.
        commandData += $"09";
        commandData += $" {HexConverter.ConvertTextToHex($"{payment.PaymentMode}")}";
        commandData += $" 2C";
        commandData += $" {HexConverter.ConvertTextToHex(FormattableString.Invariant($"{payment.Amount}"))}";

        return commandData;
    }

    public static string GenerateTextData(Text text)
    {
        string commandData = "";
        commandData += $"{HexConverter.ConvertTextToHex(text.Message)}";

        return commandData;
    }

    #endregion

    #region PRINT commands

    public static string GenerateBarCodeData(BarCode barCode)
    {
        string commandData = "";

        commandData +=
            $"{HexConverter.ConvertTextToHex($"{barCode.GetTypeForDaisy()}")}";
        commandData += $" 2C {HexConverter.ConvertTextToHex(barCode.Data)}";
        // The options block is added only when at least one option is set. It is written after a
        // tab, with options separated by commas. Unset options are sent as empty fields, so each
        // option keeps its position in the list.
        if (barCode.Position is not null || barCode.Scale is not null || barCode.Height is not null || barCode.PrintText is not null)
        {
            List<string> options = [];
            // Position is sent as its enum's integer value. For example, if only Height is set,
            // the result is 09 followed by two empty fields, the height and one more empty field.
            options.Add(barCode.Position is not null ? HexConverter.ConvertTextToHex($"{(int)barCode.Position}") : "");
            options.Add(barCode.Scale is not null ? HexConverter.ConvertTextToHex($"{barCode.Scale}") : "");
            options.Add(barCode.Height is not null ? HexConverter.ConvertTextToHex($"{barCode.Height}") : "");
            // PrintText is sent as the flag token 31 or 30, not as hex-converted text.
            options.Add(barCode.PrintText is not null ? (barCode.PrintText.Value ? "31" : "30") : "");
            commandData += $" 09 {string.Join(" 2C ", options)}";
        }

        return commandData;
    }

    public static string GenerateDisplayTextData(string text)
    {
        string commandData = "";
        commandData += $"{HexConverter.ConvertTextToHex(text)}";

        return commandData;
    }

    #endregion

    #region PROGRAM commands

    public static string GenerateProgramVatRatesData(VatRatesProgramming programming)
    {
        string data = "";

        // Groups are written in DaisyGroups order. Each rate has two decimals, so 21 becomes
        // "21.00".
        foreach (var group in VatRatesProgramming.DaisyGroups)
        {
            // A group with no rate set is sent as -1.00.
            var rate = programming.RateFor(group) ?? -1.00m;
            // Only the first rate has no leading separator, so n groups give n - 1 separators.
            data += (data.Length == 0 ? "" : " 2C ") + HexConverter.ConvertTextToHex(rate.ToString("0.00", CultureInfo.InvariantCulture));
        }

        return data;
    }

    public static string GenerateSeparatingLine(string type, int lineCharacterCount)
    {
        string text;
        // Types "1" to "4" pick a pattern. Any other value, including null, falls to the default,
        // which draws the same '=' line as "3".
        switch (type)
        {
            case "1":
                // A negative count throws ArgumentOutOfRangeException here and for types "2" and
                // "3". Type "4" ignores the count's sign.
                text = new string('-', lineCharacterCount);
                break;
            case "2":
                text = BuildAlternatingLine(lineCharacterCount);
                break;
            case "3":
                text = new string('=', lineCharacterCount);
                break;
            case "4":
                text = BuildFixedTextLine(lineCharacterCount);
                break;
            default:
                text = new string('=', lineCharacterCount);
                break;
        }

        // The line is built as text here and then hex-encoded as a whole.
        return HexConverter.ConvertTextToHex(text);
    }

    private static string BuildAlternatingLine(int length)
    {
        var builder = new StringBuilder(length);
        for (int i = 0; i < length; i++)
        {
            // Even positions get '-' and odd positions get a space, so a length of 5 gives "- -
            // -".
            builder.Append(i % 2 == 0 ? '-' : ' ');
        }

        return builder.ToString();
    }

    private static string BuildFixedTextLine(int length)
    {
        // Returns the longest of three fixed texts that fits, which are 10, 21 and 27 characters
        // long. For example, a count of 24 gives the 21-character text. Below 10, the 10-character
        // text is still returned and is longer than the line.
        if (length < 21)
        {
            return "FARA PLATA";
        }

        if (length < 27)
        {
            return "NU SE DATOREAZA PLATA";
        }

        return "NU SE DATOREAZA NICIO PLATA";
    }

    #endregion
}
