/*
 * Holds the totals of one report read back from a device: a sequence number, a timestamp, eight
 * lettered tax amounts with their total, the matching eight storno amounts with their total, and a
 * hash string. FromDeviceResponse builds one by mapping reply fields to properties purely by
 * position, so the property order below mirrors the field order.
 */
using System.Globalization;
using MineLia.DTOs.App.Responses;

    namespace MineLia.Models.Reports;

/// <summary>
/// Every property is required, so any object initializer outside FromDeviceResponse must set all 21
/// of them.
/// </summary>
public class ReportZ
{
    /// <summary>
    /// Parsed from field 0 with int.Parse and no culture argument, so the current culture applies
    /// here, unlike the invariant culture used for the decimal fields.
    /// </summary>
    public required int Number { get; set; }
    /// <summary>
    /// Parsed from field 1 as day-month-year plus 24-hour time to the minute; text carrying seconds
    /// does not match the pattern and throws, and the resulting Kind is Unspecified.
    /// </summary>
    public required DateTime Date { get; set; }
    /// <summary>
    /// Tax fields use the invariant culture, so "1,234.50" parses as 1234.50, with the comma taken
    /// as a thousands separator.
    /// </summary>
    public required decimal TaxA { get; set; }
    public required decimal TaxB { get; set; }
    public required decimal TaxC { get; set; }
    public required decimal TaxD { get; set; }
    public required decimal TaxE { get; set; }
    public required decimal TaxF { get; set; }
    public required decimal TaxG { get; set; }
    public required decimal TaxH { get; set; }
    /// <summary>
    /// Read directly from field 10 rather than summed from TaxA to TaxH; the code does not check
    /// that they agree.
    /// </summary>
    public required decimal TaxTotal { get; set; }
    public required decimal StornoTaxA { get; set; }
    public required decimal StornoTaxB { get; set; }
    public required decimal StornoTaxC { get; set; }
    public required decimal StornoTaxD { get; set; }
    public required decimal StornoTaxE { get; set; }
    public required decimal StornoTaxF { get; set; }
    public required decimal StornoTaxG { get; set; }
    public required decimal StornoTaxH { get; set; }
    public required decimal StornoTaxTotal { get; set; }
    /// <summary>
    /// Field 20 is stored unparsed and unchecked, and any fields after it are ignored.
    /// </summary>
    public required string Hash { get; set; }

    /// <summary>
    /// Expects at least 21 fields in this fixed order; a short array throws
    /// IndexOutOfRangeException and a bad number throws FormatException.
    /// </summary>
    public static ReportZ FromDeviceResponse(DeviceResponse response)
    {
        // All fields are parsed inside one initializer, so the first bad field throws before any
        // object is returned.
        return new ReportZ()
        {
            Number = int.Parse(response.ResponseData[0]),
            Date = DateTime.ParseExact(response.ResponseData[1], "dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture),
            TaxA = decimal.Parse(response.ResponseData[2], CultureInfo.InvariantCulture),
            TaxB = decimal.Parse(response.ResponseData[3], CultureInfo.InvariantCulture),
            TaxC = decimal.Parse(response.ResponseData[4], CultureInfo.InvariantCulture),
            TaxD = decimal.Parse(response.ResponseData[5], CultureInfo.InvariantCulture),
            TaxE = decimal.Parse(response.ResponseData[6], CultureInfo.InvariantCulture),
            TaxF = decimal.Parse(response.ResponseData[7], CultureInfo.InvariantCulture),
            TaxG = decimal.Parse(response.ResponseData[8], CultureInfo.InvariantCulture),
            TaxH = decimal.Parse(response.ResponseData[9], CultureInfo.InvariantCulture),
            TaxTotal = decimal.Parse(response.ResponseData[10], CultureInfo.InvariantCulture),
            StornoTaxA = decimal.Parse(response.ResponseData[11], CultureInfo.InvariantCulture),
            StornoTaxB = decimal.Parse(response.ResponseData[12], CultureInfo.InvariantCulture),
            StornoTaxC = decimal.Parse(response.ResponseData[13], CultureInfo.InvariantCulture),
            StornoTaxD = decimal.Parse(response.ResponseData[14], CultureInfo.InvariantCulture),
            StornoTaxE = decimal.Parse(response.ResponseData[15], CultureInfo.InvariantCulture),
            StornoTaxF = decimal.Parse(response.ResponseData[16], CultureInfo.InvariantCulture),
            StornoTaxG = decimal.Parse(response.ResponseData[17], CultureInfo.InvariantCulture),
            StornoTaxH = decimal.Parse(response.ResponseData[18], CultureInfo.InvariantCulture),
            StornoTaxTotal = decimal.Parse(response.ResponseData[19], CultureInfo.InvariantCulture),
            Hash = response.ResponseData[20]
        };
    }
}
