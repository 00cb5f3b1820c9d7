using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Nuages.Services;

namespace Nuages.Controls;

public partial class ToastHost : ComponentBase, IDisposable
{
    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private DebugLogService Log { get; set; } = null!;
    [Inject] private IJSRuntime Js { get; set; } = null!;

    protected override void OnInitialized() => Toasts.Changed += OnChanged;

    private void OnChanged() => InvokeAsync(StateHasChanged);

    private DotNetObjectReference<DebugLogService>? _logRef;

    // This shell control is always on screen, so it hands the page's scripts the log they write
    // Web and Browser entries to.
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
            await Js.InvokeVoidAsync("nuages.debugLog.init", _logRef = DotNetObjectReference.Create(Log));
    }

    private void RunAction(Toast toast)
    {
        toast.Action?.Invoke();
        Toasts.Dismiss(toast.Id);
    }

    public void Dispose()
    {
        Toasts.Changed -= OnChanged;
        _logRef?.Dispose();
    }
}
