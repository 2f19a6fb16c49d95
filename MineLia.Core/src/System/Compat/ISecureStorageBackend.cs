using System.Threading.Tasks;

namespace MineLia.System.Compat
{
    /// <summary>
    /// Async key/value backend abstracting over the secure storage technology used
    /// by the host application (Xamarin.Essentials SecureStorage or Maui.Storage.SecureStorage).
    /// Provides a single async path regardless of which platform a key lives on.
    /// </summary>
    public interface ISecureStorageBackend
    {
        /// <summary>Gets the value stored under <paramref name="key"/>, or null if none.</summary>
        Task<string> GetAsync(string key);

        /// <summary>Stores <paramref name="value"/> under <paramref name="key"/>, overwriting any existing value.</summary>
        Task SetAsync(string key, string value);

        /// <summary>Removes <paramref name="key"/>; returns true if it existed and was removed.</summary>
        bool Remove(string key);
    }
}
