/*
 * Whether the device is chosen automatically, the zero default, or manually.
 */
namespace MineLia.Models;

public enum DeviceSelectionConfigurationMode
{
    Automatic = 0,
    Manual = 1
}
