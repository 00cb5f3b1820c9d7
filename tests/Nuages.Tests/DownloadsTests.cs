using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using Bunit;
using Nuages.Components.Layout;
using Nuages.Components.Pages;
using Nuages.Services;
using static Nuages.Services.CacheService;

namespace Nuages.Tests;

public class DownloadsTests : IDisposable
{
    private static string CacheDir => Path.Combine(FileSystem.AppDataDirectory, "audio_cache");

    public DownloadsTests() => TestEnv.ClearDownloads();

    // Other areas' tests would find these downloads.
    public void Dispose() => TestEnv.ClearDownloads();

    /// <summary>Services as Program joins them, signed in, with the cache index (given or on disk) loaded.</summary>
    private static async Task<CacheService> StartAsync(IServiceProvider sp, params CachedTrack[] index)
    {
        await Remote.SignInAsync(sp);
        if (index.Length > 0)
        {
            var key = await sp.GetRequiredService<DeviceKeyService>().GetKeyAsync();
            Directory.CreateDirectory(CacheDir);
            File.WriteAllBytes(Path.Combine(CacheDir, "cache_index_v2.enc"),
                SecureBlob.Encrypt(JsonSerializer.SerializeToUtf8Bytes(index.ToDictionary(t => t.Id)), key));
        }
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

    /// <summary>The stand-in's tracks with their media, as the API gives them.</summary>
    private static async Task<List<Track>> TracksAsync(IServiceProvider sp)
    {
        var auth = sp.GetRequiredService<AuthService>();
        var list = new List<Track>();
        foreach (var id in Remote.Server.Tracks.Select(t => t.Id))
        {
            using var req = await auth.BuildApiRequestAsync($"https://api-v2.soundcloud.com/tracks/{id}");
            using var resp = await SharedHttp.Api.SendAsync(req);
            if (resp.IsSuccessStatusCode) list.Add((await resp.Content.ReadFromJsonAsync<Track>())!);
        }
        return list;
    }

    private static Transcoding? Pick(Track t, string protocol) =>
        t.Media?.Transcodings?.FirstOrDefault(c => c.Format?.Protocol == protocol && (c.Preset == "mp3_128" || protocol != "hls") && !c.Snipped);

    /// <summary>The stream of the first track with a full transcoding of that protocol.</summary>
    private static async Task<(Track Track, StreamPlaybackInfo Info)> ResolveAsync(IServiceProvider sp, string protocol, int skip = 0)
    {
        var track = (await TracksAsync(sp)).Where(t => Pick(t, protocol) != null).Skip(skip).First();
        var auth = sp.GetRequiredService<AuthService>();
        using var req = await auth.BuildApiRequestAsync($"{Pick(track, protocol)!.Url}?track_authorization={track.TrackAuthorization}");
        using var resp = await SharedHttp.Api.SendAsync(req);
        var url = (await resp.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("url").GetString()!;
        return (track, new StreamPlaybackInfo(url, protocol));
    }

    private static CachedTrack Fake(long id, long size, int daysAgo)
    {
        var path = Path.Combine(CacheDir, $"{id}.enc");
        Directory.CreateDirectory(CacheDir);
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(64));
        var at = DateTime.UtcNow.AddDays(-daysAgo);
        return new CachedTrack(id, path, $"T{id}", "A", "", at, Convert.ToBase64String(AesCtr.NewIv()), SizeBytes: size, LastAccess: at);
    }

    [Fact]
    public async Task DownloadedTrackIsEncryptedOnDiskAndServedDecryptedWithRanges()
    {
        var sp = TestEnv.BuildServices();
        var cache = await StartAsync(sp);
        var (track, info) = await ResolveAsync(sp, "progressive");
        var plain = await new HttpClient().GetByteArrayAsync(info.Url);

        await cache.DownloadAsync(track, info);

        Assert.True(cache.IsCached(track.Id));
        Assert.Contains(sp.GetRequiredService<ToastService>().Toasts, t => t.Message.StartsWith("Downloaded: "));
        var onDisk = File.ReadAllBytes(cache.GetCachedFilePath(track.Id)!);
        Assert.Equal(plain.Length, onDisk.Length);
        Assert.NotEqual(plain, onDisk);

        using var http = new HttpClient();
        using var req = new HttpRequestMessage(HttpMethod.Get, cache.GetCachedUrl(track.Id));
        req.Headers.Range = new RangeHeaderValue(1000, 1999);
        using var resp = await http.SendAsync(req);
        Assert.Equal(HttpStatusCode.PartialContent, resp.StatusCode);
        Assert.Equal("*", resp.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal(plain[1000..2000], await resp.Content.ReadAsByteArrayAsync());
        Assert.Equal(plain, await http.GetByteArrayAsync(cache.GetCachedUrl(track.Id)));

        // The index survives a restart.
        await Task.Delay(300);
        sp.Dispose();
        var again = await StartAsync(TestEnv.BuildServices());
        Assert.True(again.IsCached(track.Id));
        Assert.Equal(plain, await again.ReadDecryptedAsync(track.Id));
    }

    [Fact]
    public async Task HlsStreamIsAssembledAndDrmStreamSkipped()
    {
        var sp = TestEnv.BuildServices();
        var cache = await StartAsync(sp);
        var (track, info) = await ResolveAsync(sp, "hls");
        // The stand-in's MP3 segments are slices of the progressive file.
        var plain = await new HttpClient().GetByteArrayAsync($"{Remote.Server.BaseUrl}/media/{track.Id}.mp3");

        await cache.DownloadAsync(track, info);

        Assert.Equal(plain, await cache.ReadDecryptedAsync(track.Id));
        Assert.Equal("audio/mpeg", cache.GetAllCached().Single().Mime);

        var (drm, drmInfo) = await ResolveAsync(sp, "ctr-encrypted-hls");
        await cache.DownloadAsync(drm, drmInfo);
        Assert.False(cache.IsCached(drm.Id));
        Assert.DoesNotContain(sp.GetRequiredService<ToastService>().Toasts, t => t.Message.StartsWith("Download failed"));
    }

    [Fact]
    public async Task OverBudgetEvictsLeastRecentlyUsedButKeepsThePinnedTrack()
    {
        const long GiB = 1L << 30;
        var sp = TestEnv.BuildServices();
        var cache = await StartAsync(sp, Fake(900001, GiB, 30), Fake(900002, GiB / 2, 20), Fake(900003, GiB / 2, 10));
        cache.PinnedTrackId = 900001;
        var (track, info) = await ResolveAsync(sp, "progressive");

        await cache.DownloadAsync(track, info);

        // 2 GiB + the new track: the pinned oldest stays, the next oldest goes, then it fits.
        Assert.True(cache.IsCached(900001));
        Assert.False(cache.IsCached(900002));
        Assert.False(File.Exists(Path.Combine(CacheDir, "900002.enc")));
        Assert.True(cache.IsCached(900003));
        Assert.True(cache.IsCached(track.Id));
    }

    [Fact]
    public async Task VanishedBlobIsHealedOutOfTheIndex()
    {
        var gone = Fake(900010, 64, 1);
        var sp = TestEnv.BuildServices();
        var cache = await StartAsync(sp, gone, Fake(900011, 64, 1));
        Assert.NotNull(cache.GetCachedUrl(900010));

        File.Delete(gone.FilePath);

        Assert.Null(cache.GetCachedUrl(900010));
        Assert.False(cache.IsCached(900010));
        Assert.Null(sp.GetRequiredService<IAudioServer>().GetUrl(900010));
        Assert.Equal([900011L], cache.GetAllCached().Select(t => t.Id));
    }

    [Fact]
    public async Task DownloadedPageFiltersByPlaylistTagsAndRemoves()
    {
        using var ctx = TestEnv.NewContext();
        var cache = await StartAsync(ctx.Services, Fake(900020, 64, 1));
        var (track, info) = await ResolveAsync(ctx.Services, "progressive");
        await cache.DownloadAsync(track, info, new PlaylistRef(7, "Road"));
        // Download all of a second playlist tags the cached track instead of fetching it again.
        await cache.DownloadAsync(track, info, new PlaylistRef(8, "Zen"));

        var page = ctx.Render<Downloaded>();

        Assert.Equal(["All songs", "Road", "Zen"], page.FindAll(".dl-filter-chip").Select(c => c.TextContent.Trim()));
        Assert.StartsWith("2 tracks · ", page.Find(".downloaded-summary").TextContent);
        await page.InvokeAsync(() => page.FindAll(".dl-filter-chip")[2].Click());
        Assert.Single(page.FindAll(".liked-row"));
        await page.InvokeAsync(() => page.Find(".downloaded-remove-btn").Click());
        Assert.False(cache.IsCached(track.Id));
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".dl-filter-chip")));
        await page.InvokeAsync(() => page.Find(".liked-toggle-btn").Click());
        page.WaitForAssertion(() => Assert.Contains("No downloaded tracks yet.", page.Markup));
    }

    [Fact]
    public async Task SettingsCacheRowsShowSizesAndFlush()
    {
        using var ctx = TestEnv.NewContext();
        var cache = await StartAsync(ctx.Services, Fake(900030, 3 * 1024 * 1024, 1));

        var page = ctx.Render<Nuages.Components.Pages.User>();

        string Row() => System.Text.RegularExpressions.Regex.Replace(
            page.FindAll(".cache-row").First(r => r.TextContent.Contains("Downloaded tracks")).TextContent, @"\s+", " ");
        Assert.Contains("1 track · 3 MB", Row());
        await page.InvokeAsync(() => page.FindAll(".cache-row").First(r => r.TextContent.Contains("Downloaded tracks")).QuerySelector(".cache-flush-btn")!.Click());
        Assert.Empty(cache.GetAllCached());
        Assert.Contains("0 tracks", Row());
    }

    [Fact]
    public async Task PreloadDownloadsTheNextTwoTracksWhileEnabled()
    {
        var sp = TestEnv.BuildServices();
        var cache = await StartAsync(sp);
        var preload = sp.GetRequiredService<PreloadService>();
        var queue = (await TracksAsync(sp)).Where(t => Pick(t, "progressive") != null && !t.IsGoExclusive).Take(5).ToList();
        var player = sp.GetRequiredService<PlayerService>();
        preload.Enabled = true;
        try
        {
            await player.LoadTrackAsync(queue[0], queue, 0);
            await Until(() => cache.IsCached(queue[1].Id) && cache.IsCached(queue[2].Id), 30_000);
            Assert.False(cache.IsCached(queue[0].Id) || cache.IsCached(queue[3].Id));

            preload.Enabled = false;
            await player.PlayAtIndexAsync(2);
            await Task.Delay(1500);
            Assert.False(cache.IsCached(queue[3].Id) || cache.IsDownloading(queue[3].Id));
        }
        finally { preload.Enabled = false; }
    }

    [Fact]
    public async Task OfflinePlayerPlaysTheCachedUrlAndRefusesOtherTracks()
    {
        using var ctx = TestEnv.NewContext();
        ctx.JSInterop.Setup<bool>("nuages.onlineStatus.isOnline").SetResult(false);
        var cache = await StartAsync(ctx.Services);
        var (track, info) = await ResolveAsync(ctx.Services, "progressive");
        var (other, _) = await ResolveAsync(ctx.Services, "progressive", skip: 1);
        await cache.DownloadAsync(track, info);
        ctx.Render<PlayerBar>();
        var player = ctx.Services.GetRequiredService<PlayerService>();
        var toasts = TestEnv.ShownToasts(ctx.Services);

        await player.LoadTrackAsync(track, [track, other], 0);

        await Until(() => ctx.JSInterop.Invocations["window.nuages.player.loadAndPlay"].Count > 0);
        var url = (string)ctx.JSInterop.Invocations["window.nuages.player.loadAndPlay"].Single().Arguments[0]!;
        Assert.Equal(cache.GetCachedUrl(track.Id), url);
        await player.LoadNextAsync();
        await Until(() => toasts.Contains("Track not downloaded — unavailable offline"));
        Assert.Single(ctx.JSInterop.Invocations["window.nuages.player.loadAndPlay"]);
    }
}
