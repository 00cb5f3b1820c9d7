/*
 * Backs the library page: it lists the playlists from LibrarySvc, filtered by the shared filter
 * text, and opens one playlist at a time in an explorer panel that shows its tracks. The open
 * playlist is mirrored in the "playlist" query parameter. Initialization and later parameter
 * changes restore the explorer from the URL, while OpenExplorerAsync and CloseExplorer write
 * changes back to it. Explorer state lives in _selectedPlaylist and _explorerTracks, and the async
 * paths that replace it first check that the same playlist is still open. The event subscriptions
 * taken during initialization are removed in Dispose.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Nuages.Services;

namespace Nuages.Components.Pages;

[Route("/library")]
public partial class Library : PageBase
{
    /// <summary>
    /// While this is true, OnParametersSetAsync skips restoring the explorer from the URL.
    /// </summary>
    private bool _isLoading = true;
    private string? _error;
    /// <summary>
    /// The view mode is read once from preferences and defaults to list view; SetView writes it
    /// back under the same key.
    /// </summary>
    private bool _isListView = Microsoft.Maui.Storage.Preferences.Default.Get("library_list_view", true);
    /// <summary>
    /// The whole list is replaced when the explorer changes, never edited in place, and it is empty
    /// while the explorer is closed.
    /// </summary>
    private List<Track> _explorerTracks = new();
    private Playlist? _selectedPlaylist;
    private bool _isLoadingExplorer;
    private bool _isDownloadingAll;

    [Inject] private LibraryService LibrarySvc { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    /// <summary>
    /// A null value means the explorer should be closed.
    /// </summary>
    [SupplyParameterFromQuery(Name = "playlist")] private long? PlaylistIdParam { get; set; }

    private IEnumerable<Playlist> FilteredPlaylists
    {
        get
        {
            // A blank query matches every playlist, and a playlist with a null title never matches
            // a non-blank one; for example, "  rock " becomes "rock" and matches "Soft Rock".
            var q = FilterQuery.Trim();
            return LibrarySvc.Playlists.Where(p =>
                string.IsNullOrEmpty(q) || (p.Title?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the load means changes that arrive during it still cause a re-render.
        Player.StateChanged += OnPlayerStateChanged;
        LibrarySvc.StateChanged += OnLibraryStateChanged;
        EnableFilter("playlists", "Search in playlists");
        await Auth.InitializeAsync();
        RequireAuth();
        // The load runs before the restore, so the restore can find the playlist among the loaded
        // ones before falling back to a fetch.
        await LoadAsync();
        await RestoreExplorerFromQueryAsync();
    }

    // The library updates in the background. Reconcile the open explorer
    // with the new data — without that, the explorer stays on the copy that
    // was fresh at open time.
    private void OnLibraryStateChanged()
    {
        // The handler returns void, so the work is queued on the renderer through InvokeAsync and
        // the returned task is discarded.
        _ = InvokeAsync(async () =>
        {
            var selected = _selectedPlaylist;
            if (selected is not null)
            {
                var cached = LibrarySvc.GetCachedTrackIds(selected.Id);
                var shown = _explorerTracks.Select(t => t.Id).ToList();
                // Ids are compared in order, so a reorder also triggers a refetch; for example,
                // cached [1,2,3] against shown [1,2] refetches, and a null cached list skips it.
                if (cached is not null && !cached.SequenceEqual(shown))
                {
                    try
                    {
                        // This call passes true as the second argument, while the explorer loaders
                        // pass false.
                        var result = await LibrarySvc.GetPlaylistAsync(selected.Id, true);
                        // A null or empty result never replaces the list already shown, so a bad
                        // refresh cannot blank the explorer; nor does one for a playlist no longer open.
                        if (result?.Tracks is { Count: > 0 } && _selectedPlaylist?.Id == selected.Id)
                        {
                            _selectedPlaylist = result;
                            _explorerTracks = result.Tracks;
                        }
                    }
                    catch { /* keep the copy already shown */ }
                }
            }

            // The page re-renders even when nothing was refetched, so the playlist grid picks up
            // the service's new data.
            StateHasChanged();
        });
    }

    protected override async Task OnParametersSetAsync()
    {
        if (!_isLoading)
        {
            await RestoreExplorerFromQueryAsync();
        }
    }

    private async Task RestoreExplorerFromQueryAsync()
    {
        var idParam = PlaylistIdParam;
        if (idParam is null)
        {
            // The page clears and re-renders only when something was open, so repeated parameter
            // sets without the query value do nothing.
            if (_selectedPlaylist is not null)
            {
                _selectedPlaylist = null;
                _explorerTracks = new List<Track>();
                StateHasChanged();
            }

            return;
        }

        var id = idParam.Value;
        // When OpenExplorerAsync navigates, the parameters are set again; this check stops that
        // pass from opening the same playlist twice.
        if (_selectedPlaylist?.Id == id)
        {
            return;
        }

        // Loaded playlists are checked first, and only a miss is fetched; a failed fetch is logged
        // and leaves the explorer as it was.
        var playlist = LibrarySvc.Playlists.FirstOrDefault(p => p.Id == id);
        if (playlist is null)
        {
            try
            {
                playlist = await LibrarySvc.GetPlaylistAsync(id, false);
            }
            catch (Exception ex)
            {
                Logger.Log($"Library: fetch playlist {id} failed — {ex.Message}", LogLevel.Warning, LogSource.App);
            }
        }

        if (playlist is not null)
        {
            // The URL already carries this id, so it is not pushed again.
            await OpenExplorerAsync(playlist, pushUrl: false);
        }
    }

    public override void Dispose()
    {
        Player.StateChanged -= OnPlayerStateChanged;
        LibrarySvc.StateChanged -= OnLibraryStateChanged;
        base.Dispose();
    }

    private void OnPlayerStateChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// A load failure becomes the _error text instead of propagating, and _isLoading is cleared
    /// either way.
    /// </summary>
    private async Task LoadAsync()
    {
        _isLoading = true;
        _error = null;
        try
        {
            await LibrarySvc.LoadAsync();
        }
        catch (Exception ex)
        {
            _error = "Could not load library: " + ex.Message;
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Falls back to the first track's artwork, and returns null when neither source has any.
    /// </summary>
    private static string? PlaylistArt(Playlist p) =>
        p.ArtworkUrl ?? p.Tracks?.FirstOrDefault()?.ArtworkUrl;

    /// <summary>
    /// Uses the list actually shown, which may be the fuller fetched list rather than
    /// playlist.Tracks.
    /// </summary>
    private static string? PlaylistArtForExplorer(Playlist p, List<Track> tracks) =>
        p.ArtworkUrl ?? tracks.FirstOrDefault()?.ArtworkUrl;

    private void SetView(bool isList)
    {
        _isListView = isList;
        Microsoft.Maui.Storage.Preferences.Default.Set("library_list_view", isList);
    }

    private async Task OpenExplorerAsync(Playlist playlist, bool pushUrl = true)
    {
        _selectedPlaylist = playlist;
        _explorerTracks = playlist.Tracks ?? new List<Track>();
        // A fetch is needed only when fewer tracks are held than TrackCount; for example, 20 of
        // 150 fetches, while 150 of 150 shows the list at once.
        _isLoadingExplorer = _explorerTracks.Count < playlist.TrackCount;
        StateHasChanged();

        if (pushUrl)
        {
            var url = NavigationManager.GetUriWithQueryParameter("playlist", playlist.Id.ToString());
            NavigationManager.NavigateTo(url);
        }

        if (_isLoadingExplorer)
        {
            try
            {
                var full = await LibrarySvc.GetPlaylistAsync(playlist.Id, false);
                // The explorer was closed or moved to another playlist meanwhile: that one stays as it is.
                if (_selectedPlaylist?.Id != playlist.Id) return;
                // A null or empty result keeps the partial list already on screen.
                if (full?.Tracks is { Count: > 0 })
                {
                    _selectedPlaylist = full;
                    _explorerTracks = full.Tracks;
                }
            }
            catch { /* keep partial data already shown */ }
            _isLoadingExplorer = false;
            StateHasChanged();
        }
    }

    private void CloseExplorer()
    {
        _selectedPlaylist = null;
        _explorerTracks = new List<Track>();
        // A null value removes the parameter from the URL instead of setting it empty.
        var url = NavigationManager.GetUriWithQueryParameter("playlist", (string?)null);
        NavigationManager.NavigateTo(url);
    }

    private async Task TogglePlaylistLikeAsync(Playlist playlist)
    {
        // The state before the toggle is passed so the service knows which way to switch.
        var wasLiked = LikeService.IsPlaylistLiked(playlist.Id);
        await LibrarySvc.ToggleLikeAsync(playlist.Id, wasLiked);
    }

    /// <summary>
    /// The whole explorer list becomes the queue, starting at index 0; an empty list plays nothing.
    /// </summary>
    private Task PlayAllAsync() =>
        _explorerTracks.Count > 0
            ? Player.LoadTrackAsync(_explorerTracks[0], _explorerTracks, 0)
            : Task.CompletedTask;

    private async Task DownloadAllAsync()
    {
        // This guard stops re-entry while a run is in progress and skips an empty explorer.
        if (_isDownloadingAll || _explorerTracks.Count == 0)
            return;

        _isDownloadingAll = true;
        StateHasChanged();

        try
        {
            // Cached tracks still get tagged to this playlist's cache record, so
            // “remove from cache” on the playlist catches them too.
            var source = _selectedPlaylist is { } sp
                ? new CacheService.PlaylistRef(sp.Id, sp.Title ?? "Playlist")
                : null;
            // With no playlist open, source is null and downloads are started without a playlist
            // tag.
            if (source is not null)
            {
                foreach (var t in _explorerTracks.Where(t => Cache.IsCached(t.Id)))
                {
                    Cache.AddPlaylistTag(t.Id, source);
                }
            }

            // Tracks already downloading are excluded as well, so a second click does not queue
            // them again.
            var uncached = _explorerTracks
                .Where(t => !Cache.IsCached(t.Id) && !Cache.IsDownloading(t.Id))
                .ToList();

            if (uncached.Count == 0)
            {
                Toast.Show("All tracks are already downloaded", "✅", 5000);
                return;
            }

            // Stream URLs are resolved one at a time, but each download is started without
            // awaiting it. A track whose stream cannot be resolved is logged and skipped, yet it
            // is still counted in the toast.
            foreach (var track in uncached)
            {
                var playback = await Player.GetStreamUrlAsync(track.Id, false, true);
                if (playback is not null)
                {
                    Cache.DownloadAsync(track, playback, source);
                }
                else
                {
                    Logger.Log($"DownloadAll: could not resolve stream for {track.Id}", LogLevel.Warning, LogSource.App);
                }
            }

            // With 1 track the text reads "1 track", and with 3 it reads "3 tracks".
            Toast.Show($"Downloading {uncached.Count} track{(uncached.Count == 1 ? "" : "s")}…", "📥", 5000);
        }
        finally
        {
            // This runs on the early return for fully cached lists too, so the button is never
            // left disabled.
            _isDownloadingAll = false;
            StateHasChanged();
        }
    }

    private Task PlayTrackAsync(Track track, int index) =>
        PlayOrToggleAsync(track, _explorerTracks, index);

    private bool IsTrackLiked(long id) => IsLiked(id);
    private Task ToggleTrackLikeAsync(Track track) => ToggleLikeAsync(track);

    // Context menu (PageBase) -----------------------------------------------

    private Task OpenPlaylistContext(MouseEventArgs e, Playlist playlist) => OpenContext(e, BuildPlaylistContextItems(playlist));
    private Task OpenPlaylistContextAt(string anchorId, Playlist playlist) => OpenContextAtElementAsync(anchorId, BuildPlaylistContextItems(playlist));
    private IReadOnlyList<ContextMenuItem> BuildPlaylistContextItems(Playlist playlist)
    {
        var isLiked = LikeService.IsPlaylistLiked(playlist.Id);
        // "Play all" awaits OpenExplorerAsync first, which also awaits any full fetch, so
        // PlayAllAsync plays this playlist's complete track list.
        return new[]
        {
            MenuPlay(async () => { await OpenExplorerAsync(playlist); await PlayAllAsync(); }, "Play all"),
            ContextMenuItem.Separator,
            MenuItem(isLiked ? "Unlike playlist" : "Like playlist",
                MenuIcon.Like,
                () => TogglePlaylistLikeAsync(playlist), isLiked)
        };
    }

    private Task OpenExplorerTrackContext(MouseEventArgs e, Track track, int index) => OpenContext(e, BuildExplorerTrackContextItems(track, index));
    private Task OpenExplorerTrackContextAt(string anchorId, Track track, int index) => OpenContextAtElementAsync(anchorId, BuildExplorerTrackContextItems(track, index));
    /// <summary>
    /// The index is passed through so that "Play" starts at this track's position in the explorer
    /// list.
    /// </summary>
    private IReadOnlyList<ContextMenuItem> BuildExplorerTrackContextItems(Track track, int index) => new[]
    {
        MenuPlay(() => PlayTrackAsync(track, index), "Play"),
        MenuPlayNext(track),
        MenuAddToQueue(track),
        ContextMenuItem.Separator,
        MenuLike(track, true),
        ContextMenuItem.Separator,
        MenuAddToPlaylist(track),
        MenuDownload(track)
    };
}
