/*
 * Keeps a list of declared VAT rates as JSON under a single secure-storage key. LoadAsync returns
 * null when the stored value is missing, blank or unreadable.
 */
using Newtonsoft.Json;
using MineLia.System.Compat;

namespace MineLia.Services.VatRates;

public sealed class DeclaredVatRatesStore
{
    public async Task<IReadOnlyList<decimal>?> LoadAsync()
    {
        try
        {
            var serialized = await SecureStorage.Default.GetAsync("SECRET_KEY_FOR_DECLARED_VAT_RATES");
            return string.IsNullOrWhiteSpace(serialized)
                ? null
                : JsonConvert.DeserializeObject<List<decimal>>(serialized);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// An empty list is not written, so any list stored earlier stays in place until Clear is
    /// called.
    /// </summary>
    public Task SaveAsync(IReadOnlyList<decimal> rates) =>
        rates.Count == 0
            ? Task.CompletedTask
            : SecureStorage.Default.SetAsync(
                "SECRET_KEY_FOR_DECLARED_VAT_RATES",
                JsonConvert.SerializeObject(rates));

    public void Clear() => SecureStorage.Default.Remove("SECRET_KEY_FOR_DECLARED_VAT_RATES");
}
