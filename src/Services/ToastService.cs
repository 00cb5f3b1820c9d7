/*
 * Keeps a lock-guarded list of visible toasts. Each added toast gets a unique id, raises Changed
 * and schedules its own Dismiss after its duration. Changed is raised outside the lock, and for
 * timed removal it runs on a thread-pool continuation.
 */
namespace Nuages.Services;

public record Toast(long Id, string Message, string Icon, string? ActionLabel, Action? Action);

/// <summary>Short messages shown by ToastHost; each goes away after its duration.</summary>
public class ToastService
{
    private readonly List<Toast> _toasts = new();
    private readonly Lock _lock = new();
    private long _nextId;

    public event Action? Changed;

    public IReadOnlyList<Toast> Toasts
    {
        // Returns a copy taken under the lock, so callers can enumerate while timers remove
        // entries.
        get { lock (_lock) return _toasts.ToList(); }
    }

    public void Show(string message, string icon = "ℹ️", int duration = 3000) =>
        Add(message, icon, null, null, duration);

    public void ShowWithAction(string message, string icon, string actionLabel, Action action) =>
        Add(message, icon, actionLabel, action, 8000);

    public void Dismiss(long id)
    {
        // Raises Changed even if the id was already gone.
        lock (_lock) _toasts.RemoveAll(t => t.Id == id);
        Changed?.Invoke();
    }

    private void Add(string message, string icon, string? actionLabel, Action? action, int duration)
    {
        // Ids start at 1 and stay unique across threads.
        var toast = new Toast(Interlocked.Increment(ref _nextId), message, icon, actionLabel, action);
        lock (_lock) _toasts.Add(toast);
        Changed?.Invoke();
        // If the user already dismissed the toast, this later Dismiss finds nothing to remove.
        _ = Task.Delay(duration).ContinueWith(_ => Dismiss(toast.Id));
    }
}
