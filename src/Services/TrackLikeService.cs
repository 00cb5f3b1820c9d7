using System.Net;
using System.Text.Json;
using Microsoft.Maui.Networking;

namespace Nuages.Services;

/// <summary>
/// The account's liked tracks and playlists as id sets, kept on disk so hearts show offline.
/// Likes toggled without a connection are queued and sent once the server answers again.
/// </summary>
public class TrackLikeService
{
    private const string Api = "https://api.soundcloud.com";
    private record PendingLike(long Id, bool Like);
    private record LikesCache(HashSet<long> Tracks, HashSet<long> Playlists, List<PendingLike> Pending);

    private readonly AuthService _auth;
    private readonly ToastService _toast;
    private readonly DebugLogService _log;
    private readonly CacheService _cache;
    private readonly Lock _gate = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private HashSet<long> _tracks = [];
    private HashSet<long> _playlists = [];
    private readonly List<PendingLike> _pending = [];
    private Task? _loading;
    // A failed load (offline) is retried on a later IsLiked after this time; a good one is not.
    private DateTime _nextLoad = DateTime.MinValue;

    private static string CachePath => Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "likes_cache.json");

    public TrackLikeService(AuthService auth, ToastService toast, DebugLogService log, CacheService cache)
    {
        _auth = auth;
        _toast = toast;
        _log = log;
        _cache = cache;
        if (JsonDisk.TryLoad<LikesCache>(CachePath) is { } c)
        {
            _tracks = c.Tracks;
            _playlists = c.Playlists;
            _pending.AddRange(c.Pending);
        }
        Connectivity.Current.ConnectivityChanged += (_, e) =>
        {
            if (e.NetworkAccess == NetworkAccess.Internet) { _nextLoad = DateTime.MinValue; EnsureLoaded(); }
        };
    }

    public event Action? StateChanged;

    public int PendingOpsCount { get { lock (_gate) return _pending.Count; } }

    public bool IsLiked(long trackId)
    {
        EnsureLoaded();
        lock (_gate) return _tracks.Contains(trackId);
    }

    public bool IsPlaylistLiked(long playlistId)
    {
        EnsureLoaded();
        lock (_gate) return _playlists.Contains(playlistId);
    }

    /// <summary>Returns the liked state the server confirmed (or, offline, the queued one).</summary>
    public async Task<bool> ToggleAsync(long trackId, bool wasLiked, string? title = null)
    {
        var like = !wasLiked;
        var name = Strings.Truncate(title, 40, "track");
        if (!Net.IsOnline) return Queue(trackId, like, name);
        try
        {
            // Older queued changes go first so the server sees them in order.
            await SendPendingAsync();
            var ok = await SendAsync($"tracks/{trackId}", like);
            if (!ok)
            {
                _toast.Show($"Couldn't {(like ? "like" : "unlike")}: {name}", "⚠️", 4000);
                return wasLiked;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException { StatusCode: null } or TaskCanceledException)
        {
            return Queue(trackId, like, name);
        }
        Apply(trackId, like);
        _toast.Show(like ? $"Liked: {name}" : $"Removed from likes: {name}", like ? "❤️" : "💔");
        return like;
    }

    public long GetDiskUsage() => JsonDisk.FileSize(CachePath);

    public void FlushDataCache()
    {
        JsonDisk.TryDeleteFile(CachePath);
        // The queue is the user's own changes, not a cache: it stays.
        if (PendingOpsCount > 0) Save();
        _nextLoad = DateTime.MinValue;
    }

    /// <summary>LibraryService reports a playlist like the server accepted.</summary>
    internal void SetPlaylistLiked(long playlistId, bool liked)
    {
        lock (_gate) { if (liked) _playlists.Add(playlistId); else _playlists.Remove(playlistId); }
        Save();
        StateChanged?.Invoke();
    }

    private bool Queue(long trackId, bool like, string name)
    {
        _log.Log($"Likes: offline, {(like ? "like" : "unlike")} of {trackId} queued", LogLevel.Info, LogSource.App);
        lock (_gate)
        {
            _pending.RemoveAll(p => p.Id == trackId);
            _pending.Add(new(trackId, like));
        }
        Apply(trackId, like);
        _nextLoad = DateTime.UtcNow.AddSeconds(30);
        _toast.Show($"Offline — {(like ? "like" : "unlike")} of {name} will be sent later", "📴", 4000);
        return like;
    }

    private void Apply(long trackId, bool like)
    {
        lock (_gate) { if (like) _tracks.Add(trackId); else _tracks.Remove(trackId); }
        _cache.SetLikedState(trackId, like);
        Save();
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Likes or unlikes "tracks/{id}" or "playlists/{id}" (LibraryService sends the latter). True when the
    /// server holds the asked state; a 404 on unlike means already unliked.
    /// </summary>
    internal async Task<bool> SendAsync(string item, bool like)
    {
        using var req = await _auth.BuildApiRequestAsync($"{Api}/likes/{item}", like ? HttpMethod.Post : HttpMethod.Delete);
        using var resp = await SharedHttp.Api.SendAsync(req);
        if (resp.IsSuccessStatusCode || (!like && resp.StatusCode == HttpStatusCode.NotFound)) return true;
        _log.Log($"Likes: {req.Method} {item} refused — HTTP {(int)resp.StatusCode}", LogLevel.Warning, LogSource.App);
        return false;
    }

    /// <summary>Sends the queue in order; a network failure stops it and leaves the rest queued.</summary>
    private async Task SendPendingAsync()
    {
        await _sendGate.WaitAsync();
        try
        {
            while (true)
            {
                PendingLike? op;
                lock (_gate) op = _pending.FirstOrDefault();
                if (op is null) return;
                // A refused change is dropped: retrying it would never succeed.
                await SendAsync($"tracks/{op.Id}", op.Like);
                lock (_gate) _pending.Remove(op);
                Save();
                StateChanged?.Invoke();
            }
        }
        finally { _sendGate.Release(); }
    }

    private void EnsureLoaded()
    {
        if (!_auth.IsConnected || DateTime.UtcNow < _nextLoad) return;
        lock (_gate)
        {
            if (_loading is { IsCompleted: false }) return;
            _loading = Task.Run(LoadAsync);
        }
    }

    private async Task LoadAsync()
    {
        try
        {
            await SendPendingAsync();
            var tracks = await FetchIdsAsync($"{Api}/me/likes/tracks?linked_partitioning=true&limit=200");
            var playlists = await FetchIdsAsync($"{Api}/me/likes/playlists?linked_partitioning=true&limit=200");
            lock (_gate)
            {
                // Changes queued while this load ran still win over the server's older answer.
                foreach (var p in _pending) if (p.Like) tracks.Add(p.Id); else tracks.Remove(p.Id);
                _tracks = tracks;
                _playlists = playlists;
            }
            Save();
            _cache.SyncLikedStates([.. tracks]);
            _nextLoad = DateTime.MaxValue;
            _log.Log($"Likes: {tracks.Count} tracks, {playlists.Count} playlists", LogLevel.Info, LogSource.App);
            StateChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _nextLoad = DateTime.UtcNow.AddSeconds(30);
            _log.Log($"Likes: load failed — {ex.Message}", LogLevel.Warning, LogSource.App);
        }
    }

    /// <summary>Every id of a paged collection, following next_href to the end.</summary>
    private async Task<HashSet<long>> FetchIdsAsync(string? url)
    {
        var ids = new HashSet<long>();
        while (!string.IsNullOrEmpty(url))
        {
            using var doc = JsonDocument.Parse(await _auth.GetStringAsync(url));
            var root = doc.RootElement;
            var items = root.ValueKind == JsonValueKind.Array ? root : root.GetProperty("collection");
            foreach (var item in items.EnumerateArray())
                if (item.TryGetProperty("id", out var id)) ids.Add(id.GetInt64());
            url = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("next_href", out var next)
                  && next.ValueKind == JsonValueKind.String ? next.GetString() : null;
        }
        return ids;
    }

    private void Save()
    {
        LikesCache c;
        lock (_gate) c = new([.. _tracks], [.. _playlists], [.. _pending]);
        JsonDisk.TrySave(CachePath, c, ex => _log.Log($"Likes: cache save failed — {ex.Message}", LogLevel.Warning, LogSource.App));
    }
}
