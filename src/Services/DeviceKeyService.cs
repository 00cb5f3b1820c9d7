using System.Security.Cryptography;

namespace Nuages.Services;

/// <summary>The device's 32-byte key for the download cache, made once and kept through AppStorage.</summary>
public class DeviceKeyService
{
    private const string StorageKey = "device_cache_key";
    private readonly SemaphoreSlim _gate = new(1, 1);
    private byte[]? _key;

    public async Task<byte[]> GetKeyAsync()
    {
        if (_key is { } cached) return cached;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_key is { } k) return k;
            var stored = await AppStorage.GetAsync(StorageKey).ConfigureAwait(false);
            if (stored is { Length: > 0 })
            {
                try { return _key = Convert.FromBase64String(stored); }
                catch (FormatException) { }
            }
            var key = RandomNumberGenerator.GetBytes(32);
            await AppStorage.SetAsync(StorageKey, Convert.ToBase64String(key)).ConfigureAwait(false);
            return _key = key;
        }
        finally
        {
            _gate.Release();
        }
    }
}
