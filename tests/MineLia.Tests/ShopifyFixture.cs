/*
 * Builds an end-to-end rig. The gateway and cloud apps start on port 0, and a host from
 * MineLiaHost.Build is pointed at their bound URLs through environment variables. A
 * FiscalDeviceServer is then connected through the host's network provider. StartAsync sets every
 * property, so it must finish before any other member is used. Commands go through the gateway's
 * GatewayState and are answered by the host. DisposeAsync disconnects and wipes the stores keyed
 * by the register's serial before disposing the host, register, apps and order folder.
 */
using System.Net;
using EmbedIO;
using EmbedIO.WebApi;
using FiscalDevice;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MineLia.Cloud.Services;
using MineLia.Controllers;
using MineLia.Host;
using MineLia.Providers.Connection.Network;
using MineLia.Services.VatRates;
using MineLia.ShopifyGateway;
using MineLia.States.Devices;
using MineLia.System.Constants.Enums;
using ShopifyGateway;
using Xunit;

namespace MineLia.Tests;

/// <summary>
/// The Shopify area's rig: the gateway and cloud stand-ins on free loopback ports, a host from
/// MineLiaHost.Build pointed at them, and a register stand-in connected through the host's LAN
/// provider (paired to the cloud first, so the cloud session gives the gateway its bearer token).
/// Order files: the stand-in's 1001.json and 1002.json, the same order with a 9% line.
/// </summary>
internal sealed class ShopifyRig : IAsyncDisposable
{
    /// <summary>
    /// Each rig gets its own temporary order folder, which DisposeAsync deletes.
    /// </summary>
    private readonly string _ordersDir = Directory.CreateTempSubdirectory("minelia-orders-").FullName;
    private WebServer? _api;

    public IHost Host { get; private set; } = null!;
    public FiscalDeviceServer Register { get; private set; } = null!;
    public WebApplication Gateway { get; private set; } = null!;
    public WebApplication Cloud { get; private set; } = null!;
    public GatewayState GatewayState => Gateway.Services.GetRequiredService<GatewayState>();
    public string Serial => Register.Serial;

    /// <summary>
    /// Resolves from the host's container, not from the gateway's or the cloud's.
    /// </summary>
    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    public string OrderJson(string id) => File.ReadAllText(Path.Combine(_ordersDir, id + ".json"));

    public MineLia.Models.ShopifyOrders.ShopifyOrder Order(string id) =>
        Newtonsoft.Json.JsonConvert.DeserializeObject<MineLia.Models.ShopifyOrders.ShopifyOrder>(OrderJson(id))!;

    /// <summary>Pushes a command through the gateway stand-in and waits for the agent's answer.</summary>
    public async Task<CommandRecord> RunAsync(string command, string? payloadJson = null) =>
        await GatewayState.WaitForCompletionAsync(await GatewayState.PushCommandAsync(Serial, command, payloadJson))
            .WaitAsync(TimeSpan.FromSeconds(15));

    public static async Task<ShopifyRig> StartAsync(bool paired = true)
    {
        var rig = new ShopifyRig();
        // Order 1002 is 1001 with every "1001" replaced, and with the 0.11 rate and 11.0
        // percentage turned into 0.09 and 9.0. The replacements match exact text, so a source file
        // spaced differently leaves 1002 at the 11% rate.
        var order = File.ReadAllText(Path.Combine(RepoRoot(), "stubs/ShopifyGateway/orders/1001.json"));
        File.WriteAllText(Path.Combine(rig._ordersDir, "1001.json"), order);
        File.WriteAllText(Path.Combine(rig._ordersDir, "1002.json"), order.Replace("1001", "1002")
            .Replace("\"rate\": 0.11", "\"rate\": 0.09").Replace("\"ratePercentage\": 11.0", "\"ratePercentage\": 9.0"));

        // Port 0 lets each app bind a free port, and the bound address is read back afterwards
        // from Urls and GetBaseUrl.
        rig.Gateway = ShopifyGatewayApp.Build(["--urls", "http://127.0.0.1:0", "--orders", rig._ordersDir]);
        await rig.Gateway.StartAsync();
        rig.Cloud = CloudServer.CloudServerApp.Build(["--urls", "http://127.0.0.1:0"]);
        await rig.Cloud.StartAsync();

        // The previous values are restored in finally, so the variables affect only this Build and
        // do not reach other tests.
        var saved = (Environment.GetEnvironmentVariable("MINELIA_Shopify__GatewayUrl"), Environment.GetEnvironmentVariable("MINELIA_Cloud__BaseUrl"));
        Environment.SetEnvironmentVariable("MINELIA_Shopify__GatewayUrl", rig.Gateway.Urls.First());
        Environment.SetEnvironmentVariable("MINELIA_Cloud__BaseUrl", CloudServer.CloudServerApp.GetBaseUrl(rig.Cloud));
        try { rig.Host = MineLiaHost.Build([]); }
        finally
        {
            Environment.SetEnvironmentVariable("MINELIA_Shopify__GatewayUrl", saved.Item1);
            Environment.SetEnvironmentVariable("MINELIA_Cloud__BaseUrl", saved.Item2);
        }

        rig.Register = FiscalDeviceServer.Start("datecs");
        if (paired)
        {
            // Pairing happens before connecting, so that the connected host can open the cloud
            // session.
            rig.Cloud.Services.GetRequiredService<CloudServer.CloudServerState>().AddPairingCode("SHOP01", "Magazin", "Centru");
            await rig.Get<CloudPairingService>().PairDeviceAsync("SHOP01", "Casa 1", rig.Serial);
        }

        Assert.True(await rig.Get<INetworkConnectionProvider>().ConnectAsync("127.0.0.1", rig.Register.Port, CashRegisterType.Datecs));
        // When paired, StartAsync returns only once the cloud phase is Connected, or fails after
        // 15 s.
        if (paired)
            await Until(() => rig.Get<DeviceStateService>().CloudState.Phase == CloudPhase.Connected);
        return rig;
    }

    /// <summary>The Shopify routes served as the product serves them, but without the licensing
    /// module (the gate stays closed in the product; this calls the code behind it).</summary>
    public async Task<HttpClient> ServeApiAsync()
    {
        (_api, var address) = await GatelessApi.StartAsync(m => m.WithController<ShopifyController>());
        // The base address is the server root, so callers must include the "/api/" prefix in their
        // routes.
        return new HttpClient { BaseAddress = address };
    }

    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        // Checks every 50 ms, so seconds × 20 tries span the timeout; for example, 15 seconds
        // gives 300 checks. The condition is checked once more for the assert, so a success on the
        // last wait still passes.
        for (var i = 0; i < seconds * 20 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    public async ValueTask DisposeAsync()
    {
        _api?.Dispose();
        await Get<ShopifyGatewayService>().StopAsync();
        // The flag is set only around this disconnect and cleared right after it, so the teardown
        // disconnect counts as user-initiated without the flag staying set.
        Get<DeviceStateService>().IsDisconnectUserInitiated = true;
        await Get<INetworkConnectionProvider>().DisconnectAsync();
        Get<DeviceStateService>().IsDisconnectUserInitiated = false;
        // These stores are keyed by the serial, so they are wiped while Register is still alive;
        // it is disposed after the host.
        await Get<ShopifyGatewayConfigStore>().ClearAsync(Serial);
        await Get<CloudTokenStore>().WipeAsync(Serial);
        Get<VatRatesStore>().Clear(Serial);
        Get<DeclaredVatRatesStore>().Clear();
        await Get<LicenseCacheStore>().WipeAsync(Serial);
        await ((IAsyncDisposable)Host).DisposeAsync();
        await Register.DisposeAsync();
        await Gateway.DisposeAsync();
        await Cloud.DisposeAsync();
        Directory.Delete(_ordersDir, true);
    }

    private static string RepoRoot()
    {
        // Walks up from the test binaries to the folder holding MineLia.slnx, so the order fixture
        // path resolves from the repository root.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "MineLia.slnx"))) dir = dir.Parent;
        return dir.FullName;
    }
}
