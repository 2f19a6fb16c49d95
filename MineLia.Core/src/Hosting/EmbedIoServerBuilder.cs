/*
 * Builds EmbedIO web servers that serve the API under /api, either on a plain URL prefix or with a
 * TLS certificate and CORS. Both builders first attach the same error handlers. They then register
 * a licensing gate and a serial-execution module at the root, followed by the Web API module.
 * EmbedIO tries modules in registration order, so the first two see each request before the
 * controllers do. The caller's CommandExecutionGate goes to the serial-execution module. Unhandled
 * exceptions are sent to Sentry, logged, and answered with a generic message; HTTP exceptions are
 * echoed with their status and message.
 */
using EmbedIO;
using EmbedIO.WebApi;
using MineLia.Controllers;
using MineLia.Cloud.Commands;
using MineLia.System.WebModules;
using Microsoft.Extensions.Logging;
using Sentry;
using System.Net.Http;

namespace MineLia.Hosting;

public static class EmbedIoServerBuilder
{
    /// <summary>
    /// Runs once, before first use of the class: it silences Swan logging in production builds and
    /// stops EmbedIO's endpoint manager from using IPv6.
    /// </summary>
    static EmbedIoServerBuilder()
    {
        if (MineLia.System.Configuration.BuildEnvironment.IsProduction)
            Swan.Logging.Logger.NoLogging();
        
        EmbedIO.Net.EndPointManager.UseIpv6 = false;
    }

    public static WebServer BuildLocal(string urlPrefix, CommandExecutionGate executionGate, ILogger logger)
    {
        var server = new WebServer(o =>
            o.WithUrlPrefix(urlPrefix)
             .WithMode(HttpListenerMode.EmbedIO));

        ConfigureServerExceptions(server, logger);

        server.WithModule(new LicensingGateMiddleware("/"));
        server.WithModule(new SerialExecutionMiddleware(executionGate, "/"));

        server.WithWebApi("/api", apiModule => ConfigureApi(apiModule, logger));

        return server;
    }

    public static WebServer BuildSecure(string urlPrefix, global::System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, CommandExecutionGate executionGate, ILogger logger)
    {
        var server = new WebServer(o =>
            o.WithUrlPrefix(urlPrefix)
             .WithMode(HttpListenerMode.EmbedIO)
             .WithCertificate(certificate));

        ConfigureServerExceptions(server, logger);

        // Only the secure builder enables CORS; the local builder does not.
        server.WithCors();

        server.WithModule(new LicensingGateMiddleware("/"));
        server.WithModule(new SerialExecutionMiddleware(executionGate, "/"));

        server.WithWebApi("/api", apiModule => ConfigureApi(apiModule, logger));

        return server;
    }

    private static void ConfigureServerExceptions(WebServer server, ILogger logger)
    {
        server.OnUnhandledException = (context, exception) => HandleUnhandledExceptionAsync(context, exception, logger);
        server.HandleHttpException(async (context, httpException) => await HandleHttpExceptionAsync(context, httpException, logger));
    }

    private static void ConfigureApi(WebApiModule apiModule, ILogger logger)
    {
        apiModule.WithController<DeviceCommunicationController>();
        apiModule.WithController<NetworkController>();
        apiModule.WithController<ShopifyController>();
        apiModule.WithController<LegacyController>();
        // Sets the same handlers on the Web API module, so errors raised by controllers get the
        // same responses as errors at server level.
        apiModule.OnUnhandledException = (context, exception) => HandleUnhandledExceptionAsync(context, exception, logger);
        apiModule.HandleHttpException(async (context, httpException) => await HandleHttpExceptionAsync(context, httpException, logger));
    }

    private static async Task HandleHttpExceptionAsync(IHttpContext context, IHttpException httpException, ILogger logger)
    {
        // The status is set before the body is sent, because headers go out with the first write.
        context.Response.StatusCode = httpException.StatusCode;
        await context.SendDataAsync(new { StatusCode = httpException.StatusCode, Message = httpException.Message ?? string.Empty });
        logger.LogDebug("EmbedIO: returned {StatusCode} — {Message}", httpException.StatusCode, httpException.Message);
    }

    private static Task HandleUnhandledExceptionAsync(IHttpContext context, Exception exception, ILogger logger)
    {
        SentrySdk.CaptureException(exception);
        logger.LogError(exception, "EmbedIO: unhandled exception while serving a request");

        // The body carries a fixed message and no exception details; those go only to Sentry and
        // the log.
        return context.SendDataAsync(new
        {
            StatusCode = 500,
            Message = "Internal server error occurred - if you see this, please contact the developer"
        });
    }
}
