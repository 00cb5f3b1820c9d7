using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;

namespace Nuages.Services;

/// <summary>
/// The account's playlists (its own, then the liked ones) and every playlist opened in full,
/// kept on disk so the library shows at once and offline; refreshed from the API in the background.
/// </summary>
public class LibraryService
{
    private const string Api = "https://api.soundcloud.com";
    private record LibraryCache(List<Playlist> Playlists, Dictionary<long, Playlist> Full);

    private readonly AuthService _auth;
    private readonly ToastService _toast;
    private readonly DebugLogService _log;
    private readonly TrackLikeService _likes;
    // Playlists with all their tracks, by id: what GetCachedTrackIds answers from.
    private readonly ConcurrentDictionary<long, Playlist> _full = new();
    private Task? _refresh;

    private static string CachePath => Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "library_cache.json");

    public LibraryService(AuthService auth, ToastService toast, DebugLogService log, TrackLikeService likes)
    {
        _auth = auth;
        _toast = toast;
        _log = log;
        _likes = likes;
    }

    public List<Playlist> Playlists { get; private set; } = [];
    public bool IsLoaded { get; private set; }
    public event Action? StateChanged;

    /// <summary>Serves the disk copy at once and refreshes in the background; waits only when there is no copy.</summary>
    public async Task LoadAsync()
    {
        if (!IsLoaded && JsonDisk.TryLoad<LibraryCache>(CachePath) is { } c)
        {
            Playlists = c.Playlists;
            foreach (var (id, p) in c.Full) _full[id] = p;
            IsLoaded = true;
        }
        if (_refresh is not { IsCompleted: false }) _refresh = RefreshAsync();
        if (!IsLoaded) await _refresh;
    }

    public IReadOnlyList<long>? GetCachedTrackIds(long playlistId) =>
        _full.TryGetValue(playlistId, out var p) ? p.Tracks?.Select(t => t.Id).ToList() : null;

    /// <summary>The playlist with all its tracks; the cached copy unless forced, or when the server can't be reached.</summary>
    public async Task<Playlist?> GetPlaylistAsync(long playlistId, bool forceRefresh = false)
    {
        if (!forceRefresh && _full.TryGetValue(playlistId, out var cached)) return cached;
        try
        {
            var p = JsonSerializer.Deserialize<Playlist>(await _auth.GetStringAsync($"{Api}/playlists/{playlistId}"));
            if (p is not null) Store(p);
            return p;
        }
        catch (HttpRequestException) when (_full.TryGetValue(playlistId, out cached))
        {
            return cached;
        }
    }

    public async Task ToggleLikeAsync(long playlistId, bool wasLiked)
    {
        try
        {
            if (!await _likes.SendAsync($"playlists/{playlistId}", !wasLiked)) throw new HttpRequestException("refused");
            _likes.SetPlaylistLiked(playlistId, !wasLiked);
            _toast.Show(wasLiked ? "Playlist removed from likes" : "Playlist liked", wasLiked ? "💔" : "❤️");
            // Liked playlists are part of the library.
            _refresh = RefreshAsync();
        }
        catch (Exception ex)
        {
            _log.Log($"Library: playlist like {playlistId} failed — {ex.Message}", LogLevel.Warning, LogSource.App);
            _toast.Show($"Couldn't {(wasLiked ? "unlike" : "like")} the playlist", "⚠️", 4000);
        }
    }

    public Task<bool> AddTrackToPlaylistAsync(long playlistId, long trackId, string? playlistTitle) =>
        EditAsync(playlistId, playlistTitle, ids => { if (!ids.Contains(trackId)) ids.Add(trackId); }, "Added to", "➕");

    public Task<bool> RemoveTrackFromPlaylistAsync(long playlistId, long trackId, string? playlistTitle) =>
        EditAsync(playlistId, playlistTitle, ids => ids.Remove(trackId), "Removed from", "➖");

    public long GetDiskUsage() => JsonDisk.FileSize(CachePath);

    public void FlushDataCache()
    {
        JsonDisk.TryDeleteFile(CachePath);
        _full.Clear();
    }

    /// <summary>Reads the current ids from the server, edits them, and writes the whole list back.</summary>
    private async Task<bool> EditAsync(long playlistId, string? title, Action<List<long>> edit, string verb, string icon)
    {
        var name = Strings.Truncate(title, 40, "playlist");
        try
        {
            var ids = (await GetPlaylistAsync(playlistId, true))?.Tracks?.Select(t => t.Id).ToList()
                      ?? throw new HttpRequestException("playlist not found");
            edit(ids);
            using var req = await _auth.BuildApiRequestAsync($"{Api}/playlists/{playlistId}", HttpMethod.Put);
            req.Content = JsonContent.Create(new { playlist = new { tracks = ids.Select(id => new { id }) } });
            using var resp = await SharedHttp.Api.SendAsync(req);
            resp.EnsureSuccessStatusCode();
            if (await resp.Content.ReadFromJsonAsync<Playlist>() is { } p) Store(p);
            StateChanged?.Invoke();
            _toast.Show($"{verb} {name}", icon);
            return true;
        }
        catch (Exception ex)
        {
            _log.Log($"Library: edit of playlist {playlistId} failed — {ex.Message}", LogLevel.Warning, LogSource.App);
            _toast.Show($"Couldn't update {name}", "⚠️", 4000);
            return false;
        }
    }

    /// <summary>Keeps a full playlist, and its library entry in step with it.</summary>
    private void Store(Playlist p)
    {
        _full[p.Id] = p;
        Playlists = Playlists.Select(x => x.Id == p.Id ? p : x).ToList();
        Save();
    }

    private async Task RefreshAsync()
    {
        await _auth.InitializeAsync();
        List<Playlist> own, liked;
        try
        {
            own = await FetchAsync($"{Api}/me/playlists?linked_partitioning=true&limit=200");
            liked = await FetchAsync($"{Api}/me/likes/playlists?linked_partitioning=true&limit=200");
        }
        catch (Exception ex)
        {
            // Offline the disk copy stays; with none, LoadAsync's caller shows the error.
            _log.Log($"Library: refresh failed — {ex.Message}", LogLevel.Warning, LogSource.App);
            throw;
        }
        var list = own.Concat(liked.Where(l => own.All(o => o.Id != l.Id))).ToList();
        var changed = !IsLoaded || JsonSerializer.Serialize(list) != JsonSerializer.Serialize(Playlists);
        foreach (var p in list)
            if (p.Tracks is { } t && t.Count >= p.TrackCount && !(GetCachedTrackIds(p.Id)?.SequenceEqual(t.Select(x => x.Id)) ?? false))
            {
                _full[p.Id] = p;
                changed = true;
            }
        Playlists = list;
        IsLoaded = true;
        if (!changed) return;
        Save();
        _log.Log($"Library: {list.Count} playlists", LogLevel.Info, LogSource.App);
        StateChanged?.Invoke();
    }

    private async Task<List<Playlist>> FetchAsync(string? url)
    {
        var all = new List<Playlist>();
        while (!string.IsNullOrEmpty(url))
        {
            var page = JsonSerializer.Deserialize<PlaylistCollection>(await _auth.GetStringAsync(url));
            all.AddRange(page?.Collection ?? []);
            url = page?.NextHref;
        }
        return all;
    }

    private void Save() => JsonDisk.TrySave(CachePath, new LibraryCache(Playlists, new(_full)),
        ex => _log.Log($"Library: cache save failed — {ex.Message}", LogLevel.Warning, LogSource.App));
}
