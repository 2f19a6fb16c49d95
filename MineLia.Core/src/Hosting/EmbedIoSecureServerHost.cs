/*
 * Runs the HTTPS server as a hosted service once a certificate is available. The background task
 * started by StartAsync first initializes certificates and polls for the certificate. Only then
 * does it build and run the secure server with the shared command execution gate. Without a
 * certificate it reports the problem and returns, leaving the server unbuilt. Stopping and
 * disposal work through a cancellation source linked to the startup token, as in the local host.
 */
using EmbedIO;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MineLia.Cloud.Commands;
using MineLia.Services;

namespace MineLia.Hosting;

public sealed class EmbedIoSecureServerHost : IHostedService, IAsyncDisposable
{
    /// <summary>
    /// The polling budget of 30_000 / 100 allows at most 300 checks of the certificate before
    /// giving up.
    /// </summary>
    private const int CertificateWaitMilliseconds = 30_000;
    private const int CertificatePollIntervalMilliseconds = 100;

    private readonly CertificatesService _certificatesService;
    private readonly CommandExecutionGate _executionGate;
    private readonly ILogger<EmbedIoSecureServerHost> _logger;
    private WebServer? _server;
    private CancellationTokenSource? _cts;
    private Task? _runTask;

    public bool IsRunning { get; private set; }
    public bool IsCertificateReady => _certificatesService.Certificate is not null;

    public EmbedIoSecureServerHost(
        CertificatesService certificatesService,
        CommandExecutionGate executionGate,
        ILogger<EmbedIoSecureServerHost> logger)
    {
        _certificatesService = certificatesService;
        _executionGate = executionGate;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        _runTask = Task.Run(async () =>
        {
            try
            {
                await _certificatesService.InitializeCertificatesAsync();

                // elapsed counts only the requested delays and not time spent elsewhere, so the
                // real wait can run past 30 seconds; the loop exits as soon as Certificate becomes
                // non-null.
                for (var elapsed = 0;
                     _certificatesService.Certificate is null && elapsed < CertificateWaitMilliseconds;
                     elapsed += CertificatePollIntervalMilliseconds)
                {
                    // Cancelling the linked source here throws OperationCanceledException, which
                    // the catch below absorbs quietly, so a stop during the wait is not reported
                    // as a failure.
                    await Task.Delay(CertificatePollIntervalMilliseconds, _cts.Token);
                }

                if (_certificatesService.Certificate is null)
                {
                    Sentry.SentrySdk.CaptureMessage(
                        "Certificate is still null after init, secure server will not start",
                        Sentry.SentryLevel.Error);
                    _logger.LogWarning("Certificate is still null after init, secure server will not start");
                    return;
                }

                var bindUrl = NetworkService.GetSecureAddress();

                _server = EmbedIoServerBuilder.BuildSecure(
                    bindUrl, _certificatesService.Certificate, _executionGate, _logger);

                _logger.LogInformation("Secure server starting at {Url}/api", bindUrl);
                // Set just before RunAsync rather than from a state event, so it is already true
                // while the server is still starting up.
                IsRunning = true;
                await _server.RunAsync(_cts.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Sentry.SentrySdk.CaptureException(ex);
                _logger.LogError(ex, "Secure server failed");
            }
            finally
            {
                IsRunning = false;
            }
        }, _cts.Token);

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _cts?.Cancel();
        if (_runTask is not null)
        {
            await Task.WhenAny(_runTask, Task.Delay(Timeout.Infinite, cancellationToken));
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts?.Cancel();
        if (_runTask is not null)
        {
            // Waits with no timeout for the run task to end and drops any exception, so the server
            // and source are still disposed.
            try { await _runTask; } catch { /* ignore */ }
        }
        _server?.Dispose();
        _cts?.Dispose();
    }
}
