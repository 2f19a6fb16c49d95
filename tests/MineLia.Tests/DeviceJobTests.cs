/*
 * Drives each device job through the HTTP API once for each brand value ("datecs", "daisy",
 * "tremol"). Every test builds its own DeviceRig, so a FiscalDeviceServer, the host and the
 * EmbedIO controllers start fresh and are torn down by await using. Calls go through CallAsync or
 * DataAsync, and assertions read the JSON the controllers answer with: Data on success, and
 * Message or StatusCode on refusal. Receipt builds the shared sale body, and Sum adds the
 * per-group amounts that X and Z reports return. Where a brand refuses an operation, the test
 * asserts the 400 or 500 it gets.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using MineLia.Providers.i18n;
using MineLia.Services.VatRates;
using Xunit;

namespace MineLia.Tests;

/// <summary>The device jobs over the local API, per brand, against the register stand-in.</summary>
public class DeviceJobTests
{
    /// <summary>
    /// Expected texts come from the same i18nProvider the controllers use, so the assertions follow
    /// whatever language the provider answers in.
    /// </summary>
    private static string Msg(string key, params object[] args) => i18nProvider.GetMessage(key, args);

    /// <summary>Text, PLU 1 x2 (A, 20.00), PLU 2 (B, 5.50), and on Datecs/Tremol a free sale (B, 3.00); 10% off the subtotal.</summary>
    internal static object Receipt(string brand, object? payments) => new
    {
        ReceiptItems = new object?[]
        {
            new { Type = 2, Text = new { Message = "BON TEST" } },
            new { Type = 1, PluSale = new { PluNumber = 1, Quantity = 2 } },
            new { Type = 1, PluSale = new { PluNumber = 2 } },
            brand == "daisy" ? null : new { Type = 0, FreeSale = new { ProductName = "APA", TaxCode = 2, Price = 3.00m, Quantity = 1, Department = 1, Unit = "BUC" } },
        }.Where(i => i is not null),
        Subtotal = new { DiscountType = 2, DiscountValue = 10 },
        Payments = payments,
    };

    /// <summary>
    /// Each TaxGroups property holds an amount as a string, parsed with the invariant culture, and
    /// a null value counts as 0. For example, {"A":"20.00","B":"5.65"} sums to 25.65, and an empty
    /// object sums to 0.
    /// </summary>
    private static decimal Sum(JsonElement groups) =>
        groups.EnumerateObject().Sum(g => decimal.Parse(g.Value.GetString() ?? "0", CultureInfo.InvariantCulture));

    /// <summary>
    /// The expected total is the Receipt body after its 10% subtotal discount. For "daisy", 20.00 +
    /// 5.50 = 25.50, less 10%, gives 22.95; it has no free sale. With the 3.00 free sale, the sum
    /// is 28.50, and less 10% it gives 25.65.
    /// </summary>
    [Theory]
    [InlineData("datecs", 25.65)]
    [InlineData("daisy", 22.95)]
    [InlineData("tremol", 25.65)]
    public async Task Whole_fiscal_receipts_then_copy_X_Z_and_Z_by_number_carry_what_was_sold(string brand, decimal total)
    {
        // Each run gets its own server and host, so receipt numbers, report numbers and totals all
        // start from zero.
        await using var rig = await DeviceRig.StartAsync(brand);

        // Paying 50 covers either total, so this receipt closes on the payment given in the body.
        var paid = await rig.CallAsync("print-fiscal-receipt", Receipt(brand, new[] { new { PaymentMode = 0, Amount = 50 } }));
        // The status and the localized text are compared as one tuple, so a failure shows both
        // values.
        Assert.Equal((HttpStatusCode.OK, Msg("RECEIPT_PRINTED_SUCCESSFULLY")), (paid.Status, paid.Body.GetProperty("Data").GetString()));

        // No payments: the bridge pays what the register says is due (Daisy: the register computes it).
        var from = rig.Device.ReceivedCommands.Count;
        // The received-command count is taken before this call, so CommandsSince sees only the
        // commands this receipt sent.
        var auto = await rig.CallAsync("print-fiscal-receipt", Receipt(brand, null));
        Assert.Equal(HttpStatusCode.OK, auto.Status);
        // Assert.Single fails on zero or on two matches, so exactly one command starting with "35"
        // must have been sent for the automatic payment.
        var payment = Assert.Single(rig.CommandsSince(from), c => c.StartsWith("35"));
        if (brand == "datecs") // Tremol's payment carries no amount: the register pays what is due
            Assert.Contains(total.ToString("0.00", CultureInfo.InvariantCulture), payment);

        // No body is sent, so CallAsync posts with no content.
        var copy = await rig.CallAsync("copy-of-last-fiscal-receipt");
        // "daisy" refuses the copy with a 400 whose Message carries the localized refusal, and the
        // other brands answer 200.
        Assert.Equal(brand == "daisy" ? HttpStatusCode.BadRequest : HttpStatusCode.OK, copy.Status);
        if (brand == "daisy")
            Assert.Contains(Msg("DAISY_DOES_NOT_SUPPORT_COPY_OF_LAST_FISCAL_RECEIPT"), copy.Body.GetProperty("Message").GetString());

        var x = await rig.CallAsync("report-x");
        // Two receipts were sold before the X report, so its groups add up to twice the total, for
        // example 2 × 25.65 = 51.30 for "datecs".
        Assert.Equal(2 * total, Sum(x.Body.GetProperty("Data").GetProperty("TaxGroups")));
        var z = await rig.CallAsync("report-z");
        Assert.Equal(HttpStatusCode.OK, z.Status);
        // A fresh FiscalDeviceServer has printed no Z report yet, so this one is number "1" and
        // carries both receipts.
        Assert.Equal("1", z.Body.GetProperty("Data").GetProperty("ReportNumber").GetString());
        Assert.Equal(2 * total, Sum(z.Body.GetProperty("Data").GetProperty("TaxGroups")));
        // After the Z report the day's totals are reset, so a new X report sums to 0.
        Assert.Equal(0, Sum((await rig.CallAsync("report-x")).Body.GetProperty("Data").GetProperty("TaxGroups")));

        // Passing "GET" as the body makes CallAsync send a GET. Z report 1 is read back by its
        // number, which "daisy" refuses with 400.
        var byNumber = await rig.CallAsync("ask-for-z-report-structured-information/1", "GET");
        if (brand == "daisy")
            Assert.Equal(HttpStatusCode.BadRequest, byNumber.Status);
        else
            Assert.Equal((1, 2 * total), (byNumber.Body.GetProperty("Data").GetProperty("Number").GetInt32(), byNumber.Body.GetProperty("Data").GetProperty("TaxTotal").GetDecimal()));
    }

    /// <summary>
    /// Opens a fiscal receipt and drives it one call per step, then opens a second receipt and
    /// cancels it. The X report at the end checks that only the first receipt counted.
    /// </summary>
    [Theory]
    [InlineData("datecs")]
    [InlineData("daisy")]
    [InlineData("tremol")]
    public async Task Fiscal_receipt_step_by_step_and_cancel(string brand)
    {
        await using var rig = await DeviceRig.StartAsync(brand);

        // Ok asserts, for one step, both the 200 status and the localized success text in Data.
        async Task Ok(string route, object? body, string message)
        {
            var r = await rig.CallAsync(route, body);
            Assert.Equal((HttpStatusCode.OK, Msg(message)), (r.Status, r.Body.GetProperty("Data").GetString()));
        }

        await Ok("open-fiscal-receipt", new { OperatorCode = 1, OperatorPassword = "0001", PointOfSaleNumber = 1, Invoice = false }, "FISCAL_RECEIPT_OPENED_SUCCESSFULLY");
        await Ok("print-fiscal-text", new { Message = "PAS CU PAS" }, "FISCAL_TEXT_PRINTED_SUCCESSFULLY");
        // Two of PLU 2 at 5.50 make 11.00, and with the 4.00 free sale on brands that accept it
        // the receipt reaches 15.00.
        await Ok("register-plu-sale", new { PluNumber = 2, Quantity = 2 }, "SALE_REGISTERED_SUCCESSFULLY");
        var free = await rig.CallAsync("register-free-sale", new { ProductName = "APA", TaxCode = 1, Price = 4.00m, Department = 1, Unit = "BUC" });
        if (brand == "daisy")
        {
            // Daisy has no free sale by the code's design.
            Assert.Equal(HttpStatusCode.BadRequest, free.Status);
            Assert.Contains(Msg("DAISY_DOES_NOT_SUPPORT_THIS_OPERATION"), free.Body.GetProperty("Message").GetString());
        }
        else
            Assert.Equal(HttpStatusCode.OK, free.Status);
        await Ok("subtotal", new { Print = true }, "SUBTOTAL_REGISTERED_SUCCESSFULLY");

        // The status is read after the subtotal and before payment, so the amount due still equals
        // the whole receipt.
        var status = await rig.CallAsync("status-of-the-fiscal-transaction");
        var fields = status.Body.GetProperty("Data").GetProperty("ResponseData").EnumerateArray().Select(f => f.GetString()).ToArray();
        var expected = brand == "daisy" ? "11.00" : "15.00";
        // The amount due is at index 5 of ResponseData for "tremol" and at index 2 for the others.
        // "daisy" expects 11.00 because its free sale was refused.
        Assert.Equal(expected, brand == "tremol" ? fields[5] : fields[2]); // the amount due the auto-payment reads

        // Paying 20 covers both 11.00 and 15.00, so the close that follows finds nothing due.
        await Ok("payment", new { PaymentMode = 0, Amount = 20 }, "PAYMENT_REGISTERED_SUCCESSFULLY");
        await Ok("close-fiscal-receipt", null, "FISCAL_RECEIPT_CLOSED_SUCCESSFULLY");

        await Ok("open-fiscal-receipt", new { OperatorCode = 1, OperatorPassword = "0001", PointOfSaleNumber = 1, Invoice = false }, "FISCAL_RECEIPT_OPENED_SUCCESSFULLY");
        await Ok("register-plu-sale", new { PluNumber = 1 }, "SALE_REGISTERED_SUCCESSFULLY");
        // The cancelled receipt's PLU 1 sale must not reach the report totals.
        await Ok("cancel-fiscal-receipt", null, "FISCAL_RECEIPT_CANCELLED_SUCCESSFULLY");
        var x = await rig.CallAsync("report-x");
        // The X report therefore sums to the first receipt alone: 11.00 for "daisy" and 15.00 for
        // the others.
        Assert.Equal(decimal.Parse(expected, CultureInfo.InvariantCulture), Sum(x.Body.GetProperty("Data").GetProperty("TaxGroups")));
    }

    /// <summary>
    /// Prints a whole non-fiscal receipt, then opens another, prints text in it and closes it step
    /// by step. The final open of a fiscal receipt shows that the close left no receipt open.
    /// </summary>
    [Theory]
    [InlineData("datecs")]
    [InlineData("daisy")]
    [InlineData("tremol")]
    public async Task Non_fiscal_receipt_whole_and_step_by_step(string brand)
    {
        await using var rig = await DeviceRig.StartAsync(brand);

        // Here Type 0 is text and Type 2 is a separating line, whereas in the fiscal Receipt body
        // Type 2 is text.
        var whole = await rig.CallAsync("print-non-fiscal-receipt", new
        {
            ReceiptItems = new object[]
            {
                new { Type = 0, Text = new { Message = "NEFISCAL" } },
                new { Type = 2, SeparatingLineType = 1 },
            }
        });
        Assert.Equal((HttpStatusCode.OK, Msg("NON_FISCAL_RECEIPT_PRINTED_SUCCESSFULLY")), (whole.Status, whole.Body.GetProperty("Data").GetString()));

        // DataAsync fails the test unless the route answers 200, so these steps need no assertion
        // of their own.
        await rig.DataAsync("open-non-fiscal-receipt", new { OperatorCode = 1, OperatorPassword = "0000" });
        await rig.DataAsync("print-non-fiscal-text", new { Message = "PAS" });
        var close = await rig.CallAsync("close-non-fiscal-receipt");
        Assert.Equal((HttpStatusCode.OK, Msg("NON_FISCAL_RECEIPT_CLOSED_SUCCESSFULLY")), (close.Status, close.Body.GetProperty("Data").GetString()));
        // Nothing is left open: a fiscal receipt can start.
        Assert.Equal(HttpStatusCode.OK, (await rig.CallAsync("open-fiscal-receipt", new { PointOfSaleNumber = 1, Invoice = false, OperatorCode = 1, OperatorPassword = "0001" })).Status);
    }

    /// <summary>
    /// Reads the VAT rates and checks they were also stored by serial number. It then drives the
    /// customer display and prints a separating line and a barcode inside an open non-fiscal
    /// receipt.
    /// </summary>
    [Theory]
    [InlineData("datecs")]
    [InlineData("daisy")]
    [InlineData("tremol")]
    public async Task Vat_rates_display_barcode_and_separating_line(string brand)
    {
        await using var rig = await DeviceRig.StartAsync(brand);

        var vat = await rig.CallAsync("read-vat-rates");
        var groups = vat.Body.GetProperty("Data").GetProperty("Groups");
        Assert.Equal(("21.00", "11.00"), (groups.GetProperty("A").GetString(), groups.GetProperty("B").GetString()));
        // The rates are stored under the serial number of the connected register, which
        // VatRatesService exposes once connected.
        var serial = rig.Host.Services.GetRequiredService<VatRatesService>().ConnectedSerialNumber!;
        // Loading from VatRatesStore shows that reading the rates also saved them, not only
        // returned them.
        var stored = await rig.Host.Services.GetRequiredService<VatRatesStore>().LoadAsync(serial);
        Assert.Equal("21.00", stored!.Groups["A"]);

        Assert.Equal(HttpStatusCode.OK, (await rig.CallAsync("clear-display")).Status);
        Assert.Equal(Msg("DISPLAY_LINE_ONE_PRINTED_SUCCESSFULLY"), (await rig.DataAsync("display-line-one", new { Text = "TOTAL 10.00" })).GetString());
        Assert.Equal(HttpStatusCode.OK, (await rig.CallAsync("display-line-two", new { Text = "MULTUMIM" })).Status);

        // Lines and barcodes print inside a receipt.
        await rig.DataAsync("open-non-fiscal-receipt", new { OperatorCode = 1, OperatorPassword = "0000" });
        // Separating-line type 2 is accepted by every brand. Type 9 on the next call is not, and
        // its 400 comes back inside the body.
        Assert.Equal(Msg("SEPARATING_LINE_PRINTED_SUCCESSFULLY"), (await rig.DataAsync("print-separating-line/2")).GetString());
        // An unknown type answers 400 in the body (the controller returns it, it does not throw).
        Assert.Equal(400, (await rig.CallAsync("print-separating-line/9")).Body.GetProperty("StatusCode").GetInt32());
        // Tremol prints no barcodes by the code's design (NotSupportedException, an unexpected error).
        var barcode = await rig.CallAsync("print-bar-code", new { Type = 2, Data = "5901234123457" });
        // "tremol" answers 500 for the barcode, and the other brands print it.
        Assert.Equal(brand == "tremol" ? HttpStatusCode.InternalServerError : HttpStatusCode.OK, barcode.Status);
        await rig.DataAsync("close-non-fiscal-receipt");
    }

    /// <summary>
    /// Sends the legacy Receipt route two lists of lines in two different text formats, each list
    /// making one receipt. A single "Z" line then prints the Z report.
    /// </summary>
    [Theory]
    [InlineData("datecs")]
    [InlineData("daisy")]
    [InlineData("tremol")]
    public async Task Legacy_receipt_in_both_line_formats(string brand)
    {
        await using var rig = await DeviceRig.StartAsync(brand);

        // For "daisy" this first list is refused, and the receipt it opened is cancelled, as the
        // branch below checks.
        var fiscalNet = await rig.CallAsync("Receipt", new[] { "S^PRODUS^1000^2000^BUC^1^1", "P^1^5000" });
        var inp = await rig.CallAsync("Receipt", new[] { "S,1,______,_,__;APA;5.50;1.000;1;1;2;0;0;BUC", "T,1,______,_,__;0;10" });
        if (brand == "daisy")
        {
            // Free sales only, which Daisy refuses: the open receipt is cancelled.
            Assert.Equal("false", fiscalNet.Body.GetProperty("ReceiptStatus").GetString());
            Assert.Contains(Msg("DAISY_DOES_NOT_SUPPORT_THIS_OPERATION"), fiscalNet.Body.GetProperty("ErrorInfo").GetString());
            Assert.Contains(rig.Device.ReceivedCommands, c => c.StartsWith("82")); // Daisy's cancel
        }
        else
        {
            // Legacy replies carry ReceiptStatus and ReceiptNumber as strings. Receipt numbers
            // count up from 1 on a fresh server, so the two lists get "1" and "2".
            Assert.Equal(("true", "1"), (fiscalNet.Body.GetProperty("ReceiptStatus").GetString(), fiscalNet.Body.GetProperty("ReceiptNumber").GetString()));
            Assert.Equal(("true", "2"), (inp.Body.GetProperty("ReceiptStatus").GetString(), inp.Body.GetProperty("ReceiptNumber").GetString()));
        }

        var z = await rig.CallAsync("Receipt", new[] { "Z" });
        // The Z report is number "1" on every brand, including "daisy", where no receipt was sold.
        Assert.Equal(("true", "1"), (z.Body.GetProperty("ReceiptStatus").GetString(), z.Body.GetProperty("ReceiptNumber").GetString()));
    }
}
