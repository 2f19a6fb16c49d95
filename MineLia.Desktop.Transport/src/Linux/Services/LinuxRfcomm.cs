using System;
using System.Globalization;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Runtime.InteropServices;

namespace MineLia.Desktop.Transport.Linux.Services;

/// <summary>
/// Minimal, dependency-free Bluetooth Classic (RFCOMM) transport over the raw AF_BLUETOOTH
/// socket API, P/Invoked to libc (see "man 7 rfcomm"). connect() failures surface with a
/// precise errno, so each failure can be reported with a targeted cause.
/// </summary>
internal static class LinuxRfcomm
{
    // <sys/socket.h>, <bits/socket.h>, <bits/socket_type.h>
    private const int AF_BLUETOOTH = 31;      // PF_BLUETOOTH == AF_BLUETOOTH
    private const int SOCK_STREAM = 1;
    private const int BTPROTO_RFCOMM = 3;
    private const int SOL_SOCKET = 1;
    /// <summary>
    /// Each setsockopt for these options below passes a 16-byte struct timeval built by Timeval.
    /// </summary>
    private const int SO_RCVTIMEO = 20;
    private const int SO_SNDTIMEO = 21;
    private const int SO_ERROR = 4;

    // <fcntl.h>, <bits/fcntl-linux.h>  (needed for the non-blocking connect below)
    private const int F_GETFL = 3;
    private const int F_SETFL = 4;
    private const int O_NONBLOCK = 2048;

    private const int SHUT_RDWR = 2;

    // <errno.h>, <asm-generic/errno.h> / <asm-generic/errno-base.h>
    // Local name for 11 (= EAGAIN = EWOULDBLOCK on Linux); on a read this means the receive
    // timeout fired with no data yet, not a dead link.
    private const int EAGAIN = 11;
    private const int EWOULDBLOCK = EAGAIN;
    private const int EINTR = 4;
    private const int EINPROGRESS = 115;
    private const int ECONNRESET = 104;  // peer aborted / link reset mid-session
    private const int ETIMEDOUT = 110;   // connect timed out
    private const int ECONNREFUSED = 111; // RFCOMM-level refusal, e.g. wrong/unregistered channel

    // <poll.h> / asm-generic/poll.h -- readiness event flags, shared by poll(2)'s events/revents.
    private const short POLLOUT = 0x0004; // writable
    private const short POLLERR = 0x0008; // error (level-triggered, reported in revents)
    private const short POLLHUP = 0x0010; // hang-up (level-triggered, reported in revents)
    private const short POLLNVAL = 0x0020; // invalid fd, e.g. the socket was closed by another thread

    // Error/dead-link bits that poll(2) can report in revents: any of these set means I/O on
    // this fd won't make progress (see IsHealthy).
    private const short POLLERROR_MASK = POLLERR | POLLHUP | POLLNVAL;

    /// <summary>
    /// SetLastError lets Marshal.GetLastPInvokeError read errno immediately after each call.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int socket(int domain, int type, int protocol);

    // Passed raw (byte[]) on purpose: .NET marshals a byte[] arg as a pinned pointer to the
    // array's own buffer — the kernel only reads it, so no struct layout/offset can drift.
    [DllImport("libc", SetLastError = true)]
    private static extern int connect(int fd, byte[] addr, int addrlen);

    // read(2)/write(2) return ssize_t, mapped to nint; only failures (return < 0) are
    // inspected further.
    [DllImport("libc", SetLastError = true)]
    private static extern nint read(int fd, byte[] buf, nint count);

    [DllImport("libc", SetLastError = true)]
    private static extern nint write(int fd, byte[] buf, nint count);

    [DllImport("libc", SetLastError = true)]
    private static extern int setsockopt(int fd, int level, int optname, byte[] optval, int optlen);

    [DllImport("libc", SetLastError = true)]
    private static extern int getsockopt(int fd, int level, int optname, byte[] optval, ref int optlen);

    // File-descriptor status flags via variadic fcntl() — passed as a plain int32 third argument.
    [DllImport("libc", SetLastError = true)]
    private static extern int fcntl(int fd, int cmd, int arg);

    // Kernel readiness check, used for the connect timeout and for IsHealthy().
    [DllImport("libc", SetLastError = true)]
    private static extern int poll(byte[] fds, uint nfds, int timeout);

    [DllImport("libc", SetLastError = true)]
    private static extern int close(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int shutdown(int fd, int how);

    /// <summary>
    /// struct sockaddr_rc (10 bytes, BlueZ — see "man 7 rfcomm"):
    /// sa_family_t rc_family (u16, AF_BLUETOOTH=31), bdaddr_t rc_bdaddr (6 raw octets, READ
    /// BACKWARD: the canonical "AA:BB:CC:DD:EE:FF" string's last octet FF is bdaddr_t.b[0]),
    /// uint8_t rc_channel. bdaddr_t.b[] is explicitly commented as no-endian-conversion, so the
    /// bytes go on the wire exactly as laid out here.
    /// </summary>
    private static byte[] BuildSockAddr(string bdAddr, int channel)
    {
        byte[] baddr = ParseBdAddr(bdAddr);
        // Example: "AA:BB:CC:DD:EE:FF" on channel 3 gives the bytes 1F 00 FF EE DD CC BB AA 03 00.
        byte[] sa = new byte[10];
        sa[0] = (byte)AF_BLUETOOTH;  // rc_family (little-endian u16: [0]=low byte)
        sa[1] = 0;                    // rc_family high byte
        for (int i = 0; i < 6; i++)
        {
            sa[2 + i] = baddr[5 - i];  // bytes 2..7: b[5]..b[0] (reversed)
        }
        // Only the low 8 bits of channel are kept; Connect's sweep passes 1..30, but an explicit
        // channel is not range-checked.
        sa[8] = (byte)channel;        // rc_channel
        // byte 9: implicit zero padding.
        return sa;
    }

    private static byte[] ParseBdAddr(string bdAddr)
    {
        // null becomes one empty part and fails the count check; a part with non-hex text throws
        // FormatException, and one over FF throws OverflowException.
        string[] parts = (bdAddr ?? string.Empty).Split(':');
        if (parts.Length != 6)
        {
            throw new FormatException("Invalid Bluetooth address: '" + bdAddr + "'.");
        }

        byte[] b = new byte[6];
        for (int i = 0; i < 6; i++)
        {
            b[i] = byte.Parse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
        return b;
    }

    private static byte[] Timeval(int milliseconds)
    {
        // struct timeval {time_t tv_sec; suseconds_t tv_usec;} — 16 bytes on both glibc x86-64/ARM64.
        long sec = milliseconds / 1000;
        long usec = (milliseconds % 1000) * 1000L;
        byte[] tv = new byte[16];
        BitConverter.GetBytes(sec).CopyTo(tv, 0);
        BitConverter.GetBytes(usec).CopyTo(tv, 8);
        return tv;
    }

    /// <summary>
    /// Connects an RFCOMM socket to <paramref name="bdAddr"/>. With a non-null
    /// <paramref name="channel"/> tries only that channel; otherwise probes channels 1..10 in
    /// turn (the printer's SDP-preferred channel first when a valid one is known),
    /// returning the first connection that succeeds.
    /// </summary>
    /// <returns>A connected, ready-to-use <see cref="RfcommStream"/> for the given channel's RFCOMM link.</returns>
    public static RfcommStream Connect(string bdAddr, int? channel, int connectTimeoutMs = 2000, int readTimeoutMs = 1000, ILogger? logger = null, int? preferredChannel = null)
    {
        IEnumerable<int> channels;
        if (channel.HasValue)
        {
            // With an explicit channel there is no sweep, but a reset or refusal on it is still
            // retried below.
            channels = new[] { channel.Value };
        }
        else if (preferredChannel is > 0 and <= 30)
        {
            int p = preferredChannel.Value;
            // Example: preferred 3 gives 3,1,2,4..10; preferred 15 gives 15,1..10, which is 11
            // attempts.
            channels = new[] { p }.Concat(Enumerable.Range(1, 10).Where(c => c != p));
        }
        else
        {
            channels = Enumerable.Range(1, 10);
        }

        logger?.LogInformation("RFCOMM connecting to {Addr} (channels {Channels}, connectTimeout {Timeout}ms)",
            bdAddr,
            channel.HasValue ? channel.Value.ToString() : (preferredChannel is int preferred ? $"{preferred} (SDP),1..10" : "1..10"),
            connectTimeoutMs);

        // Channels whose failure was a transient RFCOMM state (ECONNRESET, ECONNREFUSED) rather
        // than a timeout — re-swept after the main loop below. Timeouts are not retried.
        var retryable = new List<int>();
        Exception? lastError = null;
        foreach (int candidateChannel in channels)
        {
            (RfcommStream? stream, int errno) = TryOpenChannel(bdAddr, candidateChannel, connectTimeoutMs, readTimeoutMs, logger);
            if (stream is not null)
            {
                logger?.LogInformation("RFCOMM connected to {Addr} on channel {Channel}", bdAddr, candidateChannel);
                return stream;
            }

            // Timeouts (ETIMEDOUT) and local failures (-1) are never retried.
            if (errno is ECONNRESET or ECONNREFUSED)
            {
                retryable.Add(candidateChannel);
            }
            // Each failure overwrites lastError, so the thrown exception names the last channel
            // tried.
            lastError = new IOException($"RFCOMM connect to {bdAddr} channel {candidateChannel} failed (errno {errno}).");
        }

        // Re-sweep only the transient-failure channels after a short settle, up to
        // retryAttempts times; these failures often clear within a moment of the failed attempt.
        const int retryAttempts = 2;
        // Connect is synchronous: each retry round blocks the calling thread for 700 ms before
        // sweeping again.
        for (int attempt = 1; attempt <= retryAttempts && retryable.Count > 0; attempt++)
        {
            Thread.Sleep(700);
            // The "/2" in the message matches retryAttempts and must change with it.
            logger?.LogInformation("RFCOMM retrying reset/refused channel(s) {Channels} for {Addr} (attempt {Attempt}/2)",
                string.Join(",", retryable), bdAddr, attempt);
            foreach (int candidateChannel in retryable)
            {
                (RfcommStream? stream, int errno) = TryOpenChannel(bdAddr, candidateChannel, connectTimeoutMs, readTimeoutMs, logger);
                if (stream is not null)
                {
                    logger?.LogInformation("RFCOMM connected to {Addr} on channel {Channel} (retry {Attempt})", bdAddr, candidateChannel, attempt);
                    return stream;
                }
                lastError = new IOException($"RFCOMM connect to {bdAddr} channel {candidateChannel} failed (errno {errno}).");
            }
        }

        logger?.LogError("RFCOMM connect to {Addr} exhausted all channels without success", bdAddr);
        throw lastError ?? new IOException("RFCOMM connect to " + bdAddr + " failed: no channel available.");
    }

    /// <summary>
    /// One channel: open, configure (read/write timeouts), connect. Returns the stream on success,
    /// or null with the connect()'s own errno on failure (so the caller can decide which failures
    /// are worth a retry — see <see cref="Connect"/>).
    /// </summary>
    private static (RfcommStream? Stream, int Errno) TryOpenChannel(string bdAddr, int channel, int connectTimeoutMs, int readTimeoutMs, ILogger? logger)
    {
        int fd = socket(AF_BLUETOOTH, SOCK_STREAM, BTPROTO_RFCOMM);
        if (fd < 0)
        {
            int err = Marshal.GetLastPInvokeError();
            // Socket creation failure is not tied to a channel, so it throws and ends the whole
            // sweep instead of trying the next channel.
            logger?.LogError("RFCOMM socket() failed (errno {Errno}) — is bluez installed and the adapter powered on?", err);
            throw new InvalidOperationException(
                $"Unable to create RFCOMM socket (errno {err}). " +
                "Is the bluez stack installed and the adapter powered on?");
        }

        // Return values are ignored. SO_SNDTIMEO takes connectTimeoutMs and bounds blocking writes
        // once the socket is back in blocking mode.
        setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, Timeval(readTimeoutMs), 16);
        setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, Timeval(connectTimeoutMs), 16);

        byte[] sa = BuildSockAddr(bdAddr, channel);
        (bool connected, int errno, string reason) = TryConnect(fd, sa, connectTimeoutMs);
        if (connected)
        {
            return (new RfcommStream(fd), 0);
        }

        // The fd is closed on every failure path, including a timeout while the connect is still
        // pending.
        close(fd);
        logger?.LogWarning("RFCOMM connect to {Addr} channel {Channel} failed: {Reason}", bdAddr, channel, reason);
        return (null, errno);
    }

    /// <summary>
    /// Connects with an enforceable timeout: O_NONBLOCK + poll(POLLOUT, timeout) + SO_ERROR,
    /// rather than relying on SO_SNDTIMEO to bound an in-flight connect(2).
    /// </summary>
    private static (bool Connected, int Errno, string Reason) TryConnect(int fd, byte[] addr, int connectTimeoutMs)
    {
        int flags = fcntl(fd, F_GETFL, 0);
        if (flags < 0)
        {
            return (false, -1, $"fcntl(F_GETFL) failed (errno {Marshal.GetLastPInvokeError()})");
        }
        // O_NONBLOCK is ORed in so the other status flags survive; the saved flags restore
        // blocking mode afterwards.
        fcntl(fd, F_SETFL, flags | O_NONBLOCK);

        int rc = connect(fd, addr, addr.Length);
        if (rc == 0)
        {
            // Got connected on the first attempt (cheap for an already-paired printer).
            fcntl(fd, F_SETFL, flags);
            return (true, 0, null!);
        }

        int err = Marshal.GetLastPInvokeError();
        if (err != EINPROGRESS)
        {
            // Immediate failure (ECONNREFUSED, ENETUNREACH, etc.) — no point waiting; the caller
            // falls through to the next channel.
            return (false, err, $"connect() rejected (errno {err})");
        }

        // EINPROGRESS: connection is happening but not finished — wait up to connectTimeoutMs for
        // writability (POLLOUT) to report it done, then check SO_ERROR for the real outcome.
        var pfd = new byte[8];
        // struct pollfd is 8 bytes: int fd at offset 0, short events at 4, short revents at 6.
        BitConverter.GetBytes(fd).CopyTo(pfd, 0);
        BitConverter.GetBytes(POLLOUT).CopyTo(pfd, 4);
        // poll returns 0 when connectTimeoutMs passes before the socket becomes writable.
        int ret = poll(pfd, 1, connectTimeoutMs);
        if (ret == 0)
        {
            return (false, ETIMEDOUT, $"timed out after {connectTimeoutMs}ms (device off or out of range?)");
        }
        if (ret < 0)
        {
            return (false, -1, $"poll() failed (errno {Marshal.GetLastPInvokeError()})");
        }

        var soError = new byte[4];
        int soLen = 4;
        // Once POLLOUT fires, SO_ERROR holds the real connect result, 0 meaning success.
        if (getsockopt(fd, SOL_SOCKET, SO_ERROR, soError, ref soLen) != 0)
        {
            return (false, -1, $"getsockopt(SO_ERROR) failed (errno {Marshal.GetLastPInvokeError()})");
        }
        int so = BitConverter.ToInt32(soError, 0);
        if (so != 0)
        {
            // This errno reaches Connect, where ECONNRESET or ECONNREFUSED puts the channel on the
            // retry list.
            return (false, so, $"connect completed with errno {so}");
        }

        // Back to blocking for byte-oriented Read()/Write().
        fcntl(fd, F_SETFL, flags);
        return (true, 0, null!);
    }

    /// <summary>
    /// A connected RFCOMM socket wrapped as a <see cref="Stream"/> so it plugs into the same
    /// read-until-length loop as TCP. Blocking reads are bounded by the socket's SO_RCVTIMEO
    /// (surfaces as 0 bytes when the timeout fires).
    /// </summary>
    internal sealed class RfcommStream : Stream
    {
        private int _fd;
        private bool _disposed;

        public RfcommStream(int fd)
        {
            _fd = fd;
        }

        /// <summary>
        /// Non-blocking readiness check via poll(fd, 0) — purely a kernel fd-status query that
        /// reports hang-up, error or invalid-fd conditions.
        /// </summary>
        public bool IsHealthy()
        {
            if (_disposed || _fd < 0)
            {
                return false;
            }

            var pfd = new byte[8];
            BitConverter.GetBytes(_fd).CopyTo(pfd, 0);
            // With events 0 and timeout 0 this never blocks; POLLERR, POLLHUP and POLLNVAL are
            // still reported in revents.
            int rc = poll(pfd, 1, 0);
            if (rc < 0)
            {
                return false;
            }

            // revents is read back out of the struct poll() wrote into.
            short revents = BitConverter.ToInt16(pfd, 6);
            return (revents & POLLERROR_MASK) == 0; // hangup / error / invalid-fd = unhealthy
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_disposed || _fd < 0)
            {
                throw new IOException("RFCOMM socket is closed.");
            }

            // The native read always fills from index 0, so a non-zero offset reads into a
            // temporary buffer and copies it into place.
            var buf = offset == 0 ? buffer : new byte[count];
            nint n = read(_fd, buf, count);
            switch (n)
            {
                case > 0:
                    if (offset != 0)
                    {
                        Array.Copy(buf, 0, buffer, offset, (int)n);
                    }
                    return (int)n;
                case 0:
                    // EOF: peer closed the connection.
                    throw new IOException("RFCOMM peer closed the connection.");
                default:
                {
                    int err = Marshal.GetLastPInvokeError();
                    // Returning 0 here means no data within SO_RCVTIMEO, not end of stream; a real
                    // EOF throws above instead.
                    if (err is EINTR or EAGAIN or EWOULDBLOCK)
                    {
                        return 0;
                    }

                    throw new IOException($"RFCOMM read failed (errno {err}).");
                }
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_disposed || _fd < 0)
            {
                throw new IOException("RFCOMM socket is closed.");
            }

            // No pre-write IsHealthy() probe here; a dead link surfaces as a write failure.

            var buf = offset == 0 && count == buffer.Length ? buffer : buffer.AsSpan(offset, count).ToArray();
            int written = 0;
            while (written < count)
            {
                // After a partial write, the unsent tail is copied so the next write starts at the
                // first byte not yet sent.
                var chunk = written == 0 ? buf : buf.AsSpan(written).ToArray();
                nint n = write(_fd, chunk, count - written);
                if (n <= 0)
                {
                    int err = Marshal.GetLastPInvokeError();
                    // EINTR retries the same chunk; any other error aborts, and bytes already
                    // written stay sent.
                    if (err != EINTR)
                    {
                        throw new IOException($"RFCOMM write failed (errno {err}).");
                    }
                    continue;
                }
                written += (int)n;
            }
        }

        public override bool CanRead => !_disposed;
        public override bool CanWrite => !_disposed;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }
        /// <summary>
        /// write(2) passes data straight to the kernel, so there is no user-space buffer to flush.
        /// </summary>
        public override void Flush()
        {
        }
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                if (_fd >= 0)
                {
                    // shutdown ends both directions before close; setting _fd to -1 makes later
                    // Read, Write and IsHealthy fail at once.
                    shutdown(_fd, SHUT_RDWR);
                    close(_fd);
                    _fd = -1;
                }
            }
            base.Dispose(disposing);
        }
    }
}
