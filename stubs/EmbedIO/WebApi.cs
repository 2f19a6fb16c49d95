// Stand-in for the EmbedIO web-server library (not served here), built on ASP.NET Core's Kestrel; only the members MineLia calls.
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using EmbedIO.Routing;
using Microsoft.AspNetCore.Http;

namespace EmbedIO.WebApi;

/// <summary>Binds the parameter from the JSON request body.</summary>
[AttributeUsage(AttributeTargets.Parameter)]
public sealed class JsonDataAttribute : Attribute
{
}

/// <summary>Binds the parameter from the form fields, or from the JSON body when the request has no form.</summary>
[AttributeUsage(AttributeTargets.Parameter)]
public sealed class FormDataAttribute : Attribute
{
}

/// <summary>Base of Web API controllers; a new instance serves each request.</summary>
public abstract class WebApiController
{
    /// <summary>
    /// This controller exposes only the context and its request, while EmbedIO's also offers
    /// Response, Route, User, Session and a cancellation token.
    /// </summary>
    public IHttpContext HttpContext { get; internal set; } = null!;

    public IHttpRequest Request => HttpContext.Request;
}

/// <summary>
/// Final module dispatching to controller methods by their [Route] attributes (declared on the method
/// or on the base method it overrides) and writing each method's result as JSON.
/// </summary>
public sealed class WebApiModule(string baseRoute) : WebModuleBase(baseRoute)
{
    private sealed record Route(HttpVerbs Verb, string[] Segments, MethodInfo Method, Func<WebApiController> Factory);

    private readonly List<Route> _routes = [];

    public override bool IsFinalHandler => true;

    public WebApiModule WithController<TController>()
        where TController : WebApiController, new()
    {
        foreach (var method in typeof(TController).GetMethods(BindingFlags.Public | BindingFlags.Instance))
        {
            if (method.IsAbstract)
                continue;
            var routes = method.GetCustomAttributes<RouteAttribute>(inherit: true).ToList();
            if (routes.Count == 0)
                routes.AddRange(method.GetBaseDefinition().GetCustomAttributes<RouteAttribute>(inherit: false));
            foreach (var route in routes)
                _routes.Add(new Route(route.Verb, SplitPath(route.Route), method, static () => new TController()));
        }
        return this;
    }

    protected override async Task OnRequestAsync(IHttpContext context)
    {
        var impl = (HttpContextImpl)context;
        var segments = SplitPath(impl.RequestedPath);
        var pathMatched = false;
        foreach (var route in _routes)
        {
            if (!TryMatch(route.Segments, segments, out var values))
                continue;
            pathMatched = true;
            if (route.Verb == HttpVerbs.Any || string.Equals(route.Verb.ToString(), impl.HttpMethod, StringComparison.OrdinalIgnoreCase))
            {
                await InvokeAsync(route, values, impl);
                return;
            }
        }
        throw pathMatched
            ? new HttpException(StatusCodes.Status405MethodNotAllowed, "Method not allowed.")
            : HttpException.NotFound("No route matches the requested path.");
    }

    private static string[] SplitPath(string path) =>
        path.Split('/', StringSplitOptions.RemoveEmptyEntries);

    private static bool TryMatch(string[] template, string[] segments, out Dictionary<string, string> values)
    {
        values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (template.Length != segments.Length)
            return false;
        for (var i = 0; i < template.Length; i++)
        {
            if (template[i].StartsWith('{') && template[i].EndsWith('}'))
                values[template[i][1..^1]] = segments[i];
            else if (!string.Equals(template[i], segments[i], StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    private static async Task InvokeAsync(Route route, Dictionary<string, string> values, HttpContextImpl context)
    {
        var arguments = await BindArgumentsAsync(route.Method, values, context);
        object? returned;
        try
        {
            var controller = route.Factory();
            controller.HttpContext = context;
            returned = route.Method.Invoke(controller, arguments);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            ExceptionDispatchInfo.Throw(ex.InnerException);
            throw;
        }

        var returnType = route.Method.ReturnType;
        if (returned is Task task)
        {
            await task;
            if (!returnType.IsGenericType || returnType.GetGenericTypeDefinition() != typeof(Task<>))
                return;
            returned = returnType.GetProperty(nameof(Task<object>.Result))!.GetValue(task);
        }
        else if (returnType == typeof(void))
            return;

        // Results are written with System.Text.Json and the stub's WriteOptions, whereas EmbedIO's
        // default response serializer is Swan's JSON, so naming and formatting of the output may
        // differ.
        await Json.WriteAsync(context.Http, returned, context.CancellationToken);
    }

    /// <summary>
    /// [JsonData] / [FormData] (on the method or on the base method it overrides) read the body, as
    /// the library's request-data attributes come first; otherwise a route segment of the
    /// parameter's name binds; anything else gets its default.
    /// </summary>
    private static async Task<object?[]> BindArgumentsAsync(MethodInfo method, Dictionary<string, string> values, HttpContextImpl context)
    {
        var parameters = method.GetParameters();
        var baseParameters = method.GetBaseDefinition().GetParameters();
        var arguments = new object?[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
        {
            var parameter = parameters[i];
            var type = parameter.ParameterType;
            bool Has<TAttribute>() where TAttribute : Attribute =>
                parameter.IsDefined(typeof(TAttribute), false) || baseParameters[i].IsDefined(typeof(TAttribute), false);

            // In EmbedIO, [FormData] binds a NameValueCollection of the form fields; this stub
            // instead fills any parameter type from fields matched to its properties by name, and
            // falls back to the JSON body when the request has no form.
            if (Has<FormDataAttribute>() && context.Http.Request.HasFormContentType)
                arguments[i] = await ReadFormAsync(context, type);
            else if (Has<JsonDataAttribute>() || Has<FormDataAttribute>())
                arguments[i] = Deserialize(await context.ReadBodyAsync(), type);
            else if (parameter.Name is not null && values.TryGetValue(parameter.Name, out var raw))
                arguments[i] = ConvertRouteValue(raw, type, parameter.Name);
            else
                arguments[i] = parameter.HasDefaultValue ? parameter.DefaultValue : DefaultOf(type);
        }
        return arguments;
    }

    private static object? ConvertRouteValue(string raw, Type type, string name)
    {
        var target = Nullable.GetUnderlyingType(type) ?? type;
        try
        {
            if (target == typeof(string))
                return raw;
            if (target.IsEnum)
                return Enum.Parse(target, raw, ignoreCase: true);
            if (target == typeof(Guid))
                return Guid.Parse(raw);
            return Convert.ChangeType(raw, target, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException or InvalidCastException)
        {
            throw HttpException.BadRequest($"Invalid value '{raw}' for route parameter '{name}'.");
        }
    }

    /// <summary>Empty body or JSON null gives null; malformed JSON is a 400.</summary>
    private static object? Deserialize(string body, Type type)
    {
        if (string.IsNullOrWhiteSpace(body))
            return DefaultOf(type);
        try
        {
            return JsonSerializer.Deserialize(body, type, Json.ReadOptions);
        }
        catch (JsonException ex)
        {
            throw HttpException.BadRequest($"Malformed JSON request body: {ex.Message}");
        }
    }

    /// <summary>Builds the parameter object from the form fields, matched to its properties by name.</summary>
    private static async Task<object?> ReadFormAsync(HttpContextImpl context, Type type)
    {
        var form = await context.Http.Request.ReadFormAsync(context.CancellationToken);
        var node = new JsonObject();
        foreach (var (key, value) in form)
        {
            var property = type.GetProperty(key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            var propertyType = property is null ? null : Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            node[key] = propertyType == typeof(bool) && bool.TryParse(value.ToString(), out var flag)
                ? JsonValue.Create(flag)
                : JsonValue.Create(value.ToString());
        }
        try
        {
            return node.Deserialize(type, Json.ReadOptions);
        }
        catch (JsonException ex)
        {
            throw HttpException.BadRequest($"Invalid form data: {ex.Message}");
        }
    }

    private static object? DefaultOf(Type type) =>
        type.IsValueType && Nullable.GetUnderlyingType(type) is null ? Activator.CreateInstance(type) : null;
}
