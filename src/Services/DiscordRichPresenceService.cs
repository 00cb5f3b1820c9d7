using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Nuages.Services;

/// <summary>
/// Nuages × Discord Rich Presence.
///
/// • Track playing → cover, title, artist, elapsed/left timestamps.
/// • Paused → same card without timestamps. A finished track with nothing
///   queued counts as idle, and the activity is cleared after a short delay.
/// • Search recently typed on a tab → “Searching in …” until the input expires.
///
/// Album/cover artwork is registered through Discord's external-asset proxy and
/// prefixed with <c>mp:</c>; if that fails the raw URL is used instead.
/// </summary>
public sealed class DiscordRichPresenceService : IDisposable
{
    // ── Config ───────────────────────────────────────────────────────────────
    // Your Nuages Discord application ID (from Developer Portal).
    private const string ClientId = "YOUR_DISCORD_CLIENT_ID";
    // Asset key for the app logo defined in your application.
    private const string LargeImageKey = "nuages_logo";
    // Delay before the activity is cleared once idle.
    private const int ClearDelayMs = 3000;
    // How long a search stays shown after the last input.
    private const int SearchExpiryMs = 7000;

    private readonly PlayerService _player;
    private readonly ImagesQualityService _images;
    private readonly DebugLogService _log;
    private readonly SearchActivityState _search;
    /// <summary>
    /// The 6 s timeout bounds the artwork lookup, which runs before each playing or paused update
    /// is sent.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(6) };
    // ── State ────────────────────────────────────────────────────────────────
    private Stream? _pipe;
    private bool _ready;
    private CancellationTokenSource? _debounce;
    private CancellationTokenSource? _clearCts;
    private CancellationTokenSource? _searchExpiryCts;
    private bool _disposed;
    private readonly SemaphoreSlim _gate = new(1, 1);
    // Concurrent: the debounce and search-expiry tasks build activities on pool threads at once.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _assetCache = new();

    public DiscordRichPresenceService(PlayerService player, ImagesQualityService images,
        DebugLogService log, SearchActivityState search)
    {
        _player = player; _images = images; _log = log; _search = search;
        // On other platforms, no events are subscribed and nothing is ever sent.
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacCatalyst() && !OperatingSystem.IsMacOS()) return;
        _player.StateChanged += OnStateChanged;
        _search.Changed += OnStateChanged;
        _ = EvaluateAsync();
    }

    private void OnStateChanged()
    {
        _debounce?.Cancel();
        _debounce = new CancellationTokenSource();
        var ct = _debounce.Token;
        _ = Task.Run(async () =>
        {
            // Rapid player or search events cancel the pending delay and restart it, so a burst of
            // changes leads to a single evaluation 250 ms after the last one.
            try { await Task.Delay(250, ct); } catch { return; }
            await EvaluateAsync();
        });
    }

    // ── Decide what to show ──────────────────────────────────────────────────
    private enum Mode { Searching, Playing, Paused, Idle }
    private (Mode Mode, string? Tab) ComputeMode()
    {
        var tab = _search.Tab;
        // A recent search outranks playback. It counts only while fewer than 7000 ms have passed
        // since the last keystroke, even if a track is playing.
        if (tab is not null && (DateTime.UtcNow - _search.LastInputUtc).TotalMilliseconds < SearchExpiryMs)
            return (Mode.Searching, tab);

        if (_player.CurrentTrack is null) return (Mode.Idle, null);
        if (_player.IsPlaying) return (Mode.Playing, null);

        // Not playing:
        // a finished track with nothing queued is idle; an unfinished one stays paused.
        var duration = _player.Duration; var pos = _player.Position;
        // This allows 1.5 s of slack. For example, stopping at 178.7 s of a 180 s track counts as
        // finished. An unknown duration (0 or less) also counts as finished, but only when nothing
        // is queued next.
        if ((duration <= 0 || pos >= duration - 1.5) && !_player.HasNext)
            return (Mode.Idle, null);
        return (Mode.Paused, null);
    }

    // ── Apply (idle clears after a short delay) ──────────────────────────────
    private async Task EvaluateAsync()
    {
        if (_disposed) return;
        var (mode, tab) = ComputeMode();
        if (mode == Mode.Idle) { ScheduleClear(); return; }

        // A pending idle clear is cancelled so a track that resumes within the 3 s window is not
        // blanked afterwards.
        _clearCts?.Cancel();
        // Each new search input re-arms the expiry timer, which pushes the fallback to Playing or
        // Paused further out.
        if (mode == Mode.Searching) ScheduleSearchExpiry();
        object activity = mode == Mode.Searching
            ? BuildSearchingActivity(tab!)
            : await BuildActivityAsync(_player.CurrentTrack!).ConfigureAwait(false);
        await SendActivityAsync(activity).ConfigureAwait(false);
    }

    private void ScheduleClear()
    {
        _clearCts?.Cancel();
        _clearCts = new CancellationTokenSource();
        var ct = _clearCts.Token;
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(ClearDelayMs, ct); } catch { return; }
            // A null activity clears the presence. The token is checked again because a newer
            // evaluation may cancel it just as the delay ends.
            if (!ct.IsCancellationRequested) await SendActivityAsync(null).ConfigureAwait(false); // clear
        });
    }

    private void ScheduleSearchExpiry()
    {
        // Re-evaluate once the search has expired so presence falls back
        // to Playing / Paused.
        _searchExpiryCts?.Cancel();
        _searchExpiryCts = new CancellationTokenSource();
        var ct = _searchExpiryCts.Token;
        _ = Task.Run(async () =>
        {
            // The extra 250 ms makes the re-evaluation land after the strict "< SearchExpiryMs"
            // check in ComputeMode turns false. Without it, the search could still be shown.
            try { await Task.Delay(SearchExpiryMs + 250, ct); } catch { return; }
            await EvaluateAsync();
        });
    }
    private async Task SendActivityAsync(object? activity)
    {
        if (_disposed) return;
        // Debounce, clear and expiry tasks can send at the same time. The gate keeps their
        // handshakes and frames from interleaving on the one stream.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!await EnsureConnectedAsync().ConfigureAwait(false)) return;
            var msg = JsonSerializer.Serialize(new
            {
                cmd = "SET_ACTIVITY",
                nonce = Guid.NewGuid().ToString(),
                args = new { pid = Environment.ProcessId, activity }
            });
            await WriteFrameAsync(opcode: 1, msg).ConfigureAwait(false);
            // Discord replies with a command response over the same pipe; it is not read.
        }
        catch (Exception ex)
        {
            _log.Log($"DiscordRP: update failed — {ex.Message}", LogLevel.Warning, LogSource.App);
            // Any failure drops the connection, so the next send reconnects and handshakes again.
            Reset();
        }
        finally { _gate.Release(); }
    }

    // ── Payloads ─────────────────────────────────────────────────────────────
    private object BuildSearchingActivity(string tab) =>
        new
        {
            type = 2, // listening
            name = AppName(),
            details = Trunc($"Searching in {tab}", 128),
            state = "Browsing",
            assets = new
            {
                large_image = LargeImageKey,
                large_text = AppName(),
                small_image = LargeImageKey,
                small_text = "🔍 Searching",
            },
        };

    private async Task<object> BuildActivityAsync(Track track)
    {
        var artist = track.User?.Username;

        // Timestamps are UTC epoch milliseconds; `start`/`end` give Discord the
        // progress bar and the time left. They are only sent while playing so a
        // paused track doesn't keep ticking.
        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        object? timestamps = null;
        if (_player.IsPlaying && _player.Duration > 0)
        {
            // Start is placed in the past by the elapsed time. With position 42.5 s and duration
            // 180 s, start = now − 42500 and end = start + 180000, which lets Discord draw the bar
            // and the time left.
            long startMs = nowMs - (long)(_player.Position * 1000);
            long endMs = startMs + (long)(_player.Duration * 1000);
            timestamps = new { start = startMs, end = endMs };
        }

        // Best-effort album artwork (its own URL through Discord's proxy).
        var cover = await ResolveCoverAsync(track).ConfigureAwait(false) ?? LargeImageKey;

        return new
        {
            type = 2, // listening
                      // Just the song title (128 char limit).
            details = Trunc(track.Title, 128),
            name = AppName(),
            state = Trunc(track.Title, 128),
            timestamps,
            assets = new
            {
                large_image = cover,
                // Hovering cover reveals only who made the track.
                large_text = string.IsNullOrWhiteSpace(artist) ? null : Trunc(artist, 128),
                small_image = LargeImageKey,
                small_text = _player.IsPlaying ? " • Playing" : " •• Paused",
            },
        };
    }

    // ── App name per platform (inside what Discord shows as "Listening to …") ──
    private static string AppName()
    {
        if (OperatingSystem.IsWindows()) return "☁ • Nuages App (Windows)";
        if (OperatingSystem.IsMacCatalyst() || OperatingSystem.IsMacOS()) return "☁ • Nuages App (Mac)";
        if (OperatingSystem.IsAndroid()) return "☁ • Nuages Mobile (Android)";
        if (OperatingSystem.IsIOS()) return "☁ • Nuages Mobile (iOS)";
        return "☁ • Nuages App";
    }

    /// <summary>Register the track artwork as a Discord external asset and return
    /// its <c>mp:…</c> reference, or the raw cover URL if registration fails.
    /// Returns null (= use app logo) when the track has no usable artwork.</summary>
    private async Task<string?> ResolveCoverAsync(Track track)
    {
        if (string.IsNullOrEmpty(track.ArtworkUrl)) return null;
        var coverUrl = _images.ResizeUrl(track.ArtworkUrl!, ImageContext.Hero);
        // Only URLs starting with "http" are sent. Anything else falls back to the app logo.
        if (string.IsNullOrEmpty(coverUrl) || !coverUrl.StartsWith("http")) return null;

        // The cache is keyed by the resized URL. A raw-URL fallback is cached too, so the same
        // cover never triggers a second HTTP request.
        if (_assetCache.TryGetValue(coverUrl, out var cached)) return cached;

        // Fall back to the raw URL when registration fails.
        var mp = await TryRegisterExternalAssetAsync(coverUrl).ConfigureAwait(false)
                 ?? coverUrl;
        _assetCache[coverUrl] = mp;
        return mp;
    }

    /// <summary>
    /// Ask Discord to proxy the cover URL as an external asset.
    /// Returns a <c>mp:…</c> string, or null if the endpoint/connection fails.
    /// </summary>
    private async Task<string?> TryRegisterExternalAssetAsync(string coverUrl)
    {
        try
        {
            // Sent without a token; if Discord rejects it, the caller falls back to the raw URL.
            var url = $"https://discord.com/api/v9/applications/{ClientId}/external-assets";
            using var content = new StringContent(
                JsonSerializer.Serialize(new { urls = new[] { coverUrl } }),
                Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(url, content).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            using var json = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            // Only the first array element's external_asset_path is used. A non-array or empty
            // response falls back to the raw URL.
            if (json.RootElement.ValueKind != JsonValueKind.Array
                || json.RootElement.GetArrayLength() == 0) return null;
            var path = json.RootElement[0].GetProperty("external_asset_path").GetString();
            return string.IsNullOrEmpty(path) ? null : "mp:" + path;
        }
        catch (Exception ex)
        {
            _log.Log($"DiscordRP: external-asset register failed — {ex.Message}", LogLevel.Warning, LogSource.App);
            return null;
        }
    }

    // ── Pipe I/O(Discord's local IPC) ─────────────────────────────────────
    private async Task<bool> EnsureConnectedAsync()
    {
        // Once the handshake has succeeded, the stream is reused until Reset clears both fields.
        if (_pipe != null && _ready) return true;
        try
        {
            _pipe = await OpenPipeAsync().ConfigureAwait(false);
            if (_pipe == null) return false;
            // HANDSHAKE (opcode 0)
            await WriteFrameAsync(0, JsonSerializer.Serialize(new { v = 1, client_id = ClientId })).ConfigureAwait(false);
            // The READY reply is read and discarded. Waiting for it means SET_ACTIVITY is only
            // written after Discord has accepted the handshake.
            await ReadFrameAsync().ConfigureAwait(false); // READY
            _ready = true;
            return true;
        }
        catch { Reset(); return false; }
    }

    /// <summary>
    /// Find Discord's IPC endpoint. Windows uses the <c>\\.\pipe\discord-ipc-N</c>
    /// named pipe; elsewhere the <c>discord-ipc-N</c> UNIX socket in <c>$TMPDIR</c>
    /// or <c>/tmp</c> is used.
    /// </summary>
    private static async Task<Stream?> OpenPipeAsync()
    {
        // Indices 0 to 9 are tried in order, and the first endpoint that connects is used.
        for (int i = 0; i < 10; i++)
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    var pipe = new NamedPipeClientStream(".", $"discord-ipc-{i}", PipeDirection.InOut, PipeOptions.Asynchronous);
                    // Each index waits up to 1500 ms, so with no Discord running a Windows connect
                    // attempt can take about 15 s. It holds the gate for that time.
                    try { await pipe.ConnectAsync(1500).ConfigureAwait(false); }
                    catch { pipe.Dispose(); throw; }
                    return pipe;
                }
                var dir = (Environment.GetEnvironmentVariable("TMPDIR")
                           ?? "/tmp").TrimEnd('/');
                var sock = Path.Combine(dir, $"discord-ipc-{i}");
                // Missing socket files are skipped without a connection attempt.
                if (!File.Exists(sock)) continue;
                var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                try { await socket.ConnectAsync(new UnixDomainSocketEndPoint(sock)).ConfigureAwait(false); }
                catch { socket.Dispose(); throw; }
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch { /* not this index */ }
        }
        return null;
    }

    private async Task WriteFrameAsync(int opcode, string json)
    {
        if (_pipe is null) throw new IOException("no pipe");
        var payload = Encoding.UTF8.GetBytes(json);
        var header = new byte[8];
        // The 8-byte header is the opcode, then the payload length, each as a little-endian Int32.
        // Opcode 1 with a 300-byte payload gives 01 00 00 00 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(0), opcode);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), payload.Length);
        await _pipe.WriteAsync(header).ConfigureAwait(false);
        await _pipe.WriteAsync(payload).ConfigureAwait(false);
        await _pipe.FlushAsync().ConfigureAwait(false);
    }

    private async Task ReadFrameAsync()
    {
        if (_pipe is null) return;
        var header = new byte[8];
        await ReadExactAsync(header).ConfigureAwait(false);
        int len = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
        // Only bodies of 1 to 65536 bytes (1 << 16) are read.
        if (len <= 0 || len > 1 << 16) return;
        var body = new byte[len];
        await ReadExactAsync(body).ConfigureAwait(false);
    }

    // A stream read may return fewer bytes than requested. A partial header
    // read would desync the IPC framing, so loop until the buffer is full.
    private async Task ReadExactAsync(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await _pipe!.ReadAsync(buffer.AsMemory(read)).ConfigureAwait(false);
            // A zero-byte read means the peer closed the stream. The exception makes the caller
            // reset the connection.
            if (n == 0) throw new IOException("pipe closed");
            read += n;
        }
    }

    private void Reset()
    {
        _ready = false;
        try { _pipe?.Dispose(); } catch { }
        _pipe = null;
    }

    /// <summary>
    /// Cuts by UTF-16 length, so a 130-char title keeps its first 128 chars. Null passes through.
    /// </summary>
    private static string? Trunc(string? s, int max) => s is null ? null : (s.Length <= max ? s : s[..max]);

    public void Dispose()
    {
        // This is set first so that timer tasks still pending return at the _disposed checks
        // instead of writing to a disposed stream.
        _disposed = true;
        _player.StateChanged -= OnStateChanged;
        _search.Changed -= OnStateChanged;
        _debounce?.Cancel(); _clearCts?.Cancel(); _searchExpiryCts?.Cancel();
        Reset();
        _http.Dispose();
    }
}
