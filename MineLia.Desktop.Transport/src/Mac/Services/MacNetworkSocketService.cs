using System.Net.Sockets;
using MineLia.Desktop.Transport.Mac.Models;
using MineLia.Models.Network;
using MineLia.Services.Network;
using MineLia.Providers;
using MineLia.Providers.i18n;

namespace MineLia.Desktop.Transport.Mac.Services;

/// <summary>
/// Network (TCP) fiscal device transport for macOS.
///
/// .NET's <see cref="TcpClient"/> works identically on macOS, so there is no
/// native bridge: the device is talked to straight over a plain TCP socket.
///
/// Inbound bytes 0x10 (16) to 0x19 (25) delimit response chunks and are dropped;
/// everything else is collected into an unframed response chunk.
/// </summary>
public class MacNetworkSocketService : INetworkSocketService
{
    /// <summary>
    /// Connect timeout. Kept short so a device that dropped off the network
    /// fails fast instead of leaving the UI spinning.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    private readonly DeviceCommunicationLogProvider _logProvider;
    private readonly object _socketLock = new();
    /// <summary>
    /// Serializes Connect/Disconnect. ConnectAsync may be called from several tasks
    /// at once, and Disconnect can race a Connect. Serializing here keeps the
    /// in-process socket lifecycle coherent.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new(initialCount: 1, maxCount: 1);
    private TcpClient? _client;
    private NetworkStream? _stream;
    private CancellationTokenSource? _listeningCancellationTokenSource;
    private Task? _listeningTask;

    public event EventHandler<string>? DataReceived;
    public event EventHandler<string>? ConnectionStatusChanged;
    public event EventHandler<string>? ErrorOccurred;
    public bool IsConnected { get; private set; }
    public INetworkDevice? ConnectedDevice { get; private set; }

    public MacNetworkSocketService(DeviceCommunicationLogProvider logProvider)
    {
        _logProvider = logProvider;
    }

    public async Task<bool> ConnectAsync(INetworkDevice device)
    {
        if (device is not MacNetworkDevice netDevice)
        {
            OnErrorOccurred("Invalid device type for macOS network transport");
            return false;
        }

        await _connectLock.WaitAsync();
        try
        {
            // Release any prior session before opening a new one.
            CloseCore();

            // NoDelay turns off Nagle batching so each short command goes out at once rather than
            // waiting to merge with later writes.
            var client = new TcpClient { NoDelay = true };

            try
            {
                // The token only bounds the connect attempt; it is disposed before any read or
                // write, so later I/O has no timeout from it.
                using var timeout = new CancellationTokenSource(ConnectTimeout);
                await client.ConnectAsync(netDevice.IpAddress, netDevice.Port, timeout.Token);
            }
            catch (OperationCanceledException)
            {
                // This client never became _client, so it has to be disposed here; CloseCore would
                // not reach it.
                client.Dispose();
                OnErrorOccurred(
                    $"Timed out connecting to {netDevice.IpAddress}:{netDevice.Port}. " +
                    "Make sure the device is powered on and on the same network.");
                return false;
            }
            catch (SocketException sx)
            {
                client.Dispose();
                OnErrorOccurred($"Could not connect to {netDevice.IpAddress}:{netDevice.Port}: {sx.Message}.");
                return false;
            }

            // Publishing client and stream together under _socketLock means readers that copy
            // _stream under the lock see either the old session or the new one, never a mix.
            lock (_socketLock)
            {
                _client = client;
                _stream = client.GetStream();
                IsConnected = true;
            }
            // Events are raised only after the session is fully stored, so a handler that sends at
            // once finds a usable stream.
            ConnectedDevice = device;
            netDevice.SetIsConnected(true);
            OnConnectionStatusChanged("Connected");
            return true;
        }
        finally
        {
            _connectLock.Release();
        }
    }

    /// <summary>
    /// Separate throwaway probe: it never touches the live session and reports any failure,
    /// including timeout, as false.
    /// </summary>
    public async Task<bool> IsPortOpenAsync(string ipAddress, int port, int timeoutMs)
    {
        try
        {
            using var probe = new TcpClient();
            using var cts = new CancellationTokenSource(timeoutMs);
            await probe.ConnectAsync(ipAddress, port, cts.Token);
            // timeoutMs is passed straight to CancellationTokenSource, so 0 cancels at once and -1
            // waits with no limit.
            return probe.Connected;
        }
        catch
        {
            return false;
        }
    }

    public async Task DisconnectAsync()
    {
        await _connectLock.WaitAsync();
        try
        {
            CloseCore();
            OnConnectionStatusChanged("Disconnected");
        }
        catch (Exception ex)
        {
            OnErrorOccurred($"Error during disconnect: {ex.Message}");
        }
        finally
        {
            _connectLock.Release();
        }
    }

    /// <summary>Tears down the socket without raising connection events (the lock is held by the caller).</summary>
    private void CloseCore()
    {
        // Cleared first so the listen loop's while condition fails and its catch does not start a
        // second disconnect for a close that is deliberate.
        IsConnected = false;
        StopListening();

        NetworkStream? stream;
        TcpClient? client;
        // Detach the fields under the lock, then dispose outside it, so no other thread can pick
        // up a stream that is mid-dispose.
        lock (_socketLock)
        {
            stream = _stream;
            client = _client;
            _stream = null;
            _client = null;
        }

        // Disposal errors are swallowed because teardown must finish and clear ConnectedDevice
        // whatever state the socket is in.
        try { stream?.Dispose(); } catch { /* ignore */ }
        try { client?.Close(); client?.Dispose(); } catch { /* ignore */ }

        if (ConnectedDevice is MacNetworkDevice macDevice)
        {
            macDevice.SetIsConnected(false);
        }
        ConnectedDevice = null;
    }

    public bool IsConnectionHealthy()
    {
        TcpClient? client;
        lock (_socketLock) client = _client;
        // The client reference is copied under the lock so a concurrent CloseCore cannot null it
        // between the check and the Poll.
        if (!IsConnected || client == null) return false;

        try
        {
            var s = client.Client;
            // Socket.Connected only reflects the last I/O, so it can stay true after the peer has
            // gone; the Poll check below covers that case.
            if (!s.Connected) return false;
            // Poll(SelectRead)==true together with Available==0 means the peer closed.
            return !(s.Poll(0, SelectMode.SelectRead) && s.Available == 0);
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> SendHexCommandAsync(string hexCommand)
    {
        // Spaces and dashes are stripped so "01 0A", "01-0A" and "010A" all give the bytes 0x01
        // 0x0A; an odd count after that is rejected.
        var normalized = (hexCommand ?? string.Empty).Replace(" ", "").Replace("-", "");
        if (normalized.Length % 2 != 0)
        {
            OnErrorOccurred("Hex command must have even number of characters");
            return false;
        }

        byte[] data;
        try
        {
            data = new byte[normalized.Length / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = Convert.ToByte(normalized.Substring(i * 2, 2), 16);
        }
        catch (Exception ex)
        {
            OnErrorOccurred($"Invalid hex command: {ex.Message}");
            return false;
        }

        NetworkStream? stream;
        // Copy the stream under the lock; the write then runs on that copy even if a disconnect
        // clears the field meanwhile.
        lock (_socketLock) stream = _stream;
        if (!IsConnected || stream == null)
        {
            OnErrorOccurred(i18nProvider.GetMessage("DEVICE_NOT_CONNECTED"));
            return false;
        }

        try
        {
            await stream.WriteAsync(data);
            await stream.FlushAsync();
        }
        catch (Exception ex)
        {
            // A failed write means the device went away — reflect that so the UI isn't
            // stuck believing the network fiscal printer is still connected.
            if (IsConnected)
            {
                // DisconnectAsync takes _connectLock, so this must not run while the caller
                // already holds that lock.
                await DisconnectAsync();
                OnErrorOccurred("Network connection lost. The device has been disconnected.");
            }
            else
            {
                OnErrorOccurred($"Failed to send command: {ex.Message}");
            }
            return false;
        }

        // The log records the caller's original text, not the normalized hex.
        _logProvider.AddSentLog(hexCommand ?? string.Empty, ConnectedDevice?.Name ?? "Unknown Device");
        return true;
    }

    public Task StartListeningAsync()
    {
        // Listening before a connect does nothing; the loop would stop at once on the IsConnected
        // check anyway.
        if (!IsConnected) return Task.CompletedTask;

        CancelListenLoop();
        if (_listeningTask != null)
        {
            // Blocks the calling thread for up to one second for the old loop to end so two loops
            // never read the same stream; if it has not ended by then, the reference is dropped
            // anyway.
            try { _listeningTask.Wait(TimeSpan.FromSeconds(1)); } catch { /* ignore */ }
            _listeningTask = null;
        }

        _listeningCancellationTokenSource = new CancellationTokenSource();
        var ct = _listeningCancellationTokenSource.Token;
        _listeningTask = Task.Run(() => ListenLoopAsync(ct));
        return Task.CompletedTask;
    }

    public void StopListening()
    {
        CancelListenLoop();
        if (_listeningTask != null)
        {
            try { _listeningTask.Wait(TimeSpan.FromSeconds(1)); } catch { /* ignore */ }
            _listeningTask = null;
        }
    }

    private void CancelListenLoop()
    {
        if (_listeningCancellationTokenSource != null)
        {
            // Cancel before Dispose: cancelling wakes the pending ReadAsync, and the loop holds a
            // copy of the token, not the source.
            _listeningCancellationTokenSource.Cancel();
            _listeningCancellationTokenSource.Dispose();
            _listeningCancellationTokenSource = null;
        }
    }

    private async Task ListenLoopAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[1024];
        var lostConnection = false;
        try
        {
            while (IsConnected && !cancellationToken.IsCancellationRequested)
            {
                NetworkStream? stream;
                lock (_socketLock) stream = _stream;
                if (stream == null) break;

                // The read itself is cancellable, so StopListening does not depend on the device
                // sending more data to unblock it.
                var bytesRead = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                if (bytesRead > 0)
                {
                    DispatchReceived(buffer, bytesRead);
                }
                else
                {
                    // 0 bytes on a stream socket is the peer's orderly close (FIN) — the device
                    // powered off or dropped off the network. Surface it as a disconnect instead
                    // of spinning forever against a dead socket.
                    throw new IOException("Network connection closed by the device.");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when listening is stopped deliberately.
        }
        catch (Exception)
        {
            lostConnection = true;
        }

        // IsConnected is false after a deliberate close, so only an unexpected failure leads to a
        // disconnect and an error report.
        if (lostConnection && IsConnected)
        {
            // The loop runs on a pool task with no caller holding _connectLock, so awaiting
            // DisconnectAsync here cannot deadlock on it.
            await DisconnectAsync();
            OnErrorOccurred("Network connection lost. The device has been disconnected.");
        }
    }

    /// <summary>
    /// Splits an inbound chunk at the 0x10-0x19 delimiter bytes so each inbound
    /// record is logged/parsed separately.
    /// </summary>
    private void DispatchReceived(byte[] buffer, int count)
    {
        var frames = new List<byte[]>();
        var current = new List<byte>();

        // Example: 41 42 12 43 11 gives frames "41 42" and "43"; delimiters in a row or at the
        // ends yield no empty frames.
        for (int i = 0; i < count; i++)
        {
            var value = buffer[i];
            if (value >= 16 && value <= 25)
            {
                if (current.Count > 0)
                {
                    frames.Add(current.ToArray());
                    current.Clear();
                }
            }
            else
            {
                current.Add(value);
            }
        }
        // Trailing bytes without a delimiter still form a frame, so a record split across two
        // reads comes out as two frames.
        if (current.Count > 0) frames.Add(current.ToArray());

        foreach (var frame in frames)
        {
            if (frame.Length == 0) continue;
            var hex = BitConverter.ToString(frame).Replace("-", " ");
            _logProvider.AddReceivedLog(hex, ConnectedDevice?.Name ?? "Unknown Device");
            OnDataReceived(hex);
        }
    }

    protected virtual void OnDataReceived(string data) => DataReceived?.Invoke(this, data);
    protected virtual void OnConnectionStatusChanged(string status) => ConnectionStatusChanged?.Invoke(this, status);
    protected virtual void OnErrorOccurred(string error) => ErrorOccurred?.Invoke(this, error);
}
