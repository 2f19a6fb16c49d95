using MineLia.Models.Network;
using System;
using System.Threading.Tasks;

namespace MineLia.Services.Network
{
    /// <summary>
    /// Interface for network socket service operations (TCP/Ethernet).
    /// Provides low-level TCP communication with network devices.
    /// </summary>
    public interface INetworkSocketService
    {
        /// <summary>
        /// Event raised when data is received from network device.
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
        INetworkDevice ConnectedDevice { get; }

        /// <summary>
        /// Connects to network device via TCP.
        /// </summary>
        /// <param name="device">Device to connect to.</param>
        /// <returns>True if connection successful, false otherwise.</returns>
        Task<bool> ConnectAsync(INetworkDevice device);

        /// <summary>
        /// Best-effort probe of an arbitrary TCP endpoint. Returns true when a connection
        /// can be established within the supplied timeout.
        /// </summary>
        /// <param name="ipAddress">Target IPv4 address.</param>
        /// <param name="port">Target TCP port (1–65535).</param>
        /// <param name="timeoutMs">Maximum time to wait for the TCP handshake, in milliseconds.</param>
        Task<bool> IsPortOpenAsync(string ipAddress, int port, int timeoutMs);

        /// <summary>
        /// Disconnects from current network device.
        /// </summary>
        Task DisconnectAsync();

        /// <summary>
        /// Sends hex command to connected device.
        /// </summary>
        /// <param name="hexCommand">Hex command to send.</param>
        /// <returns>True if command sent successfully, false otherwise.</returns>
        Task<bool> SendHexCommandAsync(string hexCommand);

        /// <summary>
        /// Starts listening for incoming network data.
        /// </summary>
        Task StartListeningAsync();

        /// <summary>
        /// Stops listening for incoming network data.
        /// </summary>
        void StopListening();
    }
}
