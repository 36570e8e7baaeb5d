using System.IO;

namespace NiceExplorer.Services;

/// <summary>
/// "Metti in ordine": plans where each file of a folder goes (a subfolder named after its type,
/// or the one the user's rules give), moves them and can move them back.
/// Rules are lines "pattern=Cartella": in OrganizeNameRules the pattern is text found in the file
/// name; in OrganizeRules it is a list of extensions ("psd, ai=Grafica").
/// </summary>
public static class FileOrganizer
{
    public sealed record Move(string Source, string Folder);

    private static readonly (string Folder, string[] Exts)[] Types =
    [
        ("Immagini", [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".tif", ".tiff", ".heic", ".heif", ".avif", ".svg", ".ico", ".psd", ".ai",
                      ".raw", ".cr2", ".cr3", ".nef", ".arw", ".dng", ".orf", ".rw2", ".raf"]),
        ("Video", [".mp4", ".m4v", ".mov", ".avi", ".wmv", ".mkv", ".webm", ".mpg", ".mpeg", ".3gp", ".mts", ".m2ts", ".flv"]),
        ("Audio", [".mp3", ".wav", ".m4a", ".aac", ".flac", ".ogg", ".opus", ".wma", ".amr", ".mid", ".midi"]),
        ("Documenti", [".pdf", ".doc", ".docx", ".odt", ".rtf", ".xls", ".xlsx", ".ods", ".csv", ".ppt", ".pptx", ".odp",
                       ".epub", ".mobi", ".fb2", ".cbz", ".cbr", ".cb7", ".srt"]),
        ("Archivi", [".zip", ".rar", ".7z", ".tar", ".gz", ".tgz", ".bz2", ".xz", ".iso", ".torrent"]),
        ("Testi e codice", [".txt", ".md", ".log", ".ini", ".json", ".xml", ".yaml", ".yml", ".html", ".htm", ".css", ".js", ".ts",
                            ".php", ".py", ".cs", ".java", ".c", ".cpp", ".h", ".sql", ".sh", ".bat", ".ps1"]),
        ("Programmi", [".exe", ".msi", ".msix", ".appx", ".apk", ".dll", ".lnk", ".url"]),
    ];

    /// <summary>The type category of a file ("Immagini", "Video"...), "Altro" for the rest.</summary>
    public static string TypeFolder(string path)
    {
        string ext = Path.GetExtension(path);
        foreach (var (folder, exts) in Types)
            if (exts.Contains(ext, StringComparer.OrdinalIgnoreCase)) return folder;
        return "Altro";
    }

    /// <summary>
    /// Where each file goes. By type every file gets its category; by rules the first name rule
    /// whose text is in the name wins, then the first extension rule, and files no rule takes stay.
    /// </summary>
    public static List<Move> Plan(IEnumerable<string> files, bool byRules, IEnumerable<string>? extRules, IEnumerable<string>? nameRules)
    {
        var names = Parse(nameRules);
        var exts = Parse(extRules);
        var plan = new List<Move>();
        foreach (var f in files)
        {
            string name = Path.GetFileName(f), ext = Path.GetExtension(f).TrimStart('.');
            string? to = !byRules ? TypeFolder(f)
                : names.FirstOrDefault(r => name.Contains(r.Pattern, StringComparison.OrdinalIgnoreCase)).Folder
                  ?? exts.FirstOrDefault(r => ext.Length > 0 && r.Pattern.Split(',', ' ', ';')
                        .Any(p => p.Trim().TrimStart('.').Equals(ext, StringComparison.OrdinalIgnoreCase))).Folder;
            if (to != null) plan.Add(new Move(f, to));
        }
        return plan;
    }

    // "pattern=Cartella" lines; a line without '=', or with an empty side or a folder name
    // Windows refuses, is left out.
    private static List<(string Pattern, string Folder)> Parse(IEnumerable<string>? rules) =>
        (rules ?? []).Select(r => r.Split('=', 2))
            .Where(p => p.Length == 2)
            .Select(p => (Pattern: p[0].Trim(), Folder: p[1].Trim()))
            .Where(r => r.Pattern.Length > 0 && r.Folder.Length > 0 && r.Folder.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                        && r.Folder.Trim('.').Length > 0)
            .ToList();

    /// <summary>
    /// Moves each file into its folder beside it, creating the folder; a name already taken there
    /// becomes "name (2).ext". Returns the moves done (source, new path), for Undo; a file that
    /// cannot be moved goes to failed.
    /// </summary>
    public static List<(string From, string To)> Execute(IEnumerable<Move> plan, List<string> failed)
    {
        var done = new List<(string, string)>();
        foreach (var m in plan)
        {
            try
            {
                string dir = Path.Combine(Path.GetDirectoryName(m.Source)!, m.Folder);
                Directory.CreateDirectory(dir);
                string to = Free(Path.Combine(dir, Path.GetFileName(m.Source)));
                File.Move(m.Source, to);
                done.Add((m.Source, to));
            }
            catch (Exception ex) { failed.Add(Path.GetFileName(m.Source) + ": " + ex.Message); }
        }
        return done;
    }

    /// <summary>Moves the files back where they were and removes the folders left empty.</summary>
    public static int Undo(IEnumerable<(string From, string To)> done)
    {
        int n = 0;
        foreach (var (from, to) in done.Reverse())
        {
            try
            {
                File.Move(to, Free(from));
                n++;
                string dir = Path.GetDirectoryName(to)!;
                if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
            }
            catch { }
        }
        return n;
    }

    private static string Free(string path)
    {
        string dir = Path.GetDirectoryName(path)!, stem = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
        for (int i = 2; File.Exists(path) || Directory.Exists(path); i++) path = Path.Combine(dir, $"{stem} ({i}){ext}");
        return path;
    }
}
