using MineLia.Models.Bluetooth;
using System;
using System.Threading.Tasks;

namespace MineLia.Services.Bluetooth
{
    /// <summary>
    /// Interface for Bluetooth service operations.
    /// </summary>
    public interface IBluetoothService
    {
        /// <summary>
        /// Event raised when data is received from Bluetooth device.
        /// </summary>
        event EventHandler<string> DataReceived;

        /// <summary>
        /// Event raised when connection status changes.
        /// </summary>
        event EventHandler<string> ConnectionStatusChanged;

        /// <summary>
        /// Event raised when connection error occurs.
        /// </summary>
        event EventHandler<string> ErrorOccurred;

        /// <summary>
        /// Gets the connection status.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Gets the connected device information.
        /// </summary>
        IBluetoothDevice ConnectedDevice { get; }

        /// <summary>
        /// Gets a value indicating whether the most recent connection loss has already been reported
        /// as an error (so the heartbeat path does not spam <see cref="ErrorOccurred"/>).
        /// </summary>
        bool HasRaisedDisconnectError { get; }

        /// <summary>
        /// Connects to Bluetooth device.
        /// </summary>
        /// <param name="device">Device to connect to.</param>
        /// <returns>True if connection successful, false otherwise.</returns>
        Task<bool> ConnectAsync(IBluetoothDevice device);

        /// <summary>
        /// Disconnects from current Bluetooth device.
        /// </summary>
        Task DisconnectAsync();

        /// <summary>
        /// Sends hex command to connected device.
        /// </summary>
        /// <param name="hexCommand">Hex command to send.</param>
        /// <returns>True if command sent successfully, false otherwise.</returns>
        Task<bool> SendHexCommandAsync(string hexCommand);

        /// <summary>
        /// Starts listening for incoming Bluetooth data.
        /// </summary>
        Task StartListeningAsync();

        /// <summary>
        /// Stops listening for incoming Bluetooth data.
        /// </summary>
        void StopListening();

        /// <summary>
        /// Live socket-level health check used by the UI heartbeat.
        /// </summary>
        /// <returns><c>true</c> when the socket looks open and reachable; <c>false</c> otherwise.</returns>
        Task<bool> IsConnectionHealthyAsync();
    }
}
