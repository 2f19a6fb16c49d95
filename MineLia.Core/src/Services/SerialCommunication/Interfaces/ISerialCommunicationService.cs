using MineLia.DTOs.App.Responses;
using MineLia.Models.BarCodes;
using MineLia.Models.Cash;
using MineLia.Models.OpenFiscalReceipts;
using MineLia.Models.OpenNonFiscalReceipts;
using MineLia.Models.Payments;
using MineLia.Models.Reports;
using MineLia.Models.Sales;
using MineLia.Models.Subtotals;
using MineLia.Models.Texts;
using MineLia.Models.VatRates;
using System.Threading.Tasks;

namespace MineLia.Services.SerialCommunication.Interfaces
{
    /// <summary>
    /// Interface for fiscal device command operations over a communication channel.
    /// </summary>
    public interface ISerialCommunicationService
    {
        /// <summary>
        /// Opens a non-fiscal receipt.
        /// </summary>
        Task<DeviceResponse> OpenNonFiscalReceiptAsync(DeviceSequence sequence, OpenNonFiscalReceipt openNonFiscalReceipt);

        /// <summary>
        /// Closes the current non-fiscal receipt.
        /// </summary>
        Task<DeviceResponse> CloseNonFiscalReceiptAsync(DeviceSequence sequence);

        /// <summary>
        /// Opens a fiscal receipt.
        /// </summary>
        Task<DeviceResponse> OpenFiscalReceiptAsync(DeviceSequence sequence, OpenFiscalReceipt openFiscalReceipt);

        /// <summary>
        /// Closes the current fiscal receipt.
        /// </summary>
        Task<DeviceResponse> CloseFiscalReceiptAsync(DeviceSequence sequence);

        /// <summary>
        /// Prints text on a non-fiscal receipt.
        /// </summary>
        Task<DeviceResponse> PrintNonFiscalTextAsync(DeviceSequence sequence, Text text);

        /// <summary>
        /// Prints text on a fiscal receipt.
        /// </summary>
        Task<DeviceResponse> PrintFiscalTextAsync(DeviceSequence sequence, Text text);

        /// <summary>
        /// Registers a free sale.
        /// </summary>
        Task<DeviceResponse> RegisterFreeSaleAsync(DeviceSequence sequence, FreeSale freeSale);

        /// <summary>
        /// Registers a PLU sale.
        /// </summary>
        Task<DeviceResponse> RegisterPluSaleAsync(DeviceSequence sequence, PluSale pluSale);

        /// <summary>
        /// Calculates the subtotal.
        /// </summary>
        Task<DeviceResponse> SubtotalAsync(DeviceSequence sequence, Subtotal subtotal);

        /// <summary>
        /// Registers a payment.
        /// </summary>
        Task<DeviceResponse> PaymentAsync(DeviceSequence sequence, Payment payment);

        /// <summary>
        /// Cancels the current fiscal receipt.
        /// </summary>
        Task<DeviceResponse> CancelFiscalReceiptAsync(DeviceSequence sequence);

        /// <summary>
        /// Prints a bar code.
        /// </summary>
        Task<DeviceResponse> PrintBarCodeAsync(DeviceSequence sequence, BarCode barCode);

        /// <summary>
        /// Prints the Z report.
        /// </summary>
        Task<DeviceResponse> ReportZAsync(DeviceSequence sequence);

        /// <summary>
        /// Prints the X report.
        /// </summary>
        Task<DeviceResponse> ReportXAsync(DeviceSequence sequence);

        /// <summary>
        /// Gets the daily report summary.
        /// </summary>
        Task<DailyReportSummary> GetDailyReportSummaryAsync(DeviceSequence sequence, bool zeroing);

        /// <summary>
        /// Gets the VAT rates configured on the device.
        /// </summary>
        Task<VatRatesSummary> GetVatRatesAsync(DeviceSequence sequence);

        /// <summary>
        /// Programs the VAT rates on the device.
        /// </summary>
        Task<VatRatesProgrammingSummary> ProgramVatRatesAsync(DeviceSequence sequence, VatRatesProgramming programming);

        /// <summary>
        /// Gets the status of the current fiscal transaction.
        /// </summary>
        Task<DeviceResponse> StatusOfTheFiscalTransactionAsync(DeviceSequence sequence);

        /// <summary>
        /// Prints a copy of the last fiscal receipt.
        /// </summary>
        Task<DeviceResponse> CopyOfLastFiscalReceiptAsync(DeviceSequence sequence);

        /// <summary>
        /// Prints a separating line.
        /// </summary>
        Task<DeviceResponse> PrintSeparatingLineAsync(DeviceSequence sequence, string type);

        /// <summary>
        /// Clears the display.
        /// </summary>
        Task<DeviceResponse> ClearDisplayAsync(DeviceSequence sequence);

        /// <summary>
        /// Shows text on the first display line.
        /// </summary>
        Task<DeviceResponse> DisplayLineOne(DeviceSequence sequence, string text);

        /// <summary>
        /// Shows text on the second display line.
        /// </summary>
        Task<DeviceResponse> DisplayLineTwo(DeviceSequence sequence, string text);

        /// <summary>
        /// Registers a cash in or cash out operation.
        /// </summary>
        Task<DeviceResponse> CashInOutAsync(DeviceSequence sequence, CashInOut cashInOut);

        /// <summary>
        /// Opens the cash drawer.
        /// </summary>
        Task<DeviceResponse> OpenDrawerAsync(DeviceSequence sequence);

        /// <summary>
        /// Gets a Z report from the fiscal memory by its number.
        /// </summary>
        Task<DeviceResponse> GetZReportFromFiscalMemoryById(DeviceSequence sequence, int number);

        /// <summary>
        /// Gets the serial number of the device.
        /// </summary>
        Task<string> GetDeviceSerialNumberAsync();

        /// <summary>
        /// Executes a command and parses the device response.
        /// </summary>
        Task<DeviceResponse> ExecuteAndParseResponseAsync(DeviceSequence sequence, string command, int timeoutSeconds = 3);

        /// <summary>
        /// Parses a raw device response.
        /// </summary>
        static abstract DeviceResponse ParseResponse(string response);
    }
}
