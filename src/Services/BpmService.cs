using Microsoft.Maui.Storage;

namespace Nuages.Services;

/// <summary>Persistent per-track BPM cache: a JSON file in the app's data folder.</summary>
public class BpmService
{
    private static string CachePath => Path.Combine(FileSystem.AppDataDirectory, "bpm_cache.json");
    private readonly DebugLogService _log;
    private readonly Dictionary<long, int> _bpm;
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    public BpmService(DebugLogService log)
    {
        _log = log;
        _bpm = JsonDisk.TryLoad<Dictionary<long, int>>(CachePath, ex =>
            _log.Log($"BPM cache unreadable — {ex.Message}", LogLevel.Warning, LogSource.App)) ?? [];
    }

    public int Count { get { lock (_bpm) return _bpm.Count; } }
    public int? GetBpm(long trackId) { lock (_bpm) return _bpm.TryGetValue(trackId, out var b) ? b : null; }
    public bool HasBpm(long trackId) => GetBpm(trackId) is not null;

    public Task SetBpmAsync(long trackId, int bpm)
    {
        lock (_bpm) _bpm[trackId] = bpm;
        return SaveAsync();
    }

    public Task ClearAllAsync()
    {
        lock (_bpm) _bpm.Clear();
        return SaveAsync();
    }

    // The analysis of everything writes once per track, off the UI thread.
    private async Task SaveAsync()
    {
        await _saveLock.WaitAsync();
        try
        {
            Dictionary<long, int> copy;
            lock (_bpm) copy = new(_bpm);
            await Task.Run(() => JsonDisk.TrySave(CachePath, copy, ex =>
                _log.Log($"BPM cache not saved — {ex.Message}", LogLevel.Warning, LogSource.App)));
        }
        finally { _saveLock.Release(); }
    }
}
