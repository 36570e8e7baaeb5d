/*
 * Writes files with the same and with different content in a temp folder. It checks how
 * DuplicateFinder.FindAsync groups them, with and without subfolders, and that cancelling from
 * inside its status callback stops the search.
 */
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

public class DuplicateFinderTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("ne-dup").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private string Write(string name, string text)
    {
        string p = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, text);
        Thread.Sleep(30);   // distinct creation times
        return p;
    }

    [Fact]
    public async Task GroupsSameContentOldestFirst()
    {
        string original = Write("z-originale.txt", "contenuto uguale");
        string copy = Write("a-copia.txt", "contenuto uguale");
        string deep = Write(Path.Combine("sotto", "copia.txt"), "contenuto uguale");
        // Same length as the three copies but other bytes, so equal size alone must not make a
        // duplicate.
        Write("diverso.txt", "contenuto UGUALE");   // same size, other bytes
        // The two empty files are equal but appear in no group.
        Write("vuoto1.txt", "");
        Write("vuoto2.txt", "");
        var big1 = Write("grande1.bin", new string('x', 100));
        var big2 = Write(Path.Combine("sotto", "grande2.bin"), new string('x', 100));

        var all = await DuplicateFinder.FindAsync(dir, true, _ => { }, CancellationToken.None);
        var top = await DuplicateFinder.FindAsync(dir, false, _ => { }, CancellationToken.None);

        // Inside a group files come oldest first: "z-originale" comes before "a-copia" even though
        // it sorts later by name. The 100-byte group is expected before the 16-byte group.
        Assert.Equal(new[] { new[] { big1, big2 }, new[] { original, copy, deep } }, all.Select(g => g.ToArray()));
        // Without subfolders both "sotto" files drop out, so grande1.bin is left alone and its
        // group disappears.
        Assert.Equal(new[] { new[] { original, copy } }, top.Select(g => g.ToArray()));
    }

    [Fact]
    public async Task CancelDuringTheComparisonStopsTheSearch()
    {
        Write("a.txt", "uguale");
        Write("b.txt", "uguale");
        using var cts = new CancellationTokenSource();
        // The callback cancels when the status begins with "Confronto", so the cancel arrives
        // during the comparison phase and must surface as OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            DuplicateFinder.FindAsync(dir, true, s => { if (s.StartsWith("Confronto")) cts.Cancel(); }, cts.Token));
    }
}
