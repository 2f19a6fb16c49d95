/*
 * Turns the two status bytes a device sends back into a numeric code and then into readable text.
 * BuildErrorCode reads each byte as one hexadecimal digit through DecodeByte and packs them as
 * hundreds and units, so the first byte picks the FD condition and the second the command error.
 * GetMessage then looks the number up in the static table, falling back to a generated text. The
 * two IsSuccess overloads test either the raw byte pair or a code already built. The table is
 * filled once when the class is first used and is only read afterwards, so calls carry no state
 * between them.
 */
namespace MineLia.System.Constants.ErrorCodes;

/// <summary>
/// Apart from the read-only table nothing is stored, so a result of BuildErrorCode can be passed
/// straight to GetMessage or IsSuccess(int) without further conversion.
/// </summary>
public static class TremolErrorCodes
{
    /// <summary>
    /// Keys are hundreds*100+units, with 144 entries in all: hundreds 0 to 15 name the FD condition
    /// (0 meaning none) and units 0 to 8 name the command error. A key ending in 00 carries the FD
    /// text alone, while h01 to h08 join the FD text and the command text with ' | ', so 704 is the
    /// unclosed-receipt text plus 'Syntax error'. No key has units of 9 or more. Adding a new
    /// command error therefore means adding it under all sixteen hundreds for every combination to
    /// resolve.
    /// </summary>
    private static readonly Dictionary<int, string> ErrorCodeMap = new()
    {
        { 0, "OK" },
        { 1, "Command error: Invalid command" },
        { 2, "Command error: Illegal command" },
        { 3, "Command error: Z daily report is not zero" },
        { 4, "Command error: Syntax error" },
        { 5, "Command error: Input registers overflow" },
        { 6, "Command error: Zero input registers" },
        { 7, "Command error: Unavailable transaction for correction" },
        { 8, "Command error: Insufficient amount on hand" },
        { 100, "FD error: Out of paper, printer failure" },
        { 101, "FD error: Out of paper, printer failure | Command error: Invalid command" },
        { 102, "FD error: Out of paper, printer failure | Command error: Illegal command" },
        { 103, "FD error: Out of paper, printer failure | Command error: Z daily report is not zero" },
        { 104, "FD error: Out of paper, printer failure | Command error: Syntax error" },
        { 105, "FD error: Out of paper, printer failure | Command error: Input registers overflow" },
        { 106, "FD error: Out of paper, printer failure | Command error: Zero input registers" },
        { 107, "FD error: Out of paper, printer failure | Command error: Unavailable transaction for correction" },
        { 108, "FD error: Out of paper, printer failure | Command error: Insufficient amount on hand" },
        { 200, "FD error: Registers overflow" },
        { 201, "FD error: Registers overflow | Command error: Invalid command" },
        { 202, "FD error: Registers overflow | Command error: Illegal command" },
        { 203, "FD error: Registers overflow | Command error: Z daily report is not zero" },
        { 204, "FD error: Registers overflow | Command error: Syntax error" },
        { 205, "FD error: Registers overflow | Command error: Input registers overflow" },
        { 206, "FD error: Registers overflow | Command error: Zero input registers" },
        { 207, "FD error: Registers overflow | Command error: Unavailable transaction for correction" },
        { 208, "FD error: Registers overflow | Command error: Insufficient amount on hand" },
        { 300, "FD error: Clock failure or incorrect date&time" },
        { 301, "FD error: Clock failure or incorrect date&time | Command error: Invalid command" },
        { 302, "FD error: Clock failure or incorrect date&time | Command error: Illegal command" },
        { 303, "FD error: Clock failure or incorrect date&time | Command error: Z daily report is not zero" },
        { 304, "FD error: Clock failure or incorrect date&time | Command error: Syntax error" },
        { 305, "FD error: Clock failure or incorrect date&time | Command error: Input registers overflow" },
        { 306, "FD error: Clock failure or incorrect date&time | Command error: Zero input registers" },
        { 307, "FD error: Clock failure or incorrect date&time | Command error: Unavailable transaction for correction" },
        { 308, "FD error: Clock failure or incorrect date&time | Command error: Insufficient amount on hand" },
        { 400, "FD error: Opened fiscal receipt" },
        { 401, "FD error: Opened fiscal receipt | Command error: Invalid command" },
        { 402, "FD error: Opened fiscal receipt | Command error: Illegal command" },
        { 403, "FD error: Opened fiscal receipt | Command error: Z daily report is not zero" },
        { 404, "FD error: Opened fiscal receipt | Command error: Syntax error" },
        { 405, "FD error: Opened fiscal receipt | Command error: Input registers overflow" },
        { 406, "FD error: Opened fiscal receipt | Command error: Zero input registers" },
        { 407, "FD error: Opened fiscal receipt | Command error: Unavailable transaction for correction" },
        { 408, "FD error: Opened fiscal receipt | Command error: Insufficient amount on hand" },
        { 500, "FD error: Payment residue account" },
        { 501, "FD error: Payment residue account | Command error: Invalid command" },
        { 502, "FD error: Payment residue account | Command error: Illegal command" },
        { 503, "FD error: Payment residue account | Command error: Z daily report is not zero" },
        { 504, "FD error: Payment residue account | Command error: Syntax error" },
        { 505, "FD error: Payment residue account | Command error: Input registers overflow" },
        { 506, "FD error: Payment residue account | Command error: Zero input registers" },
        { 507, "FD error: Payment residue account | Command error: Unavailable transaction for correction" },
        { 508, "FD error: Payment residue account | Command error: Insufficient amount on hand" },
        { 600, "FD error: Opened non-fiscal receipt" },
        { 601, "FD error: Opened non-fiscal receipt | Command error: Invalid command" },
        { 602, "FD error: Opened non-fiscal receipt | Command error: Illegal command" },
        { 603, "FD error: Opened non-fiscal receipt | Command error: Z daily report is not zero" },
        { 604, "FD error: Opened non-fiscal receipt | Command error: Syntax error" },
        { 605, "FD error: Opened non-fiscal receipt | Command error: Input registers overflow" },
        { 606, "FD error: Opened non-fiscal receipt | Command error: Zero input registers" },
        { 607, "FD error: Opened non-fiscal receipt | Command error: Unavailable transaction for correction" },
        { 608, "FD error: Opened non-fiscal receipt | Command error: Insufficient amount on hand" },
        { 700, "FD error: Registered payment but receipt is not closed" },
        { 701, "FD error: Registered payment but receipt is not closed | Command error: Invalid command" },
        { 702, "FD error: Registered payment but receipt is not closed | Command error: Illegal command" },
        { 703, "FD error: Registered payment but receipt is not closed | Command error: Z daily report is not zero" },
        { 704, "FD error: Registered payment but receipt is not closed | Command error: Syntax error" },
        { 705, "FD error: Registered payment but receipt is not closed | Command error: Input registers overflow" },
        { 706, "FD error: Registered payment but receipt is not closed | Command error: Zero input registers" },
        { 707, "FD error: Registered payment but receipt is not closed | Command error: Unavailable transaction for correction" },
        { 708, "FD error: Registered payment but receipt is not closed | Command error: Insufficient amount on hand" },
        { 800, "FD error: Fiscal memory failure" },
        { 801, "FD error: Fiscal memory failure | Command error: Invalid command" },
        { 802, "FD error: Fiscal memory failure | Command error: Illegal command" },
        { 803, "FD error: Fiscal memory failure | Command error: Z daily report is not zero" },
        { 804, "FD error: Fiscal memory failure | Command error: Syntax error" },
        { 805, "FD error: Fiscal memory failure | Command error: Input registers overflow" },
        { 806, "FD error: Fiscal memory failure | Command error: Zero input registers" },
        { 807, "FD error: Fiscal memory failure | Command error: Unavailable transaction for correction" },
        { 808, "FD error: Fiscal memory failure | Command error: Insufficient amount on hand" },
        { 900, "FD error: Incorrect password" },
        { 901, "FD error: Incorrect password | Command error: Invalid command" },
        { 902, "FD error: Incorrect password | Command error: Illegal command" },
        { 903, "FD error: Incorrect password | Command error: Z daily report is not zero" },
        { 904, "FD error: Incorrect password | Command error: Syntax error" },
        { 905, "FD error: Incorrect password | Command error: Input registers overflow" },
        { 906, "FD error: Incorrect password | Command error: Zero input registers" },
        { 907, "FD error: Incorrect password | Command error: Unavailable transaction for correction" },
        { 908, "FD error: Incorrect password | Command error: Insufficient amount on hand" },
        { 1000, "FD error: Missing external display" },
        { 1001, "FD error: Missing external display | Command error: Invalid command" },
        { 1002, "FD error: Missing external display | Command error: Illegal command" },
        { 1003, "FD error: Missing external display | Command error: Z daily report is not zero" },
        { 1004, "FD error: Missing external display | Command error: Syntax error" },
        { 1005, "FD error: Missing external display | Command error: Input registers overflow" },
        { 1006, "FD error: Missing external display | Command error: Zero input registers" },
        { 1007, "FD error: Missing external display | Command error: Unavailable transaction for correction" },
        { 1008, "FD error: Missing external display | Command error: Insufficient amount on hand" },
        { 1100, "FD error: 24hours block - unprinted Z report" },
        { 1101, "FD error: 24hours block - unprinted Z report | Command error: Invalid command" },
        { 1102, "FD error: 24hours block - unprinted Z report | Command error: Illegal command" },
        { 1103, "FD error: 24hours block - unprinted Z report | Command error: Z daily report is not zero" },
        { 1104, "FD error: 24hours block - unprinted Z report | Command error: Syntax error" },
        { 1105, "FD error: 24hours block - unprinted Z report | Command error: Input registers overflow" },
        { 1106, "FD error: 24hours block - unprinted Z report | Command error: Zero input registers" },
        { 1107, "FD error: 24hours block - unprinted Z report | Command error: Unavailable transaction for correction" },
        { 1108, "FD error: 24hours block - unprinted Z report | Command error: Insufficient amount on hand" },
        { 1200, "FD error: Overheated printer thermal head" },
        { 1201, "FD error: Overheated printer thermal head | Command error: Invalid command" },
        { 1202, "FD error: Overheated printer thermal head | Command error: Illegal command" },
        { 1203, "FD error: Overheated printer thermal head | Command error: Z daily report is not zero" },
        { 1204, "FD error: Overheated printer thermal head | Command error: Syntax error" },
        { 1205, "FD error: Overheated printer thermal head | Command error: Input registers overflow" },
        { 1206, "FD error: Overheated printer thermal head | Command error: Zero input registers" },
        { 1207, "FD error: Overheated printer thermal head | Command error: Unavailable transaction for correction" },
        { 1208, "FD error: Overheated printer thermal head | Command error: Insufficient amount on hand" },
        { 1300, "FD error: Interrupt power supply in fiscal receipt (one time until status is read)" },
        { 1301, "FD error: Interrupt power supply in fiscal receipt (one time until status is read) | Command error: Invalid command" },
        { 1302, "FD error: Interrupt power supply in fiscal receipt (one time until status is read) | Command error: Illegal command" },
        { 1303, "FD error: Interrupt power supply in fiscal receipt (one time until status is read) | Command error: Z daily report is not zero" },
        { 1304, "FD error: Interrupt power supply in fiscal receipt (one time until status is read) | Command error: Syntax error" },
        { 1305, "FD error: Interrupt power supply in fiscal receipt (one time until status is read) | Command error: Input registers overflow" },
        { 1306, "FD error: Interrupt power supply in fiscal receipt (one time until status is read) | Command error: Zero input registers" },
        { 1307, "FD error: Interrupt power supply in fiscal receipt (one time until status is read) | Command error: Unavailable transaction for correction" },
        { 1308, "FD error: Interrupt power supply in fiscal receipt (one time until status is read) | Command error: Insufficient amount on hand" },
        { 1400, "FD error: Overflow EJ" },
        { 1401, "FD error: Overflow EJ | Command error: Invalid command" },
        { 1402, "FD error: Overflow EJ | Command error: Illegal command" },
        { 1403, "FD error: Overflow EJ | Command error: Z daily report is not zero" },
        { 1404, "FD error: Overflow EJ | Command error: Syntax error" },
        { 1405, "FD error: Overflow EJ | Command error: Input registers overflow" },
        { 1406, "FD error: Overflow EJ | Command error: Zero input registers" },
        { 1407, "FD error: Overflow EJ | Command error: Unavailable transaction for correction" },
        { 1408, "FD error: Overflow EJ | Command error: Insufficient amount on hand" },
        { 1500, "FD error: Insufficient conditions" },
        { 1501, "FD error: Insufficient conditions | Command error: Invalid command" },
        { 1502, "FD error: Insufficient conditions | Command error: Illegal command" },
        { 1503, "FD error: Insufficient conditions | Command error: Z daily report is not zero" },
        { 1504, "FD error: Insufficient conditions | Command error: Syntax error" },
        { 1505, "FD error: Insufficient conditions | Command error: Input registers overflow" },
        { 1506, "FD error: Insufficient conditions | Command error: Zero input registers" },
        { 1507, "FD error: Insufficient conditions | Command error: Unavailable transaction for correction" },
        { 1508, "FD error: Insufficient conditions | Command error: Insufficient amount on hand" },
    };

    /// <summary>
    /// Gets the error message for a given error code. Returns an "Unknown error code" message if not found.
    /// </summary>
    public static string GetMessage(int errorCode)
    {
        // TryGetValue keeps lookups from throwing on codes outside the table. For example
        // BuildErrorCode((byte)'3', (byte)'A') gives 3*100+10 = 310, which has no key, so the
        // caller receives 'Unknown error code: 310'. Negative values, gaps such as 9 to 99, and
        // codes above 1508 take the same path. Either branch returns a non-null string, so callers
        // need no null check.
        return ErrorCodeMap.TryGetValue(errorCode, out var message)
            ? message
            : $"Unknown error code: {errorCode}";
    }

    /// <summary>
    /// Converts two ASCII hex bytes (Ste1, Ste2) to a combined error code.
    /// Each byte is a hex char: '0'-'9', 'a'-'f', 'A'-'F'.
    /// The combined value = (Ste1 decimal * 100) + Ste2 decimal.
    /// Example: '0'='0' →(0*100)+0=0 "OK", '0'='1' →(0*100)+1=1 "Command error: Invalid command", '4'='0' →(4*100)+0=400 "FD error: Opened fiscal receipt"
    /// </summary>
    public static int BuildErrorCode(byte ste1, byte ste2)
    {
        // ste1 becomes the hundreds digit (0 to 15), which selects the FD condition block; upper-
        // and lowercase letters give the same value.
        int byte1 = DecodeByte(ste1);
        // ste2 becomes the units digit; a decoded value of 9 to 15 is still returned from
        // BuildErrorCode but matches no table key.
        int byte2 = DecodeByte(ste2);

        // The largest possible result is 15*100+15 = 1515, so the arithmetic cannot overflow. For
        // example ('B','5') gives 11*100+5 = 1105, the 24-hour block text joined with 'Input
        // registers overflow', and ('e','0') gives 14*100+0 = 1400, the EJ overflow text alone.
        return byte1 * 100 + byte2;
    }

    /// <summary>
    /// Compares the raw bytes directly instead of calling DecodeByte, so only the exact pair
    /// '0','0' is true. A pair containing a non-hex byte, such as ('x','0'), is false here even
    /// though BuildErrorCode turns it into 0.
    /// </summary>
    public static bool IsSuccess(byte ste1, byte ste2)
    {
        // The (byte) casts compare against ASCII 48, the value of '0', so a zero byte 0x00 does
        // not pass even though DecodeByte also maps it to 0.
        return ste1 == (byte)'0' && ste2 == (byte)'0';
    }

    /// <summary>
    /// Only 0 counts as success; every other code is a failure, including FD-only codes like 400
    /// and command-only codes like 4. 0 is also the one key whose message is 'OK'.
    /// </summary>
    public static bool IsSuccess(int errorCode)
    {
        // Equality with 0 is enough because BuildErrorCode never produces a negative value; the
        // smallest code is 0, from ('0','0').
        return errorCode == 0;
    }

    /// <summary>
    /// Turns one ASCII hex digit into its value 0 to 15 by subtracting the start of whichever range
    /// the byte falls in. The three ranges do not overlap, so the order of the checks does not
    /// change the result.
    /// </summary>
    private static int DecodeByte(byte b)
    {
        // Digits map directly: '7' is 55 and '0' is 48, giving 7.
        if (b >= (byte)'0' && b <= (byte)'9')
            return b - (byte)'0';
        // Lowercase letters are offset by 10 after subtracting 'a', so 'a' gives 10 and 'f' gives
        // 15.
        if (b >= (byte)'a' && b <= (byte)'f')
            return b - (byte)'a' + 10;
        // Uppercase letters follow the same rule, so 'C' and 'c' both give 12.
        if (b >= (byte)'A' && b <= (byte)'F')
            return b - (byte)'A' + 10;
        // Any other byte, such as 'g', a space or 0x00, falls back to 0 instead of raising an
        // error, so it builds the same code as '0'.
        return 0;
    }
}
