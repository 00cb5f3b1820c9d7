using System.Text.Json;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Nuages.Components.Pages;
using Nuages.Services;

namespace Nuages.Tests;

public class HomeTests
{
    static async Task<ServiceProvider> SignedInAsync()
    {
        Remote.Server.Reset();
        var sp = TestEnv.BuildServices();
        await Remote.SignInAsync(sp);
        return sp;
    }

    /// <summary>Ids of the seeded tracks by the users the account follows, newest first.</summary>
    static List<long> FeedIds() =>
        Remote.Server.Tracks.Where(t => t.User is 1002 or 1003).OrderByDescending(t => t.Created).Select(t => t.Id).ToList();

    [Fact]
    public async Task Feed_rows_load_and_page_and_GoPlus_tracks_get_their_own_row()
    {
        var stream = (await SignedInAsync()).GetRequiredService<StreamService>();
        await stream.LoadAsync();
        await stream.LoadRecentlyPlayedAsync();
        await stream.LoadRecommendedAsync();

        // The feed serves 8 a page. Northern Ferry (SNIP) leaves the main feed for the GO+ row; every other track stays, once.
        Assert.Equal([2014], stream.GoTracks.Select(t => t.Id));
        Assert.Equal(FeedIds().Take(8).Where(id => id != 2014), stream.Tracks.Select(t => t.Id));
        Assert.True(stream.HasMore);
        await stream.LoadMoreAsync();
        Assert.Equal(FeedIds().Where(id => id != 2014), stream.Tracks.Select(t => t.Id));
        Assert.Equal([2014], stream.GoTracks.Select(t => t.Id));
        Assert.False(stream.HasMore);
        // History pages by 5: the row holds the first page.
        Assert.Equal([2003, 2008, 2001, 2020, 2002], stream.RecentlyPlayed.Select(t => t.Id));
        Assert.NotEmpty(stream.Recommended);
        Assert.DoesNotContain(stream.Recommended, t => t.Id == 2003);
    }

    [Fact]
    public async Task Rows_come_back_from_the_snapshot_when_the_server_is_out_of_reach()
    {
        var first = (await SignedInAsync()).GetRequiredService<StreamService>();
        await first.LoadAsync();
        await first.LoadRecentlyPlayedAsync();
        await first.LoadRecommendedAsync();
        // The snapshot is written half a second after the last change.
        await Task.Delay(1200);

        var stream = (await SignedInAsync()).GetRequiredService<StreamService>();
        var url = Environment.GetEnvironmentVariable("NUAGES_REMOTE");
        Environment.SetEnvironmentVariable("NUAGES_REMOTE", "http://127.0.0.1:9");
        try
        {
            await Assert.ThrowsAnyAsync<HttpRequestException>(stream.LoadAsync);
            await stream.LoadRecentlyPlayedAsync();
            await stream.LoadRecommendedAsync();
        }
        finally { Environment.SetEnvironmentVariable("NUAGES_REMOTE", url); }
        Assert.Equal(first.RecentlyPlayed.Select(t => t.Id), stream.RecentlyPlayed.Select(t => t.Id));
        Assert.Equal(first.Recommended.Select(t => t.Id), stream.Recommended.Select(t => t.Id));
    }

    [Fact]
    public async Task Search_lists_matching_feed_tracks_first_then_pages_without_repeats()
    {
        var sp = await SignedInAsync();
        var search = sp.GetRequiredService<SearchService>();
        // Feed tracks as the page hands them over: the same track may sit in two rows.
        var corpus = new[] { 2018L, 2009, 2018, 2021 }.Select(id => new Track(id, Remote.Server.Tracks.Single(t => t.Id == id).Title,
            null, null, 0, "track", null, null, null, null, null, null, null)).ToList();

        await search.SearchAsync("ti", corpus);
        // "Tidal Clock" and "Low Tide" match; "Night Swim" does not.
        Assert.Equal([2018, 2009], search.Results.Take(2).Select(t => t.Id));
        Assert.True(search.HasMore);
        while (search.HasMore) await search.LoadMoreAsync();
        var expected = Remote.Server.Tracks.Where(t => t.Policy != "BLOCK" && (t.Title.Contains("ti", StringComparison.OrdinalIgnoreCase)
            || Remote.Server.Users.Any(u => u.Id == t.User && (u.Username + " " + u.FullName).Contains("ti", StringComparison.OrdinalIgnoreCase))));
        Assert.Equal(expected.Select(t => t.Id).Order(), search.Results.Select(t => t.Id).Order());

        await search.SearchAsync("zzz-nothing", []);
        Assert.Empty(search.Results);
        Assert.False(search.HasMore);

        await search.SearchPlaylistsAsync("harbor");
        Assert.Equal([3003], search.PlaylistResults.Select(p => p.Id));
        Assert.False(search.HasMorePlaylists);
    }

    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Profile_falls_back_to_v1_when_v2_refuses()
    {
        using var ctx = TestEnv.NewContext();
        await Remote.SignInAsync(TestEnv.BuildServices());
        // A web token the server no longer accepts: every v2 call answers 401.
        await AppStorage.SetAsync("auth_web_token", "2-expired");
        await ctx.Services.GetRequiredService<AuthService>().InitializeAsync();

        var page = ctx.Render<Profile>(p => p.Add(x => x.UserId, 1003));
        page.WaitForAssertion(() => Assert.Equal("Harbor Lights", page.Find(".profile-username").TextContent), Wait);
        page.WaitForAssertion(() => Assert.Equal(Remote.Server.Tracks.Count(t => t.User == 1003), page.FindAll(".liked-row").Count), Wait);
        AppStorage.Remove("auth_web_token");
    }

    [Fact]
    public async Task Unfollow_answered_404_still_shows_not_following_and_follow_holds()
    {
        using var ctx = TestEnv.NewContext();
        Remote.Server.Reset();
        await Remote.SignInAsync(ctx.Services);
        var page = ctx.Render<Profile>(p => p.Add(x => x.UserId, 1002));
        page.WaitForAssertion(() => Assert.Contains("Following", page.Find(".profile-follow-btn").TextContent), Wait);

        // Unfollowed meanwhile (from another device): the DELETE answers 404.
        var auth = ctx.Services.GetRequiredService<AuthService>();
        using (var req = await auth.BuildApiRequestAsync("https://api.soundcloud.com/me/followings/1002", HttpMethod.Delete))
            (await SharedHttp.Api.SendAsync(req)).EnsureSuccessStatusCode();
        await page.InvokeAsync(() => page.Find(".profile-follow-btn").Click());
        page.WaitForAssertion(() => Assert.Equal("Follow", page.Find(".profile-follow-btn").TextContent.Trim()), Wait);

        await page.InvokeAsync(() => page.Find(".profile-follow-btn").Click());
        page.WaitForAssertion(() => Assert.Contains("Following", page.Find(".profile-follow-btn").TextContent), Wait);
        var reloaded = ctx.Render<Profile>(p => p.Add(x => x.UserId, 1002));
        reloaded.WaitForAssertion(() => Assert.Contains("Following", reloaded.Find(".profile-follow-btn").TextContent), Wait);
    }

    sealed class Viewport(int w, int h) : IJSRuntime
    {
        public ValueTask<T> InvokeAsync<T>(string id, object?[]? args) =>
            ValueTask.FromResult(JsonSerializer.Deserialize<T>($"{{\"w\":{w},\"h\":{h}}}", JsonSerializerOptions.Web)!);
        public ValueTask<T> InvokeAsync<T>(string id, CancellationToken ct, object?[]? args) => InvokeAsync<T>(id, args);
    }

    [Fact]
    public async Task Artwork_size_follows_the_quality_choice()
    {
        var quality = TestEnv.BuildServices().GetRequiredService<ImagesQualityService>();
        const string art = "http://h/img/artworks-7-large.jpg?v=1";
        string? Sizes() => $"{quality.ResizeUrl(art, ImageContext.Thumbnail)} {quality.ResizeUrl(art, ImageContext.Hero)}";

        quality.Mode = ImagesQuality.Small;
        Assert.Equal("http://h/img/artworks-7-large.jpg?v=1 http://h/img/artworks-7-t300x300.jpg?v=1", Sizes());
        quality.Mode = ImagesQuality.Large;
        Assert.Equal("http://h/img/artworks-7-t500x500.jpg?v=1 http://h/img/artworks-7-original.jpg?v=1", Sizes());
        // The choice is kept for the next run.
        Assert.Equal(ImagesQuality.Large, TestEnv.BuildServices().GetRequiredService<ImagesQualityService>().Mode);

        quality.Mode = ImagesQuality.Auto;
        await quality.InitializeAsync(new Viewport(800, 600));
        Assert.Equal(ImagesQuality.Small, quality.EffectiveSize);
        await quality.InitializeAsync(new Viewport(1280, 800));
        Assert.Equal(ImagesQuality.Medium, quality.GetAutoSize());
        Assert.Equal("http://h/img/artworks-7-t300x300.jpg?v=1 http://h/img/artworks-7-t500x500.jpg?v=1", Sizes());
        Assert.Null(quality.ResizeUrl(null, ImageContext.Hero));
        Assert.Equal("http://h/a.png", quality.ResizeUrl("http://h/a.png", ImageContext.Hero));
    }
}
