/*
 * Exposes the fiscal device's commands over the EmbedIO web API. Each endpoint rejects a null
 * body, builds a domain model from the request DTO through its builder or FromDTO, and passes a
 * lambda to RunCommand. RunCommand awaits the device call and turns its result or exception into
 * an ApiResponse or an HttpException. The services come from the service locator once per
 * controller instance, and the device-state service records whether the device answered. Because
 * RunCommand throws on every failure path, the calls to the reporting service after reports and
 * receipt prints run only after a successful command.
 */
using EmbedIO.WebApi;
using MineLia.Cloud.Services;
using MineLia.Controllers.Interfaces;
using MineLia.DTOs.App.Requests;
using MineLia.DTOs.App.Responses;
using MineLia.Models.BarCodes;
using MineLia.Models.OpenFiscalReceipts;
using MineLia.Models.OpenNonFiscalReceipts;
using MineLia.Models.Payments;
using MineLia.Models.Receipts;
using MineLia.Models.Reports;
using MineLia.Models.Sales;
using MineLia.Models.Subtotals;
using MineLia.Models.Texts;
using MineLia.Services;
using MineLia.Services.VatRates;
using MineLia.States.Devices;
using MineLia.Providers.i18n;
using MineLia.System.Exceptions;
using MineLia.System.Helpers;
using MineLia.System.Locators;
using EmbedIO;
using Sentry;
using System.Net;

namespace MineLia.Controllers;

public class DeviceCommunicationController : DeviceCommunicationApiController
{
    private readonly DeviceCommandService _deviceCommandService;
    private readonly DeviceStateService _deviceStateService;
    private readonly ReceiptReportingService _receiptReporting;
    private readonly VatRatesService _vatRatesService;

    /// <summary>
    /// Resolves the four services from ServiceLocator when the instance is created; the constructor
    /// itself takes no parameters.
    /// </summary>
    public DeviceCommunicationController()
    {
        _deviceCommandService = ServiceLocator.GetService<DeviceCommandService>();
        _deviceStateService = ServiceLocator.GetService<DeviceStateService>();
        _receiptReporting = ServiceLocator.GetService<ReceiptReportingService>();
        _vatRatesService = ServiceLocator.GetService<VatRatesService>();
    }

    public override async Task<ApiResponse<string>> OpenNonFiscalReceipt([JsonData] OpenNonFiscalReceiptRequest? request)
    {
        // A null body is rejected with 400 before any device call; the throw happens outside
        // RunCommand, so its exception mapping and device-state updates are not involved.
        if (request is null) throw HttpException.BadRequest(i18nProvider.GetMessage("REQUEST_IS_NULL"));

        // The DTO is built inside the lambda, so any exception thrown while building is mapped by
        // RunCommand as well, for example an InvalidValueException becomes 400.
        return await RunCommand(() => _deviceCommandService.OpenNonFiscalReceiptAsync(Models.OpenNonFiscalReceipts.OpenNonFiscalReceipt.CreateBuilder().FromDTO(request).Build()));
    }

    public override async Task<ApiResponse<string>> PrintNonFiscalText([FormData] PrintTextRequest? request)
    {
        if (request is null) throw HttpException.BadRequest(i18nProvider.GetMessage("REQUEST_IS_NULL"));

        return await RunCommand(() => _deviceCommandService.PrintNonFiscalTextAsync(Text.CreateBuilder().FromDTO(request).Build()));
    }

    public override async Task<ApiResponse<string>> CloseNonFiscalReceipt()
    {
        // The method group is passed directly because the command takes no arguments; the
        // isFiscalReceipt flag is read by RunCommand only when the device raises a
        // DeviceException.
        return await RunCommand(_deviceCommandService.CloseNonFiscalReceiptAsync, isFiscalReceipt: true);
    }

    public override async Task<ApiResponse<string>> CancelNonFiscalReceipt()
    {
        return await RunCommand(_deviceCommandService.CancelNonFiscalReceiptAsync);
    }

    public override async Task<ApiResponse<string>> OpenFiscalReceipt(OpenFiscalReceiptRequest request)
    {
        if (request is null) throw HttpException.BadRequest(i18nProvider.GetMessage("REQUEST_IS_NULL"));

        return await RunCommand(() => _deviceCommandService.OpenFiscalReceiptAsync(Models.OpenFiscalReceipts.OpenFiscalReceipt.CreateBuilder().FromDTO(request).Build()));
    }

    public override async Task<ApiResponse<string>> PrintFiscalText(PrintTextRequest request)
    {
        if (request is null) throw new InvalidValueException(i18nProvider.GetMessage("REQUEST_IS_NULL"));

        return await RunCommand(() => _deviceCommandService.PrintFiscalTextAsync(Text.CreateBuilder().FromDTO(request).Build()));
    }

    public override async Task<ApiResponse<string>> RegisterFreeSale([JsonData] RegisterFreeSaleRequest? request)
    {
        if (request is null) throw HttpException.BadRequest(i18nProvider.GetMessage("REQUEST_IS_NULL"));

        return await RunCommand(() => _deviceCommandService.RegisterFreeSaleAsync(FreeSale.CreateBuilder().FromDTO(request).Build()));
    }

    public override async Task<ApiResponse<string>> RegisterPluSale([JsonData] RegisterPluSaleRequest? request)
    {
        if (request is null) throw HttpException.BadRequest(i18nProvider.GetMessage("REQUEST_IS_NULL"));

        return await RunCommand(() => _deviceCommandService.RegisterPluSaleAsync(PluSale.CreateBuilder().FromDTO(request).Build()));
    }

    public override async Task<ApiResponse<string>> Subtotal([JsonData] SubtotalRequest request)
    {
        if (request is null) throw HttpException.BadRequest(i18nProvider.GetMessage("REQUEST_IS_NULL"));

        return await RunCommand(() => _deviceCommandService.SubtotalAsync(Models.Subtotals.Subtotal.CreateBuilder().FromDTO(request).Build()));
    }

    public override async Task<ApiResponse<string>> Payment([JsonData] RegisterPaymentRequest request)
    {
        if (request is null) throw HttpException.BadRequest(i18nProvider.GetMessage("REQUEST_IS_NULL"));

        return await RunCommand(() => _deviceCommandService.PaymentAsync(Models.Payments.Payment.CreateBuilder().FromDTO(request).Build()));
    }

    public override async Task<ApiResponse<string>> CloseFiscalReceipt()
    {
        return await RunCommand(_deviceCommandService.CloseFiscalReceiptAsync);
    }

    public override async Task<ApiResponse<string>> CancelFiscalReceipt()
    {
        return await RunCommand(_deviceCommandService.CancelFiscalReceiptAsync);
    }

    public override async Task<ApiResponse<string>> PrintBarCode([JsonData] BarCodeRequest request)
    {
        if (request is null) throw HttpException.BadRequest(i18nProvider.GetMessage("REQUEST_IS_NULL"));

        return await RunCommand(() => _deviceCommandService.PrintBarCodeAsync(BarCode.CreateBuilder().FromDTO(request).Build()));
    }

    public override async Task<ApiResponse<DailyReportSummary>> ReportZ()
    {
        // The summary is wrapped as a 200 response; the next line is reached only when RunCommand
        // returned, since all of its catch clauses throw.
        ApiResponse<DailyReportSummary> response = await RunCommand(_deviceCommandService.ReportZAsync);
        // Passes null as the request because the report takes no input; the whole ApiResponse, not
        // just the summary, goes to the reporting service.
        _receiptReporting.ReportSucceeded("cashRegister.printReportZ", null, response);
        return response;
    }

    public override async Task<ApiResponse<DailyReportSummary>> ReportX()
    {
        ApiResponse<DailyReportSummary> response = await RunCommand(_deviceCommandService.ReportXAsync);
        _receiptReporting.ReportSucceeded("cashRegister.printReportX", null, response);
        return response;
    }

    public override async Task<ApiResponse<VatRatesSummary>> ReadVatRates()
    {
        // Uses the VAT rates service instead of the device command service, under the same
        // RunCommand error mapping and reporting as the reports above.
        ApiResponse<VatRatesSummary> response = await RunCommand(_vatRatesService.ReadAndPersistAsync);
        _receiptReporting.ReportSucceeded("cashRegister.readVatRates", null, response);
        return response;
    }

    public override async Task<ApiResponse<string>> PrintFiscalReceipt([JsonData] PrintFiscalReceiptRequest? request)
    {
        if (request is null) throw HttpException.BadRequest(i18nProvider.GetMessage("REQUEST_IS_NULL"));

        // Only the Message of the print result is returned to the client; both flags are true, so
        // on a DeviceException the handler receives both before the 400 is thrown.
        ApiResponse<string> response = await RunCommand(async () =>
        {
            var result = await _deviceCommandService.PrintFiscalReceiptAsync(Receipt.FromDTO(request));
            return result.Message;
        }, isFiscalReceipt: true, shouldCancelFiscalReceipt: true);

        // Reports the original request DTO together with the response, and only after a successful
        // print.
        _receiptReporting.ReportSucceeded("cashRegister.printFiscalReceipt", request, response);
        return response;
    }

    public override async Task<ApiResponse<string>> PrintNonFiscalReceipt([JsonData] PrintNonFiscalReceiptRequest? request)
    {
        if (request is null) throw HttpException.BadRequest(i18nProvider.GetMessage("REQUEST_IS_NULL"));

        // Sets shouldCancelFiscalReceipt but leaves isFiscalReceipt false, so on a device error
        // the handler gets the cancel flag alone.
        ApiResponse<string> response = await RunCommand(
            () => _deviceCommandService.PrintNonFiscalReceiptAsync(NonFiscalReceipt.FromDTO(request)),
            shouldCancelFiscalReceipt: true);

        _receiptReporting.ReportSucceeded("cashRegister.printNonFiscalReceipt", request, response);
        return response;
    }

    public override async Task<ApiResponse<DeviceResponse>> StatusOfTheFiscalTransaction()
    {
        return await RunCommand(_deviceCommandService.StatusOfTheFiscalTransactionAsync);
    }

    public override async Task<ApiResponse<DeviceResponse>> CopyOfLastFiscalReceipt()
    {
        return await RunCommand(_deviceCommandService.CopyOfLastFiscalReceiptAsync);
    }

    public override async Task<ApiResponse<string>> PrintSeparatingLine(string type)
    {
        // Only the strings "1" to "4" are accepted; any other value, including null, gets a 400
        // ApiResponse returned directly rather than thrown, and the device is never called.
        if (!new[] { "1", "2", "3", "4" }.Contains(type))
            return ApiResponse<string>.Build(HttpStatusCode.BadRequest, i18nProvider.GetMessage("INVALID_SEPARATING_LINE_TYPE", type));

        return await RunCommand(() => _deviceCommandService.PrintSeparatingLineAsync(type));
    }

    public override async Task<ApiResponse<ReportZ?>> AskForZReportStructuredInformation(int number)
    {
        // The report number is passed to the device unchanged with no range check here, and the
        // result type allows a null ReportZ.
        return await RunCommand(() => _deviceCommandService.AskForZReportStructuredInformationAsync(number));
    }

    public override async Task<ApiResponse<string>> ClearDisplay()
    {
        return await RunCommand(_deviceCommandService.ClearDisplayAsync);
    }

    public override async Task<ApiResponse<string>> DisplayLineOne([JsonData] DisplayLineRequest request)
    {
        if (request is null) throw HttpException.BadRequest(i18nProvider.GetMessage("REQUEST_IS_NULL"));

        // A null Text is sent as an empty string rather than rejected.
        return await RunCommand(() => _deviceCommandService.DisplayLineOneAsync(request.Text ?? string.Empty));
    }

    public override async Task<ApiResponse<string>> DisplayLineTwo([JsonData] DisplayLineRequest request)
    {
        if (request is null) throw HttpException.BadRequest(i18nProvider.GetMessage("REQUEST_IS_NULL"));

        return await RunCommand(() => _deviceCommandService.DisplayLineTwoAsync(request.Text ?? string.Empty));
    }

    /// <summary>
    /// Awaits the command and maps its outcome. Success returns 200 and clears the not-responding
    /// warning. Serial and connection failures become 424 Failed Dependency, and
    /// InvalidValueException becomes 400. DeviceException first runs DeviceExceptionHandler with
    /// the two flags, then becomes 400. TimeoutException marks the device as not responding and
    /// becomes 500. Anything else goes to Sentry and becomes 500. Catch clauses are tried top to
    /// bottom, so the specific ones must stay above the final Exception catch. The two flags are
    /// read only on the DeviceException path.
    /// </summary>
    private async Task<ApiResponse<T>> RunCommand<T>(
        Func<Task<T>> command,
        bool isFiscalReceipt = false,
        bool shouldCancelFiscalReceipt = false)
    {
        try
        {
            var result = await command.Invoke();
            // Runs only once the command has returned, so a later success clears a warning set by
            // an earlier timeout.
            _deviceStateService.ClearDeviceNotRespondingWarning();
            return ApiResponse<T>.Build(HttpStatusCode.OK, result);
        }
        catch (SerialCommunicationException ex)
        {
            throw new HttpException((int)HttpStatusCode.FailedDependency, ex.Message);
        }
        catch (DeviceConnectionException ex)
        {
            throw new HttpException((int)HttpStatusCode.FailedDependency, ex.Message);
        }
        catch (InvalidValueException ex)
        {
            throw HttpException.BadRequest(ex.Message);
        }
        catch (DeviceException ex)
        {
            // If the handler itself throws, that exception propagates instead of the 400 below,
            // because an exception raised inside a catch block is not caught by the sibling catch
            // clauses.
            await DeviceExceptionHandler.HandleDeviceExceptionAsync(ex, _deviceCommandService, isFiscalReceipt, shouldCancelFiscalReceipt);
            throw HttpException.BadRequest(i18nProvider.GetMessage("RECEIPT_PRINTING_ERROR", ex.Message));
        }
        catch (TimeoutException ex)
        {
            // Timeouts are recorded as device state and are not sent to Sentry; the 500 message
            // carries the exception type name and message.
            _deviceStateService.MarkDeviceNotResponding();
            throw HttpException.InternalServerError(i18nProvider.GetMessage("UNEXPECTED_ERROR", ex.GetType().Name, ex.Message));
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
            throw HttpException.InternalServerError(i18nProvider.GetMessage("UNEXPECTED_ERROR", ex.GetType().Name, ex.Message));
        }
    }
}
