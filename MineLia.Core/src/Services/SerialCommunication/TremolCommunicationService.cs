/*
 * Drives a fiscal printer over a serial connection. Public methods build hex-encoded command
 * frames from a DeviceSequence, a command code and data from the command generators, send them
 * through the shared ConnectionProvider, and parse the hex reply into a DeviceResponse. Every
 * exchange goes through ExecuteAndParseResponseAsync, which advances the caller's sequence after
 * each parsed reply and turns a non-zero response code into a DeviceException. Some operations
 * chain several exchanges on one sequence: reading operator credentials before opening a receipt,
 * reading an article before registering it as a free sale, or reading daily totals before printing
 * a report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MineLia.DTOs.App.Responses;
using MineLia.Models.BarCodes;
using MineLia.Models.Cash;
using MineLia.Models.Discounts;
using MineLia.Models.OpenFiscalReceipts;
using MineLia.Models.OpenNonFiscalReceipts;
using MineLia.Models.Payments;
using MineLia.Models.Reports;
using MineLia.Models.Sales;
using MineLia.Models.Subtotals;
using MineLia.Models.Texts;
using MineLia.Models.VatRates;
using MineLia.Providers.Connection.Interfaces;
using MineLia.Services.SerialCommunication.Interfaces;
using MineLia.System.Constants.Commands;
using MineLia.System.Constants.ErrorCodes;
using MineLia.System.Exceptions;
using MineLia.System.Helpers;
using MineLia.System.Helpers.CommandGenerators.Tremol;

namespace MineLia.Services.SerialCommunication;

/// <summary>
/// Implements the serial service contract for one device type. The class holds no state besides the
/// connection, so the order of exchanges and the sequence counter are entirely the caller's
/// responsibility.
/// </summary>
public class TremolCommunicationService(ConnectionProvider connectionProvider) : ISerialCommunicationService
{
  /// <summary>
  /// The single transport every command is written to. Methods await each exchange before starting
  /// the next, so replies are not interleaved within one call chain.
  /// </summary>
  private readonly ConnectionProvider _connectionProvider = connectionProvider;

  #region Receipts
  public async Task<DeviceResponse> OpenNonFiscalReceiptAsync(DeviceSequence sequence, OpenNonFiscalReceipt openNonFiscalReceipt)
  {
    // Auto-populate operator credentials from device when not provided,
    // since Tremol devices require them in every command.
    if (!openNonFiscalReceipt.OperatorCode.HasValue || string.IsNullOrWhiteSpace(openNonFiscalReceipt.OperatorPassword))
    {
      // Operator 1 is used when no code was given. A given code with a blank password is looked up
      // under that same code.
      int operatorCode = openNonFiscalReceipt.OperatorCode ?? 1;
      // The operator lookup runs on its own sequence starting at 32, not on the caller's. The
      // caller's sequence is then advanced once so its numbering still moves past the extra
      // exchange.
      var seq = new DeviceSequence(32);
      var (code, password) = await ReadOperatorAsync(seq, operatorCode);
      openNonFiscalReceipt.OperatorCode = code;
      openNonFiscalReceipt.OperatorPassword = password;
      sequence.Next();
    }

    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.OPEN_NON_FISCAL_RECEIPT.Code,
      TremolCommandDataGenerator.GenerateOpenNonFiscalReceiptData(openNonFiscalReceipt)
    );
    var result = await ExecuteAndParseResponseAsync(sequence, command, TremolCommands.OPEN_NON_FISCAL_RECEIPT.Timeout);
    // Holds the caller for three seconds after a successful reply before returning. A device error
    // has already thrown by this point, so it skips the wait.
    await Task.Delay(3000);
    return result;
  }

  public async Task<DeviceResponse> CloseNonFiscalReceiptAsync(DeviceSequence sequence)
  {
    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.CLOSE_NON_FISCAL_RECEIPT.Code
    );
    return await ExecuteAndParseResponseAsync(sequence, command, TremolCommands.CLOSE_NON_FISCAL_RECEIPT.Timeout);
  }

  public async Task<DeviceResponse> OpenFiscalReceiptAsync(DeviceSequence sequence, OpenFiscalReceipt openFiscalReceipt)
  {
    // Auto-populate operator credentials from device when not provided,
    // since Tremol devices require them in every command.
    if (!openFiscalReceipt.OperatorCode.HasValue || string.IsNullOrWhiteSpace(openFiscalReceipt.OperatorPassword))
    {
      // Same credential back-fill as the non-fiscal open: code defaults to 1, and the lookup uses
      // a separate sequence while the caller's sequence is stepped once.
      int operatorCode = openFiscalReceipt.OperatorCode ?? 1;
      var seq = new DeviceSequence(32);
      var (code, password) = await ReadOperatorAsync(seq, operatorCode);
      openFiscalReceipt.OperatorCode = code;
      openFiscalReceipt.OperatorPassword = password;
      sequence.Next();
    }

    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.OPEN_FISCAL_RECEIPT.Code,
      TremolCommandDataGenerator.GenerateOpenFiscalReceiptData(openFiscalReceipt)
    );
    return await ExecuteAndParseResponseAsync(sequence, command, TremolCommands.OPEN_FISCAL_RECEIPT.Timeout);
  }

  public async Task<DeviceResponse> CloseFiscalReceiptAsync(DeviceSequence sequence)
  {
    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.CLOSE_FISCAL_RECEIPT.Code
    );
    return await ExecuteAndParseResponseAsync(sequence, command, TremolCommands.CLOSE_FISCAL_RECEIPT.Timeout);
  }

  public async Task<DeviceResponse> PrintNonFiscalTextAsync(DeviceSequence sequence, Text text)
  {
    string data = TremolCommandDataGenerator.GenerateTextData(text);
    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.PRINT_FREE_TEXT.Code,
      data
    );
    return await ExecuteAndParseResponseAsync(sequence, command, TremolCommands.PRINT_FREE_TEXT.Timeout);
  }

  /// <summary>
  /// Builds exactly the same frame as PrintNonFiscalTextAsync. Whether the text lands inside a
  /// fiscal or non-fiscal receipt depends on which receipt is open at the time.
  /// </summary>
  public async Task<DeviceResponse> PrintFiscalTextAsync(DeviceSequence sequence, Text text)
  {
    string data = TremolCommandDataGenerator.GenerateTextData(text);
    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.PRINT_FREE_TEXT.Code,
      data
    );
    return await ExecuteAndParseResponseAsync(sequence, command, TremolCommands.PRINT_FREE_TEXT.Timeout);
  }

  public async Task<string> GetDeviceSerialNumberAsync()
  {
    // Uses a fresh sequence starting at 32, so the call needs no caller state.
    var sequence = new DeviceSequence(32);
    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.READ_FD_NUMBERS.Code
    );

    var response = await ExecuteAndParseResponseAsync(sequence, command, TremolCommands.READ_FD_NUMBERS.Timeout);

    // FD Number is the first element of response fields
    return response.ResponseData[0].Trim();
  }

  #endregion

  #region VAT
  public async Task<VatRatesSummary> GetVatRatesAsync(DeviceSequence sequence)
  {
    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.READ_VAT_RATES.Code
    );

    var response = await ExecuteAndParseResponseAsync(sequence, command, TremolCommands.READ_VAT_RATES.Timeout);
    var data = response.ResponseData;

    var summary = new VatRatesSummary();
    // Reply fields map to groups by position: field 0 is A, field 5 is F. Missing trailing fields
    // are passed to Normalize as null.
    var groups = new[] { "A", "B", "C", "D", "E", "F" };

    for (int i = 0; i < groups.Length; i++)
    {
      string raw = i < data.Length ? data[i] : null;
      string normalized = VatRateValue.Normalize(raw);
      // A group whose normalized value is null appears in neither Groups nor DisabledGroups.
      if (normalized == null)
        continue;

      if (VatRateValue.IsDisabled(normalized))
        summary.DisabledGroups.Add(groups[i]);
      else
        summary.Groups[groups[i]] = normalized;
    }

    return summary;
  }
  #endregion

  #region VAT Rates Programming

  public async Task<VatRatesProgrammingSummary> ProgramVatRatesAsync(DeviceSequence sequence, VatRatesProgramming programming)
  {
    string data = TremolCommandDataGenerator.GenerateProgramVatRatesData(programming);
    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.PROGRAM_VAT_RATES.Code,
      data
    );
    await ExecuteAndParseResponseAsync(sequence, command, TremolCommands.PROGRAM_VAT_RATES.Timeout);

    // The summary carries Confirmed set to false whatever the device answered. A device error
    // still surfaces as the DeviceException thrown by the execute call above.
    return new VatRatesProgrammingSummary
    {
      Confirmed = false
    };
  }

  #endregion

  #region Free Sale
  /// <summary>
  /// Not async, so a failure while generating the data or frame is thrown at the call site rather
  /// than through the returned task.
  /// </summary>
  public Task<DeviceResponse> RegisterFreeSaleAsync(DeviceSequence sequence, FreeSale freeSale)
  {
    string data = TremolCommandDataGenerator.GenerateFreeSaleData(freeSale);
    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.REGISTER_SALE_BY_VAT.Code,
      data
    );
    return ExecuteAndParseResponseAsync(sequence, command, TremolCommands.REGISTER_SALE_BY_VAT.Timeout);
  }

  public async Task<DeviceResponse> RegisterPluSaleAsync(DeviceSequence sequence, PluSale pluSale)
  {
    var (response, _) = await RegisterPluSaleResolvedAsync(sequence, pluSale);
    return response;
  }

  /// <summary>
  /// Two exchanges on one sequence: the article read advances it once, then the sale registration
  /// advances it again. The resolved sale is returned so callers can see the name, price and tax
  /// code actually sent.
  /// </summary>
  public async Task<(DeviceResponse Response, FreeSale ResolvedFreeSale)> RegisterPluSaleResolvedAsync(DeviceSequence sequence, PluSale pluSale)
  {
    var freeSale = await ReadArticleAsFreeSaleAsync(sequence, pluSale);
    var response = await RegisterFreeSaleAsync(sequence, freeSale);
    return (response, freeSale);
  }

  public async Task<FreeSale> ReadArticleAsFreeSaleAsync(DeviceSequence sequence, PluSale pluSale)
  {
    // The PLU number is zero-padded to five digits before hex encoding, so 42 becomes "00042". A
    // fixed hex suffix is then appended to the encoded number.
    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.READ_ARTICLE.Code,
      HexConverter.ConvertTextToHex(
        pluSale.PluNumber.ToString("D5"))
        + " 3B 22"
    );

    var response = await ExecuteAndParseResponseAsync(sequence, command, TremolCommands.READ_ARTICLE.Timeout);

    // Only six fields are required. The department field at index 6 is optional and handled below.
    if (response.ResponseData.Length < 6)
      throw new DeviceException("Invalid READ_ARTICLE response: insufficient data fields.", response.ResponseCode);

    // ResponseData (split by ";"):
    // [0] pluNumber, [1] hasProductName, [2] productName, [3] plu_price, [4] pluQuantity, [5] vatGroup, [6] dept

    string productName = response.ResponseData[2].Trim();
    // Parsed with the invariant culture, so the device's decimal separator is read the same on any
    // host locale. A malformed price throws FormatException out of this method.
    decimal pluPrice = decimal.Parse(response.ResponseData[3], global::System.Globalization.CultureInfo.InvariantCulture);

    // Any tax field outside the listed values falls back to VatA instead of failing.
    SaleTaxCode taxCode = response.ResponseData[5] switch
    {
      "41" => SaleTaxCode.VatA,
      "42" => SaleTaxCode.VatB,
      "43" => SaleTaxCode.VatC,
      "44" => SaleTaxCode.VatD,
      "45" => SaleTaxCode.VatE,
      "46" => SaleTaxCode.VatF,
      "47" => SaleTaxCode.VatG,
      "48" => SaleTaxCode.VatH,
      _ => SaleTaxCode.VatA,
    };

    // Department from ResponseData[6]: raw char 128 and above maps to dept (raw - 128).
    // Anything below 128 or beyond 99 yields 0.
    int department = 0;
    if (response.ResponseData.Length > 6 && response.ResponseData[6].Length > 0)
    {
      // DecodeField keeps a lone byte of 0x80 or above as its raw char code, which makes this
      // arithmetic work. A byte of 133 gives department 5, while 228 and above gives 128 or more,
      // which is reset to 0.
      int raw = response.ResponseData[6][0];
      department = raw >= 128 ? raw - 128 : 0;
      if (department > 99)
        department = 0;
    }

    // Price and tax code come from the device. Void, quantity and discount come from the caller's
    // PLU sale, with quantity defaulting to 1 and the unit fixed.
    var builder = FreeSale.CreateBuilder()
      .ProductName(productName)
      .TaxCode(taxCode)
      .Void(pluSale.Void)
      .Price(pluPrice)
      .Quantity(pluSale.Quantity ?? 1m)
      .Department(department)
      .Unit("buc");

    // The discount is copied only when a type other than None and a value are both present. A
    // value without a type is dropped.
    if (pluSale.DiscountType.HasValue && pluSale.DiscountType != DiscountType.None && pluSale.DiscountValue.HasValue)
    {
      builder.DiscountType(pluSale.DiscountType.Value).DiscountValue(pluSale.DiscountValue.Value);
    }

    return builder.Build();
  }

  #endregion

  #region Subtotal
  public Task<DeviceResponse> SubtotalAsync(DeviceSequence sequence, Subtotal subtotal)
  {
    string data = TremolCommandDataGenerator.GenerateSubtotalData(subtotal);
    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.SUBTOTAL.Code,
      data
    );
    return ExecuteAndParseResponseAsync(sequence, command, TremolCommands.SUBTOTAL.Timeout);
  }

  #endregion

  #region Payment
  public Task<DeviceResponse> PaymentAsync(DeviceSequence sequence, Payment payment)
  {
    string data = TremolCommandDataGenerator.GeneratePaymentData(payment);
    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.PAYMENT.Code,
      data
    );
    return ExecuteAndParseResponseAsync(sequence, command, TremolCommands.PAYMENT.Timeout);
  }

  #endregion

  #region Free Sales Operations
  public Task<DeviceResponse> CancelFiscalReceiptAsync(DeviceSequence sequence)
  {
    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.CANCEL_FISCAL_RECEIPT.Code
    );

    return ExecuteAndParseResponseAsync(sequence, command, TremolCommands.CANCEL_FISCAL_RECEIPT.Timeout);
  }
  #endregion

  #region Barcode
  /// <summary>
  /// The method is not async, so the NotSupportedException is thrown directly at the call site
  /// instead of being carried in a faulted task. No exchange happens and the sequence does not
  /// move.
  /// </summary>
  public Task<DeviceResponse> PrintBarCodeAsync(DeviceSequence sequence, BarCode barCode)
  {
    // Tremol ECR devices do not support barcode printing
    throw new NotSupportedException("Barcode printing is not supported on Tremol ECR devices.");
  }

  #endregion

  #region Z Report & X Report
  public async Task<DeviceResponse> ReportZAsync(DeviceSequence sequence)
  {
    // Z and X reports share one command code. Only this one-character data field selects between
    // them.
    string data = HexConverter.ConvertTextToHex("Z");

    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.REPORT_Z_AND_X.Code,
      data
    );

    return await ExecuteAndParseResponseAsync(sequence, command, TremolCommands.REPORT_Z_AND_X.Timeout);
  }

  public async Task<DeviceResponse> ReportXAsync(DeviceSequence sequence)
  {
    string data = HexConverter.ConvertTextToHex("X");

    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.REPORT_Z_AND_X.Code,
      data
    );
    return await ExecuteAndParseResponseAsync(sequence, command, TremolCommands.REPORT_Z_AND_X.Timeout);
  }

  #endregion

  #region Daily Report Summary
  public async Task<DailyReportSummary> GetDailyReportSummaryAsync(DeviceSequence sequence, bool zeroing)
  {
    // The three reads below each swallow their own failures, so a summary can come back with some
    // parts left at their defaults. The final report command is not guarded, and its failure
    // propagates.
    var summary = new DailyReportSummary { Zeroing = zeroing };

    int? lastReportNumber = null;
    try
    {
      string command = TremolCommandGenerator.GenerateCommand(
        sequence, TremolCommands.READ_LAST_DAILY_REPORT_INFO.Code);
      var response = await ExecuteAndParseResponseAsync(
        sequence, command, TremolCommands.READ_LAST_DAILY_REPORT_INFO.Timeout);
      if (response.ResponseData.Length >= 2)
      {
        // The report number is taken from field 1. A missing or non-numeric field leaves it unset,
        // and ReportNumber is then never assigned.
        if (int.TryParse(response.ResponseData[1].Trim(), out int num))
          lastReportNumber = num;
      }
    }
    catch { }

    try
    {
      string command = TremolCommandGenerator.GenerateCommand(
        sequence, TremolCommands.READ_DAILY_AMOUNTS_BY_VAT.Code);
      var response = await ExecuteAndParseResponseAsync(
        sequence, command, TremolCommands.READ_DAILY_AMOUNTS_BY_VAT.Timeout);

      var groupKeys = new[] { "A", "B", "C", "D", "E", "F" };
      for (int i = 0; i < groupKeys.Length; i++)
      {
        string raw = i < response.ResponseData.Length ? response.ResponseData[i] : null;
        // Groups A to F take reply fields 0 to 5 by position. Missing fields are normalized from
        // null rather than skipped, so every group key is always present.
        summary.TaxGroups[groupKeys[i]] = ReportAmount.Normalize(raw);
      }
    }
    catch { }

    try
    {
      string command = TremolCommandGenerator.GenerateCommand(
        sequence,
        TremolCommands.READ_DAILY_AVAILABLE_AMOUNTS.Code,
        HexConverter.ConvertTextToHex("0"));
      var response = await ExecuteAndParseResponseAsync(
        sequence, command, TremolCommands.READ_DAILY_AVAILABLE_AMOUNTS.Timeout);

      // Payment fields start at index 1, so field 0 of this reply is ignored. Keys payment_method1
      // to payment_method10 are always written, with missing fields normalized from null.
      for (int i = 1; i <= 10; i++)
      {
        string raw = i < response.ResponseData.Length ? response.ResponseData[i] : null;
        summary.Payments[$"payment_method{i}"] = ReportAmount.Normalize(raw);
      }
    }
    catch { }

    // The totals above are read before this report runs, so they reflect the day as it stood
    // before zeroing.
    string reportTypeData = HexConverter.ConvertTextToHex(zeroing ? "Z" : "X");

    string reportCommand = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.REPORT_Z_AND_X.Code,
      reportTypeData
    );
    await ExecuteAndParseResponseAsync(sequence, reportCommand, TremolCommands.REPORT_Z_AND_X.Timeout);

    if (lastReportNumber.HasValue)
      summary.ReportNumber = (zeroing ? lastReportNumber.Value + 1 : lastReportNumber.Value).ToString();

    return summary;
  }
  #endregion

  #region Status Commands
  public Task<DeviceResponse> StatusOfTheFiscalTransactionAsync(DeviceSequence sequence)
  {
    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.STATUS_OF_FISCAL_TRANSACTION.Code
    );

    return ExecuteAndParseResponseAsync(sequence, command, TremolCommands.STATUS_OF_FISCAL_TRANSACTION.Timeout);
  }

  public Task<DeviceResponse> CopyOfLastFiscalReceiptAsync(DeviceSequence sequence)
  {
    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.COPY_OF_LAST_RECEIPT.Code
    );

    return ExecuteAndParseResponseAsync(sequence, command, TremolCommands.COPY_OF_LAST_RECEIPT.Timeout);
  }
  #endregion

  #region Display
  public Task<DeviceResponse> PrintSeparatingLineAsync(DeviceSequence sequence, string type)
  {
    string data = TremolCommandDataGenerator.GenerateSeparatingLineData(type);
    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.PRINT_SEPARATING_LINE.Code,
      data
    );

    return ExecuteAndParseResponseAsync(sequence, command, TremolCommands.PRINT_SEPARATING_LINE.Timeout);
  }

  public Task<DeviceResponse> ClearDisplayAsync(DeviceSequence sequence)
  {
    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.CLEAR_DISPLAY.Code
    );

    return ExecuteAndParseResponseAsync(sequence, command, TremolCommands.CLEAR_DISPLAY.Timeout);
  }

  public Task<DeviceResponse> DisplayLineOne(DeviceSequence sequence, string text)
  {
    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.DISPLAY_LINE_ONE.Code,
      HexConverter.ConvertTextToHex(text.PadRight(20).Substring(0, 20))
    );

    return ExecuteAndParseResponseAsync(sequence, command, TremolCommands.DISPLAY_LINE_ONE.Timeout);
  }

  public Task<DeviceResponse> DisplayLineTwo(DeviceSequence sequence, string text)
  {
    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.DISPLAY_LINE_TWO.Code,
      HexConverter.ConvertTextToHex(text.PadRight(20).Substring(0, 20))
    );

    return ExecuteAndParseResponseAsync(sequence, command, TremolCommands.DISPLAY_LINE_TWO.Timeout);
  }
  #endregion

  #region Cash
  public async Task<DeviceResponse> CashInOutAsync(DeviceSequence sequence, CashInOut cashInOut)
  {
    string data = TremolCommandDataGenerator.GenerateCashInOutData(cashInOut);
    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.CASH_IN_OUT.Code,
      data
    );

    return await ExecuteAndParseResponseAsync(sequence, command, TremolCommands.CASH_IN_OUT.Timeout);
  }

  #endregion

  #region Drawer
  public async Task<DeviceResponse> OpenDrawerAsync(DeviceSequence sequence)
  {
    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.OPEN_DRAWER.Code
    );

    return await ExecuteAndParseResponseAsync(sequence, command, TremolCommands.OPEN_DRAWER.Timeout);
  }

  #endregion
  #region Reports

  public async Task<DeviceResponse> GetZReportFromFiscalMemoryById(DeviceSequence sequence, int number)
  {
    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.ASK_FOR_Z_REPORT_STRUCTURED_INFORMATION.Code,
      TremolCommandDataGenerator.GenerateZReportByIdData(number)
    );
    return await ExecuteAndParseResponseAsync(sequence, command, TremolCommands.ASK_FOR_Z_REPORT_STRUCTURED_INFORMATION.Timeout);
  }

  #endregion

  #region Operator
  public async Task<(int Code, string Password)> ReadOperatorAsync(DeviceSequence sequence, int operatorNumber = 1)
  {
    string command = TremolCommandGenerator.GenerateCommand(
      sequence,
      TremolCommands.READ_OPERATOR.Code,
      HexConverter.ConvertTextToHex($"{operatorNumber}")
    );

    var response = await ExecuteAndParseResponseAsync(sequence, command, TremolCommands.READ_OPERATOR.Timeout);

    // Field 0 must be an integer and field 2 holds the password. A reply with fewer than three
    // fields or a non-numeric code throws here.
    return (
      int.Parse(response.ResponseData[0].Trim()),
      response.ResponseData[2].Trim()
    );
  }
  #endregion

  #region Execute and Parse Response
  public async Task<DeviceResponse> ExecuteAndParseResponseAsync(DeviceSequence sequence, string command, int timeoutSeconds = 3)
  {
    string response = await _connectionProvider.ExecuteCommandWithResponseAsync(command, timeoutSeconds);
    // An unparseable reply throws a plain Exception before the sequence is advanced. The caller's
    // counter then stays where it was.
    DeviceResponse parsedResponse = ParseResponse(response)
      ?? throw new Exception("Failed to parse device response");

    // The sequence advances for any parsed reply, including one carrying an error code. A later
    // command therefore uses the next number even after a DeviceException.
    sequence.Next();
    if (parsedResponse.ResponseCode == 0)
      return parsedResponse;

    throw new DeviceException(
        $"{TremolErrorCodes.GetMessage(parsedResponse.ResponseCode)} ({parsedResponse.ResponseCode})",
        parsedResponse.ResponseCode
    );
  }

  public static DeviceResponse ParseResponse(string response)
  {
    try
    {
      // The reply arrives as space-separated hex pairs. With an odd number of digits, the last
      // digit is dropped by the integer division.
      string cleanResponse = response.Replace(" ", "");
      byte[] allBytes = new byte[cleanResponse.Length / 2];
      for (int i = 0; i < allBytes.Length; i++)
      {
        allBytes[i] = Convert.ToByte(cleanResponse.Substring(i * 2, 2), 16);
      }

      // Find the LAST complete response frame. When async data (SYN) arrives
      // before the response, the accumulated buffer contains multiple frames.
      byte[] bytes = ExtractLastFrame(allBytes);

      // ACK only (no data)
      if (bytes[0] == 0x06)
      {
        // An ACK frame is assumed to carry the error code in its third and fourth bytes, so frames
        // shorter than seven bytes are rejected as unparseable.
        if (bytes.Length < 7)
          return null;

        int errorCode = TremolErrorCodes.BuildErrorCode(bytes[2], bytes[3]);

        return new DeviceResponse
        {
          ResponseCode = errorCode,
          ResponseData = Array.Empty<string>()
        };
      }

      // Full response with data
      if (bytes[0] == 0x02)
      {
        // A data frame always produces response code 0 here. Error codes are only read from
        // ACK-only frames.
        if (bytes.Length < 8)
          return null;

        // Data starts at offset 4
        int dataStart = 4;
        // Locate the terminating LF (0x0A); fall back to the end of the frame
        int lineEnd = -1;
        for (int i = dataStart; i < bytes.Length; i++)
        {
          if (bytes[i] == 0x0A)
          {
            lineEnd = i;
            break;
          }
        }

        if (lineEnd < 0)
          lineEnd = bytes.Length;

        // Data ends two bytes before the LF
        int dataEnd = lineEnd - 2;

        // Covers a frame with no LF as well: lineEnd becomes the frame length, so the last two
        // bytes are still excluded.
        if (dataEnd <= dataStart)
        {
          // No actual data
          return new DeviceResponse
          {
            ResponseCode = 0,
            ResponseData = Array.Empty<string>()
          };
        }

        // Split by semicolons (0x3B) — wire separator used by Tremol devices
        var fields = new List<string>();
        int fieldStart = dataStart;
        for (int i = dataStart; i < dataEnd; i++)
        {
          // Two adjacent separators produce an empty field, so field positions stay aligned with
          // the device's layout.
          if (bytes[i] == 0x3B)
          {
            fields.Add(DecodeField(bytes, fieldStart, i - fieldStart));
            fieldStart = i + 1;
          }
        }
        // A trailing separator adds no empty last field, because fieldStart then equals dataEnd.
        if (fieldStart < dataEnd)
          fields.Add(DecodeField(bytes, fieldStart, dataEnd - fieldStart));

        return new DeviceResponse
        {
          ResponseCode = 0,
          ResponseData = fields.ToArray()
        };
      }

      return null;
    }
    catch (Exception)
    {
      // Any parsing exception, such as a non-hex digit or a short frame index, becomes null.
      // ExecuteAndParseResponseAsync then reports it as a parse failure.
      return null;
    }
  }

  private static string DecodeField(byte[] bytes, int start, int length)
  {
    // A lone byte of 0x80 or above is not valid UTF-8, so its raw value is kept as the char code.
    if (length == 1 && bytes[start] >= 0x80)
      return ((char)bytes[start]).ToString();
    // Longer fields, and single bytes below 0x80, decode as UTF-8. Invalid sequences in longer
    // fields are replaced rather than thrown.
    return Encoding.UTF8.GetString(bytes, start, length);
  }

  /// <summary>
  /// Scans backwards to find the last response frame (starting with
  /// 0x06 ACK or 0x02 STX) in a buffer. When a device sends asynchronous
  /// data (SYN) before the actual response, all data is accumulated into
  /// one string. Only the last frame is the real response to the
  /// command — earlier frames are leftovers.
  /// </summary>
  private static byte[] ExtractLastFrame(byte[] allBytes)
  {
    // Index 0 is never tested, because returning the whole buffer gives the same frame when the
    // only marker sits at the start. The scan stops at the first marker byte found from the end.
    for (int i = allBytes.Length - 1; i > 0; i--)
    {
      if (allBytes[i] == 0x02 || allBytes[i] == 0x06)
      {
        byte[] frame = new byte[allBytes.Length - i];
        Array.Copy(allBytes, i, frame, 0, frame.Length);
        return frame;
      }
    }
    // When no marker exists past index 0, the whole buffer is returned, and ParseResponse judges
    // it by its first byte.
    return allBytes;
  }
  #endregion
}
