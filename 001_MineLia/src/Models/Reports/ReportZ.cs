using System.Globalization;
using MineLia.DTOs.App.Responses;

    namespace MineLia.Models.Reports;

public class ReportZ
{
    public required int Number { get; set; }
    public required DateTime Date { get; set; }
    public required decimal TaxA { get; set; }
    public required decimal TaxB { get; set; }
    public required decimal TaxC { get; set; }
    public required decimal TaxD { get; set; }
    public required decimal TaxE { get; set; }
    public required decimal TaxF { get; set; }
    public required decimal TaxG { get; set; }
    public required decimal TaxH { get; set; }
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
    public required string Hash { get; set; }

    /// <summary>
    /// Expects at least 21 fields in this fixed order; a short array throws
    /// IndexOutOfRangeException and a bad number throws FormatException.
    /// </summary>
    public static ReportZ FromDeviceResponse(DeviceResponse response)
    {
        return new ReportZ()
        {
            Number = int.Parse(response.ResponseData[0]),
            Date = DateTime.ParseExact(response.ResponseData[1], "dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture),
            TaxA = decimal.Parse(response.ResponseData[2]),
            TaxB = decimal.Parse(response.ResponseData[3]),
            TaxC = decimal.Parse(response.ResponseData[4]),
            TaxD = decimal.Parse(response.ResponseData[5]),
            TaxE = decimal.Parse(response.ResponseData[6]),
            TaxF = decimal.Parse(response.ResponseData[7]),
            TaxG = decimal.Parse(response.ResponseData[8]),
            TaxH = decimal.Parse(response.ResponseData[9]),
            TaxTotal = decimal.Parse(response.ResponseData[10]),
            StornoTaxA = decimal.Parse(response.ResponseData[11]),
            StornoTaxB = decimal.Parse(response.ResponseData[12]),
            StornoTaxC = decimal.Parse(response.ResponseData[13]),
            StornoTaxD = decimal.Parse(response.ResponseData[14]),
            StornoTaxE = decimal.Parse(response.ResponseData[15]),
            StornoTaxF = decimal.Parse(response.ResponseData[16]),
            StornoTaxG = decimal.Parse(response.ResponseData[17]),
            StornoTaxH = decimal.Parse(response.ResponseData[18]),
            StornoTaxTotal = decimal.Parse(response.ResponseData[19]),
            Hash = response.ResponseData[20]
        };
    }
}
