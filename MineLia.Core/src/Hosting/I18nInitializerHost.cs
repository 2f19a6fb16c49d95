/*
 * Hosted service that awaits i18n provider initialization during startup, with a ten-second limit.
 * A timeout is logged and rethrown as TimeoutException, which fails the host start.
 */
using MineLia.Providers.i18n;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MineLia.Hosting;

public sealed class I18nInitializerHost : IHostedService
{
    private readonly ILogger<I18nInitializerHost> _logger;

    public I18nInitializerHost(ILogger<I18nInitializerHost> logger)
    {
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source fires on host cancellation or at the deadline. WaitAsync only stops
        // waiting; it does not cancel the initialization itself.
        cts.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            await MineLia.Providers.i18n.i18nProvider.InitializeAsync().WaitAsync(cts.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogError("i18n provider initialization timed out after 10 seconds");
            throw new TimeoutException("i18n provider initialization timed out");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
