/*
 * Turns a cloud printFiscalReceipt command into a fiscal receipt print on the device. The JSON
 * payload is parsed into a PrintFiscalReceiptRequest, and a missing request yields a 400.
 * Otherwise the request is converted into a Receipt, and the device call runs through
 * DeviceCommandShim with both receipt flags set.
 */
using MineLia.DTOs.App.Requests;
using MineLia.Models.Receipts;
using MineLia.Providers.i18n;
using MineLia.Services;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace MineLia.Cloud.Commands.Handlers;

/// <summary>
/// Bridges cloud command routing (<c>commandType</c>) to the same
/// <see cref="DeviceCommandService.PrintFiscalReceiptAsync"/> the HTTP handler uses. Implements
/// cancel-after-error so the OnMessage gate releases cleanly on every failure.
/// </summary>
public sealed class PrintFiscalReceiptCommandHandler : ICommandHandler
{
    private readonly DeviceCommandService _deviceCommandService;
    private readonly ILogger<PrintFiscalReceiptCommandHandler> _logger;

    public PrintFiscalReceiptCommandHandler(
        DeviceCommandService deviceCommandService,
        ILogger<PrintFiscalReceiptCommandHandler> logger)
    {
        _deviceCommandService = deviceCommandService;
        _logger = logger;
    }

    public string CommandType => "cashRegister.printFiscalReceipt";

    public Task<CommandResult> HandleAsync(string payloadJson, CancellationToken cancellationToken)
    {
        // Logs the payload's character count, or 0 when it is null, without logging its content.
        _logger.LogInformation("PrintFiscalReceipt: enter, payload bytes={Bytes}", payloadJson?.Length ?? 0);
        // Deserialisation runs synchronously before any Task is returned, so malformed JSON throws
        // a JsonException straight out of HandleAsync, which the dispatcher maps to 400.
        var request = string.IsNullOrWhiteSpace(payloadJson)
            ? null
            : JsonConvert.DeserializeObject<PrintFiscalReceiptRequest>(payloadJson);
        // -1 marks a null request or a null item list, keeping it distinct from an empty list,
        // which logs 0.
        _logger.LogInformation("PrintFiscalReceipt: deserialized, items={Items}",
            request?.ReceiptItems?.Count ?? -1);

        if (request == null)
        {
            // Also reached when the payload is the literal JSON null, which deserialises to a null
            // request.
            return Task.FromResult(DeviceCommandShim.Error(400, i18nProvider.GetMessage("REQUEST_IS_NULL")));
        }

        // Receipt.FromDTO sits inside the lambda, so the conversion runs only when the mapper
        // invokes deviceCall, not during HandleAsync itself.
        return DeviceCommandShim.RunAsync(
            () => _deviceCommandService.PrintFiscalReceiptAsync(Receipt.FromDTO(request)),
            _deviceCommandService,
            _logger,
            isFiscalReceipt: true,
            shouldCancelFiscalReceipt: true);
    }
}
