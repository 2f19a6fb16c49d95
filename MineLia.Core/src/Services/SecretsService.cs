/*
 * Holds the Windows file-printing path in memory, backed by secure storage, and raises events so
 * listeners can follow its state. LoadSecretsAsync reads the stored path and raises
 * InitializationCompleted. SetWindowsFilePrintingPathAsync writes the path through to storage. The
 * clear methods remove storage keys by name and null the in-memory path.
 */
using CompatSecureStorage = MineLia.System.Compat.SecureStorage;

namespace MineLia.Services;

public class SecretsService
{
    public string? WindowsFilePrintingPath { get; private set; }
    public bool IsInitialized { get; private set; }

    public event EventHandler? InitializationCompleted;
    public event EventHandler? DataCleared;
    public event EventHandler<string?>? WindowsFilePrintingPathChanged;

    public async Task SetWindowsFilePrintingPathAsync(string path)
    {
        // The previous value is kept so the change event fires only when the path differs. Storage
        // is written even when the path is the same.
        var oldPath = WindowsFilePrintingPath;
        WindowsFilePrintingPath = path;

        // The property is assigned before this write. If SetAsync throws, the property already
        // holds the new path and no change event is raised.
        await CompatSecureStorage.Default.SetAsync("windows_file_printing_path", path);

        if (oldPath != path)
        {
            WindowsFilePrintingPathChanged?.Invoke(this, path);
        }
    }

    public async Task LoadSecretsAsync()
    {
        // The path is null when no value is stored. No change event is raised here; only
        // InitializationCompleted signals that the path is loaded.
        WindowsFilePrintingPath = await CompatSecureStorage.Default.GetAsync("windows_file_printing_path");
        IsInitialized = true;
        InitializationCompleted?.Invoke(this, EventArgs.Empty);
    }

    public void ClearSecrets()
    {
        CompatSecureStorage.Default.Remove("shopify_store_url");
        CompatSecureStorage.Default.Remove("shopify_access_token");
        CompatSecureStorage.Default.Remove("windows_file_printing_path");

        // The event fires only when a path was set, so a second clear raises nothing.
        if (WindowsFilePrintingPath != null)
        {
            WindowsFilePrintingPath = null;
            WindowsFilePrintingPathChanged?.Invoke(this, null);
        }
    }

    /// <summary>
    /// Unlike ClearSecrets it also removes device connection settings and resets IsInitialized.
    /// </summary>
    public void ClearAllSecureStorage()
    {
        // Clear all secure storage including device settings
        CompatSecureStorage.Default.Remove("shopify_store_url");
        CompatSecureStorage.Default.Remove("shopify_access_token");
        CompatSecureStorage.Default.Remove("windows_file_printing_path");
        CompatSecureStorage.Default.Remove("bluetooth_device_address");
        CompatSecureStorage.Default.Remove("lan_device_ip");
        CompatSecureStorage.Default.Remove("lan_device_port");
        CompatSecureStorage.Default.Remove("connectivity_method");

        if (WindowsFilePrintingPath != null)
        {
            WindowsFilePrintingPath = null;
            WindowsFilePrintingPathChanged?.Invoke(this, null);
        }

        // DataCleared is raised only after IsInitialized is false, so handlers see the reset
        // state.
        IsInitialized = false;
        DataCleared?.Invoke(this, EventArgs.Empty);
    }
}
