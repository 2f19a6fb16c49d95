/*
 * Keeps a per-device license snapshot in SecureStorage.Default as five separate string entries,
 * each keyed by the serial number followed by a fixed suffix. SaveAsync writes the flags as
 * "true"/"false", the type as its enum name and the timestamps as UTC round-trip text. LoadAsync
 * reads the same keys back into a LicenseData, or returns null when the snapshot is incomplete.
 * WipeAsync deletes every key named in AllKeySuffixes.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using MineLia.Cloud.Models.PointOfSaleRegisters;
using MineLia.States.Devices.Models;
using MineLia.System.Compat;

namespace MineLia.Cloud.Services;

public sealed class LicenseCacheStore
{
    /// <summary>
    /// In the code here this list is read only by WipeAsync, so a key added to LoadAsync and
    /// SaveAsync has to be added here too, or wiping leaves it behind.
    /// </summary>
    private static readonly string[] AllKeySuffixes =
    [
        "_SECRET_KEY_FOR_LICENSE_IS_LICENSED",
        "_SECRET_KEY_FOR_LICENSE_IS_PENDING",
        "_SECRET_KEY_FOR_LICENSE_TYPE",
        "_SECRET_KEY_FOR_LICENSE_EXPIRES_AT_UTC",
        "_SECRET_KEY_FOR_LICENSE_LAST_CHECKED_UTC",
    ];

    public async Task<LicenseData?> LoadAsync(string serialNumber)
    {
        // The five reads run one after another, each awaited before the next starts.
        var isLicensedStr = await GetAsync(serialNumber, "_SECRET_KEY_FOR_LICENSE_IS_LICENSED");
        var isPendingStr = await GetAsync(serialNumber, "_SECRET_KEY_FOR_LICENSE_IS_PENDING");
        var licenseTypeStr = await GetAsync(serialNumber, "_SECRET_KEY_FOR_LICENSE_TYPE");
        var expiresAtStr = await GetAsync(serialNumber, "_SECRET_KEY_FOR_LICENSE_EXPIRES_AT_UTC");
        var lastCheckedStr = await GetAsync(serialNumber, "_SECRET_KEY_FOR_LICENSE_LAST_CHECKED_UTC");

        // The licensed flag and a parseable last-check time are the only required keys; without
        // either the caller gets null instead of a partial license, while the other three keys may
        // be absent.
        if (string.IsNullOrWhiteSpace(isLicensedStr) || !TryParseUtc(lastCheckedStr, out var lastChecked))
        {
            return null;
        }

        DateTime? licensedUntilUtc = null;
        // A missing or unparseable expiry leaves LicensedUntilUtc null rather than failing the
        // load.
        if (TryParseUtc(expiresAtStr, out var exp))
        {
            licensedUntilUtc = exp;
        }

        // Only "true", in any letter case, sets a flag; any other stored text reads as false, and
        // an unknown license type falls back to None.
        return new LicenseData(
            IsLicensed: string.Equals(isLicensedStr, "true", StringComparison.OrdinalIgnoreCase),
            IsPending: string.Equals(isPendingStr, "true", StringComparison.OrdinalIgnoreCase),
            LicenseType: Enum.TryParse<LicenseType>(licenseTypeStr, out var t) ? t : LicenseType.None,
            LicensedUntilUtc: licensedUntilUtc,
            LastCheckedUtc: lastChecked);
    }

    public async Task SaveAsync(string serialNumber, LicenseData license)
    {
        await SetAsync(serialNumber, "_SECRET_KEY_FOR_LICENSE_IS_LICENSED", license.IsLicensed ? "true" : "false");
        await SetAsync(serialNumber, "_SECRET_KEY_FOR_LICENSE_IS_PENDING", license.IsPending ? "true" : "false");
        await SetAsync(serialNumber, "_SECRET_KEY_FOR_LICENSE_TYPE", license.LicenseType.ToString());

        if (license.LicensedUntilUtc is { } until)
        {
            // The "O" format ends in Z for a UTC value, so TryParseUtc reads it back with Utc kind
            // and no shift.
            await SetAsync(serialNumber, "_SECRET_KEY_FOR_LICENSE_EXPIRES_AT_UTC", until.ToUniversalTime().ToString("O"));
        }
        else
        {
            // Clearing the key matters: otherwise LoadAsync would return an expiry left over from
            // an earlier save.
            SecureStorage.Default.Remove(serialNumber + "_SECRET_KEY_FOR_LICENSE_EXPIRES_AT_UTC");
        }

        // LoadAsync requires this key, so if a first save fails before this line, the partial
        // snapshot still loads as null.
        await SetAsync(serialNumber, "_SECRET_KEY_FOR_LICENSE_LAST_CHECKED_UTC", license.LastCheckedUtc.ToUniversalTime().ToString("O"));
    }

    /// <summary>
    /// The removals are synchronous calls, so an already completed task is returned.
    /// </summary>
    public Task WipeAsync(string serialNumber)
    {
        foreach (var suffix in AllKeySuffixes)
        {
            SecureStorage.Default.Remove(serialNumber + suffix);
        }

        return Task.CompletedTask;
    }

    private static Task<string?> GetAsync(string serialNumber, string suffix)
        => SecureStorage.Default.GetAsync(serialNumber + suffix);

    private static Task SetAsync(string serialNumber, string suffix, string value)
        => SecureStorage.Default.SetAsync(serialNumber + suffix, value);

    /// <summary>
    /// Invariant culture with RoundtripKind lets the zone text decide the kind. Utc is kept, Local
    /// is converted, and text with no zone is relabeled UTC without moving the clock; for example,
    /// "10:00+02:00" yields 08:00 UTC.
    /// </summary>
    private static bool TryParseUtc(string? value, out DateTime utc)
    {
        if (!string.IsNullOrWhiteSpace(value)
            && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
        {
            utc = parsed.Kind switch
            {
                DateTimeKind.Utc => parsed,
                DateTimeKind.Local => parsed.ToUniversalTime(),
                _ => DateTime.SpecifyKind(parsed, DateTimeKind.Utc),
            };
            return true;
        }

        utc = default;
        return false;
    }
}
