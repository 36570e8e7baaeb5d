using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;

namespace NiceExplorer.Services;

public enum TransferState { Queued, Running, Paused, Done, Failed }

/// <summary>A row of the transfers panel: a copy, an FTP transfer, a download or another long job.</summary>
public sealed class TransferItem : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private string name = "";
    private string? extra, target, folder, error;
    private double percent;
    private TransferState state;
    private bool paused;

    public string Name { get => name; set => Set(ref name, value, nameof(Name)); }
    /// <summary>"↑" upload, "↓" download, or the kind of local job ("→", "ZIP", "GIF"...).</summary>
    public string Kind { get; init; } = "";
    /// <summary>The file or folder the job writes, shown on a click.</summary>
    public string? Target { get => target; set => Set(ref target, value, nameof(Target)); }
    /// <summary>The folder the job works in, shown when the target is gone.</summary>
    public string? Folder { get => folder; set => Set(ref folder, value, nameof(Folder)); }
    /// <summary>A status line beside the name ("In coda...").</summary>
    public string? Extra { get => extra; set => Set(ref extra, value, nameof(Extra)); }
    public string? Error { get => error; set => Set(ref error, value, nameof(Error)); }

    /// <summary>Progress from 0 to 100.</summary>
    public double Percent
    {
        get => percent;
        set { Set(ref percent, Math.Clamp(value, 0, 100), nameof(Percent)); Raise(nameof(Fraction)); }
    }

    /// <summary>Progress from 0 to 1.</summary>
    public double Fraction { get => percent / 100; set => Percent = value * 100; }

    public TransferState State
    {
        get => state;
        set { Set(ref state, value, nameof(State)); Raise(nameof(Running)); Raise(nameof(Finished)); }
    }

    public bool Running => state is TransferState.Queued or TransferState.Running or TransferState.Paused;
    public bool Finished => !Running;
    public bool IsPaused => paused;

    /// <summary>Stops the job; null when it cannot be stopped.</summary>
    public Action? Cancel { get; set; }
    /// <summary>Called with true to pause and false to resume; null when it cannot pause.</summary>
    public Action<bool>? PauseHandler { get; set; }

    public void TogglePause()
    {
        if (PauseHandler == null || !Running) return;
        paused = !paused;
        PauseHandler(paused);
        Raise(nameof(IsPaused));
        if (state != TransferState.Queued) State = paused ? TransferState.Paused : TransferState.Running;
        TransferManager.RaiseStateChanged();
    }

    private void Set<T>(ref T field, T value, string prop)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Raise(prop);
    }

    private void Raise(string prop) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
}

/// <summary>
/// The program's transfer queue: runs the queued jobs a few at a time with progress, pause and
/// cancel, and records the jobs that run elsewhere (Track/Finish), for the transfers panel.
/// </summary>
public static class TransferManager
{
    /// <summary>Local jobs that may run at once.</summary>
    public const int LocalSlots = 2;

    // The list is bound in the UI: it changes on the thread that first touched the queue.
    private static readonly SynchronizationContext? ui = SynchronizationContext.Current;
    private static readonly DlSlots Local = new(() => LocalSlots);
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Sites = new(StringComparer.OrdinalIgnoreCase);

    public static ObservableCollection<TransferItem> Items { get; } = new();

    /// <summary>Raised when an item is added, removed, paused, resumed or finishes.</summary>
    public static event Action? StateChanged;
    /// <summary>Raised when an item finishes, well or not.</summary>
    public static event Action<TransferItem>? ItemDone;

    public static bool HasFinished => Items.Any(i => i.Finished);

    internal static void RaiseStateChanged() => StateChanged?.Invoke();

    private static void OnUi(Action a)
    {
        if (ui == null) a(); else ui.Send(_ => a(), null);
    }

    public static void ClearFinished()
    {
        OnUi(() => { foreach (var i in Items.Where(i => i.Finished).ToList()) Items.Remove(i); });
        StateChanged?.Invoke();
    }

    /// <summary>Adds a row for a job that runs elsewhere; Finish closes it.</summary>
    public static TransferItem Track(string name, bool upload, string? target, string? folder)
    {
        var item = new TransferItem { Name = name, Kind = upload ? "↑" : "↓", Target = target, Folder = folder, State = TransferState.Running };
        OnUi(() => Items.Insert(0, item));
        StateChanged?.Invoke();
        return item;
    }

    /// <summary>Closes a tracked row: done when err is null, failed with its message otherwise.</summary>
    public static void Finish(TransferItem item, Exception? err)
    {
        if (err == null) item.Percent = 100;
        else item.Error = Describe(err);
        item.Extra = null;
        item.Cancel = null;
        item.PauseHandler = null;
        item.State = err == null ? TransferState.Done : TransferState.Failed;
        StateChanged?.Invoke();
        ItemDone?.Invoke(item);
    }

    /// <summary>The message shown for a failure: the innermost useful text, "annullato" for a cancel.</summary>
    public static string Describe(Exception ex)
    {
        while ((ex is AggregateException or System.Reflection.TargetInvocationException
                || ex.Message.Contains("InnerException")) && ex.InnerException != null)
            ex = ex.InnerException;
        if (ex is OperationCanceledException) return "annullato";
        return ex.Message;
    }

    /// <summary>
    /// Queues a local job. It runs when a slot is free (and, with a siteKey, after the other jobs
    /// of that key); work gets a progress from 0 to 100 and the token its cancel fires. The task
    /// ends with the item, done or failed.
    /// </summary>
    public static Task<TransferItem> EnqueueLocalAsync(string name, string kind,
        Func<IProgress<double>, CancellationToken, Task> work,
        string? target = null, string? seedFolder = null, PauseGate? gate = null, string? siteKey = null)
    {
        var item = new TransferItem { Name = name, Kind = kind, Target = target, Folder = seedFolder ?? FolderOf(target) };
        return RunAsync(item, Local, siteKey, gate, work);
    }

    /// <summary>Queues an FTP/SFTP transfer; downloads share the download slots and limit.</summary>
    public static Task<TransferItem> EnqueueAsync(string name, bool upload, Func<IProgress<double>, Task> work,
        string localPath, string? refreshFolder)
    {
        var item = new TransferItem { Name = name, Kind = upload ? "↑" : "↓", Target = localPath, Folder = refreshFolder ?? FolderOf(localPath) };
        // The sessions take no token here: a cancel stops waiting for the transfer.
        return RunAsync(item, upload ? null : Bandwidth.Downloads, null, null, (p, ct) => work(p).WaitAsync(ct));
    }

    private static string? FolderOf(string? path)
        => string.IsNullOrEmpty(path) ? null : Path.GetDirectoryName(path.TrimEnd('\\', '/'));

    private static async Task<TransferItem> RunAsync(TransferItem item, DlSlots? slots, string? siteKey,
        PauseGate? gate, Func<IProgress<double>, CancellationToken, Task> work)
    {
        using var cts = new CancellationTokenSource();
        item.Cancel = () => cts.Cancel();
        if (gate != null) item.PauseHandler = p => { if (p) gate.Pause(); else gate.Resume(); };
        item.State = TransferState.Queued;
        item.Extra = "In coda...";
        OnUi(() => Items.Insert(0, item));
        StateChanged?.Invoke();

        Exception? err = null;
        IDisposable? slot = null;
        SemaphoreSlim? site = siteKey == null ? null : Sites.GetOrAdd(siteKey, _ => new SemaphoreSlim(1, 1));
        bool siteHeld = false;
        try
        {
            if (site != null) { await site.WaitAsync(cts.Token); siteHeld = true; }
            if (slots != null) slot = await slots.AcquireAsync(cts.Token);
            item.Extra = null;
            item.State = item.IsPaused ? TransferState.Paused : TransferState.Running;
            StateChanged?.Invoke();
            await work(new ItemProgress(item), cts.Token);
        }
        catch (Exception ex) { err = cts.IsCancellationRequested ? new OperationCanceledException() : ex; }
        finally
        {
            slot?.Dispose();
            if (siteHeld) site!.Release();
        }
        Finish(item, err);
        return item;
    }

    // Reports straight into the item; the bindings carry the change to the UI thread.
    private sealed class ItemProgress(TransferItem item) : IProgress<double>
    {
        public void Report(double value) => item.Percent = value;
    }
}
