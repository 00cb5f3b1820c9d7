/*
 * Lists the app's pages as route, label and SVG icon path, and turns AuthService's
 * OpenPathRequested events into navigation. The handler is attached in OnInitialized and detached
 * in Dispose, so it is live only while this menu is rendered. Each event is queued onto the
 * component's dispatcher through InvokeAsync before NavigationManager.NavigateTo runs, because
 * navigation has to happen on the renderer's context.
 */
using Microsoft.AspNetCore.Components;
using Nuages.Services;

namespace Nuages.Controls;

public partial class NavMenu : ComponentBase, IDisposable
{
    [Inject] private AuthService Auth { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;

    /// <summary>Every page of the app; BottomNav shows the first few of them.</summary>
    internal static readonly (string Href, string Label, string Icon)[] Links =
    [
        ("/home", "Home", "M10 20v-6h4v6h5v-8h3L12 3 2 12h3v8z"),
        ("/search", "Search", "M15.5 14h-.79l-.28-.27A6.47 6.47 0 0 0 16 9.5 6.5 6.5 0 1 0 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z"),
        ("/library", "Library", "M20 2H8c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zm-2 5h-3v5.5a2.5 2.5 0 0 1-5 0 2.5 2.5 0 0 1 2.5-2.5c.57 0 1.08.19 1.5.51V5h4v2zM4 6H2v14c0 1.1.9 2 2 2h14v-2H4V6z"),
        ("/liked", "Liked", "M12 21.35l-1.45-1.32C5.4 15.36 2 12.28 2 8.5 2 5.42 4.42 3 7.5 3c1.74 0 3.41.81 4.5 2.09C13.09 3.81 14.76 3 16.5 3 19.58 3 22 5.42 22 8.5c0 3.78-3.4 6.86-8.55 11.54L12 21.35z"),
        ("/user", "Account", "M12 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm0 2c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z"),
        ("/history", "History", "M13 3a9 9 0 0 0-9 9H1l3.89 3.89L9 12H6c0-3.87 3.13-7 7-7s7 3.13 7 7-3.13 7-7 7c-1.93 0-3.68-.79-4.94-2.06l-1.42 1.42A9 9 0 1 0 13 3zm-1 5v5l4.28 2.54.72-1.21-3.5-2.08V8H12z"),
        ("/downloaded", "Downloaded", "M19 9h-4V3H9v6H5l7 7 7-7zM5 18v2h14v-2H5z"),
        ("/queue", "Queue", "M15 6H3v2h12V6zm0 4H3v2h12v-2zM3 16h8v-2H3v2zM17 6v8.18c-.31-.11-.65-.18-1-.18-1.66 0-3 1.34-3 3s1.34 3 3 3 3-1.34 3-3V8h3V6h-5z"),
        ("/lyrics", "Lyrics", "M14 17H4v2h10v-2zm6-8H4v2h16V9zM4 15h16v-2H4v2zM4 5v2h16V5H4z"),
        ("/eq", "Equalizer", "M10 20h4V4h-4v16zm-6 0h4v-8H4v8zM16 9v11h4V9h-4z"),
        ("/debug", "Debug", "M20 8h-2.81a6 6 0 0 0-1.82-1.96L17 4.41 15.59 3l-2.17 2.17a6 6 0 0 0-2.83 0L8.41 3 7 4.41l1.62 1.63C7.88 6.55 7.26 7.22 6.81 8H4v2h2.09c-.05.33-.09.66-.09 1v1H4v2h2v1c0 .34.04.67.09 1H4v2h2.81a6 6 0 0 0 10.38 0H20v-2h-2.09c.05-.33.09-.66.09-1v-1h2v-2h-2v-1c0-.34-.04-.67-.09-1H20V8zm-6 8h-4v-2h4v2zm0-4h-4v-2h4v2z"),
    ];

    // A relayed link (e.g. a playlist) asks AuthService to open a page; only a component can navigate.
    protected override void OnInitialized() => Auth.OpenPathRequested += OnOpenPath;

    /// <summary>
    /// The task from InvokeAsync is not awaited, so the handler returns before the navigation runs.
    /// </summary>
    private void OnOpenPath(string path) => InvokeAsync(() => Nav.NavigateTo(path));

    /// <summary>
    /// Without this, the singleton AuthService would keep holding this disposed component and keep
    /// navigating through it.
    /// </summary>
    public void Dispose() => Auth.OpenPathRequested -= OnOpenPath;
}
