/*
 * Declares the HTTP API for driving a fiscal device through EmbedIO: each abstract method binds a
 * verb and a path, request bodies arrive as JSON through JsonData, and a concrete subclass does
 * the device work. The routes cover non-fiscal receipts, fiscal receipts and sales, bar codes, X
 * and Z reports, VAT rates, transaction status and the customer display. Every result is wrapped
 * in ApiResponse.
 */
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using MineLia.DTOs.App.Requests;
using MineLia.DTOs.App.Responses;
using MineLia.Models.Reports;

namespace MineLia.Controllers.Interfaces;

public abstract class DeviceCommunicationApiController : WebApiController
{
    [Route(HttpVerbs.Post, "/open-non-fiscal-receipt")]
    public abstract Task<ApiResponse<string>> OpenNonFiscalReceipt([JsonData] OpenNonFiscalReceiptRequest request);
    
    [Route(HttpVerbs.Post, "/print-non-fiscal-text")]
    public abstract Task<ApiResponse<string>> PrintNonFiscalText([JsonData] PrintTextRequest request);
    
    /// <summary>
    /// Close and cancel take no body, so their routes carry no receipt details.
    /// </summary>
    [Route(HttpVerbs.Post, "/close-non-fiscal-receipt")]
    public abstract Task<ApiResponse<string>> CloseNonFiscalReceipt();
    
    [Route(HttpVerbs.Post, "/cancel-non-fiscal-receipt")]
    public abstract Task<ApiResponse<string>> CancelNonFiscalReceipt();
    
    [Route(HttpVerbs.Post, "/open-fiscal-receipt")]
    public abstract Task<ApiResponse<string>> OpenFiscalReceipt([JsonData] OpenFiscalReceiptRequest request);
    
    [Route(HttpVerbs.Post, "/print-fiscal-text")]
    public abstract Task<ApiResponse<string>> PrintFiscalText([JsonData] PrintTextRequest request);
    
    /// <summary>
    /// Free sales and PLU sales use separate request types, so each route is bound to its own JSON
    /// shape.
    /// </summary>
    [Route(HttpVerbs.Post, "/register-free-sale")]
    public abstract Task<ApiResponse<string>> RegisterFreeSale([JsonData] RegisterFreeSaleRequest request);
    
    [Route(HttpVerbs.Post, "/register-plu-sale")]
    public abstract Task<ApiResponse<string>> RegisterPluSale([JsonData] RegisterPluSaleRequest request);
    
    [Route(HttpVerbs.Post, "/subtotal")]
    public abstract Task<ApiResponse<string>> Subtotal([JsonData] SubtotalRequest request);
    
    [Route(HttpVerbs.Post, "/payment")]
    public abstract Task<ApiResponse<string>> Payment([JsonData] RegisterPaymentRequest request);
    
    [Route(HttpVerbs.Post, "/close-fiscal-receipt")]
    public abstract Task<ApiResponse<string>> CloseFiscalReceipt();
    
    [Route(HttpVerbs.Post, "/cancel-fiscal-receipt")]
    public abstract Task<ApiResponse<string>> CancelFiscalReceipt();
    
    [Route(HttpVerbs.Post, "/print-bar-code")]
    public abstract Task<ApiResponse<string>> PrintBarCode([JsonData] BarCodeRequest request);
    
    /// <summary>
    /// The Z and X reports both return a DailyReportSummary; they differ only by route and by the
    /// implementation in the subclass.
    /// </summary>
    [Route(HttpVerbs.Post, "/report-z")]
    public abstract Task<ApiResponse<DailyReportSummary>> ReportZ();
    
    [Route(HttpVerbs.Post, "/report-x")]
    public abstract Task<ApiResponse<DailyReportSummary>> ReportX();
    
    [Route(HttpVerbs.Post, "/read-vat-rates")]
    public abstract Task<ApiResponse<VatRatesSummary>> ReadVatRates();
    
    /// <summary>
    /// The status route and the copy-of-last-receipt route return a DeviceResponse rather than a
    /// string.
    /// </summary>
    [Route(HttpVerbs.Post, "/status-of-the-fiscal-transaction")]
    public abstract Task<ApiResponse<DeviceResponse>> StatusOfTheFiscalTransaction();
    
    [Route(HttpVerbs.Post, "/copy-of-last-fiscal-receipt")]
    public abstract Task<ApiResponse<DeviceResponse>> CopyOfLastFiscalReceipt();
    
    /// <summary>
    /// The separating-line type arrives as the {type} URL segment and is passed on as an unparsed
    /// string.
    /// </summary>
    [Route(HttpVerbs.Post, "/print-separating-line/{type}")]
    public abstract Task<ApiResponse<string>> PrintSeparatingLine(string type);
    
    /// <summary>
    /// The whole-receipt routes take the full receipt in one JSON body, unlike the step-by-step
    /// open, print and close routes above.
    /// </summary>
    [Route(HttpVerbs.Post, "/print-fiscal-receipt")]
    public abstract Task<ApiResponse<string>> PrintFiscalReceipt([JsonData] PrintFiscalReceiptRequest request);
    
    [Route(HttpVerbs.Post, "/print-non-fiscal-receipt")]
    public abstract Task<ApiResponse<string>> PrintNonFiscalReceipt([JsonData] PrintNonFiscalReceiptRequest request);
    
    /// <summary>
    /// GET route whose number comes from the URL.
    /// </summary>
    [Route(HttpVerbs.Get, "/ask-for-z-report-structured-information/{number}")]
    public abstract Task<ApiResponse<ReportZ>> AskForZReportStructuredInformation(int number);
    
    [Route(HttpVerbs.Post, "/clear-display")]
    public abstract Task<ApiResponse<string>> ClearDisplay();
    
    /// <summary>
    /// Each display line has its own route, but both routes share DisplayLineRequest.
    /// </summary>
    [Route(HttpVerbs.Post, "/display-line-one")]
    public abstract Task<ApiResponse<string>> DisplayLineOne([JsonData] DisplayLineRequest request);
    
    [Route(HttpVerbs.Post, "/display-line-two")]
    public abstract Task<ApiResponse<string>> DisplayLineTwo([JsonData] DisplayLineRequest request);
}
