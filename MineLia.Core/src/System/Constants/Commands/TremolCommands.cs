/*
 * Names the fiscal-device commands as code strings paired with reply timeouts in seconds, so
 * callers pick a record instead of repeating raw codes and waits. Most entries wait 3 seconds, and
 * longer waits are reserved for a few slower operations.
 */
using MineLia.System.Constants.Commands.Models;

namespace MineLia.System.Constants.Commands;

public static class TremolCommands
{
    /// <summary>
    /// Status, info and diagnostics queries each wait 3 seconds.
    /// </summary>
    public static readonly DeviceCommandRecord STATUS = new("20", 3);
    public static readonly DeviceCommandRecord DEVICE_INFO = new("21", 3);
    public static readonly DeviceCommandRecord DIAGNOSTICS = new("22", 3);
    public static readonly DeviceCommandRecord CLEAR_DISPLAY = new("24", 3);
    public static readonly DeviceCommandRecord DISPLAY_UPPER = new("25", 3);
    public static readonly DeviceCommandRecord DISPLAY_LINE_ONE = new("26", 3);
    public static readonly DeviceCommandRecord DISPLAY_LINE_TWO = new("27", 3);
    public static readonly DeviceCommandRecord OPEN_DRAWER = new("2A", 3);
    public static readonly DeviceCommandRecord PAPER_FEED = new("2B", 3);
    public static readonly DeviceCommandRecord OPEN_NON_FISCAL_RECEIPT = new("2E", 3);
    /// <summary>
    /// Closing a non-fiscal receipt waits 10 seconds, against 3 for closing a fiscal one.
    /// </summary>
    public static readonly DeviceCommandRecord CLOSE_NON_FISCAL_RECEIPT = new("2F", 10);

    public static readonly DeviceCommandRecord OPEN_FISCAL_RECEIPT = new("30", 3);
    public static readonly DeviceCommandRecord CLOSE_FISCAL_RECEIPT = new("38", 3);
    public static readonly DeviceCommandRecord CANCEL_FISCAL_RECEIPT = new("39", 3);
    public static readonly DeviceCommandRecord COPY_OF_LAST_RECEIPT = new("3A", 3);
    public static readonly DeviceCommandRecord AUTO_CLOSE_RECEIPT = new("36", 3);
    /// <summary>
    /// The four sale-registration commands each allow 5 seconds, above the 3 used by subtotal and
    /// payment.
    /// </summary>
    public static readonly DeviceCommandRecord REGISTER_SALE_BY_VAT = new("31", 5);
    public static readonly DeviceCommandRecord REGISTER_SALE_FROM_DB = new("32", 5);
    public static readonly DeviceCommandRecord REGISTER_SALE_BY_DEPT = new("34", 5);
    public static readonly DeviceCommandRecord REGISTER_SALE_FRACTIONAL = new("3D", 5);
    public static readonly DeviceCommandRecord SUBTOTAL = new("33", 3);
    public static readonly DeviceCommandRecord PAYMENT = new("35", 3);
    public static readonly DeviceCommandRecord DISCOUNT_ADDITION = new("3E", 3);
    /// <summary>
    /// PRINT_FREE_TEXT and PRINT_SEPARATING_LINE share code "37" and a 10-second timeout, so the
    /// two records compare equal under record-struct value equality.
    /// </summary>
    public static readonly DeviceCommandRecord PRINT_FREE_TEXT = new("37", 10);
    public static readonly DeviceCommandRecord PRINT_SEPARATING_LINE = new("37", 10);
    public static readonly DeviceCommandRecord CASH_IN_OUT = new("3B", 3);
    public static readonly DeviceCommandRecord PRINT_BAR_CODE = new("51", 3);


    /// <summary>
    /// At 60 seconds this is the longest wait in the table.
    /// </summary>
    public static readonly DeviceCommandRecord REPORT_Z_AND_X = new("7C", 60);
    public static readonly DeviceCommandRecord STATUS_OF_FISCAL_TRANSACTION = new("72", 3);
    public static readonly DeviceCommandRecord ASK_FOR_Z_REPORT_STRUCTURED_INFORMATION = new("78", 3);
    /// <summary>
    /// The daily-amount reads and the last-report read each allow 10 seconds.
    /// </summary>
    public static readonly DeviceCommandRecord READ_DAILY_AMOUNTS_BY_VAT = new("6D", 10);
    public static readonly DeviceCommandRecord READ_DAILY_AVAILABLE_AMOUNTS = new("6E", 10);
    public static readonly DeviceCommandRecord READ_LAST_DAILY_REPORT_INFO = new("73", 10);
    public static readonly DeviceCommandRecord READ_VAT_RATES = new("62", 3);
    /// <summary>
    /// Programming VAT rates waits 30 seconds, while reading them waits 3.
    /// </summary>
    public static readonly DeviceCommandRecord PROGRAM_VAT_RATES = new("42", 30);
    public static readonly DeviceCommandRecord READ_FD_NUMBERS = new("60", 3);
    /// <summary>
    /// Reading an article allows 5 seconds, and programming an item allows 3.
    /// </summary>
    public static readonly DeviceCommandRecord READ_ARTICLE = new("6B", 5);
    public static readonly DeviceCommandRecord PROGRAM_ITEM = new("4B", 3);
    public static readonly DeviceCommandRecord READ_OPERATOR = new("6A", 3);
}
