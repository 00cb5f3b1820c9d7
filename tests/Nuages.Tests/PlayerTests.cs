/*
 * Tests PlayerService's queue editing, DRM skipping and stream choice, and the PlayerBar and Queue
 * components that drive it. Queue tests use tracks from T, whose single transcoding's protocol
 * decides whether a track counts as encrypted. Stream tests sign in to the server from Remote and
 * ask GetStreamUrlAsync for seeded ids under each AudioQuality. Component tests render the bar in
 * a bUnit context and act through clicks and the bar's callbacks. They then check the recorded
 * window.nuages.player calls and the resulting queue. SkipDrm, AudioQuality and the GoPlus grant
 * are reset in finally blocks.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Nuages.Components.Layout;
using Nuages.Services;

namespace Nuages.Tests;

public class PlayerTests
{
    /// <summary>
    /// A 60 s track titled "Track {id}" by "someone", with one mp3_128 transcoding. Passing
    /// "ctr-encrypted-hls" as the protocol marks it as DRM for the skip and failure tests.
    /// </summary>
    private static Track T(long id, string? protocol = "progressive") =>
        new(id, $"Track {id}", new TrackUser(1, "someone", null), null, 60_000, "track", null, null, null, "ALLOW", null,
            new TrackMedia([new Transcoding("u", "mp3_128", false, "sq", new TrackFormat(protocol, "audio/mpeg"))]), null);

    /// <summary>
    /// Queue ids in order, for comparing with collection literals.
    /// </summary>
    private static List<long> Ids(PlayerService p) => p.Queue.Select(t => t.Id).ToList();

    [Fact]
    public async Task PlayNextGoesRightAfterTheCurrentTrackAndAddToQueueTakesATrackOnce()
    {
        var p = TestEnv.BuildServices().GetRequiredService<PlayerService>();
        var list = Enumerable.Range(1, 5).Select(i => T(i)).ToList();
        // Tracks 1 to 5 queued, starting at index 2 (track 3).
        await p.LoadTrackAsync(list[2], list, 2);

        // An already-queued track is moved there.
        p.PlayNext(T(9));
        p.PlayNext(list[4]);
        // T(9) goes right after 3, giving [1,2,3,9,4,5]. Then 5 is taken from its place and put
        // after 3, ahead of 9, leaving [1,2,3,5,9,4].
        Assert.Equal([1, 2, 3, 5, 9, 4], Ids(p));

        // A second T(7), a new instance with the same id, is refused with false.
        Assert.True(p.AddToQueue(T(7)));
        Assert.False(p.AddToQueue(T(7)));
        // The additions leave the current index and track alone and put 7 at the end.
        Assert.Equal((2, 3L, 7L), (p.QueueIndex, p.CurrentTrack!.Id, p.Queue[^1].Id));
    }

    [Fact]
    public async Task NextSkipsDrmTracksWhenAsked()
    {
        var p = TestEnv.BuildServices().GetRequiredService<PlayerService>();
        var list = new List<Track> { T(1), T(2), T(3, "ctr-encrypted-hls"), T(4) };
        // Starts at track 2; the next one is the encrypted track 3.
        await p.LoadTrackAsync(list[1], list, 1);

        // Without SkipDrm, next lands on track 3 and the player flags audio effects as
        // unavailable.
        await p.LoadNextAsync();
        Assert.True(p.AudioFxUnavailable);
        try
        {
            // With SkipDrm on, going back to index 1 and on again passes over 3 to 4, and the flag
            // clears.
            p.SkipDrm = true;
            await p.PlayAtIndexAsync(1);
            await p.LoadNextAsync();
            Assert.Equal(4, p.CurrentTrack!.Id);
            Assert.False(p.AudioFxUnavailable);
        }
        finally { p.SkipDrm = false; }
    }

    /// <summary>
    /// Fresh services signed in with the default one-hour token, for tests that need authenticated
    /// stream lookups.
    /// </summary>
    private static async Task<PlayerService> SignedInAsync()
    {
        var sp = TestEnv.BuildServices();
        await Remote.SignInAsync(sp);
        return sp.GetRequiredService<PlayerService>();
    }

    [Fact]
    public async Task StreamFollowsTheAudioQualityAndFallsBackWhenThePresetIsMissing()
    {
        var p = await SignedInAsync();
        // Sets the quality, then returns the stream URL. The ! turns a null result into a
        // NullReferenceException rather than a failed assertion.
        async Task<string> Url(AudioQuality q, long id, bool download = false)
        {
            p.AudioQuality = q;
            return (await p.GetStreamUrlAsync(id, downloadRequested: download))!.Url;
        }
        try
        {
            // 2018 has every rendition; 2001 MP3 only (single file and HLS); 2003 the single MP3 file.
            Assert.Contains("/2018/aac_160/", await Url(AudioQuality.Auto, 2018));
            Assert.Contains("/2018/opus_64/", await Url(AudioQuality.DataSaver, 2018));
            Assert.Contains("/2018/aac_96/", await Url(AudioQuality.Aac96, 2018));
            Assert.Contains("/2018/mp3_128/", await Url(AudioQuality.Mp3_128, 2018));
            // A download request at MP3 128 gets the single-file URL rather than the mp3_128
            // rendition.
            Assert.EndsWith("/2018.mp3", await Url(AudioQuality.Mp3_128, 2018, download: true));
            // 2001 has no AAC, so an AAC 160 request falls back to its MP3 rendition.
            Assert.Contains("/2001/mp3_128/", await Url(AudioQuality.Aac160, 2001));
            // 2003 has only the single file, so even Data Saver gets it.
            Assert.EndsWith("/2003.mp3", await Url(AudioQuality.DataSaver, 2003));
        }
        finally { p.AudioQuality = AudioQuality.Auto; }
    }

    [Fact]
    public async Task GoPlusTrackGivesThePreviewToAFreeAccount()
    {
        var p = await SignedInAsync();
        // A free account gets the preview of 2014, and the grant gets the full file. The grant is
        // withdrawn in finally so later tests see a free account.
        Assert.EndsWith("/2014/preview.mp3", (await p.GetStreamUrlAsync(2014))!.Url);
        Remote.Server.GrantGoPlus();
        try { Assert.EndsWith("/2014.mp3", (await p.GetStreamUrlAsync(2014))!.Url); }
        finally { Remote.Server.GrantGoPlus(false); }
    }

    [Fact]
    public async Task BlockedTrackThrowsTheMessageOrGivesNull()
    {
        var p = await SignedInAsync();
        // Blocked 2016 throws with a message about availability. With signalFailure false, the
        // same lookup returns null instead.
        var ex = await Assert.ThrowsAsync<StreamUnavailableException>(() => p.GetStreamUrlAsync(2016));
        Assert.Contains("available", ex.Message);
        Assert.Null(await p.GetStreamUrlAsync(2016, signalFailure: false));
    }

    [Fact]
    public async Task FullDrmTrackGivesItsLicenseUnlessSkippedOrDownloaded()
    {
        var p = await SignedInAsync();
        // 2015 comes back with the encrypted protocol and a license token. The call with the flags
        // false and true returns null, and so does any lookup with SkipDrm on.
        var info = await p.GetStreamUrlAsync(2015);
        Assert.Equal("ctr-encrypted-hls", info!.Protocol);
        Assert.False(string.IsNullOrEmpty(info.LicenseAuthToken));
        Assert.Null(await p.GetStreamUrlAsync(2015, false, true));
        p.SkipDrm = true;
        try { Assert.Null(await p.GetStreamUrlAsync(2015)); }
        finally { p.SkipDrm = false; }
    }

    // The bar as the layout hosts it, signed in to the stand-in, with the web player's calls recorded.
    private static async Task<(BunitContext Ctx, PlayerService Player, IRenderedComponent<PlayerBar> Bar)> BarAsync()
    {
        var ctx = TestEnv.NewContext();
        // Sets the result of the bar's online-status call so it reads as online.
        ctx.JSInterop.Setup<bool>("nuages.onlineStatus.isOnline").SetResult(true);
        await Remote.SignInAsync(ctx.Services);
        return (ctx, ctx.Services.GetRequiredService<PlayerService>(), ctx.Render<PlayerBar>());
    }

    /// <summary>
    /// Argument lists of every recorded call to window.nuages.player.&lt;fn&gt;, in call order.
    /// </summary>
    private static List<object?[]> Js(BunitContext ctx, string fn) =>
        ctx.JSInterop.Invocations.Where(i => i.Identifier == "window.nuages.player." + fn).Select(i => i.Arguments.ToArray()).ToList();

    /// <summary>
    /// Clicks the i-th match inside the renderer's dispatcher, so state changes and rerenders
    /// happen as they would in the app.
    /// </summary>
    private static Task Click<TC>(IRenderedComponent<TC> c, string selector, int i = 0) where TC : IComponent =>
        c.InvokeAsync(() => c.FindAll(selector)[i].Click());

    [Fact]
    public async Task PlayingFromAListFillsTheBarAndTheQueueAndTheBarPausesSeeksSkipsAndSetsTheVolume()
    {
        var (ctx, player, bar) = await BarAsync();
        // BarAsync hands over the context, so the test disposes it.
        await using var _ = ctx;
        var list = new List<Track> { T(2001), T(2003), T(2018) };
        await bar.InvokeAsync(() => player.LoadTrackAsync(list[1], list, 1));
        bar.WaitForAssertion(() => Assert.Single(Js(ctx, "loadAndPlay")));
        Assert.Equal("Track 2003", bar.Find(".pb-title").TextContent);
        Assert.Equal("someone", bar.Find(".pb-artist").TextContent);
        // T's 60 000 ms shows as 1:00.
        Assert.Equal("1:00", bar.Find("#pb-time-dur").TextContent);
        Assert.Equal([2001L, 2003, 2018], Ids(player));

        // Tells the bar it is playing at 30 s of 60, so the play button pauses and the skips start
        // from 30.
        await bar.InvokeAsync(() => { bar.Instance.OnPlaybackChanged(true); bar.Instance.OnTimeUpdate(30, 60); });
        await Click(bar, ".pb-btn--play");
        Assert.Single(Js(ctx, "pause"));
        await Click(bar, "[aria-label='Rewind 10 seconds']");
        await Click(bar, "[aria-label='Forward 10 seconds']");
        await bar.InvokeAsync(() => bar.Find("#pb-slider").Change("45"));
        // Rewind takes 30 to 20. Forward starts from the 20 the bar now holds and gives 30, and
        // the slider sends 45 as is.
        Assert.Equal([20.0, 30.0, 45.0], Js(ctx, "seek").Select(a => Convert.ToDouble(a[0])));
        await bar.InvokeAsync(() => bar.Find(".pb-vol-slider").Input("0.5"));
        Assert.Equal(0.5, Convert.ToDouble(Js(ctx, "setVolume").Last()[0]));

        // Previous restarts the track past 3 s, else goes back; the end of a track plays the next one.
        await Click(bar, "[aria-label='Previous track']");
        // At 30 s, past 3 s, Previous stays on 2003 and seeks to 0.
        Assert.Equal((2003L, 0.0), (player.CurrentTrack!.Id, Convert.ToDouble(Js(ctx, "seek").Last()[0])));
        // At 1 s, Previous goes back to 2001 instead and loads it.
        await bar.InvokeAsync(() => bar.Instance.OnTimeUpdate(1, 60));
        await Click(bar, "[aria-label='Previous track']");
        Assert.Equal(2001, player.CurrentTrack!.Id);
        bar.WaitForAssertion(() => Assert.Equal(2, Js(ctx, "loadAndPlay").Count));
        // OnEnded plays the next track, 2003, as the third load.
        await bar.InvokeAsync(bar.Instance.OnEnded);
        bar.WaitForAssertion(() => Assert.Equal(3, Js(ctx, "loadAndPlay").Count));
        Assert.Equal(2003, player.CurrentTrack!.Id);
        await Click(bar, "[aria-label='Next track']");
        Assert.Equal(2018, player.CurrentTrack!.Id);

        // The artist link goes to the user page for the artist's id, 1 from T.
        await Click(bar, ".pb-artist");
        Assert.EndsWith("/user/1", ctx.Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public async Task QueuePanelAndPageJumpMoveRemoveAndClear()
    {
        var (ctx, player, bar) = await BarAsync();
        await using var _ = ctx;
        var list = new List<Track> { T(2001), T(2003), T(2018), T(2019) };
        await bar.InvokeAsync(() => player.LoadTrackAsync(list[0], list, 0));
        bar.WaitForAssertion(() => Assert.Single(Js(ctx, "loadAndPlay")));
        // Opens the queue panel.
        await Click(bar, ".pb-queue-btn");
        await Click(bar, ".queue-item__move[title='Move down']", 0); // 2003 below 2018
        await Click(bar, ".queue-item__remove", 2);                  // 2019
        // The button indexes skip 2001: the first move-down button belongs to 2003 and the third
        // remove button to 2019.
        Assert.Equal([2001L, 2018, 2003], Ids(player));
        // Items include 2001, so index 1 is 2018, which now plays.
        await Click(bar, ".queue-item", 1);
        bar.WaitForAssertion(() => Assert.Equal(2, Js(ctx, "loadAndPlay").Count));
        Assert.Equal(2018, player.CurrentTrack!.Id);

        // The current track keeps playing wherever moves and removals put it.
        var page = ctx.Render<Nuages.Components.Pages.Queue>();
        page.WaitForElements(".queue-page-item");
        // The third Move up lifts 2003 above 2018. 2018 keeps playing, and its index follows it
        // from 1 to 2.
        await Click(page, ".queue-page-item__btn[title='Move up']", 2);
        Assert.Equal([2001L, 2003, 2018], Ids(player));
        Assert.Equal((2, 2018L), (player.QueueIndex, player.CurrentTrack!.Id));
        // Removing 2001 shifts the index down to 1 while 2018 stays current.
        await Click(page, ".queue-page-item__btn--remove", 0);
        Assert.Equal([2003L, 2018], Ids(player));
        Assert.Equal((1, 2018L), (player.QueueIndex, player.CurrentTrack!.Id));
        // Clicking the first page item plays 2003, the third load.
        await Click(page, ".queue-page-item", 0);
        bar.WaitForAssertion(() => Assert.Equal(3, Js(ctx, "loadAndPlay").Count));
        // Clear leaves only the track now playing.
        await Click(page, ".queue-page__clear-btn");
        Assert.Equal([2003L], Ids(player));
    }

    [Fact]
    public async Task FullDrmTrackFailsAndMovesOn()
    {
        var (ctx, player, bar) = await BarAsync();
        await using var _ = ctx;
        // Collects toast messages shown during the test.
        var toasts = TestEnv.ShownToasts(ctx.Services);
        // The layout rendered again: only the new bar hears the native player, so a failure moves on once.
        await ctx.DisposeComponentsAsync();
        bar = ctx.Render<PlayerBar>();
        // The first track is the encrypted seeded track 2015.
        var list = new List<Track> { T(2015, "ctr-encrypted-hls"), T(2003), T(2018) };
        await bar.InvokeAsync(() => player.LoadTrackAsync(list[0], list, 0));
        bar.WaitForAssertion(() => Assert.Single(Js(ctx, "loadAndPlay")));
        // There is only one loadAndPlay call, so 2015 never reaches the web player. 2003 is
        // current, and a toast reports the failure.
        Assert.Equal(2003, player.CurrentTrack!.Id);
        Assert.Contains("This track couldn't be played", toasts);
    }
}
