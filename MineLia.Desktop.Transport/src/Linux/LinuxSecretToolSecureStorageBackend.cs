using System;
using System.Diagnostics;
using System.Threading.Tasks;
using MineLia.System.Compat;

namespace MineLia.Desktop.Transport.Linux;

/// <summary>
/// Linux <see cref="ISecureStorageBackend"/> implemented via the <c>secret-tool</c> CLI
/// (libsecret / the Secret Service).
///
/// <para><b>Fallback.</b> When <c>secret-tool</c> is not available, or a store operation fails, the
/// bundled <see cref="FileSecureStorageBackend"/> is used instead. Removal always clears the file store
/// as well.</para>
/// </summary>
public sealed class LinuxSecretToolSecureStorageBackend : ISecureStorageBackend
{
    private const string Service = "MineLia";

    private readonly FileSecureStorageBackend _fallback = new();
    /// <summary>
    /// Probed once per instance; a secret-tool installed later is not seen until a new backend is
    /// created.
    /// </summary>
    private readonly bool _available = ProbeSecretTool();

    public Task<string?> GetAsync(string key)
    {
        if (!_available)
        {
            return _fallback.GetAsync(key);
        }

        // A non-zero exit with output is taken as an answer from the keyring and yields null; only
        // a silent failure consults the file store.
        var (exit, output) = Run(null, "lookup", "service", Service, "account", key);
        if (exit != 0)
        {
            // A failed lookup without output falls back to the file store so a secret persisted there
            // is still recoverable.
            if (!string.IsNullOrEmpty(output))
            {
                return Task.FromResult<string?>(null);
            }

            return _fallback.GetAsync(key);
        }

        // secret-tool prints the secret followed by a newline, so trailing line breaks are cut; a
        // secret stored with its own trailing newlines loses them too.
        var trimmed = output.TrimEnd('\n', '\r');
        return Task.FromResult<string?>(trimmed.Length == 0 ? null : trimmed);
    }

    public async Task SetAsync(string key, string value)
    {
        // Short-circuit order matters: when secret-tool is absent the store is never attempted,
        // and a failed store writes the value to the file store instead.
        if (!_available || Run(value, "store", "--label", $"MineLia {key}", "service", Service, "account", key).exit != 0)
        {
            await _fallback.SetAsync(key, value);
        }
    }

    public bool Remove(string key)
    {
        // The file store is cleared first and unconditionally, since a value may sit there from an
        // earlier fallback even when the keyring is available.
        var removedFile = _fallback.Remove(key);
        if (!_available)
        {
            return removedFile;
        }

        var (exit, _) = Run(null, "clear", "service", Service, "account", key);
        // Reports success if either store removed the entry.
        return exit == 0 || removedFile;
    }

    private static bool ProbeSecretTool()
    {
        try
        {
            // secret-tool has no --version (it exits 2); a search succeeds only where the keyring answers.
            return Run(null, "search", "service", Service).exit == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs <c>secret-tool</c>, passing <paramref name="stdin"/> (if any) and returning the exit code +
    /// stdout. Shared by availability probing and all three store operations.
    /// </summary>
    private static (int exit, string output) Run(string? stdin, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "secret-tool",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = stdin != null,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var arg in args)
            {
                psi.ArgumentList.Add(arg);
            }

            using var process = Process.Start(psi);
            if (process == null)
            {
                return (-1, string.Empty);
            }

            if (stdin != null)
            {
                // The secret goes through stdin so it never appears in the process arguments.
                process.StandardInput.Write(stdin);
                process.StandardInput.Close();
            }

            // Stdout is read to the end before waiting, so a full pipe cannot stall the child
            // while the parent blocks on exit.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
        catch (Exception)
        {
            return (-1, string.Empty);
        }
    }
}
