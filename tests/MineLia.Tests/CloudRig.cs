/*
 * Starts a CloudServerApp on a loopback port the OS chooses, a datecs FiscalDeviceServer with a
 * random DT serial, and a bridge host from MineLiaHost.Build, and gives tests typed access to all
 * three. Get, Coordinator and State resolve on each access, and Get uses the current Host, which
 * StopHostAsync and StartHostAsync replace; services fetched before a restart therefore belong to
 * the disposed host. WaitUntilAsync is the polling used throughout. PairAsync, PushAsync and
 * CompletionAsync drive the cloud side. DisposeAsync also wipes the tokens and licence cache for
 * the serial and the stored LAN address.
 */
using CloudServer;
using FiscalDevice;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MineLia.Cloud.Services;
using MineLia.Host;
using MineLia.Providers.Connection.Network;
using MineLia.States.Devices;
using MineLia.System.Compat;
using MineLia.System.Constants.Enums;
using Xunit;

namespace MineLia.Tests;

/// <summary>
/// The cloud stand-in, a Datecs register stand-in with a serial of its own, and the bridge built
/// and started by MineLiaHost.Build with Cloud:BaseUrl pointing at the stand-in. Dispose stops all
/// three and removes what the run stored for the serial.
/// </summary>
internal sealed class CloudRig : IAsyncDisposable
{
    private CloudRig(WebApplication cloud, FiscalDeviceServer device)
    {
        Cloud = cloud;
        Device = device;
    }

    public WebApplication Cloud { get; }
    public CloudServerState State => Cloud.Services.GetRequiredService<CloudServerState>();
    public FiscalDeviceServer Device { get; private set; }
    /// <summary>
    /// Host stays null! until StartHostAsync, which StartAsync calls before returning the rig.
    /// </summary>
    public IHost Host { get; private set; } = null!;
    public string Serial => Device.Serial;
    public CloudBridgeCoordinator Coordinator => Get<CloudBridgeCoordinator>();

    public static async Task<CloudRig> StartAsync(params string[] cloudArgs)
    {
        // Port 0 makes the OS pick the port; extra arguments such as "--access-token-seconds" are
        // appended after it.
        var cloud = CloudServerApp.Build(["--urls", "http://127.0.0.1:0", .. cloudArgs]);
        await cloud.StartAsync();
        // Random.Shared.Next(100000, 999999) yields 100000 to 999998, for example DT482913, so
        // rigs rarely share a serial and storage keyed by serial stays separate between them.
        var rig = new CloudRig(cloud, FiscalDeviceServer.Start("datecs", serial: $"DT{Random.Shared.Next(100000, 999999)}"));
        await rig.StartHostAsync();
        return rig;
    }

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    /// <summary>Builds and starts a bridge (again) from the start's composition.</summary>
    public async Task StartHostAsync()
    {
        // The previous value is kept so that the finally block can restore it even when Build
        // throws.
        var previous = Environment.GetEnvironmentVariable("MINELIA_Cloud__BaseUrl");
        Environment.SetEnvironmentVariable("MINELIA_Cloud__BaseUrl", CloudServerApp.GetBaseUrl(Cloud));
        try
        {
            Host = MineLiaHost.Build([]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("MINELIA_Cloud__BaseUrl", previous);
        }
        // The host starts only after the variable is restored, because the configuration was
        // already read when Build ran.
        await Host.StartAsync();
    }

    public async Task StopHostAsync()
    {
        await Host.StopAsync();
        // The cast throws InvalidCastException if the host type does not implement
        // IAsyncDisposable.
        await ((IAsyncDisposable)Host).DisposeAsync();
    }

    public async Task ConnectRegisterAsync()
    {
        // The Datecs brand is passed explicitly, and the serial the bridge reads back must equal
        // the register's own serial.
        Assert.True(await Get<INetworkConnectionProvider>().ConnectAsync("127.0.0.1", Device.Port, CashRegisterType.Datecs));
        Assert.Equal(Serial, Get<DeviceStateService>().DeviceState.DeviceData?.DeviceSerialNumber);
    }

    /// <summary>Gives the stand-in a code and pairs the connected register with it, as the settings screen does.</summary>
    public async Task PairAsync()
    {
        // Pairing waits until the coordinator asks for a code, the same point at which the
        // settings screen would accept one.
        await WaitUntilAsync(() => Coordinator.Phase == CloudPhase.NeedsPairingCode);
        // A GUID in "N" format is 32 hex digits with no dashes, so every call registers a new
        // code.
        var code = Guid.NewGuid().ToString("N");
        State.AddPairingCode(code, "Tenant", "Shop");
        await Get<CloudPairingService>().PairDeviceAsync(code, "Till", Serial);
        await WaitUntilAsync(() => Coordinator.Phase == CloudPhase.Connected && State.IsConnected(Serial));
    }

    /// <summary>
    /// The returned id can be null; CompletionAsync asserts that it is not.
    /// </summary>
    public Task<string?> PushAsync(string commandType, string? payloadJson = null)
        => State.PushCommandAsync(Serial, commandType, payloadJson);

    public async Task<CompletedCommand> CompletionAsync(string? commandId)
    {
        Assert.NotNull(commandId);
        await WaitUntilAsync(() => State.GetRecorded().Completed.Any(c => c.CommandId == commandId));
        // Single requires exactly one completion record for the id.
        return State.GetRecorded().Completed.Single(c => c.CommandId == commandId);
    }

    public static async Task WaitUntilAsync(Func<bool> condition, int seconds = 15)
    {
        // The counter adds 50 for each delay and ignores the time spent checking the condition, so
        // with the default of 15 the assertion fails on the 301st check, at waited = 15000, and
        // real elapsed time can run longer.
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < seconds * 1000, "Timed out waiting for the condition.");
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The host stops first, so it no longer uses the register or the cloud while those are
        // torn down; new store instances are used because the host's own stores are gone.
        await StopHostAsync();
        await new CloudTokenStore().WipeAsync(Serial);
        await new LicenseCacheStore().WipeAsync(Serial);
        SecureStorage.Default.Remove("lan_device_ip");
        SecureStorage.Default.Remove("lan_device_port");
        await Device.DisposeAsync();
        await Cloud.StopAsync();
        await Cloud.DisposeAsync();
    }
}
