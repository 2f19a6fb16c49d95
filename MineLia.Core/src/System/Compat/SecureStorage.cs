namespace MineLia.System.Compat;

/// <summary>
/// Secure storage seam; hosts may replace the backend at startup. Defaults to the
/// file-backed store under FileSystem.AppDataDirectory.
/// </summary>
public static class SecureStorage
{
    /// <summary>
    /// Settable so hosts can swap in, for example, an encrypting decorator before first use. The
    /// default constructor creates the directory immediately.
    /// </summary>
    public static ISecureStorageBackend Default { get; set; } = new FileSecureStorageBackend();
}
