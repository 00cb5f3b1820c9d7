/*
 * Tests LyricsService and the Lyrics page against the server that Remote starts. Tests get the
 * service from TestEnv, usually with its data cache flushed, and build Track records either from
 * the server's seeded tracks or by hand. They then check lookups, LRC parsing, caching, local and
 * global search, and how the page times lines and seeks. Lookups go to whatever NUAGES_REMOTE
 * names, so WithRemoteDownAsync points it at an unreachable port to tell stored answers from
 * network answers. Two tests build a second service or context to show that a chosen match
 * outlives the instance that stored it.
 */
using System.Text.Json;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Nuages.Components.Pages;
using Nuages.Services;

namespace Nuages.Tests;

public class LyricsTests
{
    /// <summary>
    /// Upper bound for WaitForAssertion in the page tests, which fill in only after async lookups
    /// and renders.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Builds a Track from the server's seeded record with this id, taking the artist name from the
    /// user whose id the track's User field holds. First throws if either id is absent, so only ids
    /// in Remote.Server's data work here.
    /// </summary>
    static Track SeedTrack(long id)
    {
        var s = Remote.Server.Tracks.First(t => t.Id == id);
        return MakeTrack(id, s.Title, Remote.Server.Users.First(u => u.Id == s.User).Username, s.Seconds);
    }

    /// <summary>
    /// The duration is stored in milliseconds and truncated by the cast: 27 seconds gives 27000.
    /// The user id is 1 whatever the artist name.
    /// </summary>
    static Track MakeTrack(long id, string title, string artist, double seconds) =>
        new(id, title, new TrackUser(1, artist, null), null, (long)(seconds * 1000), "track", null, null, null, null, null, null, null);

    /// <summary>
    /// Title and artist are fixed strings. Duration defaults to 0, and a test that checks
    /// ReferenceDuration passes its own.
    /// </summary>
    static LrcLibMatch Match(long id, string? synced, string? plain = null, double duration = 0) =>
        new(id, "Custom", "Someone", duration, false, plain, synced);

    /// <summary>
    /// A new provider with a flushed data cache, so lyrics and matches stored by earlier tests
    /// can't answer these lookups.
    /// </summary>
    static LyricsService Fresh()
    {
        var sp = TestEnv.BuildServices();
        var lyrics = sp.GetRequiredService<LyricsService>();
        lyrics.FlushDataCache();
        return lyrics;
    }

    /// <summary>
    /// Port 9 on loopback refuses the requests, so only stored data can answer while f runs. The
    /// previous value is put back in finally even when f throws; the variable is process-wide, not
    /// per test.
    /// </summary>
    static async Task<T> WithRemoteDownAsync<T>(Func<Task<T>> f)
    {
        var url = Environment.GetEnvironmentVariable("NUAGES_REMOTE");
        Environment.SetEnvironmentVariable("NUAGES_REMOTE", "http://127.0.0.1:9");
        try { return await f(); }
        finally { Environment.SetEnvironmentVariable("NUAGES_REMOTE", url); }
    }

    [Fact]
    public async Task Lyrics_are_found_synced_plain_or_instrumental()
    {
        var lyrics = Fresh();
        var lighthouse = SeedTrack(2008);
        // Passing the track's own length makes ReferenceDuration equal to it, as checked below.
        var synced = await lyrics.GetLyricsAsync(lighthouse, lighthouse.Duration / 1000.0);
        Assert.True(synced is { Found: true, IsSynced: true, Instrumental: false });
        Assert.Equal(7, synced.Lines.Count);
        Assert.Equal((2.0, "I keep the light for the boats that never come"), (synced.Lines[0].TimeSeconds, synced.Lines[0].Text));
        Assert.Equal(lighthouse.Duration / 1000.0, synced.ReferenceDuration);

        // This track has plain text only, so IsSynced is false even though lyrics are found.
        var plain = await lyrics.GetLyricsAsync(SeedTrack(2009), 0);
        Assert.True(plain is { Found: true, IsSynced: false });
        Assert.StartsWith("The sea goes out\nand leaves", plain.PlainText);

        // Assert.True takes a bool? here, so a null result fails the assertion rather than
        // throwing.
        Assert.True((await lyrics.GetLyricsAsync(SeedTrack(2003), 0))?.Instrumental);

        // "Café Noir (Extended)": the cleaned title misses the exact lookup; the search finds it.
        var cafe = SeedTrack(2011);
        Assert.True((await lyrics.GetLyricsAsync(cafe, cafe.Duration / 1000.0))?.IsSynced);
        // "Artist - Title (Official Video) feat. X" asks for the artist and title alone.
        var upload = MakeTrack(99010, "Harbor Lights - Low Tide (Official Video) feat. Someone", "a label", 27);
        // Only the first line of the plain text is compared, after splitting on \n.
        Assert.Equal("The sea goes out", (await lyrics.GetLyricsAsync(upload, 27))?.PlainText?.Split('\n')[0]);
    }

    [Fact]
    public void Lrc_lines_take_every_time_tag_the_offset_and_keep_timed_pauses()
    {
        var lrc = "[ar:Someone]\r\n[00:10.00][00:30.00] chorus <00:10.50>word\n\nuntimed\n[00:20.00]\n[01:05:50] verse\n[offset:+500]";
        var result = Fresh().ApplyMatch(MakeTrack(99001, "x", "y", 90), Match(1, lrc));
        Assert.Equal(
            [(9.5, "chorus word"), (19.5, ""), (29.5, "chorus word"), (65.0, "verse")],
            result.Lines.Select(l => (l.TimeSeconds, l.Text)));
        Assert.True(result.IsSynced);
    }

    [Fact]
    public async Task A_chosen_match_is_kept_for_the_track()
    {
        var track = MakeTrack(99002, "Not on LRCLIB", "nobody", 120);
        var lyrics = Fresh();
        Assert.True((await lyrics.GetLyricsAsync(track, 120)) is { Found: false, Lines.Count: 0 });
        // ApplyMatch stores this choice for the track. Its duration of 100, not the 120 passed to
        // GetLyricsAsync, becomes ReferenceDuration below.
        lyrics.ApplyMatch(track, Match(1, "[00:01.00] mine", duration: 100));

        // Another run of the app, with the server out of reach: the choice comes from disk.
        var again = TestEnv.BuildServices().GetRequiredService<LyricsService>();
        var result = await WithRemoteDownAsync(() => again.GetLyricsAsync(track, 120));
        Assert.True(result is { Found: true, IsSynced: true, ReferenceDuration: 100 });
        Assert.Equal("mine", result.Lines[0].Text);
    }

    [Fact]
    public async Task A_miss_is_cached_but_a_failed_lookup_is_not()
    {
        var lyrics = Fresh();
        var missing = MakeTrack(99003, "Nothing Here", "nobody", 60);
        var failed = MakeTrack(99004, "Nothing Either", "nobody", 60);
        // The first lookup reaches the server and finds nothing; that miss is stored.
        Assert.False((await lyrics.GetLyricsAsync(missing, 60))?.Found);

        // With the server unreachable, the stored miss still answers Found false.
        Assert.False((await WithRemoteDownAsync(() => lyrics.GetLyricsAsync(missing, 60)))?.Found);
        // A lookup that fails on the network gives null and stores nothing, so the next call with
        // the server back asks again and gets a real Found false.
        Assert.Null(await WithRemoteDownAsync(() => lyrics.GetLyricsAsync(failed, 60)));
        Assert.False((await lyrics.GetLyricsAsync(failed, 60))?.Found);
        // Misses take disk space, and FlushDataCache removes all of it.
        Assert.True(lyrics.GetDiskUsage() > 0);
        lyrics.FlushDataCache();
        Assert.Equal(0, lyrics.GetDiskUsage());
    }

    [Fact]
    public async Task Local_search_lists_lyric_hits_with_their_line_then_title_hits()
    {
        var lyrics = Fresh();
        // Looking each track up stores its lyrics locally, which is the data SearchLocal reads.
        foreach (var id in new long[] { 2006, 2008 })
            await lyrics.GetLyricsAsync(SeedTrack(id), 0);

        // Both are by "Harbor Lights"; only 2008's words hold "light".
        var hits = lyrics.SearchLocal("LIGHT").ToList();
        // Matching ignores case. The lyric hit 2008 comes before 2006, which matches only through
        // its artist name and so carries no Snippet.
        Assert.Equal([2008, 2006], hits.Select(h => h.Track!.Id));
        Assert.Equal("I keep the light for the boats that never come", hits[0].Snippet);
        Assert.Null(hits[1].Snippet);
        Assert.Equal(("Lighthouse Keeper", "Harbor Lights"), (hits[0].Title, hits[0].Artist));
    }

    [Fact]
    public async Task Global_search_leaves_out_what_the_local_search_lists()
    {
        var lyrics = Fresh();
        await lyrics.GetLyricsAsync(SeedTrack(2008), 0);

        var hits = (await lyrics.SearchGlobalAsync("light", default)).ToList();
        // Lighthouse Keeper is stored locally after the lookup above, so the global results leave
        // it out.
        Assert.DoesNotContain(hits, h => h.Title == "Lighthouse Keeper");
        var dawn = Assert.Single(hits, h => h.Title == "Harbor Lights at Dawn");
        // A global hit has no Track, only the title and artist.
        Assert.Null(dawn.Track);
        Assert.Equal("Harbor Lights", dawn.Artist);
        // Single requires exactly one hit for "morning"; its snippet is the matching line.
        Assert.Equal("morning on the water", (await lyrics.SearchGlobalAsync("morning", default)).Single().Snippet);
    }

    [Fact]
    public async Task A_late_answer_for_the_previous_track_leaves_the_playing_tracks_lyrics()
    {
        using var ctx = TestEnv.NewContext();
        await Remote.SignInAsync(ctx.Services);
        var lyrics = ctx.Services.GetRequiredService<LyricsService>();
        lyrics.FlushDataCache();
        var (lighthouse, lowTide) = (SeedTrack(2008), SeedTrack(2009));
        await lyrics.GetLyricsAsync(lowTide, 0); // kept: its lyrics come without the server
        var player = ctx.Services.GetRequiredService<PlayerService>();
        // Lighthouse plays first, with Low Tide next in the queue.
        await player.LoadTrackAsync(lighthouse, [lighthouse, lowTide]);

        // Hold keeps the server's answers back until release runs. The finally makes sure it runs
        // even if the wait below fails.
        var release = Remote.Server.Hold();
        IRenderedComponent<Lyrics> page;
        try
        {
            page = ctx.Render<Lyrics>(); // the lighthouse's lookup waits for the server
            // Skips to Low Tide while the lighthouse lookup is still held; Low Tide's stored
            // lyrics let the page show it at once.
            await page.InvokeAsync(player.LoadNextAsync);
            page.WaitForAssertion(() => Assert.Contains("The sea goes out", page.Markup), Wait);
        }
        finally { release(); }
        await Task.Delay(1000); // the held answer lands
        // After the held lighthouse answer lands, the page still shows Low Tide's plain text and
        // no synced lines.
        Assert.Contains("The sea goes out", page.Markup);
        Assert.Empty(page.FindAll(".lyric-line"));
    }

    [Theory]
    [InlineData(200, 2.0)] // the stream is twice as long as the lyrics were timed for
    [InlineData(101, 1.0)] // within 2 s: times are left alone
    public async Task The_page_scales_line_times_to_the_stream_length(double streamSeconds, double scale)
    {
        using var ctx = TestEnv.NewContext();
        await Remote.SignInAsync(ctx.Services);
        // Lyrics timed for a 100 s stream.
        var track = MakeTrack(99020, "Timed", "someone", 100);
        ctx.Services.GetRequiredService<LyricsService>().ApplyMatch(track, Match(2, "[00:10.00] one\n[00:50.00] two", duration: 100));
        var player = ctx.Services.GetRequiredService<PlayerService>();
        await player.LoadTrackAsync(track, [track]);
        // Position 0 and the stream length. With 200 s against 100 s the factor is 2, so 10 and 50
        // become 20 and 100. With 101 s the lengths are within 2 s, so times stay as they are.
        player.UpdatePosition(0, streamSeconds);
        double? seek = null;
        // Records the time the page asks the player to seek to.
        player.SeekRequested += s => seek = s;

        var page = ctx.Render<Lyrics>();
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".lyric-line").Count), Wait);
        // The last init call hands JS the line list; serialising it exposes each line's time
        // property.
        var init = ctx.JSInterop.Invocations["nuages.lyrics.init"].Last().Arguments[0]!;
        Assert.Equal([10 * scale, 50 * scale], JsonSerializer.SerializeToElement(init).EnumerateArray().Select(l => l.GetProperty("time").GetDouble()));
        // Clicking the second line seeks to its scaled time, 100 s in the 200 s case.
        await page.InvokeAsync(() => page.FindAll(".lyric-line")[1].Click());
        Assert.Equal(50 * scale, seek);
    }
}
