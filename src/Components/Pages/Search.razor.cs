/*
 * Blazor page at /search that runs a track or playlist search for the "q" query parameter and lets
 * the user page through and play the results. Pressing Enter navigates here with a new q,
 * OnParametersSetAsync sees the changed Q and calls RunSearchAsync, and switching the type re-runs
 * the search for the current Q. Result lists and paging flags are read from SearchService, while
 * the page holds the active type and its loading and error flags. Player events re-render the
 * page, and Dispose detaches that handler and clears the reported search activity.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Nuages.Services;

namespace Nuages.Components.Pages
{
    [Route("/search")]
    public partial class Search : PageBase
    {
        /// <summary>Tracks-or-playlists picker; <c>"tracks"</c> or <c>"playlists"</c>.</summary>
        private string _type = "tracks";
        private bool _isLoading;
        private bool _isLoadingMore;
        private string? _error;
        private string _inputQuery = "";
        /// <summary>
        /// Last Q that was searched; a later parameter set with the same Q skips the search.
        /// </summary>
        private string? _lastQuery;

        // Re-entrancy guard for opening a playlist from a result row.
        private long? _loadingPlaylistId;

        [Inject] private SearchService           SearchService { get; set; } = null!;
        [Inject] private LibraryService          LibraryService { get; set; } = null!;
        [Inject] private StreamService           Stream        { get; set; } = null!;
        [Inject] private SearchActivityState     SearchActivity { get; set; } = null!;

        /// <summary>Tracks from the loaded feeds, handed to the track search along with the query.</summary>
        private IEnumerable<Track> LibraryCorpus =>
            Stream.RecentlyPlayed
                .Concat(Stream.Tracks)
                .Concat(Stream.Recommended)
                .Concat(Stream.GoTracks);

        /// <summary>
        /// Filled from the "q" query-string value, so each navigation to /search?q=... sets it.
        /// </summary>
        [Parameter]
        [SupplyParameterFromQuery(Name = "q")]
        public string? Q { get; set; }

        /// <summary>
        /// Both counts read from SearchService, choosing the list that matches the active type.
        /// </summary>
        private int ResultCount =>
            _type == "tracks" ? SearchService.Results.Count : SearchService.PlaylistResults.Count;

        private bool HasMore =>
            _type == "tracks" ? SearchService.HasMore : SearchService.HasMorePlaylists;

        protected override async Task OnInitializedAsync()
        {
            // Paired with the unsubscribe in Dispose; otherwise the handler would keep this page
            // alive after it closes.
            Player.StateChanged += OnPlayerStateChanged;

            RequireAuth();
            // Q is bound as a query param — OnParametersSetAsync picks up the initial value.
        }

        public override void Dispose()
        {
            Player.StateChanged -= OnPlayerStateChanged;
            SearchActivity.Clear();
            base.Dispose();
        }

        private void OnInputChanged(ChangeEventArgs e)
        {
            // A null input value becomes an empty string.
            _inputQuery = e.Value?.ToString() ?? string.Empty;
            SearchActivity.Report("SoundCloud", _inputQuery);
        }

        /// <summary>
        /// InvokeAsync puts the re-render on the renderer's context, since the event may arrive
        /// from elsewhere.
        /// </summary>
        private void OnPlayerStateChanged() => InvokeAsync(StateHasChanged);

        protected override async Task OnParametersSetAsync()
        {
            // Fires on initial load and when Q changes (e.g. topbar search navigates here).
            if (Q == _lastQuery) return;
            // Recorded before searching, so a re-render during the await does not start a second
            // search.
            _lastQuery = Q;
            _inputQuery = Q ?? "";
            await RunSearchAsync();
        }

        private void OnKeyDown(KeyboardEventArgs e)
        {
            // The search runs by navigating, not directly: "  lofi " goes to /search?q=lofi. If
            // the trimmed text equals the current Q, the search does not re-run.
            if (e.Key == "Enter" && !string.IsNullOrWhiteSpace(_inputQuery))
                Nav.NavigateTo($"/search?q={Uri.EscapeDataString(_inputQuery.Trim())}");
        }

        private async Task SetType(string type)
        {
            if (_type == type) return;
            _type = type;
            // Uses Q, not _inputQuery, so text that was typed but not submitted is ignored.
            await RunSearchAsync();
        }

        private async Task RunSearchAsync()
        {
            // A blank Q returns early, leaving earlier results and any error in place.
            if (string.IsNullOrWhiteSpace(Q)) return;
            _isLoading = true;
            _error = null;
            try
            {
                if (_type == "tracks")
                    await SearchService.SearchAsync(Q, LibraryCorpus);
                else
                    await SearchService.SearchPlaylistsAsync(Q);
            }
            catch (Exception ex)
            {
                // The message is kept for display, and the earlier results stay as SearchService
                // left them.
                _error = $"Search failed: {ex.Message}";
            }
            finally { _isLoading = false; }
        }

        private async Task LoadMoreAsync()
        {
            // Any failure is swallowed, leaving the loaded results with no error shown.
            _isLoadingMore = true;
            try
            {
                if (_type == "tracks")
                    await SearchService.LoadMoreAsync();
                else
                    await SearchService.LoadMorePlaylistsAsync();
            }
            catch { }
            finally { _isLoadingMore = false; }
        }

        // -------------------------------------------------------------------------
        // Playback methods
        // -------------------------------------------------------------------------

        private Task PlayTrackAsync(Track track, int index) =>
            PlayOrToggleAsync(track, SearchService.Results, index);

        /// <summary>
        /// Opens at the mouse position, while OpenTrackContextAt anchors to an element; both offer
        /// the same items.
        /// </summary>
        private Task OpenTrackContext(MouseEventArgs e, Track track, int index) =>
            OpenContext(e, BuildTrackContextItems(track, index));

        private Task OpenTrackContextAt(string anchorId, Track track, int index) =>
            OpenContextAtElementAsync(anchorId, BuildTrackContextItems(track, index));

        private IReadOnlyList<ContextMenuItem> BuildTrackContextItems(Track track, int index) =>
            [
                MenuPlay(() => PlayTrackAsync(track, index)),
                MenuPlayNext(track),
                MenuAddToQueue(track),
                ContextMenuItem.Separator,
                MenuAddToPlaylist(track),
                MenuDownload(track),
            ];

        // Play a playlist: use its fetched tracks directly (cheap),
        // else load the tracks first (one request, guarded against double-clicks).
        private async Task PlayPlaylistAsync(Playlist playlist)
        {
            // While one playlist is loading, plays of every playlist are ignored.
            if (_loadingPlaylistId != null) return;
            // A null or empty track list counts as not fetched.
            var tracks = playlist.Tracks is { Count: > 0 } ? playlist.Tracks : null;
            if (tracks == null)
            {
                _loadingPlaylistId = playlist.Id;
                // Re-renders so the row can show its loading state before the request.
                StateHasChanged();
                try
                {
                    // A null playlist gives an empty list, which the count check below turns into
                    // no playback.
                    tracks = (await LibraryService.GetPlaylistAsync(playlist.Id))?.Tracks ?? new();
                }
                catch { _loadingPlaylistId = null; StateHasChanged(); return; }   // leave open; no wrong play
                _loadingPlaylistId = null;
            }
            if (tracks.Count == 0) return;
            // Starts the first track, with the whole list given as the queue.
            await Player.LoadTrackAsync(tracks[0], tracks);
        }
    }
}
