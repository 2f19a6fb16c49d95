using EmbedIO;
using MineLia.DTOs.App.Responses;
using MineLia.Providers.i18n;
using MineLia.System.Exceptions;
using MineLia.System.Helpers;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Sentry;
using System.Net;

namespace MineLia.Services;

/// <summary>
/// Runs a device operation and maps any exception into an {statusCode, JSON body} pair.
/// - Response envelope: <see cref="ApiResponse{TData}"/> on success, an object with statusCode and message on error.
/// - Cross-cutting concerns (unexpected-error log + SentrySdk.CaptureException, device state
///   recovery) live here so callers can drop their own try/catch.
/// </summary>
public static class DeviceCommandResultMapper
{
    /// <summary>
    /// Every outcome yields a status code and JSON body, never an exception; only unexpected errors
    /// are logged and sent to Sentry.
    /// </summary>
    public static async Task<(int StatusCode, string Json)> RunAsync<T>(
        Func<Task<T>> deviceCall,
        DeviceCommandService deviceCommandService,
        ILogger logger,
        bool isFiscalReceipt = false,
        bool shouldCancelFiscalReceipt = false)
    {
        // Catch order matters: the specific exceptions must precede DeviceException and Exception,
        // or they would be reported as device faults or 500s.
        try
        {
            var data = await deviceCall();
            var json = JsonConvert.SerializeObject(ApiResponse<T>.Build(HttpStatusCode.OK, data));
            return (200, json);
        }
        catch (SerialCommunicationException serial)
        {
            // 424 means the device link failed, not the request itself.
            return Error(424, serial.Message);
        }
        catch (DeviceConnectionException conn)
        {
            return Error(424, conn.Message);
        }
        catch (InvalidValueException inv)
        {
            return Error(400, inv.Message);
        }
        catch (DeviceException deviceEx)
        {
            // A device fault first goes through state recovery; if recovery itself raises an
            // HttpException, its status code and message become the reply, otherwise the fault is
            // reported as 400.
            try
            {
                await DeviceExceptionHandler.HandleDeviceExceptionAsync(
                    deviceEx, deviceCommandService, isFiscalReceipt, shouldCancelFiscalReceipt);
            }
            catch (HttpException httpEx)
            {
                return Error(httpEx.StatusCode, httpEx.Message ?? i18nProvider.GetMessage("RECEIPT_PRINTING_ERROR", deviceEx.Message));
            }
            return Error(400, i18nProvider.GetMessage("RECEIPT_PRINTING_ERROR", deviceEx.Message));
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
            logger.LogError(ex, "DeviceCommandResultMapper: unexpected error");
            return Error(500, i18nProvider.GetMessage("UNEXPECTED_ERROR", ex.GetType().Name, ex.Message));
        }
    }

    /// <summary>
    /// The error body holds only statusCode and message, unlike the success envelope.
    /// </summary>
    public static (int StatusCode, string Json) Error(int statusCode, string message)
    {
        var json = JsonConvert.SerializeObject(new { statusCode, message });
        return (statusCode, json);
    }
}
