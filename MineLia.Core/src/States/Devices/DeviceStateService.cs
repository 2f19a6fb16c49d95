using MineLia.Providers.i18n;
using MineLia.States.Devices.Models;
using MineLia.System.Constants.Enums;

namespace MineLia.States.Devices;

/// <summary>
/// One instance for the whole app: the connected register and the cloud link, observed by the
/// services, the web gate and the view models. The state objects never change, so handlers attach
/// once.
/// </summary>
public sealed class DeviceStateService
{
    public DeviceState DeviceState { get; } = new();

    public CloudState CloudState { get; } = new();

    /// <summary>
    /// Set by a user-initiated disconnect, so the providers' disconnect paths skip their recovery.
    /// </summary>
    public bool IsDisconnectUserInitiated { get; set; }

    /// <summary>
    /// The warning shown while a connected register does not answer; null when it answers.
    /// </summary>
    public string? DeviceWarning { get; private set; }

    /// <summary>
    /// Device binding, not licence-derived: this bridge holds the connected register's cloud
    /// session.
    /// </summary>
    public bool IsDeviceAuthorized =>
        DeviceState.IsConnected && CloudState.Phase is CloudPhase.Connecting or CloudPhase.Connected;

    /// <summary>
    /// DeviceData is set before IsConnected, so IsConnected listeners read the new register.
    /// </summary>
    public Task SetConnectedDevice(string serialNumber, string name, CashRegisterType cashRegisterType)
    {
        DeviceState.DeviceData = new DeviceData(serialNumber, name, cashRegisterType);
        DeviceWarning = null;
        DeviceState.IsConnected = true;
        return Task.CompletedTask;
    }

    public void SetDisconnectedDevice()
    {
        DeviceState.IsConnected = false;
        DeviceState.DeviceData = null;
        DeviceWarning = null;
    }

    public void MarkDeviceNotResponding() =>
        DeviceWarning = i18nProvider.GetUIText("DEVICE_NOT_RESPONDING_WARNING");

    public void ClearDeviceNotRespondingWarning() => DeviceWarning = null;
}
