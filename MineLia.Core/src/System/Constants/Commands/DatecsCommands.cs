/*
 * Names each Datecs device command as a shared DeviceCommandRecord that pairs a code string with a
 * numeric second argument. Every code is written as four space-separated two-digit hex pairs, and
 * every one begins with the same '30 30', so entries differ only in their last two pairs. The
 * fields are static readonly and are created once when the class is first used.
 */
using MineLia.System.Constants.Commands.Models;

namespace MineLia.System.Constants.Commands;

/// <summary>
/// Several names repeat those in DaisyCommands, such as SUBTOTAL, CLEAR_DISPLAY and PRINT_BAR_CODE,
/// but the code strings differ, so a field from one class is no substitute for the same-named field
/// of the other.
/// </summary>
public static class DatecsCommands
{
    /// <summary>
    /// The second argument is 3 for every entry except REPORT_Z_AND_X (60),
    /// ADDITIONAL_DAILY_INFORMATION (10) and PROGRAM_VAT_RATES (30).
    /// </summary>
    public static readonly DeviceCommandRecord DEVICE_INFO = new DeviceCommandRecord("30 30 37 3B", 3);
    public static readonly DeviceCommandRecord OPEN_NON_FISCAL_RECEIPT = new DeviceCommandRecord("30 30 32 36", 3);
    public static readonly DeviceCommandRecord CLOSE_NON_FISCAL_RECEIPT = new DeviceCommandRecord("30 30 32 37", 3);
    public static readonly DeviceCommandRecord OPEN_FISCAL_RECEIPT = new DeviceCommandRecord("30 30 33 30", 3);
    public static readonly DeviceCommandRecord CLOSE_FISCAL_RECEIPT = new DeviceCommandRecord("30 30 33 38", 3);
    public static readonly DeviceCommandRecord PRINT_FREE_NON_FISCAL_TEXT = new DeviceCommandRecord("30 30 32 3A", 3);
    public static readonly DeviceCommandRecord PRINT_FISCAL_TEXT = new DeviceCommandRecord("30 30 33 36", 3);
    public static readonly DeviceCommandRecord REGISTER_SALE = new DeviceCommandRecord("30 30 33 31", 3);
    public static readonly DeviceCommandRecord SUBTOTAL = new DeviceCommandRecord("30 30 33 33", 3);
    public static readonly DeviceCommandRecord PAYMENT = new DeviceCommandRecord("30 30 33 35", 3);
    public static readonly DeviceCommandRecord CANCEL_FISCAL_RECEIPT = new DeviceCommandRecord("30 30 33 3C", 3);
    /// <summary>
    /// 60 is the largest second argument here, the same value DaisyCommands gives
    /// DAILY_FINANCIAL_REPORT.
    /// </summary>
    public static readonly DeviceCommandRecord REPORT_Z_AND_X = new DeviceCommandRecord("30 30 34 35", 60);
    public static readonly DeviceCommandRecord ADDITIONAL_DAILY_INFORMATION = new DeviceCommandRecord("30 30 36 3E", 10);
    public static readonly DeviceCommandRecord READ_VAT_RATES = new DeviceCommandRecord("30 30 33 32", 3);
    /// <summary>
    /// 30 matches PROGRAM_TAX_RATES in DaisyCommands.
    /// </summary>
    public static readonly DeviceCommandRecord PROGRAM_VAT_RATES = new DeviceCommandRecord("30 30 35 33", 30);
    public static readonly DeviceCommandRecord ENTER_AND_PRINT_INVOICE_DATA = new DeviceCommandRecord("30 30 33 39", 3);
    public static readonly DeviceCommandRecord PRINT_BAR_CODE = new DeviceCommandRecord("30 30 35 34", 3);
    public static readonly DeviceCommandRecord STATUS_OF_THE_FISCAL_TRANSACTION = new DeviceCommandRecord("30 30 34 3C", 3);
    public static readonly DeviceCommandRecord COPY_OF_LAST_FISCAL_RECEIPT = new DeviceCommandRecord("30 30 36 3D", 3);
    public static readonly DeviceCommandRecord PRINT_SEPARATING_LINE = new DeviceCommandRecord("30 30 35 3C", 3);
    public static readonly DeviceCommandRecord CLEAR_DISPLAY = new DeviceCommandRecord("30 30 32 31", 3);
    public static readonly DeviceCommandRecord DISPLAY_UPPER = new DeviceCommandRecord("30 30 32 3F", 3);
    public static readonly DeviceCommandRecord DISPLAY_LOWER = new DeviceCommandRecord("30 30 32 33", 3);
    public static readonly DeviceCommandRecord CASH_IN_OUT = new DeviceCommandRecord("30 30 34 36", 3);
    public static readonly DeviceCommandRecord OPEN_DRAWER = new DeviceCommandRecord("30 30 36 3A", 3);
    public static readonly DeviceCommandRecord ASK_FOR_Z_REPORT_STRUCUTED_INFORMATION = new DeviceCommandRecord("30 30 37 3E", 3);
    public static readonly DeviceCommandRecord PROGRAM_ITEM = new DeviceCommandRecord("30 30 36 3B", 3);
}
