using System.Diagnostics;
using System.IO.Ports;
using System.Runtime.InteropServices;
using MineLia.Desktop.Transport.Linux.Models;
using MineLia.Providers;
using MineLia.Providers.i18n;
using MineLia.Services.Serial;
using Microsoft.Extensions.Logging;
using DomainSerialDevice = MineLia.Models.Serial.ISerialDevice;

namespace MineLia.Desktop.Transport.Linux.Services
{
    /// <summary>
    /// Linux implementation of ISerialService using .NET's SerialPort class.
    /// Uses System.IO.Ports.SerialPort for cross-platform serial communication.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item>A separate raw fd (the keep-alive) is held on the port through libc and is not closed on
    /// <see cref="DisconnectAsync"/>; it is only replaced when a different port is connected.</item>
    /// <item>Permission denial on the port is surfaced with a clear message about adding the user to the correct group
    /// (<c>dialout</c> on most distros, <c>uucp</c> on Arch) — detected from the caught exception rather than a prior
    /// <c>stat</c> subprocess, so the common-case happy path never spawns a process.</item>
    /// </list>
    /// </remarks>
    public class LinuxSerialService : ISerialService
    {
        private SerialPort? _serialPort;
        private readonly DeviceCommunicationLogProvider _logProvider;
        private readonly ILogger<LinuxSerialService> _logger;
        private CancellationTokenSource? _listeningCancellationTokenSource;
        private Task? _listeningTask;
        private bool _isConnected;

        // Serialises whole Connect/Disconnect operations. Held asynchronously so the UI thread is not blocked while
        // a slow open settles.
        private readonly SemaphoreSlim _connectLock = new SemaphoreSlim(1, 1);

        // "Keep-the-tty-open" fd, held without being added to any .NET SerialPort wrapper. Raw int + explicit
        // close in the one place we tear it down.
        private int _keepAliveFd = -1;

        private string? _keepAlivePort;

        // libc bindings used for the keep-alive fd.
        private const int O_RDWR = 0x02;
        private const int O_NOCTTY = 0x100;
        private const int O_NONBLOCK = 0x800;

        // TIOCNXCL: clear the exclusive bit on the tty.
        private const ulong TIOCNXCL = 0x540D;

        [DllImport("libc", SetLastError = true)]
        private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int ioctl(int fd, ulong request);

        public bool IsConnected
        {
            get => _isConnected;
            private set => _isConnected = value;
        }

        public DomainSerialDevice? ConnectedDevice { get; private set; }

        public int? CurrentBaudRate { get; private set; }

        public event EventHandler<string>? DataReceived;
        public event EventHandler<string>? ConnectionStatusChanged;
        public event EventHandler<string>? ErrorOccurred;

        public LinuxSerialService(DeviceCommunicationLogProvider logProvider, ILogger<LinuxSerialService> logger)
        {
            _logProvider = logProvider;
            _logger = logger;
        }

        /// <summary>
        /// The default speed is 9600 baud, 8-N-1.
        /// </summary>
        public Task<bool> ConnectAsync(DomainSerialDevice device) => ConnectAsync(device, 9600);

        /// <summary>
        /// Lightweight link-health probe. Reads <c>BytesToRead</c> rather than allocating or blocking on a read.
        /// If that throws, the port is treated as unhealthy.
        /// </summary>
        public bool IsConnectionHealthy()
        {
            if (!IsConnected || _serialPort is null || !_serialPort.IsOpen)
                return false;
            try
            {
                // BytesToRead asks the driver for the queue length, so it throws once the
                // underlying device is gone. That is why it works as a cheap probe.
                _ = _serialPort.BytesToRead;
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Serial health probe failed for {Port}", ConnectedDevice?.PortName);
                return false;
            }
        }

        public async Task<bool> ConnectAsync(DomainSerialDevice device, int baudRate)
        {
            if (device is not LinuxSerialDevice linuxDevice)
            {
                _logger.LogWarning("Serial connect rejected: invalid device type");
                OnErrorOccurred("Invalid device type for Linux platform");
                return false;
            }

            // Only one connect or disconnect runs at a time. Each waiter gets the state left by
            // the previous operation.
            await _connectLock.WaitAsync();
            try
            {
                if (IsConnected)
                {
                    _logger.LogInformation("Serial closing existing port before reconnect");
                    // DisconnectCore is called here rather than DisconnectAsync because
                    // _connectLock is already held and SemaphoreSlim is not reentrant.
                    DisconnectCore();
                }

                _logger.LogInformation("Serial opening {Port} @ {Baud} 8-N-1", linuxDevice.PortName, baudRate);
                CurrentBaudRate = baudRate;

                // Keep-the-tty-open. Opened via libc open() without binding a .NET SerialPort object.
                EnsureKeepAlive(linuxDevice.PortName);

                _serialPort = new SerialPort(
                    linuxDevice.PortName,
                    baudRate,
                    Parity.None,
                    dataBits: 8,
                    stopBits: StopBits.One)
                {
                    ReadTimeout = 1000,
                    WriteTimeout = 1000,
                    Handshake = Handshake.None
                };

                // Open runs on the thread pool so the awaiting caller, typically the UI, is not
                // blocked while the driver opens the tty.
                await Task.Run(() => _serialPort.Open());

                // Clear the exclusive flag so other tools can still talk to the port while MineLia owns it.
                ClearPortExclusive();

                // Drive DTR/RTS high after the open has settled. A driver that rejects this is only logged.
                try
                {
                    _serialPort.DtrEnable = true;
                    _serialPort.RtsEnable = true;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Serial DTR/RTS assert rejected by driver for {Port}", linuxDevice.PortName);
                }

                // The connected state is published only after Open succeeded. Any exception above
                // leaves IsConnected false and goes to a catch.
                ConnectedDevice = device;
                IsConnected = true;
                linuxDevice.SetIsConnected(true);

                OnConnectionStatusChanged("Connected");
                _logger.LogInformation("Serial port {Port} open @ {Baud}", linuxDevice.PortName, baudRate);

                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                // Permission denial gets its own message naming a group. It must come before the
                // general catch, which would otherwise take it.
                var portName = linuxDevice.PortName;
                var hint = BuildPermissionHint(portName);
                _logger.LogWarning(ex, "Serial open denied for {Port}: {Hint}", portName, hint);
                OnErrorOccurred(hint);
                // DisconnectCore disposes a SerialPort that was created but not opened and clears
                // CurrentBaudRate. The keep-alive fd stays held.
                DisconnectCore();
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Serial open failed for {Port}", linuxDevice.PortName);
                OnErrorOccurred($"Connection failed: {ex.Message}. Make sure the serial port is available, you have permission to access it (the dialout group), and it is not in use by another application.");
                DisconnectCore();
                return false;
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
                _logger.LogInformation("Serial disconnect ({Port})", ConnectedDevice?.PortName ?? "none");
                DisconnectCore();
                OnConnectionStatusChanged("Disconnected");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during serial disconnect");
                OnErrorOccurred($"Error during disconnect: {ex.Message}");
            }
            finally
            {
                _connectLock.Release();
            }
        }

        private void DisconnectCore()
        {
            // Mark disconnected first so any racing listener thread notices the loss of the port on its next read.
            IsConnected = false;

            StopListening();

            if (_serialPort is not null)
            {
                try
                {
                    if (_serialPort.IsOpen)
                        _serialPort.Close();
                    // Dispose runs even when the port never opened, so a SerialPort that failed in
                    // Open is still released.
                    _serialPort.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Serial port close/dispose threw for {Port}", ConnectedDevice?.PortName);
                }
                _serialPort = null;
            }

            if (ConnectedDevice is LinuxSerialDevice linuxDevice)
            {
                linuxDevice.SetIsConnected(false);
            }

            // These are cleared after SetIsConnected(false), because the device is taken from
            // ConnectedDevice.
            ConnectedDevice = null;
            CurrentBaudRate = null;
        }

        public async Task<bool> SendHexCommandAsync(string hexCommand)
        {
            try
            {
                // Clean up the hex string (remove spaces and dashes)
                var cleanHex = hexCommand.Replace(" ", "").Replace("-", "");

                if (cleanHex.Length % 2 != 0)
                {
                    OnErrorOccurred("Hex command must have even number of characters");
                    return false;
                }

                // Convert hex string to byte array
                var bytes = new byte[cleanHex.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                {
                    // A non-hex pair makes Convert.ToByte throw FormatException, which goes to the
                    // catch below. An empty or whitespace-only command yields a zero-length write.
                    bytes[i] = Convert.ToByte(cleanHex.Substring(i * 2, 2), 16);
                }

                // Parsing happens before this check, so format errors are reported even when no
                // port is open.
                if (!IsConnected || _serialPort is null || !_serialPort.IsOpen)
                {
                    _logger.LogWarning("Serial send rejected: not connected");
                    OnErrorOccurred(i18nProvider.GetMessage("DEVICE_NOT_CONNECTED"));
                    return false;
                }

                _serialPort.Write(bytes, 0, bytes.Length);

                _logger.LogDebug("Serial sent {Bytes} bytes: {Hex}", bytes.Length, hexCommand);
                // The communication log records the command text as the caller passed it, not the
                // cleaned hex.
                _logProvider.AddSentLog(hexCommand, ConnectedDevice?.PortName ?? "Unknown Device");

                return true;
            }
            catch (FormatException ex)
            {
                _logger.LogWarning(ex, "Serial send rejected: invalid hex command");
                OnErrorOccurred($"Failed to send hex command: {ex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                // Either a genuine write failure on an open port (driver dropped the USB device mid-send) or a send
                // attempted against an already-closed port. Log accordingly, but always invoke the domain disconnect
                // path exactly once so UI/service state (IsConnected, ConnectedDevice) matches reality.
                if (IsConnected)
                {
                    _logger.LogWarning(ex, "Serial write failed — treating link as dropped");
                    // The send path does not hold _connectLock, so DisconnectAsync can take it
                    // here.
                    await DisconnectAsync();
                    OnErrorOccurred($"Serial connection lost. The device has been disconnected.");
                }
                else
                {
                    _logger.LogWarning(ex, "Serial write failed while disconnected");
                    OnErrorOccurred($"Failed to send hex command: {ex.Message}");
                }
                return false;
            }
        }

        public Task StartListeningAsync()
        {
            if (!IsConnected || _serialPort is null)
            {
                _logger.LogDebug("Serial StartListening skipped: not connected");
                return Task.CompletedTask;
            }

            // Defensive: if an earlier listener is still lingering, stop it cleanly before spinning another.
            // Otherwise two read loops race on the same SerialPort and produce corrupted frames.
            if (_listeningCancellationTokenSource is not null)
            {
                // A lingering listener is cancelled before a new one starts, so only one loop ever
                // reads the port.
                _listeningCancellationTokenSource.Cancel();
                _listeningCancellationTokenSource.Dispose();
                _listeningCancellationTokenSource = null;
            }
            if (_listeningTask is not null)
            {
                // The wait is bounded at 1 s because a loop inside a Read can sit for up to
                // ReadTimeout.
                try { _listeningTask.Wait(TimeSpan.FromSeconds(1)); }
                catch { /* timeout or faulted — not critical, we're replacing it */ }
                _listeningTask = null;
            }

            _logger.LogInformation("Serial listen loop started for {Port}", ConnectedDevice?.PortName);
            // A fresh token source is created for each listener, so cancelling an old one never
            // stops the new loop.
            _listeningCancellationTokenSource = new CancellationTokenSource();
            _listeningTask = Task.Run(async () => await ListenForDataAsync(_listeningCancellationTokenSource.Token));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Polling read loop. Reads the available bytes on the thread pool, splits them into frames and raises
        /// <see cref="DataReceived"/> for each one. A read error while connected disconnects the port.
        /// </summary>
        private async Task ListenForDataAsync(CancellationToken cancellationToken)
        {
            if (_serialPort == null || !_serialPort.IsOpen)
                return;

            try
            {
                var buffer = new byte[1024];
                // Frame state outlives one read, so a message that arrives over two reads stays
                // one frame.
                var currentFrame = new List<byte>();

                // Any of these conditions going false ends the loop. That includes StopListening
                // and DisconnectCore clearing IsConnected.
                while (IsConnected && !cancellationToken.IsCancellationRequested && _serialPort is not null && _serialPort.IsOpen)
                {
                    try
                    {
                        var bytesRead = await Task.Run(() =>
                        {
                            // Returning 0 when nothing is buffered keeps the loop off a blocking
                            // Read, which would otherwise wait up to ReadTimeout (1000 ms).
                            if (_serialPort.BytesToRead <= 0)
                                return 0;
                            // The count is capped at the 1024-byte buffer, so a larger backlog is
                            // drained over several passes of the loop.
                            return _serialPort.Read(buffer, 0, Math.Min(buffer.Length, _serialPort.BytesToRead));
                        }, cancellationToken);

                        if (bytesRead > 0)
                        {
                            // This copies only the bytes read, so stale bytes from an earlier,
                            // longer read in the shared buffer are never framed.
                            var receivedBytes = new byte[bytesRead];
                            Array.Copy(buffer, receivedBytes, bytesRead);

                            var frames = new List<byte[]>();

                            // Control bytes 0x10–0x19 separate frames and are dropped; every run of other bytes
                            // becomes one frame.
                            foreach (var b in receivedBytes)
                            {
                                // Bytes 0x10 through 0x19 act only as delimiters and never reach a
                                // frame. For example, 41 10 42 43 12 12 44 gives the frames "41",
                                // "42 43" and "44". Consecutive delimiters add no empty frame
                                // because a frame is only flushed when it has bytes.
                                if (b == 0x10 || b == 0x11 || b == 0x12 || b == 0x13 || b == 0x14 ||
                                    b == 0x15 || b == 0x16 || b == 0x17 || b == 0x18 || b == 0x19)
                                {
                                    if (currentFrame.Count > 0)
                                    {
                                        frames.Add(currentFrame.ToArray());
                                        currentFrame.Clear();
                                    }
                                }
                                else
                                {
                                    currentFrame.Add(b);
                                }
                            }

                            // Trailing bytes with no closing delimiter end the frame once the
                            // line stays quiet for one 50 ms poll; bytes arriving by then are read
                            // into the same frame.
                            if (currentFrame.Count > 0)
                            {
                                await Task.Delay(50, cancellationToken);
                                if (_serialPort.BytesToRead <= 0)
                                {
                                    frames.Add(currentFrame.ToArray());
                                    currentFrame.Clear();
                                }
                            }

                            foreach (var frame in frames)
                            {
                                if (frame.Length == 0)
                                    continue;
                                // The frame is formatted as space-separated upper-case hex, e.g. {
                                // 0x41, 0x0A } becomes "41 0A". This is the same form
                                // SendHexCommandAsync accepts.
                                var hexData = BitConverter.ToString(frame).Replace("-", " ");
                                _logProvider.AddReceivedLog(hexData, ConnectedDevice?.PortName ?? "Unknown Device");
                                _logger.LogDebug("Serial received: {Hex}", hexData);
                                OnDataReceived(hexData);
                            }
                        }
                        else
                        {
                            // With no data, the loop sleeps 50 ms before polling again. Cancelling
                            // the token ends the delay with OperationCanceledException, which
                            // breaks the loop.
                            await Task.Delay(50, cancellationToken);
                        }
                    }
                    catch (TimeoutException)
                    {
                        // SerialPort read timeout, continue loop
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
                _logger.LogInformation("Serial listen loop exited for {Port}", ConnectedDevice?.PortName);
            }
            catch (Exception ex)
            {
                // If the port is lost while still marked connected, the full disconnect path runs
                // once. If it was already disconnected, the exception is expected from the
                // teardown and is only logged.
                if (IsConnected)
                {
                    _logger.LogWarning(ex, "Serial listen loop read error — disconnecting");
                    await DisconnectAsync();
                    OnErrorOccurred("Serial connection lost. The device has been disconnected.");
                }
                else
                {
                    _logger.LogDebug(ex, "Serial listen loop ended after disconnect");
                }
            }
        }

        public void StopListening()
        {
            // Clearing the flag makes the read loop's condition fail even if it misses the
            // cancellation. The previous value is restored once the loop has been stopped.
            var wasConnected = IsConnected;
            IsConnected = false;

            if (_listeningCancellationTokenSource != null)
            {
                _listeningCancellationTokenSource.Cancel();
                _listeningCancellationTokenSource.Dispose();
                _listeningCancellationTokenSource = null;
            }

            if (_listeningTask != null)
            {
                try
                {
                    // The wait is bounded at 1 s so teardown cannot hang on a stuck read. If it
                    // times out, the task is dropped.
                    _listeningTask.Wait(TimeSpan.FromSeconds(1));
                }
                catch
                {
                    // Task may have already completed or been cancelled
                }
                _listeningTask = null;
            }

            IsConnected = wasConnected;
        }

        /// <summary>
        /// Builds a human-readable message for a permission-denied open attempt. Tries to discover which group owns
        /// the tty so the hint is specific to the current distro. Best-effort: a missing <c>stat</c> binary or
        /// weird filesystem just degrades to the generic hint.
        /// </summary>
        private static string BuildPermissionHint(string portName)
        {
            const string fallbackGroup = "dialout";

            string? detectedGroup = null;
            try
            {
                // stat -c %G prints the name of the group that owns the file. This process is only
                // started on the denied path.
                using var stat = Process.Start(new ProcessStartInfo
                {
                    FileName = "stat",
                    ArgumentList = { "-c", "%G", portName },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                if (stat is not null)
                {
                    var output = stat.StandardOutput.ReadToEnd().Trim();
                    // Output is read to the end before WaitForExit, so a full pipe cannot stall
                    // the child. The exit wait is capped at 2000 ms.
                    stat.WaitForExit(2000);
                    // Empty output, for example when stat wrote only to stderr, leaves the
                    // fallback group in use.
                    if (!string.IsNullOrWhiteSpace(output))
                        detectedGroup = output;
                }
            }
            catch
            {
                // Intentional: any failure to query the tty group falls through to the static hint below.
            }

            // When detection fails, the hint falls back to "dialout".
            var group = detectedGroup ?? fallbackGroup;
            return $"Access to {portName} was denied. Add your user to the '{group}' group: " +
                   $"'sudo usermod -aG {group} $USER', then log out and back in " +
                   $"(or run 'newgrp {group}' in a new terminal) and reconnect.";
        }

        /// <summary>
        /// Opens a raw fd on the port through libc (read/write, no controlling tty, non-blocking) and keeps it open
        /// across later SerialPort open/close cycles. The fd is reused while the port name stays the same.
        /// </summary>
        private void EnsureKeepAlive(string port)
        {
            // Reuse the existing fd if it's still pointing at the same port — avoids the open/close cycle on
            // every connect call.
            if (_keepAliveFd >= 0 && _keepAlivePort == port)
            {
                _logger.LogDebug("Serial keep-alive fd {Fd} reused on {Port}", _keepAliveFd, port);
                return;
            }

            // Port name changed (device replaced) or no fd is held yet — close the old one, open a fresh one,
            // and record which port it's bound to.
            try
            {
                // The old fd is closed before the new open. If the new open fails, no keep-alive
                // fd is held.
                ReleaseKeepAlive();
                // O_NOCTTY stops the tty from becoming the controlling terminal of this process.
                // O_NONBLOCK keeps open from waiting on carrier detect.
                var fd = open(port, O_RDWR | O_NOCTTY | O_NONBLOCK);
                if (fd >= 0)
                {
                    _keepAliveFd = fd;
                    _keepAlivePort = port;
                    _logger.LogInformation("Serial keep-alive fd {Fd} held on {Port} (DTR stays asserted across disconnect)", fd, port);
                }
                else
                {
                    _logger.LogWarning(
                        "Serial keep-alive open failed for {Port} (errno {Errno}) — reconnect may require a replug",
                        port,
                        Marshal.GetLastPInvokeError());
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Serial keep-alive setup threw for {Port}", port);
            }
        }

        /// <summary>
        /// Clears the exclusive flag on the tty through the keep-alive fd so other tools are not locked out of the
        /// port while MineLia holds it. Called after SerialPort.Open() succeeds; a failure is only logged.
        /// </summary>
        private void ClearPortExclusive()
        {
            if (_keepAliveFd < 0)
                return;
            // ioctl returns 0 on success. Any other result is only logged, and the connect carries
            // on.
            if (ioctl(_keepAliveFd, TIOCNXCL) != 0)
                _logger.LogDebug("Serial TIOCNXCL failed (errno {Errno}) on {Port}", Marshal.GetLastPInvokeError(), _keepAlivePort);
        }

        private void ReleaseKeepAlive()
        {
            // After the fd is closed, it is reset to -1 so a later call cannot close it twice.
            if (_keepAliveFd >= 0)
            {
                close(_keepAliveFd);
                _keepAliveFd = -1;
                // The port name is cleared together with the fd, so EnsureKeepAlive cannot match a
                // stale name.
                _keepAlivePort = null;
            }
        }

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
}
