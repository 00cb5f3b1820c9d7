using System.Text.Json;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Nuages.Components.Pages;
using Nuages.Services;

namespace Nuages.Tests;

public class EqTests
{
    private static EqStateService FreshState()
    {
        var state = TestEnv.BuildServices().GetRequiredService<EqStateService>();
        state.Load();
        state.Reset();
        return state;
    }

    private static JsonElement LastApplied(BunitContext ctx) =>
        JsonSerializer.SerializeToElement(ctx.JSInterop.Invocations["window.nuages.player.applyEq"][^1].Arguments[0]);

    [Fact]
    public async Task SettingsMovedBySlidersHoldAfterARestartAndResetRestoresTheDefaults()
    {
        var state = FreshState();
        var defaults = JsonSerializer.Serialize(state.Snapshot());
        state.Gains[0] = 6; state.Gains[9] = -3.5f;
        (state.PreGainDb, state.HpfFreq, state.LpfFreq, state.LimiterEnabled, state.LimiterCeilingDb, state.LimiterRelease, state.AutoCompDb) =
            (-2, 80, 12000, true, -6, 0.1f, -6);
        state.SaveDebounced();
        var expected = JsonSerializer.Serialize(state.Snapshot());

        // Nothing is written while the drag goes on; the write lands once it stops.
        EqStateService Restarted()
        {
            var s = TestEnv.BuildServices().GetRequiredService<EqStateService>();
            s.Load();
            return s;
        }
        Assert.Equal(defaults, JsonSerializer.Serialize(Restarted().Snapshot()));
        await Task.Delay(1500);
        var again = Restarted();
        Assert.Equal(expected, JsonSerializer.Serialize(again.Snapshot()));
        Assert.Contains("\"limiterCeilingDb\":-6", expected);

        var changed = 0;
        again.Changed += () => changed++;
        again.Reset();
        Assert.Equal(1, changed);
        Assert.Equal(defaults, JsonSerializer.Serialize(Restarted().Snapshot()));
    }

    [Fact]
    public async Task PresetClickedOnTheEqPageIsAppliedAndSentAsOneSnapshot()
    {
        FreshState();
        using var ctx = TestEnv.NewContext();
        var page = ctx.Render<EqualizerPage>();
        Assert.Equal(0, LastApplied(ctx).GetProperty("gains")[0].GetSingle());

        await page.InvokeAsync(() => page.FindAll("button.eq-page__preset-btn").Single(b => b.TextContent == "Bass Boost").Click());
        page.WaitForAssertion(() => Assert.Equal(6, LastApplied(ctx).GetProperty("gains")[0].GetSingle()));
        var sent = LastApplied(ctx);
        Assert.Equal(-3, sent.GetProperty("preGainDb").GetSingle());
        Assert.Equal(20000, sent.GetProperty("lpfFreq").GetSingle());
        Assert.Contains("--active", page.FindAll("button.eq-page__preset-btn").Single(b => b.TextContent == "Bass Boost").ClassName);
        Assert.Equal("+6.0", page.FindAll(".eq-page__gain-label")[0].TextContent);

        // A band moved away from the preset sends that band alone and drops the highlight.
        await page.InvokeAsync(() => page.FindAll("input.eq-page__slider")[4].Input("2.5"));
        var band = ctx.JSInterop.Invocations["window.nuages.player.setEqBand"][^1].Arguments;
        Assert.Equal([4, 2.5f], band);
        Assert.Empty(page.FindAll(".eq-page__preset-btn--active"));
    }

    [Fact]
    public async Task CustomPresetIsSavedAppliedAndDeletedOnTheEqPageAndKeptAcrossRestarts()
    {
        FreshState();
        using var ctx = TestEnv.NewContext();
        var page = ctx.Render<EqualizerPage>();
        async Task Band(int i, string db, string label)
        {
            await page.InvokeAsync(() => page.FindAll("input.eq-page__slider")[i].Input(db));
            page.WaitForAssertion(() => Assert.Equal(label, page.FindAll(".eq-page__gain-label")[i].TextContent));
        }
        async Task Save(string name)
        {
            await page.InvokeAsync(() => page.Find("#eq-preset-name").Input(name));
            await page.InvokeAsync(() => page.Find("button.eq-page__save-btn").Click());
        }
        static EqPresetService Restarted()
        {
            var presets = TestEnv.BuildServices().GetRequiredService<EqPresetService>();
            presets.Load();
            return presets;
        }

        // A built-in name is refused; a name is trimmed, and saving it again replaces its preset.
        await Band(3, "2", "+2.0");
        await Save("bass boost");
        Assert.Empty(page.FindAll(".eq-page__custom-chip"));
        await Save("  Late night ");
        await Band(3, "4", "+4.0");
        await Save("Late night");
        Assert.Equal("Late night", page.Find(".eq-page__custom-chip--active").FirstChild!.TextContent);
        Assert.Equal([0, 0, 0, 4, 0, 0, 0, 0, 0, 0], Assert.Single(Restarted().CustomPresets).Gains);

        // Applying it brings its bands back.
        ctx.Services.GetRequiredService<EqStateService>().Reset();
        await page.InvokeAsync(() => page.Find(".eq-page__custom-chip").Click());
        page.WaitForAssertion(() => Assert.Equal(4, LastApplied(ctx).GetProperty("gains")[3].GetSingle()));

        await page.InvokeAsync(() => page.Find(".eq-page__custom-chip-del").Click());
        Assert.Empty(page.FindAll(".eq-page__custom-chip"));
        Assert.Empty(Restarted().CustomPresets);
    }

    [Fact]
    public async Task TempoCacheIsKeptAcrossRestarts()
    {
        var bpm = TestEnv.BuildServices().GetRequiredService<BpmService>();
        await bpm.ClearAllAsync();
        await bpm.SetBpmAsync(11, 120);
        await bpm.SetBpmAsync(12, 90);
        await bpm.SetBpmAsync(11, 128);

        var again = TestEnv.BuildServices().GetRequiredService<BpmService>();
        Assert.Equal((2, 128, 90), (again.Count, again.GetBpm(11), again.GetBpm(12)));
        Assert.False(again.HasBpm(13));
    }

    [Fact]
    public async Task SettingsAnalysisTakesDownloadsOnlyOrEverythingAndSkipsTracksWithATempo()
    {
        TestEnv.ClearDownloads(); // they would be analyzed too
        using var ctx = TestEnv.NewContext();
        ctx.JSInterop.Setup<int?>("window.nuages.player.detectBpmOffline", _ => true).SetResult(120);
        await Remote.SignInAsync(ctx.Services);
        var (bpm, cache, player) = (ctx.Services.GetRequiredService<BpmService>(),
            ctx.Services.GetRequiredService<CacheService>(), ctx.Services.GetRequiredService<PlayerService>());
        await bpm.ClearAllAsync();
        static Track T(long id, double? tempo = null) =>
            new(id, $"Track {id}", null, null, 60_000, "track", tempo, null, null, null, null, null, null);
        var media = new StreamPlaybackInfo(Remote.Server.BaseUrl + "/media/2002.mp3");
        await cache.DownloadAsync(T(901), media);
        await cache.DownloadAsync(T(902), media);
        await bpm.SetBpmAsync(902, 99);
        player.AddToQueue(T(903, 127.6));
        player.AddToQueue(T(904));
        await bpm.SetBpmAsync(904, 99);

        var page = ctx.Render<User>();
        async Task Run(string which)
        {
            await page.InvokeAsync(() => page.FindAll(".bpm-actions button").Single(b => b.TextContent == which).Click());
            page.WaitForAssertion(() => Assert.Empty(page.FindAll(".bpm-progress")), TimeSpan.FromSeconds(60));
        }

        // Downloads only: the one download without a tempo is decoded; the queue waits.
        await Run("Downloaded");
        Assert.Equal(120, bpm.GetBpm(901));
        Assert.Single(ctx.JSInterop.Invocations["window.nuages.player.detectBpmOffline"]);
        Assert.False(bpm.HasBpm(903));

        // Everything: a tempo the service already gives is kept without decoding; known ones stay.
        await Run("Everything");
        Assert.Equal((128, 99, 99), (bpm.GetBpm(903), bpm.GetBpm(902), bpm.GetBpm(904)));
        Assert.Contains($"{bpm.Count} tracks analyzed", page.Markup);

        await page.InvokeAsync(() => page.FindAll("button").Single(b => b.TextContent == "Clear").Click());
        // Cleared on disk too: a new start reads none.
        page.WaitForAssertion(() => Assert.Equal(0, TestEnv.BuildServices().GetRequiredService<BpmService>().Count));
        TestEnv.ClearDownloads();
    }
}
