using Microsoft.JSInterop;

namespace Nuages.Services;

public enum AppTheme { Custom }

public record ThemePalette(AppTheme Theme, string Label, string SidebarTop, string SidebarBottom);

public class ThemeService
{
    public static IEnumerable<ThemePalette> Palettes => throw new NotImplementedException();
    public event Action? ThemeChanged;
    public AppTheme Current => throw new NotImplementedException();
    public string CustomSidebarTop => throw new NotImplementedException();
    public string CustomSidebarBottom => throw new NotImplementedException();
    public string CustomBgTop => throw new NotImplementedException();
    public string CustomBgBottom => throw new NotImplementedException();
    public string? CustomCss => throw new NotImplementedException();
    public bool BassReactiveEnabled => throw new NotImplementedException();
    public double BassIntensityMultiplier => throw new NotImplementedException();
    public double BassHueOffset => throw new NotImplementedException();
    public bool BassHueModulationEnabled => throw new NotImplementedException();
    public double BassCentroidRange => throw new NotImplementedException();
    public double BassCentroidSmoothing => throw new NotImplementedException();
    public int BassFrameRate => throw new NotImplementedException();
    public Task ApplyAsync(IJSRuntime js) => throw new NotImplementedException();
    public Task SetAsync(IJSRuntime js, AppTheme theme) => throw new NotImplementedException();
    public Task SetCustomColorsAsync(IJSRuntime js, string? sidebarTop, string? sidebarBottom, string? bgTop, string? bgBottom) => throw new NotImplementedException();
    public Task SetCustomCssAsync(IJSRuntime js, string? css) => throw new NotImplementedException();
    public Task SetBassReactiveEnabledAsync(IJSRuntime js, bool enabled) => throw new NotImplementedException();
    public Task SetBassIntensityAsync(IJSRuntime js, double value) => throw new NotImplementedException();
    public Task SetBassHueOffsetAsync(IJSRuntime js, double value) => throw new NotImplementedException();
    public Task SetBassHueModulationEnabledAsync(IJSRuntime js, bool enabled) => throw new NotImplementedException();
    public Task SetBassCentroidRangeAsync(IJSRuntime js, double value) => throw new NotImplementedException();
    public Task SetBassCentroidSmoothingAsync(IJSRuntime js, double value) => throw new NotImplementedException();
    public Task SetBassFrameRateAsync(IJSRuntime js, int fps) => throw new NotImplementedException();
}
