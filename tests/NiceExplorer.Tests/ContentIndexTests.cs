/*
 * Checks that text stored in ContentIndex for a file is dropped when the file's last-write time or
 * size changes.
 */
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

public class ContentIndexTests
{
    [Fact]
    public void StoredTextIsDroppedWhenTheFileChanges()
    {
        string file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, "prima");
            ContentIndex.Put(file, "testo letto");
            Assert.Equal("testo letto", ContentIndex.TryGet(file));

            // Moving the time five minutes back counts as a change, even though it is earlier.
            File.SetLastWriteTimeUtc(file, File.GetLastWriteTimeUtc(file).AddMinutes(-5));
            Assert.Null(ContentIndex.TryGet(file));

            ContentIndex.Put(file, "di nuovo");
            var stamp = File.GetLastWriteTimeUtc(file);
            File.AppendAllText(file, "!");
            // The time is set back to its old value, so only the size differs.
            File.SetLastWriteTimeUtc(file, stamp);   // same time, other size
            Assert.Null(ContentIndex.TryGet(file));
        }
        finally { File.Delete(file); }
    }
}
