/*
 * Loads the certificate and private key for the secure local API from tar archives in the app-data
 * certificates folder, reading every entry as ASCII text. Each entry is sorted into key or
 * certificate by its PEM marker. The first archive that yields both is turned into an
 * X509Certificate2 and the search stops. A failing archive is logged and the next one is tried, so
 * Certificate stays null if no archive succeeds. Archives are visited in Directory.GetFiles order,
 * which is not sorted.
 */
using System.Formats.Tar;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Logging;
using MineLia.Providers.i18n;
using MineLia.System.Compat;
using MineLia.System.Constants;

namespace MineLia.Services;

/// <summary>
/// Loads the certificate of the secure local API (localhost.receipt-bridge.example) and its key
/// from the tar archive in the app-data certificates folder. Without an archive the certificate
/// stays null.
/// </summary>
public sealed class CertificatesService
{
    private readonly ILogger<CertificatesService> _logger;

    public CertificatesService(ILogger<CertificatesService> logger)
    {
        _logger = logger;
    }

    public X509Certificate2? Certificate { get; private set; }

    public static string CertificatesDirectory =>
        Path.Combine(FileSystem.AppDataDirectory, StorageConstants.CERTIFICATES_PATH);

    public async Task InitializeCertificatesAsync()
    {
        // Creating the folder first makes GetFiles return an empty list on a first run instead of
        // throwing; with no archives the loop body never runs.
        Directory.CreateDirectory(CertificatesDirectory);
        foreach (var archive in Directory.GetFiles(CertificatesDirectory, "*.tar"))
        {
            try
            {
                string? certificatePem = null, keyPem = null;
                await using var reader = new TarReader(File.OpenRead(archive));
                while (await reader.GetNextEntryAsync() is { } entry)
                {
                    // Entries with no data stream, such as directory entries, are skipped.
                    if (entry.DataStream is null)
                        continue;
                    using var text = new StreamReader(entry.DataStream, Encoding.ASCII);
                    var pem = await text.ReadToEndAsync();
                    // The key marker is checked first, so an entry holding both a key and a
                    // certificate counts as the key only. A later entry of the same kind replaces
                    // an earlier one.
                    if (pem.Contains("PRIVATE KEY-----"))
                        keyPem = pem;
                    else if (pem.Contains("BEGIN CERTIFICATE"))
                        certificatePem = pem;
                }

                if (certificatePem is null || keyPem is null)
                    throw new InvalidDataException("the archive holds no certificate and key pair");

                // CreateFromPem pairs the certificate PEM with the key PEM. Any parse or mismatch
                // error goes to the catch below like the missing-pair case.
                Certificate = X509Certificate2.CreateFromPem(certificatePem, keyPem);
                _logger.LogInformation("Certificate {Subject} loaded from {Archive}", Certificate.Subject, archive);
                return;
            }
            catch (Exception ex)
            {
                // The error is logged and the loop moves to the next archive; nothing is rethrown
                // to the caller.
                _logger.LogError(ex, "{Message}", i18nProvider.GetMessage("CERTIFICATE_ARCHIVE_TAR_EXTRACTION_FAILED", ex.Message));
            }
        }
    }
}
