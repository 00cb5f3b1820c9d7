using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Nuages.Services;

namespace Nuages.Components
{
    /// <summary>
    /// This is the base page. It subscribes to like, cache and filter events on init, undoes that
    /// on Dispose, and hosts shared track actions and context-menu state.
    /// </summary>
    public abstract class PageBase : ComponentBase, IDisposable
    {
        [Inject] protected AuthService Auth { get; set; } = default!;
        [Inject] protected NavigationManager Nav { get; set; } = default!;
        [Inject] protected ImagesQualityService Quality { get; set; } = default!;
        [Inject] protected Microsoft.JSInterop.IJSRuntime Js { get; set; } = default!;
        [Inject] protected PlayerService Player { get; set; } = default!;
        [Inject] protected TrackLikeService LikeService { get; set; } = default!;
        [Inject] protected ToastService Toast { get; set; } = default!;
        [Inject] protected CacheService Cache { get; set; } = default!;
        [Inject] protected DebugLogService Logger { get; set; } = default!;
        [Inject] protected PageFilterState Filter { get; set; } = default!;

        protected override void OnInitialized()
        {
            LikeService.StateChanged += OnLikeServiceStateChanged;
            Cache.CacheChanged += OnCacheChangedInternal;
        }

        private void OnLikeServiceStateChanged()
        {
            // Service events can be raised off the renderer's dispatcher. InvokeAsync queues the
            // re-render onto it, because calling StateHasChanged from another thread throws.
            InvokeAsync(StateHasChanged);
        }

        private void OnCacheChangedInternal()
        {
            // This routes the cache event through the dispatcher before the overridable hook runs,
            // so overrides may call StateHasChanged directly.
            InvokeAsync(OnCacheStateChanged);
        }

        private void OnFilterQueryChanged()
        {
            InvokeAsync(() =>
            {
                OnFilterChanged();
                StateHasChanged();
            });
        }

        protected virtual void OnFilterChanged() { }

        /// <summary>
        /// Opts this page into the top-bar search. Subscribes to PageFilterState;
        /// the page filtering is done by reading FilterQuery in OnFilterChanged().
        /// </summary>
        protected void EnableFilter(string pageLabel, string? placeholder = null)
        {
            // Without this guard, a second call would attach the handler twice and run
            // OnFilterChanged twice per query change.
            if (_filterEnabled) return;
            _filterEnabled = true;
            _pushedPageLabel = pageLabel;
            // With no placeholder, a label of "Library" records "Search in Library".
            _pushedPlaceholder = placeholder ?? $"Search in {pageLabel}";
            Filter.Subscribe(pageLabel, placeholder);
            Filter.QueryChanged += OnFilterQueryChanged;
        }

        /// <summary>
        /// Overrides the top-bar search placeholder while keeping optional subscription teardown
        /// precise: the placeholder is reset on Dispose only if the state still carries this
        /// page's placeholder, so navigating away can't clobber the next page's prompt.
        /// </summary>
        protected void SetSearchPlaceholder(string? placeholder)
        {
            _pushedPlaceholder = placeholder;
            Filter.SetPlaceholder(placeholder);
        }

        /// <summary>
        /// Hides the input box of the top-bar search. Reset on Dispose only while the state
        /// still carries the hidden flag, symmetric to _pushedPlaceholder.
        /// </summary>
        protected void HideTopSearch()
        {
            _pushedSearchHidden = true;
            Filter.SetSearchHidden(true);
        }

        /// <summary>
        /// Current query for the opted-in page. Empty if EnableFilter wasn't called — lets callers assume no-filter pages
        /// and call this unconditionally without any "am I actively in a filtered page?" guard.
        /// </summary>
        protected string FilterQuery => _filterEnabled ? Filter.Query : "";

        /// <summary>
        /// Track matching used by track/queue filtering: title OR the user's username.
        /// Centralized here so every filterable page stays consistent on what "search" means.
        /// </summary>
        protected static bool TrackMatchesQuery(Track? track, string query)
        {
            if (track is null) return false;
            // An empty query matches every non-null track, so an unfiltered page shows everything.
            if (string.IsNullOrEmpty(query)) return true;
            // A null title or username counts as no match. Comparison is ordinal and
            // case-insensitive, so "daft" matches "Daft Punk".
            return (track.Title?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
                || (track.User?.Username?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false);
        }

        protected virtual void OnCacheStateChanged()
        {
            // Base implementation does nothing, subclasses can override to re-render
        }

        public virtual void Dispose()
        {
            // An event keeps a reference to its subscriber. Without these removals the services
            // would keep calling into a disposed page.
            LikeService.StateChanged -= OnLikeServiceStateChanged;
            Cache.CacheChanged -= OnCacheChangedInternal;
            if (_filterEnabled)
            {
                Filter.QueryChanged -= OnFilterQueryChanged;
                _filterEnabled = false;
            }
            // Unsubscribe clears the shared state if this page still owns it; otherwise, if this
            // page's placeholder override survived, restore the default so navigating away doesn't
            // leave this page's prompt stuck in the box.
            if (_pushedPageLabel != null && Filter.PageLabel == _pushedPageLabel)
                Filter.Unsubscribe();
            else if (_pushedPlaceholder != null && Filter.Placeholder == _pushedPlaceholder)
                Filter.SetPlaceholder(null);
            // Hidden-input flag: reset only if this page hid it and the state still carries it.
            if (_pushedSearchHidden && Filter.SearchHidden)
                Filter.SetSearchHidden(false);
            // Clearing these fields makes a second Dispose leave the shared filter state alone.
            _pushedPageLabel = null;
            _pushedPlaceholder = null;
            _pushedSearchHidden = false;
            GC.SuppressFinalize(this);
        }

        // The track currently loaded in the global player takes its liked state from
        // PlayerService; TrackLikeService answers for all other tracks.
        protected bool IsLiked(long trackId)
            => Player.CurrentTrack?.Id == trackId ? Player.IsLiked : LikeService.IsLiked(trackId);

        protected async Task ToggleLikeAsync(Track track)
        {
            // The loaded track is toggled through PlayerService so the player's liked flag, which
            // IsLiked reads for that track, stays in step.
            if (Player.CurrentTrack?.Id == track.Id)
                await Player.ToggleLikeAsync();
            else
                await LikeService.ToggleAsync(track.Id, LikeService.IsLiked(track.Id), track.Title);
        }

        /// <summary>
        /// A non-null value means the playlist picker is open for this track.
        /// </summary>
        protected Track? PickerTrack { get; private set; }

        protected void OpenPlaylistPicker(Track track)
        {
            PickerTrack = track;
            StateHasChanged();
        }

        protected void ClosePlaylistPicker()
        {
            PickerTrack = null;
            StateHasChanged();
        }

        protected void RequireAuth()
        {
            if (!Auth.IsConnected)
            {
                // ToBaseRelativePath drops the leading slash and is empty at the app root, so the
                // root adds no returnUrl. Example: "library?playlist=5" becomes
                // "/?returnUrl=%2Flibrary%3Fplaylist%3D5". replace: true keeps the page that
                // redirected out of the back history.
                var relativePath = Nav.ToBaseRelativePath(Nav.Uri);
                var returnTo = string.IsNullOrEmpty(relativePath) ? "" : $"?returnUrl={Uri.EscapeDataString("/" + relativePath)}";
                Nav.NavigateTo($"/{returnTo}", replace: true);
            }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // This runs once per page instance, after the first render, where JS interop is
                // usable. It re-renders only when initialization changed the image size, which
                // avoids an extra render on every page load.
                var before = Quality.EffectiveSize;
                await Quality.InitializeAsync(Js);
                if (Quality.EffectiveSize != before)
                    StateHasChanged();
            }
        }

        // ---------------------------------------------------------------
        // Context menus
        // ---------------------------------------------------------------

        protected IReadOnlyList<ContextMenuItem> CtxItems { get; private set; } = Array.Empty<ContextMenuItem>();
        protected bool CtxVisible { get; private set; }
        protected double CtxX { get; private set; }
        protected double CtxY { get; private set; }
        protected bool CtxAnchorRight { get; private set; }
        protected bool CtxAnchorBottom { get; private set; }

        /// <summary>
        /// These sizes are in the same viewport coordinates as ClientX/ClientY.
        /// </summary>
        private const double CtxMenuWidth = 210;
        private const double CtxMenuHeight = 260; // rough estimate of popped-up content height

        protected async Task OpenContext(MouseEventArgs e, IReadOnlyList<ContextMenuItem> items)
        {
            // Position is in viewport coordinates.
            CtxX = e.ClientX;
            CtxY = e.ClientY;
            CtxItems = items;
            CtxVisible = true;
            // Anchor to the flipped corner when the menu would overflow the viewport on that
            // axis; the menu height is an estimate rather than a measurement.
            try
            {
                var vp = await Js.InvokeAsync<ViewportSize>("getViewportSize");
                // Example: in a 1280-wide viewport, a click at X 1100 is past 1070, so the menu
                // anchors by its right edge.
                CtxAnchorRight = e.ClientX > vp.W - CtxMenuWidth;
                CtxAnchorBottom = e.ClientY > vp.H - CtxMenuHeight;
            }
            catch
            {
                CtxAnchorRight = false;
                CtxAnchorBottom = false;
            }
            StateHasChanged();
        }

        /// <summary>
        /// Opens the context menu anchored to an element rather than the current pointer
        /// position: at the element's bottom-right corner, or above the element when the
        /// menu wouldn't fit below it.
        /// </summary>
        protected async Task OpenContextAtElementAsync(string anchorId, IReadOnlyList<ContextMenuItem> items)
        {
            CtxItems = items;
            try
            {
                var rect = await Js.InvokeAsync<ElementRect>("nuages.getElementRect", anchorId);
                // This returns before CtxVisible is set, so the menu stays closed. CtxItems has
                // already been replaced, though.
                if (rect is null) return;
                var vp = await Js.InvokeAsync<ViewportSize>("getViewportSize");
                CtxX = rect.Right;
                // The menu sits 4px below the element's corner. When it would run past the bottom,
                // it flips to 4px above the element's top. Example: with a viewport height of 800
                // and rect.Bottom at 600, CtxY is 604, which is above 540, so it flips.
                CtxY = rect.Bottom + 4;
                CtxAnchorRight = true;
                CtxAnchorBottom = CtxY > vp.H - CtxMenuHeight;
                if (CtxAnchorBottom) CtxY = rect.Top - 4;
            }
            catch
            {
                // JS interop unavailable: leave the menu closed.
                return;
            }
            CtxVisible = true;
            StateHasChanged();
        }

        protected void CloseContext()
        {
            CtxVisible = false;
            StateHasChanged();
        }


        protected static ContextMenuItem MenuItem(string label, string icon, Func<Task> action, bool destructive = false)
            => new() { Label = label, IconPath = icon, Action = action, Destructive = destructive };

        /// <summary>
        /// This wraps a synchronous action as an already-completed Task, so every item exposes the
        /// same Func&lt;Task&gt; Action.
        /// </summary>
        protected static ContextMenuItem MenuItem(string label, string icon, Action action, bool destructive = false)
            => new() { Label = label, IconPath = icon, Action = () => { action(); return Task.CompletedTask; }, Destructive = destructive };

        /// <summary>Path data of a small 24x24 filled glyph, for <see cref="ContextMenuItem.IconPath"/>.</summary>
        protected static class MenuIcon
        {
            public const string Play = "M8 5v14l11-7z";
            public const string PlayNext = "M6 18l8.5-6L6 6v12zM20 6v12h2V6h-2z";
            public const string AddToQueue = "M14 6H2v2h12V6zm0 4H2v2h12v-2zm0 4H2v2h12v-2zm6-8v4h-4v2h4v4h2v-4h4v-2h-4V6h-2z";
            public const string Like = "M20.84 4.61a5.5 5.5 0 0 0-7.78 0L12 5.67l-1.06-1.06a5.5 5.5 0 0 0-7.78 7.78l1.06 1.06L12 21.23l7.78-7.78 1.06-1.06a5.5 5.5 0 0 0 0-7.78z";
            public const string AddToPlaylist = "M14 10H3v2h11v-2zm0-4H3v2h11V6zm4 8v-4h-2v4h-4v2h4v4h2v-4h4v-2h-4zM3 16h7v-2H3v2z";
            public const string Download = "M19 9h-4V3H9v6H5l7 7 7-7zm-8 2V5h2v6h1.17L12 13.17 9.83 11H11zm-6 7h14v2H5z";
            public const string RemoveDownload = "M6 19a2 2 0 0 0 2 2h8a2 2 0 0 0 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z";
            public const string MoveUp = "M7.41 15.41L12 10.83l4.59 4.58L18 14l-6-6-6 6z";
            public const string MoveDown = "M7.41 8.59L12 13.17l4.59-4.58L18 10l-6 6-6-6z";
            public const string Remove = "M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z";
        }

        protected static ContextMenuItem MenuPlay(Func<Task> play, string label = "Play") => MenuItem(label, MenuIcon.Play, play);

        protected ContextMenuItem MenuPlayNext(Track track) => MenuItem("Play next", MenuIcon.PlayNext, () => PlayTrackNext(track));
        protected ContextMenuItem MenuAddToQueue(Track track) => MenuItem("Add to queue", MenuIcon.AddToQueue, () => EnqueueTrack(track));
        protected ContextMenuItem MenuLike(Track track, bool markDestructive = true)
        {
            var liked = IsLiked(track.Id);
            // Only the "Unlike" entry is flagged destructive, and callers can turn that off.
            return MenuItem(liked ? "Unlike" : "Like", MenuIcon.Like, () => ToggleLikeAsync(track), markDestructive && liked);
        }
        protected ContextMenuItem MenuAddToPlaylist(Track track) => MenuItem("Add to playlist", MenuIcon.AddToPlaylist, () => OpenPlaylistPicker(track));
        protected ContextMenuItem MenuDownload(Track track)
        {
            var cached = Cache.IsCached(track.Id);
            // A cached track's entry removes the download, so it is flagged destructive.
            return MenuItem(cached ? "Remove download" : "Download", cached ? MenuIcon.RemoveDownload : MenuIcon.Download, () => DownloadTrackAsync(track), cached);
        }
        protected void EnqueueTrack(Track track)
        {
            // The confirmation mirrors what actually happened: AddToQueue reports whether the track was added.
            var added = Player.AddToQueue(track);
            var title = Strings.Truncate(track.Title, 40, "track");
            // Titles are cut to 40 characters. The toast reports whether the track was added or
            // was already queued.
            Toast.Show(added ? $"Added to queue: {title}" : $"Already in queue: {title}", added ? "➕" : "✓", 5000);
        }

        /// <summary>
        /// "Play next": hands the track to PlayerService.PlayNext and confirms with a toast.
        /// </summary>
        protected void PlayTrackNext(Track track)
        {
            Player.PlayNext(track);
            Toast.Show($"Up next: {Strings.Truncate(track.Title, 40, "track")}", "⏭", 5000);
        }

        /// <summary>
        /// On-demand download: resolves the stream URL from the player and hands it to CacheService.DownloadAsync. Removes the
        /// download when already cached, and does nothing while a download is in flight.
        /// </summary>
        protected async Task DownloadTrackAsync(Track track)
        {
            // The cached check comes first, so the same action removes a downloaded track instead
            // of fetching it again. The in-flight check prevents a second concurrent download of
            // the same track.
            if (Cache.IsCached(track.Id))
            {
                Cache.RemoveTrack(track.Id);
                return;
            }
            if (Cache.IsDownloading(track.Id))
                return;
            // This requests a download URL at standard quality. A null result means no stream is
            // available.
            var playback = await Player.GetStreamUrlAsync(track.Id, hqRequested: false, downloadRequested: true);
            if (playback is null)
            {
                Toast.Show("This track couldn't be downloaded", "⚠️", 5000);
                return;
            }
            Cache.DownloadAsync(track, playback, null);
        }

        /// <summary>
        /// Plays the track, or toggles play/pause when it's already the loaded one.
        /// Any other track starts loading with its own queue and index.
        /// </summary>
        protected async Task PlayOrToggleAsync(Track track, List<Track> queue, int index)
        {
            if (Player.CurrentTrack?.Id == track.Id)
            {
                // The loaded track is paused or resumed in the JS player without calling
                // LoadTrackAsync again.
                if (Player.IsPlaying) await Js.InvokeVoidAsync("window.nuages.player.pause");
                else await Js.InvokeVoidAsync("window.nuages.player.play");
                return;
            }
            await Player.LoadTrackAsync(track, queue, index);
        }

        /// <summary>Runs <paramref name="action"/> on Enter/Space keydown only — lets a
        /// `div[role=button]` handle keyboard activation the way a native `&lt;button&gt;` would
        /// by default.</summary>
        protected static Task ActivateOnKey(KeyboardEventArgs e, Func<Task> action)
        {
            // "Spacebar" is the key value older browsers report for the space key.
            if (e.Key is not ("Enter" or " " or "Spacebar"))
                return Task.CompletedTask;
            return action();
        }

        protected void GoToUser(long? userId)
        {
            // An id of 0 is treated like null, and no navigation happens.
            if (userId is not (null or 0)) Nav.NavigateTo($"/user/{userId}");
        }

        protected void GoToPlaylist(long? playlistId)
        {
            if (playlistId is not (null or 0)) Nav.NavigateTo($"/library?playlist={playlistId}");
        }

        protected void GoToAlbum(Track track)
        {
            // There is no album page, so the link routes to the owning user's profile.
            GoToUser(track.User?.Id);
        }

        /// <summary>
        /// These fields are filled by name from the objects returned by the JS calls.
        /// </summary>
        private record ViewportSize(double W, double H);
        private record ElementRect(double Left, double Top, double Right, double Bottom, double Width, double Height);

        private bool _filterEnabled;
        // Track what this page pushed to the shared PageFilterState, so Dispose can undo it precisely (see EnableFilter/SetSearchPlaceholder).
        private string? _pushedPageLabel;
        private string? _pushedPlaceholder;
        private bool _pushedSearchHidden;
    }
}
