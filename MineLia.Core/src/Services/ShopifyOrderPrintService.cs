using MineLia.Cloud.Services;
using MineLia.Models.Receipts;
using MineLia.Models.Reports;
using MineLia.Models.Sales;
using MineLia.Models.ShopifyOrders;
using MineLia.Providers.i18n;
using MineLia.ShopifyGateway;
using MineLia.Services.VatRates;
using MineLia.System.Configuration;
using MineLia.System.Constants;
using MineLia.System.Exceptions;
using MineLia.System.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EmbedIO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Http.Headers;
using Sentry;
using HttpMethod = System.Net.Http.HttpMethod;

namespace MineLia.Services;

/// <summary>
/// Fetches an order through the gateway, checks its VAT rates against the connected register and
/// prints it as a fiscal receipt; every failure leaves as an HttpException.
/// </summary>
public sealed class ShopifyOrderPrintService
{
    private readonly HttpClient _httpClient;
    private readonly DeviceCommandService _deviceCommandService;
    private readonly ReceiptReportingService _receiptReporting;
    private readonly VatRatesService _vatRatesService;
    private readonly ShopifyGatewayConfigStore _gatewayConfigStore;
    private readonly ILogger<ShopifyOrderPrintService> _logger;
    private readonly ShopifyOptions _shopify;

    public ShopifyOrderPrintService(HttpClient httpClient, DeviceCommandService deviceCommandService,
        ReceiptReportingService receiptReporting, VatRatesService vatRatesService,
        ShopifyGatewayConfigStore gatewayConfigStore, ILogger<ShopifyOrderPrintService> logger,
        IOptions<ShopifyOptions> shopifyOptions)
    {
        _httpClient = httpClient;
        _deviceCommandService = deviceCommandService;
        _receiptReporting = receiptReporting;
        _vatRatesService = vatRatesService;
        _gatewayConfigStore = gatewayConfigStore;
        _logger = logger;
        _shopify = shopifyOptions.Value;
    }

    /// <summary>
    /// Pulls the error string out of a gateway error body.
    /// Returns null when the body is not the expected JSON shape.
    /// </summary>
    private static string? GetGatewayErrorMessage(string responseBody)
    {
        try
        {
            // A body that is valid JSON but not an object, or has no "error" key, also yields
            // null.
            return JObject.Parse(responseBody)["error"]?.Value<string>();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public async Task<ShopifyOrder> GetOrderAsync(string orderId, string? sessionToken)
    {
        try
        {
            // Rejected before any gateway request is made.
            if (string.IsNullOrEmpty(sessionToken))
            {
                throw HttpException.Unauthorized(i18nProvider.GetMessage("SHOPIFY_SESSION_TOKEN_MISSING"));
            }

            using var gatewayRequest = new HttpRequestMessage(HttpMethod.Get,
                $"{_shopify.GatewayUrl}/orders/{orderId}");
            gatewayRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);

            var gatewayResponse = await _httpClient.SendAsync(gatewayRequest);
            var gatewayBody = await gatewayResponse.Content.ReadAsStringAsync();

            // 401 and 403 are mapped to a credentials message instead of forwarding the gateway
            // body.
            if (gatewayResponse.StatusCode == HttpStatusCode.Unauthorized
                || gatewayResponse.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new HttpException(gatewayResponse.StatusCode, i18nProvider.GetMessage("SHOPIFY_CREDENTIALS_INVALID"));
            }

            if (!gatewayResponse.IsSuccessStatusCode)
            {
                // Forward in a consistent envelope of { error } only, regardless of which gateway path produced the failure
                throw new HttpException(gatewayResponse.StatusCode, GetGatewayErrorMessage(gatewayBody) ?? gatewayBody);
            }

            var gatewayResult = JsonConvert.DeserializeObject<ShopifyOrderGatewayResponse>(gatewayBody);

            // A success status can still carry GraphQL errors; these are joined with "; " and
            // returned as 400.
            if (gatewayResult?.Errors is { Length: > 0 })
            {
                var mineLiaErrors = string.Join("; ", gatewayResult.Errors.Select(e => e.Message));
                _logger.LogWarning("Shopify: order query returned GraphQL errors: {Errors}", mineLiaErrors);
                throw HttpException.BadRequest(mineLiaErrors);
            }

            if (gatewayResult?.Data?.Order is not { } order)
            {
                throw HttpException.NotFound(i18nProvider.GetMessage("ORDER_NOT_FOUND"));
            }

            return order;
        }
        catch (HttpRequestException e)
        {
            SentrySdk.CaptureException(e);
            throw HttpException.BadRequest(e.Message);
        }
        catch (HttpException e)
        {
            throw new HttpException(e.StatusCode, e.Message);
        }
        catch (Exception e)
        {
            SentrySdk.CaptureException(e);
            throw HttpException.InternalServerError(i18nProvider.GetMessage("UNEXPECTED_ERROR", e.GetType().Name, e.Message));
        }
    }

    /// <summary>
    /// Fetch errors keep their status; any other exception becomes 500 after being reported.
    /// </summary>
    public async Task<string> PrintOrderAsync(string orderId, string? sessionToken)
    {
        ShopifyOrder order;

        try
        {
            order = await GetOrderAsync(orderId, sessionToken);
        }
        catch (HttpException e)
        {
            throw new HttpException(e.StatusCode, e.Message);
        }
        catch (Exception e)
        {
            SentrySdk.CaptureException(e);
            throw HttpException.InternalServerError(i18nProvider.GetMessage("UNEXPECTED_ERROR", e.GetType().Name, e.Message));
        }

        return await PrintOrderObjectAsync(order);
    }

    /// <summary>
    /// When a register is connected, verifies its VAT rates first: an order carrying a rate
    /// the register does not, or cannot, apply is rejected before anything is printed.
    /// Returns null when no register is connected.
    /// </summary>
    private async Task<VatRatesSummary?> VerifyVatRatesAsync(ShopifyOrder order)
    {
        // With no register connected the check is skipped and null is returned, so printing
        // proceeds without rate verification.
        if (_vatRatesService.ConnectedSerialNumber == null)
        {
            return null;
        }

        var rates = await _vatRatesService.GetForConnectedRegisterAsync();
        if (rates == null)
        {
            _logger.LogWarning("Shopify order {Order}: no VAT rates available for the connected register", order.Name);
            throw HttpException.BadRequest(i18nProvider.GetMessage("CASH_REGISTER_VAT_RATES_INVALID"));
        }

        // Checked before the per-order match so a register with no usable group gets its own
        // message rather than a generic mismatch.
        if (!VatRatesCompliance.CanIssueFiscalReceipts(rates))
        {
            // No enabled group at an allowed fiscal rate: the register cannot tax the
            // receipt at all, so refuse it here with a message naming what is wrong.
            _logger.LogWarning("Shopify order {Order}: register carries no group at {Allowed} ({Reading})",
                order.Name, AllowedVatRates.Describe(), VatRatesCompliance.Describe(rates));
            throw HttpException.BadRequest(
                i18nProvider.GetMessage("CASH_REGISTER_VAT_RATES_NOT_CONFIGURED", AllowedVatRates.Describe()));
        }

        // Any single order rate missing from the register fails the whole order; nothing is
        // printed.
        if (!ShopifyVatRates.Verify(order, rates, out var unmatchedRates))
        {
            _logger.LogWarning("Shopify order {Order}: rate(s) {Unmatched} are not programmed on the register (has {Programmed})",
                order.Name,
                string.Join(", ", unmatchedRates),
                string.Join(", ", rates.Groups.Select(group => $"{group.Key}={group.Value}")));
            throw HttpException.BadRequest(i18nProvider.GetMessage("CASH_REGISTER_VAT_RATES_INVALID"));
        }

        return rates;
    }

    /// <summary>
    /// Receipts are opened under the operator credentials configured for the connected register.
    /// Without configured credentials, or with ones the register cannot accept, it falls back to
    /// the default operator.
    /// </summary>
    private async Task<ShopifyOperator> ResolveOperatorAsync()
    {
        var serialNumber = _vatRatesService.ConnectedSerialNumber;
        // No register means no serial to look credentials up by.
        if (serialNumber == null)
        {
            return ShopifyOperator.Fallback;
        }

        ShopifyGatewayConfig config;
        try
        {
            // Any load failure falls back to the default operator rather than blocking the print.
            config = await _gatewayConfigStore.LoadForSerialAsync(serialNumber);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Shopify: could not read operator credentials for {Serial}", serialNumber);
            return ShopifyOperator.Fallback;
        }

        // A configured but unusable pair is worth calling out, since the device then answers with
        // the default operator and an error the owner would never connect to the saved credentials.
        if (ShopifyOperator.TryParse(config.OperatorId, config.OperatorPassword, out var operator_))
        {
            return operator_;
        }

        if (config.IsOperatorConfigured)
        {
            _logger.LogWarning("Shopify: operator credentials for {Serial} are outside the register's range (code 1-30, password 1-8 digits); opening receipts under the default operator",
                serialNumber);
        }

        return ShopifyOperator.Fallback;
    }

    /// <summary>
    /// Prints a receipt for an already-retrieved Shopify order.
    /// </summary>
    /// <param name="order">The order to print. When a register is connected, a line at a rate the
    /// register does not carry fails the print before anything is sent.</param>
    /// <param name="customerFiscalCode">Optional customer fiscal code (CUI/CNP) attached to the receipt.</param>
    /// <returns>The success message returned by the device.</returns>
    public async Task<string> PrintOrderObjectAsync(ShopifyOrder order, string? customerFiscalCode = null)
    {
        // Verification runs before anything is sent to the device, so a rate mismatch leaves the
        // register untouched.
        var vatRates = await VerifyVatRatesAsync(order);
        var shopifyOperator = await ResolveOperatorAsync();

        Receipt receipt;
        try
        {
            receipt = FormatReceiptService.FormatReceiptFromShopifyOrder(order, customerFiscalCode, vatRates, shopifyOperator);
        }
        catch (InvalidValueException e)
        {
            // Formatting value errors are the caller's input problem and return 400 without a
            // Sentry report.
            throw HttpException.BadRequest(e.Message);
        }
        catch (Exception e)
        {
            SentrySdk.CaptureException(e);
            throw HttpException.InternalServerError(i18nProvider.GetMessage("UNEXPECTED_ERROR", e.GetType().Name, e.Message));
        }

        try
        {
            var response = await _deviceCommandService.PrintFiscalReceiptAsync(receipt);
            var successMessage = response.Message;

            // Reported only after the device confirms; failed prints are not reported here.
            _receiptReporting.ReportSucceeded("cashRegister.printFiscalReceipt", receipt,
                successMessage);

            return successMessage;
        }
        catch (SerialCommunicationException e)
        {
            // Connection and serial faults return 424 so clients can tell a device that cannot be
            // reached from a rejected receipt.
            throw new HttpException(HttpStatusCode.FailedDependency, e.Message);
        }
        catch (DeviceConnectionException e)
        {
            throw new HttpException(HttpStatusCode.FailedDependency, e.Message);
        }
        catch (DeviceException e)
        {
            // The handler runs before the 400 is thrown, so its work completes even though the
            // caller gets an error.
            await DeviceExceptionHandler.HandleDeviceExceptionAsync(e, _deviceCommandService, true, true);

            throw HttpException.BadRequest(
                i18nProvider.GetMessage("RECEIPT_PRINTING_ERROR", e.Message));
        }
        catch (Exception e)
        {
            SentrySdk.CaptureException(e);
            throw HttpException.InternalServerError(
                i18nProvider.GetMessage("UNEXPECTED_ERROR", e.GetType().Name, e.Message));
        }
    }
}
