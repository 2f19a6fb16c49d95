using System.Linq;
using System.Reflection;

namespace MineLia.System.Configuration;

/// <summary>
/// The app's version, baked in at build time and read from the assembly metadata.
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// Returns the first metadata value with a matching key. A missing attribute, null value, or
    /// whitespace-only value yields the fallback, so the result is never blank.
    /// </summary>
    private static string Resolve(string key, string fallback) =>
        typeof(AppVersion).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value
        is { } value && !string.IsNullOrWhiteSpace(value) ? value : fallback;

    /// <summary>Semantic version, e.g. "1.4.2".</summary>
    public static string Display { get; } = Resolve("MineLiaVersion", "0.0.0");

    /// <summary>Build number, e.g. "812".</summary>
    public static string Build { get; } = Resolve("MineLiaBuild", "0");
}
