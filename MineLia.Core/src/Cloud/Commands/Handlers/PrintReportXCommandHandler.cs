/*
 * Maps the cloud printReportX command onto DeviceCommandService.ReportXAsync through
 * DeviceCommandShim, with no payload parsing.
 */
using MineLia.Services;
using Microsoft.Extensions.Logging;

namespace MineLia.Cloud.Commands.Handlers;

public sealed class PrintReportXCommandHandler : ICommandHandler
{
    private readonly DeviceCommandService _deviceCommandService;
    private readonly ILogger<PrintReportXCommandHandler> _logger;

    public PrintReportXCommandHandler(
        DeviceCommandService deviceCommandService,
        ILogger<PrintReportXCommandHandler> logger)
    {
        _deviceCommandService = deviceCommandService;
        _logger = logger;
    }

    public string CommandType => "cashRegister.printReportX";

    /// <summary>
    /// The payload is ignored. The method group becomes the deviceCall delegate, so the report
    /// starts only when the shim invokes it, and both receipt flags stay false.
    /// </summary>
    public Task<CommandResult> HandleAsync(string payloadJson, CancellationToken cancellationToken)
        => DeviceCommandShim.RunAsync(_deviceCommandService.ReportXAsync, _deviceCommandService, _logger);
}
