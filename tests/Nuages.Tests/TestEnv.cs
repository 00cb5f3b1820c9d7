using System.Runtime.CompilerServices;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

// The tests share one stand-in server and the app's process-wide preferences.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nuages.Tests;

/// <summary>
/// Runs before any test: the app's data folders point at a temp folder, so nothing touches the
/// real home.
/// </summary>
public static class TestEnv
{
    public static string Home { get; } = Path.Combine(Path.GetTempPath(), "nuages-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    public static void Init()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        // FileSystem makes both folders; UpdateBootstrap, which doesn't, would read "" for a missing one.
        _ = Microsoft.Maui.Storage.FileSystem.AppDataDirectory;
        // The machine is shared and slow: a render or the stand-in's answer may take seconds.
        BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(15);
    }

    /// <summary>Drops the downloads earlier tests left in the shared data folder.</summary>
    public static void ClearDownloads()
    {
        var dir = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "audio_cache");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>The services as Program registers them.</summary>
    public static ServiceProvider BuildServices()
    {
        var services = new ServiceCollection();
        Program.AddAppServices(services);
        return services.BuildServiceProvider();
    }
}
