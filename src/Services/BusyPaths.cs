namespace NiceExplorer.Services;

/// <summary>
/// Files currently being processed (copy, extract, transcode…). Refcounted so concurrent
/// operations on the same path compose; consumers subscribe to <see cref="Changed"/>.
/// </summary>
public static class BusyPaths
{
    private static readonly Dictionary<string, int> roots = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, double> progress = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object gate = new();

    public static event Action<IReadOnlyCollection<string>>? Changed;
    /// <summary>A progress value (0–100) changed for a busy path.</summary>
    public static event Action<string>? ProgressChanged;

    /// <summary>
    /// Only trailing backslashes are trimmed, so "C:\a\" and "C:\a" match, but forward slashes or
    /// relative forms do not.
    /// </summary>
    private static string Norm(string p) => p.TrimEnd('\\');

    public static void Add(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        var p = Norm(path);
        lock (gate)
        {
            // Each Add must be paired with one Remove; the path stays busy until its count returns
            // to zero.
            roots[p] = roots.TryGetValue(p, out var n) ? n + 1 : 1;
            // Progress is kept across nested Adds rather than reset to 0.
            if (!progress.ContainsKey(p)) progress[p] = 0;
        }
        Changed?.Invoke(new[] { p });
    }

    public static void Remove(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        var p = Norm(path);
        lock (gate)
        {
            if (roots.TryGetValue(p, out var n))
            {
                // Progress is dropped only with the last reference.
                if (n <= 1) { roots.Remove(p); progress.Remove(p); }
                else roots[p] = n - 1;
            }
        }
        // Raised even when the path was not busy, and outside the lock so handlers can call back
        // in.
        Changed?.Invoke(new[] { p });
    }

    /// <summary>Progress 0–100 for a busy path (ignored if the path isn't busy).</summary>
    public static void SetProgress(string path, double percent)
    {
        var p = Norm(path);
        lock (gate)
        {
            if (!roots.ContainsKey(p)) return;
            progress[p] = Math.Clamp(percent, 0, 100);
        }
        ProgressChanged?.Invoke(p);
    }

    public static bool TryGetProgress(string path, out double percent)
    {
        lock (gate) return progress.TryGetValue(Norm(path), out percent);
    }

    /// <summary>True if the path itself or one of its ancestors is busy.</summary>
    public static bool IsBusy(string path)
    {
        lock (gate)
        {
            if (roots.Count == 0) return false;
            var p = Norm(path);
            foreach (var r in roots.Keys)
            {
                if (p.Equals(r, StringComparison.OrdinalIgnoreCase) ||
                    p.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
