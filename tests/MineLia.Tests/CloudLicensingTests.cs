/*
 * Drives a paired bridge against a cloud that grants no licence and checks that the licence stays
 * off everywhere it is used. The first test connects and pairs a register, waits for the licence
 * service to hold a result, and then checks device authorization, the cached licence, the Shopify
 * gateway status and the replies of a local EmbedIO server. The second test calls each licensing
 * endpoint and the session hub directly, and expects refusals and no completion event.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using MineLia.Cloud.Commands;
using MineLia.Cloud.DTOs.Responses;
using MineLia.Cloud.Models.PointOfSaleRegisters;
using MineLia.Cloud.Services;
using MineLia.Hosting;
using MineLia.ShopifyGateway;
using MineLia.States.Devices;
using MineLia.System.Exceptions;
using Xunit;

namespace MineLia.Tests;

public class CloudLicensingTests
{
    [Fact]
    public async Task The_licence_check_ends_unlicensed_so_the_gate_stays_closed_and_shopify_stays_stopped()
    {
        await using var rig = await CloudRig.StartAsync();
        await rig.ConnectRegisterAsync();
        await rig.PairAsync();
        var license = rig.Get<DeviceLicenseService>();
        // Current becomes non-null only once a licence result exists, so the assertions below read
        // that result and not the state before it arrives.
        await CloudRig.WaitUntilAsync(() => license.Current is not null);

        Assert.True(rig.Get<DeviceStateService>().IsDeviceAuthorized);
        Assert.False(license.IsLicensed);
        Assert.Equal(LicenseType.None, license.LicenseType);
        // The null-forgiving operator means a missing cache entry fails with a
        // NullReferenceException, not with an assertion message.
        Assert.False((await rig.Get<LicenseCacheStore>().LoadAsync(rig.Serial))!.IsLicensed);
        Assert.Equal(ShopifyGatewayStatus.NotConfigured, rig.Get<ShopifyGatewayService>().Status);

        var port = GatelessApi.FreePort();
        using var cts = new CancellationTokenSource();
        // The server is built over the host's own CommandExecutionGate, so its routes answer
        // according to the state this paired but unlicensed bridge reached.
        using var server = EmbedIoServerBuilder.BuildLocal($"http://127.0.0.1:{port}", rig.Get<CommandExecutionGate>(), NullLogger.Instance);
        var running = server.RunAsync(cts.Token);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        // RunAsync returns before the socket accepts requests, so the requests below wait for the
        // Listening state.
        await CloudRig.WaitUntilAsync(() => server.State == EmbedIO.WebServerState.Listening);

        // An unlicensed bridge answers 401 on a register route and 403 on a Shopify route.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsync("/api/report-x", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("/api/get-shopify-order/1")).StatusCode);
        // Cancelling the token ends RunAsync, and awaiting it lets the server shut down before the
        // rig is disposed.
        cts.Cancel();
        await running;
    }

    [Fact]
    public async Task Licence_activation_is_refused_and_its_session_never_completes()
    {
        await using var rig = await CloudRig.StartAsync();
        var api = rig.Get<LicensingApiService>();

        foreach (var call in new Func<Task>[]
                 {
                     () => api.CreateDeviceSessionAsync(rig.Serial, "Till"),
                     () => api.GetSessionStatusAsync("nonce"),
                     () => api.AttachSerialAsync("nonce", rig.Serial, "Till"),
                     () => api.GetCloudSessionAsync("nonce", rig.Serial),
                 })
        {
            // Each call must throw CloudHttpException carrying 403; a call that succeeds, or that
            // fails another way, fails the test.
            Assert.Equal(HttpStatusCode.Forbidden, (await Assert.ThrowsAsync<CloudHttpException>(call)).StatusCode);
        }

        var hub = rig.Get<LicensingSessionHubClient>();
        LicensingSessionCompletedEvent? completed = null;
        hub.SessionCompleted += (_, e) => completed = e;
        await hub.StartAsync("nonce");
        // The fixed one-second wait gives the hub time to raise SessionCompleted if the cloud sent
        // it; the server-side record then confirms that the subscription happened.
        await Task.Delay(1000);
        await hub.StopAsync();

        Assert.Contains("nonce", rig.State.GetRecorded().LicensingSubscriptions);
        Assert.Null(completed);
    }
}
