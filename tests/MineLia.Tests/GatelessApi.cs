using System.Net;
using System.Net.Sockets;
using EmbedIO;
using EmbedIO.WebApi;

namespace MineLia.Tests;

/// <summary>
/// The product's controllers served through the EmbedIO stand-in on a free loopback port,
/// with the HTTP-exception reply EmbedIoServerBuilder installs (private there) and without the
/// licensing module: the gate stays closed in the product, this calls the code behind it.
/// </summary>
internal static class GatelessApi
{
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task<(WebServer Server, Uri Address)> StartAsync(Action<WebApiModule> controllers)
    {
        var port = FreePort();
        var server = new WebServer(o => o.WithUrlPrefix($"http://127.0.0.1:{port}").WithMode(HttpListenerMode.EmbedIO));
        server.HandleHttpException(ReplyAsync);
        server.WithWebApi("/api", m =>
        {
            controllers(m);
            m.HandleHttpException(ReplyAsync);
        });
        _ = server.RunAsync();
        for (var i = 0; i < 100 && server.State != WebServerState.Listening; i++)
            await Task.Delay(50);
        return (server, new Uri($"http://127.0.0.1:{port}"));
    }

    /// <summary>Status code and { StatusCode, Message }, as EmbedIoServerBuilder answers.</summary>
    private static async Task ReplyAsync(IHttpContext context, IHttpException e)
    {
        context.Response.StatusCode = e.StatusCode;
        await context.SendDataAsync(new { e.StatusCode, Message = e.Message ?? string.Empty });
    }
}
