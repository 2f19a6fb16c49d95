/*
 * Connects the host's serial provider to a FiscalDeviceServer over a Linux pseudo-terminal. The
 * test opens the master side with libc calls and relays it to and from the server's TCP port on
 * two background tasks. It then hands the slave path to LinuxSerialConnectionProvider. After
 * connecting at 9600 baud as a Datecs register, it checks the serial number read during connect
 * and a transaction-status reply. It then disconnects, removes the stored port name and closes the
 * master.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using FiscalDevice;
using Microsoft.Extensions.DependencyInjection;
using MineLia.Desktop.Transport.Linux.Models;
using MineLia.Desktop.Transport.Linux.Providers;
using MineLia.Host;
using MineLia.Services;
using MineLia.States.Devices;
using MineLia.System.Compat;
using MineLia.System.Constants.Enums;
using Xunit;

namespace MineLia.Tests;

public class DeviceSerialTests
{
    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] private static extern int close(int fd);

    [Fact]
    public async Task Serial_connect_over_a_pseudo_terminal_reaches_the_register()
    {
        await using var device = FiscalDeviceServer.Start("datecs");
        var master = posix_openpt(0x102); // O_RDWR | O_NOCTTY
        // grantpt and unlockpt must both succeed before ptsname yields a slave path the provider
        // can open.
        Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
        var slave = Marshal.PtrToStringAnsi(ptsname(master))!;

        // The register's end of the line: the stand-in's TCP port, relayed to the pty's master side.
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, device.Port);
        var stream = tcp.GetStream();
        // Bytes the host writes to the slave come out of read on the master and are forwarded
        // unchanged to the server.
        var toRegister = Task.Run(() =>
        {
            var buffer = new byte[1024];
            nint n;
            while ((n = read(master, buffer, buffer.Length)) > 0)
                stream.Write(buffer, 0, (int)n);
        });
        var toHost = Task.Run(async () =>
        {
            var buffer = new byte[1024];
            int n;
            // Each reply reaches the line in pieces 20 ms apart, so the host's reads split it.
            while ((n = await stream.ReadAsync(buffer)) > 0)
                for (var i = 0; i < n; i += 8)
                {
                    write(master, buffer[i..Math.Min(n, i + 8)], Math.Min(n - i, 8));
                    await Task.Delay(20);
                }
        });

        using var host = MineLiaHost.Build([]);
        var provider = host.Services.GetRequiredService<LinuxSerialConnectionProvider>();
        try
        {
            provider.SelectDevice(new LinuxSerialDevice(slave));
            Assert.True(await provider.ConnectAsync(9600, CashRegisterType.Datecs));
            // The serial number comes from the server, so it being set shows the connect exchange
            // completed over the pty.
            Assert.Equal("DT000001", host.Services.GetRequiredService<DeviceStateService>().DeviceState.DeviceData!.DeviceSerialNumber);
            var status = await host.Services.GetRequiredService<DeviceCommandService>().StatusOfTheFiscalTransactionAsync();
            Assert.Equal(0, status.ResponseCode);
        }
        finally
        {
            // Removing "serial_device_port_name" keeps this slave path, which is gone once the
            // master closes, out of the secure storage later tests share.
            await provider.DisconnectAsync();
            SecureStorage.Default.Remove("serial_device_port_name");
            close(master);
        }
    }
}
