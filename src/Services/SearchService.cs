using System.Text.Json;

namespace Nuages.Services;

/// <summary>
/// Track and playlist search over the API, one page at a time. Tracks already loaded in the
/// feeds that match the query are listed first.
/// </summary>
public class SearchService
{
    private const string TracksUrl = "https://api.soundcloud.com/tracks";
    private const string PlaylistsUrl = "https://api.soundcloud.com/playlists";
    private const int PageSize = 10;

    private readonly AuthService _auth;
    private readonly List<Playlist> _playlists = [];
    private string? _nextHref;
    private string? _nextPlaylistsHref;

    public SearchService(AuthService auth)
    {
        _auth = auth;
    }

    public List<Track> Results { get; private set; } = [];
    public IReadOnlyList<Playlist> PlaylistResults => _playlists;
    public bool HasMore => _nextHref != null;
    public bool HasMorePlaylists => _nextPlaylistsHref != null;

    public async Task SearchAsync(string query, IEnumerable<Track> libraryCorpus)
    {
        // The corpus holds the same track in several feeds; each is listed once, and the page keys
        // cards by track id.
        var results = libraryCorpus
            .Where(t => t.Title?.Contains(query, StringComparison.OrdinalIgnoreCase) == true
                     || t.User?.Username?.Contains(query, StringComparison.OrdinalIgnoreCase) == true)
            .DistinctBy(t => t.Id)
            .ToList();
        _nextHref = null;
        Results = results;
        await FetchTracksAsync($"{TracksUrl}?q={Uri.EscapeDataString(query)}&linked_partitioning=true&limit={PageSize}&access=playable,preview", results);
    }

    public Task LoadMoreAsync() =>
        _nextHref is { } next ? FetchTracksAsync(next, Results) : Task.CompletedTask;

    public async Task SearchPlaylistsAsync(string query)
    {
        _playlists.Clear();
        _nextPlaylistsHref = null;
        await FetchPlaylistsAsync($"{PlaylistsUrl}?q={Uri.EscapeDataString(query)}&linked_partitioning=true&limit={PageSize}&show_tracks=false");
    }

    public Task LoadMorePlaylistsAsync() =>
        _nextPlaylistsHref is { } next ? FetchPlaylistsAsync(next) : Task.CompletedTask;

    /// <summary>Appends one page to <paramref name="target"/>, skipping tracks it already holds.</summary>
    private async Task FetchTracksAsync(string url, List<Track> target)
    {
        var (tracks, next) = SoundCloudJson.ParseTrackPage(await _auth.GetStringAsync(url));
        // A newer search replaced the list meanwhile: this page belongs to the old one.
        if (target != Results) return;
        var seen = target.Select(t => t.Id).ToHashSet();
        target.AddRange(tracks.Where(t => seen.Add(t.Id)));
        _nextHref = next;
    }

    private async Task FetchPlaylistsAsync(string url)
    {
        var page = JsonSerializer.Deserialize<PlaylistCollection>(await _auth.GetStringAsync(url));
        var seen = _playlists.Select(p => p.Id).ToHashSet();
        _playlists.AddRange(page?.Collection.Where(p => seen.Add(p.Id)) ?? []);
        _nextPlaylistsHref = string.IsNullOrEmpty(page?.NextHref) ? null : page.NextHref;
    }
}
