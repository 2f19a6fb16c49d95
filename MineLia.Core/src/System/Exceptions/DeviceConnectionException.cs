using MineLia.Models;
using MineLia.Providers.Connection.Network;
using MineLia.Providers.Connection.Serial;
using MineLia.Providers.Connection.Bluetooth;
using MineLia.Providers.i18n;
using MineLia.System.Locators;
using System;
using System.Threading;
using System.Threading.Tasks;
using MineLia.Abstractions;

namespace MineLia.System.Exceptions
{
    /// <summary>
    /// Thrown when a fiscal command is sent but no device is connected.
    ///
    /// Every call to <see cref="EnterConnectionAttempt"/> is expected to wrap its connection phase
    /// (the window during which a new <c>DeviceConnectionException</c> must not force-disconnect
    /// the device).
    ///
    /// Why a counter and not <c>AsyncLocal</c>: the constructor is typically called from a
    /// different <c>await</c> continuation than the one wrapped in
    /// <see cref="EnterConnectionAttempt"/>. With a single process-wide connection attempt at
    /// a time, a static counter is safe and does not have to track execution context across
    /// continuations.
    /// </summary>
    public class DeviceConnectionException : Exception
    {
        /// <summary>
        /// The number of nested connection-attempt scopes that are open. While it is above zero,
        /// new instances do not force a disconnect.
        /// </summary>
        private static int _connectionAttemptDepth;

        public DeviceConnectionException(string message) : base(message)
        {
            // Constructing this exception outside a connection attempt starts a disconnect without
            // waiting for it, so simply creating an instance has side effects.
            if (Volatile.Read(ref _connectionAttemptDepth) == 0)
            {
                _ = ForceDeviceDisconnectAsync();
            }
        }

        /// <summary>
        /// Marks that a connection-attempt phase is in progress. While the returned scope exists,
        /// any DeviceConnectionException constructed anywhere in the app will not force-disconnect
        /// and the connection error alert is suppressed. The scope does not actually disconnect
        /// anything; it decrements the counter on Dispose.
        /// </summary>
        public static IDisposable EnterConnectionAttempt()
        {
            // Nested scopes add up, and suppression lasts until every scope has been disposed.
            Interlocked.Increment(ref _connectionAttemptDepth);
            return new ConnectionAttemptScope();
        }

        /// <summary>
        /// Shows the device connection error alert. Called from command paths that already know the
        /// device isn't connected.
        ///
        /// Suppressed while a <see cref="ConnectionAttemptScope"/> is held.
        /// </summary>
        public static void ShowDeviceConnectionErrorAlert()
        {
            if (Volatile.Read(ref _connectionAttemptDepth) > 0)
            {
                return;
            }

            try
            {
                var alertService = ServiceLocator.GetService<IAlertService>();
                _ = alertService.DisplayAlertAsync(
                    i18nProvider.GetUIText("DEVICE_CONNECTION_ERROR"),
                    i18nProvider.GetMessage("DEVICE_COMMAND_RECEIVED_BUT_NO_CONNECTED_DEVICE"),
                    i18nProvider.GetUIText("OK"),
                    null);
            }
            catch
            {
                // Silently fail if alert service isn't available (e.g., in console app context)
            }
        }

        /// <summary>
        /// Disconnects the first provider found connected, checking Bluetooth, then serial, then
        /// network, and stops after that one. A failure with one provider falls through to the
        /// next.
        /// </summary>
        private static async Task ForceDeviceDisconnectAsync()
        {
            try
            {
                var bleProvider = ServiceLocator.GetService<IBluetoothConnectionProvider>();
                if (bleProvider.ConnectedDevice != null)
                {
                    await bleProvider.DisconnectAsync();
                    return;
                }
            }
            catch
            {
                // ignored
            }

            try
            {
                var serialProvider = ServiceLocator.GetService<ISerialConnectionProvider>();
                if (serialProvider.ConnectedDevice != null)
                {
                    await serialProvider.DisconnectAsync();
                    return;
                }
            }
            catch
            {
                // ignored
            }

            try
            {
                var networkProvider = ServiceLocator.GetService<INetworkConnectionProvider>();
                if (networkProvider.ConnectedDevice != null)
                {
                    await networkProvider.DisconnectAsync();
                }
            }
            catch
            {
                // ignored
            }
        }

        private sealed class ConnectionAttemptScope : IDisposable
        {
            private bool _disposed;

            public void Dispose()
            {
                // A repeated Dispose is ignored, so the counter is decremented only once per
                // scope.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                Interlocked.Decrement(ref _connectionAttemptDepth);
            }
        }
    }
}
