namespace Nuages.Services;

public static class BuildConfig
{
#if DEBUG
    public static bool IsDebug => true;
#else
    public static bool IsDebug => false;
#endif

    /// <summary>The settings page's debug menu only shows in a Debug build.</summary>
    public static bool ShowDebugMenu => IsDebug;
}

public static class AppVersion
{
    public const string Current = "0.0.4";
}
