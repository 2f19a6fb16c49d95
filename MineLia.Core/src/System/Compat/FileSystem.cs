namespace MineLia.System.Compat;

/// <summary>
/// Per-user, read-write data directory for local state.
/// </summary>
public static class FileSystem
{
    /// <summary>
    /// Lazy makes creation thread-safe and run once. The directory is created on first access, not
    /// at type load.
    /// </summary>
    private static readonly Lazy<string> _appData = new(() =>
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MineLia");
        Directory.CreateDirectory(dir);
        return dir;
    });

    public static string AppDataDirectory => _appData.Value;
}
