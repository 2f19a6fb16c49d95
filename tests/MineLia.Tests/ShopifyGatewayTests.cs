/*
 * Exercises the gateway link end to end against a rig whose gateway state records every call and
 * device. Each test starts a ShopifyRig and brings the ShopifyGatewayService online through
 * OnlineAsync. It then drives commands, store pairings, operator credentials or the licence gate.
 * It checks the recorded calls and devices, the ShopifyGatewayConfigStore entry for the rig's
 * serial, and the commands the register received. OnlineAsync must complete before any snapshot
 * assertion, because registration and its list fetches finish after StartAsync returns.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using MineLia.Cloud.Services;
using MineLia.Providers.Connection.Network;
using MineLia.ShopifyGateway;
using MineLia.States.Devices;
using MineLia.System.Constants.Enums;
using Xunit;

namespace MineLia.Tests;

/// <summary>The gateway link of the connected register, behind the commerce gate.</summary>
public class ShopifyGatewayTests
{
    /// <summary>
    /// Starts the gateway and waits until it reports Online and at least one more
    /// GetApprovedStorePairings call is recorded than before the start. Waiting on the count as
    /// well as the status keeps a later restart from passing on an earlier registration's fetches.
    /// </summary>
    private static async Task<ShopifyGatewayService> OnlineAsync(ShopifyRig rig)
    {
        var gateway = rig.Get<ShopifyGatewayService>();
        int Fetched() => rig.GatewayState.Snapshot().Calls.Count(c => c.Method == "GetApprovedStorePairings");
        // Counted before StartAsync, so the wait needs a fetch made by this start and not one
        // already recorded.
        var before = Fetched();
        await gateway.StartAsync();
        // Online, and the registration's list fetches (the last is the approved list) are in.
        await ShopifyRig.Until(() => gateway.Status == ShopifyGatewayStatus.Online && Fetched() > before);
        return gateway;
    }

    [Fact]
    public async Task Link_registers_the_register_with_the_cloud_token_and_runs_the_gateway_commands()
    {
        await using var rig = await ShopifyRig.StartAsync();
        var gateway = await OnlineAsync(rig);

        var device = Assert.Single(rig.GatewayState.Snapshot().Devices);
        var stored = await rig.Get<ShopifyGatewayConfigStore>().LoadForSerialAsync(rig.Serial);
        // Serial, id and secret must all match what the gateway assigned; the store's Id is
        // nullable, so the ! asserts a value was saved.
        Assert.Equal((rig.Serial, device.Id, device.Secret), (device.SerialNumber, stored.Id!.Value, stored.Secret));
        Assert.Equal(device.Code, gateway.Code);
        var token = await rig.Get<CloudConnectionService>().GetFreshAccessTokenAsync();
        // Every recorded gateway call, the registration and list fetches alike, must carry the
        // cloud's current access token.
        Assert.All(rig.GatewayState.Snapshot().Calls, c => Assert.Equal(token, c.Token));

        var x = await rig.RunAsync("report-x");
        Assert.Equal(200, x.StatusCode);
        // [^1] is the last command the register received, so the report must be the final thing
        // sent.
        Assert.Equal("45 X", rig.Register.ReceivedCommands[^1]);

        var print = await rig.RunAsync("print-shopify-order", rig.OrderJson("1001"));
        // The print sends several commands; the second to last carries the order's 145.00 total.
        Assert.Equal((200, "35 0|145.00"), (print.StatusCode, rig.Register.ReceivedCommands[^2]));

        var withCode = await rig.RunAsync("print-shopify-order-with-fiscal-code",
            $$"""{"order":{{rig.OrderJson("1001")}},"customerFiscalCode":"RO123"}""");
        Assert.Equal(200, withCode.StatusCode);
        // Checked anywhere in the history, not by position, since the fiscal code line sits among
        // the receipt's commands.
        Assert.Contains("36 CUI Client: RO123|1||||1", rig.Register.ReceivedCommands);

        var z = await rig.RunAsync("report-z");
        // Body is nullable; the report's Data object holds the per-group totals and payments as
        // strings.
        using var zData = JsonDocument.Parse(z.Body!);
        var report = zData.RootElement.GetProperty("Data");
        // The two receipts above: A = 2 x 105.00, B = 2 x 40.00, paid cash.
        Assert.Equal((200, "210.00", "80.00", "290.00"), (z.StatusCode, report.GetProperty("TaxGroups").GetProperty("A").GetString(),
            report.GetProperty("TaxGroups").GetProperty("B").GetString(), report.GetProperty("Payments").GetProperty("payment_method1").GetString()));
        Assert.Equal("45 Z", rig.Register.ReceivedCommands[^1]);

        // No receipt is open: the register's own refusal comes back.
        var cancel = await rig.RunAsync("cancel-receipt");
        // The cancel still reaches the register, and its error code is returned in the 400 body.
        Assert.Equal((400, "3C"), (cancel.StatusCode, rig.Register.ReceivedCommands[^1]));
        Assert.Contains("-111016", cancel.Body);

        // An unknown command name gives 404, and a fiscal code of only whitespace gives 400.
        Assert.Equal(404, (await rig.RunAsync("print-receipt")).StatusCode);
        Assert.Equal(400, (await rig.RunAsync("print-shopify-order-with-fiscal-code",
            $$"""{"order":{{rig.OrderJson("1001")}},"customerFiscalCode":" "}""")).StatusCode);
    }

    [Fact]
    public async Task Rejected_stored_credentials_are_dropped_and_the_register_registers_afresh()
    {
        await using var rig = await ShopifyRig.StartAsync();
        var store = rig.Get<ShopifyGatewayConfigStore>();
        // Saves credentials the gateway never issued, so the first registration attempt with them
        // is rejected.
        await store.SaveCredentialsAsync(rig.Serial, Guid.NewGuid(), "stale");

        await OnlineAsync(rig);

        var device = Assert.Single(rig.GatewayState.Snapshot().Devices);
        var stored = await store.LoadForSerialAsync(rig.Serial);
        Assert.Equal((device.Id, device.Secret), (stored.Id!.Value, stored.Secret));
        // Two Register calls, the rejected one and the fresh one, yet a single device exists, so
        // the stale id was never added.
        Assert.Equal(2, rig.GatewayState.Snapshot().Calls.Count(c => c.Method == "Register"));
    }

    [Fact]
    public async Task Link_stays_offline_without_a_cloud_session_token()
    {
        // Without pairing the cloud has no session, so no access token is available to the
        // gateway.
        await using var rig = await ShopifyRig.StartAsync(paired: false);
        var gateway = rig.Get<ShopifyGatewayService>();
        var failed = new TaskCompletionSource();
        // Attached before StartAsync so the Offline change can't be missed; TrySetResult tolerates
        // repeated Offline raises.
        gateway.StatusChanged += (_, status) => { if (status == ShopifyGatewayStatus.Offline) failed.TrySetResult(); };

        await gateway.StartAsync();
        // Throws a TimeoutException if Offline isn't raised within 15 seconds.
        await failed.Task.WaitAsync(TimeSpan.FromSeconds(15));

        Assert.Null(await rig.Get<CloudConnectionService>().GetFreshAccessTokenAsync());
        // With no token the gateway is never called at all, not even to register.
        Assert.Empty(rig.GatewayState.Snapshot().Calls);
    }

    [Fact]
    public async Task Store_pairings_are_raised_answered_blocked_unblocked_and_listed()
    {
        await using var rig = await ShopifyRig.StartAsync();
        var gateway = rig.Get<ShopifyGatewayService>();
        var requests = new List<StorePairingRequest>();
        var replayed = -1;
        IReadOnlyList<ApprovedStorePairing> approved = [];
        IReadOnlyList<BlockedStoreDevice> blocked = [];
        // Subscribed before OnlineAsync so the lists and any replay raised during registration are
        // captured; the request list is locked because the event may add while the test reads it.
        gateway.StorePairingConfirmationRequested += (_, r) => { lock (requests) requests.Add(r); };
        gateway.PendingPairingsReplayed += (_, n) => replayed = n;
        gateway.ApprovedDevicesChanged += (_, l) => approved = l;
        gateway.BlockedDevicesChanged += (_, l) => blocked = l;
        await OnlineAsync(rig);
        const string store = "https://a.myshopify.com";
        // Reads the approved list as the gateway side records it, unlike approved, which holds
        // what the service's events reported.
        IReadOnlyList<global::ShopifyGateway.ApprovedStorePairing> Approved() => rig.GatewayState.Snapshot().Devices.Single().Approved;

        Assert.True(await rig.GatewayState.AddStorePairingAsync(rig.Serial, "ipad-1", store, "iPad"));
        await ShopifyRig.Until(() => requests.Count == 1);
        // The third field is true for a request delivered while connected, and false for the
        // replayed one below.
        Assert.Equal(new StorePairingRequest("ipad-1", store, true, "iPad"), requests[0]);
        await gateway.RespondStorePairingAsync("ipad-1", true);
        Assert.Equal("ipad-1", Assert.Single(approved).ShopifyDeviceId);

        await gateway.BlockStorePairingAsync("ipad-1");
        // Blocking moves the device from the approved list to the blocked list.
        Assert.Equal(("ipad-1", 0), (Assert.Single(blocked).ShopifyDeviceId, approved.Count));
        await gateway.UnblockStoreDeviceAsync("ipad-1");
        // Unblocking puts the device back on the gateway's approved list.
        Assert.Equal((0, "ipad-1"), (blocked.Count, Assert.Single(Approved()).ShopifyDeviceId));
        await gateway.RevokeStoreDeviceAsync("ipad-1");
        Assert.Equal((0, 0), (approved.Count, Approved().Count));

        // Raised while the link was down: replayed at the next registration, then refused.
        await gateway.StopAsync();
        // Waits until the gateway sees the device disconnected, so the next request cannot be
        // delivered live.
        await ShopifyRig.Until(() => !rig.GatewayState.Snapshot().Devices.Single().Connected);
        // False: with no connection the request is held as pending.
        Assert.False(await rig.GatewayState.AddStorePairingAsync(rig.Serial, "ipad-2", store));
        await OnlineAsync(rig);
        await ShopifyRig.Until(() => replayed == 1);
        // The replayed request arrives without the device name, hence null.
        Assert.Equal(new StorePairingRequest("ipad-2", store, false, null!), requests[^1]);
        await gateway.RespondStorePairingAsync("ipad-2", false);
        // Refusing removes the request from pending and adds no approval.
        Assert.Empty(rig.GatewayState.Snapshot().Devices.Single().Pending);
        Assert.Empty(approved);
    }

    [Fact]
    public async Task Operator_credentials_are_updated_and_reset_and_clear_forget_the_link()
    {
        await using var rig = await ShopifyRig.StartAsync();
        var gateway = await OnlineAsync(rig);
        var store = rig.Get<ShopifyGatewayConfigStore>();
        global::ShopifyGateway.DeviceSnapshot Device() => rig.GatewayState.Snapshot().Devices.Single();

        // A blank operator id is refused; a padded one is trimmed before it reaches the gateway
        // and the store.
        Assert.False(await gateway.SetOperatorCredentialsAsync(" ", "1234"));
        Assert.True(await gateway.SetOperatorCredentialsAsync(" 5 ", "1234"));
        Assert.Equal(("5", "1234"), (Device().OperatorId, Device().OperatorPassword));
        Assert.Equal("5", (await store.LoadForSerialAsync(rig.Serial)).OperatorId);

        await rig.GatewayState.AddStorePairingAsync(rig.Serial, "ipad-1", "https://a.myshopify.com");
        await gateway.RespondStorePairingAsync("ipad-1", true);
        // Clearing removes the approval just granted from the gateway's record.
        await gateway.ClearPairingsAsync();
        Assert.Empty(Device().Approved);

        // Reset keeping the operator: the gateway forgets the device, the next link registers anew with it.
        await gateway.ResetAsync(keepOperatorCredentials: true);
        // Reset returns the service to NotConfigured and removes the device from the gateway.
        Assert.Equal(ShopifyGatewayStatus.NotConfigured, gateway.Status);
        Assert.Empty(rig.GatewayState.Snapshot().Devices);
        var kept = await store.LoadForSerialAsync(rig.Serial);
        // Id and secret are cleared while the operator id stays for the next registration.
        Assert.Equal((null, null, "5"), (kept.Id, kept.Secret, kept.OperatorId));
        await OnlineAsync(rig);
        // The new registration carries the kept operator, and the service's code is the new
        // device's code.
        Assert.Equal(("5", gateway.Code), (Device().OperatorId, Device().Code));

        await gateway.ResetAsync(keepOperatorCredentials: false);
        var cleared = await store.LoadForSerialAsync(rig.Serial);
        // A full reset clears the operator id as well.
        Assert.Equal((null, null), (cleared.Id, cleared.OperatorId));
    }

    [Fact]
    public async Task Hosted_service_stops_the_link_while_the_licence_is_refused_on_each_change()
    {
        await using var rig = await ShopifyRig.StartAsync();
        var gateway = await OnlineAsync(rig);   // started by hand, behind the gate
        var statuses = new List<ShopifyGatewayStatus>();
        // Subscribed after OnlineAsync, so the statuses list only holds changes from the passes
        // below, apart from a late Online.
        gateway.StatusChanged += (_, status) => { lock (statuses) statuses.Add(status); };
        var hosted = rig.Get<ShopifyGatewayHostedService>();

        // Each pass of the gate stops the gateway and raises its status.
        async Task PassAfter(Func<Task> change)
        {
            // Taken before each change so only a status raised by that change lets the wait
            // finish.
            var before = statuses.Count;
            await change();
            await ShopifyRig.Until(() => statuses.Count > before && gateway.Status == ShopifyGatewayStatus.Offline);
        }

        // Starting the hosted service is itself a pass: with the licence refused it stops the
        // gateway started above.
        await PassAfter(() => hosted.StartAsync(CancellationToken.None));
        try
        {
            await PassAfter(() => rig.Get<DeviceLicenseService>().RefreshAsync(rig.Serial));
            // The refreshed licence no longer grants commerce.
            Assert.False(rig.Get<DeviceLicenseService>().IsCommerce);
            await PassAfter(() => rig.Cloud.Services.GetRequiredService<CloudServer.CloudServerState>().RevokeAsync(rig.Serial));
            // The revocation reaches the bridge over the hub after the stand-in's call returns.
            await ShopifyRig.Until(() => rig.Get<DeviceStateService>().CloudState.Phase != CloudPhase.Connected);
            await PassAfter(() => rig.Get<INetworkConnectionProvider>().DisconnectAsync());

            // (the registration's own Online may land just after the subscription)
            Assert.DoesNotContain(ShopifyGatewayStatus.Online, statuses.SkipWhile(s => s == ShopifyGatewayStatus.Online));
            // One Register call in all: none of the passes brought the link back to register
            // again.
            Assert.Single(rig.GatewayState.Snapshot().Calls, c => c.Method == "Register");
        }
        finally
        {
            // Stopped in finally so the hosted service's subscriptions don't outlive the rig.
            await hosted.StopAsync(CancellationToken.None);
        }
    }
}
