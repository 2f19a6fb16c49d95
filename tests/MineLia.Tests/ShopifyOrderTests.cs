/*
 * Tests the order path through the HTTP API and ShopifyOrderPrintService. An order is fetched from
 * the gateway with the caller's bearer token and checked against the register's VAT groups and
 * stored operator. It is then sent to the register as a sequence of receipt commands, which the
 * rig's register records. Sequence assertions skip everything before the first receipt-open
 * command, so commands from the rig's setup don't count. The refused cases check the HTTP status
 * and localized message, and that no receipt was opened.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using MineLia.Cloud.Services;
using MineLia.Models.ShopifyOrders;
using MineLia.Providers.i18n;
using MineLia.Services;
using MineLia.ShopifyGateway;
using Newtonsoft.Json;
using Xunit;

namespace MineLia.Tests;

/// <summary>Fetch and print a Shopify order, behind the commerce gate.</summary>
public class ShopifyOrderTests
{
    [Fact]
    public async Task Order_is_fetched_from_the_gateway_and_printed_as_a_fiscal_receipt()
    {
        await using var rig = await ShopifyRig.StartAsync();
        var token = await rig.Get<CloudConnectionService>().GetFreshAccessTokenAsync();
        using var http = await rig.ServeApiAsync();
        // The bearer token set here is what the gateway must see on every order fetch, as checked
        // at the end.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // The id in the path is the order number; the returned order's Name carries it with a
        // leading #.
        using var order = JsonDocument.Parse(await http.GetStringAsync("/api/get-shopify-order/1001"));
        Assert.Equal("#1001", order.RootElement.GetProperty("Data").GetProperty("Name").GetString());

        var print = await http.PostAsync("/api/print-shopify-order/1001", null);
        using var printed = JsonDocument.Parse(await print.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, print.StatusCode);
        Assert.Equal(i18nProvider.GetMessage("RECEIPT_PRINTED_SUCCESSFULLY"), printed.RootElement.GetProperty("Data").GetString());

        // Sales at the register's groups (21% -> 1, 11% -> 2), the line discount, paid 145.00.
        Assert.Equal(
            ["30 1|0001|1", "36 Shopify Order ID: #1001|1|||1", "31 Cana ceramica|1|50.00|2|4|10.00|1|pcs",
             "31 Carte de bucate|2|40.00|1|||1|pcs", "31 Shipping #1|1|15.00|1|||1|pcs", "33 1", "35 0|145.00", "38"],
            rig.Register.ReceivedCommands.SkipWhile(c => !c.StartsWith("30 ")));
        // Every order fetch recorded by the gateway carried the caller's token.
        Assert.All(rig.GatewayState.Snapshot().Calls.Where(c => c.Method == "GET /orders"), c => Assert.Equal(token, c.Token));
    }

    [Fact]
    public async Task Fetch_is_refused_without_a_token_and_for_an_unknown_order()
    {
        await using var rig = await ShopifyRig.StartAsync(paired: false);
        using var http = await rig.ServeApiAsync();

        var missing = await http.GetAsync("/api/get-shopify-order/1001");
        // With no bearer header the API answers 401 and never calls the gateway.
        Assert.Equal(HttpStatusCode.Unauthorized, missing.StatusCode);
        Assert.Contains(i18nProvider.GetMessage("SHOPIFY_SESSION_TOKEN_MISSING"), await missing.Content.ReadAsStringAsync());
        Assert.Empty(rig.GatewayState.Snapshot().Calls);

        // With a bearer value present the request reaches the gateway, which has no order 9999, so
        // the answer is 404 and no receipt opens.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "pos-session");
        var unknown = await http.PostAsync("/api/print-shopify-order/9999", null);
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Contains("order 9999 not found", await unknown.Content.ReadAsStringAsync());
        Assert.DoesNotContain(rig.Register.ReceivedCommands, c => c.StartsWith("30 "));
    }

    [Fact]
    public async Task Order_at_a_rate_the_register_lacks_is_refused_before_anything_is_printed()
    {
        await using var rig = await ShopifyRig.StartAsync(paired: false);
        var print = rig.Get<ShopifyOrderPrintService>();

        // Order 1002 carries a rate the register has no group for, so the print is refused with
        // 400 before the receipt-open command.
        var refused = await Assert.ThrowsAsync<EmbedIO.HttpException>(() => print.PrintOrderAsync("1002", "pos-session"));
        Assert.Equal(400, refused.StatusCode);
        Assert.Equal(i18nProvider.GetMessage("CASH_REGISTER_VAT_RATES_INVALID"), refused.Message);
        Assert.DoesNotContain(rig.Register.ReceivedCommands, c => c.StartsWith("30 "));
    }

    [Theory]
    [InlineData("5", "1234", "30 5|1234|1")]
    [InlineData("40", "1234", "30 1|0001|1")]   // outside the register's range: the fallback operator
    public async Task Receipt_opens_under_the_stored_operator_and_carries_the_fiscal_code(string id, string password, string open)
    {
        await using var rig = await ShopifyRig.StartAsync(paired: false);
        await rig.Get<ShopifyGatewayConfigStore>().SaveOperatorCredentialsAsync(rig.Serial, id, password);

        // The padded fiscal code is trimmed before it is printed.
        await rig.Get<ShopifyOrderPrintService>().PrintOrderObjectAsync(rig.Order("1001"), " RO123 ");

        Assert.Equal([open, "36 CUI Client: RO123|1||||1"], rig.Register.ReceivedCommands.SkipWhile(c => !c.StartsWith("30 ")).Take(2));
    }

    [Fact]
    public async Task Register_error_during_the_print_cancels_the_receipt()
    {
        await using var rig = await ShopifyRig.StartAsync(paired: false);
        // Arms the register to answer the given command with error -111018, so the print fails
        // partway.
        rig.Register.Fail(0x35, "-111018");

        var failed = await Assert.ThrowsAsync<EmbedIO.HttpException>(() => rig.Get<ShopifyOrderPrintService>().PrintOrderObjectAsync(rig.Order("1001")));

        Assert.Equal(400, failed.StatusCode);
        var cancelled = i18nProvider.GetMessage("RECEIPT_PRINTING_ERROR_RECEIPT_CANCELLED_SUCCESSFULLY", "(-111018)");
        // Compares the localized message from the error code onward with the end of the exception
        // text.
        Assert.EndsWith(cancelled[cancelled.IndexOf("(-111018)")..], failed.Message);
        // The last command sent is the cancel, so the half-printed receipt is closed.
        Assert.Equal("3C", rig.Register.ReceivedCommands[^1]);
    }
}
