// Stand-in for a fiscal cash register (a device that can't be had here), speaking the
// Datecs/Daisy/Tremol framing the project's own generators and parsers use.
// This file holds the brand-neutral register: receipt, day totals, Z reports, VAT table, items.
using System.Security.Cryptography;
using System.Text;
using static FiscalDevice.Wire;

namespace FiscalDevice;

/// <summary>Reasons the register refuses a command; each brand maps them to its own error code.</summary>
enum Err { Syntax, ReceiptOpen, ReceiptClosed, NonFiscalOpen, PluNotFound, VatDisabled, NoTransactions, PaymentStarted, NegativeTurnover, NotFound, NothingToPrint }

sealed class DeviceError(Err kind) : Exception(kind.ToString())
{
    public Err Kind { get; } = kind;
}

sealed record Item(string Name, decimal Price, int Group, int Department);

sealed record ZReport(int Number, DateTime Date, decimal[] Totals, decimal[] Storno)
{
    /// <summary>Number, date, totals A-H, total, storno A-H, storno total, hash (21 fields).</summary>
    public string[] Fields()
    {
        string[] parts = [N(Number), Wire.Date(Date), .. Totals.Select(M), M(Totals.Sum()), .. Storno.Select(M), M(Storno.Sum())];
        return [.. parts, Convert.ToHexString(SHA1.HashData(Encoding.ASCII.GetBytes(string.Join(";", parts))))];
    }
}

sealed class Register(string serial)
{
    private readonly List<ZReport> _z = [];
    private readonly decimal[] _receiptPayments = new decimal[10];
    private readonly Dictionary<int, Item> _items = new()
    {
        [1] = new("PRODUS 1", 10.00m, 0, 1),
        [2] = new("PRODUS 2", 5.50m, 1, 1)
    };
    private bool _hasPrintedReceipt;

    public string Serial { get; } = serial;
    /// <summary>Rates of groups A-H; null = disabled.</summary>
    public decimal?[] Vat { get; } = [21.00m, 11.00m, null, null, null, null, null, null];
    public DateTime VatDate { get; private set; } = DateTime.Now;
    public int VatChangesLeft { get; private set; } = 30;
    public bool FiscalOpen { get; private set; }
    public bool NonFiscalOpen { get; private set; }
    public int LastReceipt { get; private set; }
    public int LastZ { get; private set; }
    public DateTime LastZDate => _z.Count > 0 ? _z[^1].Date : VatDate;
    /// <summary>Open (or last closed) receipt: net amount per group, voided amount per group.</summary>
    public decimal[] Groups { get; } = new decimal[8];
    public decimal[] Storno { get; } = new decimal[8];
    public int Sales { get; private set; }
    public decimal Paid { get; private set; }
    public decimal[] DayTotals { get; } = new decimal[8];
    public decimal[] DayStorno { get; } = new decimal[8];
    public decimal[] DayPayments { get; } = new decimal[10];
    public decimal Cash { get; private set; }
    public decimal CashIn { get; private set; }
    public decimal CashOut { get; private set; }

    public decimal Total => Groups.Sum();
    public decimal Due => Math.Max(0, Total - Paid);
    /// <summary>Number of the open receipt, or of the last closed one.</summary>
    public int Number => FiscalOpen ? LastReceipt + 1 : LastReceipt;

    public int OpenFiscal()
    {
        RequireIdle();
        ClearReceipt();
        FiscalOpen = true;
        return Number;
    }

    public void OpenNonFiscal()
    {
        RequireIdle();
        NonFiscalOpen = true;
    }

    public void CloseNonFiscal()
    {
        RequireNonFiscal();
        NonFiscalOpen = false;
    }

    public void RequireFiscal()
    {
        if (!FiscalOpen) throw new DeviceError(Err.ReceiptClosed);
    }

    public void RequireNonFiscal()
    {
        if (!NonFiscalOpen) throw new DeviceError(Err.ReceiptClosed);
    }

    public void RequireAnyReceipt()
    {
        if (!FiscalOpen && !NonFiscalOpen) throw new DeviceError(Err.ReceiptClosed);
    }

    private void RequireIdle()
    {
        if (FiscalOpen) throw new DeviceError(Err.ReceiptOpen);
        if (NonFiscalOpen) throw new DeviceError(Err.NonFiscalOpen);
    }

    /// <summary>Registers price*qty in a group (0-7), adjusted by a discount type 1-4; a negative price voids.</summary>
    public void Sale(int group, decimal price, decimal qty, int discType = 0, decimal discValue = 0)
    {
        RequireFiscal();
        if (Paid > 0) throw new DeviceError(Err.PaymentStarted);
        if (group is < 0 or > 7 || qty <= 0) throw new DeviceError(Err.Syntax);
        if (Vat[group] is null) throw new DeviceError(Err.VatDisabled);
        var amount = Adjust(Round(price * qty), discType, discValue);
        if (Groups[group] + amount < 0) throw new DeviceError(Err.NegativeTurnover);
        Groups[group] += amount;
        if (amount < 0) Storno[group] -= amount;
        Sales++;
    }

    /// <summary>Returns the receipt total, after spreading a subtotal discount over the groups by their share.</summary>
    public decimal Subtotal(int discType = 0, decimal discValue = 0)
    {
        RequireFiscal();
        if (discType == 0) return Total;
        if (Paid > 0) throw new DeviceError(Err.PaymentStarted);
        var total = Total;
        if (total <= 0) throw new DeviceError(Err.NoTransactions);
        var delta = Adjust(total, discType, discValue) - total;
        if (total + delta < 0) throw new DeviceError(Err.NegativeTurnover);
        var last = Array.FindLastIndex(Groups, g => g != 0);
        var left = delta;
        for (var g = 0; g <= last; g++)
        {
            if (Groups[g] == 0) continue;
            var share = g == last ? left : Round(delta * Groups[g] / total);
            Groups[g] += share;
            left -= share;
        }
        return Total;
    }

    /// <summary>Pays an amount (null = what is due) in a mode; returns what is still due (negative = change).</summary>
    public decimal Pay(int mode, decimal? amount)
    {
        RequireFiscal();
        if (Sales == 0 || Total <= 0) throw new DeviceError(Err.NoTransactions);
        if (mode < 0 || amount < 0) throw new DeviceError(Err.Syntax);
        var sum = amount ?? Due;
        Paid += sum;
        _receiptPayments[Math.Min(mode, 9)] += sum;
        return Total - Paid;
    }

    /// <summary>Closes the fiscal receipt (the rest paid in cash) and books it into the day.</summary>
    public int Close()
    {
        RequireFiscal();
        if (Paid < Total) Pay(0, Total - Paid);
        _receiptPayments[0] -= Paid - Total; // change is given in cash
        for (var g = 0; g < 8; g++)
        {
            DayTotals[g] += Groups[g];
            DayStorno[g] += Storno[g];
        }
        for (var m = 0; m < 10; m++) DayPayments[m] += _receiptPayments[m];
        Cash += _receiptPayments[0];
        FiscalOpen = false;
        _hasPrintedReceipt = true;
        return ++LastReceipt;
    }

    public void Cancel()
    {
        RequireFiscal();
        ClearReceipt();
        FiscalOpen = false;
    }

    public void Copy()
    {
        RequireIdle();
        if (!_hasPrintedReceipt) throw new DeviceError(Err.NothingToPrint);
    }

    /// <summary>X: the day so far under the last Z number; Z: a new numbered report, the day cleared.</summary>
    public (int Number, decimal[] Totals) Report(bool zero)
    {
        RequireIdle();
        if (!zero) return (LastZ, (decimal[])DayTotals.Clone());
        var z = new ZReport(++LastZ, DateTime.Now, (decimal[])DayTotals.Clone(), (decimal[])DayStorno.Clone());
        _z.Add(z);
        Array.Clear(DayTotals);
        Array.Clear(DayStorno);
        Array.Clear(DayPayments);
        return (z.Number, z.Totals);
    }

    public ZReport FindZ(int number) => _z.FirstOrDefault(z => z.Number == number) ?? throw new DeviceError(Err.NotFound);

    public Item FindItem(int plu) => _items.TryGetValue(plu, out var item) ? item : throw new DeviceError(Err.PluNotFound);

    /// <summary>Sets the rates of the first rates.Length groups (null = disabled).</summary>
    public void ProgramVat(decimal?[] rates)
    {
        RequireIdle();
        rates.CopyTo(Vat, 0);
        VatDate = DateTime.Now;
        VatChangesLeft = Math.Max(0, VatChangesLeft - 1);
    }

    /// <summary>Cash put in (positive) or taken out (negative).</summary>
    public void CashMove(decimal amount)
    {
        RequireIdle();
        Cash += amount;
        if (amount >= 0) CashIn += amount;
        else CashOut -= amount;
    }

    private void ClearReceipt()
    {
        Array.Clear(Groups);
        Array.Clear(Storno);
        Array.Clear(_receiptPayments);
        Sales = 0;
        Paid = 0;
    }

    private static decimal Adjust(decimal amount, int type, decimal value) => type switch
    {
        0 => amount,
        1 => amount + Round(amount * value / 100),
        2 => amount - Round(amount * value / 100),
        3 => amount + value,
        4 => amount - value,
        _ => throw new DeviceError(Err.Syntax)
    };
}
