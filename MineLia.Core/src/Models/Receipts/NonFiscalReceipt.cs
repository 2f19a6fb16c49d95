/*
 * Converts a PrintNonFiscalReceiptRequest into a NonFiscalReceipt. Each request item is mapped by
 * type: Text and BarCode go through their builders' FromDTO and Build, and the separating line
 * type is copied as is. Opening data comes from the OpenNonFiscalReceipt builder, or falls back to
 * null operator credentials when the request has none. ToList materializes the items, so a builder
 * exception surfaces inside FromDTO rather than on later enumeration.
 */
using MineLia.DTOs.App.Requests;
using MineLia.Models.BarCodes;
using MineLia.Models.OpenNonFiscalReceipts;
using MineLia.Models.Texts;

namespace MineLia.Models.Receipts;

public class NonFiscalReceipt
{
    public required IEnumerable<NonFiscalReceiptItem> NonFiscalReceiptItems { get; set; }
    public required OpenNonFiscalReceipt OpenNonFiscalReceipt { get; set; }

    public static NonFiscalReceipt FromDTO(PrintNonFiscalReceiptRequest request)
    {
        // Text and BarCode items dereference their matching request field with !. Any type outside
        // the three listed throws NotImplementedException.
        var nonFiscalReceiptItems = request.ReceiptItems.Select((item) => (NonFiscalReceiptItem)(item.Type switch
        {
            NonFiscalReceiptItemType.Text => new NonFiscalReceiptItem
            {
                Type = NonFiscalReceiptItemType.Text,
                Text = Text.CreateBuilder().FromDTO(item.Text!).Build()
            },
            NonFiscalReceiptItemType.BarCode => new NonFiscalReceiptItem
            {
                Type = NonFiscalReceiptItemType.BarCode,
                BarCode = BarCode.CreateBuilder().FromDTO(item.BarCode!).Build()
            },
            NonFiscalReceiptItemType.SeparatingLine => new NonFiscalReceiptItem
            {
                Type = NonFiscalReceiptItemType.SeparatingLine,
                SeparatingLineType = item.SeparatingLineType
            },
            _ => throw new NotImplementedException(),
        })).ToList();
        
        // Without opening data, the builder is skipped and the receipt gets an instance whose
        // operator code and password are both null.
        var openNonFiscalReceipt = request.OpenNonFiscalReceipt is null ? new OpenNonFiscalReceipt() { OperatorCode = null, OperatorPassword = null } : OpenNonFiscalReceipt.CreateBuilder().FromDTO(request.OpenNonFiscalReceipt).Build();

        return new NonFiscalReceipt
        {
            OpenNonFiscalReceipt = openNonFiscalReceipt,
            NonFiscalReceiptItems = nonFiscalReceiptItems,
        };
    }
}
