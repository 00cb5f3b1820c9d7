using System.Text.RegularExpressions;
using Microsoft.JSInterop;
using Microsoft.Maui.Storage;

namespace Nuages.Services;

/// <summary>
/// The artwork size: a fixed choice, or Auto, which follows the window size. Artwork URLs carry
/// their size as a suffix (…-large.jpg), so resizing is a suffix swap.
/// </summary>
public class ImagesQualityService
{
    private const string ModeKey = "images_quality";
    private ImagesQuality _mode = Preferences.Default.Get(ModeKey, ImagesQuality.Auto);
    // Until the window is measured, Auto behaves as Medium.
    private ImagesQuality _auto = ImagesQuality.Medium;

    public ImagesQuality Mode
    {
        get => _mode;
        set { _mode = value; Preferences.Default.Set(ModeKey, value); }
    }

    public ImagesQuality EffectiveSize => _mode == ImagesQuality.Auto ? _auto : _mode;

    public ImagesQuality GetAutoSize() => _auto;

    public async Task InitializeAsync(IJSRuntime js)
    {
        try
        {
            var vp = await js.InvokeAsync<ViewportSize>("getViewportSize");
            var w = Math.Max(vp.W, vp.H);
            _auto = w < 900 ? ImagesQuality.Small : w < 1800 ? ImagesQuality.Medium : ImagesQuality.Large;
        }
        catch
        {
            // No script yet (or prerendering): keep the last size.
        }
    }

    public string? ResizeUrl(string? url, ImageContext context)
    {
        if (url is null) return null;
        var size = (context, EffectiveSize) switch
        {
            (ImageContext.Thumbnail, ImagesQuality.Small) => "large",
            (ImageContext.Thumbnail, ImagesQuality.Medium) or (ImageContext.Hero, ImagesQuality.Small) => "t300x300",
            (ImageContext.Hero, ImagesQuality.Large) => "original",
            _ => "t500x500",
        };
        return SizeSuffix.Replace(url, "-" + size, 1);
    }

    private static readonly Regex SizeSuffix = new(@"-(?:large|small|tiny|mini|badge|crop|original|t\d+x\d+)(?=\.\w+(?:\?|$))");

    private record ViewportSize(double W, double H);
}
