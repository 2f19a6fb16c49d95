/*
 * How the register is reached; None, zero, is the default value.
 */
namespace MineLia.Models;

public enum ConnectivityMethod
{
    None = 0,
    Bluetooth = 1,
    LAN = 2,
    USB = 3,
    Serial = 4
}
