/*
 * Checks the secure storage layer in four parts. MineLiaHost.Build installs
 * LinuxSecretToolSecureStorageBackend as SecureStorage.Default, and a second host loads a value
 * the first stored. SecretsService raises its change and clear events, and
 * FileSecureStorageBackend gives its files fixed permissions. The Linux backend chooses between
 * the keyring through secret-tool and the file store. Each test removes the keys it wrote in
 * finally, because the stores outlive the test.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MineLia.Desktop.Transport.Linux;
using MineLia.Hosting;
using MineLia.Host;
using MineLia.Services;
using MineLia.System.Compat;
using Xunit;

namespace MineLia.Tests;

public class SecureStorageTests
{
    const string PathKey = "windows_file_printing_path";

    /// <summary>Runs secret-tool directly; exit -1 when it is not installed.</summary>
    static (int Exit, string Output) SecretTool(string? stdin, params string[] args)
    {
        // All three streams are redirected so the helper can feed stdin and read stdout. Closing
        // stdin after writing lets secret-tool store stop reading the secret.
        var psi = new ProcessStartInfo("secret-tool") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(psi)!;
            process.StandardInput.Write(stdin ?? "");
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Trailing newlines are trimmed, so a lookup compares equal to the stored value.
            return (process.ExitCode, output.TrimEnd('\n'));
        }
        catch (Exception) { return (-1, ""); }
    }

    [Fact]
    public async Task Start_installs_the_platform_backend_and_the_next_start_loads_the_secrets_through_it()
    {
        try
        {
            // The first host is disposed before the second is built, so the value can reach the
            // second host only through the storage backend.
            using (var first = MineLiaHost.Build([]))
            {
                Assert.IsType<LinuxSecretToolSecureStorageBackend>(SecureStorage.Default);
                await first.Services.GetRequiredService<SecretsService>().SetWindowsFilePrintingPathAsync("/srv/receipts");
            }

            using var next = MineLiaHost.Build([]);
            var secrets = next.Services.GetRequiredService<SecretsService>();
            // The host is built but not run, so the initializer is started by hand. IsInitialized
            // is then polled for up to 50 × 100 ms = 5 s.
            await next.Services.GetServices<IHostedService>().OfType<SecretsInitializerHost>().Single().StartAsync(default);
            for (var i = 0; i < 50 && !secrets.IsInitialized; i++) await Task.Delay(100);
            Assert.Equal("/srv/receipts", secrets.WindowsFilePrintingPath);
        }
        finally { SecureStorage.Default.Remove(PathKey); }
    }

    [Fact]
    public async Task Secrets_service_notifies_real_changes_only_and_clearing_removes_the_stored_keys()
    {
        var secrets = new SecretsService();
        var changes = new List<string?>();
        var cleared = 0;
        secrets.WindowsFilePrintingPathChanged += (_, path) => changes.Add(path);
        secrets.DataCleared += (_, _) => cleared++;
        try
        {
            await secrets.SetWindowsFilePrintingPathAsync("/a");
            // Setting the same value again raises no event, and the second ClearSecrets finds
            // nothing to clear. So only "/a" and null are recorded.
            await secrets.SetWindowsFilePrintingPathAsync("/a");
            secrets.ClearSecrets();
            secrets.ClearSecrets();
            Assert.Equal(["/a", null], changes);
            Assert.Null(await SecureStorage.Default.GetAsync(PathKey));

            await SecureStorage.Default.SetAsync("lan_device_ip", "127.0.0.1");
            await secrets.SetWindowsFilePrintingPathAsync("/b");
            // ClearAllSecureStorage clears the loaded path, which records one more null. It raises
            // DataCleared once, resets IsInitialized and also removes keys SecretsService did not
            // write, such as "lan_device_ip".
            await secrets.LoadSecretsAsync();
            secrets.ClearAllSecureStorage();
            Assert.Equal(["/a", null, "/b", null], changes);
            Assert.Equal(1, cleared);
            Assert.False(secrets.IsInitialized);
            Assert.Null(await SecureStorage.Default.GetAsync("lan_device_ip"));
        }
        finally
        {
            SecureStorage.Default.Remove(PathKey);
            SecureStorage.Default.Remove("lan_device_ip");
        }
    }

    [Fact]
    public async Task File_backend_keeps_owner_only_files_inside_its_folder()
    {
        var store = new FileSecureStorageBackend();
        // The "/" in the key becomes "_" in the file name, so the file stays directly inside the
        // secure-storage folder.
        const string key = "test/escape";
        try
        {
            await store.SetAsync(key, "one");
            await store.SetAsync(key, "two");
            Assert.Equal("two", await store.GetAsync(key));
            var file = Path.Combine(FileSystem.AppDataDirectory, "secure-storage", "test_escape");
            // The file mode must be exactly owner read and write, with no group or other bits.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(file));
            // Remove reports whether a file was there: true the first time and false after.
            Assert.True(store.Remove(key));
            Assert.False(store.Remove(key));
            Assert.Null(await store.GetAsync(key));
        }
        finally { store.Remove(key); }
    }

    /// <summary>
    /// Where secret-tool reaches a working keyring (checked here by a store of its own), values go to
    /// the keyring; elsewhere (CI: no secret-tool) to the file store. Either way a value left in the
    /// file store by an earlier fallback is still read and removed.
    /// </summary>
    [Fact]
    public async Task Linux_backend_uses_the_keyring_where_secret_tool_works_and_the_file_store_otherwise()
    {
        // The probe stores and clears its own entry under a separate service, so it is known
        // whether the keyring works before the backend is tested.
        var keyring = SecretTool("probe", "store", "--label", "MineLia test", "service", "MineLia-test", "account", "probe").Exit == 0;
        if (keyring) SecretTool(null, "clear", "service", "MineLia-test", "account", "probe");
        var backend = new LinuxSecretToolSecureStorageBackend();
        var file = new FileSecureStorageBackend();
        try
        {
            await backend.SetAsync("test_secret", "s3cret");
            Assert.Equal("s3cret", await backend.GetAsync("test_secret"));
            // With a working keyring the file store holds nothing for the key. Otherwise the
            // backend wrote there, and secret-tool lookup prints nothing.
            Assert.Equal(keyring ? null : "s3cret", await file.GetAsync("test_secret"));
            Assert.Equal(keyring ? "s3cret" : "", SecretTool(null, "lookup", "service", "MineLia", "account", "test_secret").Output);
            Assert.True(backend.Remove("test_secret"));
            Assert.Null(await backend.GetAsync("test_secret"));
            Assert.False(backend.Remove("test_secret"));

            // A value written straight to the file store must still be read and removed through
            // the Linux backend.
            await file.SetAsync("test_legacy", "old");
            Assert.Equal("old", await backend.GetAsync("test_legacy"));
            Assert.True(backend.Remove("test_legacy"));
            Assert.Null(await file.GetAsync("test_legacy"));
        }
        finally
        {
            backend.Remove("test_secret");
            backend.Remove("test_legacy");
        }
    }
}
