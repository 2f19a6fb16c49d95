using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using MineLia.Desktop.Transport.Mac.Models;
using MineLia.Desktop.Transport.Mac.Native;
using MineLia.Models.Bluetooth;
using MineLia.Providers;
using MineLia.Providers.i18n;
using MineLia.Services.Bluetooth;
using MineLia.Services.SerialCommunication.Interfaces;
using Microsoft.Extensions.Logging;
using static MineLia.Desktop.Transport.Mac.Native.MineLiaBt;

namespace MineLia.Desktop.Transport.Mac.Services;

/// <summary>
/// <see cref="IBluetoothService"/> for macOS — drives the native IOBluetooth classic-RFCOMM bridge
/// (<c>MineLiaBt*</c>). This is SPP-only: the device must be paired via System Settings → Bluetooth
/// before the app can connect. The connect itself is a synchronous native call, run on a background task;
/// incoming bytes arrive via a <see cref="OnDataFn"/> function pointer.
/// </summary>
public class MacBluetoothService : IBluetoothService
{
    // Keep the delegates alive (and the trampolines static) for the lifetime of the process — if the GC tore
    // them down while the native side still had them registered as callbacks, the next IOBluetooth event
    // would jump into freed memory and crash the app.
    private static readonly OnDataFn s_onData = OnDataNative;
    private static readonly OnDisconnectFn s_onDisc = OnDisconnectNative;
    /// <summary>
    /// Maps native handles to their owning service, because the static callbacks receive only the
    /// handle, and IntPtr.Zero is passed as the context.
    /// </summary>
    private static readonly ConcurrentDictionary<int, MacBluetoothService> s_byHandle = new();
    private static readonly string s_wakeHelperPath = ResolveWakeHelperPath();

    private readonly DeviceCommunicationLogProvider _logProvider;
    private readonly ILogger<MacBluetoothService> _logger;
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    private bool _hasRaisedDisconnectError;

    // -1 = no live channel; >=0 = minelia-bt-native handle.
    private int _handle = -1;

    public MacBluetoothService(DeviceCommunicationLogProvider logProvider, ILogger<MacBluetoothService> logger)
    {
        _logProvider = logProvider;
        _logger = logger;
    }

    public event EventHandler<string>? DataReceived;
    public event EventHandler<string>? ConnectionStatusChanged;
    public event EventHandler<string>? ErrorOccurred;
    /// <summary>
    /// Stays true after a soft DisconnectAsync, since the handle is deliberately kept.
    /// </summary>
    public bool IsConnected => _handle >= 0;
    public IBluetoothDevice? ConnectedDevice => _connectedDevice;
    public bool HasRaisedDisconnectError => _hasRaisedDisconnectError;
    private IBluetoothDevice? _connectedDevice;

    public async Task<bool> ConnectAsync(IBluetoothDevice device)
    {
        if (device is not Models.MacBluetoothDevice macDevice || string.IsNullOrWhiteSpace(macDevice.Address))
        {
            OnErrorOccurred("Invalid device type for macOS platform");
            return false;
        }

        var address = macDevice.Address!;

        // Serialises connect and disconnect, so two callers cannot both open a native channel or
        // tear down the same handle.
        await _connectLock.WaitAsync();
        try
        {
            // REUSE PATH: the native channel stays open across soft-disconnects, so when the live handle
            // already belongs to this address it is reused instead of running a fresh connect.
            if (_handle >= 0 &&
                _connectedDevice is Models.MacBluetoothDevice existingMac &&
                !string.IsNullOrEmpty(existingMac.Address) &&
                string.Equals(existingMac.Address, address, StringComparison.OrdinalIgnoreCase) &&
                MineLiaBt.IsConnected(_handle) != 0)
            {
                _logger.LogInformation("BT reusing existing live handle {Handle} for {Address}", _handle, address);
                OnConnectionStatusChanged("Connected");
                return true;
            }

            // Stale handle (different device, or channel dropped under us) — tear it down properly first.
            if (_handle >= 0)
            {
                _logger.LogInformation("BT existing handle {Handle} stale or wrong device — hard tear-down before new connect", _handle);
                // The lock is already held here, which is why the core routine is called and not a
                // public method that takes the lock again.
                await HardDisconnectCoreAsync();
            }

            // WAKE-FIRST: run the wake helper before the in-process connect.
            await TryWakeViaHelperAsync(address);

            // In-process connect on a background task.
            var h = await Task.Run(() => MineLiaBt.Connect(address));
            if (h < 0)
            {
                var reason = h switch
                {
                    -2 => "device not found (re-pair it in System Settings > Bluetooth)",
                    -3 => "device does not advertise an SPP serial service",
                    -4 => "SDP lookup failed for the SPP channel",
                    -5 => "RFCOMM channel could not be opened (device powered off or out of range)",
                    _  => $"native error {h}",
                };
                _logger.LogWarning("BT connect failed for {Address}: {Reason}", address, reason);
                OnErrorOccurred("Connection failed: " + reason + ". Make sure the device is paired in System Settings > Bluetooth, powered on and in range.");
                return false;
            }

            // State is set and the handle registered in s_byHandle before the callbacks are
            // installed, so the first data or disconnect callback can find this service.
            _handle = h;
            _connectedDevice = device;
            // Reset here so the next unexpected drop reports a physical disconnect error once
            // again.
            _hasRaisedDisconnectError = false;
            macDevice.SetIsConnected(true);
            s_byHandle[h] = this;
            MineLiaBt.SetDataCallback(h, s_onData, IntPtr.Zero);
            MineLiaBt.SetDisconnectCallback(h, s_onDisc, IntPtr.Zero);
            OnConnectionStatusChanged("Connected");
            MineLiaBt.GetStats(out var s);
            _logger.LogInformation("BT channel open {Address} handle={Handle} stats=[active={Active} ok={OK} fail={Fail} disc={Disc} retries={Retries} lastErr=0x{Err:x8}]",
                address, h, s.ActiveHandles, s.TotalConnects, s.TotalConnectFailures, s.TotalDisconnects, s.TotalRetries, s.LastConnectError);
            return true;
        }
        finally
        {
            _connectLock.Release();
        }
    }

    public async Task DisconnectAsync()
    {
        await _connectLock.WaitAsync();
        try
        {
            var h = _handle;
            if (h < 0)
            {
                // We really were already gone — surface that, otherwise the UI can stay flagged Connected
                // after the printer was power-cycled and the RFCOMM died underneath.
                OnConnectionStatusChanged("Disconnected");
                return;
            }

            // SOFT DISCONNECT: flip the UI to Disconnected immediately, and KEEP the native handle + its
            // RFCOMM channel open, so a later ConnectAsync for the same address reuses it instead of
            // reconnecting.
            OnConnectionStatusChanged("Disconnected");
            MineLiaBt.GetStats(out var s);
            _logger.LogInformation("BT soft-disconnect handle={Handle} (channel kept open for instant reconnect) stats=[active={Active} ok={OK} fail={Fail} disc={Disc} retries={Retries}]",
                h, s.ActiveHandles, s.TotalConnects, s.TotalConnectFailures, s.TotalDisconnects, s.TotalRetries);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during BT soft-disconnect");
            OnErrorOccurred("Error during disconnect: " + ex.Message);
        }
        finally { _connectLock.Release(); }
    }

    private async Task HardDisconnectCoreAsync()
    {
        var h = _handle;
        if (h < 0) return;
        // Clears the global serial communication service so nothing keeps sending through the
        // channel that is being closed.
        MauiProgram.SerialCommunicationService = null;
        // Callbacks are unhooked and the handle removed from the map before the native disconnect,
        // so no callback reaches this instance mid-teardown.
        MineLiaBt.SetDataCallback(h, null, IntPtr.Zero);
        MineLiaBt.SetDisconnectCallback(h, null, IntPtr.Zero);
        s_byHandle.TryRemove(h, out _);
        await Task.Run(() => MineLiaBt.Disconnect(h));
        if (_connectedDevice is Models.MacBluetoothDevice macDevice)
            macDevice.SetIsConnected(false);
        _connectedDevice = null;
        _handle = -1;
        MineLiaBt.GetStats(out var s);
        _logger.LogInformation("BT hard-disconnect handle={Handle} stats=[active={Active} ok={OK} fail={Fail} disc={Disc} retries={Retries}]",
            h, s.ActiveHandles, s.TotalConnects, s.TotalConnectFailures, s.TotalDisconnects, s.TotalRetries);
    }

    public async Task<bool> SendHexCommandAsync(string hexCommand)
    {
        try
        {
            // Spaces and dashes are ignored, e.g. "1B-40 0A" becomes "1B400A", which is 3 bytes.
            var clean = hexCommand.Replace(" ", "").Replace("-", "");
            if (clean.Length % 2 != 0)
            {
                OnErrorOccurred("Hex command must have even number of characters");
                return false;
            }

            var bytes = new byte[clean.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(clean.Substring(i * 2, 2), 16);

            var h = _handle;
            if (h < 0) { OnErrorOccurred(i18nProvider.GetMessage("DEVICE_NOT_CONNECTED")); return false; }
            var written = await Task.Run(() => MineLiaBt.Send(h, bytes, bytes.Length));
            // A short write is treated as a lost link; the flag makes sure the physical-disconnect
            // error is raised only once.
            if (written != bytes.Length)
            {
                // This is only a soft disconnect, so the handle survives, and the reuse check in
                // ConnectAsync then asks the native side whether the channel is still live.
                await DisconnectAsync();
                if (!_hasRaisedDisconnectError)
                {
                    _hasRaisedDisconnectError = true;
                    OnErrorOccurred(i18nProvider.GetMessage("DEVICE_DISCONNECTED_PHYSICALLY"));
                }
                return false;
            }
            _logProvider.AddSentLog(hexCommand, _connectedDevice?.Name ?? "Unknown Device");
            return true;
        }
        catch (FormatException ex)
        {
            OnErrorOccurred("Failed to send hex command: " + ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            if (IsConnected)
            {
                await DisconnectAsync();
                if (!_hasRaisedDisconnectError)
                {
                    _hasRaisedDisconnectError = true;
                    OnErrorOccurred(i18nProvider.GetMessage("DEVICE_DISCONNECTED_PHYSICALLY"));
                }
            }
            else
            {
                OnErrorOccurred("Failed to send hex command: " + ex.Message);
            }
            return false;
        }
    }

    /// <summary>
    /// Incoming bytes are pushed from the native side via the data callback, so there's no read loop to start.
    /// </summary>
    public Task StartListeningAsync() => Task.CompletedTask;

    /// <summary>
    /// No background read loop to stop — data flows through the native callback while the peripheral is open.
    /// </summary>
    public void StopListening() { }

    /// <summary>
    /// True if the native RFCOMM channel is still live — asks <see cref="MineLiaBt.IsConnected"/>.
    /// </summary>
    public Task<bool> IsConnectionHealthyAsync()
    {
        var h = _handle;
        if (h < 0) return Task.FromResult(false);
        return Task.FromResult(MineLiaBt.IsConnected(h) != 0);
    }

    /// <summary>
    /// Path of the wake helper, expected next to the executable.
    /// </summary>
    private static string ResolveWakeHelperPath()
    {
        var exeDir = AppContext.BaseDirectory;
        return Path.Combine(exeDir, "minelia-bt-wake");
    }

    /// <summary>
    /// Run the wake helper and wait up to 30s for it to exit. On timeout the helper (and any child it
    /// spawned) is killed and the connect continues with the IOBluetooth path; the helper is only a hint.
    /// </summary>
    private async Task TryWakeViaHelperAsync(string address)
    {
        var helperPath = s_wakeHelperPath;
        if (!File.Exists(helperPath))
            return;

        try
        {
            using var proc = new Process();
            proc.StartInfo = new ProcessStartInfo
            {
                FileName = helperPath,
                ArgumentList = { address },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            proc.Start();

            // The helper is only a hint; a hung helper must not block the connect for more than 30
            // seconds.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            try
            {
                await proc.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                _logger.LogWarning("minelia-bt-wake {Address} timed out after 30s; continuing with IOBluetooth path", address);
                return;
            }

            if (proc.ExitCode == 0)
            {
                _logger.LogInformation("minelia-bt-wake woke {Address} (exit 0)", address);
            }
            else
            {
                // stderr is read only after the process exits; if the helper fills the pipe while
                // running, the wait runs until the 30 second timeout.
                var stderr = await proc.StandardError.ReadToEndAsync();
                _logger.LogWarning("minelia-bt-wake {Address} exited {Code}: {Stderr}",
                    address, proc.ExitCode, stderr.Trim());
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "minelia-bt-wake invocation failed for {Address}", address);
        }
    }

    [AOT.MonoPInvokeCallback(typeof(OnDataFn))]
    private static void OnDataNative(int handle, nint data, int length, nint ctx)
    {
        // Data for a handle that is not registered (already torn down, or never registered) is
        // dropped.
        if (!s_byHandle.TryGetValue(handle, out var svc) || svc == null) return;

        // Copy the bytes out of native memory before returning to native code.
        byte[] copy;
        try
        {
            // The native buffer is valid only for the length of the callback, so it is copied
            // before any processing.
            copy = new byte[length];
            Marshal.Copy(data, copy, 0, length);
        }
        catch { return; }

        try
        {
            // Split each native delivery into one event per part: control bytes 0x10–0x19 mark the
            // packet boundaries and are dropped, the bytes between them are emitted as a part.
            var buffer = new List<byte>();
            for (int i = 0; i < copy.Length; i++)
            {
                var b = copy[i];
                // Example: 41 42 11 43 becomes two parts, "41 42" and "43". A part cut off at the
                // end of one delivery is emitted on its own and is not joined with the next
                // delivery.
                if (b is >= 0x10 and <= 0x19)
                {
                    // Control byte → end of this part (emit if non-empty).
                    if (buffer.Count > 0)
                    {
                        svc.EmitDataPart(buffer.ToArray());
                        buffer.Clear();
                    }
                    continue;
                }
                buffer.Add(copy[i]);
            }
            if (buffer.Count > 0)
                svc.EmitDataPart(buffer.ToArray());
        }
        catch { /* swallow — callback context */ }
    }

    [AOT.MonoPInvokeCallback(typeof(OnDisconnectFn))]
    private static void OnDisconnectNative(int handle, nint ctx)
    {
        // TryRemove ensures the disconnect is handled at most once per handle, even if a hard
        // disconnect races with it.
        if (!s_byHandle.TryRemove(handle, out var svc) || svc == null) return;
        try
        {
            svc._handle = -1;
            if (svc._connectedDevice is Models.MacBluetoothDevice macDevice)
                macDevice.SetIsConnected(false);
            svc._connectedDevice = null;
            svc.OnConnectionStatusChanged("Disconnected");

            // The channel closed without the user asking: report it as a physical disconnect so the UI
            // leaves the Connected state. _hasRaisedDisconnectError is reset on the next successful ConnectAsync.
            if (!svc._hasRaisedDisconnectError)
            {
                svc._hasRaisedDisconnectError = true;
                svc.OnErrorOccurred(i18nProvider.GetMessage("DEVICE_DISCONNECTED_PHYSICALLY"));
            }
        }
        catch { }
    }

    private void EmitDataPart(byte[] part)
    {
        var hex = BitConverter.ToString(part).Replace("-", " ");
        _logProvider.AddReceivedLog(hex, _connectedDevice?.Name ?? "Unknown Device");
        OnDataReceived(hex);
    }

    protected virtual void OnDataReceived(string data) => DataReceived?.Invoke(this, data);
    protected virtual void OnConnectionStatusChanged(string status) => ConnectionStatusChanged?.Invoke(this, status);
    protected virtual void OnErrorOccurred(string error) => ErrorOccurred?.Invoke(this, error);
}
