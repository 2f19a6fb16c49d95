/*
 * Holds cloud pairing, communication, retry and revocation status. The toolkit generates a public
 * property for each field that raises change notifications when its value changes, which is why
 * the class must stay partial.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MineLia.States.Devices.Models;

namespace MineLia.States.Devices
{
    public partial class CloudState : ObservableObject
    {
        [ObservableProperty] private bool isPairedToCloud;
        [ObservableProperty] private bool isHiddenPairing;
        [ObservableProperty] private bool isCloudCommunicationSuccessful;
        [ObservableProperty] private int cloudCommunicationRetrySeconds;
        [ObservableProperty] private CloudData cloudData;
        [ObservableProperty] private CloudPhase phase;
        [ObservableProperty] private Cloud.Models.PointOfSaleRegisters.DeviceRevokedReason? revokedReason;
    }
}
