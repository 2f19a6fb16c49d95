using MineLia.Models.Serial;
using System;
using System.Threading.Tasks;

namespace MineLia.Services.DeviceStorage.Serial
{
    /// <summary>
    /// Service interface for serial device storage operations.
    /// </summary>
    public interface ISerialDeviceStorageService
    {
        /// <summary>
        /// Gets the stored serial device port name.
        /// </summary>
        string StoredSerialDevicePortName { get; }

        /// <summary>
        /// Event raised when initialization is completed successfully.
        /// </summary>
        event EventHandler InitializationCompleted;

        /// <summary>
        /// Initializes the serial device storage service.
        /// </summary>
        Task InitializeAsync();

        /// <summary>
        /// Stores a serial device for later retrieval.
        /// </summary>
        /// <param name="device">The serial device to store.</param>
        Task StoreSerialDeviceAsync(ISerialDevice device);

        /// <summary>
        /// Stores a baud rate for a specific serial device.
        /// </summary>
        /// <param name="portName">The serial port name.</param>
        /// <param name="baudRate">The baud rate to store.</param>
        Task StoreSerialDeviceBaudRateAsync(string portName, int baudRate);

        /// <summary>
        /// Gets the stored baud rate for a specific serial device port.
        /// </summary>
        /// <param name="portName">The serial port name (e.g., "COM1", "/dev/ttyUSB0").</param>
        /// <returns>The stored baud rate, or null if no stored baud rate for this port.</returns>
        Task<int?> GetStoredSerialDeviceBaudRateAsync(string portName);

        /// <summary>
        /// Clears the stored baud rate for a specific serial device port.
        /// </summary>
        /// <param name="portName">The serial port name (e.g., "COM1", "/dev/ttyUSB0").</param>
        void ClearStoredSerialDeviceBaudRate(string portName);

        /// <summary>
        /// Loads the stored serial device.
        /// </summary>
        Task LoadStoredSerialDeviceAsync();

        /// <summary>
        /// Clears all stored serial device data including baud rate.
        /// </summary>
        Task ClearStoredDeviceAsync();

        /// <summary>
        /// Clears the stored serial device.
        /// </summary>
        void ClearStoredSerialDevice();

        /// <summary>
        /// Gets the stored serial device if available.
        /// </summary>
        /// <returns>The stored serial device or null if none is stored.</returns>
        Task<ISerialDevice> GetStoredSerialDeviceAsync();
    }
}
