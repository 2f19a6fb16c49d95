/*
 * Persists each device's cloud session tokens and register identity in SecureStorage.Default,
 * storing one string per value under the key formed by the serial number plus a suffix. SaveAsync
 * and SaveRegisterIdentityAsync write the values, LoadAsync reassembles the session into a
 * CloudTokenBundle, and WipeAsync removes every key listed in AllKeySuffixes for a serial. Expiry
 * times are stored as round-trip text and read back as UTC.
 */
using MineLia.Cloud.DTOs.Responses;
using MineLia.System.Compat;

namespace MineLia.Cloud.Services;

public sealed class CloudTokenStore
{
    /// <summary>
    /// Any suffix written by this class must be listed here, because WipeAsync removes only these
    /// eight keys.
    /// </summary>
    private static readonly string[] AllKeySuffixes =
    {
        "_SECRET_KEY_FOR_TOKEN_TYPE",
        "_SECRET_KEY_FOR_TOKEN",
        "_SECRET_KEY_FOR_TOKEN_EXPIRES_AT_UTC",
        "_SECRET_KEY_FOR_REFRESH_TOKEN",
        "_SECRET_KEY_FOR_REFRESH_TOKEN_EXPIRES_AT_UTC",
        "_SECRET_KEY_FOR_REGISTER_ID",
        "_SECRET_KEY_FOR_TENANT_ID",
        "_SECRET_KEY_FOR_LOCATION_ID"
    };

    public async Task<CloudTokenBundle?> LoadAsync(string serialNumber)
    {
        var tokenType = await GetAsync(serialNumber, "_SECRET_KEY_FOR_TOKEN_TYPE");
        var accessToken = await GetAsync(serialNumber, "_SECRET_KEY_FOR_TOKEN");
        var accessExpiry = await GetAsync(serialNumber, "_SECRET_KEY_FOR_TOKEN_EXPIRES_AT_UTC");
        var refreshToken = await GetAsync(serialNumber, "_SECRET_KEY_FOR_REFRESH_TOKEN");
        var refreshExpiry = await GetAsync(serialNumber, "_SECRET_KEY_FOR_REFRESH_TOKEN_EXPIRES_AT_UTC");

        // The bundle is all or nothing: a blank token or an expiry that does not parse returns
        // null rather than a partial session.
        if (string.IsNullOrWhiteSpace(accessToken)
            || string.IsNullOrWhiteSpace(refreshToken)
            || !TryParseUtc(accessExpiry, out var accessExp)
            || !TryParseUtc(refreshExpiry, out var refreshExp))
        {
            return null;
        }

        // A missing token type falls back to Bearer; the register identity keys are not part of
        // the bundle.
        return new CloudTokenBundle(tokenType ?? "Bearer", accessToken, accessExp, refreshToken, refreshExp);
    }

    public async Task<string?> GetAccessTokenAsync(string serialNumber)
    {
        return await GetAsync(serialNumber, "_SECRET_KEY_FOR_TOKEN");
    }

    public async Task SaveAsync(string serialNumber, PointOfSaleRegisterAuthenticationResponse authentication)
    {
        await SetAsync(serialNumber, "_SECRET_KEY_FOR_TOKEN_TYPE", authentication.TokenType);
        await SetAsync(serialNumber, "_SECRET_KEY_FOR_TOKEN", authentication.AccessToken);
        // Converting to UTC before formatting with the round-trip pattern O makes the stored text
        // end in Z, so TryParseUtc reads it back with Kind Utc unchanged.
        await SetAsync(serialNumber, "_SECRET_KEY_FOR_TOKEN_EXPIRES_AT_UTC", authentication.AccessTokenExpiresAtUtc.ToUniversalTime().ToString("O"));
        await SetAsync(serialNumber, "_SECRET_KEY_FOR_REFRESH_TOKEN", authentication.RefreshToken);
        await SetAsync(serialNumber, "_SECRET_KEY_FOR_REFRESH_TOKEN_EXPIRES_AT_UTC", authentication.RefreshTokenExpiresAtUtc.ToUniversalTime().ToString("O"));
    }

    public async Task SaveRegisterIdentityAsync(string serialNumber, GetPointOfSaleRegisterPairedResponse register)
    {
        await SetAsync(serialNumber, "_SECRET_KEY_FOR_REGISTER_ID", register.Id);
        await SetAsync(serialNumber, "_SECRET_KEY_FOR_TENANT_ID", register.TenantId);
        await SetAsync(serialNumber, "_SECRET_KEY_FOR_LOCATION_ID", register.LocationId);
    }

    public Task WipeAsync(string serialNumber)
    {
        // Removal is synchronous, and the method returns an already completed task.
        foreach (var suffix in AllKeySuffixes)
            SecureStorage.Default.Remove(serialNumber + suffix);

        return Task.CompletedTask;
    }

    private static Task<string?> GetAsync(string serialNumber, string suffix)
        => SecureStorage.Default.GetAsync(serialNumber + suffix);

    private static Task SetAsync(string serialNumber, string suffix, string value)
        => SecureStorage.Default.SetAsync(serialNumber + suffix, value);

    private static bool TryParseUtc(string? value, out DateTime utc)
    {
        if (!string.IsNullOrWhiteSpace(value)
            && DateTime.TryParse(value, global::System.Globalization.CultureInfo.InvariantCulture,
                global::System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
        {
            // RoundtripKind keeps the kind the text implies: a trailing Z gives Utc, and an offset
            // such as +02:00 gives Local, which is converted here. Text with neither is taken as
            // UTC exactly as written, not shifted.
            utc = parsed.Kind switch
            {
                DateTimeKind.Utc => parsed,
                DateTimeKind.Local => parsed.ToUniversalTime(),
                _ => DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
            };
            return true;
        }

        utc = default;
        return false;
    }
}

public sealed record CloudTokenBundle(
    string TokenType,
    string AccessToken,
    DateTime AccessTokenExpiresAtUtc,
    string RefreshToken,
    DateTime RefreshTokenExpiresAtUtc);
