/*
 * Routes each received command to the handler registered for its type and turns every outcome,
 * including failures, into a CommandResult, so callers get a result rather than an exception. The
 * registry lookup runs outside the execution gate, so an unknown type is answered without queuing
 * behind a running command. A known handler runs under the gate, and the caller's token is passed
 * through to both the gate wait and the handler.
 */
using MineLia.Cloud.DTOs;
using Microsoft.Extensions.Logging;

namespace MineLia.Cloud.Commands;

/// <summary>
/// Resolves the handler for a <c>command:received</c> envelope and runs it inside
/// <see cref="CommandExecutionGate"/>. Unknown command types short-circuit with a 404
/// envelope. Handler exceptions are caught after the gate releases and mapped to
/// cancelled (499), invalid payload (400) or internal error (500) envelopes.
/// </summary>
public sealed class CommandDispatcher
{
    private readonly CommandRegistry _registry;
    private readonly CommandExecutionGate _executionGate;
    private readonly ILogger<CommandDispatcher> _logger;

    public CommandDispatcher(CommandRegistry registry, CommandExecutionGate executionGate, ILogger<CommandDispatcher> logger)
    {
        _registry = registry;
        _executionGate = executionGate;
        _logger = logger;
    }

    public async Task<CommandResult> DispatchAsync(CommandReceivedDto command, CancellationToken cancellationToken)
    {
        // The lookup is case-insensitive. The first lookup builds the registry's map and throws on
        // a blank or duplicate handler type; that happens before the try block, so the exception
        // reaches the caller.
        if (!_registry.TryGet(command.CommandType, out var handler))
        {
            _logger.LogWarning(
                "CommandDispatcher: unknown commandType {CommandType} for {CommandId}",
                command.CommandType, command.CommandId);
            return CommandResult.UnknownCommand(command.CommandType);
        }

        try
        {
            // Handlers that parse their payload synchronously throw from the lambda itself, and
            // ExecuteAsync's finally still releases the gate before the exception reaches the
            // catches below.
            return await _executionGate.ExecuteAsync(
                ct => handler.HandleAsync(command.PayloadJson, ct),
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Reached both when a handler observes the token and when the token fires while still
            // waiting for the gate; in the second case the handler never ran.
            _logger.LogInformation(
                "CommandDispatcher: cancelled {CommandType} {CommandId}",
                command.CommandType, command.CommandId);
            return CommandResult.ClientCancelled();
        }
        catch (Newtonsoft.Json.JsonException ex)
        {
            _logger.LogWarning(ex, "CommandDispatcher: invalid payload for {CommandType} {CommandId}",
                command.CommandType, command.CommandId);
            // InvalidPayload escapes the message before embedding it in the 400 body.
            return CommandResult.InvalidPayload(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CommandDispatcher: unhandled exception in {CommandType} {CommandId}",
                command.CommandType, command.CommandId);
            // The body stays generic; the exception details go only to the log.
            return CommandResult.InternalError();
        }
    }
}
