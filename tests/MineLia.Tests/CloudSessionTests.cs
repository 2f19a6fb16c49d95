/*
 * Runs cloud command sessions end to end through CloudRig: pairing starts the hub, pushed commands
 * run on the register and complete with a status code and body, errors and cancellation map to
 * their statuses, a short-lived token is refreshed, and revocation is handled. Most tests connect
 * and pair first, push a command from the cloud side, then wait for its completion record and
 * compare what the register received against a count taken before the push.
 */
using MineLia.Cloud.Commands;
using MineLia.Cloud.Services;
using MineLia.States.Devices;
using Xunit;

namespace MineLia.Tests;

public class CloudSessionTests
{
    [Fact]
    public async Task Pairing_by_code_starts_the_hub_session_and_a_pushed_report_x_prints_and_completes()
    {
        await using var rig = await CloudRig.StartAsync();
        await rig.ConnectRegisterAsync();
        // Authorization follows pairing: it is false after connecting and becomes true only after
        // PairAsync.
        Assert.False(rig.Get<DeviceStateService>().IsDeviceAuthorized);

        await rig.PairAsync();
        Assert.True(rig.Get<DeviceStateService>().IsDeviceAuthorized);
        // The ping goes over the hub session that pairing has just started.
        Assert.Equal("pong", await rig.Get<CloudConnectionService>().PingAsync());
        var completed = await rig.CompletionAsync(await rig.PushAsync("cashRegister.printReportX"));

        Assert.Equal(200, completed.StatusCode);
        // The register must receive a command starting with "45 X", and the cloud must have
        // recorded an acknowledgement for the same command id.
        Assert.Contains(rig.Device.ReceivedCommands, c => c.StartsWith("45 X"));
        Assert.Contains(rig.State.GetRecorded().Acknowledged, a => a.CommandId == completed.CommandId);
    }

    /// <summary>
    /// Each row gives the command type, its JSON payload, the prefix of a register command expected
    /// after the push (null for Ping, which is checked only by its echoed body), and text the
    /// completion body must contain.
    /// </summary>
    [Theory]
    [InlineData("Ping", "{\"hello\":1}", null, "{\"hello\":1}")]
    [InlineData("cashRegister.printFiscalReceipt",
        "{\"ReceiptItems\":[{\"Type\":0,\"FreeSale\":{\"ProductName\":\"Apa\",\"TaxCode\":1,\"Price\":10.00,\"Quantity\":1,\"Department\":1,\"Unit\":\"buc\"}}],\"Payments\":[{\"PaymentMode\":0,\"Amount\":10.00}]}",
        "38", null)]
    [InlineData("cashRegister.printNonFiscalReceipt", "{\"ReceiptItems\":[{\"Type\":0,\"Text\":{\"Message\":\"Salut\"}}]}", "27", null)]
    [InlineData("cashRegister.printReportZ", null, "45 Z", null)]
    [InlineData("cashRegister.readVatRates", null, "32", "21")]
    [InlineData("cashRegister.programVatRates", "{\"Groups\":{\"A\":19.0,\"B\":9.0}}", "53", "19")]
    public async Task Each_cloud_command_runs_on_the_register_and_its_result_reaches_the_cloud(
        string commandType, string? payload, string? deviceCommand, string? bodyPart)
    {
        await using var rig = await CloudRig.StartAsync();
        await rig.ConnectRegisterAsync();
        await rig.PairAsync();
        // The count before the push, used with Skip(before), excludes commands sent while
        // connecting and pairing, so only this command's traffic is matched.
        var before = rig.Device.ReceivedCommands.Count;

        var completed = await rig.CompletionAsync(await rig.PushAsync(commandType, payload));

        Assert.Equal(200, completed.StatusCode);
        if (deviceCommand is not null)
            Assert.Contains(rig.Device.ReceivedCommands.Skip(before), c => c.StartsWith(deviceCommand));
        if (bodyPart is not null)
            Assert.Contains(bodyPart, completed.BodyJson);
    }

    [Fact]
    public async Task Unknown_command_bad_payload_and_cancel_answer_404_400_and_499()
    {
        await using var rig = await CloudRig.StartAsync();
        await rig.ConnectRegisterAsync();
        await rig.PairAsync();

        // An unknown command type completes with 404, and truncated JSON completes with 400.
        Assert.Equal(404, (await rig.CompletionAsync(await rig.PushAsync("cashRegister.fly"))).StatusCode);
        Assert.Equal(400, (await rig.CompletionAsync(await rig.PushAsync("cashRegister.printFiscalReceipt", "{\"ReceiptItems\":"))).StatusCode);

        // A command waiting for the register behind another one is cancelled by the cloud.
        var gate = rig.Get<CommandExecutionGate>();
        // The test holds the gate itself, so the pushed command has to wait behind it.
        await gate.WaitAsync(CancellationToken.None);
        var waiting = await rig.PushAsync("cashRegister.printReportX");
        // Waiting for the acknowledgement makes the cancel reach a command the bridge already
        // holds and is blocked on.
        await CloudRig.WaitUntilAsync(() => rig.State.GetRecorded().Acknowledged.Any(a => a.CommandId == waiting));
        await rig.State.CancelCommandAsync(waiting!);
        var cancelled = await rig.CompletionAsync(waiting);
        // The gate is released only after the 499 completion, so the cancelled command never gets
        // the gate.
        gate.Release();

        Assert.Equal(499, cancelled.StatusCode);
        // No command starting with "45" appears at any point, which shows the cancelled report
        // never reached the register.
        Assert.DoesNotContain(rig.Device.ReceivedCommands, c => c.StartsWith("45"));
    }

    [Fact]
    public async Task A_short_lived_access_token_is_refreshed_before_the_hub_connects()
    {
        // The cloud issues access tokens that last 60 seconds.
        await using var rig = await CloudRig.StartAsync("--access-token-seconds", "60");
        await rig.ConnectRegisterAsync();
        await CloudRig.WaitUntilAsync(() => rig.Coordinator.Phase == CloudPhase.NeedsPairingCode);
        var code = Guid.NewGuid().ToString("N");
        rig.State.AddPairingCode(code, "Tenant", "Shop");
        // Pairing through the API and saving the tokens by hand puts the short-lived token in the
        // store without going through CloudPairingService.
        var paired = await rig.Get<CloudPairingApiService>().PairPointOfSaleRegisterAsync(new() { PairingCode = code, Name = "Till", SerialNumber = rig.Serial });
        await rig.Get<CloudTokenStore>().SaveAsync(rig.Serial, paired.Authentication);

        // EvaluateAsync makes the coordinator act on the stored tokens, which is what triggers the
        // refresh.
        await rig.Get<CloudBridgeCoordinator>().EvaluateAsync(rig.Serial);
        await CloudRig.WaitUntilAsync(() => rig.Coordinator.Phase == CloudPhase.Connected && rig.State.IsConnected(rig.Serial));

        var stored = await rig.Get<CloudTokenStore>().LoadAsync(rig.Serial);
        // Both stored tokens must differ from the ones issued at pairing, and the cloud then
        // rejects the old refresh token.
        Assert.NotEqual(paired.Authentication.RefreshToken, stored!.RefreshToken);
        Assert.NotEqual(paired.Authentication.AccessToken, stored.AccessToken);
        await Assert.ThrowsAsync<MineLia.System.Exceptions.CloudHttpException>(
            () => rig.Get<CloudPairingApiService>().RefreshPointOfSaleRegisterSessionAsync(paired.Authentication.RefreshToken));
    }

    [Fact]
    public async Task Revocation_wipes_the_tokens_and_asks_for_a_pairing_code_again()
    {
        await using var rig = await CloudRig.StartAsync();
        await rig.ConnectRegisterAsync();
        await rig.PairAsync();

        // The revocation starts on the server; the bridge has to react to it on its own, as the
        // wait below shows.
        await rig.State.RevokeAsync(rig.Serial);

        await CloudRig.WaitUntilAsync(() => rig.Coordinator.Phase == CloudPhase.NeedsPairingCode);
        Assert.Null(await rig.Get<CloudTokenStore>().LoadAsync(rig.Serial));
        Assert.Equal(MineLia.Cloud.Models.PointOfSaleRegisters.DeviceRevokedReason.Unpaired, rig.Coordinator.LastRevokedReason);
        Assert.False(rig.Get<DeviceStateService>().IsDeviceAuthorized);
        Assert.False(rig.Get<CloudConnectionService>().IsConnected);

        // A new code pairs the register again and the session comes back.
        await rig.PairAsync();
        Assert.True(rig.Get<CloudConnectionService>().IsConnected);
    }
}
