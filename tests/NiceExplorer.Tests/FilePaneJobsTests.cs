/*
 * Copies and moves between two temp folders through FileOps.EnqueueAsync. It listens to
 * TransferManager.ItemDone and FileOps.Changed and swaps in FileOps.AskConflict, all static, so
 * every handler is removed and the old callback restored in finally. It also checks
 * LocalFileSystem's streamed listing and parent paths.
 */
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

/// <summary>What the file pane's jobs rest on without WPF: a drop or paste between local folders
/// goes to FileOps.EnqueueAsync, which copies and moves through the transfer queue.</summary>
[Collection("FileOps")]
public class FilePaneJobsTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("ne-pane").FullName;
    private readonly string src, dest;

    public FilePaneJobsTests()
    {
        src = Directory.CreateDirectory(Path.Combine(dir, "src")).FullName;
        dest = Directory.CreateDirectory(Path.Combine(dir, "dest")).FullName;
    }

    public void Dispose() => Directory.Delete(dir, true);

    private string Write(string folder, string name, string text)
    {
        string p = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, text);
        return p;
    }

    [Fact]
    public async Task CopyRunsEachItemThroughTheQueueAndKeepsTheSources()
    {
        string file = Write(src, "a.txt", "uno");
        Write(src, Path.Combine("cartella", "b.txt"), "due");
        var done = new List<TransferItem>();
        // The list is locked both when items are added and when it is checked.
        Action<TransferItem> onDone = i => { lock (done) done.Add(i); };
        TransferManager.ItemDone += onDone;
        try
        {
            // A folder is queued as a single item whose Target is the folder itself, next to the
            // plain file.
            await FileOps.EnqueueAsync(new[] { file, Path.Combine(src, "cartella") }, dest, move: false);
        }
        finally { TransferManager.ItemDone -= onDone; }

        Assert.Equal("uno", File.ReadAllText(Path.Combine(dest, "a.txt")));
        Assert.Equal("due", File.ReadAllText(Path.Combine(dest, "cartella", "b.txt")));
        Assert.True(File.Exists(file));
        lock (done)
        {
            Assert.Contains(done, i => i.Target == Path.Combine(dest, "a.txt") && i.State == TransferState.Done);
            Assert.Contains(done, i => i.Target == Path.Combine(dest, "cartella") && i.State == TransferState.Done);
        }
        // Once the job is done, BusyPaths no longer marks the target.
        Assert.False(BusyPaths.IsBusy(Path.Combine(dest, "a.txt")));
    }

    [Fact]
    public async Task MoveAsksOnAConflictAndKeepsBothWhileAFreeNameIsRenamedAtOnce()
    {
        string clash = Write(src, "a.txt", "nuovo");
        string free = Write(src, "b.txt", "libero");
        Write(dest, "a.txt", "vecchio");
        var asked = new List<(string, bool, string)>();
        var queued = new List<TransferItem>();
        var changed = new List<string>();
        Action<TransferItem> onDone = i => { lock (queued) queued.Add(i); };
        Action<IReadOnlyCollection<string>> onChanged = f => { lock (changed) changed.AddRange(f); };
        var before = FileOps.AskConflict;
        // The stub records each conflict and always answers KeepBoth.
        FileOps.AskConflict = (name, isDir, folder) => { asked.Add((name, isDir, folder)); return (FileOps.Resolution.KeepBoth, false); };
        TransferManager.ItemDone += onDone;
        FileOps.Changed += onChanged;
        try
        {
            await FileOps.EnqueueAsync(new[] { clash, free }, dest, move: true);
        }
        finally
        {
            FileOps.AskConflict = before;
            TransferManager.ItemDone -= onDone;
            FileOps.Changed -= onChanged;
        }

        // Only the clashing name is asked about, with its folder being the destination.
        Assert.Equal(new[] { ("a.txt", false, dest) }, asked);
        Assert.Equal("vecchio", File.ReadAllText(Path.Combine(dest, "a.txt")));
        // KeepBoth leaves the old file as it was and saves the incoming one as "a (2).txt".
        Assert.Equal("nuovo", File.ReadAllText(Path.Combine(dest, "a (2).txt")));
        Assert.Equal("libero", File.ReadAllText(Path.Combine(dest, "b.txt")));
        Assert.False(File.Exists(clash));
        Assert.False(File.Exists(free));
        // Only the conflicting item went through the queue; both folders were reported changed.
        lock (queued)
        {
            Assert.Contains(queued, i => i.Target == Path.Combine(dest, "a.txt") && i.State == TransferState.Done);
            // The file with no clash is renamed into place directly, so it never enters the queue
            // and no ItemDone is raised for it.
            Assert.DoesNotContain(queued, i => i.Target == Path.Combine(dest, "b.txt"));
        }
        lock (changed)
        {
            // A move reports both the destination and the source folder as changed.
            Assert.Contains(dest, changed);
            Assert.Contains(src, changed);
        }
    }

    [Fact]
    public void StreamedListingGivesEveryEntryAndStopsQuietlyWhenCancelled()
    {
        Write(src, "a.txt", "12345");
        Directory.CreateDirectory(Path.Combine(src, "Sotto"));

        // Ordinal order puts "Sotto" before "a.txt", because uppercase letters sort first.
        var list = LocalFileSystem.EnumerateDirectory(src, CancellationToken.None).OrderBy(e => e.Name, StringComparer.Ordinal).ToList();

        // A folder is listed with size 0.
        Assert.Equal(new[] { ("Sotto", true, 0L), ("a.txt", false, 5L) }, list.Select(e => (e.Name, e.IsDirectory, e.Size)));
        Assert.Equal(".txt", list[1].Extension);
        // A token that is already cancelled, or a folder that does not exist, gives an empty
        // sequence instead of an exception.
        Assert.Empty(LocalFileSystem.EnumerateDirectory(src, new CancellationToken(true)));
        Assert.Empty(LocalFileSystem.EnumerateDirectory(Path.Combine(dir, "manca"), CancellationToken.None));
    }

    /// <summary>
    /// Going up from a share leads to its server, and going up from a server gives null.
    /// </summary>
    [Theory]
    [InlineData(@"\\server\share\", @"\\server")]
    [InlineData(@"\\server", null)]
    public void UpFromANetworkShareGoesToTheServerAndThenToTheDrives(string path, string? parent) =>
        Assert.Equal(parent, LocalFileSystem.GetParent(path));
}
