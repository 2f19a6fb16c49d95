/*
 * Tracks connection status and device data. Toolkit-generated properties raise change
 * notifications when either value changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MineLia.States.Devices.Models;

namespace MineLia.States.Devices
{
    public partial class DeviceState : ObservableObject
    {
        [ObservableProperty] private bool isConnected;
        [ObservableProperty] private DeviceData deviceData;
    }
}
