using MineLia.Models.Serial;
using System;
using System.Threading.Tasks;

namespace MineLia.Services.Serial
{
    /// <summary>
    /// Interface for serial port service operations.
    /// </summary>
    public interface ISerialService
    {
        /// <summary>
        /// Event raised when data is received from serial port.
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
        ISerialDevice ConnectedDevice { get; }

        /// <summary>
        /// Connects to serial device.
        /// </summary>
        /// <param name="device">Device to connect to.</param>
        /// <returns>True if connection successful, false otherwise.</returns>
        Task<bool> ConnectAsync(ISerialDevice device);

        /// <summary>
        /// Disconnects from current serial device.
        /// </summary>
        Task DisconnectAsync();

        /// <summary>
        /// Sends hex command to connected device.
        /// </summary>
        /// <param name="hexCommand">Hex command to send.</param>
        /// <returns>True if command sent successfully, false otherwise.</returns>
        Task<bool> SendHexCommandAsync(string hexCommand);

        /// <summary>
        /// Starts listening for incoming serial data.
        /// </summary>
        Task StartListeningAsync();

        /// <summary>
        /// Stops listening for incoming serial data.
        /// </summary>
        void StopListening();
    }
}
