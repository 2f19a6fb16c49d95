/*
 * Hosted service that starts loading secrets on a background task and returns at once, so host
 * startup does not wait for them. Load failures are logged and swallowed.
 */
using MineLia.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MineLia.Hosting;

public sealed class SecretsInitializerHost : IHostedService
{
    private readonly SecretsService _secretsService;
    private readonly ILogger<SecretsInitializerHost> _logger;

    public SecretsInitializerHost(SecretsService secretsService, ILogger<SecretsInitializerHost> logger)
    {
        _secretsService = secretsService;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The token only prevents the task from starting if it is cancelled before Task.Run
        // schedules it; LoadSecretsAsync itself receives no token.
        _ = Task.Run(async () =>
        {
            try
            {
                await _secretsService.LoadSecretsAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load secrets");
            }
        }, cancellationToken);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
