/*
 * Accepts a legacy receipt as a JSON list of strings, parses it with FormatReceiptService and
 * prints it through the device command service. It answers with a FiscalNetResponse rather than an
 * HTTP error. An empty body, a parse error, a device error or an unexpected exception each become
 * a response whose ReceiptStatus is the string "false", with an error code and text. Fiscal
 * receipts that print successfully are then passed to the reporting service.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EmbedIO.WebApi;
using MineLia.Cloud.Services;
using MineLia.Controllers.Interfaces;
using MineLia.DTOs.App.Responses;
using MineLia.Models.Legacy;
using MineLia.Services;
using MineLia.Providers.i18n;
using MineLia.System.Constants.Enums;
using MineLia.System.Exceptions;
using MineLia.System.Helpers;
using MineLia.System.Locators;
using EmbedIO;
using Sentry;

namespace MineLia.Controllers;

public class LegacyController : LegacyApiController
{
    private readonly DeviceCommandService _deviceCommandService;
    private readonly ReceiptReportingService _receiptReporting;

    public LegacyController()
    {
        _deviceCommandService = ServiceLocator.GetService<DeviceCommandService>();
        _receiptReporting = ServiceLocator.GetService<ReceiptReportingService>();
    }    

    public override async Task<FiscalNetResponse> PrintFiscalReceipt([JsonData] List<string>? request )
    {
        // Null and empty lists are both rejected before parsing.
        if (request is null || request.Count == 0)
        {
            return new FiscalNetResponse
            {
                ReceiptStatus = "false",
                ReceiptNumber = "",
                ErrorCode = i18nProvider.GetMessage("ERR_INVALID_REQUEST"),
                ErrorInfo = i18nProvider.GetMessage("REQUEST_IS_NULL_OR_EMPTY")
            };
        }

        MineLia.Models.Legacy.LegacyFiscalReceipt legacyFiscalNetReceipt;
        
        try
        {
            // Any parse exception is caught and its message returned as ErrorInfo, so input that
            // fails to parse never reaches the device.
            legacyFiscalNetReceipt = FormatReceiptService.FormatLegacyReceipt(request);
        }
        catch (Exception ex)
        {
             return new FiscalNetResponse
            {
                ReceiptStatus = "false",
                ReceiptNumber = "",
                ErrorCode = i18nProvider.GetMessage("ERR_INVALID_REQUEST"),
                ErrorInfo = ex.Message
            };
        }

        // A receipt number is expected only for parsed types listed in
        // ReceiptTypesThatShouldHaveReceiptNumber; only the Fiscal type counts as a fiscal receipt
        // for error recovery and for choosing the receipt number index.
        bool shouldHaveReceiptNumber = MineLia.Models.Legacy.LegacyFiscalReceipt.ReceiptTypesThatShouldHaveReceiptNumber.Contains(legacyFiscalNetReceipt.Type);
        bool isFiscalReceipt = legacyFiscalNetReceipt.Type == LegacyFiscalReceiptType.Fiscal;

        // shouldCancelFiscalReceipt is passed as true for every receipt type.
        FiscalNetResponse response = await RunCommand(
            () => _deviceCommandService.PrintLegacyReceiptAsync(legacyFiscalNetReceipt),
            shouldHaveReceiptNumber,
            isFiscalReceipt: isFiscalReceipt,
            shouldCancelFiscalReceipt: true);

        // Reporting needs both a "true" status and the Fiscal type, and it receives the raw string
        // list rather than the parsed receipt.
        if (response.ReceiptStatus == "true" && legacyFiscalNetReceipt.Type == LegacyFiscalReceiptType.Fiscal)
        {
            _receiptReporting.ReportSucceeded("cashRegister.printFiscalReceipt", request, response);
        }

        return response;
    }

    /// <summary>
    /// Converts the device reply into a FiscalNetResponse. ReceiptStatus is "true" only when
    /// ResponseCode is 0. The receipt number is read from ResponseData only when the type expects
    /// one: a fiscal receipt on the cash register type checked below reads
    /// TremolStatusReceiptNumberIndex, and every other case reads index 0.
    /// </summary>
    private async Task<FiscalNetResponse> RunCommand(
        Func<Task<DTOs.App.Responses.DeviceResponse>> command,
        bool shouldHaveReceiptNumber,
        bool isFiscalReceipt = false,
        bool shouldCancelFiscalReceipt = false)
    {
        try
        {
            DTOs.App.Responses.DeviceResponse result = await command.Invoke();
            // Tremol's close reply carries the receipt number at [19]; other replies at [0].
            int receiptNumberIndex = isFiscalReceipt && CashRegisterTypeResolver.Resolve() is CashRegisterType.Tremol ? DeviceCommandService.TremolStatusReceiptNumberIndex : 0;
            
            // A non-zero ResponseCode without an exception gives "false" with empty error fields.
            // If ResponseData has fewer entries than the index, the resulting exception is handled
            // by the generic catch below as an internal error.
            return new FiscalNetResponse
            {
                ReceiptStatus = result.ResponseCode == 0 ? "true" : "false",
                ReceiptNumber = shouldHaveReceiptNumber ? result.ResponseData[receiptNumberIndex] : "",
                ErrorCode = "",
                ErrorInfo = ""
            };
        }
        catch (DeviceException ex)
        {
            string errorMessage = ex.Message;
            
            // Recovery runs in its own try so that its failure is absorbed here; its message then
            // replaces the device message in ErrorInfo, while ErrorCode still comes from the
            // original exception.
            try
            {
                await DeviceExceptionHandler.HandleDeviceExceptionAsync(ex, _deviceCommandService, isFiscalReceipt, shouldCancelFiscalReceipt);
            }
            catch (Exception recoveryEx)
            {
                errorMessage = recoveryEx.Message;
            }
            
             // ErrorCode is the absolute value of the device response code as text, so a code of
             // -105 becomes "105".
             return new FiscalNetResponse
            {
                ReceiptStatus = "false",
                ReceiptNumber = "",
                ErrorCode = Math.Abs(ex.ResponseCode).ToString(),
                ErrorInfo = errorMessage
            };
        }
        catch (Exception ex)
        {
            // Unexpected exceptions are sent to Sentry and reported with the localized
            // ERR_INTERNAL code; DeviceException, handled above, is not sent.
            SentrySdk.CaptureException(ex);
             return new FiscalNetResponse
            {
                ReceiptStatus = "false",
                ReceiptNumber = "",
                ErrorCode = i18nProvider.GetMessage("ERR_INTERNAL"),
                ErrorInfo = ex.Message
            };
        }
    }
}
