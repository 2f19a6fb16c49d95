using System.Diagnostics;
using System.Runtime.InteropServices;
using MineLia.Desktop.Transport.Mac.Models;
using MineLia.Models.Serial;
using MineLia.Providers;
using MineLia.Providers.i18n;
using MineLia.Services.Serial;

namespace MineLia.Desktop.Transport.Mac.Services;

/// <summary>
/// Serial fiscal device transport for macOS (USB / Bluetooth serial ports).
///
/// macOS exposes these devices as ordinary /dev/cu.* character devices, so the
/// port is a plain POSIX termios serial port opened directly from managed code
/// via P/Invoke.
///
/// The port is always opened non-blocking (O_NONBLOCK) with explicit poll-style
/// reads/writes, so every operation stays interruptible.
///
/// Inbound bytes 0x10 (16) to 0x19 (25) delimit response chunks and are dropped;
/// everything else is collected into an unframed response chunk.
/// </summary>
public class MacSerialService : ISerialService
{
    private readonly DeviceCommunicationLogProvider _logProvider;
    private readonly object _portLock = new();
    /// <summary>
    /// Serializes Connect/Disconnect. macOS only allows ONE exclusive handle per
    /// serial device (TIOCEXCL), so two overlapping ConnectAsync calls would have
    /// the second open() collide with the first's still-held handle and fail with
    /// EBUSY. Serializing here means a second Connect waits for the first to
    /// release the port instead of racing it.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new(initialCount: 1, maxCount: 1);
    private int _fd = -1;
    private CancellationTokenSource? _listeningCancellationTokenSource;
    private Task? _listeningTask;

    public event EventHandler<string>? DataReceived;
    public event EventHandler<string>? ConnectionStatusChanged;
    public event EventHandler<string>? ErrorOccurred;
    public bool IsConnected { get; private set; }
    public ISerialDevice? ConnectedDevice { get; private set; }
    public int? CurrentBaudRate { get; private set; }

    public MacSerialService(DeviceCommunicationLogProvider logProvider)
    {
        _logProvider = logProvider;
    }

    /// <summary>
    /// A connect without a rate uses 9600 baud.
    /// </summary>
    public Task<bool> ConnectAsync(ISerialDevice device) => ConnectAsync(device, 9600);

    public async Task<bool> ConnectAsync(ISerialDevice device, int baudRate)
    {
        if (device is not MacSerialDevice macDevice)
        {
            OnErrorOccurred("Invalid device type for macOS platform");
            return false;
        }

        await _connectLock.WaitAsync();
        try
        {
            // Closing and opening run on a pool thread because open, ioctl and tcsetattr are
            // blocking native calls.
            var (fd, error) = await Task.Run(() =>
            {
                // The old descriptor must be closed before open, since the exclusive lock it holds
                // would make this process's own reopen fail as busy.
                CloseCore();
                return OpenAndConfigure(macDevice.PortName, baudRate);
            });

            if (fd < 0)
            {
                OnErrorOccurred(error ?? $"Failed to open {macDevice.PortName}.");
                return false;
            }

            // The fd is published under the lock together with IsConnected; other paths read it
            // through Volatile.Read.
            lock (_portLock)
            {
                _fd = fd;
                IsConnected = true;
            }
            CurrentBaudRate = baudRate;
            ConnectedDevice = device;
            macDevice.SetIsConnected(true);
            OnConnectionStatusChanged("Connected");
            return true;
        }
        finally
        {
            _connectLock.Release();
        }
    }

    /// <summary>
    /// Opens the device non-blocking, takes the exclusive lock, and programs a raw
    /// 8-N-1 line at the requested speed. Returns a negative fd plus a user-facing
    /// message on failure; the caller owns publishing the result.
    /// </summary>
    private (int Fd, string? Error) OpenAndConfigure(string portName, int baudRate)
    {
        // O_NOCTTY keeps the port from becoming this process's controlling terminal; O_NONBLOCK
        // stops open from waiting on carrier detect.
        var fd = open(portName, O_RDWR | O_NOCTTY | O_NONBLOCK);
        if (fd < 0)
        {
            var err = Marshal.GetLastPInvokeError();
            // EACCES is treated like EBUSY because an exclusively held port can fail with either
            // code.
            var isBusy = err is EACCES or EBUSY;
            var message = isBusy
                ? $"{portName} is busy — {DescribePortHolder(portName)}. macOS serial ports are exclusive; quit the holding process (fully restart MineLia if it is the holder) and try again."
                : $"Could not open {portName}: {Strerror(err)}. Make sure the device " +
                  "is plugged in and its driver is installed.";
            return (-1, message);
        }

        // Take exclusive access so no other process can open the port while this
        // session holds it.
        ioctl(fd, TIOCEXCL);

        if (tcgetattr(fd, out var t) != 0)
        {
            var err = Marshal.GetLastPInvokeError();
            // Each failure after a successful open closes the fd itself, since the caller only
            // gets -1 back and cannot release it.
            close(fd);
            return (-1, $"Could not read terminal attributes for {portName}: {Strerror(err)}.");
        }

        // Raw 8-N-1: no line translation, echo, or signal chars.
        t.c_iflag &= ~(IGNBRK | BRKINT | PARMRK | ISTRIP | INLCR | IGNCR | ICRNL | IXON | IXOFF);
        // Turning off OPOST sends bytes unchanged, so no newline becomes CR LF inside a binary
        // command.
        t.c_oflag &= ~OPOST;
        t.c_lflag &= ~(ECHO | ECHONL | ICANON | ISIG | IEXTEN);
        // CSIZE is cleared before CS8 is set because the character-size bits are a field, not
        // independent flags.
        t.c_cflag &= ~(CSIZE | PARENB | CSTOPB);
        // CLOCAL ignores modem control lines so reads and writes do not depend on carrier detect;
        // CREAD enables the receiver.
        t.c_cflag |= CS8 | CREAD | CLOCAL;
        // Darwin keeps the speed as a plain number, so the requested rate is stored directly, e.g.
        // 9600 as 9600.
        t.c_ispeed = (ulong)baudRate;
        t.c_ospeed = (ulong)baudRate;

        if (tcsetattr(fd, TCSANOW, ref t) != 0)
        {
            var err = Marshal.GetLastPInvokeError();
            close(fd);
            return (-1, $"Could not configure {portName}: {Strerror(err)}.");
        }
        // Drops bytes queued before configuration so the first read holds only replies to this
        // session.
        tcflush(fd, TCIOFLUSH);

        return (fd, null);
    }

    public async Task DisconnectAsync()
    {
        await _connectLock.WaitAsync();
        try
        {
            // CloseCore runs off the caller's thread because StopListening can block for up to one
            // second.
            await Task.Run(CloseCore);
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

    /// <summary>Tears the port down without raising connection events (the lock is held by the caller).</summary>
    private void CloseCore()
    {
        IsConnected = false;
        StopListening();

        int fd;
        lock (_portLock)
        {
            fd = _fd;
            _fd = -1;
        }
        // -1 marks "no port"; the check keeps a second close from running on an fd number that may
        // have been reused.
        if (fd >= 0)
        {
            // Closing the fd releases the TIOCEXCL lock taken at open.
            close(fd);
        }

        // Both the device flag and the baud rate are cleared so a later session cannot report
        // stale values.
        if (ConnectedDevice is MacSerialDevice macDevice)
        {
            macDevice.SetIsConnected(false);
        }
        ConnectedDevice = null;
        CurrentBaudRate = null;
    }

    public bool IsConnectionHealthy()
    {
        // The lock is not taken here; Volatile.Read gives the most recently published fd without
        // blocking a teardown.
        var fd = Volatile.Read(ref _fd);
        if (!IsConnected || fd < 0) return false;
        // F_GETFL fails once the descriptor is invalid — i.e. the device was unplugged.
        return fcntl(fd, F_GETFL, 0) != -1;
    }

    public async Task<bool> SendHexCommandAsync(string hexCommand)
    {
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

        var fd = Volatile.Read(ref _fd);
        if (!IsConnected || fd < 0)
        {
            OnErrorOccurred(i18nProvider.GetMessage("DEVICE_NOT_CONNECTED"));
            return false;
        }

        // The descriptor is non-blocking, so a write can come up short (send buffer
        // full) or fail with EAGAIN — loop until every byte is handed to the kernel.
        var written = 0;
        while (written < data.Length)
        {
            // After a short write only the unsent tail is copied and retried; e.g. 10 bytes with 6
            // written resends bytes 6 to 9.
            var remaining = written == 0 ? data : data.AsSpan(written).ToArray();
            var result = write(fd, remaining, (nuint)remaining.Length);
            if (result < 0)
            {
                var err = Marshal.GetLastPInvokeError();
                // On Darwin EAGAIN and EWOULDBLOCK share the value 35, so this covers a full
                // output buffer.
                if (err == EINTR || err == EAGAIN)
                {
                    // Transient (signal / send buffer full) — yield briefly and retry.
                    await Task.Delay(1);
                    continue;
                }

                // A hard write error means the device unplugged or moved — reflect that
                // so the UI isn't stuck believing a phantom printer is connected.
                if (IsConnected)
                {
                    await DisconnectAsync();
                    OnErrorOccurred("Serial connection lost. The device has been disconnected.");
                }
                else
                {
                    OnErrorOccurred($"Failed to send command: {Strerror(err)}");
                }
                return false;
            }
            // result is at most the requested length, so written never goes past data.Length and
            // the loop ends.
            written += (int)result;
        }

        _logProvider.AddSentLog(hexCommand ?? string.Empty, ConnectedDevice?.PortName ?? "Unknown Device");
        return true;
    }

    public Task StartListeningAsync()
    {
        // This also requires a valid fd, since the serial loop reads the raw descriptor and would
        // otherwise stop at once.
        if (!IsConnected || Volatile.Read(ref _fd) < 0) return Task.CompletedTask;

        CancelListenLoop();
        if (_listeningTask != null)
        {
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
            _listeningCancellationTokenSource.Cancel();
            _listeningCancellationTokenSource.Dispose();
            _listeningCancellationTokenSource = null;
        }
    }

    private async Task ListenLoopAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[1024];
        // Frame state outlives one read, so a record that arrives over two reads stays one frame.
        var currentFrame = new List<byte>();
        var lostConnection = false;
        try
        {
            while (IsConnected && !cancellationToken.IsCancellationRequested)
            {
                var fd = Volatile.Read(ref _fd);
                if (fd < 0) break;

                // This read never blocks on a non-blocking fd, so the loop polls every 20 ms and
                // cancellation goes through Task.Delay.
                var bytesRead = read(fd, buffer, (nuint)buffer.Length);
                if (bytesRead > 0)
                {
                    DispatchReceived(buffer, (int)bytesRead, currentFrame);
                    await Task.Delay(20, cancellationToken);
                }
                else if (bytesRead == 0)
                {
                    // Non-blocking port with nothing to read yet — yield and poll again.
                    DispatchReceived(buffer, 0, currentFrame);
                    await Task.Delay(20, cancellationToken);
                }
                else
                {
                    var err = Marshal.GetLastPInvokeError();
                    if (err == EINTR || err == EAGAIN)
                    {
                        DispatchReceived(buffer, 0, currentFrame);
                        await Task.Delay(20, cancellationToken);
                    }
                    else
                    {
                        // A hard read failure means the fd is permanently dead. Treat it as a
                        // lost connection: continuing to call read() on a dead fd returns
                        // instantly and would spin this loop forever.
                        throw new IOException($"Serial read failed: {Strerror(err)}");
                    }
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

        // The listen loop dying while the session is still supposedly open means the
        // device went away. Tear the session down and tell the UI, otherwise the app
        // keeps showing a phantom connected printer.
        if (lostConnection && IsConnected)
        {
            await DisconnectAsync();
            OnErrorOccurred("Serial connection lost. The device has been disconnected.");
        }
    }

    /// <summary>
    /// Splits an inbound chunk at the 0x10-0x19 delimiter bytes so each inbound
    /// record is logged/parsed separately. Reads come 20 ms apart, so an empty read
    /// (count 0) means the line went quiet and ends the pending frame.
    /// </summary>
    private void DispatchReceived(byte[] buffer, int count, List<byte> current)
    {
        var frames = new List<byte[]>();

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
        if (count == 0 && current.Count > 0)
        {
            frames.Add(current.ToArray());
            current.Clear();
        }

        foreach (var frame in frames)
        {
            if (frame.Length == 0) continue;
            var hex = BitConverter.ToString(frame).Replace("-", " ");
            _logProvider.AddReceivedLog(hex, ConnectedDevice?.PortName ?? "Unknown Device");
            OnDataReceived(hex);
        }
    }

    /// <summary>
    /// Names the process(es) currently holding a serial port open, via
    /// <c>lsof</c>. This turns the vague "busy" failure into an actionable one
    /// (held by another app, or by this app itself after an unreleased earlier
    /// connect). Best-effort: returns a generic hint if lsof can't be run.
    /// </summary>
    private static string DescribePortHolder(string portName)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "lsof",
                ArgumentList = { "-Fpc", portName },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (process == null) return "could not determine the holding process";

            var output = process.StandardOutput.ReadToEnd();
            // ReadToEnd runs before WaitForExit so lsof cannot stall on a full output pipe while
            // this side waits for it to exit.
            if (!process.WaitForExit(3000))
            {
                try { process.Kill(entireProcessTree: true); } catch { /* ignore */ }
                return "could not determine the holding process (lsof timed out)";
            }

            var selfPid = Environment.ProcessId;
            var holders = new List<string>();
            int currentPid = -1;
            // lsof -F output gives one field per line: 'p' lines carry the pid and the 'c' lines
            // after them carry that process's command name.
            foreach (var line in output.Split('\n'))
            {
                if (line.StartsWith('p'))
                    int.TryParse(line.AsSpan(1), out currentPid);
                else if (line.StartsWith('c'))
                {
                    var name = line[1..];
                    // A holder whose pid is this process means an earlier descriptor was never
                    // closed, so the message says so instead of naming another app.
                    holders.Add(currentPid == selfPid
                        ? $"held by MineLia itself (pid {currentPid}) — a previous failed " +
                          "connect did not release the port"
                        : $"held by {name} (pid {currentPid})");
                }
            }

            return holders.Count == 0
                ? "no process currently holds it (give it a moment after the " +
                  "previous attempt, or unplug/replug the device)"
                : string.Join("; ", holders.Distinct());
        }
        catch
        {
            return "could not determine the holding process";
        }
    }

    private static string Strerror(int errnum)
    {
        try
        {
            // strerror returns a pointer to a libc-owned string, so it is read and never freed.
            var ptr = strerror(errnum);
            return Marshal.PtrToStringAnsi(ptr) ?? $"errno {errnum}";
        }
        catch
        {
            return $"errno {errnum}";
        }
    }

    protected virtual void OnDataReceived(string data) => DataReceived?.Invoke(this, data);
    protected virtual void OnConnectionStatusChanged(string status) => ConnectionStatusChanged?.Invoke(this, status);
    protected virtual void OnErrorOccurred(string error) => ErrorOccurred?.Invoke(this, error);

    #region native termios plumbing

    /// <summary>
    /// Darwin 64-bit termios layout: four 8-byte flag words, 20 bytes of c_cc plus padding, then
    /// the two speeds, 72 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 72)]
    private struct Termios
    {
        [FieldOffset(0)]  public ulong c_iflag;
        [FieldOffset(8)]  public ulong c_oflag;
        [FieldOffset(16)] public ulong c_cflag;
        [FieldOffset(24)] public ulong c_lflag;
        [FieldOffset(56)] public ulong c_ispeed;
        [FieldOffset(64)] public ulong c_ospeed;
    }

    /// <summary>
    /// Values are the macOS BSD (Darwin) constants, not the Linux ones.
    /// </summary>
    private const int O_RDWR = 0x0002, O_NONBLOCK = 0x0004, O_NOCTTY = 0x0020000;
    private const int F_GETFL = 3;
    private const int TCSANOW = 0, TCIOFLUSH = 3;
    /// <summary>
    /// TIOCEXCL is an ioctl request code encoding direction, size and number, so its value comes
    /// from the Darwin headers.
    /// </summary>
    private const ulong TIOCEXCL = 0x2000740DUL;
    private const int EINTR = 4, EACCES = 13, EBUSY = 16, EAGAIN = 35;

    private const ulong IGNBRK = 0x001, BRKINT = 0x002, PARMRK = 0x008, ISTRIP = 0x020;
    private const ulong INLCR = 0x040, IGNCR = 0x080, ICRNL = 0x100, IXON = 0x200, IXOFF = 0x400;
    private const ulong OPOST = 0x01;
    private const ulong ECHO = 0x08, ECHONL = 0x10, ISIG = 0x80, ICANON = 0x100, IEXTEN = 0x400;
    /// <summary>
    /// CS8 equals CSIZE because 8-bit characters set both size bits.
    /// </summary>
    private const ulong CSIZE = 0x300, CS8 = 0x300, CSTOPB = 0x400, CREAD = 0x800, PARENB = 0x1000, CLOCAL = 0x8000;

    [DllImport("libc", SetLastError = true)]
    private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int close(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern nint read(int fd, byte[] buffer, nuint count);

    [DllImport("libc", SetLastError = true)]
    private static extern nint write(int fd, byte[] buffer, nuint count);

    [DllImport("libc", SetLastError = true)]
    private static extern int tcgetattr(int fd, out Termios termios);

    [DllImport("libc", SetLastError = true)]
    private static extern int tcsetattr(int fd, int optionalActions, ref Termios termios);

    [DllImport("libc", SetLastError = true)]
    private static extern int tcflush(int fd, int queueSelector);

    [DllImport("libc", SetLastError = true)]
    private static extern int ioctl(int fd, ulong request);

    [DllImport("libc", SetLastError = true)]
    private static extern int fcntl(int fd, int command, int arg);

    [DllImport("libc")]
    private static extern nint strerror(int errnum);

    #endregion
}
