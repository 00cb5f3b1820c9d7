/*
 * Keeps two maps from track id to a source, an encrypted local file (path, IV, MIME type) or a
 * remote URL, and hands out loopback URLs for them. GetUrl and RegisterStreamProxy call Start,
 * which binds a single HttpListener under a lock and starts the accept loop. Each request runs
 * HandleAsync on its own task, which routes /track/{id} to decryption with the device key plus
 * Range slicing, and /stream/{id} to a pass-through through the shared HttpClient. Dispose closes
 * the listener, which ends the accept loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Nuages.Services;

namespace Nuages;

/// <summary>
/// Loopback HTTP server: serves downloaded tracks by decrypting their AES-CTR blobs on the fly,
/// and relays remote streams, with Range and the CORS header the web audio graph needs.
/// </summary>
public sealed class AudioServer : IAudioServer
{
    /// <summary>
    /// Register overwrites an existing entry, so the latest path and IV for a track id win.
    /// </summary>
    private readonly ConcurrentDictionary<long, (string Path, byte[] Iv, string Mime)> _files = new();
    private readonly ConcurrentDictionary<long, string> _streams = new();
    private readonly Lock _startLock = new();
    private HttpListener? _listener;
    private string _base = "";
    private readonly DeviceKeyService _keys;

    public AudioServer(DeviceKeyService keys)
    {
        _keys = keys;
    }

    public void Register(long trackId, string filePath, byte[] iv, string mime) => _files[trackId] = (filePath, iv, mime);

    public void Unregister(long trackId) => _files.TryRemove(trackId, out _);

    /// <summary>
    /// Null when the id is unknown or its file has vanished; the server is started only when a URL
    /// is actually returned.
    /// </summary>
    public string? GetUrl(long trackId) =>
        _files.TryGetValue(trackId, out var f) && File.Exists(f.Path) ? $"{Start()}/track/{trackId}" : null;

    public string? RegisterStreamProxy(long trackId, string url, bool ctrDecrypt)
    {
        // An HLS playlist's relative segment links would break behind the proxy, and no CTR stream
        // key is held here: both play from the raw URL.
        if (ctrDecrypt || url.Contains(".m3u8") || url.Contains("/playlist")) return null;
        _streams[trackId] = url;
        return $"{Start()}/stream/{trackId}";
    }

    // Started on first use, so a run that never plays a download or stream opens no port.
    private string Start()
    {
        lock (_startLock)
        {
            if (_listener != null) return _base;
            // Binding port 0 on loopback makes the OS choose a free port, which is read back and
            // released so HttpListener can take it by number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _base = $"http://127.0.0.1:{port}";
            _listener = new HttpListener();
            _listener.Prefixes.Add(_base + "/");
            _listener.Start();
            _ = AcceptLoopAsync(_listener);
            return _base;
        }
    }

    private async Task AcceptLoopAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch { return; }
            // Not awaited, so a long transfer doesn't hold up accepting the next request.
            _ = HandleAsync(ctx);
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        // These headers are added before routing, so 404, 416 and 500 replies carry them too.
        res.AddHeader("Access-Control-Allow-Origin", "*");
        res.AddHeader("Access-Control-Allow-Headers", "Range");
        res.AddHeader("Access-Control-Expose-Headers", "Content-Range, Content-Length, Accept-Ranges");
        try
        {
            var parts = ctx.Request.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // A missing or non-numeric id segment leaves id at 0.
            long.TryParse(parts.ElementAtOrDefault(1), out var id);
            if (ctx.Request.HttpMethod == "OPTIONS") res.StatusCode = 204;
            else if (parts.FirstOrDefault() == "track" && _files.TryGetValue(id, out var f) && File.Exists(f.Path))
                await ServeFileAsync(ctx, f.Path, f.Iv, f.Mime);
            else if (parts.FirstOrDefault() == "stream" && _streams.TryGetValue(id, out var url))
                await RelayAsync(ctx, url);
            else res.StatusCode = 404;
        }
        catch { try { res.StatusCode = 500; } catch { } }
        finally { try { res.Close(); } catch { } }
    }

    private async Task ServeFileAsync(HttpListenerContext ctx, string path, byte[] iv, string mime)
    {
        var key = await _keys.GetKeyAsync();
        await using var fs = File.OpenRead(path);
        await using var dec = new AesCtrStream(fs, key, iv);
        var res = ctx.Response;
        // end starts at length - 1, so an empty file with no Range header gets Content-Length 0
        // and the copy loop never runs.
        long length = fs.Length, start = 0, end = length - 1;
        res.ContentType = mime;
        res.AddHeader("Accept-Ranges", "bytes");
        // For a 1000-byte file and "bytes=200-", ParseRange gives (200, 999), so the reply is 206
        // with "bytes 200-999/1000" and 800 bytes.
        if (ParseRange(ctx.Request.Headers["Range"], length) is var (s, e))
        {
            // "bytes=1500-" on 1000 bytes parses to (1500, 999), which is refused here.
            if (s > e) { res.StatusCode = 416; res.AddHeader("Content-Range", $"bytes */{length}"); return; }
            (start, end) = (s, e);
            res.StatusCode = 206;
            res.AddHeader("Content-Range", $"bytes {start}-{end}/{length}");
        }
        res.ContentLength64 = end - start + 1;
        if (ctx.Request.HttpMethod == "HEAD") return;
        // The decrypting stream is positioned, not the file, so output starts at the requested
        // plaintext offset.
        dec.Position = start;
        var buf = new byte[65536];
        for (var left = end - start + 1; left > 0;)
        {
            // Reads are capped at what is left of the range; a zero-byte read ends the copy early.
            var n = await dec.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, left)));
            if (n == 0) break;
            await res.OutputStream.WriteAsync(buf.AsMemory(0, n));
            left -= n;
        }
    }

    /// <summary>"bytes=a-b", "bytes=a-" or "bytes=-n"; null when absent or unreadable.</summary>
    private static (long, long)? ParseRange(string? header, long length)
    {
        if (header is null || !header.StartsWith("bytes=")) return null;
        // Only the first range of a multi-range header is used.
        var r = header[6..].Split(',')[0].Split('-');
        if (r.Length != 2) return null;
        // Suffix form: "bytes=-300" on 1000 bytes gives (700, 999), and a suffix longer than the
        // file starts at 0.
        if (r[0] == "") return long.TryParse(r[1], out var n) ? (Math.Max(0, length - n), length - 1) : null;
        if (!long.TryParse(r[0], out var a)) return null;
        // An end past the file is clamped, so "bytes=0-99999" on 1000 bytes gives (0, 999).
        return (a, long.TryParse(r[1], out var b) ? Math.Min(b, length - 1) : length - 1);
    }

    private async Task RelayAsync(HttpListenerContext ctx, string url)
    {
        using var req = new HttpRequestMessage(new HttpMethod(ctx.Request.HttpMethod), url);
        if (ctx.Request.Headers["Range"] is { } range) req.Headers.TryAddWithoutValidation("Range", range);
        // ResponseHeadersRead returns once headers arrive, so the body is streamed through rather
        // than buffered first.
        using var up = await SharedHttp.Default.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
        var res = ctx.Response;
        // Upstream status, such as 206 for a forwarded Range, passes through unchanged.
        res.StatusCode = (int)up.StatusCode;
        if (up.Content.Headers.ContentType is { } type) res.ContentType = type.ToString();
        if (up.Content.Headers.ContentLength is { } len) res.ContentLength64 = len;
        if (up.Content.Headers.ContentRange is { } cr) res.AddHeader("Content-Range", cr.ToString());
        res.AddHeader("Accept-Ranges", "bytes");
        await using var body = await up.Content.ReadAsStreamAsync();
        await body.CopyToAsync(res.OutputStream);
    }

    public void Dispose()
    {
        // Sharing Start's lock means a concurrent Start can't return a base for a listener being
        // closed; a later Start opens a new listener on a new port.
        lock (_startLock) { _listener?.Close(); _listener = null; }
    }
}
