/*
 * Runs the plain local HTTP server as a hosted service. StartAsync builds the server from the
 * local bind address and the shared command execution gate. It then runs the server on a
 * background task tied to a linked cancellation source, so the host's token, StopAsync or
 * DisposeAsync can end it. IsRunning follows the server's state events and is cleared when the run
 * task ends.
 */
using EmbedIO;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MineLia.Cloud.Commands;
using MineLia.Services;

namespace MineLia.Hosting;

public sealed class EmbedIoLocalServerHost : IHostedService, IAsyncDisposable
{
    private readonly CommandExecutionGate _executionGate;
    private readonly ILogger<EmbedIoLocalServerHost> _logger;
    private WebServer? _server;
    private CancellationTokenSource? _cts;
    private Task? _runTask;

    public bool IsRunning { get; private set; }

    public EmbedIoLocalServerHost(CommandExecutionGate executionGate, ILogger<EmbedIoLocalServerHost> logger)
    {
        _executionGate = executionGate;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Linked to the startup token, so cancelling either that token or this source stops
        // RunAsync.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var bindUrl = NetworkService.GetLocalBindAddress();
        var displayUrl = NetworkService.GetLocalAddress();

        _server = EmbedIoServerBuilder.BuildLocal(bindUrl, _executionGate, _logger);

        _server.StateChanged += (_, e) =>
        {
            // True only while the server reports Listening; any other state, including stopping,
            // clears it.
            IsRunning = e.NewState == WebServerState.Listening;
        };

        _runTask = Task.Run(async () =>
        {
            try
            {
                _logger.LogInformation("Local server starting at {Url}/api (listening on all interfaces)", displayUrl);
                await _server!.RunAsync(_cts!.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Sentry.SentrySdk.CaptureException(ex);
                _logger.LogError(ex, "Local server failed");
            }
            finally
            {
                IsRunning = false;
            }
        }, _cts!.Token);

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _cts?.Cancel();
        if (_runTask is not null)
        {
            // Waits for the run task to finish or for the host's stop token to be cancelled,
            // whichever comes first; the cancelled Delay task is not rethrown because WhenAny
            // returns it rather than awaiting it.
            await Task.WhenAny(_runTask, Task.Delay(Timeout.Infinite, cancellationToken));
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts?.Cancel();
        if (_runTask is not null)
        {
            try { await _runTask; } catch { /* ignore */ }
        }
        _server?.Dispose();
        _cts?.Dispose();
    }
}
