/*
 * Shows the locally cached tracks with playlist chips and a text filter, and lets the user play,
 * queue or remove them. The page subscribes to player state changes on init and unsubscribes in
 * Dispose. Each cache change calls Reload, which takes a fresh snapshot and re-renders. Filtered
 * is recomputed on every read. PlayAsync builds the play queue from those same visible rows, so
 * the queue order matches what is on screen.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Nuages.Services;

namespace Nuages.Components.Pages;

[Route("/downloaded")]
public partial class Downloaded : PageBase
{
    /// <summary>
    /// Snapshot of the cache, replaced as a whole on each Reload rather than edited in place.
    /// </summary>
    private List<CacheService.CachedTrack> _items = new();

    // Playlist filter chips (built from PlaylistRef stored on each cached track).
    private List<CacheService.PlaylistRef> PlaylistChips =>
        _items.SelectMany(ct => ct.Playlists ?? new()).GroupBy(p => p.Id).Select(g => g.First())
              .OrderBy(p => p.Title, StringComparer.OrdinalIgnoreCase).ToList();
    /// <summary>
    /// Null shows every track; otherwise holds the Id of the chosen playlist chip.
    /// </summary>
    private long? _playlistFilter;

    /// <summary>
    /// The index is counted after both filters. For example, if the second of three items is
    /// filtered out, the third item gets index 1.
    /// </summary>
    private IEnumerable<(CacheService.CachedTrack ct, int i)> Filtered =>
        _items.Where(ct => !_playlistFilter.HasValue
                        || (ct.Playlists?.Any(p => p.Id == _playlistFilter) == true))
              .Where(ct => string.IsNullOrWhiteSpace(FilterQuery) ||
                          ct.Title .Contains(FilterQuery, StringComparison.OrdinalIgnoreCase) ||
                          ct.Artist.Contains(FilterQuery, StringComparison.OrdinalIgnoreCase))
              .Select((ct, i) => (ct, i));

    /// <summary>
    /// Passing null clears the playlist filter.
    /// </summary>
    private void SetPlaylistFilter(long? id) { _playlistFilter = id; StateHasChanged(); }

    protected override async Task OnInitializedAsync()
    {
        Player.StateChanged += OnPlayerStateChanged;
        EnableFilter("downloads", "Search in downloads");
        await Auth.InitializeAsync();
        RequireAuth();
        // Runs after auth setup so the list is loaded only once RequireAuth has been applied.
        Reload();
    }

    public override void Dispose()
    {
        Player.StateChanged -= OnPlayerStateChanged;
        base.Dispose();
    }

    /// <summary>
    /// The list is refreshed before the re-render is dispatched through InvokeAsync, so the next
    /// render reads the new snapshot.
    /// </summary>
    protected override void OnCacheStateChanged() { Reload(); InvokeAsync(StateHasChanged); }
    private void OnPlayerStateChanged() => InvokeAsync(StateHasChanged);

    private void Reload()
    {
        _items = Cache.GetAllCached().ToList();
        // Drops a playlist filter whose playlist no longer has any cached track, so the list is
        // not left empty with no matching chip.
        if (_playlistFilter.HasValue && !_items.Any(ct => ct.Playlists?.Any(p => p.Id == _playlistFilter) == true))
            _playlistFilter = null;
    }

    private async Task PlayAsync(CacheService.CachedTrack ct, int index)
    {
        var track = ToTrack(ct);
        // Clicking the current track toggles pause or play through JS instead of reloading it.
        if (Player.CurrentTrack?.Id == track.Id)
        {
            if (Player.IsPlaying) await Js.InvokeVoidAsync("window.nuages.player.pause");
            else                  await Js.InvokeVoidAsync("window.nuages.player.play");
            return;
        }
        // The queue is the current filtered view, and index points into that same list.
        var list = Filtered.Select(x => ToTrack(x.ct)).ToList();
        await Player.LoadTrackAsync(track, list, index);
    }

    private void Remove(long id) => Cache.RemoveTrack(id);

    private void RemoveAll()
    {
        // Iterates over a copy, so the loop does not depend on _items being replaced during
        // removal.
        foreach (var ct in _items.ToList())
            Cache.RemoveTrack(ct.Id);
    }

    private Task OpenTrackContext(MouseEventArgs e, CacheService.CachedTrack ct, int index) =>
        OpenContext(e, BuildTrackContextItems(ct, index));

    private Task OpenTrackContextAt(string anchorId, CacheService.CachedTrack ct, int index) =>
        OpenContextAtElementAsync(anchorId, BuildTrackContextItems(ct, index));

    private IReadOnlyList<ContextMenuItem> BuildTrackContextItems(CacheService.CachedTrack ct, int index)
    {
        var track = ToTrack(ct);
        return new[]
        {
            MenuPlay(() => PlayAsync(ct, index)),
            MenuPlayNext(track), MenuAddToQueue(track),
            ContextMenuItem.Separator,
            MenuLike(track),
            ContextMenuItem.Separator,
            MenuAddToPlaylist(track),
            ContextMenuItem.Separator,
            MenuItem("Remove download", MenuIcon.RemoveDownload,
                     () => Remove(ct.Id), destructive: true),
        };
    }

    // Track count and total on-disk size of all downloaded tracks, shown under the header.
    private string SizeSummary()
    {
        int n = _items.Count;
        // With no downloads, the summary is blank.
        if (n == 0) return "";
        long bytes = _items.Sum(ct => GetFileSize(ct.FilePath));
        // For example, one item gives "1 track · …" and three items give "3 tracks · …".
        return $"{n} track{(n == 1 ? "" : "s")} · {FormatBytes(bytes)}";
    }

    private static long GetFileSize(string path) => JsonDisk.FileSize(path);

    private static string FormatBytes(long bytes) => Strings.Bytes(bytes);

    /// <summary>
    /// A cached track holds only its id, title, artist and artwork, so the artist's user id and the
    /// other numeric field are 0 and the remaining fields are null.
    /// </summary>
    private static Track ToTrack(CacheService.CachedTrack ct) => new(
        ct.Id, ct.Title,
        new TrackUser(0, ct.Artist, null),
        ct.ArtworkUrl, 0,
        null, null,
        null, null, null, null, null,
        null);

    private static string TimeAgo(DateTime utc) => Strings.TimeAgo(utc);
}
