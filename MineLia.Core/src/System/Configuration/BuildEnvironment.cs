using System.Linq;
using System.Reflection;

namespace MineLia.System.Configuration;

/// <summary>
/// Which endpoint family a MineLia build talks to.
/// Injected at compile time via the assembly metadata <c>MineLiaEnvironment</c>.
/// </summary>
public static class BuildEnvironment
{
    public const string Development = "Development";
    public const string Staging = "Staging";
    public const string Production = "Production";

    /// <summary>
    /// Resolved once on first access of the type and fixed for the process. Any string other than
    /// the three constants makes all three Is* flags false.
    /// </summary>
    public static string Name { get; } = Resolve();

    /// <summary>
    /// Comparison is ordinal and case-sensitive, so "production" does not count as Production.
    /// </summary>
    public static bool IsDevelopment => Name == Development;
    public static bool IsStaging => Name == Staging;
    public static bool IsProduction => Name == Production;

    // Defaults to Development when the metadata is missing or blank.
    private static string Resolve() =>
        typeof(BuildEnvironment).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "MineLiaEnvironment")?.Value
        is { } value && !string.IsNullOrWhiteSpace(value) ? value : Development;
}
