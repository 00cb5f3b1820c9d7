// Linux versions of the Maui types the app calls (application, main thread, clipboard, device, connectivity, storage).
#nullable disable
namespace Microsoft.Maui.Controls
{
    using System;

    /// <summary>
    /// Replacement for Microsoft.Maui.Controls.Application on Linux. Only <see cref="Quit"/>
    /// is provided.
    /// </summary>
    public sealed class Application
    {
        /// <summary>
        /// Shut the process down through <see cref="QuitAction"/>, which defaults to
        /// Environment.Exit(0).
        /// </summary>
        public void Quit() => QuitAction();

        /// <summary>
        /// Hook a host can replace with its own shutdown. Defaults to plain Environment.Exit
        /// so Quit() always works.
        /// </summary>
        public static Action QuitAction { get; set; } = () => Environment.Exit(0);

        public static Application Current { get; } = new();
    }
}
namespace Microsoft.Maui.ApplicationModel
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Replacement for Microsoft.Maui.ApplicationModel.MainThread on Linux. Work runs
    /// inline unless a host installs a marshalling delegate via Init.
    /// </summary>
    public static class MainThread
    {
        private static Action<Action> _post;

        /// <summary>Host hook: provide a marshalling delegate.</summary>
        public static void Init(Action<Action> post) => _post = post;

        public static bool IsMainThread => _post is null;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (_post is { } post) post(action);
            else action();
        }

        public static Task InvokeOnMainThreadAsync(Action action)
        {
            BeginInvokeOnMainThread(action);
            return Task.CompletedTask;
        }

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func) => Task.FromResult(func());

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) => funcTask();

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask) => funcTask();
    }
}
namespace Microsoft.Maui.ApplicationModel.DataTransfer
{
    using System.Diagnostics;
    using System.Threading.Tasks;

    public interface IClipboard
    {
        Task SetTextAsync(string text);
    }

    public static class Clipboard
    {
        public static Task SetTextAsync(string text) => Default.SetTextAsync(text);

        /// <summary>Process-wide default Linux IClipboard.</summary>
        public static IClipboard Default { get; } = new LinuxClipboard();
    }

    internal sealed class LinuxClipboard : IClipboard
    {
        // wl-copy is the Wayland clipboard setter (part of wl-clipboard);
        // xclip is the X11 fallback. Wayland is tried first.
        public async Task SetTextAsync(string text)
        {
            foreach (var (bin, args) in new[] { ("wl-copy", ""), ("xclip", "-selection clipboard") })
            {
                try
                {
                    var psi = new ProcessStartInfo(bin, args)
                    {
                        RedirectStandardInput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                    };
                    using var p = Process.Start(psi);
                    if (p is null) continue;
                    await p.StandardInput.WriteAsync(text ?? "");
                    p.StandardInput.Close();
                    if (p.WaitForExit(2000) && p.ExitCode == 0) return;
                }
                catch
                {
                    // Try the next backend.
                }
            }
        }
    }
}
namespace Microsoft.Maui.Devices
{
    using System;

    public interface IDeviceInfo
    {
        string Model { get; }
        string Manufacturer { get; }
        string VersionString { get; }
        DevicePlatform Platform { get; }
        DeviceIdiom Idiom { get; }
    }

    /// <summary>
    /// Linux version of <c>Microsoft.Maui.Devices.DevicePlatform</c>.
    /// </summary>
    public readonly record struct DevicePlatform(string Name)
    {
        public static readonly DevicePlatform Android = new("Android");
        public static readonly DevicePlatform iOS = new("iOS");
        public static readonly DevicePlatform MacCatalyst = new("MacCatalyst");
        public static readonly DevicePlatform WinUI = new("WinUI");
        public static readonly DevicePlatform Tizen = new("Tizen");
        public static readonly DevicePlatform Unknown = new("Unknown");

        public static DevicePlatform Linux { get; } = new("Linux");

        public override string ToString() => Name;
    }

    public readonly record struct DeviceIdiom(string Name)
    {
        public static readonly DeviceIdiom Phone = new("Phone");
        public static readonly DeviceIdiom Tablet = new("Tablet");
        public static readonly DeviceIdiom Desktop = new("Desktop");
        public static readonly DeviceIdiom Unknown = new("Unknown");

        public override string ToString() => Name;
    }

    public static class DeviceInfo
    {
        public static IDeviceInfo Current { get; } = new LinuxDeviceInfo();
        public static DevicePlatform Platform => Current.Platform;
        public static string VersionString => Current.VersionString;
        public static DeviceIdiom Idiom => Current.Idiom;

        private sealed class LinuxDeviceInfo : IDeviceInfo
        {
            public DevicePlatform Platform => DevicePlatform.Linux;
            public DeviceIdiom Idiom => DeviceIdiom.Desktop;
            public string Model => "PC";
            public string Manufacturer => "Linux";
            public string VersionString { get; } = Environment.OSVersion.Version.ToString();
        }
    }
}
namespace Microsoft.Maui.Networking
{
    using System;

    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

    public sealed class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access) => NetworkAccess = access;
        public NetworkAccess NetworkAccess { get; }
    }

    public sealed class Connectivity
    {
        public static Connectivity Current { get; } = new();

        public NetworkAccess NetworkAccess =>
            System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()
                ? NetworkAccess.Internet
                : NetworkAccess.None;

        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        private Connectivity()
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (_, e) =>
                ConnectivityChanged?.Invoke(this,
                    new ConnectivityChangedEventArgs(e.IsAvailable ? NetworkAccess.Internet : NetworkAccess.None));
        }
    }
}
namespace Microsoft.Maui.Storage
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Linux replacement for Microsoft.Maui.Storage.FileSystem.
    /// App data lives in a "Nuages" folder under the user's application-data folder and
    /// the cache under the user's local application-data folder.
    /// </summary>
    public static class FileSystem
    {
        public static string AppDataDirectory { get; } = EnsureDir(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Nuages"));

        public static string CacheDirectory { get; } = EnsureDir(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Nuages", "cache"));

        private static string EnsureDir(string p)
        {
            Directory.CreateDirectory(p);
            return p;
        }
    }


    /// <summary>
    /// Linux replacement for Microsoft.Maui.Storage.Preferences.
    /// Backs the API with a JSON file preferences.json in <see cref="FileSystem.AppDataDirectory"/>
    /// so values survive across launches.
    /// </summary>
    public sealed class Preferences
    {
        public static Preferences Default { get; } = new();

        private readonly string _path = Path.Combine(FileSystem.AppDataDirectory, "preferences.json");
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Text.Json.JsonElement> _values;
        private readonly Lock _saveLock = new();

        private Preferences()
        {
            try
            {
                _values = File.Exists(_path)
                    ? new(System.Text.Json.JsonSerializer.Deserialize<
                            Dictionary<string, System.Text.Json.JsonElement>>(File.ReadAllText(_path)) ?? [])
                    : new();
            }
            catch
            {
                _values = new();
            }
        }

        public T Get<T>(string key, T defaultValue)
        {
            if (!_values.TryGetValue(key, out var raw)) return defaultValue;
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<T>(raw) ?? defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        public void Set<T>(string key, T value)
        {
            _values[key] = System.Text.Json.JsonSerializer.SerializeToElement(value);
            Save();
        }

        public void Remove(string key)
        {
            _values.TryRemove(key, out _);
            Save();
        }

        public bool ContainsKey(string key) => _values.ContainsKey(key);

        public void Clear()
        {
            _values.Clear();
            Save();
        }

        private void Save()
        {
            // Lock around the whole write so a flood of Set calls can't race each other
            // into a torn file — we ToDictionary inside the lock so the snapshot we
            // serialize is consistent with the file we end up with.
            lock (_saveLock)
            {
                try
                {
                    File.WriteAllText(_path, System.Text.Json.JsonSerializer.Serialize(_values.ToDictionary()));
                }
                catch
                {
                    // Best-effort persistence.
                }
            }
        }
    }


    /// <summary>
    /// Linux stand-in for Microsoft.Maui.Storage.SecureStorage. Proxies onto Preferences
    /// with a distinct prefix — values still survive across launches, just unencrypted.
    /// </summary>
    public sealed class SecureStorage
    {
        public static SecureStorage Default { get; } = new();
        private readonly Preferences _store = Preferences.Default;
        private const string Prefix = "secure__";

        public Task<string> GetAsync(string key) => Task.FromResult(_store.Get<string>(Prefix + key, null));
        public Task SetAsync(string key, string value) { _store.Set<string>(Prefix + key, value); return Task.CompletedTask; }
        public bool Remove(string key) { var present = _store.ContainsKey(Prefix + key); _store.Remove(Prefix + key); return present; }
        // Intentionally a no-op on Linux.
        public void RemoveAll() { }
    }
}
