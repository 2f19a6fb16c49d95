/*
 * Assembles a legacy receipt from an ordered list of items (sales, subtotal, payments, texts,
 * barcodes, separating lines) plus optional display and cash-movement data. CreateReceipt copies
 * the item list. For Fiscal receipts only, it inserts a default subtotal after the last sale when
 * none is present, then checks the item order and throws InvalidValueException on a bad sequence.
 * Other receipt types are stored without order checks. In LegacyFiscalReceiptItem, Type says which
 * optional payload applies.
 */
using MineLia.Models.BarCodes;
using MineLia.Models.Cash;
using MineLia.Models.Display;
using MineLia.Models.Payments;
using MineLia.Models.Sales;
using MineLia.Models.Subtotals;
using MineLia.Models.Texts;
using MineLia.System.Exceptions;

namespace MineLia.Models.Legacy
{
    public class LegacyFiscalReceipt
    {
        /// <summary>
        /// Groups Fiscal, ReportZ and ReportX as the types that should carry a receipt number;
        /// nothing in this class reads the array.
        /// </summary>
        public static readonly LegacyFiscalReceiptType[] ReceiptTypesThatShouldHaveReceiptNumber =
        [
            LegacyFiscalReceiptType.Fiscal,
            LegacyFiscalReceiptType.ReportZ,
            LegacyFiscalReceiptType.ReportX
        ];

        public required LegacyFiscalReceiptType Type { get; set; }
        public required IEnumerable<LegacyFiscalReceiptItem> ReceiptItems { get; set; }
        public DisplayOnScreen? Display { get; set; }
        public CashInOut? CashInOut { get; set; }
        public required IEnumerable<Sale> StornoSales { get; set; }
        public bool AutoPayment { get; set; }

        public static LegacyFiscalReceipt CreateReceipt(
            LegacyFiscalReceiptType type,
            IEnumerable<LegacyFiscalReceiptItem> receiptItems,
            IEnumerable<Sale> stornoSales,
            bool autoPayment,
            DisplayOnScreen? display = null,
            CashInOut? cashInOut = null
        )
        {
            // Create a mutable copy of receiptItems to avoid modifying the original collection
            var receiptItemsList = receiptItems.ToList();

            // For sales receipts without subtotal, auto-generate a subtotal.
            if (type == LegacyFiscalReceiptType.Fiscal)
            {
                // Check if subtotal already exists in the receipt items
                bool hasSubtotal = receiptItemsList.Any(
                    item => item.Type == LegacyFiscalReceiptItemType.Subtotal
                );

                // Example: items [Sale, Sale, Text, Payment] get a subtotal at index 2, giving
                // [Sale, Sale, Subtotal, Text, Payment], which then passes validation.
                if (!hasSubtotal)
                {
                    // Find the last sale in the list to insert the subtotal after it
                    int lastSaleIndex = -1;
                    // Scans backwards, so the first Sale found is the last one; texts or barcodes
                    // after it stay after the inserted subtotal.
                    for (int i = receiptItemsList.Count - 1; i >= 0; i--)
                    {
                        if (receiptItemsList[i].Type == LegacyFiscalReceiptItemType.Sale)
                        {
                            lastSaleIndex = i;
                            break;
                        }
                    }

                    // If no sales found, skip subtotal generation silently
                    if (lastSaleIndex >= 0)
                    {
                        // The subtotal comes from a builder with no settings applied. When there
                        // is no sale, nothing is inserted, and ValidateReceiptItemOrder then
                        // rejects the receipt for having no sale.
                        Subtotal autoSubtotal = Subtotal.CreateBuilder().Build();
                        // Inserting into the copy leaves the caller's sequence unchanged.
                        receiptItemsList.Insert(
                            lastSaleIndex + 1,
                            new LegacyFiscalReceiptItem
                            {
                                Type = LegacyFiscalReceiptItemType.Subtotal,
                                Subtotal = autoSubtotal
                            }
                        );
                    }
                }

                // Validate: Check that receipt items type order is valid
                ValidateReceiptItemOrder(receiptItemsList);
            }

            // StornoSales is stored as the reference passed in, whereas the items are stored as
            // the new list.
            return new LegacyFiscalReceipt
            {
                Type = type,
                ReceiptItems = receiptItemsList,
                StornoSales = stornoSales,
                Display = display,
                CashInOut = cashInOut,
                AutoPayment = autoPayment
            };
        }

        /// <summary>
        /// Validates that receipt items follow the required order:
        /// Sales first, then exactly one SubTotal, and then the Payments
        /// </summary>
        private static void ValidateReceiptItemOrder(
            IEnumerable<LegacyFiscalReceiptItem> receiptItems
        )
        {
            var itemsList = receiptItems.ToList();
            bool hasSubtotal = false;
            bool hasPayment = false;
            bool hasSales = false;

            // Runs a single forward pass with three flags. A Sale is refused once a subtotal or
            // payment has been seen, and a second Subtotal or one after a payment is refused. A
            // Payment is also refused before any subtotal. The reported position is the index in
            // the list after auto-insertion; e.g. [Sale, Subtotal, Sale] fails at position 2.
            for (int i = 0; i < itemsList.Count; i++)
            {
                var item = itemsList[i];

                switch (item.Type)
                {
                    case LegacyFiscalReceiptItemType.Sale:
                        if (hasSubtotal || hasPayment)
                        {
                            throw new InvalidValueException(
                                $"Sales must come before subtotal and payments. Found sale after subtotal or payment at position {i}"
                            );
                        }
                        hasSales = true;
                        break;

                    case LegacyFiscalReceiptItemType.Subtotal:
                        if (hasSubtotal)
                        {
                            throw new InvalidValueException(
                                "Only one subtotal is allowed. Found multiple subtotals."
                            );
                        }
                        if (hasPayment)
                        {
                            throw new InvalidValueException(
                                $"Subtotal must come before payments. Found subtotal after payment at position {i}"
                            );
                        }
                        hasSubtotal = true;
                        break;

                    case LegacyFiscalReceiptItemType.Payment:
                        if (!hasSubtotal)
                        {
                            throw new InvalidValueException(
                                $"Subtotal must come before payments. Found payment before subtotal at position {i}"
                            );
                        }
                        // Payments are optional; only their placement after the subtotal is
                        // checked.
                        hasPayment = true;
                        break;

                    case LegacyFiscalReceiptItemType.Text:
                    case LegacyFiscalReceiptItemType.Barcode:
                    case LegacyFiscalReceiptItemType.SeparatingLine:
                        // These items can appear anywhere, no order restrictions
                        break;

                    // Any other enum value is rejected, so a new item type must be added to this
                    // switch to be accepted.
                    default:
                        throw new InvalidValueException(
                            $"Unknown receipt item type: {item.Type}"
                        );
                }
            }

            // Checked after the loop, so an empty list, or one holding only texts, barcodes and
            // separating lines, fails here.
            if (!hasSales)
            {
                throw new InvalidValueException("Receipt must contain at least one sale.");
            }

            if (!hasSubtotal)
            {
                throw new InvalidValueException("Receipt must contain exactly one subtotal.");
            }
        }
    }

    /// <summary>
    /// Type decides how the order check treats the item; the payload properties are not checked
    /// against Type in this file.
    /// </summary>
    public class LegacyFiscalReceiptItem
    {
        public required LegacyFiscalReceiptItemType Type { get; set; }
        public Sale? Sale { get; set; }
        public Text? Text { get; set; }
        public BarCode? Barcode { get; set; }
        public Subtotal? Subtotal { get; set; }
        public Payment? Payment { get; set; }
        public int? SeparatingLineType { get; set; }
    }
}
