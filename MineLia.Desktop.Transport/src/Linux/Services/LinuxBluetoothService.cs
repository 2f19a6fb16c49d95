/*
 * Drives an RFCOMM serial link to a paired Bluetooth printer on Linux, and calls bluetoothctl and
 * sdptool for the link and SDP work that the socket layer does not do. ConnectAsync either reuses
 * the held channel after a BlueZ link check, or tears it down, stops discovery, looks up the SPP
 * channel over SDP, pages the device awake, opens the socket and retries once after cycling the
 * link. Each successful open starts a listen loop that owns that stream, splits incoming bytes
 * into hex messages and raises DataReceived. Connect, disconnect and every forced tear-down after
 * a failed send or read run under one semaphore; DisconnectAsync only reports a status and leaves
 * the channel open for reuse.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MineLia.Desktop.Transport.Linux.Models;
using MineLia.Providers;
using MineLia.Providers.i18n;
using MineLia.Services.Bluetooth;
using Microsoft.Extensions.Logging;
using static MineLia.Desktop.Transport.Linux.Services.LinuxRfcomm;

namespace MineLia.Desktop.Transport.Linux.Services;

public class LinuxBluetoothService : IBluetoothService
{
    public event EventHandler<string>? DataReceived;
    public event EventHandler<string>? ConnectionStatusChanged;
    public event EventHandler<string>? ErrorOccurred;

    public bool IsConnected { get; private set; }
    public MineLia.Models.Bluetooth.IBluetoothDevice? ConnectedDevice { get; private set; }

    /// <summary>
    /// This single-slot semaphore serializes ConnectAsync, DisconnectAsync and the hard tear-downs
    /// after failed sends or reads, so HardDisconnectCore never runs during a connect that is
    /// installing a new stream.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// The listen loop compares its captured stream with this field by reference to detect that the
    /// channel was replaced or cleared.
    /// </summary>
    private RfcommStream? _stream;
    private readonly DeviceCommunicationLogProvider _logProvider;
    private readonly ILogger<LinuxBluetoothService> _logger;
    /// <summary>
    /// Set once a physical-disconnect error has been raised, so a failing send and a failing read
    /// for the same lost link report it only once; every successful connect or reuse clears it.
    /// </summary>
    private bool _hasRaisedDisconnectError;

    public bool HasRaisedDisconnectError => _hasRaisedDisconnectError;

    // Max wait for BlueZ to establish the ACL link after we trigger a wake.
    private const int AclWaitMs = 12000;

    public LinuxBluetoothService(
        DeviceCommunicationLogProvider logProvider,
        ILogger<LinuxBluetoothService> logger)
    {
        _logProvider = logProvider;
        _logger = logger;
    }

    public async Task<bool> ConnectAsync(MineLia.Models.Bluetooth.IBluetoothDevice device)
    {
        // The request is rejected before the lock is taken, so a wrong device type or a blank
        // address raises ErrorOccurred without waiting on another connect in progress.
        if (device is not LinuxBluetoothDevice linuxDevice || string.IsNullOrWhiteSpace(linuxDevice.Address))
        {
            _logger.LogWarning("BT connect rejected: invalid device type/address");
            OnErrorOccurred("Invalid device type for Linux platform");
            return false;
        }

        await _connectLock.WaitAsync();
        // Declared outside the try so the finally block can reap whichever wake helper is current
        // when the method leaves by any path.
        Process? wakeProc = null;
        try
        {
            // Reuse a still-open channel to the same device: an open fd means the printer
            // is ready — no wake, no reconnect wait. But verify with BlueZ first: the fd
            // can outlive the real link.
            if (IsConnected && _stream != null && _stream.IsHealthy())
            {
                // Reuse requires the held device's address to match, ignoring case; a healthy
                // channel to another device falls through to the tear-down below.
                if (ConnectedDevice is LinuxBluetoothDevice held
                    && !string.IsNullOrEmpty(held.Address)
                    && string.Equals(held.Address, linuxDevice.Address, StringComparison.OrdinalIgnoreCase))
                {
                    var linkUp = await IsDeviceConnectedAsync(linuxDevice.Address);
                    // IsDeviceConnectedAsync returns null when bluetoothctl fails or times out.
                    // Only an explicit false forces a fresh connect, so an unknown answer still
                    // reuses the channel.
                    if (linkUp != false)
                    {
                        _logger.LogInformation(
                            "BT reusing existing live RFCOMM channel for {Addr} (BlueZ ACL check: {Acl})",
                            linuxDevice.Address, linkUp == true ? "up" : "unavailable");
                        // The incoming device object is marked connected and stored, because the
                        // caller may pass a new instance for the same address.
                        linuxDevice.SetIsConnected(true);
                        ConnectedDevice = device;
                        _hasRaisedDisconnectError = false;
                        OnConnectionStatusChanged("Connected");
                        return true;
                    }

                    _logger.LogInformation(
                        "BT held channel for {Addr} looks healthy at fd level but BlueZ reports the link down — reconnecting fresh",
                        linuxDevice.Address);
                }
            }

            // Anything else open (stale fd, or a different device) — tear it down completely
            // before the new connect.
            if (IsConnected || _stream != null)
            {
                _logger.LogInformation("BT existing channel stale or wrong device — hard tear-down before new connect");
                HardDisconnectCore();
            }

            _logger.LogInformation("BT connecting to {Name} [{Addr}]", linuxDevice.Name, linuxDevice.Address);

            // A running scan competes for the controller — on this hardware an ACL
            // establishment attempted mid-scan fails outright.
            await TryStopDiscoveryAsync();

            int? sppChannel = await DiscoverSppChannelAsync(linuxDevice.Address);
            // aclUp stays false when the wake is disabled or the poll times out, and that also
            // skips the second SDP lookup below.
            bool aclUp = false;

            // bluetoothctl connect actively pages the baseband to wake the printer.
            // MINELIA_BT_WAKE=0 disables the wake helper entirely.
            if (IsWakeEnabled())
            {
                wakeProc = BeginWakeViaBluetoothctl(linuxDevice.Address);
                // The wake helper keeps running while the link is polled; up to 12 s are spent
                // waiting for BlueZ to report the ACL link.
                aclUp = await WaitForDeviceConnectedAsync(linuxDevice.Address, AclWaitMs);
            }
            else
            {
                _logger.LogInformation("BT wake skipped (MINELIA_BT_WAKE=0) for {Addr}", linuxDevice.Address);
            }

            // If SDP found nothing before the wake, retry discovery now that the ACL link
            // should be up. Only meaningful when we actually have a link.
            if (sppChannel == null && aclUp)
            {
                sppChannel = await DiscoverSppChannelAsync(linuxDevice.Address);
            }

            try
            {
                // Task.Run puts the connect on the thread pool while the semaphore stays held. A
                // null sppChannel is passed through to LinuxRfcomm.Connect as is.
                _stream = await Task.Run(() =>
                    LinuxRfcomm.Connect(
                        linuxDevice.Address,
                        null,
                        2000,
                        1000,
                        _logger,
                        sppChannel));
            }
            catch (Exception ex)
            {
                // First sweep failed. If the device is still reachable, cycle the baseband
                // link, give it a moment, re-wake and sweep once more.
                var linkUp = aclUp || (await IsDeviceConnectedAsync(linuxDevice.Address)) == true;
                if (!linkUp)
                {
                    _logger.LogWarning(ex, "BT RFCOMM connect to {Addr} failed (device unreachable)", linuxDevice.Address);
                    OnErrorOccurred(
                        "Connection failed. Make sure your Fiscal Printer is paired in the system Bluetooth settings and has its Bluetooth connection activated.");
                    HardDisconnectCore();
                    return false;
                }

                _logger.LogWarning(ex, "BT RFCOMM sweep failed for {Addr} with the device reachable — cycling the baseband link and retrying once", linuxDevice.Address);

                // The old wake helper is killed and the variable cleared before the link cycle, so
                // the finally block does not reap and dispose the same process again.
                ReapWake(wakeProc);
                wakeProc = null;
                await TryDisconnectViaBluetoothctlAsync(linuxDevice.Address);
                await Task.Delay(1500); // let BlueZ tear the dead ACL down
                await TryStopDiscoveryAsync();

                aclUp = false;
                if (IsWakeEnabled())
                {
                    wakeProc = BeginWakeViaBluetoothctl(linuxDevice.Address);
                    aclUp = await WaitForDeviceConnectedAsync(linuxDevice.Address, AclWaitMs);
                }

                // The first attempt's rule applies here too: SDP is retried only when no channel
                // was found and the re-wake brought the link up.
                if (sppChannel == null && aclUp)
                {
                    sppChannel = await DiscoverSppChannelAsync(linuxDevice.Address);
                }

                try
                {
                    _stream = await Task.Run(() =>
                        LinuxRfcomm.Connect(
                            linuxDevice.Address,
                            null,
                            2000,
                            1000,
                            _logger,
                            sppChannel));
                }
                catch (Exception ex2)
                {
                    _logger.LogWarning(ex2, "BT RFCOMM connect to {Addr} failed after link cycle", linuxDevice.Address);
                    OnErrorOccurred(
                        "Connection failed. Make sure your Fiscal Printer is paired in the system Bluetooth settings and has its Bluetooth connection activated. If it keeps failing, power-cycle the printer.");
                    HardDisconnectCore();
                    return false;
                }
            }

            // State is set only after a stream exists, and IsConnected must be true before the
            // listen loop starts, because the loop exits at once while IsConnected is false.
            ConnectedDevice = device;
            IsConnected = true;
            _hasRaisedDisconnectError = false;
            linuxDevice.SetIsConnected(true);

            // The loop captures this exact stream. A later reconnect that replaces _stream then
            // makes the old loop stop instead of reading from the new channel.
            var ownedStream = _stream;
            // The loop is started without being awaited; its read errors are handled inside it,
            // not by this caller.
            _ = Task.Run(() => RunListenLoopAsync(ownedStream));

            OnConnectionStatusChanged("Connected");
            _logger.LogInformation("BT RFCOMM channel open to {Addr}", linuxDevice.Address);
            return true;
        }
        finally
        {
            // Runs on every exit, including the reuse and failure returns; ReapWake does nothing
            // when passed null.
            ReapWake(wakeProc);
            _connectLock.Release();
        }
    }

    /// <summary>
    /// IsConnected, ConnectedDevice and _stream stay as they are, so the listen loop keeps running
    /// and the next ConnectAsync to the same address can take the reuse path. Only the status event
    /// is raised.
    /// </summary>
    public async Task DisconnectAsync()
    {
        await _connectLock.WaitAsync();
        try
        {
            if (!IsConnected || _stream == null)
            {
                OnConnectionStatusChanged("Disconnected");
                return;
            }

            // Soft disconnect: keep the RFCOMM channel open so the next print can reuse it
            // instantly. The channel dies naturally when the printer drops its link — the
            // listen loop handles that unexpected drop.
            _logger.LogInformation(
                "BT soft-disconnect ({Addr}); channel kept open for instant reconnect",
                ConnectedDevice?.Address ?? "none");

            OnConnectionStatusChanged("Disconnected");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during BT soft-disconnect");
            OnErrorOccurred($"Error during disconnect: {ex.Message}");
        }
        finally
        {
            _connectLock.Release();
        }
    }

    /// <summary>
    /// Every caller holds _connectLock when it calls this. No events are raised here; each caller
    /// decides what to report. Clearing _stream makes the owning listen loop's reference check
    /// fail, so that loop exits.
    /// </summary>
    private void HardDisconnectCore()
    {
        IsConnected = false;

        _stream?.Dispose();
        _stream = null;

        if (ConnectedDevice is LinuxBluetoothDevice linuxDevice)
        {
            linuxDevice.SetIsConnected(false);
        }

        ConnectedDevice = null;
    }

    public async Task<bool> SendHexCommandAsync(string hexCommand)
    {
        try
        {
            // Spaces and hyphens are removed before parsing, so "1B 40" and "1B-40" both become
            // "1B40", which gives the two bytes 0x1B and 0x40. An odd length such as "1B4" is
            // rejected here.
            string cleanedHex = hexCommand.Replace(" ", "").Replace("-", "");
            if (cleanedHex.Length % 2 != 0)
            {
                OnErrorOccurred("Hex command must have even number of characters");
                return false;
            }

            byte[] commandBytes = new byte[cleanedHex.Length / 2];
            for (int i = 0; i < commandBytes.Length; i++)
            {
                // A pair that is not hex makes Convert.ToByte throw FormatException, which is
                // handled below. Parsing runs before the connection check, so bad input is
                // reported as a format error even while disconnected.
                commandBytes[i] = Convert.ToByte(cleanedHex.Substring(i * 2, 2), 16);
            }

            if (!IsConnected || _stream == null)
            {
                _logger.LogWarning("BT send rejected: not connected");
                OnErrorOccurred(i18nProvider.GetMessage("DEVICE_NOT_CONNECTED"));
                return false;
            }

            _stream.Write(commandBytes, 0, commandBytes.Length);

            _logger.LogDebug("BT sent {Bytes} bytes: {Hex}", commandBytes.Length, hexCommand);
            _logProvider.AddSentLog(hexCommand, ConnectedDevice?.Name ?? "Unknown Device");
            return true;
        }
        catch (FormatException ex)
        {
            _logger.LogWarning(ex, "BT send rejected: invalid hex command");
            OnErrorOccurred($"Failed to send hex command: {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            // A write failure while connected is taken as a lost link. The stream is torn down
            // under the lock and Disconnected is raised. The localized physical-disconnect error
            // is raised only if none has been raised since the last connect.
            if (IsConnected)
            {
                _logger.LogWarning(ex, "BT send failed — hard disconnecting");

                await _connectLock.WaitAsync();
                try
                {
                    HardDisconnectCore();
                }
                finally
                {
                    _connectLock.Release();
                }

                OnConnectionStatusChanged("Disconnected");

                if (!_hasRaisedDisconnectError)
                {
                    _hasRaisedDisconnectError = true;
                    OnErrorOccurred(i18nProvider.GetMessage("DEVICE_DISCONNECTED_PHYSICALLY"));
                }
            }
            else
            {
                _logger.LogWarning(ex, "BT send failed while disconnected");
                OnErrorOccurred($"Failed to send hex command: {ex.Message}");
            }
            return false;
        }
    }

    public Task StartListeningAsync()
    {
        return Task.CompletedTask;
    }

    public void StopListening()
    {
    }

    // The listen loop MUST own its captured stream, not re-read _stream, so a replaced
    // channel ends its old loop without touching the new connection.
    private async Task RunListenLoopAsync(RfcommStream stream)
    {
        // The address is read once at the start for the log lines, because ConnectedDevice may be
        // cleared or replaced while the loop runs.
        var addrAtStart = ConnectedDevice?.Address;
        _logger.LogInformation("BT listen loop started for {Addr}", addrAtStart);

        try
        {
            var buffer = new byte[1024];
            // Both checks are needed: replacing the channel ends the loop by reference, and a hard
            // tear-down ends it through the IsConnected flag.
            while (ReferenceEquals(_stream, stream) && IsConnected)
            {
                int n = stream.Read(buffer, 0, buffer.Length);
                // A read of zero or fewer bytes is not treated as the channel closing; the loop
                // sleeps 20 ms and reads again.
                if (n <= 0)
                {
                    await Task.Delay(20);
                    continue;
                }

                // Messages are split within each read only, so bytes that arrive across two reads
                // are reported as separate messages.
                var messages = new List<byte[]>();
                var currentMessageBytes = new List<byte>();

                for (int i = 0; i < n; i++)
                {
                    byte b = buffer[i];

                    // Bytes 0x10 through 0x19 act as separators and are dropped. A read of 41 10
                    // 42 43 yields "41" and "42 43", and consecutive separators yield no empty
                    // message.
                    if (b >= 0x10 && b <= 0x19)
                    {
                        if (currentMessageBytes.Count > 0)
                        {
                            messages.Add(currentMessageBytes.ToArray());
                            currentMessageBytes.Clear();
                        }
                    }
                    else
                    {
                        currentMessageBytes.Add(buffer[i]);
                    }
                }

                if (currentMessageBytes.Count > 0)
                {
                    messages.Add(currentMessageBytes.ToArray());
                }

                foreach (var messageBytes in messages)
                {
                    if (messageBytes.Length == 0)
                        continue;

                    // BitConverter gives "42-43"; replacing the hyphens gives the space-separated
                    // form "42 43" that DataReceived carries.
                    var hexMessage = BitConverter.ToString(messageBytes).Replace("-", " ");
                    _logProvider.AddReceivedLog(hexMessage, ConnectedDevice?.Name ?? "Unknown Device");

                    _logger.LogDebug("BT received: {Hex}", hexMessage);

                    // Handlers run synchronously on the loop's thread-pool thread, so a slow
                    // handler delays the next read.
                    OnDataReceived(hexMessage);
                }
            }

            _logger.LogInformation("BT listen loop exited for {Addr} (channel closed or replaced)", addrAtStart);
        }
        catch (Exception ex)
        {
            // This check runs before the lock is taken. An old loop whose stream was disposed
            // during a reconnect then exits without waiting on the semaphore that the connect may
            // still hold.
            if (!ReferenceEquals(_stream, stream))
            {
                // This channel was replaced by a newer one — the read error is the expected teardown
                // of the old fd, not a device disconnect. Don't touch the new connection's state.
                _logger.LogDebug(ex, "BT listen loop ended on stale stream (channel was replaced)");
                return;
            }

            if (IsConnected)
            {
                _logger.LogWarning(ex, "BT listen loop read error — hard disconnecting");

                await _connectLock.WaitAsync();
                try
                {
                    // The check is repeated under the lock because a connect may have replaced the
                    // stream during the wait, and a tear-down then would destroy the new
                    // connection.
                    if (!ReferenceEquals(_stream, stream))
                    {
                        return;
                    }

                    HardDisconnectCore();
                }
                finally
                {
                    _connectLock.Release();
                }

                // Raised outside the lock, after the tear-down has finished.
                OnConnectionStatusChanged("Disconnected");

                if (!_hasRaisedDisconnectError)
                {
                    _hasRaisedDisconnectError = true;
                    OnErrorOccurred(i18nProvider.GetMessage("DEVICE_DISCONNECTED_PHYSICALLY"));
                }
            }
            else
            {
                _logger.LogDebug(ex, "BT listen loop ended after disconnect");
            }
        }
    }

    public Task<bool> IsConnectionHealthyAsync()
    {
        // Healthy means flagged as connected with the stream's own check passing; BlueZ is not
        // queried here.
        return Task.FromResult(IsConnected && _stream != null && _stream.IsHealthy());
    }

    /// <summary>
    /// An unset variable enables the wake. Only "0" or "false", in any letter case, disable it, so
    /// "FALSE" disables and "no" still enables.
    /// </summary>
    private static bool IsWakeEnabled()
    {
        var raw = global::System.Environment.GetEnvironmentVariable("MINELIA_BT_WAKE");
        return !string.Equals(raw, "0", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase);
    }

    // RFCOMM sockets reject until BlueZ finishes ACL setup; poll so we don't fire the channel
    // sweep into a link that doesn't exist yet. Cheap 'info' queries, capped at maxWaitMs.
    private async Task<bool> WaitForDeviceConnectedAsync(string address, int maxWaitMs)
    {
        // Polls every 750 ms until the cap. With instant queries and a 12000 ms cap, checks run at
        // 0, 750 … 11250 ms, 16 in all. Each query can take up to 3 s, so fewer checks fit when
        // bluetoothctl is slow. A null answer counts as not connected.
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < maxWaitMs)
        {
            if (await IsDeviceConnectedAsync(address) == true)
            {
                _logger.LogInformation("BT ACL link up for {Addr} after {Ms}ms", address, sw.ElapsedMilliseconds);
                return true;
            }
            await Task.Delay(750);
        }

        _logger.LogWarning("BT ACL link not reported up for {Addr} within {Ms}ms; attempting RFCOMM anyway", address, maxWaitMs);
        return false;
    }

    /// <summary>
    /// Captures the digits after "Channel:"; ParseSppChannel does the range check.
    /// </summary>
    private static readonly Regex s_channelLineRegex =
        new(@"Channel:\s*(?<ch>\d+)", RegexOptions.Compiled);

    // Asks SDP which RFCOMM channel the device advertises for the SPP record. Returns
    // null when sdptool is missing, the device publishes no SPP record, or anything
    // fails — every miss must fall through to the plain channel sweep.
    private async Task<int?> DiscoverSppChannelAsync(string address)
    {
        try
        {
            using var proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "sdptool",
                    ArgumentList = { "browse", address },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            proc.Start();
            // Both pipes are read as soon as the process starts, so neither fills while the code
            // waits for exit.
            var outTask = proc.StandardOutput.ReadToEndAsync();
            var errTask = proc.StandardError.ReadToEndAsync();

            // Never leave a timeout-less wait on the connect path.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            try
            {
                // On timeout the process tree is killed and null is returned, and ConnectAsync
                // treats that as no known channel.
                await proc.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                _logger.LogWarning(
                    "sdptool browse {Addr} timed out — the device may be busy on another transport (USB serial?) or out of range; falling back to channel scan", address);
                return null;
            }

            // Only stdout is parsed; stderr is read only to keep its pipe drained.
            var output = await outTask;

            var channel = ParseSppChannel(output);
            if (channel != null)
            {
                _logger.LogInformation("SDP: SerialPort SPP on channel {Channel} for {Addr}", channel.Value, address);
            }
            else
            {
                _logger.LogInformation("SDP: no SerialPort record advertised by {Addr}; falling back to channel scan", address);
            }

            return channel;
        }
        catch (Win32Exception)
        {
            _logger.LogInformation("sdptool not on PATH for {Addr}; falling back to channel scan (install 'bluez-tools' on Debian/Ubuntu or 'bluez' on Fedora/Arch)", address);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "sdptool browse {Addr} failed; falling back to channel scan", address);
            return null;
        }
    }

    // Extracts the RFCOMM channel from the first blank-line-separated block of sdptool
    // output that mentions the SerialPort UUID (0x1101) and carries a valid channel.
    private static int? ParseSppChannel(string sdptoolOutput)
    {
        if (string.IsNullOrEmpty(sdptoolOutput))
        {
            return null;
        }

        // Blocks are separated by blank lines with either line ending, and empty pieces are
        // dropped.
        foreach (var block in sdptoolOutput.Split(new[] { "\n\n", "\r\n\r\n" }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!block.Contains("(0x1101)", StringComparison.Ordinal))
            {
                continue;
            }

            // Only the first "Channel:" in a matching block is used. A block holding "(0x1101)"
            // and "Channel: 3" returns 3. A block with "Channel: 40" fails the 1–31 range, and the
            // search moves on to later blocks.
            var match = s_channelLineRegex.Match(block);
            if (match.Success
                && int.TryParse(match.Groups["ch"].Value, out var channel)
                && channel is > 0 and < 32)
            {
                return channel;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns one of three values: true when bluetoothctl info prints "Connected: yes", false when
    /// it finishes without that text, and null on any failure, including a missing bluetoothctl or
    /// the 3-second timeout.
    /// </summary>
    private async Task<bool?> IsDeviceConnectedAsync(string address)
    {
        Process? proc = null;
        try
        {
            proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "bluetoothctl",
                    ArgumentList = { "info", address },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            proc.Start();
            var outTask = proc.StandardOutput.ReadToEndAsync();
            // Read stderr concurrently so a full pipe buffer can't deadlock WaitForExitAsync.
            proc.StandardError.ReadToEndAsync();

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // Cancellation throws into the catch below, which kills the process and returns null.
            await proc.WaitForExitAsync(cts.Token);
            var output = await outTask;
            // A case-insensitive substring match over the whole info output.
            return output.Contains("Connected: yes", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Kill errors are swallowed so the method still returns null, and the finally block
            // disposes the process either way.
            try { if (proc != null && !proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
            return null;
        }
        finally
        {
            proc?.Dispose();
        }
    }

    // 'bluetoothctl scan off' stops any running discovery, which competes for the
    // controller while the ACL link is being established.
    private async Task TryStopDiscoveryAsync()
    {
        // Every failure, including a missing bluetoothctl, is logged at debug level and ignored,
        // so the connect goes ahead regardless.
        try
        {
            using var proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "bluetoothctl",
                    ArgumentList = { "scan", "off" },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            proc.Start();
            proc.StandardOutput.ReadToEndAsync();
            proc.StandardError.ReadToEndAsync();

            // After 3 s the helper is killed and the connect continues.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try { await proc.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException) { try { proc.Kill(entireProcessTree: true); } catch { } }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "bluetoothctl scan off failed (ignored)");
        }
    }

    // Cycles the remote's baseband ACL link without touching the local adapter.
    private async Task TryDisconnectViaBluetoothctlAsync(string address)
    {
        // Failures are logged and swallowed; ConnectAsync goes on to its pause and re-wake
        // whatever the outcome.
        try
        {
            using var proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "bluetoothctl",
                    ArgumentList = { "disconnect", address },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            proc.Start();
            proc.StandardOutput.ReadToEndAsync();
            proc.StandardError.ReadToEndAsync();

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try
            {
                await proc.WaitForExitAsync(cts.Token);
                _logger.LogInformation("bluetoothctl disconnect {Addr} completed (link cycle)", address);
            }
            catch (OperationCanceledException)
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                _logger.LogWarning("bluetoothctl disconnect {Addr} timed out after 5s; continuing with link cycle anyway", address);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "bluetoothctl disconnect failed for {Addr}", address);
        }
    }

    // Starts 'bluetoothctl connect' to page the device and hold the ACL link up while the
    // RFCOMM channel opens. The caller reaps the returned process.
    private Process? BeginWakeViaBluetoothctl(string address)
    {
        try
        {
            // There is no using here, because the running process is handed to the caller, which
            // must pass it to ReapWake to kill and dispose it.
            var proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "bluetoothctl",
                    ArgumentList = { "connect", address },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            // The method returns right after the start without waiting; ConnectAsync polls the
            // link on its own.
            proc.Start();
            // Drain pipes so the helper never stalls on a full buffer while we poll elsewhere.
            proc.StandardOutput.ReadToEndAsync();
            proc.StandardError.ReadToEndAsync();
            _logger.LogInformation("bluetoothctl connect {Addr} started; holding ACL link up during RFCOMM open", address);
            return proc;
        }
        catch (Win32Exception)
        {
            // A null result means no wake helper runs; the caller still polls the link and
            // attempts RFCOMM.
            _logger.LogWarning("bluetoothctl not found on PATH; cannot pre-wake {Addr} (install the 'bluez' package)", address);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "bluetoothctl wake failed to start for {Addr}", address);
            return null;
        }
    }

    /// <summary>
    /// A helper that is still running is killed with its process tree, and the exit code of one
    /// that already ended is logged. The process is always disposed, and a null argument does
    /// nothing.
    /// </summary>
    private void ReapWake(Process? proc)
    {
        if (proc == null) return;
        try
        {
            if (!proc.HasExited)
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                _logger.LogDebug("bluetoothctl wake helper reaped (was still running)");
            }
            else
            {
                _logger.LogDebug("bluetoothctl wake helper exited on its own (code {Code})", proc.ExitCode);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "reaping bluetoothctl wake helper failed");
        }
        finally
        {
            try { proc.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// These raise events synchronously on whichever thread calls them: the connect caller, a
    /// sender or the listen loop.
    /// </summary>
    protected virtual void OnDataReceived(string data)
    {
        DataReceived?.Invoke(this, data);
    }

    protected virtual void OnConnectionStatusChanged(string status)
    {
        ConnectionStatusChanged?.Invoke(this, status);
    }

    protected virtual void OnErrorOccurred(string error)
    {
        ErrorOccurred?.Invoke(this, error);
    }
}
