using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Nuages.Services;

namespace Nuages.Tests;

public class PlayerTests
{
    private static Track T(long id, string? protocol = "progressive") =>
        new(id, $"Track {id}", new TrackUser(1, "someone", null), null, 60_000, "track", null, null, null, "ALLOW", null,
            new TrackMedia([new Transcoding("u", "mp3_128", false, "sq", new TrackFormat(protocol, "audio/mpeg"))]), null);

    private static List<long> Ids(PlayerService p) => p.Queue.Select(t => t.Id).ToList();

    [Fact]
    public async Task QueueRulesKeepTheCurrentTrack()
    {
        var p = TestEnv.BuildServices().GetRequiredService<PlayerService>();
        var list = Enumerable.Range(1, 5).Select(i => T(i)).ToList();
        await p.LoadTrackAsync(list[2], list, 2);
        Assert.Equal(3, p.CurrentTrack!.Id);

        // Play next goes right after the current track, moving an already-queued track there.
        p.PlayNext(T(9));
        p.PlayNext(list[4]);
        Assert.Equal([1, 2, 3, 5, 9, 4], Ids(p));

        Assert.True(p.AddToQueue(T(7)));
        Assert.False(p.AddToQueue(T(7)));

        // Removing before the current index shifts it; after it, nothing moves; the current one stays.
        p.RemoveFromQueue(0);
        p.RemoveFromQueue(4);
        p.RemoveFromQueue(p.QueueIndex);
        Assert.Equal([2, 3, 5, 9, 7], Ids(p));
        Assert.Equal((1, 3L), (p.QueueIndex, p.CurrentTrack!.Id));

        p.MoveUp(1);
        p.MoveDown(3);
        p.MoveUp(0);
        Assert.Equal([3, 2, 5, 7, 9], Ids(p));
        Assert.Equal(0, p.QueueIndex);

        p.ClearUpcoming();
        Assert.Equal([3], Ids(p));
        Assert.False(p.HasNext);
    }

    [Fact]
    public async Task PreviousRestartsAfterThreeSecondsAndNextSkipsDrmWhenAsked()
    {
        var p = TestEnv.BuildServices().GetRequiredService<PlayerService>();
        var list = new List<Track> { T(1), T(2), T(3, "ctr-encrypted-hls"), T(4) };
        var seeks = new List<double>();
        p.SeekRequested += seeks.Add;
        await p.LoadTrackAsync(list[1], list, 1);

        p.UpdatePosition(5, 60);
        await p.LoadPreviousAsync();
        Assert.Equal((2L, 1), (p.CurrentTrack!.Id, seeks.Count));
        p.UpdatePosition(2, 60);
        await p.LoadPreviousAsync();
        Assert.Equal(1, p.CurrentTrack!.Id);

        await p.PlayAtIndexAsync(1);
        await p.LoadNextAsync();
        Assert.True(p.AudioFxUnavailable);
        try
        {
            p.SkipDrm = true;
            await p.PlayAtIndexAsync(1);
            await p.LoadNextAsync();
            Assert.Equal(4, p.CurrentTrack!.Id);
            Assert.False(p.AudioFxUnavailable);
        }
        finally { p.SkipDrm = false; }
    }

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
            Assert.EndsWith("/2018.mp3", await Url(AudioQuality.Mp3_128, 2018, download: true));
            Assert.Contains("/2001/mp3_128/", await Url(AudioQuality.Aac160, 2001));
            Assert.EndsWith("/2003.mp3", await Url(AudioQuality.DataSaver, 2003));
        }
        finally { p.AudioQuality = AudioQuality.Auto; }
    }

    [Fact]
    public async Task GoPlusTrackGivesThePreviewToAFreeAccount()
    {
        var p = await SignedInAsync();
        Assert.EndsWith("/2014/preview.mp3", (await p.GetStreamUrlAsync(2014))!.Url);
        Remote.Server.GrantGoPlus();
        try { Assert.EndsWith("/2014.mp3", (await p.GetStreamUrlAsync(2014))!.Url); }
        finally { Remote.Server.GrantGoPlus(false); }
    }

    [Fact]
    public async Task BlockedTrackThrowsTheMessageOrGivesNull()
    {
        var p = await SignedInAsync();
        var ex = await Assert.ThrowsAsync<StreamUnavailableException>(() => p.GetStreamUrlAsync(2016));
        Assert.Contains("available", ex.Message);
        Assert.Null(await p.GetStreamUrlAsync(2016, signalFailure: false));
    }

    [Fact]
    public async Task FullDrmTrackGivesItsLicenseUnlessSkippedOrDownloaded()
    {
        var p = await SignedInAsync();
        var info = await p.GetStreamUrlAsync(2015);
        Assert.Equal("ctr-encrypted-hls", info!.Protocol);
        Assert.False(string.IsNullOrEmpty(info.LicenseAuthToken));
        Assert.Null(await p.GetStreamUrlAsync(2015, false, true));
        p.SkipDrm = true;
        try { Assert.Null(await p.GetStreamUrlAsync(2015)); }
        finally { p.SkipDrm = false; }
    }
}
