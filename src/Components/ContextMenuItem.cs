namespace Nuages.Components
{
    /// <summary>
    /// This is one context-menu entry. Separator entries use only IsSeparator.
    /// </summary>
    public class ContextMenuItem
    {
        public string Label { get; init; } = "";
        /// <summary>Path data of a 24x24 filled glyph shown for the menu item.</summary>
        public string? IconPath { get; init; }
        public Func<Task>? Action { get; init; }
        public bool Destructive { get; init; }
        public bool IsSeparator { get; init; }

        /// <summary>
        /// This is one shared instance, with no label and no action.
        /// </summary>
        public static readonly ContextMenuItem Separator = new() { IsSeparator = true };
    }
}
