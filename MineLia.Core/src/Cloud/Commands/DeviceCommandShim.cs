using MineLia.Services;
using Microsoft.Extensions.Logging;

namespace MineLia.Cloud.Commands;

/// <summary>
/// Thin adapter from <see cref="DeviceCommandService"/> outcomes (which return string envelopes
/// with an <c>isSuccess</c> flag) onto the <see cref="CommandResult"/> shape used by the cloud
/// command channel. Delegates the error-detection + status mapping to
/// <see cref="DeviceCommandResultMapper"/> so HTTP and cloud surfaces can't drift when new error
/// codes are added.
///
/// Logging, the generic try/catch, and <c>SuccessOrError</c> unwrapping now live in
/// <see cref="DeviceCommandResultMapper.RunAsync{T}"/>; this facade simply projects the
/// <c>(statusCode, json)</c> tuple onto a <see cref="CommandResult"/>.
/// </summary>
internal static class DeviceCommandShim
{
    /// <summary>
    /// Returns the mapper's status and JSON unchanged and always tags the result as
    /// application/json. The two flags are passed straight through; only fiscal receipt printing
    /// sets isFiscalReceipt.
    /// </summary>
    public static async Task<CommandResult> RunAsync<T>(
        Func<Task<T>> deviceCall,
        DeviceCommandService deviceCommandService,
        ILogger logger,
        bool isFiscalReceipt = false,
        bool shouldCancelFiscalReceipt = false)
    {
        var (statusCode, json) = await DeviceCommandResultMapper.RunAsync(
            deviceCall,
            deviceCommandService,
            logger,
            isFiscalReceipt,
            shouldCancelFiscalReceipt);
        return CommandResult.Json(statusCode, json);
    }

    /// <summary>
    /// Goes through the mapper so errors raised in handlers, such as a null request, have the same
    /// JSON shape as device errors.
    /// </summary>
    internal static CommandResult Error(int statusCode, string message)
    {
        var (code, json) = DeviceCommandResultMapper.Error(statusCode, message);
        return CommandResult.Json(code, json);
    }
}
