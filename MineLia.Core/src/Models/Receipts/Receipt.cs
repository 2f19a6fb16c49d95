/*
 * Turns a PrintFiscalReceiptRequest into a validated Receipt. FromDTO first checks that every
 * request item carries the payload its type needs. It then maps each item through the matching
 * FreeSale, PluSale, Text or BarCode builder and builds the payments. Opening and subtotal data
 * are filled with defaults when the request omits them. Everything then goes to CreateReceipt,
 * which checks the mapped items again against ReceiptItem's shape, where both sale kinds share one
 * Sale field.
 */
using MineLia.DTOs.App.Requests;
using MineLia.Models.BarCodes;
using MineLia.Models.OpenFiscalReceipts;
using MineLia.Models.Payments;
using MineLia.Models.Sales;
using MineLia.Models.Subtotals;
using MineLia.Models.Texts;
using MineLia.System.Exceptions;

namespace MineLia.Models.Receipts;

using ReceiptItemRequest = DTOs.App.Requests.ReceiptItemRequest;

public class Receipt
{
    public required OpenFiscalReceipt OpenFiscalReceipt { get; set; }
    public required IEnumerable<ReceiptItem> ReceiptItems { get; set; }
    public required Subtotal Subtotal { get; set; }
    public IEnumerable<Payment>? Payments { get; set; }

    /// <summary>
    /// Both paths end here, so callers that build items directly get the same type-to-payload check
    /// as FromDTO. The items sequence is stored as given.
    /// </summary>
    public static Receipt CreateReceipt(OpenFiscalReceipt openFiscalReceipt, IEnumerable<ReceiptItem> receiptItems, Subtotal subtotal, IEnumerable<Payment>? payments)
    {
        // Any returns false for an empty sequence, so a receipt with no items passes this check.
        // An item whose Type is outside the five handled values fails through the default arm.
        if (receiptItems.Any(item => !HasValidItem(item)))
            throw new InvalidValueException("Receipt items must have data matching their type: FreeSale/PluSale require Sale, Text requires Text, BarCode requires BarCode, SeparatingLine requires SeparatingLineType.");

        return new Receipt
        {
            OpenFiscalReceipt = openFiscalReceipt,
            ReceiptItems = receiptItems,
            Subtotal = subtotal,
            Payments = payments,
        };
    }

    /// <summary>
    /// FreeSale and PluSale share one case because ReceiptItem keeps both kinds of sale in its
    /// single Sale property.
    /// </summary>
    private static bool HasValidItem(ReceiptItem item)
    {
        return item.Type switch
        {
            ReceiptItemType.FreeSale or ReceiptItemType.PluSale => item.Sale != null,
            ReceiptItemType.Text => item.Text != null,
            ReceiptItemType.BarCode => item.BarCode != null,
            ReceiptItemType.SeparatingLine => item.SeparatingLineType != null,
            _ => false
        };
    }

    /// <summary>
    /// On the request side, FreeSale and PluSale have separate payload fields, so each type is
    /// checked against its own field.
    /// </summary>
    private static bool HasValidRequestItem(ReceiptItemRequest item)
    {
        return item.Type switch
        {
            ReceiptItemType.FreeSale => item.FreeSale != null,
            ReceiptItemType.PluSale => item.PluSale != null,
            ReceiptItemType.Text => item.Text != null,
            ReceiptItemType.BarCode => item.BarCode != null,
            ReceiptItemType.SeparatingLine => item.SeparatingLineType != null,
            _ => false
        };
    }

    public static Receipt FromDTO(PrintFiscalReceiptRequest request)
    {
        // This check runs before mapping, so the ! dereferences below see a non-null payload. An
        // unknown type throws here, which means the mapping's default arm is not reached from this
        // path.
        if (request.ReceiptItems.Any(item => !HasValidRequestItem(item)))
            throw new InvalidValueException("Receipt items must have data matching their type: FreeSale/PluSale require Sale, Text requires Text, BarCode requires BarCode, SeparatingLine requires SeparatingLineType.");

        // ToList runs every builder now, so an invalid sale, text or barcode throws from FromDTO
        // rather than when the receipt is enumerated later.
        var receiptItems = request.ReceiptItems.Select(item =>
               (ReceiptItem)(item.Type switch
               {
                   ReceiptItemType.FreeSale => new ReceiptItem
                   {
                       Type = ReceiptItemType.FreeSale,
                       Sale = FreeSale.CreateBuilder().FromDTO(item.FreeSale!).Build()
                   },
                   ReceiptItemType.PluSale => new ReceiptItem
                   {
                       Type = ReceiptItemType.PluSale,
                       Sale = PluSale.CreateBuilder().FromDTO(item.PluSale!).Build()
                   },
                   ReceiptItemType.Text => new ReceiptItem
                   {
                       Type = ReceiptItemType.Text,
                       Text = Text.CreateBuilder().FromDTO(item.Text!).Build()
                   },
                   ReceiptItemType.BarCode => new ReceiptItem
                   {
                       Type = ReceiptItemType.BarCode,
                       BarCode = BarCode.CreateBuilder().FromDTO(item.BarCode!).Build()
                   },
                   ReceiptItemType.SeparatingLine => new ReceiptItem
                   {
                       Type = ReceiptItemType.SeparatingLine,
                       SeparatingLineType = item.SeparatingLineType
                   },
                   _ => throw new InvalidValueException("Invalid receipt item type.")
               })
        ).ToList();

        // Payments stay null when the request has none. Each payment passes through
        // PaymentBuilder's range and decimal-place checks.
        var payments = request.Payments?.Select(payment => Payment.CreateBuilder().FromDTO(payment).Build()).ToList();

        // A missing opening section becomes operator 1 with a fixed default password, point of
        // sale 1, and no invoice. A missing subtotal comes from the subtotal builder with no
        // setters called.
        return CreateReceipt(
            request.OpenFiscalReceipt is null ?
            OpenFiscalReceipt.CreateBuilder().OperatorCode(1).OperatorPassword("0001").PointOfSaleNumber(1).Invoice(false).Build() :
            OpenFiscalReceipt.CreateBuilder().FromDTO(request.OpenFiscalReceipt).Build(),
            receiptItems,
            request.Subtotal is null ? Subtotal.CreateBuilder().Build() : Subtotal.CreateBuilder().FromDTO(request.Subtotal).Build(),
            payments
        );
    }
}
