using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Nuages.Services;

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
        // An index write an earlier test's cache started may land meanwhile: the folder is then not empty.
        for (var i = 0; Directory.Exists(dir); i++)
            try { Directory.Delete(dir, true); }
            catch (IOException) when (i < 50) { Thread.Sleep(20); }
    }

    /// <summary>Asks for a heart, which starts the load of the liked set in the background, and waits for it to land
    /// (it rewrites the download index, so it must not land in a later test).</summary>
    public static async Task<TrackLikeService> LoadedLikesAsync(IServiceProvider sp)
    {
        var likes = sp.GetRequiredService<TrackLikeService>();
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        likes.StateChanged += () => done.TrySetResult();
        likes.IsLiked(0);
        await done.Task.WaitAsync(TimeSpan.FromSeconds(15));
        return likes;
    }

    /// <summary>Every toast shown from now on. A toast goes away after 3 s, which a slow run may pass before it looks.</summary>
    public static ConcurrentQueue<string> ShownToasts(IServiceProvider sp)
    {
        var toasts = sp.GetRequiredService<ToastService>();
        var shown = new ConcurrentQueue<string>();
        toasts.Changed += () => { foreach (var t in toasts.Toasts) shown.Enqueue(t.Message); };
        return shown;
    }

    /// <summary>A bUnit context with the services as Program registers them; unset script calls answer loosely.</summary>
    public static BunitContext NewContext()
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        Program.AddAppServices(ctx.Services);
        return ctx;
    }

    /// <summary>The services as Program registers them.</summary>
    public static ServiceProvider BuildServices()
    {
        var services = new ServiceCollection();
        Program.AddAppServices(services);
        return services.BuildServiceProvider();
    }
}
