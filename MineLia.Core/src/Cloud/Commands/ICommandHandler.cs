/*
 * Contract for a cloud command: CommandType names the command, and HandleAsync runs it from its
 * JSON payload.
 */
namespace MineLia.Cloud.Commands;

public interface ICommandHandler
{
    string CommandType { get; }

    Task<CommandResult> HandleAsync(string payloadJson, CancellationToken cancellationToken);
}
