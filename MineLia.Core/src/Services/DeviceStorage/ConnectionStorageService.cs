/*
 * Restores the connection provider at startup from the connectivity method saved in secure
 * storage. For Bluetooth, InitializeAsync starts the Bluetooth provider and waits for its
 * InitializationCompleted event; any other value leaves no active provider. Whatever happens,
 * IsInitialized becomes true and InitializationCompleted fires, so listeners are released even
 * after a failure.
 */
using Microsoft.Extensions.Logging;
using MineLia.Models;

namespace MineLia.Services.DeviceStorage;

public class ConnectionStorageService(
    Bluetooth.IBluetoothDeviceStorageService bluetoothDeviceStorageService,
    Providers.Connection.Bluetooth.IBluetoothConnectionProvider bluetoothConnectionProvider,
    ILogger<ConnectionStorageService> logger)
{
    public event EventHandler? InitializationCompleted;
    public bool IsInitialized { get; private set; }

    public Providers.Connection.Bluetooth.IBluetoothConnectionProvider? ActiveConnectionProvider { get; private set; }
    
    public async Task InitializeAsync()
    {
        try
        {
            logger.LogDebug("ConnectionStorage: starting initialization");

            ConnectivityMethod method = await DeviceStorage.Interfaces.DeviceStorageService.LoadStoredConnectivityMethodAsync();
            logger.LogDebug("ConnectionStorage: stored connectivity method is {Method}", method);

            switch (method)
            {
                case ConnectivityMethod.Bluetooth:
                    await InitializeBluetoothProviderAsync();
                    break;

                default:
                    logger.LogDebug("ConnectionStorage: no stored connectivity method, or it is unsupported");
                    ActiveConnectionProvider = null;
                    break;
            }
        }
        catch (Exception e)
        {
            // Any exception thrown during this initialization clears the stored Bluetooth device
            // and drops the active provider.
            logger.LogError(e, "ConnectionStorage: initialization failed, clearing stored device");
            await bluetoothDeviceStorageService.ClearStoredDeviceAsync();
            ActiveConnectionProvider = null;
        }
        finally
        {
            IsInitialized = true;
            InitializationCompleted?.Invoke(this, EventArgs.Empty);
            logger.LogDebug("ConnectionStorage: initialization completed");
        }
    }
    
    private async Task InitializeBluetoothProviderAsync()
    {
        logger.LogDebug("ConnectionStorage: Bluetooth method stored, initializing the Bluetooth provider");

        TaskCompletionSource<bool> bluetoothInitCompleted = new();
        // The handler is attached before InitializeAsync starts, so an event raised during that
        // call is not lost. The call is not awaited: completion is signalled only by the event,
        // and the wait has no timeout.
        bluetoothConnectionProvider.InitializationCompleted += BluetoothProvider_InitializationCompleted;
        bluetoothConnectionProvider.InitializeAsync();

        await bluetoothInitCompleted.Task;
        logger.LogDebug("ConnectionStorage: Bluetooth provider initialization event received");

        // Both branches keep the Bluetooth provider active, so a failed initialization still
        // leaves it available for a retry; only the log level differs.
        if (bluetoothConnectionProvider.IsInitialized)
        {
            logger.LogInformation("ConnectionStorage: Bluetooth provider initialized");
            ActiveConnectionProvider = bluetoothConnectionProvider;
        }
        else
        {
            logger.LogWarning("ConnectionStorage: Bluetooth provider failed to initialize, keeping the stored device for retry");
            ActiveConnectionProvider = bluetoothConnectionProvider;
        }

        return;

        void BluetoothProvider_InitializationCompleted(object? sender, EventArgs e)
        {
            // Detaches itself on the first event, so a later event cannot call SetResult again on
            // an already completed source, which would throw.
            bluetoothConnectionProvider.InitializationCompleted -= BluetoothProvider_InitializationCompleted;
            bluetoothInitCompleted.SetResult(true);
        }
    }
}
