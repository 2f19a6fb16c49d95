// ReSharper disable once CheckNamespace

using MineLia.Cloud.Models.PointOfSaleRegisters;

namespace MineLia.States.Devices.Models;

/// <summary>
/// Snapshot of one license check, with times in UTC.
/// </summary>
public sealed record LicenseData(
    bool IsLicensed,
    bool IsPending,
    LicenseType LicenseType,
    DateTime? LicensedUntilUtc,
    DateTime LastCheckedUtc)
{
    /// <summary>
    /// Requires IsLicensed, so a Commerce type on an unlicensed record still gives false.
    /// </summary>
    public bool IsCommerce => IsLicensed && LicenseType == LicenseType.Commerce;
}
