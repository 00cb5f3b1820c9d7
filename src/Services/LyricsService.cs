using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Nuages.Services;

public record LyricLine(double TimeSeconds, string Text);

/// <summary>ReferenceDuration is the length (seconds) the synced times were written for.</summary>
public record LyricsResult(bool Found, bool Instrumental, bool IsSynced, List<LyricLine> Lines, string? PlainText, double ReferenceDuration);

public record LyricsSearchHit(Track? Track, string Title, string Artist, string? Snippet = null);

/// <summary>An LRCLIB record, as its API returns it.</summary>
public record LrcLibMatch(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("trackName")] string Title,
    [property: JsonPropertyName("artistName")] string Artist,
    [property: JsonPropertyName("duration")] double Duration,
    [property: JsonPropertyName("instrumental")] bool Instrumental,
    [property: JsonPropertyName("plainLyrics")] string? PlainLyrics,
    [property: JsonPropertyName("syncedLyrics")] string? SyncedLyrics)
{
    [JsonIgnore] public bool HasSynced => !string.IsNullOrWhiteSpace(SyncedLyrics);
}

/// <summary>
/// Lyrics from LRCLIB, cached on disk one file per track: what was found, or that nothing was
/// (asked again after a few days). The cached lyrics are also what the local search looks through.
/// </summary>
public class LyricsService
{
    private const string Api = "https://lrclib.net/api";
    private static readonly TimeSpan MissLifetime = TimeSpan.FromDays(3);

    private readonly HttpClient _http = SharedHttp.Default;
    private readonly DebugLogService _log;
    private readonly Lock _lock = new();
    private Dictionary<long, Entry>? _entries;

    public LyricsService(DebugLogService log)
    {
        _log = log;
    }

    private static string CacheDir => Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "lyrics");

    /// <summary>A cached answer for one track; a null Match is a miss.</summary>
    private record Entry(Track Track, LrcLibMatch? Match, DateTime FetchedUtc);

    public async Task<LyricsResult?> GetLyricsAsync(Track track, double durationSeconds)
    {
        if (Entries().TryGetValue(track.Id, out var cached)
            && (cached.Match != null || DateTime.UtcNow - cached.FetchedUtc < MissLifetime))
            return ToResult(cached.Match, durationSeconds);

        var (title, artist) = CleanTitle(track.Title ?? "", track.User?.Username ?? "");
        try
        {
            var query = $"track_name={Uri.EscapeDataString(title)}&artist_name={Uri.EscapeDataString(artist)}";
            var match = await GetJsonAsync<LrcLibMatch>(
                $"{Api}/get?{query}" + (durationSeconds > 0 ? $"&duration={Math.Round(durationSeconds)}" : ""), default);
            if (match == null)
            {
                // No exact record: the closest search result in length, synced ones first.
                var hits = await GetJsonAsync<List<LrcLibMatch>>($"{Api}/search?{query}", default) ?? [];
                match = hits
                    .Where(m => durationSeconds <= 0 || Math.Abs(m.Duration - durationSeconds) <= 15)
                    .OrderBy(m => m.HasSynced ? 0 : 1)
                    .ThenBy(m => Math.Abs(m.Duration - durationSeconds))
                    .FirstOrDefault();
            }
            Store(new Entry(track, match, DateTime.UtcNow));
            return ToResult(match, durationSeconds);
        }
        catch (Exception ex)
        {
            // Offline or a server fault: nothing is cached, so the next play asks again.
            _log.Log($"Lyrics: lookup failed — {ex.Message}", LogLevel.Warning, LogSource.App);
            return null;
        }
    }

    public async Task<IEnumerable<LrcLibMatch>> SearchLrcLibAsync(string query, CancellationToken ct)
    {
        try
        {
            return await GetJsonAsync<List<LrcLibMatch>>($"{Api}/search?q={Uri.EscapeDataString(query)}", ct) ?? [];
        }
        catch (Exception ex)
        {
            if (!ct.IsCancellationRequested)
                _log.Log($"Lyrics: LRCLIB search failed — {ex.Message}", LogLevel.Warning, LogSource.App);
            return [];
        }
    }

    /// <summary>The user's choice replaces whatever was cached for the track.</summary>
    public LyricsResult ApplyMatch(Track track, LrcLibMatch match)
    {
        Store(new Entry(track, match, DateTime.UtcNow));
        return ToResult(match, track.Duration / 1000.0);
    }

    /// <summary>Cached lyrics: tracks with a matching lyric line (as snippet), then matching titles and artists.</summary>
    public IEnumerable<LyricsSearchHit> SearchLocal(string query)
    {
        List<Entry> found;
        lock (_lock) found = Entries().Values.Where(e => e.Match != null).ToList();
        var lyricHits = found
            .Select(e => (e, line: LyricTextLines(e.Match!).FirstOrDefault(l => l.Contains(query, StringComparison.OrdinalIgnoreCase))))
            .Where(x => x.line != null)
            .Select(x => Hit(x.e.Track, x.line))
            .ToList();
        var ids = lyricHits.Select(h => h.Track!.Id).ToHashSet();
        var metaHits = found
            .Where(e => !ids.Contains(e.Track.Id)
                        && (e.Track.Title?.Contains(query, StringComparison.OrdinalIgnoreCase) == true
                            || e.Track.User?.Username?.Contains(query, StringComparison.OrdinalIgnoreCase) == true))
            .Select(e => Hit(e.Track, null));
        return lyricHits.Concat(metaHits).ToList();
    }

    /// <summary>LRCLIB hits, without the records already cached for a track (the local search lists those).</summary>
    public async Task<IEnumerable<LyricsSearchHit>> SearchGlobalAsync(string query, CancellationToken ct)
    {
        HashSet<long> local;
        lock (_lock) local = Entries().Values.Where(e => e.Match != null).Select(e => e.Match!.Id).ToHashSet();
        return (await SearchLrcLibAsync(query, ct))
            .Where(m => !local.Contains(m.Id))
            .Select(m => new LyricsSearchHit(null, m.Title, m.Artist,
                LyricTextLines(m).FirstOrDefault(l => l.Contains(query, StringComparison.OrdinalIgnoreCase))))
            .ToList();
    }

    public long GetDiskUsage()
    {
        try
        {
            return Directory.Exists(CacheDir) ? new DirectoryInfo(CacheDir).EnumerateFiles().Sum(f => f.Length) : 0;
        }
        catch { return 0; }
    }

    public void FlushDataCache()
    {
        lock (_lock)
        {
            try { if (Directory.Exists(CacheDir)) Directory.Delete(CacheDir, true); }
            catch (Exception ex) { _log.Log($"Lyrics: flush failed — {ex.Message}", LogLevel.Warning, LogSource.App); }
            _entries = null;
        }
    }

    // ── Parsing ──────────────────────────────────────────────────────────────

    private static readonly Regex TimeTag = new(@"^\[(\d+):(\d+(?:[.:]\d+)?)\]");
    private static readonly Regex OffsetTag = new(@"^\[offset:\s*([+-]?\d+)\s*\]", RegexOptions.IgnoreCase);
    private static readonly Regex WordTag = new(@"<\d+:\d+(?:[.:]\d+)?>");

    /// <summary>
    /// LRC: a line may carry several time tags (a repeated chorus), [offset:ms] moves every line
    /// earlier by that much, and other tags ([ar:], [ti:]…) are metadata. A timed blank line is a
    /// pause, kept so the previous line stops being current.
    /// </summary>
    private static List<LyricLine> ParseLrc(string? lrc)
    {
        var lines = new List<LyricLine>();
        double offset = 0;
        foreach (var raw in (lrc ?? "").Split('\n'))
        {
            var rest = raw.Trim();
            if (OffsetTag.Match(rest) is { Success: true } o)
            {
                offset = int.Parse(o.Groups[1].Value, CultureInfo.InvariantCulture) / 1000.0;
                continue;
            }
            var times = new List<double>();
            for (var m = TimeTag.Match(rest); m.Success; m = TimeTag.Match(rest))
            {
                times.Add(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 60
                          + double.Parse(m.Groups[2].Value.Replace(':', '.'), CultureInfo.InvariantCulture));
                rest = rest[m.Length..].TrimStart();
            }
            var text = WordTag.Replace(rest, "").Trim();
            lines.AddRange(times.Select(t => new LyricLine(t, text)));
        }
        // The offset may come after the lines it applies to, so it is applied once all are read.
        return lines.Select(l => l with { TimeSeconds = Math.Max(0, l.TimeSeconds - offset) })
            .OrderBy(l => l.TimeSeconds).ToList();
    }

    private static LyricsResult ToResult(LrcLibMatch? m, double durationSeconds)
    {
        if (m == null) return new LyricsResult(false, false, false, [], null, durationSeconds);
        var lines = ParseLrc(m.SyncedLyrics);
        var plain = string.IsNullOrWhiteSpace(m.PlainLyrics) ? null : m.PlainLyrics.Trim();
        return new LyricsResult(true, m.Instrumental, lines.Count > 0, lines, plain,
            m.Duration > 0 ? m.Duration : durationSeconds);
    }

    /// <summary>
    /// Uploads often read "Artist - Title (Official Video) [HD] feat. X": the part before " - "
    /// names the artist, and brackets and featured artists are not in LRCLIB's titles.
    /// </summary>
    private static (string Title, string Artist) CleanTitle(string title, string artist)
    {
        var dash = title.IndexOf(" - ", StringComparison.Ordinal);
        if (dash > 0)
        {
            artist = title[..dash];
            title = title[(dash + 3)..];
        }
        title = Regex.Replace(title, @"\([^)]*\)|\[[^\]]*\]|【[^】]*】", " ");
        title = Regex.Replace(title, @"\s(?:feat\.?|ft\.?|featuring|prod\.?)\s.*$", "", RegexOptions.IgnoreCase);
        return (Regex.Replace(title, @"\s+", " ").Trim(), artist.Trim());
    }

    private static IEnumerable<string> LyricTextLines(LrcLibMatch m) =>
        (m.PlainLyrics ?? string.Join('\n', ParseLrc(m.SyncedLyrics).Select(l => l.Text)))
        .Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);

    private static LyricsSearchHit Hit(Track t, string? snippet) =>
        new(t, t.Title ?? "", t.User?.Username ?? "", snippet);

    // ── Cache and HTTP ───────────────────────────────────────────────────────

    private Dictionary<long, Entry> Entries()
    {
        lock (_lock)
        {
            if (_entries != null) return _entries;
            _entries = [];
            if (Directory.Exists(CacheDir))
                foreach (var file in Directory.EnumerateFiles(CacheDir, "*.json"))
                    if (JsonDisk.TryLoad<Entry>(file) is { } e)
                        _entries[e.Track.Id] = e;
            return _entries;
        }
    }

    private void Store(Entry e)
    {
        lock (_lock)
        {
            Entries()[e.Track.Id] = e;
            JsonDisk.TrySave(Path.Combine(CacheDir, $"{e.Track.Id}.json"), e, ex =>
                _log.Log($"Lyrics: cache write failed — {ex.Message}", LogLevel.Warning, LogSource.App));
        }
    }

    /// <summary>A 404 is "no such lyrics" (null); any other failure throws.</summary>
    private async Task<T?> GetJsonAsync<T>(string url, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // LRCLIB asks clients to name themselves.
        req.Headers.UserAgent.ParseAdd("Nuages/1.0");
        using var resp = await _http.SendAsync(req, ct);
        if (resp.StatusCode == HttpStatusCode.NotFound) return default;
        resp.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<T>(await resp.Content.ReadAsStringAsync(ct));
    }
}
