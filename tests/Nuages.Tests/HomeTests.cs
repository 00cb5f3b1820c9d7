/*
 * Drives the Home, Search and Profile pages and the services behind them against the test server
 * reached through Remote, rendering components with bUnit and comparing what they list with the
 * server's seeded tracks. Most tests reset the server, sign in on a fresh container, render a page
 * and then poll its markup with WaitForAssertion, because every load is asynchronous. Some tests
 * point NUAGES_REMOTE at a local port so requests fail, and restore it in finally.
 * Remote.Server.Hold keeps the server's answers back until the delegate it returns is called, so
 * tests can act while requests are still in flight.
 */
using System.Text.Json;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Nuages.Components.Pages;
using Nuages.Services;

namespace Nuages.Tests;

public class HomeTests
{
    /// <summary>
    /// Resets the server's seeded data first, then signs a new container in, so each caller starts
    /// from the same account state.
    /// </summary>
    static async Task<ServiceProvider> SignedInAsync()
    {
        Remote.Server.Reset();
        // A fresh container per call: state it keeps in memory is not shared with a container
        // built earlier.
        var sp = TestEnv.BuildServices();
        await Remote.SignInAsync(sp);
        return sp;
    }

    /// <summary>Ids of the seeded tracks by the users the account follows, newest first.</summary>
    static List<long> FeedIds() =>
        Remote.Server.Tracks.Where(t => t.User is 1002 or 1003).OrderByDescending(t => t.Created).Select(t => t.Id).ToList();

    /// <summary>
    /// Single throws when the id is not seeded, so a wrong id in an expectation fails loudly and is
    /// never skipped.
    /// </summary>
    static string Title(long id) => Remote.Server.Tracks.Single(t => t.Id == id).Title;

    /// <summary>The card titles in the page's section whose heading holds <paramref name="heading"/>.</summary>
    static List<string> Cards<TC>(IRenderedComponent<TC> page, string heading) where TC : IComponent =>
        page.FindAll(".feed-section").Single(s => s.QuerySelector(".feed-section__title")!.TextContent.Contains(heading))
            .QuerySelectorAll(".track-card__title").Select(e => e.TextContent).ToList();

    [Fact]
    public async Task Home_shows_the_rows_from_the_feed_and_Load_more_pages_it()
    {
        // The reset comes before the context is built, so the page loads from freshly seeded data.
        Remote.Server.Reset();
        using var ctx = TestEnv.NewContext();
        await Remote.SignInAsync(ctx.Services);
        var page = ctx.Render<Home>();

        // History pages by 5: the row holds the first page. Recommendations are related to its first track.
        page.WaitForAssertion(() => Assert.Equal(new long[] { 2003, 2008, 2001, 2020, 2002 }.Select(Title), Cards(page, "Recently Played")));
        Assert.NotEmpty(Cards(page, "Recommended"));
        // The row is built from tracks related to the first history track, and that track itself
        // is left out.
        Assert.DoesNotContain(Title(2003), Cards(page, "Recommended"));
        // The feed serves 8 a page. Northern Ferry (SNIP) leaves the main feed for the GO+ row; every other track stays, once.
        Assert.Equal([Title(2014)], Cards(page, "Exclusive"));
        // The first feed page is the 8 newest followed tracks. Any of them that is 2014 is
        // dropped, because it shows in Exclusive instead. If 2014 is not among the eight, the
        // Where removes nothing.
        Assert.Equal(FeedIds().Take(8).Where(id => id != 2014).Select(Title), Cards(page, "Following"));
        // The click goes through InvokeAsync so its handler runs on the renderer's dispatcher.
        await page.InvokeAsync(() => page.Find(".feed-loadmore button").Click());
        // After the second page the row holds every followed track except 2014, each once and in
        // feed order.
        page.WaitForAssertion(() => Assert.Equal(FeedIds().Where(id => id != 2014).Select(Title), Cards(page, "Following")));
        Assert.Equal([Title(2014)], Cards(page, "Exclusive"));
        // The button is gone once the feed has no further page.
        Assert.Empty(page.FindAll(".feed-loadmore"));
    }

    [Fact]
    public async Task Rows_come_back_from_the_snapshot_when_the_server_is_out_of_reach()
    {
        // The first container loads all three rows while the server answers, so it can write the
        // snapshot the second container reads.
        var first = (await SignedInAsync()).GetRequiredService<StreamService>();
        await first.LoadAsync();
        await first.LoadRecentlyPlayedAsync();
        await first.LoadRecommendedAsync();
        // The snapshot is written half a second after the last change.
        await Task.Delay(1200);

        // The second container signs in against a reset server, then has its server cut off below,
        // so its rows can only come from the snapshot.
        var stream = (await SignedInAsync()).GetRequiredService<StreamService>();
        var url = Environment.GetEnvironmentVariable("NUAGES_REMOTE");
        // Every request from this point fails to connect. The old value is put back in finally so
        // later tests reach the server again.
        Environment.SetEnvironmentVariable("NUAGES_REMOTE", "http://127.0.0.1:9");
        try
        {
            // The main feed passes the HttpRequestException to its caller, while the two row
            // loaders below return normally.
            await Assert.ThrowsAnyAsync<HttpRequestException>(stream.LoadAsync);
            await stream.LoadRecentlyPlayedAsync();
            await stream.LoadRecommendedAsync();
        }
        finally { Environment.SetEnvironmentVariable("NUAGES_REMOTE", url); }
        // Compared in order by id: the rows must match the first container's rows exactly, not
        // just hold the same tracks.
        Assert.Equal(first.RecentlyPlayed.Select(t => t.Id), stream.RecentlyPlayed.Select(t => t.Id));
        Assert.Equal(first.Recommended.Select(t => t.Id), stream.Recommended.Select(t => t.Id));
    }

    [Fact]
    public async Task Search_lists_the_feed_matches_first_then_pages_and_the_Playlists_chip_lists_playlists()
    {
        Remote.Server.Reset();
        using var ctx = TestEnv.NewContext();
        await Remote.SignInAsync(ctx.Services);
        // The feeds Home has loaded: the page searches them first.
        var stream = ctx.Services.GetRequiredService<StreamService>();
        // Loading the feed and history here gives the search page local matches to put ahead of
        // the server's.
        await stream.LoadAsync();
        await stream.LoadRecentlyPlayedAsync();
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        // Navigating before the render lets the page read q=on from the query string when it first
        // loads.
        nav.NavigateTo("/search?q=on");
        var page = ctx.Render<Search>();

        // Four on the Floor and Ninety on the Nose were played lately; the server's matches follow, 10 a page, none twice.
        page.WaitForAssertion(() => Assert.Equal([Title(2003), Title(2001)], Cards(page, "Results").Take(2)));
        await page.InvokeAsync(() => page.Find(".feed-loadmore button").Click());
        // Every track not under the BLOCK policy whose title, username or full name contains "on"
        // in any case. Both sides are sorted before comparing, so page order does not matter, but
        // a track listed twice or missing fails the check.
        var expected = Remote.Server.Tracks.Where(t => t.Policy != "BLOCK" && Remote.Server.Users.Any(u => u.Id == t.User
            && $"{t.Title} {u.Username} {u.FullName}".Contains("on", StringComparison.OrdinalIgnoreCase))).Select(t => t.Title);
        page.WaitForAssertion(() => Assert.Equal(expected.Order(), Cards(page, "Results").Order()));
        // With every match shown there is no next page, so the Load more button must be gone.
        Assert.Empty(page.FindAll(".feed-loadmore"));

        // The chip switches the result list to playlists, which render as library titles instead
        // of cards.
        await page.InvokeAsync(() => page.FindAll(".filter-chip").Single(c => c.TextContent == "Playlists").Click());
        page.WaitForAssertion(() => Assert.Equal(["Lab Sessions", "Harbor Nights"], page.FindAll(".library-title").Select(e => e.TextContent)));
        // Changing the query through navigation alone must make the page search again and show its
        // empty-result text.
        nav.NavigateTo("/search?q=zzz-nothing");
        page.WaitForAssertion(() => Assert.Contains("No results for \"zzz-nothing\"", page.Markup));
    }

    /// <summary>
    /// Explicit timeout for waits on server round trips and fallbacks, which can take longer than
    /// the default.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Profile_falls_back_to_v1_when_v2_refuses()
    {
        using var ctx = TestEnv.NewContext();
        // Signs in through a separate container. The ctx container's AuthService then re-reads
        // storage in InitializeAsync, so the replaced web token is in force before the page
        // renders.
        await Remote.SignInAsync(TestEnv.BuildServices());
        // A web token the server no longer accepts: every v2 call answers 401.
        await AppStorage.SetAsync("auth_web_token", "2-expired");
        await ctx.Services.GetRequiredService<AuthService>().InitializeAsync();

        var page = ctx.Render<Profile>(p => p.Add(x => x.UserId, 1003));
        // The username shows even though every v2 call is refused, so the profile must have come
        // through v1.
        page.WaitForAssertion(() => Assert.Equal("Harbor Lights", page.Find(".profile-username").TextContent), Wait);
        // One row per seeded track of user 1003, all loaded through the fallback.
        page.WaitForAssertion(() => Assert.Equal(Remote.Server.Tracks.Count(t => t.User == 1003), page.FindAll(".liked-row").Count), Wait);
        // Clears the expired token so later tests do not start with it.
        AppStorage.Remove("auth_web_token");
    }

    [Fact]
    public async Task Unfollow_answered_404_still_shows_not_following_and_follow_holds()
    {
        using var ctx = TestEnv.NewContext();
        Remote.Server.Reset();
        await Remote.SignInAsync(ctx.Services);
        var page = ctx.Render<Profile>(p => p.Add(x => x.UserId, 1002));
        // The account follows 1002 in the seeded data, so the button first reads Following.
        page.WaitForAssertion(() => Assert.Contains("Following", page.Find(".profile-follow-btn").TextContent), Wait);

        // Unfollowed meanwhile (from another device): the DELETE answers 404.
        var auth = ctx.Services.GetRequiredService<AuthService>();
        // The DELETE goes straight to the server, bypassing the page, so the page still shows
        // Following while the server no longer has the follow. EnsureSuccessStatusCode makes this
        // setup step fail loudly if the server refuses it.
        using (var req = await auth.BuildApiRequestAsync("https://api.soundcloud.com/me/followings/1002", HttpMethod.Delete))
            (await SharedHttp.Api.SendAsync(req)).EnsureSuccessStatusCode();
        // The page's own unfollow now gets a 404, and must still settle on Follow.
        await page.InvokeAsync(() => page.Find(".profile-follow-btn").Click());
        page.WaitForAssertion(() => Assert.Equal("Follow", page.Find(".profile-follow-btn").TextContent.Trim()), Wait);

        // Following again must stick, both on this page and on a freshly rendered one that asks
        // the server.
        await page.InvokeAsync(() => page.Find(".profile-follow-btn").Click());
        page.WaitForAssertion(() => Assert.Contains("Following", page.Find(".profile-follow-btn").TextContent), Wait);
        var reloaded = ctx.Render<Profile>(p => p.Add(x => x.UserId, 1002));
        reloaded.WaitForAssertion(() => Assert.Contains("Following", reloaded.Find(".profile-follow-btn").TextContent), Wait);
    }

    [Fact]
    public async Task Profile_tabs_load_once_and_a_left_profiles_late_pages_stay_out()
    {
        using var ctx = TestEnv.NewContext();
        Remote.Server.Reset();
        await Remote.SignInAsync(ctx.Services);
        // The liked set is loaded before the render, because the My Likes tab lists from it.
        await TestEnv.LoadedLikesAsync(ctx.Services);
        var page = ctx.Render<Profile>(p => p.Add(x => x.UserId, 1002));
        page.WaitForAssertion(() => Assert.Equal("Ostinato Lab", page.Find(".profile-username").TextContent), Wait);
        // Clicks the tab whose text contains the name, through the dispatcher.
        Task Tab(string name) => page.InvokeAsync(() => page.FindAll(".profile-tab").Single(t => t.TextContent.Contains(name)).Click());

        // My Likes left and opened again while its scan waits for the server: one scan, each liked track once.
        var release = Remote.Server.Hold();
        try { await Tab("My Likes"); await Tab("Tracks"); await Tab("My Likes"); }
        finally { release(); }
        // Each liked track shows exactly once, so reopening the tab did not start a second scan
        // that appended the same rows again.
        page.WaitForAssertion(() => Assert.Equal([Title(2015), Title(2002)], page.FindAll(".liked-row__title").Select(e => e.TextContent)), Wait);

        // Playlists asked for, then another profile opened, while the server waits: none of Ostinato Lab's lands there.
        release = Remote.Server.Hold();
        // Switches the same component to user 1004 while the playlists request for 1002 is still
        // held.
        try { await Tab("Playlists"); page.Render(p => p.Add(x => x.UserId, 1004)); }
        finally { release(); }
        page.WaitForAssertion(() => Assert.Equal("quiet_static", page.Find(".profile-username").TextContent), Wait);
        await Tab("Playlists");
        // The new profile's tab is empty, so the late page for the previous profile was dropped
        // and did not land here.
        page.WaitForAssertion(() => Assert.Contains("No playlists yet.", page.Markup), Wait);
    }

    /// <summary>
    /// Fake JS runtime: every call, whatever its identifier, returns the given width and height as
    /// JSON deserialized into the type the caller asks for. The Web options match property names
    /// without regard to case.
    /// </summary>
    sealed class Viewport(int w, int h) : IJSRuntime
    {
        public ValueTask<T> InvokeAsync<T>(string id, object?[]? args) =>
            ValueTask.FromResult(JsonSerializer.Deserialize<T>($"{{\"w\":{w},\"h\":{h}}}", JsonSerializerOptions.Web)!);
        /// <summary>
        /// The overload that takes a cancellation token ignores the token and answers the same way.
        /// </summary>
        public ValueTask<T> InvokeAsync<T>(string id, CancellationToken ct, object?[]? args) => InvokeAsync<T>(id, args);
    }

    [Fact]
    public async Task Artwork_size_follows_the_quality_choice()
    {
        var quality = TestEnv.BuildServices().GetRequiredService<ImagesQualityService>();
        const string art = "http://h/img/artworks-7-large.jpg?v=1";
        // The thumbnail and hero URLs for the same artwork, joined so one assertion checks both
        // sizes.
        string? Sizes() => $"{quality.ResizeUrl(art, ImageContext.Thumbnail)} {quality.ResizeUrl(art, ImageContext.Hero)}";

        quality.Mode = ImagesQuality.Small;
        // Small: the thumbnail keeps the large size it was given and the hero becomes t300x300.
        // The query string is carried over unchanged.
        Assert.Equal("http://h/img/artworks-7-large.jpg?v=1 http://h/img/artworks-7-t300x300.jpg?v=1", Sizes());
        quality.Mode = ImagesQuality.Large;
        // Large: the thumbnail becomes t500x500 and the hero becomes original.
        Assert.Equal("http://h/img/artworks-7-t500x500.jpg?v=1 http://h/img/artworks-7-original.jpg?v=1", Sizes());
        // The choice is kept for the next run.
        Assert.Equal(ImagesQuality.Large, TestEnv.BuildServices().GetRequiredService<ImagesQualityService>().Mode);

        quality.Mode = ImagesQuality.Auto;
        // Auto at 800×600 resolves to Small.
        await quality.InitializeAsync(new Viewport(800, 600));
        Assert.Equal(ImagesQuality.Small, quality.EffectiveSize);
        // At 1280×800 it resolves to Medium, which gives a t300x300 thumbnail and a t500x500 hero.
        await quality.InitializeAsync(new Viewport(1280, 800));
        Assert.Equal(ImagesQuality.Medium, quality.GetAutoSize());
        Assert.Equal("http://h/img/artworks-7-t300x300.jpg?v=1 http://h/img/artworks-7-t500x500.jpg?v=1", Sizes());
        Assert.Null(quality.ResizeUrl(null, ImageContext.Hero));
        // A URL without a size suffix comes back as given.
        Assert.Equal("http://h/a.png", quality.ResizeUrl("http://h/a.png", ImageContext.Hero));
    }
}
