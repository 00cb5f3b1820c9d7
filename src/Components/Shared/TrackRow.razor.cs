using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Nuages.Services;

namespace Nuages.Components.Shared;

/// <summary>
/// Shared row for a track — everywhere a track appears as a row.
///
/// Layout (always this shape):
///
///   [art (DRM / album badge, play overlay)]  [meta: Title / Subtitle + badges + title-extra]  [when pill]  [extra-actions]  [like btn]  [⋯]
/// </summary>
public partial class TrackRow : ComponentBase
{
    // Cache inputs across renders. ShouldRender gates on these so re-renders
    // with unchanged inputs skip the row.
    private Track? _prevTrack;
    private bool _prevIsCurrent;
    private bool _prevIsPlaying;
    private bool _prevLiked;
    private string? _prevWhen;
    private string? _prevSubtitle;

    /// <summary>
    /// The markup reads Track without a null check, so every row needs one.
    /// </summary>
    [Parameter, EditorRequired] public Track Track { get; set; } = default!;

    /// <summary>This row is the currently-playing track. Adds the playing modifier class.</summary>
    [Parameter] public bool IsCurrent { get; set; }

    /// <summary>
    /// The currently-playing track IS this row AND it's actually playing (not paused).
    /// Swaps the hover-play icon to a pause on the art overlay.
    /// </summary>
    [Parameter] public bool IsPlaying { get; set; }

    [Parameter] public bool Liked { get; set; }

    /// <summary>When non-null, renders as a pill column.</summary>
    [Parameter] public string? When { get; set; }

    /// <summary>Page passes its own instance-unique context-menu id.</summary>
    [Parameter] public string? CtxId { get; set; }

    /// <summary>Optional override for the second row (e.g. search result snippet). Falls back to Track.User?.Username.</summary>
    [Parameter] public string? Subtitle { get; set; }
    
    [Parameter] public bool ShowAlbumBadge { get; set; } = true;
    [Parameter] public bool ShowLikeButton { get; set; } = true;

    /// <summary>Optional content rendered at the end of the subtitle row (e.g. a privacy lock icon).</summary>
    [Parameter] public RenderFragment? TitleExtra { get; set; }

    /// <summary>Optional content rendered between the when pill and the like button (e.g. follow button in search).</summary>
    [Parameter] public RenderFragment? ExtraActions { get; set; }

    // ---- Events ----

    [Parameter] public EventCallback OnPlay { get; set; }
    [Parameter] public EventCallback OnArtist { get; set; }
    [Parameter] public EventCallback OnLike { get; set; }
    [Parameter] public EventCallback OnCtxButton { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnContextMenu { get; set; }
    [Parameter] public EventCallback OnAlbum { get; set; }

    [Inject] private BpmService Bpm { get; set; } = default!;
    [Inject] private ImagesQualityService Quality { get; set; } = default!;

    /// <summary>
    /// Only these six inputs are compared. A change to ShowAlbumBadge, ShowLikeButton, CtxId, the
    /// fragments, the callbacks or the BPM lookup alone does not re-render the row.
    /// </summary>
    protected override bool ShouldRender()
    {
        // Track is compared by reference, so edits to fields of the same Track instance are not
        // picked up. Pass a new instance to refresh the row.
        if (ReferenceEquals(Track, _prevTrack)
            && IsCurrent == _prevIsCurrent
            && IsPlaying == _prevIsPlaying
            && Liked == _prevLiked
            && When == _prevWhen
            && Subtitle == _prevSubtitle)
        {
            return false;
        }
        // The snapshot changes only when a render goes ahead, so the next call compares against
        // the last inputs it let through.
        _prevTrack = Track;
        _prevIsCurrent = IsCurrent;
        _prevIsPlaying = IsPlaying;
        _prevLiked = Liked;
        _prevWhen = When;
        _prevSubtitle = Subtitle;
        return true;
    }

    /// <summary>
    /// Enter and Space act like a click for the role="button" div. "Spacebar" is the older Key
    /// value some engines report for the space key.
    /// </summary>
    private Task OnKeyDown(KeyboardEventArgs e)
        => e.Key is "Enter" or " " or "Spacebar"
            ? OnPlay.InvokeAsync()
            : Task.CompletedTask;
}
