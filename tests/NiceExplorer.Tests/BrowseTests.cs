/*
 * Checks how LocalFileSystem.ListDirectory orders a folder and which UNC path shapes
 * NetworkBrowser.IsServerRoot takes as a bare server.
 */
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

public class BrowseTests
{
    [Fact]
    public void ListDirectoryPutsFoldersFirstThenFilesByName()
    {
        string dir = Directory.CreateTempSubdirectory("ne-list").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(dir, "zeta"));
            Directory.CreateDirectory(Path.Combine(dir, "Alfa"));
            File.WriteAllText(Path.Combine(dir, "b.txt"), "12345");
            File.WriteAllText(Path.Combine(dir, "A.jpg"), "");

            var list = LocalFileSystem.ListDirectory(dir);

            // Both folders come before both files, each group sorted by name; b.txt holds "12345",
            // so its size is 5 and its extension keeps the dot.
            Assert.Equal(new[] { "Alfa", "zeta", "A.jpg", "b.txt" }, list.Select(e => e.Name));
            Assert.True(list[1].IsDirectory);
            Assert.Equal((5L, ".txt"), (list[3].Size, list[3].Extension));
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>
    /// Only "\\server", with or without one trailing backslash, counts; a share path, the bare "\\"
    /// prefix and a drive path do not.
    /// </summary>
    [Theory]
    [InlineData(@"\\server", true)]
    [InlineData(@"\\server\", true)]
    [InlineData(@"\\server\share", false)]
    [InlineData(@"\\", false)]
    [InlineData(@"C:\server", false)]
    public void OnlyABareServerPathListsShares(string path, bool server) =>
        Assert.Equal(server, NetworkBrowser.IsServerRoot(path));
}
