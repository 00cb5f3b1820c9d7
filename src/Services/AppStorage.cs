using Microsoft.Maui.Storage;

namespace Nuages.Services;

/// <summary>
/// Key/value persistence with a graceful fallback. Prefers the device's secure
/// storage (Keychain on macOS/iOS) and falls back to Preferences once a
/// SecureStorage call throws.
/// </summary>
public static class AppStorage
{
    /// <summary>
    /// Null until probed, true for secure storage, false after any failure. Nothing sets it back to
    /// true, so demotion lasts for the process.
    /// </summary>
    private static bool? _useSecureStorage;

    /// <summary>
    /// Assume secure storage is available so values written here are stored
    /// encrypted (e.g. in the macOS Keychain).
    /// Demotion to Preferences only happens on SecureStorage exceptions.
    /// </summary>
    public static async Task ProbeAsync()
    {
        // Keeps an earlier demotion instead of resetting it to true.
        if (_useSecureStorage is not null) return;
        _useSecureStorage = true;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Whether values written here are stored in the device's encrypted secure
    /// storage. False once a SecureStorage call has failed, in which case values
    /// live in plaintext Preferences.
    /// </summary>
    public static bool IsSecureStorageAvailable => _useSecureStorage ?? true;

    private static bool UseSecure => _useSecureStorage ?? true;

    private static void DemoteToPreferences() => _useSecureStorage = false;

    public static async Task<string?> GetAsync(string key)
    {
        await ProbeAsync();
        if (UseSecure)
        {
            try { return await SecureStorage.Default.GetAsync(key); }
            catch { DemoteToPreferences(); }
        }
        return Preferences.Default.Get<string?>(key, null);
    }

    public static async Task SetAsync(string key, string value)
    {
        await ProbeAsync();
        if (UseSecure)
        {
            try { await SecureStorage.Default.SetAsync(key, value); }
            catch { DemoteToPreferences(); }
        }
        // Checked again after the try, so a write that just demoted still lands in Preferences,
        // while a successful secure write skips it.
        if (!UseSecure) Preferences.Default.Set(key, value);
    }

    public static void Remove(string key)
    {
        if (UseSecure)
        {
            try { SecureStorage.Default.Remove(key); }
            catch { DemoteToPreferences(); }
        }
        // Same re-check as SetAsync. No probe is needed here because null counts as secure.
        if (!UseSecure) Preferences.Default.Remove(key);
    }
}
