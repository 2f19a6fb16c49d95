/*
 * Holds the details of a device revocation and maps the server's free-text reason onto
 * DeviceRevokedReason.
 */
using System;

namespace MineLia.Cloud.Models.PointOfSaleRegisters;

public sealed class DeviceRevokedEventArgs : EventArgs
{
    public DeviceRevokedEventArgs(DeviceRevokedReason reason, string serialNumber, string? rawReason = null)
    {
        Reason = reason;
        SerialNumber = serialNumber;
        RawReason = rawReason;
    }

    public DeviceRevokedReason Reason { get; }

    public string SerialNumber { get; }

    public string? RawReason { get; }

    public static DeviceRevokedReason ParseServerReason(string? raw)
    {
        // Null, blank or unknown values become Unpaired, and case and surrounding spaces are
        // ignored, so " Switched " gives Switched.
        return raw?.Trim().ToLowerInvariant() switch
        {
            "switched" => DeviceRevokedReason.Switched,
            "unpaired" => DeviceRevokedReason.Unpaired,

            // Unknown reasons are treated as "no longer ours" — the conservative side.
            _ => DeviceRevokedReason.Unpaired,
        };
    }
}
