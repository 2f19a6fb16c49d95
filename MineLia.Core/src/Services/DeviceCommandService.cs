/*
 * Turns each receipt, report, display, cash and VAT request into calls on the started serial
 * communication service, and gives back a localized message, a raw device response or a structured
 * summary. Most calls go through RunCommand, which retries once on TREMOL registers and can add a
 * settle delay after each frame. One DeviceSequence instance is passed to every command. It is
 * reset once a receipt has been closed or cancelled, and a few reads advance it with Next.
 * Receipt-printing methods send a fixed order of steps: open, items, subtotal, payment, close. On
 * TREMOL the full fiscal receipt also reads the transaction status and the close response to
 * report totals, the VAT breakdown and the receipt number.
 */
using MineLia.Models.BarCodes;
using MineLia.Models.Cash;
using MineLia.Models.Display;
using MineLia.Models.Legacy;
using MineLia.Models.OpenFiscalReceipts;
using MineLia.Models.OpenNonFiscalReceipts;
using MineLia.Models.Payments;
using MineLia.Models.Receipts;
using MineLia.Models.Reports;
using MineLia.Models.Sales;
using MineLia.Models.Subtotals;
using MineLia.Models.Texts;
using MineLia.Models.VatRates;
using MineLia.Services;
using MineLia.Services.SerialCommunication;
using MineLia.Services.VatRates;
using MineLia.System.Constants;
using MineLia.System.Constants.Enums;
using MineLia.System.Exceptions;
using MineLia.System.Helpers;
using MineLia.System.Locators;
using MineLia.Providers.i18n;
using MineLia.DTOs.App.Responses;

namespace MineLia.Services;

public class DeviceCommandService : IDisposable
{
    // Tremol `Status` response indices that hold the per-VAT-group totals of the open receipt,
    // the finalized-payment flag and (in the close response) the receipt number.
    private static readonly int[] TremolStatusVatIndices = [2, 3, 4, 14, 15, 16, 17, 18];
    private const int TremolStatusFinalizedPaymentIndex = 9;
    internal const int TremolStatusReceiptNumberIndex = 19;

    /// <summary>
    /// Every command this instance sends shares this sequence object. It is built with 32 as its
    /// argument. Closing or cancelling a receipt calls Reset. Reads that call Next afterwards keep
    /// it in step with the device.
    /// </summary>
    private readonly DeviceSequence _sequence = new(32);

    public async Task<string> OpenNonFiscalReceiptAsync(Models.OpenNonFiscalReceipts.OpenNonFiscalReceipt? openNonFiscalReceipt)
    {
        // The started check runs first in each public method, so a missing service throws before
        // any serial traffic.
        CheckCommunicationServiceStarted();

        await RunCommand(() => MauiProgram.SerialCommunicationService!.OpenNonFiscalReceiptAsync(_sequence, openNonFiscalReceipt));

        // The device response is thrown away here; the caller only receives the localized
        // confirmation text.
        return i18nProvider.GetMessage("NON_FISCAL_RECEIPT_OPENED_SUCCESSFULLY");
    }

    public async Task<string> PrintNonFiscalTextAsync(Text? text)
    {
        CheckCommunicationServiceStarted();

        await RunCommand(() => MauiProgram.SerialCommunicationService!.PrintNonFiscalTextAsync(_sequence, text));

        return i18nProvider.GetMessage("NON_FISCAL_TEXT_PRINTED_SUCCESSFULLY");
    }

    public async Task<string> CloseNonFiscalReceiptAsync()
    {
        CheckCommunicationServiceStarted();

        await RunCommand(() => MauiProgram.SerialCommunicationService!.CloseNonFiscalReceiptAsync(_sequence));
        // Reset only runs if the close did not throw, so a failed close leaves the sequence where
        // it was.
        _sequence.Reset();

        return i18nProvider.GetMessage("NON_FISCAL_RECEIPT_CLOSED_SUCCESSFULLY");
    }

    public async Task<string> CancelNonFiscalReceiptAsync()
    {
        CheckCommunicationServiceStarted();
        
        await RunCommand(() => MauiProgram.SerialCommunicationService!.CloseNonFiscalReceiptAsync(_sequence));
        _sequence.Reset();

        return i18nProvider.GetMessage("NON_FISCAL_RECEIPT_CANCELLED_SUCCESSFULLY");
    }

    /// <summary>
    /// Aborts the command when the machine has no usable VAT groups, or when the VAT group
    /// a sale item uses isn't among the machine's usable groups. When no usable groups are
    /// reported at all, the check is skipped.
    /// </summary>
    private static async Task EnsureVatRatesAllowAsync(params SaleTaxCode[] taxCodes)
    {
        // A null result enforces nothing. An empty map refuses every command, whichever tax codes
        // were passed.
        var usableGroups = await ServiceLocator.GetService<VatRates.VatRatesService>().GetUsableGroupsAsync();
        
        if (usableGroups is null) 
            return;
        
        if (usableGroups.Count is 0)
            throw new InvalidValueException(i18nProvider.GetMessage("CASH_REGISTER_VAT_RATES_NOT_CONFIGURED",
                AllowedVatRates.Describe()));

        // Each tax code is turned into its group letter, and that letter must be a key of the
        // usable-group map. The first missing letter throws an exception naming the group. With no
        // tax codes, only the empty-map check applies.
        foreach (var taxCode in taxCodes)
        {
            var group = VatRatesCompliance.GroupLetter(taxCode);
            if (usableGroups.ContainsKey(group)) 
                continue;
            
            throw new InvalidValueException(i18nProvider.GetMessage("CASH_REGISTER_VAT_GROUP_NOT_ALLOWED", group,
                AllowedVatRates.Describe()));
        }
    }

    /// <summary>The free-sale tax codes used by a receipt's free-sale items (PLU
    /// items carry their VAT mark at registration time, so they're never listed here).</summary>
    private static SaleTaxCode[] FreeSaleTaxCodes(IEnumerable<ReceiptItem> receiptItems) =>
        receiptItems.Where(item => item.Type == ReceiptItemType.FreeSale)
            .Select(item => ((FreeSale)item.Sale!).TaxCode)
            .ToArray();

    public async Task<string> OpenFiscalReceiptAsync(OpenFiscalReceipt openFiscalReceipt)
    {
        CheckCommunicationServiceStarted();

        // Called with no tax codes, so this refuses the receipt only when the machine reports an
        // empty set of usable VAT groups.
        await EnsureVatRatesAllowAsync();
        
        await RunCommand(() => MauiProgram.SerialCommunicationService!.OpenFiscalReceiptAsync(_sequence, openFiscalReceipt));

        return i18nProvider.GetMessage("FISCAL_RECEIPT_OPENED_SUCCESSFULLY");
    }

    public async Task<string> PrintFiscalTextAsync(Text text)
    {
        CheckCommunicationServiceStarted();

        await RunCommand(() => MauiProgram.SerialCommunicationService!.PrintFiscalTextAsync(_sequence, text));

        return i18nProvider.GetMessage("FISCAL_TEXT_PRINTED_SUCCESSFULLY");
    }
    
    public async Task<string> RegisterFreeSaleAsync(FreeSale freeSale)
    {
        CheckCommunicationServiceStarted();

        // The sale's VAT group must be usable on the machine.
        await EnsureVatRatesAllowAsync(freeSale.TaxCode);
        
        await RunCommand(() => MauiProgram.SerialCommunicationService!.RegisterFreeSaleAsync(_sequence, freeSale));

        return i18nProvider.GetMessage("SALE_REGISTERED_SUCCESSFULLY");
    }

    public async Task<string> RegisterPluSaleAsync(PluSale pluSale)
    {
        CheckCommunicationServiceStarted();

        // No VAT check runs here, unlike RegisterFreeSaleAsync; the PLU carries its own VAT mark.
        await RunCommand(() => MauiProgram.SerialCommunicationService!.RegisterPluSaleAsync(_sequence, pluSale));

        return i18nProvider.GetMessage("SALE_REGISTERED_SUCCESSFULLY");
    }

    public async Task<string> SubtotalAsync(Subtotal subtotal)
    {
        CheckCommunicationServiceStarted();
        
        await RunCommand(() => MauiProgram.SerialCommunicationService!.SubtotalAsync(_sequence, subtotal));

        return i18nProvider.GetMessage("SUBTOTAL_REGISTERED_SUCCESSFULLY");
    }

    public async Task<string> PaymentAsync(Payment payment)
    {
        CheckCommunicationServiceStarted();
        
        await RunCommand(() => MauiProgram.SerialCommunicationService!.PaymentAsync(_sequence, payment));

        return i18nProvider.GetMessage("PAYMENT_REGISTERED_SUCCESSFULLY");
    }

    public async Task<string> CloseFiscalReceiptAsync()
    {
        CheckCommunicationServiceStarted();
        
        await RunCommand(() => MauiProgram.SerialCommunicationService!.CloseFiscalReceiptAsync(_sequence));
        // Reset runs after a successful close so the next receipt starts from a fresh sequence.
        _sequence.Reset();

        return i18nProvider.GetMessage("FISCAL_RECEIPT_CLOSED_SUCCESSFULLY");
    }

    public async Task<string> CancelFiscalReceiptAsync()
    {
        CheckCommunicationServiceStarted();
        
        await RunCommand(() => MauiProgram.SerialCommunicationService!.CancelFiscalReceiptAsync(_sequence));
        // A cancel ends the receipt just like a close, so the sequence is reset here too.
        _sequence.Reset();

        return i18nProvider.GetMessage("FISCAL_RECEIPT_CANCELLED_SUCCESSFULLY");
    }
    
    public async Task<string> PrintBarCodeAsync(BarCode barCode)
    {
        CheckCommunicationServiceStarted();
        
        await RunCommand(() => MauiProgram.SerialCommunicationService!.PrintBarCodeAsync(_sequence, barCode));

        return i18nProvider.GetMessage("BAR_CODE_PRINTED_SUCCESSFULLY");
    }
    
    public async Task<string> PrintNonFiscalReceiptAsync(NonFiscalReceipt nonFiscalReceipt)
    {
        CheckCommunicationServiceStarted();

        // Every step before the close passes true, so TREMOL registers get the settle delay
        // between frames. If any step throws, the method exits and no close command is sent.
        await RunCommand(() => MauiProgram.SerialCommunicationService!.OpenNonFiscalReceiptAsync(_sequence, nonFiscalReceipt.OpenNonFiscalReceipt), true);
        
        foreach (var receiptItem in nonFiscalReceipt.NonFiscalReceiptItems)
        {
            // Item types that no case lists are skipped without sending anything.
            switch (receiptItem.Type)
            {
                case NonFiscalReceiptItemType.Text:
                    await RunCommand(() => MauiProgram.SerialCommunicationService!.PrintNonFiscalTextAsync(_sequence, receiptItem.Text), true);
                    break;
                case NonFiscalReceiptItemType.BarCode:
                    await RunCommand(() => MauiProgram.SerialCommunicationService!.PrintBarCodeAsync(_sequence, receiptItem.BarCode), true);
                    break;
                case NonFiscalReceiptItemType.SeparatingLine:
                    await RunCommand(() => MauiProgram.SerialCommunicationService!.PrintSeparatingLineAsync(_sequence, receiptItem.SeparatingLineType!.ToString()), true);
                    break;
            }
        }

        // The close passes no settle flag, so TREMOL gets no delay after it; the sequence is reset
        // only if the close succeeds.
        await RunCommand(() => MauiProgram.SerialCommunicationService!.CloseNonFiscalReceiptAsync(_sequence));
        _sequence.Reset();

        return i18nProvider.GetMessage("NON_FISCAL_RECEIPT_PRINTED_SUCCESSFULLY");
    }

    /// <summary>
    /// Sends one complete fiscal receipt in this order: VAT check, open, each item, subtotal,
    /// payments, then on TREMOL the status reads, then close and reset. An exception at any step
    /// leaves the method before the close.
    /// </summary>
    public async Task<PrintFiscalReceiptResult> PrintFiscalReceiptAsync(Receipt receipt)
    {
        CheckCommunicationServiceStarted();

        // Every free-sale item's VAT group must be usable on the machine — checked up front
        // so nothing is printed when it would be rejected. PLU items carry their VAT mark
        // from the item and aren't checked here.
        await EnsureVatRatesAllowAsync(FreeSaleTaxCodes(receipt.ReceiptItems));

        // The brand is resolved once here, so the PLU branch and the reads after payment use the
        // same brand for the whole receipt.
        var isTremol = CashRegisterTypeResolver.Resolve() is CashRegisterType.Tremol;
        var resolvedPluItems = new List<ResolvedPluItem>();

        await RunCommand(() => MauiProgram.SerialCommunicationService!.OpenFiscalReceiptAsync(_sequence, receipt.OpenFiscalReceipt), true);

        // Items are sent in list order, which is the order they appear on the receipt.
        foreach (var receiptItem in receipt.ReceiptItems)
        {
            switch (receiptItem.Type)
            {
                case ReceiptItemType.Text:
                    await RunCommand(() => MauiProgram.SerialCommunicationService!.PrintFiscalTextAsync(_sequence, receiptItem.Text), true);
                    break;
                case ReceiptItemType.FreeSale:
                    // The item's Sale must be a FreeSale; any other type makes this cast throw
                    // after the receipt is already open.
                    await RunCommand(() => MauiProgram.SerialCommunicationService!.RegisterFreeSaleAsync(_sequence, (FreeSale)receiptItem.Sale!), true);
                    break;
                // The pattern also binds the service as TremolCommunicationService. When the brand
                // is TREMOL but the service is of another type, the when clause fails and the
                // plain PluSale case below handles the item.
                case ReceiptItemType.PluSale when isTremol && MauiProgram.SerialCommunicationService is TremolCommunicationService tremol:
                {
                    // Tremol PLU sales: register the stored item and remember the data the
                    // machine resolved for it, so it is returned with the result.
                    var pluSale = (PluSale)receiptItem.Sale!;
                    FreeSale? resolved = null;
                    // The lambda writes the resolved sale into a local so that RunCommand can
                    // still return a DeviceResponse. On a TREMOL retry, the second attempt
                    // overwrites the value.
                    await RunCommand(async () =>
                    {
                        var (response, freeSale) = await tremol.RegisterPluSaleResolvedAsync(_sequence, pluSale);
                        resolved = freeSale;
                        return response;
                    }, true);

                    // continue moves to the next receipt item. The PLU sale has still been sent,
                    // but it is left out of PluItems.
                    if (resolved is null)
                        continue;

                    resolvedPluItems.Add(BuildResolvedPluItem(pluSale.PluNumber, resolved));
                    break;
                }
                case ReceiptItemType.PluSale:
                    await RunCommand(() => MauiProgram.SerialCommunicationService!.RegisterPluSaleAsync(_sequence, (PluSale)receiptItem.Sale!), true);
                    break;
                case ReceiptItemType.BarCode:
                    await RunCommand(() => MauiProgram.SerialCommunicationService!.PrintBarCodeAsync(_sequence, receiptItem.BarCode), true);
                    break;
                case ReceiptItemType.SeparatingLine:
                    await RunCommand(() => MauiProgram.SerialCommunicationService!.PrintSeparatingLineAsync(_sequence, receiptItem.SeparatingLineType!.ToString()), true);
                    break;
            }
        }

        // The subtotal response is kept because on TREMOL its first field becomes the Subtotal of
        // the result.
        var subtotalResponse = await RunCommand(() => MauiProgram.SerialCommunicationService!.SubtotalAsync(_sequence, receipt.Subtotal!), true);

        // A non-null list sends its payments in order, and an empty list sends no payment at all.
        // Only a null list triggers the automatic payment.
        if (receipt.Payments is not null)
        {
            foreach (var payment in receipt.Payments)
            {
                await RunCommand(() => MauiProgram.SerialCommunicationService!.PaymentAsync(_sequence, payment), true);
            }
        }
        else
        {
            await HandleUniversalAutomaticPayment();
        }
        
        // These values stay null for brands other than TREMOL, so only TREMOL results carry them.
        decimal? subtotalValue = null;
        decimal? total = null;
        IReadOnlyDictionary<string, decimal>? vatBreakdown = null;
        string? receiptNumber = null;
        bool? paymentFinalized = null;

        if (isTremol)
        {
            subtotalValue = ParseTremolSubtotalValue(subtotalResponse);

            // The status is read after payment and before close. If the read fails, the totals
            // stay null and the receipt is still closed.
            var status = await TryReadFiscalStatusAsync();
            if (status is not null)
            {
                (total, vatBreakdown) = SumTremolVatGroups(status);
                // A missing field 9 gives null, and null never equals "1", so the flag is false
                // rather than null whenever a status was read.
                paymentFinalized = ReadTremolField(status, TremolStatusFinalizedPaymentIndex)?.Trim() == "1";
            }
        }

        // The close response is kept because on TREMOL it carries the receipt number field.
        var closeResponse = await RunCommand(() => MauiProgram.SerialCommunicationService!.CloseFiscalReceiptAsync(_sequence));

        if (isTremol)
            receiptNumber = ReadTremolField(closeResponse, TremolStatusReceiptNumberIndex)?.Trim();

        // The sequence is reset only after the close succeeded and the receipt number was read.
        _sequence.Reset();

        // A blank receipt number becomes null, and an empty PLU list becomes null.
        // DebugCloseFields exposes the raw close fields only for TREMOL. PrintedAt is the UTC time
        // taken after the close.
        return new PrintFiscalReceiptResult
        {
            Message = i18nProvider.GetMessage("RECEIPT_PRINTED_SUCCESSFULLY"),
            ReceiptNumber = string.IsNullOrWhiteSpace(receiptNumber) ? null : receiptNumber,
            Subtotal = subtotalValue,
            Total = total,
            PaymentFinalized = paymentFinalized,
            VatBreakdown = vatBreakdown,
            PluItems = resolvedPluItems.Count > 0 ? resolvedPluItems : null,
            PrintedAt = DateTime.UtcNow,
            DebugCloseFields = isTremol ? closeResponse.ResponseData : null
        };
    }

    /// <summary>
    /// Copies the sale the machine resolved, keyed by the PLU number that was requested. A missing
    /// quantity is reported as 1, and the tax code as the integer value of its enum.
    /// </summary>
    private static ResolvedPluItem BuildResolvedPluItem(int pluNumber, FreeSale resolved) =>
        new()
        {
            PluNumber = pluNumber,
            ProductName = resolved.ProductName,
            Price = resolved.Price,
            TaxCode = (int)resolved.TaxCode,
            Quantity = resolved.Quantity ?? 1m,
            Unit = resolved.Unit
        };

    /// <summary>
    /// Calls the service directly rather than through RunCommand, so there is no retry and no
    /// settle delay. Any exception is swallowed: Next is called on the shared sequence and null is
    /// returned.
    /// </summary>
    private async Task<DeviceResponse?> TryReadFiscalStatusAsync()
    {
        try
        {
            return await MauiProgram.SerialCommunicationService!.StatusOfTheFiscalTransactionAsync(_sequence);
        }
        catch
        {
            _sequence.Next();
            return null;
        }
    }

    /// <summary>
    /// Each position in TremolStatusVatIndices becomes a key "vat0" to "vat7", by position in that
    /// array rather than by field number. For example, field 2 = "10.00" and field 14 = "5.50" give
    /// vat0 = 10.00, vat3 = 5.50 and total 15.50.
    /// </summary>
    private static (decimal Total, IReadOnlyDictionary<string, decimal> Breakdown) SumTremolVatGroups(DeviceResponse status)
    {
        decimal total = 0;
        Dictionary<string, decimal> breakdown = new();

        for (var group = 0; group < TremolStatusVatIndices.Length; group++)
        {
            var groupTotal = ParseTremolDecimal(status, TremolStatusVatIndices[group]);
            // Zero groups are left out of the breakdown. They still add 0 to the total, so the
            // total equals the sum of the breakdown.
            if (groupTotal != 0)
            {
                breakdown[$"vat{group}"] = groupTotal;
            }
            total += groupTotal;
        }

        return (total, breakdown);
    }

    /// <summary>
    /// Reads field 0 with any number style and the invariant culture, so "1,234.50" gives 1234.50.
    /// It returns null when the field is absent or unparsable, whereas ParseTremolDecimal returns 0
    /// in that case.
    /// </summary>
    private static decimal? ParseTremolSubtotalValue(DeviceResponse subtotalResponse)
    {
        var raw = ReadTremolField(subtotalResponse, 0);
        return raw is not null && decimal.TryParse(raw, global::System.Globalization.NumberStyles.Any,
            global::System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// A missing or unparsable field counts as 0, so one bad VAT field does not stop the summing.
    /// </summary>
    private static decimal ParseTremolDecimal(DeviceResponse response, int index)
    {
        var raw = ReadTremolField(response, index);
        return raw is not null && decimal.TryParse(raw, global::System.Globalization.NumberStyles.Any,
            global::System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : 0m;
    }

    /// <summary>
    /// Returns null for any index outside ResponseData, so callers can ask for any field without a
    /// bounds check of their own.
    /// </summary>
    private static string? ReadTremolField(DeviceResponse response, int index) =>
        index < 0 || index >= response.ResponseData.Length ? null : response.ResponseData[index];

    public async Task<DeviceResponse> PrintLegacyReceiptAsync(LegacyFiscalReceipt legacyReceipt)
    {
        CheckCommunicationServiceStarted();

        // CashIn and CashOut both go to the same method with the receipt's CashInOut; this switch
        // does not tell them apart. Any unlisted type throws before any serial traffic.
        return legacyReceipt.Type switch
        {
            LegacyFiscalReceiptType.Fiscal =>  await PrintLegacyFiscalReceiptAsync(legacyReceipt),
            LegacyFiscalReceiptType.NonFiscal => await PrintLegacyNonFiscalReceiptAsync(legacyReceipt),
            LegacyFiscalReceiptType.ReportZ =>  await PrintLegacyReportZAsync(),
            LegacyFiscalReceiptType.ReportX =>  await PrintLegacyReportXAsync(),
            LegacyFiscalReceiptType.Display => await PrintLegacyDisplayAsync(legacyReceipt.Display),
            LegacyFiscalReceiptType.CopyOfLastFiscalReceipt =>  await PrintLegacyCopyOfLastFiscalReceiptAsync(),
            LegacyFiscalReceiptType.CashIn =>  await PrintLegacyCashInOutAsync(legacyReceipt.CashInOut),
            LegacyFiscalReceiptType.CashOut => await PrintLegacyCashInOutAsync(legacyReceipt.CashInOut),
            LegacyFiscalReceiptType.OpenDrawer => await PrintLegacyOpenDrawerAsync(),
            LegacyFiscalReceiptType.CancelLastSale => await PrintLegacyCancelLastSaleAsync(),
            _ => throw new InvalidValueException($"Unknown receipt type: {legacyReceipt.Type}")
        };
    }
    
    /// <summary>
    /// Fixed operator values, items in caller order, and an optional cash payment computed from the
    /// transaction status. The VAT check runs before anything is sent.
    /// </summary>
    private async Task<DeviceResponse> PrintLegacyFiscalReceiptAsync(LegacyFiscalReceipt legacyReceipt)
    {
        // Every sale item's VAT group must be usable on the machine.
        await EnsureVatRatesAllowAsync(legacyReceipt.ReceiptItems
            .Where(item => item.Type == LegacyFiscalReceiptItemType.Sale)
            .Select(item => ((FreeSale)item.Sale!).TaxCode)
            .ToArray());

        var openFiscalReceipt = new OpenFiscalReceipt
        {
            OperatorCode = 1,
            OperatorPassword = "1234",
            PointOfSaleNumber = 1,
            Invoice = false
        };

        await RunCommand(() => MauiProgram.SerialCommunicationService!.OpenFiscalReceiptAsync(_sequence, openFiscalReceipt), true);
        
        // Subtotal and payment items are sent wherever they appear in the list. An unknown item
        // type throws while the receipt is open, and no close is sent.
        foreach (var receiptItem in legacyReceipt.ReceiptItems)
        {
            switch (receiptItem.Type)
            {
                case LegacyFiscalReceiptItemType.Text:
                    await RunCommand(() => MauiProgram.SerialCommunicationService!.PrintFiscalTextAsync(_sequence, receiptItem.Text!), true);
                    break;
                case LegacyFiscalReceiptItemType.Barcode:
                    await RunCommand(() => MauiProgram.SerialCommunicationService!.PrintBarCodeAsync(_sequence, receiptItem.Barcode), true);
                    break;
                case LegacyFiscalReceiptItemType.Subtotal:
                    await RunCommand(() => MauiProgram.SerialCommunicationService!.SubtotalAsync(_sequence, receiptItem.Subtotal!), true);
                    break;
                case LegacyFiscalReceiptItemType.Payment:
                    await RunCommand(() => MauiProgram.SerialCommunicationService!.PaymentAsync(_sequence, receiptItem.Payment!), true);
                    break;
                case LegacyFiscalReceiptItemType.Sale:
                    await RunCommand(() => MauiProgram.SerialCommunicationService!.RegisterFreeSaleAsync(_sequence, (FreeSale)receiptItem.Sale!), true);
                    break;
                case LegacyFiscalReceiptItemType.SeparatingLine:
                    await RunCommand(() => MauiProgram.SerialCommunicationService!.PrintSeparatingLineAsync(_sequence, receiptItem.SeparatingLineType!.ToString()), true);
                    break;
                default:
                    throw new InvalidValueException($"Unknown receipt item type: {receiptItem.Type}");
            }
        }

        // Automatic payment runs when the items hold no Payment entry, or when AutoPayment is set
        // even though payments were listed.
        if (legacyReceipt.ReceiptItems.Where(item => item.Type == LegacyFiscalReceiptItemType.Payment).ToList().Count == 0 || legacyReceipt.AutoPayment)
        {
            // A subtotal is sent only if the items did not already contain one.
            if (!legacyReceipt.ReceiptItems.Any(item => item.Type == LegacyFiscalReceiptItemType.Subtotal))
            {
                await RunCommand(() => MauiProgram.SerialCommunicationService!.SubtotalAsync(_sequence, new Subtotal()), true);
            }

            // Status field 5 is read as the total and field 6 as the amount paid, using '.' as the
            // decimal point. decimal.Parse throws if either field is missing or not a number.
            var statusResponse = await StatusOfTheFiscalTransactionAsync();

            var total = decimal.Parse(statusResponse.ResponseData[5], global::System.Globalization.CultureInfo.InvariantCulture);
            var paid = decimal.Parse(statusResponse.ResponseData[6], global::System.Globalization.CultureInfo.InvariantCulture);
            
            // For example, total 20.00 and paid 0.00 send a cash payment of 20.00. When paid
            // equals the total, no payment is sent. The amount sent is field 5, read again.
            if (total - paid > 0)
            {
                var payment = Payment.CreateBuilder()
                    .PaymentMode(0) // cash
                    .Amount(decimal.Parse(statusResponse.ResponseData[5], global::System.Globalization.CultureInfo.InvariantCulture))
                    .Build();

                await RunCommand(() => MauiProgram.SerialCommunicationService!.PaymentAsync(_sequence, payment), true);
            }
        }

        // The close response is returned to the caller as is; the sequence is reset only after the
        // close succeeds.
        var result = await RunCommand(() => MauiProgram.SerialCommunicationService!.CloseFiscalReceiptAsync(_sequence));
        _sequence.Reset();

        return result;
    }

    /// <summary>
    /// Only Text, Barcode and SeparatingLine items are accepted. Any other item type throws after
    /// the receipt has been opened.
    /// </summary>
    private async Task<DeviceResponse> PrintLegacyNonFiscalReceiptAsync(LegacyFiscalReceipt legacyReceipt)
    {
        var openNonFiscalReceipt = new OpenNonFiscalReceipt
        {
            OperatorCode = null,
            OperatorPassword = null
        };
        
        await RunCommand(() => MauiProgram.SerialCommunicationService!.OpenNonFiscalReceiptAsync(_sequence, openNonFiscalReceipt), true);

        foreach (var receiptItem in legacyReceipt.ReceiptItems)
        {
            switch (receiptItem.Type)
            {
                case LegacyFiscalReceiptItemType.Text:
                    await RunCommand(() => MauiProgram.SerialCommunicationService!.PrintNonFiscalTextAsync(_sequence, receiptItem.Text), true);
                    break;
                case LegacyFiscalReceiptItemType.Barcode:
                    await RunCommand(() => MauiProgram.SerialCommunicationService!.PrintBarCodeAsync(_sequence, receiptItem.Barcode), true);
                    break;
                case LegacyFiscalReceiptItemType.SeparatingLine:
                    await RunCommand(() => MauiProgram.SerialCommunicationService!.PrintSeparatingLineAsync(_sequence, receiptItem.SeparatingLineType!.ToString()), true);
                    break;
                default:
                    throw new InvalidValueException($"Unknown receipt item type for non-fiscal receipt: {receiptItem.Type}");
            }
        }
        
        var result = await RunCommand(() => MauiProgram.SerialCommunicationService!.CloseNonFiscalReceiptAsync(_sequence));
        _sequence.Reset();

        return result;
    }

    /// <summary>
    /// Both reports go through RunCommand without the settle flag and return the raw device
    /// response. The started check has already been done by PrintLegacyReceiptAsync.
    /// </summary>
    private async Task<DeviceResponse> PrintLegacyReportZAsync() => await RunCommand(() => MauiProgram.SerialCommunicationService!.ReportZAsync(_sequence));

    private async Task<DeviceResponse> PrintLegacyReportXAsync() => await RunCommand(() => MauiProgram.SerialCommunicationService!.ReportXAsync(_sequence));

    /// <summary>
    /// Clears the display, then writes the upper and lower lines. It stops at the first response
    /// whose code is not 0 and returns that response.
    /// </summary>
    private async Task<DeviceResponse> PrintLegacyDisplayAsync(DisplayOnScreen? displayOnScreen)
    {
        var result = await RunCommand(() => MauiProgram.SerialCommunicationService!.ClearDisplayAsync(_sequence), true);

        // If clearing fails, that response is returned and no text is written.
        if (result.ResponseCode is not 0)
            return result;

        // The display object must not be null, because it is dereferenced here without a check.
        if (displayOnScreen!.UpperText is not null)
        {
            result = await RunCommand(() => MauiProgram.SerialCommunicationService!.DisplayLineOne(_sequence, displayOnScreen.UpperText), true);
        }

        // When UpperText was null, result still holds the clear response, which has already passed
        // this check.
        if (result.ResponseCode is not 0)
            return result;

        if (displayOnScreen.LowerText is not null)
        {
            // The last write is sent without the settle flag, so TREMOL gets no delay after it.
            result = await RunCommand(() => MauiProgram.SerialCommunicationService!.DisplayLineTwo(_sequence, displayOnScreen.LowerText));
        }

        return result;
    }
    
    private async Task<DeviceResponse> PrintLegacyCopyOfLastFiscalReceiptAsync() => await RunCommand(() => MauiProgram.SerialCommunicationService!.CopyOfLastFiscalReceiptAsync(_sequence));

    private async Task<DeviceResponse> PrintLegacyCashInOutAsync(CashInOut? cashInOut) => await RunCommand(() => MauiProgram.SerialCommunicationService!.CashInOutAsync(_sequence, cashInOut));

    private async Task<DeviceResponse> PrintLegacyOpenDrawerAsync() => await RunCommand(() => MauiProgram.SerialCommunicationService!.OpenDrawerAsync(_sequence));

    /// <summary>
    /// Sends the fiscal cancel command but, unlike CancelFiscalReceiptAsync, does not reset the
    /// sequence.
    /// </summary>
    private async Task<DeviceResponse> PrintLegacyCancelLastSaleAsync() => await RunCommand(() => MauiProgram.SerialCommunicationService!.CancelFiscalReceiptAsync(_sequence));

    public async Task<DailyReportSummary> ReportZAsync()
    {
        CheckCommunicationServiceStarted();
        
        // Calls the service directly rather than through RunCommand, so TREMOL gets no retry. The
        // flag is true here and false in ReportXAsync.
        var response = await MauiProgram.SerialCommunicationService!.GetDailyReportSummaryAsync(_sequence, true);
        response.Message = i18nProvider.GetMessage("REPORT_Z_PRINTED_SUCCESSFULLY_SERVICE");
        
        return response;
    }

    public async Task<DailyReportSummary> ReportXAsync()
    {
        CheckCommunicationServiceStarted();

        var response = await MauiProgram.SerialCommunicationService!.GetDailyReportSummaryAsync(_sequence, false);
        response.Message = i18nProvider.GetMessage("REPORT_X_PRINTED_SUCCESSFULLY_SERVICE");

        return response;
    }

    /// <summary>Reads the device's VAT table and advances the device sequence.</summary>
    public async Task<VatRatesSummary> ReadVatRatesAsync()
    {
        CheckCommunicationServiceStarted();

        var response = await MauiProgram.SerialCommunicationService!.GetVatRatesAsync(_sequence);
        // Brand is the enum name of the resolved register type.
        response.Brand = CashRegisterTypeResolver.Resolve().ToString();
        response.Message = i18nProvider.GetMessage("VAT_RATES_READ_SUCCESSFULLY");
        _sequence.Next();

        return response;
    }

    /// <summary>
    /// Programs the device's VAT table with the supplied assignments. The request is
    /// validated against the machine's brand before any serial traffic.
    /// </summary>
    public async Task<VatRatesProgrammingSummary> ProgramVatRatesAsync(VatRatesProgramming programming)
    {
        CheckCommunicationServiceStarted();

        var brand = CashRegisterTypeResolver.Resolve();
        programming.Validate(brand);

        var response = await MauiProgram.SerialCommunicationService!.ProgramVatRatesAsync(_sequence, programming);
        response.Brand = brand.ToString();
        // Whether the device confirmed the programming decides between the programmed message and
        // the sent-only message.
        response.Message = i18nProvider.GetMessage(response.Confirmed
            ? "VAT_RATES_PROGRAMMED_SUCCESSFULLY"
            : "VAT_RATES_PROGRAMMING_SENT");

        return response;
    }

    public async Task<DeviceResponse> StatusOfTheFiscalTransactionAsync()
    {
        CheckCommunicationServiceStarted();
        
        // Returns the raw response. Callers index into ResponseData, and which field holds an
        // amount depends on the brand.
        return await RunCommand(() => MauiProgram.SerialCommunicationService!.StatusOfTheFiscalTransactionAsync(_sequence));
    }

    public async Task<DeviceResponse> CopyOfLastFiscalReceiptAsync()
    {
        CheckCommunicationServiceStarted();

        return await RunCommand(() => MauiProgram.SerialCommunicationService!.CopyOfLastFiscalReceiptAsync(_sequence));
    }

    public async Task<string> PrintSeparatingLineAsync(string type)
    {
        CheckCommunicationServiceStarted();

        await RunCommand(() => MauiProgram.SerialCommunicationService!.PrintSeparatingLineAsync(_sequence, type));
        
        return i18nProvider.GetMessage("SEPARATING_LINE_PRINTED_SUCCESSFULLY");
    }

    public async Task<ReportZ> AskForZReportStructuredInformationAsync(int number)
    {
        CheckCommunicationServiceStarted();

        // Runs through RunCommand, then calls Next on the sequence before the response is parsed
        // into a ReportZ.
        var response = await RunCommand(() => MauiProgram.SerialCommunicationService!.GetZReportFromFiscalMemoryById(_sequence, number));
        
        _sequence.Next();

        return ReportZ.FromDeviceResponse(response);
    }

    public async Task<string> ClearDisplayAsync()
    {
        CheckCommunicationServiceStarted();

        await RunCommand(() => MauiProgram.SerialCommunicationService!.ClearDisplayAsync(_sequence));
        
        return i18nProvider.GetMessage("DISPLAY_CLEARED_SUCCESSFULLY");
    }

    public async Task<string> DisplayLineOneAsync(string text)
    {
        CheckCommunicationServiceStarted();

        await RunCommand(() => MauiProgram.SerialCommunicationService!.DisplayLineOne(_sequence, text));
        
        return i18nProvider.GetMessage("DISPLAY_LINE_ONE_PRINTED_SUCCESSFULLY");
    }

    public async Task<string> DisplayLineTwoAsync(string text)
    {
        CheckCommunicationServiceStarted();
        
        await RunCommand(() => MauiProgram.SerialCommunicationService!.DisplayLineTwo(_sequence, text));
        
        return i18nProvider.GetMessage("DISPLAY_LINE_TWO_PRINTED_SUCCESSFULLY");
    }
    
    /// <summary>
    /// Public and static, so code outside this class can run the same check. It shows the
    /// connection alert first and then throws, which means a refused command produces both the
    /// alert and the exception.
    /// </summary>
    public static void CheckCommunicationServiceStarted()
    {
        if (MauiProgram.SerialCommunicationService is not null)
            return;

        DeviceConnectionException.ShowDeviceConnectionErrorAlert();
        throw new SerialCommunicationException(i18nProvider.GetMessage("SERIAL_COMMUNICATION_SERVICE_NOT_STARTED"));
    }

    /// <summary>
    /// Universal strategy to handle automatic payment cash in receipts.
    /// Fallback to manual cash payment for machines that don't have automatic payment support.
    /// </summary>
    private async Task HandleUniversalAutomaticPayment()
    {
        // The switch uses the runtime type of the service. Daisy services let the device work out
        // the payment itself; every other service pays the status amount in cash.
        switch (MauiProgram.SerialCommunicationService!)
        {
            case DaisyCommunicationService daisyCommunicationService:
                await RunCommand(() => daisyCommunicationService.PaymentWithAutomaticCalculationAsync(_sequence), true);
                break;
            default:
                // This goes through the public status method, which repeats the started check and
                // uses the RunCommand retry.
                var statusResponse = await StatusOfTheFiscalTransactionAsync();

                // Which status field holds the amount due depends on the brand: field 5 for Tremol
                // and field 2 for the others, read with the register's '.' decimal point.
                // decimal.Parse throws if the field is missing or not a number.
                var total = CashRegisterTypeResolver.Resolve() is CashRegisterType.Tremol ? 
                    decimal.Parse(statusResponse.ResponseData[5], global::System.Globalization.CultureInfo.InvariantCulture) : decimal.Parse(statusResponse.ResponseData[2], global::System.Globalization.CultureInfo.InvariantCulture);

                // For example, a status amount of "15.80" sends a cash payment of 15.80 with
                // payment mode 0.
                var payment = Payment.CreateBuilder()
                    .PaymentMode(0) // cash
                    .Amount(total)
                    .Build();

                await RunCommand(() => MauiProgram.SerialCommunicationService.PaymentAsync(_sequence, payment), true);
                break;
        }
    }

    /// <summary>
    /// Runs a device command, retrying it once when a TREMOL device reports a failed
    /// response (<c>responseCode != 0</c>) or the command throws. When
    /// <paramref name="shouldApplySettleDelay"/> is set, TREMOL devices get a short settle delay
    /// after the command. If both attempts fail, the result (or exception) of the second
    /// attempt propagates.
    /// </summary>
    private static async Task<DeviceResponse> RunCommand(Func<Task<DeviceResponse>> command,
        bool shouldApplySettleDelay = false)
    {
        // The brand is resolved on every call. For brands other than TREMOL the loop runs only
        // once: the result is returned whatever its code, and exceptions are rethrown.
        var isTremol = CashRegisterTypeResolver.Resolve() is CashRegisterType.Tremol;

        // attempts counts the failed TREMOL attempts so far: 0 on the first pass and 1 on the
        // retry, which limits the total to two attempts.
        var attempts = 0;

        while (true)
        {
            try
            {
                var result = await command();

                // TREMOL devices need a short settle delay between frames.
                if (isTremol && shouldApplySettleDelay)
                    await Task.Delay(500);

                // The delay has already run by this point, so a failed TREMOL attempt with the
                // flag set waits 500 ms before its retry. For example, code 5 on the first pass
                // retries, and the second result is returned whatever its code.
                if (!isTremol || result.ResponseCode is 0 || attempts >= 1)
                    return result;
            }
            catch
            {
                // On TREMOL, the first exception is swallowed so the command runs once more; an
                // exception on the second attempt propagates.
                if (!isTremol || attempts >= 1)
                    throw;
            }

            attempts++;
        }
    }

    /// <summary>
    /// The class holds no resources of its own; Dispose only suppresses finalization.
    /// </summary>
    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}
