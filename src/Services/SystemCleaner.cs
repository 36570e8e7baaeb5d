/*
 * Builds a fixed list of optional cleanup targets, then measures and deletes their files. Each
 * target holds either lazily built folders or (folder, pattern) pairs, plus process names. Targets
 * returns fresh CleanTarget objects. ScanAsync fills each target's Size and FileCount and reports
 * it through a callback. CleanAsync later deletes the files, and for the recycle bin it uses the
 * Size written by a scan as the freed amount. Both walk files through Enumerate, so measuring and
 * deleting use the same age filter and never enter reparse points, while Running lets a caller
 * warn about apps that still have a target's files open.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace NiceExplorer.Services;

/// <summary>
/// Pulizia sicura di file temporanei, svuotata su richiesta. Niente pulitori sospetti tutto-in-uno:
/// ogni voce dice cosa cancella, dove, e perché si può fare, e l'utente la spunta una per una.
/// Riutilizzabile da qualunque componente.
/// </summary>
public static class SystemCleaner
{
    /// <summary>
    /// Used in the 32-bit branch of ScanAsync. cbSize is always set from Marshal.SizeOf of the
    /// layout actually passed, so the shell gets the size that matches the struct it receives.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct SHQUERYRBINFO { public int cbSize; public long i64Size; public long i64NumItems; }

    /// <summary>Layout used by 64-bit processes, where the shell expects natural alignment.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO64 { public int cbSize; public long i64Size; public long i64NumItems; }

    /// <summary>
    /// The two overloads differ only in the struct type they marshal. ScanAsync picks one according
    /// to Environment.Is64BitProcess.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? root, ref SHQUERYRBINFO info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? root, ref SHQUERYRBINFO64 info);

    /// <summary>
    /// CleanAsync calls this with no window handle and a null root, so the bin of every drive is
    /// emptied at once. The return value is an HRESULT, where 0 means success.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(nint hwnd, string? root, uint flags);

    /// <summary>
    /// These known-folder roots are resolved on every access rather than cached. They are read
    /// inside the target lambdas, so paths are computed only when a scan or clean enumerates them.
    /// </summary>
    private static string Local => System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
    private static string Roaming => System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
    private static string Win => System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
    private static string Common => System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);

    /// <summary>Cartelle di cache di Chromium: su Chrome e derivati la Cache vera sta dentro "Default/…".
    /// La cache di profili non predefiniti (Profile 1, Profile 2…) va pulita nello stesso modo.</summary>
    private static IEnumerable<string> ChromiumCaches(string userData)
    {
        // This is an iterator, so the existence checks run only when SafeList enumerates the
        // result. A missing user-data folder yields nothing.
        if (!Directory.Exists(userData)) yield break;
        string[] subs = { "Cache", "Code Cache", "GPUCache", "DawnCache", "GrShaderCache", "ShaderCache", @"Service Worker\CacheStorage" };
        foreach (var prof in Directory.EnumerateDirectories(userData))
        {
            var name = Path.GetFileName(prof);
            // Only "Default" and folders starting with "Profile " count as profiles. For example,
            // "System Profile" or "Crashpad" are skipped, and each subfolder in the list is
            // checked under every profile that is kept.
            if (name != "Default" && !name.StartsWith("Profile ", System.StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var sub in subs)
            {
                var d = Path.Combine(prof, sub);
                if (Directory.Exists(d)) yield return d;
            }
        }
        // Shader caches that sit directly under the user-data folder are added after the
        // per-profile folders. As everywhere else here, only folders that exist are returned.
        foreach (var shared in new[] { "GrShaderCache", "ShaderCache", "DawnCache" })
        {
            var d = Path.Combine(userData, shared);
            if (Directory.Exists(d)) yield return d;
        }
    }

    private static IEnumerable<string> FirefoxCaches()
    {
        // Both the Local and the Roaming Profiles roots are checked. Every subfolder of a root is
        // treated as a profile with no name filter, and only the three cache subfolders that exist
        // are yielded.
        foreach (var root in new[]
        {
            Path.Combine(Local, "Mozilla", "Firefox", "Profiles"),
            Path.Combine(Roaming, "Mozilla", "Firefox", "Profiles"),
        })
        {
            if (!Directory.Exists(root)) continue;
            foreach (var prof in Directory.EnumerateDirectories(root))
                foreach (var sub in new[] { "cache2", "startupCache", "jumpListCache" })
                {
                    var d = Path.Combine(prof, sub);
                    if (Directory.Exists(d)) yield return d;
                }
        }
    }

    /// <summary>
    /// Builds a folder-based target for one browser. The single process name given here is the one
    /// Running later looks up, and folders stays a function, so paths are found only at enumeration
    /// time.
    /// </summary>
    private static CleanTarget Browser(string name, string process, System.Func<IEnumerable<string>> folders) =>
        new()
        {
            Name = "Cache di " + name,
            Info = "Pagine e immagini salvate per andare piu' veloci. Cookie, password e cronologia non si toccano. Chiudi il browser per pulire tutto.",
            Folders = folders,
            Processes = new[] { process },
        };

    /// <summary>Le voci pulibili. Tutte opzionali, tutte visibili.</summary>
    public static List<CleanTarget> Targets() => new()
    {
        new CleanTarget
        {
            // The recycle bin entry has no folders. ScanAsync and CleanAsync branch on
            // IsRecycleBin and use the shell calls instead of Enumerate. Each call to Targets
            // creates new objects, so scan results written into them are not shared between
            // callers.
            Name = "Cestino",
            Info = "Svuota il Cestino di tutte le unita'. Non si puo' annullare.",
            IsRecycleBin = true,
        },
        new CleanTarget
        {
            Name = "File temporanei dell'utente",
            Info = "La cartella Temp: avanzi di installazioni e programmi chiusi. I file usati nell'ultima ora restano.",
            Folders = () => new[] { Path.GetTempPath() },
            MinAge = System.TimeSpan.FromHours(1),
        },
        new CleanTarget
        {
            Name = "File temporanei di Windows",
            Info = @"C:\Windows\Temp. Serve avviare Nice Explorer come amministratore per toglierli tutti.",
            Folders = () => new[] { Path.Combine(Win, "Temp") },
            MinAge = System.TimeSpan.FromHours(1),
        },

        Browser("Chrome", "chrome", () => ChromiumCaches(Path.Combine(Local, @"Google\Chrome\User Data"))),
        Browser("Edge", "msedge", () => ChromiumCaches(Path.Combine(Local, @"Microsoft\Edge\User Data"))),
        Browser("Brave", "brave", () => ChromiumCaches(Path.Combine(Local, @"BraveSoftware\Brave-Browser\User Data"))),
        Browser("Vivaldi", "vivaldi", () => ChromiumCaches(Path.Combine(Local, @"Vivaldi\User Data"))),
        Browser("Opera", "opera", () => ChromiumCaches(Path.Combine(Roaming, @"Opera Software\Opera Stable"))
            .Concat(new[] { Path.Combine(Local, @"Opera Software\Opera Stable\Cache") }.Where(Directory.Exists))),
        Browser("Firefox", "firefox", FirefoxCaches),

        new CleanTarget
        {
            Name = "Miniature e icone di Windows",
            Info = "Le anteprime delle immagini che Esplora risorse salva: si ricreano da sole. Alcuni file sono in uso e restano.",
            Files = () => new[]
            {
                (Path.Combine(Local, @"Microsoft\Windows\Explorer"), "thumbcache_*.db"),
                (Path.Combine(Local, @"Microsoft\Windows\Explorer"), "iconcache_*.db"),
                (Local, "IconCache.db"),
            },
        },
        new CleanTarget
        {
            Name = "Rapporti di errori e dump di Windows",
            Info = "Segnalazioni di crash e file di memoria dei blocchi di sistema.",
            Folders = () => new[]
            {
                Path.Combine(Local, "CrashDumps"),
                Path.Combine(Local, @"Microsoft\Windows\WER"),
                Path.Combine(Common, @"Microsoft\Windows\WER\ReportArchive"),
                Path.Combine(Common, @"Microsoft\Windows\WER\ReportQueue"),
                Path.Combine(Win, "Minidump"),
            },
            Files = () => new[] { (Win, "MEMORY.DMP") },
        },
        new CleanTarget
        {
            Name = "Aggiornamenti di Windows gia' installati",
            Info = @"I file scaricati da Windows Update (SoftwareDistribution\Download): Windows li riscarica se servono. Richiede i permessi di amministratore.",
            Folders = () => new[] { Path.Combine(Win, "SoftwareDistribution", "Download") },
            Default = false,
        },
        new CleanTarget
        {
            Name = "Cache di Discord, Spotify e Teams",
            Info = "Immagini e brani temporanei salvati dalle app. Chiudile prima per pulire tutto.",
            Folders = () => new[]
            {
                Path.Combine(Roaming, @"discord\Cache"),
                Path.Combine(Roaming, @"discord\Code Cache"),
                Path.Combine(Roaming, @"discord\GPUCache"),
                Path.Combine(Local, @"Spotify\Storage"),
                Path.Combine(Local, @"Spotify\Data"),
                Path.Combine(Roaming, @"Microsoft\Teams\Cache"),
                Path.Combine(Local, @"Microsoft\Teams\Cache"),
            },
            Processes = new[] { "Discord", "Spotify", "Teams", "ms-teams" },
        },
        new CleanTarget
        {
            Name = "Cache dei programmi di sviluppo (NuGet, npm, pip)",
            Info = "Pacchetti scaricati: si riscaricano al primo uso. Utile solo se sviluppi.",
            Folders = () => new[]
            {
                Path.Combine(Local, @"NuGet\v3-cache"),
                Path.Combine(Local, "npm-cache"),
                Path.Combine(Local, @"pip\cache"),
            },
            Default = false,
        },
    };

    /// <summary>Misura quanto si libera per ogni voce, fino a quattro voci in parallelo: ogni voce
    /// viene consegnata appena misurata.</summary>
    public static Task ScanAsync(List<CleanTarget> targets, System.Action<CleanTarget> done, CancellationToken ct) =>
        Task.Run(() =>
        {
            // Up to four targets are measured at once, so done can be called concurrently and in
            // any order. Each target's Size and FileCount are written only by the iteration
            // handling that target. A cancelled token stops the loop, and the
            // OperationCanceledException comes out through the returned task.
            Parallel.ForEach(targets, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct }, t =>
            {
                long size = 0;
                int count = 0;
                // If reading Length fails, only that file is skipped. Any other exception for the
                // target leaves the totals counted so far, while cancellation is rethrown so the
                // scan really stops.
                try
                {
                    if (t.IsRecycleBin)
                    {
                        // The 32-bit struct also acts as the common holder. In a 64-bit process
                        // the naturally aligned struct is passed and its two totals are copied
                        // back, so the code below reads a single variable in both cases.
                        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
                        int hr;
                        if (System.Environment.Is64BitProcess)
                        {
                            var info64 = new SHQUERYRBINFO64 { cbSize = Marshal.SizeOf<SHQUERYRBINFO64>() };
                            hr = SHQueryRecycleBin(null, ref info64);
                            info.i64Size = info64.i64Size;
                            info.i64NumItems = info64.i64NumItems;
                        }
                        else hr = SHQueryRecycleBin(null, ref info);
                        // Any non-zero HRESULT leaves the bin reported as 0 bytes and 0 items
                        // instead of failing the scan. The item count is cast to int.
                        if (hr == 0)
                        {
                            size = info.i64Size;
                            count = (int)info.i64NumItems;
                        }
                    }
                    else
                        foreach (var f in Enumerate(t, ct))
                            try { size += f.Length; count++; } catch { }
                }
                catch (System.OperationCanceledException) { throw; }
                catch { }
                // Results are stored on the target object before done runs, so the callback and a
                // later CleanAsync both see them. A target whose walk threw partway reports what
                // it had counted up to that point.
                t.Size = size;
                t.FileCount = count;
                done(t);
            });
        }, ct);

    /// <summary>Tutti i file che rientrano nella voce (per misurare e per cancellare).</summary>
    private static IEnumerable<FileInfo> Enumerate(CleanTarget t, CancellationToken ct)
    {
        // IgnoreInaccessible makes the recursive walk skip folders it cannot open instead of
        // throwing.
        var opt = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint, // mai seguire i link simbolici fuori
        };
        // The cutoff is computed once per call from local time. For example, with a MinAge of one
        // hour at 15:00, only files last written before 14:00 qualify.
        var limit = System.DateTime.Now - t.MinAge;

        // Folders is read through SafeList, so a path builder that throws gives no folders for
        // this target instead of breaking the scan.
        foreach (var folder in SafeList(t.Folders))
        {
            if (!Directory.Exists(folder)) continue;
            IEnumerable<FileInfo> files;
            // The try covers only creating the lazy enumerable. Errors raised while the files are
            // being iterated reach the caller.
            try { files = new DirectoryInfo(folder).EnumerateFiles("*", opt); }
            catch { continue; }
            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                // A MinAge of zero turns the age filter off. Otherwise only files older than the
                // cutoff are yielded.
                if (t.MinAge == System.TimeSpan.Zero || f.LastWriteTime < limit) yield return f;
            }
        }

        // Patterns are matched only in the folder itself, not in its subfolders, and they ignore
        // MinAge. So, for example, MEMORY.DMP in the Windows folder is a candidate whenever it
        // exists.
        foreach (var (folder, pattern) in SafeList(t.Files))
        {
            if (!Directory.Exists(folder)) continue;
            IEnumerable<FileInfo> files;
            try { files = new DirectoryInfo(folder).EnumerateFiles(pattern, SearchOption.TopDirectoryOnly); }
            catch { continue; }
            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                yield return f;
            }
        }
    }

    /// <summary>
    /// Materialises the provider's result into a list. Any exception thrown while building or
    /// enumerating it becomes an empty list.
    /// </summary>
    private static List<T> SafeList<T>(System.Func<IEnumerable<T>> f) { try { return f().ToList(); } catch { return new List<T>(); } }


    /// <summary>Svuota e scrive lo stato. Restituisce (byte liberati, voci saltate perché in uso).</summary>
    public static Task<(long freed, int skipped)> CleanAsync(IEnumerable<CleanTarget> targets,
        System.Action<string> status, CancellationToken ct) => Task.Run<(long freed, int skipped)>(() =>
    {
        // Targets are processed one by one, in the order given, on a worker thread, and status is
        // called from that thread before each one. freed adds up bytes actually deleted, and
        // skipped counts files, or recycle-bin calls, that failed.
        long freed = 0;
        int skipped = 0;
        foreach (var t in targets)
        {
            ct.ThrowIfCancellationRequested();
            status($"Pulisco: {t.Name}...");
            if (t.IsRecycleBin)
            {
                // The shell call reports no byte count. The freed amount is therefore the Size
                // recorded on this target by the last scan, whatever the bin holds now.
                var before = t.Size;
                try
                {
                    int rc = SHEmptyRecycleBin(nint.Zero, null, 0x0007); // 1 niente conferma, 2 niente barra, 4 niente audio
                    // A non-zero result or an exception from the call counts as one skipped item,
                    // and freed is left unchanged.
                    if (rc == 0) freed += before; else skipped++;
                }
                catch { skipped++; }
                continue;
            }

            // The whole file list is taken before anything is deleted. Enumerate computes the age
            // cutoff again here, so files that have become old enough since the scan are included.
            foreach (var f in Enumerate(t, ct).ToList())
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // Length is read before deleting so freed gets the file's size. The read-only
                    // flag is cleared so Delete does not refuse such files. A failure on one file,
                    // for example one held open, only increments skipped and the loop goes on.
                    long len = f.Length;
                    f.IsReadOnly = false;
                    f.Delete();
                    freed += len;
                }
                catch (System.OperationCanceledException) { throw; }
                catch { skipped++; }
            }
            // Via le cartelle vuote rimaste, senza toccare le radici.
            foreach (var r in SafeList(t.Folders)) RemoveEmptyDirs(r, isRoot: true);
        }
        // This tuple is the task result. Cancellation ends the loop by throwing, so partial totals
        // are not returned in that case.
        return (freed, skipped);
    }, ct);

    /// <summary>
    /// Works depth first: children are visited before their parent, so a chain of nested empty
    /// folders is removed from the bottom up. The root passed in with isRoot true is never deleted,
    /// subfolders marked as reparse points are not entered, and any error leaves that branch as it
    /// is.
    /// </summary>
    private static void RemoveEmptyDirs(string dir, bool isRoot)
    {
        try
        {
            if (!Directory.Exists(dir)) return;
            foreach (var sub in Directory.EnumerateDirectories(dir))
                try
                {
                    if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) == 0) RemoveEmptyDirs(sub, false);
                }
                catch { }
            // A folder is deleted only if it has no entries at all once its children have been
            // handled.
            if (!isRoot && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
        }
        catch { }
    }

    /// <summary>Le app ancora aperte che tengono in uso parte di una voce.</summary>
    public static string[] Running(CleanTarget t) =>
        t.Processes.Where(p => { try { return System.Diagnostics.Process.GetProcessesByName(p).Length > 0; } catch { return false; } }).ToArray();
}
