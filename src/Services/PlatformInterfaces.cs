namespace Nuages.Services;

/// <summary>Opens the authorize URL in a browser and waits for the nuages://callback URL.</summary>
public interface IOAuthProvider
{
    Task<(Uri CallbackUri, string CodeVerifier, string Nonce)> AuthenticateAsync(Uri authUrl, CancellationToken ct = default);
}

/// <summary>The OS media controls (media keys, lock screen).</summary>
public interface IMediaSession
{
    void Update(MediaSessionMetadata metadata);
    void SetPlaybackState(bool isPlaying, double position, double duration);
    void Clear();
    event Action PlayRequested;
    event Action PauseRequested;
    event Action NextRequested;
    event Action PreviousRequested;
    event Action<double> SeekRequested;
}

/// <summary>Loopback server for downloaded tracks (decrypted on the fly) and proxied streams.</summary>
public interface IAudioServer : IDisposable
{
    void Register(long trackId, string filePath, byte[] iv, string mime);
    void Unregister(long trackId);
    string? GetUrl(long trackId);
    string? RegisterStreamProxy(long trackId, string url, bool ctrDecrypt);
}

/// <summary>Native DRM player: FairPlay on Apple platforms, Widevine on Linux.</summary>
public interface IFairPlayPlayer
{
    event Action<double, double> TimeChanged;
    event Action<bool> PlayingChanged;
    event Action Ended;
    event Action<string> Failed;
    event Action<string, object?[]> JsInvokeRequested;
    bool IsSupported { get; }
    Task PlayAsync(string url, string licenseToken);
    void Play();
    void Pause();
    void Stop();
    void SeekTo(double seconds);
    void SetVolume(double volume);
}
