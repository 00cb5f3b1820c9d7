using System.Net.Http.Json;
using Microsoft.Maui.Storage;

namespace Nuages.Services;

/// <summary>
/// The queue and the playback state the players push, plus stream resolution. The player bar
/// does the actual playing: it reloads whenever CurrentTrack changes.
/// </summary>
public class PlayerService
{
    private const string ApiV2Base = "https://api-v2.soundcloud.com";

    // Preset prefixes from best to lowest, so "mp3" also matches presets like mp3_0_0.
    private static readonly string[] BestFirst = ["aac_160", "aac_96", "mp3", "opus"];
    private static readonly string[] LowestFirst = ["opus", "aac_96", "mp3", "aac_160"];

    private readonly HttpClient _http = SharedHttp.Api;
    private readonly AuthService _auth;
    private readonly TrackLikeService _likes;
    private readonly DebugLogService _log;
    private readonly IMediaSession _media;

    private List<Track> _queue = [];
    private int _index = -1;
    private long _drmTrackId;
    private double _volume = 0.8;

    public PlayerService(AuthService auth, TrackLikeService likes, DebugLogService log, IMediaSession media)
    {
        _auth = auth;
        _likes = likes;
        _log = log;
        _media = media;
        media.PlayRequested += () => RemoteCommandReceived?.Invoke(new(RemoteCommandKind.Play));
        media.PauseRequested += () => RemoteCommandReceived?.Invoke(new(RemoteCommandKind.Pause));
        media.NextRequested += () => RemoteCommandReceived?.Invoke(new(RemoteCommandKind.Next));
        media.PreviousRequested += () => RemoteCommandReceived?.Invoke(new(RemoteCommandKind.Previous));
        media.SeekRequested += s => RemoteCommandReceived?.Invoke(new(RemoteCommandKind.Seek, s));
    }

    public Track? CurrentTrack => _index >= 0 && _index < _queue.Count ? _queue[_index] : null;
    public bool IsPlaying { get; private set; }
    public bool IsLiked => CurrentTrack is { } t && _likes.IsLiked(t.Id);
    public IReadOnlyList<Track> Queue => _queue;
    public int QueueIndex => _index;
    public bool HasNext => _index < _queue.Count - 1;
    public bool HasPrevious => _index > 0;
    public double Duration { get; private set; }
    public double Position { get; private set; }

    /// <summary>A full-DRM stream plays outside the web audio graph, so EQ and visualizer are off.</summary>
    public bool AudioFxUnavailable => CurrentTrack is { } t && (t.IsFullDrm || t.Id == _drmTrackId);

    public AudioQuality AudioQuality
    {
        get => Preferences.Default.Get("audio_quality", AudioQuality.Auto);
        set => Preferences.Default.Set("audio_quality", value);
    }

    public bool SkipDrm
    {
        get => Preferences.Default.Get("skip_drm", false);
        set => Preferences.Default.Set("skip_drm", value);
    }

    public bool BackgroundPlaybackEnabled => Preferences.Default.Get("background_playback", true);

    public event Action? StateChanged;
    public event Action<RemoteCommand>? RemoteCommandReceived;
    public event Action<double>? SeekRequested;

    public async Task ToggleLikeAsync()
    {
        if (CurrentTrack is not { } t) return;
        await _likes.ToggleAsync(t.Id, IsLiked, t.Title);
        StateChanged?.Invoke();
    }

    public void RequestSeek(double seconds)
    {
        Position = seconds;
        SeekRequested?.Invoke(seconds);
    }

    /// <summary>
    /// Resolves a playable (or downloadable) stream. A blocked track throws when
    /// <paramref name="signalFailure"/> is set, else gives null; a full-DRM track gives its
    /// encrypted stream and license token only when <paramref name="allowDrmFallback"/> is set,
    /// Skip DRM is off and it is not for a download (an encrypted stream can't be cached).
    /// </summary>
    public async Task<StreamPlaybackInfo?> GetStreamUrlAsync(long trackId, bool hqRequested = false, bool downloadRequested = false,
        bool signalFailure = true, bool allowDrmFallback = true)
    {
        var track = await GetJsonAsync<Track>($"{ApiV2Base}/tracks/{trackId}");
        if (track is null) return null;

        var all = track.Media?.Transcodings?.Where(t => t.Url != null).ToList() ?? [];
        if (track.Policy == "BLOCK" || all.Count == 0)
        {
            _log.Log($"Player: track {trackId} is blocked (policy {track.Policy})", LogLevel.Warning, LogSource.App);
            return signalFailure ? throw new StreamUnavailableException("This track isn't available in your country") : null;
        }

        if (track.IsFullDrm && (SkipDrm || downloadRequested || !allowDrmFallback))
        {
            _log.Log($"Player: full-DRM track {trackId} skipped", LogLevel.Verbose, LogSource.App);
            return null;
        }

        // The whole track beats the 30 s preview, which is all an account without GO+ is offered.
        if (all.Any(t => !t.Snipped)) all = all.Where(t => !t.Snipped).ToList();
        var order = (hqRequested ? AudioQuality.Aac160 : AudioQuality) switch
        {
            AudioQuality.DataSaver or AudioQuality.Opus64 => LowestFirst,
            AudioQuality.Aac96 => ["aac_96", "aac_160", "mp3", "opus"],
            AudioQuality.Mp3_128 => ["mp3", "aac_160", "aac_96", "opus"],
            _ => BestFirst,
        };
        int Rank(Transcoding t)
        {
            var i = Array.FindIndex(order, p => t.Preset?.StartsWith(p) == true);
            return i < 0 ? order.Length : i;
        }
        // For the same preset, a download takes the single file and playback takes HLS.
        var pick = all.OrderBy(Rank).ThenBy(t => (t.Format?.Protocol == "progressive") == downloadRequested ? 0 : 1).First();
        if (pick.Snipped) _log.Log($"Player: track {trackId} — preview only", LogLevel.Verbose, LogSource.App);

        var sep = pick.Url!.Contains('?') ? '&' : '?';
        var resolved = await GetJsonAsync<ResolvedStream>($"{pick.Url}{sep}track_authorization={Uri.EscapeDataString(track.TrackAuthorization ?? "")}");
        if (resolved?.Url is null) return null;

        var protocol = pick.Format?.Protocol;
        if (!downloadRequested && protocol is "ctr-encrypted-hls" or "cbc-encrypted-hls") _drmTrackId = trackId;
        _log.Log($"Player: stream {trackId} {pick.Preset}/{protocol}", LogLevel.Verbose, LogSource.App);
        return new StreamPlaybackInfo(resolved.Url, protocol, resolved.LicenseAuthToken);
    }

    public Task LoadTrackAsync(Track track, List<Track> queue, int index = 0)
    {
        _queue = queue.ToList();
        // A queue that doesn't hold the track at index (or at all) still plays that track.
        if (index < 0 || index >= _queue.Count || _queue[index].Id != track.Id)
            index = _queue.FindIndex(t => t.Id == track.Id);
        if (index < 0) _queue.Insert(index = 0, track);
        return GoToAsync(index, 1);
    }

    public Task LoadNextAsync() => HasNext ? GoToAsync(_index + 1, 1) : Task.CompletedTask;

    /// <summary>More than 3 s in (or at the top of the queue), previous restarts the track.</summary>
    public Task LoadPreviousAsync()
    {
        if (Position > 3 || !HasPrevious)
        {
            RequestSeek(0);
            return Task.CompletedTask;
        }
        return GoToAsync(_index - 1, -1);
    }

    public Task PlayAtIndexAsync(int index) => GoToAsync(index, 1);

    public bool AddToQueue(Track track)
    {
        if (_queue.Any(t => t.Id == track.Id)) return false;
        _queue.Add(track);
        StateChanged?.Invoke();
        return true;
    }

    /// <summary>Puts the track right after the current one, moving it there if already queued.</summary>
    public void PlayNext(Track track)
    {
        if (CurrentTrack?.Id == track.Id) return;
        var at = _queue.FindIndex(t => t.Id == track.Id);
        if (at >= 0)
        {
            _queue.RemoveAt(at);
            if (at < _index) _index--;
        }
        _queue.Insert(_index + 1, track);
        StateChanged?.Invoke();
    }

    /// <summary>The playing track stays; removing an earlier one shifts the current index.</summary>
    public void RemoveFromQueue(int index)
    {
        if (index < 0 || index >= _queue.Count || index == _index) return;
        _queue.RemoveAt(index);
        if (index < _index) _index--;
        StateChanged?.Invoke();
    }

    public void MoveUp(int index) => Swap(index, index - 1);

    public void MoveDown(int index) => Swap(index, index + 1);

    public void ClearUpcoming()
    {
        if (!HasNext) return;
        _queue.RemoveRange(_index + 1, _queue.Count - _index - 1);
        StateChanged?.Invoke();
    }

    public void SetPlaybackState(bool playing)
    {
        IsPlaying = playing;
        _media.SetPlaybackState(playing, Position, Duration);
        StateChanged?.Invoke();
    }

    /// <summary>Called a few times a second, so it raises no StateChanged.</summary>
    public void UpdatePosition(double position, double duration)
    {
        Position = position;
        if (duration > 0) Duration = duration;
    }

    public void SetVolume(double volume) => _volume = volume;

    public void SetBackgroundPlaybackEnabled(bool enabled) => Preferences.Default.Set("background_playback", enabled);

    /// <summary>Makes index current; with Skip DRM on, full-DRM tracks are passed over in the direction of travel.</summary>
    private Task GoToAsync(int index, int step)
    {
        while (SkipDrm && index >= 0 && index + step >= 0 && index + step < _queue.Count && _queue[index].IsFullDrm)
            index += step;
        if (index < 0 || index >= _queue.Count) return Task.CompletedTask;
        _index = index;
        var t = _queue[index];
        Position = 0;
        Duration = t.Duration / 1000.0;
        _media.Update(new MediaSessionMetadata(t.Title, t.User?.Username, t.ArtworkUrl, Duration));
        StateChanged?.Invoke();
        return Task.CompletedTask;
    }

    private void Swap(int a, int b)
    {
        if (a < 0 || b < 0 || a >= _queue.Count || b >= _queue.Count) return;
        (_queue[a], _queue[b]) = (_queue[b], _queue[a]);
        if (_index == a) _index = b;
        else if (_index == b) _index = a;
        StateChanged?.Invoke();
    }

    private async Task<T?> GetJsonAsync<T>(string url)
    {
        using var req = await _auth.TryBuildAnyV2RequestAsync(url);
        if (req is null) return default;
        using var resp = await _http.SendAsync(req);
        if (resp.IsSuccessStatusCode) return await resp.Content.ReadFromJsonAsync<T>();
        _log.Log($"Player: HTTP {(int)resp.StatusCode} for {url.Split('?')[0]}", LogLevel.Warning, LogSource.App);
        return default;
    }

    private sealed record ResolvedStream(string? Url, string? LicenseAuthToken);
}
