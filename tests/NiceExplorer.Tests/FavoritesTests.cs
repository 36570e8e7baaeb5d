/*
 * Points XDG_CONFIG_HOME at a temp folder for each test, so FavoritesStore reads and writes
 * favorites.json there. The old value is put back afterwards. Two cases are checked: saved entries
 * come back in order with their defaults filled in, and a corrupt file loads as an empty list.
 */
using NiceExplorer.Models;
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

/// <summary>
/// XDG_CONFIG_HOME is process-wide, so every class in this collection, including FolderSizeTests,
/// runs one at a time.
/// </summary>
[CollectionDefinition("AppData", DisableParallelization = true)]
public class AppDataCollection { }

[Collection("AppData")]
public sealed class FavoritesTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("ne-fav-").FullName;
    /// <summary>
    /// Read when the object is built, before the constructor changes it, so Dispose can restore it.
    /// </summary>
    private readonly string? oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public FavoritesTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
        Directory.Delete(dir, true);
    }

    // Saved favourites load back in their order with pin, port and linked local folder.
    [Fact]
    public void SavedFavoritesLoadBackInOrder()
    {
        FavoritesStore.Save(new List<FavoriteEntry>
        {
            new() { Name = "Sito", IsFtp = true, UseSftp = true, Host = "127.0.0.1", Port = 2222, User = "web",
                    RemotePath = "/www", LocalPath = @"C:\Sito", Pinned = false },
            new() { Name = "Lavoro", IsFtp = false, IsConnection = false, Path = @"C:\Lavoro" },
            new() { Name = "Archivio", IsFtp = true, UseFtps = true, Host = "127.0.0.1", User = "anon" },
        });
        // The store writes to <config>/NiceExplorer/favorites.json.
        Assert.True(File.Exists(Path.Combine(dir, "NiceExplorer", "favorites.json")));

        var back = FavoritesStore.Load();
        Assert.Equal(new[] { "Sito", "Lavoro", "Archivio" }, back.Select(e => e.Name));
        // Only "Sito" set Pinned = false, and the other two come back true, so an unset Pinned
        // loads as true.
        Assert.Equal(new[] { false, true, true }, back.Select(e => e.Pinned));
        // Only "Sito" set a port, and the other two come back with 21.
        Assert.Equal(new[] { 2222, 21, 21 }, back.Select(e => e.Port));
        Assert.Equal(new[] { @"C:\Sito", null, null }, back.Select(e => e.LocalPath));
        Assert.Equal((true, "/www", "web"), (back[0].UseSftp, back[0].RemotePath, back[0].User));
        Assert.Equal((false, @"C:\Lavoro"), (back[1].IsConnection, back[1].Path));
        Assert.True(back[2].UseFtps);
    }

    // A corrupt favorites.json loads as an empty list instead of failing the window.
    [Fact]
    public void CorruptFileLoadsAsEmpty()
    {
        Directory.CreateDirectory(Path.Combine(dir, "NiceExplorer"));
        // Broken-off JSON that cannot parse.
        File.WriteAllText(Path.Combine(dir, "NiceExplorer", "favorites.json"), "[{\"Name\": \"Sito\", ");
        Assert.Empty(FavoritesStore.Load());
    }
}
