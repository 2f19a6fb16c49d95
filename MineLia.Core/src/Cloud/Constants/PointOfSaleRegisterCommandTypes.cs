namespace MineLia.Cloud.Constants;

// The contract is still moving, so no command name lives as a bare literal: the handler
// classes validate against these and the guard tests capture here, keeping a rename from
// silently orphaning a command or leaving a test passing with nothing executed.
public static class PointOfSaleRegisterCommandTypes
{
    /// <summary>
    /// Unlike the cashRegister.* names, Ping has no prefix.
    /// </summary>
    public const string Ping = "Ping";

    public const string CashRegisterPrintReportZ = "cashRegister.printReportZ";
    public const string CashRegisterPrintReportX = "cashRegister.printReportX";
    public const string CashRegisterPrintFiscalReceipt = "cashRegister.printFiscalReceipt";
    public const string CashRegisterPrintNonFiscalReceipt = "cashRegister.printNonFiscalReceipt";
    /// <summary>
    /// Also used to report the read-back after programming rates.
    /// </summary>
    public const string CashRegisterReadVatRates = "cashRegister.readVatRates";
    public const string CashRegisterProgramVatRates = "cashRegister.programVatRates";
}
