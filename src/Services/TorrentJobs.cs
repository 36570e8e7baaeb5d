using System.IO;
using System.Text.Json;

namespace NiceExplorer.Services;

/// <summary>
/// Torrent in corso, salvati in %AppData%\NiceExplorer\torrents.json: un torrent si aggiunge
/// quando parte e si toglie quando finisce, cosi' all'avvio si riprendono quelli rimasti a meta'.
/// </summary>
public static class TorrentJobs
{
    public sealed class Job
    {
        public string Url { get; set; } = "";
        public string Dest { get; set; } = "";
    }

    private static readonly object sync = new();

    private static string FilePath =>
        Environment.GetEnvironmentVariable("NICE_TORRENTS_FILE") is { Length: > 0 } overrideFile
            ? overrideFile
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                           "NiceExplorer", "torrents.json");

    public static List<Job> Load()
    {
        lock (sync)
        {
            // A missing or unreadable file means no torrent was left running.
            try { return JsonSerializer.Deserialize<List<Job>>(File.ReadAllText(FilePath)) ?? new(); }
            catch { return new(); }
        }
    }

    /// <summary>The same link to the same folder is listed once.</summary>
    public static void Add(string url, string dest) => Change(list =>
    {
        if (list.Exists(j => Same(j, url, dest))) return false;
        list.Add(new Job { Url = url, Dest = dest });
        return true;
    });

    public static void Remove(string url, string dest) => Change(list => list.RemoveAll(j => Same(j, url, dest)) > 0);

    private static bool Same(Job j, string url, string dest) =>
        string.Equals(j.Url, url, StringComparison.Ordinal) && string.Equals(j.Dest, dest, StringComparison.Ordinal);

    /// <summary>Load, change and save under one lock, so two torrents ending together both count.</summary>
    private static void Change(Func<List<Job>, bool> edit)
    {
        lock (sync)
        {
            var list = Load();
            if (!edit(list)) return;
            // Write failures are swallowed: the torrent runs on, it only won't be resumed.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
    }
}
