using System.Collections.Concurrent;
using System.IO;

namespace NiceExplorer.Services;

/// <summary>
/// Test della cartella corrente con tetto di tempo. Sulle cartelle di rete
/// (UNC o unita' di rete) un Exists puo' restare bloccato per i secondi del
/// timeout di Windows: qui il test ha un tetto di tempo e il risultato
/// recente si ricorda.
/// </summary>
public static class SafeIo
{
    private static readonly ConcurrentDictionary<string, (DateTime At, bool Ok)> roots = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, (DateTime At, bool Ok)> paths = new(StringComparer.OrdinalIgnoreCase);

    public static volatile bool Deferred;

    private static bool IsNetwork(string root)
    {
        if (root.StartsWith(@"\\", StringComparison.Ordinal)) return true;
        try { return new DriveInfo(root).DriveType == DriveType.Network; }
        catch { return false; }   // disco di rete non connesso: basta il tetto di tempo
    }

    /// <summary>Test con tetto di tempo: vero se il risultato e' arrivato.</summary>
    private static bool Probe(string path, int ms)
    {
        var probe = Task.Run(() => { try { return Directory.Exists(path); } catch { return false; } });
        // On timeout the answer is false. The background Directory.Exists keeps running and its
        // result is dropped.
        return Task.WhenAny(probe, Task.Delay(ms)).GetAwaiter().GetResult() == probe && probe.Result;
    }

    /// <summary>
    /// Esistenza della cartella con memoria e tempi bassi, per le chiamate che
    /// arrivano a raffica (pulsanti Indietro/Avanti, navigazione percorso).
    /// Sulle cartelle in rete il risultato si ricorda per un minuto.
    /// </summary>
    public static bool DirExists(string path, int ms = 1200)
    {
        if (string.IsNullOrEmpty(path)) return false;
        string root;
        try { root = Path.GetPathRoot(path) ?? ""; }
        catch { return false; }
        // Local disks and relative paths get a plain check with no time limit.
        if (root.Length == 0 || !IsNetwork(root))
        {
            try { return Directory.Exists(path); }
            catch { return false; }
        }
        // Ogni percorso in rete ha la sua memoria.
        if (paths.TryGetValue(path, out var p) && (DateTime.UtcNow - p.At).TotalSeconds < 60) return p.Ok;
        // While Deferred is set, network paths not in memory are reported as existing without a
        // probe.
        if (Deferred) return true;
        bool ok = CheckNetwork(root, path, ms);
        paths[path] = (DateTime.UtcNow, ok);
        return ok;
    }

    private static bool CheckNetwork(string root, string path, int ms)
    {
        // A share that failed in the last 60 seconds answers false at once, so a dead server costs
        // no wait per path.
        if (roots.TryGetValue(root, out var r) && !r.Ok && (DateTime.UtcNow - r.At).TotalSeconds < 60)
            return false;   // la condivisione non risponde: niente tempo sul file
        // A share that answered is trusted for 30 seconds. After that, or after a failure older
        // than 60 seconds, it is probed again before the path.
        if (!roots.TryGetValue(root, out r) || !r.Ok || (DateTime.UtcNow - r.At).TotalSeconds >= 30)
        {
            bool okRoot = Probe(root, ms);
            roots[root] = (DateTime.UtcNow, okRoot);
            if (!okRoot) return false;
        }
        return Probe(path, ms);
    }

    /// <summary>
    /// Apre le risorse di rete di una serie di percorsi nel tempo di una sola,
    /// cosi' i test seguenti arrivano con la memoria gia' pronta.
    /// </summary>
    public static Task WarmAsync(IEnumerable<string> list) => Task.Run(() =>
    {
        foreach (var path in list.Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string root;
            try { root = Path.GetPathRoot(path) ?? ""; } catch { continue; }
            if (root.Length == 0 || !IsNetwork(root)) continue;
            // This runs on a pool thread, so the longer 4000 ms limit doesn't hold up the caller.
            paths[path] = (DateTime.UtcNow, CheckNetwork(root, path, 4000));
        }
    });
}
