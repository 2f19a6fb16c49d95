using System.Diagnostics;
using MineLia.System.Compat;

namespace MineLia.Desktop.Transport.Mac;

/// <summary>
/// <see cref="ISecureStorageBackend"/> that uses the macOS login keychain via the bundled
/// <c>/usr/bin/security</c> tool — the secrets (stored Bluetooth/LAN device records) live in the OS
/// keychain instead of a plain file.
/// </summary>
/// <remarks>
/// Values are stored as generic passwords under service <c>MineLia</c>, account = key. Note that on an
/// ad-hoc/unsigned build the keychain <i>items</i> aren't bound to a stable code signature, so reading a
/// value back after an app update may trigger a one-time "allow access" prompt (or fail silently).
/// If the keychain is unavailable or a call fails, it falls back to a file-backed store so the app keeps
/// working.
/// </remarks>
public sealed class MacKeychainSecureStorageBackend : ISecureStorageBackend
{
    private readonly FileSecureStorageBackend _fallback = new();
    private const string Service = "MineLia";

    public Task<string?> GetAsync(string key)
    {
        // Exit code 0 means the item exists; -w prints only the password on stdout, followed by a
        // line break.
        var (exit, stdout, _) = Run("find-generic-password", "-s", Service, "-a", key, "-w");
        if (exit == 0)
        {
            // Only the trailing newline is trimmed, so spaces inside a stored value survive; a
            // stored empty value reads back as null.
            var v = stdout.TrimEnd('\n', '\r');
            return Task.FromResult<string?>(v.Length == 0 ? null : v);
        }
        // exit 44 = item not found (normal for a first read, or the value went to the file store). Any failure → try the file fallback.
        return _fallback.GetAsync(key);
    }

    public async Task SetAsync(string key, string value)
    {
        // -U = create or update the item with this exact account name.
        var (exit, _, _) = Run("add-generic-password", "-U", "-s", Service, "-a", key, "-w", value);
        // A failed keychain write is redirected to the file store, and GetAsync reads that store
        // whenever the keychain has no value to return.
        if (exit != 0)
            await _fallback.SetAsync(key, value);
    }

    public bool Remove(string key)
    {
        var (exit, _, _) = Run("delete-generic-password", "-s", Service, "-a", key);
        // Both stores are always cleared, whichever one held the value, so a key never lingers in
        // the file fallback after removal.
        var removedFile = _fallback.Remove(key);
        return exit == 0 || removedFile;
    }

    /// <summary>
    /// Every failure (no process, a timeout or an exception) comes back as exit -1, which callers
    /// treat as "use the fallback".
    /// </summary>
    private static (int exit, string stdout, string stderr) Run(params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "/usr/bin/security",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // ArgumentList passes each argument unquoted and unsplit, so keys or values with
            // spaces reach the tool intact.
            foreach (var a in args) psi.ArgumentList.Add(a);

            using var proc = Process.Start(psi);
            if (proc == null) return (-1, string.Empty, string.Empty);
            // Both pipes are drained before waiting, so a full stdout or stderr buffer cannot
            // block the tool and stall WaitForExit.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync();
            var stderrTask = proc.StandardError.ReadToEndAsync();
            // Waits 5000 ms; a keychain prompt left unanswered would otherwise hang the caller,
            // since these calls block synchronously.
            if (!proc.WaitForExit(5000))
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                return (-1, string.Empty, string.Empty);
            }
            return (proc.ExitCode, stdoutTask.GetAwaiter().GetResult(), stderrTask.GetAwaiter().GetResult());
        }
        catch (Exception)
        {
            return (-1, string.Empty, string.Empty);
        }
    }
}
