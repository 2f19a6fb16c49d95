/*
 * Keeps per-device gateway credentials in SecureStorage, each value under a key made of the device
 * serial number plus a fixed suffix. Loading reads all four values and builds a
 * ShopifyGatewayConfig from them. Saving writes either the credential id and secret pair or the
 * operator id and password pair. One clear method removes only the first pair, and the other
 * removes all four keys.
 */
using MineLia.System.Compat;
using System.Security.Cryptography;

namespace MineLia.ShopifyGateway;

public sealed class ShopifyGatewayConfigStore
{
    private const string SECRET_ID_SUFFIX = "_SECRET_KEY_FOR_SHOPIFY_GW_ID";
    private const string SECRET_SECRET_SUFFIX = "_SECRET_KEY_FOR_SHOPIFY_GW_SECRET";
    private const string SECRET_OPERATOR_ID_SUFFIX = "_SECRET_KEY_FOR_SHOPIFY_GW_OPERATOR_ID";
    private const string SECRET_OPERATOR_PASSWORD_SUFFIX = "_SECRET_KEY_FOR_SHOPIFY_GW_OPERATOR_PASSWORD";

    public async Task<ShopifyGatewayConfig> LoadForSerialAsync(string serialNumber)
    {
        var idRaw = await SecureStorage.Default.GetAsync(Key(serialNumber, SECRET_ID_SUFFIX));
        var secret = await SecureStorage.Default.GetAsync(Key(serialNumber, SECRET_SECRET_SUFFIX));
        var operatorId = await SecureStorage.Default.GetAsync(Key(serialNumber, SECRET_OPERATOR_ID_SUFFIX));
        var operatorPassword = await SecureStorage.Default.GetAsync(Key(serialNumber, SECRET_OPERATOR_PASSWORD_SUFFIX));
        // An id that is missing or is not a valid GUID becomes null instead of throwing, so the
        // config simply has no credential id.
        Guid? credentialId = Guid.TryParse(idRaw, out var parsedId) ? parsedId : null;
        return new ShopifyGatewayConfig(
            serialNumber,
            credentialId,
            NullIfBlank(secret),
            NullIfBlank(operatorId),
            NullIfBlank(operatorPassword)
        );
    }

    public async Task SaveCredentialsAsync(string serialNumber, Guid id, string secret)
    {
        // The id is stored in its string form so that LoadForSerialAsync can parse it back with
        // Guid.TryParse.
        await SecureStorage.Default.SetAsync(Key(serialNumber, SECRET_ID_SUFFIX), id.ToString());
        await SecureStorage.Default.SetAsync(Key(serialNumber, SECRET_SECRET_SUFFIX), secret);
    }

    public async Task SaveOperatorCredentialsAsync(string serialNumber, string operatorId, string operatorPassword)
    {
        await SecureStorage.Default.SetAsync(Key(serialNumber, SECRET_OPERATOR_ID_SUFFIX), operatorId);
        await SecureStorage.Default.SetAsync(Key(serialNumber, SECRET_OPERATOR_PASSWORD_SUFFIX), operatorPassword);
    }

    /// <summary>
    /// The operator id and password stay in place; only ClearAsync removes all four keys.
    /// </summary>
    public Task ClearCredentialsAsync(string serialNumber)
    {
        SecureStorage.Default.Remove(Key(serialNumber, SECRET_ID_SUFFIX));
        SecureStorage.Default.Remove(Key(serialNumber, SECRET_SECRET_SUFFIX));
        return Task.CompletedTask;
    }

    public Task ClearAsync(string serialNumber)
    {
        SecureStorage.Default.Remove(Key(serialNumber, SECRET_ID_SUFFIX));
        SecureStorage.Default.Remove(Key(serialNumber, SECRET_SECRET_SUFFIX));
        SecureStorage.Default.Remove(Key(serialNumber, SECRET_OPERATOR_ID_SUFFIX));
        SecureStorage.Default.Remove(Key(serialNumber, SECRET_OPERATOR_PASSWORD_SUFFIX));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Example: serial "A1" with the id suffix gives "A1_SECRET_KEY_FOR_SHOPIFY_GW_ID", which keeps
    /// each device's values under separate keys.
    /// </summary>
    private static string Key(string serialNumber, string suffix) => serialNumber + suffix;
    /// <summary>
    /// Empty or whitespace-only stored values are treated the same as absent ones.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
