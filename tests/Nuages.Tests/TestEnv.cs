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
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
    }

    /// <summary>The services as Program registers them.</summary>
    public static ServiceProvider BuildServices()
    {
        var services = new ServiceCollection();
        Program.AddAppServices(services);
        return services.BuildServiceProvider();
    }
}
