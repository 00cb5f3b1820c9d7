using System.Runtime.CompilerServices;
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
        // .NET answers "" for an XDG folder that doesn't exist, so they are made first.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, ".config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, ".local", "share")).FullName);
    }

    /// <summary>The services as Program registers them.</summary>
    public static ServiceProvider BuildServices()
    {
        var services = new ServiceCollection();
        Program.AddAppServices(services);
        return services.BuildServiceProvider();
    }
}
