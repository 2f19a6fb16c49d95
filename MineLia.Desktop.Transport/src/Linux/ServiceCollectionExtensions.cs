/*
 * Registers the Linux Bluetooth, serial and network services as singletons. For each transport,
 * the concrete connection provider is a singleton of its own, and the provider interface resolves
 * that same instance through a factory. Code asking for either type therefore shares one object.
 * Returning the collection lets calls be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using MineLia.Desktop.Transport.Linux.Models;
using MineLia.Desktop.Transport.Linux.Providers;
using MineLia.Desktop.Transport.Linux.Services;
using MineLia.Providers.Connection.Bluetooth;
using MineLia.Providers.Connection.Network;
using MineLia.Providers.Connection.Serial;
using MineLia.Services.Bluetooth;
using MineLia.Services.DeviceStorage.Bluetooth;
using MineLia.Services.DeviceStorage.Network;
using MineLia.Services.DeviceStorage.Serial;
using MineLia.Services.Network;
using MineLia.Services.Serial;

namespace MineLia.Desktop.Transport.Linux;

/// <summary>
/// DI registration for every Linux transport service.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Calling this twice adds duplicate registrations, and resolving a single service then yields
    /// the last one added.
    /// </summary>
    public static IServiceCollection AddLinuxTransport(this IServiceCollection services)
    {
        // Bluetooth
        services.AddSingleton<IBluetoothService, LinuxBluetoothService>();
        services.AddSingleton<IBluetoothDeviceStorageService, LinuxBluetoothDeviceStorageService>();
        services.AddSingleton<LinuxBluetoothConnectionProvider>();
        // The factory resolves the existing concrete singleton. Mapping the interface straight to
        // the type would build a second, separate provider instance.
        services.AddSingleton<IBluetoothConnectionProvider>(sp => sp.GetRequiredService<LinuxBluetoothConnectionProvider>());

        // Serial
        services.AddSingleton<ISerialService, LinuxSerialService>();
        services.AddSingleton<ISerialDeviceStorageService, LinuxSerialDeviceStorageService>();
        services.AddSingleton<LinuxSerialConnectionProvider>();
        services.AddSingleton<ISerialConnectionProvider>(sp => sp.GetRequiredService<LinuxSerialConnectionProvider>());

        // Network
        services.AddSingleton<INetworkSocketService, LinuxNetworkSocketService>();
        services.AddSingleton<INetworkDeviceStorageService, LinuxNetworkDeviceStorageService>();
        services.AddSingleton<LinuxTcpConnectionProvider>();
        services.AddSingleton<INetworkConnectionProvider>(sp => sp.GetRequiredService<LinuxTcpConnectionProvider>());

        return services;
    }
}
