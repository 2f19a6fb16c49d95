/*
 * Waits for a licensing session to finish by listening on the SignalR hub at
 * CloudOptions.LicensingHubUrl. StartAsync builds a connection with automatic reconnect, registers
 * the completion handler, connects and then subscribes by nonce; each "SessionCompleted" message
 * is raised as the SessionCompleted event. StopAsync and DisposeAsync do nothing if no connection
 * exists.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MineLia.Cloud.DTOs.Responses;
using MineLia.System.Configuration;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MineLia.Cloud.Services;

public sealed class LicensingSessionHubClient(
    ILogger<LicensingSessionHubClient> logger,
    IOptions<CloudOptions> cloudOptions) : IAsyncDisposable
{
    private readonly ILogger<LicensingSessionHubClient> _logger = logger;
    private readonly CloudOptions _cloud = cloudOptions.Value;
    private HubConnection? _hubConnection;

    public event EventHandler<LicensingSessionCompletedEvent>? SessionCompleted;

    public async Task StartAsync(string nonce, CancellationToken cancellationToken = default)
    {
        _hubConnection = new HubConnectionBuilder()
            .WithUrl(_cloud.LicensingHubUrl)
            .WithAutomaticReconnect()
            .Build();

        // The handler is registered before the connection starts, so a completion sent right after
        // Subscribe is still dispatched.
        _hubConnection.On<LicensingSessionCompletedEvent>("SessionCompleted", payload =>
        {
            SessionCompleted?.Invoke(this, payload);
        });

        await _hubConnection.StartAsync(cancellationToken);
        await _hubConnection.InvokeAsync("Subscribe", nonce, cancellationToken);
        // The log line omits the nonce value itself.
        _logger.LogInformation("LicensingSessionHubClient: subscribed to nonce");
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Stopping is skipped when StartAsync never ran or the connection is already disconnected.
        if (_hubConnection is not null && _hubConnection.State != HubConnectionState.Disconnected)
        {
            await _hubConnection.StopAsync(cancellationToken);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_hubConnection is not null)
        {
            await _hubConnection.DisposeAsync();
            // Clearing the field makes a second DisposeAsync, or a later StopAsync, do nothing.
            _hubConnection = null;
        }
    }
}
