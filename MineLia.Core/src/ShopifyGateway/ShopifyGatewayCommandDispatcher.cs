// ReSharper disable once CheckNamespace

using EmbedIO;
using MineLia.DTOs.App.Responses;
using MineLia.Models.ShopifyOrders;
using MineLia.Services;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Sentry;

namespace MineLia.ShopifyGateway;

/// <summary>
/// Routes a named gateway command to either the device command service or the order print service,
/// and always answers with an HTTP-style status code paired with a JSON body string rather than
/// throwing.
/// </summary>
public sealed class ShopifyGatewayCommandDispatcher
{
    private readonly DeviceCommandService _deviceCommandService;
    private readonly ShopifyOrderPrintService _shopifyOrderPrintService;
    private readonly ILogger<ShopifyGatewayCommandDispatcher> _logger;

    public ShopifyGatewayCommandDispatcher(
        DeviceCommandService deviceCommandService,
        ShopifyOrderPrintService shopifyOrderPrintService,
        ILogger<ShopifyGatewayCommandDispatcher> logger)
    {
        _deviceCommandService = deviceCommandService;
        _shopifyOrderPrintService = shopifyOrderPrintService;
        _logger = logger;
    }

    /// <summary>
    /// The command is matched by exact, case-sensitive string comparison, so "Report-X" falls
    /// through to the 404 branch. The payload is read only by the two print commands and is ignored
    /// by the device commands.
    /// </summary>
    public async Task<(int StatusCode, string Body)> DispatchAsync(
        string command,
        string? payloadJson,
        CancellationToken ct)
    {
        _logger.LogInformation("ShopifyGateway: dispatch command {Command}", command);
        switch (command)
        {
            case "report-x":
                // The three device commands pass their service method as a delegate, so the mapper
                // decides when and how the method runs and how its result becomes the status code
                // and body.
                return await DeviceCommandResultMapper.RunAsync(
                    _deviceCommandService.ReportXAsync,
                    _deviceCommandService,
                    _logger);

            case "report-z":
                return await DeviceCommandResultMapper.RunAsync(
                    _deviceCommandService.ReportZAsync,
                    _deviceCommandService,
                    _logger);

            case "cancel-receipt":
                return await DeviceCommandResultMapper.RunAsync(
                    _deviceCommandService.CancelFiscalReceiptAsync,
                    _deviceCommandService,
                    _logger);

            case "print-shopify-order":
                return await PrintShopifyOrderAsync(payloadJson);

            case "print-shopify-order-with-fiscal-code":
                return await PrintShopifyOrderWithFiscalCodeAsync(payloadJson);

            default:
                _logger.LogWarning("ShopifyGateway: unknown command {Command}", command);
                // The unknown command name is echoed in the error body, e.g. "unknown_command:
                // foo".
                return DeviceCommandResultMapper.Error(404, $"unknown_command: {command}");
        }
    }

    /// <summary>
    /// Blank input is rejected with 400 before parsing. A JSON syntax error also becomes 400 and
    /// includes the parser's message. Only a successfully parsed, non-null order reaches printing.
    /// </summary>
    private async Task<(int StatusCode, string Body)> PrintShopifyOrderAsync(string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return DeviceCommandResultMapper.Error(400, "missing print-shopify-order payload");
        }

        ShopifyOrder? order;
        try
        {
            order = JsonConvert.DeserializeObject<ShopifyOrder>(payloadJson);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "ShopifyGateway: invalid print-shopify-order payload");
            return DeviceCommandResultMapper.Error(400, $"invalid order payload: {ex.Message}");
        }

        // Deserializing the JSON literal "null" succeeds but yields null, so this check catches
        // that case separately from a parse error.
        return order == null
            ? DeviceCommandResultMapper.Error(400, "invalid order payload")
            : await PrintAsync(order, null);
    }

    /// <summary>
    /// Expects a wrapper object that carries the order and the customer's fiscal code. It follows
    /// the same 400 path as the plain print command, plus one more check that the fiscal code is
    /// not blank.
    /// </summary>
    private async Task<(int StatusCode, string Body)> PrintShopifyOrderWithFiscalCodeAsync(string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return DeviceCommandResultMapper.Error(400, "missing print-shopify-order-with-fiscal-code payload");
        }

        PrintShopifyOrderWithFiscalCodePayload? payload;
        try
        {
            payload = JsonConvert.DeserializeObject<PrintShopifyOrderWithFiscalCodePayload>(payloadJson);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "ShopifyGateway: invalid print-shopify-order-with-fiscal-code payload");
            return DeviceCommandResultMapper.Error(400, $"invalid order payload: {ex.Message}");
        }

        if (payload == null)
            return DeviceCommandResultMapper.Error(400, "invalid order payload");

        return string.IsNullOrWhiteSpace(payload.CustomerFiscalCode)
            ? DeviceCommandResultMapper.Error(400, "missing customer fiscal code")
            : await PrintAsync(payload.Order, payload.CustomerFiscalCode);
    }
    /// <summary>
    /// Shared print path for both print commands. Success gives 200. An HttpException keeps its own
    /// status code. Any other failure is reported to Sentry, logged, and mapped to 500 with the
    /// exception message.
    /// </summary>
    private async Task<(int StatusCode, string Body)> PrintAsync(ShopifyOrder order, string? customerFiscalCode)
    {
        try
        {
            var message =
                await _shopifyOrderPrintService.PrintOrderObjectAsync(order, customerFiscalCode);
            // The body is wrapped in ApiResponse with OK, so the serialized status matches the 200
            // returned alongside it.
            var body = ApiResponse<string>.Build(global::System.Net.HttpStatusCode.OK, message);
            return (200, JsonConvert.SerializeObject(body));
        }
        catch (HttpException exception)
        {
            // This catch is placed before the general one so the service's chosen status code,
            // such as 409, is kept instead of becoming 500.
            return DeviceCommandResultMapper.Error(exception.StatusCode, exception.Message ?? "print failed");
        }
        catch (Exception exception)
        {
            SentrySdk.CaptureException(exception);
            _logger.LogError(exception, "ShopifyGateway: unexpected error printing order");
            return DeviceCommandResultMapper.Error(500, exception.Message);
        }
    }
}
