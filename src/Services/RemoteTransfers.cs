/*
 * Uploads local files and folders to a remote session and downloads remote entries to a local
 * folder, walking folders recursively and queueing one TransferManager item per file. Each
 * operation shares one Conflicts object, which holds the choice remembered for every file, the
 * cancel flag and a per-folder cache of remote file names. Folders are created at once while
 * walking, and files are queued only after any name conflict is settled. Walking happens one entry
 * after another, and SummarizeAsync then awaits every queued item together and counts the
 * failures.
 */
using System.IO;
using NiceExplorer.Models;

namespace NiceExplorer.Services;

/// <summary>
/// Trasferimenti tra il pannello locale e il server aperto nell'altro.
/// Tutto finisce nella coda <see cref="TransferManager"/>, cosi' si vede
/// l'avanzamento.
/// </summary>
public static class RemoteTransfers
{
    /// <summary>
    /// Adds a slash only when the folder lacks one, so Join("/a", "f") and Join("/a/", "f") both
    /// give "/a/f".
    /// </summary>
    private static string Join(string dir, string name) =>
        (dir.EndsWith('/') ? dir : dir + "/") + name;

    /// <summary>Nome semplice, senza cartelle, radice o unita': resta nella cartella locale.</summary>
    private static bool IsPlainName(string name) =>
        name.Length > 0 && name != "." && name != ".."
        && !Path.IsPathRooted(name) && Path.GetFileName(name) == name;

    /// <summary>Carica file e cartelle sul server (drag dall'esploratore o «Carica»).</summary>
    public static async Task<Summary> UploadAsync(
        IRemoteSession ftp, IEnumerable<string> localPaths, string remoteDir)
    {
        var tasks = new List<Task<TransferItem>>();
        // One instance per call, so a choice made for every file or a cancel applies only to this
        // upload.
        var cf = new Conflicts();
        foreach (var local in localPaths)
        {
            // After a cancel, the remaining top-level paths are not walked, but items already
            // queued are still awaited below.
            if (cf.Cancelled) break;
            await QueueUploadAsync(ftp, local, remoteDir, "", tasks, cf);
        }
        return await SummarizeAsync(tasks);
    }

    /// <summary>
    /// shown is the label prefix of the parent folders: uploading C:\docs with a.txt inside labels
    /// that file "docs/a.txt".
    /// </summary>
    private static async Task QueueUploadAsync(
        IRemoteSession ftp, string local, string remoteDir, string shown,
        List<Task<TransferItem>> tasks, Conflicts cf)
    {
        // Trimming the trailing separator makes "C:\docs\" give "docs" instead of an empty name.
        var name = Path.GetFileName(local.TrimEnd('\\', '/'));
        var label = shown.Length == 0 ? name : shown + "/" + name;

        if (Directory.Exists(local))
        {
            var remoteSub = Join(remoteDir, name);
            // The remote folder is created at once, before any child is queued, so queued uploads
            // find their folder already there.
            await ftp.EnsureDirectoryAsync(remoteSub);
            List<string> children;
            // An unreadable local folder skips its subtree without error, but the remote folder
            // made above stays.
            try { children = Directory.EnumerateFileSystemEntries(local).ToList(); }
            catch { return; }
            foreach (var child in children)
            {
                if (cf.Cancelled) return;
                await QueueUploadAsync(ftp, child, remoteSub, label, tasks, cf);
            }
        }
        else if (File.Exists(local))
        {
            // Il conflitto si risolve prima di accodare, cosi' il trasferimento
            // di un file gia' in lista non parte quando l'utente vuole saltarlo.
            var names = await cf.RemoteNamesAsync(ftp, remoteDir);
            // The set is case-insensitive and built from the first listing of remoteDir, plus
            // names queued since then.
            if (names.Contains(name))
            {
                var r = cf.Ask(name, remoteDir);
                // Ask has already set cf.Cancelled, so the callers stop walking too.
                if (r == FileOps.Resolution.Cancel) return;
                if (r == FileOps.Resolution.Skip) return;
                if (r == FileOps.Resolution.KeepBoth)
                {
                    // For example, with "a.txt" and "a (2).txt" both taken, the file goes up as "a
                    // (3).txt".
                    name = Conflicts.FreeName(name, names.Contains);
                    label = shown.Length == 0 ? name : shown + "/" + name;
                }
            }
            names.Add(name);   // un secondo omonimo nella stessa lista si sposta subito
            var remote = Join(remoteDir, name);
            // The lambda runs only when the queue starts the item, and the transfer gets no
            // cancellation token.
            tasks.Add(TransferManager.EnqueueAsync(label, true,
                p => ftp.UploadAsync(local, remote, CancellationToken.None, p), local, null));
        }
    }

    /// <summary>
    /// Scarica i file e le cartelle selezionati sul server nella cartella
    /// locale indicata.
    /// </summary>
    public static async Task<Summary> DownloadAsync(
        IRemoteSession ftp, IEnumerable<FileEntry> entries, string localDir)
    {
        var tasks = new List<Task<TransferItem>>();
        var cf = new Conflicts();
        foreach (var e in entries)
        {
            if (cf.Cancelled) break;
            await QueueDownloadAsync(ftp, e, localDir, "", tasks, cf);
        }
        return await SummarizeAsync(tasks);
    }

    private static async Task QueueDownloadAsync(
        IRemoteSession ftp, FileEntry e, string localDir, string shown,
        List<Task<TransferItem>> tasks, Conflicts cf)
    {
        // Entries whose names come from the server are skipped unless they are a plain name, so
        // nothing is written outside localDir.
        if (!IsPlainName(e.Name)) return;
        var label = shown.Length == 0 ? e.Name : shown + "/" + e.Name;
        var local = Path.Combine(localDir, e.Name);

        if (e.IsDirectory)
        {
            // The local folder is made even when the listing below fails, which then leaves it
            // empty.
            Directory.CreateDirectory(local);
            List<FileEntry> children;
            try { children = await ftp.ListDirectoryAsync(e.FullPath, CancellationToken.None); }
            catch { return; }
            foreach (var child in children.Where(c => c.Name != "." && c.Name != ".."))
            {
                if (cf.Cancelled) return;
                await QueueDownloadAsync(ftp, child, local, label, tasks, cf);
            }
        }
        else
        {
            var remote = e.FullPath;
            // Local conflicts are checked on disk for each file, with no cache.
            if (File.Exists(local))
            {
                var r = cf.Ask(e.Name, localDir);
                if (r == FileOps.Resolution.Cancel || r == FileOps.Resolution.Skip) return;
                if (r == FileOps.Resolution.KeepBoth)
                {
                    // FreeName tests the disk, so "a.txt" with "a (2).txt" present becomes "a
                    // (3).txt".
                    local = Path.Combine(localDir,
                        Conflicts.FreeName(e.Name, n => File.Exists(Path.Combine(localDir, n))));
                    label = shown.Length == 0 ? Path.GetFileName(local) : shown + "/" + Path.GetFileName(local);
                }
            }
            var target = local;
            tasks.Add(TransferManager.EnqueueAsync(label, false,
                p => ftp.DownloadAsync(remote, target, CancellationToken.None, p), target, localDir));
        }
    }

    private static async Task<Summary> SummarizeAsync(List<Task<TransferItem>> tasks)
    {
        // With nothing queued, this returns (0, 0, null) without awaiting.
        if (tasks.Count == 0) return new Summary(0, 0, null);
        var results = await Task.WhenAll(tasks);
        var failed = results.Where(i => i.State == TransferState.Failed).ToList();
        // Only the first failure is reported: five items with two failed give Ok 3, Failed 2 and
        // the first failed item's name and error.
        return new Summary(results.Length - failed.Count, failed.Count,
            failed.Count == 0 ? null : failed[0].Name + ": " + failed[0].Error);
    }

    public record Summary(int Ok, int Failed, string? Error);

    /// <summary>
    /// Conflitti di nome in un trasferimento: il modo scelto si ricorda per
    /// tutta l'operazione ("fai lo stesso per gli altri"), e il trasferimento
    /// si ferma del tutto se l'utente sceglie di annullare.
    /// </summary>
    private sealed class Conflicts
    {
        /// <summary>
        /// Set only when the user asks to apply the choice to all, after which Ask returns it
        /// without asking.
        /// </summary>
        public FileOps.Resolution? ForAll;
        public bool Cancelled;
        public FileOps.Resolution Ask(string name, string folder)
        {
            if (ForAll != null) return ForAll.Value;
            // With no conflict handler set, existing files are replaced without asking.
            if (FileOps.AskConflict == null) return FileOps.Resolution.Replace;
            var (r, all) = FileOps.AskConflict(name, false, folder);
            if (all) ForAll = r;
            if (r == FileOps.Resolution.Cancel) Cancelled = true;
            return r;
        }

        /// <summary>
        /// Each remote folder is listed at most once per operation, keyed by the exact folder
        /// string.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> remoteNames = new();
        public async Task<HashSet<string>> RemoteNamesAsync(IRemoteSession ftp, string dir)
        {
            if (remoteNames.TryGetValue(dir, out var set)) return set;
            // If the listing fails, the set stays empty and no conflicts are detected in that
            // folder.
            set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var f in await ftp.ListDirectoryAsync(dir, CancellationToken.None))
                    if (!f.IsDirectory) set.Add(f.Name);
            }
            catch { }
            return remoteNames[dir] = set;
        }

        /// <summary>
        /// Counts up from 2 until taken returns false: "report.pdf" gives "report (2).pdf" and
        /// "README" gives "README (2)".
        /// </summary>
        public static string FreeName(string name, Func<string, bool> taken)
        {
            string b = Path.GetFileNameWithoutExtension(name), e = Path.GetExtension(name);
            for (int i = 2; ; i++)
            {
                var cand = $"{b} ({i}){e}";
                if (!taken(cand)) return cand;
            }
        }
    }
}
