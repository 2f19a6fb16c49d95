// Stand-in for a fiscal cash register (a device that can't be had here), speaking the
// Datecs/Daisy/Tremol framing the project's own generators and parsers use.
// This file: the Daisy framing and commands.
using System.Text;
using static FiscalDevice.Wire;

namespace FiscalDevice;

/// <summary>
/// Request: 01, LEN (one byte, 0x20 + bytes LEN..05), SEQ, CMD (one byte), DATA (',' between
/// fields), 05, BCC (4 bytes 0x30+digit, sum LEN..05), 03.
/// Reply: 01 LEN SEQ CMD DATA 04 six status bytes (the 4th carries the error in its low 7 bits) 05 BCC 03.
/// </summary>
sealed class Daisy : Protocol
{
    private const int LineWidth = 32;

    private static readonly Dictionary<Err, (int Code, string Text)> Errors = new()
    {
        [Err.Syntax] = (1, "syntax error"),
        [Err.ReceiptOpen] = (2, "fiscal receipt is open"),
        [Err.ReceiptClosed] = (3, "no receipt is open"),
        [Err.NonFiscalOpen] = (4, "non-fiscal receipt is open"),
        [Err.PluNotFound] = (5, "item is not programmed"),
        [Err.VatDisabled] = (6, "vat group is disabled"),
        [Err.NoTransactions] = (7, "no sales in the receipt"),
        [Err.PaymentStarted] = (8, "payment has started"),
        [Err.NegativeTurnover] = (9, "negative turnover"),
        [Err.NotFound] = (10, "record not found"),
        [Err.NothingToPrint] = (11, "nothing to print")
    };

    public override string Name => "daisy";
    public override string DefaultSerial => "DY000001";

    public override bool TryDecode(byte[] f, out Request request)
    {
        request = null!;
        var n = f.Length;
        if (n < 10 || f[0] != 0x01 || f[n - 6] != 0x05 || f[1] != Math.Min(0xFF, n + 26)) return false;
        if (!TryNibbles(f, n - 5, out var bcc) || bcc != Sum(f, 1, n - 6)) return false;
        request = new Request(f[3], f[2], Latin1(f, 4, n - 10));
        return true;
    }

    public override byte[] Handle(Request q, Register r, Session s)
    {
        var t = q.Data;
        string[] d = [];
        switch (q.Cmd)
        {
            case 0x30: d = [N(r.OpenFiscal())]; break;
            case 0x38: d = [N(r.Close())]; break;
            case 0x26: r.OpenNonFiscal(); break;
            case 0x27: r.CloseNonFiscal(); break;
            case 0x2A: r.RequireNonFiscal(); break;
            case 0x36: r.RequireFiscal(); break;
            case 0x3A:
                // [-]PLU*QTY[,pct|$sum]; a leading '-' voids the line.
                var line = Line(t.TrimStart('-'));
                var item = r.FindItem(Int(line.Head));
                r.Sale(item.Group, t.StartsWith('-') ? -item.Price : item.Price, line.Qty, line.DiscType, line.DiscValue);
                d = [N(r.Number)];
                break;
            case 0x33:
                // print flag, display flag, then an optional [,|$][-]value
                var (type, value) = Disc(t.Length > 2 ? t[2..] : "");
                d = [M(r.Subtotal(type, value))];
                break;
            case 0x35:
                // TAB, then MODE,AMOUNT; TAB alone pays what is due in cash
                var pay = t.TrimStart('\t').Split(',');
                var rest = pay[0].Length == 0 ? r.Pay(0, null) : r.Pay(Int(pay[0]), pay.Length > 1 ? Dec(pay[1]) : null);
                d = rest >= 0 ? ["D", M(rest)] : ["R", M(-rest)];
                break;
            case 0x82: r.Cancel(); break;
            case 0x45:
                if (t is not ("0" or "2")) throw new DeviceError(Err.Syntax);
                var (number, totals) = r.Report(t == "0");
                d = [N(number), .. Amounts(totals)];
                break;
            case 0x6E: d = Amounts(r.DayPayments); break;
            case 0x61: d = r.Vat.Select(v => v is { } rate ? M(rate) : "-1.00").ToArray(); break;
            case 0x60:
                r.ProgramVat(t.Split(',').Take(8).Select(Rate).ToArray());
                d = ["P"];
                break;
            case 0x4C: d = Status(r); break;
            case 0x80: d = [.. Enumerable.Repeat("0", 8), N(LineWidth)]; break; // [8] = characters per line
            case 0xA6: return TextReport(q, r, s);
            case 0xAE:
                var code = Int(t);
                d = [N(code), Errors.Values.FirstOrDefault(e => e.Code == code).Text ?? "device error"];
                break;
        }
        return Frame(q, string.Join(",", d), 0);
    }

    public override byte[] Error(Request q, string code) => Frame(q, "", int.Parse(code));

    public override string Code(Err error) => N(Errors[error].Code);

    public override void CheckFailCode(string code)
    {
        if (!int.TryParse(code, out var value) || value is < 1 or > 127)
            throw new ArgumentException($"Daisy error code must be the error byte 1-127 in decimal, not '{code}'.");
    }

    /// <summary>
    /// The system parameters as text chunks: 1A, six-digit line number, three spaces, the text,
    /// CR LF. The first answers A6; the host sends 0x11 for each next one, and the last 0x11 gets
    /// the closing frame. The host takes the serial from the digits after "AMEF NR.".
    /// </summary>
    private byte[] TextReport(Request q, Register r, Session s)
    {
        string[] lines = ["DAISY FISCAL REGISTER", $"AMEF NR. {r.Serial}", $"Z REPORTS {r.LastZ}", $"RECEIPTS {r.LastReceipt}"];
        var chunks = lines.Select((text, i) => (byte[])[0x1A, .. Text($"{i + 1:D6}   {text}", Encoding.ASCII), 0x0D, 0x0A]).ToList();
        foreach (var chunk in chunks.Skip(1)) s.Pending.Enqueue(chunk);
        s.Pending.Enqueue(Frame(q, r.Serial, 0));
        return chunks[0];
    }

    private static byte[] Frame(Request q, string data, int error)
    {
        byte[] body = [.. Text(data, Encoding.ASCII), 0x04, 0x80, 0x80, 0x80, (byte)(0x80 | error), 0x80, 0x80, 0x05];
        return SumFrame([(byte)Math.Min(0xFF, 0x20 + 3 + body.Length), q.Seq, (byte)q.Cmd], body);
    }
}
