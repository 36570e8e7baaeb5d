using System.IO;
using System.Text.Json;

namespace NiceExplorer.Services;

// The text the content search read from each file, kept between searches (contentindex.json beside
// foldersizes.json) so a file is read again only after it changes (size or write time).
public static class ContentIndex
{
    /// <summary>Guards cache and dirty.</summary>
    private static readonly object gate = new();
    private static Dictionary<string, Entry>? cache;
    private static bool dirty;

    public class Entry { public long Length { get; set; } public long WriteUtcTicks { get; set; } public string Text { get; set; } = ""; }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NiceExplorer", "contentindex.json");

    private static string Key(string path) => path.ToLowerInvariant();

    /// <summary>Lazy load; a missing or corrupt file starts an empty index.</summary>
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

    /// <summary>The stored text, or null when the file is unknown, gone or changed since.</summary>
    public static string? TryGet(string path)
    {
        var fi = new FileInfo(path);
        if (!fi.Exists) return null;
        lock (gate)
            return Cache().TryGetValue(Key(path), out var e)
                   && e.Length == fi.Length && e.WriteUtcTicks == fi.LastWriteTimeUtc.Ticks ? e.Text : null;
    }

    /// <summary>Stores the text read from the file, stamped with its current size and write time.</summary>
    public static void Put(string path, string text)
    {
        var fi = new FileInfo(path);
        lock (gate)
        {
            Cache()[Key(path)] = new Entry { Length = fi.Length, WriteUtcTicks = fi.LastWriteTimeUtc.Ticks, Text = text };
            dirty = true;
        }
    }

    /// <summary>Writes the index when texts were added since the last save; write errors are retried next time.</summary>
    public static void SaveIfChanged()
    {
        string json;
        lock (gate)
        {
            if (!dirty) return;
            json = JsonSerializer.Serialize(Cache());
            dirty = false;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, json);
        }
        catch { lock (gate) dirty = true; }
    }
}
