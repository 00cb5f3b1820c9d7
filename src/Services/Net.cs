using Microsoft.Maui.Networking;

namespace Nuages.Services;

public static class Net
{
    /// <summary>
    /// Only full internet access counts; constrained or local-only access reads as offline.
    /// </summary>
    public static bool IsOnline => Connectivity.Current.NetworkAccess == NetworkAccess.Internet;
}
