using System.Formats.Tar;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MineLia.Hosting;
using MineLia.Host;
using MineLia.Providers.i18n;
using MineLia.Services;
using Xunit;

namespace MineLia.Tests;

public class BridgeStartTests
{
    [Fact]
    public async Task Start_serves_both_addresses_and_keeps_device_and_shopify_routes_behind_the_licence_gate()
    {
        // The archive is written before the host starts and is deleted in the finally block, so it
        // is removed even when an assertion fails.
        var archive = WriteCertificateArchive();
        using var host = MineLiaHost.Build([]);
        await host.StartAsync();
        try
        {
            var hosted = host.Services.GetServices<IHostedService>().ToList();
            var local = hosted.OfType<EmbedIoLocalServerHost>().Single();
            var secure = hosted.OfType<EmbedIoSecureServerHost>().Single();
            // This waits up to 100 × 100 ms = 10 s for both servers. There is no assertion here,
            // so a slow start shows up as failed requests below.
            for (var i = 0; i < 100 && !(local.IsRunning && secure.IsRunning); i++)
                await Task.Delay(100);

            using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:65400") };
            // The reply is the local address with "/api" appended.
            Assert.Equal(NetworkService.GetLocalAddress() + "/api", await GetDataAsync(http, "/api/get-local-api-address"));

            // Without a licence, device routes answer 401 and Shopify routes answer 403, each with
            // its own localized message.
            var reportX = await http.PostAsync("/api/report-x", null);
            Assert.Equal(HttpStatusCode.Unauthorized, reportX.StatusCode);
            Assert.Equal(i18nProvider.GetMessage("LICENSE_REQUIRED"), await MessageAsync(reportX));

            var order = await http.GetAsync("/api/get-shopify-order/1001");
            Assert.Equal(HttpStatusCode.Forbidden, order.StatusCode);
            Assert.Equal(i18nProvider.GetMessage("COMMERCE_LICENSE_REQUIRED"), await MessageAsync(order));

            // The secure server answers on its host name, which resolves to this machine.
            using var https = new HttpClient(new SocketsHttpHandler
            {
                ConnectCallback = async (_, ct) =>
                {
                    // ConnectCallback skips name resolution, so every connection goes to loopback
                    // on SecurePort and the test needs no DNS entry for the host name.
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                    await socket.ConnectAsync(IPAddress.Loopback, NetworkService.SecurePort, ct);
                    // With ownsSocket, disposing the stream also closes the socket.
                    return new NetworkStream(socket, ownsSocket: true);
                },
                SslOptions = { RemoteCertificateValidationCallback = (_, cert, _, _) => cert!.Subject.Contains("localhost.receipt-bridge.example") },
            }) { BaseAddress = new Uri(NetworkService.GetSecureAddress()) };
            // IsRunning turns true just before the secure server binds, so the first tries may be refused.
            string? secureAddress = null;
            // This tries up to 50 × 100 ms. Only HttpRequestException is retried, so a malformed
            // body or a missing Data property fails at once.
            for (var i = 0; i < 50 && secureAddress is null; i++)
            {
                try { secureAddress = await GetDataAsync(https, "/api/get-secure-api-address"); }
                catch (HttpRequestException) { await Task.Delay(100); }
            }
            Assert.Equal(NetworkService.GetSecureAddress() + "/api", secureAddress);
        }
        finally
        {
            await host.StopAsync();
            File.Delete(archive);
        }
    }

    private static async Task<string?> GetDataAsync(HttpClient http, string route)
    {
        // The body must be a JSON object with a Data property, otherwise GetProperty throws. A
        // JSON null returns null.
        using var body = JsonDocument.Parse(await http.GetStringAsync(route));
        return body.RootElement.GetProperty("Data").GetString();
    }

    private static async Task<string?> MessageAsync(HttpResponseMessage response)
    {
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return body.RootElement.GetProperty("Message").GetString();
    }

    /// <summary>A tar archive with a self-signed certificate of the secure host name and its key.</summary>
    private static string WriteCertificateArchive()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost.receipt-bridge.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The certificate is valid from a day ago, so a small clock skew can't make it not yet
        // valid.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        Directory.CreateDirectory(CertificatesService.CertificatesDirectory);
        var path = Path.Combine(CertificatesService.CertificatesDirectory, "localhost.tar");
        // The writer owns the file stream. Disposing it when the method returns writes the end of
        // the archive and closes the file.
        using var tar = new TarWriter(File.Create(path));
        // Both PEM texts are plain ASCII, so Encoding.ASCII keeps them byte for byte.
        foreach (var (name, pem) in new[] { ("certificate.pem", certificate.ExportCertificatePem()), ("private.key", key.ExportPkcs8PrivateKeyPem()) })
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.ASCII.GetBytes(pem)) });
        return path;
    }
}
