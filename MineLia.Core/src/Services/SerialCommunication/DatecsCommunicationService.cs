using System.Linq;
using MineLia.DTOs.App.Responses;
using System.Collections.Generic;
using System.Threading.Tasks;
using MineLia.Models.Texts;
using MineLia.Models.Sales;
using MineLia.Models.Subtotals;
using MineLia.Models.Payments;
using MineLia.Models.BarCodes;
using MineLia.Models.Discounts;
using MineLia.Models.Reports;
using MineLia.Models.Cash;
using MineLia.Models.VatRates;
using MineLia.Models.OpenFiscalReceipts;
using MineLia.Models.OpenNonFiscalReceipts;
using MineLia.Services.SerialCommunication.Interfaces;
using MineLia.Providers.Connection.Interfaces;
using MineLia.System.Constants.Commands;
using MineLia.System.Helpers.CommandGenerators.Datecs;
using MineLia.System.Locators;
using Microsoft.Extensions.Logging;
using System;
using MineLia.System.Exceptions;
using MineLia.System.Constants.ErrorCodes;

namespace MineLia.Services.SerialCommunication
{
    /// <summary>
    /// Datecs protocol implementation.
    /// </summary>
    public class DatecsCommunicationService : ISerialCommunicationService
    {
        private readonly ConnectionProvider _connectionProvider;
        private readonly ILogger<DatecsCommunicationService> _logger;

        public DatecsCommunicationService(ConnectionProvider connectionProvider)
        {
            _connectionProvider = connectionProvider;
            // The logger is resolved through the service locator, not injected, so it must be
            // registered before this class is constructed.
            _logger = ServiceLocator.GetService<ILogger<DatecsCommunicationService>>();
        }

        /// <inheritdoc />
        public async Task<DeviceResponse> OpenNonFiscalReceiptAsync(DeviceSequence sequence, OpenNonFiscalReceipt openNonFiscalReceipt)
        {
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.OPEN_NON_FISCAL_RECEIPT.Code, null);
            return await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.OPEN_NON_FISCAL_RECEIPT.Timeout);
        }

        /// <inheritdoc />
        public async Task<DeviceResponse> CloseNonFiscalReceiptAsync(DeviceSequence sequence)
        {
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.CLOSE_NON_FISCAL_RECEIPT.Code, null);
            return await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.CLOSE_NON_FISCAL_RECEIPT.Timeout);
        }

        /// <inheritdoc />
        public async Task<DeviceResponse> OpenFiscalReceiptAsync(DeviceSequence sequence, OpenFiscalReceipt openFiscalReceipt)
        {
            var data = DatecsCommandDataGenerator.GenerateOpenFiscalReceiptData(openFiscalReceipt);
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.OPEN_FISCAL_RECEIPT.Code, data);
            return await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.OPEN_FISCAL_RECEIPT.Timeout);
        }

        /// <inheritdoc />
        public async Task<DeviceResponse> CloseFiscalReceiptAsync(DeviceSequence sequence)
        {
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.CLOSE_FISCAL_RECEIPT.Code, null);
            return await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.CLOSE_FISCAL_RECEIPT.Timeout);
        }

        /// <inheritdoc />
        public async Task<DeviceResponse> PrintNonFiscalTextAsync(DeviceSequence sequence, Text text)
        {
            var data = DatecsCommandDataGenerator.GenerateTextData(text);
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.PRINT_FREE_NON_FISCAL_TEXT.Code, data);
            return await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.PRINT_FREE_NON_FISCAL_TEXT.Timeout);
        }

        /// <inheritdoc />
        public async Task<DeviceResponse> PrintFiscalTextAsync(DeviceSequence sequence, Text text)
        {
            var data = DatecsCommandDataGenerator.GenerateTextData(text);
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.PRINT_FISCAL_TEXT.Code, data);
            return await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.PRINT_FISCAL_TEXT.Timeout);
        }

        /// <inheritdoc />
        public async Task<DeviceResponse> RegisterFreeSaleAsync(DeviceSequence sequence, FreeSale freeSale)
        {
            var data = DatecsCommandDataGenerator.GenerateFreeSaleData(freeSale);
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.REGISTER_SALE.Code, data);
            return await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.REGISTER_SALE.Timeout);
        }

        /// <inheritdoc />
        /// <remarks>
        /// A PLU sale is implemented by reading the programmed item from the device and
        /// delegating to <see cref="RegisterFreeSaleAsync" /> with its name, price,
        /// department and tax group.
        /// </remarks>
        public async Task<DeviceResponse> RegisterPluSaleAsync(DeviceSequence sequence, PluSale pluSale)
        {
            // PROGRAM_ITEM in READ mode returns the programmed item:
            // 1 VAT group, 2 department, 5 base price, 13 name.
            var readCommand = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.PROGRAM_ITEM.Code, DatecsCommandDataGenerator.GenerateProgramItemReadData(pluSale.PluNumber));
            var itemResponse = await ExecuteAndParseResponseAsync(sequence, readCommand, DatecsCommands.PROGRAM_ITEM.Timeout);

            // Index 13 (the name) is the highest field read below. The last entry is the status
            // block between the final TAB and the ETX, so 14 fields make 15 entries.
            if (itemResponse.ResponseData.Length < 15)
                throw new DeviceException("Invalid PROGRAM_ITEM response: insufficient data fields.", itemResponse.ResponseCode);

            // sale goes through the same flow as a free sale: name + price + department + tax code;
            // PLU sales get the "buc" unit.
            const string unit = "buc";

            // only map codes the SaleTaxCode enum can express (1-8) and fall back to the first
            // enum value for anything else, so an unknown tax group reads as a valid default
            var taxCode = int.TryParse(itemResponse.ResponseData[1], out var parsedTaxCode) && parsedTaxCode >= 1 && parsedTaxCode <= 8
                ? (SaleTaxCode)parsedTaxCode
                : SaleTaxCode.VatA;

            // The price and department are parsed with int.Parse and decimal.Parse, which throw on
            // non-numeric fields instead of falling back like the tax code does. The price is read
            // with the register's '.' decimal point, whatever the machine's culture.
            var freeSaleBuilder = FreeSale.CreateBuilder()
                .ProductName(itemResponse.ResponseData[13])
                .TaxCode(taxCode)
                .Void(pluSale.Void)
                .Price(decimal.Parse(itemResponse.ResponseData[5], global::System.Globalization.CultureInfo.InvariantCulture))
                .Quantity(pluSale.Quantity ?? 1)
                .Department(int.Parse(itemResponse.ResponseData[2]))
                .Unit(unit);

            // A discount is passed on only when both its type and value are set and the type is
            // not None. A value without a type is silently ignored.
            if (pluSale.DiscountType != null && pluSale.DiscountType != DiscountType.None && pluSale.DiscountValue != null)
                freeSaleBuilder.DiscountType(pluSale.DiscountType.Value).DiscountValue(pluSale.DiscountValue.Value);

            var freeSale = freeSaleBuilder.Build();
            // The read and the sale are two commands, so the sequence advances twice for one PLU
            // sale.
            return await RegisterFreeSaleAsync(sequence, freeSale);
        }

        /// <inheritdoc />
        public async Task<DeviceResponse> SubtotalAsync(DeviceSequence sequence, Subtotal subtotal)
        {
            var data = DatecsCommandDataGenerator.GenerateSubtotalData(subtotal);
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.SUBTOTAL.Code, data);
            return await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.SUBTOTAL.Timeout);
        }

        /// <inheritdoc />
        public async Task<DeviceResponse> PaymentAsync(DeviceSequence sequence, Payment payment)
        {
            var data = DatecsCommandDataGenerator.GeneratePaymentData(payment);
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.PAYMENT.Code, data);
            return await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.PAYMENT.Timeout);
        }

        /// <inheritdoc />
        public async Task<DeviceResponse> CancelFiscalReceiptAsync(DeviceSequence sequence)
        {
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.CANCEL_FISCAL_RECEIPT.Code, null);
            return await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.CANCEL_FISCAL_RECEIPT.Timeout);
        }
        /// <inheritdoc />
        public async Task<DeviceResponse> PrintBarCodeAsync(DeviceSequence sequence, BarCode barCode)
        {
            var data = DatecsCommandDataGenerator.GenerateBarCodeData(barCode);
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.PRINT_BAR_CODE.Code, data);
            return await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.PRINT_BAR_CODE.Timeout);
        }

        /// <inheritdoc />
        public async Task<DeviceResponse> ReportZAsync(DeviceSequence sequence)
        {
            // "5A 09" and "58 09" are the hex bytes of "Z" or "X" followed by TAB. The same
            // command code serves both reports, and the letter alone selects zeroing.
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.REPORT_Z_AND_X.Code, "5A 09");
            return await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.REPORT_Z_AND_X.Timeout);
        }

        /// <inheritdoc />
        public async Task<DeviceResponse> ReportXAsync(DeviceSequence sequence)
        {
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.REPORT_Z_AND_X.Code, "58 09");
            return await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.REPORT_Z_AND_X.Timeout);
        }

        /// <summary>
        /// Builds the canonical summary of the daily report (X or Z reading).
        /// </summary>
        /// <remarks>
        /// The payment totals come from the additional daily information command; the VAT class
        /// amounts come from running the X or Z report itself.
        /// </remarks>
        public async Task<DailyReportSummary> GetDailyReportSummaryAsync(DeviceSequence sequence, bool zeroing)
        {
            var summary = new DailyReportSummary { Zeroing = zeroing };

            // additional daily information: the 10 payment-method totals. If the command is
            // unavailable the Payments section is left empty rather than guessed
            try
            {
                // The "30 09" data selects the variant of the additional-information command whose
                // reply is read as ten payment totals.
                var additionalCommand = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.ADDITIONAL_DAILY_INFORMATION.Code, "30 09");
                var paymentTotals = (await ExecuteAndParseResponseAsync(sequence, additionalCommand, DatecsCommands.ADDITIONAL_DAILY_INFORMATION.Timeout)).ResponseData;

                // Exactly ten keys, payment_method1..payment_method10, are always written. Missing
                // trailing fields are passed as null to Normalize, so short replies still produce
                // all ten entries.
                for (var i = 1; i <= 10; i++)
                {
                    var value = i - 1 < paymentTotals.Length ? paymentTotals[i - 1] : null;
                    summary.Payments[$"payment_method{i}"] = ReportAmount.Normalize(value);
                }
            }
            catch (Exception)
            {
                // additional daily information not available - Payments section stays empty
            }

            // report X/Z: VAT classes A-H with the daily turnover
            var xzCommand = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.REPORT_Z_AND_X.Code, zeroing ? "5A 09" : "58 09");
            var xzResponse = await ExecuteAndParseResponseAsync(sequence, xzCommand, DatecsCommands.REPORT_Z_AND_X.Timeout);

            var xzData = xzResponse.ResponseData;

            // Field 0 is the report number, and fields 1..8 hold groups A..H in order. A short
            // reply leaves the report number unset and gives null to Normalize for each missing
            // group.
            if (xzData.Length > 0)
                summary.ReportNumber = xzData[0].Trim();

            string[] groups = { "A", "B", "C", "D", "E", "F", "G", "H" };

            for (var i = 0; i < groups.Length; i++)
            {
                // The group values are offset by one because field 0 is the report number, e.g.
                // xzData[1] is group A and xzData[8] is group H.
                var raw = i + 1 < xzData.Length ? xzData[i + 1] : null;

                summary.TaxGroups[groups[i]] = ReportAmount.Normalize(raw);
            }

            return summary;
        }

        /// <summary>
        /// Reads the VAT groups (active rates and next fiscalization date).
        /// </summary>
        /// <remarks>
        /// The response carries the Z report number, the value of each group A-H and the
        /// next fiscalization date (empty when none).
        /// </remarks>
        public async Task<VatRatesSummary> GetVatRatesAsync(DeviceSequence sequence)
        {
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.READ_VAT_RATES.Code, null);
            var data = (await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.READ_VAT_RATES.Timeout)).ResponseData;

            var summary = new VatRatesSummary();

            if (data.Length > 0)
                summary.ZReportNumber = data[0].Trim();

            string[] groups = { "A", "B", "C", "D", "E", "F", "G", "H" };

            for (var i = 0; i < groups.Length; i++)
            {
                // normalise the raw group value so equivalent formats are treated alike
                var raw = i + 1 < data.Length ? data[i + 1] : null;
                // A null result means the group carries no usable value and it is left out of both
                // Groups and DisabledGroups.
                var value = VatRateValue.Normalize(raw);

                if (value == null)
                    continue;

                // Each group lands in exactly one of DisabledGroups or Groups, never both.
                if (VatRateValue.IsDisabled(value))
                    summary.DisabledGroups.Add(groups[i]);
                else
                    summary.Groups[groups[i]] = value;
            }

            // the next fiscalization date (empty when none)
            if (data.Length > groups.Length + 1)
            {
                var endDate = data[groups.Length + 1].Trim();

                summary.EndDate = string.IsNullOrWhiteSpace(endDate) ? null : endDate;
            }

            return summary;
        }

        /// <summary>
        /// Programs active rate definitions and returns the confirmation summary.
        /// </summary>
        /// <remarks>
        /// The first response field, when numeric, is reported as the remaining number of changes.
        /// </remarks>
        public async Task<VatRatesProgrammingSummary> ProgramVatRatesAsync(DeviceSequence sequence, VatRatesProgramming programming)
        {
            var data = DatecsCommandDataGenerator.GenerateProgramVatRatesData(programming);
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.PROGRAM_VAT_RATES.Code, data);
            var response = await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.PROGRAM_VAT_RATES.Timeout);

            // Confirmed is set unconditionally. Reaching this line already means the device
            // returned code 0, because any other code throws in ExecuteAndParseResponseAsync.
            var summary = new VatRatesProgrammingSummary
            {
                Confirmed = true
            };

            // A missing or non-numeric first field leaves RemainingChanges at its default.
            if (response.ResponseData.Length > 0 && int.TryParse(response.ResponseData[0].Trim(), out var remaining))
                summary.RemainingChanges = remaining;

            return summary;
        }

        /// <summary>
        /// Queries the status of the current fiscal transaction.
        /// </summary>
        public async Task<DeviceResponse> StatusOfTheFiscalTransactionAsync(DeviceSequence sequence)
        {
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.STATUS_OF_THE_FISCAL_TRANSACTION.Code, null);
            return await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.STATUS_OF_THE_FISCAL_TRANSACTION.Timeout);
        }

        /// <summary>
        /// Copies the last fiscal receipt.
        /// </summary>
        public async Task<DeviceResponse> CopyOfLastFiscalReceiptAsync(DeviceSequence sequence)
        {
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.COPY_OF_LAST_FISCAL_RECEIPT.Code, null);
            return await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.COPY_OF_LAST_FISCAL_RECEIPT.Timeout);
        }

        /// <summary>
        /// Prints a fiscal separating line.
        /// </summary>
        public async Task<DeviceResponse> PrintSeparatingLineAsync(DeviceSequence sequence, string type)
        {
            var data = DatecsCommandDataGenerator.GenerateSeparatingLineData(type);
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.PRINT_SEPARATING_LINE.Code, data);
            return await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.PRINT_SEPARATING_LINE.Timeout);
        }

        /// <summary>
        /// Clears the customer display legend.
        /// </summary>
        public async Task<DeviceResponse> ClearDisplayAsync(DeviceSequence sequence)
        {
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.CLEAR_DISPLAY.Code, null);
            return await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.CLEAR_DISPLAY.Timeout);
        }

        /// <summary>
        /// Displays text in the customer display top line.
        /// </summary>
        public async Task<DeviceResponse> DisplayLineOne(DeviceSequence sequence, string text)
        {
            var data = DatecsCommandDataGenerator.GenerateDisplayTextData(text);
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.DISPLAY_UPPER.Code, data);
            return await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.DISPLAY_UPPER.Timeout);
        }

        /// <summary>
        /// Displays text in the customer display bottom line.
        /// </summary>
        public async Task<DeviceResponse> DisplayLineTwo(DeviceSequence sequence, string text)
        {
            var data = DatecsCommandDataGenerator.GenerateDisplayTextData(text);
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.DISPLAY_LOWER.Code, data);
            return await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.DISPLAY_LOWER.Timeout);
        }
        /// <inheritdoc />
        public async Task<DeviceResponse> CashInOutAsync(DeviceSequence sequence, CashInOut cashInOut)
        {
            var data = DatecsCommandDataGenerator.GenerateCashInOutData(cashInOut);
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.CASH_IN_OUT.Code, data);
            return await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.CASH_IN_OUT.Timeout);
        }

        /// <inheritdoc />
        public async Task<DeviceResponse> OpenDrawerAsync(DeviceSequence sequence)
        {
            // The data is passed as hex bytes followed by a TAB, which is the field layout
            // GenerateCommand receives here.
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.OPEN_DRAWER.Code, "30 09");
            return await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.OPEN_DRAWER.Timeout);
        }

        /// <inheritdoc />
        public async Task<DeviceResponse> GetZReportFromFiscalMemoryById(DeviceSequence sequence, int number)
        {
            var data = DatecsCommandDataGenerator.GenerateZReportStructuredInformationData(number);
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.ASK_FOR_Z_REPORT_STRUCUTED_INFORMATION.Code, data);
            return await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.ASK_FOR_Z_REPORT_STRUCUTED_INFORMATION.Timeout);
        }

        /// <inheritdoc />
        public async Task<string> GetDeviceSerialNumberAsync()
        {
            // A fresh sequence starting at 32 is used, so this call does not depend on or advance
            // any caller's sequence.
            var sequence = new DeviceSequence(32);
            var command = DatecsCommandGenerator.GenerateCommand(sequence, DatecsCommands.DEVICE_INFO.Code, "31 09");
            DeviceResponse response = await ExecuteAndParseResponseAsync(sequence, command, DatecsCommands.DEVICE_INFO.Timeout);
            // This assumes the serial number is the first data field. A reply with no data fields
            // after the error code throws IndexOutOfRangeException.
            return response.ResponseData[0];
        }

        /// <inheritdoc />
        public async Task<DeviceResponse> ExecuteAndParseResponseAsync(DeviceSequence sequence, string command, int timeoutSeconds = 3)
        {
            // Parse failures throw a plain Exception, while device error codes throw
            // DeviceException. Callers that catch only DeviceException will let transport and
            // format problems through.
            var response = await _connectionProvider.ExecuteCommandWithResponseAsync(command, timeoutSeconds);
            var parsedResponse = ParseResponse(response);

            if (parsedResponse == null)
            {
                _logger.LogWarning("Datecs: could not parse the device response (length={Length})", response?.Length ?? 0);

                throw new Exception("Failed to parse device response");
            }

            // The sequence is advanced only after a parseable reply, even when that reply carries
            // an error code. A parse failure leaves the sequence unchanged, so the next command
            // reuses the same number.
            sequence.Next();

            // Any non-zero code becomes a DeviceException whose message includes the numeric code,
            // e.g. "... (-111024)", so a successful return always has ResponseCode 0.
            return parsedResponse.ResponseCode == 0 ? parsedResponse : throw new DeviceException($"{DatecsErrorCodes.GetMessage(parsedResponse.ResponseCode)} ({parsedResponse.ResponseCode})", parsedResponse.ResponseCode);
        }

        /// <summary>
        /// Parses the device response string format:
        /// &lt;STX&gt;&lt;LEN1&gt;&lt;LEN2&gt;&lt;SEQ&gt;&lt;CMD&gt;&lt;STATUS1&gt;&lt;STATUS2&gt;&lt;STATUS3&gt;&lt;STATUS4&gt;&lt;STATUS5&gt;[&lt;DATA1&gt;&lt;TAB&gt;...]&lt;ETX&gt;&lt;BCC1&gt;&lt;BCC2&gt;&lt;BCC3&gt;&lt;BCC4&gt;
        /// </summary>
        public static DeviceResponse ParseResponse(string response)
        {
            // Any failure while decoding (odd characters, bad hex, a non-numeric first field) ends
            // in null. Callers treat null as "unparseable", so this method never throws for
            // malformed input.
            try
            {
                // The provider returns the frame as space-separated hex pairs. Spaces are stripped
                // so each byte is exactly two characters, e.g. "01 2C" becomes "012C" and then
                // 0x01, 0x2C.
                var cleanResponse = response.Replace(" ", "");

                // STX(1)+LEN(2)+SEQ(1)+CMD(1)+STATUS(5) = 20 hex chars minimum
                if (cleanResponse.Length < 20)
                    return null;

                // An odd trailing hex character is dropped by the integer division rather than
                // rejected.
                var bytes = new byte[cleanResponse.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = Convert.ToByte(cleanResponse.Substring(i * 2, 2), 16);
                }

                // Data starts at offset 10 (STATUS5 ends at byte 9)
                var dataStart = 10;

                // A frame that ends exactly after STATUS5 carries no error-code field and is
                // treated as unparseable.
                if (bytes.Length <= dataStart)
                    return null;

                // Find ETX (0x05) to determine end of data
                var etxIndex = -1;
                // The scan for ETX starts at the data offset so header or status bytes that happen
                // to equal 0x05 are not taken as the end of data.
                for (int i = dataStart; i < bytes.Length; i++)
                {
                    if (bytes[i] == 0x05) // ETX
                    {
                        etxIndex = i;
                        break;
                    }
                }

                // Without an ETX, every byte after the status block is read as data, including any
                // checksum bytes.
                if (etxIndex < 0)
                    etxIndex = bytes.Length; // fallback: use rest of bytes

                // Split data by TAB (0x09) separator
                var fields = new List<string>();
                var start = dataStart;
                for (int i = dataStart; i < etxIndex; i++)
                {
                    if (bytes[i] == 0x09) // TAB separator
                    {
                        // Empty fields between consecutive TABs are kept as empty strings, so every
                        // later field stays at the index the fixed-index readers in this class use.
                        fields.Add(global::System.Text.Encoding.ASCII.GetString(bytes.AsSpan(start, i - start)));

                        start = i + 1;
                    }
                }

                // Add remaining data (last field before ETX)
                if (start < etxIndex)
                {
                    var lastField = global::System.Text.Encoding.ASCII.GetString(bytes.AsSpan(start, etxIndex - start));
                    fields.Add(lastField);
                }

                if (fields.Count == 0)
                    return null;

                // The first data field is always the device error code; 0 means success. A
                // non-numeric code throws here and is turned into null by the catch.
                var code = int.Parse(fields[0].Trim());

                return new DeviceResponse
                {
                    ResponseCode = code,
                    ResponseData = fields.Skip(1).ToArray() // Everything after the error code
                };
            }
            catch
            {
                return null;
            }
        }
    }
}
