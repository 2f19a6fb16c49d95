// Stand-in for a fiscal cash register (a device that can't be had here), speaking the
// Datecs/Daisy/Tremol framing the project's own generators and parsers use.
// This file: the Tremol framing and commands.
using System.Text;
using static FiscalDevice.Wire;

namespace FiscalDevice;

/// <summary>
/// Request: 02, LEN (0x20 + 3 + data bytes), NBL, CMD, DATA (';' between fields), CS (XOR of
/// LEN..DATA as two bytes 0x30+nibble), 0A.
/// Reply: an ACK 06 NBL STE1 STE2 CS CS 0A ('0','0' = success) when there is no data, else
/// 02 LEN NBL CMD DATA CS CS 0A (UTF-8, ';' between fields).
/// </summary>
sealed class Tremol : Protocol
{
    public override string Name => "tremol";
    public override string DefaultSerial => "ZK000001";

    public override bool TryDecode(byte[] f, out Request request)
    {
        request = null!;
        var n = f.Length;
        if (n < 7 || f[0] != 0x02 || f[n - 1] != 0x0A) return false;
        var cs = f.Skip(1).Take(n - 4).Aggregate(0, (x, b) => x ^ b);
        if (f[n - 3] != 0x30 + (cs >> 4) || f[n - 2] != 0x30 + (cs & 0xF)) return false;
        request = new Request(f[3], f[2], Latin1(f, 4, n - 7));
        return true;
    }

    public override byte[] Handle(Request q, Register r, Session s)
    {
        var f = q.Data.Split(';');
        string F(int i) => i < f.Length ? f[i] : "";
        string[] d = [];
        switch (q.Cmd)
        {
            case 0x6A:
                var op = Int(F(0));
                d = [N(op), $"OPERATOR {op}", "0000"]; // [0] code, [2] password are read by the host
                break;
            case 0x30: r.OpenFiscal(); break;
            case 0x2E: r.OpenNonFiscal(); break;
            case 0x2F: r.CloseNonFiscal(); break;
            case 0x37: r.RequireAnyReceipt(); break;
            case 0x31:
                // NAME;GROUP LETTER;PRICE[*QTY][,pct|:sum]
                if (F(1).Length != 1 || F(1)[0] is < 'A' or > 'H') throw new DeviceError(Err.Syntax);
                var line = Line(F(2));
                r.Sale(F(1)[0] - 'A', Dec(line.Head), line.Qty, line.DiscType, line.DiscValue);
                break;
            case 0x6B:
                var item = r.FindItem(Int(F(0)));
                // [2] name, [3] price, [5] group as the hex text of its letter ("41" = A), [6] department as char 0x80 + number
                d = [F(0), "1", item.Name, M(item.Price), "0.000", $"{0x41 + item.Group:X2}", ((char)(0x80 + item.Department)).ToString()];
                break;
            case 0x33:
                // PRINT;DISPLAY[,pct|:sum]
                var (type, value) = Disc(F(1).Length > 1 ? F(1)[1..] : "");
                d = [M(r.Subtotal(type, value))];
                break;
            case 0x35: r.Pay(Int(F(0)), null); break; // MODE;0;" : the host sends no amount, so what is due is paid
            case 0x38: r.Close(); d = Status(r); break;
            case 0x39: r.Cancel(); break;
            case 0x72: d = Status(r); break;
            case 0x73: d = [Date(r.LastZDate), N(r.LastZ)]; break;
            case 0x6D: d = Amounts(r.DayTotals); break;
            case 0x6E: d = [F(0), .. Amounts(r.DayPayments)]; break;
            case 0x7C:
                if (F(0) is not ("Z" or "X")) throw new DeviceError(Err.Syntax);
                d = [N(r.Report(F(0) == "Z").Number)];
                break;
            case 0x62: d = r.Vat.Select(v => v is { } rate ? M(rate) : "100.00").ToArray(); break;
            case 0x42: r.ProgramVat(Enumerable.Range(1, 4).Select(i => Rate(F(i))).ToArray()); break; // PASSWORD;A;B;C;D;00.00
            case 0x60: d = [r.Serial]; break;
            case 0x78: d = r.FindZ(Int(F(1))).Fields(); break; // ;NNNN
            case 0x3B: r.CashMove(Dec(F(3))); break; // OPERATOR;PASSWORD;TYPE;SIGNED SUM
            case 0x3A: r.Copy(); break;
        }
        return d.Length == 0 ? Ack(q, '0', '0') : Data(q, string.Join(";", d));
    }

    public override byte[] Error(Request q, string code) => Ack(q, code[0], code[1]);

    public override string Code(Err error) => error switch
    {
        Err.Syntax => "04",
        Err.ReceiptOpen => "40",
        Err.NonFiscalOpen => "60",
        Err.NoTransactions => "06",
        Err.PaymentStarted => "70",
        Err.NegativeTurnover => "07",
        _ => "02"
    };

    public override void CheckFailCode(string code)
    {
        if (code.Length != 2 || !code.All(Uri.IsHexDigit) || code == "00")
            throw new ArgumentException($"Tremol error must be the STE1STE2 pair as two hex characters such as 30, not '{code}'.");
    }

    /// <summary>
    /// Status of the open (or last closed) receipt: [0] "1" while a receipt is open, [1] sales count,
    /// [2],[3],[4],[14..18] groups A-H, [5] total, [6] paid, [9] "1" when fully paid, [19] receipt number.
    /// </summary>
    private static string[] Status(Register r)
    {
        var g = r.Groups;
        return [B(r.FiscalOpen), N(r.Sales), M(g[0]), M(g[1]), M(g[2]), M(r.Total), M(r.Paid), N(r.Sales),
            B(r.NonFiscalOpen), B(r.Total > 0 && r.Paid >= r.Total), M(r.Due), M(Math.Max(0, r.Paid - r.Total)),
            M(r.Storno.Sum()), N(r.LastZ), M(g[3]), M(g[4]), M(g[5]), M(g[6]), M(g[7]), N(r.Number)];
    }

    private static byte[] Ack(Request q, char ste1, char ste2)
    {
        var cs = q.Seq ^ ste1 ^ ste2;
        return [0x06, q.Seq, (byte)ste1, (byte)ste2, (byte)(0x30 + (cs >> 4)), (byte)(0x30 + (cs & 0xF)), 0x0A];
    }

    private static byte[] Data(Request q, string data)
    {
        var text = Text(data, Encoding.UTF8);
        byte[] inner = [(byte)Math.Min(0xFF, 0x20 + 3 + text.Length), q.Seq, (byte)q.Cmd, .. text];
        var cs = inner.Aggregate(0, (x, b) => x ^ b);
        return [0x02, .. inner, (byte)(0x30 + (cs >> 4)), (byte)(0x30 + (cs & 0xF)), 0x0A];
    }
}
