namespace MineLia.Cloud.Commands.Handlers;

/// <summary>
/// Health-check handler. Echoes the payload so operators can verify reachability
/// when wiring a tunnel. Returns <c>{"pong":true}</c> if the payload is blank so the
/// reply stays well-formed for <c>command:result</c>.
/// </summary>
public sealed class PingCommandHandler : ICommandHandler
{
    public string CommandType => "Ping";

    public Task<CommandResult> HandleAsync(string payloadJson, CancellationToken cancellationToken)
    {
        // A non-blank payload is echoed as the body without being parsed, so the reply is only as
        // valid as the JSON that was sent.
        var body = string.IsNullOrWhiteSpace(payloadJson) ? "{\"pong\":true}" : payloadJson;
        return Task.FromResult(CommandResult.Json(200, body));
    }
}
