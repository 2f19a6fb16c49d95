/*
 * Maps the cloud printReportZ command onto DeviceCommandService.ReportZAsync through
 * DeviceCommandShim, with no payload parsing.
 */
using MineLia.Services;
using Microsoft.Extensions.Logging;

namespace MineLia.Cloud.Commands.Handlers;

public sealed class PrintReportZCommandHandler : ICommandHandler
{
    private readonly DeviceCommandService _deviceCommandService;
    private readonly ILogger<PrintReportZCommandHandler> _logger;

    public PrintReportZCommandHandler(
        DeviceCommandService deviceCommandService,
        ILogger<PrintReportZCommandHandler> logger)
    {
        _deviceCommandService = deviceCommandService;
        _logger = logger;
    }

    public string CommandType => "cashRegister.printReportZ";

    /// <summary>
    /// The payload is ignored. The method group becomes the deviceCall delegate, so the report
    /// starts only when the shim invokes it, and both receipt flags stay false.
    /// </summary>
    public Task<CommandResult> HandleAsync(string payloadJson, CancellationToken cancellationToken)
        => DeviceCommandShim.RunAsync(_deviceCommandService.ReportZAsync, _deviceCommandService, _logger);
}
