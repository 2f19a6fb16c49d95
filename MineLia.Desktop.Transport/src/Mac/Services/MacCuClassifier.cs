using System;
using System.Collections.Generic;
using System.IO;

namespace MineLia.Desktop.Transport.Mac;

/// <summary>
/// Labels each /dev/cu.* call-out device as "usb", "bluetooth", "other" or "unknown" from the
/// device name macOS gives it.
/// </summary>
internal static class MacCuClassifier
{
    // Names given by the common USB-serial drivers (FTDI, CDC-ACM, Silicon Labs, WCH, Prolific).
    private static readonly string[] UsbPrefixes =
    [
        "usbserial", "usbmodem", "SLAB_USBtoUART", "wchusbserial", "PL2303", "UC-232"
    ];

    // Suffixes macOS appends to the port of a paired Bluetooth serial (SPP) device.
    private static readonly string[] BluetoothSuffixes =
    [
        "-SerialPort", "-SPP", "-DevB", "-Port"
    ];

    // Built-in ports that are neither USB nor Bluetooth.
    private static readonly string[] OtherPrefixes =
    [
        "debug-console", "wlan-debug"
    ];

    /// <summary>
    /// Maps each /dev/cu.* path (as SerialPort.GetPortNames returns it) to its transport label.
    /// </summary>
    public static Dictionary<string, string> BuildCuTransportMap()
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!Directory.Exists("/dev"))
            return map;

        foreach (var path in Directory.EnumerateFileSystemEntries("/dev", "cu.*"))
            map[path] = Classify(Path.GetFileName(path).Substring(3));

        return map;
    }

    private static string Classify(string name)
    {
        foreach (var prefix in UsbPrefixes)
        {
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return "usb";
        }

        if (name.StartsWith("Bluetooth-", StringComparison.OrdinalIgnoreCase))
            return "bluetooth";

        foreach (var suffix in BluetoothSuffixes)
        {
            if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return "bluetooth";
        }

        foreach (var prefix in OtherPrefixes)
        {
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return "other";
        }

        return "unknown";
    }
}
