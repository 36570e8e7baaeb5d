using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NiceExplorer.Services;

/// <summary>
/// Copia e sposta con avanzamento (TransferManager) e conflitti (Sostituisci / Entrambi / Salta).
/// Stesso volume e nessun conflitto: spostamento istantaneo (rename), niente coda.
/// Per chi chiama: callback di refresh e stato + il Func che chiede all'utente.
/// </summary>
public static class FileOps
{
    /// <summary>Cartelle toccate da un'operazione (destinazione e/o origine dello spostamento).</summary>
    public static event Action<IReadOnlyCollection<string>>? Changed;
    /// <summary>Esito/errore da segnalare (status bar del chiamante).</summary>
    public static event Action<string>? Status;

    public enum Resolution { Replace, KeepBoth, Skip, Cancel }

    /// <summary>(nomeEsistente, esDir, dest) → scelta + "applica a tutti". Iniettato dal chiamante.</summary>
    public static Func<string, bool, string, (Resolution res, bool applyAll)>? AskConflict { get; set; }

    /// <summary>Accoda/esegue sorgenti su una cartella destinazione. Ritorna quando tutto è stato preso in carico.</summary>
    public static async Task EnqueueAsync(IEnumerable<string> sources, string destFolder, bool move)
    {
        // Trailing backslashes are trimmed so Path.GetFileName yields the folder name; "C:\a\b\"
        // would otherwise give an empty name and be dropped.
        List<string> list = sources.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.TrimEnd('\\')).ToList();

        // Prepara la lista fuori dal thread chiamante (gli accessi al disco possono essere lenti).
        var plan = await Task.Run(() => list
            .Select(src =>
            {
                bool isDir = Directory.Exists(src);
                if (!isDir && !File.Exists(src)) return null;
                string name = Path.GetFileName(src);
                // A drive root such as "C:\" has no file name and cannot be placed inside another
                // folder, so it is skipped.
                if (name.Length == 0) return null;
                string target = Path.Combine(destFolder, name);
                bool same = string.Equals(Full(src), Full(target), StringComparison.OrdinalIgnoreCase);
                // When source and target are the same path, nothing counts as a conflict; a copy
                // there later gets a "(2)" name in DoAsync.
                bool exists = !same && (File.Exists(target) || Directory.Exists(target));
                return new { src, name, isDir, exists, samePlace = same, target };
            })
            .Where(x => x != null)!
            .Select(x => x!)
            .ToList());

        var tasks = new List<Task>();
        var quick = new List<(string src, string target, bool isDir)>();
        Resolution? batch = null; // "applica a tutti" della finestra di conflitto
        foreach (var p in plan)
        {
            // Copying onto the same folder still goes ahead and makes a duplicate; only a move
            // there is skipped.
            if (move && p.samePlace) continue; // lo stesso: spostare sulla stessa cartella non fa nulla
            // come Esplora di Windows: stesso volume, niente conflitto, il target non è dentro se stesso
            if (move && !p.exists
                && string.Equals(Path.GetPathRoot(Full(p.src)), Path.GetPathRoot(Full(p.target)), StringComparison.OrdinalIgnoreCase)
                && !(p.isDir && Full(p.target).StartsWith(Full(p.src) + "\\", StringComparison.OrdinalIgnoreCase)))
            {
                // Instant renames are gathered and run together after the loop, so a conflict
                // prompt is never held up behind disk work.
                quick.Add((p.src, p.target, p.isDir));
                continue;
            }
            // KeepBoth is the default when there is no conflict or no AskConflict callback;
            // DoAsync then picks a free "(n)" name if needed.
            var res = Resolution.KeepBoth;
            if (p.exists)
            {
                // Once "apply to all" is chosen, every later conflict in this batch reuses that
                // choice without asking again.
                if (batch is Resolution b) res = b;
                else if (AskConflict is not null)
                {
                    var (r, all) = AskConflict(p.name, p.isDir, destFolder);
                    res = r;
                    if (all) batch = r;
                }
                // Cancel stops asking for later items, but transfers already added to tasks keep
                // running and are still awaited.
                if (res == Resolution.Cancel) break;
                if (res == Resolution.Skip) continue;
            }
            string label = (move ? LanguageManager.T("Sposta") : LanguageManager.T("Copia")) + ": " + p.name;
            // RunAsync is started here without awaiting, so transfers run while the remaining
            // conflicts are being asked.
            tasks.Add(RunAsync(label, p.src, destFolder, move, res));
        }

        // Stesso volume e nessun conflitto: l'avanzamento istantaneo (rename) non serve coda né banner.
        if (quick.Count > 0)
        {
            var touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var errors = new List<string>();
            int done = 0;
            await Task.Run(() =>
            {
                // The destination is created once for the whole group; if this throws, the
                // exception leaves EnqueueAsync before the queued tasks are awaited.
                Directory.CreateDirectory(destFolder);
                foreach (var q in quick)
                {
                    try
                    {
                        // Here the target was free when planned; if it has appeared since, the
                        // move fails and is reported as an error.
                        if (q.isDir) Directory.Move(q.src, q.target); else File.Move(q.src, q.target);
                        done++;
                        touched.Add(destFolder);
                        // The source's parent is refreshed as well, because the item leaves it.
                        touched.Add(Path.GetDirectoryName(Full(q.src)) ?? "");
                    }
                    catch (Exception ex) { errors.Add(Path.GetFileName(q.src) + ": " + ex.Message); }
                }
            });
            if (touched.Count > 0) Changed?.Invoke(touched);
            // Only the first error text is shown, together with the count of failures.
            if (errors.Count > 0)
                Status?.Invoke(string.Format(LanguageManager.T("{0} non riuscito: {1}"), LanguageManager.T("Sposta") + " " + errors.Count, errors[0]));
        }

        // Le copie/spostamenti tra volumi sono già partiti, senza bloccare quelli istantanei.
        await Task.WhenAll(tasks);
    }

    private static async Task RunAsync(string label, string src, string destFolder, bool move, Resolution res)
    {
        var touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var gate = new PauseGate();
        var item = await TransferManager.EnqueueLocalAsync(label, "→",
            async (IProgress<double> progress, CancellationToken ct) =>
                await DoAsync(src, destFolder, move, res, progress, ct, touched, gate),
            Path.Combine(destFolder, Path.GetFileName(src.TrimEnd('\\'))), destFolder, gate);

        // An error equal to "annullato" is treated as a user cancel and reported as such, not as a
        // failure.
        if (item.State == TransferState.Failed && item.Error is not null and not "annullato")
            Status?.Invoke(string.Format(LanguageManager.T("{0} non riuscito: {1}"), label, item.Error));
        else if (item.State == TransferState.Failed)
            Status?.Invoke(LanguageManager.T("Operazione annullata."));
        if (touched.Count > 0) Changed?.Invoke(touched);
    }

    private static string Full(string p) => Path.GetFullPath(p).TrimEnd('\\');

    private static async Task DoAsync(string src, string destFolder, bool move, Resolution res,
        IProgress<double> report, CancellationToken ct, HashSet<string> touched, PauseGate? gate = null)
    {
        bool isDir = Directory.Exists(src);
        // The target is worked out again because the disk may have changed since planning.
        string dest = Path.Combine(destFolder, Path.GetFileName(src));
        string fs = Full(src), fd = Full(dest);
        bool replacing = false;
        if (string.Equals(fs, fd, StringComparison.OrdinalIgnoreCase))
        {
            // Moving an item onto itself does nothing.
            if (move) return;
            dest = Unique(dest); // copia sulla stessa cartella → nome doppione
        }
        else if (File.Exists(dest) || Directory.Exists(dest))
        {
            // stesso tipo + Sostituisci: il vecchio resta finché il trasferimento non è riuscito
            if (res == Resolution.Replace && isDir == Directory.Exists(dest)) replacing = true;
            else dest = Unique(dest);
        }

        // A folder copied into its own subtree would keep growing while it is copied, so that case
        // is refused.
        if (isDir && Full(dest).StartsWith(fs + "\\", StringComparison.OrdinalIgnoreCase))
            throw new IOException(LanguageManager.T("Non si puo' copiare una cartella dentro se stessa."));

        Directory.CreateDirectory(destFolder);

        // Spostamento sullo stesso disco, senza sostituire una cartella: rename istantaneo, niente copia byte per byte.
        if (move && !(replacing && isDir)
            && string.Equals(Path.GetPathRoot(fs), Path.GetPathRoot(fd), StringComparison.OrdinalIgnoreCase))
        {
            // File.Move with overwrite swaps a replaced file in one step; the old file stays until
            // then.
            await Task.Run(() => { if (isDir) Directory.Move(src, dest); else File.Move(src, dest, replacing); }, ct);
            report.Report(100);
            touched.Add(destFolder);
            touched.Add(Path.GetDirectoryName(fs) ?? "");
            return;
        }

        var pr = new Progress { Report = report, Gate = gate };
        // Progress for a folder is measured against the total size of all files inside, found
        // before the copy starts.
        pr.Total = isDir ? await Task.Run(() => SizeOf(src), ct) : new FileInfo(src).Length;
        pr.OnStart = () => Changed?.Invoke(new[] { destFolder }); // il file inizia ad apparire → refresh prima del 100%
        pr.BusyPath = dest;
        BusyPaths.Add(dest);
        bool created = false; // copia fallita a metà → si rimuove il temporaneo/materializzato; il target vivo resta intatto
        // When replacing a file, the data goes to a side file first, so a failed copy leaves the
        // old target untouched.
        string tempFile = replacing && !isDir ? dest + ".nice-tmp" : dest;
        try
        {
            // A replaced folder is written into the existing one, so on failure it is not deleted;
            // only newly created folders are removed.
            if (isDir) { created = !replacing; await CopyDirAsync(src, dest, pr, ct); }
            else
            {
                created = true; // da qui c'è un file scritto in destinazione (KeepBoth/Salta erano target liberi o già saltati a monte)
                await CopyFileAsync(src, tempFile, pr, ct);
                if (replacing) File.Move(tempFile, dest, overwrite: true); // il buono arriva solo interamente
            }
        }
        catch
        {
            // The cleanup is best effort; a failed delete must not hide the original exception.
            if (created) { try { if (isDir) Directory.Delete(dest, true); else File.Delete(tempFile); } catch { } }
            BusyPaths.Remove(dest);
            throw;
        }

        touched.Add(destFolder);
        BusyPaths.Remove(dest);
        if (move)
        {
            // The source is deleted only after the copy has fully succeeded. No token is passed,
            // so a cancel cannot leave the data in both places half done.
            await Task.Run(() => { if (isDir) Directory.Delete(src, true); else File.Delete(src); }, CancellationToken.None);
            touched.Add(Path.GetDirectoryName(fs) ?? "");
        }
        report.Report(100);
    }

    private static long SizeOf(string dir)
    {
        long total = 0;
        // Files that cannot be read are left out of the total, so the progress value may stop
        // short of 100 until the end.
        try { foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)) try { total += new FileInfo(f).Length; } catch { } } catch { }
        return total;
    }

    private static async Task CopyDirAsync(string src, string dest, Progress pr, CancellationToken ct)
    {
        Directory.CreateDirectory(dest);
        // Subfolders are copied before the files, and the dates are set last, because writing into
        // the folder would change its last write time.
        foreach (string d in Directory.EnumerateDirectories(src)) await CopyDirAsync(d, Path.Combine(dest, Path.GetFileName(d)), pr, ct);
        foreach (string f in Directory.EnumerateFiles(src)) await CopyFileAsync(f, Path.Combine(dest, Path.GetFileName(f)), pr, ct);
        try { Directory.SetCreationTimeUtc(dest, Directory.GetCreationTimeUtc(src)); Directory.SetLastWriteTimeUtc(dest, Directory.GetLastWriteTimeUtc(src)); } catch { }
    }

    private static async Task CopyFileAsync(string from, string to, Progress pr, CancellationToken ct)
    {
        string work = File.Exists(to) ? to + ".nice-tmp" : to; // file già presente: si scrive a parte, il vecchio resta finché la copia non è completa
        try
        {
        // With a buffer size of 1, FileStream adds no buffer of its own; the 2 MB arrays below do
        // the buffering.
        await using var src = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1, FileOptions.SequentialScan | FileOptions.Asynchronous);
        await using var dst = new FileStream(work, FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.Asynchronous);
        const int BufSize = 2 * 1024 * 1024;
        var buf = new byte[BufSize]; var alt = new byte[BufSize]; // doppio buffer: leggi N+1 mentre scrivi N → disco al massimo della velocità
        pr.Started(); // ora i byte escono davvero: il file appare in destinazione e la barra parte da 0
        // The next block is read while the one before is still being written, and the two arrays
        // swap each round.
        int n = await src.ReadAsync(buf.AsMemory(0, BufSize), ct);
        while (n > 0)
        {
            var write = dst.WriteAsync(buf.AsMemory(0, n), ct).AsTask();
            int next = await src.ReadAsync(alt.AsMemory(0, BufSize), ct);
            // The write must finish before its buffer is reused for a read two rounds later.
            await write;
            pr.Add(n);
            // Pausing happens between blocks, so a paused transfer stops after at most one 2 MB
            // block.
            if (pr.Gate is not null) await pr.Gate.WaitAsync(ct);
            (buf, alt) = (alt, buf); n = next;
        }
        } catch { try { File.Delete(work); } catch { } throw; } // partenza, lettura o scrittura monca → via, niente file mezzo scritto
        if (work != to) { try { File.Move(work, to, overwrite: true); } catch { try { File.Delete(work); } catch { } throw; } }
        // Timestamps are copied only after the stream is closed; closing would otherwise update
        // the last write time again.
        try { var info = new FileInfo(from); File.SetCreationTimeUtc(to, info.CreationTimeUtc); File.SetLastWriteTimeUtc(to, info.LastWriteTimeUtc); } catch { }
    }

    private static string Unique(string dest)
    {
        if (!File.Exists(dest) && !Directory.Exists(dest)) return dest;
        string dir = Path.GetDirectoryName(dest)!;
        string stem = Path.GetFileNameWithoutExtension(dest);
        string ext = Path.GetExtension(dest);
        // A folder keeps its whole name as the stem, so "v1.2" becomes "v1.2 (2)", not "v1 (2).2".
        if (Directory.Exists(dest)) { stem = Path.GetFileName(dest); ext = ""; }
        // Numbering starts at 2, as in "a.txt" → "a (2).txt", and goes on until a free name is
        // found.
        for (int i = 2; ; i++)
        {
            string c = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(c) && !Directory.Exists(c)) return c;
        }
    }

    private sealed class Progress
    {
        public long Total, Done;
        public IProgress<double>? Report;
        private long lastTick;
        public Action? OnStart;       // una volta, alla prima scrittura su disco (il file appare in destinazione)
        private bool started;
        public string? BusyPath;     // percorso segnato in BusyPaths, di cui aggiornare l'avanzamento
        public PauseGate? Gate;      // pausa del trasferimento in coda; null se non c'è
        public void Started() { if (!started) { started = true; OnStart?.Invoke(); } }
        public void Add(long n)
        {
            Done += n;
            long now = Environment.TickCount64;
            // Updates are sent at most every 250 ms so the UI is not flooded.
            if (now - lastTick > 250)
            {
                lastTick = now;
                // Progress is capped at 99.9, and only the final Report(100) shows completion. A
                // total of zero shows 0.
                double v = Total > 0 ? Math.Min(99.9, Done * 100.0 / Total) : 0;
                Report!.Report(v);
                if (BusyPath is not null) BusyPaths.SetProgress(BusyPath, v);
            }
        }
    }
}
