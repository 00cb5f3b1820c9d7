/*
 * Renders the signed-in user's play history as a paged feed that can be shown as a list or a grid.
 * OnInitializedAsync calls LoadAsync, which resets all state and fetches the first page.
 * LoadMoreAsync appends later pages by following the next-page link stored from the previous
 * response, and both go through FetchAsync. BuildRenderTree chooses one of several placeholder
 * states or the feed, which it draws from FilteredItems. Those items keep their original positions
 * in _items, so playback and context menus index the full history rather than the filtered view.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Nuages.Components.Shared;
using Nuages.Services;

namespace Nuages.Components.Pages;

/// <summary>
/// The route attribute is required for the router to find this page, because the class builds its
/// markup in code instead of in Razor.
/// </summary>
[Route("/history")]
public class History : PageBase
{
    /// <summary>
    /// Only the first request uses this base address, with query parameters appended by LoadAsync;
    /// every later page uses the next-page link returned by the server.
    /// </summary>
    private const string HistoryUrl = "https://api-v2.soundcloud.com/me/play-history/tracks";

    private readonly List<PlayHistoryItem> _items = new();

    /// <summary>
    /// Starts as true so that the first render, which happens before OnInitializedAsync has fetched
    /// anything, shows the loading placeholder.
    /// </summary>
    private bool _isLoading      = true;
    private bool _isLoadingMore;
    private bool _hasMore;
    /// <summary>
    /// Holds the next-page link from the most recent successful response; _hasMore is true only
    /// when this is non-empty.
    /// </summary>
    private string? _nextHref;
    private string? _error;
    private bool  _noWebToken;
    private string _filter = "";   // "" = all, "go" = hide Go-exclusive
    /// <summary>
    /// Read once when the page is constructed, defaulting to list view; SetView writes to the same
    /// preference key so the choice carries over to later visits.
    /// </summary>
    private bool _isListView = Microsoft.Maui.Storage.Preferences.Default.Get("history_list_view", true);

    /// <summary>
    /// Pairs each item with its index in _items before filtering, so a row keeps its history
    /// position after a search. For example, if a search hides item 2, item 3 is still passed on as
    /// index 3. This sequence is re-evaluated every time it is enumerated.
    /// </summary>
    private IEnumerable<(PlayHistoryItem, int)> FilteredItems =>
        _items.Select((item, i) => (item, i))
              .Where(x => x.item.Track != null)
              .Where(x => PageBase.TrackMatchesQuery(x.item.Track!, FilterQuery.Trim()) &&
                          (_filter != "go" || !x.item.Track!.IsGoExclusive));

    /// <summary>
    /// Subscribes to the player first so the play state stays current, then initializes auth before
    /// RequireAuth and before any request that needs a token.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Player.StateChanged += OnPlayerStateChanged;
        EnableFilter("history", "Search in history");
        await Auth.InitializeAsync();
        RequireAuth();
        await LoadAsync();
    }

    /// <summary>
    /// Unsubscribing stops the player's event from keeping this disposed page alive and from
    /// re-rendering it.
    /// </summary>
    public override void Dispose()
    {
        Player.StateChanged -= OnPlayerStateChanged;
        base.Dispose();
    }

    /// <summary>
    /// The player event may be raised outside the renderer's dispatcher, so the re-render is
    /// marshalled through InvokeAsync.
    /// </summary>
    private void OnPlayerStateChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Clears items and paging state before fetching, so both the Retry button and the first load
    /// start from page one instead of appending to old data.
    /// </summary>
    private async Task LoadAsync()
    {
        _isLoading  = true;
        _error      = null;
        _noWebToken = false;
        _items.Clear();
        _nextHref   = null;
        _hasMore    = false;

        try
        {
            // linked_partitioning asks the server to return a next-page link; each page holds at
            // most 50 entries.
            await FetchAsync($"{HistoryUrl}?linked_partitioning=true&limit=50");
        }
        catch (Exception ex)
        {
            // Covers both network errors and the HttpRequestException thrown by FetchAsync on a
            // non-success status; the message is then shown beside a Retry button.
            _error = "Could not load history: " + ex.Message;
            Logger.Log($"History exception: {ex}", Nuages.Services.LogLevel.Error);
        }
        finally
        {
            _isLoading = false;
        }
    }

    private async Task LoadMoreAsync()
    {
        // Does nothing when there is no next page. A failure while loading more is swallowed, so
        // the items already loaded and the current next link are left unchanged.
        if (!_hasMore || _nextHref == null) return;
        _isLoadingMore = true;
        try { await FetchAsync(_nextHref); }
        catch { /* non-critical */ }
        finally { _isLoadingMore = false; }
    }

    private async Task FetchAsync(string url)
    {
        // A null request means no web token could be built. This is reported through _noWebToken
        // rather than by throwing, so LoadAsync ends normally and the token message is shown.
        var req = await Auth.TryBuildV2RequestAsync(url);
        if (req == null)
        {
            _noWebToken = true;
            Logger.Log("History: no web token available", Nuages.Services.LogLevel.Warning);
            return;
        }
        // Disposes the request when the method returns, after the response has been read.
        using var _ = req;
        Logger.Log($"History: GET {url}", Nuages.Services.LogLevel.Verbose);
        using var resp = await Nuages.Services.SharedHttp.Default.SendAsync(req);
        var body = await resp.Content.ReadAsStringAsync();
        Logger.Log($"History: HTTP {(int)resp.StatusCode} — {body.Length} chars", Nuages.Services.LogLevel.Verbose);

        if (!resp.IsSuccessStatusCode)
        {
            Logger.Log($"History: error body: {body}", Nuages.Services.LogLevel.Error);
            // Called only after the error body has been logged, so the body is recorded before the
            // exception is thrown to the caller.
            resp.EnsureSuccessStatusCode();
        }

        var result = System.Text.Json.JsonSerializer.Deserialize<PlayHistoryCollection>(body);
        // If the body deserializes to null, the method returns without changing items or paging
        // state.
        if (result == null) return;

        Logger.Log($"History: got {result.Collection.Count} items, next={result.NextHref ?? "none"}", Nuages.Services.LogLevel.Verbose);
        // Entries without a track are dropped here, so every element of _items has a non-null
        // Track; PlayTrackAsync relies on this for its indexes.
        _items.AddRange(result.Collection.Where(i => i.Track != null));
        _nextHref = result.NextHref;
        // An empty or missing next link ends paging and hides the Load more button.
        _hasMore  = !string.IsNullOrEmpty(_nextHref);
    }

    private void SetView(bool isList)
    {
        _isListView = isList;
        Microsoft.Maui.Storage.Preferences.Default.Set("history_list_view", isList);
    }

    /// <summary>
    /// Queues the whole loaded history rather than only the filtered view. Because _items holds no
    /// null tracks, this list has the same order as _items, so the unfiltered index from
    /// FilteredItems points at the same track.
    /// </summary>
    private async Task PlayTrackAsync(Nuages.Services.Track track, int index)
    {
        var tracks = _items.Where(i => i.Track != null).Select(i => i.Track!).ToList();
        await PlayOrToggleAsync(track, tracks, index);
    }

    /// <summary>
    /// Opens the menu at the mouse position for a right-click.
    /// </summary>
    private Task OpenTrackContext(MouseEventArgs e, Nuages.Services.Track track, int index)
        => OpenContext(e, BuildTrackContextItems(track, index));

    /// <summary>
    /// Opens the menu next to the element with the given id, for the row's menu button.
    /// </summary>
    private Task OpenTrackContextAt(string anchorId, Nuages.Services.Track track, int index)
        => OpenContextAtElementAsync(anchorId, BuildTrackContextItems(track, index));

    /// <summary>
    /// Play goes through PlayTrackAsync so it queues the history starting at this track; the
    /// remaining entries act on the single track.
    /// </summary>
    private IReadOnlyList<ContextMenuItem> BuildTrackContextItems(Nuages.Services.Track track, int index) =>
    [
        MenuPlay(() => PlayTrackAsync(track, index)),
        MenuPlayNext(track),
        MenuAddToQueue(track),
        ContextMenuItem.Separator,
        MenuLike(track),
        ContextMenuItem.Separator,
        MenuAddToPlaylist(track),
        MenuDownload(track),
    ];

    /// <summary>
    /// Delegates to Strings.TimeAgoUnixMs with the play time in Unix milliseconds.
    /// </summary>
    private static string? TimeAgo(long? unixMs) => Strings.TimeAgoUnixMs(unixMs);

    /// <summary>
    /// Uses fixed sequence numbers for each call site so the renderer can diff efficiently. The
    /// branches are checked in order: loading with nothing shown yet, missing token, error, empty
    /// history, and then the feed. The context menu and playlist picker are added after every
    /// branch.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "feed-page");

        // Because of the item-count check, this placeholder appears only while the list is empty,
        // which LoadAsync ensures by clearing it first.
        if (_isLoading && _items.Count == 0)
        {
            builder.AddMarkupContent(2, "<div class=\"feed-placeholder\"><p class=\"text-muted\">Loading history…</p></div>");
        }
        else if (_noWebToken)
        {
            // This message is checked ahead of the error branch, so a missing token takes priority
            // over any error message.
            builder.AddMarkupContent(3,
                "<div class=\"feed-placeholder\"><p class=\"text-muted\">Play history requires a SoundCloud session token.</p>" +
                "<p class=\"text-muted\" style=\"font-size:0.8rem; margin-top:4px;\">Set one up in <strong>Settings → Subscription</strong>.</p></div>");
        }
        else if (_error != null)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "feed-placeholder");
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "text-error");
            builder.AddContent(8, _error);
            builder.CloseElement();
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "btn-subtle");
            // Retry reruns the full LoadAsync, which resets paging and fetches the first page
            // again.
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
            builder.AddContent(12, "Retry");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_items.Count == 0)
        {
            builder.AddMarkupContent(13, "<div class=\"feed-placeholder\"><p class=\"text-muted\">No play history yet.</p></div>");
        }
        else
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "feed-section");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "liked-header");
            builder.AddMarkupContent(18, "<h2 class=\"feed-section__title\" style=\"margin:0\">Recently Played</h2>");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "liked-view-toggle");

            builder.OpenElement(21, "button");
            // The active modifier goes on the button that matches the current view, and each
            // button calls SetView to switch views and save the choice.
            builder.AddAttribute(22, "class", "liked-toggle-btn " + (!_isListView ? "liked-toggle-btn--active" : ""));
            builder.AddAttribute(23, "title", "Grid view");
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetView(false)));
            builder.AddMarkupContent(25,
                "<svg width=\"15\" height=\"15\" viewBox=\"0 0 15 15\" fill=\"currentColor\">" +
                "<rect x=\"0\" y=\"0\" width=\"6\" height=\"6\" rx=\"1\"></rect>" +
                "<rect x=\"9\" y=\"0\" width=\"6\" height=\"6\" rx=\"1\"></rect>" +
                "<rect x=\"0\" y=\"9\" width=\"6\" height=\"6\" rx=\"1\"></rect>" +
                "<rect x=\"9\" y=\"9\" width=\"6\" height=\"6\" rx=\"1\"></rect></svg>");
            builder.CloseElement();

            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "class", "liked-toggle-btn " + (_isListView ? "liked-toggle-btn--active" : ""));
            builder.AddAttribute(28, "title", "List view");
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetView(true)));
            builder.AddMarkupContent(30,
                "<svg width=\"15\" height=\"15\" viewBox=\"0 0 15 15\" fill=\"currentColor\">" +
                "<rect x=\"0\" y=\"1\" width=\"4\" height=\"4\" rx=\"1\"></rect>" +
                "<rect x=\"6\" y=\"2\" width=\"9\" height=\"1.5\" rx=\"0.75\"></rect>" +
                "<rect x=\"6\" y=\"4\" width=\"6\" height=\"1\" rx=\"0.5\"></rect>" +
                "<rect x=\"0\" y=\"7\" width=\"4\" height=\"4\" rx=\"1\"></rect>" +
                "<rect x=\"6\" y=\"8\" width=\"9\" height=\"1.5\" rx=\"0.75\"></rect>" +
                "<rect x=\"6\" y=\"10\" width=\"6\" height=\"1\" rx=\"0.5\"></rect></svg>");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "filter-chips");

            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "class", "filter-chip " + (_filter == "" ? "filter-chip--active" : ""));
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _filter = ""; }));
            builder.AddAttribute(36, "title", "Show everything");
            builder.AddContent(37, "All");
            builder.CloseElement();

            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "class", "filter-chip " + (_filter == "go" ? "filter-chip--active" : ""));
            // Free only toggles between "go" and "", while All always sets "". The event callback
            // re-renders the page, which re-evaluates FilteredItems.
            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _filter = _filter == "go" ? "" : "go"; }));
            builder.AddAttribute(41, "title", "Hide Go-exclusive tracks");
            builder.AddContent(42, "Free only");
            builder.CloseElement();

            builder.CloseElement();

            // FilteredItems is enumerated here and again below, so the filter runs on each pass.
            if (!FilteredItems.Any())
            {
                builder.AddMarkupContent(43, "<div class=\"feed-placeholder\" style=\"flex:unset;padding:40px 0\"><p class=\"text-muted\">No results.</p></div>");
            }
            else if (_isListView)
            {
                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "liked-list");
                builder.OpenComponent<Virtualize<(PlayHistoryItem, int)>>(46);
                // A materialized list is passed so that Virtualize can count and index the items.
                builder.AddComponentParameter(47, "Items", FilteredItems.ToList());
                // An estimated row height in pixels that Virtualize uses to place only the visible
                // rows.
                builder.AddComponentParameter(48, "ItemSize", 60f);
                builder.AddComponentParameter(49, "ChildContent", (RenderFragment<(PlayHistoryItem, int)>)(entry => rowBuilder =>
                {
                    var (item, index) = entry;
                    // Building the id from the history index gives each row a distinct anchor for
                    // OpenTrackContextAt, and the prefix keeps list ids apart from grid ids.
                    var ctxId = $"ctx-history-list-{index}";
                    var isCurrent = Player.CurrentTrack?.Id == item.Track!.Id;

                    rowBuilder.OpenComponent<TrackRow>(50);
                    rowBuilder.AddComponentParameter(51, "Track", item.Track);
                    rowBuilder.AddComponentParameter(52, "IsCurrent", isCurrent);
                    rowBuilder.AddComponentParameter(53, "IsPlaying", isCurrent && Player.IsPlaying);
                    rowBuilder.AddComponentParameter(54, "Liked", IsLiked(item.Track.Id));
                    // The relative time is computed only when the entry has a play timestamp;
                    // otherwise When is null.
                    rowBuilder.AddComponentParameter(55, "When", item.PlayedAt is long playedAt ? TimeAgo(playedAt) : null);
                    rowBuilder.AddComponentParameter(56, "CtxId", ctxId);
                    rowBuilder.AddComponentParameter(57, "OnPlay", EventCallback.Factory.Create(this, () => PlayTrackAsync(item.Track, index)));
                    rowBuilder.AddComponentParameter(58, "OnArtist", EventCallback.Factory.Create(this, () => GoToUser(item.Track.User?.Id)));
                    rowBuilder.AddComponentParameter(59, "OnLike", EventCallback.Factory.Create(this, () => ToggleLikeAsync(item.Track)));
                    // OnAlbum goes to the same user page as OnArtist.
                    rowBuilder.AddComponentParameter(60, "OnAlbum", EventCallback.Factory.Create(this, () => GoToUser(item.Track.User?.Id)));
                    rowBuilder.AddComponentParameter(61, "OnCtxButton", EventCallback.Factory.Create(this, () => OpenTrackContextAt(ctxId, item.Track, index)));
                    rowBuilder.AddComponentParameter(62, "OnContextMenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OpenTrackContext(e, item.Track, index)));
                    rowBuilder.AddComponentParameter(63, "TitleExtra", (RenderFragment)(extraBuilder =>
                    {
                        extraBuilder.OpenComponent<CacheIcon>(64);
                        extraBuilder.AddComponentParameter(65, "TrackId", item.Track.Id);
                        extraBuilder.AddComponentParameter(66, "Track", item.Track);
                        extraBuilder.CloseComponent();
                    }));
                    rowBuilder.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "feed");
                // The grid is not virtualized and renders one card for each filtered entry.
                foreach (var (item, i) in FilteredItems)
                {
                    var track = item.Track!;
                    var isCurrent = Player.CurrentTrack?.Id == track.Id;
                    var isPlaying = isCurrent && Player.IsPlaying;
                    var liked = IsLiked(track.Id);
                    var ctxId = $"ctx-history-grid-{i}";

                    builder.OpenComponent<TrackCard>(69);
                    builder.AddComponentParameter(70, "Track", track);
                    builder.AddComponentParameter(71, "IsCurrent", isCurrent);
                    builder.AddComponentParameter(72, "IsPlaying", isPlaying);
                    builder.AddComponentParameter(73, "Liked", liked);
                    builder.AddComponentParameter(74, "CtxId", ctxId);
                    builder.AddComponentParameter(75, "OnPlay", EventCallback.Factory.Create(this, () => PlayTrackAsync(track, i)));
                    builder.AddComponentParameter(76, "OnArtist", EventCallback.Factory.Create(this, () => GoToUser(track.User?.Id)));
                    builder.AddComponentParameter(77, "OnLike", EventCallback.Factory.Create(this, () => ToggleLikeAsync(track)));
                    builder.AddComponentParameter(78, "OnAlbum", EventCallback.Factory.Create(this, () => GoToUser(track.User?.Id)));
                    builder.AddComponentParameter(79, "OnCtxButton", EventCallback.Factory.Create(this, () => OpenTrackContextAt(ctxId, track, i)));
                    builder.AddComponentParameter(80, "OnContextMenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OpenTrackContext(e, track, i)));
                    // Keying each card by track id lets the renderer match cards by track rather
                    // than by position when the filter changes the set of cards.
                    builder.SetKey(track.Id);
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }

            // The Load more control appears only when a next page exists and neither a search
            // query nor the Free only filter is active.
            if (_hasMore && string.IsNullOrWhiteSpace(FilterQuery) && string.IsNullOrEmpty(_filter))
            {
                builder.OpenElement(81, "div");
                builder.AddAttribute(82, "class", "feed-loadmore");
                if (_isLoadingMore)
                {
                    builder.AddMarkupContent(83, "<p class=\"text-muted\">Loading more…</p>");
                }
                else
                {
                    builder.OpenElement(84, "button");
                    builder.AddAttribute(85, "class", "btn-subtle");
                    builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadMoreAsync));
                    builder.AddContent(87, "Load more");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Rendered in every page state and driven by the context-menu state from PageBase, which
        // OpenContext and OpenContextAtElementAsync set.
        builder.OpenComponent<ContextMenu>(88);
        builder.AddComponentParameter(89, "Visible", CtxVisible);
        builder.AddComponentParameter(90, "X", CtxX);
        builder.AddComponentParameter(91, "Y", CtxY);
        builder.AddComponentParameter(92, "AnchorRight", CtxAnchorRight);
        builder.AddComponentParameter(93, "AnchorBottom", CtxAnchorBottom);
        builder.AddComponentParameter(94, "Items", CtxItems);
        builder.AddComponentParameter(95, "OnClose", EventCallback.Factory.Create(this, CloseContext));
        builder.CloseComponent();

        // The picker's visibility depends on PickerTrack, which the Add to playlist menu entry
        // sets.
        builder.OpenComponent<PlaylistPicker>(96);
        builder.AddComponentParameter(97, "Track", PickerTrack);
        builder.AddComponentParameter(98, "OnClose", EventCallback.Factory.Create(this, ClosePlaylistPicker));
        builder.CloseComponent();

        builder.CloseElement();
    }
}
