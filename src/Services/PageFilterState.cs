namespace Nuages.Services;

/// <summary>
/// The top-bar search as a filter of the current page. A page opts in with Subscribe; the bar
/// writes Query and the page reads it on QueryChanged.
/// </summary>
public class PageFilterState
{
    private string _query = "";

    /// <summary>The query typed in the top bar (empty while no page is subscribed).</summary>
    public string Query
    {
        get => _query;
        set
        {
            if (_query == value) return;
            _query = value;
            QueryChanged?.Invoke();
        }
    }

    public string? PageLabel { get; private set; }
    public string? Placeholder { get; private set; }
    public bool SearchHidden { get; private set; }

    public event Action? QueryChanged;

    /// <summary>Subscription, placeholder or visibility changed: the bar re-renders.</summary>
    public event Action? Changed;

    public void Subscribe(string pageLabel, string? placeholder)
    {
        PageLabel = pageLabel;
        _query = "";
        SetPlaceholder(placeholder);
    }

    public void Unsubscribe()
    {
        PageLabel = null;
        _query = "";
        SetPlaceholder(null);
    }

    /// <summary>Null restores the default: "Search in {page}" on a subscribed page.</summary>
    public void SetPlaceholder(string? placeholder)
    {
        Placeholder = placeholder ?? (PageLabel is null ? null : $"Search in {PageLabel}");
        Changed?.Invoke();
    }

    public void SetSearchHidden(bool hidden)
    {
        SearchHidden = hidden;
        Changed?.Invoke();
    }
}
