/*
 * Base for device storage services, with static helpers that keep the chosen connectivity method
 * as its enum name under one secure storage key. Loading parses that name back and falls back to
 * None when nothing parses or storage fails. Subclasses implement initialization and the clearing
 * of their stored device.
 */
using MineLia.Models;
using MineLia.System.Compat;

namespace MineLia.Services.DeviceStorage.Interfaces;

/// <summary>
/// Contains general logic to detect previously used connectivity method.
/// </summary>
public abstract class DeviceStorageService
{
    public ConnectivityMethod ConnectivityMethod { get; protected set; }
    public bool IsInitialized { get; protected set; }

    public static async Task<ConnectivityMethod> LoadStoredConnectivityMethodAsync()
    {
        try
        {
            string? storedMethod = await SecureStorage.Default.GetAsync(key: "connectivity_method");
            // A missing key gives null, which TryParse rejects, so None is returned; parsing is
            // case-sensitive and also accepts numeric strings.
            if (Enum.TryParse(storedMethod, out ConnectivityMethod connectivityMethod))
            {
                return connectivityMethod;
            }
        }
        catch
        {
            // Secure storage may be unavailable in some scenarios; default to no connectivity method.
        }

        return ConnectivityMethod.None;
    }

    protected static async Task StoreConnectivityMethodAsync(ConnectivityMethod method)
    {
        await SecureStorage.Default.SetAsync(
            key: "connectivity_method",
            value: method.ToString());
    }

    /// <summary>
    /// Remove is synchronous, so a completed task is returned to keep the awaitable signature.
    /// </summary>
    protected static Task ClearStoredConnectivityMethodAsync()
    {
        SecureStorage.Default.Remove(key: "connectivity_method");
        return Task.CompletedTask;
    }

    public abstract Task InitializeAsync();
    public abstract Task ClearStoredDeviceAsync();
}
