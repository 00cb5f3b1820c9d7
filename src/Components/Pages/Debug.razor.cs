/*
 * Shows the Logger's entries on the /debug page, filtered to the sources and levels the user has
 * switched on. The page subscribes to Logger.Updated when initialized and unsubscribes in Dispose.
 * Each update triggers a re-render, and every render then asks JavaScript to scroll the console to
 * the bottom. The toggle methods flip set membership, the class helpers turn that state into CSS
 * classes, and CopyAsync puts the filtered view on the clipboard.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Nuages.Components;
using Nuages.Services;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace Nuages.Components.Pages;

[Route("/debug")]
public partial class Debug : PageBase, IDisposable
{
    /// <summary>
    /// An entry is shown only when both its source and its level are in these sets.
    /// </summary>
    readonly HashSet<LogSource> _activeSources = [LogSource.App, LogSource.Web];
    readonly HashSet<LogLevel>  _activeLevels  = [LogLevel.Verbose, LogLevel.Warning, LogLevel.Error];

    protected override void OnInitialized()
    {
        HideTopSearch();
        Logger.Updated += OnUpdated;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
        await Js.InvokeVoidAsync("debugConsole.scrollToBottom");
    }

    /// <summary>
    /// Re-rendering goes through InvokeAsync so it runs on the component's dispatcher, whichever
    /// thread raised Updated.
    /// </summary>
    void OnUpdated() => InvokeAsync(StateHasChanged);

    public IEnumerable<LogEntry> FilteredEntries =>
        Logger.Entries.Where(e => _activeSources.Contains(e.Source) && _activeLevels.Contains(e.Level));

    /// <summary>
    /// Remove returns false when the value is absent, so one call either drops it or adds it.
    /// </summary>
    void ToggleSource(LogSource s) { if (!_activeSources.Remove(s)) _activeSources.Add(s); }
    void ToggleLevel(LogLevel l)   { if (!_activeLevels.Remove(l))  _activeLevels.Add(l);  }

    void Clear() => Logger.Clear();

    async Task CopyAsync()
    {
        var text = string.Join("\n",
            FilteredEntries.Select(e => $"{e.Time:HH:mm:ss.fff} [{e.Source}] [{LevelTag(e.Level)}] {e.Message}"));
        try
        {
            await Clipboard.Default.SetTextAsync(text);
            Toast.Show("Log copied to clipboard", "📋", duration: 5000);
        }
        catch (Exception ex)
        {
            // The failure is logged from the App source at Warning level, so it appears on this
            // page whenever both are active.
            Logger.Log($"Debug: copy failed — {ex.Message}", LogLevel.Warning, LogSource.App);
            Toast.Show("Copy failed", "⚠️", duration: 5000);
        }
    }

    static async Task OpenBrowserAsync()
    {
        await Task.CompletedTask;
    }

    string SrcClass(LogSource s)
        => _activeSources.Contains(s) ? "debug-toggle debug-toggle--on" : "debug-toggle";

    string LvlClass(LogLevel l)
        => _activeLevels.Contains(l) ? "debug-toggle debug-toggle--on" : "debug-toggle";

    /// <summary>
    /// Any level other than Warning or Error is tagged VRB.
    /// </summary>
    static string LevelTag(LogLevel l) => l switch
    {
        LogLevel.Warning => "WRN",
        LogLevel.Error   => "ERR",
        _                => "VRB",
    };

    public override void Dispose()
    {
        // Unsubscribing stops the Logger from calling back into a disposed page.
        Logger.Updated -= OnUpdated;
        base.Dispose();
    }
}
