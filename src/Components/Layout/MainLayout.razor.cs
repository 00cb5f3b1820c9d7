/*
 * Renders the app's page shell: a sidebar with the nav menu, a main area with the search bar, an
 * optional offline banner and the routed page body, then the bottom nav, player bar and toast
 * host. The page body is held behind a loading placeholder until OnInitializedAsync finishes auth
 * setup. After the first render, it applies the theme, probes storage and hands JavaScript a
 * reference to this component, so JS can call OnOnline and OnOffline to toggle the banner.
 * DisposeAsync removes the theme subscription and the JS registration.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Nuages.Services;

namespace Nuages.Components.Layout;

public class MainLayout : LayoutComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Added as a bare attribute on every element built here, so these elements carry the same
    /// attribute as the prebuilt markup in the constants below.
    /// </summary>
    private const string Scope = "b-oxhweuv19w";

    private const string OfflineBanner =
        "<div class=\"offline-banner\" b-oxhweuv19w><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"currentColor\" b-oxhweuv19w><path d=\"M22.99 9C19.15 5.16 13.8 3.76 8.84 4.78L11 6.94c3.57-.24 7.22 1.05 9.9 3.73l2.09-2.67zm-4 4c-1.29-1.29-2.84-2.13-4.49-2.56l2.66 2.66c.5.31.97.68 1.41 1.12L19 13zm-7 7l-4-4-4.59-4.59-1.41 1.42L3.41 14 2 15.41 5.59 19 7 20.41l1.41-1.41 3.18 3.18L13 20.41zM2.01 4.39L3.42 3 21 20.59 19.59 22 15.96 18.36 14 20.41 12.59 19 14.59 17 10 12.41l-.96.96L7.63 11.96l.97-.96L5.01 7.41l-1 .98z\" b-oxhweuv19w></path></svg>\r\n                Offline — only downloaded tracks are available\r\n            </div>";

    private const string LoadingPlaceholder =
        "<div class=\"feed-placeholder\" b-oxhweuv19w><p class=\"text-muted\" b-oxhweuv19w>Loading…</p></div>";

    [Inject] private ThemeService Theme { get; set; } = default!;
    [Inject] private IJSRuntime Js { get; set; } = default!;
    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;

    private bool _isOnline = true;
    private bool _authReady;
    /// <summary>
    /// Created after the first render and passed to JS; it stays null until then and is disposed in
    /// DisposeAsync.
    /// </summary>
    private DotNetObjectReference<MainLayout>? _ref;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sidebar");
        builder.AddAttribute(5, Scope);
        builder.OpenComponent<NavMenu>(6);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(8, "main");
        builder.AddAttribute(9, Scope);
        builder.OpenComponent<TopSearchBar>(10);
        builder.CloseComponent();

        // _isOnline starts true, so the banner appears only once JS reports the app is offline.
        if (!_isOnline)
            builder.AddMarkupContent(11, OfflineBanner);

        builder.OpenElement(12, "article");
        builder.AddAttribute(13, "class", "content px-4");
        builder.AddAttribute(14, Scope);
        // Pages don't render until auth initialization completes, so no page renders before auth
        // setup has run.
        if (_authReady)
            builder.AddContent(15, Body);
        else
            builder.AddMarkupContent(16, LoadingPlaceholder);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<BottomNav>(18);
        builder.CloseComponent();
        builder.OpenComponent<PlayerBar>(20);
        builder.CloseComponent();
        builder.OpenComponent<ToastHost>(22);
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribed here and removed again in DisposeAsync.
        Theme.ThemeChanged += OnThemeChanged;
        await Auth.InitializeAsync();
        _authReady = true;
    }

    /// <summary>
    /// The returned task is not awaited, because the event handler returns void.
    /// </summary>
    private void OnThemeChanged() => Theme.ApplyAsync(Js);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // JS interop is unavailable before the first render, so this setup runs once, right after
        // it.
        if (!firstRender) return;
        await Theme.ApplyAsync(Js);

        await AppStorage.ProbeAsync();
        if (!AppStorage.IsSecureStorageAvailable)
            Toast.Show("Unsigned build — credentials stored in UserDefaults (unencrypted)", "🔓", 10000);

        _ref = DotNetObjectReference.Create(this);
        await Js.InvokeVoidAsync("nuages.onlineStatus.init", _ref);
        // Seeds _isOnline from JS; the explicit StateHasChanged is needed because
        // OnAfterRenderAsync does not trigger a rerender on its own.
        _isOnline = await Js.InvokeAsync<bool>("nuages.onlineStatus.isOnline");
        StateHasChanged();
    }

    [JSInvokable]
    public void OnOnline()
    {
        _isOnline = true;
        Toast.Show("Back online", "🌐");
        // These calls come from JS, so the rerender is routed through InvokeAsync onto the
        // renderer's context.
        InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public void OnOffline()
    {
        _isOnline = false;
        InvokeAsync(StateHasChanged);
    }

    public async ValueTask DisposeAsync()
    {
        Theme.ThemeChanged -= OnThemeChanged;
        // Errors from JS are swallowed so that disposal still reaches _ref.Dispose, for example
        // when the JS runtime is already gone.
        try { await Js.InvokeVoidAsync("nuages.onlineStatus.dispose"); } catch { }
        _ref?.Dispose();
    }
}
