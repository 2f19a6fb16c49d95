/*
 * Handles the read-VAT-rates command: the payload is ignored, and each call reads the rates
 * through VatRatesService.ReadAndPersistAsync inside DeviceCommandShim.RunAsync.
 */
using MineLia.Cloud.Commands;
using MineLia.Services;
using MineLia.Services.VatRates;
using MineLia.Models.Reports;
using Microsoft.Extensions.Logging;

namespace MineLia.Cloud.Commands.Handlers;

public sealed class ReadVatRatesCommandHandler(
    DeviceCommandService deviceCommandService,
    VatRatesService vatRatesService,
    ILogger<ReadVatRatesCommandHandler> logger) : ICommandHandler
{
    public string CommandType => Constants.PointOfSaleRegisterCommandTypes.CashRegisterReadVatRates;

    /// <summary>
    /// Passed as a method group, so the read starts only if RunAsync invokes it.
    /// </summary>
    public Task<CommandResult> HandleAsync(string payloadJson, CancellationToken cancellationToken) =>
        DeviceCommandShim.RunAsync(vatRatesService.ReadAndPersistAsync, deviceCommandService, logger);
}
