/*
 * Holds the window's theme settings, each read from Preferences with a default when the service is
 * built. Every setter first updates its property, then calls SaveAsync. SaveAsync persists the
 * value, sends the complete set of values to the page in one ApplyAsync call, then raises
 * ThemeChanged. Each change therefore needs an IJSRuntime, and the page always gets all values
 * together.
 */
using Microsoft.JSInterop;
using Microsoft.Maui.Storage;

namespace Nuages.Services;

/// <summary>
/// Custom has no entry in Palettes. ApplyAsync relies on that to fall back to the four custom
/// colours.
/// </summary>
public enum AppTheme { Midnight, Ocean, Forest, Sunset, Rose, Graphite, Custom }

/// <summary>Sidebar and page-background gradients of one built-in theme.</summary>
public record ThemePalette(AppTheme Theme, string Label, string SidebarTop, string SidebarBottom, string BgTop, string BgBottom);

/// <summary>
/// The window's colours: a palette or the four custom colours, the user's own CSS and the
/// bass-reactive animation. Every value is persisted in Preferences and pushed to the page
/// whole through nuages.theme.apply (settings.js).
/// </summary>
public class ThemeService
{
    public static IEnumerable<ThemePalette> Palettes { get; } =
    [
        new(AppTheme.Midnight, "Midnight", "#1e1b3a", "#0d0c1a", "#17152b", "#08080f"),
        new(AppTheme.Ocean, "Ocean", "#0f3b57", "#071a2b", "#0c2436", "#050d16"),
        new(AppTheme.Forest, "Forest", "#1d4030", "#0a1a12", "#13261d", "#060d09"),
        new(AppTheme.Sunset, "Sunset", "#7a2e2a", "#2b1020", "#2e1618", "#10080b"),
        new(AppTheme.Rose, "Rose", "#6b2450", "#240c1f", "#2a1424", "#0f070d"),
        new(AppTheme.Graphite, "Graphite", "#3a3a3f", "#18181b", "#1f1f23", "#0b0b0c"),
    ];

    private static Preferences P => Preferences.Default;

    /// <summary>Fires after any change has been saved and pushed to the page.</summary>
    public event Action? ThemeChanged;

    /// <summary>
    /// Stored as the enum name. A missing or unknown name falls back to Midnight.
    /// </summary>
    public AppTheme Current { get; private set; } =
        Enum.TryParse<AppTheme>(P.Get("theme", ""), out var t) ? t : AppTheme.Midnight;
    public string CustomSidebarTop { get; private set; } = P.Get("theme_custom_sidebar_top", "#3b2a6b");
    public string CustomSidebarBottom { get; private set; } = P.Get("theme_custom_sidebar_bottom", "#120d24");
    public string CustomBgTop { get; private set; } = P.Get("theme_custom_bg_top", "#1a1430");
    public string CustomBgBottom { get; private set; } = P.Get("theme_custom_bg_bottom", "#09070f");
    /// <summary>
    /// Null means no custom stylesheet has been set.
    /// </summary>
    public string? CustomCss { get; private set; } = P.Get<string?>("theme_custom_css", null);
    public bool BassReactiveEnabled { get; private set; } = P.Get("bass_enabled", false);
    /// <summary>
    /// Values loaded here are used as stored. The clamping ranges further down apply only to values
    /// passed through the setters.
    /// </summary>
    public double BassIntensityMultiplier { get; private set; } = P.Get("bass_intensity", 1.0);
    public double BassHueOffset { get; private set; } = P.Get("bass_hue_offset", 0.0);
    public bool BassHueModulationEnabled { get; private set; } = P.Get("bass_hue_mod", false);
    public double BassCentroidRange { get; private set; } = P.Get("bass_centroid_range", 1.0);
    public double BassCentroidSmoothing { get; private set; } = P.Get("bass_centroid_smoothing", 0.8);
    public int BassFrameRate { get; private set; } = P.Get("bass_fps", 30);

    public Task ApplyAsync(IJSRuntime js)
    {
        // For Custom, or any theme without a palette, a temporary palette is built from the
        // current custom colours.
        var p = Palettes.FirstOrDefault(x => x.Theme == Current)
                ?? new(AppTheme.Custom, "Custom", CustomSidebarTop, CustomSidebarBottom, CustomBgTop, CustomBgBottom);
        // The anonymous object's member names become the keys the page's apply function reads.
        // Renaming one silently drops that setting on the page side.
        return js.InvokeVoidAsync("nuages.theme.apply", new
        {
            sidebarTop = p.SidebarTop, sidebarBottom = p.SidebarBottom, bgTop = p.BgTop, bgBottom = p.BgBottom,
            css = CustomCss,
            bass = BassReactiveEnabled, intensity = BassIntensityMultiplier, hueOffset = BassHueOffset,
            hueMod = BassHueModulationEnabled, range = BassCentroidRange, smoothing = BassCentroidSmoothing,
            fps = BassFrameRate,
        }).AsTask();
    }

    /// <summary>Saves one value, then pushes the whole theme to the page.</summary>
    private async Task SaveAsync<T>(IJSRuntime js, string key, T value)
    {
        // Persisting comes first, so the value is kept even if the page call fails. In that case
        // ThemeChanged is not raised.
        P.Set(key, value);
        await ApplyAsync(js);
        ThemeChanged?.Invoke();
    }

    /// <summary>
    /// The assignment sets Current before saving, so ApplyAsync already sees the new theme.
    /// </summary>
    public Task SetAsync(IJSRuntime js, AppTheme theme) => SaveAsync(js, "theme", (Current = theme).ToString());

    /// <summary>A null colour keeps the slot as it is.</summary>
    public Task SetCustomColorsAsync(IJSRuntime js, string? sidebarTop, string? sidebarBottom, string? bgTop, string? bgBottom)
    {
        // The first three colours are written directly. Only the last goes through SaveAsync, so
        // four changes cost one page push and one ThemeChanged.
        P.Set("theme_custom_sidebar_top", CustomSidebarTop = sidebarTop ?? CustomSidebarTop);
        P.Set("theme_custom_sidebar_bottom", CustomSidebarBottom = sidebarBottom ?? CustomSidebarBottom);
        P.Set("theme_custom_bg_top", CustomBgTop = bgTop ?? CustomBgTop);
        return SaveAsync(js, "theme_custom_bg_bottom", CustomBgBottom = bgBottom ?? CustomBgBottom);
    }

    /// <summary>A blank box removes the custom stylesheet.</summary>
    public Task SetCustomCssAsync(IJSRuntime js, string? css) =>
        SaveAsync(js, "theme_custom_css", CustomCss = string.IsNullOrWhiteSpace(css) ? null : css);

    public Task SetBassReactiveEnabledAsync(IJSRuntime js, bool enabled) =>
        SaveAsync(js, "bass_enabled", BassReactiveEnabled = enabled);

    /// <summary>
    /// Clamped to 0–2, so 3 is stored as 2.
    /// </summary>
    public Task SetBassIntensityAsync(IJSRuntime js, double value) =>
        SaveAsync(js, "bass_intensity", BassIntensityMultiplier = Math.Clamp(value, 0, 2));

    public Task SetBassHueOffsetAsync(IJSRuntime js, double value) =>
        SaveAsync(js, "bass_hue_offset", BassHueOffset = Math.Clamp(value, -180, 180));

    public Task SetBassHueModulationEnabledAsync(IJSRuntime js, bool enabled) =>
        SaveAsync(js, "bass_hue_mod", BassHueModulationEnabled = enabled);

    /// <summary>
    /// Clamped to 0.1–4.
    /// </summary>
    public Task SetBassCentroidRangeAsync(IJSRuntime js, double value) =>
        SaveAsync(js, "bass_centroid_range", BassCentroidRange = Math.Clamp(value, 0.1, 4));

    /// <summary>
    /// Clamped to 0.5–0.95, so 1.0 becomes 0.95.
    /// </summary>
    public Task SetBassCentroidSmoothingAsync(IJSRuntime js, double value) =>
        SaveAsync(js, "bass_centroid_smoothing", BassCentroidSmoothing = Math.Clamp(value, 0.5, 0.95));

    /// <summary>
    /// Clamped to 12–60 frames per second, so 120 becomes 60.
    /// </summary>
    public Task SetBassFrameRateAsync(IJSRuntime js, int fps) =>
        SaveAsync(js, "bass_fps", BassFrameRate = Math.Clamp(fps, 12, 60));
}
