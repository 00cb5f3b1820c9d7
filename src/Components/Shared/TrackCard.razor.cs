/*
 * Renders Blazor markup for track listings: two fixed, data-free placeholders shaped like a card
 * and a row, a per-track cache icon, and the track card that nests that icon. TrackCard builds its
 * tree by hand and skips re-renders unless the track reference or its current, playing or liked
 * flags change. CacheIcon reads CacheService state on every render, subscribes to the service's
 * change and progress events, re-renders only when its own track's state flips or its progress
 * moves, and detaches from those events on disposal. Buttons inside the card stop click
 * propagation, so pressing them never also fires the card's own play handler.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Threading.Tasks;
using Nuages.Services;

namespace Nuages.Components.Shared
{
    /// <summary>
    /// Has no parameters or state, so every render produces the same markup; pointer-events:none
    /// keeps it from reacting to the mouse.
    /// </summary>
    public class SkeletonCard : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0,
                "<div class=\"track-card\" style=\"pointer-events:none\"><div class=\"skeleton skeleton-art\"></div>\r\n" +
                "    <div class=\"skeleton-body\"><div class=\"skeleton skeleton-line skeleton-line--title\"></div>\r\n" +
                "        <div class=\"skeleton skeleton-line skeleton-line--sub\"></div></div></div>");
        }
    }

    /// <summary>
    /// Same pattern as SkeletonCard, with row classes in place of card classes.
    /// </summary>
    public class SkeletonRow : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0,
                "<div class=\"skeleton-row\" style=\"pointer-events:none\"><div class=\"skeleton skeleton-row-art\"></div>\r\n" +
                "    <div class=\"skeleton-row-meta\"><div class=\"skeleton skeleton-line skeleton-line--title\"></div>\r\n" +
                "        <div class=\"skeleton skeleton-line skeleton-line--sub\"></div></div></div>");
        }
    }

    /// <summary>
    /// Shows exactly one of three states, checked in order: downloading, cached, idle. Implementing
    /// IDisposable lets Blazor call Dispose on removal, which detaches the CacheService handlers
    /// that would otherwise keep referencing a discarded component.
    /// </summary>
    public class CacheIcon : ComponentBase, System.IDisposable
    {
        /// <summary>
        /// Cache queries and removal use TrackId, while starting a download needs the whole Track;
        /// TrackCard passes Track.Id and Track together.
        /// </summary>
        [Parameter, EditorRequired] public long TrackId { get; set; }
        [Parameter, EditorRequired] public Track Track { get; set; } = default!;

        [Inject] private PlayerService Player { get; set; } = default!;
        [Inject] private CacheService Cache { get; set; } = default!;

        /// <summary>
        /// Last cached/downloading state seen for TrackId, used by OnCacheChanged to ignore changes
        /// that concern other tracks.
        /// </summary>
        private bool _wasCached;
        private bool _wasDownloading;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Checked before IsCached, so a track reporting both shows progress rather than the
            // cached button.
            if (Cache.IsDownloading(TrackId))
            {
                builder.OpenElement(0, "span");
                builder.AddAttribute(1, "class", "cache-icon cache-icon--downloading");
                builder.AddAttribute(2, "title", "Downloading…");
                builder.AddMarkupContent(3, "<span class=\"cache-spinner\"></span>\r\n        ");
                builder.OpenElement(4, "span");
                builder.AddAttribute(5, "class", "cache-pct");
                // The progress value is multiplied by 100 and truncated by the cast, so 0.456
                // shows as 45%, and 0.999 shows as 99% rather than 100%.
                builder.AddContent(6, (int)(Cache.GetProgress(TrackId) * 100d));
                builder.AddContent(7, "%");
                builder.CloseElement();
                builder.CloseElement();
                // Each branch returns after its markup and uses its own sequence numbers, so the
                // diff treats a state change as replacing one element with another.
                return;
            }

            if (Cache.IsCached(TrackId))
            {
                builder.OpenElement(8, "button");
                builder.AddAttribute(9, "class", "cache-icon cache-icon--cached");
                builder.AddAttribute(10, "title", "Cached — click to remove");
                // Without stopping propagation, the click would also reach the enclosing card's
                // onclick and start playback.
                builder.AddEventStopPropagationAttribute(11, "onclick", true);
                builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Remove));
                builder.AddMarkupContent(13, "<svg width=\"11\" height=\"11\" viewBox=\"0 0 24 24\" fill=\"currentColor\"><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"></path></svg>");
                builder.CloseElement();
                return;
            }

            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "class", "cache-icon cache-icon--idle");
            builder.AddAttribute(16, "title", "Download for offline");
            builder.AddEventStopPropagationAttribute(17, "onclick", true);
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadAsync));
            builder.AddMarkupContent(19, "<svg width=\"11\" height=\"11\" viewBox=\"0 0 24 24\" fill=\"currentColor\"><path d=\"M19 9h-4V3H9v6H5l7 7 7-7zm-8 2V5h2v6h1.17L12 13.17 9.83 11H11zm-6 7h14v2H5z\"></path></svg>");
            builder.CloseElement();
        }

        /// <summary>
        /// The snapshot is taken before subscribing, so the first CacheChanged has a baseline to
        /// compare against.
        /// </summary>
        protected override void OnInitialized()
        {
            _wasCached = Cache.IsCached(TrackId);
            _wasDownloading = Cache.IsDownloading(TrackId);
            Cache.CacheChanged += OnCacheChanged;
            Cache.TrackProgressChanged += OnProgress;
        }

        protected override void OnParametersSet()
        {
            // A reused icon may be handed another track: the snapshot follows what this render shows.
            _wasCached = Cache.IsCached(TrackId);
            _wasDownloading = Cache.IsDownloading(TrackId);
        }

        /// <summary>
        /// CacheChanged carries no track id, so every mounted icon receives every change. Example:
        /// another track finishing its download leaves this one at false/false, equal to the
        /// snapshot, and the handler returns without rendering.
        /// </summary>
        private void OnCacheChanged()
        {
            bool isCached = Cache.IsCached(TrackId);
            bool isDownloading = Cache.IsDownloading(TrackId);
            if (isCached == _wasCached && isDownloading == _wasDownloading) return;
            _wasCached = isCached;
            _wasDownloading = isDownloading;
            // InvokeAsync runs StateHasChanged on the component's dispatcher whatever thread
            // raised the event; the returned task is discarded.
            _ = InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Progress events carry an id; each one for this track re-renders with no snapshot
        /// comparison, so the percentage keeps moving.
        /// </summary>
        private void OnProgress(long id)
        {
            if (id == TrackId) _ = InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Waits only for the stream info; the download itself is not awaited, and its progress and
        /// completion reach this icon solely through the CacheService events. A null result ends
        /// the click with nothing started.
        /// </summary>
        private async Task DownloadAsync()
        {
            var info = await Player.GetStreamUrlAsync(TrackId, false, true);
            if (info == null) return;
            _ = Cache.DownloadAsync(Track, info, null);
        }

        /// <summary>
        /// The icon does not update itself here; it switches to idle when the resulting
        /// CacheChanged shows the state flip.
        /// </summary>
        private void Remove() => Cache.RemoveTrack(TrackId);

        public void Dispose()
        {
            Cache.CacheChanged -= OnCacheChanged;
            Cache.TrackProgressChanged -= OnProgress;
        }
    }

    /// <summary>
    /// A focusable card that plays on click or on Enter/Space. Parent callbacks are wired to the
    /// card and to its inner buttons, each of which stops propagation so only its own callback
    /// runs.
    /// </summary>
    public class TrackCard : ComponentBase
    {
        [Parameter, EditorRequired] public Track Track { get; set; } = default!;
        [Parameter] public bool IsCurrent { get; set; }
        [Parameter] public bool IsPlaying { get; set; }
        [Parameter] public bool Liked { get; set; }
        /// <summary>
        /// Becomes the id of the more-options button; a null value leaves the attribute out.
        /// </summary>
        [Parameter] public string? CtxId { get; set; }
        [Parameter] public EventCallback OnPlay { get; set; }
        [Parameter] public EventCallback OnArtist { get; set; }
        [Parameter] public EventCallback OnLike { get; set; }
        [Parameter] public EventCallback OnCtxButton { get; set; }
        [Parameter] public EventCallback<MouseEventArgs> OnContextMenu { get; set; }
        [Parameter] public EventCallback OnAlbum { get; set; }

        [Inject] private ImagesQualityService Quality { get; set; } = default!;
        [Inject] private BpmService Bpm { get; set; } = default!;

        /// <summary>
        /// Values seen at the last render, compared by ShouldRender. Track is compared by
        /// reference, so mutating the same instance does not re-render, while a new instance with
        /// identical data does.
        /// </summary>
        private Track? _prevTrack;
        private bool _prevIsCurrent;
        private bool _prevIsPlaying;
        private bool _prevLiked;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "track-card");
            builder.AddAttribute(2, "role", "button");
            builder.AddAttribute(3, "tabindex", "0");
            // A null User leaves the label ending in "by " with no name.
            builder.AddAttribute(4, "aria-label", "Play " + Track.Title + " by " + Track.User?.Username);
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnPlay));
            builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
            builder.AddAttribute(7, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, OnContextMenu));
            // Suppresses the browser's own context menu, leaving only OnContextMenu to respond to
            // a right click.
            builder.AddEventPreventDefaultAttribute(8, "oncontextmenu", true);

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "track-art-wrap");
            // Full DRM wins over soft DRM, so at most one badge is shown.
            if (Track.IsFullDrm)
                builder.AddMarkupContent(11, "<span class=\"drm-badge\" title=\"Full DRM — plays, but no EQ / visualizer\">DRM</span>");
            else if (Track.IsSoftDrm)
                builder.AddMarkupContent(12, "<span class=\"drm-badge drm-badge--soft\" title=\"Soft DRM (AES) — decrypted locally, EQ works\">soft DRM</span>");

            builder.OpenElement(13, "img");
            builder.AddAttribute(14, "class", "track-card__artwork");
            builder.AddAttribute(15, "src", Quality.ResizeUrl(Track.ArtworkUrl, ImageContext.Thumbnail));
            builder.AddAttribute(16, "alt", Track.Title);
            builder.AddAttribute(17, "loading", "lazy");
            builder.CloseElement();
            builder.AddMarkupContent(18, "\r\n        ");

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "track-play-overlay " + (IsCurrent ? "track-play-overlay--active" : ""));
            if (IsPlaying)
                builder.AddMarkupContent(21, "<svg width=\"28\" height=\"28\" viewBox=\"0 0 24 24\" fill=\"currentColor\"><path d=\"M6 19h4V5H6v14zm8-14v14h4V5h-4z\"></path></svg>");
            else
                builder.AddMarkupContent(22, "<svg width=\"28\" height=\"28\" viewBox=\"0 0 24 24\" fill=\"currentColor\"><path d=\"M8 5v14l11-7z\"></path></svg>");
            builder.CloseElement();

            // Only the kinds "playlist" and "album" get the badge; any other value, including
            // null, gets none.
            if (Track.Kind is "playlist" or "album")
            {
                builder.OpenElement(23, "button");
                builder.AddAttribute(24, "class", "album-badge");
                builder.AddAttribute(25, "title", "Open album/EP");
                builder.AddAttribute(26, "aria-label", "Open album/EP");
                builder.AddEventStopPropagationAttribute(27, "onclick", true);
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAlbum));
                builder.AddMarkupContent(29, "<svg width=\"10\" height=\"10\" viewBox=\"0 0 24 24\" fill=\"currentColor\"><path d=\"M12 3v10.55c-.59-.34-1.27-.55-2-.55-2.21 0-4 1.79-4 4s1.79 4 4 4 4-1.79 4-4V7h4V3h-6z\"></path></svg>");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(30, "\r\n\r\n    ");

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "track-card__body");

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "track-card__title-row");
            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "track-card__title");
            builder.AddContent(37, Track.Title);
            builder.CloseElement();
            if (Track.IsGoExclusive)
                builder.AddMarkupContent(38, "<span class=\"go-badge\">Go</span>");
            builder.CloseElement();
            builder.AddMarkupContent(39, "\r\n        ");

            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "track-card__footer");

            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "class", "track-card__artist user-link");
            builder.AddEventStopPropagationAttribute(44, "onclick", true);
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnArtist));
            builder.AddContent(46, Track.User?.Username);
            builder.CloseElement();

            // The badge appears only when the service returns a value. BPM is not among the values
            // ShouldRender compares, so a value that arrives later shows up at the next render
            // allowed by a change in those four.
            if (Bpm.GetBpm(Track.Id) is int bpm)
            {
                builder.OpenElement(47, "span");
                builder.AddAttribute(48, "class", "bpm-badge");
                builder.AddAttribute(49, "title", bpm.ToString() + " BPM");
                builder.AddContent(50, bpm);
                builder.CloseElement();
            }

            // CacheIcon has its own render cycle, driven by cache events, so it updates even while
            // this card's ShouldRender returns false.
            builder.OpenComponent<CacheIcon>(51);
            builder.AddComponentParameter(52, nameof(CacheIcon.TrackId), Track.Id);
            builder.AddComponentParameter(53, nameof(CacheIcon.Track), Track);
            builder.CloseComponent();
            builder.AddMarkupContent(54, "\r\n            ");

            builder.OpenElement(55, "button");
            // Liked drives the class, title, aria-label, aria-pressed and the heart's fill
            // together, so the states stay consistent.
            builder.AddAttribute(56, "class", "track-like-btn " + (Liked ? "track-like-btn--active" : ""));
            builder.AddAttribute(57, "title", Liked ? "Unlike" : "Like");
            builder.AddAttribute(58, "aria-label", Liked ? "Unlike" : "Like");
            builder.AddAttribute(59, "aria-pressed", Liked ? "true" : "false");
            builder.AddEventStopPropagationAttribute(60, "onclick", true);
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnLike));
            builder.OpenElement(62, "svg");
            builder.AddAttribute(63, "width", "13");
            builder.AddAttribute(64, "height", "13");
            builder.AddAttribute(65, "viewBox", "0 0 24 24");
            builder.AddAttribute(66, "fill", Liked ? "currentColor" : "none");
            builder.AddAttribute(67, "stroke", "currentColor");
            builder.AddAttribute(68, "stroke-width", "2");
            builder.AddMarkupContent(69, "<path d=\"M20.84 4.61a5.5 5.5 0 0 0-7.78 0L12 5.67l-1.06-1.06a5.5 5.5 0 0 0-7.78 7.78l1.06 1.06L12 21.23l7.78-7.78 1.06-1.06a5.5 5.5 0 0 0 0-7.78z\"></path>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(70, "\r\n            ");

            builder.OpenElement(71, "button");
            builder.AddAttribute(72, "class", "ctx-trigger");
            builder.AddAttribute(73, "id", CtxId);
            builder.AddAttribute(74, "title", "More options");
            builder.AddAttribute(75, "aria-label", "More options");
            builder.AddAttribute(76, "aria-haspopup", "menu");
            builder.AddEventStopPropagationAttribute(77, "onclick", true);
            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCtxButton));
            builder.AddMarkupContent(79, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"currentColor\"><path d=\"M12 8c1.1 0 2-.9 2-2s-.9-2-2-2-2 .9-2 2 .9 2 2 2zm0 2c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2zm0 6c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2z\"></path></svg>");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Blazor always performs the first render without calling this, so the stored fields are
        /// still null and false then. The next check compares Track with null, renders once and
        /// records the values. After that, re-renders caused by this card's own event callbacks, or
        /// by a parent passing the same values, are skipped.
        /// </summary>
        protected override bool ShouldRender()
        {
            if (ReferenceEquals(Track, _prevTrack) && IsCurrent == _prevIsCurrent &&
                IsPlaying == _prevIsPlaying && Liked == _prevLiked) return false;
            _prevTrack = Track;
            _prevIsCurrent = IsCurrent;
            _prevIsPlaying = IsPlaying;
            _prevLiked = Liked;
            return true;
        }

        /// <summary>
        /// "Spacebar" covers browsers that report the space key under that name; any other key
        /// leaves the card alone.
        /// </summary>
        private Task OnKeyDown(KeyboardEventArgs e) =>
            e.Key is "Enter" or " " or "Spacebar" ? OnPlay.InvokeAsync() : Task.CompletedTask;
    }
}
