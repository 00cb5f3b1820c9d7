/*
 * Tests ThemeService output and persistence, the UpdateBootstrap guards on staged builds, the User
 * page's update check and theme switch, and the Debug page's log filters. Theme settings are read
 * back through a second ThemeService to show they were saved. Update tests build payloads with Zip
 * or write staged files with Stage, then check StagedVersion and the staging folder. They clear
 * staging afterwards so later tests start empty. The update check reads the server's feed, which
 * PublishUpdate fills.
 */
using System.IO.Compression;
using System.Text.Json;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Nuages.Components.Pages;
using Nuages.Services;

namespace Nuages.Tests;

public class SettingsTests
{
    /// <summary>
    /// One entry named Nuages holding "build &lt;version&gt;". leaveOpen keeps the MemoryStream
    /// usable, and the using blocks must close before ToArray so the archive's central directory is
    /// written.
    /// </summary>
    private static byte[] Zip(string version)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(zip.CreateEntry("Nuages").Open()))
            w.Write("build " + version);
        return ms.ToArray();
    }

    /// <summary>
    /// Writes a file straight into a new staging folder and marks that version ready, without any
    /// download.
    /// </summary>
    private static void Stage(string version)
    {
        File.WriteAllText(Path.Combine(UpdateBootstrap.BeginStaging(), "Nuages"), version);
        UpdateBootstrap.MarkReady(version);
    }

    [Fact]
    public async Task ThemeAndCustomValuesArePushedToThePageAndReadBackAfterARestart()
    {
        using var ctx = TestEnv.NewContext();
        var js = ctx.JSInterop.JSRuntime;
        // Built directly; a second instance below reads the saved settings back.
        var theme = new ThemeService();
        var changed = 0;
        theme.ThemeChanged += () => changed++;

        await theme.SetAsync(js, AppTheme.Ocean);
        await theme.SetCustomColorsAsync(js, "#112233", null, null, "#445566");
        await theme.SetCustomColorsAsync(js, null, "#778899", null, null);
        await theme.SetCustomCssAsync(js, ".x{color:red}");
        await theme.SetBassReactiveEnabledAsync(js, true);
        await theme.SetBassIntensityAsync(js, 5);
        await theme.SetBassHueOffsetAsync(js, -40);
        await theme.SetBassHueModulationEnabledAsync(js, true);
        await theme.SetBassCentroidRangeAsync(js, 0.5);
        await theme.SetBassCentroidSmoothingAsync(js, 0.9);
        await theme.SetBassFrameRateAsync(js, 5);
        // One ThemeChanged per setter call, 11 in all.
        Assert.Equal(11, changed);

        // What the page got last: the palette's colours and every bass setting.
        var sent = JsonSerializer.SerializeToElement(ctx.JSInterop.Invocations["nuages.theme.apply"][^1].Arguments[0]);
        var ocean = ThemeService.Palettes.Single(p => p.Theme == AppTheme.Ocean);
        Assert.Equal(ocean.SidebarTop, sent.GetProperty("sidebarTop").GetString());
        Assert.Equal(ocean.BgBottom, sent.GetProperty("bgBottom").GetString());
        Assert.Equal(".x{color:red}", sent.GetProperty("css").GetString());
        Assert.True(sent.GetProperty("bass").GetBoolean());
        // The frame rate set as 5 is sent as 12.
        Assert.Equal(12, sent.GetProperty("fps").GetInt32());

        // A new instance reads what the first one saved.
        var again = new ThemeService();
        Assert.Equal(AppTheme.Ocean, again.Current);
        // The second colour call set only the bottom colour; its nulls left the earlier top and
        // background as they were.
        Assert.Equal(("#112233", "#778899", "#445566"), (again.CustomSidebarTop, again.CustomSidebarBottom, again.CustomBgBottom));
        Assert.Equal(".x{color:red}", again.CustomCss);
        Assert.True(again.BassReactiveEnabled && again.BassHueModulationEnabled);
        // Intensity 5 reads back as 2.0, and the frame rate as 12.
        Assert.Equal((2.0, -40.0, 0.5, 0.9, 12),
            (again.BassIntensityMultiplier, again.BassHueOffset, again.BassCentroidRange, again.BassCentroidSmoothing, again.BassFrameRate));

        // Custom uses the custom colours; a blank box removes the stylesheet.
        await again.SetAsync(js, AppTheme.Custom);
        await again.SetCustomCssAsync(js, "  ");
        sent = JsonSerializer.SerializeToElement(ctx.JSInterop.Invocations["nuages.theme.apply"][^1].Arguments[0]);
        Assert.Equal("#112233", sent.GetProperty("sidebarTop").GetString());
        // A blank stylesheet is sent as null and saved as null.
        Assert.Equal(JsonValueKind.Null, sent.GetProperty("css").ValueKind);
        Assert.Null(new ThemeService().CustomCss);
    }

    [Fact]
    public void ApplyGuardNeverDowngradesNorAppliesOneVersionMoreThanTwice()
    {
        // A staged build no newer than the running 0.0.4 is dropped, not applied.
        Stage("0.0.4");
        // 0.0.4 is not newer than the running build, so it is refused and the staging is cleared.
        Assert.False(UpdateBootstrap.TryApplyPendingUpdate());
        Assert.Null(UpdateBootstrap.StagedVersion);

        // Two swaps of 0.0.9 already ran without the app reaching it.
        var attempts = Path.Combine(Path.GetDirectoryName(UpdateBootstrap.StagingRoot)!, "update-attempts.json");
        // Records two earlier swaps of 0.0.9, so a third is refused and the staged build dropped.
        File.WriteAllText(attempts, """{"version":"0.0.9","count":2}""");
        Stage("0.0.9");
        Assert.False(UpdateBootstrap.TryApplyPendingUpdate());
        Assert.Null(UpdateBootstrap.StagedVersion);
        // Removes the record and the staging so other tests start clean.
        File.Delete(attempts);
        UpdateBootstrap.ClearStaging();
    }

    [Fact]
    public async Task UserPageChecksStagesAndSwitchesTheme()
    {
        // Starts with nothing staged and the server's feed reset.
        UpdateBootstrap.ClearStaging();
        Remote.Server.Reset();
        using var ctx = TestEnv.NewContext();
        await Remote.SignInAsync(ctx.Services);
        var page = ctx.Render<User>();

        // Clicks the single button whose text contains "Check for updates".
        Task CheckAsync() => page.InvokeAsync(() => page.FindAll("button").Single(b => b.TextContent.Contains("Check for updates")).Click());

        // The feed offers the running 0.0.4, then an older one: nothing is staged.
        await CheckAsync();
        page.WaitForAssertion(() => Assert.Contains("Up to date (v0.0.4).", page.Markup));
        // An older build in the feed is not staged either.
        Remote.Server.PublishUpdate("0.0.3", Zip("0.0.3"));
        await CheckAsync();
        page.WaitForAssertion(() => Assert.Contains("Up to date (v0.0.4).", page.Markup));
        Assert.Null(UpdateBootstrap.StagedVersion);

        await page.InvokeAsync(() => page.Find("button.theme-swatch[title=Forest]").Click());
        Assert.Equal(AppTheme.Forest, ctx.Services.GetRequiredService<ThemeService>().Current);
        Assert.Contains("theme-swatch--active", page.Find("button.theme-swatch[title=Forest]").ClassName);

        // The feed's version may carry a "v" prefix.
        Remote.Server.PublishUpdate("v0.1.0", Zip("0.1.0"));
        await CheckAsync();
        page.WaitForAssertion(() => Assert.Contains("Update v0.1.0 ready", page.Markup));
        Assert.Contains(page.FindAll("button"), b => b.TextContent.Contains("Restart now to update"));
        // The zip's single entry is extracted into payload under the staging root.
        var payload = Directory.GetFiles(Path.Combine(UpdateBootstrap.StagingRoot, "payload"));
        Assert.Equal("build 0.1.0", File.ReadAllText(Assert.Single(payload)));
        UpdateBootstrap.ClearStaging();
    }

    [Fact]
    public async Task DebugConsoleShowsEntriesAsLoggedAndItsTogglesFilterThem()
    {
        using var ctx = TestEnv.NewContext();
        var log = ctx.Services.GetRequiredService<DebugLogService>();
        var page = ctx.Render<Debug>();
        // Drops what the services logged while starting; the cache logs once it has read its index in the background.
        page.WaitForAssertion(() => Assert.Contains(log.Entries, e => e.Message.StartsWith("Cache:")));
        log.Clear();
        string[] Shown() => page.FindAll(".debug-msg").Select(e => e.TextContent).ToArray();
        Task Click(string text) => page.InvokeAsync(() => page.FindAll("button").Single(b => b.TextContent == text).Click());

        // The two app entries and the web warning show at once; the entry logged with true stays
        // hidden until Browser is toggled.
        log.Log("app verbose", LogLevel.Verbose);
        log.Log("app error", LogLevel.Error);
        log.LogFromJs("web warn", "warning", false);
        log.LogFromJs("page error", "error", true);
        page.WaitForAssertion(() => Assert.Equal(["app verbose", "app error", "web warn"], Shown()));
        // The third row came from LogFromJs and is tagged [Web].
        Assert.Equal("[Web]", page.FindAll(".debug-source")[2].TextContent);

        await Click("Browser");
        Assert.Contains("page error", Shown());
        // Toggling App off leaves only the entries logged from JS.
        await Click("App");
        Assert.Equal(["web warn", "page error"], Shown());
        // Toggling Error off drops the error entry.
        await Click("Error");
        Assert.Equal(["web warn"], Shown());
        // New entries make the page call debugConsole.scrollToBottom.
        Assert.NotEmpty(ctx.JSInterop.Invocations["debugConsole.scrollToBottom"]);

        await Click("Clear");
        Assert.Contains("No entries.", page.Markup);
    }
}
