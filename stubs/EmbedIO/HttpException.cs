// Stand-in for the EmbedIO web-server library (not served here), built on ASP.NET Core's Kestrel; only the members MineLia calls.
using System.Net;

namespace EmbedIO;

/// <summary>
/// Only the status code and message are carried here; EmbedIO's interface also has a data object, a
/// stack trace and PrepareResponse.
/// </summary>
public interface IHttpException
{
    int StatusCode { get; }
    string? Message { get; }
}

/// <summary>Thrown by a module or controller to end the request with the given status code.</summary>
public class HttpException : Exception, IHttpException
{
    private readonly string? _message;

    public HttpException(int statusCode, string? message = null) : base(message)
    {
        StatusCode = statusCode;
        _message = message;
    }

    public HttpException(HttpStatusCode statusCode, string? message = null) : this((int)statusCode, message)
    {
    }

    public int StatusCode { get; }

    string? IHttpException.Message => _message;

    /// <summary>
    /// Only these four shortcuts exist in this stub; EmbedIO's HttpException has more, such as
    /// Forbidden and MethodNotAllowed, and its constructors also take a data object.
    /// </summary>
    public static HttpException BadRequest(string? message = null) => new(HttpStatusCode.BadRequest, message);

    public static HttpException Unauthorized(string? message = null) => new(HttpStatusCode.Unauthorized, message);

    public static HttpException NotFound(string? message = null) => new(HttpStatusCode.NotFound, message);

    public static HttpException InternalServerError(string? message = null) => new(HttpStatusCode.InternalServerError, message);
}

public delegate Task ExceptionHandlerCallback(IHttpContext context, Exception exception);

public delegate Task HttpExceptionHandlerCallback(IHttpContext context, IHttpException httpException);

/// <summary>Turns an exception into a response through a handler, as both the server and the modules do.</summary>
internal static class ExceptionResponder
{
    public static async Task HandleHttpExceptionAsync(HttpContextImpl context, IHttpException exception, HttpExceptionHandlerCallback? handler)
    {
        context.Response.StatusCode = exception.StatusCode;
        try
        {
            if (handler is null)
                await context.SendDataAsync(new { exception.StatusCode, Message = exception.Message ?? string.Empty });
            else
                await handler(context, exception);
        }
        catch (Exception ex) when (!context.CancellationToken.IsCancellationRequested)
        {
            Swan.Logging.Logger.Log("ERR", $"Exception while handling HTTP exception {exception.StatusCode}: {ex}");
        }
        context.IsHandled = true;
    }

    public static async Task HandleExceptionAsync(HttpContextImpl context, Exception exception, ExceptionHandlerCallback? handler)
    {
        Swan.Logging.Logger.Log("ERR", $"Unhandled exception: {exception}");
        context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
        try
        {
            if (handler is null)
                await context.SendDataAsync(new { StatusCode = (int)HttpStatusCode.InternalServerError, exception.Message });
            else
                await handler(context, exception);
        }
        catch (Exception ex) when (!context.CancellationToken.IsCancellationRequested)
        {
            Swan.Logging.Logger.Log("ERR", $"Exception while handling an unhandled exception: {ex}");
        }
        context.IsHandled = true;
    }
}
