/*
 * Connects the Bluetooth, serial and network connection providers and the cloud connection to
 * device state and user alerts when the host starts. StartAsync first subscribes to each
 * provider's status and error events and to the cloud pong event. It then starts each provider's
 * initialization on its own thread-pool task without awaiting it, so startup returns at once and a
 * failure in one provider is only logged. A Disconnected status from a provider marks the shared
 * device state disconnected, and provider errors that match either of two localized messages
 * become alerts.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MineLia.Cloud.Services;
using MineLia.Providers.Connection.Bluetooth;
using MineLia.Providers.Connection.Serial;
using MineLia.Providers.Connection.Network;
using MineLia.Providers.Connection.Interfaces;
using MineLia.States.Devices;
using MineLia.Abstractions;
using MineLia.Providers.i18n;

namespace MineLia.Hosting;

public sealed class ConnectionProviderInitializerHost : IHostedService
{
    private readonly IBluetoothConnectionProvider _bluetoothProvider;
    private readonly ISerialConnectionProvider _serialProvider;
    private readonly INetworkConnectionProvider _networkProvider;
    private readonly DeviceStateService _deviceStateService;
    private readonly CloudConnectionService _cloudConnectionService;
    private readonly IAlertService _alertService;
    private readonly ILogger<ConnectionProviderInitializerHost> _logger;

    public ConnectionProviderInitializerHost(
        IBluetoothConnectionProvider bluetoothProvider,
        ISerialConnectionProvider serialProvider,
        INetworkConnectionProvider networkProvider,
        DeviceStateService deviceStateService,
        CloudConnectionService cloudConnectionService,
        IAlertService alertService,
        ILogger<ConnectionProviderInitializerHost> logger)
    {
        _bluetoothProvider = bluetoothProvider;
        _serialProvider = serialProvider;
        _networkProvider = networkProvider;
        _deviceStateService = deviceStateService;
        _cloudConnectionService = cloudConnectionService;
        _alertService = alertService;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Handlers are attached before any InitializeAsync call starts, so status changes and
        // errors raised during initialization reach them.
        WireBluetoothEvents(_bluetoothProvider);
        WireSerialEvents(_serialProvider);
        WireNetworkEvents(_networkProvider);
        WireCloudPongEvents();

        // The discarded task is never awaited, so exceptions must be caught inside; if the token
        // is already cancelled, Task.Run does not start the delegate at all.
        _ = Task.Run(async () =>
        {
            try { await _bluetoothProvider.InitializeAsync(); }
            catch (Exception ex) { _logger.LogError(ex, "Failed to initialize Bluetooth provider"); }
        }, cancellationToken);

        _ = Task.Run(async () =>
        {
            try { await _serialProvider.InitializeAsync(); }
            catch (Exception ex) { _logger.LogError(ex, "Failed to initialize Serial provider"); }
        }, cancellationToken);

        _ = Task.Run(async () =>
        {
            try { await _networkProvider.InitializeAsync(); }
            catch (Exception ex) { _logger.LogError(ex, "Failed to initialize Network provider"); }
        }, cancellationToken);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing is undone here: event subscriptions stay attached and the initialization tasks are
    /// neither awaited nor cancelled.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private void WireBluetoothEvents(IBluetoothConnectionProvider provider)
    {
        provider.ConnectionStatusChanged += (_, status) =>
        {
            // Compared case-insensitively. The check on IsConnected avoids marking an already
            // disconnected device a second time; a provider that does not hold the connection
            // (its own connect failed while another provider is connected) changes nothing.
            if (string.Equals(status, "Disconnected", StringComparison.OrdinalIgnoreCase)
                && _deviceStateService.DeviceState.IsConnected
                && !ConnectionProvider.IsCommunicationServiceHeldByAnother(provider))
            {
                _deviceStateService.SetDisconnectedDevice();
            }
        };

        // All three providers route errors through the same handler, which acts only on two known
        // messages.
        provider.ErrorOccurred += async (_, error) => await HandleProviderErrorAsync(error);
    }

    private void WireSerialEvents(ISerialConnectionProvider provider)
    {
        provider.ConnectionStatusChanged += (_, status) =>
        {
            // Same rule as the Bluetooth handler: only a case-insensitive Disconnected status
            // clears a connected device, and only when no other provider holds the communication
            // service.
            if (string.Equals(status, "Disconnected", StringComparison.OrdinalIgnoreCase)
                && _deviceStateService.DeviceState.IsConnected
                && !ConnectionProvider.IsCommunicationServiceHeldByAnother(provider))
            {
                _deviceStateService.SetDisconnectedDevice();
            }
        };

        provider.ErrorOccurred += async (_, error) => await HandleProviderErrorAsync(error);
    }

    private void WireNetworkEvents(INetworkConnectionProvider provider)
    {
        provider.ConnectionStatusChanged += (_, status) =>
        {
            // Identical check to the serial and Bluetooth handlers, applied to the network
            // provider.
            if (string.Equals(status, "Disconnected", StringComparison.OrdinalIgnoreCase)
                && _deviceStateService.DeviceState.IsConnected
                && !ConnectionProvider.IsCommunicationServiceHeldByAnother(provider))
            {
                _deviceStateService.SetDisconnectedDevice();
            }
        };

        provider.ErrorOccurred += async (_, error) => await HandleProviderErrorAsync(error);
    }

    /// <summary>
    /// Matches the error text with an ordinal comparison against the current localized message, so
    /// a message in another language or with other wording falls through both branches and shows no
    /// alert. For example, the recovery message shows a connection-warning alert whose body is the
    /// error text itself, and any other error string is ignored here.
    /// </summary>
    private async Task HandleProviderErrorAsync(string error)
    {
        if (string.Equals(error, i18nProvider.GetMessage("RECOVERY_APPLIED_DURING_CONNECTION"), StringComparison.Ordinal))
        {
            await _alertService.DisplayAlertAsync(
                i18nProvider.GetUIText("CONNECTION_WARNING"),
                error,
                i18nProvider.GetUIText("OK"));
        }
        else if (string.Equals(error, i18nProvider.GetMessage("DEVICE_DISCONNECTED_PHYSICALLY"), StringComparison.Ordinal))
        {
            await _alertService.DisplayAlertAsync(
                i18nProvider.GetUIText("DISCONNECTED"),
                error,
                i18nProvider.GetUIText("OK"));
        }
    }

    private void WireCloudPongEvents()
    {
        // Each pong message is shown as an alert with fixed English title and button text rather
        // than localized ones; alert failures are logged instead of leaving the async handler.
        _cloudConnectionService.PongReceived += async (_, message) =>
        {
            try
            {
                await _alertService.DisplayAlertAsync(
                    "Cloud Ping",
                    "Ping response: " + message,
                    "OK");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to display Pong alert");
            }
        };
    }
}
