// Stand-in for the EmbedIO web-server library (not served here), built on ASP.NET Core's Kestrel; only the members MineLia calls.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using EmbedIO.Net;
using EmbedIO.WebApi;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Swan.Logging;

namespace EmbedIO;

/// <summary>
/// In EmbedIO this value picks the request listener, its own or the System.Net.HttpListener, but in
/// this stub WithMode ignores it and Kestrel serves every request whichever mode is passed.
/// </summary>
public enum HttpListenerMode
{
    EmbedIO,
    Microsoft,
}

public enum WebServerState
{
    Created,
    Loading,
    Listening,
    Stopped,
}

public sealed class WebServerStateChangedEventArgs(WebServerState oldState, WebServerState newState) : EventArgs
{
    public WebServerState OldState { get; } = oldState;
    public WebServerState NewState { get; } = newState;
}

public sealed class WebServerOptions
{
    internal List<string> UrlPrefixes { get; } = [];
    internal X509Certificate2? Certificate { get; private set; }

    /// <summary>Adds an address to listen on, e.g. "http://+:8080"; "+" and "*" stand for every interface.</summary>
    public WebServerOptions WithUrlPrefix(string urlPrefix)
    {
        UrlPrefixes.Add(urlPrefix);
        return this;
    }

    /// <summary>Accepted for compatibility: Kestrel serves both listener modes.</summary>
    public WebServerOptions WithMode(HttpListenerMode mode) => this;

    /// <summary>The certificate that "https" prefixes are served with.</summary>
    public WebServerOptions WithCertificate(X509Certificate2 certificate)
    {
        Certificate = certificate;
        return this;
    }
}

/// <summary>
/// Runs the modules, in the order added, on Kestrel. A request goes through every module whose base
/// route covers its path until a final module or an exception handler answers it; unanswered, it is
/// a 404.
/// </summary>
public sealed class WebServer : IDisposable
{
    private readonly WebServerOptions _options = new();
    private readonly List<WebModuleBase> _modules = [];
    private WebApplication? _app;
    private CancellationTokenSource? _stop;
    private CancellationToken _serverToken;

    public WebServer(Action<WebServerOptions> configure)
    {
        configure(_options);
    }

    public event EventHandler<WebServerStateChangedEventArgs>? StateChanged;

    public WebServerState State { get; private set; } = WebServerState.Created;

    /// <summary>Handler for exceptions other than HTTP ones; when null a JSON 500 body is sent.</summary>
    public ExceptionHandlerCallback? OnUnhandledException { get; set; }

    /// <summary>Handler for HTTP exceptions; when null a JSON body with the status is sent.</summary>
    public HttpExceptionHandlerCallback? OnHttpException { get; set; }

    public WebServer HandleHttpException(HttpExceptionHandlerCallback handler)
    {
        OnHttpException = handler;
        return this;
    }

    public WebServer WithModule(WebModuleBase module)
    {
        if (State != WebServerState.Created)
            throw new InvalidOperationException("Modules cannot be added once the server has started.");
        _modules.Add(module);
        return this;
    }

    /// <summary>Listens on the configured prefixes until <paramref name="cancellationToken"/> is cancelled.</summary>
    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        if (State != WebServerState.Created)
            throw new InvalidOperationException("The server has already been started.");
        SetState(WebServerState.Loading);
        _stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _serverToken = _stop.Token;
        try
        {
            var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
            builder.WebHost.UseKestrel(kestrel =>
            {
                foreach (var prefix in _options.UrlPrefixes)
                    Listen(kestrel, prefix);
            });
            _app = builder.Build();
            _app.Run(HandleContextAsync);

            await _app.StartAsync(_serverToken);
            SetState(WebServerState.Listening);
            Logger.Log("INF", $"Web server listening on {string.Join(", ", _options.UrlPrefixes)}");
            await Task.Delay(Timeout.Infinite, _serverToken);
        }
        catch (OperationCanceledException) when (_serverToken.IsCancellationRequested)
        {
        }
        finally
        {
            await StopAppAsync();
            SetState(WebServerState.Stopped);
        }
    }

    /// <summary>Stops a running server; RunAsync then returns.</summary>
    public void Dispose()
    {
        try
        {
            _stop?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        StopAppAsync().GetAwaiter().GetResult();
        _stop?.Dispose();
    }

    private async Task StopAppAsync()
    {
        var app = Interlocked.Exchange(ref _app, null);
        if (app is null)
            return;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            await app.StopAsync(timeout.Token);
        }
        catch (Exception ex)
        {
            Logger.Log("WRN", $"Stopping the web server: {ex.Message}");
        }
        await app.DisposeAsync();
    }

    private void SetState(WebServerState state)
    {
        var old = State;
        State = state;
        StateChanged?.Invoke(this, new WebServerStateChangedEventArgs(old, state));
    }

    /// <summary>Binds one "scheme://host:port/" prefix. Host names bind loopback without any DNS lookup.</summary>
    private void Listen(KestrelServerOptions kestrel, string prefix)
    {
        var schemeEnd = prefix.IndexOf("://", StringComparison.Ordinal);
        var scheme = schemeEnd < 0 ? string.Empty : prefix[..schemeEnd].ToLowerInvariant();
        if (scheme is not ("http" or "https"))
            throw new ArgumentException($"Unsupported URL prefix '{prefix}'.", nameof(prefix));
        var https = scheme == "https";
        var authority = prefix[(schemeEnd + 3)..].Split('/')[0];

        var port = https ? 443 : 80;
        var host = authority;
        var colon = authority.LastIndexOf(':');
        if (colon > authority.LastIndexOf(']'))
        {
            host = authority[..colon];
            port = int.Parse(authority[(colon + 1)..], System.Globalization.CultureInfo.InvariantCulture);
        }
        host = host.Trim('[', ']');

        var certificate = _options.Certificate;
        if (https && certificate is null)
            throw new InvalidOperationException($"URL prefix '{prefix}' needs a certificate (WithCertificate).");
        Action<ListenOptions> configure = listen =>
        {
            if (https)
                listen.UseHttps(certificate!);
        };

        if (host is "+" or "*")
        {
            if (EndPointManager.UseIpv6)
                kestrel.ListenAnyIP(port, configure);
            else
                kestrel.Listen(IPAddress.Any, port, configure);
        }
        else if (IPAddress.TryParse(host, out var address))
            kestrel.Listen(address, port, configure);
        else if (EndPointManager.UseIpv6)
            kestrel.ListenLocalhost(port, configure);
        else
            kestrel.Listen(IPAddress.Loopback, port, configure);
    }

    private async Task HandleContextAsync(HttpContext http)
    {
        var context = new HttpContextImpl(http, _serverToken);
        try
        {
            try
            {
                foreach (var module in _modules)
                {
                    if (!module.TryMatch(context))
                        continue;
                    await module.HandleRequestAsync(context);
                    if (context.IsHandled)
                        break;
                }
                if (!context.IsHandled)
                    throw HttpException.NotFound("No module was able to serve the requested path.");
            }
            catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (ex is IHttpException httpException)
            {
                await ExceptionResponder.HandleHttpExceptionAsync(context, httpException, OnHttpException);
            }
            catch (Exception ex)
            {
                await ExceptionResponder.HandleExceptionAsync(context, ex, OnUnhandledException);
            }
            await http.Response.CompleteAsync();
            Logger.Log("INF", $"{http.Request.Method} {context.Path}: {http.Response.StatusCode}");
        }
        catch (Exception) when (context.CancellationToken.IsCancellationRequested)
        {
            Logger.Log("DBG", $"{http.Request.Method} {context.Path}: cancelled");
        }
        finally
        {
            context.Close();
        }
    }
}

public static class WebServerExtensions
{
    /// <summary>Adds a module that lets any origin call the server and answers CORS preflight requests.</summary>
    public static WebServer WithCors(this WebServer server) => server.WithModule(new CorsModule());

    /// <summary>Adds a Web API module at <paramref name="baseRoute"/>, configured by <paramref name="configure"/>.</summary>
    public static WebServer WithWebApi(this WebServer server, string baseRoute, Action<WebApiModule> configure)
    {
        var module = new WebApiModule(baseRoute);
        configure(module);
        return server.WithModule(module);
    }
}
