/*
 * Renders the signed-in home page as a stream of tracks. On init it subscribes to player state
 * changes, checks authentication, then has StreamService load the main feed, recently played and
 * recommended tracks in that order. BuildRenderTree chooses one of three views: a first-load
 * placeholder, an error with a retry button, or the carousels plus the following feed with its
 * load-more control. Each track card's callbacks start playback or open a context menu, using the
 * list the card came from as the queue. The context menu and playlist picker read state held by
 * PageBase and are rendered once, below every view.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Nuages.Components.Shared;
using Nuages.Services;

namespace Nuages.Components.Pages;

[Route("/home")]
public class Home : PageBase
{
    /// <summary>
    /// Set by the framework's injection before OnInitializedAsync runs; the null! initializer only
    /// satisfies nullability analysis.
    /// </summary>
    [Inject]
    StreamService Stream { get; set; } = null!;

    /// <summary>
    /// Starts true so the first render, which happens before LoadAsync finishes, shows the loading
    /// placeholder instead of an empty feed.
    /// </summary>
    bool _isLoading = true;
    /// <summary>
    /// True only while LoadMoreAsync awaits; it swaps the Load more button for text, so the button
    /// cannot be clicked again mid-request.
    /// </summary>
    bool _isLoadingMore;
    /// <summary>
    /// A non-null value selects the error view in BuildRenderTree; each LoadAsync call clears it
    /// first.
    /// </summary>
    string? _error;

    /// <summary>
    /// Path data only; SectionIcon inserts it into the d attribute of its own svg element.
    /// </summary>
    const string RecentlyPlayedIcon = "M13 3c-4.97 0-9 4.03-9 9H1l3.89 3.89.07.14L9 12H6c0-3.87 3.13-7 7-7s7 3.13 7 7-3.13 7-7 7c-1.93 0-3.68-.79-4.94-2.06l-1.42 1.42C8.27 19.99 10.51 21 13 21c4.97 0 9-4.03 9-9s-4.03-9-9-9zm-1 5v5l4.28 2.54.72-1.21-3.5-2.08V8H12z";
    const string RecommendedIcon = "M12 17.27L18.18 21l-1.64-7.03L22 9.24l-7.19-.61L12 2 9.19 8.63 2 9.24l5.46 4.73L5.82 21z";
    const string GoIcon = "M19 3H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-7 3c1.93 0 3.5 1.57 3.5 3.5S13.93 13 12 13s-3.5-1.57-3.5-3.5S10.07 6 12 6zm7 13H5v-.23c0-.62.28-1.2.76-1.58C7.47 15.82 9.64 15 12 15s4.530.82 6.24 2.19c.48.38.76.97.76 1.58V19z";
    const string FollowingIcon = "M16 11c1.66 0 2.99-1.34 2.99-3S17.66 5 16 5c-1.66 0-3 1.34-3 3s1.34 3 3 3zm-8 0c1.66 0 2.99-1.34 2.99-3S9.66 5 8 5C6.34 5 5 6.34 5 8s1.34 3 3 3zm0 2c-2.33 0-7 1.17-7 3.5V19h14v-2.5c0-2.33-4.67-3.5-7-3.5zm8 0c-.29 0-.62.02-.97.05 1.16.84 1.97 1.97 1.97 3.45V19h6v-2.5c0-2.33-4.67-3.5-7-3.5z";

    /// <summary>
    /// These complete markup strings are emitted with AddMarkupContent, so they go out as raw HTML
    /// without encoding.
    /// </summary>
    const string RefreshIconMarkup = "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"currentColor\"><path d=\"M17.65 6.35A7.96 7.96 0 0 0 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.730 0 6.84-2.55 7.73-6h-2.08A5.99 5.99 0 0 1 12 18c-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"></path></svg>";
    /// <summary>
    /// This onclick is a plain HTML attribute that calls a JavaScript function directly, not a
    /// Blazor event. It passes the clicked button and a direction of -1 or 1.
    /// </summary>
    const string CarouselLeftMarkup = "<button class=\"carousel-arrow carousel-arrow--left\" tabindex=\"-1\" aria-label=\"Scroll left\" onclick=\"window.nuages.carousel.scroll(this, -1)\"><svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"currentColor\"><path d=\"M15.41 7.41L14 6l-6 6 6 6 1.41-1.41L10.83 12z\"></path></svg></button>";
    const string CarouselRightMarkup = "<button class=\"carousel-arrow carousel-arrow--right\" tabindex=\"-1\" aria-label=\"Scroll right\" onclick=\"window.nuages.carousel.scroll(this, 1)\"><svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"currentColor\"><path d=\"M8.59 16.59L10 18l6-6-6-6-1.41 1.41L13.17 12z\"></path></svg></button>";

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the first await lets playback changes redraw the page even while
        // loading is in progress; Dispose removes the same handler.
        Player.StateChanged += OnPlayerStateChanged;
        SetSearchPlaceholder("Search at Home");

        // RequireAuth runs only after authentication has finished initializing, and the stream is
        // requested only after both.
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
    /// InvokeAsync moves StateHasChanged onto the renderer's dispatcher, because the player event
    /// can be raised outside it.
    /// </summary>
    void OnPlayerStateChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// The three loads run one after another. If one throws, the later ones are skipped and its
    /// message becomes _error, and the finally block always clears _isLoading.
    /// </summary>
    async Task LoadAsync(bool forceRefresh = false)
    {
        _isLoading = true;
        _error = null;
        try
        {
            // Reset is called only for a forced refresh, and before any of the loads.
            if (forceRefresh) Stream.Reset();
            await Stream.LoadAsync();
            await Stream.LoadRecentlyPlayedAsync();
            await Stream.LoadRecommendedAsync();
        }
        catch (Exception ex)
        {
            // AddContent HTML-encodes this text, so the exception message appears literally.
            _error = "Could not load stream: " + ex.Message;
        }
        finally { _isLoading = false; }
    }

    Task RefreshAsync() => LoadAsync(forceRefresh: true);

    /// <summary>
    /// A failure here sets no error text. The finally block still clears the flag, so the Load more
    /// button comes back.
    /// </summary>
    async Task LoadMoreAsync()
    {
        _isLoadingMore = true;
        try { await Stream.LoadMoreAsync(); }
        catch { }
        finally { _isLoadingMore = false; }
    }

    Task PlayTrackAsync(Track track, List<Track> queue, int index) =>
        PlayOrToggleAsync(track, queue, index);

    Task OpenTrackContext(MouseEventArgs e, Track track, List<Track> queue, int index) =>
        OpenContext(e, BuildTrackContextItems(track, queue, index));

    Task OpenTrackContextAt(string anchorId, Track track, List<Track> queue, int index) =>
        OpenContextAtElementAsync(anchorId, BuildTrackContextItems(track, queue, index));

    /// <summary>
    /// Builds the item array on each call, ordered play, play next, add to queue, separator, add to
    /// playlist, like, download. The Play item replays through the same queue and index as the
    /// card.
    /// </summary>
    IReadOnlyList<ContextMenuItem> BuildTrackContextItems(Track track, List<Track> queue, int index) => new[]
    {
        MenuPlay(() => PlayTrackAsync(track, queue, index)),
        MenuPlayNext(track),
        MenuAddToQueue(track),
        ContextMenuItem.Separator,
        MenuAddToPlaylist(track),
        MenuLike(track, false),
        MenuDownload(track),
    };

    static string FormatDuration(long ms) => Strings.Duration(ms);
    static string FormatCount(long? n) => Strings.Count(n);
    static string TimeAgo(string? createdAt) => Strings.TimeAgo(createdAt, appendAgo: true);

    /// <summary>
    /// The path is interpolated without escaping, and every call site passes one of the constant
    /// path strings.
    /// </summary>
    static string SectionIcon(string path) =>
        $"<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"currentColor\" style=\"opacity:.6;flex-shrink:0\"><path d=\"{path}\"></path></svg>";

    /// <summary>
    /// titleMarkup is raw markup. The Go section uses this to put a span badge in front of its
    /// text.
    /// </summary>
    static string SectionTitle(string iconPath, string titleMarkup) =>
        $"<h2 class=\"feed-section__title\" style=\"display:flex;align-items:center;gap:7px\">{SectionIcon(iconPath)} {titleMarkup}</h2>";

    /// <summary>
    /// Sequence numbers are fixed literals at each call site so the diff can match frames between
    /// renders. Each branch uses its own range of numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "feed-page");

        // Once the stream reports IsLoaded, a later load or refresh keeps the existing content on
        // screen instead of showing the placeholder again.
        if (_isLoading && !Stream.IsLoaded)
        {
            builder.AddMarkupContent(2, "<div class=\"feed-placeholder\"><p class=\"text-muted\">Loading your stream…</p></div>");
        }
        else if (_error != null)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "feed-placeholder");
            builder.OpenElement(5, "p");
            builder.AddAttribute(6, "class", "text-error");
            builder.AddContent(7, _error);
            builder.CloseElement();
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "class", "btn-subtle");
            // Retry calls LoadAsync without forceRefresh, so the stream is not reset first.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadAsync()));
            builder.AddContent(11, "Retry");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Each carousel is added only after its own loaded flag is set. The fragment from
            // RenderCarousel becomes a single content frame.
            if (Stream.RecentlyPlayedLoaded)
                builder.AddContent(12, RenderCarousel(SectionTitle(RecentlyPlayedIcon, "Recently Played"), () => Stream.RecentlyPlayed, "recent"));

            if (Stream.RecommendedLoaded)
                builder.AddContent(13, RenderCarousel(SectionTitle(RecommendedIcon, "Recommended for You"), () => Stream.Recommended, "reco"));

            if (Stream.GoTracksLoaded)
                builder.AddContent(14, RenderCarousel(SectionTitle(GoIcon, "<span class=\"go-badge\" style=\"font-size:0.65rem\">Go</span>Exclusive"), () => Stream.GoTracks, "go"));

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "feed-section");

            builder.OpenElement(17, "h2");
            builder.AddAttribute(18, "class", "feed-section__title");
            builder.AddAttribute(19, "style", "display:flex;align-items:center;gap:7px");
            // The icon and title text are markup. The refresh button opened next shares the same
            // h2 and is pushed to the right by margin-left:auto.
            builder.AddMarkupContent(20, SectionIcon(FollowingIcon) + " From Your Following ");
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "class", "ctx-trigger");
            builder.AddAttribute(23, "style", "margin-left:auto");
            builder.AddAttribute(24, "title", "Refresh feed");
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
            builder.AddMarkupContent(26, RefreshIconMarkup);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "feed");
            // The index is paired with an anchor id. For example, the third track gets index 2 and
            // id "ctx-feed-2".
            foreach (var (track, i) in Stream.Tracks.Select((t, i) => (t, i)))
                RenderTrackCard(builder, track, () => Stream.Tracks, i, $"ctx-feed-{i}");
            builder.CloseElement();

            // The load-more area is rendered only while the service reports more pages.
            if (Stream.HasMore)
            {
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "feed-loadmore");
                if (_isLoadingMore)
                {
                    builder.AddMarkupContent(31, "<p class=\"text-muted\">Loading more…</p>");
                }
                else
                {
                    builder.OpenElement(32, "button");
                    builder.AddAttribute(33, "class", "btn-subtle");
                    builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadMoreAsync));
                    builder.AddContent(35, "Load more");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Rendered outside the three branches, so the menu and picker exist in every view and are
        // driven only by the PageBase fields passed in.
        builder.OpenComponent<ContextMenu>(36);
        builder.AddComponentParameter(37, "Visible", CtxVisible);
        builder.AddComponentParameter(38, "X", CtxX);
        builder.AddComponentParameter(39, "Y", CtxY);
        builder.AddComponentParameter(40, "AnchorRight", CtxAnchorRight);
        builder.AddComponentParameter(41, "AnchorBottom", CtxAnchorBottom);
        builder.AddComponentParameter(42, "Items", CtxItems);
        builder.AddComponentParameter(43, "OnClose", EventCallback.Factory.Create(this, CloseContext));
        builder.CloseComponent();

        builder.OpenComponent<PlaylistPicker>(44);
        builder.AddComponentParameter(45, "Track", PickerTrack);
        builder.AddComponentParameter(46, "OnClose", EventCallback.Factory.Create(this, ClosePlaylistPicker));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// The returned fragment is a separate region, so its sequence numbers can start again at 0.
    /// ctxPrefix keeps anchor ids distinct between carousels, such as "ctx-reco-0" and "ctx-go-0".
    /// </summary>
    RenderFragment RenderCarousel(string titleMarkup, Func<List<Track>> getQueue, string ctxPrefix) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "feed-section");
        builder.AddMarkupContent(2, titleMarkup);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "carousel");
        builder.AddMarkupContent(5, CarouselLeftMarkup);
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "feed--row");
        // getQueue is called here for rendering and again inside each card callback when clicked.
        foreach (var (track, i) in getQueue().Select((t, i) => (t, i)))
            RenderTrackCard(builder, track, getQueue, i, $"ctx-{ctxPrefix}-{i}");
        builder.CloseElement();
        builder.AddMarkupContent(8, CarouselRightMarkup);
        builder.CloseElement();
        builder.CloseElement();
    };

    void RenderTrackCard(RenderTreeBuilder builder, Track track, Func<List<Track>> getQueue, int index, string ctxId)
    {
        // IsPlaying below is true only for the card that matches the player's current track.
        bool isCurrent = Player.CurrentTrack?.Id == track.Id;

        // Every card in a loop reuses sequences 100 to 111. SetKey with track.Id lets the renderer
        // match cards by identity when tracks are inserted or removed. Keys must be unique under
        // one parent, so the same Id twice in one list makes the renderer throw.
        builder.OpenComponent<TrackCard>(100);
        builder.AddComponentParameter(101, "Track", track);
        builder.AddComponentParameter(102, "IsCurrent", isCurrent);
        builder.AddComponentParameter(103, "IsPlaying", isCurrent && Player.IsPlaying);
        builder.AddComponentParameter(104, "Liked", IsLiked(track.Id));
        builder.AddComponentParameter(105, "CtxId", ctxId);
        // Each callback captures this card's track and index. The queue comes from getQueue() at
        // the moment of the click.
        builder.AddComponentParameter(106, "OnPlay", EventCallback.Factory.Create(this, () => PlayTrackAsync(track, getQueue(), index)));
        builder.AddComponentParameter(107, "OnArtist", EventCallback.Factory.Create(this, () => GoToUser(track.User?.Id)));
        builder.AddComponentParameter(108, "OnLike", EventCallback.Factory.Create(this, () => ToggleLikeAsync(track)));
        builder.AddComponentParameter(109, "OnAlbum", EventCallback.Factory.Create(this, () => GoToUser(track.User?.Id)));
        // ctxId is also passed to the card as CtxId, which lets OpenContextAtElementAsync place
        // the menu next to the element with that id.
        builder.AddComponentParameter(110, "OnCtxButton", EventCallback.Factory.Create(this, () => OpenTrackContextAt(ctxId, track, getQueue(), index)));
        builder.AddComponentParameter(111, "OnContextMenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OpenTrackContext(e, track, getQueue(), index)));
        builder.SetKey(track.Id);
        builder.CloseComponent();
    }
}
