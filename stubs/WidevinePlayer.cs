// Stand-in for the Widevine bridge (the native DRM player on Linux), which can't be had here.
// It plays nothing: IsSupported is false, PlayAsync raises Failed, the rest does nothing.
// Compiled into the app by src/Nuages.csproj.
using Nuages.Services;

namespace Nuages;

public sealed class WidevinePlayer : IFairPlayPlayer
{
    public event Action<double, double>? TimeChanged;
    public event Action<bool>? PlayingChanged;
    public event Action? Ended;
    public event Action<string>? Failed;
    public event Action<string, object?[]>? JsInvokeRequested;

    public bool IsSupported => false;

    public Task PlayAsync(string url, string licenseToken)
    {
        Failed?.Invoke("no Widevine module on this system");
        return Task.CompletedTask;
    }

    public void Play() { }
    public void Pause() { }
    public void Stop() { }
    public void SeekTo(double seconds) { }
    public void SetVolume(double volume) { }
}
