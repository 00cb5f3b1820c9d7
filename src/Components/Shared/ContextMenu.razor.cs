using Microsoft.AspNetCore.Components;

namespace Nuages.Components.Shared;

/// <summary>
/// Generic right-click / ⋯-button context menu shell. Show at X/Y with a backdrop
/// for click-away dismiss. Each item is either a separator or a click handler.
///
/// Pages stay in control of their own state; this component just renders the chrome
/// and bubbles back the clicked item + dismiss event.
/// </summary>
public partial class ContextMenu : ComponentBase
{
    [Parameter] public bool Visible { get; set; }
    /// <summary>Anchor X in viewport coordinates. We translate to top-left of menu unless <see cref="AnchorRight"/> is set.</summary>
    [Parameter] public double X { get; set; }
    /// <summary>
    /// Y is the top edge unless AnchorBottom is set. X and Y render as whole pixels, e.g. 12.6
    /// becomes 13px.
    /// </summary>
    [Parameter] public double Y { get; set; }
    /// <summary>True when (X, Y) is the menu's top-right corner — we shift left by the menu's width via CSS transform.</summary>
    [Parameter] public bool AnchorRight { get; set; }
    /// <summary>True when (X, Y) is the menu's bottom-left corner — we shift up by the menu's height.</summary>
    [Parameter] public bool AnchorBottom { get; set; }
    [Parameter] public IReadOnlyList<ContextMenuItem> Items { get; set; } = Array.Empty<ContextMenuItem>();
    [Parameter] public EventCallback OnClose { get; set; }

    private async Task InvokeItemAsync(ContextMenuItem item)
    {
        // Closing is awaited first, so the item's action runs after the page's close handler and
        // anything it sets is not reset by that handler.
        await OnClose.InvokeAsync();
        // An item with no Action only closes the menu.
        if (item.Action != null) await item.Action();
    }
}
