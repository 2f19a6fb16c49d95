/*
 * Handles the cloud command that programs VAT rates on the connected register. The JSON payload is
 * parsed into a request, the work runs inside DeviceCommandShim.RunAsync, and after programming
 * the rates are read back through ReadAndPersistAsync and reported as a read-VAT-rates success.
 */
using MineLia.Cloud.Commands;
using MineLia.Services;
using MineLia.Services.VatRates;
using MineLia.Models.VatRates;
using MineLia.DTOs.App.Requests;
using MineLia.DTOs.App.Responses;
using MineLia.Providers.i18n;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;

namespace MineLia.Cloud.Commands.Handlers;

public sealed class ProgramVatRatesCommandHandler(
    DeviceCommandService deviceCommandService,
    VatRatesService vatRatesService,
    Services.ReceiptReportingService receiptReporting,
    ILogger<ProgramVatRatesCommandHandler> logger) : ICommandHandler
{
    public string CommandType => Constants.PointOfSaleRegisterCommandTypes.CashRegisterProgramVatRates;

    public Task<CommandResult> HandleAsync(string payloadJson, CancellationToken cancellationToken)
    {
        // Empty or whitespace payloads count as a missing request, as does a JSON null literal;
        // malformed JSON throws from JsonConvert before RunAsync is reached.
        var request = string.IsNullOrWhiteSpace(payloadJson)
            ? null
            : JsonConvert.DeserializeObject<ProgramVatRatesRequest>(payloadJson);

        if (request is null)
        {
            return Task.FromResult(DeviceCommandShim.Error(400, i18nProvider.GetMessage("REQUEST_IS_NULL")));
        }

        return DeviceCommandShim.RunAsync(() => ProgramAsync(request), deviceCommandService, logger);
    }

    private async Task<VatRatesProgrammingSummary> ProgramAsync(ProgramVatRatesRequest request)
    {
        var summary = await deviceCommandService.ProgramVatRatesAsync(VatRatesProgramming.FromDTO(request));

        // Read the rates back so the summary and the report carry what the device now holds.
        try
        {
            var rates = await vatRatesService.ReadAndPersistAsync();
            summary.Rates = rates;
            // Reported under the read-VAT-rates command type, not the program one, with an OK
            // response wrapping the rates just read.
            receiptReporting.ReportSucceeded(
                Constants.PointOfSaleRegisterCommandTypes.CashRegisterReadVatRates,
                null,
                ApiResponse<MineLia.Models.Reports.VatRatesSummary>.Build(global::System.Net.HttpStatusCode.OK, rates));
        }
        catch (Exception ex)
        {
            // A failed read-back or report is only logged; the summary is still returned, with
            // Rates as ProgramVatRatesAsync left it.
            logger.LogWarning(ex, "ProgramVatRates: the rates were written but reading them back failed");
        }

        return summary;
    }
}
