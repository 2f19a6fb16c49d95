using MineLia.Models.Serial;
using MineLia.System.Constants.Enums;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MineLia.Providers.Connection.Serial
{
    /// <summary>
    /// Unified serial connection provider interface that replicates SerialService's functionality
    /// without overloading the root structure. This provider handles all serial-related operations
    /// including device management, connection handling, state management, command execution, and event handling.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This provider implements the complete serial communication functionality of the MineLia system,
    /// providing a unified interface for serial device management, connection lifecycle operations,
    /// state management, and bidirectional communication. It replicates all SerialService responsibilities
    /// while maintaining proper separation of concerns within the provider architecture.
    /// </para>
    ///
    /// <para><strong>Key Features:</strong></para>
    /// <list type="bullet">
    /// <item><description><strong>Device Discovery:</strong> Enumerate available serial ports and fiscal devices</description></item>
    /// <item><description><strong>Connection Management:</strong> Handle serial port connections with proper configuration</description></item>
    /// <item><description><strong>State Management:</strong> Track connection status, selected/connected device, and listening state</description></item>
    /// <item><description><strong>Event Coordination:</strong> Provide events for connection status and data received</description></item>
    /// <item><description><strong>Data Transfer:</strong> Send commands and receive responses with ASCII encoding</description></item>
    /// <item><description><strong>Error Handling:</strong> Comprehensive exception management with detailed feedback</description></item>
    /// <item><description><strong>Device Persistence:</strong> Store and retrieve last connected device information</description></item>
    /// </list>
    ///
    /// <para><strong>Architecture Integration:</strong></para>
    /// <para>
    /// This provider integrates seamlessly with MineLia's provider-based architecture:
    /// </para>
    /// <list type="bullet">
    /// <item><description>Works with IFiscalCommandsProvider for fiscal commands</description></item>
    /// <item><description>Uses ISharedCommandsProvider for common commands</description></item>
    /// <item><description>Coordinates with IConnectionProvider service for connection abstraction</description></item>
    /// <item><description>Leverages ISerialDeviceStorageService for device persistence</description></item>
    /// </list>
    ///
    /// <para><strong>Serial Port Configuration:</strong></para>
    /// <para>
    /// The provider uses standard fiscal device serial port settings:
    /// </para>
    /// <list type="table">
    /// <listheader>
    /// <term>Setting</term>
    /// <description>Value</description>
    /// </listheader>
    /// <item>
    /// <term>BaudRate</term>
    /// <description>9600 (standard for fiscal devices)</description>
    /// </item>
    /// <item>
    /// <term>DataBits</term>
    /// <description>8</description>
    /// </item>
    /// <item>
    /// <term>StopBits</term>
    /// <description>One</description>
    /// </item>
    /// <item>
    /// <term>Parity</term>
    /// <description>None</description>
    /// </item>
    /// <item>
    /// <term>Handshake</term>
    /// <description>None</description>
    /// </item>
    /// </list>
    ///
    /// <para><strong>Supported Fiscal Device Types:</strong></para>
    /// <list type="bullet">
    /// <item>
    /// <description><strong>Datecs:</strong> Port pattern COM, detected via ECR/PRN ports</description>
    /// </item>
    /// <item>
    /// <description><strong>Daisy:</strong> Descriptive keyword "DAISY"</description>
    /// </item>
    /// <item>
    /// <description><strong>Tremol:</strong> Port pattern ACM</description>
    /// </item>
    /// </list>
    /// </remarks>
    public interface ISerialConnectionProvider
    {
        #region Events

        /// <summary>
        /// Event raised when data is received from the serial device
        /// </summary>
        /// <remarks>
        /// This event is triggered whenever data is received from the serial device.
        /// The data is automatically decoded from ASCII format and can be handled
        /// by UI components for real-time response monitoring.
        /// </remarks>
        event EventHandler<string> DataReceived;

        /// <summary>
        /// Event raised when connection status changes
        /// </summary>
        /// <remarks>
        /// This event is triggered when the connection status changes, including
        /// when a device is connected or disconnected. UI components can subscribe
        /// to this event to update their display accordingly.
        /// </remarks>
        event EventHandler<string> ConnectionStatusChanged;

        /// <summary>
        /// Event raised when an error occurs
        /// </summary>
        /// <remarks>
        /// This event provides detailed error information including the operation
        /// that failed, inner exception details, and specific error conditions.
        /// Enables proper error handling and user notification in the UI.
        /// </remarks>
        event EventHandler<string> ErrorOccurred;

        /// <summary>
        /// Event raised when a device is selected
        /// </summary>
        /// <remarks>
        /// This event is triggered when a serial device fiscal server is selected.
        /// The event provides the selected device instance that was chosen.
        /// </remarks>
        event EventHandler<ISerialDevice> DeviceSelected;

        /// <summary>
        /// Event raised when initialization is completed successfully.
        /// </summary>
        event EventHandler InitializationCompleted;

        #endregion

        #region Properties

        /// <summary>
        /// The currently selected serial device (for initial device selection)
        /// </summary>
        /// <remarks>
        /// This property contains the device instance that was selected from the available devices list.
        /// Used for the initial selection step before connecting to the device.
        /// </remarks>
        ISerialDevice SelectedDevice { get; }

        /// <summary>
        /// The currently connected serial device (for active connection)
        /// </summary>
        /// <remarks>
        /// This property contains the device instance that was successfully connected.
        /// </remarks>
        ISerialDevice ConnectedDevice { get; }

        /// <summary>
        /// Gets a value indicating whether initialization has completed successfully.
        /// </summary>
        bool IsInitialized { get; }

        #endregion

        #region Initialization

        /// <summary>
        /// Initializes the serial connection provider.
        /// </summary>
        Task InitializeAsync();

        #endregion

        #region Device Management

        /// <summary>
        /// Retries re-opening the connection to the last known port + baud rate.
        /// </summary>
        /// <remarks>
        /// Best-effort: returns <c>false</c> when there is no stored device, when the stored
        /// port is not currently enumerated, or when the open fails. Any currently open port is
        /// closed first so a stale handle to the same device cannot block the retry.
        /// </remarks>
        Task<bool> TryRetryStoredConnectionAsync();

        /// <summary>
        /// Clears the serial provider (deletes stored device data and device selection).
        /// </summary>
        Task ClearSerialProviderAsync();

        /// <summary>
        /// Tests if the currently selected device connection is valid.
        /// </summary>
        /// <returns>True if connection is valid and device can be reached, false otherwise</returns>
        Task<bool> TestDeviceConnectionAsync();

        /// <summary>
        /// Gets list of all available serial ports.
        /// </summary>
        /// <returns>List of discovered serial devices</returns>
        Task<List<ISerialDevice>> GetAvailableSerialDevicesAsync();

        /// <summary>
        /// Selects a serial device for connection without establishing the actual connection.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This method implements the two-step device connection process:
        /// </para>
        /// <list type="number">
        /// <item><description>Device selection (this method) - sets up device related state and events</description></item>
        /// <item><description>Device connection - establishes actual communication link</description></item>
        /// </list>
        /// </remarks>
        /// <param name="device">The serial device to select for connection</param>
        void SelectDevice(ISerialDevice device);

        /// <summary>
        /// Opens connection to selected fiscal server.
        /// </summary>
        /// <param name="baudRate">Communication rate in bits per second.</param>
        /// <param name="manualCashRegisterType">Cash register type chosen by the user when auto-detection
        /// failed; persisted alongside the connection so subsequent detection rounds reuse it.</param>
        /// <returns>True if connection is successful, false otherwise</returns>
        Task<bool> ConnectAsync(int baudRate = 9600, CashRegisterType? manualCashRegisterType = null);

        /// <summary>
        /// Closes connection with current server.
        /// </summary>
        Task DisconnectAsync();

        #endregion

        #region Serial Service processes

        /// <summary>
        /// Stops listening for serial data.
        /// </summary>
        void StopListening();

        #endregion

        #region Operations

        /// <summary>
        /// Executes a raw command and waits for the fiscal device's reply, without checksum validation
        /// or error translation. Used for queries that should not fail on non-fatal status bits.
        /// </summary>
        /// <param name="hexCommand">Hex string representation of command to execute.</param>
        /// <param name="timeoutSeconds">How long to wait for the response, in seconds (default: 3).</param>
        /// <returns>The ASCII-decoded response from the fiscal device, or an empty string if none arrived
        /// within the timeout.</returns>
        Task<string> ExecuteCommandWithResponseAsync(string hexCommand, int timeoutSeconds = 3);

        #endregion
    }
}
