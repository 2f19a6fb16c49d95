// Stand-in for a fiscal cash register (a device that can't be had here), speaking the
// Datecs/Daisy/Tremol framing the project's own generators and parsers use.
// This file holds what the three brands share: the brand contract and the field/number helpers.
using System.Globalization;
using System.Text;

namespace FiscalDevice;

/// <summary>A decoded request: command code, the sequence byte to echo, the data as text.</summary>
sealed record Request(int Cmd, byte Seq, string Data);

/// <summary>Per-connection state: frames still owed to the host (Daisy text report chunks).</summary>
sealed class Session
{
    public Queue<byte[]> Pending { get; } = new();
}

abstract class Protocol
{
    public abstract string Name { get; }
    public abstract string DefaultSerial { get; }

    /// <summary>Decodes one of this brand's frames; false for another brand's frame or a bad checksum.</summary>
    public abstract bool TryDecode(byte[] frame, out Request request);

    /// <summary>Runs the command on the register and frames the reply; throws DeviceError on refusal.</summary>
    public abstract byte[] Handle(Request request, Register register, Session session);

    /// <summary>Frames the brand's device error for a configured error code.</summary>
    public abstract byte[] Error(Request request, string code);

    /// <summary>The brand's error code for a refusal.</summary>
    public abstract string Code(Err error);

    /// <summary>Throws ArgumentException when the text is not a valid error code of this brand.</summary>
    public abstract void CheckFailCode(string code);

    public static Protocol For(string brand) => brand.Trim().ToLowerInvariant() switch
    {
        "datecs" => new Datecs(),
        "daisy" => new Daisy(),
        "tremol" => new Tremol(),
        _ => throw new ArgumentException($"Unknown brand '{brand}' (datecs, daisy or tremol).")
    };
}

static class Wire
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private const NumberStyles Number = NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint
        | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite;

    public static string M(decimal value) => value.ToString("0.00", Inv);
    public static string N(int value) => value.ToString(Inv);
    public static string B(bool value) => value ? "1" : "0";
    public static string Date(DateTime date) => date.ToString("dd-MM-yyyy HH:mm", Inv);
    public static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    public static decimal Dec(string text) =>
        decimal.TryParse(text, Number, Inv, out var value) ? value : throw new DeviceError(Err.Syntax);

    public static int Int(string text) =>
        int.TryParse(text.Trim(), NumberStyles.AllowLeadingSign, Inv, out var value) ? value : throw new DeviceError(Err.Syntax);

    /// <summary>A VAT rate; below 0 or from 100 up means the group is disabled (null).</summary>
    public static decimal? Rate(string text) => Dec(text) is var rate && (rate < 0 || rate >= 100) ? null : rate;

    /// <summary>
    /// A discount suffix: ',' percent, '$' or ':' sum; a '-' before the value makes it a discount,
    /// none a surcharge. Gives the Datecs/DiscountType numbers 1-4 (0 = none).
    /// </summary>
    public static (int Type, decimal Value) Disc(string text)
    {
        if (text.Length == 0) return (0, 0);
        var value = text[1..];
        var minus = value.StartsWith('-');
        var amount = Dec(value.TrimStart('-'));
        return text[0] == ',' ? (minus ? 2 : 1, amount) : (minus ? 4 : 3, amount);
    }

    /// <summary>"head[*qty][,pct|:sum|$sum]" as used by Daisy PLU sales and Tremol sale prices.</summary>
    public static (string Head, decimal Qty, int DiscType, decimal DiscValue) Line(string text)
    {
        var mark = text.IndexOfAny([',', ':', '$']);
        var (type, value) = mark < 0 ? (0, 0m) : Disc(text[mark..]);
        var parts = (mark < 0 ? text : text[..mark]).Split('*');
        var qty = parts.Length > 1 && parts[1].Length > 0 ? Dec(parts[1]) : 1;
        return (parts[0], qty, type, value);
    }

    /// <summary>Four bytes 0x30 + each hex digit of a 16-bit value.</summary>
    public static byte[] Nibbles(int value) =>
        [(byte)(0x30 + (value >> 12 & 0xF)), (byte)(0x30 + (value >> 8 & 0xF)), (byte)(0x30 + (value >> 4 & 0xF)), (byte)(0x30 + (value & 0xF))];

    public static bool TryNibbles(byte[] bytes, int at, out int value)
    {
        value = 0;
        for (var i = at; i < at + 4; i++)
        {
            if (bytes[i] is < 0x30 or > 0x3F) return false;
            value = value * 16 + bytes[i] - 0x30;
        }
        return true;
    }

    public static int Sum(byte[] bytes, int from, int count) => bytes.Skip(from).Take(count).Sum(b => b);

    public static string Latin1(byte[] bytes, int at, int count) => Encoding.Latin1.GetString(bytes, at, count);

    /// <summary>Text bytes for a reply; control bytes other than TAB become spaces, so no 0x10-0x19 reaches the host.</summary>
    public static byte[] Text(string text, Encoding encoding) =>
        encoding.GetBytes(text).Select(b => b < 0x20 && b != 0x09 ? (byte)0x20 : b).ToArray();

    /// <summary>Datecs/Daisy frame: 01, head, body, BCC (sum of head+body as four 0x30+digit bytes), 03.</summary>
    public static byte[] SumFrame(IEnumerable<byte> head, IEnumerable<byte> body)
    {
        byte[] inner = [.. head, .. body];
        return [0x01, .. inner, .. Nibbles(inner.Sum(b => b) & 0xFFFF), 0x03];
    }

    /// <summary>Register status shared by Datecs and Daisy: [2] due, [5] total, [6] paid are read by the host.</summary>
    public static string[] Status(Register r) =>
        [B(r.FiscalOpen), N(r.Number), M(r.Due), N(r.Sales), B(r.NonFiscalOpen), M(r.Total), M(r.Paid)];

    public static string[] Amounts(decimal[] values) => values.Select(M).ToArray();
}
