/*
 * Loads a signed-in user's track feed and three side rows (recently played, recommended, and
 * GO-exclusive tracks split out of the feed) into public lists that callers read directly. Each
 * load returns early once its list has items. It fetches over HTTP when the device is online and
 * otherwise refills from a JSON snapshot on disk. Every fetch appends to the lists and then
 * schedules a snapshot write that waits half a second and is cancelled by any newer save, so a
 * burst of loads produces one write. Reset empties everything in memory, and FlushDataCache also
 * cancels the pending write and deletes the file.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace Nuages.Services;

public class StreamService
{
    private const string FollowingUrl = "https://api.soundcloud.com/me/followings/tracks";
    private const string PlayHistoryUrl = "https://api-v2.soundcloud.com/me/play-history/tracks";
    private const string RelatedUrl = "https://api.soundcloud.com/tracks/{0}/related";

    private const int RowSize = 20;
    private const int FeedPageSize = 200;

    private readonly HttpClient _http = SharedHttp.Api;
    private readonly AuthService _auth;
    private readonly DebugLogService _log;

    /// <summary>
    /// Next-page link from the last feed response or the restored snapshot; it is null before the
    /// first page and after Reset, and LoadMoreAsync does nothing without it.
    /// </summary>
    private string? _nextHref;
    /// <summary>
    /// Source for the pending debounced write; SaveCache replaces it each time, so only the newest
    /// snapshot reaches disk.
    /// </summary>
    private CancellationTokenSource? _saveCts;

    public List<Track> Tracks { get; } = new();
    public List<Track> RecentlyPlayed { get; } = new();
    public List<Track> Recommended { get; } = new();
    public List<Track> GoTracks { get; } = new();
    public bool HasMore { get; private set; }

    /// <summary>
    /// The loaded flags only count items, so a fetch that returned nothing leaves them false and
    /// the next call tries again.
    /// </summary>
    public bool IsLoaded => Tracks.Count > 0;

    public bool RecentlyPlayedLoaded => RecentlyPlayed.Count > 0;

    public bool RecommendedLoaded => Recommended.Count > 0;

    public bool GoTracksLoaded => GoTracks.Count > 0;

    private static bool IsOnline => Net.IsOnline;

    private string CachePath =>
        Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "stream_cache.json");

    public StreamService(AuthService auth, DebugLogService log)
    {
        _auth = auth;
        _log = log;
    }

    /// <summary>
    /// Online, only the first feed page is fetched, and a failed request is not caught here, so it
    /// reaches the caller. Offline, the whole snapshot is restored, including the paging state.
    /// </summary>
    public async Task LoadAsync()
    {
        if (IsLoaded) return;
        if (IsOnline)
            await FetchPageAsync($"{FollowingUrl}?linked_partitioning=true&limit={FeedPageSize}&access=playable,preview");
        else
            LoadFromCache();
    }

    /// <summary>
    /// Without a link from an earlier page, or without a connection, this completes at once and
    /// changes nothing.
    /// </summary>
    public Task LoadMoreAsync()
    {
        if (!HasMore || _nextHref == null || !IsOnline) return Task.CompletedTask;
        return FetchPageAsync(_nextHref);
    }

    public async Task LoadRecentlyPlayedAsync()
    {
        if (RecentlyPlayedLoaded) return;
        if (!IsOnline)
        {
            RestoreSection(s => s.RecentlyPlayed, RecentlyPlayed);
            return;
        }

        try
        {
            await FetchPlayHistoryAsync($"{PlayHistoryUrl}?limit={RowSize}&linked_partitioning=true");
            SaveCache();
        }
        catch (Exception ex)
        {
            _log.Log($"Stream: recently played failed — {ex.Message}", LogLevel.Warning, LogSource.App);
            // Falls back to the cached row; RestoreSection leaves the list alone if it already has
            // items.
            RestoreSection(s => s.RecentlyPlayed, RecentlyPlayed);
        }
    }

    public async Task LoadRecommendedAsync()
    {
        if (RecommendedLoaded) return;

        // The seed is the most recent play, or else the first feed track, so this gives results
        // only after one of those lists is filled; with neither it returns and the row stays
        // empty.
        var seedId = RecentlyPlayed.FirstOrDefault()?.Id ?? Tracks.FirstOrDefault()?.Id;
        if (seedId == null) return;

        if (!IsOnline)
        {
            RestoreSection(s => s.Recommended, Recommended);
            return;
        }

        try
        {
            // For example, seed 123 fills the placeholder with 123 and appends limit=20.
            await FetchCollectionAsync($"{string.Format(RelatedUrl, seedId)}?limit={RowSize}", Recommended);
            SaveCache();
        }
        catch (Exception ex)
        {
            _log.Log($"Stream: recommended failed — {ex.Message}", LogLevel.Warning, LogSource.App);
            RestoreSection(s => s.Recommended, Recommended);
        }
    }

    public long GetDiskUsage() =>
        JsonDisk.FileSize(CachePath);

    public void FlushDataCache()
    {
        // A save still waiting would write the file again.
        _saveCts?.Cancel();
        JsonDisk.TryDeleteFile(CachePath);
        Reset();
    }

    public void Reset()
    {
        Tracks.Clear();
        GoTracks.Clear();
        RecentlyPlayed.Clear();
        Recommended.Clear();
        _nextHref = null;
        HasMore = false;
    }

    /// <summary>
    /// On-disk shape of the cache. The attributes fix the JSON names, so renaming the properties
    /// keeps old files readable, but changing the attribute names would not.
    /// </summary>
    private record FeedSnapshot(
        [property: JsonPropertyName("tracks")] List<Track> Tracks,
        [property: JsonPropertyName("goTracks")] List<Track> GoTracks,
        [property: JsonPropertyName("recentlyPlayed")] List<Track> RecentlyPlayed,
        [property: JsonPropertyName("recommended")] List<Track> Recommended,
        [property: JsonPropertyName("nextHref")] string? NextHref,
        [property: JsonPropertyName("hasMore")] bool HasMore);

    private void SaveCache()
    {
        FeedSnapshot snap;
        try
        {
            // Copies the lists so the background write serializes a fixed view while later loads
            // keep appending.
            snap = new FeedSnapshot(
                Tracks.ToList(),
                GoTracks.ToList(),
                RecentlyPlayed.ToList(),
                Recommended.ToList(),
                _nextHref,
                HasMore);
        }
        catch (Exception ex)
        {
            _log.Log($"Stream: snapshot cache failed — {ex.Message}", LogLevel.Warning, LogSource.App);
            return;
        }

        _saveCts?.Cancel();
        _saveCts = new CancellationTokenSource();
        // Not awaited: the caller never waits, and errors are logged inside
        // WriteCacheDebouncedAsync.
        _ = WriteCacheDebouncedAsync(snap, _saveCts.Token);
    }

    private async Task WriteCacheDebouncedAsync(FeedSnapshot snap, CancellationToken ct)
    {
        try
        {
            // The 500 ms delay is the debounce window; a cancel during the delay or the write ends
            // in the OperationCanceledException branch.
            await Task.Delay(500, ct).ConfigureAwait(false);
            var json = System.Text.Json.JsonSerializer.Serialize(snap);
            await File.WriteAllTextAsync(CachePath, json, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // superseded by a newer save
        }
        catch (Exception ex)
        {
            _log.Log($"Stream: save cache failed — {ex.Message}", LogLevel.Warning, LogSource.App);
        }
    }

    private void LoadFromCache()
    {
        var snap = ReadSnapshot();
        if (snap is null) return;

        // Appended without a check, because LoadAsync only reaches this while Tracks is empty.
        Tracks.AddRange(snap.Tracks);
        // A section its own load already restored keeps its items, as in RestoreSection.
        if (GoTracks.Count == 0) GoTracks.AddRange(snap.GoTracks);
        _nextHref = snap.NextHref;
        HasMore = snap.HasMore;
        if (RecentlyPlayed.Count == 0) RecentlyPlayed.AddRange(snap.RecentlyPlayed);
        if (Recommended.Count == 0) Recommended.AddRange(snap.Recommended);
    }

    private void RestoreSection(Func<FeedSnapshot, List<Track>> selector, List<Track> target)
    {
        // Never overwrites a list that already has items, so a fetched or earlier restored row is
        // kept.
        if (target.Count > 0) return;
        var snap = ReadSnapshot();
        if (snap is null)
        {
            return;
        }
        var cached = selector(snap);
        if (cached.Count > 0)
        {
            target.AddRange(cached);
        }
    }

    private FeedSnapshot? ReadSnapshot() =>
        JsonDisk.TryLoad<FeedSnapshot>(CachePath, ex =>
            _log.Log($"Stream: read cache failed — {ex.Message}", LogLevel.Warning, LogSource.App));

    private async Task FetchPageAsync(string url)
    {
        using var request = await _auth.BuildApiRequestAsync(url);
        var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync();
        var (tracks, nextHref) = SoundCloudJson.ParseTrackPage(json);

        _nextHref = nextHref;
        // A missing link and an empty one both end paging.
        HasMore = !string.IsNullOrEmpty(_nextHref);

        // Main stream excludes GO+; matching GO+ items are split into their own list.
        Tracks.AddRange(tracks.Where(t => !t.IsGoExclusive));
        // Both filters read the same parsed page, so each track lands in exactly one of the two
        // lists.
        GoTracks.AddRange(tracks.Where(t => t.IsGoExclusive));
        SaveCache();
    }

    private async Task FetchCollectionAsync(string url, List<Track> target)
    {
        using var request = await _auth.BuildApiRequestAsync(url);
        var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync();
        // Uses the feed's page parser but drops its next link, so only the first page of related
        // tracks is kept.
        target.AddRange(SoundCloudJson.ParseTrackPage(json).Tracks);
    }

    // Recently-played lives on api-v2 and wraps each track in a playlog entry, so it
    // can't share FetchCollectionAsync. Prefers the v2-auth request, falling back to the API request.
    private async Task FetchPlayHistoryAsync(string url)
    {
        using var request = await _auth.TryBuildAnyV2RequestAsync(url)
                            ?? await _auth.BuildApiRequestAsync(url);
        var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync();
        var history = System.Text.Json.JsonSerializer.Deserialize<PlayHistoryCollection>(json);
        // Entries without a track are dropped; a null or empty collection leaves the row empty, so
        // RecentlyPlayedLoaded stays false.
        if (history?.Collection is { Count: > 0 })
        {
            RecentlyPlayed.AddRange(
                history.Collection.Where(i => i.Track != null).Select(i => i.Track!));
        }
    }
}
