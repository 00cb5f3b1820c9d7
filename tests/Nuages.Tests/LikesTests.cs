/*
 * Tests track likes, playlists, history and cached download flags through the services and pages
 * that use them, against the test server. SignedInAsync with reset set to false builds a new
 * container over the server state and disk copies left by an earlier one, so the code can be
 * checked as it behaves after a restart. Some tests cut the server off by changing NUAGES_REMOTE
 * and restore it in finally.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Nuages.Components.Pages;
using Nuages.Components.Shared;
using Nuages.Services;

namespace Nuages.Tests;

public class LikesTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// reset=false keeps the server's current data, so a second container sees the edits made
    /// through the first.
    /// </summary>
    private static async Task<ServiceProvider> SignedInAsync(bool reset = true)
    {
        if (reset) Remote.Server.Reset();
        var sp = TestEnv.BuildServices();
        await Remote.SignInAsync(sp);
        return sp;
    }

    /// <summary>
    /// Maps ids to seeded titles in the order given, so expected lists keep that order.
    /// </summary>
    private static string[] Titles(params long[] ids) => ids.Select(id => Remote.Server.Tracks.Single(t => t.Id == id).Title).ToArray();

    /// <summary>The titles the page lists, as cards (grid) or rows (list).</summary>
    private static List<string> Shown<TC>(IRenderedComponent<TC> page) where TC : IComponent =>
        page.FindAll(".track-card__title, .liked-row__title").Select(e => e.TextContent).ToList();

    [Fact]
    public async Task LikedListsTheLikedTracksAndLoadMoreAppendsTheNextPage()
    {
        Remote.Server.Reset();
        using var ctx = TestEnv.NewContext();
        // The likes listing needs the web token, so this sign-in asks for one.
        await Remote.SignInAsync(ctx.Services, webToken: true);
        var page = ctx.Render<Liked>();

        // Likes come 5 a page, newest first; the liked playlist among them makes no row.
        page.WaitForAssertion(() => Assert.Equal(Titles(2008, 2014, 2002, 2011), Shown(page)));
        await page.InvokeAsync(() => page.Find(".feed-loadmore button").Click());
        // The second page adds 2020 and 2015, and with no further page the button disappears.
        page.WaitForAssertion(() => Assert.Equal(Titles(2008, 2014, 2002, 2011, 2020, 2015), Shown(page)));
        Assert.Empty(page.FindAll(".feed-loadmore"));
    }

    [Fact]
    public async Task ToggleReturnsTheConfirmedStateAndTheHeartHoldsAfterARestart()
    {
        using var sp = await SignedInAsync();
        var likes = await TestEnv.LoadedLikesAsync(sp);
        Assert.True(likes.IsLiked(2008));
        Assert.False(likes.IsLiked(2001));

        // The second argument is the state before the toggle, and the result is the new state the
        // server confirmed: liking 2001 gives true, unliking 2008 gives false.
        Assert.True(await likes.ToggleAsync(2001, false, "Ninety on the Nose"));
        Assert.False(await likes.ToggleAsync(2008, true));
        // Already unliked on the server (404): unliked is still the confirmed state.
        Assert.False(await likes.ToggleAsync(2002, true));
        // The server refuses a like of a track it doesn't know: the state stays as it was.
        Assert.False(await likes.ToggleAsync(999_999, false));
        Assert.False(likes.IsLiked(999_999));

        // A new container over the same disk copy and server, standing for a restart.
        using var restarted = await SignedInAsync(reset: false);
        var again = restarted.GetRequiredService<TrackLikeService>();
        Assert.True(again.IsLiked(2001)); // from disk, before the server answers
        await TestEnv.LoadedLikesAsync(restarted);
        Assert.True(again.IsLiked(2001));
        Assert.False(again.IsLiked(2008));
        Assert.False(again.IsLiked(2002));
    }

    [Fact]
    public async Task OfflineLikesAreQueuedKeptOnDiskAndSentWhenTheServerAnswersAgain()
    {
        using var sp = await SignedInAsync();
        var likes = sp.GetRequiredService<TrackLikeService>();
        var remote = Environment.GetEnvironmentVariable("NUAGES_REMOTE");
        try
        {
            // Nothing listens on port 1: every request fails to connect, as it does offline.
            Environment.SetEnvironmentVariable("NUAGES_REMOTE", "http://127.0.0.1:1");
            // With the server unreachable, the toggle still returns the requested state and queues
            // the operation.
            Assert.True(await likes.ToggleAsync(2001, false));
            Assert.False(await likes.ToggleAsync(2008, true));
            Assert.Equal(2, likes.PendingOpsCount);
            Assert.True(likes.IsLiked(2001));
            using var restarted = TestEnv.BuildServices();
            // A new container reads the same two operations back from disk.
            Assert.Equal(2, restarted.GetRequiredService<TrackLikeService>().PendingOpsCount);
        }
        finally
        {
            Environment.SetEnvironmentVariable("NUAGES_REMOTE", remote);
        }

        // Back online, the next toggle sends the queue first.
        Assert.True(await likes.ToggleAsync(2003, false));
        Assert.Equal(0, likes.PendingOpsCount);
        // A fresh container reads the likes from the server, which shows that all three changes
        // arrived.
        using var check = await SignedInAsync(reset: false);
        var server = await TestEnv.LoadedLikesAsync(check);
        Assert.True(server.IsLiked(2001));
        Assert.False(server.IsLiked(2008));
        Assert.True(server.IsLiked(2003));
    }

    [Fact]
    public async Task TheLoadedLikedSetGroundsTheDownloadFlags()
    {
        using var sp = await SignedInAsync();
        var cache = sp.GetRequiredService<CacheService>();
        foreach (var id in new long[] { 2008, 2001 })
        {
            // A minimal track: only the id and title matter for the download.
            var track = new Track(id, "t" + id, null, null, 0, null, null, null, null, null, null, null, null);
            await cache.DownloadAsync(track, new StreamPlaybackInfo($"{Remote.Server.BaseUrl}/media/{id}.mp3"));
            Assert.True(cache.IsCached(id));
        }
        // Marks 2001 as liked although the server's liked set does not hold it.
        cache.SetLikedState(2001, true); // a wrong guess, as a failed resolve leaves it

        // Loading the likes rewrites the flags of the cached downloads from the server's set,
        // which fixes both 2008 and 2001.
        await TestEnv.LoadedLikesAsync(sp);

        Assert.True(cache.GetLikedState(2008));
        Assert.False(cache.GetLikedState(2001));
        // Deleting both downloads keeps them out of later tests.
        cache.RemoveTrack(2008);
        cache.RemoveTrack(2001);
    }

    [Fact]
    public async Task LibraryListsThePlaylistsOpensOneAndPlayAllFillsTheQueue()
    {
        Remote.Server.Reset();
        using var ctx = TestEnv.NewContext();
        await Remote.SignInAsync(ctx.Services);
        // With the disk copy dropped, the first render has nothing until the server answers.
        ctx.Services.GetRequiredService<LibraryService>().FlushDataCache(); // no disk copy: the page waits for the server
        var page = ctx.Render<Library>();

        // The account's own playlists, then the liked ones.
        page.WaitForAssertion(() => Assert.Equal(["Morning Clicks", "Harbor Nights"], Shown(page)));
        await page.InvokeAsync(() => page.Find("[aria-label='Open playlist Morning Clicks']").Click());
        // Opening a playlist shows its tracks in playlist order.
        page.WaitForAssertion(() => Assert.Equal(Titles(2001, 2006, 2003, 2012), Shown(page)));

        await page.InvokeAsync(() => page.Find(".playlist-explorer__play-btn").Click());
        // Play all fills the queue with the playlist's tracks in the same order.
        Assert.Equal([2001L, 2006, 2003, 2012], ctx.Services.GetRequiredService<PlayerService>().Queue.Select(t => t.Id));
        page.WaitForAssertion(() => Assert.Contains(Titles(2001)[0], page.Find(".liked-row--playing").TextContent));
    }

    [Fact]
    public async Task LibraryIsServedFromDiskAndTheRefreshRaisesStateChangedOnlyOnChange()
    {
        using (var sp = await SignedInAsync())
        {
            var lib = sp.GetRequiredService<LibraryService>();
            lib.FlushDataCache();
            await lib.LoadAsync();
            // The edit brings playlist 3001 to five tracks, and the disk copy keeps that count.
            Assert.True(await lib.AddTrackToPlaylistAsync(3001, 2002, "Morning Clicks"));
        }
        // After the reset the server's playlist is back to four tracks, while the disk copy still
        // says five.
        Remote.Server.Reset(); // the server no longer has the edit the disk copy holds

        using (var sp = await SignedInAsync(reset: false))
        {
            var lib = sp.GetRequiredService<LibraryService>();
            // RunContinuationsAsynchronously keeps the waiting test from resuming inside the
            // service's event call.
            var changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            lib.StateChanged += () => changed.TrySetResult();
            await lib.LoadAsync();
            // LoadAsync returns with the disk copy at once, before the refresh from the server.
            Assert.Equal(5, lib.Playlists.First(p => p.Id == 3001).TrackCount);
            await changed.Task.WaitAsync(Wait);
            // The refresh replaces the count and the cached track ids with the server's, and
            // raises StateChanged.
            Assert.Equal(4, lib.Playlists.First(p => p.Id == 3001).TrackCount);
            Assert.Equal(new long[] { 2001, 2006, 2003, 2012 }, lib.GetCachedTrackIds(3001)!);
        }

        // The disk copy now matches the server, so the refresh finds no change and raises nothing
        // within two seconds.
        using (var sp = await SignedInAsync(reset: false))
        {
            var lib = sp.GetRequiredService<LibraryService>();
            var raised = 0;
            lib.StateChanged += () => raised++;
            await lib.LoadAsync();
            Assert.True(lib.IsLoaded);
            await Task.Delay(2000);
            Assert.Equal(0, raised);
        }
    }

    [Fact]
    public async Task PickerAddsAndRemovesATrackAndKeepsTheRowWhenTheServerRefuses()
    {
        Remote.Server.Reset();
        using var ctx = TestEnv.NewContext();
        await Remote.SignInAsync(ctx.Services);
        var lib = ctx.Services.GetRequiredService<LibraryService>();
        var track = new Track(2002, "Straight Twelve", null, null, 0, null, null, null, null, null, null, null, null);
        var picker = ctx.Render<PlaylistPicker>(ps => ps.Add(p => p.Track, track));
        // Rows are matched by text, so each check finds the playlist's current row after every
        // rerender.
        IEnumerable<AngleSharp.Dom.IElement> Row(string title) =>
            picker.FindAll(".picker-row").Where(r => r.TextContent.Contains(title));

        picker.WaitForAssertion(() => Assert.Single(Row("Morning Clicks")), Wait);
        await picker.InvokeAsync(() => Row("Morning Clicks").Single().Click());
        picker.WaitForAssertion(() => Assert.Contains("picker-row--added", Row("Morning Clicks").Single().ClassName), Wait);
        Assert.Contains(2002L, lib.GetCachedTrackIds(3001)!);
        // Four seeded tracks plus the added one make five.
        Assert.Equal(5, lib.Playlists.First(p => p.Id == 3001).TrackCount);

        await picker.InvokeAsync(() => Row("Morning Clicks").Single().Click());
        picker.WaitForAssertion(() => Assert.DoesNotContain("picker-row--added", Row("Morning Clicks").Single().ClassName), Wait);
        picker.WaitForAssertion(() => Assert.DoesNotContain(2002L, lib.GetCachedTrackIds(3001)!), Wait);
        // The playlist is fetched again from the server, which confirms that the removal reached
        // it.
        Assert.DoesNotContain(2002L, (await lib.GetPlaylistAsync(3001, true))!.Tracks!.Select(t => t.Id));

        // Harbor Nights is only liked, not the account's own: the server refuses the edit.
        Assert.False(await lib.AddTrackToPlaylistAsync(3003, 2002, "Harbor Nights"));
        Assert.DoesNotContain(2002L, lib.GetCachedTrackIds(3003)!);
    }

    [Fact]
    public async Task HistoryListsThePlayedTracksAndWithoutAWebTokenSaysSo()
    {
        Remote.Server.Reset();
        using var ctx = TestEnv.NewContext();
        await Remote.SignInAsync(ctx.Services, webToken: true);
        var page = ctx.Render<History>();

        // Last played first, 5 a page.
        page.WaitForAssertion(() => Assert.Equal(Titles(2003, 2008, 2001, 2020, 2002), Shown(page)));
        await page.InvokeAsync(() => page.Find(".feed-loadmore button").Click());
        // The second page adds 2014.
        page.WaitForAssertion(() => Assert.Equal(Titles(2003, 2008, 2001, 2020, 2002, 2014), Shown(page)));

        // Clearing the web token leaves the history page without the session it needs, so it shows
        // a notice instead of rows.
        await ctx.Services.GetRequiredService<AuthService>().SetWebAuthTokenAsync(null);
        var without = ctx.Render<History>();
        without.WaitForAssertion(() => Assert.Contains("Play history requires a SoundCloud session token", without.Markup));
    }
}
