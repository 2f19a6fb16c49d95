// Stand-in for a fiscal cash register (a device that can't be had here), speaking the
// Datecs/Daisy/Tremol framing the project's own generators and parsers use.
// This file: the TCP side (127.0.0.1 only), frame splitting, failure injection.
using System.Net;
using System.Net.Sockets;

namespace FiscalDevice;

/// <summary>
/// One register of one brand listening on a loopback port. Every connection talks to the same
/// register, so receipt and report numbers survive reconnects. Frames of another brand (or with a
/// bad checksum) get a NAK, which the host's reader drops, so its probe for that brand times out.
/// </summary>
public sealed class FiscalDeviceServer : IAsyncDisposable
{
    private const byte Nak = 0x15;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private readonly Protocol _protocol;
    private readonly Register _register;
    private readonly Dictionary<int, string> _fails = new();
    private readonly List<string> _received = [];
    private readonly object _gate = new();
    private readonly Task _acceptLoop;

    private FiscalDeviceServer(Protocol protocol, int port, string serial)
    {
        _protocol = protocol;
        _register = new Register(serial);
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _acceptLoop = AcceptLoopAsync();
    }

    public int Port { get; }
    public string Brand => _protocol.Name;
    public string Serial => _register.Serial;

    /// <summary>Commands received, decoded: command code in hex, then the data (field separators TAB shown as '|').</summary>
    public IReadOnlyList<string> ReceivedCommands
    {
        get { lock (_gate) return _received.ToArray(); }
    }

    /// <summary>Raised for each received command line, and for each frame ignored as not this brand's.</summary>
    public event Action<string>? CommandReceived;

    /// <param name="brand">datecs, daisy or tremol.</param>
    /// <param name="port">0 = a free loopback port.</param>
    /// <param name="fails">Command code -> device error (Datecs "-111003", Daisy "5", Tremol "30").</param>
    /// <param name="serial">Defaults to DT000001, DY000001 or ZK000001.</param>
    public static FiscalDeviceServer Start(string brand, int port = 0, IDictionary<int, string>? fails = null, string? serial = null)
    {
        var protocol = Protocol.For(brand);
        foreach (var code in fails?.Values ?? []) protocol.CheckFailCode(code);
        var server = new FiscalDeviceServer(protocol, port, string.IsNullOrWhiteSpace(serial) ? protocol.DefaultSerial : serial.Trim());
        foreach (var (command, code) in fails ?? new Dictionary<int, string>()) server._fails[command] = code;
        return server;
    }

    /// <summary>From now on, answers the command with the brand's device error.</summary>
    public void Fail(int command, string code)
    {
        _protocol.CheckFailCode(code);
        lock (_gate) _fails[command] = code;
    }

    public void ClearFails()
    {
        lock (_gate) _fails.Clear();
    }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
                _ = ServeAsync(await _listener.AcceptTcpClientAsync(_cts.Token));
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException)
        {
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            client.NoDelay = true;
            var stream = client.GetStream();
            var session = new Session();
            var buffer = new List<byte>();
            var chunk = new byte[1024];
            try
            {
                int count;
                while ((count = await stream.ReadAsync(chunk, _cts.Token)) > 0)
                {
                    buffer.AddRange(chunk[..count]);
                    while (TryTakeReply(buffer, session, out var reply))
                        if (reply is not null)
                            await stream.WriteAsync(reply, _cts.Token); // one reply per write
                }
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException or SocketException)
            {
            }
        }
    }

    /// <summary>
    /// Takes the next unit off the buffer: a 01..03 frame (Datecs, Daisy), a 02..0A frame (Tremol)
    /// or a lone 0x11 (Daisy: next text chunk). False when more bytes are needed.
    /// </summary>
    private bool TryTakeReply(List<byte> buffer, Session session, out byte[]? reply)
    {
        reply = null;
        var start = buffer.FindIndex(b => b is 0x01 or 0x02 or 0x11);
        if (start < 0)
        {
            buffer.Clear();
            return false;
        }
        buffer.RemoveRange(0, start);
        if (buffer[0] == 0x11)
        {
            buffer.RemoveAt(0);
            lock (_gate) reply = session.Pending.Count > 0 ? session.Pending.Dequeue() : null;
            return true;
        }
        var end = buffer.IndexOf(buffer[0] == 0x01 ? (byte)0x03 : (byte)0x0A, 1);
        if (end < 0) return false;
        var frame = buffer.GetRange(0, end + 1).ToArray();
        buffer.RemoveRange(0, end + 1);
        reply = Answer(frame, session, out var line);
        CommandReceived?.Invoke(line);
        return true;
    }

    private byte[] Answer(byte[] frame, Session session, out string line)
    {
        if (!_protocol.TryDecode(frame, out var request))
        {
            line = $"ignored (not a {Brand} frame): {Convert.ToHexString(frame)}";
            return [Nak];
        }
        line = $"{request.Cmd:X2} {Show(request.Data)}".TrimEnd();
        lock (_gate)
        {
            _received.Add(line);
            session.Pending.Clear();
            if (_fails.TryGetValue(request.Cmd, out var code)) return _protocol.Error(request, code);
            try
            {
                return _protocol.Handle(request, _register, session);
            }
            catch (DeviceError e)
            {
                return _protocol.Error(request, _protocol.Code(e.Kind));
            }
        }
    }

    private static string Show(string data) =>
        new string(data.Select(c => c < 0x20 ? '|' : c).ToArray()).TrimEnd('|');

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _listener.Stop();
        await _acceptLoop;
        _cts.Dispose();
    }
}
