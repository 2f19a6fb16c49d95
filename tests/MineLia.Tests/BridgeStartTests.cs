using System.Net;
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
    public async Task Start_reports_its_address_and_keeps_device_routes_behind_the_licence_gate()
    {
        using var host = MineLiaHost.Build([]);
        await host.StartAsync();
        try
        {
            var server = host.Services.GetServices<IHostedService>().OfType<EmbedIoLocalServerHost>().Single();
            for (var i = 0; i < 100 && !server.IsRunning; i++)
                await Task.Delay(100);
            Assert.True(server.IsRunning);

            using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:65400") };
            using var address = JsonDocument.Parse(await http.GetStringAsync("/api/get-local-api-address"));
            Assert.Equal(NetworkService.GetLocalAddress() + "/api", address.RootElement.GetProperty("Data").GetString());

            var reportX = await http.PostAsync("/api/report-x", null);
            Assert.Equal(HttpStatusCode.Unauthorized, reportX.StatusCode);
            using var body = JsonDocument.Parse(await reportX.Content.ReadAsStringAsync());
            Assert.Equal(i18nProvider.GetMessage("LICENSE_REQUIRED"), body.RootElement.GetProperty("Message").GetString());
        }
        finally
        {
            await host.StopAsync();
        }
    }
}
