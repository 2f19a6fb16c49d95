// ReSharper disable once CheckNamespace

using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using MineLia.System.Constants.Enums;

namespace MineLia.States.Devices.Models;

public partial class DeviceData : ObservableObject
{
    [ObservableProperty] private string _deviceSerialNumber;
    [ObservableProperty] private string _deviceName;
    [ObservableProperty] private CashRegisterType _cashRegisterType;

    public DeviceData(string deviceSerialNumber, string deviceName, CashRegisterType cashRegisterType)
    {
        // Assigns through the generated properties, so change notifications are raised here,
        // unlike CloudData's direct field writes.
        DeviceSerialNumber = deviceSerialNumber;
        DeviceName = deviceName;
        CashRegisterType = cashRegisterType;
    }

    /// <summary>
    /// Built from the register type label and the port taken from the name. For example, Datecs
    /// with "Printer (COM3)" gives "DATECS (COM3)". If no port is found, the whole name is used,
    /// and "—" is used when the name is null.
    /// </summary>
    public string DisplayName =>
        $"{CashRegisterType switch
        {
            CashRegisterType.Datecs => "DATECS",
            CashRegisterType.Daisy => "Daisy",
            _ => "Unknown"
        }} ({ExtractPortFromDeviceName(DeviceName) ?? DeviceName ?? "—"})";

    private static string? ExtractPortFromDeviceName(string? deviceName)
    {
        if (string.IsNullOrEmpty(deviceName))
            return null;

        // Captures the contents of a parenthesised group at the very end of the name, ignoring
        // surrounding spaces, e.g. "X ( COM3 ) " gives "COM3". Empty "()" does not match.
        var match = Regex.Match(deviceName, @"\s*\(([^)]+)\)\s*$");
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }
}
