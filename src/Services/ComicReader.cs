using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NiceExplorer.Services;

/// <summary>
/// Comic archives (cbz, cbr, cb7: zip, rar and 7z of page images), read through ArchiveExtractor.
/// Pages go in natural name order ("2.jpg" before "10.jpg") and are extracted one at a time, on
/// demand, under %LOCALAPPDATA%\NiceExplorer\comics.
/// </summary>
public static class ComicReader
{
    private static readonly string[] exts = { ".cbz", ".cbr", ".cb7" };
    private static readonly string[] imageExts = { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp" };

    private static string CacheRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NiceExplorer", "comics");

    public static IEnumerable<string> Extensions => exts;

    public static bool IsComic(string ext) => exts.Contains(ext, StringComparer.OrdinalIgnoreCase);

    public static int PageCount(string path) => Pages(path).keys.Count;

    /// <summary>The extracted image file of page (0-based), extracting it on first use.</summary>
    public static string PageFile(string path, int page)
    {
        var (keys, folder) = Pages(path);
        string target = Path.Combine(folder, keys[page].Replace('/', Path.DirectorySeparatorChar));
        return File.Exists(target) ? target : ArchiveExtractor.ExtractEntry(path, keys[page], folder);
    }

    /// <summary>Deletes the extracted pages of earlier days (the e-book covers beside them stay).</summary>
    public static void CleanCache() => Task.Run(() =>
    {
        try
        {
            foreach (var d in new DirectoryInfo(CacheRoot).EnumerateDirectories())
                if (d.Name != "covers" && d.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-1))
                    try { d.Delete(true); } catch { }
        }
        catch (DirectoryNotFoundException) { }
    });

    // The page list of the last comic asked for, so paging does not list the archive again.
    private static readonly object gate = new();
    private static (string key, List<string> keys, string folder)? last;

    private static (List<string> keys, string folder) Pages(string path)
    {
        var fi = new FileInfo(path);
        // Size and write time are in the key, so a changed archive gets a new page folder.
        string key = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(
            Path.GetFullPath(path).ToLowerInvariant() + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks)));
        lock (gate) if (last is { } l && l.key == key) return (l.keys, l.folder);
        var keys = ArchiveExtractor.List(path)
            .Where(i => !i.IsDir && imageExts.Contains(Path.GetExtension(i.Key), StringComparer.OrdinalIgnoreCase)
                        && !i.Key.StartsWith("__MACOSX/", StringComparison.Ordinal))
            .Select(i => i.Key).OrderBy(k => k, NaturalOrder.Instance).ToList();
        if (keys.Count == 0) throw new InvalidDataException("Nessuna pagina nel fumetto.");
        string folder = Path.Combine(CacheRoot, key);
        Directory.CreateDirectory(folder);
        Directory.SetLastWriteTimeUtc(folder, DateTime.UtcNow);   // in use: CleanCache keeps it
        lock (gate) last = (key, keys, folder);
        return (keys, folder);
    }

    /// <summary>Names compared with digit runs as numbers ("p2" before "p10"), letters ignoring case.</summary>
    private sealed class NaturalOrder : IComparer<string>
    {
        public static readonly NaturalOrder Instance = new();

        public int Compare(string? a, string? b)
        {
            a ??= ""; b ??= "";
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                    while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                    var x = a.AsSpan(si, i - si).TrimStart('0');
                    var y = b.AsSpan(sj, j - sj).TrimStart('0');
                    int c = x.Length != y.Length ? x.Length.CompareTo(y.Length) : x.SequenceCompareTo(y);
                    if (c != 0) return c;
                }
                else
                {
                    int c = char.ToLowerInvariant(a[i]).CompareTo(char.ToLowerInvariant(b[j]));
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            return (a.Length - i).CompareTo(b.Length - j);
        }
    }
}
