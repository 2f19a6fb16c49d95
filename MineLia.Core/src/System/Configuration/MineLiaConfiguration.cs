using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace MineLia.System.Configuration;

/// <summary>
/// Configuration + option registration shared by the hosts.
///
/// Files <c>appsettings.json</c> and <c>appsettings.{Environment}.json</c> are
/// <b>embedded into this assembly</b> and read back here via
/// <c>GetManifestResourceStream</c>.
/// </summary>
public static class MineLiaConfiguration
{
    private const string EnvPrefix = "MINELIA_";

    /// <summary>
    /// Order matters: later sources override earlier ones. The order is base JSON, then the
    /// environment JSON, then MINELIA_-prefixed variables, then the gateway override. This means
    /// the gateway override wins even over MINELIA_Shopify__GatewayUrl.
    /// </summary>
    public static IConfigurationBuilder AddMineLiaConfiguration(this IConfigurationBuilder builder)
    {
        var assembly = typeof(MineLiaConfiguration).Assembly;

        AddEmbeddedJson(builder, assembly, "appsettings.json");
        // The environment file must be embedded for every environment name in use. Otherwise
        // AddEmbeddedJson throws at startup.
        AddEmbeddedJson(builder, assembly, $"appsettings.{BuildEnvironment.Name}.json");

        builder.AddEnvironmentVariables(EnvPrefix);

        // Gateway override: lets the Shopify gateway be pointed elsewhere
        // through an environment variable without rebuilding the app.
        var gatewayUrl = Environment.GetEnvironmentVariable($"{EnvPrefix}SHOPIFY_GATEWAY_URL")
            ?.TrimEnd('/');
        // Trimming happens before this check, so a value of only "/" becomes empty and is ignored.
        if (!string.IsNullOrWhiteSpace(gatewayUrl))
        {
            builder.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Shopify:GatewayUrl"] = gatewayUrl,
            });
        }

        return builder;
    }

    public static IServiceCollection AddMineLiaOptions(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Both values are read eagerly. A missing key fails at registration time rather than on
        // first use.
        var cloud = new CloudOptions { BaseUrl = Required(configuration, "Cloud:BaseUrl") };
        var shopify = new ShopifyOptions { GatewayUrl = Required(configuration, "Shopify:GatewayUrl") };

        // Registered as prebuilt IOptions instances, so later configuration changes are not
        // reflected.
        services.AddSingleton(Options.Create(cloud));
        services.AddSingleton(Options.Create(shopify));

        return services;
    }

    private static void AddEmbeddedJson(
        IConfigurationBuilder builder, Assembly assembly, string logicalName)
    {
        // The lookup uses the resource's logical name, so it must match the name given in the
        // project file exactly.
        var stream = assembly.GetManifestResourceStream(logicalName)
                     ?? throw new InvalidOperationException(
                         $"Embedded configuration '{logicalName}' was not found in " +
                         $"{assembly.GetName().Name}. Check the <EmbeddedResource> " +
                         "LogicalName entries in MineLia.Core.csproj.");
        builder.AddJsonStream(stream);
    }

    private static string Required(IConfiguration configuration, string key)
    {
        var value = configuration[key]?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException(
                $"Missing required configuration '{key}' for environment " +
                $"'{BuildEnvironment.Name}'.");
        }

        return value;
    }
}
