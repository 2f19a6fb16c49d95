using System.ComponentModel;
using MineLia.Cloud.Services;
using MineLia.States.Devices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MineLia.ShopifyGateway;

/// <summary>
/// The one place that decides whether the Shopify local gateway is allowed to run.
/// The <see cref="ShopifyGatewayService"/> is started while the device is connected, the
/// license is a commerce license and the device is authorized, and stopped otherwise.
/// The decision is re-evaluated whenever the device connection, the license or the cloud
/// phase changes.
/// A failure inside StartAsync/StopAsync is caught and logged here so it can never be
/// rethrown as an unobserved task exception.
/// </summary>
public sealed class ShopifyGatewayHostedService : IHostedService
{
    private readonly ShopifyGatewayService _gateway;
    private readonly DeviceStateService _deviceState;
    private readonly DeviceLicenseService _license;
    private readonly ILogger<ShopifyGatewayHostedService> _logger;

    // Reentrancy guard: evaluations run on a background Task.Run. A request that arrives
    // while one is already running only sets _evalAgain, so the running loop applies the
    // gate once more instead of starting/stopping the gateway twice concurrently.
    private bool _evalRunning;
    private bool _evalAgain;
    private readonly object _evalLock = new();

    public ShopifyGatewayHostedService(
        ShopifyGatewayService gateway,
        DeviceStateService deviceState,
        DeviceLicenseService license,
        ILogger<ShopifyGatewayHostedService> logger)
    {
        _gateway = gateway;
        _deviceState = deviceState;
        _license = license;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _deviceState.DeviceState.PropertyChanged += OnDeviceConnectionChanged;
        _license.PropertyChanged += OnLicenseChanged;
        _deviceState.CloudState.PropertyChanged += OnCloudStateChanged;
        // The device/license/cloud may already be in their final state by the time the host's
        // own StartAsync touches us; re-evaluate once so the gateway can't be missed just
        // because the events fired before we subscribed.
        Evaluate();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Only unsubscribes; a pass already running in the background is not awaited and may still
        // start or stop the gateway.
        _deviceState.DeviceState.PropertyChanged -= OnDeviceConnectionChanged;
        _license.PropertyChanged -= OnLicenseChanged;
        _deviceState.CloudState.PropertyChanged -= OnCloudStateChanged;
        return Task.CompletedTask;
    }

    private void OnDeviceConnectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DeviceStateService.DeviceState.IsConnected))
            Evaluate();
    }

    private void OnLicenseChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Both the commerce flag and the licence object itself can change the gate, so either one
        // triggers a pass.
        if (e.PropertyName == nameof(DeviceLicenseService.IsCommerce)
            || e.PropertyName == nameof(DeviceLicenseService.Current))
        {
            Evaluate();
        }
    }

    private void OnCloudStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Authorization is not watched directly; a change in the cloud phase stands in as the
        // trigger for re-reading IsDeviceAuthorized.
        if (e.PropertyName == nameof(CloudState.Phase))
            Evaluate();
    }

    /// <summary>
    /// All three must hold; losing any one of them (disconnect, non-commerce licence,
    /// deauthorization) stops the gateway on the next evaluation.
    /// </summary>
    private bool IsGateOpen => _deviceState.DeviceState.IsConnected
                               && _license.IsCommerce
                               && _deviceState.IsDeviceAuthorized;

    /// <summary>
    /// Reads whether the gateway ought to be open right now (the same predicate the
    /// event-driven path uses), kicks off the actual start/stop work off the current
    /// thread, and returns the value that was read.
    /// </summary>
    public bool RequestEvaluate()
    {
        // Read before Evaluate, so the returned value can differ from what the background pass
        // later applies if state changes in between.
        var open = IsGateOpen;
        Evaluate();
        return open;
    }

    private void Evaluate()
    {
        lock (_evalLock)
        {
            if (_evalRunning)
            {
                _evalAgain = true;
                return;
            }
            _evalRunning = true;
        }

        // Discarded on purpose: the loop catches and logs its own failures, so the task never
        // faults unobserved.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                // The gate is read fresh on every pass, so a burst of changes collapses into one
                // start/stop that reflects the latest state rather than one per event.
                var open = IsGateOpen;
                try
                {
                    if (open)
                        await _gateway.StartAsync();
                    else
                        await _gateway.StopAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "ShopifyGateway: failed to apply device-connection change");
                    Sentry.SentrySdk.CaptureException(ex);
                }

                // Taken under the lock so a request arriving while the start/stop above was
                // running is seen here; clearing _evalRunning only when no repeat is pending means
                // no request is dropped between the check and the exit.
                lock (_evalLock)
                {
                    if (_evalAgain)
                    {
                        _evalAgain = false;
                        continue;
                    }
                    _evalRunning = false;
                }
                break;
            }
        });
    }
}
