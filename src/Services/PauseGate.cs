namespace NiceExplorer.Services;

/// <summary>Lets a running job stop between steps while it is paused.</summary>
public sealed class PauseGate
{
    private readonly object sync = new();
    private TaskCompletionSource? paused;

    public bool IsPaused { get { lock (sync) return paused != null; } }

    public void Pause()
    {
        lock (sync) paused ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public void Resume()
    {
        TaskCompletionSource? p;
        lock (sync) { p = paused; paused = null; }
        p?.TrySetResult();
    }

    /// <summary>Returns at once when not paused; otherwise waits for Resume or the cancellation.</summary>
    public Task WaitAsync(CancellationToken ct)
    {
        Task t;
        lock (sync) t = paused?.Task ?? Task.CompletedTask;
        return t.WaitAsync(ct);
    }
}
