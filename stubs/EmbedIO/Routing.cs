// Stand-in for the EmbedIO web-server library (not served here), built on ASP.NET Core's Kestrel; only the members MineLia calls.
namespace EmbedIO
{
    public enum HttpVerbs
    {
        Any,
        Delete,
        Get,
        Head,
        Options,
        Patch,
        Post,
        Put,
    }
}

namespace EmbedIO.Routing
{
    /// <summary>
    /// Routes a Web API controller method, relative to the module's base route; "{name}" segments
    /// bind the method parameter of that name. Inherited by overrides.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
    public sealed class RouteAttribute(HttpVerbs verb, string route) : Attribute
    {
        public HttpVerbs Verb { get; } = verb;
        public string Route { get; } = route;
    }
}
