// Stand-in for a fiscal cash register (a device that can't be had here), speaking the
// Datecs/Daisy/Tremol framing the project's own generators and parsers use.
// This file: the Datecs framing and commands.
using System.Text;
using static FiscalDevice.Wire;

namespace FiscalDevice;

/// <summary>
/// Request: 01, LEN (4 bytes 0x30+digit, 0x20 + bytes LEN..05), SEQ, CMD (4 bytes 0x30+digit),
/// DATA (fields each ending in TAB), 05, BCC (4 bytes 0x30+digit, sum LEN..05), 03.
/// Reply: the same frame with DATA = error code, TAB, fields each ending in TAB, then 04 and 8
/// status bytes before the 05.
/// </summary>
sealed class Datecs : Protocol
{
    public override string Name => "datecs";
    public override string DefaultSerial => "DT000001";

    public override bool TryDecode(byte[] f, out Request request)
    {
        request = null!;
        var n = f.Length;
        if (n < 16 || f[0] != 0x01 || f[n - 6] != 0x05) return false;
        if (!TryNibbles(f, 1, out var len) || !TryNibbles(f, 6, out var cmd) || !TryNibbles(f, n - 5, out var bcc)) return false;
        if (len != n + 26 || bcc != Sum(f, 1, n - 6)) return false;
        request = new Request(cmd, f[5], Latin1(f, 10, n - 16));
        return true;
    }

    public override byte[] Handle(Request q, Register r, Session s)
    {
        var f = q.Data.Split('\t');
        string F(int i) => i < f.Length ? f[i] : "";
        string[] d = [];
        switch (q.Cmd)
        {
            case 0x30: d = [N(r.OpenFiscal())]; break;
            case 0x36: r.RequireFiscal(); break;
            case 0x31:
                r.Sale(Int(F(1)) - 1, Dec(F(2)), F(3).Length > 0 ? Dec(F(3)) : 1, F(4).Length > 0 ? Int(F(4)) : 0, F(5).Length > 0 ? Dec(F(5)) : 0);
                d = [N(r.Number)];
                break;
            case 0x6B:
                if (F(0) != "R") throw new DeviceError(Err.Syntax);
                var item = r.FindItem(Int(F(1)));
                // [1] VAT group, [2] department, [5] price, [13] name are read by the host; the barcodes [9..12] are unset.
                d = [F(1).Trim(), N(item.Group + 1), N(item.Department), "1", "0", M(item.Price), "0", "0.000", "0", "", "", "", "", item.Name, "buc"];
                break;
            case 0x33: d = [M(r.Subtotal(F(2).Length > 0 ? Int(F(2)) : 0, F(3).Length > 0 ? Dec(F(3)) : 0))]; break;
            case 0x35:
                var rest = r.Pay(Int(F(0)), F(1).Length > 0 ? Dec(F(1)) : null);
                d = rest >= 0 ? ["D", M(rest)] : ["R", M(-rest)];
                break;
            case 0x38: d = [N(r.Close())]; break;
            case 0x3C: r.Cancel(); break;
            case 0x26: r.OpenNonFiscal(); break;
            case 0x2A: r.RequireNonFiscal(); break;
            case 0x27: r.CloseNonFiscal(); break;
            case 0x6E: d = Amounts(r.DayPayments); break;
            case 0x45:
                if (F(0) is not ("Z" or "X")) throw new DeviceError(Err.Syntax);
                var (number, totals) = r.Report(F(0) == "Z");
                d = [N(number), .. Amounts(totals)];
                break;
            case 0x4C: d = Status(r); break;
            case 0x6D: r.Copy(); break;
            case 0x7E: d = r.FindZ(Int(F(1))).Fields(); break;
            case 0x32:
                // The host reads [9] as a date.
                d = [N(r.LastZ), .. r.Vat.Select(v => v is { } rate ? M(rate) : "100.00"), Date(r.VatDate)];
                break;
            case 0x53:
                r.ProgramVat(Enumerable.Range(0, 8).Select(i => Rate(F(i))).ToArray());
                d = [N(r.VatChangesLeft)];
                break;
            case 0x46:
                var amount = Dec(F(1));
                r.CashMove(Int(F(0)) is 1 or 3 ? -amount : amount);
                d = [M(r.Cash), M(r.CashIn), M(r.CashOut)];
                break;
            case 0x7B: d = [r.Serial]; break;
        }
        return Frame(q, "0\t" + string.Concat(d.Select(x => x + "\t")));
    }

    public override byte[] Error(Request q, string code) => Frame(q, code + "\t");

    public override string Code(Err error) => error switch
    {
        Err.Syntax => "-111002",
        Err.ReceiptOpen or Err.NonFiscalOpen => "-111015",
        Err.ReceiptClosed => "-111016",
        Err.PluNotFound => "-111004",
        Err.VatDisabled => "-111005",
        Err.NoTransactions => "-111020",
        Err.PaymentStarted => "-111018",
        Err.NegativeTurnover => "-111021",
        Err.NotFound => "-100005",
        _ => "-100009"
    };

    public override void CheckFailCode(string code)
    {
        if (!int.TryParse(code, out var value) || value >= 0)
            throw new ArgumentException($"Datecs error code must be a negative number such as -111003, not '{code}'.");
    }

    private static byte[] Frame(Request q, string data)
    {
        byte[] body = [.. Text(data, Encoding.ASCII), 0x04, .. Enumerable.Repeat((byte)0x80, 8), 0x05];
        return SumFrame([.. Nibbles(0x20 + 9 + body.Length), q.Seq, .. Nibbles(q.Cmd)], body);
    }
}
