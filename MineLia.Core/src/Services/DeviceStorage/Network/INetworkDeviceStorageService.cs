using MineLia.Models.Network;
using System;
using System.Threading.Tasks;

namespace MineLia.Services.DeviceStorage.Network
{
    /// <summary>
    /// Service interface for network device storage operations.
    /// </summary>
    public interface INetworkDeviceStorageService
    {
        /// <summary>
        /// Gets the stored network device IP address.
        /// </summary>
        string StoredIpAddress { get; }

        /// <summary>
        /// Gets the stored network device port.
        /// </summary>
        int? StoredPort { get; }

        /// <summary>
        /// Event raised when initialization is completed successfully.
        /// </summary>
        event EventHandler InitializationCompleted;

        /// <summary>
        /// Initializes the network device storage service.
        /// </summary>
        Task InitializeAsync();

        /// <summary>
        /// Stores a network device for later retrieval.
        /// </summary>
        /// <param name="device">The network device to store.</param>
        Task StoreNetworkDeviceAsync(INetworkDevice device);

        /// <summary>
        /// Clears all stored network device data.
        /// </summary>
        Task ClearStoredDeviceAsync();

        /// <summary>
        /// Clears the stored network device.
        /// </summary>
        void ClearStoredNetworkDevice();

        /// <summary>
        /// Gets the stored network device if available.
        /// </summary>
        /// <returns>The stored network device or null if none is stored.</returns>
        Task<INetworkDevice> GetStoredNetworkDeviceAsync();
    }
}
