/*
 * Builds a .cbz holding images, a text file and a __MACOSX entry, and checks which entries
 * ComicReader takes as pages and in what order.
 */
using System.IO.Compression;
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

public class ComicReaderTests
{
    [Fact]
    public void PagesAreTheImagesInNaturalNameOrder()
    {
        string dir = Directory.CreateTempSubdirectory("ne-comic").FullName;
        string cbz = Path.Combine(dir, "fumetto.cbz");
        using (var zip = ZipFile.Open(cbz, ZipArchiveMode.Create))
            foreach (var name in new[] { "p10.jpg", "P2.jpg", "p1.png", "leggimi.txt", "__MACOSX/._p1.png", "z/p03.JPG" })
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(name);
        string? folder = null;
        try
        {
            Assert.Equal(4, ComicReader.PageCount(cbz));
            var pages = Enumerable.Range(0, 4).Select(i => ComicReader.PageFile(cbz, i)).ToList();
            folder = Path.GetDirectoryName(pages[0]);
            // The text file and the __MACOSX entry are dropped. p1, P2 and p10 sort by number and
            // ignore case, and z/p03.JPG comes last.
            Assert.Equal(new[] { "p1.png", "P2.jpg", "p10.jpg", "z/p03.JPG" }, pages.Select(File.ReadAllText));
        }
        finally
        {
            Directory.Delete(dir, true);
            // PageFile writes its pages outside dir, so their folder has to be deleted as well.
            if (folder != null) Directory.Delete(folder, true);
        }
    }
}
