/*
 * Builds small files with chosen sizes and ages, then checks that SystemCleaner.ScanAsync measures
 * each CleanTarget and CleanAsync deletes just those files. A folder target walks subfolders and
 * honours MinAge, while a file target matches a pattern at the top of its folder only. A target
 * whose folder list throws must not stop the others.
 */
using System.Collections.Concurrent;
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

public class CleanupTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("ne-clean").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Writes a file of zero bytes under dir, creating its folders first; a positive hoursOld moves
    /// the last-write time that many hours back, and 0 leaves it at now.
    /// </summary>
    private string Write(string name, int bytes, double hoursOld = 0)
    {
        string p = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, new byte[bytes]);
        if (hoursOld > 0) File.SetLastWriteTime(p, DateTime.Now.AddHours(-hoursOld));
        return p;
    }

    // Scan measures old files of the folder target and top-level pattern matches; clean removes exactly those.
    [Fact]
    public async Task ScanMeasuresAndCleanRemovesOnlyOldAndMatchingFiles()
    {
        string temp = Path.Combine(dir, "temp"), cache = Path.Combine(dir, "cache");
        string old = Write("temp/old.tmp", 100, 2);
        string deepOld = Write("temp/sub/deep.tmp", 50, 3);
        string fresh = Write("temp/fresh.tmp", 70);
        string thumb = Write("cache/thumbcache_1.db", 30);
        string other = Write("cache/other.db", 20, 5);
        string nested = Write("cache/inner/thumbcache_2.db", 10, 5);
        var folderTarget = new CleanTarget { Name = "temp", Folders = () => new[] { temp }, MinAge = TimeSpan.FromHours(1) };
        var fileTarget = new CleanTarget { Name = "thumbs", Files = () => new[] { (cache, "thumbcache_*.db") } };
        var targets = new List<CleanTarget> { folderTarget, fileTarget };

        var reported = new ConcurrentBag<CleanTarget>();
        await SystemCleaner.ScanAsync(targets, reported.Add, CancellationToken.None);
        Assert.Equal(2, reported.Count);
        // The folder target counts old.tmp (100) and sub/deep.tmp (50) = 150 bytes in 2 files;
        // fresh.tmp is younger than the one-hour MinAge.
        Assert.Equal((150L, 2), (folderTarget.Size, folderTarget.FileCount));
        // Only cache/thumbcache_1.db (30) matches: other.db misses the pattern and
        // inner/thumbcache_2.db sits one level down. With no MinAge set, the fresh file counts.
        Assert.Equal((30L, 1), (fileTarget.Size, fileTarget.FileCount));

        var (freed, skipped) = await SystemCleaner.CleanAsync(targets, _ => { }, CancellationToken.None);
        // 150 + 30 = 180 bytes freed, and nothing was skipped.
        Assert.Equal((180L, 0), (freed, skipped));
        Assert.False(File.Exists(old) || File.Exists(deepOld) || File.Exists(thumb));
        Assert.True(File.Exists(fresh) && File.Exists(other) && File.Exists(nested));
        // The emptied subfolder is removed, while the target folder itself stays.
        Assert.False(Directory.Exists(Path.Combine(temp, "sub")));
        Assert.True(Directory.Exists(temp));
    }

    // A target whose folder list throws counts as empty and does not stop the others.
    [Fact]
    public async Task TargetWhoseFolderListFailsIsSkipped()
    {
        string old = Write("temp/old.tmp", 40, 2);
        var broken = new CleanTarget { Name = "broken", Folders = () => throw new UnauthorizedAccessException() };
        var good = new CleanTarget { Name = "temp", Folders = () => new[] { Path.Combine(dir, "temp") } };

        var (freed, skipped) = await SystemCleaner.CleanAsync(new[] { broken, good }, _ => { }, CancellationToken.None);

        // The failing target adds nothing and is not counted as skipped; the good one, with no
        // MinAge, frees its 40 bytes.
        Assert.Equal((40L, 0), (freed, skipped));
        Assert.False(File.Exists(old));
    }
}
