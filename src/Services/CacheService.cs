using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Maui.Storage;

namespace Nuages.Services;

public class CacheService : IDisposable
{
    // The index is encrypted-at-rest too, so titles/artists never touch
    // disk as readable JSON. v2 holds the new {id,"file","iv"} format; the legacy
    // plaintext cache_index.json + audio files are deleted on first run.
    public record CachedTrack(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("filePath")] string FilePath,  // holds the .enc blob
        [property: JsonPropertyName("title")] string Title,
        [property: JsonPropertyName("artist")] string Artist,
        [property: JsonPropertyName("artworkUrl")] string ArtworkUrl,
        [property: JsonPropertyName("cachedAt")] DateTime CachedAt,
        [property: JsonPropertyName("iv")] string Iv = "",          // base64 AES-CTR IV
        [property: JsonPropertyName("mime")] string Mime = "audio/mpeg",
        [property: JsonPropertyName("size")] long SizeBytes = 0,    // encrypted blob size
        [property: JsonPropertyName("lastAccess")] DateTime LastAccess = default,
        [property: JsonPropertyName("isLiked")] bool? IsLiked = null,
        [property: JsonPropertyName("playlists")] List<PlaylistRef>? Playlists = null);

    public record PlaylistRef(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("title")] string Title);

    /// <summary>
    /// Fires after any cache state change (download progress, completion, eviction)
    /// so open views can refresh their cached/downloading badges live.
    /// </summary>
    public event Action? CacheChanged;

    /// <summary>
    /// Fires on every download progress tick with the affected track id, so a
    /// track page can repaint its ring without subscribing to every cache change.
    /// </summary>
    public event Action<long>? TrackProgressChanged;

    /// <summary>
    /// The track currently loaded in the player. Pinned so a download in flight
    /// past the budget can never evict the track that's playing right now.
    /// </summary>
    public long? PinnedTrackId { get; set; }

    /// <summary>
    /// Static, so at most 3 downloads run at once across every instance.
    /// </summary>
    private static readonly SemaphoreSlim DownloadThrottle = new(3, 3);

    // Paces cache downloads' stream resolves: a burst trips the API's 429.
    private static readonly TimeSpan StreamResolveMinInterval = TimeSpan.FromMilliseconds(500);
    private static DateTime _lastStreamResolveUtc = DateTime.MinValue;
    private static readonly object StreamResolveLock = new();

    private string CacheDir => Path.Combine(FileSystem.AppDataDirectory, "audio_cache");
    private string IndexPath => Path.Combine(CacheDir, IndexFileName);
    private const string IndexFileName = "cache_index_v2.enc";  // v1 was plaintext JSON
    private const string LegacyIndexFileName = "cache_index.json";  // v1, deleted on migrate
    /// <summary>
    /// 2^31 bytes, which is 2 GiB.
    /// </summary>
    private const long MaxCacheBytes = 2_147_483_648;  // 2GB

    private readonly HttpClient _http = new();
    private readonly Dictionary<long, CachedTrack> _index = new();
    private readonly Dictionary<long, double> _progress = new();
    private readonly SemaphoreSlim _indexWriteGate = new(1, 1);
    private readonly IAudioServer _server;
    private readonly ToastService _toast;
    private readonly DebugLogService _log;
    private readonly DeviceKeyService _keys;

    public CacheService(IAudioServer server, ToastService toast, DebugLogService log, DeviceKeyService keys)
    {
        _server = server;
        _toast = toast;
        _log = log;
        _keys = keys;
        // Init is not awaited. Until it finishes the index is empty and IsCached returns false,
        // and CacheChanged fires once loading completes.
        _ = InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            // Runs before the index is read, because a legacy wipe deletes every file in the cache
            // directory, including any v2 index.
            MigrateLegacyCache();

            var key = await _keys.GetKeyAsync();
            if (File.Exists(IndexPath))
            {
                var json = SecureBlob.Decrypt(await File.ReadAllBytesAsync(IndexPath), key);
                // A blob that fails to decrypt yields null, and the cache starts empty instead of
                // throwing.
                var dict = json == null ? null : JsonSerializer.Deserialize<Dictionary<long, CachedTrack>>(json);
                if (dict != null)
                    foreach (var (id, track) in dict)
                        // Drop index entries whose blob is gone (evicted/cleared).
                        if (File.Exists(track.FilePath))
                            _index[id] = track;
            }

            // Give the server the per-track file + iv so it can serve them.
            foreach (var (id, track) in _index)
                RegisterWithServer(id, track);

            _log.Log($"Cache: loaded {_index.Count} encrypted track(s)", LogLevel.Verbose, LogSource.App);
            CacheChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _log.Log("Cache: init failed — " + ex.Message, LogLevel.Warning, LogSource.App);
        }
    }

    private void MigrateLegacyCache()
    {
        // Rolling out encryption — the v1 plaintext cache (index + audio)
        // is wiped rather than migrated.
        if (!File.Exists(Path.Combine(CacheDir, LegacyIndexFileName))) return;
        try
        {
            foreach (var file in Directory.EnumerateFiles(CacheDir))
                try { File.Delete(file); } catch { }
            _log.Log("Cache: cleared legacy plaintext cache for the encrypted v2 store", LogLevel.Verbose, LogSource.App);
        }
        catch (Exception ex)
        {
            _log.Log("Cache: legacy migration failed — " + ex.Message, LogLevel.Warning, LogSource.App);
        }
    }

    private void RegisterWithServer(long id, CachedTrack t)
    {
        try
        {
            _server.Register(id, t.FilePath, Convert.FromBase64String(t.Iv), t.Mime);
        }
        catch (Exception ex)
        {
            _log.Log($"Cache: server register failed for {id} — {ex.Message}", LogLevel.Warning, LogSource.App);
        }
    }

    public bool IsCached(long id) => _index.ContainsKey(id);

    public bool IsDownloading(long id) => _progress.ContainsKey(id);

    public double GetProgress(long id) => _progress.TryGetValue(id, out var p) ? p : 0;

    /// <summary>
    /// Returns a loopback URL the player can stream from, or null when the track
    /// isn't cached. "Not cached" is the only safe fallback — the audio server
    /// never serves a file it can't decrypt.
    /// </summary>
    public string? GetCachedUrl(long trackId)
    {
        // A missing file is healed lazily: the entry is dropped, the server forgets it and the
        // index is re-saved.
        if (!_index.TryGetValue(trackId, out var track)) return null;
        if (!File.Exists(track.FilePath))
        {
            // Index entry went stale (deleted out from under us) — heal lazily.
            _index.Remove(trackId);
            _server.Unregister(trackId);
            SaveIndex();
            return null;
        }
        return _server.GetUrl(trackId);
    }

    public string? GetCachedFilePath(long trackId)
    {
        // Returns the encrypted blob path, not playable audio.
        return _index.TryGetValue(trackId, out var track) && File.Exists(track.FilePath) ? track.FilePath : null;
    }

    /// <summary>Decrypts a cached track to memory (artwork + transcode work);
    /// plaintext audio never lands on disk.</summary>
    public async Task<byte[]?> ReadDecryptedAsync(long trackId)
    {
        if (!_index.TryGetValue(trackId, out var track) || !File.Exists(track.FilePath)) return null;
        try
        {
            var key = await _keys.GetKeyAsync();
            var iv = Convert.FromBase64String(track.Iv);
            await using var fs = File.OpenRead(track.FilePath);
            using var dec = new AesCtrStream(fs, key, iv, leaveOpen: true);
            using var ms = new MemoryStream();
            await dec.CopyToAsync(ms);
            return ms.ToArray();
        }
        catch (Exception ex)
        {
            _log.Log($"Cache: decrypt read failed for {trackId} — {ex.Message}", LogLevel.Warning, LogSource.App);
            return null;
        }
    }

    public void Touch(long trackId)
    {
        if (!_index.TryGetValue(trackId, out var track)) return;
        // Records are immutable, so the dictionary entry is replaced with a modified copy.
        _index[trackId] = track with { LastAccess = DateTime.UtcNow };
        SaveIndex();
    }

    public IReadOnlyList<CachedTrack> GetAllCached()
    {
        return _index.Values
            .Where(t => File.Exists(t.FilePath))
            .OrderByDescending(t => t.CachedAt)
            .ToList();
    }

    public long GetTotalDiskUsage()
    {
        long total = 0;
        // The encrypted index file's own size is counted alongside the blobs.
        try { if (File.Exists(IndexPath)) total += new FileInfo(IndexPath).Length; } catch { }
        foreach (var track in _index.Values)
            total += track.SizeBytes;
        return total;
    }

    public bool? GetLikedState(long trackId)
    {
        return _index.TryGetValue(trackId, out var track) ? track.IsLiked : null;
    }

    public void SetLikedState(long trackId, bool isLiked)
    {
        if (!_index.TryGetValue(trackId, out var track)) return;
        _index[trackId] = track with { IsLiked = isLiked };
        SaveIndex();
    }

    /// <summary>
    /// Ground the local cache's guessed like-flags against the account's truth:
    /// every cached track in the given (complete) liked-id set is liked, every
    /// other cached track is not. This is what self-heals flags poisoned by a
    /// silently-failed resolve fetch — the "My Likes" icon trusts them and asks
    /// the server for only the intersection. Unknown flags are resolved too.
    /// </summary>
    public void SyncLikedStates(HashSet<long> serverLikedIds)
    {
        var changed = false;
        foreach (var (id, track) in _index)
        {
            var serverLiked = serverLikedIds.Contains(id);
            // A null flag never equals a bool, so unknown flags are always overwritten here.
            if (track.IsLiked == serverLiked) continue;
            _index[id] = track with { IsLiked = serverLiked };
            changed = true;
        }
        if (changed) SaveIndex();
    }

    public async Task DownloadAsync(Track track, StreamPlaybackInfo info, PlaylistRef? source = null)
    {
        // An already-cached track still picks up the playlist tag from this request.
        if (IsCached(track.Id))
        {
            if (source != null) AddPlaylistTag(track.Id, source);
            return;
        }
        // Skips a second download of a track whose progress entry already exists. The entry is made
        // here, before the waits below, so a request arriving meanwhile stops at this check.
        if (IsDownloading(track.Id)) return;
        _progress[track.Id] = 0;

        await DownloadThrottle.WaitAsync();
        try
        {
            // Paced on top of the busy gate: bursts of stream resolves are what trip
            // the API's 429 rate limit.
            await ThrottleStreamResolveAsync();

            // Segmented playlists are detected by URL shape only. Everything else is fetched as a
            // single file.
            if (info.Url.Contains(".m3u8") || info.Url.Contains("/playlist"))
                await DownloadHlsAsync(track, info.Url, source);
            else
                await DownloadProgressiveAsync(track, info.Url, source);
        }
        finally { _progress.Remove(track.Id); DownloadThrottle.Release(); }
    }

    public void AddPlaylistTag(long trackId, PlaylistRef tag)
    {
        if (!_index.TryGetValue(trackId, out var track)) return;
        // The tag list is copied so the previous record's list is not mutated. A tag whose
        // playlist id is already present is ignored.
        var tags = track.Playlists == null ? new List<PlaylistRef>() : [.. track.Playlists];
        if (tags.Any(p => p.Id == tag.Id)) return;
        tags.Add(tag);
        _index[trackId] = track with { Playlists = tags };
        SaveIndex();
        CacheChanged?.Invoke();
    }

    /// <summary>
    /// Paces stream resolves across all downloads to at least 500 ms apart. A caller that arrives
    /// too early reserves the next free slot before it waits, so callers queue up spaced out. For
    /// example, with the last resolve at t=0, a call at t=200 ms waits 300 ms and reserves t=500. A
    /// call at t=250 ms then sees since = -250 ms, waits 750 ms and runs at t=1000.
    /// </summary>
    private static async Task ThrottleStreamResolveAsync()
    {
        TimeSpan wait;
        lock (StreamResolveLock)
        {
            var since = DateTime.UtcNow - _lastStreamResolveUtc;
            if (since >= StreamResolveMinInterval)
            {
                _lastStreamResolveUtc = DateTime.UtcNow;
                return;
            }
            wait = StreamResolveMinInterval - since;
            _lastStreamResolveUtc = DateTime.UtcNow + wait;
        }
        if (wait > TimeSpan.Zero) await Task.Delay(wait);
    }

    private async Task DownloadProgressiveAsync(Track track, string streamUrl, PlaylistRef? source = null)
    {
        // Setting progress first makes IsDownloading true and shows the badge. The finally block
        // always removes it.
        _progress[track.Id] = 0;
        CacheChanged?.Invoke();
        Directory.CreateDirectory(CacheDir);

        var encPath = Path.Combine(CacheDir, $"{track.Id}.enc");
        var iv = AesCtr.NewIv();

        try
        {
            var key = await _keys.GetKeyAsync();
            // The stream itself is encrypted as it lands — plaintext audio never
            // touches disk; the server decrypts on serve.
            using var ctr = new AesCtr(key, iv);
            using var resp = await _http.GetAsync(streamUrl, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();

            // A missing Content-Length becomes -1, which disables percentage reporting.
            var total = resp.Content.Headers.ContentLength ?? -1;
            await using var src = await resp.Content.ReadAsStreamAsync();
            await using var dest = File.Create(encPath);

            var buf = new byte[65536];
            long done = 0;
            int read, lastPct = -1;
            while ((read = await src.ReadAsync(buf)) > 0)
            {
                // CTR keystream position is the absolute byte offset, so each chunk must be
                // encrypted at the running offset `done` before `done` advances. Reusing offset 0
                // per chunk would make the blob undecryptable past the first 64 KB.
                ctr.Apply(buf, 0, read, done);
                await dest.WriteAsync(buf.AsMemory(0, read));
                done += read;
                if (total > 0)
                {
                    // Progress is only reported when the integer percent changes (3 MB of 10 MB
                    // gives 30), limiting events to about 101 per track. Without a Content-Length,
                    // total is -1 and no ticks fire at all.
                    var pct = (int)(done * 100 / total);
                    if (pct != lastPct)
                    {
                        lastPct = pct;
                        _progress[track.Id] = (double)done / total;
                        TrackProgressChanged?.Invoke(track.Id);
                    }
                }
            }

            // CTR keeps the ciphertext the same length as the plaintext, so the byte count read is
            // the blob size used for the budget.
            Commit(track, encPath, iv, "audio/mpeg", done, source);
        }
        catch
        {
            // The partial blob is removed and nothing was added to the index, so a failed download
            // leaves no entry behind.
            try { File.Delete(encPath); } catch { }
            ToastFail(track);
        }
        finally
        {
            _progress.Remove(track.Id);
            CacheChanged?.Invoke();
        }
    }

    private async Task DownloadHlsAsync(Track track, string m3u8Url, PlaylistRef? source = null)
    {
        _progress[track.Id] = 0;
        CacheChanged?.Invoke();
        Directory.CreateDirectory(CacheDir);

        var encPath = Path.Combine(CacheDir, $"{track.Id}.enc");

        try
        {
            int lastPct = -1;
            var progress = new Progress<double>(p =>
            {
                var pct = (int)(p * 100);
                if (pct == lastPct) return;
                lastPct = pct;
                _progress[track.Id] = p;
                TrackProgressChanged?.Invoke(track.Id);
            });

            var result = await HlsMediaAssembler.AssembleAsync(_http, m3u8Url, progress);
            // DRM and empty results return without Commit or a failure toast. The finally block
            // still clears the progress entry.
            if (result != null && result.IsDrm)
            {
                _log.Log($"Cache: track {track.Id} is DRM-protected (PlayReady/Widevine) — skipped", LogLevel.Verbose, LogSource.App);
                return;
            }
            if (result == null || result.Data.Length == 0)
            {
                _log.Log($"Cache: track {track.Id} — HLS assembly returned no data", LogLevel.Warning, LogSource.App);
                return;
            }

            var key = await _keys.GetKeyAsync();
            var iv = AesCtr.NewIv();
            var data = result.Data;
            // The whole assembled buffer is encrypted in place on a worker thread, so result.Data
            // holds ciphertext afterwards.
            await Task.Run(() =>
            {
                using var ctr = new AesCtr(key, iv);
                ctr.Apply(data, 0, data.Length, 0);
                File.WriteAllBytes(encPath, data);
            });

            Commit(track, encPath, iv, result.MimeType, data.Length, source);
        }
        catch (Exception ex)
        {
            try { File.Delete(encPath); } catch { }
            _log.Log("Cache: HLS download failed — " + ex.Message, LogLevel.Warning, LogSource.App);
            ToastFail(track);
        }
        finally
        {
            _progress.Remove(track.Id);
            CacheChanged?.Invoke();
        }
    }

    private void Commit(Track track, string encPath, byte[] iv, string mime, long size, PlaylistRef? source = null)
    {
        var cached = new CachedTrack(
            Id: track.Id,
            FilePath: encPath,
            Title: track.Title ?? "",
            Artist: track.User?.Username ?? "",
            ArtworkUrl: track.ArtworkUrl,
            CachedAt: DateTime.UtcNow,
            Iv: Convert.ToBase64String(iv),
            Mime: mime,
            SizeBytes: size,
            LastAccess: DateTime.UtcNow,
            IsLiked: null,
            Playlists: source != null ? new List<PlaylistRef> { source } : null);
        // Order matters: the entry must be indexed and registered before EnsureBudget, which may
        // evict other tracks and re-save the index.
        _index[track.Id] = cached;
        RegisterWithServer(track.Id, cached);
        SaveIndex();
        EnsureBudget();
        _toast.Show($"Downloaded" + (track.Title is { Length: > 0 } ? ": " + Strings.Truncate(track.Title, 40) : ""), "⬇", duration: 5000);
    }

    private void ToastFail(Track track)
    {
        _toast.Show($"Download failed" + (track.Title is { Length: > 0 } ? ": " + Strings.Truncate(track.Title, 40) : ""), "⚠", duration: 4000);
    }

    public void RemoveTrack(long trackId)
    {
        if (_index.TryGetValue(trackId, out var track))
        {
            // A failed file delete is ignored. The entry is still removed from the index and the
            // server.
            try { File.Delete(track.FilePath); } catch { }
            _index.Remove(trackId);
            _server.Unregister(trackId);
            SaveIndex();
            CacheChanged?.Invoke();
        }
    }

    private void EnsureBudget()
    {
        // The budget counts only blob sizes. The index file is not included, unlike
        // GetTotalDiskUsage.
        var total = 0L;
        foreach (var track in _index.Values) total += track.SizeBytes;

        if (total <= MaxCacheBytes) return;

        // The playing track and any track still downloading are never evicted. A default
        // LastAccess falls back to CachedAt, so untouched tracks are ordered by download time.
        var candidates = _index.Values
            .Where(t => t.Id != PinnedTrackId && !_progress.ContainsKey(t.Id))
            .OrderBy(t => t.LastAccess == default ? t.CachedAt : t.LastAccess)
            .ToList();

        foreach (var track in candidates)
        {
            // Eviction stops as soon as the total fits. The track just committed has the newest
            // LastAccess, so it goes last.
            if (total <= MaxCacheBytes) break;
            total -= track.SizeBytes;
            // 2_147_483_648 / 1_048_576 = 2048 MB.
            _log.Log($"Cache: evicting {track.Id} ({track.Title}) — over {MaxCacheBytes / 1_048_576}MB budget", LogLevel.Verbose, LogSource.App);
            RemoveTrack(track.Id);
        }
    }

    private void SaveIndex()
    {
        byte[] json;
        try { json = JsonSerializer.SerializeToUtf8Bytes(_index); }
        catch (Exception ex)
        {
            _log.Log("Cache: serialize index failed — " + ex.Message, LogLevel.Warning, LogSource.App);
            return;
        }
        // Serializing synchronously captures the index as it is now. The encrypted write runs
        // later, after the writes queued before it, and is not awaited; failures are only logged.
        _ = WriteIndexAsync(json);
    }

    private async Task WriteIndexAsync(byte[] json)
    {
        // One write at a time, in the order SaveIndex took the snapshots, so the newest lands last.
        await _indexWriteGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var key = await _keys.GetKeyAsync().ConfigureAwait(false);
            var blob = SecureBlob.Encrypt(json, key);
            Directory.CreateDirectory(CacheDir);
            await File.WriteAllBytesAsync(IndexPath, blob).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Log("Cache: save index failed — " + ex.Message, LogLevel.Warning, LogSource.App);
        }
        finally { _indexWriteGate.Release(); }
    }

    public void Dispose() { _http.Dispose(); _server.Dispose(); }
}
