/*
 * Turns local drives and folders into FileEntry records or DriveTile descriptors for display.
 * Drive names prefer the shell display name and fall back to the volume label plus the letter.
 * ListDirectory builds a complete list of folders followed by files, or hands server roots to
 * NetworkBrowser. EnumerateDirectory instead streams entries in file-system order until
 * cancellation, the end or the first error. Entries that fail to read are skipped, and GetParent
 * walks local and UNC paths upward, returning null at a root.
 */
using System.Collections.Generic;
using System.IO;
using NiceExplorer.Models;

namespace NiceExplorer.Services;

public static class LocalFileSystem
{
    /// <summary>Elenco dei drive pronti come voci di cartella.</summary>
    public static List<FileEntry> ListDrives()
    {
        var result = new List<FileEntry>();
        // Fallback name example: a label "Data" on "D:\" gives "Data (D:)", and an empty label
        // gives "D:\".
        foreach (var d in DriveInfo.GetDrives())
        {
            // Drives that are not ready get no entry.
            if (!d.IsReady) continue;
            string name = IconCache.GetShellDisplayName(d.RootDirectory.FullName)
                ?? (string.IsNullOrEmpty(d.VolumeLabel) ? d.Name : d.VolumeLabel + " (" + d.Name.TrimEnd('\\') + ")");
            result.Add(new FileEntry { Name = name, FullPath = d.RootDirectory.FullName, IsDirectory = true });
        }
        return result;
    }

    /// <summary>
    /// Elenco dei drive pronti. Il nome è quello mostrato da Explorer; in
    /// mancanza, la label del volume (nessuna etichetta → nome del drive).
    /// </summary>
    public static List<DriveTile> ListDriveTiles()
    {
        var tiles = new List<DriveTile>();
        foreach (var d in DriveInfo.GetDrives())
        {
            // Any exception reading one drive's properties drops only that drive; the remaining
            // drives are still listed.
            try
            {
                if (!d.IsReady) continue; // chiavetta/scheda rimossa
                // Nome = Explorer (IconCache, shell): "Questo PC", "OS (C:)", percorsi
                // UNC...; in mancanza si usa la label del volume.
                string name = IconCache.GetShellDisplayName(d.RootDirectory.FullName)
                    ?? (string.IsNullOrEmpty(d.VolumeLabel) ? d.Name : d.VolumeLabel + " (" + d.Name.TrimEnd('\\') + ")");
                tiles.Add(new DriveTile
                {
                    Name = name,
                    Path = d.RootDirectory.FullName,
                    IsNetwork = d.DriveType == DriveType.Network,
                    Total = d.TotalSize,
                    Free = d.AvailableFreeSpace
                });
            }
            catch { }
        }
        return tiles;
    }

    /// <summary>Descrittore di un drive da mostrare come "pulsante" nel tree,
    /// con spazio usato/libero.</summary>
    public class DriveTile
    {
        public string Name = "";
        public string Path = "";
        public bool IsNetwork;
        /// <summary>Bytes totali del volume (0 se non disponibile).</summary>
        public long Total;
        /// <summary>Bytes liberi (disponibili utente).</summary>
        public long Free;

        /// <summary>
        /// Example: Total 100 GB and Free 25 GB give 0.75. The clamp keeps the value in 0..1, and a
        /// Total of 0 gives 0.
        /// </summary>
        public double UsedFraction => Total > 0 ? System.Math.Clamp(1.0 - (double)Free / Total, 0, 1) : 0;
        /// <summary>
        /// True below 10% free, e.g. 5 GB free of 100 GB; false when Total is 0.
        /// </summary>
        public bool IsLow => Total > 0 && (double)Free / Total < 0.10;
        public string SpaceText => Total > 0 ? FormatBytes(Free) + " disponibili su " + FormatBytes(Total) : "";
    }

    public static string FormatBytes(long bytes)
    {
        // Formato tipo Windows Explorer (it-IT): 35,3 GB, 1,06 TB, 12,0 MB ecc.
        // Binario (×1024); i byte senza decimali.
        string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
        double v = bytes;
        int u = 0;
        // Divides by 1024 until below 1024 or at PB. Example: 1536 gives v=1.5 and u=1, which the
        // next line formats as "1,50 KB".
        while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        // Plain bytes and values of 100 or more have no decimals, 10 to 99.x have one, and smaller
        // values have two.
        string fmt = v >= 100 || u == 0 ? "0" : v >= 10 ? "0.0" : "0.00";
        return v.ToString(fmt, System.Globalization.CultureInfo.GetCultureInfo("it-IT")) + " " + units[u];
    }

    public static List<FileEntry> ListDirectory(string path)
    {
        // Server roots list their shares instead of reading the directory.
        if (NetworkBrowser.IsServerRoot(path))
            return NetworkBrowser.ListShares(path);
        var result = new List<FileEntry>();
        var dirs = new List<FileEntry>();
        var files = new List<FileEntry>();

        // SafeEnumerate ends the listing quietly on an access error and keeps whatever was already
        // collected.
        foreach (var di in SafeEnumerate(() => Directory.EnumerateDirectories(path)))
        {
            try
            {
                var info = new DirectoryInfo(di);
                dirs.Add(new FileEntry { Name = info.Name, FullPath = info.FullName, IsDirectory = true, Modified = info.LastWriteTime });
            }
            catch { }
        }
        foreach (var f in SafeEnumerate(() => Directory.EnumerateFiles(path)))
        {
            try
            {
                var info = new FileInfo(f);
                files.Add(new FileEntry { Name = info.Name, FullPath = info.FullName, IsDirectory = false, Size = info.Length, Modified = info.LastWriteTime, Extension = info.Extension });
            }
            catch { }
        }

        // Folders and files are sorted apart so that all folders come before all files.
        dirs.Sort((a, b) => string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase));
        files.Sort((a, b) => string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase));
        result.AddRange(dirs);
        result.AddRange(files);
        return result;
    }

    /// <summary>Enumerazione incrementale della directory dal vivo: produce le
    /// entry man mano che l'enumerazione FS avanza, così la griglia si popola
    /// col primo elemento prima ancora che finisca.</summary>
    public static IEnumerable<FileEntry> EnumerateDirectory(string path, System.Threading.CancellationToken ct)
    {
        IEnumerator<System.IO.FileSystemInfo> en;
        try
        {
            // The enumerator is created in its own try because a yield cannot sit inside a try
            // that has a catch; an unreadable path yields nothing.
            en = new DirectoryInfo(path).EnumerateFileSystemInfos().GetEnumerator();
        }
        catch
        {
            yield break;
        }
        using (en)
        {
            // Cancellation is checked before each step and simply ends the sequence without
            // throwing.
            while (!ct.IsCancellationRequested)
            {
                FileEntry entry = null;
                try
                {
                    if (!en.MoveNext()) yield break;
                    var fsi = en.Current;
                    if (fsi is DirectoryInfo di)
                        entry = new FileEntry { Name = di.Name, FullPath = di.FullName, IsDirectory = true, Modified = di.LastWriteTime };
                    else if (fsi is FileInfo fi)
                        entry = new FileEntry { Name = fi.Name, FullPath = fi.FullName, IsDirectory = false, Size = fi.Length, Modified = fi.LastWriteTime, Extension = fi.Extension };
                }
                catch { yield break; }
                // Objects that are neither DirectoryInfo nor FileInfo leave entry null and are
                // skipped.
                if (entry != null) yield return entry;
            }
        }
    }

    /// <summary>
    /// Any exception from fn or from MoveNext ends the sequence, keeping the items yielded before
    /// it.
    /// </summary>
    private static IEnumerable<string> SafeEnumerate(System.Func<IEnumerable<string>> fn)
    {
        IEnumerator<string> it;
        try { it = fn().GetEnumerator(); }
        catch { yield break; }
        while (true)
        {
            string cur;
            try { if (!it.MoveNext()) break; cur = it.Current; }
            catch { break; }
            yield return cur;
        }
    }

    public static string GetParent(string path)
    {
        // UNC example: "\\srv\share\" trims to "\\srv\share", and the share's parent is "\\srv".
        // "\\srv" alone has no parent, and deeper UNC paths continue below.
        var trimmed = path.TrimEnd('\\');
        if (trimmed.StartsWith(@"\\", System.StringComparison.Ordinal))
        {
            var rest = trimmed.TrimStart('\\');
            var i = rest.IndexOf('\\');
            if (i < 0) return null; // "Rete"
            if (!rest.Substring(i + 1).Contains('\\')) return @"\\" + rest.Substring(0, i); // share → server
        }
        try
        {
            // A path equal to its root, e.g. "C:\" against root "C:\", returns null.
            var root = System.IO.Path.GetPathRoot(path);
            if (!string.IsNullOrEmpty(root)
                && string.Equals(root.TrimEnd('\\'), trimmed, System.StringComparison.OrdinalIgnoreCase))
                return null; // già alla root: niente parent ("C:" altrimenti fuorviante)
        }
        catch { return null; }
        try
        {
            // The trailing separator is trimmed because Directory.GetParent of "C:\A\B\" would
            // return "C:\A\B" rather than "C:\A".
            return Directory.GetParent(path.TrimEnd('\\'))?.FullName;
        }
        catch
        {
            return null;
        }
    }
}
