using MineLia.Providers.Connection.Interfaces;
using MineLia.DTOs.App.Responses;
using MineLia.Models.BarCodes;
using MineLia.Models.OpenFiscalReceipts;
using MineLia.Models.OpenNonFiscalReceipts;
using MineLia.Models.Payments;
using MineLia.Models.Sales;
using MineLia.Models.Subtotals;
using MineLia.Models.Texts;
using MineLia.Models.VatRates;
using MineLia.Models.Reports;
using MineLia.Models.Cash;
using MineLia.Services.SerialCommunication.Interfaces;
using MineLia.System.Helpers.CommandGenerators.Daisy;
using MineLia.System.Locators;
using MineLia.System.Constants.Commands;
using Microsoft.Extensions.Logging;
using static MineLia.System.Helpers.HexConverter;
using MineLia.System.Exceptions;
using MineLia.Providers.i18n;

namespace MineLia.Services.SerialCommunication;

/// <summary>
/// Handles serial communication with Daisy fiscal devices.
/// Processes command generation, response parsing, and error handling for Daisy protocol.
/// </summary>
public class DaisyCommunicationService : ISerialCommunicationService
{
    private readonly ConnectionProvider _connectionProvider;
    private readonly ILogger<DaisyCommunicationService> _logger;

    /// <summary>
    /// Initializes the Daisy service with a connection provider.
    /// </summary>
    /// <param name="connectionProvider">Connection to fiscal device.</param>
    public DaisyCommunicationService(ConnectionProvider connectionProvider)
    {
        _connectionProvider = connectionProvider;
        // The logger comes from the service locator, so it must be registered before this service
        // is built.
        _logger = ServiceLocator.GetService<ILogger<DaisyCommunicationService>>();
    }

    /// <summary>Opens a non-fiscal receipt.</summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <param name="openNonFiscalReceipt">Receipt header information.</param>
    /// <returns>Device response with receipt details.</returns>
    public async Task<DeviceResponse> OpenNonFiscalReceiptAsync(DeviceSequence sequence, OpenNonFiscalReceipt openNonFiscalReceipt)
    {
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.START_NON_FISCAL_RECEIPT.Code);
        return await ExecuteAndParseResponseAsync(sequence, command, DaisyCommands.START_NON_FISCAL_RECEIPT.Timeout);
    }

    /// <summary>Closes an active non-fiscal receipt.</summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <returns>Device response with closure status.</returns>
    public async Task<DeviceResponse> CloseNonFiscalReceiptAsync(DeviceSequence sequence)
    {
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.END_NON_FISCAL_RECEIPT.Code);
        return await ExecuteAndParseResponseAsync(sequence, command, DaisyCommands.END_NON_FISCAL_RECEIPT.Timeout);
    }

    /// <summary>Opens a fiscal receipt.</summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <param name="openFiscalReceipt">Fiscal receipt data.</param>
    /// <returns>Device response with fiscal receipt details.</returns>
    public async Task<DeviceResponse> OpenFiscalReceiptAsync(DeviceSequence sequence, OpenFiscalReceipt openFiscalReceipt)
    {
        string data = DaisyCommandDataGenerator.GenerateOpenFiscalReceiptData(openFiscalReceipt);
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.START_FISCAL_RECEIPT.Code, data);
        return await ExecuteAndParseResponseAsync(sequence, command, DaisyCommands.START_FISCAL_RECEIPT.Timeout);
    }

    /// <summary>Closes an active fiscal receipt.</summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <returns>Device response with closure status.</returns>
    public async Task<DeviceResponse> CloseFiscalReceiptAsync(DeviceSequence sequence)
    {
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.END_FISCAL_RECEIPT.Code);
        return await ExecuteAndParseResponseAsync(sequence, command, DaisyCommands.END_FISCAL_RECEIPT.Timeout);
    }

    /// <summary>Prints non-fiscal text on receipt.</summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <param name="text">Text to print.</param>
    /// <returns>Device response with print status.</returns>
    public async Task<DeviceResponse> PrintNonFiscalTextAsync(DeviceSequence sequence, Text text)
    {
        string data = DaisyCommandDataGenerator.GenerateTextData(text);
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.PRINT_NON_FISCAL_TEXT.Code, data);
        return await ExecuteAndParseResponseAsync(sequence, command, DaisyCommands.PRINT_NON_FISCAL_TEXT.Timeout);
    }

    /// <summary>Prints fiscal text on receipt.</summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <param name="text">Fiscal text to print.</param>
    /// <returns>Device response with print status.</returns>
    public async Task<DeviceResponse> PrintFiscalTextAsync(DeviceSequence sequence, Text text)
    {
        string data = DaisyCommandDataGenerator.GenerateTextData(text);
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.PRINT_FISCAL_TEXT.Code, data);
        return await ExecuteAndParseResponseAsync(sequence, command, DaisyCommands.PRINT_FISCAL_TEXT.Timeout);
    }

    /// <summary>Registers a free-form sale (unlisted product).</summary>
    /// <remarks>
    /// Not supported by Daisy devices; always throws a <see cref="DeviceException"/>.
    /// </remarks>
    public Task<DeviceResponse> RegisterFreeSaleAsync(DeviceSequence sequence, FreeSale freeSale)
    {
        throw new DeviceException(i18nProvider.GetMessage("DAISY_DOES_NOT_SUPPORT_THIS_OPERATION"));
    }

    /// <summary>Registers a pre-configured product sale (PLU).</summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <param name="pluSale">PLU sale data with code and price.</param>
    /// <returns>Device response with sale status.</returns>
    public async Task<DeviceResponse> RegisterPluSaleAsync(DeviceSequence sequence, PluSale pluSale)
    {
        string data = DaisyCommandDataGenerator.GeneratePluSaleData(pluSale);
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.PLU_SALE.Code, data);
        return await ExecuteAndParseResponseAsync(sequence, command, DaisyCommands.PLU_SALE.Timeout);
    }

    /// <summary>Applies discount or surcharge at sale level.</summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <param name="subtotal">Discount/surcharge amount and type.</param>
    /// <returns>Device response with subtotal status.</returns>
    public async Task<DeviceResponse> SubtotalAsync(DeviceSequence sequence, Subtotal subtotal)
    {
        string data = DaisyCommandDataGenerator.GenerateSubtotalData(subtotal);
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.SUBTOTAL.Code, data);
        return await ExecuteAndParseResponseAsync(sequence, command, DaisyCommands.SUBTOTAL.Timeout);
    }

    /// <summary>Processes payment for current sale.</summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <param name="payment">Payment method, amount, and change type.</param>
    /// <returns>Device response with payment status.</returns>
    public async Task<DeviceResponse> PaymentAsync(DeviceSequence sequence, Payment payment)
    {
        string data = DaisyCommandDataGenerator.GenerateTotalSumData(payment);
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.TOTAL_SUM.Code, data);
        return await ExecuteAndParseResponseAsync(sequence, command, DaisyCommands.TOTAL_SUM.Timeout);
    }

    /// <summary>Processes a payment applying a balance-due calculation.</summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <returns>Device response with payment status.</returns>
    public async Task<DeviceResponse> PaymentWithAutomaticCalculationAsync(DeviceSequence sequence)
    {
        // The data "09" asks the device to compute the amount itself. No payment object is needed
        // here.
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.TOTAL_SUM.Code, "09");
        return await ExecuteAndParseResponseAsync(sequence, command, DaisyCommands.TOTAL_SUM.Timeout);
    }

    /// <summary>Cancels ongoing fiscal receipt transaction.</summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <returns>Device response with cancellation status.</returns>
    public async Task<DeviceResponse> CancelFiscalReceiptAsync(DeviceSequence sequence)
    {
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.CANCEL_FISCAL_RECEIPT.Code);
        return await ExecuteAndParseResponseAsync(sequence, command, DaisyCommands.CANCEL_FISCAL_RECEIPT.Timeout);
    }

    /// <summary>Prints barcode on receipt.</summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <param name="barCode">Barcode with content and symbology type.</param>
    /// <returns>Device response with print status.</returns>
    public async Task<DeviceResponse> PrintBarCodeAsync(DeviceSequence sequence, BarCode barCode)
    {
        string data = DaisyCommandDataGenerator.GenerateBarCodeData(barCode);
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.PRINT_BAR_CODE.Code, data);
        return await ExecuteAndParseResponseAsync(sequence, command, DaisyCommands.PRINT_BAR_CODE.Timeout);
    }

    /// <summary>Generates and prints end-of-day financial report (Z report).</summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <returns>Device response with report status.</returns>
    public async Task<DeviceResponse> ReportZAsync(DeviceSequence sequence)
    {
        // The argument 30 selects the Z (zeroing) variant of the daily report, and 32 selects the
        // X variant below.
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.DAILY_FINANCIAL_REPORT.Code, "30");
        return await ExecuteAndParseResponseAsync(sequence, command, DaisyCommands.DAILY_FINANCIAL_REPORT.Timeout);
    }

    /// <summary>Generates and prints intermediate financial report (X report).</summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <returns>Device response with report status.</returns>
    public async Task<DeviceResponse> ReportXAsync(DeviceSequence sequence)
    {
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.DAILY_FINANCIAL_REPORT.Code, "32");
        return await ExecuteAndParseResponseAsync(sequence, command, DaisyCommands.DAILY_FINANCIAL_REPORT.Timeout);
    }

    /// <summary>
    /// Retrieves a structured daily financial summary (Z or X report) parsed into individual fields.
    /// Reads the 10 payment totals from the current-day information, then sends the daily
    /// financial report with <c>30</c> (Z) or <c>32</c> (X) and maps the report number and the
    /// eight tax-group totals (A–H) onto a <see cref="DailyReportSummary"/>.
    /// </summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <param name="zeroing">When <see langword="true"/>, requests the Z report; otherwise X.</param>
    /// <returns>The parsed report summary.</returns>
    public async Task<DailyReportSummary> GetDailyReportSummaryAsync(DeviceSequence sequence, bool zeroing)
    {
        var summary = new DailyReportSummary { Zeroing = zeroing };

        // The payment counters are optional. Any failure here, including device errors, is
        // swallowed so that the Z/X report below is still issued.
        try
        {
            string countersCommand = DaisyCommandGenerator.GenerateCommand(
                sequence, DaisyCommands.INFORMATION_ABOUT_CURRENT_DAY.Code, ConvertTextToHex("A"));
            var countersResponse = await ExecuteAndParseResponseAsync(
                sequence, countersCommand, DaisyCommands.INFORMATION_ABOUT_CURRENT_DAY.Timeout);
            var counters = countersResponse.ResponseData;
            // Exactly ten payment keys, payment_method1 to payment_method10, are always filled.
            // Missing fields normalize from null, so a short reply still produces all ten keys.
            for (int index = 1; index <= 10; index++)
            {
                string? raw = index - 1 < counters.Length ? counters[index - 1] : null;
                summary.Payments[$"payment_method{index}"] = ReportAmount.Normalize(raw);
            }
        }
        catch (Exception)
        {
            // Un-fetchable payment counters leave the 10 payment fields empty rather than
            // failing the whole report.
        }

        // This prints the report on the device. With zeroing set to true it is a Z report, which
        // is not repeatable.
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.DAILY_FINANCIAL_REPORT.Code, zeroing ? "30" : "32");
        var response = await ExecuteAndParseResponseAsync(
            sequence, command, DaisyCommands.DAILY_FINANCIAL_REPORT.Timeout);
        var data = response.ResponseData;

        // Data fields returned by the daily-financial-report command: report number followed
        // by the eight tax-group totals (A–H).
        if (data.Length > 0)
        {
            summary.ReportNumber = data[0].Trim();
        }

        string[] letters = { "A", "B", "C", "D", "E", "F", "G", "H" };
        for (int index = 0; index < letters.Length; index++)
        {
            // Field 0 is the report number, so tax group A starts at index 1. Missing trailing
            // groups normalize from null.
            string? raw = index + 1 < data.Length ? data[index + 1] : null;
            summary.TaxGroups[letters[index]] = ReportAmount.Normalize(raw);
        }

        return summary;
    }

    /// <summary>
    /// Retrieves the current VAT rates of the printer (tax groups A to H).
    /// Disabled groups are reported in <see cref="VatRatesSummary.DisabledGroups"/> instead of
    /// <see cref="VatRatesSummary.Groups"/>; absent response fields are skipped.
    /// </summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <returns>The VAT rates summary.</returns>
    public async Task<VatRatesSummary> GetVatRatesAsync(DeviceSequence sequence)
    {
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.CURRENT_TAX_RATES.Code);
        var response = await ExecuteAndParseResponseAsync(
            sequence, command, DaisyCommands.CURRENT_TAX_RATES.Timeout);
        var data = response.ResponseData;

        var summary = new VatRatesSummary();
        string[] letters = { "A", "B", "C", "D", "E", "F", "G", "H" };
        for (int index = 0; index < letters.Length; index++)
        {
            // Field index maps directly to a letter (0 to A). Fields that normalize to null are
            // left out of both collections.
            string? value = VatRateValue.Normalize(index < data.Length ? data[index] : null);
            if (value != null)
            {
                if (VatRateValue.IsDisabled(value))
                {
                    summary.DisabledGroups.Add(letters[index]);
                }
                else
                {
                    summary.Groups[letters[index]] = value;
                }
            }
        }
        return summary;
    }

    /// <summary>
    /// Programs the printer's VAT rates.
    /// Builds the message with <see cref="DaisyCommandDataGenerator.GenerateProgramVatRatesData"/>
    /// and sends it. The first response field must be <c>P</c>; otherwise a
    /// <see cref="DeviceException"/> carrying the response code is thrown.
    /// </summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <param name="programming">The VAT rates programming request.</param>
    /// <returns>A confirmed programming summary.</returns>
    public async Task<VatRatesProgrammingSummary> ProgramVatRatesAsync(DeviceSequence sequence, VatRatesProgramming programming)
    {
        string data = DaisyCommandDataGenerator.GenerateProgramVatRatesData(programming);
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.PROGRAM_TAX_RATES.Code, data);
        var response = await ExecuteAndParseResponseAsync(
            sequence, command, DaisyCommands.PROGRAM_TAX_RATES.Timeout);
        // An empty reply is reported as code "F" in the message, while the exception carries the
        // frame's own response code.
        string code = response.ResponseData.Length > 0 ? response.ResponseData[0].Trim() : string.Empty;
        if (!string.Equals(code, "P", StringComparison.OrdinalIgnoreCase))
        {
            throw new DeviceException(i18nProvider.GetMessage("VAT_RATES_PROGRAMMING_REFUSED", code.Length > 0 ? code : "F"), response.ResponseCode);
        }
        return new VatRatesProgrammingSummary { Confirmed = true };
    }

    /// <summary>Retrieves the status of the fiscal transaction.</summary>
    public async Task<DeviceResponse> StatusOfTheFiscalTransactionAsync(DeviceSequence sequence)
    {
        // This sends the fixed argument "54" with the status command.
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.STATUS_OF_THE_FISCAL_TRANSACTION.Code, "54");
        return await ExecuteAndParseResponseAsync(sequence, command, DaisyCommands.STATUS_OF_THE_FISCAL_TRANSACTION.Timeout);
    }

    /// <summary>Reprints the last fiscal receipt; not supported by Daisy devices.</summary>
    public Task<DeviceResponse> CopyOfLastFiscalReceiptAsync(DeviceSequence sequence)
    {
        throw new DeviceException(i18nProvider.GetMessage("DAISY_DOES_NOT_SUPPORT_COPY_OF_LAST_FISCAL_RECEIPT"));
    }

    /// <summary>Prints a separator line on the fiscal receipt (or as non-fiscal text when the fiscal print fails).</summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <param name="type">Separating line type.</param>
    /// <returns>Device response with print status.</returns>
    public async Task<DeviceResponse> PrintSeparatingLineAsync(DeviceSequence sequence, string type)
    {
        // Fetch the printer receipt width so the line fills the receipt.
        string constantsCommand = DaisyCommandGenerator.GenerateCommand(
            sequence,
            DaisyCommands.CONSTANTS_INFORMATION.Code);
        var constantsResponse = await ExecuteAndParseResponseAsync(
            sequence,
            constantsCommand,
            DaisyCommands.CONSTANTS_INFORMATION.Timeout);
        // The receipt width is read from the ninth field (index 8) of the constants reply. A
        // shorter reply, or a non-numeric value, throws before anything is printed.
        int printerWidth = int.Parse(constantsResponse.ResponseData[8]);

        string data = DaisyCommandDataGenerator.GenerateSeparatingLine(type, printerWidth);

        // A failed fiscal text print falls back to a non-fiscal text print.
        string command = DaisyCommandGenerator.GenerateCommand(sequence, DaisyCommands.PRINT_FISCAL_TEXT.Code, data);
        // The fiscal print is tried first. Any failure, including device error codes, retries once
        // as non-fiscal text with the same data, so the line can also be printed when no fiscal
        // receipt is open.
        try
        {
            return await ExecuteAndParseResponseAsync(
                sequence, command, DaisyCommands.PRINT_FISCAL_TEXT.Timeout);
        }
        catch
        {
            command = DaisyCommandGenerator.GenerateCommand(
                sequence, DaisyCommands.PRINT_NON_FISCAL_TEXT.Code, data);
            return await ExecuteAndParseResponseAsync(
                sequence,
                command,
                DaisyCommands.PRINT_NON_FISCAL_TEXT.Timeout);
        }
    }

    /// <summary>Clears the display (line one and line two).</summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <returns>Device response with clear status.</returns>
    public async Task<DeviceResponse> ClearDisplayAsync(DeviceSequence sequence)
    {
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.CLEAR_DISPLAY.Code);
        return await ExecuteAndParseResponseAsync(sequence, command, DaisyCommands.CLEAR_DISPLAY.Timeout);
    }

    /// <summary>Shows text on the display line one.</summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <param name="text">Text to show on the display.</param>
    /// <returns>Device response with display-entry status.</returns>
    public async Task<DeviceResponse> DisplayLineOne(DeviceSequence sequence, string text)
    {
        string data = DaisyCommandDataGenerator.GenerateDisplayTextData(text);
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.DISPLAY_UPPER.Code, data);
        return await ExecuteAndParseResponseAsync(sequence, command, DaisyCommands.DISPLAY_UPPER.Timeout);
    }

    /// <summary>Shows text on the display line two.</summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <param name="text">Text to show on the display.</param>
    /// <returns>Device response with display-entry status.</returns>
    public async Task<DeviceResponse> DisplayLineTwo(DeviceSequence sequence, string text)
    {
        string data = DaisyCommandDataGenerator.GenerateDisplayTextData(text);
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.DISPLAY_LOWER.Code, data);
        return await ExecuteAndParseResponseAsync(sequence, command, DaisyCommands.DISPLAY_LOWER.Timeout);
    }

    /// <summary>Records a cash movement (in or out).</summary>
    public Task<DeviceResponse> CashInOutAsync(DeviceSequence sequence, CashInOut cashInOut)
    {
        throw new DeviceException(i18nProvider.GetMessage("DAISY_DOES_NOT_SUPPORT_CASH_IN_OUT"));
    }

    /// <summary>Opens the cash drawer.</summary>
    public Task<DeviceResponse> OpenDrawerAsync(DeviceSequence sequence)
    {
        throw new DeviceException(i18nProvider.GetMessage("DAISY_DOES_NOT_SUPPORT_OPEN_DRAWER"));
    }

    /// <summary>Prints the Z report associated with indicated order number.</summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <param name="number">Report's order number to get.</param>
    /// <returns>Device response with printing status.</returns>
    public Task<DeviceResponse> GetZReportFromFiscalMemoryById(DeviceSequence sequence, int number)
    {
        throw new DeviceException(i18nProvider.GetMessage("DAISY_DOES_NOT_SUPPORT_GET_Z_REPORT_FROM_FISCAL_MEMORY_BY_ID"));
    }

    /// <summary>Gets device ID number.</summary>
    /// <returns>Device serial number as string.</returns>
    public async Task<string?> GetDeviceSerialNumberAsync()
    {
        // The serial-number read builds its own sequence starting at 32 instead of taking one from
        // the caller.
        var sequence = new DeviceSequence(32);

        // Switch reports to text type before reading the system parameters.
        await SendReportsInTextTypeAsync(sequence);
        // The text-mode call above already advanced the sequence on success. This advances it
        // again before the next command.
        sequence.Next();

        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.PRINT_SYSTEM_PARAMETERS.Code);

        // The report arrives as many framed chunks terminated by CRLF;
        // each chunk contains one data line.
        string response = await _connectionProvider.ExecuteCommandWithBufferedResponseAsync(
            command,
            IsDaisySendDataAsTextResponseComplete,
            DaisyCommands.PRINT_SYSTEM_PARAMETERS.Timeout);

        var reportLines = new List<(int LineNumber, string Text)>();
        int chunkCount = 0;

        // After each chunk the literal "11" is sent to request the next one. The loop ends at the
        // first reply that is not a 1A ... CRLF chunk, and that reply is parsed as the final
        // status frame.
        while (IsDaisyTextReportChunk(response))
        {
            chunkCount++;
            if (TryParseDaisyTextReportChunk(response, out var lineNumber, out var text) && text != null && lineNumber != null)
            {
                reportLines.Add((lineNumber.Value, text));
            }

            response = await _connectionProvider.ExecuteCommandWithBufferedResponseAsync(
                "11",
                IsDaisySendDataAsTextResponseComplete,
                DaisyCommands.PRINT_SYSTEM_PARAMETERS.Timeout);
        }

        var deviceResponse = ParseResponse(response) ?? throw new Exception("Failed to parse final device response");

        if (deviceResponse.ResponseCode != 0)
        {
            // This path did not go through ExecuteAndParseResponseAsync, so the sequence is
            // advanced here before the error-description request.
            sequence.Next();
            string errorDescription = await GetErrorDescriptionAsync(sequence, deviceResponse.ResponseCode);
            throw new DeviceException($"{errorDescription} ({deviceResponse.ResponseCode})", deviceResponse.ResponseCode);
        }

        string? serial = null;
        // The serial is taken from the first report line containing "AMEF NR.", keeping only the
        // digits after the label. Fewer than six digits is treated as not found. For example,
        // "AMEF NR. DT123456" gives "123456".
        var amefLine = reportLines.Select(r => r.Text).FirstOrDefault(t => t.Contains("AMEF NR.", StringComparison.OrdinalIgnoreCase));
        if (amefLine != null)
        {
            int amefIndex = amefLine.IndexOf("AMEF NR.", StringComparison.OrdinalIgnoreCase);
            string amefValue = new string(amefLine[(amefIndex + "AMEF NR.".Length)..].Where(char.IsDigit).ToArray());
            if (amefValue.Length >= 6)
            {
                serial = amefValue;
            }
        }

        // Fallback: first data field of the final response.
        serial ??= deviceResponse.ResponseData.FirstOrDefault() ?? "Unknown";

        return serial;
    }

    /// <summary>Sends a command and parses Daisy's transport response into code + data.</summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <param name="command">Command string to send.</param>
    /// <param name="timeoutSeconds">Read timeout in seconds (defaults to 3).</param>
    /// <returns>Parsed device response.</returns>
    /// <exception cref="Exception">Response parsing failed.</exception>
    public async Task<DeviceResponse> ExecuteAndParseResponseAsync(DeviceSequence sequence, string command, int timeoutSeconds = 3)
    {
        string response;
        try
        {
            response = await _connectionProvider.ExecuteCommandWithBufferedResponseAsync(
                command,
                IsDaisyResponseComplete,
                timeoutSeconds);
        }
        catch (Exception)
        {
            throw;
        }

        var deviceResponse = ParseResponse(response);
        if (deviceResponse == null)
        {
            _logger.LogWarning("Daisy: could not parse the device response {Response}", response);
            throw new Exception("Failed to parse device response");
        }

        // The sequence advances once a frame has parsed, even when it carries an error code, so
        // the error-description request that follows uses a fresh sequence number.
        sequence.Next();

        // A non-zero code costs one more round trip to fetch the device's own text. That text goes
        // into the exception message, and the numeric code is appended in parentheses.
        if (deviceResponse.ResponseCode != 0)
        {
            string errorDescription = await GetErrorDescriptionAsync(sequence, deviceResponse.ResponseCode);
            throw new DeviceException($"{errorDescription} ({deviceResponse.ResponseCode})", deviceResponse.ResponseCode);
        }

        return deviceResponse;
    }

    /// <summary>Parses raw hex response into DeviceResponse.</summary>
    /// <param name="response">Raw hex device response.</param>
    /// <returns>Parsed response or null if invalid.</returns>
    public static DeviceResponse? ParseResponse(string response)
    {
        try
        {
            // Remove spaces if present
            string cleanedResponse = response.Replace(" ", "");
            
            // A frame shorter than 32 hex characters (16 bytes) cannot hold the header, data,
            // separators and status, so it is rejected as unparseable rather than read out of
            // range.
            if (cleanedResponse.Length < 32)
            {
                return null;
            }

            // A leading 01 means the frame starts with a preamble byte, so the data begins two hex
            // characters later (offset 8 instead of 6); both layouts share everything after that
            // point.
            bool isNewFormat = cleanedResponse.StartsWith("01", StringComparison.OrdinalIgnoreCase);
            int dataStartIndex = isNewFormat ? 8 : 6;
            // Everything before the first 05 is data plus status; a frame with no 05 at all yields
            // null. A data byte that happens to be 0x05 would also split here.
            string[] parts = SplitOnByte(cleanedResponse[dataStartIndex..], "05");
            if (parts.Length < 2)
            {
                return null;
            }

            // 04 separates the data field from the status bytes; without it the frame has no
            // status and is treated as invalid.
            string[] dataAndStatus = SplitOnByte(parts[0], "04");
            if (dataAndStatus.Length < 2)
            {
                return null;
            }

            string dataField = dataAndStatus[0];
            string statusField = dataAndStatus[1];

            // Extract error code from status bytes
            int errorCode = 0;
            // The status block is six bytes (12 hex characters). The error code is taken only when
            // all six are present; a shorter status leaves the code at 0, which callers read as
            // success.
            if (statusField.Length >= 12)
            {
                string statusBytes = statusField[..12];
                // The error code is the fourth status byte with its top bit masked off, so it is
                // always 0 to 127. For example, a status byte of 0x85 gives error code 5.
                errorCode = Convert.ToByte(
                    statusBytes.Substring(6, 2),
                    16) & 127;
            }

            // Convert data field from hex to string array
            string[] dataArray = SplitOnByte(dataField, "2C")
                .Select(hex => hex.Length > 0 ? ConvertHexToAscii(hex) : string.Empty)
                .ToArray();

            return new DeviceResponse
            {
                ResponseCode = errorCode,
                ResponseData = dataArray
            };
        }
        catch
        {
            return null;
        }
    }

    private static string[] SplitOnByte(string hex, string separator)
    {
        var parts = new List<string>();
        int start = 0;
        for (int i = 0; i + 1 < hex.Length; i += 2)
        {
            if (hex.Substring(i, 2) == separator)
            {
                parts.Add(hex[start..i]);
                start = i + 2;
            }
        }
        parts.Add(hex[start..]);
        return parts.ToArray();
    }

    private static bool TryParseDaisyTextReportChunk(string response, out int? lineNumber, out string? text)
    {
        lineNumber = null;
        text = null;

        try
        {
            string cleaned = response.Replace(" ", "");
            // Chunks shorter than 24 hex characters, or not starting with the 1A marker, are not
            // parsed at all.
            if (cleaned.Length < 24 || !cleaned.StartsWith("1A", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Offset mapping (chars):
            // 0-1 chunk marker, 2-13 line number, 20 .. -4 payload text.
            string lineNumberHex = cleaned.Substring(2, 12);
            // A line number that does not parse leaves lineNumber null. The caller drops such
            // chunks even when their text decodes.
            if (int.TryParse(ConvertHexToAscii(lineNumberHex), out int parsedLineNumber))
            {
                lineNumber = parsedLineNumber;
            }

            // The last four hex characters are the CRLF terminator and are left out of the
            // payload. If there is nothing between offset 20 and that terminator, the chunk counts
            // as unparsed.
            int payloadEnd = cleaned.Length - 4;
            if (payloadEnd <= 20)
            {
                return false;
            }

            string payloadHex = cleaned.Substring(20, payloadEnd - 20);
            text = ConvertHexToAscii(payloadHex);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private async Task<DeviceResponse> SendReportsInTextTypeAsync(DeviceSequence sequence)
    {
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.SEND_REPORTS_IN_TEXT_TYPE.Code);
        return await ExecuteAndParseResponseAsync(sequence, command, DaisyCommands.SEND_REPORTS_IN_TEXT_TYPE.Timeout);
    }

    /// <summary>
    /// Completion test for text-report chunks, which end in CRLF rather than ETX. A buffer of at
    /// least 34 characters that starts with 01 or 2B also counts as complete, so that a normal
    /// framed reply ends the loop instead of the wait running into the timeout.
    /// </summary>
    private static bool IsDaisySendDataAsTextResponseComplete(string hexBuffer)
    {
        // Frame terminator is CRLF (0x0D 0x0A); response starts with 01 (ACK).
        string cleaned = hexBuffer.Replace(" ", "");
        return cleaned.EndsWith("0D0A", StringComparison.OrdinalIgnoreCase) ||
               (cleaned.Length >= 34 && (cleaned.StartsWith("01", StringComparison.OrdinalIgnoreCase) || cleaned.StartsWith("2B", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Completion test for ordinary command frames. The buffer must hold an ETX (03), be at least
    /// 22 hex characters (11 bytes) long, have a 05 within the ten bytes before that ETX, and
    /// contain a 04 anywhere. Because these are substring checks on hex text, they can also match
    /// inside other bytes.
    /// </summary>
    private static bool IsDaisyResponseComplete(string hexBuffer)
    {
        // Valid Daisy response needs ETX, separator before ETX, and must include control bytes.
        string cleaned = hexBuffer.Replace(" ", "");
        int etxIndex = cleaned.LastIndexOf("03", StringComparison.OrdinalIgnoreCase);
        if (etxIndex < 0)
        {
            return false;
        }

        int minimumLength = 22;
        if (cleaned.Length < minimumLength)
        {
            return false;
        }

        // The window ends at the last 03 and spans at most 20 hex characters (ten bytes) before
        // it. It is clamped at 0 so that a short buffer does not give a negative start index.
        int start = Math.Max(0, etxIndex - 20);
        var tail = cleaned[start..etxIndex];

        return tail.Contains("05", StringComparison.OrdinalIgnoreCase) &&
               cleaned.Contains("04", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A text-report chunk starts with 1A and ends with CRLF. Any other shape is taken as the final
    /// framed response and ends the reading loop.
    /// </summary>
    private static bool IsDaisyTextReportChunk(string response)
    {
        string cleaned = response.Replace(" ", "");
        return cleaned.Length >= 10 &&
               cleaned.StartsWith("1A", StringComparison.OrdinalIgnoreCase) &&
            cleaned.EndsWith("0D0A", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gets description for Daisy error code.
    /// Returns a "could not get description" message if the command execution result cannot be parsed.
    /// </summary>
    /// <param name="sequence">Device sequence number.</param>
    /// <param name="errorNumber">Error number to get description for.</param>
    /// <returns>Error description string.</returns>
    private async Task<string> GetErrorDescriptionAsync(DeviceSequence sequence, int errorNumber)
    {
        string fallbackMessage = i18nProvider.GetMessage(
            "COULD_NOT_GET_ERROR_DESCRIPTION");
        string command = DaisyCommandGenerator.GenerateCommand(
            sequence, DaisyCommands.FD_ERROR_DESCRIPTION.Code, 
            ConvertTextToHex($"{errorNumber}"));
        sequence.Next();
        _logger.LogTrace("Daisy: get-error-description sending {Command}", command);
        try
        {
            string fullResponse = await _connectionProvider.ExecuteCommandWithBufferedResponseAsync(
                command,
                IsDaisyResponseComplete,
                DaisyCommands.FD_ERROR_DESCRIPTION.Timeout);
            _logger.LogTrace("Daisy: get-error-description received {Response}", fullResponse);

            // The raw reply may be hex bytes separated by spaces or dashes, or one unbroken hex
            // string. The unbroken form is cut into two-character bytes below so that both forms
            // are handled the same way.
            string normalized = fullResponse.Replace("-", " ").Trim();
            string[] tokens = normalized
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim())
                .ToArray();

            if (tokens.Length == 0)
            {
                return fallbackMessage;
            }

            if (tokens.Length == 1 && tokens[0].Length % 2 == 0 && tokens[0].Length > 2)
            {
                tokens = Enumerable.Range(0, tokens[0].Length / 2)
                    .Select(i => tokens[0].Substring(i * 2, 2))
                    .ToArray();
            }

            // Text starts after the header bytes: four bytes when the reply begins with the 01
            // preamble, otherwise three. This mirrors the offsets of 8 and 6 hex characters in
            // ParseResponse.
            int dataStartIndex = tokens[0].Equals("01", StringComparison.OrdinalIgnoreCase) ? 4 : 3;
            if (tokens.Length <= dataStartIndex)
            {
                return fallbackMessage;
            }

            // The 04 byte closes the data. If it is missing, or the data between the header and 04
            // is empty, the fallback message is returned.
            int separatorIndex = Array.FindIndex(
                tokens,
                dataStartIndex,
                static t => t.Equals("04", StringComparison.OrdinalIgnoreCase));
            if (separatorIndex <= dataStartIndex)
            {
                return fallbackMessage;
            }

            string[] textChunks = new string(
                    tokens.Skip(dataStartIndex)
                        .Take(separatorIndex - dataStartIndex)
                        .Select(hex => (char)Convert.ToByte(hex, 16))
                        .ToArray())
                .Split(',');

            // The decoded data is comma-separated and the description is its second field. If that
            // field is absent or blank, the fallback message is returned. Errors here never throw,
            // so reporting the original error cannot fail.
            return textChunks.Length < 2 || string.IsNullOrWhiteSpace(textChunks[1])
                ? fallbackMessage
                : textChunks[1];
        }
        catch (Exception)
        {
            return fallbackMessage;
        }
    }
}
