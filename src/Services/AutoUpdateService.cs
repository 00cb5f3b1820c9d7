using System.IO.Compression;
using System.Net.Http.Json;
using System.Runtime.InteropServices;

namespace Nuages.Services;

/// <summary>
/// Reads the update feed and stages a newer build for UpdateBootstrap, which applies it at the
/// next start.
/// </summary>
public class AutoUpdateService
{
    private const string FeedUrl = "https://updates.invalid/latest.json";

    private sealed record Feed(string? Version, Dictionary<string, string>? Assets);

    /// <summary>Feed asset key of this build, e.g. linux-x64.</summary>
    private static string Platform =>
        (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsLinux() ? "linux" : "osx") + "-"
        + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    private readonly Lock _lock = new();
    private Task<string?>? _check;
    private readonly AppVersionService _version;
    private readonly DebugLogService _log;

    public AutoUpdateService(AppVersionService version, DebugLogService log)
    {
        _version = version;
        _log = log;
    }

    /// <summary>
    /// The staged version, or null when nothing newer is offered or the download failed. A check
    /// already running (the one at start, or an earlier click) is shared, so two never stage at once.
    /// </summary>
    public Task<string?> CheckAndStageAsync()
    {
        lock (_lock) return _check is { IsCompleted: false } ? _check : _check = Task.Run(CheckCoreAsync);
    }

    private async Task<string?> CheckCoreAsync()
    {
        if (!UpdateBootstrap.IsSupportedPlatform) return null;
        try
        {
            var feed = await SharedHttp.Default.GetFromJsonAsync<Feed>(FeedUrl);
            var offered = feed?.Version?.TrimStart('v', 'V');
            if (!System.Version.TryParse(offered, out var next) || !System.Version.TryParse(_version.Current, out var running)
                || next <= running)
                return null;
            if (UpdateBootstrap.IsStagedReady(offered!)) return offered;
            if (feed!.Assets?.GetValueOrDefault(Platform) is not { } url)
            {
                _log.Log($"Update {offered}: no payload for {Platform}", LogLevel.Warning, LogSource.App);
                return null;
            }

            var dir = UpdateBootstrap.BeginStaging();
            await using (var zip = await SharedHttp.Default.GetStreamAsync(url))
                await ZipFile.ExtractToDirectoryAsync(zip, dir, overwriteFiles: true);
            UpdateBootstrap.MarkReady(offered!);
            _log.Log($"Update {offered} staged", LogLevel.Verbose, LogSource.App);
            return UpdateBootstrap.IsStagedReady(offered!) ? offered : null;
        }
        catch (Exception ex)
        {
            _log.Log($"Update check failed — {ex.Message}", LogLevel.Warning, LogSource.App);
            return null;
        }
    }
}
