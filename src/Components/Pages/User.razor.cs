/*
 * Backs the signed-in user's settings page. Init loads auth and the theme, and a capability probe
 * runs after the first render. Each control then calls one of the injected services and calls
 * StateHasChanged, so the markup re-reads the page fields. The web-token panel pairs a copyable
 * browser snippet with a listener that waits up to five minutes for a token and then refreshes the
 * profile. BPM analysis walks a list of unique tracks, taken from downloads and, when asked, from
 * the queue and every playlist, and it checks the cancel flag between tracks. The cache controls
 * add up and flush the disk data of several services.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Nuages.Services;

namespace Nuages.Components.Pages;

[Route("/user")]
public partial class User : PageBase
{
    /// <summary>
    /// The framework fills these injected services before OnInitializedAsync runs; default! only
    /// silences nullable warnings.
    /// </summary>
    [Inject] private CacheService CacheService { get; set; } = default!;
    [Inject] private StreamService Feeds { get; set; } = default!;
    [Inject] private LibraryService Library { get; set; } = default!;
    [Inject] private LyricsService Lyrics { get; set; } = default!;
    [Inject] private ThemeService ThemeSvc { get; set; } = default!;
    /// <summary>
    /// Only IsSupported is read here, as the Linux Widevine fallback in OnAfterRenderAsync.
    /// </summary>
    [Inject] private IFairPlayPlayer FairPlay { get; set; } = default!;
    [Inject] private PreloadService Preload { get; set; } = default!;
    [Inject] private BpmService Bpm { get; set; } = default!;
    [Inject] private AutoUpdateService AutoUpdate { get; set; } = default!;

    // ── Browser snippet — the user opens F12 and pastes it into the console ──
    private const string JsSnippet =
        "(function(){" +
        "var c=document.cookie.split('; ').find(r=>r.startsWith('oauth_token='));" +
        "if(!c){alert('oauth_token not found — log in on soundcloud.com first');return;}" +
        "var t=c.slice('oauth_token='.length);" +
        "confirm('Send session token to Nuages?\\n\\n'+t.substring(0,24)+'…'+'" +
        "\\n\\nThis lets Nuages detect your subscription. OK = send, Cancel = abort')" +
        "&&(location.href='nuages://webtoken/'+encodeURIComponent(t))" +
        "})();";

    // ── Local state ───────────────────────────────────────────────────────────
    private bool _isRefreshing;
    /// <summary>
    /// Bound to the manual token box and emptied after each save, so the token does not stay in the
    /// field.
    /// </summary>
    private string _webTokenInput = "";
    private bool _tokenPanelOpen;
    private bool _snippetExpanded;
    private bool _snippetCopied;
    private string? _webTokenFeedback;
    /// <summary>
    /// Owns the current listener run; StartTokenListenerAsync compares its own captured source
    /// against this field to learn whether it was stopped or replaced while awaiting.
    /// </summary>
    private CancellationTokenSource? _tokenListenerCts;
    private string _tokenListenerStatus = "";


    /// <summary>
    /// Auth must finish initializing before RequireAuth checks it, so the order of these two awaits
    /// matters.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        HideTopSearch();
        await Auth.InitializeAsync();
        RequireAuth();
        // Re-apply the (possibly persisted) theme.
        await ThemeSvc.SetAsync(Js, ThemeSvc.Current);
    }

    /// <summary>
    /// The finally block resets the busy flag even when the refresh throws, so the page cannot stay
    /// stuck in its refreshing state.
    /// </summary>
    private async Task RefreshProfileAsync()
    {
        _isRefreshing = true;
        HideTopSearch();
        try { await Auth.RefreshProfileAsync(); }
        finally { _isRefreshing = false; }
    }

    // ── Web auth token panel ──────────────────────────────────────────────────

    private void ToggleTokenPanel()
    {
        // Opening starts the listener without awaiting it (the discarded task is not observed
        // here); closing cancels it.
        _tokenPanelOpen = !_tokenPanelOpen;
        if (_tokenPanelOpen)
            _ = StartTokenListenerAsync();
        else
            StopTokenListener();
    }

    private async Task StartTokenListenerAsync()
    {
        // Cancels any earlier run first, so at most one listener owns the panel status.
        StopTokenListener();
        // The source cancels itself after five minutes, which ends the wait even when no snippet
        // ever arrives.
        var cts = _tokenListenerCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        _tokenListenerStatus = "Waiting for browser snippet…";
        StateHasChanged();

        // When nothing is received, only the status is cleared and no feedback message is set.
        var received = await Auth.StartWebTokenListenerAsync(cts.Token);
        // Stopped or replaced meanwhile: the panel's status now belongs to whatever came after.
        if (cts != _tokenListenerCts) return;

        _tokenListenerStatus = "";
        if (received)
        {
            // Uses the same busy flag as RefreshProfileAsync and renders before the await, so the
            // busy state is visible during the refresh.
            _isRefreshing = true;
            StateHasChanged();
            try { await Auth.RefreshProfileAsync(); }
            finally { _isRefreshing = false; }
            _webTokenFeedback = Auth.IsGoPlus
                ? "Go subscription detected!"
                : "Saved (no Go detected — check the token)";
        }
        StateHasChanged();
    }

    /// <summary>
    /// Cancelling and nulling the field is what makes a pending StartTokenListenerAsync return
    /// early, because its captured source no longer matches.
    /// </summary>
    private void StopTokenListener()
    {
        _tokenListenerCts?.Cancel();
        _tokenListenerCts = null;
        _tokenListenerStatus = "";
    }

    /// <summary>
    /// Copies the snippet through the MAUI clipboard, then shows the copied state for two seconds
    /// before rendering it away.
    /// </summary>
    private async Task CopySnippetAsync()
    {
        await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.SetTextAsync(JsSnippet);
        _snippetCopied = true;
        StateHasChanged();
        await Task.Delay(2000);
        _snippetCopied = false;
        StateHasChanged();
    }

    /// <summary>
    /// Saves first and then refreshes, so IsGoPlus reflects the new token; the interim message is
    /// rendered before the refresh await.
    /// </summary>
    private async Task SaveWebTokenAsync()
    {
        await Auth.SetWebAuthTokenAsync(_webTokenInput);
        _webTokenInput = "";
        _webTokenFeedback = "Saved — refreshing…";
        StateHasChanged();

        await Auth.RefreshProfileAsync();
        _webTokenFeedback = Auth.IsGoPlus
            ? "Go subscription detected!"
            : "Saved (no Go detected — check the token)";
        StateHasChanged();
    }

    private async Task ClearWebTokenAsync()
    {
        // The profile is not refreshed here, so IsGoPlus keeps its last value until the next
        // refresh.
        await Auth.SetWebAuthTokenAsync(null);
        _webTokenFeedback = "Token cleared.";
        StateHasChanged();
    }

    // ── About / system info ───────────────────────────────────────────────────

    private sealed record PlaybackCaps(
        bool Aac, bool Mp3, bool Opus, bool Flac,
        bool Mse, bool NativeHls,
        bool Widevine, bool Playready, bool Fairplay);

    /// <summary>
    /// Joins platform, OS version, idiom and architecture, e.g. "Android 14 · Phone · Arm64".
    /// </summary>
    private static string PlatformInfo =>
        $"{Microsoft.Maui.Devices.DeviceInfo.Current.Platform} " +
        $"{Microsoft.Maui.Devices.DeviceInfo.Current.VersionString} · " +
        $"{Microsoft.Maui.Devices.DeviceInfo.Current.Idiom} · " +
        $"{System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}";

    /// <summary>
    /// A null caps record means the probe is still pending or threw, and _playbackCapsProbed tells
    /// the two apart. Native HLS wins over MSE. Example: only Aac, Mp3 and Mse true gives "AAC ·
    /// MP3 · HLS (MSE) · DRM: none".
    /// </summary>
    private string PlaybackSummary
    {
        get
        {
            var c = _playbackCaps;
            if (c is null) return _playbackCapsProbed ? "Detection unavailable" : "Detecting…";

            var audio = new List<string>(4);
            if (c.Aac)  audio.Add("AAC");
            if (c.Mp3)  audio.Add("MP3");
            if (c.Opus) audio.Add("Opus");
            if (c.Flac) audio.Add("FLAC");

            string path = c.NativeHls ? "HLS (native)" : c.Mse ? "HLS (MSE)" : "progressive only";

            var drm = new List<string>(3);
            // On Linux the label always reads as bridged, even when the web layer itself reported
            // Widevine.
            if (c.Widevine) drm.Add(Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Linux ? "Widevine (Chrome bridge)" : "Widevine");
            if (c.Playready) drm.Add("PlayReady");
            if (c.Fairplay) drm.Add("FairPlay");

            return $"{string.Join(" · ", audio)} · {path} · DRM: {(drm.Count > 0 ? string.Join(", ", drm) : "none")}";
        }
    }

    // Capability probe (AAC/MP3/Opus/FLAC, HLS path, DRM KeySystems) runs in
    // the web layer. On Linux, Widevine availability comes from the native bridge.
    private PlaybackCaps? _playbackCaps;
    /// <summary>
    /// Set once after the first-render probe, whether the probe succeeded or failed.
    /// </summary>
    private bool _playbackCapsProbed;

    /// <summary>
    /// JS interop needs a rendered page, so the probe runs here and only on the first render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
        if (!firstRender) return;
        try
        {
            var caps = await Js.InvokeAsync<PlaybackCaps>("nuages.getPlaybackCapabilities");

            // On Linux a missing Widevine is replaced by the bridge's IsSupported; the with
            // expression copies the caps record with only that flag changed.
            bool widevine = caps.Widevine;
            if (!widevine && Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Linux)
                widevine = FairPlay.IsSupported; // WebKitGTK: Widevine is bridged through Chrome
            _playbackCaps = caps with { Widevine = widevine };
        }
        catch { /* shown as "Detection unavailable" */ }
        // Set outside the try, so a failed probe changes the text from "Detecting…" to "Detection
        // unavailable".
        _playbackCapsProbed = true;
        StateHasChanged();
    }

    // Next-version marker the background download leaves behind, if any.
    private static string? StagedUpdateVersion => UpdateBootstrap.StagedVersion;

    private bool _checkingUpdate;
    private string? _updateFeedback;

    /// <summary>
    /// A staged update clears the feedback text. Otherwise the message depends on whether this
    /// platform supports self-update.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        _checkingUpdate = true;
        _updateFeedback = null;
        StateHasChanged();

        var staged = await AutoUpdate.CheckAndStageAsync();

        _checkingUpdate = false;
        _updateFeedback = staged is not null ? null
            : UpdateBootstrap.IsSupportedPlatform ? $"Up to date (v{AppVersion.Current})."
                                                  : "Updates are delivered through the app store on this platform.";
        StateHasChanged();
    }

    private void RestartToApplyUpdate()
    {
        // The apply request comes before the quit; if Application.Current is null, nothing quits.
        UpdateBootstrap.RestartToApply();
        Microsoft.Maui.Controls.Application.Current?.Quit();
    }

    // ── Theme ─────────────────────────────────────────────────────────────────

    private async Task SetThemeAsync(AppTheme theme)
    {
        await ThemeSvc.SetAsync(Js, theme);
        StateHasChanged();
    }

    private async Task SetBackgroundPlaybackAsync(bool enabled)
    {
        // Sets the flag on the C# player and in the web player, so both sides agree.
        Player.SetBackgroundPlaybackEnabled(enabled);
        await Js.InvokeVoidAsync("nuages.player.setBackgroundPlayback", enabled);
        StateHasChanged();
    }

    private async Task OnCustomCssChanged(ChangeEventArgs e)
    {
        await ThemeSvc.SetCustomCssAsync(Js, e.Value?.ToString());
        StateHasChanged();
    }

    /// <summary>
    /// Only the edited slot (0–3) gets the colour, and the other three arguments are null; empty
    /// values are ignored. Example: slot 2 with "#ff0000" sends (null, null, "#ff0000", null).
    /// </summary>
    private async Task OnCustomColorChanged(int slot, ChangeEventArgs e)
    {
        var hex = e.Value?.ToString();
        if (string.IsNullOrEmpty(hex)) return;

        await ThemeSvc.SetCustomColorsAsync(Js,
            slot == 0 ? hex : null, slot == 1 ? hex : null,
            slot == 2 ? hex : null, slot == 3 ? hex : null);
        StateHasChanged();
    }

    // ── Bass reactivity ──────────────────────────────────────────────────────

    private static bool TryParseInvariant(ChangeEventArgs e, out double value)
        => double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// TryParseInvariant reads slider text with '.' decimals whatever the device locale is; on
    /// unparsable input the handler returns before touching the theme.
    /// </summary>
    private async Task OnBassIntensityChanged(ChangeEventArgs e)
    {
        if (!TryParseInvariant(e, out var value)) return;
        await ThemeSvc.SetBassIntensityAsync(Js, value);
        StateHasChanged();
    }

    private async Task OnBassHueOffsetChanged(ChangeEventArgs e)
    {
        if (!TryParseInvariant(e, out var value)) return;
        await ThemeSvc.SetBassHueOffsetAsync(Js, value);
        StateHasChanged();
    }

    private async Task OnBassReactiveToggleAsync(ChangeEventArgs e)
    {
        // Checkbox values arrive as text; anything that bool.TryParse rejects is ignored and
        // nothing re-renders.
        if (bool.TryParse(e.Value?.ToString(), out var enabled))
        {
            await ThemeSvc.SetBassReactiveEnabledAsync(Js, enabled);
            StateHasChanged();
        }
    }

    private async Task OnBassHueModToggleAsync(ChangeEventArgs e)
    {
        if (bool.TryParse(e.Value?.ToString(), out var enabled))
        {
            await ThemeSvc.SetBassHueModulationEnabledAsync(Js, enabled);
            StateHasChanged();
        }
    }

    private async Task OnBassCentroidRangeChanged(ChangeEventArgs e)
    {
        if (!TryParseInvariant(e, out var value)) return;
        await ThemeSvc.SetBassCentroidRangeAsync(Js, value);
        StateHasChanged();
    }

    private async Task OnBassCentroidSmoothingChanged(ChangeEventArgs e)
    {
        if (!TryParseInvariant(e, out var value)) return;
        await ThemeSvc.SetBassCentroidSmoothingAsync(Js, value);
        StateHasChanged();
    }

    private async Task OnBassFrameRateChanged(ChangeEventArgs e)
    {
        // Unlike the double sliders, this parse uses the current culture, and a value such as
        // "30.5" fails and is ignored.
        if (int.TryParse(e.Value?.ToString(), out var value))
        {
            await ThemeSvc.SetBassFrameRateAsync(Js, value);
            StateHasChanged();
        }
    }

    // ── Go override (debug menu only) ────────────────────────────────────────

    private Task ToggleGoOverride(bool value) => Auth.SetGoOverrideAsync(value);

    // ── Disconnect ────────────────────────────────────────────────────────────

    private async Task DisconnectAsync()
    {
        // Stops any pending token listener first, then navigates to the root without a full
        // reload.
        StopTokenListener();
        await Auth.DisconnectAsync();
        Nav.NavigateTo("/", forceLoad: false);
    }

    // ── Quality ───────────────────────────────────────────────────────────────

    private string QualityClass(ImagesQuality q) =>
        Quality.Mode == q ? "quality-btn quality-btn--active" : "quality-btn";

    /// <summary>
    /// Unlike SetSkipDrm, this setter calls no StateHasChanged.
    /// </summary>
    private void SetQuality(ImagesQuality q) => Quality.Mode = q;

    private string AudioQualityClass(AudioQuality q) => Player.AudioQuality == q ? "quality-btn quality-btn--active" : "quality-btn";
    private void SetAudioQuality(AudioQuality q) => Player.AudioQuality = q;
    private void SetSkipDrm(bool value) { Player.SkipDrm = value; StateHasChanged(); }

    // ── Cache management ──────────────────────────────────────────────────────

    private long TotalCacheUsage =>
        CacheService.GetTotalDiskUsage() +
        Feeds.GetDiskUsage() +
        Library.GetDiskUsage() +
        Lyrics.GetDiskUsage() +
        LikeService.GetDiskUsage();

    /// <summary>
    /// Removes downloaded tracks one id at a time, taken from the cached list.
    /// </summary>
    private void ClearAudioCache()
    {
        foreach (var t in CacheService.GetAllCached())
            CacheService.RemoveTrack(t.Id);
        StateHasChanged();
    }

    private void ClearFeedCache()
    {
        Feeds.FlushDataCache();
        StateHasChanged();
    }

    private void ClearLibraryCache()
    {
        Library.FlushDataCache();
        StateHasChanged();
    }

    private void ClearLikedCache()
    {
        LikeService.FlushDataCache();
        StateHasChanged();
    }

    private void ClearLyricsCache()
    {
        Lyrics.FlushDataCache();
        StateHasChanged();
    }

    /// <summary>
    /// Runs the same flushes as the single-cache buttons with one final render; ClearAudioCache
    /// also renders on its own.
    /// </summary>
    private void ClearAllCaches()
    {
        ClearAudioCache();
        Feeds.FlushDataCache();
        Library.FlushDataCache();
        Lyrics.FlushDataCache();
        LikeService.FlushDataCache();
        StateHasChanged();
    }

    private static string FormatBytes(long bytes) => Strings.Bytes(bytes);

    // ── BPM ──────────────────────────────────────────────────────────────────

    private bool _bpmAnalyzing;
    /// <summary>
    /// Set by the cancel button and checked only between tracks, so the track in progress finishes
    /// first.
    /// </summary>
    private bool _bpmCancel;
    /// <summary>
    /// Progress counters read by the markup; all three are reset at the start of each run.
    /// </summary>
    private int _bpmDone, _bpmTotal, _bpmFound;
    private string? _bpmCurrent;

    private async Task ClearBpmCacheAsync()
    {
        await Bpm.ClearAllAsync();
        Toast.Show("BPM cache cleared", "🎵", 5000);
        StateHasChanged();
    }

    private void CancelBpmAnalysis() => _bpmCancel = true;

    private async Task AnalyzeBpmAsync(bool includeStreamed)
    {
        // Re-entry guard: a second start while a run is active returns at once.
        if (_bpmAnalyzing) return;
        _bpmAnalyzing = true;
        _bpmCancel = false;
        _bpmDone = _bpmFound = _bpmTotal = 0;
        StateHasChanged();

        try
        {
            var targets = await CollectBpmTargetsAsync(includeStreamed);
            _bpmTotal = targets.Count;
            // The early return still runs the finally block, so the analyzing flag is reset.
            if (_bpmTotal == 0)
            {
                Toast.Show("Nothing to analyze — every track already has a BPM", "🎵", 5000);
                return;
            }

            foreach (var t in targets)
            {
                if (_bpmCancel) break;
                _bpmCurrent = t.Title;
                StateHasChanged();
                try
                {
                    // A track that throws is logged and still counted as done, so one failure does
                    // not stop the run.
                    if (await AnalyzeOneAsync(t, includeStreamed)) _bpmFound++;
                }
                catch (Exception ex)
                {
                    Logger.Log($"BPM: analyze {t.Id} failed — {ex.Message}", LogLevel.Warning, LogSource.App);
                }
                _bpmDone++;
            }

            // Example: 5 targets with 3 detections gives "BPM analysis done — 3/5 detected".
            Toast.Show(_bpmCancel
                    ? $"BPM analysis stopped — {_bpmFound} detected"
                    : $"BPM analysis done — {_bpmFound}/{_bpmTotal} detected",
                "🎵", 5000);
        }
        finally
        {
            _bpmAnalyzing = false;
            _bpmCurrent = null;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Downloaded tracks come first. The seen set keeps each id once, so a track found in both the
    /// queue and a playlist is analyzed only once.
    /// </summary>
    private async Task<List<BpmTarget>> CollectBpmTargetsAsync(bool includeStreamed)
    {
        var targets = new List<BpmTarget>();
        var seen = new HashSet<long>();

        // Always: downloaded (offline) tracks — free, no network.
        foreach (var t in CacheService.GetAllCached())
            if (!Bpm.HasBpm(t.Id) && seen.Add(t.Id))
                targets.Add(new(t.Id, $"{t.Artist} — {t.Title}"));

        // "Everything": also the current queue and every playlist. Bounded —
        // once per track, and Track.Bpm already in hand skips a track with zero network.
        if (includeStreamed)
        {
            void Add(Track? t)
            {
                if (t is null || Bpm.HasBpm(t.Id) || !seen.Add(t.Id)) return;
                // Uses the id as the title when the track has none; the Track is kept so
                // AnalyzeOneAsync can use its Bpm and stream data.
                targets.Add(new(t.Id, t.Title ?? t.Id.ToString(), t));
            }

            // The queue and playlists are copied to lists before iterating, because the loop
            // awaits between items.
            foreach (var t in Player.Queue.ToList()) Add(t);
            foreach (var pl in Library.Playlists.ToList())
            {
                try
                {
                    var full = await Library.GetPlaylistAsync(pl.Id);
                    foreach (var t in full?.Tracks ?? new()) Add(t);
                }
                catch { /* one playlist failing shouldn't kill the run */ }
            }
        }
        return targets;
    }

    /// <summary>
    /// Tries three sources in order: a Bpm already on the track, then the decrypted download, then,
    /// for the Everything pass only, a fresh stream fetch.
    /// </summary>
    private async Task<bool> AnalyzeOneAsync(BpmTarget target, bool includeStreamed)
    {
        // Track.Bpm present but not cached yet — seed the persistent cache.
        if (target.Track?.Bpm is > 0)
        {
            // Example: a track Bpm of 127.6 is stored as 128.
            await Bpm.SetBpmAsync(target.Id, (int)Math.Round(target.Track.Bpm!.Value));
            return true;
        }

        var bytes = await CacheService.ReadDecryptedAsync(target.Id); // downloaded = free
        // A fetch is attempted only for the Everything pass, with a track object, not fully DRM,
        // and a duration of at most 12 × 60 × 1000 = 720,000 ms.
        if (bytes is null)
        {
            // Everything only: one audio fetch, detection thrown away.
            if (!includeStreamed || target.Track is null || target.Track.IsFullDrm
                || target.Track.Duration > 12L * 60 * 1000) return false;

            var info = await Player.GetStreamUrlAsync(target.Track.Id, signalFailure: false, allowDrmFallback: true);
            if (info is null) return false;
            // URLs containing ".m3u8" or "/playlist" are treated as HLS and assembled into one
            // byte array; others are downloaded whole.
            if (info.Url.Contains(".m3u8") || info.Url.Contains("/playlist"))
                bytes = (await HlsMediaAssembler.AssembleAsync(BpmHttp, info.Url))?.Data;
            else
                bytes = await BpmHttp.GetByteArrayAsync(info.Url);

            // Pace requests so the "Everything" pass doesn't hit rate limits.
            await Task.Delay(250);
        }
        // Accepts 1,025 to 40,000,000 bytes; base64 adds about a third, so the largest interop
        // payload is near 53 MB.
        if (bytes is null || bytes.Length <= 1024 || bytes.Length > 40_000_000) return false;

        // Only an int result is stored and counted; a null result returns false.
        var bpm = await Js.InvokeAsync<int?>("window.nuages.player.detectBpmOffline",
            Convert.ToBase64String(bytes));
        if (bpm is int b)
        {
            await Bpm.SetBpmAsync(target.Id, b);
            return true;
        }
        return false;
    }

    private sealed record BpmTarget(long Id, string Title, Track? Track = null);

    // Decrypted downloads can be tens of MB; raw audio over the network too.
    private static readonly HttpClient BpmHttp = new() { Timeout = TimeSpan.FromMinutes(2) };
}
