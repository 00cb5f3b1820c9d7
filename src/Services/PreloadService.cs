using Microsoft.Maui.Storage;

namespace Nuages.Services;

/// <summary>
/// When the current track changes, fetches the lyrics of the next tracks of the queue and, while
/// Enabled, downloads those tracks ahead of time so they start at once.
/// </summary>
public class PreloadService
{
    private const string EnabledKey = "preload_enabled";
    private const int Ahead = 2;

    private readonly PlayerService _player;
    private readonly CacheService _cache;
    private readonly LyricsService _lyrics;
    private readonly DebugLogService _log;
    private long? _lastTrackId;

    public PreloadService(PlayerService player, CacheService cache, LyricsService lyrics, DebugLogService log)
    {
        _player = player;
        _cache = cache;
        _lyrics = lyrics;
        _log = log;
        _player.StateChanged += OnStateChanged;
    }

    public bool Enabled
    {
        get => Preferences.Default.Get(EnabledKey, false);
        set => Preferences.Default.Set(EnabledKey, value);
    }

    private void OnStateChanged()
    {
        // StateChanged also fires for play/pause and position; only a new track starts a pass.
        var current = _player.CurrentTrack;
        if (current is null || current.Id == _lastTrackId) return;
        _lastTrackId = current.Id;
        var queue = _player.Queue;
        var next = queue.Skip(_player.QueueIndex + 1).Take(Ahead).ToList();
        if (next.Count > 0) _ = Task.Run(() => PreloadAsync(next));
    }

    private async Task PreloadAsync(List<Track> tracks)
    {
        foreach (var track in tracks)
        {
            // Lyrics are small and always prefetched, whatever the setting says.
            try { await _lyrics.GetLyricsAsync(track, track.Duration / 1000.0); }
            catch { }
            if (!Enabled || _cache.IsCached(track.Id) || _cache.IsDownloading(track.Id)) continue;
            try
            {
                var info = await _player.GetStreamUrlAsync(track.Id, downloadRequested: true, signalFailure: false);
                if (info is not null) await _cache.DownloadAsync(track, info);
            }
            catch (Exception ex)
            {
                _log.Log($"Preload: {track.Id} failed — {ex.Message}", LogLevel.Warning, LogSource.App);
            }
        }
    }
}
