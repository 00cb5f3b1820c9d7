using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using Bunit;
using Nuages.Components.Layout;
using Nuages.Components.Pages;
using Nuages.Services;

namespace Nuages.Tests;

public class DownloadsTests : IDisposable
{
    private static string CacheDir => Path.Combine(FileSystem.AppDataDirectory, "audio_cache");

    public DownloadsTests() => TestEnv.ClearDownloads();

    // Other areas' tests would find these downloads.
    public void Dispose() => TestEnv.ClearDownloads();

    /// <summary>Signed in, with the cache index on disk loaded and the liked set (which rewrites it) landed.</summary>
    private static async Task<CacheService> ReadyAsync(IServiceProvider sp)
    {
        await Remote.SignInAsync(sp);
        var cache = sp.GetRequiredService<CacheService>();
        var log = sp.GetRequiredService<DebugLogService>();
        await Until(() => log.Entries.Any(e => e.Message.StartsWith("Cache: loaded")));
        await TestEnv.LoadedLikesAsync(sp);
        return cache;
    }

    private static async Task Until(Func<bool> done, int ms = 10_000)
    {
        for (var waited = 0; !done(); waited += 20)
        {
            Assert.True(waited < ms, "timed out");
            await Task.Delay(20);
        }
    }

    /// <summary>A stand-in playlist opened in the library, as a link to it opens it, all its tracks shown.</summary>
    private static IRenderedComponent<Library> Open(BunitContext ctx, long playlist)
    {
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo($"/library?playlist={playlist}");
        var page = ctx.Render<Library>();
        page.WaitForAssertion(() => Assert.Equal(Remote.Server.Playlists.Single(p => p.Id == playlist).Tracks.Length, page.FindAll(".liked-row").Count));
        return page;
    }

    /// <summary>Download picked in the track's menu on the first playlist holding it, as a user does; waits until it's done.</summary>
    private static async Task<IRenderedComponent<Library>> DownloadAsync(BunitContext ctx, long track, bool wait = true)
    {
        var playlist = Remote.Server.Playlists.First(p => p.Tracks.Contains(track));
        var page = Open(ctx, playlist.Id);
        await page.InvokeAsync(() => page.FindAll(".liked-row")[Array.IndexOf(playlist.Tracks, track)].ContextMenu());
        await page.InvokeAsync(() => page.FindAll(".ctx-item").Single(i => i.TextContent.Trim() == "Download").Click());
        var cache = ctx.Services.GetRequiredService<CacheService>();
        if (wait) await Until(() => cache.IsCached(track) && !cache.IsDownloading(track));
        return page;
    }

    [Fact]
    public async Task DownloadedTrackIsEncryptedOnDiskAndServedDecryptedWithRanges()
    {
        var plain = await new HttpClient().GetByteArrayAsync($"{Remote.Server.BaseUrl}/media/2003.mp3");
        using (var ctx = TestEnv.NewContext())
        {
            var cache = await ReadyAsync(ctx.Services);
            var toasts = TestEnv.ShownToasts(ctx.Services);

            await DownloadAsync(ctx, 2003);

            Assert.Contains("Downloaded: Four on the Floor", toasts);
            var onDisk = File.ReadAllBytes(cache.GetCachedFilePath(2003)!);
            Assert.Equal(plain.Length, onDisk.Length);
            Assert.NotEqual(plain, onDisk);

            using var http = new HttpClient();
            using var req = new HttpRequestMessage(HttpMethod.Get, cache.GetCachedUrl(2003));
            req.Headers.Range = new RangeHeaderValue(1000, 1999);
            using var resp = await http.SendAsync(req);
            Assert.Equal(HttpStatusCode.PartialContent, resp.StatusCode);
            Assert.Equal("*", resp.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal(plain[1000..2000], await resp.Content.ReadAsByteArrayAsync());
            Assert.Equal(plain, await http.GetByteArrayAsync(cache.GetCachedUrl(2003)));
            await Task.Delay(300); // the index write lands
        }

        // The index survives a restart.
        using var sp = TestEnv.BuildServices();
        var again = await ReadyAsync(sp);
        Assert.True(again.IsCached(2003));
        Assert.Equal(plain, await again.ReadDecryptedAsync(2003));
    }

    [Fact]
    public async Task HlsStreamIsJoinedInOrderAndDrmIsNotDownloaded()
    {
        using var ctx = TestEnv.NewContext();
        var cache = await ReadyAsync(ctx.Services);
        var toasts = TestEnv.ShownToasts(ctx.Services);

        // At the default quality 2018's best rendition is AAC over HLS: an init section, then five segments.
        await DownloadAsync(ctx, 2018);

        using var http = new HttpClient();
        var parts = Enumerable.Range(0, 5).Select(i => $"seg{i}.m4s").Prepend("init.mp4");
        var joined = new List<byte>();
        foreach (var part in parts) joined.AddRange(await http.GetByteArrayAsync($"{Remote.Server.BaseUrl}/media/2018/aac_160/{part}"));
        Assert.Equal(joined, await cache.ReadDecryptedAsync(2018));
        Assert.Equal("audio/mp4", cache.GetAllCached().Single().Mime);

        // A full-DRM track gets no download stream; its encrypted stream, if handed over, is reported and skipped.
        await DownloadAsync(ctx, 2015, wait: false);
        await Until(() => toasts.Contains("This track couldn't be downloaded"));
        var drm = (await ctx.Services.GetRequiredService<LibraryService>().GetPlaylistAsync(3002))!.Tracks!.Single(t => t.IsFullDrm);
        await cache.DownloadAsync(drm, (await ctx.Services.GetRequiredService<PlayerService>().GetStreamUrlAsync(drm.Id))!);
        Assert.False(cache.IsCached(drm.Id));
        Assert.DoesNotContain(toasts, t => t.StartsWith("Download failed"));
    }

    [Fact]
    public async Task ATrackAskedForTwiceWhileDownloadsWaitIsDownloadedOnce()
    {
        using var ctx = TestEnv.NewContext();
        var cache = await ReadyAsync(ctx.Services);
        var toasts = TestEnv.ShownToasts(ctx.Services);
        var player = ctx.Services.GetRequiredService<PlayerService>();
        var lib = ctx.Services.GetRequiredService<LibraryService>();
        await lib.LoadAsync();
        var tracks = (await lib.GetPlaylistAsync(3001))!.Tracks!;
        var (first, twice) = (tracks[0], tracks[1]);
        var (firstInfo, twiceInfo) = ((await player.GetStreamUrlAsync(first.Id))!, (await player.GetStreamUrlAsync(twice.Id))!);

        // The first takes the next stream-resolve slot, so both requests for the second wait their turn.
        await Task.WhenAll(cache.DownloadAsync(first, firstInfo), cache.DownloadAsync(twice, twiceInfo), cache.DownloadAsync(twice, twiceInfo));

        Assert.True(cache.IsCached(twice.Id));
        Assert.Single(toasts, t => t == "Downloaded: " + twice.Title);
        Assert.DoesNotContain(toasts, t => t.StartsWith("Download failed"));
    }

    [Fact]
    public async Task OverBudgetEvictsLeastRecentlyUsedButKeepsThePinnedTrack()
    {
        const long GiB = 1L << 30;
        var sizes = new Dictionary<long, long> { [2001] = GiB, [2006] = GiB / 2, [2003] = GiB / 2 };
        var index = Path.Combine(CacheDir, "cache_index_v2.enc");
        byte[] key = [];
        string Read() // "" while a write is half done
        {
            try { return Encoding.UTF8.GetString(SecureBlob.Decrypt(File.ReadAllBytes(index), key) ?? []); }
            catch (IOException) { return ""; }
        }
        using (var ctx = TestEnv.NewContext())
        {
            await ReadyAsync(ctx.Services);
            foreach (var id in sizes.Keys) await DownloadAsync(ctx, id); // oldest first
            key = await ctx.Services.GetRequiredService<DeviceKeyService>().GetKeyAsync();
            await Until(() => sizes.Keys.All(id => Read().Contains($"\"{id}\"")));
        }
        // The 2 GiB budget is past what the stand-in serves: the sizes the index records are raised.
        var json = JsonNode.Parse(Read())!;
        foreach (var (id, size) in sizes) json[id.ToString()]!["size"] = size;
        File.WriteAllBytes(index, SecureBlob.Encrypt(Encoding.UTF8.GetBytes(json.ToJsonString()), key));

        using var ctx2 = TestEnv.NewContext();
        var cache = await ReadyAsync(ctx2.Services);
        cache.PinnedTrackId = 2001;
        await DownloadAsync(ctx2, 2012);

        // 2 GiB + the new track: the pinned oldest stays, the next oldest goes, then it fits.
        Assert.True(cache.IsCached(2001));
        Assert.False(cache.IsCached(2006));
        Assert.False(File.Exists(Path.Combine(CacheDir, "2006.enc")));
        Assert.True(cache.IsCached(2003));
        Assert.True(cache.IsCached(2012));
    }

    [Fact]
    public async Task VanishedBlobIsHealedOutOfTheIndex()
    {
        using var ctx = TestEnv.NewContext();
        var cache = await ReadyAsync(ctx.Services);
        await DownloadAsync(ctx, 2001);
        await DownloadAsync(ctx, 2006);
        Assert.NotNull(cache.GetCachedUrl(2001));

        File.Delete(cache.GetCachedFilePath(2001)!);

        Assert.Null(cache.GetCachedUrl(2001));
        Assert.False(cache.IsCached(2001));
        Assert.Null(ctx.Services.GetRequiredService<IAudioServer>().GetUrl(2001));
        Assert.Equal([2006L], cache.GetAllCached().Select(t => t.Id));
    }

    [Fact]
    public async Task DownloadedPageFiltersByPlaylistTagsAndRemoves()
    {
        using var ctx = TestEnv.NewContext();
        var cache = await ReadyAsync(ctx.Services);
        // Download all of the second playlist tags the track it shares with the first (2001) instead of fetching it again.
        foreach (var playlist in Remote.Server.Playlists.Take(2))
        {
            var lib = Open(ctx, playlist.Id);
            await lib.InvokeAsync(() => lib.Find(".playlist-explorer__download-btn").Click());
            await Until(() => playlist.Tracks.Where(t => t != 2015).All(t => cache.IsCached(t) && !cache.IsDownloading(t)), 30_000);
        }

        var page = ctx.Render<Downloaded>();

        string[] Chips() => page.FindAll(".dl-filter-chip").Select(c => c.TextContent.Trim()).ToArray();
        Assert.Equal(["All songs", "Lab Sessions", "Morning Clicks"], Chips());
        Assert.StartsWith("8 tracks · ", page.Find(".downloaded-summary").TextContent);
        await page.InvokeAsync(() => page.FindAll(".dl-filter-chip")[2].Click());
        Assert.Equal(4, page.FindAll(".liked-row").Count);
        // Removing the filtered playlist's last track drops its chip and the filter.
        for (var left = 3; left >= 0; left--)
        {
            await page.InvokeAsync(() => page.Find(".downloaded-remove-btn").Click());
            page.WaitForAssertion(() => Assert.Equal(left == 0 ? 4 : left, page.FindAll(".liked-row").Count));
        }
        Assert.False(cache.IsCached(2001));
        Assert.Equal(["All songs", "Lab Sessions"], Chips());
        await page.InvokeAsync(() => page.Find(".liked-toggle-btn").Click());
        page.WaitForAssertion(() => Assert.Contains("No downloaded tracks yet.", page.Markup));
    }

    [Fact]
    public async Task SettingsCacheRowsShowSizesAndFlush()
    {
        using var ctx = TestEnv.NewContext();
        var cache = await ReadyAsync(ctx.Services);
        await DownloadAsync(ctx, 2003);

        var page = ctx.Render<Nuages.Components.Pages.User>();

        string Row() => System.Text.RegularExpressions.Regex.Replace(
            page.FindAll(".cache-row").First(r => r.TextContent.Contains("Downloaded tracks")).TextContent, @"\s+", " ");
        Assert.Contains("1 track · 235 KB", Row());
        await page.InvokeAsync(() => page.FindAll(".cache-row").First(r => r.TextContent.Contains("Downloaded tracks")).QuerySelector(".cache-flush-btn")!.Click());
        Assert.Empty(cache.GetAllCached());
        Assert.Contains("0 tracks", Row());
    }

    [Fact]
    public async Task PreloadDownloadsTheNextTwoTracksWhileEnabled()
    {
        using var ctx = TestEnv.NewContext();
        var cache = await ReadyAsync(ctx.Services);
        var preload = ctx.Services.GetRequiredService<PreloadService>();
        var lib = Open(ctx, 3001); // 2001, 2006, 2003, 2012
        preload.Enabled = true;
        try
        {
            await lib.InvokeAsync(() => lib.Find(".playlist-explorer__play-btn").Click());
            await Until(() => cache.IsCached(2006) && cache.IsCached(2003), 30_000);
            Assert.False(cache.IsCached(2001) || cache.IsCached(2012));

            preload.Enabled = false;
            await lib.InvokeAsync(() => lib.FindAll(".liked-row")[2].Click());
            await Task.Delay(1500);
            Assert.False(cache.IsCached(2012) || cache.IsDownloading(2012));
        }
        finally { preload.Enabled = false; }
    }

    [Fact]
    public async Task OfflinePlayerPlaysTheCachedUrlAndRefusesOtherTracks()
    {
        using var ctx = TestEnv.NewContext();
        ctx.JSInterop.Setup<bool>("nuages.onlineStatus.isOnline").SetResult(false);
        var cache = await ReadyAsync(ctx.Services);
        var lib = await DownloadAsync(ctx, 2001);
        var bar = ctx.Render<PlayerBar>();
        var toasts = TestEnv.ShownToasts(ctx.Services);
        var plays = () => ctx.JSInterop.Invocations["window.nuages.player.loadAndPlay"];

        await lib.InvokeAsync(() => lib.FindAll(".liked-row")[0].Click());

        await Until(() => plays().Count > 0);
        Assert.Equal(cache.GetCachedUrl(2001), plays().Single().Arguments[0]);
        await bar.InvokeAsync(() => bar.Find("[aria-label='Next track']").Click());
        await Until(() => toasts.Contains("Track not downloaded — unavailable offline"));
        Assert.Single(plays());
    }
}
