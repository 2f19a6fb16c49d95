/*
 * Turns external order data into printer receipt models: a Shopify order becomes a Receipt, and
 * request lines in two legacy text formats, caret-separated FiscalNet and comma-and-semicolon INP,
 * become a LegacyFiscalReceipt. The Shopify path emits a fixed sequence of header text, one free
 * sale per line item and per shipping line, one subtotal that carries order-wide discounts, and
 * one payment per transaction. The legacy path picks a parser from the first non-blank line. Each
 * parser walks the lines in order and appends items to a single list, and its adjustment commands
 * change the item that is last in that list at the time, so line order decides what gets
 * discounted. FiscalNet checks each loop line against a generated pattern and throws on anything
 * unknown, while INP skips blank and unknown lines.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MineLia.Models.BarCodes;
using MineLia.Models.BarCodes.Interfaces;
using MineLia.Models.Cash;
using MineLia.Models.Discounts;
using MineLia.Models.Display;
using MineLia.Models.Legacy;
using MineLia.Models.OpenFiscalReceipts;
using MineLia.Models.Payments;
using MineLia.Models.Payments.Interfaces;
using MineLia.Models.Receipts;
using MineLia.Models.Reports;
using MineLia.Models.Sales;
using MineLia.Models.Sales.Interfaces;
using MineLia.Models.ShopifyOrders;
using MineLia.Models.Subtotals;
using MineLia.Models.Subtotals.Interfaces;
using MineLia.Models.Texts;
using MineLia.ShopifyGateway;
using MineLia.Services.VatRates;
using MineLia.System.Exceptions;
using OpenFiscalReceiptRequest = MineLia.DTOs.App.Requests.OpenFiscalReceiptRequest;

namespace MineLia.Services;

public static partial class FormatReceiptService
{
    /// <summary>
    /// Built once from the generated methods at the end of the class and shared by every call. Each
    /// line command in the FiscalNet loop is matched against one of these before any of its fields
    /// is read.
    /// </summary>
    private static readonly Regex CfPattern = CfRegex();
    private static readonly Regex SPattern = SRegex();
    private static readonly Regex VsPattern = VsRegex();
    private static readonly Regex DpPattern = DpRegex();
    private static readonly Regex DvPattern = DvRegex();
    private static readonly Regex MpPattern = MpRegex();
    private static readonly Regex MvPattern = MvRegex();
    private static readonly Regex StPattern = StRegex();
    private static readonly Regex TlPattern = TlRegex();
    private static readonly Regex PPattern = PRegex();
    private static readonly Regex CbPattern = CbRegex();

    /// <summary>
    /// Discounts allocated to a single line or shipping line go onto that sale, and discounts that
    /// target every item are pooled into one subtotal discount. Item order on the receipt follows
    /// the order of order.LineItems and order.ShippingLines.
    /// </summary>
    public static Receipt FormatReceiptFromShopifyOrder(
        ShopifyOrder order,
        string? customerFiscalCode = null,
        VatRatesSummary? vatRates = null,
        ShopifyOperator? receiptOperator = null)
    {
        // With no VAT summary the map is empty, and every tax code is then resolved by
        // ShopifyVatRates.ResolveTaxCode against that empty map.
        IReadOnlyDictionary<decimal, SaleTaxCode> vatMap = vatRates == null
            ? new Dictionary<decimal, SaleTaxCode>()
            : ShopifyVatRates.BuildRateMap(vatRates);
        // When no operator is given, the fallback operator's code and password open the receipt.
        var op = receiptOperator ?? ShopifyOperator.Fallback;
        // Every Shopify receipt opens on point of sale 1 and as a non-invoice receipt, whatever
        // the order contains.
        var receiptRequest = new OpenFiscalReceiptRequest
        {
            OperatorCode = op.Code,
            OperatorPassword = op.Password,
            PointOfSaleNumber = 1,
            Invoice = false
        };
        var fiscalReceipt = OpenFiscalReceipt.CreateBuilder().FromDTO(receiptRequest).Build();
        var receiptItems = new List<ReceiptItem>();

        // A whitespace-only fiscal code counts as absent. A present code is trimmed and printed
        // centred and bold, followed by a type 2 separating line.
        if (!string.IsNullOrWhiteSpace(customerFiscalCode))
        {
            receiptItems.Add(new ReceiptItem
            {
                Type = ReceiptItemType.Text,
                Text = Text.CreateBuilder()
                    .Message($"CUI Client: {customerFiscalCode.Trim()}")
                    .Alignment(TextAlignment.Center)
                    .Bold(true)
                    .Build()
            });
            receiptItems.Add(new ReceiptItem
            {
                Type = ReceiptItemType.SeparatingLine,
                SeparatingLineType = 2
            });
        }

        // The order's Name is printed, not a numeric identifier. This header always comes after
        // the optional fiscal code block and before the first sale.
        receiptItems.Add(new ReceiptItem
        {
            Type = ReceiptItemType.Text,
            Text = Text.CreateBuilder()
                .Message($"Shopify Order ID: {order.Name}")
                .Bold(true)
                .Underline(true)
                .Build()
        });


        // Declared before both loops because line item and shipping allocations that target all
        // items add to the same running total, which is applied once at the subtotal.
        var orderWideDiscountsTotal = 0M;

        foreach (var lineItemEdge in order.LineItems.Edges)
        {
            var lineItem = lineItemEdge.Node;

            // The price is the original unit price in shop money before any discount, and titles
            // longer than 72 characters keep only their first 72. Department 1 and unit "pcs" are
            // fixed for every line item.
            var freeSaleBuilder = FreeSale.CreateBuilder()
                .ProductName(lineItem.Title.Length > 72 ? lineItem.Title[..72] : lineItem.Title)
                .Price(lineItem.OriginalUnitPriceSet.ShopMoney.Amount)
                .Quantity(lineItem.Quantity)
                .TaxCode(ShopifyVatRates.ResolveTaxCode(lineItem.TaxLines, vatMap))
                .Department(1)
                .Unit("pcs");

            // Apply individual discounts to this line item
            var itemDiscountTotal = 0M;

            foreach (var allocation in lineItem.DiscountAllocations)
            {
                // The base passed in is the full line value (unit price times quantity). A
                // percentage allocation without an allocated amount is therefore taken from the
                // whole line, e.g. 10% of 3 × 25.00 gives 7.50.
                var amount = AllocatedDiscountAmount(
                    allocation,
                    lineItem.OriginalUnitPriceSet.ShopMoney.Amount * lineItem.Quantity);
                // Discounts targeted at "ALL" are not applied per line. They are summed into
                // orderWideDiscountsTotal and applied once to the subtotal, so the same amount is
                // never deducted twice on the receipt.
                if (IsOrderWideDiscount(allocation))
                {
                    orderWideDiscountsTotal += amount;
                }
                else
                {
                    itemDiscountTotal += amount;
                }
            }

            // Only a positive total sets a discount, so a line whose allocations are all
            // order-wide prints at its original price. Example: allocations of 2.00 and 3.00 give
            // a DiscountBySum of 5.00 on that sale.
            if (itemDiscountTotal > 0)
            {
                freeSaleBuilder.DiscountType(DiscountType.DiscountBySum);
                freeSaleBuilder.DiscountValue(itemDiscountTotal);
            }

            // Each line item adds exactly one FreeSale item, whether or not it carries a discount.
            var freeSaleItem = new ReceiptItem
            {
                Type = ReceiptItemType.FreeSale,
                Sale = freeSaleBuilder.Build()
            };

            receiptItems.Add(freeSaleItem);
        }

        // Numbers shipping lines from 1 in list order, giving names such as "Shipping #1" and
        // "Shipping #2".
        var shippingIndex = 1;

        foreach (var shippingLineEdge in order.ShippingLines.Edges)
        {
            var shippingLine = shippingLineEdge.Node;

            // Shipping is sold as quantity 1 at its original price, with its own tax lines
            // resolved against the same VAT map as the products.
            var shippingBuilder = FreeSale.CreateBuilder()
                .ProductName($"Shipping #{shippingIndex}")
                .Price(shippingLine.OriginalPriceSet.ShopMoney.Amount)
                .Quantity(1)
                .TaxCode(ShopifyVatRates.ResolveTaxCode(shippingLine.TaxLines, vatMap))
                .Department(1)
                .Unit("pcs");

            // Apply shipping-specific discounts
            var shippingDiscountTotal = 0M;

            foreach (var allocation in shippingLine.DiscountAllocations)
            {
                // The percentage base here is the shipping price alone, so an allocation without
                // an amount at 20% of 15.00 gives 3.00.
                var amount = AllocatedDiscountAmount(
                    allocation,
                    shippingLine.OriginalPriceSet.ShopMoney.Amount);
                if (IsOrderWideDiscount(allocation))
                {
                    orderWideDiscountsTotal += amount;
                }
                else
                {
                    shippingDiscountTotal += amount;
                }
            }

            // The same rule as for line items: a shipping discount is set only when the
            // shipping-specific total is above zero.
            if (shippingDiscountTotal > 0)
            {
                shippingBuilder.DiscountType(DiscountType.DiscountBySum);
                shippingBuilder.DiscountValue(shippingDiscountTotal);
            }

            var freeSaleItem = new ReceiptItem
            {
                Type = ReceiptItemType.FreeSale,
                Sale = shippingBuilder.Build()
            };

            // Incremented for every shipping line, so numbering has no gaps even when a line has
            // no discount.
            shippingIndex++;

            receiptItems.Add(freeSaleItem);
        }

        // The subtotal is always added, printed but not shown on the display, with or without a
        // discount.
        var subtotalBuilder = Subtotal.CreateBuilder()
            .Print(true)
            .Display(false);

        // Example: an order-wide discount allocated as 4.00 to a product line and 1.00 to shipping
        // gives a single subtotal DiscountBySum of 5.00.
        if (orderWideDiscountsTotal > 0)
        {
            subtotalBuilder.DiscountType(DiscountType.DiscountBySum);
            subtotalBuilder.DiscountValue(orderWideDiscountsTotal);
        }

        // Payments follow order.Transactions one for one, in that order, and each amount is taken
        // as given in shop money.
        var payments = new List<Payment>();

        foreach (var transaction in order.Transactions)
        {
            var paymentBuilder = Payment.CreateBuilder();

            // Gateway names are mapped to printer payment modes: cash is 0, "card" is 1,
            // "credit_card" is 2, and any other gateway falls back to 1. A new gateway that needs
            // its own mode has to be added here, or it is printed as mode 1.
            var paymentModeInt = transaction.Gateway.ToLower(CultureInfo.CurrentCulture) switch
            {
                "cash" => 0,
                "card" => 1,
                "credit_card" => 2,
                _ => 1
            };
            // The gateway is lower-cased with the current culture before the switch, so "CASH" and
            // "Cash" both map to mode 0.
            paymentBuilder.PaymentMode(paymentModeInt);

            paymentBuilder.Amount(transaction.AmountSet.ShopMoney.Amount);

            payments.Add(paymentBuilder.Build());
        }

        // The opened fiscal receipt, the items in the order built above, the subtotal and the
        // payments are combined into the returned Receipt.
        return Receipt.CreateReceipt(fiscalReceipt, receiptItems, subtotalBuilder.Build(), payments);
    }

    /// <summary>
    /// The comparison is ordinal, so only the exact upper-case "ALL" counts as order-wide. Every
    /// other target selection value is treated as belonging to the single line the allocation sits
    /// on.
    /// </summary>
    private static bool IsOrderWideDiscount(DiscountAllocation allocation)
    {
        return allocation.DiscountApplication.TargetSelection.Equals("ALL", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the money value of one discount allocation, rounded to cents when it has to be
    /// computed from a percentage.
    /// </summary>
    private static decimal AllocatedDiscountAmount(DiscountAllocation allocation, decimal baseAmount)
    {
        // An allocated amount already in shop money takes priority. The value is only computed
        // from the discount application when that amount is missing.
        if (allocation.AllocatedAmountSet != null)
        {
            return allocation.AllocatedAmountSet.ShopMoney.Amount;
        }

        // A percentage value needs Percentage set, and any other type needs Amount set, because
        // both are read through the null-forgiving Value. A fixed Amount is used as is and is not
        // multiplied by quantity. Percentage results round to two decimals with halves away from
        // zero: 50% of 0.05 gives 0.025, which becomes 0.03.
        var value = allocation.DiscountApplication.Value;
        return value.DiscountType switch
        {
            DiscountValueType.Percentage =>
                Math.Round(baseAmount * value.Percentage!.Value / 100M, 2, MidpointRounding.AwayFromZero),
            _ => value.Amount!.Value
        };
    }

    /// <summary>
    /// Picks a parser from the first non-blank line: '^' marks the FiscalNet format, while ','
    /// together with ';' marks the INP format. When both or neither appear, FiscalNet is tried
    /// first and INP is used if FiscalNet throws for any reason.
    /// </summary>
    public static LegacyFiscalReceipt FormatLegacyReceipt(List<string> request)
    {
        // A null or empty list is rejected before detection. A list of only blank lines gets past
        // this check with an empty first line, so neither format flag is set and the fallback
        // below runs.
        if (request == null || request.Count == 0)
        {
            throw new InvalidValueException("Legacy receipt: empty request");
        }

        // The first non-blank line is used only for detection. The FiscalNet parser itself still
        // reads request[0], even when that line is blank.
        var firstLine = request.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim() ?? string.Empty;

        // Example: "S^ITEM^250^1000^BUC^1^1" sets only the FiscalNet flag, and
        // "S,1,x;ITEM;2.50;1;1;0;1;0;0" sets only the INP flag. A line with a caret, a comma and a
        // semicolon sets both and goes to the fallback.
        bool isFiscalNet = firstLine.Contains('^', StringComparison.Ordinal);
        bool isInp = firstLine.Contains(',', StringComparison.Ordinal) && firstLine.Contains(';', StringComparison.Ordinal);

        if (isFiscalNet && !isInp)
        {
            return FormatLegacyFiscalNetReceipt(request);
        }

        if (isInp && !isFiscalNet)
        {
            return FormatLegacyInpReceipt(request);
        }


        // Anything the FiscalNet attempt built is discarded, and INP parses the original list
        // again from the start. Exceptions from the INP parser are not caught, so in this branch
        // the caller sees the INP error rather than the FiscalNet one.
        try
        {
            return FormatLegacyFiscalNetReceipt(request);
        }
        catch
        {
            return FormatLegacyInpReceipt(request);
        }
    }

    /// <summary>
    /// Parses caret-separated lines into a LegacyFiscalReceipt. A single-action command on the
    /// first line returns right away, and otherwise every line is treated as one receipt command.
    /// </summary>
    private static LegacyFiscalReceipt FormatLegacyFiscalNetReceipt(List<string> request)
    {
        // The whole request is upper-cased first, so command names, product names, units and
        // barcode data all reach the printer in upper case, and the CF pattern's [A-Z0-9 ] check
        // also accepts input typed in lower case.
        request = request.Select(line => line.ToUpper(CultureInfo.CurrentCulture)).ToList();
        // The line is split on the literal caret, and a line with no caret gives one field, the
        // whole line, which becomes the command. A blank request[0] gives the command "", which
        // none of the checks below match.
        string[] firstLine = request[0].Split("^");
        string command = firstLine[0];

        // X, Z, MD, COPIEBON, I, O, DS, VB and POS are single-command requests that only look at
        // the first line, and any lines after them are ignored. All other commands fall through to
        // the line-by-line loop below.
        if (command.Equals("X", StringComparison.Ordinal))
            return LegacyFiscalReceipt.CreateReceipt(LegacyFiscalReceiptType.ReportX, [], [], false, null, null);

        if (command.Equals("Z", StringComparison.Ordinal))
            return LegacyFiscalReceipt.CreateReceipt(LegacyFiscalReceiptType.ReportZ, [], [], false, null, null);

        // The upper and lower display texts are taken as given, already upper-cased, with no
        // length check.
        if (command.Equals("MD", StringComparison.Ordinal))
        {
            // MD needs at least three '^' fields. A shorter line throws IndexOutOfRangeException
            // here, because no pattern check runs first.
            var displayMessage = DisplayOnScreen.CreateBuilder()
                .UpperText(firstLine[1])
                .LowerText(firstLine[2])
                .Build();

            return LegacyFiscalReceipt.CreateReceipt(
                LegacyFiscalReceiptType.Display,
                [],
                [],
                false,
                displayMessage,
                null);
        }

        if (command.Equals("COPIEBON", StringComparison.Ordinal))
        {
            return LegacyFiscalReceipt.CreateReceipt(LegacyFiscalReceiptType.CopyOfLastFiscalReceipt, [], [], false, null, null);
        }

        if (command.Equals("I", StringComparison.Ordinal))
        {
            // The amount is in minor units: "I^2550" gives 25.50. It is parsed with the invariant
            // culture, so only a dot is accepted as the decimal separator.
            var cashInOut = CashInOut.CreateBuilder()
                .Type(CashInOutType.In)
                .Amount(decimal.Parse(firstLine[1], CultureInfo.InvariantCulture) / 100)
                .Build();

            return LegacyFiscalReceipt.CreateReceipt(LegacyFiscalReceiptType.CashIn, [], [], false, null, cashInOut);
        }

        if (command.Equals("O", StringComparison.Ordinal))
        {
            // Same amount rule as cash in: "O^1000" takes out 10.00.
            var cashInOut = CashInOut.CreateBuilder()
                .Type(CashInOutType.Out)
                .Amount(decimal.Parse(firstLine[1], CultureInfo.InvariantCulture) / 100)
                .Build();

            return LegacyFiscalReceipt.CreateReceipt(LegacyFiscalReceiptType.CashOut, [], [], false, null, cashInOut);
        }

        if (command.Equals("DS", StringComparison.Ordinal))
        {
            return LegacyFiscalReceipt.CreateReceipt(LegacyFiscalReceiptType.OpenDrawer, [], [], false, null, null);
        }

        if (command.Equals("VB", StringComparison.Ordinal))
        {
            return LegacyFiscalReceipt.CreateReceipt(LegacyFiscalReceiptType.CancelLastSale, [], [], false, null, null);
        }

        if (command.Equals("POS", StringComparison.Ordinal))
        {
            return LegacyFiscalReceipt.CreateReceipt(LegacyFiscalReceiptType.POS, [], [], false, null, null);
        }

        // Shared by every loop iteration. Adjustment lines read and replace the current last
        // element of receiptItems, and a "0" payment sets the flag, which is never cleared by a
        // later payment.
        List<LegacyFiscalReceiptItem> receiptItems = [];
        bool hasNotPaidAmount = false;

        // Every line, including the first, goes through the switch. A blank line gives the command
        // "" and throws at the default case, and a single-action command such as X on a later line
        // throws there too.
        for (int i = 0; i < request.Count; i++)
        {
            string line = request[i];
            string[] parts = line.Split("^");
            string lineCommand = parts[0];

            switch (lineCommand)
            {
                case "CF":
                    // The fiscal code must be 2 to 20 upper-case letters, digits or spaces. The
                    // code is printed the same way as the Shopify CF block, centred and bold, with
                    // a type 2 separator after it.
                    ValidateCommand(line, CfPattern, "CF^COD FISCAL");
                    receiptItems.Add(new LegacyFiscalReceiptItem
                    {
                        Type = LegacyFiscalReceiptItemType.Text,
                        Text = Text.CreateBuilder()
                            .Message($"CIF Client: {parts[1]}")
                            .Alignment(TextAlignment.Center)
                            .Bold(true)
                            .Build()
                    });
                    receiptItems.Add(new LegacyFiscalReceiptItem
                    {
                        Type = LegacyFiscalReceiptItemType.SeparatingLine,
                        SeparatingLineType = 2
                    });
                    break;

                case "S":
                    ValidateCommand(line, SPattern, "S^DENUMIRE ARTICOL^PRET^CANTITATE^UM^GRTVA^GRDEP");
                    // Price is in hundredths and quantity in thousandths:
                    // "S^ITEM^250^1500^BUC^1^1" gives price 2.50 and quantity 1.5. Unlike INP and
                    // Shopify, the product name is not cut to 72 characters.
                    var saleBuilder = FreeSale.CreateBuilder()
                        .ProductName(parts[1])
                        .Price(decimal.Parse(parts[2], CultureInfo.InvariantCulture) / 100)
                        .Quantity(decimal.Parse(parts[3], CultureInfo.InvariantCulture) / 1000)
                        .Unit(parts[4]);

                    // VAT group digits 1 to 8 map to VatA through VatH, and anything else is
                    // rejected. The regex lets "1.0" through, but it then fails this match.
                    saleBuilder = parts[5] switch
                    {
                        "1" => saleBuilder.TaxCode(SaleTaxCode.VatA),
                        "2" => saleBuilder.TaxCode(SaleTaxCode.VatB),
                        "3" => saleBuilder.TaxCode(SaleTaxCode.VatC),
                        "4" => saleBuilder.TaxCode(SaleTaxCode.VatD),
                        "5" => saleBuilder.TaxCode(SaleTaxCode.VatE),
                        "6" => saleBuilder.TaxCode(SaleTaxCode.VatF),
                        "7" => saleBuilder.TaxCode(SaleTaxCode.VatG),
                        "8" => saleBuilder.TaxCode(SaleTaxCode.VatH),
                        _ => throw new InvalidValueException($"Invalid tax code: {parts[5]}"),
                    };

                    // The department is parsed with int.Parse, so a value with a fraction that the
                    // pattern accepts, such as "1.5", throws FormatException here.
                    saleBuilder = saleBuilder.Department(int.Parse(parts[6]));

                    receiptItems.Add(new LegacyFiscalReceiptItem
                    {
                        Type = LegacyFiscalReceiptItemType.Sale,
                        Sale = saleBuilder.Build()
                    });
                    break;

                case "VS":
                    ValidateCommand(line, VsPattern, "VS^DENUMIRE ARTICOL^PRET^CANTITATE^UM^GRTVA^GRDEP");
                    // Identical to S except for Void(true). The item type stays Sale, so a voided
                    // line still makes the receipt fiscal, and
                    // ValidateLastItemForDiscountOrSurcharge refuses any adjustment right after
                    // it.
                    var voidSaleBuilder = FreeSale.CreateBuilder()
                        .ProductName(parts[1])
                        .Void(true)
                        .Price(decimal.Parse(parts[2], CultureInfo.InvariantCulture) / 100)
                        .Quantity(decimal.Parse(parts[3], CultureInfo.InvariantCulture) / 1000)
                        .Unit(parts[4]);

                    voidSaleBuilder = parts[5] switch
                    {
                        "1" => voidSaleBuilder.TaxCode(SaleTaxCode.VatA),
                        "2" => voidSaleBuilder.TaxCode(SaleTaxCode.VatB),
                        "3" => voidSaleBuilder.TaxCode(SaleTaxCode.VatC),
                        "4" => voidSaleBuilder.TaxCode(SaleTaxCode.VatD),
                        "5" => voidSaleBuilder.TaxCode(SaleTaxCode.VatE),
                        "6" => voidSaleBuilder.TaxCode(SaleTaxCode.VatF),
                        "7" => voidSaleBuilder.TaxCode(SaleTaxCode.VatG),
                        "8" => voidSaleBuilder.TaxCode(SaleTaxCode.VatH),
                        _ => throw new InvalidValueException($"Invalid tax code: {parts[5]}"),
                    };

                    voidSaleBuilder = voidSaleBuilder.Department(int.Parse(parts[6]));

                    receiptItems.Add(new LegacyFiscalReceiptItem
                    {
                        Type = LegacyFiscalReceiptItemType.Sale,
                        Sale = voidSaleBuilder.Build()
                    });
                    break;

                case "DP":
                    ValidateCommand(line, DpPattern, "DP^VALOARE");
                    // DP, DV, MP and MV change the item directly before them. That item must be a
                    // non-void sale or a subtotal, which is checked before Last() is read.
                    ValidateLastItemForDiscountOrSurcharge(receiptItems, "DP");

                    var lastItemForDiscount = receiptItems.Last();
                    if (lastItemForDiscount.Type == LegacyFiscalReceiptItemType.Sale)
                    {
                        // The builder starts from the existing sale, so name, price, quantity, tax
                        // and department stay as they were and only the discount fields are set.
                        // "DP^1000" gives a percentage value of 10.00.
                        lastItemForDiscount.Sale = FreeSale.CreateBuilderFromSale((FreeSale)lastItemForDiscount.Sale!)
                            .DiscountType(DiscountType.DiscountByPercentage)
                            .DiscountValue(decimal.Parse(parts[1], CultureInfo.InvariantCulture) / 100)
                            .Build();
                    }
                    else
                    {
                        // When the target is a subtotal, it is replaced by a new one that carries
                        // only the discount. Any earlier discount or surcharge on that subtotal is
                        // dropped.
                        lastItemForDiscount.Subtotal = Subtotal.CreateBuilder()
                            .DiscountType(DiscountType.DiscountByPercentage)
                            .DiscountValue(decimal.Parse(parts[1], CultureInfo.InvariantCulture) / 100)
                            .Build();
                    }
                    break;

                case "DV":
                    // DV is a fixed sum in minor units: "DV^150" gives a DiscountBySum of 1.50 on
                    // the last sale or subtotal.
                    ValidateCommand(line, DvPattern, "DV^VALOARE");
                    ValidateLastItemForDiscountOrSurcharge(receiptItems, "DV");

                    var lastItemForValueDiscount = receiptItems.Last();
                    if (lastItemForValueDiscount.Type == LegacyFiscalReceiptItemType.Sale)
                    {
                        lastItemForValueDiscount.Sale = FreeSale.CreateBuilderFromSale((FreeSale)lastItemForValueDiscount.Sale!)
                            .DiscountType(DiscountType.DiscountBySum)
                            .DiscountValue(decimal.Parse(parts[1], CultureInfo.InvariantCulture) / 100)
                            .Build();
                    }
                    else
                    {
                        lastItemForValueDiscount.Subtotal = Subtotal.CreateBuilder()
                            .DiscountType(DiscountType.DiscountBySum)
                            .DiscountValue(decimal.Parse(parts[1], CultureInfo.InvariantCulture) / 100)
                            .Build();
                    }
                    break;

                case "MP":
                    // MP is a percentage surcharge, scaled like DP: "MP^500" gives a
                    // SurchargeByPercentage value of 5.00.
                    ValidateCommand(line, MpPattern, "MP^VALOARE");
                    ValidateLastItemForDiscountOrSurcharge(receiptItems, "MP");

                    var lastItemForMarkup = receiptItems.Last();
                    if (lastItemForMarkup.Type == LegacyFiscalReceiptItemType.Sale)
                    {
                        lastItemForMarkup.Sale = FreeSale.CreateBuilderFromSale((FreeSale)lastItemForMarkup.Sale!)
                            .DiscountType(DiscountType.SurchargeByPercentage)
                            .DiscountValue(decimal.Parse(parts[1], CultureInfo.InvariantCulture) / 100)
                            .Build();
                    }
                    else
                    {
                        lastItemForMarkup.Subtotal = Subtotal.CreateBuilder()
                            .DiscountType(DiscountType.SurchargeByPercentage)
                            .DiscountValue(decimal.Parse(parts[1], CultureInfo.InvariantCulture) / 100)
                            .Build();
                    }
                    break;

                case "MV":
                    // MV is a fixed surcharge in minor units: "MV^200" adds a SurchargeBySum of
                    // 2.00.
                    ValidateCommand(line, MvPattern, "MV^VALOARE");
                    ValidateLastItemForDiscountOrSurcharge(receiptItems, "MV");

                    var lastItemForValueMarkup = receiptItems.Last();
                    if (lastItemForValueMarkup.Type == LegacyFiscalReceiptItemType.Sale)
                    {
                        lastItemForValueMarkup.Sale = FreeSale.CreateBuilderFromSale((FreeSale)lastItemForValueMarkup.Sale!)
                            .DiscountType(DiscountType.SurchargeBySum)
                            .DiscountValue(decimal.Parse(parts[1], CultureInfo.InvariantCulture) / 100)
                            .Build();
                    }
                    else
                    {
                        lastItemForValueMarkup.Subtotal = Subtotal.CreateBuilder()
                            .DiscountType(DiscountType.SurchargeBySum)
                            .DiscountValue(decimal.Parse(parts[1], CultureInfo.InvariantCulture) / 100)
                            .Build();
                    }
                    break;

                case "ST":
                    // Adds an empty subtotal. It can only be changed by a DP, DV, MP or MV line
                    // that comes right after it.
                    ValidateCommand(line, StPattern, "ST^");
                    receiptItems.Add(new LegacyFiscalReceiptItem
                    {
                        Type = LegacyFiscalReceiptItemType.Subtotal,
                        Subtotal = Subtotal.CreateBuilder().Build()
                    });
                    break;

                case "TL":
                    // Free text is printed with the builder's default formatting. Because the
                    // request was upper-cased, the text is printed in upper case.
                    ValidateCommand(line, TlPattern, "TL^TEXT");
                    receiptItems.Add(new LegacyFiscalReceiptItem
                    {
                        Type = LegacyFiscalReceiptItemType.Text,
                        Text = Text.CreateBuilder().Message(parts[1]).Build()
                    });
                    break;

                case "P":
                    // The payment type is shifted down by one: "P^1^5000" becomes mode 0 with
                    // 50.00, and "P^0^100" gives mode -1, which is passed on as is.
                    ValidateCommand(line, PPattern, "P^TIP PLATA^VALOARE");
                    // A payment with the exact text "0" adds no payment item. It only sets
                    // hasNotPaidAmount, so the receipt is passed on as not fully paid. A value
                    // such as "0.0" is not caught by this check.
                    if (!parts[2].Equals("0", StringComparison.Ordinal))
                    {
                        receiptItems.Add(new LegacyFiscalReceiptItem
                        {
                            Type = LegacyFiscalReceiptItemType.Payment,
                            Payment = Payment.CreateBuilder()
                                .PaymentMode(int.Parse(parts[1]) - 1)
                                .Amount(decimal.Parse(parts[2], CultureInfo.InvariantCulture) / 100)
                                .Build()
                        });
                    }
                    else
                    {
                        hasNotPaidAmount = true;
                    }
                    break;

                case "CB":
                    // The barcode data is already upper-cased, and the type digit maps as follows:
                    // 1 to 7 map to the types listed below, and any other digit throws.
                    ValidateCommand(line, CbPattern, "CB^COD DE BARE^TIP COD");
                    receiptItems.Add(new LegacyFiscalReceiptItem
                    {
                        Type = LegacyFiscalReceiptItemType.Barcode,
                        Barcode = BarCode.CreateBuilder()
                            .Type(parts[2] switch
                            {
                                "1" => BarCodeType.EAN8,
                                "2" => BarCodeType.EAN13,
                                "3" => BarCodeType.Code128,
                                "4" => BarCodeType.QRCode,
                                "5" => BarCodeType.Interleaved2Of5,
                                "6" => BarCodeType.PDF417Truncated,
                                "7" => BarCodeType.PDF417,
                                _ => throw new InvalidValueException($"Invalid barcode type: {parts[2]}")
                            })
                            .Data(parts[1])
                            .Build()
                    });
                    break;

                default:
                    // Reached by blank lines, by lowercase-only input with no known command
                    // (never, since the request is upper-cased), and by any command not listed
                    // above.
                    throw new InvalidValueException($"Unknown command: {lineCommand}");
            }
        }

        // A request with at least one sale (void sales included), subtotal or payment is fiscal.
        // One with only text, separators or barcodes prints as non-fiscal.
        return LegacyFiscalReceipt.CreateReceipt(
            receiptItems.Any(item => item.Type == LegacyFiscalReceiptItemType.Sale || item.Type == LegacyFiscalReceiptItemType.Subtotal || item.Type == LegacyFiscalReceiptItemType.Payment) ? LegacyFiscalReceiptType.Fiscal : LegacyFiscalReceiptType.NonFiscal,
            receiptItems,
            [],
            hasNotPaidAmount,
            null,
            null);
    }

    /// <summary>
    /// Parses comma and semicolon lines into the same LegacyFiscalReceipt model as FiscalNet.
    /// Amounts here are plain decimals rather than minor units, and many malformed lines are
    /// skipped instead of rejected.
    /// </summary>
    private static LegacyFiscalReceipt FormatLegacyInpReceipt(List<string> request)
    {
        List<LegacyFiscalReceiptItem> receiptItems = [];
        bool hasNotPaidAmount = false;

        foreach (string rawLine in request)
        {
            // Each line is trimmed before the blank check, so surrounding spaces and a trailing
            // carriage return do not reach the command or the last field.
            string line = rawLine.Trim();
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            int commaIndex = line.IndexOf(',', StringComparison.Ordinal);
            // The command is whatever comes before the first comma. A line without a comma, or
            // with a comma at position 0, uses the whole line as the command.
            string command = commaIndex > 0 ? line[..commaIndex].ToUpper(CultureInfo.CurrentCulture) : line.ToUpper(CultureInfo.CurrentCulture);
            // Example: "S,1,x;ITEM;2.50;1;1;0;2;0;0;KG" gives the command "S" and the values ITEM,
            // 2.50, 1, 1, 0, 2, 0, 0, KG, which is a sale at 2.50 for 1 in department 1, VatB,
            // unit KG.
            int semicolonIdx = line.IndexOf(';');
            // Values are the fields after the first ';'. Everything between the comma and that
            // semicolon is skipped, and a line ending in ';' gives no values.
            string[] values = (semicolonIdx >= 0 && semicolonIdx + 1 < line.Length
                ? line[(semicolonIdx + 1)..]
                : string.Empty).Split(';');

            // Drop a trailing empty string (from a trailing semicolon)
            if (values.Length > 0 && string.IsNullOrEmpty(values[^1]))
            {
                // Only one trailing empty field is removed. A line ending in ";;" keeps one empty
                // field, which still counts toward the length checks below.
                values = values[..^1];
            }

            // Unknown INP commands are ignored without error, unlike in FiscalNet, where they
            // throw.
            switch (command)
            {
                case "S":
                    // S needs at least 8 fields. Only name, price, quantity, department and tax
                    // are read from them, plus the unit from field 9 when it is present, which
                    // otherwise defaults to "buc".
                    if (values.Length < 8)
                    {
                        throw new InvalidValueException($"S: Not enough fields. Got {values.Length}");
                    }

                    string productName = values[0];
                    // INP amounts are plain invariant-culture decimals, not minor units. A
                    // negative price marks a void sale, and its absolute value is printed.
                    decimal rawPrice = decimal.Parse(values[1], CultureInfo.InvariantCulture);
                    // A price of "-3.00" gives a void sale printed at 3.00. Zero is not negative,
                    // so it gives an ordinary sale at 0.00.
                    bool isVoid = rawPrice < 0;

                    decimal price = Math.Abs(rawPrice);
                    decimal quantity = decimal.Parse(values[2], CultureInfo.InvariantCulture);
                    // Fields 4, 6 and 7 (indexes 4, 6 and 7) are read by nothing, so their
                    // contents are never checked.
                    int department = int.Parse(values[3], CultureInfo.InvariantCulture);
                    string taxStr = values[5];
                    string unit = values.Length >= 9 ? values[8] : "buc";

                    var freeSaleBuilder = FreeSale.CreateBuilder()
                        .ProductName(productName.Length > 72 ? productName[..72] : productName)
                        .Void(isVoid)
                        .Price(price)
                        .Quantity(quantity)
                        .Department(department)
                        .Unit(unit);

                    if (!taxStr.Contains('%', StringComparison.Ordinal))
                    {
                        // Numeric progressive code: 1=VatA ... 8=VatH
                        int numericCode = int.Parse(taxStr.Replace("%", string.Empty, StringComparison.Ordinal));
                        // A numeric code outside 1 to 8 falls back to VatA instead of throwing as
                        // FiscalNet does. A tax field that is not a number and has no '%' makes
                        // int.Parse throw FormatException.
                        freeSaleBuilder = numericCode switch
                        {
                            1 => freeSaleBuilder.TaxCode(SaleTaxCode.VatA),
                            2 => freeSaleBuilder.TaxCode(SaleTaxCode.VatB),
                            3 => freeSaleBuilder.TaxCode(SaleTaxCode.VatC),
                            4 => freeSaleBuilder.TaxCode(SaleTaxCode.VatD),
                            5 => freeSaleBuilder.TaxCode(SaleTaxCode.VatE),
                            6 => freeSaleBuilder.TaxCode(SaleTaxCode.VatF),
                            7 => freeSaleBuilder.TaxCode(SaleTaxCode.VatG),
                            8 => freeSaleBuilder.TaxCode(SaleTaxCode.VatH),
                            _ => freeSaleBuilder.TaxCode(SaleTaxCode.VatA)
                        };
                    }
                    else
                    {
                        // Percentage strings are not resolved; always default to VatA.
                        freeSaleBuilder.TaxCode(SaleTaxCode.VatA);
                    }

                    receiptItems.Add(new LegacyFiscalReceiptItem
                    {
                        Type = LegacyFiscalReceiptItemType.Sale,
                        Sale = freeSaleBuilder.Build()
                    });
                    break;

                // A customer fiscal code block printed like FiscalNet's CF, but without any format
                // check on the code. Continue here skips to the next request line, which has the
                // same effect as break.
                case "K":
                    if (values.Length < 1)
                    {
                        continue;
                    }

                    string cif = values[0];

                    receiptItems.Add(new LegacyFiscalReceiptItem
                    {
                        Type = LegacyFiscalReceiptItemType.Text,
                        Text = Text.CreateBuilder()
                            .Message($"CIF Client: {cif}")
                            .Alignment(TextAlignment.Center)
                            .Bold(true)
                            .Build()
                    });
                    receiptItems.Add(new LegacyFiscalReceiptItem
                    {
                        Type = LegacyFiscalReceiptItemType.SeparatingLine,
                        SeparatingLineType = 2
                    });
                    break;

                // Any values after the command are ignored, and an empty subtotal is added for a
                // later C line to adjust.
                case "L":
                    receiptItems.Add(new LegacyFiscalReceiptItem
                    {
                        Type = LegacyFiscalReceiptItemType.Subtotal,
                        Subtotal = Subtotal.CreateBuilder().Build()
                    });
                    break;

                case "C":
                    // C,Type;Value  (Type: "1"=surcharge, otherwise discount)
                    if (receiptItems.Count == 0)
                    {
                        throw new InvalidValueException("C: No previous item to apply discount to");
                    }

                    // Any last item is accepted here: a sale or a subtotal gets the adjustment,
                    // including a void sale, and for text, separator, barcode or payment items the
                    // line has no effect.
                    var lastItemForInp = receiptItems.Last();
                    if (values.Length == 0)
                    {
                        continue;
                    }

                    // Only the exact text "1" marks a surcharge, so "01" or any other value gives
                    // a discount.
                    bool isSurchargeInp = values[0] == "1";
                    decimal discountValue = 0;
                    int valueIdx = 1;
                    // The value is the first field from index 1 that parses as a number. When none
                    // parses, the value stays 0. It is applied as a percentage, e.g. C,0;2;5 gives
                    // a 5% discount.
                    while (valueIdx < values.Length &&
                           !decimal.TryParse(values[valueIdx], NumberStyles.Any, CultureInfo.InvariantCulture, out discountValue))
                    {
                        valueIdx++;
                    }

                    if (lastItemForInp.Type == LegacyFiscalReceiptItemType.Sale)
                    {
                        lastItemForInp.Sale = FreeSale.CreateBuilderFromSale((FreeSale)lastItemForInp.Sale!)
                            .DiscountType(isSurchargeInp ? DiscountType.SurchargeByPercentage : DiscountType.DiscountByPercentage)
                            .DiscountValue(discountValue)
                            .Build();
                    }
                    else if (lastItemForInp.Type == LegacyFiscalReceiptItemType.Subtotal)
                    {
                        lastItemForInp.Subtotal = Subtotal.CreateBuilder()
                            .DiscountType(isSurchargeInp ? DiscountType.SurchargeByPercentage : DiscountType.DiscountByPercentage)
                            .DiscountValue(discountValue)
                            .Build();
                    }

                    break;

                case "W":
                    // W,FormatFlags;Text
                    if (values.Length < 2)
                    {
                        continue;
                    }

                    // Flags are lower-cased first, so "BC" and "bc" both mean bold and centred.
                    // Only the second field is printed, so any text after a further semicolon is
                    // dropped.
                    string formatFlags = values[0].ToLower(CultureInfo.CurrentCulture);
                    string textContent = values[1];
                    // Flags are single letters: b, i and u switch bold, italic and underline on,
                    // and c centres the text, which is otherwise aligned left.
                    bool isBold = formatFlags.Contains('b', StringComparison.CurrentCulture);
                    bool isItalic = formatFlags.Contains('i', StringComparison.CurrentCulture);
                    bool isUnderline = formatFlags.Contains('u', StringComparison.CurrentCulture);
                    TextAlignment alignment = formatFlags.Contains('c', StringComparison.CurrentCulture)
                        ? TextAlignment.Center
                        : TextAlignment.Left;

                    receiptItems.Add(new LegacyFiscalReceiptItem
                    {
                        Type = LegacyFiscalReceiptItemType.Text,
                        Text = Text.CreateBuilder()
                            .Message(textContent)
                            .Bold(isBold)
                            .Italic(isItalic)
                            .Underline(isUnderline)
                            .Alignment(alignment)
                            .Build()
                    });
                    break;

                case "Q":
                    // Q,BarCodeType;Code
                    if (values.Length < 2)
                    {
                        continue;
                    }

                    // A type that cannot be parsed becomes 0, so it ends up as Code128 through the
                    // default branch.
                    int.TryParse(values[0], NumberStyles.Any, CultureInfo.InvariantCulture, out int barcodeTypeInt);
                    string barcodeData = values[1];

                    // Only codes 1 to 4 are recognised, fewer than the seven FiscalNet accepts.
                    // Codes 5 and above become Code128 rather than raising an error.
                    BarCodeType barcodeType = barcodeTypeInt switch
                    {
                        4 => BarCodeType.QRCode,
                        3 => BarCodeType.Code128,
                        2 => BarCodeType.EAN13,
                        1 => BarCodeType.EAN8,
                        _ => BarCodeType.Code128
                    };

                    receiptItems.Add(new LegacyFiscalReceiptItem
                    {
                        Type = LegacyFiscalReceiptItemType.Barcode,
                        Barcode = BarCode.CreateBuilder()
                            .Type(barcodeType)
                            .Data(barcodeData)
                            .Build()
                    });
                    break;

                case "T":
                    // T,PaymentMode;Value
                    if (values.Length == 0)
                    {
                        continue;
                    }

                    // A mode that cannot be parsed becomes 0. The mode number is passed to the
                    // payment as given.
                    int.TryParse(values[0], NumberStyles.Any, CultureInfo.InvariantCulture, out int paymentMode);

                    decimal paymentValue = 0;
                    if (values.Length > 1)
                    {
                        decimal.TryParse(values[1], NumberStyles.Any, CultureInfo.InvariantCulture, out paymentValue);
                    }

                    // A missing, unparsable or non-positive value gives no payment item and marks
                    // the receipt as not fully paid. INP payment modes are passed through without
                    // the -1 shift used by FiscalNet.
                    if (paymentValue > 0)
                    {
                        receiptItems.Add(new LegacyFiscalReceiptItem
                        {
                            Type = LegacyFiscalReceiptItemType.Payment,
                            Payment = Payment.CreateBuilder()
                                .PaymentMode(paymentMode)
                                .Amount(paymentValue)
                                .Build()
                        });
                    }
                    else
                    {
                        hasNotPaidAmount = true;
                    }

                    break;
            }
        }

        // The same classification as FiscalNet: any sale, subtotal or payment makes the receipt
        // fiscal.
        bool hasFiscalData = receiptItems.Any(item =>
            item.Type == LegacyFiscalReceiptItemType.Sale ||
            item.Type == LegacyFiscalReceiptItemType.Subtotal ||
            item.Type == LegacyFiscalReceiptItemType.Payment);

        return LegacyFiscalReceipt.CreateReceipt(hasFiscalData ? LegacyFiscalReceiptType.Fiscal : LegacyFiscalReceiptType.NonFiscal, receiptItems, [], hasNotPaidAmount, null, null);
    }

    /// <summary>
    /// Guards the four FiscalNet adjustment commands. It must run before their call to Last(), so
    /// an empty list raises InvalidValueException with the command name instead of the
    /// InvalidOperationException that Last() would throw.
    /// </summary>
    private static void ValidateLastItemForDiscountOrSurcharge(List<LegacyFiscalReceiptItem> receiptItems, string requestingCommand)
    {
        if (receiptItems.Count == 0)
        {
            throw new InvalidValueException($"{requestingCommand}: No items in receipt");
        }

        var lastItem = receiptItems.Last();

        // Only sales and subtotals can take an adjustment, and a voided sale cannot.
        if (lastItem.Type != LegacyFiscalReceiptItemType.Sale &&
            lastItem.Type != LegacyFiscalReceiptItemType.Subtotal)
        {
            throw new InvalidValueException($"{requestingCommand}: The last item must be a sale or subtotal");
        }

        // A voided free sale cannot take a discount or surcharge
        if (lastItem.Type == LegacyFiscalReceiptItemType.Sale &&
            lastItem.Sale is FreeSale freeSale &&
            freeSale.Void)
        {
            throw new InvalidValueException($"{requestingCommand}: The last item must not be a void/storno sale");
        }
    }

    /// <summary>
    /// The patterns are anchored with ^ and $, so the whole line must match. The error message
    /// quotes the expected format and the line as received, which is already upper-cased.
    /// </summary>
    private static void ValidateCommand(string line, Regex pattern, string expectedFormat)
    {
        if (!pattern.IsMatch(line))
        {
            throw new InvalidValueException($"Invalid command format. Expected: {expectedFormat}, Got: {line}");
        }
    }


    // Regex Pattern Generators (for all supported commands in FiscalNet legacy receipt format)
    [GeneratedRegex(@"^CF\^[A-Z0-9 ]{2,20}$", RegexOptions.Compiled)]
    private static partial Regex CfRegex();

    /// <summary>
    /// The price and quantity fields allow an optional minus sign and fraction, while VAT and
    /// department must be unsigned. The '^' inside [^^] is literal, so a field cannot contain a
    /// separator.
    /// </summary>
    [GeneratedRegex(@"^S\^[^^]+\^-?[0-9]+\.?[0-9]*\^-?[0-9]+\.?[0-9]*\^[^^]+\^[0-9]+\.?[0-9]*\^[0-9]+\.?[0-9]*$", RegexOptions.Compiled)]
    private static partial Regex SRegex();

    /// <summary>
    /// Mirrors the S pattern with the VS prefix, so a voided line is held to the same field rules
    /// as a sale.
    /// </summary>
    [GeneratedRegex(@"^VS\^[^^]+\^-?[0-9]+\.?[0-9]*\^-?[0-9]+\.?[0-9]*\^[^^]+\^[0-9]+\.?[0-9]*\^[0-9]+\.?[0-9]*$", RegexOptions.Compiled)]
    private static partial Regex VsRegex();

    /// <summary>
    /// The value is unsigned, with an optional fraction: "1000", "10.5" and "10." match, while "-5"
    /// and ".5" do not.
    /// </summary>
    [GeneratedRegex(@"^DP\^[0-9]+\.?[0-9]*$", RegexOptions.Compiled)]
    private static partial Regex DpRegex();

    /// <summary>
    /// Same value rule as DP, here for a fixed-sum discount in minor units.
    /// </summary>
    [GeneratedRegex(@"^DV\^[0-9]+\.?[0-9]*$", RegexOptions.Compiled)]
    private static partial Regex DvRegex();

    /// <summary>
    /// Same value rule as DP, here for a percentage surcharge.
    /// </summary>
    [GeneratedRegex(@"^MP\^[0-9]+\.?[0-9]*$", RegexOptions.Compiled)]
    private static partial Regex MpRegex();

    /// <summary>
    /// Same value rule as DP, here for a fixed-sum surcharge in minor units.
    /// </summary>
    [GeneratedRegex(@"^MV\^[0-9]+\.?[0-9]*$", RegexOptions.Compiled)]
    private static partial Regex MvRegex();

    /// <summary>
    /// ST must be followed by exactly one '^' and nothing else.
    /// </summary>
    [GeneratedRegex(@"^ST\^$", RegexOptions.Compiled)]
    private static partial Regex StRegex();

    /// <summary>
    /// The text must hold at least one character and no caret, so a text that contains '^' is
    /// rejected.
    /// </summary>
    [GeneratedRegex(@"^TL\^[^^]+$", RegexOptions.Compiled)]
    private static partial Regex TlRegex();

    /// <summary>
    /// The payment type must be whole digits and the value must be unsigned, so "P^1^-500" is
    /// rejected before the "0" check in the parser runs.
    /// </summary>
    [GeneratedRegex(@"^P\^[0-9]+\^[0-9]+\.?[0-9]*$", RegexOptions.Compiled)]
    private static partial Regex PRegex();

    /// <summary>
    /// The type must be whole digits, so a digit beyond 7 passes here and then throws in the
    /// barcode type switch.
    /// </summary>
    [GeneratedRegex(@"^CB\^[^^]+\^[0-9]+$", RegexOptions.Compiled)]
    private static partial Regex CbRegex();
}
