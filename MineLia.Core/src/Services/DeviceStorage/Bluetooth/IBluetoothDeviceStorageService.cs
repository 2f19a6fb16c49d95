using MineLia.Models.Bluetooth;
using System;
using System.Threading.Tasks;

namespace MineLia.Services.DeviceStorage.Bluetooth
{
    /// <summary>
    /// Service interface for Bluetooth device storage operations.
    /// </summary>
    public interface IBluetoothDeviceStorageService
    {
        /// <summary>
        /// Gets the stored Bluetooth device address.
        /// </summary>
        string StoredBluetoothDeviceAddress { get; }

        /// <summary>
        /// Event raised when initialization is completed successfully.
        /// </summary>
        event EventHandler InitializationCompleted;

        /// <summary>
        /// Initializes the Bluetooth device storage service.
        /// </summary>
        Task InitializeAsync();

        /// <summary>
        /// Stores a Bluetooth device for later retrieval.
        /// </summary>
        /// <param name="device">The Bluetooth device to store.</param>
        Task StoreBluetoothDeviceAsync(IBluetoothDevice device);

        /// <summary>
        /// Loads the stored Bluetooth device.
        /// </summary>
        Task LoadStoredBluetoothDeviceAsync();

        /// <summary>
        /// Clears all stored Bluetooth device data.
        /// </summary>
        Task ClearStoredDeviceAsync();

        /// <summary>
        /// Clears the stored Bluetooth device.
        /// </summary>
        void ClearStoredBluetoothDevice();

        /// <summary>
        /// Gets the stored Bluetooth device if available.
        /// </summary>
        /// <returns>The stored Bluetooth device or null if none is stored.</returns>
        Task<IBluetoothDevice> GetStoredBluetoothDeviceAsync();
    }
}
