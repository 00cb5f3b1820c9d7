using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Nuages.Services;
using Nuages.StandIn;

namespace Nuages.Tests;

/// <summary>
/// The stand-in servers (stubs/Api), started once per test run on a free port. NUAGES_REMOTE points at them
/// before any test runs, so every request the app makes for a remote host lands here.
/// </summary>
public static class Remote
{
    public static StandInServer Server { get; } = Start();

    static StandInServer Start()
    {
        var s = StandInServer.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("NUAGES_REMOTE", s.BaseUrl);
        return s;
    }

    [ModuleInitializer]
    internal static void Init() => _ = Server;

    /// <summary>Signs the app in as the stand-in's account: fresh tokens in AppStorage, then AuthService reads them.
    /// With <paramref name="webToken"/> it also saves a web-session token (needed by v2-only pages).</summary>
    public static async Task SignInAsync(IServiceProvider sp, bool webToken = false, TimeSpan? lifetime = null)
    {
        var life = lifetime ?? TimeSpan.FromHours(1);
        var (access, refresh) = Server.IssueTokens(life);
        await AppStorage.SetAsync("auth_access_token", access);
        await AppStorage.SetAsync("auth_refresh_token", refresh);
        await AppStorage.SetAsync("auth_expires_at", DateTimeOffset.UtcNow.Add(life).ToUnixTimeSeconds().ToString());
        // An earlier test's web token would otherwise stay in the process-wide storage.
        if (webToken) await AppStorage.SetAsync("auth_web_token", Server.IssueWebToken());
        else AppStorage.Remove("auth_web_token");
        await sp.GetRequiredService<AuthService>().InitializeAsync();
    }
}
