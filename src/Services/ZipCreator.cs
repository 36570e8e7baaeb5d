using System.IO;
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Zip;          // zip AES-256 + UTF-8, che System.IO.Compression non sa fare

namespace NiceExplorer.Services;

/// <summary>
/// Crea archivi .zip. System.IO.Compression (framework) per quelli senza password, e
/// SharpZipLib per quelli protetti, cifrati con AES-256. I nomi file vengono scritti in UTF-8.
/// </summary>
public static class ZipCreator
{
    /// <summary>"nome", "nome (2)", ... il primo .zip libero nella cartella data.</summary>
    public static string FreeName(string folder, string baseName)
    {
        // Drops the forbidden characters rather than replacing them, so a name made only of them
        // becomes "Archivio".
        baseName = string.Concat(baseName.Split(Path.GetInvalidFileNameChars()));
        if (baseName.Length == 0) baseName = "Archivio";
        string p = Path.Combine(folder, baseName + ".zip");
        int n = 2;
        while (File.Exists(p))
        {
            p = Path.Combine(folder, $"{baseName} ({n}).zip");
            n++;
        }
        return p;
    }

    /// <summary>
    /// Lista le voci da comprimere: (percorso fisico, nome dentro lo zip, dimensione).
    /// I percorsi dentro lo zip si calcolano rispetto alla cartella padre dei selezionati,
    /// cosi' anche selezioni di percorsi diversi, e cartelle annidate, mantengono la struttura.
    /// </summary>
    static List<(string Full, string Rel, long Size)> Collect(IEnumerable<string> paths, CancellationToken ct)
    {
        var list = new List<(string, string, long)>();
        var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint | FileAttributes.Offline };
        foreach (var src in paths)
        {
            ct.ThrowIfCancellationRequested();
            // Trailing separators are trimmed so that GetDirectoryName returns the real parent.
            // For "C:\a\b\" that is "C:\a" rather than "C:\a\b".
            string parent = Path.GetDirectoryName(src.TrimEnd('\\', '/')) ?? "";
            if (Directory.Exists(src))
            {
                bool any = false;
                foreach (var f in new DirectoryInfo(src).EnumerateFiles("*", opts))
                {
                    ct.ThrowIfCancellationRequested();
                    any = true;
                    // A path relative to the parent keeps the selected folder's own name as the
                    // top level in the zip.
                    list.Add((f.FullName, Rel(parent, f.FullName), f.Length));
                }
                // Una cartella vuota: senza voce non esisterebbe nello zip
                if (!any) list.Add((src, Rel(parent, src) + "/", -1));
            }
            else if (File.Exists(src))
            {
                // A selected single file always sits at the zip root under its bare name.
                list.Add((src, Path.GetFileName(src), new FileInfo(src).Length));
            }
        }
        return list;
    }

    static string Rel(string parent, string full) => Path.GetRelativePath(parent, full).Replace('\\', '/');

    /// <summary>Crea <paramref name="destZip"/>; progress va da 0 a 100. Se l'archivio
    /// esiste gia' viene sostituito.</summary>
    public static void Create(IEnumerable<string> paths, string destZip, string? password,
        Action<double> progress, CancellationToken ct)
    {
        var items = Collect(paths, ct);
        if (items.Count == 0) throw new InvalidOperationException("Non c'e' niente da comprimere.");
        // Only real file bytes count toward the total; Max(1, …) keeps an archive of empty files
        // from dividing by zero.
        long total = Math.Max(1, items.Where(i => i.Size > 0).Sum(i => i.Size));
        long done = 0;
        // Si crea su un temporaneo: un tentativo a meta', magari su un file gia' aperto da
        // qualcun altro, non deve lasciare nella cartella uno .zip vero ma corrotto.
        string tmp = destZip + ".part";
        try
        {
            using var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write);
            bool protect = !string.IsNullOrEmpty(password);
            if (protect)
            {
                // IsStreamOwner makes disposing zos also close fs, so the .part file is closed
                // before File.Move.
                var zos = new ZipOutputStream(fs) { IsStreamOwner = true, Password = password };
                using (zos)
                {
                    zos.SetLevel(6);                                // deflate
                    foreach (var (src, rel, size) in items)
                    {
                        ct.ThrowIfCancellationRequested();
                        var entry = new ZipEntry(ZipEntry.CleanName(rel))
                        {
                            AESKeySize = 256, IsUnicodeText = true       // AES-256 + nomi UTF-8
                        };
                        try { entry.DateTime = File.GetLastWriteTime(src); } catch { }
                        zos.PutNextEntry(entry);
                        // Empty folders (size -1) get an entry header but no data.
                        if (size >= 0) Copy(src, zos, ct, n =>
                        {
                            done += n;
                            // Progress is capped at 99 so that 100 is reported only after the
                            // archive has been moved into place.
                            progress(Math.Min(99, done * 100.0 / total));
                        });
                        zos.CloseEntry();
                    }
                    zos.Finish();
                }
            }
            else
            {
                using var zip = new ZipArchive(fs, ZipArchiveMode.Create, leaveOpen: false);
                foreach (var (src, rel, size) in items)
                {
                    ct.ThrowIfCancellationRequested();
                    // An entry with no data written keeps the trailing "/" and becomes a directory
                    // entry.
                    if (size < 0) { zip.CreateEntry(rel); continue; }   // cartella vuota
                    var entry = zip.CreateEntry(rel, CompressionLevel.Optimal);
                    try { entry.LastWriteTime = File.GetLastWriteTime(src); } catch { }
                    using var input = entry.Open();
                    Copy(src, input, ct, n =>
                    {
                        done += n;
                        progress(Math.Min(99, done * 100.0 / total));
                    });
                }
            }
            // The target is deleted before the move because File.Move without overwrite fails on
            // an existing file. If the move then fails, the old archive is already gone.
            if (File.Exists(destZip)) File.Delete(destZip);
            File.Move(tmp, destZip);
            progress(100);
        }
        catch
        {
            // Removes the partial .part file on any failure or cancellation, then rethrows.
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }

    static void Copy(string src, Stream dst, CancellationToken ct, Action<int> got)
    {
        // FileShare.ReadWrite lets files still open for writing by other processes be read.
        using var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024);
        var buffer = new byte[128 * 1024];
        int n;
        while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            dst.Write(buffer, 0, n);
            got(n);
        }
    }
}
