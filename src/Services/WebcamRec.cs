using System.IO;

namespace NiceExplorer.Services;

/// <summary>Copie locali dei video che il sistema non apre dove sono.</summary>
public static class WebcamRec
{
    /// <summary>The files to open, and the temporary folder of the copies, deleted on Dispose.</summary>
    public sealed class LocalFiles(IReadOnlyList<string> files, string? tempDir) : IDisposable
    {
        public IReadOnlyList<string> Files { get; } = files;

        public void Dispose()
        {
            try { if (tempDir != null && Directory.Exists(tempDir)) Directory.Delete(tempDir, true); }
            catch { }
        }
    }

    /// <summary>
    /// I video su una cartella di rete o non ancora scaricati dal cloud si copiano in una
    /// cartella temporanea; gli altri restano dove sono. L'avanzamento (0-100) segue i byte
    /// copiati.
    /// </summary>
    public static async Task<LocalFiles> LocalizeAsync(IReadOnlyList<string> files, Action<double, string> progress,
                                                       CancellationToken ct)
    {
        var remote = files.Select((f, i) => (f, i)).Where(x => NeedsCopy(x.f)).ToList();
        if (remote.Count == 0) return new LocalFiles(files, null);
        string dir = Path.Combine(Path.GetTempPath(), "NiceExplorer", "unisci-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var local = files.ToArray();
        try
        {
            long total = Math.Max(1, remote.Sum(x => new FileInfo(x.f).Length)), done = 0;
            var buf = new byte[1 << 20];
            foreach (var (f, i) in remote)
            {
                // The index keeps two videos of the same name in different folders apart.
                local[i] = Path.Combine(dir, i + "_" + Path.GetFileName(f));
                await using var src = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read, 1, true);
                await using var dst = new FileStream(local[i], FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, true);
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    done += n;
                    progress(done * 100.0 / total, $"Copio i video in locale... {(int)(done * 100 / total)}%");
                }
            }
        }
        catch
        {
            try { Directory.Delete(dir, true); } catch { }
            throw;
        }
        return new LocalFiles(local, dir);
    }

    /// <summary>A file on a network share or drive, or a cloud placeholder whose data is not on the disk.</summary>
    private static bool NeedsCopy(string path)
    {
        string root = Path.GetPathRoot(Path.GetFullPath(path)) ?? "";
        if (root.StartsWith(@"\\", StringComparison.Ordinal)) return true;
        try
        {
            if (root.Length > 0 && new DriveInfo(root).DriveType == DriveType.Network) return true;
            // FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS (0x400000) and RECALL_ON_OPEN (0x40000).
            var attr = (int)File.GetAttributes(path);
            return (attr & (0x400000 | 0x40000 | (int)FileAttributes.Offline)) != 0;
        }
        catch { return false; }
    }
}
