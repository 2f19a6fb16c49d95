/*
 * Covers the error replies of the device routes and the culture the bridge runs under, all through
 * DeviceRig's HTTP calls. The cases are a missing body, no register, a register error inside a
 * receipt, a reply that never arrives, and amount handling under ro-RO. Expected messages are
 * built from i18nProvider and DatecsErrorCodes, so the tests follow the localized texts.
 */
using System.Globalization;
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using MineLia.Providers.i18n;
using MineLia.States.Devices;
using MineLia.System.Constants.Enums;
using MineLia.System.Constants.ErrorCodes;
using Xunit;

namespace MineLia.Tests;

/// <summary>The device routes' error paths and the culture the bridge runs under.</summary>
public class DeviceErrorTests
{
    [Fact]
    public async Task Missing_body_is_400_and_no_register_is_424()
    {
        await using var rig = await DeviceRig.StartAsync("datecs", connect: false);
        // Clearing the static service makes the routes act as if no register were connected.
        MauiProgram.SerialCommunicationService = null;

        var missing = await rig.CallAsync("print-fiscal-receipt");
        Assert.Equal((HttpStatusCode.BadRequest, i18nProvider.GetMessage("REQUEST_IS_NULL")), (missing.Status, missing.Body.GetProperty("Message").GetString()));

        var report = await rig.CallAsync("report-x");
        Assert.Equal((HttpStatusCode.FailedDependency, i18nProvider.GetMessage("SERIAL_COMMUNICATION_SERVICE_NOT_STARTED")), (report.Status, report.Body.GetProperty("Message").GetString()));
        // The "Receipt" route reports the failure through ReceiptStatus "false" in its body rather
        // than through the HTTP status.
        Assert.Equal("false", (await rig.CallAsync("Receipt", new[] { "X" })).Body.GetProperty("ReceiptStatus").GetString());
        // No command reached the register in any of these calls.
        Assert.Empty(rig.Device.ReceivedCommands);
    }

    [Fact]
    public async Task A_device_error_in_a_receipt_is_400_and_the_open_receipt_is_cancelled()
    {
        await using var rig = await DeviceRig.StartAsync("datecs");
        // The register is set to fail with the given code on command 0x33.
        rig.Device.Fail(0x33, "-111003");

        var reply = await rig.CallAsync("print-fiscal-receipt", DeviceJobTests.Receipt("datecs", null));

        // The expected device message is the Datecs error text followed by the code in
        // parentheses.
        var deviceMessage = $"{DatecsErrorCodes.GetMessage(-111003)} (-111003)";
        Assert.Equal((HttpStatusCode.BadRequest, i18nProvider.GetMessage("RECEIPT_PRINTING_ERROR_RECEIPT_CANCELLED_SUCCESSFULLY", deviceMessage)),
            (reply.Status, reply.Body.GetProperty("Message").GetString()));
        // The last command the register received must start with "3C".
        Assert.StartsWith("3C", rig.Device.ReceivedCommands[^1]);
        rig.Device.ClearFails();
        // Once the failures are cleared, the status route works again, which shows the register is
        // still usable after the error.
        Assert.Equal("0", (await rig.DataAsync("status-of-the-fiscal-transaction")).GetProperty("ResponseData")[0].GetString());
    }

    [Fact]
    public async Task A_reply_that_never_comes_is_424_and_drops_the_connection()
    {
        await using var rig = await DeviceRig.StartAsync("datecs", connect: false);
        // The relay passes traffic to the register; it is muted only after the connect succeeds,
        // so only later replies are lost.
        using var relay = new MuteRelay(rig.Device.Port);
        Assert.True(await rig.Provider.ConnectAsync("127.0.0.1", relay.Port, CashRegisterType.Datecs));
        relay.Mute = true;

        var reply = await rig.CallAsync("status-of-the-fiscal-transaction");

        Assert.Equal((HttpStatusCode.FailedDependency, i18nProvider.GetMessage("DEVICE_RESPONSE_TIMEOUT")), (reply.Status, reply.Body.GetProperty("Message").GetString()));
        // DeviceConnectionException, raised outside a connection attempt, disconnects the register.
        var state = rig.Host.Services.GetRequiredService<DeviceStateService>().DeviceState;
        // The disconnect happens asynchronously, so the test polls for up to 50 × 100 ms, five
        // seconds.
        for (var i = 0; i < 50 && state.IsConnected; i++)
            await Task.Delay(100);
        Assert.False(state.IsConnected);
        // The disconnect also clears the static communication service.
        Assert.Null(MauiProgram.SerialCommunicationService);
    }

    [Fact]
    public async Task Under_a_comma_decimal_culture_amounts_read_from_the_register_keep_their_value()
    {
        var (culture, threads) = (CultureInfo.CurrentCulture, CultureInfo.DefaultThreadCurrentCulture);
        // Both the current thread and the default for new threads are set to ro-RO, whose decimal
        // separator is a comma.
        CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("ro-RO");
        try
        {
            await using var rig = await DeviceRig.StartAsync("datecs");

            // PLU prices are read from the register, the auto-payment from its status.
            await rig.DataAsync("print-fiscal-receipt", DeviceJobTests.Receipt("datecs", null));
            // The amount must still reach the register as "25.65" with a dot; the failure message
            // lists every command received.
            Assert.True(rig.Device.ReceivedCommands.Contains("35 0|25.65"), string.Join(" / ", rig.Device.ReceivedCommands));
            await rig.DataAsync("report-z");
            // 25.65 read back from the register must parse as 25.65, not as a different value
            // under the comma culture.
            Assert.Equal(25.65m, (await rig.DataAsync("ask-for-z-report-structured-information/1", "GET")).GetProperty("TaxTotal").GetDecimal());

            // A FiscalNet price with a fraction: 1000.0 bani sells at 10.0, not 100.
            await rig.CallAsync("Receipt", new[] { "S^PRODUS^1000.0^1000^BUC^1^1", "P^1^1000" });
            Assert.Contains("31 PRODUS|1|10.0|1|||1|BUC", rig.Device.ReceivedCommands);
        }
        finally
        {
            (CultureInfo.CurrentCulture, CultureInfo.DefaultThreadCurrentCulture) = (culture, threads);
        }
    }
}
