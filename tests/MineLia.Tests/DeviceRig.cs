using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using EmbedIO;
using FiscalDevice;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MineLia.Controllers;
using MineLia.Desktop.Transport.Linux.Providers;
using MineLia.Host;
using MineLia.System.Compat;
using MineLia.System.Constants.Enums;
using Xunit;

namespace MineLia.Tests;

/// <summary>
/// One register stand-in, the bridge's composition (MineLiaHost.Build, not started) with its LAN
/// provider connected to it, and the product's device controllers served on a free loopback
/// port without the licensing module.
/// </summary>
internal sealed class DeviceRig : IAsyncDisposable
{
    private WebServer? _web;

    private DeviceRig(FiscalDeviceServer device, IHost host)
    {
        Device = device;
        Host = host;
        Provider = host.Services.GetRequiredService<LinuxTcpConnectionProvider>();
    }

    public FiscalDeviceServer Device { get; }
    public IHost Host { get; }
    public LinuxTcpConnectionProvider Provider { get; }
    public HttpClient Http { get; private set; } = null!;

    public static CashRegisterType TypeOf(string brand) => Enum.Parse<CashRegisterType>(brand, ignoreCase: true);

    /// <summary>Starts the stand-in, builds the host and connects over LAN with the brand given.</summary>
    public static async Task<DeviceRig> StartAsync(string brand, bool connect = true, bool http = true)
    {
        var rig = new DeviceRig(FiscalDeviceServer.Start(brand), MineLiaHost.Build([]));
        if (connect)
            Assert.True(await rig.Provider.ConnectAsync("127.0.0.1", rig.Device.Port, TypeOf(brand)));
        if (http)
            await rig.ServeAsync();
        return rig;
    }

    private async Task ServeAsync()
    {
        (_web, var address) = await GatelessApi.StartAsync(m =>
        {
            m.WithController<DeviceCommunicationController>();
            m.WithController<LegacyController>();
        });
        Http = new HttpClient { BaseAddress = new Uri(address, "/api/"), Timeout = TimeSpan.FromSeconds(90) };
    }

    /// <summary>POSTs (or GETs when body is "GET") and returns the status and the parsed body.</summary>
    public async Task<(HttpStatusCode Status, JsonElement Body)> CallAsync(string route, object? body = null)
    {
        using var response = body is "GET"
            ? await Http.GetAsync(route)
            : await Http.PostAsync(route, body is null ? null : new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, JsonDocument.Parse(text).RootElement.Clone());
    }

    /// <summary>Calls a route that must answer 200 and returns its Data.</summary>
    public async Task<JsonElement> DataAsync(string route, object? body = null)
    {
        var (status, reply) = await CallAsync(route, body);
        Assert.True(status == HttpStatusCode.OK, $"{route}: {(int)status} {reply}");
        return reply.GetProperty("Data");
    }

    /// <summary>Commands the stand-in received since <paramref name="from"/>, as "CMD data" lines.</summary>
    public string[] CommandsSince(int from) => Device.ReceivedCommands.Skip(from).ToArray();

    public async ValueTask DisposeAsync()
    {
        Http?.Dispose();
        _web?.Dispose();
        await Provider.DisconnectAsync();
        // Connecting stored the stand-in as the LAN device; the test run shares one secure storage.
        await Provider.ClearNetworkProviderAsync();
        await Device.DisposeAsync();
        Host.Dispose();
    }

    public static void ClearStoredLanDevice()
    {
        SecureStorage.Default.Remove("lan_device_ip");
        SecureStorage.Default.Remove("lan_device_port");
    }
}

/// <summary>A loopback relay to the register that can stop passing its replies on (a register that never answers).</summary>
internal sealed class MuteRelay : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public MuteRelay(int registerPort)
    {
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(async () =>
        {
            using var host = await _listener.AcceptTcpClientAsync();
            using var register = new TcpClient();
            await register.ConnectAsync(IPAddress.Loopback, registerPort);
            await Task.WhenAny(Pump(host.GetStream(), register.GetStream(), false), Pump(register.GetStream(), host.GetStream(), true));
        });
    }

    public int Port { get; }
    public volatile bool Mute;

    private async Task Pump(Stream from, Stream to, bool reply)
    {
        var buffer = new byte[1024];
        try
        {
            int count;
            while ((count = await from.ReadAsync(buffer)) > 0)
                if (!(reply && Mute))
                    await to.WriteAsync(buffer.AsMemory(0, count));
        }
        catch (IOException)
        {
        }
    }

    public void Dispose() => _listener.Stop();
}

