// Stand-in for a fiscal cash register (a device that can't be had here), speaking the
// Datecs/Daisy/Tremol framing the project's own generators and parsers use.
// This file: the command line; prints every command received until Ctrl+C.
using FiscalDevice;

// Parses paired options (each --fail adds a hex command mapped to an error code), exits with 2 and
// the usage text on bad input, starts the server, prints each received command, then waits for
// Ctrl+C, disposes the server and exits with 0.
const string usage = """
    usage: dotnet run --project stubs/FiscalDevice -- --brand datecs|daisy|tremol --port N [--fail CMD=CODE]... [--serial S]
      CMD  command code in hex, e.g. 31 (sale), 38 (close), 7B (Datecs serial), 99 (Daisy probe), 60 (Tremol serial)
      CODE device error: Datecs a negative code (31=-111003), Daisy the error byte 1-127 in decimal (3A=5),
           Tremol the STE1STE2 pair as two hex characters (31=30)
      S    serial number (default DT000001 / DY000001 / ZK000001)
    """;

string? brand = null, serial = null;
int? port = null;
var fails = new Dictionary<int, string>();
try
{
    for (var i = 0; i < args.Length; i++)
    {
        var value = i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value.");
        switch (args[i - 1])
        {
            case "--brand": brand = value; break;
            case "--port": port = int.Parse(value); break;
            case "--serial": serial = value; break;
            case "--fail":
                var parts = value.Split('=', 2);
                fails[Convert.ToInt32(parts[0], 16)] = parts.Length == 2 ? parts[1] : throw new ArgumentException($"--fail {value}: expected CMD=CODE.");
                break;
            default: throw new ArgumentException($"Unknown option {args[i - 1]}.");
        }
    }
    if (brand is null || port is null) throw new ArgumentException("--brand and --port are required.");
}
catch (Exception e) when (e is ArgumentException or FormatException or OverflowException)
{
    Console.Error.WriteLine(e.Message);
    Console.Error.WriteLine(usage);
    return 2;
}

FiscalDeviceServer server;
try
{
    server = FiscalDeviceServer.Start(brand, port.Value, fails, serial);
}
catch (ArgumentException e)
{
    Console.Error.WriteLine(e.Message);
    Console.Error.WriteLine(usage);
    return 2;
}

server.CommandReceived += Console.WriteLine;
Console.WriteLine($"{server.Brand} fiscal register stand-in, serial {server.Serial}, listening on 127.0.0.1:{server.Port} (Ctrl+C stops)");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
await server.DisposeAsync();
return 0;
