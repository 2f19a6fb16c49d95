using System.Net.Sockets;
using MineLia.Desktop.Transport.Linux.Models;
using MineLia.Models.Network;
using MineLia.Providers;
using MineLia.Providers.i18n;
using MineLia.Services.Network;

namespace MineLia.Desktop.Transport.Linux.Services;

/// <summary>
/// Linux implementation of network socket service using standard .NET Socket
/// </summary>
public class LinuxNetworkSocketService : INetworkSocketService
{
    private readonly DeviceCommunicationLogProvider _logProvider;
    private readonly object _socketLock = new object(); // Guards _client/_stream access + reads of IsConnected invariants
    private readonly SemaphoreSlim _connectLock = new SemaphoreSlim(1, 1); // Serialises connect/disconnect transitions
    private TcpClient? _client; // Guarded by _socketLock
    private NetworkStream? _stream; // Guarded by _socketLock
    private CancellationTokenSource? _listeningCancellationTokenSource;
    private Task? _listeningTask;
    // Short timeout for an intentional TCP connect, so an unreachable device is reported quickly
    // instead of leaving the user hanging in the UI.
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    // Events
    public event EventHandler<string>? DataReceived;
    public event EventHandler<string>? ConnectionStatusChanged;
    public event EventHandler<string>? ErrorOccurred;

    public bool IsConnected { get; private set; }
    public INetworkDevice? ConnectedDevice { get; private set; }

    public LinuxNetworkSocketService(DeviceCommunicationLogProvider logProvider)
    {
        _logProvider = logProvider;
    }

    /// <inheritdoc />
    public async Task<bool> ConnectAsync(INetworkDevice device)
    {
        // Only LinuxNetworkDevice carries the IpAddress, Port and SetIsConnected used below, so
        // any other type is rejected before the connect lock is taken.
        if (device is not LinuxNetworkDevice netDevice)
        {
            OnErrorOccurred("Invalid device type for Linux network transport");
            return false;
        }

        // Holding _connectLock across CloseCore, the connect and the state publish keeps a
        // concurrent DisconnectAsync or second ConnectAsync from interleaving with a half-built
        // session.
        await _connectLock.WaitAsync();
        try
        {
            // Replace any existing socket cleanly before opening a new one (e.g. on a reconnect),
            // and mark the stream closed before the blocking connect so nothing can reuse a dead stream.
            CloseCore();

            // NoDelay turns off Nagle batching, so each short hex command is sent at once instead
            // of waiting to be coalesced.
            TcpClient client = new TcpClient { NoDelay = true };
            try
            {
                // When ConnectTimeout expires, the token cancels the connect and it throws
                // OperationCanceledException, handled below.
                using (CancellationTokenSource cts = new CancellationTokenSource(ConnectTimeout))
                {
                    await client.ConnectAsync(netDevice.IpAddress, netDevice.Port, cts.Token);
                }
            }
            catch (OperationCanceledException)
            {
                // This client was never stored in _client, so CloseCore cannot reach it and it
                // must be disposed here.
                client.Dispose();
                OnErrorOccurred($"Timed out connecting to {netDevice.IpAddress}:{netDevice.Port}. " +
                                "Make sure the device is powered on and on the same network.");
                return false;
            }
            catch (SocketException ex)
            {
                client.Dispose();
                OnErrorOccurred($"Could not connect to {netDevice.IpAddress}:{netDevice.Port}: " +
                                $"{ex.Message}.");
                return false;
            }

            // Client, stream and IsConnected are set together under _socketLock, so code that
            // snapshots under the lock sees either all or none of them.
            lock (_socketLock)
            {
                _client = client;
                _stream = client.GetStream();
                IsConnected = true;
            }

            // ConnectedDevice is set only after the socket is live; a failed attempt leaves it
            // null, as CloseCore already cleared it.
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

    /// <inheritdoc />
    public async Task<bool> IsPortOpenAsync(string ipAddress, int port, int timeoutMs)
    {
        // Single-use probe socket: we only want to know whether it connects, so unlike the real
        // session (where _client stays open until DisconnectAsync) it is disposed immediately.
        try
        {
            using (TcpClient probe = new TcpClient())
            using (CancellationTokenSource cts = new CancellationTokenSource(timeoutMs))
            {
                await probe.ConnectAsync(ipAddress, port, cts.Token);
                // A timeout, refusal or bad address throws instead of returning, so every failure
                // ends in the catch below as false.
                return probe.Connected;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <inheritdoc />
    public async Task DisconnectAsync()
    {
        await _connectLock.WaitAsync();
        try
        {
            // The status event is raised even when nothing was connected.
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

    /// <summary>
    /// Tears down the socket and background listener. Caller must hold _connectLock.
    /// </summary>
    private void CloseCore()
    {
        // Marked closed first so a concurrent SendHexCommandAsync sees a disconnected state.
        IsConnected = false;

        // Stop listening first to avoid any race with dispose during reads
        StopListening();

        // References are swapped out under the lock and disposed outside it, so disposal never
        // runs while _socketLock is held.
        NetworkStream? oldStream;
        TcpClient? oldClient;
        lock (_socketLock)
        {
            oldStream = _stream;
            oldClient = _client;
            _stream = null;
            _client = null;
        }

        // Stream first, then the client (disposing the client would close the stream anyway).
        try { oldStream?.Dispose(); } catch { /* ignore */ }
        try
        {
            oldClient?.Close();
            oldClient?.Dispose();
        }
        catch { /* ignore */ }

        // Clear connection status from device
        if (ConnectedDevice is LinuxNetworkDevice connectedNetworkDevice)
        {
            connectedNetworkDevice.SetIsConnected(false);
        }

        ConnectedDevice = null;
    }

    /// <summary>
    /// True if the TCP connection still looks alive (used to self-heal a dead link before sending
    /// on a pooled connection). A peer FIN shows as "data available with zero bytes" via Poll.
    /// </summary>
    public bool IsConnectionHealthy()
    {
        TcpClient? client;
        lock (_socketLock)
        {
            client = _client;
        }

        if (!IsConnected || client is null)
        {
            return false;
        }

        try
        {
            Socket s = client.Client;
            if (!s.Connected)
            {
                return false;
            }

            // Poll(read) true + Available 0 => peer closed the connection.
            return !(s.Poll(0, SelectMode.SelectRead) && s.Available == 0);
        }
        catch
        {
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<bool> SendHexCommandAsync(string hexCommand)
    {
        // Allow whitespace in hex; remove spaces and dashes for easier input
        string sanitized = (hexCommand ?? string.Empty).Replace(" ", "").Replace("-", "");
        // An odd count after stripping cannot form whole bytes, e.g. "1B 4" becomes "1B4".
        if (sanitized.Length % 2 != 0)
        {
            OnErrorOccurred("Hex command must have even number of characters");
            return false;
        }

        byte[] data;
        try
        {
            // Two hex digits per byte, e.g. "1B-40" becomes "1B40" and then {0x1B, 0x40}; a
            // non-hex pair such as "ZZ" throws and is reported below.
            data = new byte[sanitized.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = Convert.ToByte(sanitized.Substring(i * 2, 2), 16);
            }
        }
        catch (Exception ex)
        {
            OnErrorOccurred($"Invalid hex command: {ex.Message}");
            return false;
        }

        // This is a snapshot: if CloseCore disposes the stream after this point, the write throws
        // and the catch below handles it.
        NetworkStream? stream;
        lock (_socketLock)
        {
            stream = _stream;
        }

        if (!IsConnected || stream is null)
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
            // Treat any write/flush failure as a dropped connection so the app disconnects cleanly
            if (IsConnected)
            {
                await DisconnectAsync();
                OnErrorOccurred("Network connection lost. The device has been disconnected.");
            }
            else
            {
                // IsConnected already false means a disconnect is under way, so only the raw write
                // error is reported.
                OnErrorOccurred($"Failed to send command: {ex.Message}");
            }
            return false;
        }

        // The original input is logged, not the sanitized form.
        _logProvider.AddSentLog(hexCommand ?? string.Empty, ConnectedDevice?.Name ?? "Unknown Device");
        return true;
    }

    /// <inheritdoc />
    public Task StartListeningAsync()
    {
        if (!IsConnected)
        {
            return Task.CompletedTask;
        }

        // Cancel first, so the old loop stops before a new one starts reading the same stream.
        CancelListenLoop();
        
        // Wait for old task to finish to avoid concurrent reads on the stream
        if (_listeningTask != null)
        {
            try
            {
                // The wait lasts at most one second; after that the old task is dropped even if it
                // is still running.
                _listeningTask.Wait(TimeSpan.FromSeconds(1));
            }
            catch
            {
                // Ignore any exception from cancelled task
            }
            _listeningTask = null;
        }
        
        _listeningCancellationTokenSource = new CancellationTokenSource();
        CancellationToken cancellationToken = _listeningCancellationTokenSource.Token;

        // Fire-and-forget listener loop
        _listeningTask = Task.Run(() => ListenLoopAsync(cancellationToken));
        
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void StopListening()
    {
        bool wasConnected = IsConnected;
        IsConnected = false; // Causes loop to exit at next iteration
        CancelListenLoop();

        // Wait for task to complete to avoid disposal race
        if (_listeningTask != null)
        {
            try
            {
                _listeningTask.Wait(TimeSpan.FromSeconds(1));
            }
            catch
            {
                // Ignore any exception from cancelled task
            }
            _listeningTask = null;
        }

        // Stopping the listener alone leaves the socket open, so the connection state is restored.
        IsConnected = wasConnected;
    }

    /// <summary>
    /// Cancels the current listen loop, if any, and releases its cancellation token source.
    /// </summary>
    private void CancelListenLoop()
    {
        if (_listeningCancellationTokenSource != null)
        {
            _listeningCancellationTokenSource.Cancel();
            _listeningCancellationTokenSource.Dispose();
            _listeningCancellationTokenSource = null;
        }
    }

    /// <summary>
    /// Background loop that reads from the NetworkStream and raises DataReceived events
    /// </summary>
    private async Task ListenLoopAsync(CancellationToken cancellationToken)
    {
        // Each read is split on its own, so a message longer than 1024 bytes, or one split across
        // reads, is dispatched in more than one piece.
        byte[] buffer = new byte[1024];
        bool unexpectedDisconnect = false;

        try
        {
            while (IsConnected && !cancellationToken.IsCancellationRequested)
            {
                NetworkStream? stream;
                lock (_socketLock)
                {
                    stream = _stream;
                }

                if (stream is null)
                {
                    break;
                }

                // Blocking read (async) until 0 bytes => connection closed
                int bytesRead = await stream.ReadAsync(buffer.AsMemory(), cancellationToken);
                if (bytesRead > 0)
                {
                    DispatchReceived(buffer, bytesRead);
                }
                else
                {
                    // Zero bytes means the peer closed the link; throwing sends it down the same
                    // unexpected-disconnect path as a read error.
                    throw new IOException("Network connection closed by the device.");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on shutdown; stop listening without raising errors
        }
        catch (Exception)
        {
            // Any read failure (e.g. reset, timeout, aborted) means the link is dead
            unexpectedDisconnect = true;
        }

        // If IsConnected is already false, the shutdown was intentional (StopListening or
        // CloseCore), so no second disconnect or error is raised.
        if (unexpectedDisconnect && IsConnected)
        {
            await DisconnectAsync();
            OnErrorOccurred("Network connection lost. The device has been disconnected.");
        }
    }

    /// <summary>
    /// Processes a received buffer, splitting multiple messages and filtering out control characters
    /// </summary>
    private void DispatchReceived(byte[] buffer, int count)
    {
        // Split messages on control characters (0x10-0x19)
        List<byte[]> messages = new List<byte[]>();
        List<byte> currentMessage = new List<byte>();

        for (int i = 0; i < count; i++)
        {
            byte b = buffer[i];

            // Control characters (0x10-0x19) end the current message and are dropped
            if (b >= 0x10 && b <= 0x19)
            {
                if (currentMessage.Count > 0)
                {
                    messages.Add(currentMessage.ToArray());
                    currentMessage.Clear();
                }
                continue;
            }

            currentMessage.Add(b);
        }

        // Add remaining data as a message
        if (currentMessage.Count > 0)
        {
            messages.Add(currentMessage.ToArray());
        }

        // Dispatch each message separately WITHOUT timestamps in the data
        foreach (byte[] msg in messages)
        {
            if (msg.Length == 0)
            {
                continue;
            }

            // BitConverter gives "41-42", which is emitted as "41 42".
            string hex = BitConverter.ToString(msg).Replace("-", " ");
            
            // Log without timestamp - logging system will add its own timestamp
            _logProvider.AddReceivedLog(hex, ConnectedDevice?.Name ?? "Unknown Device");

            // Dispatch clean hex data without timestamp
            OnDataReceived(hex);
        }
    }

    /// <summary>
    /// Raises the DataReceived event
    /// </summary>
    protected virtual void OnDataReceived(string data)
    {
        DataReceived?.Invoke(this, data);
    }

    /// <summary>
    /// Raises the ConnectionStatusChanged event
    /// </summary>
    protected virtual void OnConnectionStatusChanged(string status)
    {
        ConnectionStatusChanged?.Invoke(this, status);
    }

    /// <summary>
    /// Raises the ErrorOccurred event
    /// </summary>
    protected virtual void OnErrorOccurred(string error)
    {
        ErrorOccurred?.Invoke(this, error);
    }
}
