/*
 * Tests pairing with the cloud: previewing and refusing codes, handing over a register that
 * another bridge paired, and loading pairing status from a server that misbehaves.
 * StartPairedElsewhereAsync pairs the serial through the API service rather than through
 * CloudPairingService, then connects the register and waits for NeedsHandoverConsent. The handover
 * tests start from that point and alternate coordinator calls with server-side approval, decline
 * or revocation. The last test uses a raw TcpListener in place of CloudRig and builds the services
 * by hand.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using MineLia.Cloud.Services;
using MineLia.States.Devices;
using MineLia.System.Configuration;
using MineLia.System.Exceptions;
using Xunit;

namespace MineLia.Tests;

public class CloudPairingTests
{
    [Fact]
    public async Task Preview_shows_the_codes_tenant_and_a_wrong_code_is_refused_with_the_clouds_message()
    {
        await using var rig = await CloudRig.StartAsync();
        // The tenant and location names registered with the code are what the preview must return.
        rig.State.AddPairingCode("0123456789abcdef0123456789abcdef", "Tenant X", "Shop Y");
        var pairing = rig.Get<CloudPairingService>();

        var preview = await pairing.PreviewPairingAsync("0123456789abcdef0123456789abcdef");
        Assert.Equal(("Tenant X", "Shop Y"), (preview.TenantName, preview.LocationName));

        var previewError = await Assert.ThrowsAsync<CloudHttpException>(() => pairing.PreviewPairingAsync("wrong"));
        var pairError = await Assert.ThrowsAsync<CloudHttpException>(() => pairing.PairDeviceAsync("wrong", "Till", rig.Serial));
        // Both the preview and the pairing call must surface the cloud's 404 together with its
        // message text as the exception message; StatusCode! presumes that the status is set.
        Assert.All([previewError, pairError], e => Assert.Equal((HttpStatusCode.NotFound, "Pairing code not found or expired"), (e.StatusCode!.Value, e.Message)));
        Assert.False(pairing.IsDevicePaired);
        // A refused pairing leaves no tokens stored for the serial.
        Assert.Null(await rig.Get<CloudTokenStore>().LoadAsync(rig.Serial));
    }

    /// <summary>The register was paired by another bridge; this one asks to take it over.</summary>
    private static async Task<CloudRig> StartPairedElsewhereAsync()
    {
        var rig = await CloudRig.StartAsync();
        rig.State.AddPairingCode("elsewhere", "Tenant", "Shop");
        // The register is recorded in the cloud as "Old till" through the API service, which
        // stores no tokens for this bridge; the tokens are only saved separately, as
        // CloudSessionTests does by hand.
        await rig.Get<CloudPairingApiService>().PairPointOfSaleRegisterAsync(new() { PairingCode = "elsewhere", Name = "Old till", SerialNumber = rig.Serial });
        await rig.ConnectRegisterAsync();
        // The helper returns only once connecting the register has led the coordinator to ask for
        // handover consent.
        await CloudRig.WaitUntilAsync(() => rig.Coordinator.Phase == CloudPhase.NeedsHandoverConsent);
        return rig;
    }

    [Fact]
    public async Task An_approved_handover_stores_the_session_and_connects_the_hub()
    {
        await using var rig = await StartPairedElsewhereAsync();

        var handover = await rig.Coordinator.RequestHandoverAsync(rig.Serial, "New till", "desk");
        Assert.Equal(CloudPhase.HandoverPending, rig.Coordinator.Phase);
        // The confirmation number the bridge receives must match the pending request the server
        // holds for the serial.
        Assert.Equal(handover.ConfirmationNumber, rig.State.GetPendingHandover(rig.Serial)!.ConfirmationNumber);
        // Polling before approval must leave the phase at HandoverPending.
        await rig.Coordinator.PollHandoverAsync(handover.RequestId, rig.Serial);
        Assert.Equal(CloudPhase.HandoverPending, rig.Coordinator.Phase);

        Assert.True(await rig.State.ApproveHandoverAsync(rig.Serial));
        await rig.Coordinator.PollHandoverAsync(handover.RequestId, rig.Serial);

        // Both sides must agree: the coordinator reports Connected and the server sees the hub
        // connection for the serial.
        await CloudRig.WaitUntilAsync(() => rig.Coordinator.Phase == CloudPhase.Connected && rig.State.IsConnected(rig.Serial));
        Assert.NotNull(await rig.Get<CloudTokenStore>().LoadAsync(rig.Serial));
        // The approved handover renames the register to the name given in the request.
        Assert.Equal("New till", rig.State.GetRegister(rig.Serial)!.Name);
    }

    [Fact]
    public async Task A_declined_handover_returns_to_consent_and_an_unpaired_register_falls_back_to_pairing()
    {
        await using var rig = await StartPairedElsewhereAsync();
        var handover = await rig.Coordinator.RequestHandoverAsync(rig.Serial, "New till", null);
        rig.State.DeclineHandover(rig.Serial);

        // After a decline the phase returns to NeedsHandoverConsent and no session tokens are
        // stored.
        await rig.Coordinator.PollHandoverAsync(handover.RequestId, rig.Serial);
        Assert.Equal(CloudPhase.NeedsHandoverConsent, rig.Coordinator.Phase);
        Assert.Null(await rig.Get<CloudTokenStore>().LoadAsync(rig.Serial));

        // Once revoked, the serial is no longer paired, so a new handover request throws
        // HandoverFallbackToPairingException and moves the phase to NeedsPairingCode.
        await rig.State.RevokeAsync(rig.Serial);
        await Assert.ThrowsAsync<HandoverFallbackToPairingException>(() => rig.Coordinator.RequestHandoverAsync(rig.Serial, "New till", null));
        Assert.Equal(CloudPhase.NeedsPairingCode, rig.Coordinator.Phase);
    }

    [Fact]
    public async Task Status_load_keeps_the_pairing_state_when_the_cloud_answers_a_page_or_times_out()
    {
        // A server in front of the cloud: the first request gets an HTML page, the second no answer.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint when the
        // base URL is built.
        listener.Start();
        var server = Task.Run(async () =>
        {
            // First connection: the request is read, then answered with 200 and a 13-byte HTML
            // body that matches Content-Length, so the status is a success but the body is not the
            // expected response.
            using (var page = await listener.AcceptTcpClientAsync())
            {
                await page.GetStream().ReadAsync(new byte[4096]);
                await page.GetStream().WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: 13\r\nConnection: close\r\n\r\n<html></html>"));
            }
            // Second connection: it is accepted but never answered for 3000 ms, well past the
            // client's 500 ms timeout, so that call times out.
            using var silent = await listener.AcceptTcpClientAsync();
            await Task.Delay(3000);
        });
        var api = new CloudPairingApiService(new HttpClient { Timeout = TimeSpan.FromMilliseconds(500) },
            Options.Create(new CloudOptions { BaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}" }));
        var pairing = new CloudPairingService(api, new CloudTokenStore(), NullLogger<CloudPairingService>.Instance);

        // The two loads use the two server connections in order: the HTML page first, the timeout
        // second.
        await pairing.LoadDevicePairedStatusAsync("DT000001");
        await pairing.LoadDevicePairedStatusAsync("DT000001");

        // Neither failure may change the paired or hidden flags from their unset state.
        Assert.False(pairing.IsDevicePaired || pairing.IsDeviceHidden);
        // Awaiting the server confirms that both connections were actually made.
        await server;
    }
}
