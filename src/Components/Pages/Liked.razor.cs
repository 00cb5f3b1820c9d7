/*
 * Blazor page that lists the signed-in user's liked SoundCloud tracks and lets them play, filter,
 * like or unlike, and page through them. On startup a cached first page is shown from disk, then
 * the first page is fetched again: api-v2 is tried first and api v1 is the fallback, and the
 * result is written back to the cache. The list state in `_items`, `_nextHref`, `_hasMore` and
 * `_usingV2` is shared by first load, cache restore and "Load more", so each of those paths sets
 * all four together. Rendering is built by hand in `BuildRenderTree`, which switches between a
 * loading, error, empty or filtered-out message and a virtualized list or a card grid. Every row
 * carries its index in the full `_items` list, so playing or opening a menu from a filtered view
 * still points at the right entry.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.Maui.Storage;
using System.Net.Http.Headers;
using System.Text.Json;

using Nuages.Components.Shared;
using Nuages.Services;

namespace Nuages.Components.Pages;

/// <summary>
/// The route makes this component the page for /liked; `Player`, `Auth`, `Logger`, `FilterQuery`
/// and the Menu and context helpers are not declared here, so they are inherited.
/// </summary>
[Route("/liked")]
public class Liked : PageBase
{
    private const string LikedUrlV1 = "https://api.soundcloud.com/me/likes/tracks";
    private const string LikedUrlV2Base = "https://api-v2.soundcloud.com/users";
    private const string ViewPrefKey = "liked_view";
    /// <summary>
    /// Attribute name added to every rendered element so scoped style rules that match on it apply
    /// here; the literal markup strings below embed the same name and must be changed along with
    /// this constant.
    /// </summary>
    private const string CssScope = "b-31onz9fuqu";
    /// <summary>
    /// Grid is the default view; the saved choice under `ViewPrefKey` is read on init and written
    /// by `SetView`.
    /// </summary>
    private bool _isListView;
    private string LikedCachePath =>
        Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "liked_tracks_cache.json");
    /// <summary>
    /// Upper bound on the number of items written to the cache; the cache is saved right after the
    /// first page, which requests 50, so that page fits whole.
    /// </summary>
    private const int LikedCacheMax = 60;
    /// <summary>
    /// Holds the cursor, API flag and more-pages flag beside the items, so "Load more" can continue
    /// straight from a restored cache before any network call finishes.
    /// </summary>
    private record LikedCache(
        List<LikedItem> Items, string? NextHref, bool UsingV2, bool HasMore);

    /// <summary>
    /// All loaded likes in server order; row indices, play indices and context-menu ids all index
    /// into this list.
    /// </summary>
    private readonly List<LikedItem> _items = [];
    /// <summary>
    /// Ids of tracks on this page, rebuilt whenever `_items` is replaced and changed optimistically
    /// by `ToggleLikeAsync`.
    /// </summary>
    private readonly HashSet<long> _likedIds = [];
    private bool _isLoading = true;
    private bool _isLoadingMore;
    private bool _hasMore;
    private string? _nextHref;
    private string? _error;
    /// <summary>
    /// Chip filter: empty shows everything, "go" hides Go-exclusive tracks; no other value is set
    /// anywhere on this page.
    /// </summary>
    private string _filter = "";
    // True when the saved `_nextHref` came from api-v2 rather than api v1.
    // All subsequent pages must be fetched from the same API — the cursor
    // format and response shape differ between the two.
    private bool _usingV2;

    protected override async Task OnInitializedAsync()
    {
        // Re-render on player changes so the current and playing markers on rows stay in step;
        // `Dispose` removes this handler.
        Player.StateChanged += OnPlayerStateChanged;
        _isListView = Preferences.Default.Get(ViewPrefKey, false);
        EnableFilter("liked tracks", "Search in Likes");

        // Ensure Auth is initialized
        await Auth.InitializeAsync();

        RequireAuth();
        await LoadAsync();
    }

    public override void Dispose()
    {
        Player.StateChanged -= OnPlayerStateChanged;
        base.Dispose();
    }

    /// <summary>
    /// The player event may fire off the renderer's context, so the re-render is marshalled through
    /// `InvokeAsync`.
    /// </summary>
    private void OnPlayerStateChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// No explicit `StateHasChanged` is needed because the toggle buttons invoke this through an
    /// EventCallback bound to this component, which re-renders after the handler.
    /// </summary>
    private void SetView(bool listView)
    {
        _isListView = listView;
        Preferences.Default.Set(ViewPrefKey, listView);
    }

    private IEnumerable<(LikedItem Item, int Index)> FilteredItems
    {
        get
        {
            // Each item is paired with its index in `_items` before filtering; for example, with
            // items [A, B, C] and a query matching only C, the result is (C, 2), so playing it
            // starts index 2 of the full list.
            var q = FilterQuery.Trim();
            return _items.Select((item, i) => (Item: item, Index: i))
                .Where(x => TrackMatchesQuery(x.Item.Track, q) && (_filter != "go" || !x.Item.Track.IsGoExclusive));
        }
    }

    /// <summary>
    /// Stale-while-refreshing: cached items are shown at once, and the spinner appears only when
    /// the cache was empty or missing.
    /// </summary>
    private async Task LoadAsync()
    {
        _error = null;
        var hadCache = LoadLikedCache();
        _isLoading = !hadCache;
        StateHasChanged();
        try
        {
            // Try api-v2 first; `/users/{id}/likes` uses the same OAuth
            // token. If v2 fails for any reason (rot, schema drift) we fall
            // back to v1 so an empty Likes page doesn't appear out of nowhere.
            var (items, next, usedV2) = await FetchFirstPageAsync();
            // The fresh first page replaces the whole list, including any cached or earlier "Load
            // more" pages, so the list is never the cache plus a duplicate page.
            _items.Clear();
            _likedIds.Clear();
            _items.AddRange(items);
            foreach (var it in items) if (it.Track != null) _likedIds.Add(it.Track.Id);
            _nextHref = next;
            _hasMore = !string.IsNullOrEmpty(next);
            _usingV2 = usedV2;

            // Saved only after a successful fetch, so a failed refresh leaves the previous cache
            // on disk.
            SaveLikedCache();
        }
        catch (Exception ex)
        {
            Logger.Log($"Liked: refresh failed — {ex.Message}", LogLevel.Warning, LogSource.App);
            // When a cache was shown, a failed refresh is only logged and the cached list stays on
            // screen; the error view appears only with nothing else to show.
            if (!hadCache) _error = "Could not load liked tracks: " + ex.Message;
        }
        finally
        {
            // Runs on both success and failure, so the spinner can never stay up after a fetch.
            _isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Loads the first page of the user's likes, preferring api-v2 over
    /// the v1 API. Returns items + next-page cursor + which API
    /// produced the result (so subsequent "load more" calls use the
    /// right endpoint & cursor format).
    /// </summary>
    private async Task<(List<LikedItem> items, string? next, bool usedV2)> FetchFirstPageAsync()
    {
        // api-v2 first: GET /users/{id}/likes
        var userId = Auth.UserId;
        // With no known user id (null), api-v2 is skipped and the request goes straight to v1.
        if (userId is long uid)
        {
            var v2Url = $"{LikedUrlV2Base}/{uid}/likes?linked_partitioning=true&limit=50";
            // A null request from `TryBuildV2RequestAsync` also skips api-v2 without logging; only
            // exceptions thrown while reading the v2 page are logged before falling back.
            if (await Auth.TryBuildV2RequestAsync(v2Url) is { } v2Req)
            {
                try
                {
                    var (v2Tracks, v2Next) = await ReadV2PageAsync(v2Req);
                    return (v2Tracks, v2Next, usedV2: true);
                }
                catch (Exception ex)
                {
                    Logger.Log($"Liked v2 failed ({ex.Message}), falling back to v1", LogLevel.Warning, LogSource.App);
                }
            }
        }

        // v1 fallback: GET /me/likes/tracks. Returning empty here would
        // look like "no likes" to the user, so we try.
        var v1Req = await Auth.BuildApiRequestAsync(
            $"{LikedUrlV1}?linked_partitioning=true&limit=50&access=playable");
        // Unlike the v2 attempt, v1 errors are not caught here and reach the catch in `LoadAsync`.
        var (v1Tracks, v1Next) = await ReadV1PageAsync(v1Req);
        return (v1Tracks, v1Next, usedV2: false);
    }

    private async Task LoadMoreAsync()
    {
        // Does nothing when no cursor is stored, for example after the last page or when the cache
        // held no cursor.
        if (!_hasMore || _nextHref is null) return;
        _isLoadingMore = true;
        try
        {
            if (_usingV2)
            {
                // The stored cursor is a full URL, so it is passed as the request address rather
                // than appended to a base URL.
                var req = await Auth.TryBuildV2RequestAsync(_nextHref);
                if (req is not null)
                {
                    await FetchV2Async(req);
                    return;
                }
                // When a v2 request can't be built, the page switches to v1 for this and all later
                // pages and requests the same cursor URL with the v1 builder.
                _usingV2 = false;
                await FetchV1Async(_nextHref);
                return;
            }

            await FetchV1Async(_nextHref);
        }
        catch { /* silent — user can press "Load more" again */ }
        finally { _isLoadingMore = false; }
    }

    /// <summary>
    /// Both fetch helpers end in `AppendPage`, so a page that fails to read leaves the list and
    /// cursor unchanged and the same page can be asked for again.
    /// </summary>
    private async Task FetchV2Async(HttpRequestMessage req)
        => AppendPage(await ReadV2PageAsync(req));

    private async Task FetchV1Async(string url)
    {
        var req = await Auth.BuildApiRequestAsync(url);
        AppendPage(await ReadV1PageAsync(req));
    }

    /// <summary>
    /// Appends without removing duplicates; an empty or missing next cursor sets `_hasMore` false,
    /// which hides the "Load more" button.
    /// </summary>
    private void AppendPage((List<LikedItem> items, string? next) page)
    {
        _items.AddRange(page.items);
        foreach (var it in page.items) if (it.Track != null) _likedIds.Add(it.Track.Id);
        _nextHref = page.next;
        _hasMore = !string.IsNullOrEmpty(_nextHref);
    }

    private async Task<(List<LikedItem> items, string? next)> ReadV2PageAsync(HttpRequestMessage req)
    {
        Logger.Log($"Liked v2: GET {req.RequestUri}", LogLevel.Verbose, LogSource.App);
        // The request is disposed once the response is read, so each built request message is sent
        // only once.
        using (req)
        {
        var response = await SharedHttp.Default.SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();
        // Logged before the status check so a failing response's body still appears in the log;
        // bodies longer than 300 characters are cut to their first 300.
        Logger.Log($"Liked v2: HTTP {(int)response.StatusCode} — {(body.Length > 300 ? body[..300] : body)}",
            response.IsSuccessStatusCode ? LogLevel.Info : LogLevel.Warning, LogSource.App);
        response.EnsureSuccessStatusCode();
        var collection = JsonSerializer.Deserialize<LikedItemCollection>(body);
        // Entries without a track are dropped, since rows and menus dereference `Track` with `!`;
        // a body that deserializes to null gives an empty page.
        var tracks = collection?.Collection.Where(i => i.Track != null).ToList() ?? [];
        return (tracks, collection?.NextHref);
        }
    }

    private async Task<(List<LikedItem> items, string? next)> ReadV1PageAsync(HttpRequestMessage req)
    {
        using (req)
        {
        var response = await SharedHttp.Default.SendAsync(req);
        response.EnsureSuccessStatusCode();
        var (tracks, next) = SoundCloudJson.ParseTrackPage(await response.Content.ReadAsStringAsync());
        // v1 returns bare tracks, so each is wrapped in a `LikedItem` to share one item type with
        // the api-v2 path.
        return (tracks.Select(t => new LikedItem(t)).ToList(), next);
        }
    }

    private bool LoadLikedCache()
    {
        try
        {
            var cache = JsonDisk.TryLoad<LikedCache>(LikedCachePath);
            // A missing file, a null item list or an empty one all count as "no cache" and leave
            // state untouched; for example, a cache saved with 0 items returns false and the
            // spinner is shown.
            if (cache?.Items is not { Count: > 0 } items) return false;
            _items.Clear();
            _likedIds.Clear();
            _items.AddRange(cache.Items);
            foreach (var it in cache.Items) if (it.Track != null) _likedIds.Add(it.Track.Id);
            _nextHref = cache.NextHref;
            _hasMore = cache.HasMore;
            _usingV2 = cache.UsingV2;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Save errors go to the log callback and are not thrown, so a failed write never interrupts a
    /// load.
    /// </summary>
    private void SaveLikedCache() => JsonDisk.TrySave(LikedCachePath,
        new LikedCache(_items.Take(LikedCacheMax).ToList(), _nextHref, _usingV2, _hasMore),
        ex => Logger.Log($"Liked: cache save failed — {ex.Message}", LogLevel.Warning, LogSource.App));

    private bool IsLiked(long trackId) => LikeService.IsLiked(trackId);

    private bool IsCurrentTrack(Track track) => Player.CurrentTrack?.Id == track.Id;

    /// <summary>
    /// Toggles the like on a track. A confirmed unlike drops the row from
    /// the page; if the API left the state unchanged, the optimistic update
    /// is rolled back.
    /// </summary>
    private async Task ToggleLikeAsync(LikedItem item)
    {
        // Hearts and menus call this only for rendered rows, which always have a track.
        var track = item.Track!;
        var wasLiked = IsLiked(track.Id);
        // Optimistic — update the per-row heart immediately so the click feels
        // instant; the persisted state below is whatever the API actually
        // confirms.
        if (wasLiked) _likedIds.Remove(track.Id); else _likedIds.Add(track.Id);
        StateHasChanged();

        // Receives the state before the click and returns the state after; unliked to liked keeps
        // the row and the optimistic id, liked to unliked removes the row, and an unchanged result
        // takes the branch that undoes the optimistic change.
        var nowLiked = await LikeService.ToggleAsync(track.Id, wasLiked);
        if (wasLiked && !nowLiked)
            _items.Remove(item);            // unlike succeeded → drop the row
        else if (nowLiked == wasLiked)       // nothing changed → roll back
        {
            if (wasLiked) _likedIds.Add(track.Id); else _likedIds.Remove(track.Id);
        }
        StateHasChanged();
    }

    /// <summary>
    /// Right-click context menu on a track row. For a liked track the menu's
    /// heart slot reads "Unlike" — picking it drops the row from the page list
    /// once the API confirms.
    /// </summary>
    private Task OpenTrackContext(MouseEventArgs e, LikedItem item, int originalIndex)
        => OpenContext(e, BuildLikedContextItems(item, originalIndex));

    private Task OpenTrackContextAt(string anchorId, LikedItem item, int originalIndex)
        => OpenContextAtElementAsync(anchorId, BuildLikedContextItems(item, originalIndex));

    /// <summary>
    /// The menu is built when it opens, so the Like or Unlike label reflects the state at that
    /// moment and its actions capture this item and index.
    /// </summary>
    private IReadOnlyList<ContextMenuItem> BuildLikedContextItems(LikedItem item, int originalIndex)
    {
        var track = item.Track!;
        bool isLiked = IsLiked(track.Id);
        return [
            MenuPlay(() => PlayTrackAsync(originalIndex), "Play"),
            MenuPlayNext(track),
            MenuAddToQueue(track),
            ContextMenuItem.Separator,
            MenuItem(isLiked ? "Unlike" : "Like",
                MenuIcon.Like,
                () => ToggleLikeAsync(item), isLiked),
            ContextMenuItem.Separator,
            MenuAddToPlaylist(track),
            MenuDownload(track),
        ];
    }

    /// <summary>
    /// A new list is built on each call; it covers all loaded likes regardless of filter, so
    /// playback continues through the whole list.
    /// </summary>
    private List<Track> Tracks => _items.Select(i => i.Track!).ToList();

    // Toggle if the row is already the current track, otherwise start it.
    private Task PlayTrackAsync(int index)
    {
        var track = _items[index].Track!;
        // `index` is a position in `_items` and must match the `Tracks` list built from the same
        // items, which is why rows pass their unfiltered index.
        return PlayOrToggleAsync(track, Tracks, index);
    }

    private static string TimeAgo(string iso) => Strings.TimeAgo(iso);

    /// <summary>
    /// Sequence numbers are fixed per source position and spread across the helper methods without
    /// overlap (header 20 to 39, chips 41 to 56, list 69 to 92, grid 93 to 107); giving one number
    /// to a different frame would upset Blazor's diffing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "feed-page");
        builder.AddAttribute(2, CssScope);
        // The loading text shows only while nothing is on screen; during a background refresh over
        // cached items the list stays visible.
        if (_isLoading && _items.Count == 0)
        {
            builder.AddMarkupContent(3,
                "<div class=\"feed-placeholder\" b-31onz9fuqu><p class=\"text-muted\" b-31onz9fuqu>Loading liked tracks…</p></div>");
        }
        else if (_error != null)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "feed-placeholder");
            builder.AddAttribute(6, CssScope);
            builder.OpenElement(7, "p");
            builder.AddAttribute(8, "class", "text-error");
            builder.AddAttribute(9, CssScope);
            builder.AddContent(10, _error);
            builder.CloseElement();
            builder.AddMarkupContent(11, " ");
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "class", "btn-subtle");
            // Retry runs the same `LoadAsync`, which clears `_error` and reads the cache again
            // before fetching.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
            builder.AddAttribute(15, CssScope);
            builder.AddContent(16, "Retry");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "feed-section");
            builder.AddAttribute(19, CssScope);

            BuildHeader(builder);
            builder.AddMarkupContent(40, " ");
            BuildFilterChips(builder);

            // An empty list and a filter that hides every row get separate messages, and the
            // second one names the search text when there is one.
            if (_items.Count == 0)
            {
                builder.AddMarkupContent(57,
                    "<div class=\"feed-placeholder\" style=\"flex:unset;padding:40px 0\" b-31onz9fuqu><p class=\"text-muted\" b-31onz9fuqu>No liked tracks yet.</p></div>");
            }
            else if (!FilteredItems.Any())
            {
                builder.OpenElement(58, "div");
                builder.AddAttribute(59, "class", "feed-placeholder");
                builder.AddAttribute(60, "style", "flex:unset;padding:40px 0");
                builder.AddAttribute(61, CssScope);
                if (!string.IsNullOrWhiteSpace(FilterQuery))
                {
                    builder.OpenElement(62, "p");
                    builder.AddAttribute(63, "class", "text-muted");
                    builder.AddAttribute(64, CssScope);
                    builder.AddContent(65, "No results for \"");
                    builder.AddContent(66, FilterQuery);
                    builder.AddContent(67, "\"");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(68, "<p class=\"text-muted\" b-31onz9fuqu>No tracks match this filter.</p>");
                }
                builder.CloseElement();
            }
            else if (_isListView)
            {
                BuildListView(builder);
            }
            else
            {
                BuildGridView(builder);
            }

            // The context menu and playlist picker are always rendered and driven by the inherited
            // Ctx and Picker state, which the open helpers set.
            builder.OpenComponent<ContextMenu>(108);
            builder.AddComponentParameter(109, "Visible", CtxVisible);
            builder.AddComponentParameter(110, "X", CtxX);
            builder.AddComponentParameter(111, "Y", CtxY);
            builder.AddComponentParameter(112, "AnchorRight", CtxAnchorRight);
            builder.AddComponentParameter(113, "AnchorBottom", CtxAnchorBottom);
            builder.AddComponentParameter(114, "Items", CtxItems);
            builder.AddComponentParameter(115, "OnClose", EventCallback.Factory.Create(this, CloseContext));
            builder.CloseComponent();
            builder.AddMarkupContent(116, " ");
            builder.OpenComponent<PlaylistPicker>(117);
            builder.AddComponentParameter(118, "Track", PickerTrack);
            builder.AddComponentParameter(119, "OnClose", EventCallback.Factory.Create(this, ClosePlaylistPicker));
            builder.CloseComponent();

            // "Load more" is offered only with no search text and no chip filter, so new pages are
            // fetched only while the full list is in view.
            if (_hasMore && string.IsNullOrWhiteSpace(FilterQuery) && string.IsNullOrEmpty(_filter))
            {
                builder.OpenElement(120, "div");
                builder.AddAttribute(121, "class", "feed-loadmore");
                builder.AddAttribute(122, CssScope);
                // While a page is loading the button becomes text, which blocks a second click
                // from starting another fetch for the same cursor.
                if (_isLoadingMore)
                {
                    builder.AddMarkupContent(123, "<p class=\"text-muted\" b-31onz9fuqu>Loading more…</p>");
                }
                else
                {
                    builder.OpenElement(124, "button");
                    builder.AddAttribute(125, "class", "btn-subtle");
                    builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadMoreAsync));
                    builder.AddAttribute(127, CssScope);
                    builder.AddContent(128, "Load more");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "liked-header");
        builder.AddAttribute(22, CssScope);
        builder.AddMarkupContent(23,
            "<h2 class=\"feed-section__title\" style=\"margin:0\" b-31onz9fuqu>Liked Tracks</h2> ");
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "liked-view-toggle");
        builder.AddAttribute(26, CssScope);

        builder.OpenElement(27, "button");
        // The active style follows `_isListView`, so exactly one of the two toggle buttons is
        // marked active.
        builder.AddAttribute(28, "class", "liked-toggle-btn " + (!_isListView ? "liked-toggle-btn--active" : ""));
        builder.AddAttribute(29, "title", "Grid view");
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetView(false)));
        builder.AddAttribute(31, CssScope);
        builder.AddMarkupContent(32,
            "<svg width=\"15\" height=\"15\" viewBox=\"0 0 15 15\" fill=\"currentColor\" b-31onz9fuqu>" +
            "<rect x=\"0\" y=\"0\" width=\"6\" height=\"6\" rx=\"1\" b-31onz9fuqu></rect>" +
            "<rect x=\"9\" y=\"0\" width=\"6\" height=\"6\" rx=\"1\" b-31onz9fuqu></rect>" +
            "<rect x=\"0\" y=\"9\" width=\"6\" height=\"6\" rx=\"1\" b-31onz9fuqu></rect>" +
            "<rect x=\"9\" y=\"9\" width=\"6\" height=\"6\" rx=\"1\" b-31onz9fuqu></rect></svg>");
        builder.CloseElement();
        builder.AddMarkupContent(33, " ");

        builder.OpenElement(34, "button");
        builder.AddAttribute(35, "class", "liked-toggle-btn " + (_isListView ? "liked-toggle-btn--active" : ""));
        builder.AddAttribute(36, "title", "List view");
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetView(true)));
        builder.AddAttribute(38, CssScope);
        builder.AddMarkupContent(39,
            "<svg width=\"15\" height=\"15\" viewBox=\"0 0 15 15\" fill=\"currentColor\" b-31onz9fuqu>" +
            "<rect x=\"0\" y=\"1\" width=\"4\" height=\"4\" rx=\"1\" b-31onz9fuqu></rect>" +
            "<rect x=\"6\" y=\"2\" width=\"9\" height=\"1.5\" rx=\"0.75\" b-31onz9fuqu></rect>" +
            "<rect x=\"6\" y=\"4\" width=\"6\" height=\"1\" rx=\"0.5\" b-31onz9fuqu></rect>" +
            "<rect x=\"0\" y=\"7\" width=\"4\" height=\"4\" rx=\"1\" b-31onz9fuqu></rect>" +
            "<rect x=\"6\" y=\"8\" width=\"9\" height=\"1.5\" rx=\"0.75\" b-31onz9fuqu></rect>" +
            "<rect x=\"6\" y=\"10\" width=\"6\" height=\"1\" rx=\"0.5\" b-31onz9fuqu></rect></svg>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildFilterChips(RenderTreeBuilder builder)
    {
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "filter-chips");
        builder.AddAttribute(43, CssScope);

        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "class", "filter-chip " + (_filter == "" ? "filter-chip--active" : ""));
        builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _filter = ""; }));
        builder.AddAttribute(47, "title", "Show everything");
        builder.AddAttribute(48, CssScope);
        builder.AddContent(49, "All");
        builder.CloseElement();
        builder.AddMarkupContent(50, " ");

        builder.OpenElement(51, "button");
        builder.AddAttribute(52, "class", "filter-chip " + (_filter == "go" ? "filter-chip--active" : ""));
        // Clicking "Free only" a second time clears the filter back to "All".
        builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _filter = _filter == "go" ? "" : "go"; }));
        builder.AddAttribute(54, "title", "Hide Go-exclusive tracks");
        builder.AddAttribute(55, CssScope);
        builder.AddMarkupContent(56, "Free only");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildListView(RenderTreeBuilder builder)
    {
        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "liked-list");
        builder.AddAttribute(71, CssScope);
        // Only rows in view are rendered; `ItemSize` of 60 is the estimated row height used to
        // size the scroll area, and the filtered list is copied on each render.
        builder.OpenComponent<Virtualize<(LikedItem Item, int Index)>>(72);
        builder.AddComponentParameter(73, "Items", FilteredItems.ToList());
        builder.AddComponentParameter(74, "ItemSize", 60f);
        builder.AddComponentParameter(75, "ChildContent", (RenderFragment<(LikedItem Item, int Index)>)(entry => row =>
        {
            var track = entry.Item.Track!;
            // The anchor id uses the unfiltered index, so it stays unique and matches what
            // `OpenTrackContextAt` looks up.
            var ctxId = $"ctx-liked-list-{entry.Index}";
            var isCurrent = IsCurrentTrack(track);
            row.OpenComponent<TrackRow>(76);
            row.AddComponentParameter(77, "Track", track);
            row.AddComponentParameter(78, "IsCurrent", isCurrent);
            row.AddComponentParameter(79, "IsPlaying", isCurrent && Player.IsPlaying);
            row.AddComponentParameter(80, "Liked", IsLiked(track.Id));
            row.AddComponentParameter(81, "When", TimeAgo(entry.Item.LikedAt));
            row.AddComponentParameter(82, "CtxId", ctxId);
            row.AddComponentParameter(83, "OnPlay", EventCallback.Factory.Create(this, () => PlayTrackAsync(entry.Index)));
            row.AddComponentParameter(84, "OnArtist", EventCallback.Factory.Create(this, () => GoToUser(entry.Item.Track.User?.Id)));
            row.AddComponentParameter(85, "OnLike", EventCallback.Factory.Create(this, () => ToggleLikeAsync(entry.Item)));
            row.AddComponentParameter(86, "OnAlbum", EventCallback.Factory.Create(this, () => GoToUser(entry.Item.Track.User?.Id)));
            row.AddComponentParameter(87, "OnCtxButton", EventCallback.Factory.Create(this, () => OpenTrackContextAt(ctxId, entry.Item, entry.Index)));
            row.AddComponentParameter(88, "OnContextMenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OpenTrackContext(e, entry.Item, entry.Index)));
            // Adds a cache indicator next to the title in list rows only; grid cards get no such
            // extra.
            row.AddComponentParameter(89, "TitleExtra", (RenderFragment)(extra =>
            {
                extra.OpenComponent<CacheIcon>(90);
                extra.AddComponentParameter(91, "TrackId", track.Id);
                extra.AddComponentParameter(92, "Track", track);
                extra.CloseComponent();
            }));
            row.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildGridView(RenderTreeBuilder builder)
    {
        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "feed");
        builder.AddAttribute(95, CssScope);
        // Every filtered card is rendered at once, without virtualization, unlike the list view.
        foreach (var (item, originalIndex) in FilteredItems)
        {
            var track = item.Track!;
            var liked = IsLiked(track.Id);
            var isCurrent = IsCurrentTrack(track);
            var isPlaying = isCurrent && Player.IsPlaying;
            var ctxId = $"ctx-liked-grid-{originalIndex}";
            builder.OpenComponent<TrackCard>(96);
            builder.AddComponentParameter(97, "Track", track);
            builder.AddComponentParameter(98, "IsCurrent", isCurrent);
            builder.AddComponentParameter(99, "IsPlaying", isPlaying);
            builder.AddComponentParameter(100, "Liked", liked);
            builder.AddComponentParameter(101, "CtxId", ctxId);
            builder.AddComponentParameter(102, "OnPlay", EventCallback.Factory.Create(this, () => PlayTrackAsync(originalIndex)));
            builder.AddComponentParameter(103, "OnArtist", EventCallback.Factory.Create(this, () => GoToUser(track.User?.Id)));
            builder.AddComponentParameter(104, "OnLike", EventCallback.Factory.Create(this, () => ToggleLikeAsync(item)));
            builder.AddComponentParameter(105, "OnAlbum", EventCallback.Factory.Create(this, () => GoToUser(track.User?.Id)));
            builder.AddComponentParameter(106, "OnCtxButton", EventCallback.Factory.Create(this, () => OpenTrackContextAt(ctxId, item, originalIndex)));
            builder.AddComponentParameter(107, "OnContextMenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OpenTrackContext(e, item, originalIndex)));
            // Keying cards by track id keeps each card bound to its track when a row is removed
            // after an unlike, instead of reusing cards by position.
            builder.SetKey(track.Id);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }
}
