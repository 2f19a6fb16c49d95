/*
 * Names each Daisy device command as a shared DeviceCommandRecord, pairing its code string with a
 * numeric second argument so that callers use a field rather than repeating literals. The fields
 * are static readonly, so they are created once when the class is first used and cannot be
 * reassigned.
 */
using MineLia.System.Constants.Commands.Models;

namespace MineLia.System.Constants.Commands;

/// <summary>
/// Every code here is a two-character hex string, unlike the four space-separated pairs used in
/// DatecsCommands, so codes from the two classes cannot be mixed.
/// </summary>
public static class DaisyCommands
{
    /// <summary>
    /// The second argument is 3 for every entry except DAILY_FINANCIAL_REPORT (60),
    /// INFORMATION_ABOUT_CURRENT_DAY (10) and PROGRAM_TAX_RATES (30); DatecsCommands uses the same
    /// three values for its report, daily-information and VAT-programming entries.
    /// </summary>
    public static readonly DeviceCommandRecord SEND_REPORTS_IN_TEXT_TYPE = new DeviceCommandRecord("99", 3);
    public static readonly DeviceCommandRecord PRINT_SYSTEM_PARAMETERS = new DeviceCommandRecord("A6", 3);
    public static readonly DeviceCommandRecord START_NON_FISCAL_RECEIPT = new DeviceCommandRecord("26", 3);
    public static readonly DeviceCommandRecord END_NON_FISCAL_RECEIPT = new DeviceCommandRecord("27", 3);
    public static readonly DeviceCommandRecord START_FISCAL_RECEIPT = new DeviceCommandRecord("30", 3);
    public static readonly DeviceCommandRecord END_FISCAL_RECEIPT = new DeviceCommandRecord("38", 3);
    public static readonly DeviceCommandRecord PRINT_NON_FISCAL_TEXT = new DeviceCommandRecord("2A", 3);
    public static readonly DeviceCommandRecord PRINT_FISCAL_TEXT = new DeviceCommandRecord("36", 3);
    public static readonly DeviceCommandRecord SALE = new DeviceCommandRecord("31", 3);
    public static readonly DeviceCommandRecord PLU_SALE = new DeviceCommandRecord("3A", 3);
    public static readonly DeviceCommandRecord SUBTOTAL = new DeviceCommandRecord("33", 3);
    public static readonly DeviceCommandRecord TOTAL_SUM = new DeviceCommandRecord("35", 3);
    public static readonly DeviceCommandRecord CANCEL_FISCAL_RECEIPT = new DeviceCommandRecord("82", 3);
    /// <summary>
    /// At 60 this is the largest second argument in the class, twenty times the usual 3.
    /// </summary>
    public static readonly DeviceCommandRecord DAILY_FINANCIAL_REPORT = new DeviceCommandRecord("45", 60);
    public static readonly DeviceCommandRecord PROGRAM_BUYER_DATA = new DeviceCommandRecord("98", 3);
    public static readonly DeviceCommandRecord PRINT_BUYERS_DATA = new DeviceCommandRecord("39", 3);
    public static readonly DeviceCommandRecord INFORMATION_ABOUT_CURRENT_DAY = new DeviceCommandRecord("6E", 10);
    public static readonly DeviceCommandRecord CURRENT_TAX_RATES = new DeviceCommandRecord("61", 3);
    public static readonly DeviceCommandRecord PROGRAM_TAX_RATES = new DeviceCommandRecord("60", 30);
    public static readonly DeviceCommandRecord PRINT_BAR_CODE = new DeviceCommandRecord("54", 3);
    public static readonly DeviceCommandRecord STATUS_OF_THE_FISCAL_TRANSACTION = new DeviceCommandRecord("4C", 3);
    public static readonly DeviceCommandRecord CLEAR_DISPLAY = new DeviceCommandRecord("21", 3);
    public static readonly DeviceCommandRecord DISPLAY_UPPER = new DeviceCommandRecord("2F", 3);
    public static readonly DeviceCommandRecord DISPLAY_LOWER = new DeviceCommandRecord("23", 3);
    public static readonly DeviceCommandRecord REPORT_FROM_FM_BY_NUMBER = new DeviceCommandRecord("49", 3);
    public static readonly DeviceCommandRecord FD_ERROR_DESCRIPTION = new DeviceCommandRecord("AE", 3);
    public static readonly DeviceCommandRecord CONSTANTS_INFORMATION = new DeviceCommandRecord("80", 3);
}
