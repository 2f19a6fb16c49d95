// Stand-in for the EmbedIO web-server library (not served here), built on ASP.NET Core's Kestrel; only the members MineLia calls.
using Microsoft.AspNetCore.Http;

namespace EmbedIO;

/// <summary>A step of the server's request chain, serving the paths under its base route.</summary>
public abstract class WebModuleBase
{
    protected WebModuleBase(string baseRoute)
    {
        BaseRoute = "/" + baseRoute.Trim('/');
    }

    public string BaseRoute { get; }

    /// <summary>True when a request this module served goes no further down the chain.</summary>
    public abstract bool IsFinalHandler { get; }

    /// <summary>Handler for exceptions other than HTTP ones; when null they go to the server's.</summary>
    public ExceptionHandlerCallback? OnUnhandledException { get; set; }

    /// <summary>Handler for HTTP exceptions; when null they go to the server's.</summary>
    public HttpExceptionHandlerCallback? OnHttpException { get; set; }

    public WebModuleBase HandleHttpException(HttpExceptionHandlerCallback handler)
    {
        OnHttpException = handler;
        return this;
    }

    protected abstract Task OnRequestAsync(IHttpContext context);

    /// <summary>True when the request path lies under the base route; sets the path relative to it.</summary>
    internal bool TryMatch(HttpContextImpl context)
    {
        var path = context.Path;
        if (BaseRoute == "/")
        {
            context.RequestedPath = path;
            return true;
        }
        if (!path.StartsWith(BaseRoute, StringComparison.OrdinalIgnoreCase))
            return false;
        if (path.Length == BaseRoute.Length)
        {
            context.RequestedPath = "/";
            return true;
        }
        if (path[BaseRoute.Length] != '/')
            return false;
        context.RequestedPath = path[BaseRoute.Length..];
        return true;
    }

    internal async Task HandleRequestAsync(HttpContextImpl context)
    {
        try
        {
            await OnRequestAsync(context);
            if (IsFinalHandler)
                context.IsHandled = true;
        }
        catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is IHttpException httpException && OnHttpException is not null)
        {
            await ExceptionResponder.HandleHttpExceptionAsync(context, httpException, OnHttpException);
        }
        catch (Exception ex) when (ex is not IHttpException && OnUnhandledException is not null)
        {
            await ExceptionResponder.HandleExceptionAsync(context, ex, OnUnhandledException);
        }
    }
}

/// <summary>Allows any origin: answers preflight requests and marks every other response.</summary>
internal sealed class CorsModule() : WebModuleBase("/")
{
    public override bool IsFinalHandler => false;

    protected override Task OnRequestAsync(IHttpContext context)
    {
        var http = ((HttpContextImpl)context).Http;
        http.Response.Headers.AccessControlAllowOrigin = "*";
        if (HttpMethods.IsOptions(http.Request.Method))
        {
            var headers = http.Request.Headers.AccessControlRequestHeaders;
            var method = http.Request.Headers.AccessControlRequestMethod;
            http.Response.Headers.AccessControlAllowHeaders = headers.Count > 0 ? headers : "*";
            http.Response.Headers.AccessControlAllowMethods = method.Count > 0 ? method : "*";
            http.Response.StatusCode = StatusCodes.Status200OK;
            ((HttpContextImpl)context).IsHandled = true;
        }
        return Task.CompletedTask;
    }
}
