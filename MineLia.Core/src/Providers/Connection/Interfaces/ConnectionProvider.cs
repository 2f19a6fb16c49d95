/*
 * Base for device connection providers: it declares the connect, disconnect and command operations
 * each transport implements, and it publishes the serial communication service app-wide through
 * MauiProgram.SerialCommunicationService. A static owner field records which provider published
 * the service, so clearing from one provider leaves another provider's service in place.
 * TryConnectWithCommunicationServiceAsync reads the device serial number and runs the caller's
 * callback. On failure it tries to cancel a fiscal receipt and close a non-fiscal one, then tries
 * once more.
 */
using Microsoft.Extensions.Logging;
using MineLia.Models;
using MineLia.Services;
using MineLia.Services.SerialCommunication.Interfaces;
using MineLia.System.Exceptions;

namespace MineLia.Providers.Connection.Interfaces;

public abstract class ConnectionProvider : IDisposable
{
    /// <summary>
    /// Starts with one free slot and a maximum of one, so it admits a single holder at a time; only
    /// subclasses can reach it.
    /// </summary>
    protected readonly SemaphoreSlim _commandSemaphore = new(1, 1);
    public abstract Task InitializeAsync();
    public abstract Task<bool> ConnectAsync();
    public abstract Task DisconnectAsync();
    public abstract Task<bool> TestDeviceConnectionAsync();
    public abstract void StopListening();
    public abstract Task<string> ExecuteCommandWithResponseAsync(string hexCommand, int timeoutSeconds = 3);
    public abstract Task<string> ExecuteCommandWithBufferedResponseAsync(string hexCommand, Func<string, bool> isComplete, int timeoutSeconds = 3);
    public ConnectivityMethod ConnectivityMethod { get; protected set; }
    public bool IsInitialized { get; protected set; }

    /// <summary>
    /// The provider whose communication service MauiProgram.SerialCommunicationService holds, so
    /// one provider's failed connect or disconnect does not undo another provider's connection.
    /// </summary>
    private static ConnectionProvider? _communicationServiceOwner;

    /// <summary>
    /// The service and its owner are set together, so whichever provider publishes last becomes the
    /// owner.
    /// </summary>
    protected void PublishCommunicationService(ISerialCommunicationService communicationService)
    {
        MauiProgram.SerialCommunicationService = communicationService;
        _communicationServiceOwner = this;
    }

    /// <summary>Clears the shared communication service unless another provider published it.</summary>
    protected void ClearCommunicationService()
    {
        // Only the service is nulled and the owner field keeps its value; that does not matter,
        // because IsCommunicationServiceHeldByAnother also requires a non-null service.
        if (!IsCommunicationServiceHeldByAnother(this))
            MauiProgram.SerialCommunicationService = null;
    }

    /// <summary>True while the shared communication service talks through a provider other than this one.</summary>
    public static bool IsCommunicationServiceHeldByAnother(object provider) =>
        MauiProgram.SerialCommunicationService is not null && _communicationServiceOwner is not null && _communicationServiceOwner != provider;

    /// <summary>
    /// Returns (true, false) when the first attempt works. Otherwise any exception from the serial
    /// read or the callback is swallowed, the receipt cleanup runs, and a second attempt decides
    /// Success. Example: first read fails, the fiscal cancel succeeds and the second read succeeds,
    /// giving (true, true).
    /// </summary>
    protected static async Task<(bool Success, bool RecoveryApplied)> TryConnectWithCommunicationServiceAsync(
        ISerialCommunicationService communicationService,
        Func<string, Task> onConnectedAsync)
    {
        using IDisposable connectionAttemptScope = DeviceConnectionException.EnterConnectionAttempt();
        try
        {
            string serialNumber = await GetValidatedDeviceSerialNumberAsync(communicationService);
            await onConnectedAsync(serialNumber);
            return (true, false);
        }
        catch (Exception)
        {
        }

        bool recoveryApplied = await TryRecoverFromOpenReceiptAsync(communicationService);
        try
        {
            string serialNumber = await GetValidatedDeviceSerialNumberAsync(communicationService);
            await onConnectedAsync(serialNumber);
            return (true, recoveryApplied);
        }
        catch (Exception)
        {
            return (false, recoveryApplied);
        }
    }

    private static async Task<string> GetValidatedDeviceSerialNumberAsync(ISerialCommunicationService communicationService)
    {
        string? serialNumber = await communicationService.GetDeviceSerialNumberAsync();
        // A blank serial, or Unknown in any casing, counts as no device; the exception sends the
        // caller to recovery or to failure.
        if (string.IsNullOrWhiteSpace(serialNumber) ||
            string.Equals(serialNumber, "Unknown", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Device serial number is empty.");
        }

        return serialNumber;
    }

    private static async Task<bool> TryRecoverFromOpenReceiptAsync(ISerialCommunicationService communicationService)
    {
        // Both cleanup commands start together, and each turns its own exception into false, so
        // WhenAll does not fault here. Recovery counts as applied if either of them succeeded.
        bool[] cleanupResults = await Task.WhenAll(
            TryCancelFiscalReceiptAsync(communicationService),
            TryCloseNonFiscalReceiptAsync(communicationService));
        return cleanupResults.Length >= 2 && (cleanupResults[0] || cleanupResults[1]);
    }

    private static async Task<bool> TryCancelFiscalReceiptAsync(ISerialCommunicationService communicationService)
    {
        try
        {
            await communicationService.CancelFiscalReceiptAsync(new DeviceSequence(32));
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static async Task<bool> TryCloseNonFiscalReceiptAsync(ISerialCommunicationService communicationService)
    {
        try
        {
            await communicationService.CloseNonFiscalReceiptAsync(new DeviceSequence(33));
            return true;
        }
        catch
        {
            return false;
        }
    }


    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}
