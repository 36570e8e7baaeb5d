/*
 * Exercises the archive services on real files in a temporary folder made for each test instance
 * and deleted by Dispose. ZipCreator output is read back through SharpZipLib, a zip built with
 * System.IO.Compression is listed and unpacked by ArchiveExtractor, and an entry that climbs out
 * of its target folder must be refused.
 */
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Zip;
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

public class ArchiveTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("ne-arc").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void ZipWithPasswordReadsBackWithThatPassword()
    {
        string folder = Path.Combine(dir, "docs");
        string empty = Path.Combine(dir, "vuota");
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(empty);
        File.WriteAllText(Path.Combine(folder, "a.txt"), "ciao");
        string zip = Path.Combine(dir, "out.zip");
        // Entries are named from each source folder's own name, so the file becomes "docs/a.txt"
        // and the empty folder must still appear as the directory entry "vuota/".
        ZipCreator.Create(new[] { folder, empty }, zip, "segreto", _ => { }, CancellationToken.None);

        using var zf = new ICSharpCode.SharpZipLib.Zip.ZipFile(zip) { Password = "segreto" };
        var entry = zf.GetEntry("docs/a.txt");
        Assert.True(entry.IsCrypted);
        using var r = new StreamReader(zf.GetInputStream(entry));
        Assert.Equal("ciao", r.ReadToEnd());
        Assert.NotNull(zf.GetEntry("vuota/"));
    }

    [Fact]
    public async Task ExtractListsAndUnpacksAZip()
    {
        string zip = Path.Combine(dir, "x.zip");
        using (var z = System.IO.Compression.ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(z.CreateEntry("b/c.txt").Open())) w.Write("uno");
            using (var w = new StreamWriter(z.CreateEntry("a.txt").Open())) w.Write("due");
        }
        // The entries were written b/c.txt first, so this expects List's keys in name order rather
        // than in archive order.
        Assert.Equal(new[] { "a.txt", "b/c.txt" }, ArchiveExtractor.List(zip).Select(i => i.Key));

        string dest = ArchiveExtractor.TargetFolder(zip);
        await ArchiveExtractor.ExtractAsync(zip, dest, _ => { }, CancellationToken.None);
        Assert.Equal("uno", File.ReadAllText(Path.Combine(dest, "b", "c.txt")));
    }

    [Fact]
    public void ExtractEntryRefusesAPathOutsideTheFolder()
    {
        string zip = Path.Combine(dir, "evil.zip");
        using (var z = System.IO.Compression.ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var w = new StreamWriter(z.CreateEntry("../evil.txt").Open())) w.Write("x");
        // "../evil.txt" under dir/in would land in dir itself, so ExtractEntry must throw
        // InvalidOperationException rather than write there.
        Assert.Throws<InvalidOperationException>(() => ArchiveExtractor.ExtractEntry(zip, "../evil.txt", Path.Combine(dir, "in")));
    }
}
