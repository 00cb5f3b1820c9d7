/*
 * Shows an overlay sheet that lists the user's playlists from `LibrarySvc`. The list is filtered
 * by a search box, and each row marks whether `Track` is in that playlist and toggles it on click.
 * `OnParametersSetAsync` runs when parameters arrive with a track. It resets the search and
 * per-playlist state, loads the library if needed, then fills `_states` from cached track ids or
 * from complete track lists. `ToggleAsync` marks a row busy and Loading, calls add or remove, and
 * then stores the new state or restores the old one if the call fails. The backdrop and close
 * button both invoke `OnClose`.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Nuages.Services;

namespace Nuages.Components.Shared;

public class PlaylistPicker : ComponentBase
{
    /// <summary>
    /// `Unknown` means membership could not be worked out. `Loading` is shown only while a toggle
    /// request is running.
    /// </summary>
    private enum TrackState { Unknown, Loading, Added, NotAdded }

    private const string Scope = "b-zq0vua3bd4";

    [Inject] private ImagesQualityService Quality { get; set; } = default!;
    [Inject] private LibraryService LibrarySvc { get; set; } = default!;

    [Parameter] public Track? Track { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    private string _search = "";
    /// <summary>
    /// Keyed by playlist id. A missing key reads as `Unknown` through `GetState`.
    /// </summary>
    private readonly Dictionary<long, TrackState> _states = [];
    /// <summary>
    /// Ids of playlists with an add or remove request in flight. Repeated clicks on those rows are
    /// ignored.
    /// </summary>
    private readonly HashSet<long> _busy = [];
    private bool _isLoading;

    private IEnumerable<Playlist> FilteredPlaylists
    {
        get
        {
            // An empty or blank query matches every playlist. Otherwise the match is a
            // case-insensitive substring search, and untitled playlists never match. For example,
            // " rock " becomes "rock" and matches "Classic Rock".
            var q = _search.Trim();
            return LibrarySvc.Playlists.Where(p =>
                string.IsNullOrEmpty(q) || p.Title?.Contains(q, StringComparison.OrdinalIgnoreCase) == true);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no track, nothing renders, so the parent opens and closes the picker by setting
        // `Track`.
        if (Track is null) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "picker-backdrop");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddAttribute(3, Scope);
        builder.CloseElement();
        builder.AddMarkupContent(4, "\n    ");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "picker-sheet");
        // Clicks inside the sheet stop propagating to elements that contain the picker.
        builder.AddEventStopPropagationAttribute(7, "onclick", true);
        builder.AddAttribute(8, Scope);
        builder.AddMarkupContent(9, "<div class=\"picker-handle\" b-zq0vua3bd4></div>\n\n        ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "picker-header");
        builder.AddAttribute(12, Scope);
        builder.AddMarkupContent(13, "<h3 class=\"picker-title\" b-zq0vua3bd4>Add to playlist</h3>\n            ");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "picker-close");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddAttribute(17, Scope);
        builder.AddMarkupContent(18, "<svg width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"currentColor\" b-zq0vua3bd4><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\" b-zq0vua3bd4></path></svg>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n\n        ");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "picker-search-wrap");
        builder.AddAttribute(22, Scope);
        builder.AddMarkupContent(23, "<svg class=\"picker-search-icon\" width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"currentColor\" b-zq0vua3bd4><path d=\"M15.5 14h-.79l-.28-.27A6.471 6.471 0 0 0 16 9.5 6.5 6.5 0 1 0 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\" b-zq0vua3bd4></path></svg>\n            ");
        builder.OpenElement(24, "input");
        builder.AddAttribute(25, "class", "picker-search-input");
        builder.AddAttribute(26, "id", "picker-search");
        builder.AddAttribute(27, "name", "picker-search");
        builder.AddAttribute(28, "type", "search");
        builder.AddAttribute(29, "placeholder", "Search playlists…");
        builder.AddAttribute(30, "value", BindConverter.FormatValue(_search));
        // A null input value is stored as "", so `_search` is never null when `FilteredPlaylists`
        // trims it.
        builder.AddAttribute(31, "oninput", EventCallback.Factory.CreateBinder(this, value => _search = value ?? "", _search));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(32, Scope);
        builder.CloseElement();
        builder.CloseElement();

        if (_isLoading)
        {
            builder.AddMarkupContent(33, "<div class=\"picker-empty\" b-zq0vua3bd4><p class=\"text-muted\" b-zq0vua3bd4>Loading playlists…</p></div>");
        }
        else if (!FilteredPlaylists.Any())
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "picker-empty");
            builder.AddAttribute(36, Scope);
            builder.OpenElement(37, "p");
            builder.AddAttribute(38, "class", "text-muted");
            builder.AddAttribute(39, Scope);
            // This separates an empty library from a search that matched nothing.
            builder.AddContent(40, LibrarySvc.Playlists.Count == 0 ? "No playlists yet." : "No results for \"" + _search + "\"");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "picker-list");
            builder.AddAttribute(43, Scope);

            foreach (var playlist in FilteredPlaylists)
            {
                var state = GetState(playlist.Id);
                // A playlist without its own artwork falls back to the artwork of its first track.
                var art = Quality.ResizeUrl(
                    playlist.ArtworkUrl ?? playlist.Tracks?.FirstOrDefault()?.ArtworkUrl,
                    ImageContext.Thumbnail);

                builder.OpenElement(44, "button");
                builder.AddAttribute(45, "class", "picker-row " + (state == TrackState.Added ? "picker-row--added" : ""));
                // `foreach` gives each iteration its own `playlist` variable, so each row's lambda
                // toggles its own playlist.
                builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAsync(playlist)));
                builder.AddAttribute(47, Scope);
                // Keying by id keeps each row's identity when the filter adds or removes rows
                // around it.
                builder.SetKey(playlist.Id);

                builder.OpenElement(48, "img");
                builder.AddAttribute(49, "class", "picker-row-art");
                builder.AddAttribute(50, "src", art);
                builder.AddAttribute(51, "alt", playlist.Title);
                builder.AddAttribute(52, "loading", "lazy");
                builder.AddAttribute(53, Scope);
                builder.CloseElement();
                builder.AddMarkupContent(54, "\n                        ");

                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "picker-row-meta");
                builder.AddAttribute(57, Scope);
                builder.OpenElement(58, "span");
                builder.AddAttribute(59, "class", "picker-row-title");
                builder.AddAttribute(60, Scope);
                builder.AddContent(61, playlist.Title);
                builder.CloseElement();
                builder.AddMarkupContent(62, "\n                            ");
                builder.OpenElement(63, "span");
                builder.AddAttribute(64, "class", "picker-row-sub");
                builder.AddAttribute(65, Scope);
                builder.AddContent(66, playlist.TrackCount);
                builder.AddContent(67, " track");
                // Gives "1 track" but "0 tracks" and "12 tracks".
                builder.AddContent(68, playlist.TrackCount == 1 ? "" : "s");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(69, "\n                        ");

                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "picker-row-action");
                builder.AddAttribute(72, Scope);
                if (state == TrackState.Loading)
                    builder.AddMarkupContent(73, "<div class=\"picker-spinner\" b-zq0vua3bd4></div>");
                else if (state == TrackState.Added)
                    builder.AddMarkupContent(74, "<svg width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"currentColor\" style=\"color:#ff5500\" b-zq0vua3bd4><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\" b-zq0vua3bd4></path></svg>");
                else
                    builder.AddMarkupContent(75, "<svg width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"currentColor\" style=\"color:#555\" b-zq0vua3bd4><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\" b-zq0vua3bd4></path></svg>");
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Parameters set without a track leave the previous state as it is.
        if (Track is null) return;

        _search = "";
        _states.Clear();
        _busy.Clear();

        if (!LibrarySvc.IsLoaded)
        {
            // `StateHasChanged` before the await lets the "Loading playlists…" text render while
            // the library loads.
            _isLoading = true;
            StateHasChanged();
            await LibrarySvc.LoadAsync();
            _isLoading = false;
        }

        foreach (var p in LibrarySvc.Playlists)
        {
            // Cached ids for a playlist take priority over its `Tracks` list.
            var cachedIds = LibrarySvc.GetCachedTrackIds(p.Id);
            if (cachedIds is not null)
            {
                _states[p.Id] = cachedIds.Contains(Track!.Id) ? TrackState.Added : TrackState.NotAdded;
                continue;
            }

            // A track list counts as complete only if it is non-empty and holds at least
            // `TrackCount` items. For example, 20 loaded tracks of 50 gives `Unknown`, and so does
            // an empty list.
            if (p.Tracks is { Count: > 0 } tracks && tracks.Count >= p.TrackCount)
                _states[p.Id] = tracks.Any(x => x.Id == Track!.Id) ? TrackState.Added : TrackState.NotAdded;
            else
                _states[p.Id] = TrackState.Unknown;
        }
    }

    private TrackState GetState(long playlistId) =>
        _states.TryGetValue(playlistId, out var s) ? s : TrackState.Unknown;

    private async Task ToggleAsync(Playlist playlist)
    {
        // The `_busy` check drops a second click on a row whose request is still running.
        if (Track is null || _busy.Contains(playlist.Id)) return;

        var current = GetState(playlist.Id);
        _busy.Add(playlist.Id);
        _states[playlist.Id] = TrackState.Loading;
        StateHasChanged();

        // `Unknown` is treated like `NotAdded`, so clicking a row of unknown state tries to add
        // the track.
        bool wasAdded = current == TrackState.Added;
        bool ok = wasAdded
            ? await LibrarySvc.RemoveTrackFromPlaylistAsync(playlist.Id, Track.Id, playlist.Title)
            : await LibrarySvc.AddTrackToPlaylistAsync(playlist.Id, Track.Id, playlist.Title);

        _busy.Remove(playlist.Id);
        // On success the state flips. On failure the row returns to its previous state, whether
        // `Added`, `NotAdded` or `Unknown`.
        _states[playlist.Id] = ok
            ? (wasAdded ? TrackState.NotAdded : TrackState.Added)
            : current;

        StateHasChanged();
    }
}
