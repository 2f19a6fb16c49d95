/*
 * Registers the macOS serial, Bluetooth and network transport implementations in a
 * dependency-injection container, all as singletons. Each transport gets the same three
 * registrations: its service interface, its device-storage interface and its connection provider.
 * The provider interface is then mapped through a factory that fetches the concrete provider, so
 * the interface and the concrete type resolve to the same instance.
 */
using MineLia.Desktop.Transport.Mac.Providers;
using MineLia.Desktop.Transport.Mac.Services;
using MineLia.Providers.Connection.Bluetooth;
using MineLia.Providers.Connection.Network;
using MineLia.Providers.Connection.Serial;
using MineLia.Services.Bluetooth;
using MineLia.Services.DeviceStorage.Bluetooth;
using MineLia.Services.DeviceStorage.Network;
using Microsoft.Extensions.DependencyInjection;

namespace MineLia.Desktop.Transport.Mac;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddMacTransport(this IServiceCollection services)
    {
        services.AddSingleton<MineLia.Services.Serial.ISerialService, MacSerialService>();
        services.AddSingleton<MineLia.Services.DeviceStorage.Serial.ISerialDeviceStorageService, MacSerialDeviceStorageService>();
        services.AddSingleton<MacSerialConnectionProvider>();
        // Resolving through the concrete registration makes ISerialConnectionProvider and
        // MacSerialConnectionProvider share one object; the Bluetooth and TCP providers below
        // follow the same pattern.
        services.AddSingleton<ISerialConnectionProvider>(sp => sp.GetRequiredService<MacSerialConnectionProvider>());

        services.AddSingleton<IBluetoothService, MacBluetoothService>();
        services.AddSingleton<IBluetoothDeviceStorageService, MacBluetoothDeviceStorageService>();
        services.AddSingleton<MacBluetoothConnectionProvider>();
        services.AddSingleton<IBluetoothConnectionProvider>(sp => sp.GetRequiredService<MacBluetoothConnectionProvider>());

        services.AddSingleton<MineLia.Services.Network.INetworkSocketService, MacNetworkSocketService>();
        services.AddSingleton<INetworkDeviceStorageService, MacNetworkDeviceStorageService>();
        services.AddSingleton<MacTcpConnectionProvider>();
        services.AddSingleton<INetworkConnectionProvider>(sp => sp.GetRequiredService<MacTcpConnectionProvider>());

        return services;
    }
}
