using System.IO;
using System.Text.Json;

namespace NiceExplorer.Services;

/// <summary>
/// Persistent per-file book read state: where you were last, the saved bookmarks, and how far
/// you ever got. One JSON file keyed by normalized path.
/// </summary>
public static class BookPositions
{
    public sealed class Entry
    {
        public double Last { get; set; }
        public double? Mark { get; set; } // legacy single bookmark (migrated into Marks)
        public int MarkPage { get; set; }
        public List<BookMark> Marks { get; set; } = new();
    }

    /// <summary>
    /// Loaded lazily on first use and then kept for the process; all later reads and writes go
    /// through this cached dictionary.
    /// </summary>
    private static Dictionary<string, Entry>? data;

    private static string FilePath =>
        Environment.GetEnvironmentVariable("NICE_BOOKS_FILE") is { Length: > 0 } overrideFile
            ? overrideFile
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                           "NiceExplorer", "books.json");

    private static Dictionary<string, Entry> Data()
    {
        if (data != null) return data;
        try
        {
            // A missing, unreadable or malformed file yields an empty dictionary, so the first
            // Save overwrites it.
            data = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(FilePath))
                   ?? new Dictionary<string, Entry>();
        }
        catch { data = new Dictionary<string, Entry>(); }
        // Migrate the old single-bookmark field into the mark list.
        foreach (var e in data.Values)
        {
            // JSON written before the mark list existed deserializes Marks as null.
            e.Marks ??= new();
            // Migration runs on every load, but the old field is cleared afterwards, so a saved
            // file is migrated only once.
            if (e.Mark is { } old)
            {
                e.Marks.Add(new BookMark { Fraction = old, Page = e.MarkPage });
                e.Mark = null;
                e.MarkPage = 0;
            }
        }
        return data;
    }

    private static void Save()
    {
        // Write failures are swallowed; the in-memory state stays changed even if the file is not.
        try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); File.WriteAllText(FilePath, JsonSerializer.Serialize(Data())); }
        catch { }
    }

    /// <summary>
    /// Full path lowered invariantly, so differently cased or relative spellings of one file share
    /// an entry.
    /// </summary>
    private static string Key(string path) => Path.GetFullPath(path).ToLowerInvariant();

    private static Entry Of(string path)
    {
        var d = Data();
        var k = Key(path);
        // Creates and stores an empty entry, so callers may mutate the result; Get never creates
        // one.
        if (!d.TryGetValue(k, out var e)) d[k] = e = new Entry();
        return e;
    }

    public static Entry? Get(string path) => Data().TryGetValue(Key(path), out var e) ? e : null;

    public static void SetLast(string path, double fraction)
    {
        var e = Of(path);
        // Skips changes under 0.0005 of the book so scrolling does not rewrite the JSON file on
        // every tiny move; the entry is still created.
        if (Math.Abs(e.Last - fraction) < 0.0005) return;
        e.Last = fraction;
        Save();
    }

    /// <summary>All bookmarks in reading order.</summary>
    public static List<BookMark> Marks(string path) =>
        Get(path)?.Marks.OrderBy(m => m.Fraction).ToList() ?? new();

    /// <summary>Add a bookmark; returns false if one is already nearly here.</summary>
    public static bool AddMark(string path, double fraction, int page)
    {
        var e = Of(path);
        // A mark counts as a duplicate if either a nonzero page matches or the fraction is within
        // 0.0005, e.g. 0.4002 against 0.4.
        if (e.Marks.Any(m => (page != 0 && m.Page == page) || Math.Abs(m.Fraction - fraction) < 0.0005)) return false;
        e.Marks.Add(new BookMark { Fraction = fraction, Page = page });
        Save();
        return true;
    }

    public static void RemoveMark(string path, BookMark mark)
    {
        var e = Get(path);
        if (e is null) return;
        // Removes every mark matching on page and near fraction, so near duplicates go together.
        e.Marks.RemoveAll(m => m.Page == mark.Page && Math.Abs(m.Fraction - mark.Fraction) < 0.0005);
        Save();
    }

    public static int MarkCount() => Data().Values.Sum(e => e.Marks.Count);
    public static void ClearAllMarks()
    {
        foreach (var e in Data().Values) e.Marks.Clear();
        Save();
    }
}
