using Microsoft.JSInterop;

namespace Nuages.Services;

public class ImagesQualityService
{
    public ImagesQuality Mode { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public ImagesQuality EffectiveSize => throw new NotImplementedException();
    public ImagesQuality GetAutoSize() => throw new NotImplementedException();
    public Task InitializeAsync(IJSRuntime js) => throw new NotImplementedException();
    public string? ResizeUrl(string? url, ImageContext context) => throw new NotImplementedException();
}
