/*
 * Checks how the bridge connects to a register over LAN, both through DeviceRig and through a host
 * from MineLiaHost.Build: connecting with a given brand, detecting the brand from a bare port, and
 * reconnecting at start from stored settings. Each test reads the result back from
 * DeviceStateService and sends a status command, then checks what the register received.
 */
using FiscalDevice;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MineLia.Hosting;
using MineLia.Host;
using MineLia.Providers;
using MineLia.Services;
using MineLia.States.Devices;
using MineLia.System.Compat;
using MineLia.System.Constants.Enums;
using Xunit;

namespace MineLia.Tests;

public class DeviceConnectionTests
{
    [Theory]
    [InlineData("datecs", "DT000001")]
    [InlineData("daisy", "000001")] // Daisy: the digits after "AMEF NR." in its system parameters
    [InlineData("tremol", "ZK000001")]
    public async Task Lan_connect_by_brand_fills_the_device_state_and_commands_reach_the_register(string brand, string serial)
    {
        // http: false starts the rig without its HTTP side, since this test calls services
        // directly.
        await using var rig = await DeviceRig.StartAsync(brand, http: false);

        var data = rig.Host.Services.GetRequiredService<DeviceStateService>().DeviceState.DeviceData!;
        Assert.Equal(serial, data.DeviceSerialNumber);
        // DeviceRig.TypeOf maps the brand string to the CashRegisterType the bridge must report.
        Assert.Equal(DeviceRig.TypeOf(brand), data.CashRegisterType);
        // DeviceName is built as host:port from the connection address.
        Assert.Equal($"127.0.0.1:{rig.Device.Port}", data.DeviceName);
        // A successful connect stores the IP under "lan_device_ip", the key the reconnect test
        // below seeds by hand.
        Assert.Equal("127.0.0.1", (await SecureStorage.Default.GetAsync("lan_device_ip")));

        var from = rig.Device.ReceivedCommands.Count;
        var status = await rig.Host.Services.GetRequiredService<DeviceCommandService>().StatusOfTheFiscalTransactionAsync();
        Assert.Equal(0, status.ResponseCode);
        // The count taken before the call limits the check to the status request; Single requires
        // exactly one command with the brand's prefix, "72" for tremol and "4C" otherwise.
        Assert.Single(rig.CommandsSince(from), c => c.StartsWith(brand == "tremol" ? "72" : "4C"));

        // The communication log holds the real exchange, both ways, under the device's name.
        var log = rig.Host.Services.GetRequiredService<DeviceCommunicationLogProvider>().GetLogs();
        // The log must hold both a SENT and a RECEIVED entry under the connected device's name.
        Assert.Contains(log, e => e.Direction == "SENT" && e.DeviceName == data.DeviceName);
        Assert.Contains(log, e => e.Direction == "RECEIVED" && e.DeviceName == data.DeviceName);
    }

    [Fact]
    public async Task A_bare_port_detects_the_brand_after_a_wrong_brand_probe_times_out()
    {
        // connect: false leaves the rig unconnected, so the test can connect without naming a
        // brand.
        await using var rig = await DeviceRig.StartAsync("daisy", connect: false, http: false);

        // With no brand given, the provider has to find it by probing the port.
        Assert.True(await rig.Provider.ConnectAsync("127.0.0.1", rig.Device.Port));

        var data = rig.Host.Services.GetRequiredService<DeviceStateService>().DeviceState.DeviceData!;
        Assert.Equal((CashRegisterType.Daisy, "000001"), (data.CashRegisterType, data.DeviceSerialNumber));
        // Detection also sets the static SerialCommunicationService to the Daisy implementation.
        Assert.IsType<MineLia.Services.SerialCommunication.DaisyCommunicationService>(MauiProgram.SerialCommunicationService);
    }

    [Fact]
    public async Task Start_reconnects_to_the_stored_lan_device_and_a_failing_bluetooth_provider_does_not_undo_it()
    {
        await using var device = FiscalDeviceServer.Start("datecs");
        await SecureStorage.Default.SetAsync("lan_device_ip", "127.0.0.1");
        await SecureStorage.Default.SetAsync("lan_device_port", device.Port.ToString());
        // A Bluetooth register stored from before: with no adapter its reconnect fails after the LAN one.
        await SecureStorage.Default.SetAsync("bluetooth_device_address", "00:11:22:33:44:55");
        // The host is built but not started; only the connection initializer is started by hand.
        using var host = MineLiaHost.Build([]);
        try
        {
            // The start's initializer runs the three providers together (serial has nothing stored).
            var initializer = host.Services.GetServices<IHostedService>().OfType<ConnectionProviderInitializerHost>().Single();
            var network = host.Services.GetRequiredService<MineLia.Providers.Connection.Network.INetworkConnectionProvider>();
            var serial = host.Services.GetRequiredService<MineLia.Providers.Connection.Serial.ISerialConnectionProvider>();
            var bluetooth = host.Services.GetRequiredService<MineLia.Providers.Connection.Bluetooth.IBluetoothConnectionProvider>();
            bool Done() => network.IsInitialized && serial.IsInitialized && bluetooth.IsInitialized;
            await initializer.StartAsync(CancellationToken.None);
            // The loop polls up to 600 times at 50 ms, about 30 seconds, for all three providers
            // to finish initializing.
            for (var i = 0; i < 600 && !Done(); i++)
                await Task.Delay(50);
            Assert.True(Done());

            var state = host.Services.GetRequiredService<DeviceStateService>().DeviceState;
            Assert.True(state.IsConnected);
            Assert.Equal(("DT000001", CashRegisterType.Datecs), (state.DeviceData!.DeviceSerialNumber, state.DeviceData.CashRegisterType));
            var status = await host.Services.GetRequiredService<DeviceCommandService>().StatusOfTheFiscalTransactionAsync();
            Assert.Equal(0, status.ResponseCode);
            // Disconnecting ends the LAN connection before the device server is disposed.
            await network.DisconnectAsync();
        }
        finally
        {
            // The stored addresses are cleared even on failure, because otherwise a later host
            // would reconnect to them.
            DeviceRig.ClearStoredLanDevice();
            SecureStorage.Default.Remove("bluetooth_device_address");
        }
    }
}
