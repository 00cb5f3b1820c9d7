namespace Nuages.Services;

/// <summary>The running version, as the update check compares it.</summary>
public class AppVersionService
{
    public string Current => AppVersion.Current;
}
