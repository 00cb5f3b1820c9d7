/*
 * Shows one user's profile page, keyed by the numeric UserId in the route, with a header card,
 * follow button and three tabs of tracks, playlists and the signed-in user's likes among this
 * user's tracks. LoadAsync fetches the user first, trying the v2 API and then v1. Only after the
 * user loads does it start the track and follow-state loads without awaiting them; the playlists
 * and liked lists load the first time their tab opens. Every load copies UserId before its first
 * await and drops its results if the route has since moved to another user, so one profile's late
 * responses never land on another's page. The markup is built by hand in BuildRenderTree and its
 * Render* helpers, which read the fields the loaders fill.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Nuages.Components.Shared;
using Nuages.Services;

namespace Nuages.Components.Pages;

[Route("/user/{UserId:long}")]
public class Profile : PageBase
{
    /// <summary>
    /// Bound from the route segment; a change to another user is picked up in OnParametersSetAsync,
    /// which clears the page and loads again.
    /// </summary>
    [Parameter] public long UserId { get; set; }

    /// <summary>
    /// One HttpClient shared by every instance of the page, so requests reuse the same client
    /// rather than creating one per page.
    /// </summary>
    private static readonly HttpClient _http = SharedHttp.Default;

    /// <summary>
    /// Added as a valueless attribute to every element built in code; the same attribute name is
    /// written inline in each literal markup string, so the two must stay identical or the scoped
    /// styles will not match.
    /// </summary>
    private const string CssScope = "b-iia7qlcwyi";

    /// <summary>
    /// Tracks tab contents; pages fetched by Load more are appended here rather than replacing it.
    /// </summary>
    private readonly List<Track> _tracks = new();
    private SoundCloudUser? _user;
    private bool _isLoading = true;
    private bool _isLoadingTracks;
    private bool _isLoadingMoreTracks;
    /// <summary>
    /// True only while the last track page returned a non-empty next link; _nextTracksHref holds
    /// that link and drives LoadMoreTracksAsync.
    /// </summary>
    private bool _hasMoreTracks;
    private string? _nextTracksHref;
    private string? _error;
    /// <summary>
    /// One of "tracks", "playlists" or "liked"; BuildRenderTree compares against these exact
    /// strings to pick the tab body.
    /// </summary>
    private string _activeTab = "tracks";
    private bool _isFollowing;
    private bool _isFollowLoading;
    /// <summary>
    /// Filled by scanning this user's tracks and keeping those the signed-in user has liked; its
    /// order is the order the scan met them.
    /// </summary>
    private readonly List<Track> _likedTracks = new();
    private bool _isLoadingLiked;
    /// <summary>
    /// Case-insensitive filter text for the liked tab, matched against title and uploader name.
    /// </summary>
    private string _likedSearch = "";
    private readonly List<Playlist> _playlists = new();
    private bool _isLoadingPlaylists;

    /// <summary>Builds an authenticated request, preferring v2 when the URL allows it.</summary>
    private async Task<HttpRequestMessage?> BuildRequestAsync(string url)
        => url.Contains("api-v2.soundcloud.com")
            ? await Auth.TryBuildAnyV2RequestAsync(url)
            : await Auth.BuildApiRequestAsync(url);

    /// <summary>
    /// Pairs each liked track with its position in the full _likedTracks list, not in the filtered
    /// result, so play and context actions still address the right list entry. With liked tracks
    /// [A, B, C] and a search matching only C, this yields one pair (C, 2), and playing it passes
    /// index 2 into _likedTracks.
    /// </summary>
    private IEnumerable<(Track Track, int Index)> FilteredLikedTracks =>
        string.IsNullOrWhiteSpace(_likedSearch)
            ? _likedTracks.Select((t, i) => (Track: t, Index: i))
            : _likedTracks
                .Select((t, i) => (Track: t, Index: i))
                .Where(x => (x.Track.Title?.Contains(_likedSearch, StringComparison.OrdinalIgnoreCase) == true)
                         || (x.Track.User?.Username?.Contains(_likedSearch, StringComparison.OrdinalIgnoreCase) == true));

    /// <summary>
    /// Subscribes to player changes before the first load so play-state highlights on rows refresh;
    /// Dispose removes the same handler.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Player.StateChanged += OnPlayerStateChanged;
        RequireAuth();
        await LoadAsync();
    }

    /// <summary>
    /// Runs after the first initialization and on every later parameter set; a reload happens only
    /// when the loaded user's Id differs from the route, so re-rendering the same profile keeps its
    /// lists.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Also true when _user is still null, such as after a failed or empty load.
        if (_user?.Id != UserId)
        {
            _user = null;
            _tracks.Clear();
            _playlists.Clear();
            _likedTracks.Clear();
            _activeTab = "tracks";
            _error = null;
            _isLoading = true;
            _isFollowing = false;
            _isFollowLoading = false;
            // A load of the previous profile still running stops at its next step (see the userId checks).
            _isLoadingLiked = false;
            // Clearing both flags matters: SwitchTab refuses to start a liked or playlists load
            // while its flag is set, so a flag left over from the old profile would block the new
            // profile's first load of that tab.
            _isLoadingPlaylists = false;
            await LoadAsync();
        }
    }

    /// <summary>
    /// Detaches from the player so its state events no longer reach this page once it is gone.
    /// </summary>
    public override void Dispose()
    {
        Player.StateChanged -= OnPlayerStateChanged;
        base.Dispose();
    }

    /// <summary>
    /// The player may raise StateChanged off the renderer's context, so the re-render is marshalled
    /// through InvokeAsync instead of calling StateHasChanged directly.
    /// </summary>
    private void OnPlayerStateChanged() => InvokeAsync(StateHasChanged);

    // ── Load ─────────────────────────────────────────────────────────────────

    private async Task LoadAsync()
    {
        // Captured before any await; compared with the live UserId after each await to tell
        // whether the route moved on meanwhile.
        var userId = UserId;
        _isLoading = true;
        _error     = null;
        // Renders the loading placeholder now, since the Retry button calls this method after an
        // error was shown.
        StateHasChanged();

        try
        {
            // Stays null until one of the two endpoints yields a body, which is what triggers the
            // v1 fallback below.
            SoundCloudUser? user = null;

            // Primary: v2 user endpoint.
            var v2Req = await Auth.TryBuildAnyV2RequestAsync($"https://api-v2.soundcloud.com/users/{UserId}");
            // A null request means no v2 request could be built, so the v1 path below is taken
            // without trying v2.
            if (v2Req is not null)
            {
                using (v2Req)
                {
                    var r = await _http.SendAsync(v2Req);
                    // A failed v2 status is only logged; user stays null so the v1 fallback still
                    // runs.
                    if (r.IsSuccessStatusCode)
                    {
                        var json = await r.Content.ReadAsStringAsync();
                        user = System.Text.Json.JsonSerializer.Deserialize<SoundCloudUser>(json);
                    }
                    else
                    {
                        Logger.Log($"Profile: v2 user fetch HTTP {(int)r.StatusCode} — falling back to v1", LogLevel.Warning, LogSource.App);
                    }
                }
            }

            // Fallback: v1 API if v2 was not available.
            if (user is null)
            {
                // Unlike v2, a v1 failure throws, which lands in the catch below and shows the
                // error block with Retry.
                using var req  = await Auth.BuildApiRequestAsync($"https://api.soundcloud.com/users/{UserId}");
                using var resp = await _http.SendAsync(req);
                var json = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                    throw new Exception($"HTTP {(int)resp.StatusCode}");
                user = System.Text.Json.JsonSerializer.Deserialize<SoundCloudUser>(json);
            }

            // If the v1 body deserializes to null, _user stays null and _error is not set. In that
            // case the render shows neither the hero nor the error block.
            // Another profile was opened meanwhile: its own loads fill the page.
            if (userId != UserId) return;
            // Set before _isLoading is cleared so the first render after loading already has the
            // hero to show.
            _user = user;
        }
        catch (Exception ex)
        {
            // A failure for a profile the page has already left is dropped without touching the
            // current one's error state.
            if (userId != UserId) return;
            _error   = "Could not load profile: " + ex.Message;
            _isLoading = false;
            StateHasChanged();
            return;
        }

        // The track and follow loads start only on success and are not awaited, so the header
        // appears before either finishes; each reports its own failures through the logger.
        _isLoading = false;
        StateHasChanged();
        _ = LoadTracksAsync();
        _ = LoadFollowStateAsync();
    }

    /// <summary>
    /// Sets _isFollowing for the signed-in user towards this profile; skipped when disconnected or
    /// viewing one's own profile, the same cases where RenderHero hides the follow button.
    /// </summary>
    private async Task LoadFollowStateAsync()
    {
        if (!Auth.IsConnected || UserId == Auth.UserId) return;
        // Taken after the early return but before any await, so the writes below can skip a
        // profile that is no longer shown.
        var userId = UserId;
        try
        {
            var v2 = await Auth.TryBuildV2RequestAsync($"https://api-v2.soundcloud.com/me/followings/{UserId}");
            if (v2 is not null)
            {
                using (v2)
                {
                    var resp = await _http.SendAsync(v2);
                    // Any success status means a following exists; any other status, such as not
                    // found, leaves the state as not following.
                    if (userId == UserId) _isFollowing = resp.IsSuccessStatusCode;
                }
            }
            else
            {
                // Fallback: v1, 200=following / anything else=not.
                using var req = await Auth.BuildApiRequestAsync($"https://api.soundcloud.com/me/followings/{UserId}");
                // Same rule on v1: a 2xx reply means following, everything else means not.
                var resp = await _http.SendAsync(req);
                if (userId == UserId) _isFollowing = resp.IsSuccessStatusCode;
            }
            StateHasChanged();
        }
        catch (Exception ex)
        {
            Logger.Log("Profile: follow state check failed — " + ex.Message, LogLevel.Warning, LogSource.App);
        }
    }

    /// <summary>
    /// Follows or unfollows through the v1 followings endpoint and flips _isFollowing only when the
    /// server accepts the change.
    /// </summary>
    private async Task ToggleFollowAsync()
    {
        // Drops clicks that arrive while a request is in flight; the button is also rendered
        // disabled during that time.
        if (_isFollowLoading) return;
        _isFollowLoading = true;
        StateHasChanged();
        try
        {
            // PUT creates the following, DELETE removes it, chosen from the current state.
            var method = _isFollowing ? HttpMethod.Delete : HttpMethod.Put;
            using var req = await Auth.BuildApiRequestAsync(
                $"https://api.soundcloud.com/me/followings/{UserId}", method);
            var resp = await _http.SendAsync(req);
            var code = (int)resp.StatusCode;
            // Any 2xx flips the state. A 404 on DELETE also counts, since the server has no
            // following to remove, so the button moves to Follow; a 404 on PUT leaves it
            // unchanged.
            if (code is >= 200 and < 300 || (_isFollowing && code == 404))
                _isFollowing = !_isFollowing;
        }
        catch (Exception ex)
        {
            Logger.Log("Profile: toggle follow failed — " + ex.Message, LogLevel.Warning, LogSource.App);
        }
        // Reached after both success and a caught failure, so the button always becomes usable
        // again.
        _isFollowLoading = false;
        StateHasChanged();
    }

    /// <summary>
    /// Reloads the Tracks tab from its first page: clears the list and paging state, fetches 20
    /// tracks, and uses the v1 endpoint only when v2 gives nothing.
    /// </summary>
    private async Task LoadTracksAsync()
    {
        var userId = UserId;
        _isLoadingTracks = true;
        // Clearing here means a reload never mixes the old first page with the new one.
        _tracks.Clear();
        _nextTracksHref  = null;
        _hasMoreTracks   = false;
        StateHasChanged();

        try
        {
            // Try v2 first; fall back to v1 if the v2 request cannot be built
            // or fails.
            if (!await FetchTracksAsync($"https://api-v2.soundcloud.com/users/{UserId}/tracks?linked_partitioning=true&limit=20") && userId == UserId)
                await FetchTracksAsync($"https://api.soundcloud.com/users/{UserId}/tracks?linked_partitioning=true&limit=20");
        }
        catch (Exception ex)
        {
            Logger.Log("Profile: load tracks failed — " + ex.Message, LogLevel.Warning, LogSource.App);
        }

        // Another profile was opened meanwhile: its own loads fill the page.
        if (userId != UserId) return;
        _isLoadingTracks = false;
        StateHasChanged();
    }

    private async Task LoadMoreTracksAsync()
    {
        // Nothing to fetch without a next link; the Load more button is only rendered when
        // _hasMoreTracks is true.
        if (!_hasMoreTracks || _nextTracksHref is null) return;
        _isLoadingMoreTracks = true;

        try
        {
            // The next link is routed by BuildRequestAsync, so a v2 link keeps using v2 and a v1
            // link keeps using v1.
            await FetchTracksAsync(_nextTracksHref);
        }
        catch (Exception ex)
        {
            Logger.Log("Profile: load more tracks failed — " + ex.Message, LogLevel.Warning, LogSource.App);
        }

        // Cleared whether or not the fetch worked, so the Load more button comes back after a
        // failure.
        _isLoadingMoreTracks = false;
        StateHasChanged();
    }

    /// <summary>Fetches one page of tracks into <see cref="_tracks"/>.
    /// Returns false when the request could not be built, failed or returned
    /// nothing, signalling the caller to try the fallback endpoint.</summary>
    private async Task<bool> FetchTracksAsync(string url)
    {
        // Captured before the first await, like every loader here, to detect a route change before
        // appending.
        var userId = UserId;
        // A using declaration on a null request does nothing, so the null check below is enough.
        using var req = await BuildRequestAsync(url);
        if (req is null) return false;
        using var resp = await _http.SendAsync(req);
        // The body is read before the status check but only parsed on success.
        var json = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
        {
            // Only the first 60 characters of the URL are logged; a 90-character URL logs its
            // first 60 followed by the ellipsis, a 40-character one logs whole.
            Logger.Log($"Profile: tracks fetch HTTP {(int)resp.StatusCode} ({url[..Math.Min(60, url.Length)]}…)", LogLevel.Warning, LogSource.App);
            return false;
        }

        var result = System.Text.Json.JsonSerializer.Deserialize<TrackCollection>(json);
        // An empty body for a success status counts as failure, so the caller may try the other
        // endpoint.
        if (result is null) return false;
        // Another profile was opened meanwhile: these tracks are not its own.
        if (userId != UserId) return true;

        // Appends rather than replaces, which is how Load more grows the list; null entries in the
        // response are dropped.
        _tracks.AddRange(result.Collection.Where(t => t is not null));
        _nextTracksHref = result.NextHref;
        // An empty or missing next link ends paging and hides the Load more button.
        _hasMoreTracks  = !string.IsNullOrEmpty(_nextTracksHref);
        return true;
    }

    // ── Playlists ─────────────────────────────────────────────────────────────

    private async Task LoadPlaylistsAsync()
    {
        // Fetches every playlist page for this user into _playlists, following next links until
        // none remain.
        var userId = UserId;
        _isLoadingPlaylists = true;
        _playlists.Clear();
        StateHasChanged();

        // Uses only the v2 endpoint with 100 playlists per page; there is no v1 fallback for
        // playlists.
        var nextHref = $"https://api-v2.soundcloud.com/users/{UserId}/playlists_without_albums?linked_partitioning=true&limit=100";

        try
        {
            while (nextHref is not null)
            {
                using var req = await Auth.TryBuildAnyV2RequestAsync(nextHref);
                // No v2 request available: stop with whatever pages were already added.
                if (req is null) break;
                using var resp = await _http.SendAsync(req);
                if (!resp.IsSuccessStatusCode)
                {
                    Logger.Log($"Profile: playlists fetch HTTP {(int)resp.StatusCode}", LogLevel.Warning, LogSource.App);
                    break;
                }
                var json   = await resp.Content.ReadAsStringAsync();
                var result = System.Text.Json.JsonSerializer.Deserialize<PlaylistCollection>(json);
                if (result is null) break;
                // Another profile was opened meanwhile: its own loads fill the page.
                if (userId != UserId) return;
                _playlists.AddRange(result.Collection.Where(p => p is not null));
                nextHref = result.NextHref;
                // Re-renders after each page, so playlists appear as they arrive while the Loading
                // more note stays visible.
                StateHasChanged();
            }
        }
        catch (Exception ex) { Logger.Log("Profile: load playlists failed — " + ex.Message, LogLevel.Warning, LogSource.App); }

        // A stale load leaves the new profile's loading flag alone.
        if (userId != UserId) return;
        _isLoadingPlaylists = false;
        StateHasChanged();
    }

    /// <summary>
    /// Opens the playlist in the library page by its Id as a query value.
    /// </summary>
    private void OpenPlaylist(Playlist playlist) =>
        Nav.NavigateTo($"/library?playlist={playlist.Id}");

    // ── Actions ───────────────────────────────────────────────────────────────

    private Task PlayTrackAsync(Track track, int index)
        => PlayOrToggleAsync(track, _tracks, index);

    /// <summary>
    /// Pointer-opened menu; hands the mouse event and the track's items to OpenContext.
    /// </summary>
    private Task OpenTrackContext(MouseEventArgs e, Track track, int index)
        => OpenContext(e, BuildTrackContextItems(track, index));

    /// <summary>Keyboard-accessible context menu, anchored to the ⋯ button
    /// inside the given CtxId-tagged scope (no pointer coordinates exist).</summary>
    private Task OpenTrackContextAt(string anchorId, Track track, int index)
        => OpenContextAtElementAsync(anchorId, BuildTrackContextItems(track, index));

    /// <summary>
    /// Menu items for a row in the Tracks tab; the play entry plays from _tracks at the given
    /// index, while the liked tab's builder plays from _likedTracks.
    /// </summary>
    private IReadOnlyList<ContextMenuItem> BuildTrackContextItems(Track track, int index) =>
    [
        MenuPlay(() => PlayTrackAsync(track, index)),
        MenuPlayNext(track), MenuAddToQueue(track), ContextMenuItem.Separator,
        MenuAddToPlaylist(track), MenuLike(track, false), MenuDownload(track),
    ];

    private Task OpenLikedTrackContext(MouseEventArgs e, Track track, int index)
        => OpenContext(e, BuildLikedTrackContextItems(track, index));

    private Task OpenLikedTrackContextAt(string anchorId, Track track, int index)
        => OpenContextAtElementAsync(anchorId, BuildLikedTrackContextItems(track, index));

    /// <summary>
    /// Same entries as the Tracks tab menu except play, which targets _likedTracks so playback
    /// continues through the liked list.
    /// </summary>
    private IReadOnlyList<ContextMenuItem> BuildLikedTrackContextItems(Track track, int index) =>
    [
        MenuPlay(() => PlayLikedTrackAsync(track, index)),
        MenuPlayNext(track), MenuAddToQueue(track), ContextMenuItem.Separator,
        MenuAddToPlaylist(track), MenuLike(track, false), MenuDownload(track),
    ];

    // ── Tabs ──────────────────────────────────────────────────────────────────

    private async Task SwitchTab(string tab)
    {
        // Set first so the tab header switches at once, even while the awaited load below runs.
        _activeTab = tab;
        // Each list loads lazily the first time its tab opens, and only while it is empty. If a
        // scan finds no liked tracks, the list stays empty and the scan runs again every time the
        // liked tab is opened. A load still running is not started again.
        if (tab == "liked" && _likedTracks.Count == 0 && !_isLoadingLiked)
            await LoadLikedTracksAsync();
        else if (tab == "playlists" && _playlists.Count == 0 && !_isLoadingPlaylists)
            await LoadPlaylistsAsync();
        // Final render for the case where no load was needed.
        StateHasChanged();
    }

    /// <summary>
    /// Scans this user's uploads page by page and keeps the tracks LikeService reports as liked by
    /// the signed-in user.
    /// </summary>
    private async Task LoadLikedTracksAsync()
    {
        var userId = UserId;
        _isLoadingLiked = true;
        _likedTracks.Clear();
        StateHasChanged();

        // Walk this user's track list, collecting any the signed-in user has liked.
        var url = $"https://api-v2.soundcloud.com/users/{UserId}/tracks?linked_partitioning=true&limit=200";
        // Counts requests made; the loop stops after 50, so with 200 requested per page at most
        // 10,000 tracks are scanned.
        var pages = 0;
        try
        {
            while (url is not null && pages < 50)
            {
                using var req = await BuildRequestAsync(url);
                if (req is null) break;
                using var resp = await _http.SendAsync(req);
                var json = await resp.Content.ReadAsStringAsync();
                // A failed status ends the scan quietly with whatever was found so far.
                if (!resp.IsSuccessStatusCode) break;

                var result = System.Text.Json.JsonSerializer.Deserialize<TrackCollection>(json);
                if (result is null) break;
                // Another profile was opened meanwhile: its own loads fill the page.
                if (userId != UserId) return;

                // Null entries are skipped before asking LikeService about the track Id.
                var batch = result.Collection.Where(t => t is not null && LikeService.IsLiked(t.Id)).ToList();
                if (batch.Count > 0)
                {
                    _likedTracks.AddRange(batch);
                    // Renders only when a page adds matches, which updates the running "found so
                    // far" count.
                    StateHasChanged();
                }

                url = result.NextHref;
                pages++;
                // Waits 300 ms only between pages, never after the last one, to space out the
                // requests.
                if (url is not null)
                    await Task.Delay(300);
            }
        }
        catch (Exception ex) { Logger.Log("Profile: load liked tracks failed — " + ex.Message, LogLevel.Warning, LogSource.App); }

        // A stale scan leaves the new profile's flag untouched; OnParametersSetAsync already reset
        // it.
        if (userId != UserId) return;
        _isLoadingLiked = false;
        StateHasChanged();
    }

    /// <summary>
    /// Plays from the full liked list, so index must be the track's position in _likedTracks, as
    /// FilteredLikedTracks supplies.
    /// </summary>
    private Task PlayLikedTrackAsync(Track track, int index)
        => PlayOrToggleAsync(track, _likedTracks, index);

    /// <summary>
    /// Steps back through browser history through JS; the returned task is not awaited.
    /// </summary>
    private void GoBack() => Js.InvokeVoidAsync("history.back");

    private static string FormatCount(long n) => Strings.Count(n);
    private static string FormatDuration(long ms) => Strings.Duration(ms);

    // ── Rendering ─────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per call site so the renderer can diff the tree; each number
        // is used by one call only, across this method and all Render* helpers.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "profile-page");
        // Valueless attribute that the scoped styles select on.
        builder.AddAttribute(2, CssScope);

        // Exactly one of loading, error, or loaded profile renders; if loading ended with neither
        // a user nor an error, the div stays empty.
        if (_isLoading)
        {
            builder.AddMarkupContent(3, "<div class=\"feed-placeholder\" b-iia7qlcwyi><p class=\"text-muted\" b-iia7qlcwyi>Loading profile…</p></div>");
        }
        else if (_error is not null)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "feed-placeholder");
            builder.AddAttribute(6, CssScope);
            builder.OpenElement(7, "p");
            builder.AddAttribute(8, "class", "text-error");
            builder.AddAttribute(9, CssScope);
            builder.AddContent(10, _error);
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n            ");
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "class", "btn-subtle");
            // Retry reruns LoadAsync for the current UserId.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
            builder.AddAttribute(15, CssScope);
            builder.AddContent(16, "Retry");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_user is not null)
        {
            // The hero and tabs always render; only the active tab's body follows.
            RenderHero(builder, _user);
            RenderTabs(builder);
            if (_activeTab == "tracks") RenderTracksTab(builder);
            if (_activeTab == "playlists") RenderPlaylistsTab(builder);
            if (_activeTab == "liked") RenderLikedTab(builder);
        }

        builder.CloseElement();
        // Numbering resumes at 230 here, above the 229 the helpers reach, so no sequence number is
        // shared.
        builder.AddMarkupContent(230, "\r\n\r\n");

        // The context menu's position, items and visibility come from the Ctx* state kept by the
        // base class; one menu instance serves all rows.
        builder.OpenComponent<ContextMenu>(231);
        builder.AddComponentParameter(232, "Visible", CtxVisible);
        builder.AddComponentParameter(233, "X", CtxX);
        builder.AddComponentParameter(234, "Y", CtxY);
        builder.AddComponentParameter(235, "AnchorRight", CtxAnchorRight);
        builder.AddComponentParameter(236, "AnchorBottom", CtxAnchorBottom);
        builder.AddComponentParameter(237, "Items", CtxItems);
        builder.AddComponentParameter(238, "OnClose", EventCallback.Factory.Create(this, CloseContext));
        builder.CloseComponent();
        builder.AddMarkupContent(239, "\r\n");

        // The picker shows for whatever PickerTrack holds and closes through ClosePlaylistPicker.
        builder.OpenComponent<PlaylistPicker>(240);
        builder.AddComponentParameter(241, "Track", PickerTrack);
        builder.AddComponentParameter(242, "OnClose", EventCallback.Factory.Create(this, ClosePlaylistPicker));
        builder.CloseComponent();
    }

    /// <summary>
    /// Header card: back button, avatar, names, counts, description and, when allowed, the follow
    /// button.
    /// </summary>
    private void RenderHero(RenderTreeBuilder builder, SoundCloudUser user)
    {
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "profile-hero");
        builder.AddAttribute(19, CssScope);

        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "profile-back");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddAttribute(23, CssScope);
        builder.AddMarkupContent(24, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"currentColor\" b-iia7qlcwyi><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\" b-iia7qlcwyi></path></svg>");
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n            ");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "profile-avatar-wrap");
        builder.AddAttribute(28, CssScope);
        builder.OpenElement(29, "img");
        builder.AddAttribute(30, "class", "profile-avatar");
        // The avatar URL is passed through Quality.ResizeUrl for thumbnail size.
        builder.AddAttribute(31, "src", Quality.ResizeUrl(user.AvatarUrl, ImageContext.Thumbnail));
        builder.AddAttribute(32, "alt", user.Username);
        builder.AddAttribute(33, CssScope);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n            ");

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "profile-info");
        builder.AddAttribute(37, CssScope);

        builder.OpenElement(38, "h1");
        builder.AddAttribute(39, "class", "profile-username");
        builder.AddAttribute(40, CssScope);
        builder.AddContent(41, user.Username);
        builder.CloseElement();

        // Full name only shows when set, so an empty name leaves no blank line.
        if (!string.IsNullOrEmpty(user.FullName))
        {
            builder.OpenElement(42, "p");
            builder.AddAttribute(43, "class", "profile-fullname");
            builder.AddAttribute(44, CssScope);
            builder.AddContent(45, user.FullName);
            builder.CloseElement();
        }

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "profile-stats");
        builder.AddAttribute(48, CssScope);
        // Each count is nullable; the pattern match skips the stat entirely when the API gave no
        // value.
        if (user.FollowersCount is long followers)
        {
            builder.OpenElement(49, "span");
            builder.AddAttribute(50, "class", "profile-stat");
            builder.AddAttribute(51, CssScope);
            builder.OpenElement(52, "strong");
            builder.AddAttribute(53, CssScope);
            builder.AddContent(54, FormatCount(followers));
            builder.CloseElement();
            builder.AddContent(55, " followers");
            builder.CloseElement();
        }
        if (user.FollowingsCount is long followings)
        {
            builder.OpenElement(56, "span");
            builder.AddAttribute(57, "class", "profile-stat");
            builder.AddAttribute(58, CssScope);
            builder.OpenElement(59, "strong");
            builder.AddAttribute(60, CssScope);
            builder.AddContent(61, FormatCount(followings));
            builder.CloseElement();
            builder.AddContent(62, " following");
            builder.CloseElement();
        }
        // A zero track count is hidden, and the suffix makes 1 read "1 track" and 3 read "3
        // tracks".
        if (user.TrackCount is int trackCount && trackCount > 0)
        {
            builder.OpenElement(63, "span");
            builder.AddAttribute(64, "class", "profile-stat");
            builder.AddAttribute(65, CssScope);
            builder.OpenElement(66, "strong");
            builder.AddAttribute(67, CssScope);
            builder.AddContent(68, trackCount);
            builder.CloseElement();
            builder.AddContent(69, " track");
            builder.AddContent(70, trackCount == 1 ? "" : "s");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(user.Description))
        {
            builder.OpenElement(71, "p");
            builder.AddAttribute(72, "class", "profile-desc");
            builder.AddAttribute(73, CssScope);
            builder.AddContent(74, user.Description);
            builder.CloseElement();
        }

        // Matches the guard in LoadFollowStateAsync: no follow button on one's own profile or when
        // disconnected.
        if (UserId != Auth.UserId && Auth.IsConnected)
        {
            builder.OpenElement(75, "button");
            // The extra modifier class marks the following state; the trailing space left when not
            // following is harmless in a class list.
            builder.AddAttribute(76, "class", "profile-follow-btn " + (_isFollowing ? "profile-follow-btn--following" : ""));
            // Disabled while ToggleFollowAsync runs, backing its own re-entry guard.
            builder.AddAttribute(77, "disabled", _isFollowLoading);
            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFollowAsync));
            builder.AddAttribute(79, CssScope);
            if (_isFollowing)
            {
                builder.AddMarkupContent(80, "<svg width=\"13\" height=\"13\" viewBox=\"0 0 24 24\" fill=\"currentColor\" b-iia7qlcwyi><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\" b-iia7qlcwyi></path></svg>\r\n                            ");
                builder.AddMarkupContent(81, "<span b-iia7qlcwyi>Following</span>");
            }
            else
            {
                builder.AddMarkupContent(82, "<svg width=\"13\" height=\"13\" viewBox=\"0 0 24 24\" fill=\"currentColor\" b-iia7qlcwyi><path d=\"M15 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm-9-2V7H4v3H1v2h3v3h2v-3h3v-2H6zm9 4c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z\" b-iia7qlcwyi></path></svg>\r\n                            ");
                builder.AddMarkupContent(83, "<span b-iia7qlcwyi>Follow</span>");
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Three tab buttons; the one matching _activeTab gets the active modifier class.
    /// </summary>
    private void RenderTabs(RenderTreeBuilder builder)
    {
        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "profile-tabs");
        builder.AddAttribute(86, CssScope);

        builder.OpenElement(87, "button");
        builder.AddAttribute(88, "class", "profile-tab " + (_activeTab == "tracks" ? "profile-tab--active" : ""));
        // Each click goes through SwitchTab, which may start that tab's first load.
        builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchTab("tracks")));
        builder.AddAttribute(90, CssScope);
        builder.AddContent(91, "Tracks");
        builder.CloseElement();
        builder.AddMarkupContent(92, "\r\n            ");

        builder.OpenElement(93, "button");
        builder.AddAttribute(94, "class", "profile-tab " + (_activeTab == "playlists" ? "profile-tab--active" : ""));
        builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchTab("playlists")));
        builder.AddAttribute(96, CssScope);
        builder.AddContent(97, "Playlists");
        builder.CloseElement();
        builder.AddMarkupContent(98, "\r\n            ");

        builder.OpenElement(99, "button");
        builder.AddAttribute(100, "class", "profile-tab " + (_activeTab == "liked" ? "profile-tab--active" : ""));
        builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchTab("liked")));
        builder.AddAttribute(102, CssScope);
        builder.AddContent(103, "My Likes");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Tracks tab body: a placeholder during the first load, then track rows and an optional Load
    /// more control.
    /// </summary>
    private void RenderTracksTab(RenderTreeBuilder builder)
    {
        // With no tracks and no load running nothing is rendered, so a user with zero uploads
        // shows an empty tab rather than a message.
        if (_tracks.Count == 0 && !_isLoadingTracks) return;

        builder.OpenElement(104, "div");
        builder.AddAttribute(105, "class", "feed-section");
        builder.AddAttribute(106, CssScope);
        builder.AddMarkupContent(107, "<h2 class=\"feed-section__title\" b-iia7qlcwyi>Tracks</h2>");

        // The placeholder shows only before the first page arrives; later loads keep the rows
        // visible.
        if (_isLoadingTracks && _tracks.Count == 0)
        {
            builder.AddMarkupContent(108, "<div class=\"feed-placeholder\" style=\"flex:unset;padding:24px 0\" b-iia7qlcwyi><p class=\"text-muted\" b-iia7qlcwyi>Loading tracks…</p></div>");
        }
        else
        {
            builder.OpenElement(109, "div");
            builder.AddAttribute(110, "class", "liked-list");
            builder.AddAttribute(111, CssScope);
            // i is the track's position in _tracks, used both for playback and for the context
            // anchor id.
            foreach (var (track, i) in _tracks.Select((t, n) => (t, n)))
            {
                // Unique per row, so keyboard-opened menus can anchor to the right row's button.
                var ctxId = $"ctx-profile-tracks-{i}";
                // Compared by Id so the row lights up even if the player holds a different Track
                // instance.
                var isCurrent = Player.CurrentTrack?.Id == track.Id;
                builder.OpenComponent<TrackRow>(112);
                builder.AddComponentParameter(113, "Track", track);
                builder.AddComponentParameter(114, "IsCurrent", isCurrent);
                builder.AddComponentParameter(115, "IsPlaying", isCurrent && Player.IsPlaying);
                builder.AddComponentParameter(116, "Liked", IsLiked(track.Id));
                builder.AddComponentParameter(117, "Subtitle", FormatDuration(track.Duration));
                builder.AddComponentParameter(118, "CtxId", ctxId);
                builder.AddComponentParameter(119, "OnPlay", EventCallback.Factory.Create(this, () => PlayTrackAsync(track, i)));
                builder.AddComponentParameter(120, "OnLike", EventCallback.Factory.Create(this, () => ToggleLikeAsync(track)));
                builder.AddComponentParameter(121, "OnAlbum", EventCallback.Factory.Create(this, () => GoToUser(track.User?.Id)));
                builder.AddComponentParameter(122, "OnCtxButton", EventCallback.Factory.Create(this, () => OpenTrackContextAt(ctxId, track, i)));
                builder.AddComponentParameter(123, "OnContextMenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OpenTrackContext(e, track, i)));
                // Extra content beside the title: a CacheIcon for this track.
                builder.AddComponentParameter(124, "TitleExtra", (RenderFragment)(extra =>
                {
                    extra.OpenComponent<CacheIcon>(125);
                    extra.AddComponentParameter(126, "TrackId", track.Id);
                    extra.AddComponentParameter(127, "Track", track);
                    extra.CloseComponent();
                }));
                // Keyed by track Id so rows keep their identity as pages are appended.
                builder.SetKey(track.Id);
                builder.CloseComponent();
            }
            builder.CloseElement();

            // Shown while more pages exist; during a fetch it swaps the button for a loading note.
            if (_hasMoreTracks)
            {
                builder.OpenElement(128, "div");
                builder.AddAttribute(129, "class", "feed-loadmore");
                builder.AddAttribute(130, CssScope);
                if (_isLoadingMoreTracks)
                {
                    builder.AddMarkupContent(131, "<p class=\"text-muted\" b-iia7qlcwyi>Loading more…</p>");
                }
                else
                {
                    builder.OpenElement(132, "button");
                    builder.AddAttribute(133, "class", "btn-subtle");
                    builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadMoreTracksAsync));
                    builder.AddAttribute(135, CssScope);
                    builder.AddContent(136, "Load more");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Playlists tab body: a loading placeholder, an empty message, or a grid of cards.
    /// </summary>
    private void RenderPlaylistsTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(137, "div");
        builder.AddAttribute(138, "class", "feed-section");
        builder.AddAttribute(139, CssScope);
        builder.AddMarkupContent(140, "<h2 class=\"feed-section__title\" b-iia7qlcwyi>Playlists</h2>");

        // The loading placeholder appears only before the first page; afterwards the grid shows
        // with a note below.
        if (_isLoadingPlaylists && _playlists.Count == 0)
        {
            builder.AddMarkupContent(141, "<div class=\"feed-placeholder\" style=\"flex:unset;padding:24px 0\" b-iia7qlcwyi><p class=\"text-muted\" b-iia7qlcwyi>Loading playlists…</p></div>");
        }
        else if (_playlists.Count == 0)
        {
            // Reached when loading ended with nothing, including after a failed or skipped fetch.
            builder.AddMarkupContent(142, "<div class=\"feed-placeholder\" style=\"flex:unset;padding:24px 0\" b-iia7qlcwyi><p class=\"text-muted\" b-iia7qlcwyi>No playlists yet.</p></div>");
        }
        else
        {
            builder.OpenElement(143, "div");
            builder.AddAttribute(144, "class", "feed");
            builder.AddAttribute(145, CssScope);
            foreach (var playlist in _playlists)
            {
                // Falls back to the first track's artwork when the playlist has none; both missing
                // passes null to ResizeUrl.
                var artwork = Quality.ResizeUrl(
                    playlist.ArtworkUrl ?? playlist.Tracks?.FirstOrDefault()?.ArtworkUrl,
                    ImageContext.Thumbnail);

                builder.OpenElement(146, "div");
                builder.AddAttribute(147, "class", "track-card");
                builder.AddAttribute(148, "role", "button");
                builder.AddAttribute(149, "tabindex", "0");
                builder.AddAttribute(150, "aria-label", "Open playlist " + playlist.Title);
                builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPlaylist(playlist)));
                // Keyboard activation of the card opens the same playlist as a click, through
                // ActivateOnKey.
                builder.AddAttribute(152, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => ActivateOnKey(e, () =>
                {
                    OpenPlaylist(playlist);
                    return Task.CompletedTask;
                })));
                builder.AddAttribute(153, CssScope);
                // Keyed by playlist Id so cards keep identity as pages stream in.
                builder.SetKey(playlist.Id);

                builder.OpenElement(154, "div");
                builder.AddAttribute(155, "class", "liked-card-art-wrap");
                builder.AddAttribute(156, CssScope);
                builder.OpenElement(157, "img");
                builder.AddAttribute(158, "class", "track-card__artwork");
                builder.AddAttribute(159, "src", artwork);
                builder.AddAttribute(160, "alt", playlist.Title);
                builder.AddAttribute(161, "loading", "lazy");
                builder.AddAttribute(162, CssScope);
                builder.CloseElement();
                builder.AddMarkupContent(163, "\r\n                                    ");
                builder.AddMarkupContent(164, "<div class=\"track-play-overlay\" b-iia7qlcwyi><svg width=\"28\" height=\"28\" viewBox=\"0 0 24 24\" fill=\"currentColor\" b-iia7qlcwyi><path d=\"M8 5v14l11-7z\" b-iia7qlcwyi></path></svg></div>");
                builder.CloseElement();
                builder.AddMarkupContent(165, "\r\n                                ");

                builder.OpenElement(166, "div");
                builder.AddAttribute(167, "class", "track-card__body");
                builder.AddAttribute(168, CssScope);
                builder.OpenElement(169, "span");
                builder.AddAttribute(170, "class", "track-card__title");
                builder.AddAttribute(171, CssScope);
                builder.AddContent(172, playlist.Title);
                builder.CloseElement();
                builder.AddMarkupContent(173, "\r\n                                    ");
                builder.OpenElement(174, "span");
                builder.AddAttribute(175, "class", "track-card__artist");
                builder.AddAttribute(176, CssScope);
                // A count of zero or less shows the word Playlist; 1 shows "1 track" and 12 shows
                // "12 tracks".
                builder.AddContent(177, playlist.TrackCount <= 0
                    ? "Playlist"
                    : $"{playlist.TrackCount} track{(playlist.TrackCount == 1 ? "" : "s")}");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            // Present while later pages are still being fetched.
            if (_isLoadingPlaylists)
                builder.AddMarkupContent(178, "<div class=\"feed-loadmore\" b-iia7qlcwyi><p class=\"text-muted\" b-iia7qlcwyi>Loading more…</p></div>");
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Liked tab body: a search box, then scanning progress, an empty message, the filtered rows,
    /// or a no-results note.
    /// </summary>
    private void RenderLikedTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(179, "div");
        builder.AddAttribute(180, "class", "feed-section");
        builder.AddAttribute(181, CssScope);

        builder.OpenElement(182, "div");
        builder.AddAttribute(183, "class", "profile-liked-header");
        builder.AddAttribute(184, CssScope);
        builder.AddMarkupContent(185, "<h2 class=\"feed-section__title\" b-iia7qlcwyi>My Likes on this Profile</h2>\r\n                    ");
        builder.OpenElement(186, "input");
        builder.AddAttribute(187, "class", "profile-liked-search");
        builder.AddAttribute(188, "id", "profile-liked-search");
        builder.AddAttribute(189, "name", "profile-liked-search");
        builder.AddAttribute(190, "type", "search");
        builder.AddAttribute(191, "placeholder", "Search…");
        // The box shows the current filter; each keystroke updates _likedSearch and the event
        // callback re-renders, which reapplies the filter.
        builder.AddAttribute(192, "value", _likedSearch);
        builder.AddAttribute(193, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _likedSearch = e.Value?.ToString() ?? string.Empty;
        }));
        builder.AddAttribute(194, CssScope);
        builder.CloseElement();
        builder.CloseElement();

        // While scanning, rows are hidden and only a running count shows; 3 matches so far reads
        // "Scanning tracks — 3 found so far…".
        if (_isLoadingLiked)
        {
            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "class", "feed-placeholder");
            builder.AddAttribute(197, "style", "flex:unset;padding:24px 0");
            builder.AddAttribute(198, CssScope);
            builder.OpenElement(199, "p");
            builder.AddAttribute(200, "class", "text-muted");
            builder.AddAttribute(201, CssScope);
            builder.AddContent(202, "Scanning tracks");
            builder.AddContent(203, _likedTracks.Count > 0 ? $" — {_likedTracks.Count} found so far…" : "…");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_likedTracks.Count == 0)
        {
            // Reached after a finished scan with no matches; SwitchTab will scan again the next
            // time this tab opens.
            builder.AddMarkupContent(204, "<div class=\"feed-placeholder\" style=\"flex:unset;padding:24px 0\" b-iia7qlcwyi><p class=\"text-muted\" b-iia7qlcwyi>You haven't liked any tracks from this profile.</p></div>");
        }
        else if (FilteredLikedTracks.Any())
        {
            // Rows for the filtered matches only; the empty-search case yields every liked track.
            builder.OpenElement(205, "div");
            builder.AddAttribute(206, "class", "liked-list");
            builder.AddAttribute(207, CssScope);
            foreach (var (track, i) in FilteredLikedTracks)
            {
                // Built from the full-list index, so ids stay unique and stable while filtering.
                var ctxId = $"ctx-profile-liked-{i}";
                var isCurrent = Player.CurrentTrack?.Id == track.Id;
                builder.OpenComponent<TrackRow>(208);
                builder.AddComponentParameter(209, "Track", track);
                builder.AddComponentParameter(210, "IsCurrent", isCurrent);
                builder.AddComponentParameter(211, "IsPlaying", isCurrent && Player.IsPlaying);
                builder.AddComponentParameter(212, "Liked", IsLiked(track.Id));
                // Liked rows hide the album badge and offer the artist link instead of the album
                // action used in the Tracks tab.
                builder.AddComponentParameter(213, "ShowAlbumBadge", false);
                builder.AddComponentParameter(214, "CtxId", ctxId);
                builder.AddComponentParameter(215, "OnPlay", EventCallback.Factory.Create(this, () => PlayLikedTrackAsync(track, i)));
                builder.AddComponentParameter(216, "OnArtist", EventCallback.Factory.Create(this, () => GoToUser(track.User?.Id)));
                builder.AddComponentParameter(217, "OnLike", EventCallback.Factory.Create(this, () => ToggleLikeAsync(track)));
                builder.AddComponentParameter(218, "OnCtxButton", EventCallback.Factory.Create(this, () => OpenLikedTrackContextAt(ctxId, track, i)));
                builder.AddComponentParameter(219, "OnContextMenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OpenLikedTrackContext(e, track, i)));
                // Keyed by track Id so rows keep identity as the filter changes.
                builder.SetKey(track.Id);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
        else if (!string.IsNullOrWhiteSpace(_likedSearch))
        {
            // Reached when the liked list is non-empty but the search matched nothing; the search
            // text is echoed back.
            builder.OpenElement(220, "div");
            builder.AddAttribute(221, "class", "feed-placeholder");
            builder.AddAttribute(222, "style", "flex:unset;padding:24px 0");
            builder.AddAttribute(223, CssScope);
            builder.OpenElement(224, "p");
            builder.AddAttribute(225, "class", "text-muted");
            builder.AddAttribute(226, CssScope);
            builder.AddContent(227, "No results for \"");
            builder.AddContent(228, _likedSearch);
            builder.AddContent(229, "\".");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
