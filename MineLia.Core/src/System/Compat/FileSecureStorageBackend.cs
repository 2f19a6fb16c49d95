namespace MineLia.System.Compat;

/// <summary>
/// File-backed store under FileSystem.AppDataDirectory: one file per key in a
/// "secure-storage" subfolder, restricted to the owning user on Unix.
/// </summary>
public sealed class FileSecureStorageBackend : ISecureStorageBackend
{
    private readonly string _dir;
    private readonly object _lock = new();

    /// <summary>
    /// Creating the store triggers AppDataDirectory creation as a side effect.
    /// </summary>
    public FileSecureStorageBackend()
    {
        // Separate subfolder from the other files in AppDataDirectory.
        _dir = Path.Combine(FileSystem.AppDataDirectory, "secure-storage");
        Directory.CreateDirectory(_dir);

        // Secrets at rest: restrict the store dir to the owning user (Unix;
        // Windows ACLs are left at the inherited defaults).
        TryRestrict(_dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public Task<string?> GetAsync(string key)
    {
        var path = Path.Combine(_dir, Sanitize(key));
        // The lock serialises file access within this instance only. Other instances or processes
        // are not coordinated.
        lock (_lock) return Task.FromResult(File.Exists(path) ? File.ReadAllText(path) : null);
    }

    public Task SetAsync(string key, string value)
    {
        var path = Path.Combine(_dir, Sanitize(key));
        lock (_lock)
        {
            // The file is written before the mode is narrowed, so it briefly carries the default
            // permissions.
            File.WriteAllText(path, value);
            TryRestrict(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        return Task.CompletedTask;
    }

    static void TryRestrict(string path, UnixFileMode mode)
    {
        if (OperatingSystem.IsWindows()) return; // Windows ACLs keep inherited defaults
        // Failures are ignored, so the store still works on filesystems without Unix modes.
        try { File.SetUnixFileMode(path, mode); }
        catch (Exception) { /* best effort */ }
    }

    public bool Remove(string key)
    {
        var path = Path.Combine(_dir, Sanitize(key));
        lock (_lock)
        {
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
    }

    /// <summary>
    /// Invalid characters become '_', so different keys can map to the same file, e.g. "a/b" and
    /// "a_b" on Unix.
    /// </summary>
    static string Sanitize(string key) =>
        string.Concat(key.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
}
