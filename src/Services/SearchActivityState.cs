namespace Nuages.Services;

/// <summary>Where the user is typing a search, for the presence status ("Searching in …").</summary>
public class SearchActivityState
{
    public string? Tab { get; private set; }
    public string? Query { get; private set; }
    public DateTime LastInputUtc { get; private set; }

    public event Action? Changed;

    public void Report(string tab, string query)
    {
        Tab = tab;
        Query = query;
        LastInputUtc = DateTime.UtcNow;
        Changed?.Invoke();
    }

    public void Clear()
    {
        Tab = null;
        Query = null;
        Changed?.Invoke();
    }
}
