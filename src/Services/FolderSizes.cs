using System.IO;
using System.Text.Json;

namespace NiceExplorer.Services;

// Remembers "how big is this folder" between visits so revisiting shows the size at once. Off by
// default — the explorer must not crawl folders until the user asks (Size column or setting).
public static class FolderSizes
{
    public static bool Enabled { get; set; }
    // how long a stored size counts as current; older ones are recomputed (silently) on visit
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(1);

    /// <summary>
    /// Guards cache and saveTimer. Every call to Cache() happens while this lock is held.
    /// </summary>
    private static readonly object gate = new();
    private static Dictionary<string, Entry>? cache;
    private static System.Threading.Timer? saveTimer;

    public class Entry { public long Size { get; set; } public long ComputedUtcTicks { get; set; } }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NiceExplorer", "foldersizes.json");

    /// <summary>
    /// Trailing backslashes are trimmed and case is folded, so "C:\Data\" and "c:\data" share one
    /// entry. A drive root "C:\" is stored as "c:".
    /// </summary>
    private static string Key(string path) => path.TrimEnd('\\').ToLowerInvariant();

    /// <summary>
    /// Lazy load on first use. A missing, unreadable or corrupt file starts an empty cache instead
    /// of failing the caller.
    /// </summary>
    private static Dictionary<string, Entry> Cache()
    {
        if (cache != null) return cache;
        try
        {
            cache = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch { cache = new(); }
        return cache;
    }

    /// <summary>
    /// Returns true for any stored entry, however old. Fresh tells the caller whether it is younger
    /// than MaxAge and can be shown without recomputing.
    /// </summary>
    public static bool TryGet(string path, out long size, out bool fresh)
    {
        lock (gate)
        {
            if (Cache().TryGetValue(Key(path), out var e))
            {
                size = e.Size;
                fresh = DateTime.UtcNow - new DateTime(e.ComputedUtcTicks, DateTimeKind.Utc) < MaxAge;
                return true;
            }
        }
        size = 0; fresh = false;
        return false;
    }

    public static void Forget(string path) { lock (gate) Cache().Remove(Key(path)); }

    public static void Set(string path, long size)
    {
        lock (gate)
        {
            // Replacing an entry also refreshes its timestamp.
            Cache()[Key(path)] = new Entry { Size = size, ComputedUtcTicks = DateTime.UtcNow.Ticks };
            // coalesce bursts (many computes at once) into one write a couple of seconds later
            saveTimer?.Dispose();
            // Each Set pushes the write back another 2 s, so a steady stream of Sets postpones
            // saving until the calls pause.
            saveTimer = new System.Threading.Timer(_ => Save(), null, 2000, Timeout.Infinite);
        }
    }

    public static void Save()
    {
        try
        {
            Dictionary<string, Entry> snapshot;
            // The copy is taken under the lock so serialization and disk I/O run without blocking
            // readers. Write failures are ignored and retried on the next save.
            lock (gate) snapshot = new(Cache());
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(snapshot));
        }
        catch { }
    }

    // recursive byte total, cancellable between directories (LIFO walk; reparse points skipped to
    // avoid loops; OperationCanceledException propagates, other errors just end that branch)
    public static long Compute(string path, CancellationToken ct)
    {
        long total = 0;
        var stack = new Stack<string>();
        stack.Push(path);
        while (stack.Count > 0)
        {
            // Cancellation is checked once per directory, so enumerating one very large directory
            // is not interrupted.
            ct.ThrowIfCancellationRequested();
            var dir = stack.Pop();
            try
            {
                var di = new DirectoryInfo(dir);
                foreach (var f in di.EnumerateFiles()) total += f.Length;
                foreach (var d in di.EnumerateDirectories())
                    if ((d.Attributes & FileAttributes.ReparsePoint) == 0) stack.Push(d.FullName);
            }
            catch (OperationCanceledException) { throw; }
            catch { /* access or disk issues — keep what we have and count siblings */ }
        }
        return total;
    }
}
