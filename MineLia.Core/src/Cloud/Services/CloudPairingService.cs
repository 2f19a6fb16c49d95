/*
 * Keeps the cloud pairing state of the current device in memory and updates it through the pairing
 * API. LoadDevicePairedStatusAsync mirrors the status endpoint, and PairDeviceAsync pairs with a
 * code and saves the returned tokens and register identity in CloudTokenStore. ClearPairingState
 * resets everything. The tenant and location fields are replaced along with the flags, but
 * PairingStatusChanged is raised only when IsDevicePaired or IsDeviceHidden actually changes.
 * Listeners must therefore read the tenant and location properties themselves.
 */
using Microsoft.Extensions.Logging;
using MineLia.Cloud.DTOs.Requests;
using MineLia.Cloud.DTOs.Responses;
using MineLia.System.Exceptions;

namespace MineLia.Cloud.Services;

public class CloudPairingService
{
    private readonly CloudPairingApiService _cloudPairingApiService;
    private readonly CloudTokenStore _tokenStore;
    private readonly ILogger<CloudPairingService> _logger;

    public event EventHandler? PairingStatusChanged;

    public CloudPairingService(
        CloudPairingApiService cloudPairingApiService,
        CloudTokenStore tokenStore,
        ILogger<CloudPairingService> logger)
    {
        _cloudPairingApiService = cloudPairingApiService;
        _tokenStore = tokenStore;
        _logger = logger;
    }

    public string? CurrentDeviceCloudTenantId { get; private set; }
    public string? CurrentDeviceCloudTenantName { get; private set; }
    public string? CurrentDeviceCloudLocationId { get; private set; }
    public string? CurrentDeviceCloudLocationName { get; private set; }
    public bool IsDevicePaired { get; private set; }
    public bool IsDeviceHidden { get; private set; }

    /// <summary>
    /// Resets only the in-memory state and leaves the tokens held by CloudTokenStore in place.
    /// </summary>
    public void ClearPairingState()
    {
        // The flags are captured first so the event fires only on a real transition; clearing a
        // device that is already unpaired and visible raises nothing.
        var previousPairedStatus = IsDevicePaired;
        var previousHiddenStatus = IsDeviceHidden;
        CurrentDeviceCloudTenantId = null;
        CurrentDeviceCloudTenantName = null;
        CurrentDeviceCloudLocationId = null;
        CurrentDeviceCloudLocationName = null;
        IsDevicePaired = false;
        IsDeviceHidden = false;
        if (previousPairedStatus != IsDevicePaired || previousHiddenStatus != IsDeviceHidden)
            PairingStatusChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task LoadDevicePairedStatusAsync(string deviceSerialNumber)
    {
        try
        {
            // The previous flags are captured only after the call succeeds, so a failed call
            // leaves every property unchanged.
            var status = await _cloudPairingApiService.GetPointOfSaleRegisterStatusAsync(deviceSerialNumber);
            var previousPairedStatus = IsDevicePaired;
            var previousHiddenStatus = IsDeviceHidden;
            // A status with no paired register sets all four tenant and location properties to
            // null.
            CurrentDeviceCloudTenantId = status.PairedPointOfSaleRegister?.TenantId;
            CurrentDeviceCloudTenantName = status.PairedPointOfSaleRegister?.TenantName;
            CurrentDeviceCloudLocationId = status.PairedPointOfSaleRegister?.LocationId;
            CurrentDeviceCloudLocationName = status.PairedPointOfSaleRegister?.LocationName;
            IsDevicePaired = status.IsPaired;
            IsDeviceHidden = status.IsHidden;
            _logger.LogInformation(
                "Cloud status for {Serial}: isPaired={IsPaired}, isHidden={IsHidden}, tenant={Tenant}, location={Location}",
                deviceSerialNumber,
                status.IsPaired,
                status.IsHidden,
                status.PairedPointOfSaleRegister?.TenantName,
                status.PairedPointOfSaleRegister?.LocationName);
            if (previousPairedStatus != IsDevicePaired || previousHiddenStatus != IsDeviceHidden)
                PairingStatusChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (CloudHttpException ex)
        {
            // Only CloudHttpException is absorbed, logged as a warning, after which the method
            // completes normally; callers cannot tell from the result that the load failed.
            _logger.LogWarning("Failed to load cloud pairing status for {Serial}: {Message}", deviceSerialNumber, ex.Message);
        }
    }

    public async Task<PairingPreviewResponse> PreviewPairingAsync(string pairingCode, CancellationToken cancellationToken = default)
    {
        // Errors from the API, including CloudHttpException, reach the caller unchanged.
        return await _cloudPairingApiService.GetPairingPreviewAsync(pairingCode, cancellationToken);
    }

    public async Task PairDeviceAsync(string pairingCode, string name, string serialNumber)
    {
        try
        {
            var request = new PairPointOfSaleRegisterRequest
            {
                PairingCode = pairingCode,
                Name = name,
                SerialNumber = serialNumber
            };
            var response = await _cloudPairingApiService.PairPointOfSaleRegisterAsync(request);
            var pairedRegister = response.PointOfSaleRegister;
            // Only the paired flag is compared, so pairing a device that was paired but hidden
            // makes it visible without raising the event.
            var previousPairedStatus = IsDevicePaired;
            CurrentDeviceCloudTenantId = pairedRegister.TenantId;
            CurrentDeviceCloudTenantName = pairedRegister.TenantName;
            CurrentDeviceCloudLocationId = pairedRegister.LocationId;
            CurrentDeviceCloudLocationName = pairedRegister.LocationName;
            IsDevicePaired = true;
            IsDeviceHidden = false;
            // Tokens and identity are stored under the serial number passed in, and the event is
            // raised only after both writes finish.
            await _tokenStore.SaveAsync(serialNumber, response.Authentication);
            await _tokenStore.SaveRegisterIdentityAsync(serialNumber, pairedRegister);
            if (previousPairedStatus != IsDevicePaired)
                PairingStatusChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (CloudHttpException ex)
        {
            _logger.LogWarning("Failed to pair device {Serial}: {Message}", serialNumber, ex.Message);
            // A CloudHttpException is logged and then rethrown so the caller can report it.
            throw;
        }
    }
}
