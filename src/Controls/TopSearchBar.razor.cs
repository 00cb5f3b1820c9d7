using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Nuages.Services;

namespace Nuages.Controls;

public partial class TopSearchBar : ComponentBase, IDisposable
{
    [Inject] private PageFilterState Filter { get; set; } = null!;
    [Inject] private SearchActivityState SearchActivity { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;

    private string _text = "";

    private bool Filtering => Filter.PageLabel != null;

    protected override void OnInitialized() => Filter.Changed += OnFilterChanged;

    // A page subscribed or left: the box shows that page's query (empty after a change of page).
    private void OnFilterChanged() => InvokeAsync(() =>
    {
        _text = Filter.Query;
        StateHasChanged();
    });

    private void OnInput(ChangeEventArgs e)
    {
        _text = e.Value?.ToString() ?? "";
        // On a page that called EnableFilter, the page filters as the user types.
        if (Filtering) Filter.Query = _text;
        SearchActivity.Report(Filter.PageLabel ?? "SoundCloud", _text);
    }

    private void OnKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") Clear();
        // Elsewhere the bar is a shortcut to the search page.
        else if (e.Key == "Enter" && !Filtering && !string.IsNullOrWhiteSpace(_text))
        {
            Nav.NavigateTo($"/search?q={Uri.EscapeDataString(_text.Trim())}");
            _text = "";
        }
    }

    private void Clear()
    {
        _text = "";
        if (Filtering) Filter.Query = "";
    }

    public void Dispose() => Filter.Changed -= OnFilterChanged;
}
