// Stand-in for the EmbedIO web-server library (not served here), built on ASP.NET Core's Kestrel; only the members MineLia calls.
using System.Collections.Specialized;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

namespace EmbedIO;

public interface IHttpContext
{
    IHttpRequest Request { get; }
    IHttpResponse Response { get; }

    /// <summary>Cancelled when the client goes away or the server stops.</summary>
    CancellationToken CancellationToken { get; }

    /// <summary>Registers a callback run once when the response ends, however it ends.</summary>
    void OnClose(Action<IHttpContext> callback);

    /// <summary>Writes <paramref name="data"/> as the JSON body of the response.</summary>
    Task SendDataAsync(object data);
}

public interface IHttpRequest
{
    Uri Url { get; }
    string HttpMethod { get; }

    /// <summary>Request headers by case-insensitive name; a missing header reads as null.</summary>
    NameValueCollection Headers { get; }
}

public interface IHttpResponse
{
    int StatusCode { get; set; }
}

/// <summary>One request served by Kestrel, seen through the EmbedIO context interfaces.</summary>
internal sealed class HttpContextImpl : IHttpContext, IHttpRequest, IHttpResponse
{
    private readonly Lock _lock = new();
    private readonly CancellationTokenSource _cts;
    private List<Action<IHttpContext>>? _onClose = new();
    private NameValueCollection? _headers;
    private string? _body;

    public HttpContextImpl(HttpContext http, CancellationToken serverToken)
    {
        Http = http;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(http.RequestAborted, serverToken);
        CancellationToken = _cts.Token;
        Path = http.Request.Path.HasValue ? http.Request.Path.Value! : "/";
        Url = Uri.TryCreate(http.Request.GetEncodedUrl(), UriKind.Absolute, out var url)
            ? url
            : new Uri($"{http.Request.Scheme}://localhost{http.Request.GetEncodedPathAndQuery()}");
    }

    public HttpContext Http { get; }

    /// <summary>The decoded request path.</summary>
    public string Path { get; }

    /// <summary>The request path relative to the base route of the module now handling it.</summary>
    public string RequestedPath { get; set; } = "/";

    /// <summary>Set once a final module, an exception handler or the CORS preflight has answered.</summary>
    public bool IsHandled { get; set; }

    public IHttpRequest Request => this;
    public IHttpResponse Response => this;
    public CancellationToken CancellationToken { get; }

    public Uri Url { get; }
    public string HttpMethod => Http.Request.Method;

    public NameValueCollection Headers
    {
        get
        {
            if (_headers is null)
            {
                _headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
                foreach (var header in Http.Request.Headers)
                    _headers.Add(header.Key, header.Value.ToString());
            }
            return _headers;
        }
    }

    public int StatusCode
    {
        get => Http.Response.StatusCode;
        set
        {
            if (!Http.Response.HasStarted)
                Http.Response.StatusCode = value;
        }
    }

    public void OnClose(Action<IHttpContext> callback)
    {
        lock (_lock)
        {
            if (_onClose is not null)
            {
                _onClose.Add(callback);
                return;
            }
        }
        callback(this);
    }

    public Task SendDataAsync(object data) => Json.WriteAsync(Http, data, CancellationToken);

    /// <summary>The request body as text, read once.</summary>
    public async Task<string> ReadBodyAsync()
    {
        if (_body is null)
        {
            using var reader = new StreamReader(Http.Request.Body);
            _body = await reader.ReadToEndAsync(CancellationToken);
        }
        return _body;
    }

    /// <summary>Runs the OnClose callbacks, each exactly once.</summary>
    public void Close()
    {
        List<Action<IHttpContext>>? callbacks;
        lock (_lock)
        {
            callbacks = _onClose;
            _onClose = null;
        }
        foreach (var callback in callbacks ?? [])
        {
            try
            {
                callback(this);
            }
            catch (Exception ex)
            {
                Swan.Logging.Logger.Log("ERR", $"OnClose callback failed: {ex}");
            }
        }
        _cts.Dispose();
    }
}

/// <summary>JSON settings shared by response writing and request binding.</summary>
internal static class Json
{
    /// <summary>Property names as declared, enums as numbers, nulls written.</summary>
    public static readonly JsonSerializerOptions WriteOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>Case-insensitive names, numbers from strings, enums by name or number; nothing is required.</summary>
    public static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        Converters = { new JsonStringEnumConverter() },
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                static typeInfo =>
                {
                    foreach (var property in typeInfo.Properties)
                        property.IsRequired = false;
                },
            },
        },
    };

    public static async Task WriteAsync(HttpContext http, object? data, CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(data, data?.GetType() ?? typeof(object), WriteOptions);
        if (!http.Response.HasStarted)
            http.Response.ContentType = "application/json; charset=utf-8";
        await http.Response.Body.WriteAsync(bytes, cancellationToken);
    }
}
