/*
 * Turns a cloud printNonFiscalReceipt command into a non-fiscal print on the device. The payload
 * becomes a PrintNonFiscalReceiptRequest, then a NonFiscalReceipt, and the device call runs
 * through DeviceCommandShim.
 */
using MineLia.DTOs.App.Requests;
using MineLia.Models.Receipts;
using MineLia.Providers.i18n;
using MineLia.Services;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace MineLia.Cloud.Commands.Handlers;

public sealed class PrintNonFiscalReceiptCommandHandler : ICommandHandler
{
    private readonly DeviceCommandService _deviceCommandService;
    private readonly ILogger<PrintNonFiscalReceiptCommandHandler> _logger;

    public PrintNonFiscalReceiptCommandHandler(
        DeviceCommandService deviceCommandService,
        ILogger<PrintNonFiscalReceiptCommandHandler> logger)
    {
        _deviceCommandService = deviceCommandService;
        _logger = logger;
    }

    public string CommandType => "cashRegister.printNonFiscalReceipt";

    public Task<CommandResult> HandleAsync(string payloadJson, CancellationToken cancellationToken)
    {
        // A blank payload or the literal JSON null leaves request null and gets a 400; malformed
        // JSON throws synchronously from here.
        var request = string.IsNullOrWhiteSpace(payloadJson)
            ? null
            : JsonConvert.DeserializeObject<PrintNonFiscalReceiptRequest>(payloadJson);
        if (request == null)
        {
            return Task.FromResult(DeviceCommandShim.Error(400, i18nProvider.GetMessage("REQUEST_IS_NULL")));
        }

        // Unlike the fiscal handler, isFiscalReceipt keeps its false default while
        // shouldCancelFiscalReceipt is set, so the mapper gets a different flag pair for this
        // command.
        return DeviceCommandShim.RunAsync(
            () => _deviceCommandService.PrintNonFiscalReceiptAsync(NonFiscalReceipt.FromDTO(request)),
            _deviceCommandService,
            _logger,
            shouldCancelFiscalReceipt: true);
    }
}
