/*
 * Tracks the licence of the connected register as the observable Current value. Connecting with a
 * serial number starts a refresh, and any other connection change clears the licence. A refresh
 * reads the cloud register status, caches the result in LicenseCacheStore, and falls back to that
 * cache only when the cloud cannot be reached. A lock and two fields make refreshes run one at a
 * time in the background.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using MineLia.Cloud.Models.PointOfSaleRegisters;
using MineLia.States.Devices;
using MineLia.States.Devices.Models;
using MineLia.System.Compat;
using MineLia.System.Exceptions;

namespace MineLia.Cloud.Services;

public sealed partial class DeviceLicenseService : ObservableObject
{
    private readonly CloudPairingApiService _api;
    private readonly LicenseCacheStore _cache;
    private readonly DeviceStateService _deviceState;
    private readonly ILogger<DeviceLicenseService> _logger;
    private readonly object _refreshLock = new();
    /// <summary>
    /// While a refresh runs, later requests only overwrite _refreshAgainSerial, so only the latest
    /// is evaluated next: with A running and B then C requested, C follows A and B is dropped.
    /// </summary>
    private bool _refreshRunning;
    private string? _refreshAgainSerial;

    [ObservableProperty]
    private LicenseData? current;

    public DeviceLicenseService(
        CloudPairingApiService api,
        LicenseCacheStore cache,
        DeviceStateService deviceState,
        ILogger<DeviceLicenseService> logger)
    {
        _api = api;
        _cache = cache;
        _deviceState = deviceState;
        _logger = logger;
        _deviceState.DeviceState.PropertyChanged += OnDeviceConnectionChanged;
    }

    public bool IsLicensed => Current?.IsLicensed ?? false;
    public bool IsPending => Current?.IsPending ?? false;
    public LicenseType LicenseType => Current?.LicenseType ?? LicenseType.None;
    public bool IsCommerce => Current?.IsCommerce ?? false;
    public DateTime? LicensedUntilUtc => Current?.LicensedUntilUtc;

    private void OnDeviceConnectionChanged(object? sender, global::System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != "IsConnected")
            return;

        // A connection without a non-empty serial clears the licence just as a disconnect does;
        // the refresh task is started without being awaited.
        if (_deviceState.DeviceState.IsConnected && _deviceState.DeviceState.DeviceData is { DeviceSerialNumber: { Length: > 0 } serial })
            RefreshAsync(serial);
        else
            Clear();
    }

    public Task RefreshAsync(string serialNumber)
    {
        lock (_refreshLock)
        {
            if (_refreshRunning)
            {
                _refreshAgainSerial = serialNumber;
                // A queued request returns a completed task, so awaiting it does not wait for the
                // queued evaluation.
                return Task.CompletedTask;
            }
            _refreshRunning = true;
        }

        return Task.Run(async () =>
        {
            try
            {
                var serial = serialNumber;
                while (serial is not null)
                {
                    await EvaluateAsync(serial);

                    lock (_refreshLock)
                    {
                        // The pending serial is checked and cleared under the same lock that
                        // RefreshAsync uses, so no request can slip in between this check and
                        // resetting _refreshRunning.
                        if (_refreshAgainSerial is { Length: > 0 } again)
                        {
                            _refreshAgainSerial = null;
                            serial = again;
                            continue;
                        }
                        _refreshRunning = false;
                        serial = null;
                    }
                }
            }
            finally
            {
                // This reset also runs when an exception escapes the loop; otherwise
                // _refreshRunning would stay set and every later request would only be queued. Any
                // pending serial is dropped with it.
                lock (_refreshLock)
                {
                    _refreshRunning = false;
                    _refreshAgainSerial = null;
                }
            }
        });
    }

    /// <summary>
    /// Reads the licence from the cloud status of the register and caches it. Only an unreachable
    /// cloud falls back to the cache; a refusal clears the licence. Never throws.
    /// </summary>
    private async Task EvaluateAsync(string serialNumber)
    {
        try
        {
            var status = await _api.GetPointOfSaleRegisterStatusAsync(serialNumber);
            var license = new LicenseData(
                status.IsLicensed,
                status.IsPending,
                status.LicenseType ?? LicenseType.None,
                status.LicensedUntil,
                DateTime.UtcNow);
            // The cache is written before Current is set, so a failing write skips the update and
            // is handled by the catches below.
            await _cache.SaveAsync(serialNumber, license);
            SetCurrent(license);
        }
        catch (Exception ex) when (IsOffline(ex))
        {
            _logger.LogWarning(ex, "Licence check for {Serial}: cloud unreachable, using the cached licence", serialNumber);
            try
            {
                SetCurrent(await _cache.LoadAsync(serialNumber));
            }
            catch (Exception cacheEx)
            {
                _logger.LogWarning(cacheEx, "Licence cache for {Serial} could not be read", serialNumber);
                SetCurrent(null);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Licence check for {Serial} failed", serialNumber);
            SetCurrent(null);
        }
    }

    /// <summary>
    /// Only cancellations and a CloudHttpException without a status count as unreachable. A server
    /// answer such as 503 keeps its status from SendAsync and so clears the licence, while a null
    /// response body has no status and so uses the cache.
    /// </summary>
    private static bool IsOffline(Exception ex)
        => ex is OperationCanceledException
        || ex is CloudHttpException { StatusCode: null };

    public void Clear() => SetCurrent(null);

    private void SetCurrent(LicenseData? value)
    {
        // Every write of Current goes through MainThread.BeginInvokeOnMainThread, so the property
        // and its notifications change there and not on the background refresh task.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            Current = value;
        });
    }

    /// <summary>
    /// The derived properties all read Current, so each needs its own notification when the
    /// generated Current setter reports a change.
    /// </summary>
    partial void OnCurrentChanged(LicenseData? value)
    {
        OnPropertyChanged(nameof(IsLicensed));
        OnPropertyChanged(nameof(IsPending));
        OnPropertyChanged(nameof(LicenseType));
        OnPropertyChanged(nameof(IsCommerce));
        OnPropertyChanged(nameof(LicensedUntilUtc));
    }
}
