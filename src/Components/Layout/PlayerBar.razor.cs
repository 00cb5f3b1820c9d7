/*
 * Runs the player bar, sending playback either to a web player driven through JS interop or to the
 * injected native player, with the `_native` flag recording which one holds the current track.
 * OnInitialized subscribes to events from the player service, EQ state and native player, and each
 * handler is marshalled onto the component's dispatcher. The first render hands JS a reference so
 * the script can call back through the [JSInvokable] methods. When a state change reports a new
 * track id, LoadAndPlayAsync finds a playable URL and ResolvePlayback picks the player, then the
 * EQ is reapplied. Seeking, volume, EQ, queue, swipes, BPM detection and quality prompts are also
 * handled here, and DisposeAsync undoes the subscriptions and the JS setup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Microsoft.Maui.Devices;
using Nuages.Services;
using System.Globalization;

namespace Nuages.Components.Layout;

public partial class PlayerBar : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Blazor sets these injected services before OnInitialized runs, so the event subscriptions
    /// made there can rely on them.
    /// </summary>
    [Inject]
    private PlayerService Player
    {
        get;
        set;
    }

    [Inject]
    private NavigationManager Nav
    {
        get;
        set;
    }

    [Inject]
    private BpmService Bpm
    {
        get;
        set;
    }

    [Inject]
    private EqPresetService EqPresets
    {
        get;
        set;
    }

    [Inject]
    private EqStateService EqState
    {
        get;
        set;
    }

    [Inject]
    private DebugLogService Log
    {
        get;
        set;
    }

    [Inject]
    private ToastService Toast
    {
        get;
        set;
    }

    [Inject]
    private ImagesQualityService Quality
    {
        get;
        set;
    }

    [Inject]
    private IJSRuntime Js
    {
        get;
        set;
    }

    [Inject]
    private IFairPlayPlayer FairPlay
    {
        get;
        set;
    }

    [Inject]
    private IAudioServer AudioServer
    {
        get;
        set;
    }

    [Inject]
    private CacheService Cache
    {
        get;
        set;
    }

    /// <summary>
    /// Handed to JS on first render so the script can call the [JSInvokable] methods; DisposeAsync
    /// disposes it only if it was created.
    /// </summary>
    private DotNetObjectReference<PlayerBar>? _ref;

    /// <summary>
    /// Id of the track last sent to the loader, or 0 for none; OnStateChanged compares against it
    /// so repeated notifications for the same track don't reload it.
    /// </summary>
    private long _loadedTrackId;

    /// <summary>
    /// Treated as a 0–1 fraction (VolumeStyle multiplies it by 100); this default is pushed to JS
    /// on first render.
    /// </summary>
    private double _volume = 0.8;

    private double _position;

    private double _duration;

    /// <summary>
    /// While true, time updates leave _position alone and the progress bar draws _seekValue
    /// instead.
    /// </summary>
    private bool _isSeeking;

    private double _seekValue;

    /// <summary>
    /// Mirrors the seek value as a percentage of _duration, or 0 while the duration is unknown.
    /// </summary>
    private double _seekPercent;

    private bool _queueOpen;

    private bool _eqOpen;

    /// <summary>
    /// True while the current track plays on the native player; the play, pause and seek helpers
    /// branch on it, and the web player's JS callbacks are ignored while it is set.
    /// </summary>
    private bool _native;

    /// <summary>
    /// Start point of a touch on the track area, read by OnTrackTouchEnd to decide whether the
    /// gesture was a swipe.
    /// </summary>
    private double _touchStartX;

    private double _touchStartY;

    /// <summary>
    /// Keeps BPM detections from overlapping and lets the markup show a busy state.
    /// </summary>
    private bool _bpmDetecting;

    // ── Queue panel ──────────────────────────────────────────────────

    private void ToggleQueuePanel()
    {
        // Opening the queue closes the EQ, so at most one of the two panels is open.
        _queueOpen = !_queueOpen;
        if (_queueOpen && _eqOpen)
        {
            _eqOpen = false;
            // As ToggleEqAsync does on close, so the EQ canvas and analyser stop too.
            _ = Js.InvokeVoidAsync("window.nuages.player.closeEq", "eq-canvas");
        }
        StateHasChanged();
    }

    private async Task JumpToQueueItemAsync(int index)
    {
        // The panel is closed before the jump, so it doesn't stay open over the new track.
        _queueOpen = false;
        await Player.PlayAtIndexAsync(index);
    }

    private Task OnQueueItemKey(KeyboardEventArgs e, int index)
    {
        // Enter and Space activate a queue item from the keyboard; "Spacebar" is the key name some
        // older browsers report for Space.
        if (e.Key is "Enter" or " " or "Spacebar")
        {
            return JumpToQueueItemAsync(index);
        }

        return Task.CompletedTask;
    }

    private void RemoveQueueItem(int index)
    {
        // Each queue mutation is followed by an explicit re-render, so the list reflects the
        // change straight away.
        Player.RemoveFromQueue(index);
        StateHasChanged();
    }

    private void MoveQueueItemUp(int index)
    {
        Player.MoveUp(index);
        StateHasChanged();
    }

    private void MoveQueueItemDown(int index)
    {
        Player.MoveDown(index);
        StateHasChanged();
    }

    private void ClearUpcoming()
    {
        Player.ClearUpcoming();
        StateHasChanged();
    }

    private string ProgressStyle
    {
        get
        {
            // Example: position 30 s of 120 s gives 25, so the bar is orange up to "25.0%"; while
            // dragging, the dragged value is used instead, and an unknown duration gives 0.
            var percent = _duration > 0
                ? (_isSeeking ? _seekValue : _position) / _duration * 100.0
                : 0;

            // Invariant culture keeps the decimal point a dot, so the CSS stays valid in locales
            // that use a comma.
            var pct = percent.ToString("F1", CultureInfo.InvariantCulture);

            return $"--track-bg: linear-gradient(to right, #ff5500 0%, #ff5500 {pct}%, #2a2a2a {pct}%, #2a2a2a 100%)";
        }
    }

    private string VolumeStyle
    {
        get
        {
            // Example: a volume of 0.8 gives "80.0", which fills the slider background to 80%.
            var pct = (_volume * 100.0).ToString("F1", CultureInfo.InvariantCulture);

            return $"background: linear-gradient(to right, #aaa 0%, #aaa {pct}%, #333 {pct}%, #333 100%)";
        }
    }

    protected override void OnInitialized()
    {
        // Each subscription here has a matching removal in DisposeAsync; any new handler needs one
        // there too, or it keeps the disposed component alive.
        Player.StateChanged += OnStateChanged;
        Player.RemoteCommandReceived += OnRemoteCommand;
        Player.SeekRequested += OnSeekRequested;
        EqState.Load();
        EqPresets.Load();
        EqState.Changed += OnEqStateChanged;

        // Native player events are run through InvokeAsync so state and rendering happen on the
        // component's dispatcher. DisposeAsync removes these handlers, as the native player outlives the bar.
        FairPlay.TimeChanged += OnNativeTimeChanged;
        FairPlay.PlayingChanged += OnNativePlayingChanged;
        FairPlay.Ended += OnNativeEnded;
        FairPlay.Failed += OnNativeFailed;

        // Lets the native player have a JS function run by identifier through this component's
        // IJSRuntime.
        FairPlay.JsInvokeRequested += OnNativeJsInvokeRequested;
    }

    /// <summary>
    /// Native time updates reach ApplyTimeUpdate on the dispatcher; because _native is set, that
    /// method also pushes the progress bar and lyrics time to JS.
    /// </summary>
    private void OnNativeTimeChanged(double p, double d) => InvokeAsync(() => ApplyTimeUpdate(p, d));

    private void OnNativePlayingChanged(bool playing) => InvokeAsync(() =>
        {
            Player.SetPlaybackState(playing);
            StateHasChanged();
        });

    /// <summary>
    /// When a native track ends, the queue advances, which mirrors OnEnded for the web player.
    /// </summary>
    private void OnNativeEnded() => InvokeAsync(async () => await Player.LoadNextAsync());

    private void OnNativeFailed(string reason) => InvokeAsync(async () =>
        {
            Log.Log($"FairPlay: playback failed — {reason}", LogLevel.Error, LogSource.App);
            Toast.Show("This track couldn't be played", "⚠️");

            // Only skips ahead when a next item exists, so a failure on the last item leaves
            // playback stopped with the toast shown.
            if (Player.HasNext)
            {
                await Player.LoadNextAsync();
            }
        });

    private void OnNativeJsInvokeRequested(string identifier, object?[] args) => InvokeAsync(() => Js.InvokeVoidAsync(identifier, args));

    private async Task PlayerPlayAsync()
    {
        // The command goes to whichever player currently holds the track, as recorded in _native.
        if (_native) 
        { 
            FairPlay.Play(); 
        }
        else 
        { 
            await Js.InvokeVoidAsync("window.nuages.player.play"); 
        }
    }

    private async Task PlayerPauseAsync()
    {
        if (_native) 
        { 
            FairPlay.Pause(); 
        }
        else 
        { 
            await Js.InvokeVoidAsync("window.nuages.player.pause"); 
        }
    }

    private async Task PlayerSeekAsync(double seconds)
    {
        if (_native)
        {
            // The native player has no page element, so the progress bar and lyrics are moved from
            // here instead of waiting for its next time update.
            FairPlay.SeekTo(seconds);
            // Update the UI immediately.
            await Js.InvokeVoidAsync("window.nuages.player.updateProgress", seconds, _duration);
            await Js.InvokeVoidAsync("window.nuages.lyrics.setTime", seconds);
        }
        else
        {
            await Js.InvokeVoidAsync("window.nuages.player.seek", seconds);
        }
    }

    /// <summary>
    /// Seek requests from the player service go through the same routing as the bar's own seeks.
    /// </summary>
    private void OnSeekRequested(double seconds) => InvokeAsync(() => PlayerSeekAsync(seconds));

    private void OnRemoteCommand(RemoteCommand cmd) => InvokeAsync(async () =>
    {
        // Each remote command maps onto the same helpers the bar's buttons use; kinds not listed
        // here are ignored.
        switch (cmd.Kind)
        {
            case RemoteCommandKind.Play:
                await PlayerPlayAsync();
                break;
            case RemoteCommandKind.Pause:
                await PlayerPauseAsync();
                break;
            case RemoteCommandKind.Seek:
                await PlayerSeekAsync(cmd.Position);
                break;
            case RemoteCommandKind.Next:
                await Player.LoadNextAsync();
                break;
            case RemoteCommandKind.Previous:
                await Player.LoadPreviousAsync();
                break;
        }
    });

    private void OnEqStateChanged()
        => InvokeAsync(async () => { await ApplyAllEqAsync(); StateHasChanged(); });

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // JS setup waits for the first render so the DOM exists; init receives the callback
        // reference before volume, slider and background playback are configured.
        if (firstRender)
        {
            _ref = DotNetObjectReference.Create(this);
            await Js.InvokeVoidAsync("window.nuages.player.init", _ref);
            await Js.InvokeVoidAsync("window.nuages.player.setVolume", _volume);
            await Js.InvokeVoidAsync("window.nuages.player.attachSlider");
            await Js.InvokeVoidAsync("window.nuages.player.setBackgroundPlayback", Player.BackgroundPlaybackEnabled);
        }
    }

    // ─── state ──────────────────────────────────────────────────────

    private void OnStateChanged()
    {
        InvokeAsync(async () =>
        {
            // New track?
            if (Player.CurrentTrack?.Id != _loadedTrackId)
            {
                _loadedTrackId = Player.CurrentTrack?.Id ?? 0;
                _duration = Player.Duration;
                _position = 0;

                if (Player.CurrentTrack is not null)
                {
                    // Loading is awaited before the audio-effects check, so that check sees the
                    // state after the new track has loaded.
                    await LoadAndPlayAsync(Player.CurrentTrack.Id);
                }

                // If the new track can't use audio effects, an open EQ panel is closed; a JS
                // failure here is swallowed so the render below still happens.
                if (_eqOpen && Player.AudioFxUnavailable)
                {
                    _eqOpen = false;
                    try
                    { 
                        await Js.InvokeVoidAsync("window.nuages.player.closeEq", "eq-canvas"); 
                    }
                    catch 
                    { 
                    }
                }
            }

            StateHasChanged();
        });
    }

    /// <summary>
    /// Looks for a source in this order: a cached file, either served by the local server or
    /// decrypted into a Blob URL; otherwise an online stream resolved by ResolvePlayback. It then
    /// loads the URL into the native or web player and reapplies the EQ. Failures show a toast and
    /// return without loading anything.
    /// </summary>
    private async Task LoadAndPlayAsync(long trackId)
    {
        string? url = null;
        string? licenseToken = null;
        bool fairPlay = false;

        // Keep this track pinned while resolving + loading so the cache LRU
        // can't evict the file we're about to serve.
        Cache.PinnedTrackId = trackId;

        // Check if track is already fully cached — use blob URL for direct playback
        var serverUrl = Cache.GetCachedUrl(trackId);

        // serverUrl is read before the try so the catch block can fall back to it.
        try
        {
            if (Cache.IsCached(trackId))
            {
                // Marks the track as recently used, so the cache's LRU order keeps it.
                Cache.Touch(trackId);

                if (serverUrl is not null)
                {
                    Log.Log($"Player: cached (encrypted) {trackId} — serving via AudioServer", LogLevel.Verbose, LogSource.App);
                    url = serverUrl;
                }
                else
                {
                    Log.Log($"Player: cached (encrypted) {trackId} — decrypting to Blob URL", LogLevel.Verbose, LogSource.App);
                    // A null result leaves url null, and the check after the try then aborts with
                    // a toast.
                    var data = await Cache.ReadDecryptedAsync(trackId);

                    if (data is not null)
                    {
                        // A Blob needs a MIME type, so it is sniffed from the decrypted header
                        // bytes.
                        var mimeType = DetectAudioMimeType(data);
                        // The whole file crosses to JS as one base64 string, about 4/3 of its
                        // size; for example a 6 MB file becomes roughly 8 MB of text.
                        var base64 = Convert.ToBase64String(data);
                        url = await Js.InvokeAsync<string?>("nuages.blobFromBase64", base64, mimeType);
                        Log.Log($"Player: Blob URL created ({data.Length / 1024} KB, {mimeType})", LogLevel.Verbose, LogSource.App);
                    }
                }
            }
            else
            {
                // Not cached — a stream has no playable fallback offline, so check
                // before resolving the stream URL.
                var online = await Js.InvokeAsync<bool>("nuages.onlineStatus.isOnline");

                // Without a cached copy and without a network there is nothing to play, so the
                // load stops here.
                if (!online)
                {
                    Log.Log($"Player: offline and track {trackId} not cached — playback aborted", LogLevel.Warning, LogSource.App);
                    Toast.Show("Track not downloaded — unavailable offline", "📵");
                    return;
                }

                var info = await Player.GetStreamUrlAsync(trackId);

                (url, licenseToken, fairPlay) = ResolvePlayback(trackId, info);
            }
        }
        catch (StreamUnavailableException ex)
        {
            // The exception's message is shown to the user as it stands.
            Log.Log($"Player: stream unavailable for {trackId} — {ex.Message}", LogLevel.Warning, LogSource.App);
            Toast.Show(ex.Message, "🌍");
            return;
        }
        catch (Exception ex)
        {
            // Any other failure from the cache or the stream lookup falls back, first to the
            // server URL and then to a fresh stream lookup.
            Log.Log($"Player: error getting stream URL for {trackId} | Falling back to streaming: {ex.Message}", LogLevel.Error, LogSource.App);
            // Fall back to server URL if cached, otherwise get fresh stream URL
            if (serverUrl is not null)
            {
                Log.Log($"Player: cached HTTP URL for {trackId}", LogLevel.Verbose, LogSource.App);
                url = serverUrl;
            }
            else
            {
                // Failures can be network-like even while the device is online —
                // if the status can't be read, assume online and try streaming.
                bool online;

                try
                {
                    online = await Js.InvokeAsync<bool>("nuages.onlineStatus.isOnline");
                }
                catch
                {
                    online = true;
                }

                if (!online)
                {
                    Toast.Show("Track not downloaded — unavailable offline", "📵");
                    return;
                }

                // Only StreamUnavailableException is caught on this second attempt; any other
                // exception leaves LoadAndPlayAsync and reaches OnStateChanged's callback.
                try
                {
                    var info = await Player.GetStreamUrlAsync(trackId);

                    (url, licenseToken, fairPlay) = ResolvePlayback(trackId, info);
                }
                catch (StreamUnavailableException ex2)
                {
                    Log.Log($"Player: stream unavailable for {trackId} — {ex2.Message}", LogLevel.Warning, LogSource.App);
                    Toast.Show(ex2.Message, "🌍");
                    return;
                }
            }
        }

        // Reached when no path produced a URL, for example when decryption returned null or the
        // stream info had no URL.
        if (url is null)
        {
            Log.Log($"Player: no stream URL for {trackId} — playback aborted", LogLevel.Error, LogSource.App);
            Toast.Show("This track couldn't be loaded", "⚠️");
            return;
        }

        // Long URLs are cut for the log; for example a 120-character URL logs its first 80
        // characters plus an ellipsis.
        Log.Log($"Player: loading {(url.Length > 80 ? url[..80] + "…" : url)}", LogLevel.Verbose, LogSource.App);

        if (fairPlay)
        {
            // Native path — stop the web player, then load the track through
            // the native player.
            await Js.InvokeVoidAsync("window.nuages.player.stop");
            // _native is set before the native load starts, so time events raised during PlayAsync
            // pass the _native checks and late callbacks from the stopped web player are ignored.
            _native = true;
            await FairPlay.PlayAsync(url, licenseToken!);
        }
        else
        {
            // Leaving the native path stops the native player first, so the two players never play
            // at the same time.
            if (_native)
            {
                FairPlay.Stop();
                _native = false;
            }

            // A license token with fairPlay false means the web player has to handle DRM itself.
            if (licenseToken is not null)
            {
                await Js.InvokeVoidAsync("window.nuages.player.loadAndPlayDrm", url, licenseToken);
            }
            else
            {
                await Js.InvokeVoidAsync("window.nuages.player.loadAndPlay", url);
            }
        }

        // The current EQ snapshot is pushed after every successful load, whichever player path was
        // taken.
        await ApplyAllEqAsync();
    }

    /// <summary>
    /// Picks how to play a stream and resolves its URL. Returns the URL to play, via
    /// the native player (CBC on Apple platforms, CTR on Linux), the web player with DRM,
    /// or an unencrypted proxy route.
    /// </summary>
    private (string? url, string? licenseToken, bool fairPlay) ResolvePlayback(long trackId, StreamPlaybackInfo? info)
    {
        // Missing info or URL yields no URL, which LoadAndPlayAsync reports as "couldn't be
        // loaded".
        if (info?.Url is null)
            return (null, null, false);

        // The checks run in order and the first match wins. For example, Apple with cbc and a
        // token goes native; Windows with cbc and a token goes to web DRM; Apple with ctr and a
        // token skips web DRM and goes to the proxy with its flag true; Apple with cbc but no
        // token goes to the proxy with the flag false.
        bool isApple = DeviceInfo.Platform == DevicePlatform.iOS || DeviceInfo.Platform == DevicePlatform.MacCatalyst;

        // FairPlay: iOS/macOS native player (CBC stream).
        if (isApple && info.Protocol == "cbc-encrypted-hls" && info.LicenseAuthToken is not null)
        {
            Log.Log($"Player: FairPlay (cbc) stream — license token {info.LicenseAuthToken.Length} chars", LogLevel.Verbose, LogSource.App);
            return (info.Url, info.LicenseAuthToken, true);
        }

        // Linux: CTR stream through the native player.
        bool isCtrDrm = info.Protocol == "ctr-encrypted-hls";
        if (DeviceInfo.Platform == DevicePlatform.Linux && isCtrDrm && info.LicenseAuthToken is not null)
        {
            Log.Log($"Player: Widevine (ctr) stream — license token {info.LicenseAuthToken.Length} chars", LogLevel.Verbose, LogSource.App);
            return (info.Url, info.LicenseAuthToken, true);
        }

        // DRM: web player, except CTR streams on Apple platforms.
        if (info.LicenseAuthToken is not null && !(isApple && isCtrDrm))
        {
            Log.Log($"Player: DRM stream ({info.Protocol}) — license token {info.LicenseAuthToken.Length} chars", LogLevel.Verbose, LogSource.App);
            return (info.Url, info.LicenseAuthToken, false);
        }

        // Everything else goes through the local stream proxy when it can.
        var proxy = AudioServer.RegisterStreamProxy(trackId, info.Url, isApple && isCtrDrm);

        // If the proxy can't register the stream (it returns null), the raw stream URL is played
        // directly.
        return (proxy ?? info.Url, null, false);
    }

    // ─── actions ────────────────────────────────────────────────────

    private async Task TogglePlayAsync()
    {
        // Player.IsPlaying follows SetPlaybackState, which both players' callbacks feed.
        if (Player.IsPlaying) 
        { 
            await PlayerPauseAsync(); 
        }
        else 
        { 
            await PlayerPlayAsync(); 
        }
    }

    private void OpenArtistPage(TrackUser? user)
    {
        if (user is null)
        {
            return;
        }

        Nav.NavigateTo($"/user/{user.Id}");
    }

    private void OpenTrackPage(Track track)
    {
        // Only a positive user id leads anywhere; for a track without a user the tap does nothing.
        if (track.User?.Id is > 0)
        {
            Nav.NavigateTo($"/user/{track.User.Id}");
        }
    }

    private async Task PreviousAsync()
    {
        // More than 3 seconds in restarts the track; for example at 2.5 s the previous track loads
        // instead.
        if (_position > 3)
        {
            _position = 0;
            await PlayerSeekAsync(0);
        }
        else
        {
            await Player.LoadPreviousAsync();
        }
    }

    private Task NextAsync() => Player.LoadNextAsync();

    private void OnTrackTouchStart(TouchEventArgs e)
    {
        if (e.Touches.Length == 0) return;
        _touchStartX = e.Touches[0].ClientX;
        _touchStartY = e.Touches[0].ClientY;
    }

    private async Task OnTrackTouchEnd(TouchEventArgs e)
    {
        if (e.ChangedTouches.Length == 0) return;

        // A negative dx means a leftward swipe, which goes to the next track. For example, dx −80
        // with dy 30 passes both tests (80 ≥ 60 and 80 ≥ 45), while dx −80 with dy 60 is ignored
        // because 80 < 90.
        double dx = e.ChangedTouches[0].ClientX - _touchStartX;
        double dy = e.ChangedTouches[0].ClientY - _touchStartY;

        // Only treat as a deliberate horizontal swipe (not a tap or vertical scroll)
        if (Math.Abs(dx) < 60 || Math.Abs(dx) < Math.Abs(dy) * 1.5) return;

        if (dx < 0)
        {
            if (Player.HasNext) await Player.LoadNextAsync();
        }
        else
        {
            if (Player.HasPrevious) await Player.LoadPreviousAsync();
        }
    }

    private async Task RewindAsync()
    {
        // Clamped at zero; for example at 4 s a rewind seeks to 0.
        var nextPos = Math.Max(0, _position - 10);
        _position = nextPos;
        await PlayerSeekAsync(nextPos);
    }

    private async Task ForwardAsync()
    {
        // Clamped to the known duration; for example at 115 s of 120 s this seeks to 120.
        var nextPos = Math.Min(_duration, _position + 10);
        _position = nextPos;
        await PlayerSeekAsync(nextPos);
    }

    private Task ToggleLikeAsync() => Player.ToggleLikeAsync();

    private async Task ToggleEqAsync()
    {
        _eqOpen = !_eqOpen;
        // Opening the EQ closes the queue, sets up the canvas in JS, and only then pushes the
        // gains.
        if (_eqOpen)
        {
            _queueOpen = false;
            await Js.InvokeVoidAsync("window.nuages.player.openEq", "eq-canvas");
            await ApplyAllEqAsync();
        }
        else
        {
            await Js.InvokeVoidAsync("window.nuages.player.closeEq", "eq-canvas");
        }
        StateHasChanged();
    }

    private void ExpandEq()
    {
        Nav.NavigateTo("/eq");
    }

    private async Task DetectBpmAsync()
    {
        var track = Player.CurrentTrack;

        if (track is null)
        {
            return;
        }

        // A second tap while a detection is running is ignored.
        if (_bpmDetecting)
        {
            return;
        }

        _bpmDetecting = true;
        // The busy flag is rendered before the JS call, which can take a while.
        StateHasChanged();

        try
        {
            var result = await Js.InvokeAsync<int?>("window.nuages.player.detectBpm");

            if (result is { } bpm)
            {
                // The BPM is stored against the track captured at the start, even if another track
                // has begun since.
                await Bpm.SetBpmAsync(track.Id, bpm);
                Toast.Show($"Detected: {bpm} BPM", "🎵");
            }
            else
            {
                Toast.Show("Couldn't detect BPM — try again during playback", "🎵");
            }
        }
        catch (Exception ex)
        {
            Log.Log($"BPM detect failed — {ex.Message}", LogLevel.Warning, LogSource.App);
            Toast.Show("BPM detection failed", "⚠️");
        }
        finally
        {
            _bpmDetecting = false;
            StateHasChanged();
        }
    }

    private async Task OnEqBandChange(int band, ChangeEventArgs e)
    {
        // Slider values are parsed with the invariant culture; a value that doesn't parse is
        // ignored.
        if (!float.TryParse(e.Value?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var val)) 
        { 
            return; 
        }

        EqState.Gains[band] = val;
        // Saving is debounced, while only the one changed band is pushed to JS rather than the
        // whole snapshot.
        EqState.SaveDebounced();
        await Js.InvokeVoidAsync("window.nuages.player.setEqBand", band, val);
        StateHasChanged();
    }

    private async Task ResetEqAsync()
    {
        // After a reset every band changes, so the full snapshot is pushed.
        EqState.Reset();
        await ApplyAllEqAsync();
        StateHasChanged();
    }

    private async Task ApplyAllEqAsync()
    {
        await Js.InvokeVoidAsync("window.nuages.player.applyEq", EqState.Snapshot());
    }

    /// <summary>
    /// Examples: 0 gives "0", 2.5 gives "+2.5", and −3 gives "-3.0".
    /// </summary>
    private static string FormatGain(float g) => g switch
    {
        0 => "0",
        > 0 => $"+{g:F1}",
        _ => $"{g:F1}",
    };

    /// <summary>
    /// A zero gain gets no modifier class, so the label stays neutral.
    /// </summary>
    private string GainLabelClass(int band) => EqState.Gains[band] switch
    {
        > 0 => "eq-gain-label--pos",
        < 0 => "eq-gain-label--neg",
        _ => "",
    };

    private string EqSliderClass(int band) => EqState.Gains[band] switch
    {
        > 0 => "eq-slider--pos",
        < 0 => "eq-slider--neg",
        _ => "",
    };

    // ─── seek ───────────────────────────────────────────────────────

    private void BeginSeek()
    {
        // Starting from the current position keeps the bar from jumping when a drag begins.
        _seekValue = _position;
        _seekPercent = _duration > 0 ? (_position / _duration) * 100.0 : 0;
        _isSeeking = true;
    }

    private void OnSeekStart(MouseEventArgs _) => BeginSeek();

    private void OnSeekStartTouch(TouchEventArgs _) => BeginSeek();

    private void OnSeekInput(ChangeEventArgs e)
    {
        if (!double.TryParse(e.Value?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v)) 
        { 
            return; 
        }

        // Dragging only moves the displayed value; the actual seek waits for the commit.
        _isSeeking = true;
        _seekValue = v;
        _seekPercent = _duration > 0 ? (v / _duration) * 100.0 : 0;
        StateHasChanged();
    }

    private async Task OnSeekCommit(ChangeEventArgs e)
    {
        if (!double.TryParse(e.Value?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
        { 
            return; 
        }

        // The change event fires on release, committing the value the slider reports.
        await CommitSeekAsync(v);
    }

    private async Task OnSeekEnd(PointerEventArgs _)
    {
        // If the change event has already committed, _isSeeking is false and no second seek
        // happens.
        if (_isSeeking) 
        {
            await CommitSeekAsync(_seekValue); 
        }
    }

    private async Task CommitSeekAsync(double v)
    {
        // The flag is cleared first, so time updates arriving during the seek move the bar again.
        _isSeeking = false;
        _position = v;
        _seekPercent = _duration > 0 ? (v / _duration) * 100.0 : 0;
        await PlayerSeekAsync(v);
        StateHasChanged();
    }

    // ─── volume ─────────────────────────────────────────────────────

    private async Task OnVolumeChange(ChangeEventArgs e)
    {
        if (!double.TryParse(e.Value?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v)) 
        { 
            return; 
        }

        // Volume goes to the player service, the native player and the web player alike, so
        // switching players keeps the level.
        _volume = v;
        Player.SetVolume(v);
        FairPlay.SetVolume(v);
        await Js.InvokeVoidAsync("window.nuages.player.setVolume", v);
        StateHasChanged();
    }

    // ─── JS callbacks ───────────────────────────────────────────────

    [JSInvokable]
    public void OnEnded()
    {
        // Native player handles its own ended event via FairPlay.Ended.
        if (_native) return;
        // Web playback ending advances the queue on the dispatcher.
        InvokeAsync(async () => await Player.LoadNextAsync());
    }

    [JSInvokable]
    public void OnTimeUpdate(double position, double duration)
    {
        // Native player drives UI directly from its own callback.
        if (_native) return;
        ApplyTimeUpdate(position, duration);
    }

    private void ApplyTimeUpdate(double position, double duration)
    {
        // During a drag the reported position is ignored, so the thumb isn't pulled back under the
        // pointer.
        if (!_isSeeking)
        {
            _position = position;
        }

        // Whole seconds are compared so small jitter doesn't re-render; for example 183.2 then
        // 183.9 gives no render, while 0 then 183.2 does. Position changes alone never trigger a
        // render here.
        var durChanged = duration > 0 && (int)duration != (int)_duration;

        if (duration > 0)
        {
            _duration = duration;
        }

        // The service gets the raw values, even during a drag.
        Player.UpdatePosition(position, duration);

        if (_native && !_isSeeking)
        {
            _ = Js.InvokeVoidAsync("window.nuages.player.updateProgress", position, duration);
            _ = Js.InvokeVoidAsync("window.nuages.lyrics.setTime", position);
        }

        if (durChanged)
        {
            InvokeAsync(StateHasChanged);
        }
    }

    [JSInvokable]
    public void OnPlaybackChanged(bool playing)
    {
        // Native playback reports its state through PlayingChanged, so web reports are dropped.
        if (_native)
            return;
        
        Player.SetPlaybackState(playing);
    }

    [JSInvokable]
    public void OnLagDetected() => InvokeAsync(() =>
    {
        // Auto switches to Data saver without asking, Standard prompts with a Switch action, and
        // any other quality is left as it is.
        switch (Player.AudioQuality)
        {
            case AudioQuality.Auto:
                Player.AudioQuality = AudioQuality.DataSaver;
                Toast.Show("Slow network — next track will use Data saver (64k)", "⏳", 6000);
                break;
            case AudioQuality.Standard:
                Toast.ShowWithAction(
                    "Buffering slowly — switch to Data saver (64k)?",
                    "⏳",
                    "Switch",
                    () => Player.AudioQuality = AudioQuality.DataSaver);
                break;
        }

        return Task.CompletedTask;
    });

    [JSInvokable]
    public void OnSlowImages() => InvokeAsync(() =>
    {
        // Large steps down to Medium and Medium to Small; Auto decides from the effective size.
        // Anything else, Small included, gets no prompt.
        var (msg, target) = Quality.Mode switch
        {
            ImagesQuality.Large  => ("Artwork loading slowly — switch to Medium?", ImagesQuality.Medium),
            ImagesQuality.Medium => ("Artwork loading slowly — switch to Small?",  ImagesQuality.Small),
            ImagesQuality.Auto => Quality.EffectiveSize switch
            {
                ImagesQuality.Large  => ("Artwork loading slowly — switch to Medium?", ImagesQuality.Medium),
                ImagesQuality.Medium => ("Artwork loading slowly — switch to Small?",  ImagesQuality.Small),
                _ => (null, ImagesQuality.Small),
            },
            _ => (null, ImagesQuality.Small),
        };

        if (msg is null)
        {
            return Task.CompletedTask;
        }

        Toast.ShowWithAction(
            msg,
            "🖼️",
            "Switch",
            () => Quality.Mode = target);
        return Task.CompletedTask;
    });

    /// <summary>
    /// Detects audio MIME type from file header bytes.
    /// </summary>
    private static string DetectAudioMimeType(byte[] data)
    {
        // ID3 tag or MPEG sync word = MP3
        if (data.Length >= 3 && data[0] == 'I' && data[1] == 'D' && data[2] == '3') return "audio/mpeg";
        // A first byte of 0xFF plus the top three bits of the second byte set is the MPEG frame
        // sync.
        if (data.Length >= 2 && data[0] == 0xFF && (data[1] & 0xE0) == 0xE0) return "audio/mpeg";

        // M4A/AAC container (ftyp at offset 4)
        if (data.Length >= 8 && data[4] == 'f' && data[5] == 't' && data[6] == 'y' && data[7] == 'p') return "audio/mp4";

        // Default to MP3
        return "audio/mpeg";
    }

    private static string FormatTime(double seconds)
    {
        // Examples: 75 gives "1:15", and 3725 gives "1:02:05".
        var ts = TimeSpan.FromSeconds(seconds);
        return ts.Hours > 0
            ? $"{ts.Hours}:{ts.Minutes:D2}:{ts.Seconds:D2}"
            : $"{ts.Minutes}:{ts.Seconds:D2}";
    }

    public async ValueTask DisposeAsync()
    {
        // The handlers are removed first, so no event reaches the component once disposal has
        // started.
        Player.StateChanged -= OnStateChanged;
        Player.RemoteCommandReceived -= OnRemoteCommand;
        Player.SeekRequested -= OnSeekRequested;
        EqState.Changed -= OnEqStateChanged;
        FairPlay.TimeChanged -= OnNativeTimeChanged;
        FairPlay.PlayingChanged -= OnNativePlayingChanged;
        FairPlay.Ended -= OnNativeEnded;
        FairPlay.Failed -= OnNativeFailed;
        FairPlay.JsInvokeRequested -= OnNativeJsInvokeRequested;

        // The JS side is disposed only if the first render's init ran, which is when the reference
        // was created.
        if (_ref is not null)
        {
            await Js.InvokeVoidAsync("window.nuages.player.dispose");
            _ref.Dispose();
        }
    }
}
