using System.Diagnostics;
using System.Text.RegularExpressions;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Nuages.Components.Pages;
using Nuages.Controls;
using Nuages.Services;

namespace Nuages.Tests;

/// <summary>The account jobs (sign in and out, web token, relayed links) and the top bar, against the stand-in.</summary>
public class ShellTests
{
    /// <summary>
    /// As on the desktop: the loopback relay that Program starts, and the browser (stubs/bin/xdg-open) that the app's
    /// sign-in provider opens, first on PATH.
    /// </summary>
    static ShellTests()
    {
        // Calls the relay's static Start through reflection, with no instance and no arguments; if
        // the type or method is absent, the null-forgiving chain throws here.
        typeof(Program).Assembly.GetType("Nuages.LinuxUrlRelay")!.GetMethod("Start")!.Invoke(null, null);
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "bin"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
        // Uses the Unix ':' separator and prepends, so Process.Start("xdg-open") resolves the stub
        // before any system browser.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>The browser opens a link; a nuages:// one it hands to the app's relay.</summary>
    private static async Task OpenAsync(string url)
    {
        // Waits for the stub to exit and requires exit code 0. The app's reaction may still be
        // pending, so callers poll afterwards.
        using var browser = Process.Start("xdg-open", url);
        await browser.WaitForExitAsync();
        Assert.Equal(0, browser.ExitCode);
    }

    private static async Task<AuthService> SignedOutAsync(IServiceProvider sp)
    {
        // Disconnects, then initializes, so the service reloads from the now cleared storage
        // whatever earlier tests left signed in.
        var auth = sp.GetRequiredService<AuthService>();
        await auth.DisconnectAsync();
        await auth.InitializeAsync();
        return auth;
    }

    private static string Uri(BunitContext ctx) => ctx.Services.GetRequiredService<NavigationManager>().Uri;

    [Fact]
    public async Task SignInFromConnectLandsOnHomeAndKeepsTheTokens()
    {
        using var ctx = TestEnv.NewContext();
        var auth = await SignedOutAsync(ctx.Services);
        var page = ctx.Render<Connect>();

        // button.btn-img is the Connect button. Without SignInPending, the sign-in completes
        // without waiting for the user.
        page.Find("button.btn-img").Click();

        // Polls because navigation happens only after the asynchronous sign-in finishes.
        page.WaitForAssertion(() => Assert.EndsWith("/home", Uri(ctx)));
        Assert.True(auth.IsConnected);
        Assert.False(string.IsNullOrEmpty(auth.Username));
        Assert.NotNull(await AppStorage.GetAsync("auth_access_token"));
        // A new start restores the account from storage.
        using var sp = TestEnv.BuildServices();
        // A second provider gets a fresh AuthService over the same storage, which shows the tokens
        // were persisted rather than held in memory.
        var again = sp.GetRequiredService<AuthService>();
        await again.InitializeAsync();
        Assert.Equal(auth.UserId, again.UserId);
    }

    [Fact]
    public async Task AProtectedPageSendsToConnectAndSignInReturnsThere()
    {
        using var ctx = TestEnv.NewContext();
        await SignedOutAsync(ctx.Services);
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        nav.NavigateTo("/user");
        ctx.Render<User>();
        // Rendering the protected User page while signed out redirects to the root with the
        // original path URL-encoded, "/user" becoming "%2Fuser".
        Assert.EndsWith("/?returnUrl=%2Fuser", nav.Uri);

        var page = ctx.Render<Connect>();
        page.Find("button.btn-img").Click();

        page.WaitForAssertion(() => Assert.EndsWith("/user", nav.Uri));

        // A return address that names another site ("//host/...") is not followed.
        await SignedOutAsync(ctx.Services);
        var home = nav.BaseUri + "home";
        // The value decodes to a "//host/home" address, which a browser reads as another site. The
        // test expects the default /home page instead.
        nav.NavigateTo("/?returnUrl=%2F%2Fexample.org%2Fhome");
        page = ctx.Render<Connect>();
        page.Find("button.btn-img").Click();
        page.WaitForAssertion(() => Assert.Equal(home, nav.Uri));
    }

    [Fact]
    public async Task AnUnknownAddressShowsTheNotFoundPage()
    {
        using var ctx = TestEnv.NewContext();
        await SignedOutAsync(ctx.Services);
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/no-such-page");
        // Routes is rendered rather than a single page, so that the router itself resolves the
        // unknown path.
        var app = ctx.Render<Nuages.Components.Routes>();
        app.WaitForAssertion(() => Assert.Contains("Page not found", app.Markup));
    }

    [Fact]
    public async Task AnExpiredAccessTokenIsRefreshedBeforeUse()
    {
        var (access, refresh) = Remote.Server.IssueTokens(TimeSpan.Zero);
        await AppStorage.SetAsync("auth_access_token", access);
        await AppStorage.SetAsync("auth_refresh_token", refresh);
        // Stores an expiry five minutes in the past as Unix seconds. For example, with a current
        // time of 1,000,000 the stored value is "999700", so InitializeAsync must treat the token
        // as expired.
        await AppStorage.SetAsync("auth_expires_at", DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeSeconds().ToString());
        using var sp = TestEnv.BuildServices();
        var auth = sp.GetRequiredService<AuthService>();

        await auth.InitializeAsync();

        Assert.False(string.IsNullOrEmpty(auth.Username));
        // A different stored access token shows that the refresh result was written back to
        // storage.
        Assert.NotEqual(access, await AppStorage.GetAsync("auth_access_token"));
    }

    /// <summary>Clicks Connect while the sign-in page waits for the user; the app then waits for the browser's callback.</summary>
    private static async Task<IRenderedComponent<Connect>> WaitingForTheBrowserAsync(BunitContext ctx)
    {
        await SignedOutAsync(ctx.Services);
        // Makes the server hold the sign-in open, so the page stays in its waiting state, shown by
        // the cancel button (btn-subtle).
        Remote.Server.SignInPending = true;
        var page = ctx.Render<Connect>();
        page.Find("button.btn-img").Click();
        page.WaitForElement("button.btn-subtle");
        return page;
    }

    [Fact]
    public async Task ACallbackWithAnotherStateIsRefused()
    {
        using var ctx = TestEnv.NewContext();
        try
        {
            var page = await WaitingForTheBrowserAsync(ctx);

            // The state value does not match the one the app sent, so the callback must be
            // rejected and nothing stored.
            await OpenAsync("nuages://callback?code=stale&state=forged");

            page.WaitForAssertion(() => Assert.StartsWith("Connection failed: ", page.Find(".text-error").TextContent));
            Assert.False(ctx.Services.GetRequiredService<AuthService>().IsConnected);
            Assert.Null(await AppStorage.GetAsync("auth_access_token"));
        }
        finally { Remote.Server.SignInPending = false; }
    }

    [Fact]
    public async Task CancelEndsTheWaitWithoutAnError()
    {
        using var ctx = TestEnv.NewContext();
        try
        {
            var page = await WaitingForTheBrowserAsync(ctx);

            // Cancel must return the page to its Connect button with no error text and no account.
            page.Find("button.btn-subtle").Click();

            page.WaitForElement("button.btn-img");
            Assert.Empty(page.FindAll(".text-error"));
            Assert.False(ctx.Services.GetRequiredService<AuthService>().IsConnected);
        }
        finally { Remote.Server.SignInPending = false; }
    }

    [Fact]
    public async Task SignOutFromUserClearsTheAccount()
    {
        using var ctx = TestEnv.NewContext();
        await Remote.SignInAsync(ctx.Services);
        var auth = ctx.Services.GetRequiredService<AuthService>();
        await auth.SetWebAuthTokenAsync(Remote.Server.IssueWebToken());
        var page = ctx.Render<User>();

        // The click runs through InvokeAsync on the renderer's dispatcher, since the handler
        // changes component state.
        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Disconnect")).Click());

        page.WaitForAssertion(() => Assert.False(auth.IsConnected));
        Assert.EndsWith("/", Uri(ctx));
        Assert.Null(auth.Username);
        Assert.False(auth.HasWebAuthToken);
        // Sign-out must remove the access, refresh and web tokens from storage, not just from the
        // service.
        foreach (var key in new[] { "auth_access_token", "auth_refresh_token", "auth_web_token" })
            Assert.Null(await AppStorage.GetAsync(key));
    }

    /// <summary>Signed in without a web token, on /user with the token panel open.</summary>
    private static async Task<(AuthService, IRenderedComponent<User>)> OpenTokenPanelAsync(BunitContext ctx)
    {
        await Remote.SignInAsync(ctx.Services);
        var auth = ctx.Services.GetRequiredService<AuthService>();
        // Clears any web token an earlier test saved, so the panel opens in its waiting state.
        await auth.SetWebAuthTokenAsync(null);
        var page = ctx.Render<User>();
        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Session token")).Click());
        return (auth, page);
    }

    [Fact]
    public async Task AWebTokenRelayedFromTheBrowserIsSavedAndThePlanShowsFree()
    {
        using var ctx = TestEnv.NewContext();
        var (auth, page) = await OpenTokenPanelAsync(ctx);
        page.WaitForAssertion(() => Assert.Contains("Waiting for browser snippet", page.Markup));

        // EscapeDataString keeps the token, including any '/' or '+', intact as a single path
        // segment after the webtoken prefix.
        await OpenAsync("nuages://webtoken/" + System.Uri.EscapeDataString(Remote.Server.IssueWebToken()));

        page.WaitForAssertion(() => Assert.Contains("no Go detected", page.Find(".token-feedback").TextContent));
        Assert.True(auth.HasWebAuthToken);
        Assert.Equal("Free", page.Find(".plan-badge").TextContent);
    }

    [Fact]
    public async Task AWebTokenPastedInTheUserPanelIsSavedAndClearRemovesIt()
    {
        using var ctx = TestEnv.NewContext();
        var (auth, page) = await OpenTokenPanelAsync(ctx);

        // Types into the #web-token field and then clicks Save, both through the dispatcher.
        await page.InvokeAsync(() => page.Find("#web-token").Input(Remote.Server.IssueWebToken()));
        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent == "Save").Click());

        page.WaitForAssertion(() => Assert.Contains("no Go detected", page.Find(".token-feedback").TextContent));
        Assert.NotNull(await AppStorage.GetAsync("auth_web_token"));
        await page.InvokeAsync(() => page.Find(".token-clear-btn").Click());
        page.WaitForAssertion(() => Assert.False(auth.HasWebAuthToken));
        Assert.Null(await AppStorage.GetAsync("auth_web_token"));
    }

    [Fact]
    public async Task PlanBadgeFollowsTheSubscriptionAndTheOverrideOnlyChangesTheDisplay()
    {
        using var sp = TestEnv.BuildServices();
        await Remote.SignInAsync(sp);
        var auth = sp.GetRequiredService<AuthService>();
        await auth.SetWebAuthTokenAsync(Remote.Server.IssueWebToken());
        // Starts with the override off, because it persists across providers and earlier runs may
        // have left it on.
        await auth.SetGoOverrideAsync(false);
        try
        {
            // With neither a subscription nor the override, the badge is null and IsGoPlus is
            // false.
            await auth.RefreshProfileAsync();
            Assert.Null(auth.PlanBadge);
            Assert.False(auth.IsGoPlus);

            await auth.SetGoOverrideAsync(true);
            Assert.True(auth.IsGoPlus);
            Assert.Equal("Go+", auth.PlanBadge);
            // A new provider reading the override shows that SetGoOverrideAsync persists it.
            using var sp2 = TestEnv.BuildServices();
            Assert.True(sp2.GetRequiredService<AuthService>().GoOverride);
            // Turns the override off before granting the subscription, so the later Go+ badge can
            // come only from the refreshed profile.
            await auth.SetGoOverrideAsync(false);

            Remote.Server.GrantGoPlus();
            await auth.RefreshProfileAsync();
            Assert.Equal("Go+", auth.PlanBadge);
        }
        finally
        {
            // The server grant and the stored settings outlive this test, so all three are reset
            // even on failure.
            Remote.Server.GrantGoPlus(false);
            await auth.SetGoOverrideAsync(false);
            await auth.SetWebAuthTokenAsync(null);
        }
    }

    [Fact]
    public async Task TheWebTokenListenerEndsFalseWhenCancelled()
    {
        using var sp = TestEnv.BuildServices();
        var auth = sp.GetRequiredService<AuthService>();
        // The token cancels after 100 ms. The listener must then return false rather than throw or
        // keep waiting.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        Assert.False(await auth.StartWebTokenListenerAsync(cts.Token));
    }

    [Fact]
    public async Task ARelayedPlaylistLinkOpensThePlaylistInTheLibrary()
    {
        using var ctx = TestEnv.NewContext();
        await Remote.SignInAsync(ctx.Services);
        var playlist = Remote.Server.Playlists[^1];
        // Builds the link slug from the title. Lowercase, runs of characters other than a–z and
        // 0–9 become '-', and the ends are trimmed, so "Late Night Mix!" gives "late-night-mix".
        var slug = Regex.Replace(playlist.Title.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        var menu = ctx.Render<NavMenu>();

        // The extra si query must not stop the playlist from being matched by its slug.
        await OpenAsync($"nuages://soundcloud.com/someone/sets/{slug}?si=abc");

        menu.WaitForAssertion(() => Assert.EndsWith($"/library?playlist={playlist.Id}", Uri(ctx)));
    }

    [Fact]
    public void TopBarFiltersASubscribedPageAndElsewhereOpensSearch()
    {
        using var ctx = TestEnv.NewContext();
        var filter = ctx.Services.GetRequiredService<PageFilterState>();
        var activity = ctx.Services.GetRequiredService<SearchActivityState>();
        var bar = ctx.Render<TopSearchBar>();

        // While a page is subscribed, typing filters that page. The placeholder names it, and
        // Enter does not open search.
        filter.Subscribe("Library", null);
        bar.WaitForAssertion(() => Assert.Equal("Search in Library", bar.Find("input").GetAttribute("placeholder")));
        bar.Find("input").Input("daft");
        Assert.Equal("daft", filter.Query);
        Assert.Equal("Library", activity.Tab);
        bar.Find("input").KeyDown("Enter");
        Assert.DoesNotContain("/search", Uri(ctx));

        // After unsubscribing, the input is emptied and its text no longer reaches the filter.
        // Enter then opens search with the query encoded, the space becoming %20.
        filter.Unsubscribe();
        bar.WaitForAssertion(() => Assert.Equal("", bar.Find("input").GetAttribute("value") ?? ""));
        bar.Find("input").Input("daft punk");
        Assert.Equal("", filter.Query);
        bar.Find("input").KeyDown("Enter");
        Assert.EndsWith("/search?q=daft%20punk", Uri(ctx));

        // Hiding search removes the input entirely. The flag is set back to false at the end.
        filter.SetSearchHidden(true);
        bar.WaitForAssertion(() => Assert.Empty(bar.FindAll("input")));
        filter.SetSearchHidden(false);
    }
}
