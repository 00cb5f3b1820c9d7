/*
 * Shows lyrics for the player's current track, or a lyrics search view whenever the page filter
 * holds non-blank text. Player state changes reload lyrics when the track id differs from
 * `_loadedTrackId`. After render, synced results go to JavaScript with line times rescaled to the
 * player's duration. Filter typing runs a debounced two-stage search: instant local and recently
 * played hits, then global hits minus title/artist duplicates. When automatic lookup finds nothing
 * for a non-instrumental track, a manual search seeded with the title runs, and a chosen match
 * replaces the result.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Maui.Storage;
using Nuages.Services;

namespace Nuages.Components.Pages;

[Route("/lyrics")]
public partial class Lyrics : PageBase
{
    [Inject] private LyricsService LyricsService { get; set; } = default!;
    [Inject] private StreamService  Stream        { get; set; } = default!;

    private LyricsResult? _result;
    private bool _loading;
    /// <summary>
    /// Id of the track whose load started last; checked after the await so a slower earlier load
    /// cannot overwrite a newer track's state.
    /// </summary>
    private long? _loadedTrackId;
    /// <summary>
    /// Duration the JS timeline was last built with; resetting it to 0 makes the next render with a
    /// positive duration rebuild the timeline.
    /// </summary>
    private double _lastDuration;
    private bool _showPlainFallback;
    /// <summary>
    /// Factor applied to line times sent to JS; `SeekToLine` reuses it so seeks land on the same
    /// rescaled times.
    /// </summary>
    private double _scale = 1.0;

    private const string SyncOffsetKey = "lyrics_sync_offset";
    /// <summary>
    /// Seconds, kept within -3 to 3 by `AdjustOffsetAsync` and persisted across sessions.
    /// </summary>
    private double _syncOffset;

    private bool _searching;
    private CancellationTokenSource? _searchCts;
    private List<LyricsSearchHit> _libraryHits = [];
    private List<LyricsSearchHit> _globalHits  = [];

    private bool _manualSearching;
    private bool _manualSearched;
    private CancellationTokenSource? _manualCts;
    private string _manualQuery = "";
    private List<LrcLibMatch> _manualResults = [];

    // ── Search state ──────────────────────────────────────────────────────────
    private bool IsSearchMode => !string.IsNullOrWhiteSpace(FilterQuery);

    // ── Lifecycle ─────────────────────────────────────────────────────────────

    protected override async Task OnInitializedAsync()
    {
        RequireAuth();
        EnableFilter("lyrics", "Search lyrics");
        _syncOffset = Preferences.Default.Get(SyncOffsetKey, 0.55);
        // Unsubscribed in `Dispose`.
        Player.StateChanged += OnPlayerStateChanged;
        if (Player.CurrentTrack is not null)
            await LoadLyricsAsync(Player.CurrentTrack);
    }

    protected override void OnFilterChanged()
    {
        // Cancelling stops the previous run at its delay or its next cancellation check, so only
        // the newest query writes results.
        _searchCts?.Cancel();
        var q = FilterQuery.Trim();
        // Trimmed queries under 2 characters clear both result lists instead of searching.
        if (q.Length < 2)
        {
            _libraryHits = [];
            _globalHits  = [];
            _searching   = false;
            return;
        }
        _searchCts = new CancellationTokenSource();
        _ = RunLyricSearchAsync(q, _searchCts.Token);
    }

    private async Task RunLyricSearchAsync(string q, CancellationToken ct)
    {
        _searching = true;
        await InvokeAsync(StateHasChanged);

        // 300 ms debounce: another keystroke within that window cancels this run via
        // `OnFilterChanged`.
        try { await Task.Delay(300, ct); }
        catch (OperationCanceledException) { return; }

        if (ct.IsCancellationRequested) return;

        // Instant: local lyrics + matching track metadata
        var localHits = LyricsService.SearchLocal(q);
        // Recently played tracks whose title or username contains the query, ignoring case, become
        // hits using that title and username.
        var metaHits = Stream.RecentlyPlayed
            .Where(t => t.Title?.Contains(q, StringComparison.OrdinalIgnoreCase) == true
                     || t.User?.Username?.Contains(q, StringComparison.OrdinalIgnoreCase) == true)
            .Select(t => new LyricsSearchHit(t, t.Title ?? "", t.User?.Username ?? ""));

        // Local hits come first, so when both sources hold the same track id the local hit wins;
        // trackless hits are dropped and the list is capped at 20.
        _libraryHits = localHits.Concat(metaHits)
            .Where(h => h.Track is not null)
            .GroupBy(h => h.Track!.Id)
            .Select(g => g.First())
            .Take(20)
            .ToList();
        await InvokeAsync(StateHasChanged);

        if (ct.IsCancellationRequested) return;

        // Async: global search, then dedup against library hits
        var globalAll = await LyricsService.SearchGlobalAsync(q, ct);
        if (ct.IsCancellationRequested) return;

        // Keys are lowercased "title|artist", so a global "Song|Artist" is dropped when the
        // library already has "song|artist".
        var localKeys = _libraryHits
            .Select(h => $"{h.Title}|{h.Artist}".ToLowerInvariant())
            .ToHashSet();

        _globalHits = globalAll
            .Where(h => !localKeys.Contains($"{h.Title}|{h.Artist}".ToLowerInvariant()))
            .ToList();

        _searching = false;
        await InvokeAsync(StateHasChanged);
    }

    private async Task PlayLibraryHitAsync(LyricsSearchHit hit)
    {
        if (hit.Track is null) return;
        // The queue is every library hit with a track, in display order; an unfound track starts
        // at index 0.
        var queue = _libraryHits.Where(h => h.Track is not null).Select(h => h.Track!).ToList();
        var idx = queue.FindIndex(t => t.Id == hit.Track.Id);
        await PlayOrToggleAsync(hit.Track, queue, idx < 0 ? 0 : idx);
    }

    private void FindOnSoundCloud(LyricsSearchHit hit)
    {
        var q = $"{hit.Title} {hit.Artist}".Trim();
        Nav.NavigateTo("/search?q=" + Uri.EscapeDataString(q));
    }

    // ── Render ────────────────────────────────────────────────────────────────

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        // JS setup happens only outside search mode and only for found, synced lyrics.
        if (IsSearchMode) return;
        if (_result is not { IsSynced: true, Found: true }) return;

        // Falls back to the result's reference duration while the player reports none.
        var playerDur = Player.Duration > 0 ? Player.Duration : _result.ReferenceDuration;

        if (firstRender)
        {
            _lastDuration = playerDur;
            await InitJsLyricsAsync(playerDur);
        }
        else if (playerDur > 0 && Math.Abs(playerDur - _lastDuration) > 1.0)
        {
            _lastDuration = playerDur;
            await InitJsLyricsAsync(playerDur);
        }
    }

    private async Task InitJsLyricsAsync(double playerDuration)
    {
        if (_result is not { IsSynced: true, Found: true, Lines.Count: > 0 }) return;

        // Rescales only on a gap over 2 s: reference 200 s, player 210 s gives 1.05, moving a 60 s
        // line to 63 s; a 201 s player keeps 1.0.
        var scale = _result.ReferenceDuration > 0 && playerDuration > 0
            && Math.Abs(playerDuration - _result.ReferenceDuration) > 2.0
            ? playerDuration / _result.ReferenceDuration
            : 1.0;

        _scale = scale;

        var lines = _result.Lines
            .Select((l, i) => new
            {
                time = l.TimeSeconds * scale,
                id   = $"lyric-{i}",
            })
            .ToArray();

        // The cast makes the array a single argument instead of being spread as the params list.
        await Js.InvokeVoidAsync("nuages.lyrics.init", (object)lines);
        await Js.InvokeVoidAsync("nuages.lyrics.setOffset", _syncOffset, Player.Position);
    }

    private async Task AdjustOffsetAsync(double delta)
    {
        // Example: 2.95 + 0.1 clamps to 3.0; rounding to two decimals stops repeated steps from
        // accumulating floating-point drift.
        _syncOffset = Math.Round(Math.Clamp(_syncOffset + delta, -3.0, 3.0), 2);
        Preferences.Default.Set(SyncOffsetKey, _syncOffset);
        await Js.InvokeVoidAsync("nuages.lyrics.setOffset", _syncOffset, Player.Position);
        StateHasChanged();
    }

    /// <summary>
    /// Invariant culture keeps a dot separator; positive values get a plus sign, e.g. "+0.55s",
    /// while zero shows unsigned.
    /// </summary>
    private string OffsetLabel => _syncOffset == 0
        ? "0.00s"
        : (_syncOffset > 0 ? "+" : "") + _syncOffset.ToString("0.00", CultureInfo.InvariantCulture) + "s";

    public override void Dispose()
    {
        Player.StateChanged -= OnPlayerStateChanged;
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _manualCts?.Cancel();
        _manualCts?.Dispose();
        _ = Js.InvokeVoidAsync("nuages.lyrics.dispose");
        base.Dispose();
    }

    // ── Private helpers ───────────────────────────────────────────────────────

    private void OnPlayerStateChanged()
    {
        var track = Player.CurrentTrack;
        // A different id, including a change to no track, reloads; the same track only re-renders.
        if (track?.Id != _loadedTrackId)
            _ = InvokeAsync(() => LoadLyricsAsync(track));
        else
            InvokeAsync(StateHasChanged);
    }

    private async Task LoadLyricsAsync(Track? track)
    {
        // State is cleared before the await so the old track's lyrics never show during the load.
        _result           = null;
        _loadedTrackId    = track?.Id;
        _lastDuration     = 0;
        _showPlainFallback = false;

        if (track is null) { StateHasChanged(); return; }

        _loading = true;
        StateHasChanged();

        // `track.Duration` is in milliseconds, hence the division when the player has no duration
        // yet.
        var duration = Player.Duration > 0
            ? Player.Duration
            : track.Duration / 1000.0;

        var result = await LyricsService.GetLyricsAsync(track, duration);
        // Another track's load started meanwhile: its lyrics are the ones to show.
        if (_loadedTrackId != track.Id) return;
        _result = result;
        _loading = false;

        // Reset manual search; if nothing matched automatically, search by the track title
        _manualResults  = []; _manualSearched = false;
        // Only an unfound, non-instrumental result triggers the automatic title search.
        if (_result is { Found: false, Instrumental: false })
        {
            _manualQuery = track.Title?.Trim() ?? "";
            _ = RunManualSearchAsync();
        }

        StateHasChanged();
    }

    private void TogglePlainFallback()
    {
        _showPlainFallback = !_showPlainFallback;
        StateHasChanged();
    }

    private void SeekToLine(int idx)
    {
        if (_result is null || idx < 0 || idx >= _result.Lines.Count) return;
        // Multiplies by `_scale` so the seek matches the rescaled time used in JS.
        Player.RequestSeek(_result.Lines[idx].TimeSeconds * _scale);
    }

    // ── Manual search ─────────────────────────────────────────────────────────

    private async Task OnManualKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await RunManualSearchAsync();
    }

    private async Task RunManualSearchAsync()
    {
        var q = _manualQuery.Trim();
        // Too-short queries leave previous results untouched.
        if (q.Length < 2) return;

        // Cancels an earlier manual search so only the latest writes `_manualResults`.
        _manualCts?.Cancel();
        _manualCts = new CancellationTokenSource();
        var ct = _manualCts.Token;
        _manualSearching = true;
        // Marks that a search was attempted, distinguishing "no results" from "not searched".
        _manualSearched  = true;
        await InvokeAsync(StateHasChanged);

        var matches = await LyricsService.SearchLrcLibAsync(q, ct);
        if (ct.IsCancellationRequested) return;

        _manualResults   = matches.ToList();
        _manualSearching = false;
        await InvokeAsync(StateHasChanged);
    }

    private void ApplyManualMatch(LrcLibMatch match)
    {
        var track = Player.CurrentTrack;
        if (track is null) return;
        // Resetting `_lastDuration` makes the next render reinitialise JS for the applied lyrics
        // when they are synced and the player reports a positive duration.
        _result        = LyricsService.ApplyMatch(track, match);
        _lastDuration  = 0;
        _showPlainFallback = false;
        _manualResults     = [];
        StateHasChanged();
    }

    private static string FormatDuration(double seconds)
    {
        // Non-positive durations show a dash; 125.4 s formats as "2:05".
        if (seconds <= 0) return "—";
        var ts = TimeSpan.FromSeconds(seconds);
        return $"{(int)ts.TotalMinutes}:{ts.Seconds:D2}";
    }
}
