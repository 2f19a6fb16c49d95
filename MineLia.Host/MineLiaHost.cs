using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MineLia.Abstractions;
using MineLia.Abstractions.Null;
using MineLia.Cloud.Services;
using MineLia.Desktop.Transport.Linux;
using MineLia.Desktop.Transport.Mac;
using MineLia.Providers.Connection.Bluetooth;
using MineLia.Providers.Connection.Network;
using MineLia.Providers.Connection.Serial;
using MineLia.System.Compat;
using MineLia.System.Configuration;
using MineLia.System.Locators;

namespace MineLia.Host;

/// <summary>
/// The bridge's composition: embedded settings, the core, the platform transport and secure
/// storage. The start and the tests build the host through here.
/// </summary>
public static class MineLiaHost
{
    public static IHost Build(string[] args)
    {
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(args);
        builder.Configuration.AddMineLiaConfiguration();
        builder.Services.AddMineLiaOptions(builder.Configuration);
        builder.Services.AddMineLiaCore();
        builder.Services.AddSingleton<IAlertService, NullAlertService>();

        if (OperatingSystem.IsLinux())
        {
            SecureStorage.Default = new LinuxSecretToolSecureStorageBackend();
            builder.Services.AddLinuxTransport();
        }
        else if (OperatingSystem.IsMacOS())
        {
            SecureStorage.Default = new MacKeychainSecureStorageBackend();
            builder.Services.AddMacTransport();
        }
        else
        {
            builder.Services.AddSingleton<IBluetoothConnectionProvider, NullBluetoothConnectionProvider>();
            builder.Services.AddSingleton<ISerialConnectionProvider, NullSerialConnectionProvider>();
            builder.Services.AddSingleton<INetworkConnectionProvider, NullNetworkConnectionProvider>();
        }

        var host = builder.Build();
        // Controllers and communication services resolve through the locator, so it is set before
        // any hosted service starts.
        ServiceLocator.Initialize(host.Services);
        // The coordinator follows the register and the pairing from its constructor on.
        host.Services.GetRequiredService<CloudBridgeCoordinator>();
        return host;
    }
}
