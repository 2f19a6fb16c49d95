/*
 * Forces the command registry to load while the host starts and logs how many command types it
 * holds, with their names; stopping does nothing.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MineLia.Cloud.Commands;

namespace MineLia.Hosting;

public sealed class CommandRegistryValidatorHost : IHostedService
{
    private readonly CommandRegistry _registry;
    private readonly ILogger<CommandRegistryValidatorHost> _logger;

    public CommandRegistryValidatorHost(
        CommandRegistry registry,
        ILogger<CommandRegistryValidatorHost> logger)
    {
        _registry = registry;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Runs synchronously before the log line, so the count and list reflect the loaded
        // registry, and any exception it throws surfaces from StartAsync.
        _registry.EnsureLoaded();
        _logger.LogInformation(
            "CommandRegistry: {Count} commandType(s) registered: {Types}",
            _registry.CommandTypes.Count,
            string.Join(", ", _registry.CommandTypes));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
