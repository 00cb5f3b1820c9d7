/*
 * Blazor page at /queue that lists the shared Player's queue and lets the user jump to, reorder,
 * remove or clear tracks. It subscribes to Player.StateChanged on initialization and unsubscribes
 * on disposal, so changes made elsewhere also re-render it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Nuages.Components.Pages;

[Route("/queue")]
public partial class Queue : PageBase
{
    protected override void OnInitialized()
    {
        base.OnInitialized();
        Player.StateChanged += OnPlayerStateChanged;
    }

    public override void Dispose()
    {
        // Unsubscribing keeps the Player from calling back into this page after it is disposed.
        Player.StateChanged -= OnPlayerStateChanged;
        base.Dispose();
    }

    /// <summary>
    /// InvokeAsync routes the re-render through the component's dispatcher, since the Player raises
    /// this event outside the page's own handlers.
    /// </summary>
    void OnPlayerStateChanged() => InvokeAsync(StateHasChanged);

    async Task JumpToAsync(int index) => await Player.PlayAtIndexAsync(index);

    /// <summary>
    /// These handlers call StateHasChanged themselves after each synchronous Player change.
    /// </summary>
    void MoveUp(int index)   { Player.MoveUp(index);      StateHasChanged(); }
    void MoveDown(int index) { Player.MoveDown(index);    StateHasChanged(); }
    void Remove(int index)   { Player.RemoveFromQueue(index); StateHasChanged(); }

    void ClearUpcoming()     { Player.ClearUpcoming(); StateHasChanged(); }

    async Task OpenTrackContextAsync(MouseEventArgs e, Services.Track track, int index)
    {
        // Each lambda captures the index at the moment the menu opens, so every menu action
        // targets that queue position.
        await OpenContext(e,
        [
            MenuPlay(() => JumpToAsync(index), "Play now"),
            MenuItem("Move up",   MenuIcon.MoveUp,   () => MoveUp(index),   false),
            MenuItem("Move down", MenuIcon.MoveDown, () => MoveDown(index), false),
            ContextMenuItem.Separator,
            MenuLike(track, false),
            ContextMenuItem.Separator,
            MenuItem("Remove from queue",
                MenuIcon.Remove,
                () => Remove(index), false),
        ]);
    }

    static string FormatDuration(long ms) => Services.Strings.Duration(ms);
}
