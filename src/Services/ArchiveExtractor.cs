/*
 * Lists, extracts one entry from, or fully extracts zip, rar and 7z archives through
 * SharpCompress, opening and disposing the archive anew in each call. Full extraction runs on the
 * thread pool and writes into a sibling temporary folder. That folder is renamed to the
 * destination only on success and deleted on failure or cancellation. Each entry path is resolved
 * against the destination root, and an entry that would land outside it is rejected in single
 * extraction and skipped in full extraction.
 */
using System.IO;
using System.Linq;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace NiceExplorer.Services;

/// <summary>Voce di un archivio, già elaborata per la presentazione.</summary>
public sealed record ArchiveItem(string Key, long Size, long Packed, DateTime? Date, bool IsDir, bool Encrypted)
{
    /// <summary>
    /// Directories get a folder icon and lose their trailing slash, so "docs/" shows as "📁 docs".
    /// </summary>
    public string Display => (IsDir ? "📁 " : "") + Key.TrimEnd('/');
    /// <summary>
    /// Thresholds are binary multiples: 1536 bytes falls between 1024 and 1048576 and shows as "1.5
    /// KB"; directories show no size.
    /// </summary>
    public string SizeText => IsDir ? "" : Size < 1024 ? Size + " B"
        : Size < 1048576 ? $"{Size / 1024.0:0.#} KB"
        : Size < 1073741824 ? $"{Size / 1048576.0:0.#} MB" : $"{Size / 1073741824.0:0.##} GB";
    /// <summary>
    /// The packed size appears only for files with a positive compressed size, and the date only
    /// when the archive stores one.
    /// </summary>
    public string Tip => Key + (Date.HasValue ? "\n" + Date.Value.ToString("dd/MM/yyyy HH:mm") : "")
        + (Packed > 0 && !IsDir ? $"\nCompresso: {Packed:N0} byte" : "")
        + (Encrypted ? "\nProtetto da password" : "");
}

public static class ArchiveExtractor
{
    public static readonly string[] Extensions = { ".zip", ".rar", ".7z" };

    /// <summary>
    /// The comparison ignores case, so "A.ZIP" matches, while "x.tar.gz" yields ".gz" and does not.
    /// </summary>
    public static bool IsArchive(string path) => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public static List<ArchiveItem> List(string archive)
    {
        using var a = ArchiveFactory.Open(archive);
        // Entries without a key are dropped, negative (unknown) sizes become 0, and the full keys
        // are sorted case-insensitively.
        return a.Entries.Where(e => e.Key != null)
            .Select(e => new ArchiveItem(e.Key!, Math.Max(0, e.Size), Math.Max(0, e.CompressedSize), e.LastModifiedTime, e.IsDirectory, e.IsEncrypted))
            .OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Estrae una sola voce nella cartella indicata e ne restituisce il percorso.</summary>
    public static string ExtractEntry(string archive, string key, string destFolder)
    {
        using var a = ArchiveFactory.Open(archive);
        // The key must match exactly and case-sensitively and must not be a directory; otherwise
        // FileNotFoundException carries the key.
        var e = a.Entries.FirstOrDefault(x => x.Key == key && !x.IsDirectory) ?? throw new FileNotFoundException(key);
        // The trailing separator keeps a sibling such as "C:\out2" from passing as inside
        // "C:\out".
        string root = Path.GetFullPath(destFolder) + Path.DirectorySeparatorChar;
        // GetFullPath resolves "..", so a key like "../x.txt" ends outside root and fails the next
        // check.
        string target = Path.GetFullPath(Path.Combine(destFolder, key.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Percorso non valido nell'archivio.");
        // Parent folders for nested keys are created, and File.Create overwrites an existing file
        // at the target.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        using (var src = e.OpenEntryStream()) using (var dst = File.Create(target)) src.CopyTo(dst);
        return target;
    }

    /// <summary>Cartella di destinazione per "Estrai in una cartella".</summary>
    public static string TargetFolder(string archive) => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(archive))!,
        Path.GetFileNameWithoutExtension(archive));

    /// <summary>Estrazione asincrona con percentuale, in una cartella temporanea poi rinominata.</summary>
    public static Task ExtractAsync(string archive, string dest, Action<double> progress, CancellationToken ct) => Task.Run(() =>
    {
        // The temporary folder sits beside the destination; a leftover one from an earlier run is
        // wiped first.
        string tmp = dest + ".estrazione";
        if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
        Directory.CreateDirectory(tmp);
        try
        {
            string root = Path.GetFullPath(tmp) + Path.DirectorySeparatorChar;
            long done = 0;
            using (var a = ArchiveFactory.Open(archive))
            {
                // The percentage base is the sum of uncompressed file sizes, with unknown sizes
                // counted as 0; if the total is 0, only the final 100 is reported.
                long totalSize = a.Entries.Where(e => !e.IsDirectory).Sum(e => Math.Max(0, e.Size));
                // The reader walks entries sequentially, so each stream comes from the reader
                // rather than from the entry.
                using var rd = a.ExtractAllEntries();
                while (rd.MoveToNextEntry())
                {
                    // Cancellation is checked per entry and per buffer; the exception reaches the
                    // catch below, which removes the partial folder.
                    ct.ThrowIfCancellationRequested();
                    var e = rd.Entry;
                    if (e.Key == null) continue;
                    string target = Path.GetFullPath(Path.Combine(tmp, e.Key.Replace('/', Path.DirectorySeparatorChar)));
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // zip-slip
                    if (e.IsDirectory) { Directory.CreateDirectory(target); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    using (var src = rd.OpenEntryStream()) using (var dst = File.Create(target))
                    {
                        var buf = new byte[81920]; int n;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            ct.ThrowIfCancellationRequested();
                            dst.Write(buf, 0, n);
                            done += n;
                            // For example, 40 MB written of 80 MB reports 50; the cap at 99 keeps
                            // 100 for after the rename.
                            if (totalSize > 0) progress(Math.Min(99, done * 100.0 / totalSize));
                        }
                    }
                }
            }
            // Directory.Move throws if the destination already exists; the catch then deletes the
            // temporary folder and rethrows.
            Directory.Move(tmp, dest);
            progress(100);
        }
        catch
        {
            // Cleanup errors are swallowed so the original exception is the one propagated.
            try { Directory.Delete(tmp, true); } catch { }
            throw;
        }
    }, ct);
}
