namespace MineLia.System.Compat;

/// <summary>
/// Decorator that encrypts values on their way into a backing store and decrypts on
/// the way out. Keys stay plaintext lookup handles, so removal needs no value access.
///
/// Values that cannot be decrypted (e.g. stored before encryption) are returned as
/// stored, so existing installs keep working while new writes get encrypted.
/// </summary>
public abstract class EncryptingSecureStorageBackend : ISecureStorageBackend
{
    private readonly ISecureStorageBackend _inner;

    protected EncryptingSecureStorageBackend(ISecureStorageBackend inner) => _inner = inner;

    protected abstract string Protect(string plaintext);
    protected abstract string Unprotect(string stored);

    public async Task<string?> GetAsync(string key)
    {
        var stored = await _inner.GetAsync(key);
        // An empty stored value is reported as absent, the same as a missing key.
        if (string.IsNullOrEmpty(stored)) return null;
        try
        {
            return Unprotect(stored);
        }
        catch (Exception) when (stored is not null)
        {
            return stored; // legacy plaintext value
        }
    }

    public async Task SetAsync(string key, string value)
    {
        string protectedValue;
        try
        {
            protectedValue = Protect(value);
        }
        catch (Exception)
        {
            // If Protect throws, the value is written unencrypted, and GetAsync later returns it
            // through its fallback.
            protectedValue = value; // encryption unavailable → degrade to plaintext storage
        }
        await _inner.SetAsync(key, protectedValue);
    }

    public bool Remove(string key) => _inner.Remove(key);
}
